/*
 * Writes an IR document to disk in one of five formats. The format comes from the explicit
 * argument or, failing that, from the file extension. FormatFromPath maps the extension
 * case-insensitively. Export creates the target directory first, then dispatches to a writer: DXF
 * and DWG go through the AutoCAD writers with the requested version, while SVG, PNG and JSON are
 * built in memory and written out whole.
 */
using DaldaVo.IO.ACadSharp;
using DaldaVo.IO.NetDxf;
using DaldaVo.IO.Png;
using DaldaVo.IO.Svg;
using DaldaVo.IR;

namespace DaldaVo.Jobs;

/// <summary>Tùy chọn xuất: engine ('acadsharp' mặc định | 'netdxf') và phiên bản AutoCAD đích (DXF/DWG).</summary>
public sealed record ExportOptions(string Engine = "acadsharp", string Version = AcadWriter.DefaultVersion);

/// <summary>Xuất IR ra .dxf, .dwg, .svg, .png hoặc .json — chọn theo phần mở rộng.</summary>
public static class Exporter
{
    /// <summary>
    /// An unrecognised or missing extension (a name with no dot gives an empty extension) throws
    /// ArgumentException naming it.
    /// </summary>
    public static OutputFormat FormatFromPath(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".dxf" => OutputFormat.Dxf,
        ".dwg" => OutputFormat.Dwg,
        ".svg" => OutputFormat.Svg,
        ".png" => OutputFormat.Png,
        ".json" => OutputFormat.Ir,
        var ext => throw new ArgumentException($"Không nhận ra định dạng '{ext}'. Dùng .dxf, .dwg, .svg, .png hoặc .json (IR)."),
    };

    public static void Export(IrDocument ir, string path, OutputFormat? format = null, ExportOptions? options = null)
    {
        options ??= new ExportOptions();
        // GetFullPath turns a bare filename into a path under the current directory, so only a
        // root path leaves no directory to create.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        switch (format ?? FormatFromPath(path))
        {
            case OutputFormat.Dxf:
                // Any engine value other than "netdxf", in any case, falls through to ACadSharp.
                if (options.Engine.Equals("netdxf", StringComparison.OrdinalIgnoreCase))
                    NetDxfWriter.WriteDxf(ir, path);
                else AcadWriter.WriteDxf(ir, path, options.Version);
                break;
            case OutputFormat.Dwg:
                // Asking for the netdxf engine with DWG output is rejected, although the directory
                // was already created above.
                if (options.Engine.Equals("netdxf", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("netDxf không ghi DWG; dùng engine acadsharp.");
                AcadWriter.WriteDwg(ir, path, options.Version);
                break;
            case OutputFormat.Svg: File.WriteAllText(path, SvgWriter.Write(ir)); break;
            case OutputFormat.Png: File.WriteAllBytes(path, PngWriter.Write(ir)); break;
            case OutputFormat.Ir: File.WriteAllText(path, IrJson.Serialize(ir)); break;
        }
    }
}
