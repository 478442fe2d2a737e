namespace DaldaVo.Jobs;

/// <summary>Per-package intake ceilings (NFR-8): how much input a job may carry. Hosted packages differ (a browser session is
/// not a desktop one); enforcement happens where input is resolved, before any IR or SVG work, so an oversize request is
/// rejected without allocating. Null = no ceiling on that axis; <see cref="None"/> for the local app and the pipe.</summary>
public sealed record MiveliaLimits(long? MaxInputBytes = null, int? MaxPoints = null, int? MaxEntities = null)
{
    /// <summary>
    /// Every axis is null, so every check passes.
    /// </summary>
    public static MiveliaLimits None { get; } = new();

    public void CheckInputBytes(long bytes)
    {
        // A value equal to the ceiling passes; only strictly larger input is rejected. KB uses
        // integer division, so 1536 bytes shows as 1 KB.
        if (MaxInputBytes is { } max && bytes > max) throw new ArgumentException($"Dữ liệu vào {bytes / 1024} KB vượt giới hạn {max / 1024} KB.");
    }

    public void CheckPoints(int count)
    {
        if (MaxPoints is { } max && count > max) throw new ArgumentException($"Có {count} điểm, vượt giới hạn {max} điểm của gói hiện tại.");
    }

    public void CheckEntities(int count)
    {
        if (MaxEntities is { } max && count > max) throw new ArgumentException($"Bản vẽ có {count} đối tượng, vượt giới hạn {max}.");
    }
}
