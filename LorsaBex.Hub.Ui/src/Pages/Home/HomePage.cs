/*
 * Builds the home page as a summary of the subscriber's business portfolio for the selected
 * period. LoadAsync draws the header first and then asks the base class helper to fetch the
 * portfolio summary, passing the period-specific URL and cache key and handing the response to
 * Render. Render rebuilds the header with the business count, then adds the totals tiles, an
 * optional card for businesses still collecting data, and either an empty state or one tappable
 * card per business. The period chips share HubState.Period, so changing the period re-runs
 * LoadAsync and bypasses the cache.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using LorsaBex.Hub.Pages.Business;

namespace LorsaBex.Hub.Pages.Home
{
    /// <summary>
    /// Bosh sahifa = obunachining <b>biznes-portfeli</b> (PortfolioTotals + PortfolioBusinesses).
    /// </summary>
    public sealed class HomePage : HubSectionPage
    {
        /// <summary>
        /// The title string goes to the base section page; the custom gradient header below draws
        /// its own greeting.
        /// </summary>
        public HomePage() : base("Главная")
        {
            // Standart navigatsiya paneli yashiriladi — shapkani o'zimiz chizamiz.
            Shell.SetNavBarIsVisible(this, false);
        }

        /// <summary>
        /// Runs on first show and on every period change, with useCacheFirst false after a chip
        /// tap.
        /// </summary>
        protected override async Task LoadAsync(bool useCacheFirst)
        {
            // Clearing before RenderHeader means a reload starts from an empty body instead of
            // appending below the previous cards.
            body.Children.Clear();
            // Shapka so‘rovdan oldin — endpoint sekin bo‘lsa ham yuzi ko‘rinadi.
            RenderHeader(null);
            // The cache key contains HubState.Period, so "today", "7d" and "30d" are cached
            // separately and switching period never shows another period's numbers.
            await LoadEndpointWithSkeletonAsync<PortfolioSummaryResponse>(
                $"/api/hub/portfolio/summary?days={HubState.PeriodDays()}",
                $"hub_portfolio_{HubState.Period}",
                Render,
                useCacheFirst,
                skeletonRows: 5);
        }

        // ─────────────────────── shapka (gradient + davr chiplari) ───────────────────────

        private void RenderHeader(int? businessCount)
        {
            var name = session.OwnerName;
            // The Russian noun form depends on the count: null gives the generic portfolio line, 0
            // says there are no businesses, 1 gives "1 бизнес", 3 gives "3 бизнеса" and 7 gives "7
            // бизнесов"; any value not matched above, including negatives, falls to the "бизнеса"
            // form.
            var subtitle = businessCount switch
            {
                null => "Ваш бизнес-портфель",
                0 => "Пока нет бизнесов",
                1 => "1 бизнес",
                >= 5 => $"{businessCount} бизнесов",
                _ => $"{businessCount} бизнеса",
            };

            // The header is replaced, not appended, because RenderHeader runs twice per load, once
            // with null before the request and once with the real count.
            headerHost.Children.Clear();
            headerHost.Children.Add(UI.GradientHeader(
                $"Здравствуйте{(string.IsNullOrWhiteSpace(name) ? "" : $", {name}")}",
                subtitle,
                new IconChip(Icons.Hub, Colors.White, Colors.White.WithAlpha(0.18f), 44),  // график тренда
                PeriodChips()));
        }

        /// <summary>Davr chiplari — pilulya shaklida:
        /// tanlangani oq, qolgani shaffof, oq chegarali.</summary>
        private View PeriodChips()
        {
            // Three equal star columns give each period chip a third of the header width.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
            row.Add(PeriodChip("Сегодня", "today"), 0, 0);
            row.Add(PeriodChip("7 дней", "7d"), 1, 0);
            row.Add(PeriodChip("30 дней", "30d"), 2, 0);
            return row;
        }

        private View PeriodChip(string text, string period)
        {
            // Selection is decided when the chip is built; the chips only change appearance when
            // the header is rebuilt after a reload.
            var selected = HubState.Period == period;
            var chip = new Border
            {
                BackgroundColor = selected ? Colors.White : Colors.Transparent,
                Stroke = selected ? Colors.Transparent : Colors.White.WithAlpha(0.55f),
                StrokeThickness = selected ? 0 : 1,
                StrokeShape = new RoundRectangle { CornerRadius = Theme.RadiusFull },
                Padding = new Thickness(0, 10),
                Content = new Label
                {
                    Text = text, FontSize = 14, FontAttributes = FontAttributes.Bold,
                    TextColor = selected ? Theme.Primary : Colors.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                },
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                // A tap on the already selected period returns early, so it does not trigger a
                // network reload.
                if (HubState.Period == period) return;
                // The shared period is set before LoadAsync, which reads it for both the URL and
                // the cache key.
                HubState.Period = period;
                await LoadAsync(useCacheFirst: false);
            };
            chip.GestureRecognizers.Add(tap);
            return chip;
        }

        private void Render(PortfolioSummaryResponse data)
        {
            // Clears the body again so that anything shown while the request was pending is
            // dropped before the real content is added.
            body.Children.Clear();
            RenderHeader(data.Businesses.Count);

            body.Children.Add(TotalsTiles(data.Totals));

            // «Собираем данные» — ma'lumot yig‘ilayotgan barcha bizneslar bitta kartada.
            var collecting = data.Businesses.Where(b => b.Collection != null).ToList();
            // The collecting card appears only when at least one business has Collection data.
            // With an empty business list it is never added, so the empty state below stands
            // alone.
            if (collecting.Count > 0) body.Children.Add(CollectingCard(collecting));

            if (data.Businesses.Count == 0)
            {
                // The empty state's button goes to the businesses route so the user can add a
                // first business.
                body.Children.Add(new EmptyStateView(Icons.Storefront, "Нет бизнесов. Добавьте первый — и здесь появится вся аналитика.", "Добавить",
                    () => Shell.Current.GoToAsync("//businesses"),
                    Theme.AccentIndigo,
                    Theme.AccentIndigoSoft));
                // Returning here skips the per-business loop, which would add nothing for an empty
                // list anyway.
                return;
            }

            foreach (var b in data.Businesses)
                body.Children.Add(BusinessCard(b));
        }

        /// <summary>Jami raqamlar — 2×2 MetricTile to‘ri (Выручка qiymati asosiy rangda).</summary>
        private static View TotalsTiles(PortfolioTotalsDto totals)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, RowDefinitions = new RowDefinitionCollection { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }, ColumnSpacing = 10, RowSpacing = 10 };
            // Only the revenue tile passes a value colour, which sets it apart from the other
            // three tiles.
            grid.Add(new MetricTile("Выручка", Formats.MoneyText(totals.Revenue), Theme.Primary, null, null, Icons.Payments, Theme.AccentIndigo, Theme.AccentIndigoSoft), 0, 0);
            grid.Add(new MetricTile("Чеки", totals.Receipts.ToString(), null, null, null, Icons.ReceiptLong, Theme.AccentSky, Theme.AccentSkySoft), 1, 0);
            grid.Add(new MetricTile("Средний чек", Formats.MoneyText(totals.AvgReceipt), null, null, null, Icons.ShoppingCart, Theme.AccentEmerald, Theme.AccentEmeraldSoft), 0, 1);
            // The linked-business caption appears only when LinkedBusinesses is above zero;
            // otherwise null is passed and no caption line is shown.
            grid.Add(new MetricTile("Бизнесы", totals.ActiveBusinesses.ToString(),
                null, totals.LinkedBusinesses > 0 ? $"Подключено: {totals.LinkedBusinesses}" : null, null,
                Icons.Storefront, Theme.AccentViolet, Theme.AccentVioletSoft), 1, 1);
            return grid;
        }

        private static View CollectingCard(List<PortfolioBusinessDto> collecting)
        {
            var col = new VerticalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
            col.Children.Add(new Label { Text = "Собираем данные", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#92400E"), LineBreakMode = LineBreakMode.WordWrap });
            foreach (var p in collecting)
            {
                // The null-forgiving operator relies on the caller passing only businesses
                // filtered on Collection != null.
                var c = p.Collection!;
                // Forcing at least 1 keeps the progress division below from dividing by zero when
                // RequiredDays is 0 or negative.
                var required = Math.Max(c.RequiredDays, 1);
                // Clamping keeps the label and the bar within 0..required. For example,
                // RequiredDays 14 with DayN 20 shows "день 14 из 14" and full progress, and
                // RequiredDays 0 with DayN 3 becomes day 1 of 1.
                var day = Math.Clamp(c.DayN, 0, required);
                col.Children.Add(new Label
                {
                    Text = $"{p.Name}: день {day} из {required}",
                    FontSize = 12, TextColor = Color.FromArgb("#B45309"), LineBreakMode = LineBreakMode.WordWrap,
                });
                // Progress is day/required, so day 7 of 14 gives 0.5.
                col.Children.Add(new ProgressBar { Progress = (double)day / required, ProgressColor = Theme.AccentAmber });
            }
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
            grid.Add(new IconChip(Icons.Schedule, Theme.AccentAmber, Colors.White, 40, iconSize: 20), 0, 0);
            grid.Add(col, 1, 0);
            return new Border
            {
                BackgroundColor = Theme.WarningSoft, StrokeThickness = 0,
                Padding = new Thickness(12, 10),
                StrokeShape = new RoundRectangle { CornerRadius = 20 },
                Shadow = Theme.CardShadow(),
                Content = grid,
            };
        }

        private View BusinessCard(PortfolioBusinessDto business)
        {
            // The business type selects the glyph, colours and Russian title used in the card's
            // top row.
            var kind = BusinessKinds.For(business.BusinessType);

            var top = new Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
            top.Add(new IconChip(kind.Glyph, kind.Strong, kind.Soft, 44), 0, 0);
            top.Add(new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = business.Name, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation },
                    UI.Muted(kind.TitleRu),
                },
            }, 1, 0);
            // The auto-width third column keeps the badge at its natural size while the name
            // column takes the remaining space and truncates.
            top.Add(StateBadge(business), 2, 0);

            var col = new VerticalStackLayout { Spacing = 10 };
            col.Children.Add(top);

            // Mini-trend: davr bo‘yicha tushum.
            var days = business.RevenueByDay ?? [];
            // A trend needs at least two points to draw a line, so single-day or missing data
            // shows no chart.
            if (days.Count > 1)
            {
                var trend = new TrendChartView { HeightRequest = 120 };
                trend.SetData(days.Select(d => (d.Day, d.Revenue, d.Receipts)).ToList());
                col.Children.Add(trend);
            }

            // The sales line is built only when Revenue has a value. Receipts and average receipt
            // are appended only if they are present too, for example "Выручка … · чеки 12".
            if (business.Revenue is { } rev)
            {
                var sales = "Выручка " + Formats.MoneyText(rev);
                if (business.Receipts is { } r) sales += $" · чеки {r}";
                if (business.AvgReceipt is { } avg) sales += " · средний чек " + Formats.MoneyText(avg);
                col.Children.Add(new Label { Text = sales, FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary, LineBreakMode = LineBreakMode.WordWrap });
            }

            // Kartaga tap → shu biznesning tafsilot sahifasi
            var card = UI.Card(col);
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                // The business id and name are captured per card, so each tap opens the dashboard
                // of the business it was drawn for.
                try { await Navigation.PushAsync(new BusinessDashboardPage(business.BusinessId, business.Name)); }
                catch { /* navigatsiya xatosi jim o'tkazib yuboriladi */ }
            };
            card.GestureRecognizers.Add(tap);
            return card;
        }

        /// <summary>
        /// The state is lower-cased so matching ignores case. A null state matches none of the
        /// cases and falls to the default, which shows "—". Any other unknown state is shown as its
        /// raw text in a neutral badge.
        /// </summary>
        private static Badge StateBadge(PortfolioBusinessDto business) => business.State?.ToLowerInvariant() switch
        {
            "live" => Badge.Success("Онлайн"),
            "stale" => Badge.Warning(business.AsOfUtc is { } at ? $"Данные на {at.ToLocalTime():dd.MM HH:mm}" : "Данные устарели"),
            "collecting" => Badge.Warning("Собираем данные"),
            "no_source" => Badge.Neutral("Не подключено"),
            "unavailable" => Badge.Danger("Нет связи"),
            "suspended" => Badge.Danger("Приостановлен"),
            _ => Badge.Neutral(business.State ?? "—"),
        };
    }
}
