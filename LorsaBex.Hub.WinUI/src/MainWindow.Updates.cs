/*
 * Connects the window to a self-updater and builds the updates section. InitializeUpdater gives
 * the updater three callbacks. Progress drives the section's bar and status text, status messages
 * go to the window's StatusText, and a ready version reveals the install button and marks the
 * Updates nav label. Checks run at startup, every four hours from a dispatcher timer, and on
 * demand from the section's button. The progress bar, status text and install button are created
 * once and reused, and each is detached from its old parent whenever RenderUpdates rebuilds the
 * section, so their state survives re-rendering.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using static LorsaBex.Hub.WinUI.MelvivikHubUi;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// The constructor assigns this through InitializeUpdater, before the update check and the
    /// timer use it.
    /// </summary>
    private HubSelfUpdater updater = null!;
    private DispatcherQueueTimer? updateCheckTimer;

    /// <summary>
    /// These stay null until the section is first rendered, and the updater callbacks check for
    /// null before touching them.
    /// </summary>
    private ProgressBar? updateProgressBar;
    private TextBlock? updateStatusText;
    private Button? installUpdateButton;

    private void InitializeUpdater()
    {
        updater = new HubSelfUpdater(api.ApiBase)
        {
            Progress = SetUpdateProgress,
            Status = message => StatusText.Text = message,
            Ready = version =>
            {
                // The button may not exist yet. When GetInstallUpdateButton creates it later, it
                // reads ReadyVersion itself, so the ready version shows either way.
                if (installUpdateButton is not null)
                {
                    installUpdateButton.Content = $"Установить обновление {version}";
                    installUpdateButton.Visibility = Visibility.Visible;
                }
                RefreshUpdatesNavBadge();
            }
        };
    }

    private void RefreshUpdatesNavBadge()
    {
        if (navLabels.TryGetValue(HubNav.Updates, out var label))
        {
            // The null-conditional covers a call made before InitializeUpdater has assigned the
            // field. A ready version turns the label into "Обновления •".
            label.Text = updater?.ReadyVersion is null ? "Обновления" : "Обновления •";
        }
    }

    private ProgressBar GetUpdateProgressBar()
    {
        updateProgressBar ??= new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Visibility = Visibility.Collapsed
        };
        // An element can have only one parent at a time, so the shared bar is detached from the
        // previous render's panel before the caller adds it again.
        Detach(updateProgressBar);
        return updateProgressBar;
    }

    private TextBlock GetUpdateStatusText()
    {
        updateStatusText ??= new TextBlock
        {
            Text = "Обновления проверяются автоматически при запуске и каждые 4 часа.",
            Foreground = Res("HubMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        Detach(updateStatusText);
        return updateStatusText;
    }

    private Button GetInstallUpdateButton()
    {
        if (installUpdateButton is null)
        {
            installUpdateButton = MelvivikHubUi.PrimaryButton("Установить обновление");
            // The initial visibility and caption follow an update that may already be ready when
            // the button is first created.
            installUpdateButton.Visibility = updater.ReadyVersion is null ? Visibility.Collapsed : Visibility.Visible;
            if (updater.ReadyVersion is { } ready)
            {
                installUpdateButton.Content = $"Установить обновление {ready}";
            }
            // The button is created once, so this handler is attached once, and re-renders reuse
            // the button without adding more handlers.
            installUpdateButton.Click += async (_, _) => await InstallUpdateManualAsync();
        }
        Detach(installUpdateButton);
        return installUpdateButton;
    }

    private static void Detach(FrameworkElement element)
    {
        // Only a Panel parent is handled, and an element with no parent is left as it is.
        if (element.Parent is Panel panel)
        {
            panel.Children.Remove(element);
        }
    }

    private void SetUpdateProgress(double percent, string message, bool visible, bool busy)
    {
        // Progress reported before the section exists updates nothing here.
        if (updateStatusText is not null)
        {
            updateStatusText.Text = message;
        }
        if (updateProgressBar is not null)
        {
            // Take visible=true. With busy=false and percent=0 the bar is hidden. With busy=true
            // and percent=0 it shows as indeterminate. With percent=40 it shows a determinate bar
            // at 40. Clamping maps 130 to 100 and -5 to 0.
            updateProgressBar.Visibility = visible && (busy || percent > 0) ? Visibility.Visible : Visibility.Collapsed;
            updateProgressBar.IsIndeterminate = busy && percent <= 0;
            updateProgressBar.Value = Math.Clamp(percent, 0, 100);
        }
    }

    private Task AutoCheckForUpdatesAsync()
    {
        return updater.AutoCheckAsync();
    }

    private void StartUpdateCheckTimer()
    {
        try
        {
            // The timer comes from the window's DispatcherQueue, so each Tick runs on the UI
            // thread.
            updateCheckTimer = DispatcherQueue.CreateTimer();
            updateCheckTimer.Interval = TimeSpan.FromHours(4);
            updateCheckTimer.IsRepeating = true;
            // Each tick starts a check and discards the task, so a tick does not wait for the
            // check to finish.
            updateCheckTimer.Tick += (_, _) => _ = AutoCheckForUpdatesAsync();
            updateCheckTimer.Start();
        }
        catch
        {
            // Таймер не критичен — проверка остаётся по запуску.
        }
    }

    private void ShowUpdateFailureNoticeIfAny()
    {
        var notice = HubSelfUpdater.TakeUpdateFailureNotice();
        if (notice is not null)
        {
            StatusText.Text = notice;
            if (updateStatusText is not null)
            {
                updateStatusText.Text = notice;
            }
        }
    }

    // Обновления: чистый обзор без учётных данных и серверных URL.
    private StackPanel? updatesContent;
    /// <summary>
    /// Only the empty container is built here. RenderUpdates fills it later and returns early if
    /// this has not run yet.
    /// </summary>
    private FrameworkElement BuildUpdatesSection()
    {
        updatesContent = new StackPanel { Spacing = 14, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(updatesContent);
        return MelvivikHubUi.WrapScroll(content);
    }

    private void RenderUpdates()
    {
        if (updatesContent is null) return;
        // The section is rebuilt from scratch each time. The shared bar, status text and install
        // button are detached by their getters before they are reused.
        updatesContent.Children.Clear();

        var headerCard = new StackPanel { Spacing = 12 };
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var icon = MelvivikHubUi.IconChip("\uE777", "HubAccentEmerald", 44);
        icon.VerticalAlignment = VerticalAlignment.Center;
        headerRow.Children.Add(icon);
        var title = new StackPanel();
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(new TextBlock { Text = $"LORSABEX {HubSelfUpdater.CurrentVersion()}", FontWeight = FontWeights.Bold, FontSize = 26, Foreground = Res("HubTextBrush") });
        title.Children.Add(new TextBlock { Text = "Канал обновлений: hub-win · Windows x64", FontSize = 13, Foreground = Res("HubMutedTextBrush") });
        headerRow.Children.Add(title);
        headerCard.Children.Add(headerRow);
        headerCard.Children.Add(GetUpdateProgressBar());
        headerCard.Children.Add(GetUpdateStatusText());

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var manualButton = MelvivikHubUi.PrimaryButton("Проверить обновления");
        // A new manual button is created on each render, so its handler never stacks.
        manualButton.Click += (_, _) => _ = CheckForUpdatesManualAsync();
        buttons.Children.Add(manualButton);
        buttons.Children.Add(GetInstallUpdateButton());
        headerCard.Children.Add(buttons);
        updatesContent.Children.Add(MelvivikHubUi.Card(headerCard, 18));

        var infoCard = new StackPanel { Spacing = 8 };
        infoCard.Children.Add(new TextBlock { Text = "Как работают обновления", FontWeight = FontWeights.Bold, FontSize = 20, Foreground = Res("HubTextBrush") });
        // These are fixed informational lines, each drawn with a glyph icon beside it.
        foreach (var line in new[] {
            "Хаб сам проверяет обновления при запуске и каждые 4 часа.",
            "Новая версия скачивается в фоне и не мешает работе.",
            "Каждый пакет проверяется цифровой подписью MELVIVIK — неподписанные обновления отклоняются.",
            "Установка занимает несколько секунд; при сбое приложение само откатывается на прежнюю версию."
        })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12, Foreground = Res("HubAccentEmeraldBrush"), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = line, FontSize = 13, Foreground = Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap, MaxWidth = 520 });
            infoCard.Children.Add(row);
        }
        updatesContent.Children.Add(MelvivikHubUi.Card(infoCard, 18));
    }

    private async Task CheckForUpdatesManualAsync()
    {
        await RunAsync(async () =>
        {
            var message = await updater.CheckAsync();
            // While a download is running, the section's status text is left to the progress
            // callback so it is not overwritten. The window's StatusText always gets the message.
            if (updateStatusText is not null && !updater.DownloadInProgress)
            {
                updateStatusText.Text = message;
            }
            StatusText.Text = message;
        });
    }

    private async Task InstallUpdateManualAsync()
    {
        await RunAsync(async () =>
        {
            await updater.InstallAsync();
        });
    }
}
