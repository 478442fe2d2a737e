/*
 * Holds one flattened text item: color, position, height, rotation in degrees, anchor and string.
 */
namespace DaldaVo.IR;

public sealed record FlatText(
	short Color,
	double X, double Y,
	double Height,
	double Rotation,
	FlatAnchor Anchor,
	string Value) : FlatShape(Color);
