namespace DaldaVo.Modules.Survey;

/// <summary>Loại đối tượng của một mã ký hiệu.</summary>
public enum FeatureKind
{
    /// <summary>
    /// Point is the first member, so a SurveyCode without an explicit Kind is a Point.
    /// </summary>
    Point,      // symbol điểm
    Line,       // đường, dùng với layer pline
    Polygon     // vùng khép kín
}

/// <summary>
/// Hiển thị lưới tọa độ: chữ thập tại giao điểm lưới,
/// hoặc các đường lưới liền.
/// </summary>
public enum GridStyle
{
    Cross,

    Line
}
