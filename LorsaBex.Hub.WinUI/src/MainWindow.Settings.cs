/*
 * Builds the settings page of the main window, a scrollable column of profile, update and language
 * cards, and also holds the confirm-then-delete flow that unlinks a business from a data source.
 * BuildSettingsSection creates the settingsContent panel once, and RenderSettings clears and
 * refills it whenever it is called. If no profile has been loaded, RenderSettings starts
 * LoadProfileAsync, which fetches the profile and renders again only while Settings is the active
 * nav. The profileLoading flag keeps fetches from overlapping, and a failed fetch leaves
 * profileData unchanged, so the profile card keeps showing session values. The unlink flow asks
 * for confirmation, calls a DELETE endpoint chosen by the source name, and then reloads the
 * registry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace LorsaBex.Hub.WinUI;

// ─────────────────────────── settings ───────────────────────────

public sealed partial class MainWindow
{
    private FrameworkElement BuildSettingsSection()
    {
        // The settingsContent field is set here, and RenderSettings does nothing until it exists;
        // the panel is capped at 620 px and pinned left so the cards do not stretch across wide
        // windows.
        settingsContent = new StackPanel { Spacing = 14, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };

        var host = new StackPanel { Spacing = 12 };
        host.Children.Add(settingsContent);
        return MelvivikHubUi.WrapScroll(host);
    }

    private void RenderSettings()
    {
        if (settingsContent is null) return;
        // Children are cleared first because RenderSettings runs again after the profile arrives,
        // and without this the three cards would be added twice.
        settingsContent.Children.Clear();
        settingsContent.Children.Add(BuildProfileCard());
        settingsContent.Children.Add(BuildUpdatesCard());
        settingsContent.Children.Add(BuildLanguageCard());

        // This fetch is fire-and-forget. A failed load leaves profileData null and does not
        // re-render, so there is no retry loop; the next RenderSettings call simply tries again.
        if (profileData is null && !profileLoading) _ = LoadProfileAsync();
    }

    private async Task LoadProfileAsync()
    {
        // When the API is not authenticated no request is made, and the card keeps the
        // session-based values.
        if (profileLoading || !api.IsAuthenticated) return;
        profileLoading = true;
        try
        {
            profileData = await api.GetAsync<HubProfileDto>("/api/hub/profile");
            // The page is rebuilt only if the user is still on Settings; otherwise the result
            // stays in profileData for the next RenderSettings call.
            if (activeNav == HubNav.Settings) RenderSettings();
        }
        catch { /* keep session-based fallback */ }
        finally { profileLoading = false; }
    }

    private Border BuildProfileCard()
    {
        var stack = new StackPanel { Spacing = 10 };

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var icon = MelvivikHubUi.IconChip("\uE77B", "HubAccentIndigo", 34);
        icon.VerticalAlignment = VerticalAlignment.Center;
        headerRow.Children.Add(icon);
        headerRow.Children.Add(new TextBlock
        {
            Text = "Профиль", FontWeight = FontWeights.Bold, FontSize = 20,
            Foreground = MelvivikHubUi.Res("HubTextBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(headerRow);

        var fields = new StackPanel { Spacing = 4 };
        // Each value falls back from server profile to session to a dash, so the field is never
        // empty even when neither source is available.
        AddSettingsField(fields, "Имя", profileData?.OwnerName ?? session?.OwnerName ?? "—");
        AddSettingsField(fields, "E-mail", profileData?.Email ?? session?.Email ?? "—");
        // The phone row appears only for a non-blank phone, which also makes the null-forgiving
        // operators safe here.
        if (!string.IsNullOrWhiteSpace(profileData?.Phone)) AddSettingsField(fields, "Телефон", profileData!.Phone!);
        // The creation date exists only in the server profile; it is converted from UTC to local
        // time and shown as day.month.year.
        if (profileData is not null) AddSettingsField(fields, "Аккаунт создан", profileData.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy"));
        stack.Children.Add(fields);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var changePassword = MelvivikHubUi.SoftButton("Сменить пароль");
        // The returned task is discarded, so exceptions from the dialog flow are not observed by
        // this handler.
        changePassword.Click += (_, _) => _ = OpenChangePasswordDialogAsync();
        actions.Children.Add(changePassword);

        // The logout button is styled inline with the danger brush on the field background and a
        // 16 px corner radius.
        var logout = new Button { Content = "Выйти" };
        logout.Foreground = MelvivikHubUi.Res("HubDangerBrush");
        logout.Background = MelvivikHubUi.Res("HubFieldBrush");
        logout.BorderThickness = new Thickness(0);
        logout.CornerRadius = new CornerRadius(16);
        logout.Padding = new Thickness(16, 8, 16, 8);
        logout.FontWeight = FontWeights.SemiBold;
        logout.Click += (_, _) => LogoutToLogin();
        actions.Children.Add(logout);
        stack.Children.Add(actions);

        return MelvivikHubUi.Card(stack, 18);
    }

    private Border BuildUpdatesCard()
    {
        var stack = new StackPanel { Spacing = 10 };

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var icon = MelvivikHubUi.IconChip("\uE895", "HubAccentEmerald", 34);
        icon.VerticalAlignment = VerticalAlignment.Center;
        headerRow.Children.Add(icon);
        headerRow.Children.Add(new TextBlock
        {
            Text = "Версия и обновления", FontWeight = FontWeights.Bold, FontSize = 20,
            Foreground = MelvivikHubUi.Res("HubTextBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(headerRow);

        stack.Children.Add(new TextBlock
        {
            Text = "Текущая версия: " + HubSelfUpdater.CurrentVersion(),
            Foreground = MelvivikHubUi.Res("HubTextBrush"), FontSize = 15,
        });
        // The progress bar, status text and install button come from Get… methods rather than
        // being created here; this card only places them.
        stack.Children.Add(GetUpdateProgressBar());
        stack.Children.Add(GetUpdateStatusText());

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var check = MelvivikHubUi.SoftButton("Проверить обновления");
        check.Click += (_, _) => _ = CheckForUpdatesManualAsync();
        actions.Children.Add(check);
        actions.Children.Add(GetInstallUpdateButton());
        stack.Children.Add(actions);

        return MelvivikHubUi.Card(stack, 18);
    }

    private Border BuildLanguageCard()
    {
        // The first column sizes to the 34 px icon chip, and column 1 takes the remaining width
        // for the language text.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = MelvivikHubUi.IconChip("\uE774", "HubAccentSky", 34);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = "Язык: Русский", FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = MelvivikHubUi.Res("HubTextBrush") });
        info.Children.Add(new TextBlock { Text = "Другие языки появятся в следующих версиях.", FontSize = 13, Foreground = MelvivikHubUi.Res("HubMutedTextBrush") });
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        return MelvivikHubUi.Card(grid, 18);
    }

    /// <summary>
    /// Each field is a small muted label above a wrapping, selectable value, so long e-mails wrap
    /// and can be copied.
    /// </summary>
    private void AddSettingsField(StackPanel host, string label, string value)
    {
        var row = new StackPanel { Spacing = 1 };
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
        });
        row.Children.Add(new TextBlock
        {
            Text = value, FontSize = 15, Foreground = MelvivikHubUi.Res("HubTextBrush"),
            TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true,
        });
        host.Children.Add(row);
    }

    // ─────────────────────────── unlink ───────────────────────────

    private async Task UnlinkSourceWithConfirmAsync(BusinessDto business, string source)
    {
        // Without a window root the dialog cannot be shown, so the method returns silently and
        // nothing is unlinked.
        var root = MelvivikHubUi.RootOf(this);
        if (root is null) return;

        var confirm = new ContentDialog
        {
            Title = "\uE723" + " Отключить " + source + "?",
            Content = new TextBlock
            {
                Text = $"«{business.Name}» больше не будет подтягивать данные из {source}. " +
                       "Привязки и закэшированные данные будут очищены, но ключи источника останутся — " +
                       "если подключите снова, всё заработает без повторного ввода.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            },
            PrimaryButtonText = "Отключить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root.Content.XamlRoot,
        };
        // Close is the default button, so Enter cancels; any result other than Primary, including
        // a dismissed dialog, stops before any request is sent.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // The source name is compared case-insensitively. "IXROTO" in any case goes to the IXROTO
            // endpoint (the bare /link); any other string goes to the PLUMBER endpoint.
            var unlinkPath = string.Equals(source, "IXROTO", StringComparison.OrdinalIgnoreCase)
                ? $"/api/hub/businesses/{business.Id}/link"
                : $"/api/hub/businesses/{business.Id}/link/plumber";
            await api.DeleteAsync(unlinkPath);

            // The registry is reloaded only after the server accepted the unlink, so the card's
            // badge and buttons show the removed link.
            await LoadRegistryAsync();
        }
        catch (Exception ex)
        {
            // A failure in either the DELETE or the registry reload ends here, and the dialog
            // title names the source.
            await ShowDialogAsync("Не удалось отключить " + source, ex.Message);
        }
    }
}
