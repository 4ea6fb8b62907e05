/*
 * Renders dated amounts as a gradient-filled area under a stroked line, using a private IDrawable
 * that the view holds for its whole life. SetData swaps the point list and invalidates the view,
 * and Draw reads that list on the next render. Draw wraps its work in SaveState and RestoreState
 * on both exit paths.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>
/// Lightweight sales-trend chart: a filled area and line across the selected period, with
/// the period high/low annotated.
/// </summary>
public sealed class TrendChartView : GraphicsView
{
    private readonly TrendDrawable drawable = new();

    public TrendChartView()
    {
        Drawable = drawable;
        HeightRequest = 180;
        BackgroundColor = Colors.Transparent;
    }

    public void SetData(IReadOnlyList<(DateOnly Date, decimal Amount, int Count)> points)
    {
        drawable.Points = points;
        Invalidate();
    }

    private sealed class TrendDrawable : IDrawable
    {
        public IReadOnlyList<(DateOnly Date, decimal Amount, int Count)> Points { get; set; } = Array.Empty<(DateOnly, decimal, int)>();

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            canvas.SaveState();
            canvas.Antialias = true;
            canvas.FontColor = Theme.TextSecondary;
            canvas.FontSize = 13;

            // With fewer than two points a centred message is shown instead. This also stops X
            // from dividing by Count - 1 = 0 and keeps Min and Max from running on an empty list.
            if (Points.Count < 2)
            {
                canvas.DrawString("Нет данных за период", dirtyRect.X, dirtyRect.Y,
                    dirtyRect.Width, dirtyRect.Height, HorizontalAlignment.Center, VerticalAlignment.Center);
                canvas.RestoreState();
                return;
            }

            // Insets 6 on each side, 20 at the top for the high/low text and 22 at the bottom for
            // the dates. Both sizes are clamped to at least 1, so a tiny view never gets a
            // negative size.
            var plot = new RectF(dirtyRect.X + 6, dirtyRect.Y + 20, Math.Max(dirtyRect.Width - 12, 1), Math.Max(dirtyRect.Height - 20 - 22, 1));
            var minAmount = Points.Min(p => p.Amount);
            var maxAmount = Points.Max(p => p.Amount);
            var min = (float)minAmount;
            var range = (float)(maxAmount - minAmount);

            // Maps amounts linearly, so the minimum sits on the bottom edge and the maximum on the
            // top. Example: with min 100, max 300, height 100 and value 200, the point lands 50
            // above the bottom. When every amount is equal the range is 0, and the line lies flat
            // at mid-height.
            float Y(decimal value) => range <= 0
                ? plot.Center.Y
                : plot.Bottom - ((float)value - min) / range * plot.Height;
            // Points are spaced evenly by index, not by date. With 5 points, index 2 lands at half
            // the width.
            float X(int index) => plot.Left + (float)index / (Points.Count - 1) * plot.Width;

            var area = new PathF();
            area.MoveTo(X(0), plot.Bottom);
            for (int i = 0; i < Points.Count; i++) area.LineTo(X(i), Y(Points[i].Amount));
            area.LineTo(X(Points.Count - 1), plot.Bottom);
            area.Close();

            // The gradient points are relative to the plot rectangle, so 0 to 1 on Y fades the
            // fill from its top to its bottom.
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartColor = Theme.PrimaryAccent.WithAlpha(0.38f), EndColor = Theme.PrimaryAccent.WithAlpha(0.03f),
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)
            }, plot);
            canvas.FillPath(area);

            var line = new PathF();
            line.MoveTo(X(0), Y(Points[0].Amount));
            for (int i = 1; i < Points.Count; i++) line.LineTo(X(i), Y(Points[i].Amount));
            canvas.StrokeColor = Theme.Primary;
            canvas.StrokeSize = 3;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.DrawPath(line);

            // High / low annotations above the plot area.
            canvas.FontColor = Theme.TextSecondary;
            canvas.FontSize = 13;
            // Both labels share one 16-high strip across the top, with the high aligned left and
            // the low aligned right.
            var top = new RectF(plot.Left, dirtyRect.Y, plot.Width, 16);
            canvas.DrawString("макс " + Formats.MoneyText(maxAmount), top.X, top.Y, top.Width, top.Height,
                HorizontalAlignment.Left, VerticalAlignment.Center);
            canvas.DrawString("мин " + Formats.MoneyText(minAmount), top.X, top.Y, top.Width, top.Height,
                HorizontalAlignment.Right, VerticalAlignment.Center);

            // The first and last dates sit in the 22-high band reserved below the plot, with the
            // day before the month.
            var bottom = new RectF(plot.Left, plot.Bottom + 4, plot.Width, 18);
            canvas.DrawString(Points[0].Date.ToString("dd.MM"), bottom.X, bottom.Y, bottom.Width, bottom.Height,
                HorizontalAlignment.Left, VerticalAlignment.Center);
            canvas.DrawString(Points[^1].Date.ToString("dd.MM"), bottom.X, bottom.Y, bottom.Width, bottom.Height,
                HorizontalAlignment.Right, VerticalAlignment.Center);

            canvas.RestoreState();
        }
    }
}
