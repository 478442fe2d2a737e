using DaldaVo.IR;

namespace DaldaVo.IO.ACadSharp;

/// <summary>Kết quả đọc một file AutoCAD: IR + cảnh báo mapping (entity bỏ/rỗng).</summary>
public sealed record AcadReadResult(IrDocument Document, IReadOnlyList<string> Warnings);
