/*
 * Loads survey points from a file, choosing the reader by the lowercased extension. The CSV
 * options reach only the delimited-text and Excel readers; GSI and LandXML are read without them.
 */
using DaldaVo.Core;
using DaldaVo.Import;

namespace DaldaVo.Jobs;

/// <summary>Nạp điểm đo từ file theo phần mở rộng.</summary>
public static class InputLoader
{
    /// <summary>
    /// Unsupported extensions throw ArgumentException before any file access.
    /// </summary>
    public static SurveyPointSet LoadPoints(string path, CsvPointOptions? options = null) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".csv" or ".txt" or ".dat" or ".xyz" or ".asc" => CsvPointReader.ReadFile(path, options),
            ".xlsx" or ".xlsm" => ExcelPointReader.ReadFile(path, options),
            ".gsi" => GsiPointReader.ReadFile(path),
            ".xml" or ".landxml" => LandXmlPointReader.ReadFile(path),
            var ext => throw new ArgumentException(
                $"Chưa hỗ trợ file '{ext}'. Đọc được: .csv .txt .dat .xyz .asc, .xlsx, .gsi (Leica), .xml (LandXML)."),
        };
}
