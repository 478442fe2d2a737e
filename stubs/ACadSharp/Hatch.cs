// Stand-in for the ACadSharp library: HATCH with its boundary paths and pattern.
using CSMath;

namespace ACadSharp.Entities;

public sealed class Hatch : Entity
{
	public bool IsSolid { get; set; }
	public HatchPattern? Pattern { get; set; }
	public double PatternScale { get; set; } = 1;
	/// <summary>Radians.</summary>
	public double PatternAngle { get; set; }
	public List<BoundaryPath> Paths { get; } = [];
	public override string ObjectName => "HATCH";

	public sealed class BoundaryPath
	{
		public List<Edge> Edges { get; } = [];

		public abstract class Edge;

		/// <summary>Polyline edge; each vertex's Z holds its bulge.</summary>
		public sealed class Polyline(IEnumerable<XYZ> vertices, bool isClosed) : Edge
		{
			public List<XYZ> Vertices { get; } = vertices.ToList();
			public bool IsClosed { get; set; } = isClosed;
		}

		public sealed class Line : Edge
		{
			public XY Start { get; set; }
			public XY End { get; set; }
		}

		/// <summary>Angles in degrees as DXF stores them; a clockwise arc has them mirrored.</summary>
		public sealed class Arc : Edge
		{
			public XY Center { get; set; }
			public double Radius { get; set; }
			public double StartAngle { get; set; }
			public double EndAngle { get; set; }
			public bool CounterClockWise { get; set; } = true;

			public List<XY> PolygonalVertexes(int count) =>
				Sweep(StartAngle, EndAngle, CounterClockWise, count, t => new(Center.X + Radius * Math.Cos(t), Center.Y + Radius * Math.Sin(t)));
		}

		public sealed class Ellipse : Edge
		{
			public XY Center { get; set; }
			/// <summary>End of the major axis, relative to the centre.</summary>
			public XY MajorAxisEndPoint { get; set; }
			public double MinorToMajorRatio { get; set; } = 1;
			public double StartAngle { get; set; }
			public double EndAngle { get; set; } = 360;
			public bool CounterClockWise { get; set; } = true;

			public List<XY> PolygonalVertexes(int count)
			{
				var (mx, my) = (MajorAxisEndPoint.X, MajorAxisEndPoint.Y);
				double r = MinorToMajorRatio;
				return Sweep(StartAngle, EndAngle, CounterClockWise, count,
					t => new(Center.X + mx * Math.Cos(t) - my * r * Math.Sin(t), Center.Y + my * Math.Cos(t) + mx * r * Math.Sin(t)));
			}
		}

		public sealed class Spline : Edge
		{
			public int Degree { get; set; } = 3;
			public List<double> Knots { get; } = [];
			/// <summary>Control points; Z holds the weight (1 when not rational).</summary>
			public List<XYZ> ControlPoints { get; } = [];
			public List<XY> FitPoints { get; } = [];

			public List<XY> PolygonalVertexes(int count)
			{
				int n = ControlPoints.Count, p = Degree;
				if (n <= p || Knots.Count < n + p + 1)
					return FitPoints.Count > 0 ? [.. FitPoints] : ControlPoints.Select(c => new XY(c.X, c.Y)).ToList();
				double t0 = Knots[p], t1 = Knots[n];
				var result = new List<XY>(count + 1);
				for (int i = 0; i <= count; i++) result.Add(DeBoor(t0 + (t1 - t0) * i / count));
				return result;
			}

			XY DeBoor(double t)
			{
				int p = Degree, k = p;
				while (k < ControlPoints.Count - 1 && t >= Knots[k + 1]) k++;
				var d = new (double X, double Y, double W)[p + 1];
				for (int j = 0; j <= p; j++)
				{
					var c = ControlPoints[k - p + j];
					d[j] = (c.X * c.Z, c.Y * c.Z, c.Z);
				}
				for (int r = 1; r <= p; r++)
					for (int j = p; j >= r; j--)
					{
						int i = k - p + j;
						double den = Knots[i + p - r + 1] - Knots[i];
						double a = den == 0 ? 0 : (t - Knots[i]) / den;
						d[j] = ((1 - a) * d[j - 1].X + a * d[j].X, (1 - a) * d[j - 1].Y + a * d[j].Y, (1 - a) * d[j - 1].W + a * d[j].W);
					}
				return new(d[p].X / d[p].W, d[p].Y / d[p].W);
			}
		}

		/// <summary>Points along [start, end] degrees; clockwise edges store mirrored angles.</summary>
		static List<XY> Sweep(double startDeg, double endDeg, bool ccw, int count, Func<double, XY> at)
		{
			double s = startDeg, e = endDeg;
			while (e <= s) e += 360;
			var list = new List<XY>(count + 1);
			for (int i = 0; i <= count; i++)
			{
				double a = (s + (e - s) * i / count) * Math.PI / 180;
				list.Add(at(ccw ? a : -a));
			}
			return list;
		}
	}
}

public sealed class HatchPattern(string name)
{
	public string Name { get; } = name;
	public List<Line> Lines { get; } = [];
	public static HatchPattern Solid => new("SOLID");

	/// <summary>One pattern line family; Angle in radians, a continuous line (no dashes).</summary>
	public sealed class Line
	{
		/// <summary>
		/// Dash lengths are not kept in this stub, so every line family is continuous, unlike
		/// ACadSharp, whose pattern lines also carry their dash lengths.
		/// </summary>
		public double Angle { get; set; }
		public XY BasePoint { get; set; }
		public XY Offset { get; set; }
	}
}
