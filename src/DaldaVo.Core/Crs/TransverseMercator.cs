/*
 * Converts between geodetic latitude/longitude in degrees and projected northing/easting in metres
 * on a given ellipsoid, using sixth-order series in the third flattening. The constructor
 * precomputes every coefficient once, so Forward and Inverse keep no changing state and can be
 * called in any order. Forward turns latitude into a conformal latitude through TauPrime, projects
 * onto a sphere in Xi and corrects with the alpha series. Inverse removes the offsets and scaling,
 * strips the beta series, and recovers geodetic latitude with the Newton loop in Tau.
 */
namespace DaldaVo.Core.Crs;

/// <summary>
/// Transverse Mercator(Gauss-Krüger) 정/역투영. 6차 급수 구현.
/// </summary>
public sealed class TransverseMercator
{
    /// <summary>
    /// _a1 is the rectifying radius; multiplied by _k0 it turns the unitless series coordinates
    /// into metres.
    /// </summary>
    private readonly double _k0, _lon0, _fe, _fn, _e, _a1;
    private readonly double[] _alpha, _beta;
    private readonly double _m0;
    /// <param name="falseEasting">false easting(미터).</param>
    public TransverseMercator(Ellipsoid ellipsoid, double centralMeridianDeg, double scaleFactor,
                              double falseEasting = 500000, double falseNorthing = 0, double latitudeOfOriginDeg = 0)
    {
        Ellipsoid = ellipsoid;
        CentralMeridian = centralMeridianDeg;
        _k0 = scaleFactor;
        _lon0 = centralMeridianDeg * Math.PI / 180.0;
        _fe = falseEasting;
        _fn = falseNorthing;
        _e = ellipsoid.E;
        // Third flattening; for f = 1/298.257223563, n ≈ 0.0016792.
        double n = ellipsoid.F / (2.0 - ellipsoid.F);
        // 제3 편평률 n의 n^6 항까지 포함한 계수.
        double n2 = n * n, n3 = n2 * n;
        _a1 = ellipsoid.A / (1.0 + n) * (1 + n2 / 4 + n2 * n2 / 64 + n3 * n3 / 256);
        _alpha =
        [
            n / 2 - 2 * n2 / 3 + 5 * n3 / 16 + 41 * (n2 * n2) / 180 - 127 * (n2 * n3) / 288 + 7891 * (n3 * n3) / 37800,
            13 * n2 / 48 - 3 * n3 / 5 + 557 * (n2 * n2) / 1440 + 281 * (n2 * n3) / 630 - 1983433 * (n3 * n3) / 1935360,
            61 * n3 / 240 - 103 * (n2 * n2) / 140 + 15061 * (n2 * n3) / 26880 + 167603 * (n3 * n3) / 181440,
            49561 * (n2 * n2) / 161280 - 179 * (n2 * n3) / 168 + 6601661 * (n3 * n3) / 7257600,
            34729 * (n2 * n3) / 80640 - 3418889 * (n3 * n3) / 1995840,
            212378941.0 * (n3 * n3) / 319334400
        ];
        _beta =
        [
            n / 2 - 2 * n2 / 3 + 37 * n3 / 96 - n2 * n2 / 360 - 81 * (n2 * n3) / 512 + 96199 * (n3 * n3) / 604800,
            n2 / 48 + n3 / 15 - 437 * (n2 * n2) / 1440 + 46 * (n2 * n3) / 105 - 1118711 * (n3 * n3) / 3870720,
            17 * n3 / 480 - 37 * (n2 * n2) / 840 - 209 * (n2 * n3) / 4480 + 5569 * (n3 * n3) / 90720,
            4397 * (n2 * n2) / 161280 - 11 * (n2 * n3) / 504 - 830251 * (n3 * n3) / 7257600,
            4583 * (n2 * n3) / 161280 - 108847 * (n3 * n3) / 3991680,
            20648693.0 * (n3 * n3) / 638668800
        ];
        // Unscaled meridian distance from the equator to the latitude of origin, which Forward
        // subtracts so northing counts from that latitude; at zero the series would also give
        // zero.
        _m0 = latitudeOfOriginDeg == 0 ? 0 : (Xi(latitudeOfOriginDeg * Math.PI / 180.0, 0)).xi * _a1;
    }

    public double CentralMeridian { get; }
    public Ellipsoid Ellipsoid { get; }

    /// <summary>위도/경도(도) → (계산좌표 N[북], E[동]) 미터.</summary>
    public (double north, double east) Forward(double latDeg, double lonDeg)
    {
        var (xi, eta) = Xi(latDeg * Math.PI / 180.0, lonDeg * Math.PI / 180.0 - _lon0);
        return (_fn + _k0 * (_a1 * xi - _m0), _fe + _k0 * _a1 * eta);
    }

    /// <summary>계산좌표 (N[북], E[동], 미터) → (위도, 경도 = 도).</summary>
    public (double latDeg, double lonDeg) Inverse(double north, double east)
    {
        // Reverses Forward by removing the false offsets, adding back the origin distance _m0 and
        // dividing by k0·A.
        double xi = (north - _fn + _k0 * _m0) / (_k0 * _a1);
        double eta = (east - _fe) / (_k0 * _a1);
        double xiP = xi, etaP = eta;
        for (int j = 1; j <= 6; j++)
        {
            // Every term is evaluated at the original xi and eta, not at the values being updated
            // in the loop.
            xiP -= _beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            etaP -= _beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }
        double tauP = Math.Sin(xiP) / Math.Sqrt(Math.Sinh(etaP) * Math.Sinh(etaP) + Math.Cos(xiP) * Math.Cos(xiP));
        double lam = Math.Atan2(Math.Sinh(etaP), Math.Cos(xiP));
        // Longitude is the central meridian plus the spherical offset and is not wrapped into
        // ±180°.
        return (Math.Atan(Tau(tauP)) * 180.0 / Math.PI, (lam + _lon0) * 180.0 / Math.PI);
    }

    private (double xi, double eta) Xi(double phi, double lam)
    {
        double tanP = Math.Tan(phi);
        double tau = TauPrime(tanP);
        double xiP = Math.Atan2(tau, Math.Cos(lam));
        double etaP = Math.Asinh(Math.Sin(lam) / Math.Sqrt(tau * tau + Math.Cos(lam) * Math.Cos(lam)));
        double xi = xiP, eta = etaP;
        for (int j = 1; j <= 6; j++)
        {
            // Each pass adds the j-th alpha term, moving the spherical coordinates to ellipsoidal
            // ones in units of the rectifying radius.
            xi += _alpha[j - 1] * Math.Sin(2 * j * xiP) * Math.Cosh(2 * j * etaP);
            eta += _alpha[j - 1] * Math.Cos(2 * j * xiP) * Math.Sinh(2 * j * etaP);
        }
        return (xi, eta);
    }

    private double TauPrime(double tau)
    {
        // Maps the tangent of geodetic latitude to the tangent of conformal latitude; with e = 0,
        // sigma is zero and the input comes back unchanged.
        double sigma = Math.Sinh(_e * Math.Atanh(_e * tau / Math.Sqrt(1 + tau * tau)));
        return tau * Math.Sqrt(1 + sigma * sigma) - sigma * Math.Sqrt(1 + tau * tau);
    }

    private double Tau(double tauP)
    {
        // Newton 반복으로 τ' → τ 역산(최대 10회).
        double e2 = _e * _e, tau = tauP;
        for (int i = 0; i < 10; i++)
        {
            double tauPi = TauPrime(tau);
            // Newton step using the analytic derivative of TauPrime; the loop stops once a step
            // falls below 1e-14 or after ten passes, returning the latest estimate either way.
            double dInv = (tauP - tauPi) / Math.Sqrt(1 + tauPi * tauPi)
                          * (1 + (1 - e2) * tau * tau) / ((1 - e2) * Math.Sqrt(1 + tau * tau));
            tau += dInv;
            if (Math.Abs(dInv) < 1e-14) break;
        }
        return tau;
    }
}
