/*
 * Builds the cards and banners of the business detail view: a stale-data banner, a data-collection
 * progress banner, a row of KPI tiles, a scrollable strip of store chips, and two bar charts for
 * revenue by day and activity by hour. Each builder creates a fresh element tree from the DTO it
 * receives and returns it. None of them adds that tree to the window. The stale banner reads
 * detailAsOfUtc. A store chip click writes detailSelectedStoreId and rebuilds the view through
 * RenderBusinessDetail with detailData. Both charts use one star-sized grid column per data point,
 * with bar heights scaled against the largest value in the series.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Graphics;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    // Баннер устаревших данных: нет связи с приложением, время последних данных или «неизвестно когда».
    private Border BuildStaleBanner()
    {
        var warnBrush = MelvivikHubUi.Res("HubWarnBrush");
        // The timestamp is converted to local time and formatted with the invariant culture, so a
        // value of 14 March 09:05 local reads "14.03 09:05". When detailAsOfUtc is null, the
        // fallback text is used instead.
        var asOf = detailAsOfUtc is { } d ? d.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) : "неизвестно когда";

        // The auto-width column holds the icon chip and the star column takes the remaining width,
        // so long text wraps instead of pushing the icon aside.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconChip = MelvivikHubUi.IconChip("\uE7BA", "HubAccentAmber", 40);
        iconChip.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(iconChip);

        var msgText = new TextBlock
        {
            Text = $"Данные на {asOf} — нет связи с приложением",
            FontWeight = FontWeights.SemiBold,
            Foreground = warnBrush,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text goes to column 1, and the icon chip stays in the default column 0.
        Grid.SetColumn(msgText, 1);
        grid.Children.Add(msgText);

        return new Border
        {
            Child = grid,
            Background = MelvivikHubUi.WithAlpha(warnBrush, 26),
            BorderBrush = MelvivikHubUi.WithAlpha(warnBrush, 90),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16)
        };
    }

    // Баннер «Собираем данные: день N из M» с полосой прогресса.
    private Border BuildCollectingBanner(HubCollectionDto collection)
    {
        var warnBrush = MelvivikHubUi.Res("HubWarnBrush");

        var content = new StackPanel { Spacing = 8 };

        content.Children.Add(new TextBlock
        {
            Text = $"Собираем данные: день {collection.DayN} из {collection.RequiredDays} — полная аналитика появится после недели наблюдений",
            FontWeight = FontWeights.SemiBold,
            Foreground = warnBrush,
            TextWrapping = TextWrapping.Wrap
        });

        // Прогресс-бар: пройденные дни тёмнее, оставшиеся — светлее.
        var doneCount = Math.Clamp(collection.DayN, 0, collection.RequiredDays);
        // DayN is clamped into 0..RequiredDays, so the two shares always add up to RequiredDays.
        // For example, day 3 of 7 gives star widths 3 and 4, and day 9 of 7 gives 7 and 0, which
        // shows a full bar.
        var remainCount = Math.Max(0, collection.RequiredDays - doneCount);

        var progressGrid = new Grid { Height = 6 };
        // Star widths split the bar proportionally, so no pixel arithmetic is needed and the bar
        // follows the banner width.
        progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(doneCount, GridUnitType.Star) });
        progressGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(remainCount, GridUnitType.Star) });
        // This filled border has no column set, so it lands in column 0, the completed-days share.
        progressGrid.Children.Add(new Border { Background = warnBrush, CornerRadius = new CornerRadius(3) });
        var restBar = new Border { Background = MelvivikHubUi.WithAlpha(warnBrush, 45), CornerRadius = new CornerRadius(3) };
        Grid.SetColumn(restBar, 1);
        progressGrid.Children.Add(restBar);
        content.Children.Add(progressGrid);

        var iconChip = MelvivikHubUi.IconChip("\uE7BA", "HubAccentAmber", 40);
        iconChip.VerticalAlignment = VerticalAlignment.Top;
        // The content is assigned to column 1 before it joins the outer grid, leaving the icon
        // chip alone in the auto column 0.
        content.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(content, 1);

        var banner = new Grid { ColumnSpacing = 12 };
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        banner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        banner.Children.Add(iconChip);
        banner.Children.Add(content);

        return new Border
        {
            Child = banner,
            Background = MelvivikHubUi.WithAlpha(warnBrush, 26),
            BorderBrush = MelvivikHubUi.WithAlpha(warnBrush, 90),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16)
        };
    }

    private Grid BuildDetailTiles(HubAnalyticsSummaryDto data)
    {
        var totals = data.Totals;
        var grid = new Grid { ColumnSpacing = 12 };
        // Four equal columns: three fixed tiles plus one visitors tile, which is added by one of
        // the two branches below.
        for (var i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The subtitle names the period length, for example "за 1 день" for one day or "за 7 дн."
        // for seven.
        var sub = data.Days == 1 ? "за 1 день" : $"за {data.Days} дн.";
        var tiles = new List<Border>
        {
            BuildKpiTile("\uE825", "HubAccentIndigo", "Выручка", MelvivikHubUi.FmtMoney((double)totals.Revenue), sub, "HubMutedTextBrush"),
            BuildKpiTile("\uE8A1", "HubAccentViolet", "Чеки", totals.Receipts.ToString(CultureInfo.InvariantCulture), sub, "HubMutedTextBrush"),
            BuildKpiTile("\uE1D0", "HubAccentAmber", "Средний чек", MelvivikHubUi.FmtMoney((double)totals.AvgReceipt), sub, "HubMutedTextBrush")
        };
        // A single store with a counter is enough to show the visitor figures. Otherwise the tile
        // shows a dash and explains that no counter exists.
        var hasCounter = data.Stores.Any(s => s.HasCounter);
        if (hasCounter)
        {
            // The conversion is formatted with at most one decimal, so 12.34 becomes "конверсия
            // 12.3%" and 40 becomes "конверсия 40%". A null conversion falls back to the period
            // subtitle.
            var conv = totals.ConversionPct is { } c ? "конверсия " + c.ToString("0.#", CultureInfo.InvariantCulture) + "%" : sub;
            // A null visitor count shows a dash. The subtitle uses the success brush only when a
            // conversion value exists.
            tiles.Add(BuildKpiTile("\uE716", "HubAccentSky", "Посетители", totals.Visitors?.ToString(CultureInfo.InvariantCulture) ?? "—", conv,
                totals.ConversionPct is null ? "HubMutedTextBrush" : "HubSuccessBrush"));
        }
        else
        {
            tiles.Add(BuildKpiTile("\uE716", "HubAccentSky", "Посетители", "—", "Нет камеры-счётчика", "HubMutedTextBrush"));
        }
        // Tile i goes into column i. There are always four tiles, which matches the four columns.
        for (var i = 0; i < tiles.Count; i++)
        {
            Grid.SetColumn(tiles[i], i);
            grid.Children.Add(tiles[i]);
        }
        return grid;
    }

    private FrameworkElement BuildDetailStoreChips(IReadOnlyList<AnalyticsStoreDto> stores, Guid selectedId)
    {
        // One ToggleButton per store, laid out horizontally. A chip is checked when its StoreId
        // equals selectedId.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var s in stores)
        {
            // Stores whose Type is "warehouse", in any letter case, get a suffix on their label.
            var isWarehouse = string.Equals(s.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
            var chip = new ToggleButton
            {
                Content = isWarehouse ? s.Name + " · склад" : s.Name,
                IsChecked = s.StoreId == selectedId,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(14, 6, 14, 6)
            };
            var id = s.StoreId;
            // The handler only records the chosen id and re-renders from detailData. Nothing
            // happens beyond that if no data has been loaded yet.
            chip.Click += (_, _) =>
            {
                detailSelectedStoreId = id;
                if (detailData is not null) RenderBusinessDetail(detailData);
            };
            panel.Children.Add(chip);
        }
        // Only horizontal scrolling is enabled, so a long row of chips scrolls sideways instead of
        // wrapping.
        return new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled
        };
    }

    private Border BuildRevenueByDayCard(AnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(TitleWithChip("\uE9D9", "HubAccentIndigo", "Выручка по дням"));
        var data = store.RevenueByDay;
        // An empty series yields 0 without calling Max, which would throw on an empty sequence.
        var maxRev = data.Count == 0 ? 0m : data.Max(p => p.Revenue);
        if (maxRev > 0)
        {
            var maxLabel = new TextBlock
            {
                Text = "макс. " + MelvivikHubUi.FmtMoney((double)maxRev),
                Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(maxLabel, 1);
            head.Children.Add(maxLabel);
        }
        stack.Children.Add(head);

        // An empty series and a series with no positive revenue both end here. This also keeps the
        // height formula below from dividing by zero.
        if (data.Count == 0 || maxRev <= 0)
        {
            stack.Children.Add(new TextBlock { Text = "Нет продаж за период.", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 12 });
            return MelvivikHubUi.WrapCard(stack);
        }

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(140) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // One equal star column per day, so bars get narrower as the period grows.
        for (var i = 0; i < data.Count; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Date labels thin out on longer periods. With 30 days, labelStep is 5, so days 0, 5, 10,
        // 15, 20 and 25 are labelled, plus day 29 through the last-item rule.
        var labelStep = data.Count <= 8 ? 1 : data.Count <= 16 ? 2 : 5;
        // Bars are separated by 1 unit of margin on each side when there are more than 16 days,
        // otherwise by 3.
        var spacing = data.Count > 16 ? 1d : 3d;
        for (var i = 0; i < data.Count; i++)
        {
            var p = data[i];
            var bar = new Border
            {
                Background = MelvivikHubUi.Res("HubAccentBrush"),
                Height = Math.Max(2, (double)(p.Revenue / maxRev) * 140),
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(spacing, 0, spacing, 0)
            };
            ToolTipService.SetToolTip(bar, $"{p.Day:dd.MM}: {MelvivikHubUi.FmtMoney((double)p.Revenue)} · чеков: {p.Receipts}");
            Grid.SetColumn(bar, i);
            Grid.SetRow(bar, 0);
            grid.Children.Add(bar);

            // The last day is always labelled, even when it falls between label steps.
            if (i % labelStep == 0 || i == data.Count - 1)
            {
                var label = new TextBlock
                {
                    Text = p.Day.ToString("dd.MM", CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                Grid.SetColumn(label, i);
                Grid.SetRow(label, 1);
                grid.Children.Add(label);
            }
        }
        stack.Children.Add(grid);
        return MelvivikHubUi.WrapCard(stack);
    }

    private Border BuildHoursCard(AnalyticsStoreDto store)
    {
        var stack = new StackPanel { Spacing = 10 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(TitleWithChip("\uE823", "HubAccentAmber", "Часы пик"));
        var receipts = store.ReceiptsByHour;
        var visitors = store.VisitorsByHour;
        // The legend appears only when visitor data exists, because only then are two bar series
        // drawn.
        if (visitors is not null)
        {
            var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            legend.Children.Add(MelvivikHubUi.BuildLegendItem("Чеки", MelvivikHubUi.Res("HubAccentBrush")));
            legend.Children.Add(MelvivikHubUi.BuildLegendItem("Посетители", MelvivikHubUi.WithAlpha(MelvivikHubUi.Res("HubInfoBrush"), 90)));
            Grid.SetColumn(legend, 1);
            head.Children.Add(legend);
        }
        stack.Children.Add(head);
        // Both maxima default to 0 for empty or missing series, which avoids calling Max on an
        // empty list.
        var maxRcpt = receipts.Count == 0 ? 0 : receipts.Max();
        var maxVis = visitors is null || visitors.Count == 0 ? 0 : visitors.Max();
        // The chart is skipped only when neither series has a positive value. Otherwise each
        // series is drawn only where it has data.
        if (maxRcpt <= 0 && maxVis <= 0)
        {
            stack.Children.Add(new TextBlock { Text = "Нет данных по часам за период.", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 12 });
            return MelvivikHubUi.WrapCard(stack);
        }

        // Columns follow the receipts list, capped at 24 hours. Visitor values beyond that length
        // are not drawn, and a shorter visitor list is guarded by the hour < visitors.Count
        // checks.
        var count = Math.Min(24, receipts.Count);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < count; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var hour = 0; hour < count; hour++)
        {
            // Both bars in an hour share one tooltip. Visitor counts appear in it only when that
            // hour has a visitor value.
            var tip = visitors is not null && hour < visitors.Count
                ? $"{hour:00}:00 — чеков: {receipts[hour]} · посетителей: {visitors[hour]}"
                : $"{hour:00}:00 — чеков: {receipts[hour]}";
            // The visitor bar is added first, so the receipts bar added after it in the same cell
            // is drawn on top of it.
            if (visitors is not null && hour < visitors.Count && maxVis > 0 && visitors[hour] > 0)
            {
                var bar = new Border
                {
                    Background = MelvivikHubUi.WithAlpha(MelvivikHubUi.Res("HubInfoBrush"), 90),
                    Height = Math.Max(2, (double)visitors[hour] / maxVis * 120),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(1, 0, 1, 0)
                };
                ToolTipService.SetToolTip(bar, tip);
                Grid.SetColumn(bar, hour);
                Grid.SetRow(bar, 0);
                grid.Children.Add(bar);
            }
            if (maxRcpt > 0 && receipts[hour] > 0)
            {
                // The wider margin (3 against 1) makes the receipts bar narrower, so the visitor
                // bar behind it stays visible at both edges.
                var bar = new Border
                {
                    Background = MelvivikHubUi.Res("HubAccentBrush"),
                    Height = Math.Max(2, (double)receipts[hour] / maxRcpt * 120),
                    CornerRadius = new CornerRadius(2, 2, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(3, 0, 3, 0)
                };
                ToolTipService.SetToolTip(bar, tip);
                Grid.SetColumn(bar, hour);
                Grid.SetRow(bar, 0);
                grid.Children.Add(bar);
            }
            // Hours 0, 3, 6 and so on up to 21 get an axis label, which keeps 24 narrow columns
            // readable.
            if (hour % 3 == 0)
            {
                var label = new TextBlock
                {
                    Text = hour.ToString(CultureInfo.InvariantCulture),
                    FontSize = 10,
                    Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                Grid.SetColumn(label, hour);
                Grid.SetRow(label, 1);
                grid.Children.Add(label);
            }
        }
        stack.Children.Add(grid);
        return MelvivikHubUi.WrapCard(stack);
    }
}
