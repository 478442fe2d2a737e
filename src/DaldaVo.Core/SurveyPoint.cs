using DaldaVo.IR;

namespace DaldaVo.Core;

/// <summary>
/// A surveyed point: northing/easting (plan) plus an optional elevation
/// (height).
///
/// Double throughout. Never float.
/// </summary>
public sealed record SurveyPoint(
    string Name,
    double North, double East, double? Elevation = null,
    string? Code = null)
{
    /// <summary>
    /// Survey order is north then east, but CAD X is east and Y is north, so the axes swap here. Z
    /// is 0 unless use3D is set and an elevation exists.
    /// </summary>
    public IrPoint3 ToCad(bool use3D = false) =>
        new(East, North, use3D ? Elevation ?? 0 : 0);
}

public sealed class SurveyPointSet
{
    public string? Source { get; init; }

    public List<SurveyPoint> Points { get; } = [];
    public List<DataIssue> Issues { get; } = [];
}

// Data validation is not a build diagnostic, so these live apart.
public sealed record DataIssue(
    IssueSeverity Severity,
    string Code,
    string Message,
    int? Line = null);
