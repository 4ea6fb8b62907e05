/*
 * Draws a bar chart of label/value pairs, with an optional line series through the bar centres and
 * an optional "макс" caption at the top. SetData swaps in the drawable's three inputs and
 * invalidates, so the next Draw reads them. Bars and line share one vertical scale set by the
 * largest value in either. When neither series has a positive value, a placeholder message is
 * drawn instead.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>Барный график: один цвет + опциональная линия-наложение +
/// подписи снизу + заметка «макс ...».</summary>
public sealed class ColumnChartView : GraphicsView
{
	sealed class ColumnDrawable : IDrawable
	{
		public IReadOnlyList<ColumnPoint> Columns { get; set; } = [];
		public IReadOnlyList<double>? Overlay { get; set; }
		public string? MaxText { get; set; }

		public void Draw(ICanvas canvas, RectF dirtyRect)
		{
			canvas.SaveState();
			canvas.Antialias = true;
			canvas.FontColor = Theme.TextSecondary;
			canvas.FontSize = 13;
			// The overlay counts as data only if at least one of its values is positive.
			var overlayHasData = Overlay is { Count: > 0 } && Overlay.Any(v => v > 0);
			if (Columns.Count == 0 || (Columns.All(c => c.Value <= 0) && !overlayHasData))
			{
				canvas.DrawString("Нет данных за период", dirtyRect.X, dirtyRect.Y,
					dirtyRect.Width, dirtyRect.Height, HorizontalAlignment.Center, VerticalAlignment.Center);
				canvas.RestoreState();
				return;
			}
			// Reserves 20 at the top for the caption and 20 at the bottom for labels, with 2 at
			// each side; Max(…, 1) keeps sizes positive on tiny views.
			var plot = new RectF(dirtyRect.X + 2, dirtyRect.Y + 20, Math.Max(dirtyRect.Width - 4, 1),
				Math.Max(dirtyRect.Height - 20 - 20, 1));
			var max = (float)Columns.Max(c => c.Value);
			if (Overlay is { Count: > 0 }) max = Math.Max(max, (float)Overlay.Max());
			if (max <= 0) max = 1;
			// Every column gets an equal slot, and its bar is 62% of the slot but at least 2 wide;
			// for example, width 300 with 10 columns gives slot 30 and bar 18.6.
			var slot = plot.Width / Columns.Count;
			var barWidth = Math.Max(slot * .62f, 2);

			canvas.StrokeColor = Theme.BorderSoft;
			canvas.StrokeSize = 1;
			canvas.DrawLine(plot.Left, plot.Bottom, plot.Right, plot.Bottom);

			for (var i = 0; i < Columns.Count; i++)
			{
				var (label, value) = Columns[i];
				var center = plot.Left + slot * i + slot / 2;
				// Scales linearly against max; for example, value 10 with max 50 and plot height
				// 130 gives 26. A negative value gives a negative height and is not drawn.
				var barHeight = (float)value / max * plot.Height;
				// Tiny positive values are raised to a height of 3 so they stay visible.
				if (value > 0 && barHeight < 3) barHeight = 3;
				if (barHeight > 0)
				{
					canvas.FillColor = Theme.Primary;
					canvas.FillRoundedRectangle(center - barWidth / 2, plot.Bottom - barHeight,
						barWidth, barHeight, Math.Min(4f, barWidth / 2));
				}
				if (!string.IsNullOrEmpty(label))
				{
					canvas.FontColor = Theme.TextSecondary;
					canvas.FontSize = 10;
					// The label box is three slots wide and centred on the bar, so a label can be
					// wider than its own slot.
					canvas.DrawString(label, center - slot * 1.5f, plot.Bottom + 4,
						slot * 3, 14, HorizontalAlignment.Center, VerticalAlignment.Top);
				}
			}

			// The line needs at least two points and only covers indexes present in both the
			// columns and the overlay.
			if (Overlay is { Count: > 1 })
			{
				var path = new PathF();
				var count = Math.Min(Overlay.Count, Columns.Count);
				for (var i = 0; i < count; i++)
				{
					var center = plot.Left + slot * i + slot / 2;
					var y = plot.Bottom - (float)Overlay[i] / max * plot.Height;
					if (i == 0) path.MoveTo(center, y); else path.LineTo(center, y);
				}
				canvas.StrokeColor = Theme.AccentSky;
				canvas.StrokeSize = 2.5f;
				canvas.StrokeLineCap = LineCap.Round;
				canvas.StrokeLineJoin = LineJoin.Round;
				canvas.DrawPath(path);
			}

			if (!string.IsNullOrEmpty(MaxText))
			{
				canvas.FontColor = Theme.TextSecondary;
				canvas.FontSize = 13;
				canvas.DrawString("макс " + MaxText, plot.Left, dirtyRect.Y, plot.Width, 16,
					HorizontalAlignment.Left, VerticalAlignment.Center);
			}
			canvas.RestoreState();
		}
	}

	/// <summary>
	/// A single drawable is reused; SetData changes its properties, and Invalidate triggers a
	/// redraw.
	/// </summary>
	readonly ColumnDrawable drawable = new();

	public ColumnChartView(double height = 170)
	{
		Drawable = drawable;
		HeightRequest = height;
		BackgroundColor = Colors.Transparent;
	}

	public void SetData(IReadOnlyList<ColumnPoint> columns, IReadOnlyList<double>? overlay = null, string? maxText = null)
	{
		drawable.Columns = columns;
		drawable.Overlay = overlay;
		drawable.MaxText = maxText;
		Invalidate();
	}
}
