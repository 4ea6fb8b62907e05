/*
 * Draws one equal-width bar per step and keeps references to the bars, so SetCurrent can recolour
 * them in place without rebuilding the grid.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>
/// Compact wizard progress: one segment per step. Completed and current steps glow in the
/// primary colour, upcoming steps stay muted.
/// </summary>
public sealed class StepIndicator : ContentView
{
    private static readonly Color Track = Color.FromArgb("#E2E8F0");
    private readonly List<Border> segments = new();

    public StepIndicator(int steps, int current = 0)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        for (int i = 0; i < steps; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var segment = new Border
            {
                HeightRequest = 8,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = Theme.RadiusFull }
            };
            segments.Add(segment);
            grid.Add(segment, i, 0);
        }

        Content = grid;
        SetCurrent(current);
    }

    public void SetCurrent(int index)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            // The segment at the index is full primary, earlier ones are primary at 45% alpha, and
            // later ones use the track colour. Example: with 4 steps, index 2 gives faded, faded,
            // full, track. A negative index leaves every segment on the track colour, and an index
            // past the end shows them all faded.
            segments[i].BackgroundColor = i == index
                ? Theme.Primary
                : i < index ? Theme.Primary.WithAlpha(0.45f) : Track;
        }
    }
}
