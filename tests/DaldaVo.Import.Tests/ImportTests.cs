/*
 * Checks that every survey-point reader (CSV or text, Excel, GSI, LandXML) parses the same points
 * and reports the one bad row at the right source line. Each input holds P1, P2, P4 plus a broken
 * P3, and AssertPoints compares the parsed tuples and the single error's line. The later tests
 * cover automatic header and axis detection, then warnings for duplicates and missing elevations,
 * the InputSummary extents, and the no-points error on empty input.
 */
using ClosedXML.Excel;
using DaldaVo.Core;
using DaldaVo.Import;
using Xunit;

namespace DaldaVo.Import.Tests;

public class ImportTests
{
    // P1, P2, P4 in VN-2000 magnitudes; the third data row is bad in every input below.
    static void AssertPoints(SurveyPointSet set, int badLine, params (string Name, double N, double E, double? Z)[] expected)
    {
        // Compares names, coordinates and elevations in file order, so a reader that reorders or
        // drops points fails here.
        Assert.Equal(expected, set.Points.Select(p => (p.Name, p.North, p.East, p.Elevation)).ToArray());
        // Exactly one issue may be an error; warnings are ignored by this check.
        var error = Assert.Single(set.Issues, i => i.Severity == IssueSeverity.Error);
        Assert.Equal(badLine, error.Line);
    }

    static readonly (string, double, double, double?)[] Vn =
        [("P1", 1210000.5, 580000.25, 5.1), ("P2", 1210010, 580010, 6.2), ("P4", 1210030, 580030, 8)];

    /// <summary>
    /// A new GUID name per call gives each write its own file, so theory rows never share one.
    /// </summary>
    static string Temp(string ext, string content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Rows: a semicolon file with a header row and comma decimals; a space-separated file listing
    /// East before North, with a blank line, read as "A4b"; a tab file with a leading ordinal, read
    /// as "A5"; a comma file with an explicit column list that skips the ordinal.
    /// </summary>
    [Theory]
    [InlineData("Tên;Bắc;Đông;Cao;Mã\nP1;1210000,5;580000,25;5,1;MOC\nP2;1210010;580010;6,2;\nP3;x;580020;7\nP4;1210030;580030;8;NHA", null, null, true)]
    [InlineData("P1  580000,25  1210000,5  5,1\r\nP2 580010 1210010 6,2\r\n\r\nP3 580020 ? 7\r\nP4 580030 1210030 8", null, "A4b", false)]
    [InlineData("1\tP1\t1210000.5\t580000.25\t5.1\n2\tP2\t1210010\t580010\t6.2\n3\tP3\t\t580020\t7\n4\tP4\t1210030\t580030\t8", null, "A5", true)]
    [InlineData("1,P1,580000.25,1210000.5,5.1\n2,P2,580010,1210010,6.2\n3,P3,580020\n4,P4,580030,1210030,8", "skip,name,east,north,elev", null, true)]
    public void Csv_reads_every_delimiter_and_column_spec(string text, string? columns, string? format, bool xIsNorth)
    {
        var options = new CsvPointOptions { Format = format, XIsNorth = xIsNorth };
        if (columns != null) options.Columns = columns;
        var set = CsvPointReader.ReadText(text, options, "content");
        AssertPoints(set, text.StartsWith("Tên") || text.Contains("\r\n\r\n") ? 4 : 3, Vn);
        Assert.Equal("content", set.Source);
        // Only the semicolon input carries a code column, so only its first point has code "MOC".
        Assert.Equal(text.Contains("MOC") ? "MOC" : null, set.Points[0].Code);
        // The same text read from a file.
        Assert.Equal(set.Points, CsvPointReader.ReadFile(Temp(".csv", text), options).Points);
    }

    [Fact]
    public void Excel_reads_named_or_first_sheet_and_refuses_unknown_sheet()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var book = new XLWorkbook())
        {
            var ws = book.AddWorksheet("Diem");
            // Row 1 is the header, so the "abc" in P3 sits on sheet row 4; P4's North is written
            // as text "1210030" and must still parse as a number.
            ws.Cell(1, 1).InsertData(new object[][]
            {
                ["Tên", "X", "Y", "H"], ["P1", 1210000.5, 580000.25, 5.1], ["P2", 1210010, 580010, 6.2],
                ["P3", "abc", 580020, 7], ["P4", "1210030", 580030, 8],
            });
            // A second sheet holding one text cell and no points.
            book.AddWorksheet("Khac").Cell(1, 1).Value = "trống";
            book.SaveAs(path);
        }
        // With no sheet named, the first sheet, "Diem", is read.
        AssertPoints(ExcelPointReader.ReadFile(path), 4, Vn);
        AssertPoints(ExcelPointReader.ReadFile(path, new() { Sheet = "Diem", Format = "A4b" }), 4, Vn);
        // A sheet that exists but has no point rows gives an empty set rather than an exception.
        Assert.Empty(ExcelPointReader.ReadFile(path, new() { Sheet = "Khac" }).Points);
        // An unknown sheet throws, and the message lists the sheet names that do exist.
        var ex = Assert.Throws<ArgumentException>(() => ExcelPointReader.ReadFile(path, new() { Sheet = "Nope" }));
        Assert.Contains("Diem, Khac", ex.Message);
    }

    [Fact]
    public void Gsi8_and_gsi16_words_scale_by_unit_digit()
    {
        // The digit before the sign sets the scale: "02000250" with digit 0 reads as 2000.25,
        // "20100000" with digit 6 as 2010, and the 16-digit GSI16 word "0000000202000000" with
        // digit 8 as 2020. P3 carries only 21/22 words, and P4's "0abc" is the one error.
        var path = Temp(".gsi", string.Join("\r\n",
            "110001+000000P1 71..00+00000MOC 81..00+02000250 82..00+01000500 83..00+00005100 ",
            "110002+000000P2 81..06+20100000 82..06+10100000 ",
            "110003+000000P3 21.324+09000000 22.324+09000000 ",
            "110004+000000P4 81..00+0abc0000 82..00+01020000 ",
            "*110005+00000000000000P5 81..08+0000000202000000 82..08+0000000102000000 83..08-0000000000150000 "));
        var set = GsiPointReader.ReadFile(path);
        // P2 has no 83 word, so its elevation is null. P3 yields neither a point nor an error.
        AssertPoints(set, 4, ("P1", 1000.5, 2000.25, 5.1), ("P2", 1010, 2010, null), ("P5", 1020, 2020, -1.5));
        Assert.Equal("MOC", set.Points[0].Code);
    }

    [Fact]
    public void LandXml_reads_cgpoints_in_any_namespace()
    {
        var path = Temp(".xml", """
            <?xml version="1.0"?>
            <LandXML xmlns="http://www.landxml.org/schema/LandXML-1.2">
              <CgPoints>
                <CgPoint name="P1" code="MOC">1210000.5 580000.25 5.1</CgPoint>
                <CgPoint name="P2">1210010 580010 6.2</CgPoint>
                <CgPoint name="P3">abc</CgPoint>
                <CgPoint name="P4" code="NHA">1210030 580030 8</CgPoint>
              </CgPoints>
            </LandXML>
            """);
        var set = LandXmlPointReader.ReadFile(path);
        AssertPoints(set, 6, Vn);
        // P3 is skipped, so index 2 is P4 and carries its "NHA" code.
        Assert.Equal("NHA", set.Points[2].Code);
    }

    [Theory]
    [InlineData("STT,Tên,X,Y,Z\n1,P1,580000.25,1210000.5,5.1\n2,P2,580010,1210010,6.2\n3,P3,580020,,7\n4,P4,580030,1210030,8", 3)]
    [InlineData("P1 580000.25 1210000.5 5.1\nP2 580010 1210010 6.2\nP3 580020 y 7\nP4 580030 1210030 8", 3)]
    public void Auto_recognises_header_and_swaps_axes_by_magnitude(string text, int badLine)
    {
        // In Auto mode the header "STT,Tên,X,Y,Z" is recognised, and the column holding
        // 580000-sized values is taken as East from magnitude alone.
        var set = CsvPointReader.ReadText(text, new() { Format = PointFormats.Auto }, "content");
        AssertPoints(set, text.StartsWith("STT") ? badLine + 1 : badLine, Vn);
    }

    [Fact]
    public void Issues_list_bad_rows_duplicates_and_empty_input()
    {
        var set = CsvPointReader.ReadText("P1,1210000,580000,5\nP1,1210010,580010,\nP2,abc,580020,6\nP3,1210030,580030,7", null, "content");
        Assert.Equal(
            [(IssueSeverity.Warning, "no-elevation", 2), (IssueSeverity.Warning, "duplicate-name", 2), (IssueSeverity.Error, "bad-row", 3)],
            set.Issues.Select(i => (i.Severity, i.Code, i.Line ?? 0)).ToArray());
        // The duplicate P1 is still counted, giving 3 points (P1, P1, P3); the sample is capped at
        // 2.
        var summary = InputSummary.From(set, 2);
        Assert.Equal((3, 2), (summary.PointCount, summary.Sample.Count));
        // The empty elevation does not enter the Z range, which runs from 5 to 7.
        Assert.Equal(new InputExtents(1210000, 1210030, 580000, 580030, 5, 7), summary.Extents);

        // Both an empty string and a header with no rows end with a no-points error and no
        // extents.
        foreach (var empty in new[] { "", "Tên,X,Y\n" })
        {
            var none = CsvPointReader.ReadText(empty, null, "empty");
            Assert.Equal("no-points", Assert.Single(none.Issues, i => i.Severity == IssueSeverity.Error).Code);
            Assert.Null(InputSummary.From(none, 5).Extents);
        }
    }
}
