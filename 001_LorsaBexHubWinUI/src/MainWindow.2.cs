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
    /// <summary>
    /// Creates settingsContent once. RenderSettings clears and refills it, so it must run before
    /// any render.
    /// </summary>
    private FrameworkElement BuildSettingsSection()
    {
        settingsContent = new StackPanel { Spacing = 14, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };

        var host = new StackPanel { Spacing = 12 };
        host.Children.Add(settingsContent);
        return MelvivikHubUi.WrapScroll(host);
    }

    /// <summary>
    /// Rebuilds all three cards from the current profileData and session, so it can be called
    /// repeatedly. It does nothing until BuildSettingsSection has run.
    /// </summary>
    private void RenderSettings()
    {
        if (settingsContent is null) return;
        settingsContent.Children.Clear();
        settingsContent.Children.Add(BuildProfileCard());
        settingsContent.Children.Add(BuildUpdatesCard());
        settingsContent.Children.Add(BuildLanguageCard());

        // Starts a load only when nothing is cached and none is in flight. After a successful load
        // profileData is set, so the re-render does not loop. After a failure it stays null and
        // the next render retries.
        if (profileData is null && !profileLoading) _ = LoadProfileAsync();
    }

    private async Task LoadProfileAsync()
    {
        // Without a token the page stays on session data.
        if (profileLoading || !api.IsAuthenticated) return;
        profileLoading = true;
        try
        {
            profileData = await api.GetAsync<HubProfileDto>("/api/hub/profile");
            // Redraw only if the user is still on Settings.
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
        // Fallback order is server profile, then saved session, then a dash.
        AddSettingsField(fields, "Имя", profileData?.OwnerName ?? session?.OwnerName ?? "—");
        AddSettingsField(fields, "E-mail", profileData?.Email ?? session?.Email ?? "—");
        if (!string.IsNullOrWhiteSpace(profileData?.Phone)) AddSettingsField(fields, "Телефон", profileData!.Phone!);
        // The creation date exists only in the server profile. It is shown in local time as
        // dd.MM.yyyy.
        if (profileData is not null) AddSettingsField(fields, "Аккаунт создан", profileData.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy"));
        stack.Children.Add(fields);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var changePassword = MelvivikHubUi.SoftButton("Сменить пароль");
        changePassword.Click += (_, _) => _ = ShowChangePasswordDialogAsync();
        actions.Children.Add(changePassword);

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

    // ── change password ──

    private async Task ShowChangePasswordDialogAsync()
    {
        var root = MelvivikHubUi.RootOf(this);
        if (root is null) return;

        // The change is treated as optional until the profile has loaded.
        bool mandatory = profileData?.MustChangePassword ?? false;

        var panel = new StackPanel { Spacing = 12, Width = 380 };
        if (mandatory)
        {
            var banner = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = MelvivikHubUi.Res("HubDangerSoftBrush"),
                Padding = new Thickness(12, 8, 12, 8),
            };
            banner.Child = new TextBlock
            {
                Text = "\uE7BA" + " Требуется сменить пароль перед продолжением работы.",
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
                FontSize = 12, Foreground = MelvivikHubUi.Res("HubDangerBrush"),
            };
            panel.Children.Add(banner);
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Операторы не могут сменить свой пароль сами — обратитесь к владельцу.",
                FontSize = 11, Foreground = MelvivikHubUi.Res("HubTextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var label = mandatory ? "\uE72E" + " Пароль" : "\uE72E" + " Смена пароля";
        panel.Children.Add(MelvivikHubUi.FormField("\uE785" + " Новый пароль", out var newPassword, mandatory ? "Обязательная смена…" : "Новый пароль..."));
        panel.Children.Add(MelvivikHubUi.FormField("\uE895" + " Повторите пароль", out var repeatPassword, mandatory ? "Повторите пароль…" : "Повторите пароль..."));

        var status = new TextBlock { Foreground = MelvivikHubUi.Res("HubDangerBrush"), TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        panel.Children.Add(status);

        // In mandatory mode CloseButtonText is null, so no Cancel button is shown.
        var dialog = new ContentDialog
        {
            Title = label,
            Content = panel,
            PrimaryButtonText = mandatory ? "Установить новый пароль" : "Сменить",
            CloseButtonText = mandatory ? null : "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root.Content.XamlRoot,
        };

        // Set Cancel before the first await. The dialog reads it when the async handler yields, so
        // setting it later would not stop the close. On success the dialog is closed explicitly
        // through Hide.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            args.Cancel = true; // Keep dialog open until server confirms.
            var newPw = newPassword.Password;
            var repeat = repeatPassword.Password;

            // Checks run in a fixed order and only the first failure is shown. "password1" fails
            // on the capital letter. "Password1" fails only on the special character. "Password1!"
            // passes. Whitespace counts as special because it is neither letter nor digit. Length
            // counts UTF-16 chars.
            if (string.IsNullOrWhiteSpace(newPw))
            { status.Text = "Введите новый пароль."; return; }
            if (!string.Equals(newPw, repeat, StringComparison.Ordinal))
            { status.Text = "Пароли не совпадают."; return; }
            if (newPw.Length < 8)
            { status.Text = "Минимум 8 символов."; return; }
            if (!newPw.Any(char.IsDigit)) { status.Text = "Нужна хотя бы одна цифра."; return; }
            if (!newPw.Any(char.IsUpper)) { status.Text = "Нужна хотя бы одна заглавная буква."; return; }
            if (!newPw.Any(ch => !char.IsLetterOrDigit(ch)))
            { status.Text = "Нужен хотя бы один спецсимвол."; return; }

            dialog.PrimaryButtonText = "Меняем...";
            status.Foreground = MelvivikHubUi.Res("HubTextSecondaryBrush");
            status.Text = "Подождите, обновляем пароль в Hub и локальном инстансе...";
            try
            {
                await api.PostAsync<object>(
                    "/api/auth/change-password",
                    new { newPassword = newPw });

                // After this LocalPassword is non-null whenever a session exists, and the success
                // text checks it.
                if (session is not null)
                {
                    session = session with { MustChangePassword = false, LocalPassword = newPw };
                    HubSessionStore.Save(session);
                }
                if (profileData is not null)
                {
                    profileData = profileData with { MustChangePassword = false };
                }

                // Global scope reads as owner; any other scope reads as operator.
                var who = session?.Scope == AccessScopeLevel.Global ? "владельца" : "оператора";
                // Close this dialog first, because WinUI allows only one ContentDialog open per
                // XamlRoot at a time.
                dialog.Hide();

                var done = new ContentDialog
                {
                    Title = "\uE73E" + " Пароль обновлён",
                    Content = new TextBlock
                    {
                        Text = $"Новый пароль сохранён в Hub{(session?.LocalPassword is not null ? " и в локальном LorsaBex" : "")} для {who} ({session?.Email}).{System.Environment.NewLine}{System.Environment.NewLine}Войдите теперь с этим паролем.",
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 13,
                    },
                    CloseButtonText = "OK",
                    XamlRoot = root.Content.XamlRoot,
                };
                // Wait for OK before tearing down the session, so the message is read while the
                // settings page is still shown.
                await done.ShowAsync();

                // Drop back to login so the new credentials are exercised.
                session = null;
                // Clear in order: stored session, token, base URL, cached profile. The login page
                // then starts with no leftover credentials. The next settings render reloads the
                // profile.
                HubSessionStore.Clear();
                api.ClearToken();
                api.BaseUrl = HubAuthDefaults.ResolveBaseUrl(null);
                profileData = null;
                ShowLoginPage("Пароль обновлён. Войдите с новым паролем.");
            }
            catch (Exception ex)
            {
                // The in-progress step switched the status to grey. Switch it back to red and
                // restore the button text; the dialog stays open for another try.
                status.Foreground = MelvivikHubUi.Res("HubDangerBrush");
                status.Text = "Не удалось сменить пароль: " + ex.Message;
                dialog.PrimaryButtonText = "Установить новый пароль";
            }
        };

        await dialog.ShowAsync();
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

    // ─────────────────────────── archive ───────────────────────────

    private async Task ArchiveBusinessWithConfirmAsync(BusinessDto business)
    {
        var root = MelvivikHubUi.RootOf(this);
        if (root is null) return;

        // A null ArchivedAtUtc means the business is active, so the action archives it. Otherwise
        // the action restores it.
        var archiving = business.ArchivedAtUtc is null;
        var confirm = new ContentDialog
        {
            Title = (archiving ? "\uE7B8" + " " : "\uE8F2" + " ") + (archiving ? "Архивировать бизнес?" : "Восстановить из архива?"),
            Content = new TextBlock
            {
                Text = archiving
                    ? $"«{business.DisplayName}» уйдёт из активных, а все подключённые источники перестанут обновляться до ручного восстановления."
                    : $"«{business.DisplayName}» вернётся в активные, а источники данных нужно будет подключить заново.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
            },
            PrimaryButtonText = archiving ? "В архив" : "Восстановить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root.Content.XamlRoot,
        };
        // Anything but the primary button, including Escape, aborts before any request.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            if (archiving)
                await api.PostAsync<object>($"/api/businesses/{business.Id}/archive", null);
            else
                await api.PostAsync<object>($"/api/businesses/{business.Id}/unarchive", null);

            var updated = businesses.Where(item => item.Id != business.Id).ToList();
            businesses = updated;
            RenderDashboard();
            RenderOverview();
        }
        catch (Exception ex)
        {
            // On failure the local list is left untouched.
            await ShowTextDialog("Не удалось обновить архив", ex.Message);
        }
    }

    // ─────────────────────────── unlink ───────────────────────────

    private async Task UnlinkSourceWithConfirmAsync(BusinessDto business, string source)
    {
        var root = MelvivikHubUi.RootOf(this);
        if (root is null) return;

        var confirm = new ContentDialog
        {
            Title = "\uE723" + " Отключить " + source + "?",
            Content = new TextBlock
            {
                Text = $"«{business.DisplayName}» больше не будет подтягивать данные из {source}. " +
                       "Привязки и закэшированные данные будут очищены, но ключи источника останутся — " +
                       "если подключите снова, всё заработает без повторного ввода.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            },
            PrimaryButtonText = "Отключить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root.Content.XamlRoot,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        try
        {
            // The source name is compared case-insensitively. "IXROTO" in any case goes to the IXROTO
            // endpoint; any other string goes to the cloud endpoint. The same test below must stay
            // identical, or the local status will not match the unlinked source.
            var unlinkPath = string.Equals(source, "IXROTO", StringComparison.OrdinalIgnoreCase)
                ? $"/api/businesses/{business.Id}/ixroto/unlink"
                : $"/api/businesses/{business.Id}/melvivik-cloud/unlink";
            await api.PostAsync<object>(unlinkPath, null);

            // The status is set in place on the shared DTO, and only after the server accepted the
            // unlink.
            if (string.Equals(source, "IXROTO", StringComparison.OrdinalIgnoreCase))
                business.IxrotoIntegrationStatus = IxrotoIntegrationStatus.Inactive;
            else
                business.MelvivikCloudIntegrationStatus = MelvivikCloudIntegrationStatus.Inactive;

            businesses = businesses;
            RenderSupport();
        }
        catch (Exception ex)
        {
            await ShowTextDialog("Не удалось отключить " + source, ex.Message);
        }
    }
}
