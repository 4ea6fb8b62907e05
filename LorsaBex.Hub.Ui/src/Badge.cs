/*
 * Builds small rounded status pills. A private constructor gives a soft background, no stroke,
 * fully rounded corners and a bold 12-point label in the strong colour, and five static factories
 * choose the Theme colour pair that matches each meaning.
 */
using Microsoft.Maui.Controls.Shapes;

namespace LorsaBex.Hub;

/// <summary>Small pill with a short status text, tinted by its meaning.</summary>
public sealed class Badge : Border
{
    /// <summary>
    /// Private, so each badge comes from a factory and uses one of the Theme pairs.
    /// </summary>
    private Badge(string text, Color strong, Color soft)
    {
        BackgroundColor = soft;
        StrokeThickness = 0;
        Padding = new Thickness(10, 4);
        StrokeShape = new RoundRectangle { CornerRadius = Theme.RadiusFull };
        // Start keeps the pill only as wide as its text instead of stretching across its row.
        HorizontalOptions = LayoutOptions.Start;
        VerticalOptions = LayoutOptions.Center;
        Content = new Label { Text = text, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = strong };
    }

    public static Badge Success(string text) => new(text, Theme.Success, Theme.SuccessSoft);

    public static Badge Warning(string text) => new(text, Theme.AccentAmber, Theme.WarningSoft);

    public static Badge Danger(string text) => new(text, Theme.Danger, Theme.DangerSoft);

    public static Badge Info(string text) => new(text, Theme.AccentSky, Theme.AccentSkySoft);

    public static Badge Neutral(string text) => new(text, Theme.TextSecondary, Theme.Field);
}
