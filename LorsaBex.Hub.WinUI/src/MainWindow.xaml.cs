/*
 * Builds and fills the Advisor and Apps pages of the main window, and holds the per-page state
 * fields for the other hub pages. Each page follows one pattern: a Build method creates a status
 * line and a content panel, keeps them in fields and returns them inside a scroll wrapper. A Load
 * method then fetches data through the api client's GetAsync, stores it and hands it to a Render
 * method, which clears the panel and rebuilds it. Build must run before Load, because Load returns
 * early while those fields are still null. A loading flag keeps two loads of one page from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Advisor page state: the last loaded response, the flag that blocks overlapping loads, and
    /// the two controls BuildAdvisorSection creates, which stay null until it runs.
    /// </summary>
    private AdvisorInsightsResponse? advisorData;
    private bool advisorLoading;
    private TextBlock? advisorStatus;
    private StackPanel? advisorContent;

    /// <summary>
    /// Starts as an empty list so it is never null before the first catalog load; LoadAppsAsync
    /// replaces it with each fetched catalog.
    /// </summary>
    private List<CatalogItemDto> appsCatalog = [];
    private bool appsLoading;
    private bool ixrotoInstallInProgress;
    private bool plumberInstallInProgress;
    /// <summary>
    /// Keyed by the same codes that IsIxrotoApp and IsPlumberApp match; LoadAppsAsync copies the
    /// plumber catalog entry's WebsiteUrl onto plumber.
    /// </summary>
    private readonly DesktopAppService ixroto = new("ixroto");
    private readonly DesktopAppService plumber = new("plumber");
    private TextBlock? appsStatus;
    private StackPanel? appsContent;

    /// <summary>
    /// Business detail page state: the return target defaults to Portfolio and the data state
    /// starts as "accumulating" before any summary is loaded.
    /// </summary>
    private Guid? detailBusinessId;
    private HubNav detailReturnNav = HubNav.Portfolio;
    private HubAnalyticsSummaryDto? detailData;
    private string detailDataState = "accumulating";
    private DateTimeOffset? detailAsOfUtc;
    private bool detailLoading;
    private Guid? detailSelectedStoreId;
    private TextBlock? detailStatus;
    private TextBlock? detailHeaderName;
    private StackPanel? detailContent;

    private PortfolioSummaryDto? portfolioData;
    private bool portfolioLoading;
    private TextBlock? portfolioStatus;
    private StackPanel? portfolioContent;

    /// <summary>
    /// Null here, rather than an empty list, means the registry has not been loaded yet.
    /// </summary>
    private List<BusinessDto>? registryBusinesses;
    private bool registryLoading;
    private TextBlock? registryStatus;
    private StackPanel? registryContent;

    private StackPanel? settingsContent;

    private HubProfileDto? profileData;
    private bool profileLoading;

    private StaffResponse? staffData;
    private bool staffLoading;
    private TextBlock? staffStatus;
    private StackPanel? staffContent;

    private HubSession? session;
    private TextBox? loginEmailBox;
    private PasswordBox? loginPasswordBox;
    private TextBlock? loginError;
    private Border? loginCardShell;
    private TextBox? regNameBox;
    private TextBox? regEmailBox;
    private PasswordBox? regPasswordBox;
    private TextBox? regPhoneBox;
    private TextBlock? regError;
    private Border? registerCardShell;
    private bool panelsBuilt;
    private HubNav activeNav = HubNav.Portfolio;
    private StackPanel? loginHeroPanel;
    private Grid? loginCardsHost;

    /// <summary>
    /// The status line starts with the same text LoadAdvisorAsync sets, so the page reads correctly
    /// between building and the first fetch.
    /// </summary>
    private FrameworkElement BuildAdvisorSection()
    {
        advisorStatus = new TextBlock { Text = "Советник анализирует ваши данные…", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        advisorContent = new StackPanel { Spacing = 12 };

        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(MelvivikHubUi.GradientHeader("Советник", "Находит, где ваши бизнесы теряют деньги, и подсказывает, что исправить"));
        page.Children.Add(advisorStatus);
        page.Children.Add(advisorContent);
        return MelvivikHubUi.WrapScroll(page);
    }

    private async Task LoadAdvisorAsync()
    {
        // Skips the call while a load is already running, and also when the section has not been
        // built yet.
        if (advisorLoading || advisorStatus is null || advisorContent is null)
            return;

        advisorLoading = true;
        // Resets the status to visible muted loading text so an earlier error message and danger
        // brush do not linger.
        advisorStatus.Visibility = Visibility.Visible;
        advisorStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
        advisorStatus.Text = "Советник анализирует ваши данные…";
        try
        {
            // advisorData is only replaced after a successful fetch, so a failed load keeps the
            // previous response.
            var data = await api.GetAsync<AdvisorInsightsResponse>("/api/hub/advisor/insights");
            advisorData = data;
            RenderAdvisor(data);
        }
        catch (Exception ex)
        {
            // On failure the content panel is not cleared, so cards from an earlier successful
            // render stay on screen under the error message.
            advisorStatus.Visibility = Visibility.Visible;
            advisorStatus.Foreground = MelvivikHubUi.Res("HubDangerBrush");
            advisorStatus.Text = "Не удалось загрузить советника: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a later call can load again even after an exception.
            advisorLoading = false;
        }
    }

    private void RenderAdvisor(AdvisorInsightsResponse data)
    {
        if (advisorStatus is null || advisorContent is null)
            return;

        // Cleared first so repeated renders replace the cards instead of stacking them.
        advisorContent.Children.Clear();

        // Three metric tiles across the top: count, critical count, and opportunity.
        var criticalCount = data.Insights.Count(insight => string.Equals(insight.Severity, "Critical", StringComparison.OrdinalIgnoreCase));
        // Three equal star columns, one for each metric tile.
        var tileRow = new Grid { ColumnSpacing = 12 };
        for (var i = 0; i < 3; i++)
            tileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // For example, 5 insights of which 2 have severity "critical" in any letter case give
        // tiles "5" and "2"; the opportunity is cast to double, formatted by FmtMoney, prefixed
        // with "≈ " and suffixed with "/год".
        Border[] tiles =
        [
            MelvivikHubUi.MetricTile("\uEA80", "Инсайтов всего", data.Insights.Count.ToString(CultureInfo.InvariantCulture), "HubAccentViolet"),
            MelvivikHubUi.MetricTile("\uE783", "Критичных", criticalCount.ToString(CultureInfo.InvariantCulture), "HubAccentRose"),
            MelvivikHubUi.MetricTile("\uE825", "Потенциал", "≈ " + MelvivikHubUi.FmtMoney((double)data.TotalOpportunityTjs) + "/год", "HubAccentEmerald")
        ];
        // Tile i goes into column i, matching the order of the array.
        for (var i = 0; i < tiles.Length; i++)
        {
            Grid.SetColumn(tiles[i], i);
            tileRow.Children.Add(tiles[i]);
        }
        advisorContent.Children.Add(tileRow);

        // Adds one pill per business still collecting, such as "…: собираем данные, день 3 из 14".
        // They sit in a horizontal-only scroller, so a long list scrolls sideways instead of
        // wrapping.
        if (data.Collecting.Count > 0)
        {
            var collectHints = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var collect in data.Collecting)
                collectHints.Children.Add(MelvivikHubUi.PillBadge($"{collect.BusinessName}: собираем данные, день {collect.DayN} из {collect.RequiredDays}", "HubWarnBrush"));

            var collectScroll = new ScrollViewer { Content = collectHints, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled };
            advisorContent.Children.Add(collectScroll);
        }

        // With no insights the tiles and collecting pills still show, and the status explains why;
        // its wording depends on whether any business is still collecting.
        if (data.Insights.Count == 0)
        {
            advisorStatus.Visibility = Visibility.Visible;
            advisorStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
            advisorStatus.Text = data.Collecting.Count > 0
                ? "Инсайты появятся, как только советник накопит достаточно наблюдений."
                : "Пока нет инсайтов. Подключите бизнесы к источникам данных — и советник начнёт работу.";
            return;
        }

        // The status is hidden only when at least one insight card follows.
        advisorStatus.Visibility = Visibility.Collapsed;
        foreach (var insight in data.Insights)
            advisorContent.Children.Add(BuildInsightCard(insight));
    }

    /// <summary>
    /// Matching here is exact and case-sensitive, and any other value, including a differently
    /// cased one, falls to the sky information chip.
    /// </summary>
    private static (string Glyph, string BrushKey) SeverityChip(string severity)
    {
        return severity switch
        {
            "Critical" => ("\uE783", "HubAccentRose"),
            "Warning" => ("\uE7BA", "HubAccentAmber"),
            _ => ("\uE946", "HubAccentSky")
        };
    }

    /// <summary>
    /// Builds a card with two columns: the severity chip in an auto-width column and the text stack
    /// in the remaining star column.
    /// </summary>
    private Border BuildInsightCard(AdvisorInsightDto insight)
    {
        var (glyph, brushKey) = SeverityChip(insight.Severity);

        var body = new Grid { ColumnSpacing = 14 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var chip = MelvivikHubUi.IconChip(glyph, brushKey);
        // Top alignment keeps the chip beside the title when the detail text wraps onto several
        // lines.
        chip.VerticalAlignment = VerticalAlignment.Top;
        body.Children.Add(chip);

        var content = new StackPanel { Spacing = 6 };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var title = new TextBlock
        {
            Text = insight.Title,
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Foreground = MelvivikHubUi.Res("HubTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleRow.Children.Add(title);
        // The business pill needs both an id and a non-blank name; either alone shows no pill.
        if (insight.BusinessId.HasValue && !string.IsNullOrWhiteSpace(insight.BusinessName))
            titleRow.Children.Add(MelvivikHubUi.PillBadge(insight.BusinessName!, "HubAccentIndigoBrush"));
        content.Children.Add(titleRow);

        content.Children.Add(new TextBlock
        {
            Text = insight.Detail,
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });

        // The yearly impact line appears only for a positive estimate; zero or negative values
        // leave it out.
        if (insight.EstimatedImpactTjs > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = "≈ " + MelvivikHubUi.FmtMoney((double)insight.EstimatedImpactTjs) + "/год",
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                Foreground = MelvivikHubUi.Res("HubAccentDarkBrush")
            });
        }

        if (!string.IsNullOrWhiteSpace(insight.Category))
        {
            // Left alignment stops the pill from stretching across the whole width of the stack
            // panel.
            var categoryBadge = MelvivikHubUi.PillBadge(insight.Category!, "HubMutedTextBrush");
            categoryBadge.HorizontalAlignment = HorizontalAlignment.Left;
            content.Children.Add(categoryBadge);
        }

        // Moves the text stack into the star column, to the right of the chip.
        Grid.SetColumn(content, 1);
        body.Children.Add(content);

        return MelvivikHubUi.Card(body);
    }

    /// <summary>
    /// Built like the Advisor page; LoadAppsAsync depends on the two fields set here.
    /// </summary>
    private FrameworkElement BuildAppsSection()
    {
        appsStatus = new TextBlock { Text = "Загружаем каталог приложений…", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        appsContent = new StackPanel { Spacing = 12 };

        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(MelvivikHubUi.GradientHeader("Приложения", "Программы платформы MELVIVIK для каждого типа бизнеса"));
        page.Children.Add(appsStatus);
        page.Children.Add(appsContent);
        return MelvivikHubUi.WrapScroll(page);
    }

    private async Task LoadAppsAsync()
    {
        // Same guard as the Advisor loader: no overlap, and nothing happens before the section is
        // built.
        if (appsLoading || appsStatus is null || appsContent is null)
            return;

        appsLoading = true;
        appsStatus.Visibility = Visibility.Visible;
        appsStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
        appsStatus.Text = "Загружаем каталог приложений…";
        try
        {
            var catalog = await api.GetAsync<List<CatalogItemDto>>("/api/hub/catalog");
            appsCatalog = catalog;
            // Takes the first catalog entry whose code is "plumber" in any case, or null when
            // there is none, so a catalog without that entry clears any earlier URL.
            plumber.WebsiteUrl = catalog.FirstOrDefault(IsPlumberApp)?.WebsiteUrl;
            RenderApps(catalog);
        }
        catch (Exception ex)
        {
            appsStatus.Visibility = Visibility.Visible;
            appsStatus.Foreground = MelvivikHubUi.Res("HubDangerBrush");
            appsStatus.Text = "Не удалось загрузить каталог: " + ex.Message;
        }
        finally
        {
            appsLoading = false;
        }
    }

    private void RenderApps(IReadOnlyList<CatalogItemDto> catalog)
    {
        // Returns without drawing if the section's controls have not been built.
        if (appsStatus is null || appsContent is null)
            return;

        appsContent.Children.Clear();

        // An empty catalog shows a muted message in place of cards.
        if (catalog.Count == 0)
        {
            appsStatus.Visibility = Visibility.Visible;
            appsStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
            appsStatus.Text = "Каталог пока пуст.";
        }
        else
        {
            appsStatus.Visibility = Visibility.Collapsed;
            foreach (var app in catalog)
                appsContent.Children.Add(BuildAppCard(app));
        }

        // The footer is added on both branches, after the cards or after the empty-catalog
        // message.
        appsContent.Children.Add(BuildAppsFooter());
    }

    /// <summary>
    /// The code comparison ignores case, so "Ixroto" and "IXROTO" also match.
    /// </summary>
    private static bool IsIxrotoApp(CatalogItemDto app) => string.Equals(app.Code, "ixroto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive like IsIxrotoApp, so "Plumber" also matches.
    /// </summary>
    private static bool IsPlumberApp(CatalogItemDto app) => string.Equals(app.Code, "plumber", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null subscription or a null status returns null, meaning no badge. "PastDue" and "Expired"
    /// share one expired label. Any other status is shown as its raw text in the muted brush, so
    /// "Cancelled" gives ("Cancelled", "HubMutedTextBrush").
    /// </summary>
    private static (string Text, string BrushKey)? SubscriptionBadge(CatalogSubscriptionDto? subscription)
    {
        return subscription?.Status switch
        {
            "Active" => ("Подписка активна", "HubAccentEmeraldBrush"),
            "Trialing" => ("Пробный период", "HubAccentSkyBrush"),
            "PastDue" or "Expired" => ("Подписка истекла", "HubAccentRoseBrush"),
            null => null,
            _ => (subscription!.Status, "HubMutedTextBrush")
        };
    }
}
