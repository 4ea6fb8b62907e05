/*
 * Shows advisor insights from the hub endpoint. LoadAsync opens the section heading and passes the
 * endpoint path, cache key and Render to the base page's loader, with Render as the callback that
 * receives an AdvisorInsightsResponse. Render builds three metric tiles, then optional chips for
 * businesses still collecting data, then either an empty-state message or one card per insight.
 * Severity strings decide both the critical count and each card's icon and colours, and both
 * checks ignore case.
 */
namespace LorsaBex.Hub.Pages.Advisor;

public sealed class AdvisorPage : HubSectionPage
{
    private const string CacheKey = "hub_advisor";

    /// <summary>
    /// Hides the Shell navigation bar for this page as soon as it is constructed.
    /// </summary>
    public AdvisorPage() : base("Советник")
    {
        Shell.SetNavBarIsVisible(this, false);
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginSection("Что улучшить в ваших бизнесах");
        await LoadEndpointWithSkeletonAsync<AdvisorInsightsResponse>(
            "/api/hub/advisor/insights",
            CacheKey,
            Render,
            useCacheFirst, 3);
    }

    private void Render(AdvisorInsightsResponse data)
    {
        BeginSection("Что улучшить в ваших бизнесах");
        // Counts only insights whose severity equals "Critical" ignoring case, so "critical" and
        // "CRITICAL" both count, while a null severity does not.
        var critical = data.Insights.Count(i =>
            string.Equals(i.Severity, "Critical", StringComparison.OrdinalIgnoreCase));
        var metricGrid = new Grid {ColumnSpacing = 10};
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        metricGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        metricGrid.Add(new MetricTile("Инсайтов", data.Insights.Count.ToString(), null, null, null,
            Icons.Lightbulb, Theme.AccentIndigo, Theme.AccentIndigoSoft), 0, 0);
        // The value colour becomes Danger when at least one insight is critical and Success when
        // there are none.
        metricGrid.Add(new MetricTile("Критичных", critical.ToString(),
            critical > 0 ? Theme.Danger : Theme.Success, null, null,
            Icons.Warning, Theme.AccentRose, Theme.AccentRoseSoft), 1, 0);
        // The "0.#" format keeps at most one decimal and drops a zero fraction: 1234.56 shows as
        // 1234.6 and 1500.0 as 1500, with the current culture's decimal separator.
        metricGrid.Add(new MetricTile("Потенциал", $"{data.TotalOpportunityTjs:0.#}", null, "сомони/год",
            null, Icons.TrendingUp, Theme.AccentEmerald, Theme.AccentEmeraldSoft), 2, 0);
        body.Children.Add(metricGrid);
        if (data.Collecting.Count > 0)
        {
            body.Children.Add(CollectingChips(data.Collecting));
        }

        // With no insights the metric tiles and collecting chips stay in place showing zero
        // counts, the empty state replaces the card list, and the return skips the loop.
        if (data.Insights.Count == 0)
        {
            body.Children.Add(new EmptyStateView(
                Icons.Lightbulb,
                "Пока нет советов. Подключите бизнесы — советник начнёт находить точки роста.",
                accentStrong: Theme.AccentIndigo,
                accentSoft: Theme.AccentIndigoSoft));
            return;
        }

        foreach (var insight in data.Insights)
        {
            body.Children.Add(InsightCard(insight));
        }
    }

    private static View CollectingChips(List<AdvisorCollectingDto> collecting)
    {
        var stackedItems = new HorizontalStackLayout {Spacing = 8};
        foreach (var item in collecting)
        {
            // RequiredDays below 1 becomes 1, and DayN is held within 0..required. So RequiredDays
            // 0 with DayN 3 shows "день 1/1", and DayN -2 of 7 shows "0/7".
            var required = Math.Max(item.RequiredDays, 1);
            var day = Math.Clamp(item.DayN, 0, required);
            stackedItems.Children.Add(new Border
            {
                BackgroundColor = Theme.WarningSoft,
                StrokeThickness = 0,
                Padding = new Thickness(12, 8),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle {CornerRadius = Theme.RadiusFull},
                Content = new Label
                {
                    Text = $"{item.BusinessName}: день {day}/{required}",
                    FontSize = 11,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#B45309"),
                },
            });
        }

        // The chip row sits in a horizontal scroller with its bar hidden, so a row wider than the
        // page is reached by scrolling sideways.
        return new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = stackedItems,
        };
    }

    private static View InsightCard(AdvisorInsightDto insight)
    {
        // A null severity falls back to "info", and lowercasing makes the switch case-insensitive;
        // any value the switch does not recognise gets the Info chip.
        var severity = insight.Severity?.ToLowerInvariant() ?? "info";
        var chip = severity switch
        {
            "critical" => new IconChip(Icons.Error, Theme.AccentRose, Theme.AccentRoseSoft, 44),
            "warning" => new IconChip(Icons.Warning, Theme.AccentAmber, Theme.AccentAmberSoft, 44),
            _ => new IconChip(Icons.Info, Theme.AccentSky, Theme.AccentSkySoft, 44),
        };

        var header = new Grid {ColumnSpacing = 12};
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.Add(chip, 0, 0);
        header.Add(new Label
        {
            Text = insight.Title,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        }, 1, 0);
        var stack = new VerticalStackLayout {Spacing = 8};
        stack.Children.Add(header);
        stack.Children.Add(UI.Muted(insight.Detail));
        var chips = new HorizontalStackLayout {Spacing = 8};
        // A business badge is added only when the name has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(insight.BusinessName))
        {
            chips.Children.Add(Badge.Neutral(insight.BusinessName));
        }

        // An impact badge is added only for a positive estimate, so zero or negative impact is
        // left out.
        if (insight.EstimatedImpactTjs > 0)
        {
            chips.Children.Add(Badge.Success($"≈ {insight.EstimatedImpactTjs:0.#} сомони/год"));
        }

        // The badge row is added only when it holds at least one badge, so an empty row does not
        // add the stack's 8-unit spacing.
        if (chips.Children.Count > 0)
        {
            stack.Children.Add(chips);
        }

        return UI.Card(stack);
    }
}
