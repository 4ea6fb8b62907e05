/*
 * Builds a row card purely from constructor arguments and keeps no state of its own, so changing a
 * row means building a new one. Optional pieces go left to right into a one-row grid, each in its
 * own column added by a local helper. The grid sits inside a white rounded border, which also
 * carries any tap recognizer.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>
/// Touch-friendly list row: a context dot or leading view, two-line content and an optional
/// trailing value or view. When <paramref name="onTap"/> is supplied the row is tappable.
/// </summary>
public sealed class ListRow : ContentView
{
    public ListRow(
        string title,
        string? subtitle = null,
        Color? dotColor = null,
        string? trailingText = null,
        Color? trailingColor = null,
        View? trailingView = null,
        bool chevron = false,
        Action? onTap = null,
        View? leading = null)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        var column = 0;

        // Adds a column definition, places the view in it and then advances the counter, so the
        // order of calls is the visual order. Example: a dot, the text, a trailing text and a
        // chevron give columns Auto, Star, Auto, Auto at indexes 0 to 3.
        void Add(View view, GridLength width)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(width));
            grid.Add(view, column++, 0);
        }

        // Context: an explicit leading view wins, then the 10pt status dot.
        if (leading != null)
        {
            // Overwrites any vertical option the caller set on this view, so that it centres
            // against the text.
            leading.VerticalOptions = LayoutOptions.Center;
            Add(leading, GridLength.Auto);
        }
        else if (dotColor != null)
        {
            // Ignored when a leading view is given. A 10 by 10 square with corner radius 5 renders
            // as a circle.
            Add(new Border
            {
                BackgroundColor = dotColor,
                HeightRequest = 10,
                WidthRequest = 10,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 5 },
                VerticalOptions = LayoutOptions.Center
            }, GridLength.Auto);
        }

        var text = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };
        text.Children.Add(new Label
        {
            Text = title,
            TextColor = Theme.TextPrimary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation
        });

        // A whitespace-only subtitle adds no label, while the title label is added even when it is
        // empty.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            text.Children.Add(new Label
            {
                Text = subtitle,
                TextColor = Theme.TextSecondary,
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap
            });
        }

        // This is the only Star column, so it takes the leftover width and the title truncates
        // instead of pushing the trailing items off the row.
        Add(text, GridLength.Star);

        // trailingView wins over trailingText, and trailingColor only affects the text label.
        if (trailingView != null)
        {
            trailingView.VerticalOptions = LayoutOptions.Center;
            Add(trailingView, GridLength.Auto);
        }
        else if (!string.IsNullOrWhiteSpace(trailingText))
        {
            Add(new Label
            {
                Text = trailingText,
                TextColor = trailingColor ?? Theme.TextPrimary,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                VerticalOptions = LayoutOptions.Center
            }, GridLength.Auto);
        }

        if (chevron)
        {
            Add(new Icon(Icons.ChevronRight, 22, Theme.TextPlaceholder), GridLength.Auto);
        }

        var surface = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 64,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = grid
        };

        // The recognizer sits on the border, so the padding is tappable too. Without onTap the row
        // has no recognizer at all.
        if (onTap != null)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => onTap();
            surface.GestureRecognizers.Add(tap);
        }

        Content = surface;
    }
}
