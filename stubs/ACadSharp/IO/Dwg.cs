// Stand-in for the ACadSharp library's DWG reader/writer. Binary DWG is NOT encoded here: the .dwg
// file holds the DXF text of the drawing in the asked version, and only such files are read back;
// a real (binary) DWG, which starts with "AC10", is refused.
namespace ACadSharp.IO;

public static class DwgWriter
{
	/// <summary>Writes <paramref name="doc"/> as DXF text of its header's version (no binary DWG).</summary>
	public static void Write(string path, CadDocument doc, object? configuration = null, NotificationEventHandler? notification = null)
	{
		File.WriteAllText(path, DxfWriter.ToText(doc, notification), DxfWriter.Encoding(doc.Header.Version));
		notification?.Invoke(doc, new NotificationEventArgs(
			"File .dwg này chứa văn bản DXF (bản thay thế ACadSharp), không phải DWG nhị phân.", NotificationType.Warning));
	}
}

public static class DwgReader
{
	public static CadDocument Read(string path)
	{
		using (var f = File.OpenRead(path))
		{
			var head = new byte[4];
			if (f.Read(head, 0, 4) == 4 && head.AsSpan().SequenceEqual("AC10"u8))
				throw new InvalidDataException(
					$"'{Path.GetFileName(path)}' là DWG nhị phân thật: bản thay thế ACadSharp ở đây không đọc được DWG nhị phân, " +
					"chỉ đọc .dwg do chính nó ghi (chứa văn bản DXF). Hãy lưu bản vẽ ra DXF rồi đọc file DXF.");
		}
		return DxfReader.Read(path);
	}
}
