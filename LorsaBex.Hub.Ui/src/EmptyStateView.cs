/*
 * Builds a centred empty-state column with an icon chip, a word-wrapped message and an optional
 * action button.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>Пустое состояние: круглый значок-глиф + текст + кнопка действия;
/// accent-цвета значка задаются параметрами.</summary>
public sealed class EmptyStateView : ContentView
{
	public EmptyStateView(string glyph, string message, string? actionText = null,
		Action? onAction = null, Color? accentStrong = null, Color? accentSoft = null)
	{
		var stack = new VerticalStackLayout
		{
			Spacing = 10,
			Padding = new Thickness(12, 18),
			HorizontalOptions = LayoutOptions.Center,
		};
		// Uses a 56-unit chip with a 28-unit glyph; colours default to the theme's secondary-text
		// and field colours.
		stack.Children.Add(new IconChip(glyph, accentStrong ?? Theme.TextSecondary,
			accentSoft ?? Theme.Field, 56, 28));
		stack.Children.Add(new Label
		{
			Text = message,
			TextColor = Theme.TextSecondary,
			FontSize = 13,
			HorizontalOptions = LayoutOptions.Center,
			HorizontalTextAlignment = TextAlignment.Center,
			LineBreakMode = LineBreakMode.WordWrap,
		});
		// The button is added only when its text is not blank and a callback is given.
		if (!string.IsNullOrWhiteSpace(actionText) && onAction is not null)
		{
			var button = UI.SoftButton(actionText);
			button.HorizontalOptions = LayoutOptions.Center;
			button.Clicked += (_, _) => onAction();
			stack.Children.Add(button);
		}
		Content = stack;
	}
}
