using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Builds the hub's controls in code with the brushes App.xaml holds: cards, headers, chips,
/// badges, buttons, fields and the brand mark, plus the money and quantity formats.
/// </summary>
internal static class MelvivikHubUi
{
    /// <summary>
    /// Spaces group thousands and a comma marks decimals, whatever the machine's culture:
    /// 12345.5 gives "12 345,5".
    /// </summary>
    private static readonly NumberFormatInfo Numbers = new() { NumberGroupSeparator = "\u00A0", NumberDecimalSeparator = "," };

    /// <summary>An App.xaml brush by key; an unknown key throws.</summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// The same colour with the given alpha (0–255); a brush that is not a solid colour comes back
    /// unchanged.
    /// </summary>
    public static Brush WithAlpha(Brush brush, byte alpha) => brush is SolidColorBrush solid
        ? new SolidColorBrush(Color.FromArgb(alpha, solid.Color.R, solid.Color.G, solid.Color.B))
        : brush;

    public static string FmtMoney(double value) => FmtQty(value) + " сомони";

    public static string FmtQty(double value) => value.ToString("#,0.##", Numbers);

    /// <summary>The window itself once its content is loaded (a dialog needs its XamlRoot), else null.</summary>
    public static Window? RootOf(Window window) => window.Content?.XamlRoot is null ? null : window;

    public static Border GradientHeader(string title, string subtitle)
    {
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)), TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(22, 18, 22, 18),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(255, 79, 70, 229), Offset = 0 },
                    new GradientStop { Color = Color.FromArgb(255, 109, 40, 217), Offset = 1 },
                },
            },
        };
    }

    public static ScrollViewer WrapScroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Child = child,
        Background = Res("HubPanelBrush"),
        BorderBrush = Res("HubBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(padding),
    };

    public static Border WrapCard(UIElement child) => Card(child, 18);

    /// <summary>A glyph on the accent's soft colour, drawn in its strong colour.</summary>
    public static Border IconChip(string glyph, string accentKey, double size = 40) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 0.3),
        Background = Res(accentKey + "SoftBrush"),
        Child = new FontIcon { Glyph = glyph, FontSize = size * 0.45, Foreground = Res(accentKey + "Brush") },
    };

    public static Border MetricTile(string glyph, string caption, string value, string accentKey)
    {
        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(IconChip(glyph, accentKey, 40));
        inner.Children.Add(new TextBlock { Text = caption, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Res("HubMutedTextBrush") });
        inner.Children.Add(new TextBlock { Text = value, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Res("HubTextBrush"), TextWrapping = TextWrapping.Wrap });
        return Card(inner, 18);
    }

    /// <summary>Rounded-capsule label tinted with the brush.</summary>
    public static Border PillBadge(string text, string brushKey) => Badge(text, brushKey, 999, new Thickness(10, 4, 10, 4), 12);

    /// <summary>Small square-cornered label tinted with the brush.</summary>
    public static Border MakeBadge(string text, string brushKey) => Badge(text, brushKey, 8, new Thickness(8, 2, 8, 2), 11);

    private static Border Badge(string text, string brushKey, double radius, Thickness padding, double fontSize)
    {
        var brush = Res(brushKey);
        return new Border
        {
            Background = WithAlpha(brush, 28),
            CornerRadius = new CornerRadius(radius),
            Padding = padding,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeights.SemiBold, Foreground = brush },
        };
    }

    public static Button PrimaryButton(string text) => new()
    {
        Content = text,
        Background = Res("HubAccentBrush"),
        Foreground = new SolidColorBrush(Colors.White),
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(16, 8, 16, 8),
        FontWeight = FontWeights.SemiBold,
    };

    public static Button SoftButton(string text) => new()
    {
        Content = text,
        Background = Res("HubAccentSoftBrush"),
        Foreground = Res("HubAccentDarkBrush"),
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(16, 8, 16, 8),
        FontWeight = FontWeights.SemiBold,
    };

    public static TextBox InputField(string header, string placeholder) => new()
    {
        Header = header,
        PlaceholderText = placeholder,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    public static PasswordBox PasswordField(string header, string? placeholder = null) => new()
    {
        Header = header,
        PlaceholderText = placeholder ?? string.Empty,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>A bare text field in the hub's field colours, for dialogs that set their own placeholder.</summary>
    public static TextBox Field() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        CornerRadius = new CornerRadius(6),
        Background = Res("HubFieldBrush"),
        Foreground = Res("HubTextBrush"),
        BorderBrush = Res("HubFieldBorderBrush"),
    };

    public static StackPanel BuildLegendItem(string label, Brush brush)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = brush, VerticalAlignment = VerticalAlignment.Center });
        item.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Res("HubMutedTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        return item;
    }

    /// <summary>The brand mark alone: a light hexagon with three rising indigo bars.</summary>
    public static FrameworkElement BrandGlyph(double size) => Mark(size, badge: false);

    /// <summary>The brand mark on its rounded indigo-gradient plate.</summary>
    public static Border BrandBadge(double size) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size * 118 / 512),
        Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(255, 79, 70, 229), Offset = 0 },
                new GradientStop { Color = Color.FromArgb(255, 49, 46, 129), Offset = 1 },
            },
        },
        Child = Mark(size, badge: true),
    };

    /// <summary>
    /// Drawn in a 512×512 design space and scaled to size. The badge variant has a smaller hexagon
    /// and shorter bars so the mark sits inside the plate.
    /// </summary>
    private static Viewbox Mark(double size, bool badge)
    {
        var canvas = new Canvas { Width = 512, Height = 512 };
        var hex = new Polygon { Fill = new SolidColorBrush(Color.FromArgb(255, 238, 242, 255)) };
        var points = badge
            ? new[] { (256, 88), (398, 170), (398, 342), (256, 424), (114, 342), (114, 170) }
            : new[] { (256, 64), (414, 155), (414, 347), (256, 438), (98, 347), (98, 155) };
        foreach (var (x, y) in points)
            hex.Points.Add(new Point(x, y));
        canvas.Children.Add(hex);
        var bars = badge
            ? new[] { (176, 272, 44, 88), (234, 224, 44, 136), (292, 176, 44, 184) }
            : new[] { (168, 268, 48, 100), (232, 216, 48, 152), (296, 164, 48, 204) };
        foreach (var (x, y, w, h) in bars)
        {
            var bar = new Rectangle { Width = w, Height = h, RadiusX = 12, RadiusY = 12, Fill = new SolidColorBrush(Color.FromArgb(255, 67, 56, 202)) };
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, y);
            canvas.Children.Add(bar);
        }
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }
}
