using ACad = global::ACadSharp;
using ACadIO = global::ACadSharp.IO;

namespace DaldaVo.IO.ACadSharp;

/// <summary>Kết quả một lần chuyển đổi file AutoCAD.</summary>
public sealed record AcadConvertResult(string Path, string Version, IReadOnlyList<string> Warnings);

/// <summary>
/// Tầng tiện ích AutoCAD — bao ACadSharp cho nhu cầu SỬA/QA file KB-2 thật:
/// DXF → DWG (đóng gói lại nguồn của máy cắt).
/// </summary>
public static class AcadConvert {
  /// <summary>Phiên bản DWG ACadSharp đảm bảo đọc lại được.</summary>
  public static IReadOnlyCollection<string> SupportedDwgVersions => DwgVersions.Values;

  private static readonly Dictionary<ACad.ACadVersion, string> DwgVersions = new() {
    [ACad.ACadVersion.AC1015] = "R2000",
    [ACad.ACadVersion.AC1018] = "R2004",
    [ACad.ACadVersion.AC1024] = "R2010",
    [ACad.ACadVersion.AC1027] = "R2013",
    [ACad.ACadVersion.AC1032] = "R2018",
  };

  /// <summary>
  /// Đọc DXF (qua ACadSharp) rồi ghi thành DWG.
  /// <para>
  /// <paramref name="version"/> null → dùng phiên bản hỗ trợ nhỏ nhất không cũ hơn
  /// nguồn (tối thiểu R2004). R2007 (AC1021) không nằm trong danh sách hỗ trợ nên
  /// yêu cầu rõ phiên bản đó sẽ bị từ chối.
  /// </para>
  /// </summary>
  public static AcadConvertResult DxfToDwg(string dxfPath, string dwgPath, string? version = null) {
    var warnings = new List<string>();
    ACad.CadDocument doc = ACadIO.DxfReader.Read(dxfPath, (_, e) => {
      // The same list and 50-entry cap are shared with the writer below, so reader messages can
      // fill the whole budget.
      if (e.NotificationType is ACadIO.NotificationType.Warning
        or ACadIO.NotificationType.Error or ACadIO.NotificationType.NotImplemented
        && warnings.Count < 50) warnings.Add(e.Message);
    });

    ACad.ACadVersion target;
    if (version is { Length: > 0 }) {
      target = Parse(version);
      // Parse also accepts any defined enum name, such as AC1021, so unsupported versions are
      // rejected here.
      if (!DwgVersions.ContainsKey(target))
        throw new ArgumentException(
          $"ACadSharp chưa ghi được DWG phiên bản '{version}'. Dùng: {string.Join(", ", DwgVersions.Values)}.");
    } else {
      // Không ép version: chọn phiên bản hỗ trợ nhỏ nhất không cũ hơn nguồn (tối thiểu R2004).
      var min = doc.Header.Version < ACad.ACadVersion.AC1018 ? ACad.ACadVersion.AC1018 : doc.Header.Version;
      // Pick the smallest supported version at or above min, so an AC1021 (R2007) source goes to
      // R2010. A source newer than every supported key has nothing at or above min, so this falls
      // back to R2018, which is older than the source.
      target = DwgVersions.Keys
        .Where(k => k >= min)
        .DefaultIfEmpty(ACad.ACadVersion.AC1032)
        .Min();
    }
    // The writer reads the output version from the header.
    doc.Header.Version = target;

    ACadIO.DwgWriter.Write(dwgPath, doc, null,
      (_, e) => {
        if (e.NotificationType is ACadIO.NotificationType.Warning
          or ACadIO.NotificationType.Error or ACadIO.NotificationType.NotImplemented
          && warnings.Count < 50) warnings.Add(e.Message);
      });
    return new AcadConvertResult(dwgPath, DwgVersions[target], warnings);
  }

  private static ACad.ACadVersion Parse(string version) {
    var match = DwgVersions.FirstOrDefault(kv =>
      kv.Value.Equals(version, StringComparison.OrdinalIgnoreCase));
    // A null Value means no label matched, because every stored label is non-null.
    if (match.Value is not null) return match.Key;
    if (Enum.TryParse<ACad.ACadVersion>(version, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
      return parsed;
    throw new ArgumentException(
      $"Phiên bản DWG '{version}' không hợp lệ. Dùng: {string.Join(", ", DwgVersions.Values)}.");
  }
}
