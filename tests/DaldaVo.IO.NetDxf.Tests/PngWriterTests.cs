using DaldaVo.IO.Png;
using SkiaSharp;
using Xunit;

namespace DaldaVo.IO.NetDxf.Tests;

public class PngWriterTests
{
	[Fact]
	public void Png_has_asked_size_and_geometry_in_layer_colours()
	{
		var ir = Sample.Drawing();
		var png = PngWriter.Write(ir, 400, 300, 20);
		using var bmp = SKBitmap.Decode(png);
		Assert.Equal((400, 300), (bmp.Width, bmp.Height));

		// Same mapping as the writer: one scale, Y flipped, margin 20.
		var ext = ir.GetExtents()!;
		double s = Math.Min(360 / ext.Width, 260 / ext.Height);
		SKColor At(double x, double y) => bmp.GetPixel((int)Math.Round(20 + (x - ext.MinX) * s), (int)Math.Round(280 - (y - ext.MinY) * s));
		// The darkest pixel near a stroke (antialiasing spreads a 1px line).
		SKColor Near(double x, double y)
		{
			var c = At(x, y);
			int px = (int)Math.Round(20 + (x - ext.MinX) * s), py = (int)Math.Round(280 - (y - ext.MinY) * s);
			for (int dx = -2; dx <= 2; dx++)
				for (int dy = -2; dy <= 2; dy++)
				{
					var q = bmp.GetPixel(px + dx, py + dy);
					if (q.Red + q.Green + q.Blue < c.Red + c.Green + c.Blue) c = q;
				}
			return c;
		}

		var wall = Near(50, 0);                  // bottom edge, WALL = ACI 1 (red)
		Assert.True(wall.Red > wall.Green + 80 && wall.Red > wall.Blue + 80, $"wall {wall}");
		var fill = At(20, 20);                   // inside the SOLID hatch, FILL = ACI 3 (green)
		Assert.True(fill.Green > fill.Red + 40 && fill.Green > fill.Blue + 40, $"fill {fill}");
		var mark = Near(60, 22);                 // top of the insert's circle (radius 2 at 60,20), NOTE = ACI 5 (blue)
		Assert.True(mark.Blue > mark.Red + 80, $"mark {mark}");
		Assert.Equal(SKColors.White, At(50, 10)); // open space inside the outline
		var arc = Near(112.5, 25);               // bulge 0.5 on a 50 chord bows the right edge out to x = 112.5
		Assert.True(arc.Red > arc.Green + 80, $"arc {arc}");
	}
}
