using Microsoft.Maui.Controls.Shapes;

namespace LorsaBex.Hub;

/// <summary>Round avatar with a person's initials; the same name always gets the same accent pair.</summary>
public sealed class Avatar : Border
{
    public Avatar(string name, double size)
    {
        var (strong, soft) = Theme.AccentPairs[name.Sum(c => (int)c) % Theme.AccentPairs.Length];
        BackgroundColor = soft;
        StrokeThickness = 0;
        HeightRequest = size;
        WidthRequest = size;
        StrokeShape = new RoundRectangle { CornerRadius = size / 2 };
        VerticalOptions = LayoutOptions.Center;
        Content = new Label
        {
            Text = Initials(name),
            FontSize = Math.Round(size * 0.38),
            FontAttributes = FontAttributes.Bold,
            TextColor = strong,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
        };
    }

    /// <summary>First letters of the first two words: "Анна Иванова" gives "АИ"; a blank name gives "?".</summary>
    private static string Initials(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length == 0 ? "?" : string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
    }
}
