using DaldaVo.IR;

namespace DaldaVo.Modules.Architect;

/// <summary>
/// Mặt bằng cầu thang 3 đoạn, cùng trục X với mặt cạnh: đoạn 1 đi lên theo +Y tại x 0…ChieuDaiBac,
/// đoạn 2 ở đầu thang theo +X, đoạn 3 đi theo −Y tại x0; hai góc quay là chiếu nghỉ phẳng hoặc bậc
/// chéo. Chiếu nghỉ trái là ảnh gương qua trục đoạn 1. Số bậc như mặt cạnh.
/// </summary>
internal static class CauThangMatBang
{
    public static ThaSketch Build(CauThangParams p, string groupId, bool ghiSoBac)
    {
        var s = new ThaSketch(groupId, p.ChieuCaoChu);
        double w = p.ChieuRongBac, run = p.ChieuDaiBac;
        int doan1 = p.SoBuocDoan1, doan2 = p.SoBuocDoan2, doan3 = p.SoBuocDoan3, doanCheo = p.SoBuocDoanCheo;
        int cross = Math.Max(1, doanCheo);
        // Same x0 and landing widening dx as the side view.
        double dx = doan2 < 2 ? 0.5 * p.KhoangQuayDauToiThieu : 0;
        double x0 = run + Math.Max(p.KhoangQuayDauToiThieu, doan2 < 2 ? 0 : (doan2 - 1) * w);
        double y1 = doan1 * w, top = y1 + run, y3 = y1 - doan3 * w;
        int so = 1;

        void Number(V2 at, short color)
        {
            if (ghiSoBac) s.AddText(at, CauThangMatCanh.SoBac(so), color);
            so++;
        }
        // Treads in the flight's frame: local x across the flight, local y the way up.
        void Doan(Frame f, int n, short color)
        {
            for (int i = 0; i < n; i++)
            {
                var fi = f.Shift(f.AxisY * (i * w));
                s.AddPolyline(Polyline2.Rect(fi, run, w), true, ThaLayers.BacThang, color);
                Number(fi.Map(0.25 * run, 0.5 * w), color);
            }
        }
        // A turn: a flat landing, or doanCheo winders fanned from the inner corner over 90° from angle a0.
        void Goc(V2 corner, double a0, double xmin, double xmax)
        {
            var box = Polyline2.Rect(new Frame(new V2(xmin, y1), new V2(1, 0), new V2(0, 1)), xmax - xmin, run);
            s.AddPolyline(box, true, ThaLayers.BacThang, 4);
            if (doanCheo == 0)
            {
                Number(new V2((xmin + xmax) / 2, y1 + 0.75 * run), 4);
                return;
            }
            V2 Ray(double a)
            {
                var u = V2.FromDegrees(a);
                double t = Math.Min(u.X < -1e-12 ? (xmin - corner.X) / u.X : u.X > 1e-12 ? (xmax - corner.X) / u.X : double.MaxValue,
                    u.Y > 1e-12 ? (top - corner.Y) / u.Y : double.MaxValue);
                return corner + u * t;
            }
            for (int j = 1; j < doanCheo; j++)
                s.AddPolyline([corner, Ray(a0 - 90.0 * j / doanCheo)], false, ThaLayers.BacThang, 4);
            for (int j = 0; j < doanCheo; j++)
                Number(Polyline2.PointAt([corner, Ray(a0 - 90.0 * (j + 0.5) / doanCheo)], 0.85 * run), 4);
        }

        Doan(new Frame(new V2(0, 0), new V2(1, 0), new V2(0, 1)), doan1, 1);
        Goc(new V2(run, y1), 180, 0, run + dx);
        Doan(new Frame(new V2(run, top), new V2(0, -1), new V2(1, 0)), doan2 - 1, 2);
        so = doan1 + cross + doan2;
        Goc(new V2(x0, y1), 90, doan2 < 2 ? x0 - dx : run + (doan2 - 1) * w, x0 + run);
        Doan(new Frame(new V2(x0 + run, y1), new V2(-1, 0), new V2(0, -1)), doan3, 3);

        s.AddPolyline([new V2(0, 0), new V2(0, top), new V2(x0 + run, top), new V2(x0 + run, y3), new V2(x0, y3), new V2(x0, y1),
            new V2(run, y1), new V2(run, 0)], true, ThaLayers.BaoThang);

        // Arrow along the walking line, its head where the last leg meets a circle around the tip.
        V2 c = new(x0 + run / 2, y1 + run / 2), tip = new(x0 + run / 2, y3 + 0.5 * w);
        s.AddPolyline([new V2(run / 2, 0.5 * w), new V2(run / 2, y1 + run / 2), c, tip], false, ThaLayers.BacThang, 6);
        double head = 0.75 * w;
        var b = c + (tip - c) * Polyline2.IntersectCircle(c, tip, tip, head).DefaultIfEmpty(0).Max();
        var side = (tip - c).Unit.Left * (head / 3);
        s.AddPolyline([tip, b + side, b - side], true, ThaLayers.BacThang, 6);

        if (p.HuongChieuNghi == HuongChieuNghi.Trai)
            s.Transform(q => Polyline2.Mirror(q, new V2(run / 2, 0), new V2(0, 1)));
        return s;
    }
}
