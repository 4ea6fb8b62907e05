/*
 * Builds the window's left navigation from a fixed model of grouped entries plus two pinned
 * entries, and highlights the entry for the section being shown. The constructor sets up the
 * window, the updater and the login and register screens, then starts session restore and the
 * first update check without waiting for either. BuildNav rebuilds both navigation panels and
 * refills the navButtons and navLabels maps keyed by HubNav. ApplyNavActive and the updates badge
 * read those maps later, and each button's click passes its HubNav to ShowPanel.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using static LorsaBex.Hub.WinUI.MelvivikHubUi;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    private string detailBusinessName = string.Empty;
    /// <summary>
    /// Both periods start at 7 days. Each list pairs a toggle button with the day count it stands
    /// for.
    /// </summary>
    private int detailDays = 7;
    private readonly List<(ToggleButton Button, int Days)> detailPeriodButtons = new();
    private int portfolioDays = 7;
    private readonly List<(ToggleButton Button, int Days)> portfolioPeriodButtons = new();

    private readonly HubApi api = new();
    /// <summary>
    /// BuildNavButton fills these maps, one entry per HubNav. Building a second button for the same
    /// HubNav replaces the earlier entry, so only the newest button is restyled.
    /// </summary>
    private readonly Dictionary<HubNav, Button> navButtons = new();
    private readonly Dictionary<HubNav, TextBlock> navLabels = new();
    private readonly Dictionary<HubNav, FrameworkElement> navSections = new();

    public MainWindow()
    {
        InitializeComponent();
        HubWindowSizing.Apply(this, "hub", 1560, 950, 1080, 680);
        TrySetWindowIcon();
        BrandBadgeHost.Child = MelvivikHubUi.BrandGlyph(32);
        HubSelfUpdater.CleanupOldUpdateFolders();
        // This must run before AutoCheckForUpdatesAsync and StartUpdateCheckTimer, because both
        // call into the updater field that it assigns.
        InitializeUpdater();
        BuildLoginOverlay();
        BuildLoginCard();
        BuildRegisterCard();
        ShowLoggedOutState();
        // The returned task is discarded, so the constructor does not wait for the session restore
        // to finish.
        _ = RestoreSessionAsync();
        ShowUpdateFailureNoticeIfAny();
        _ = AutoCheckForUpdatesAsync();
        StartUpdateCheckTimer();
    }

    /// <summary>
    /// A new list is built on every call. The order of groups and items here is the order they
    /// appear in the rail.
    /// </summary>
    private IReadOnlyList<NavGroup> BuildNavModel() =>
    [
        new NavGroup("ОБЗОР", [
            new(HubNav.Portfolio, "Мои бизнесы", "\uE80F", "HubAccentIndigo")]),
        new NavGroup("УПРАВЛЕНИЕ", [
            new(HubNav.Registry, "Бизнесы", "\uE825", "HubAccentEmerald"),
            new(HubNav.Staff, "Сотрудники", "\uE716", "HubAccentSky"),
            new(HubNav.Advisor, "Советник", "\uEA80", "HubAccentViolet")]),
        new NavGroup("ПЛАТФОРМА", [
            new(HubNav.Apps, "Приложения", "\uE71D", "HubAccentAmber")])
    ];

    private void BuildNav()
    {
        // Clearing the panels and maps first lets BuildNav run again without duplicating entries
        // or keeping buttons that are no longer shown.
        NavRail.Children.Clear();
        NavPinned.Children.Clear();
        navButtons.Clear();
        navLabels.Clear();

        foreach (var group in BuildNavModel())
        {
            // This skips a group with no items so that no header is shown without entries under
            // it.
            if (group.Items.Count == 0) continue;
            NavRail.Children.Add(new TextBlock
            {
                Text = group.Header,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("HubMutedTextBrush"),
                Margin = new Thickness(10, 14, 0, 4)
            });
            foreach (var item in group.Items)
            {
                NavRail.Children.Add(BuildNavButton(item));
            }
        }

        // The pinned entries go into a separate panel. They are still registered in the maps, so
        // ApplyNavActive highlights them like the rail entries.
        NavPinned.Children.Add(BuildNavButton(new NavItem(HubNav.Updates, "Обновления", "\uE777", "HubAccentEmerald")));
        NavPinned.Children.Add(BuildNavButton(new NavItem(HubNav.Settings, "Настройки", "\uE713", "HubAccentIndigo")));
        // The Updates label exists only after the line above, so the badge can be set only now.
        RefreshUpdatesNavBadge();
    }

    private Button BuildNavButton(NavItem item)
    {
        var iconChip = MelvivikHubUi.IconChip(item.Glyph, item.AccentKey, 30);
        var label = new TextBlock
        {
            Text = item.Label,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("HubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };

        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { iconChip, label }
            },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 6, 12, 6),
            MinHeight = 46
        };
        var target = item.Nav;
        // The lambda captures the local copy, so each button passes its own HubNav to ShowPanel.
        button.Click += (_, _) => ShowPanel(target);
        navButtons[item.Nav] = button;
        navLabels[item.Nav] = label;
        return button;
    }

    private void ApplyNavActive(HubNav nav)
    {
        // For ApplyNavActive(HubNav.Staff), Staff's button gets the soft accent background and
        // dark label, and every other button becomes transparent with normal text. A nav that has
        // no button leaves all buttons unhighlighted.
        foreach (var (navKey, button) in navButtons)
        {
            var isActive = navKey == nav;
            button.Background = isActive ? Res("HubAccentSoftBrush") : new SolidColorBrush(Colors.Transparent);
            if (navLabels.TryGetValue(navKey, out var label))
            {
                label.Foreground = isActive ? Res("HubAccentDarkBrush") : Res("HubTextBrush");
            }
        }
    }
}
