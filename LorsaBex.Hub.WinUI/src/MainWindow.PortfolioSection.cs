/*
 * Builds the analytics cards for top products and staff productivity, and the whole portfolio view
 * with its period switch, summary tiles and per-business cards. BuildPortfolioSection must run
 * first, because it creates the toggle buttons, status line and content panel and stores them in
 * fields. The load and render methods return early while those fields are null. A period click
 * goes through SetPortfolioPeriod to LoadPortfolioAsync, which fetches the summary, keeps it in
 * portfolioData and hands it to RenderPortfolio to rebuild the content. The portfolioLoading flag
 * and a re-check of portfolioDays after each load keep one request in flight while still ending on
 * the last chosen period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    // -- analytics view -----------------------------------------------------------------------

    private Border BuildTopProductsCard(AnalyticsStoreDto store)
    {
        // Lists at most five entries of store.TopProducts in the order the DTO supplies; nothing
        // is re-sorted here, so the rank shown is simply that position.
        var list = new StackPanel { Spacing = 8 };
        list.Children.Add(TitleWithChip("\uE71B", "HubAccentViolet", "Топ товаров"));
        // With no products the card still has its title, plus one muted line instead of rows.
        if (store.TopProducts.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = "Нет продаж за период.", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 12 });
            return MelvivikHubUi.WrapCard(list);
        }

        var rank = 0;
        foreach (var product in store.TopProducts.Take(5))
        {
            // The counter is incremented before use, so badges read 1 to 5 rather than starting at
            // 0.
            rank++;
            var row = new Grid { ColumnSpacing = 10 };
            // Four columns: rank badge, a star column that lets the name wrap, quantity, then
            // revenue.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The first row uses amber and the rest indigo; the key is combined with "SoftBrush"
            // and "Brush", so both resources must exist for each accent name used.
            var rankAccent = rank == 1 ? "HubAccentAmber" : "HubAccentIndigo";
            var rankBadge = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = MelvivikHubUi.Res(rankAccent + "SoftBrush"), VerticalAlignment = VerticalAlignment.Center };
            rankBadge.Child = new TextBlock { Text = rank.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 13, FontWeight = FontWeights.Bold, Foreground = MelvivikHubUi.Res(rankAccent + "Brush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(rankBadge);

            var name = new TextBlock { Text = product.Name, Foreground = MelvivikHubUi.Res("HubTextBrush"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);

            // Quantity and revenue are cast to double for the shared formatters, which produce the
            // displayed text.
            var qty = new TextBlock { Text = MelvivikHubUi.FmtQty((double)product.Qty) + " ед", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(qty, 2);
            row.Children.Add(qty);

            var revenue = new TextBlock { Text = MelvivikHubUi.FmtMoney((double)product.Revenue), FontWeight = FontWeights.Bold, Foreground = MelvivikHubUi.Res("HubAccentDarkBrush"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(revenue, 3);
            row.Children.Add(revenue);

            list.Children.Add(row);
        }

        return MelvivikHubUi.WrapCard(list);
    }

    /// <summary>
    /// Shows every staff entry as a row with avatar initial, name, receipt profile and revenue, and
    /// highlights the leader.
    /// </summary>
    private Border BuildStaffProductivityCard(AnalyticsStoreDto store)
    {
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(TitleWithChip("\uE716", "HubAccentSky", "Сотрудники (продуктивность)"));
        if (store.Staff.Count == 0)
        {
            card.Children.Add(new TextBlock { Text = "Нет данных по сотрудникам за период.", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 12 });
            return MelvivikHubUi.WrapCard(card);
        }

        // Sorted by revenue, then by receipt count for ties, both descending; materialised to a
        // list so the loop can test the index.
        var sorted = store.Staff.OrderByDescending(s => s.Revenue).ThenByDescending(s => s.Receipts).ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            var s = sorted[i];
            // Only the first row can be the leader, and only with positive revenue; if every
            // revenue is 0, no row gets the badge or the green frame.
            var top = i == 0 && s.Revenue > 0;
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var accent = top ? "HubAccentEmerald" : "HubAccentIndigo";
            // Takes the first character of the trimmed name in upper case, so " anna" gives "A"; a
            // null or whitespace-only name shows "?" and never reaches the slice.
            var initial = string.IsNullOrWhiteSpace(s.Name) ? "?" : s.Name.Trim()[..1].ToUpperInvariant();
            var avatar = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = MelvivikHubUi.Res(accent + "SoftBrush"), VerticalAlignment = VerticalAlignment.Center };
            avatar.Child = new TextBlock { Text = initial, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = MelvivikHubUi.Res(accent + "Brush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(avatar);

            var mid = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var nameTb = new TextBlock { Text = s.Name, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = MelvivikHubUi.Res("HubTextBrush"), VerticalAlignment = VerticalAlignment.Center };
            nameRow.Children.Add(nameTb);
            if (top)
            {
                nameRow.Children.Add(MelvivikHubUi.MakeBadge("Лучший", "HubSuccessBrush"));
            }
            mid.Children.Add(nameRow);
            // For example 12 receipts and an average of 450 produce "чеков: 12 · средний чек: "
            // followed by the formatted 450.
            var profile = $"чеков: {s.Receipts} · средний чек: {MelvivikHubUi.FmtMoney((double)s.AvgReceipt)}";
            // The per-visitor ratio is optional and only appended when present, with two decimals
            // in invariant culture, so 1.5 shows as "1.50".
            if (s.ReceiptsPerVisitor is { } perVisitor)
            {
                profile += " · чеков/посетителя: " + perVisitor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
            mid.Children.Add(new TextBlock { Text = profile, Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(mid, 1);
            row.Children.Add(mid);

            var right = new TextBlock { Text = MelvivikHubUi.FmtMoney((double)s.Revenue), FontWeight = FontWeights.Bold, FontSize = 16, Foreground = MelvivikHubUi.Res("HubAccentDarkBrush"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(right, 2);
            row.Children.Add(right);

            var rowBorder = new Border { Child = row, CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 10, 12, 10) };
            // The leader row gets a faint success fill (alpha 24) and a stronger border (alpha
            // 110); every other row uses the plain soft surface.
            if (top)
            {
                rowBorder.Background = MelvivikHubUi.WithAlpha(MelvivikHubUi.Res("HubSuccessBrush"), 24);
                rowBorder.BorderBrush = MelvivikHubUi.WithAlpha(MelvivikHubUi.Res("HubSuccessBrush"), 110);
                rowBorder.BorderThickness = new Thickness(1);
            }
            else
            {
                rowBorder.Background = MelvivikHubUi.Res("HubSurfaceSoftBrush");
            }
            card.Children.Add(rowBorder);
        }

        return MelvivikHubUi.WrapCard(card);
    }

    // -- portfolio view -----------------------------------------------------------------------

    private FrameworkElement BuildPortfolioSection()
    {
        // Creates the period toggles, status text and content panel and keeps them in fields for
        // later loads; it does not start a load itself.
        var periodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        var periodLabel = new TextBlock { Text = "Период:", VerticalAlignment = VerticalAlignment.Center, Foreground = MelvivikHubUi.Res("HubTextBrush") };
        periodRow.Children.Add(periodLabel);
        // Cleared first so rebuilding the section does not leave toggles from an earlier build in
        // the list SetPortfolioPeriod walks.
        portfolioPeriodButtons.Clear();
        foreach (var (label, days) in new[] { ("1 день", 1), ("7 дней", 7), ("30 дней", 30) })
        {
            // The initial checked state mirrors portfolioDays, so the toggle for the current
            // period starts pressed.
            var btn = new ToggleButton { Content = label, MinWidth = 92, IsChecked = days == portfolioDays };
            // Each handler captures its own days value from the tuple, so the three buttons pass
            // 1, 7 and 30.
            btn.Click += (_, _) => SetPortfolioPeriod(days);
            portfolioPeriodButtons.Add((btn, days));
            periodRow.Children.Add(btn);
        }

        portfolioStatus = new TextBlock { Text = "Загружаем портфель…", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        portfolioContent = new StackPanel { Spacing = 12 };

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(MelvivikHubUi.GradientHeader("Мои бизнесы", "Весь портфель — выручка, чеки и состояние каждого бизнеса"));
        stack.Children.Add(periodRow);
        stack.Children.Add(portfolioStatus);
        stack.Children.Add(portfolioContent);
        return MelvivikHubUi.WrapScroll(stack);
    }

    /// <summary>
    /// Handles a period toggle click and reloads only when something needs fetching.
    /// </summary>
    private void SetPortfolioPeriod(int days)
    {
        // A ToggleButton flips itself on click, so every button's state is set again here; without
        // this a second click on the active period would uncheck it.
        foreach (var (btn, d) in portfolioPeriodButtons)
        {
            btn.IsChecked = d == days;
        }

        // Same period with data already loaded is a no-op; after a failed load portfolioData is
        // null, so clicking the same period retries.
        if (portfolioDays == days && portfolioData is not null)
        {
            return;
        }

        portfolioDays = days;
        // Started without awaiting; the load method catches its own errors.
        _ = LoadPortfolioAsync();
    }

    private async Task LoadPortfolioAsync()
    {
        // A call arriving mid-load is dropped here, but the finally block reloads if portfolioDays
        // changed meanwhile.
        if (portfolioLoading || portfolioStatus is null || portfolioContent is null)
        {
            return;
        }

        portfolioLoading = true;
        portfolioStatus.Visibility = Visibility.Visible;
        portfolioStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
        portfolioStatus.Text = "Загружаем портфель…";

        // The period is captured so the finally block can tell whether the user switched while
        // this request ran.
        var days = portfolioDays;
        try
        {
            // The request cannot be cancelled, so switching the period does not abort a load
            // already running; the finally loads the new period once it ends.
            var data = await api.GetAsync<PortfolioSummaryDto>($"/api/hub/portfolio/summary?days={days}", CancellationToken.None);
            // Stored before rendering so SetPortfolioPeriod can treat this period as already
            // loaded.
            portfolioData = data;
            RenderPortfolio(data);
        }
        catch (Exception ex)
        {
            // On failure the previous content stays in place and only the status line turns into
            // the error; no data is held, so picking the same period again retries.
            portfolioData = null;
            portfolioStatus.Visibility = Visibility.Visible;
            portfolioStatus.Foreground = MelvivikHubUi.Res("HubDangerBrush");
            portfolioStatus.Text = "Не удалось загрузить портфель: " + ex.Message;
        }
        finally
        {
            portfolioLoading = false;
            // If the period changed during the request, the older result has already been
            // rendered, and this starts a fresh load that replaces it with the current period's
            // data.
            if (portfolioDays != days)
            {
                _ = LoadPortfolioAsync();
            }
        }
    }

    /// <summary>
    /// Replaces the portfolio content with KPI tiles followed by either an empty-state prompt or a
    /// grid of business cards.
    /// </summary>
    private void RenderPortfolio(PortfolioSummaryDto data)
    {
        if (portfolioStatus is null || portfolioContent is null)
        {
            return;
        }

        // The status line is hidden on success; LoadPortfolioAsync makes it visible again on the
        // next load or error.
        portfolioStatus.Visibility = Visibility.Collapsed;
        portfolioContent.Children.Clear();

        portfolioContent.Children.Add(BuildPortfolioTiles(data));

        // The tiles are added above the prompt even when there are no businesses.
        if (data.Businesses.Count == 0)
        {
            var empty = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left };
            empty.Children.Add(new TextBlock { Text = "Нет бизнесов", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = MelvivikHubUi.Res("HubTextBrush") });
            empty.Children.Add(new TextBlock { Text = "Добавьте первый бизнес — и хаб начнёт собирать по нему аналитику.", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
            var addButton = MelvivikHubUi.PrimaryButton("Добавить бизнес");
            addButton.HorizontalAlignment = HorizontalAlignment.Left;
            addButton.Click += (_, _) =>
            {
                // Switches to the registry panel first, then opens the add-business dialog without
                // awaiting it.
                ShowPanel(HubNav.Registry);
                _ = OpenAddBusinessDialogAsync();
            };
            empty.Children.Add(addButton);
            portfolioContent.Children.Add(MelvivikHubUi.Card(empty, 18));
            return;
        }

        // Every business card gets a fixed 384×292 cell, and cells wrap onto new lines as the
        // width allows.
        var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 384, ItemHeight = 292, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var business in data.Businesses)
        {
            grid.Children.Add(BuildPortfolioBusinessCard(business));
        }

        portfolioContent.Children.Add(grid);
    }

    private Grid BuildPortfolioTiles(PortfolioSummaryDto data)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        // Four equal star columns, one for each KPI tile built below.
        for (var i = 0; i < 4; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        var totals = data.Totals;
        // A one-day window reads "за 1 день"; other values use the short form, so 7 gives "за 7
        // дн.".
        var sub = data.WindowDays == 1 ? "за 1 день" : $"за {data.WindowDays} дн.";
        // The fourth tile shows the active business count, with linked and with-data counts in its
        // subtitle.
        var tiles = new List<Border>
        {
            BuildKpiTile("\uE825", "HubAccentIndigo", "Выручка", MelvivikHubUi.FmtMoney((double)totals.Revenue), sub),
            BuildKpiTile("\uE8A1", "HubAccentViolet", "Чеки", totals.Receipts.ToString(System.Globalization.CultureInfo.InvariantCulture), sub),
            BuildKpiTile("\uE1D0", "HubAccentAmber", "Средний чек", MelvivikHubUi.FmtMoney((double)totals.AvgReceipt), sub),
            BuildKpiTile("\uE909", "HubAccentEmerald", "Бизнесы", totals.ActiveBusinesses.ToString(System.Globalization.CultureInfo.InvariantCulture), $"подключено к данным: {totals.LinkedBusinesses}, с данными: {totals.BusinessesWithData}"),
        };
        // Tile i goes into column i, so the list must not grow past the four columns defined
        // above.
        for (var i = 0; i < tiles.Count; i++)
        {
            Grid.SetColumn(tiles[i], i);
            grid.Children.Add(tiles[i]);
        }

        return grid;
    }

    /// <summary>
    /// Stacks a 40-pixel icon chip, caption, large value and an optional subtitle inside a card; a
    /// null or whitespace subtitle is left out.
    /// </summary>
    private static Border BuildKpiTile(string glyph, string accentKey, string caption, string value, string? subtitle = null, string subtitleBrushKey = "HubMutedTextBrush")
    {
        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(MelvivikHubUi.IconChip(glyph, accentKey, 40));
        inner.Children.Add(new TextBlock { Text = caption, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = MelvivikHubUi.Res("HubMutedTextBrush") });
        inner.Children.Add(new TextBlock { Text = value, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = MelvivikHubUi.Res("HubTextBrush") });
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            inner.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = MelvivikHubUi.Res(subtitleBrushKey), TextWrapping = TextWrapping.Wrap });
        }

        var tile = MelvivikHubUi.Card(inner, 18);
        // Stretching lets tiles in one grid row share the row height, so shorter content does not
        // leave uneven cards.
        tile.VerticalAlignment = VerticalAlignment.Stretch;
        return tile;
    }

    /// <summary>
    /// Builds the header used by the analytics cards: a 32-pixel icon chip next to a bold 20-point
    /// title.
    /// </summary>
    private static StackPanel TitleWithChip(string glyph, string accentKey, string title)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(MelvivikHubUi.IconChip(glyph, accentKey, 32));
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 20, Foreground = MelvivikHubUi.Res("HubTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }
}
