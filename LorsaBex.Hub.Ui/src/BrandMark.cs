/*
 * Draws the logo as vectors: a light hexagon and three rounded bars, optionally on a rounded
 * square with a diagonal gradient. Shapes are laid out in a 512-unit square and scaled by k. The
 * badge variant uses a smaller hexagon and smaller bars so they fit inside the tile.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>Фирменный знак в координатах 512×512: светлый шестигранник и три
/// индиго-бара; в режиме badge — на скруглённой подложке с indigo-градиентом.
/// Рисуется на GraphicsView — без картинок.</summary>
public sealed class BrandMark : GraphicsView
{
	sealed class BrandMarkDrawable(bool badge) : IDrawable
	{
		public void Draw(ICanvas canvas, RectF dirtyRect)
		{
			// Uses the smaller side so the mark stays square; for example, 100×80 gives s = 80 and
			// k = 0.15625.
			var s = Math.Min(dirtyRect.Width, dirtyRect.Height);
			var k = s / 512f;
			canvas.Antialias = true;
			if (badge)
			{
				// Gradient points are relative to the s×s rectangle, so the colour runs from
				// top-left to bottom-right.
				canvas.SetFillPaint(new LinearGradientPaint
				{
					StartColor = Color.FromArgb("#4F46E5"),
					EndColor = Color.FromArgb("#312E81"),
					StartPoint = new Point(0, 0),
					EndPoint = new Point(1, 1),
				}, new RectF(0, 0, s, s));
				canvas.FillRoundedRectangle(0, 0, s, s, 118 * k);
			}
			var hex = new PathF();
			var points = badge
				? new[] { (256f, 88f), (398f, 170f), (398f, 342f), (256f, 424f), (114f, 342f), (114f, 170f) }
				: new[] { (256f, 64f), (414f, 155f), (414f, 347f), (256f, 438f), (98f, 347f), (98f, 155f) };
			hex.MoveTo(points[0].Item1 * k, points[0].Item2 * k);
			for (var i = 1; i < points.Length; i++)
				hex.LineTo(points[i].Item1 * k, points[i].Item2 * k);
			hex.Close();
			canvas.FillColor = Color.FromArgb("#EEF2FF");
			canvas.FillPath(hex);
			canvas.FillColor = Color.FromArgb("#4338CA");
			var bars = badge
				? new[] { (176f, 272f, 44f, 88f), (234f, 224f, 44f, 136f), (292f, 176f, 44f, 184f) }
				: new[] { (168f, 268f, 48f, 100f), (232f, 216f, 48f, 152f), (296f, 164f, 48f, 204f) };
			// Each tuple is x, y, width, height. Bottoms line up: 272+88, 224+136 and 176+184 all
			// equal 360 (368 in the plain variant), so the bars rise toward the right.
			foreach (var (x, y, w, h) in bars)
				canvas.FillRoundedRectangle(x * k, y * k, w * k, h * k, 12 * k);
		}
	}

	public BrandMark(double size, bool badge = false)
	{
		WidthRequest = size;
		HeightRequest = size;
		// Lets taps pass through the logo to whatever lies beneath it.
		InputTransparent = true;
		Drawable = new BrandMarkDrawable(badge);
	}
}
