/*
 * Builds and switches the main window's navigation panels, and constructs the login screen in
 * code. EnsurePanelsBuilt creates one panel per navigation entry, stores each in navSections, and
 * adds them all to PanelHost collapsed. ShowPanel then makes one panel visible, updates the
 * highlight and the title, and starts or reuses that section's data load. BuildLoginOverlay lays
 * out a two-column screen: a promotional column and a host grid for cards. BuildLoginCard fills
 * that host with the sign-in form, so the overlay must be built before the card.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using System.IO;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Maps each navigation entry to the header text shown in PanelTitle. The business detail entry
    /// uses detailBusinessName when it holds non-blank text and a generic analytics caption
    /// otherwise. Any unlisted value falls back to a fixed default caption.
    /// </summary>
    private string NavTitle(HubNav nav) => nav switch
    {
        HubNav.Portfolio => "Мои бизнесы",
        HubNav.Registry => "Бизнесы",
        HubNav.Staff => "Сотрудники",
        HubNav.Advisor => "Советник",
        HubNav.Apps => "Приложения",
        HubNav.Updates => "Обновления",
        HubNav.Settings => "Настройки",
        HubNav.BusinessDetail => string.IsNullOrWhiteSpace(detailBusinessName) ? "Аналитика бизнеса" : detailBusinessName!,
        _ => "LORSABEX"
    };

    private void EnsurePanelsBuilt()
    {
        // The guard makes repeated calls return without rebuilding, so existing panels and their
        // contents are kept.
        if (panelsBuilt) return;
        // Assigning by key replaces any panel already stored under that entry instead of throwing
        // on a duplicate.
        navSections[HubNav.Portfolio] = BuildPortfolioSection();
        navSections[HubNav.Registry] = BuildRegistrySection();
        navSections[HubNav.Staff] = BuildStaffSection();
        navSections[HubNav.Advisor] = BuildAdvisorSection();
        navSections[HubNav.Apps] = BuildAppsSection();
        navSections[HubNav.Updates] = BuildUpdatesSection();
        navSections[HubNav.Settings] = BuildSettingsSection();
        navSections[HubNav.BusinessDetail] = BuildBusinessDetailSection();

        // Clearing first leaves PanelHost holding only the section panels added below.
        PanelHost.Children.Clear();
        foreach (var panel in navSections.Values)
        {
            // Every panel starts collapsed, so nothing shows until ShowPanel picks one.
            panel.Visibility = Visibility.Collapsed;
            PanelHost.Children.Add(panel);
        }

        // The flag is set only after all sections exist, and ShowPanel refuses to run until then.
        panelsBuilt = true;
    }

    private void ShowPanel(HubNav nav)
    {
        // Requests made before the panels are built, or for an entry with no panel, are ignored.
        // In that case activeNav and the visible panel stay unchanged.
        if (!panelsBuilt || !navSections.ContainsKey(nav)) return;

        activeNav = nav;
        // Every panel is updated on each call, so switching needs no record of which panel was
        // visible before.
        foreach (var (key, panel) in navSections)
            panel.Visibility = key == nav ? Visibility.Visible : Visibility.Collapsed;

        ApplyNavActive(nav);
        PanelTitle.Text = NavTitle(nav);

        switch (nav)
        {
            case HubNav.Portfolio:
                // Portfolio data is fetched only while portfolioData is null; later visits show
                // what is already there. The task is discarded, so the panel appears before the
                // data arrives and any exception is not observed here.
                if (portfolioData == null) _ = LoadPortfolioAsync();
                break;
            case HubNav.Registry:
                // A cached registry list is re-rendered immediately instead of being fetched
                // again.
                if (registryBusinesses == null) _ = LoadRegistryAsync();
                else RenderRegistry(registryBusinesses);
                break;
            case HubNav.Staff:
                // Staff, advisor and apps are reloaded on every visit, unlike portfolio and
                // registry.
                _ = LoadStaffAsync();
                break;
            case HubNav.Advisor:
                _ = LoadAdvisorAsync();
                break;
            case HubNav.Apps:
                _ = LoadAppsAsync();
                break;
            case HubNav.Updates:
                // Updates and settings are rendered directly, with no load call.
                RenderUpdates();
                break;
            case HubNav.Settings:
                RenderSettings();
                break;
            // Nothing is loaded for the detail entry; this call only shows the panel and sets its
            // title from detailBusinessName.
            case HubNav.BusinessDetail:
                break;
        }
    }

    private void TrySetWindowIcon()
    {
        try
        {
            // The path is resolved against the application's base directory, so the icon must sit
            // in an Assets folder beside the executable.
            var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "melvivik.ico");
            // A missing file is skipped, and any exception from SetIcon is discarded by the empty
            // catch. In both cases the window keeps its default icon.
            if (File.Exists(icoPath))
                AppWindow.SetIcon(icoPath);
        }
        catch
        {
        }
    }

    private void BuildLoginOverlay()
    {
        // A diagonal gradient runs from top-left to bottom-right through three opaque stops. The
        // middle stop at 0.55 places the second colour slightly past the centre.
        LoginOverlay.Background = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 79, 70, 229), Offset = 0 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 67, 56, 202), Offset = 0.55 },
                new GradientStop { Color = Windows.UI.Color.FromArgb(255, 49, 46, 129), Offset = 1 }
            }
        };

        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        // Alpha 217 of 255 makes white about 85% opaque for secondary hero text; heroMuted2 uses
        // 153, about 60%, for footnotes.
        var heroMuted = new SolidColorBrush(Windows.UI.Color.FromArgb(217, 255, 255, 255));
        var heroMuted2 = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255));
        // A CornerRadius of 999 exceeds half the badge height, which gives fully rounded ends.
        // CharacterSpacing is measured in thousandths of an em, so 80 adds 0.08 em between
        // letters.
        var heroBadge = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(71, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(14, 6, 14, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "БЕСПЛАТНО · НАВСЕГДА",
                Foreground = white,
                FontSize = 11,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                CharacterSpacing = 80
            }
        };

        var heroTitle = new TextBlock
        {
            Text = "Все ваши бизнесы —\nв одном приложении",
            Foreground = white,
            FontSize = 34,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 42
        };

        var heroSub = new TextBlock
        {
            Text = "Живая аналитика по каждому бизнесу, сотрудники и собственный ИИ-советник. Аптека на IXROTO подключается за минуту.",
            Foreground = heroMuted,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var bullets = new StackPanel { Spacing = 12, Margin = new Thickness(0, 10, 0, 0) };
        // Each tuple supplies an icon glyph and a caption. Each one becomes a row with a 36 by 36
        // rounded tile and a caption that wraps at 380 pixels.
        foreach (var (icon, text) in new[]
                 {
                     ("\uE9D9", "Выручка, чеки и графики по всему портфелю"),
                     ("\uE716", "Сотрудники и продуктивность всех точек"),
                     ("\uE71D", "Установка и запуск приложений MELVIVIK")
                 })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(41, 255, 255, 255)),
                Child = new FontIcon { Glyph = icon, FontSize = 15, Foreground = white }
            });
            row.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = heroMuted,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380
            });
            bullets.Children.Add(row);
        }

        var heroFootnote = new TextBlock
        {
            Text = "Хаб бесплатный навсегда · платными остаются только приложения, например IXROTO",
            Foreground = heroMuted2,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Margin = new Thickness(0, 14, 0, 0)
        };

        var brandRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The badge is built at size 46 here, against 40 in CardBrand. Its alignment is set after
        // creation so it centres against the text beside it.
        var heroBrandBadge = MelvivikHubUi.BrandBadge(46);
        heroBrandBadge.VerticalAlignment = VerticalAlignment.Center;
        brandRow.Children.Add(heroBrandBadge);
        brandRow.Children.Add(new TextBlock
        {
            Text = "LORSABEX",
            Foreground = white,
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            CharacterSpacing = 60,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The hero panel is kept in a field so the SizeChanged handler below can hide it. Its
        // children stack in the order added, brand row first and footnote last.
        loginHeroPanel = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center };
        loginHeroPanel.Children.Add(brandRow);
        loginHeroPanel.Children.Add(heroBadge);
        loginHeroPanel.Children.Add(heroTitle);
        loginHeroPanel.Children.Add(heroSub);
        loginHeroPanel.Children.Add(bullets);
        loginHeroPanel.Children.Add(heroFootnote);

        // The cards host goes in column 1, the Auto column, so it takes the card's own width and
        // the hero fills the remaining star width.
        loginCardsHost = new Grid { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(loginCardsHost, 1);

        // The split is capped at 980 pixels and centred, so on wide windows both columns stay
        // grouped in the middle with 56 pixels between them.
        var split = new Grid
        {
            MaxWidth = 980,
            ColumnSpacing = 56,
            Margin = new Thickness(36, 24, 36, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.Children.Add(loginHeroPanel);
        split.Children.Add(loginCardsHost);

        // The caption added next is aligned bottom-left on its own, separate from the centred
        // split layout.
        LoginOverlay.Children.Add(split);
        LoginOverlay.Children.Add(new TextBlock
        {
            Text = "MELVIVIK · software studio · Душанбе",
            Foreground = heroMuted2,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(24, 0, 0, 18)
        });

        // When the overlay is narrower than 880 pixels the hero column collapses and only the
        // cards remain; at 800 wide compact is true, at 1024 it is false. The handler runs only on
        // size changes, so the hero stays visible until a size is first reported.
        LoginOverlay.SizeChanged += (_, e) =>
        {
            var compact = e.NewSize.Width < 880;
            loginHeroPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        };
    }

    /// <summary>
    /// Builds the header row used on cards: a badge next to a stacked title and subtitle, styled
    /// with theme brushes from Res. The 22-pixel margin covers left, top and right but not the
    /// bottom, so the form beneath sets that gap. The method is static and needs no window state.
    /// </summary>
    private static StackPanel CardBrand(string title, string subtitle)
    {
        var badge = MelvivikHubUi.BrandBadge(40);
        badge.VerticalAlignment = VerticalAlignment.Center;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 19,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = MelvivikHubUi.Res("HubTextBrush")
        });
        text.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush")
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(22, 22, 22, 0)
        };
        row.Children.Add(badge);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Creates the sign-in card and adds it to loginCardsHost, which BuildLoginOverlay assigns, so
    /// that method must run first. The email box, password box and error text are stored in fields
    /// so other methods can reach them.
    /// </summary>
    private void BuildLoginCard()
    {
        loginEmailBox = MelvivikHubUi.InputField("E-mail", "vash@email.com");
        loginPasswordBox = MelvivikHubUi.PasswordField("Пароль", "Пароль");
        // The error text starts collapsed and takes no space until it is made visible.
        loginError = new TextBlock
        {
            Foreground = MelvivikHubUi.Res("HubDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Visibility = Visibility.Collapsed
        };

        var loginBtn = MelvivikHubUi.PrimaryButton("Войти");
        loginBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The button stretches to the form width, and clicks go to Login_Click.
        loginBtn.Click += Login_Click;

        var switchBtn = new Button
        {
            Content = "Создать аккаунт",
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = MelvivikHubUi.Res("HubAccentDarkBrush"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // This button only calls ShowRegisterCard; swapping the visible card is left to that
        // method.
        switchBtn.Click += (_, _) => ShowRegisterCard();

        var form = new StackPanel { Spacing = 14, Margin = new Thickness(22, 20, 22, 22) };
        form.Children.Add(loginEmailBox);
        form.Children.Add(loginPasswordBox);
        form.Children.Add(loginError);
        form.Children.Add(loginBtn);
        form.Children.Add(switchBtn);
        form.Children.Add(new TextBlock
        {
            Text = "LORSABEX — бесплатный хаб всех ваших бизнесов: аналитика, сотрудники и советник в одном окне.",
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });

        // Width 380 is set on both the inner panel and the shell returned by Card. This keeps the
        // card at that width inside the Auto column whatever its content.
        var cardPanel = new StackPanel { Spacing = 0, Width = 380 };
        cardPanel.Children.Add(CardBrand("Вход", "Рады видеть вас снова"));
        cardPanel.Children.Add(form);

        // Card receives 0 as its second argument, and the shell is kept in loginCardShell after
        // being centred in the host.
        loginCardShell = MelvivikHubUi.Card(cardPanel, 0);
        loginCardShell.Width = 380;
        loginCardShell.HorizontalAlignment = HorizontalAlignment.Center;
        loginCardShell.VerticalAlignment = VerticalAlignment.Center;
        loginCardsHost.Children.Add(loginCardShell);
    }
}
