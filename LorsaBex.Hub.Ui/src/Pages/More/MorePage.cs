/*
 * Builds the «Ещё» tab page: a profile card filled from the session's owner name and email, with
 * fallbacks, a card with two rows that both open the "settings" route, a logout card, and a fixed
 * status line at the bottom. An update banner and a badge follow the app updater's state. The page
 * listens to the updater's StateChanged only while it is shown, moves each notification onto the
 * main thread, and rebuilds the banner only when a snapshot of the updater's state has changed.
 * Logout asks for confirmation, clears the session token, then swaps the app root to the login
 * screen, and any failure is shown in the status line.
 */
using Microsoft.Maui.Controls.Shapes;

namespace LorsaBex.Hub.Pages.More;

/// <summary>Раздел «Ещё»: шапка профиля и ссылки во вложенные экраны.</summary>
public sealed class MorePage : ContentPage
{
    private readonly SessionState session;
    private readonly AppUpdater updater;
    private readonly Label statusLabel;
    // Баннеры обновлений — внутри scroll сверху; пересоздаются при смене состояния апдейтера.
    private readonly ContentView updateBannerHost = new() { IsVisible = false };
    private readonly ContentView updatesBadgeHost = new() { VerticalOptions = LayoutOptions.Center };
    /// <summary>
    /// Snapshot of the updater state that was last rendered. It is null until the first
    /// RefreshUpdateUi call, so that first call always renders.
    /// </summary>
    private (bool Exists, bool Ready, bool Dismissed, string? Version)? updateUiKey;

    public MorePage()
    {
        session = AppServices.Get<SessionState>();
        updater = AppServices.Get<AppUpdater>();
        Title = "Ещё";
        BackgroundColor = Theme.Background;
        Shell.SetNavBarIsVisible(this, false);
        statusLabel = UI.Muted("Готово.");
        // The same fallback text also goes to the Avatar, so a blank owner name still yields a
        // named avatar.
        string name = string.IsNullOrWhiteSpace(session.OwnerName) ? "Владелец" : session.OwnerName!;
        string email = string.IsNullOrWhiteSpace(session.Email) ? "LORSABEX" : session.Email!;

        Grid profile = new()
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 14
        };
        profile.Add(new Avatar(name, 56), 0, 0);
        profile.Add(new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children =
        {
            new Label { Text = name, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation },
            new Label { Text = email, FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.TailTruncation }
        } }, 1, 0);
        Border profileCard = UI.Card(profile);

        ListRow settingsRow = new(
            "Настройки",
            "Обновления, язык и пароль",
            leading: new IconChip(Icons.Settings, Theme.AccentSky, Theme.AccentSkySoft, 44),
            onTap: () => Shell.Current.GoToAsync("settings"));

        // This row opens the same route as the settings row. Its trailing badge host starts empty
        // and is filled only by RefreshUpdateUi.
        ListRow updatesRow = new(
            "Обновления",
            "Версия приложения и установка",
            trailingView: updatesBadgeHost,
            leading: new IconChip(Icons.Refresh, Theme.AccentEmerald, Theme.AccentEmeraldSoft, 44),
            onTap: () => Shell.Current.GoToAsync("settings"));

        ListRow logoutRow = new(
            "Выйти",
            "Выход из аккаунта на этом устройстве",
            leading: new IconChip(Icons.Logout, Theme.AccentRose, Theme.AccentRoseSoft, 44),
            onTap: () => LogoutAsync());

        VerticalStackLayout list = new() { Spacing = 4, Children = { settingsRow, updatesRow } };
        Border listCard = UI.Card(list);
        Border logoutCard = UI.Card(logoutRow);

        ScrollView scroll = new()
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 92),
                Spacing = 14,
                Children =
                {
                    updateBannerHost,
                    profileCard,
                    listCard,
                    logoutCard
                }
            }
        };

        Grid root = new() { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        root.Add(scroll, 0, 0);
        // The status bar sits in the Auto row under the Star row, so it stays put while the list
        // scrolls.
        root.Add(BottomStatus(), 0, 1);
        Content = root;

        // Renders the banner and badge before the page first appears. The call in OnAppearing then
        // returns early unless the updater state changed in between.
        RefreshUpdateUi();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribing first keeps a single handler attached even if OnAppearing runs twice
        // without OnDisappearing in between.
        updater.StateChanged -= OnUpdaterStateChanged;
        updater.StateChanged += OnUpdaterStateChanged;
        RefreshUpdateUi();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detaching here stops a page that is no longer shown from redrawing, and the updater's
        // event no longer holds a reference to this page.
        updater.StateChanged -= OnUpdaterStateChanged;
    }

    /// <summary>
    /// The refresh changes views, so it is queued onto the main thread and runs later, not inside
    /// the event call.
    /// </summary>
    private void OnUpdaterStateChanged() => MainThread.BeginInvokeOnMainThread(RefreshUpdateUi);

    private void RefreshUpdateUi()
    {
        // The second element has no name, so it is read as Item2 and stored as Ready.
        var key = (updater.UpdateExists, updater.CurrentState == UpdateState.ReadyToInstall, updater.BannerDismissed, updater.AvailableVersion);
        // For example, if an update exists, is not ready, is not dismissed and has the same
        // version as last time, nothing is rebuilt. Once the state becomes ReadyToInstall, Ready
        // flips and the banner is rebuilt with the ready text.
        if (updateUiKey is { } prev
            && prev.Exists == key.UpdateExists
            && prev.Ready == key.Item2
            && prev.Dismissed == key.BannerDismissed
            && prev.Version == key.AvailableVersion)
        {
            return;
        }

        updateUiKey = key;

        // The badge depends only on UpdateExists, so it stays after the banner is dismissed.
        updatesBadgeHost.Content = updater.UpdateExists ? Badge.Warning("Обновление") : null;
        if (updater.UpdateExists && !updater.BannerDismissed)
        {
            updateBannerHost.Content = BuildUpdateBanner();
            updateBannerHost.IsVisible = true;
        }
        else
        {
            updateBannerHost.Content = null;
            updateBannerHost.IsVisible = false;
        }
    }

    private View BuildUpdateBanner()
    {
        // The text is fixed when the banner is built. A later state change shows up only because
        // RefreshUpdateUi builds a new banner.
        bool ready = updater.CurrentState == UpdateState.ReadyToInstall;
        string title = ready
            ? $"Обновление {updater.AvailableVersion} готово к установке"
            : $"Доступно обновление {updater.AvailableVersion}";
        string sub = ready
            ? "Нажмите, чтобы перейти к установке."
            : "Скачивается в фоне. Подробности — в настройках.";

        Button closeBtn = UI.IconButton(
            Icons.Close,
            Color.FromArgb("#B45309"),
            Colors.Transparent,
            36,
            18);
        // The dismissal is stored on the shared updater, not on this page. The refresh sees
        // Dismissed change, so it removes the banner but keeps the badge.
        closeBtn.Clicked += (_, _) =>
        {
            updater.BannerDismissed = true;
            RefreshUpdateUi();
        };

        Grid content = new() { ColumnSpacing = 12 };
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        content.Add(new IconChip(Icons.Refresh, Theme.AccentAmber, Colors.White, 40, 20), 0, 0);
        content.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = title,
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#92400E"),
                    LineBreakMode = LineBreakMode.WordWrap
                },
                new Label
                {
                    Text = sub,
                    FontSize = 12,
                    TextColor = Color.FromArgb("#B45309"),
                    LineBreakMode = LineBreakMode.WordWrap
                }
            }
        }, 1, 0);
        content.Add(closeBtn, 2, 0);

        Border border = new()
        {
            BackgroundColor = Theme.WarningSoft,
            StrokeThickness = 0,
            Padding = new Thickness(12, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Shadow = Theme.CardShadow(),
            Content = content
        };
        // A tap anywhere on the banner opens settings, while the close button handles its own
        // click.
        TapGestureRecognizer tap = new();
        tap.Tapped += (_, _) => Shell.Current.GoToAsync("settings");
        border.GestureRecognizers.Add(tap);
        return border;
    }

    private View BottomStatus()
    {
        return new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        };
    }

    private void SetStatus(string message) => statusLabel.Text = message;

    private async Task LogoutAsync()
    {
        try
        {
            // On cancel the method returns at once, and the token and root stay unchanged.
            bool ok = await DisplayAlert("Выход", "Выйти из аккаунта на этом устройстве?", "Выйти", "Отмена");
            if (!ok) return;
            // The root is switched only after the token is cleared. If clearing throws, the page
            // stays and the error text appears in the status line.
            await session.ClearTokenAsync();
            AppRoot.SetRoot(RootKind.Login);
        }
        catch (Exception e)
        {
            SetStatus("Не удалось выйти: " + Formats.Friendly(e));
        }
    }
}
