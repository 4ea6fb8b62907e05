/*
 * Handles the signed-out and signed-in life of the main window: it builds the register card beside
 * the login card, signs in or registers, restores a saved session at start, and logs out. Sign-in,
 * registration and session restore all end in ApplySession, which puts the token on the API client
 * and persists it, then in EnterShellAsync, which builds navigation and picks the first panel.
 * Button handlers run their work through RunAsync, which drives the busy ring and turns exceptions
 * into status text. LogoutToLogin undoes all of this by clearing the token, the stored session,
 * navigation and cached panel data before showing the login overlay again. Small static helpers
 * map business type strings to labels, glyphs and accent keys.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Windows.Graphics;
using Windows.System;
namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Register panel, shown instead of the login card after «Создать аккаунт».
    /// It lives in the same card stack as login and starts collapsed.
    /// </summary>
    private void BuildRegisterCard()
    {
        // These fields are assigned here so that Register_Click, ShowLoggedInHeader and
        // ShowLoggedOutState can reach them later. The name, e-mail and password boxes are used
        // there without null checks, so this method must run before those handlers fire.
        regNameBox     = MelvivikHubUi.InputField("Имя", "Как к вам обращаться");
        regEmailBox    = MelvivikHubUi.InputField("E-mail", "vash@email.com");
        regPasswordBox = MelvivikHubUi.PasswordField("Пароль", "Не короче 6 символов");
        regPhoneBox    = MelvivikHubUi.InputField("Телефон (необязательно)", "+992 ...");
        // The error block starts collapsed. ShowRegisterError makes it visible, and
        // ShowRegisterCard or a new submit hides it again.
        regError       = new TextBlock
        {
            Foreground   = MelvivikHubUi.Res("HubDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            FontSize     = 13,
            Visibility   = Visibility.Collapsed,
        };

        var registerButton = MelvivikHubUi.PrimaryButton("Создать аккаунт");
        registerButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        registerButton.Click += Register_Click;

        var goLoginButton = new Button
        {
            Content    = "У меня уже есть аккаунт",
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Foreground = MelvivikHubUi.Res("HubAccentDarkBrush"),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        goLoginButton.Click += (_, _) => ShowLoginCard();

        var itemsPanel = new StackPanel { Spacing = 12, Margin = new Thickness(22, 20, 22, 22) };
        itemsPanel.Children.Add(regNameBox);
        itemsPanel.Children.Add(regEmailBox);
        itemsPanel.Children.Add(regPasswordBox);
        itemsPanel.Children.Add(regPhoneBox);
        itemsPanel.Children.Add(regError);
        itemsPanel.Children.Add(registerButton);
        itemsPanel.Children.Add(goLoginButton);

        var cardPanel = new StackPanel { Spacing = 0, Width = 380 };
        cardPanel.Children.Add(CardBrand("Создать аккаунт", "Бесплатно · без банковской карты"));
        cardPanel.Children.Add(itemsPanel);

        var card = MelvivikHubUi.Card(cardPanel, 0);
        card.Width = 380;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        // Both cards sit in loginCardsHost, so switching between login and register only means
        // swapping their Visibility. This card starts hidden so that only the login card shows at
        // first.
        card.Visibility = Visibility.Collapsed;

        loginCardsHost.Children.Add(card);
        // The card is kept so that ShowRegisterCard and ShowLoginCard can toggle it.
        registerCardShell = card;
    }

    /// <summary>Switches the login overlay to the register card and hides any old register error.</summary>
    private void ShowRegisterCard()
    {
        // Both shells are dereferenced with '!', so the login card and the register card must
        // already be built when this runs.
        loginCardShell!.Visibility = Visibility.Collapsed;
        registerCardShell!.Visibility = Visibility.Visible;
        if (regError is not null) regError.Visibility = Visibility.Collapsed;
    }

    private void ShowLoginCard()
    {
        registerCardShell!.Visibility = Visibility.Collapsed;
        loginCardShell!.Visibility = Visibility.Visible;
        if (loginError is not null) loginError.Visibility = Visibility.Collapsed;
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // The previous error is hidden before the new attempt so that a stale message does not
        // stay on screen while the request runs.
        if (loginError is not null) loginError.Visibility = Visibility.Collapsed;
        await RunAsync(async () =>
        {
            var email = loginEmailBox.Text.Trim();
            var password = loginPasswordBox.Password;
            // Validation failures return early inside the action, so RunAsync still switches the
            // busy ring off in its finally.
            if (email.Length == 0 || password.Length == 0)
            {
                ShowLoginError("Укажите e-mail и пароль.");
                return;
            }

            try
            {
                // On success the session is applied before EnterShellAsync, because entering the
                // shell issues authenticated requests.
                var auth = await api.LoginAsync(email, password);
                ApplySession(auth);
                await EnterShellAsync();
            }
            catch (HubApiException ex)
            {
                // A 401 always reads as wrong credentials. A 403 whose ErrorCode is "suspended"
                // gets the suspension text, while a 403 with any other code falls through to the
                // server message.
                var message = ex.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "Неверный e-mail или пароль.",
                    System.Net.HttpStatusCode.Forbidden when ex.ErrorCode == "suspended" => "Аккаунт приостановлен. Обратитесь в поддержку MELVIVIK.",
                    _ => ex.Message,
                };
                ShowLoginError(message);
            }
            catch (Exception ex)
            {
                // Failures that are not API errors are caught here, so they appear on the login
                // card rather than only in RunAsync's status line.
                ShowLoginError("Не удалось войти: " + ex.Message);
            }
        });
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (regError is not null) regError.Visibility = Visibility.Collapsed;
        await RunAsync(async () =>
        {
            var name = regNameBox.Text.Trim();
            var email = regEmailBox.Text.Trim();
            var password = regPasswordBox.Password;
            var phone = regPhoneBox.Text.Trim();

            if (name.Length == 0 || email.Length == 0 || password.Length == 0)
            {
                ShowRegisterError("Заполните имя, e-mail и пароль.");
                return;
            }
            // Only the presence of '@' is checked: "a@b" passes and "ab" is rejected. No other
            // format check is made here.
            if (!email.Contains('@'))
            {
                ShowRegisterError("Укажите корректный e-mail.");
                return;
            }

            try
            {
                // An empty phone is sent as null because the field is optional.
                var auth = await api.RegisterAsync(name, email, password, phone.Length == 0 ? null : phone);
                ApplySession(auth);
                await EnterShellAsync();
            }
            catch (HubApiException ex)
            {
                // API errors show the server's message unchanged; unlike login, no status codes
                // are mapped here.
                ShowRegisterError(ex.Message);
            }
            catch (Exception ex)
            {
                ShowRegisterError("Не удалось создать аккаунт: " + ex.Message);
            }
        });
    }

    /// <summary>Re-enters the shell from a stored session; a rejected session is cleared and login is shown.</summary>
    private async Task RestoreSessionAsync()
    {
        var stored = HubSessionStore.Load();
        // With no stored session there is nothing to restore, so the window is left as it is.
        if (stored is null) return;

        // The stored token is placed on the client first so that RefreshAsync is sent with it. A
        // successful refresh then replaces it through ApplySession.
        api.AccessToken = stored.AccessToken;
        try
        {
            BusyRing.IsActive = true;
            StatusText.Text = "Восстанавливаем сессию…";
            var auth = await api.RefreshAsync();
            ApplySession(auth);
            await EnterShellAsync();
        }
        catch (HubApiException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            // A 401 or 403 means the server rejected the token, so it is dropped both from the
            // client and from storage.
            api.AccessToken = null;
            HubSessionStore.Clear();
            ShowLoggedOutState();
            StatusText.Text = "Сессия истекла — войдите снова.";
        }
        catch
        {
            // Any other failure, such as no connection, signs out only this run and leaves the
            // stored session in place, so a later start tries to restore it again.
            api.AccessToken = null;
            ShowLoggedOutState();
            StatusText.Text = "Нет связи с сервером. Проверьте интернет и войдите снова.";
        }
        finally
        {
            BusyRing.IsActive = false;
        }
    }

    private void ApplySession(HubAuthResponse auth)
    {
        // Order matters here: the token must be on api before EnterShellAsync requests businesses.
        // Saving the session lets RestoreSessionAsync pick it up on the next start.
        session = new HubSession(auth.AccessToken, auth.OwnerName, auth.Email);
        api.AccessToken = auth.AccessToken;
        HubSessionStore.Save(session);
        ShowLoggedInHeader(auth.OwnerName, auth.Email);
    }

    /// <summary>Builds the shell and opens the registry when the owner has no businesses yet, otherwise the portfolio.</summary>
    private async Task EnterShellAsync()
    {
        // Navigation and panels are built before any panel is shown. LogoutToLogin clears them, so
        // each sign-in passes through here again.
        BuildNav();
        EnsurePanelsBuilt();

        List<BusinessDto>? businesses = null;
        try
        {
            businesses = await api.GetAsync<List<BusinessDto>>("/api/hub/businesses");
            registryBusinesses = businesses;
        }
        catch
        {
            // On failure the portfolio is shown below.
        }

        // A failed request leaves businesses null, which opens the portfolio. Only a confirmed
        // empty list opens the registry: Count 0 gives the registry, while Count 3 gives the
        // portfolio.
        if (businesses is not null && businesses.Count == 0)
        {
            ShowPanel(HubNav.Registry);
            StatusText.Text = "Добавьте свой первый бизнес — нажмите «Добавить бизнес».";
        }
        else
        {
            ShowPanel(HubNav.Portfolio);
            // If session is null, OwnerName adds nothing and the greeting still builds.
            StatusText.Text = "Здравствуйте, " + session?.OwnerName + "! Данные портфеля загружаются.";
        }
    }

    private void ShowLoginError(string message)
    {
        if (loginError is not null)
        {
            loginError.Text = message;
            loginError.Visibility = Visibility.Visible;
        }
        // The message is mirrored to the status line even when the error block does not exist yet.
        StatusText.Text = message;
    }

    private void ShowRegisterError(string message)
    {
        if (regError is not null)
        {
            regError.Text = message;
            regError.Visibility = Visibility.Visible;
        }
        StatusText.Text = message;
    }

    private void ShowLoggedInHeader(string name, string email)
    {
        // Both password boxes are cleared on sign-in so that the typed password does not stay in
        // the hidden overlay.
        loginPasswordBox.Password = string.Empty;
        regPasswordBox.Password = string.Empty;
        if (loginError is not null) loginError.Visibility = Visibility.Collapsed;
        LoginOverlay.Visibility = Visibility.Collapsed;
        PanelHost.Visibility = Visibility.Visible;
        SessionBar.Visibility = Visibility.Visible;
        SessionUserText.Text = name;
        SessionRoleText.Text = email;
    }

    private void ShowLoggedOutState()
    {
        LoginOverlay.Visibility = Visibility.Visible;
        PanelHost.Visibility = Visibility.Collapsed;
        SessionBar.Visibility = Visibility.Collapsed;
        PanelTitle.Text = "LORSABEX";
        StatusText.Text = "Войдите, чтобы увидеть все свои бизнесы в одном месте.";
        // Calling ShowLoginCard brings back the login card even if the user left from the register
        // card.
        ShowLoginCard();
        loginPasswordBox.Password = string.Empty;
        regPasswordBox.Password = string.Empty;
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        LogoutToLogin();
    }

    /// <summary>Reused after an authorization failure: clear stale access and return cleanly to login.</summary>
    internal void LogoutToLogin()
    {
        // The token, the in-memory session and the stored session are all cleared, so a restart
        // will not restore this account.
        api.AccessToken = null;
        session = null;
        HubSessionStore.Clear();

        // activeNav goes back to Portfolio and panelsBuilt to false, so the next EnterShellAsync
        // rebuilds navigation and panels instead of reusing the previous owner's.
        activeNav = HubNav.Portfolio;
        PanelHost.Children.Clear();
        navSections.Clear();
        panelsBuilt = false;
        NavRail.Children.Clear();
        NavPinned.Children.Clear();
        navButtons.Clear();
        navLabels.Clear();

        // Drop cached panel state so a re-login starts clean.
        portfolioData = null;
        registryBusinesses = null;
        staffData = null;
        advisorData = null;
        appsCatalog = null;
        profileData = null;
        detailBusinessId = null;
        detailData = null;

        ShowLoggedOutState();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Without authentication there is nothing to reload, so the click does nothing.
        if (!api.IsAuthenticated) return;
        await RunAsync(async () =>
        {
            switch (activeNav)
            {
                case HubNav.Portfolio: await LoadPortfolioAsync(); break;
                case HubNav.Registry: await LoadRegistryAsync(); break;
                case HubNav.Staff: await LoadStaffAsync(); break;
                case HubNav.Advisor: await LoadAdvisorAsync(); break;
                case HubNav.Apps: await LoadAppsAsync(); break;
                // Settings is re-rendered synchronously rather than loaded from the server.
                case HubNav.Settings: RenderSettings(); break;
                case HubNav.BusinessDetail: await LoadBusinessDetailAsync(); break;
            }
            // This line is reached only if the load did not throw; otherwise RunAsync writes the
            // exception message instead.
            StatusText.Text = "Данные обновлены.";
        });
    }

    private void ShowAction(string message) => StatusText.Text = message;

    /// <summary>
    /// Reports a failed app action in the status line without letting the
    /// exception escape to the caller.
    /// </summary>
    internal void ReportNonFatalError(string message)
    {
        try
        {
            ShowAction("Произошла ошибка, но приложение продолжает работу: " + message);
        }
        catch
        {
            // Swallow: even reporting the failure is never allowed to throw.
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            // The busy ring stays on for the whole action, and the finally switches it off even
            // when the action throws.
            BusyRing.IsActive = true;
            await action();
        }
        catch (HubApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized && api.IsAuthenticated)
        {
            // A 401 counts as a lost session only while the client reports that it is
            // authenticated; then the window returns to login. Other 401s and all other exceptions
            // only update the status line.
            StatusText.Text = ex.Message;
            LogoutToLogin();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            BusyRing.IsActive = false;
        }
    }

    private ContentDialog CreateDialog(string title, object content, string primaryText)
    {
        // Enter triggers the primary button because it is the default, and the close button acts
        // as cancel. The caller is responsible for showing the returned dialog.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryText,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // In a desktop WinUI window, a ContentDialog needs the XamlRoot of the window content
        // before ShowAsync can display it.
        dialog.XamlRoot = Content.XamlRoot;
        return dialog;
    }

    /// <summary>A message with an OK button, for failures reported after a dialog has closed.</summary>
    private async Task ShowDialogAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Known types map to Russian labels. An unknown non-null type is returned unchanged ("Farm"
    /// stays "Farm"), and null gets the label for "Other".
    /// </summary>
    internal static string BusinessTypeLabel(string? type) => type switch
    {
        "Pharmacy" => "Аптека",
        "Cargo" => "Карго",
        "Retail" => "Магазин",
        "Restaurant" => "Ресторан",
        "Services" => "Услуги",
        "Other" => "Другое",
        _ => type ?? "Другое",
    };

    /// <summary>
    /// Any type without its own case, including "Other" and null, gets the last glyph.
    /// </summary>
    internal static string BusinessTypeGlyph(string? type) => type switch
    {
        "Pharmacy" => "\uE95E",
        "Cargo" => "\uE7B8",
        "Retail" => "\uE719",
        "Restaurant" => "\uED56",
        "Services" => "\uEC7A",
        _ => "\uE712",
    };

    /// <summary>
    /// This returns key names rather than brushes. "Other", null and unknown types share the same
    /// key as "Retail".
    /// </summary>
    internal static string BusinessTypeAccent(string? type) => type switch
    {
        "Pharmacy" => "HubAccentEmerald",
        "Cargo" => "HubAccentSky",
        "Retail" => "HubAccentIndigo",
        "Restaurant" => "HubAccentAmber",
        "Services" => "HubAccentViolet",
        _ => "HubAccentIndigo",
    };

    /// <summary>
    /// Each nav entry pairs a HubNav target with its label, glyph and accent key, and NavGroup
    /// collects entries under a header.
    /// </summary>
    private sealed record NavItem(HubNav Nav, string Label, string Glyph, string AccentKey);

    private sealed record NavGroup(string Header, IReadOnlyList<NavItem> Items);
}
