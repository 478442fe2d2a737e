namespace DaldaVo.Jobs;

/// <summary>Định dạng đầu ra khi xuất IR.</summary>
public enum OutputFormat
{
    Dxf,
    Dwg,
    Svg,
    Png,
    Ir,
}
