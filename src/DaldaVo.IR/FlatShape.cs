namespace DaldaVo.IR;

/// <summary>Hình phẳng sau khi làm phẳng IR, toạ độ bản vẽ; Color là ACI đã phân giải.</summary>
public abstract record FlatShape(short Color);

public sealed record FlatDot(short Color, double X, double Y) : FlatShape(Color);

public sealed record FlatPath(short Color, IReadOnlyList<(double X, double Y)> Points, bool Closed) : FlatShape(Color);

public sealed record FlatCircle(short Color, double X, double Y, double Radius) : FlatShape(Color);

/// <summary>Các vòng biên tô even-odd; Solid = SOLID, còn lại là mẫu gạch.</summary>
public sealed record FlatFill(short Color, IReadOnlyList<IReadOnlyList<(double X, double Y)>> Rings, bool Solid) : FlatShape(Color);

public enum FlatAnchor { Start, Middle, End }
