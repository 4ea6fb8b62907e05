/*
 * Blocks app startup behind an update screen when a check finds a newer version, and calls the
 * supplied continuation once the user moves on or the updater leaves the available, downloading
 * and ready states. GateThenAsync runs the check and either installs this page as the root or
 * proceeds straight away. While the page is visible it listens to updater.StateChanged and redraws
 * through Refresh on the main thread. Refresh switches between a progress view and an install
 * button. The defer button, the back button and every other state go through ContinueOnce, which
 * runs the continuation at most once.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub.Pages;

/// <summary>
/// Modal update gate, shown when a check finds an update. While the update
/// downloads the user sees a branded progress screen; an explicit "Позже"
/// button lets them continue without applying the update. Once the update is
/// ready an install button appears; any other state lets the app continue.
/// </summary>
public sealed class UpdateGatePage : ContentPage
{
    private readonly AppUpdater updater;
    private readonly Action onContinue;
    /// <summary>
    /// Zero until the continuation has been claimed. It is only changed through
    /// Interlocked.Exchange.
    /// </summary>
    private int continued;

    private readonly Label versionLabel;
    private readonly Label notesLabel;
    private readonly Label statusLabel;
    private readonly ProgressBar progressBar;
    private readonly Label percentLabel;
    private readonly VerticalStackLayout progressGroup;
    private readonly Button installButton;

    public UpdateGatePage(AppUpdater updater, Action onContinue)
    {
        this.updater = updater;
        this.onContinue = onContinue;
        Title = "Обновление LORSABEX";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        versionLabel = new Label
        {
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap
        };
        notesLabel = new Label
        {
            FontSize = 16,
            TextColor = Theme.TextSecondary,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false
        };
        statusLabel = UI.Muted(string.Empty);
        statusLabel.HorizontalTextAlignment = TextAlignment.Center;
        progressBar = new ProgressBar { ProgressColor = Theme.Primary, HeightRequest = 10 };
        percentLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Primary,
            HorizontalTextAlignment = TextAlignment.Center
        };
        progressGroup = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { progressBar, percentLabel }
        };
        installButton = UI.PrimaryButton("Установить обновление");
        installButton.IsVisible = false;
        // Only visible in the ReadyToInstall state. It hands installation straight to the updater.
        installButton.Clicked += (_, __) => updater.Install();
        var deferButton = new Button
        {
            Text = "Позже",
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextSecondary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            HeightRequest = 44
        };
        deferButton.Clicked += (_, __) => ContinueOnce();

        var hero = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            Padding = new Thickness(24, 72, 24, 56),
            Children =
            {
                new IconChip(Icons.Refresh, Colors.White, Colors.White.WithAlpha(0.18f), 64, 34)
                {
                    HorizontalOptions = LayoutOptions.Center
                },
                new Label
                {
                    Text = "LORSABEX",
                    FontSize = 30,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Colors.White,
                    HorizontalTextAlignment = TextAlignment.Center
                },
                new Label
                {
                    Text = "Устанавливаем последнюю версию",
                    FontSize = 16,
                    TextColor = Colors.White.WithAlpha(0.75f),
                    HorizontalTextAlignment = TextAlignment.Center
                }
            }
        };
        // The negative top margin pulls the card 28 units up over the gradient header, matching
        // its top corner radius.
        var card = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new Microsoft.Maui.CornerRadius(28, 28, 0, 0)
            },
            Margin = new Thickness(0, -28, 0, 0),
            Padding = new Thickness(24, 30, 24, 28),
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    versionLabel,
                    notesLabel,
                    progressGroup,
                    statusLabel,
                    installButton,
                    deferButton
                }
            }
        };
        Content = new ScrollView
        {
            BackgroundColor = Theme.Background,
            Content = new VerticalStackLayout
            {
                Children =
                {
                    new Border
                    {
                        StrokeThickness = 0,
                        Background = UI.HeaderGradient(),
                        Content = hero
                    },
                    card
                }
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps exactly one subscription across repeated appearances.
        updater.StateChanged -= HandleStateChanged;
        updater.StateChanged += HandleStateChanged;
        Refresh();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        updater.StateChanged -= HandleStateChanged;
    }

    /// <summary>
    /// Returning true consumes the back press. Back acts like "Позже" instead of popping the page.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        ContinueOnce();
        return true;
    }

    private void HandleStateChanged()
    {
        // Marshals to the main thread because Refresh modifies labels and visibility.
        MainThread.BeginInvokeOnMainThread(Refresh);
    }

    private void Refresh()
    {
        var state = updater.CurrentState;
        if (state == UpdateState.Available || state == UpdateState.Downloading)
        {
            versionLabel.Text = "Доступно обновление " + updater.AvailableVersion;
            ApplyNotes();
            progressGroup.IsVisible = true;
            progressBar.Progress = updater.Progress;
            // For example, Progress 0.456 becomes 45.6, which Math.Round turns into 46, so the
            // label shows "46%".
            percentLabel.Text = $"{(int)Math.Round(updater.Progress * 100)}%";
            installButton.IsVisible = false;
            statusLabel.Text = updater.StatusMessage ?? "Скачиваем обновление...";
            return;
        }
        if (state == UpdateState.ReadyToInstall)
        {
            versionLabel.Text = "Обновление " + updater.AvailableVersion + " готово к установке";
            ApplyNotes();
            progressGroup.IsVisible = false;
            installButton.IsVisible = true;
            statusLabel.Text = updater.StatusMessage ?? "Нажмите «Установить» и подтвердите обновление.";
            return;
        }
        // Any state other than available, downloading or ready to install, such as a failure, lets
        // the app continue.
        ContinueOnce();
    }

    private void ApplyNotes()
    {
        // Notes are hidden when there is no available-update object or its text is blank.
        var notes = updater.Available?.ReleaseNotes;
        notesLabel.Text = notes ?? string.Empty;
        notesLabel.IsVisible = !string.IsNullOrWhiteSpace(notes);
    }

    private void ContinueOnce()
    {
        // Exchange returns the previous value, so only the first caller sees 0. Later calls from
        // buttons or state changes do nothing.
        if (Interlocked.Exchange(ref continued, 1) != 0)
        {
            return;
        }
        // Unsubscribing first stops later state changes from calling Refresh on a page the user
        // has moved on from.
        updater.StateChanged -= HandleStateChanged;
        try
        {
            // Exceptions from the continuation are swallowed, so a failing continuation does not
            // reach the click or back handler.
            onContinue();
        }
        catch
        {
        }
    }

    /// <summary>
    /// When an update exists, proceed is handed to the gate page and not called here. When the
    /// check throws or finds nothing, proceed runs directly.
    /// </summary>
    public static async Task GateThenAsync(AppUpdater updater, Action proceed)
    {
        try
        {
            await updater.CheckAsync(userInitiated: false);
            if (updater.UpdateExists)
            {
                AppRoot.SetRootPage(new NavigationPage(new UpdateGatePage(updater, proceed)));
                return;
            }
        }
        catch
        {
        }
        proceed();
    }
}
