/*
 * Two pages let the owner of an IXROTO or PLUMBER account link one business to the hub. Each one
 * checks the typed credentials, POSTs them to a business-specific link endpoint, and shows every
 * outcome in a single status label. On success it waits briefly, then hands control to the
 * caller's callback or pops itself. A failed response is read safely and its HTTP status code is
 * turned into a user-facing message.
 */
using Microsoft.Maui.Graphics;
using System.Net.Http.Json;
using Microsoft.Maui.Controls.Shapes;

namespace LorsaBex.Hub.Pages.Businesses;

/// <summary>
/// Page that sends a IXROTO owner's e-mail and password to the server to link this business. On
/// success it calls onLinked if one was given, otherwise it pops itself off the navigation stack.
/// </summary>
public sealed class LinkIxrotoPage : ContentPage
{
    /// <summary>
    /// Used only to build the link URL, so it decides which business the server links.
    /// </summary>
    private readonly Guid businessId;
    /// <summary>
    /// When set, the page does not pop itself after success, so the callback owns navigation.
    /// </summary>
    private readonly Action? onLinked;
    /// <summary>
    /// The only place that shows validation, progress, success and error text; each new message
    /// replaces the last.
    /// </summary>
    private readonly Label statusLabel;

    public LinkIxrotoPage(Guid businessId, Action? onLinked = null)
    {
        this.businessId = businessId;
        this.onLinked = onLinked;
        Title = "Подключение IXROTO";
        BackgroundColor = Theme.Background;

        var email = UI.Entry("E-mail владельца IXROTO", string.Empty);
        email.Keyboard = Keyboard.Email;
        var password = UI.Entry("Пароль IXROTO", string.Empty, isPassword: true);
        statusLabel = UI.Muted("");
        var eye = UI.IconButton(Icons.Visibility, Theme.TextPlaceholder, Colors.Transparent, 40, 22);
        // Swaps between hidden and shown password, and keeps the icon in line with the current
        // state.
        eye.Clicked += (_, _) => { password.IsPassword = !password.IsPassword; eye.Text = password.IsPassword ? Icons.Visibility : Icons.VisibilityOff; };
        var progress = new ActivityIndicator { Color = Theme.Primary, IsVisible = false, IsRunning = false };
        var connect = UI.PrimaryButton("Подключить");
        // Validation returns inside the try, so the finally block still runs for an empty form; it
        // just re-applies the idle state.
        connect.Clicked += async (_, _) =>
        {
            try
            {
                // Only the e-mail is trimmed. The password is rejected if it is blank or
                // whitespace but is otherwise sent exactly as typed, including spaces at its
                // edges.
                var e = email.Text?.Trim();
                if (string.IsNullOrWhiteSpace(e) || string.IsNullOrWhiteSpace(password.Text))
                {
                    SetStatus("Введите e-mail и пароль владельца IXROTO.");
                    return;
                }
                // Disabling the button while the request is pending stops repeat taps from sending
                // extra link requests.
                connect.IsEnabled = false;
                progress.IsVisible = true;
                progress.IsRunning = true;
                SetStatus("Подключаем IXROTO...");
                var api = AppServices.Get<ApiClient>();
                // The response is disposed when the handler leaves, so the body has to be read
                // before that, as the failure branch does.
                using var response = await api.PostAsJsonRawAsync(
                    $"/api/hub/businesses/{this.businessId}/link/ixroto",
                    new LinkIxrotoRequest(e, password.Text));
                if (!response.IsSuccessStatusCode)
                {
                    // The numeric code is what DescribeLinkFailure switches on.
                    var statusCode = (int)response.StatusCode;
                    var body = await SafeBodyAsync(response);
                    SetStatus(DescribeLinkFailure(statusCode, body));
                    return;
                }

                SetStatus("Подключено. Собираем данные…");
                // Keeps the success message on screen for about 0.9 s before the callback runs or
                // the page closes.
                await Task.Delay(900);
                if (onLinked is not null)
                    onLinked();
                else
                    await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                // Catches any exception from the try block, including ones thrown by onLinked or
                // PopAsync, and shows it in the status label.
                SetStatus("Нет связи: " + Formats.Friendly(ex));
            }
            finally
            {
                // Also runs after success, so the button is re-enabled even once the page has been
                // popped.
                connect.IsEnabled = true;
                progress.IsVisible = false;
                progress.IsRunning = false;
            }
        };

        // The top card explains the read-only access scope before the form.
        var rule = new VerticalStackLayout { Spacing = 10 };
        rule.Children.Add(new IconChip(Icons.Lock, Theme.AccentTeal, Theme.AccentTealSoft, 48, 24)
        {
            HorizontalOptions = LayoutOptions.Start
        });
        rule.Children.Add(new Label { Text = "Только чтение", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary });
        rule.Children.Add(UI.Muted(
            "Хаб получит доступ только для чтения к аналитике вашей аптеки: выручка, чеки, топ товаров и сотрудники. Продажи и товары остаются в IXROTO."));

        var form = new VerticalStackLayout { Spacing = 12 };
        form.Children.Add(UI.Muted("Данные владельца IXROTO (те же, что для входа в приложение IXROTO)."));
        form.Children.Add(UI.InputField(Icons.Mail, email));
        form.Children.Add(UI.InputField(Icons.Lock, password, eye));
        form.Children.Add(progress);
        form.Children.Add(connect);

        // The status label sits outside both cards, below the form, inside a scroll view so it
        // stays reachable on small screens.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { UI.Card(rule), UI.Card(form), statusLabel }
            }
        };
    }

    /// <summary>
    /// Any failure while reading the body becomes an empty string, so DescribeLinkFailure always
    /// gets a string and the caller always gets a message.
    /// </summary>
    private static async Task<string> SafeBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 401 and 503 map to fixed texts. A 403 gets the suspension text only when its JSON error
    /// matches "suspended" ignoring case. Any other 403, or any other code, uses the server's JSON
    /// message if one is found. For example, a 500 with an empty body and no message falls back to
    /// the text ending in "HTTP 500".
    /// </summary>
    private static string DescribeLinkFailure(int code, string body)
    {
        var error = Formats.TryGetJsonError(body);
        return code switch
        {
            401 => "Неверный логин или пароль IXROTO. Нужны данные владельца.",
            403 when string.Equals(error, "suspended", StringComparison.OrdinalIgnoreCase) =>
                "Аккаунт IXROTO приостановлен — продлите тариф в IXROTO и попробуйте снова.",
            503 => "IXROTO временно недоступен — попробуйте позже.",
            _ => Formats.TryGetJsonMessage(body) ?? $"Не удалось подключить IXROTO. HTTP {code}",
        };
    }

    /// <summary>
    /// All status updates pass through here.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}

/// <summary>
/// PLUMBER counterpart of LinkIxrotoPage with the same flow and failure mapping. It differs in
/// sending a login instead of an e-mail, uses a different endpoint and request type, and has its
/// own wording.
/// </summary>
public sealed class LinkPlumberPage : ContentPage
{
    /// <summary>
    /// Inserted into the PLUMBER link URL.
    /// </summary>
    private readonly Guid businessId;
    /// <summary>
    /// Null means the page pops itself after linking.
    /// </summary>
    private readonly Action? onLinked;
    /// <summary>
    /// Shared target for every message on this page.
    /// </summary>
    private readonly Label statusLabel;

    public LinkPlumberPage(Guid businessId, Action? onLinked = null)
    {
        this.businessId = businessId;
        this.onLinked = onLinked;
        Title = "Подключение PLUMBER";
        BackgroundColor = Theme.Background;

        // Unlike the IXROTO page, no e-mail keyboard is set, since PLUMBER uses a plain login.
        var login = UI.Entry("Логин владельца PLUMBER", string.Empty);
        var password = UI.Entry("Пароль PLUMBER", string.Empty, isPassword: true);
        statusLabel = UI.Muted("");
        var eye = UI.IconButton(Icons.Visibility, Theme.TextPlaceholder, Colors.Transparent, 40, 22);
        // Toggles password masking and switches the icon to match.
        eye.Clicked += (_, _) => { password.IsPassword = !password.IsPassword; eye.Text = password.IsPassword ? Icons.Visibility : Icons.VisibilityOff; };
        var progress = new ActivityIndicator { Color = Theme.Primary, IsVisible = false, IsRunning = false };
        var connect = UI.PrimaryButton("Подключить");
        // Same sequence as the IXROTO page: validate, lock the button, POST, map the result, then
        // unlock in finally.
        connect.Clicked += async (_, _) =>
        {
            try
            {
                // The login is trimmed and the password is sent untrimmed; a whitespace-only value
                // in either field stops the request.
                var l = login.Text?.Trim();
                if (string.IsNullOrWhiteSpace(l) || string.IsNullOrWhiteSpace(password.Text))
                {
                    SetStatus("Введите логин и пароль владельца PLUMBER.");
                    return;
                }
                connect.IsEnabled = false;
                progress.IsVisible = true;
                progress.IsRunning = true;
                SetStatus("Подключаем PLUMBER...");
                var api = AppServices.Get<ApiClient>();
                using var response = await api.PostAsJsonRawAsync(
                    $"/api/hub/businesses/{this.businessId}/link/plumber",
                    new LinkPlumberRequest(l, password.Text));
                // Non-success responses are reported and end the handler without navigating.
                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = (int)response.StatusCode;
                    var body = await SafeBodyAsync(response);
                    SetStatus(DescribeLinkFailure(statusCode, body));
                    return;
                }

                SetStatus("Подключено. Собираем данные…");
                // Short pause so the success text is visible before control moves on.
                await Task.Delay(900);
                if (onLinked is not null)
                    onLinked();
                else
                    await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                // Network errors and errors thrown by the callback or navigation land here alike.
                SetStatus("Нет связи: " + Formats.Friendly(ex));
            }
            finally
            {
                // Restores the idle state on every path, including validation and success.
                connect.IsEnabled = true;
                progress.IsVisible = false;
                progress.IsRunning = false;
            }
        };

        var rule = new VerticalStackLayout { Spacing = 10 };
        // Same read-only card as IXROTO, with sky accent colours.
        rule.Children.Add(new IconChip(Icons.Lock, Theme.AccentSky, Theme.AccentSkySoft, 48, 24)
        {
            HorizontalOptions = LayoutOptions.Start
        });
        rule.Children.Add(new Label { Text = "Только чтение", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary });
        rule.Children.Add(UI.Muted("Хаб получит доступ только для чтения к аналитике вашего магазина: выручка и чеки. Касса и склад остаются в PLUMBER."));

        var form = new VerticalStackLayout { Spacing = 12 };
        form.Children.Add(UI.Muted("Данные владельца PLUMBER (те же, что для входа в приложение PLUMBER)."));
        form.Children.Add(UI.InputField(Icons.Person, login));
        form.Children.Add(UI.InputField(Icons.Lock, password, eye));
        form.Children.Add(progress);
        form.Children.Add(connect);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { UI.Card(rule), UI.Card(form), statusLabel }
            }
        };
    }

    /// <summary>
    /// Returns an empty string instead of throwing if the body cannot be read.
    /// </summary>
    private static async Task<string> SafeBodyAsync(HttpResponseMessage response)
    {
        try
        {
            return await response.Content.ReadAsStringAsync();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Same mapping as the IXROTO page. Only a 403 whose JSON error is "suspended" gets the
    /// suspension text. The default branch uses the server message when there is one, otherwise the
    /// HTTP code.
    /// </summary>
    private static string DescribeLinkFailure(int code, string body)
    {
        // The JSON error is only consulted by the 403 branch.
        var error = Formats.TryGetJsonError(body);
        return code switch
        {
            401 => "Неверный логин или пароль PLUMBER. Нужны данные владельца.",
            403 when string.Equals(error, "suspended", StringComparison.OrdinalIgnoreCase) =>
                "Аккаунт PLUMBER приостановлен — обратитесь в поддержку и попробуйте снова.",
            503 => "PLUMBER временно недоступен — попробуйте позже.",
            _ => Formats.TryGetJsonMessage(body) ?? $"Не удалось подключить PLUMBER. HTTP {code}",
        };
    }

    /// <summary>
    /// Writes the single status label.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}
