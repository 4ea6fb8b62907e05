/*
 * Shows a modal sheet over a ContentPage by adding a full-size Grid overlay to the page's root
 * grid. If the page content is not already a Grid, the content is first wrapped in a new one.
 * ShowAsync awaits the caller's TaskCompletionSource: the caller's content sets a real result,
 * while a scrim tap, TryDismissCurrent or Reset sets default. Once that task completes, CloseAsync
 * animates the sheet out and removes it. The static current field refuses a second sheet while one
 * is registered.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace LorsaBex.Hub;

/// <summary>
/// Нативная bottom-sheet шторка поверх текущей страницы (вместо Android-диалогов и
/// нативных Picker/TimePicker/DatePicker): полупрозрачный дим, панель с ручкой и
/// заголовком, тап по диму — закрывает. Результат — в
/// TaskCompletionSource; прерванный диалог (пересоздание страницы) = null.
/// </summary>
public sealed class BottomSheet : Grid
{
	static BottomSheet? current;

	readonly Border panel;
	readonly BoxView scrim;
	/// <summary>
	/// Set by ShowAsync to complete the task with default; invoked by a scrim tap,
	/// TryDismissCurrent and Reset.
	/// </summary>
	Action? dismiss;
	/// <summary>
	/// Set when closing starts, so CloseAsync animates and removes the sheet at most once.
	/// </summary>
	bool closing;

	BottomSheet(string title, View content)
	{
		var dragHandle = new Border
		{
			BackgroundColor = Color.FromArgb("#CBD5E1"),
			StrokeThickness = 0,
			WidthRequest = 40,
			HeightRequest = 4,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 2 },
			HorizontalOptions = LayoutOptions.Center,
		};
		var body = new VerticalStackLayout
		{
			Spacing = 12,
			Padding = new Thickness(20, 10, 20, 24),
			Children =
			{
				dragHandle,
				new Label
				{
					Text = title,
					FontSize = 20,
					FontAttributes = FontAttributes.Bold,
					TextColor = Theme.TextPrimary,
					LineBreakMode = LineBreakMode.TailTruncation,
				},
				content,
			},
		};
		// VerticalOptions End pins the panel to the bottom, and the ScrollView lets content taller
		// than MaximumHeightRequest scroll.
		panel = new Border
		{
			BackgroundColor = Colors.White,
			StrokeThickness = 0,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(24, 24, 0, 0) },
			VerticalOptions = LayoutOptions.End,
			Content = new ScrollView { Content = body },
		};
		// Starts fully transparent and is faded in by ShowAsync.
		scrim = new BoxView { Color = Color.FromArgb("#0F172A").WithAlpha(.45f), Opacity = 0 };
		var tap = new TapGestureRecognizer();
		tap.Tapped += (_, _) => dismiss?.Invoke();
		scrim.GestureRecognizers.Add(tap);
		// The scrim is added before the panel, so the panel is layered on top of it.
		Add(scrim);
		Add(panel);
	}

	public static async Task<T?> ShowAsync<T>(ContentPage page, string title, View content,
		TaskCompletionSource<T?> completion)
	{
		// A request made while a sheet is registered completes immediately with default, so its
		// caller does not wait forever.
		if (current is not null)
		{
			completion.TrySetResult(default);
			return default;
		}
		var host = EnsureGridRoot(page);
		// A page with no content returns default without setting a result on completion.
		if (host is null) return default;

		var sheet = new BottomSheet(title, content);
		sheet.dismiss = () => completion.TrySetResult(default);
		current = sheet;
		// Spanning every row and column makes the overlay cover the whole host; Max(…, 1) handles
		// a grid with no definitions.
		SetRowSpan(sheet, Math.Max(host.RowDefinitions.Count, 1));
		SetColumnSpan(sheet, Math.Max(host.ColumnDefinitions.Count, 1));
		// Starts the panel one page-height below its place; before layout the height is not
		// positive, so 900 is used instead.
		sheet.panel.TranslationY = page.Height > 0 ? page.Height : 900;
		if (page.Height > 0)
			sheet.panel.MaximumHeightRequest = page.Height * .86;
		host.Add(sheet);
		// Animations are not awaited, so waiting on the result begins at once.
		_ = sheet.scrim.FadeTo(1, 200);
		_ = sheet.panel.TranslateTo(0, 0, 220, Easing.CubicOut);
		var result = await completion.Task;
		await sheet.CloseAsync(host);
		return result;
	}

	/// <summary>Закрывает текущий диалог с результатом null (аппаратный Back на Android).</summary>
	public static bool TryDismissCurrent()
	{
		var sheet = current;
		// Returns true whenever a sheet is registered, even one already closing, and false only
		// when there is none.
		if (sheet is null || sheet.closing) return sheet is not null;
		sheet.dismiss?.Invoke();
		return true;
	}

	/// <summary>Немедленно убирает диалог — страховка при следующем открытии страницы.</summary>
	public static void Reset()
	{
		var sheet = current;
		if (sheet is null) return;
		// Clearing current and setting closing first makes the later CloseAsync from ShowAsync
		// return early; the sheet is removed at once, with no animation.
		current = null;
		sheet.closing = true;
		sheet.dismiss?.Invoke();
		if (sheet.Parent is Grid host) host.Remove(sheet);
	}

	async Task CloseAsync(Grid host)
	{
		if (closing) return;
		closing = true;
		// Clears the reference only if it still points to this sheet.
		if (ReferenceEquals(current, this)) current = null;
		// Slides the panel its own height plus 24 below the screen; for example, 400 becomes 424.
		var distance = panel.Height > 0 ? panel.Height + 24 : 900;
		await Task.WhenAll(scrim.FadeTo(0, 180), panel.TranslateTo(0, distance, 180, Easing.CubicIn));
		host.Remove(this);
	}

	static Grid? EnsureGridRoot(ContentPage page)
	{
		// An existing Grid root is reused; otherwise the current content moves into a new Grid
		// that becomes the page content.
		if (page.Content is Grid grid) return grid;
		var original = page.Content;
		if (original is null) return null;
		grid = new Grid();
		page.Content = grid;
		grid.Add(original);
		return grid;
	}
}
