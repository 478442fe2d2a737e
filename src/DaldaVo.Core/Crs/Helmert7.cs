namespace DaldaVo.Core.Crs;

/// <summary>
/// 7-parameter Helmert (Bursa-Wolf). ECEF 직각좌표의 직교 변환 — 위치 좌표계 간 공용 빌딩블록.
/// </summary>
/// <remarks>
/// Dx,Dy,Dz: 이동(m). Rx,Ry,Rz: 회전(arc-sec on-input). ScalePpm: 스케일(ppm).
/// forward(소스→타겟): x' = D + (1+S)·R·x, R은 소형각 근사 회전행렬.
/// inverse은 소형각이므로 부호 반전으로 충분. 이 단계는 순수 수학 — 좌표계/타원체 해석은
/// 상위(프로젝션/레지스트리)가 담당한다.
/// </remarks>
public sealed record Helmert7(double Dx, double Dy, double Dz, double Rx, double Ry, double Rz, double ScalePpm)
{
    /// <summary>VN2000(TM) ↔ WGS84 공용 키.</summary>
    public static Helmert7 Vn2000ToWgs84 { get; } = new(
        Dx: -191.90441429,
        Dy: -39.30318279,
        Dz: -111.45032835,
        Rx: -0.00928836,
        Ry: 0.01975479,
        Rz: -0.00427372,
        ScalePpm: 0.252906278);

    /// <summary>
    /// Rotations are stored in arc-seconds and converted to radians on every call.
    /// </summary>
    private const double ArcSecToRad = Math.PI / 180.0 / 3600.0; // ≈4.84813681109536e-6 rad/"

    public (double x, double y, double z) Forward(double x, double y, double z)
    {
        double rx = Rx * ArcSecToRad;
        double ry = Ry * ArcSecToRad;
        double rz = Rz * ArcSecToRad;
        // Example: ScalePpm 0.252906278 gives s = 1.000000252906278.
        double s = 1.0 + ScalePpm * 1e-6;
        return (
            Dx + s * (x - rz * y + ry * z),
            Dy + s * (rz * x + y - rx * z),
            Dz + s * (-ry * x + rx * y + z));
    }

    public (double x, double y, double z) Inverse(double x, double y, double z)
    {
        double rx = Rx * ArcSecToRad;
        double ry = Ry * ArcSecToRad;
        double rz = Rz * ArcSecToRad;
        double s = 1.0 + ScalePpm * 1e-6;
        // Undo translation and scale first, then apply the transposed small-angle rotation. The
        // round trip with Forward matches only to second order in the rotation angles.
        double tx = (x - Dx) / s;
        double ty = (y - Dy) / s;
        double tz = (z - Dz) / s;
        return (
            tx + rz * ty - ry * tz,
            -rz * tx + ty + rx * tz,
            ry * tx - rx * ty + tz);
    }
}
