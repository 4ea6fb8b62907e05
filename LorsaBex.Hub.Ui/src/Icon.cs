/*
 * Icon shows a glyph string in the MaterialIcons font, centred in its bounds. IconChip puts such
 * an Icon in the middle of a circular Border tinted with the soft accent.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>Глиф из шрифта MaterialIcons.</summary>
public sealed class Icon : Label
{
	public Icon(string glyph, double size = 22, Color? color = null)
	{
		Text = glyph;
		FontFamily = "MaterialIcons";
		FontSize = size;
		TextColor = color ?? Theme.TextPrimary;
		HorizontalTextAlignment = TextAlignment.Center;
		VerticalTextAlignment = TextAlignment.Center;
		VerticalOptions = LayoutOptions.Center;
	}
}

/// <summary>Круглая тонированная подложка с глифом по центру.</summary>
public sealed class IconChip : Border
{
	public IconChip(string glyph, Color accentStrong, Color accentSoft, double size = 44,
		double? iconSize = null)
	{
		BackgroundColor = accentSoft;
		StrokeThickness = 0;
		HeightRequest = size;
		WidthRequest = size;
		// A corner radius of half the size turns the square Border into a circle.
		StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = size / 2 };
		HorizontalOptions = LayoutOptions.Center;
		VerticalOptions = LayoutOptions.Center;
		// Without an explicit iconSize, the glyph is half the chip size rounded; for example, 44
		// gives 22.
		Content = new Icon(glyph, iconSize ?? Math.Round(size * 0.5), accentStrong)
		{
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
		};
	}
}
