/*
 * Builds the business analytics screen. LoadAsync requests the summary for this business and the
 * selected period. InspectResponse records the response's status code and data-freshness headers.
 * Render turns the parsed summary into banners, total tiles, a store picker and one store's charts
 * and lists. The selected store and the freshness values are kept in fields, so they last between
 * loads and later rendering steps can read them. A store button only sets selectedStoreId and
 * calls LoadAsync again, so switching stores runs the whole load and render path.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub.Pages.Business;

// Аналитика бизнеса глазами держателя сети/магазина:
// /api/hub/businesses/{id}/analytics/summary — выручка, средний чек, топ товаров,
// сотрудники (выручка + чеки + средний чек).
public sealed class BusinessDashboardPage : HubSectionPage
{
    /// <summary>
    /// The store whose sections are shown. It is null until the first render, when Render falls
    /// back to the first store and saves its id. It is kept across reloads, so a period change
    /// keeps the same store if the new response still contains it.
    /// </summary>
    private Guid? selectedStoreId;

    // Свежесть данных с последнего ответа (заголовки X-Hub-Data-*).
    private string dataState;
    private string dataAsOf;
    /// <summary>
    /// Status of the latest response seen by InspectResponse. LoadAsync clears it before each
    /// request, so a 404 from an earlier load can't trigger the empty-state swap again.
    /// </summary>
    private HttpStatusCode? lastStatusCode;

    /// <summary>
    /// Used both in the request path and in the cache key, so each business gets its own cached
    /// summary.
    /// </summary>
    private readonly Guid businessId;

    public BusinessDashboardPage(Guid businessId, string businessName)
        : base(businessName)
    {
        this.businessId = businessId;
    }

    /// <summary>
    /// useCacheFirst is passed straight to the loader. The cache key combines the business id and
    /// the period, so each business and period pair is cached on its own.
    /// </summary>
    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginDashboard();
        lastStatusCode = null;

        // The request sends the day count of the current period, while the cache key uses the
        // period value itself. Render receives the parsed summary and InspectResponse receives the
        // raw response.
        await LoadEndpointWithSkeletonAsync<AnalyticsSummaryResponse>(
            $"/api/hub/businesses/{businessId}/analytics/summary?days={HubState.PeriodDays()}",
            $"hub_biz_{businessId}_{HubState.Period}", Render, useCacheFirst, 4, InspectResponse);

        // Старая API без аналитики — пустое состояние без «белого экрана».
        if (lastStatusCode == HttpStatusCode.NotFound)
        {
            // The swap happens only when the last child of body is an EmptyStateView. If the last
            // child is anything else, or body is empty, the page stays as the loader left it.
            var current = body.Children.LastOrDefault() as EmptyStateView;
            if (current != null)
            {
                body.Children.Remove(current);
                body.Children.Add(new EmptyStateView(Icons.Insights,
                    "Данных пока нет. Подключите приложение или подождите, пока накопится статистика.",
                    null, null, Theme.AccentAmber, Theme.AccentAmberSoft));
                SetStatus("Данных пока нет.");
            }
        }
    }

    /// <summary>
    /// Response hook passed to the loader. It saves the status code and the first value of each
    /// freshness header. A missing header resets its field to null, so a value from an earlier
    /// response never carries over.
    /// </summary>
    private void InspectResponse(HttpResponseMessage response)
    {
        lastStatusCode = response.StatusCode;
        dataState = response.Headers.TryGetValues("X-Hub-Data-State", out var state)
            ? state.FirstOrDefault()
            : null;
        dataAsOf = response.Headers.TryGetValues("X-Hub-Data-As-Of", out var asOf)
            ? asOf.FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Called by both LoadAsync and Render, so the section title and period buttons are added
    /// before data arrives and again when the data is rendered.
    /// </summary>
    private void BeginDashboard()
    {
        BeginSection("Выручка, часы пик, товары и сотрудники");

        // Период — сразу под заголовком, а не после чартов.
        body.Children.Add(PeriodButtons());
    }

    /// <summary>
    /// Rebuilds the header through BeginDashboard, then adds the optional banners and the totals
    /// before any store content. This keeps the totals visible even when the response has no
    /// stores.
    /// </summary>
    private void Render(AnalyticsSummaryResponse data)
    {
        BeginDashboard();

        // Reads the header value saved by InspectResponse. Any other value, or no header at all,
        // shows no banner; the match ignores letter case.
        if (string.Equals(dataState, "stale", StringComparison.OrdinalIgnoreCase))
            body.Children.Add(StaleBanner());

        // Первый сбор истории ещё идёт — показываем прогресс.
        if (data.Collection is { } collecting)
            body.Children.Add(CollectingBanner(collecting));

        body.Children.Add(TotalsTiles(data.Totals));

        // With no stores, the banners and totals still show, but the picker and the store sections
        // are skipped.
        if (data.Stores.Count == 0)
        {
            body.Children.Add(new EmptyStateView(Icons.Insights, "Нет данных по точкам за выбранный период."));
            return;
        }

        // Keeps the previous choice while that store is still in the list; otherwise the first
        // store is used and remembered. Example: stores A and B with B selected, then a reload
        // that returns only A, so A is shown and becomes the selection.
        var store = data.Stores.FirstOrDefault(x => x.StoreId == selectedStoreId) ?? data.Stores[0];
        selectedStoreId = store.StoreId;

        // The picker appears only when there are at least two stores to choose between.
        if (data.Stores.Count > 1)
            body.Children.Add(StorePicker(data.Stores));

        RenderStoreSections(store);
    }

    // Данные могли устареть — честная пометка, но данные всё равно показываем.
    private View StaleBanner()
    {
        // A missing or unparsable as-of value falls back to the generic text. A parsed time is
        // converted to local time and shown as day.month hour:minute.
        var text = DateTime.TryParse(dataAsOf, out var t)
            ? $"Данные на {t.ToLocalTime():dd.MM HH:mm} — источник давно не отвечал."
            : "Показаны последние полученные данные.";
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(new IconChip(Icons.Warning, Theme.AccentAmber, Colors.White, 40, 20), 0, 0);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = "Данные могли устареть",
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#92400E"),
                    LineBreakMode = LineBreakMode.WordWrap
                },
                new Label
                {
                    Text = text,
                    FontSize = 12,
                    TextColor = Color.FromArgb("#B45309"),
                    LineBreakMode = LineBreakMode.WordWrap
                }
            }
        }, 1, 0);

        return new Border
        {
            BackgroundColor = Theme.WarningSoft,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Shadow = Theme.CardShadow(),
            Content = grid
        };
    }

    // Прогресс-бар первого сбора истории.
    private static View CollectingBanner(HubCollectionDto progress)
    {
        // RequiredDays below 1 becomes 1, so the progress division never divides by zero, and DayN
        // is clamped into 0..required. Example: RequiredDays 7 and DayN 9 give "day 7 of 7" and a
        // full bar. RequiredDays 0 and DayN 3 give "day 1 of 1".
        var required = Math.Max(progress.RequiredDays, 1);
        var current = Math.Clamp(progress.DayN, 0, required);

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Add(new IconChip(Icons.Schedule, Theme.AccentAmber, Colors.White, 40, 20), 0, 0);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = $"Собираем данные: день {current} из {required}",
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#92400E"),
                    LineBreakMode = LineBreakMode.WordWrap
                },
                new Label
                {
                    Text = "Аналитика появится после недели наблюдений — ниже частичные данные.",
                    FontSize = 12,
                    TextColor = Color.FromArgb("#B45309"),
                    LineBreakMode = LineBreakMode.WordWrap
                },
                new ProgressBar { Progress = (double)current / required, ProgressColor = Theme.AccentAmber }
            }
        }, 1, 0);

        return new Border
        {
            BackgroundColor = Theme.WarningSoft,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Shadow = Theme.CardShadow(),
            Content = grid
        };
    }

    /// <summary>
    /// A two-by-two grid. grid.Add takes the column first and the row second, so revenue and
    /// receipts form the top row, and average receipt and visitors form the bottom row.
    /// </summary>
    private static View TotalsTiles(AnalyticsTotalsDto totals)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.ColumnSpacing = 10;
        grid.RowSpacing = 10;

        grid.Add(new MetricTile("Выручка", Formats.MoneyText(totals.Revenue), Theme.Primary,
            glyph: Icons.Payments, accentStrong: Theme.AccentIndigo, accentSoft: Theme.AccentIndigoSoft), 0, 0);
        grid.Add(new MetricTile("Чеки", totals.Receipts.ToString(), null,
            glyph: Icons.ReceiptLong, accentStrong: Theme.AccentSky, accentSoft: Theme.AccentSkySoft), 1, 0);
        grid.Add(new MetricTile("Средний чек", Formats.MoneyText(totals.AvgReceipt), null,
            glyph: Icons.ShoppingCart, accentStrong: Theme.AccentEmerald, accentSoft: Theme.AccentEmeraldSoft), 0, 1);
        grid.Add(VisitorsTile(totals), 1, 1);

        return grid;
    }

    // Бизнесу могут не подключить камеру — тогда в плитке посетителей прочерк.
    // Конверсия опциональна, даже когда посетители есть.
    private static MetricTile VisitorsTile(AnalyticsTotalsDto totals)
    {
        // A null visitor count shows a dash with a note. When visitors are present, the conversion
        // line appears only if ConversionPct has a value, formatted with at most one decimal:
        // 12.34 becomes "Конверсия 12.3%".
        if (totals.Visitors is not { } visitors)
            return new MetricTile("Посетители", "—", null, delta: "Нет камеры-счётчика",
                glyph: Icons.Group, accentStrong: Theme.AccentViolet, accentSoft: Theme.AccentVioletSoft);

        return new MetricTile("Посетители", visitors.ToString(), null,
            delta: totals.ConversionPct is { } conversion ? $"Конверсия {conversion:0.#}%" : null,
            deltaColor: Theme.Success,
            glyph: Icons.Group, accentStrong: Theme.AccentViolet, accentSoft: Theme.AccentVioletSoft);
    }

    /// <summary>
    /// One button per store in response order, placed in a horizontal scroll so many stores don't
    /// widen the page. The selected store gets the primary style and the rest get the soft style.
    /// </summary>
    private View StorePicker(System.Collections.Generic.List<AnalyticsStoreDto> stores)
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var item in stores)
        {
            var button = item.StoreId == selectedStoreId ? UI.PrimaryButton(item.Name) : UI.SoftButton(item.Name);
            button.HeightRequest = 40;
            button.FontSize = 13;
            button.CornerRadius = 20;
            // Copied into a local so each click handler keeps its own store id.
            var storeId = item.StoreId;
            button.Clicked += async (_, _) =>
            {
                selectedStoreId = storeId;
                // Reloads rather than re-rendering: the whole page is rebuilt through LoadAsync
                // with cache first, and Render then picks the new selectedStoreId.
                await LoadAsync(true);
            };
            row.Children.Add(button);
        }

        return new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = row
        };
    }

    private void RenderStoreSections(AnalyticsStoreDto store)
    {
        // A Type of "warehouse", in any letter case, switches to the shipping icon and the violet
        // palette. Any other type, including null, gets the store icon and indigo.
        var warehouse = string.Equals(store.Type, "warehouse", StringComparison.OrdinalIgnoreCase);
        body.Children.Add(UI.TitleWithIcon(
            warehouse ? Icons.LocalShipping : Icons.Store,
            warehouse ? Theme.AccentViolet : Theme.AccentIndigo,
            warehouse ? Theme.AccentVioletSoft : Theme.AccentIndigoSoft,
            store.Name));
        body.Children.Add(UI.Muted(StoreHeadline(store)));
        body.Children.Add(RevenueByDayCard(store));
        body.Children.Add(PeakHoursCard(store));
        body.Children.Add(TopProductsSection(store));
        body.Children.Add(StaffSection(store));
    }

    private static string StoreHeadline(AnalyticsStoreDto store)
    {
        // Conversion is appended only inside the visitors branch, so a conversion value is never
        // shown for a store without a visitor count.
        var text = $"Выручка {Formats.MoneyText(store.Revenue)} · чеки {store.Receipts} · средний чек {Formats.MoneyText(store.AvgReceipt)}";
        if (store.Visitors is { } visitors)
        {
            text += $" · посетители {visitors}";
            if (store.ConversionPct is { } conversion)
                text += $" (конверсия {conversion:0.#}%)";
        }
        return text;
    }

    // Выручка по дням — столбцы; подписываем крайние и середину.
    private static View RevenueByDayCard(AnalyticsStoreDto store)
    {
        // A null day list is treated as empty, which yields an empty chart with no max label.
        var days = store.RevenueByDay ?? new System.Collections.Generic.List<AnalyticsDayPointDto>();
        var points = new System.Collections.Generic.List<ColumnPoint>(days.Count);
        for (int i = 0; i < days.Count; i++)
        {
            // Labels go on the first and last day, plus the middle day when there are more than
            // four. Example: 7 days label indexes 0, 3 and 6; 4 days label only 0 and 3; a single
            // day labels only index 0.
            var labelHere = i == 0 || i == days.Count - 1 || (days.Count > 4 && i == days.Count / 2);
            points.Add(new ColumnPoint(labelHere ? days[i].Day.ToString("dd.MM") : null, (double)days[i].Revenue));
        }

        var chart = new ColumnChartView(170);
        // The highest daily revenue becomes the chart's max label. An empty list, or a peak of
        // zero or below, gives no label.
        var peak = days.Count > 0 ? days.Max(d => d.Revenue) : 0m;
        chart.SetData(points, maxText: peak > 0 ? Formats.MoneyText(peak) : null);

        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(UI.TitleWithIcon(Icons.BarChart, Theme.AccentIndigo, Theme.AccentIndigoSoft,
            "Выручка по дням"));
        stack.Children.Add(chart);
        return UI.Card(stack);
    }

    // Часы пик: чеки по часам столбцами; если есть данные камеры-счётчика — линия
    // посетителей поверх. Подписи часов — каждые 6 (иначе сольются).
    private static View PeakHoursCard(AnalyticsStoreDto store)
    {
        var hours = store.ReceiptsByHour ?? new System.Collections.Generic.List<int>();
        var points = new System.Collections.Generic.List<ColumnPoint>(hours.Count);
        for (int i = 0; i < hours.Count; i++)
            points.Add(new ColumnPoint(i % 6 == 0 ? i.ToString() : null, hours[i]));

        // Stays null when VisitorsByHour is null. The caption mentions the visitor line only when
        // this list has at least one value.
        var visitors = store.VisitorsByHour?.Select(v => (double)v).ToList();
        var chart = new ColumnChartView(150);
        // As with daily revenue, the max label is omitted when the list is empty or the busiest
        // hour has zero receipts.
        var peak = hours.Count > 0 ? hours.Max() : 0;
        chart.SetData(points, visitors, maxText: peak > 0 ? peak.ToString() : null);

        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(UI.TitleWithIcon(Icons.Schedule, Theme.AccentAmber, Theme.AccentAmberSoft,
            "Часы пик"));
        stack.Children.Add(chart);
        stack.Children.Add(UI.Muted(visitors is { Count: > 0 }
            ? "Столбцы — чеки по часам, голубая линия — посетители (камера-счётчик)."
            : "Чеки по часам за выбранный период."));

        return UI.Card(stack);
    }

    private static View TopProductsSection(AnalyticsStoreDto store)
    {
        // Keeps the server's order and shows at most five products. The rank is the 1-based
        // position, so the first product gets the highlighted chip.
        var products = (store.TopProducts ?? new System.Collections.Generic.List<AnalyticsTopProductDto>())
            .Take(5).ToList();
        return UI.Section("Топ товаров", products.Select((p, i) => TopProductRow(i + 1, p)),
            (Icons.Category, Theme.AccentEmerald, Theme.AccentEmeraldSoft));
    }

    // Номер места — круглый чип; 1-е место выделено цветом.
    private static View TopProductRow(int rank, AnalyticsTopProductDto product)
    {
        var first = rank == 1;
        var rankChip = new Microsoft.Maui.Controls.Border
        {
            BackgroundColor = first ? Theme.AccentIndigoSoft : Theme.Field,
            StrokeThickness = 0,
            WidthRequest = 36,
            HeightRequest = 36,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            Content = new Label
            {
                Text = rank.ToString(),
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = first ? Theme.AccentIndigo : Theme.TextSecondary,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
        return new ListRow(
            product.Name,
            $"Продано: {product.Qty:0.##}",
            null,
            Formats.MoneyText(product.Revenue),
            Theme.Primary,
            null,
            false,
            null,
            rankChip);
    }

    private static View StaffSection(AnalyticsStoreDto store)
    {
        // Sorted by revenue, highest first; ties keep response order because the sort is stable.
        // The first row is marked best only when there are at least two staff members, so a lone
        // member gets no badge.
        var staff = (store.Staff ?? new System.Collections.Generic.List<AnalyticsStaffDto>())
            .OrderByDescending(s => s.Revenue).ToList();
        return UI.Section("Сотрудники (продуктивность)",
            staff.Select((s, i) => StaffRow(s, isBest: i == 0 && staff.Count > 1)),
            (Icons.Group, Theme.AccentViolet, Theme.AccentVioletSoft));
    }

    // «Лучший» — первый по выручке: бейдж и подсветка строки.
    private static View StaffRow(AnalyticsStaffDto member, bool isBest)
    {
        var nameRow = new HorizontalStackLayout { Spacing = 8 };
        nameRow.Children.Add(new Label
        {
            Text = member.Name,
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            TextColor = Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center
        });
        if (isBest)
            nameRow.Children.Add(Badge.Success("Лучший"));

        var meta = $"Чеки: {member.Receipts} · средний чек: {Formats.MoneyText(member.AvgReceipt)}";
        // Receipts per visitor are added only when the server sends a value, formatted with up to
        // two decimals.
        if (member.ReceiptsPerVisitor is { } rpv)
            meta += $" · чеков на посетителя: {rpv:0.##}";

        var metadata = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                nameRow,
                new Label { Text = meta, FontSize = 13, TextColor = Theme.TextSecondary,
                    LineBreakMode = LineBreakMode.WordWrap }
            }
        };

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.Add(new Avatar(member.Name, 40), 0, 0);
        row.Add(metadata, 1, 0);
        row.Add(new Label
        {
            Text = Formats.MoneyText(member.Revenue),
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = isBest ? Theme.Success : Theme.TextPrimary,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End
        }, 2, 0);

        // The best row stands out through the emerald background here and the success color on its
        // revenue label.
        return new Microsoft.Maui.Controls.Border
        {
            BackgroundColor = isBest ? Theme.AccentEmeraldSoft : Colors.White,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            MinimumHeightRequest = 64,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = row
        };
    }
}
