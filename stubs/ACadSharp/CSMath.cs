// Stand-in for the ACadSharp library (CSMath): only the members DaldaVo.IO.ACadSharp calls.
namespace CSMath;

public readonly record struct XY(double X, double Y);

public readonly record struct XYZ(double X, double Y, double Z);
