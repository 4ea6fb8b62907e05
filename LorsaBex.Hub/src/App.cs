/*
 * Starts the app on a blank themed window, then on start reads the stored token, hooks
 * connectivity and swaps the window's page for either a login navigation stack or the tabbed hub
 * shell. SetRoot picks the page and SetRootPage puts it on the first window, so both only work
 * once a window exists. HubShell builds a white tab bar of five sections whose pages come from
 * data templates, plus a "settings" route for screens pushed over the tabs.
 */
using LorsaBex.Hub.Pages.Apps;
using LorsaBex.Hub.Pages.Auth;
using LorsaBex.Hub.Pages.Businesses;
using LorsaBex.Hub.Pages.Home;
using LorsaBex.Hub.Pages.More;

namespace LorsaBex.Hub;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Login gets a NavigationPage around LoginPage so it has its own push stack; any other kind
    /// builds a new HubShell on every call.
    /// </summary>
    public static void SetRoot(RootKind kind)
    {
        Page root = kind == RootKind.Login
            ? new NavigationPage(new LoginPage())
            : new HubShell();
        SetRootPage(root);
    }

    /// <summary>Same as <see cref="SetRoot"/> but with a ready-made page.</summary>
    public static void SetRootPage(Page page)
    {
        // If Application.Current is null, the null-conditional count compares as false, so the
        // result is null just as with zero windows and the call does nothing.
        Window? window = Application.Current?.Windows.Count > 0
            ? Application.Current.Windows[0]
            : null;
        if (window == null)
            return;

        window.Page = page;
    }

    /// <summary>
    /// This placeholder page stays until OnStart chooses a real root.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) =>
        new Window(new ContentPage { BackgroundColor = Theme.Background });

    protected override async void OnStart()
    {
        base.OnStart();

        var session = AppServices.Get<SessionState>();
        // The token has to be loaded before the empty-token check below.
        await session.ReadTokenAsync();
        AppServices.Get<ConnectivityService>().EnsureHooked();

        if (string.IsNullOrWhiteSpace(session.AccessToken))
        {
            SetRoot(RootKind.Login);
        }
        else
        {
            // If the refresh leaves the token empty, this method sets no root, and the window
            // keeps whatever page it had.
            await AuthFlow.TryRefreshAsync();

            if (!string.IsNullOrWhiteSpace(session.AccessToken))
                SetRoot(RootKind.Hub);
        }

        // The returned task is not awaited, so OnStart ends without waiting for the update check.
        AppServices.Get<AppUpdater>().CheckAsync(true);
    }
}

/// <summary>Hub navigation shell: tabs for the main sections, material design look.</summary>
public sealed class HubShell : Shell
{
    static readonly Color TabUnselected = Color.FromArgb("#94A3B8");

    /// <summary>
    /// A static constructor runs once, so the route is registered only once even though SetRoot
    /// creates a new shell each time.
    /// </summary>
    static HubShell()
    {
        // Extra screens pushed on top of the tabs (e.g. More → Settings).
        Routing.RegisterRoute("settings", typeof(SettingsPage));
    }

    public HubShell()
    {
        FlyoutBehavior = FlyoutBehavior.Disabled;

        Shell.SetTabBarBackgroundColor(this, Colors.White);
        Shell.SetTabBarTitleColor(this, Theme.Primary);
        Shell.SetTabBarForegroundColor(this, Theme.Primary);
        Shell.SetTabBarUnselectedColor(this, TabUnselected);

        Shell.SetBackgroundColor(this, Colors.White);
        Shell.SetTitleColor(this, Theme.TextPrimary);
        Shell.SetForegroundColor(this, Theme.Primary);

        var tabs = new TabBar();

        tabs.Items.Add(TabFor("Главная", "home", Icons.Home, () => new HomePage()));
        tabs.Items.Add(TabFor("Бизнесы", "businesses", Icons.Storefront, () => new BusinessesPage()));
        tabs.Items.Add(TabFor("Советник", "advisor", Icons.Insights, () => new Pages.Advisor.AdvisorPage()));
        tabs.Items.Add(TabFor("Приложения", "apps", Icons.Apps, () => new AppsPage()));
        tabs.Items.Add(TabFor("Ещё", "more", Icons.MoreHoriz, () => new MorePage()));

        Items.Add(tabs);
    }

    /// <summary>
    /// The glyph uses the "MaterialIcons" font alias registered in MauiProgram, and the
    /// DataTemplate calls the factory only when Shell needs the tab's page.
    /// </summary>
    static ShellContent TabFor(string title, string route, string glyph, Func<Page> factory) =>
        new()
        {
            Title = title,
            Route = route,
            Icon = new FontImageSource
            {
                FontFamily = "MaterialIcons",
                Glyph = glyph,
                Size = 24
            },
            ContentTemplate = new DataTemplate(factory)
        };
}
