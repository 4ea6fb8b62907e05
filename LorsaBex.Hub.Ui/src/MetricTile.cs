/*
 * Stacks an optional icon badge, a caption, a large value and an optional delta line into one
 * column, then wraps that column with UI.Card. Nothing is kept on the instance, so updating a tile
 * means replacing it.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>
/// KPI tile: a caption, a prominent value and an optional delta line. With
/// <paramref name="glyph"/> supplied an accent icon badge leads the column.
/// </summary>
public sealed class MetricTile : ContentView
{
    public MetricTile(string caption, string value, Color? valueColor = null, string? delta = null,
        Color? deltaColor = null, string? glyph = null, Color? accentStrong = null, Color? accentSoft = null)
    {
        var column = new VerticalStackLayout { Spacing = 4 };

        if (glyph != null)
        {
            // Each missing accent colour falls back to the indigo pair on its own, so passing only
            // accentStrong keeps the default soft colour.
            var chip = new IconChip(glyph, accentStrong ?? Theme.AccentIndigo, accentSoft ?? Theme.AccentIndigoSoft, 40);
            chip.HorizontalOptions = LayoutOptions.Start;
            // Start alignment stops the badge from stretching across the column. The 6 bottom
            // margin adds to the stack's spacing of 4.
            chip.Margin = new Thickness(0, 0, 0, 6);
            column.Children.Add(chip);
        }

        column.Children.Add(new Label
        {
            Text = caption,
            FontSize = 13,
            TextColor = Theme.TextSecondary,
            LineBreakMode = LineBreakMode.TailTruncation
        });
        column.Children.Add(new Label
        {
            Text = value,
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            TextColor = valueColor ?? Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation
        });

        // A whitespace-only delta is skipped, whereas the caption and value labels are always
        // added, even when empty.
        if (!string.IsNullOrWhiteSpace(delta))
        {
            column.Children.Add(new Label
            {
                Text = delta,
                FontSize = 11,
                TextColor = deltaColor ?? Theme.TextSecondary,
                LineBreakMode = LineBreakMode.TailTruncation
            });
        }

        Content = UI.Card(column);
    }
}
