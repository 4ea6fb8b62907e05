using System.Net.Http.Json;

namespace LorsaBex.Hub;

/// <summary>Сетевые операции входа/регистрации/обновления сессии (общая часть для страниц входа).</summary>
public static class AuthFlow
{
    /// <summary>Вход по e-mail и паролю; ход и причина отказа передаются в status.</summary>
    public static async Task<bool> LoginAsync(string email, string password, Action<string> status)
    {
        // Whitespace-only input is rejected without any network call.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            status("Введите e-mail и пароль.");
            return false;
        }

        status("Подключаемся...");
        try
        {
            using var response = await AppServices.Get<ApiClient>().PostAsJsonNoAuthAsync("/api/hub/auth/login",
                new LoginRequest(email.Trim(), password));
            if (!response.IsSuccessStatusCode)
            {
                status(await DescribeAuthFailureAsync(response, "Вход не выполнен."));
                return false;
            }
            var result = await response.Content.ReadFromJsonAsync<AuthResponse>(ApiClient.JsonOptions);
            if (result == null || string.IsNullOrWhiteSpace(result.AccessToken))
            {
                status("Сервер вернул пустой ответ.");
                return false;
            }
            await ApplySessionAsync(result);
            // Новая учётная запись — показываем её данные, а не остатки предыдущей из кэша.
            Pages.HubState.ForceNetworkOnce = true;
            // После входа — обязательное обновление до минимально допустимой версии.
            await GateIntoRootAsync(() => AppRoot.SetRoot(RootKind.Hub));
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the request, from reading the body or from saving the session
            // ends here and returns false.
            status("Нет связи: " + Formats.Friendly(ex));
            return false;
        }
    }

    /// <summary>Регистрация: после успешного ответа сохраняет токен и вызывает onRegistered (страница сама решает, что делать — обычно уходит в Hub).</summary>
    public static async Task<bool> RegisterAsync(
        string ownerName, string email, string password, string phone,
        Action<string> status, Action onRegistered)
    {
        // Phone is optional; the other three fields are required.
        if (string.IsNullOrWhiteSpace(ownerName) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            status("Заполните имя, e-mail и пароль.");
            return false;
        }

        status("Создаём аккаунт...");
        try
        {
            using var response = await AppServices.Get<ApiClient>().PostAsJsonNoAuthAsync("/api/hub/auth/register",
                new RegisterRequest(ownerName.Trim(), email.Trim(), password,
                    string.IsNullOrWhiteSpace(phone) ? null : phone.Trim()));
            if (!response.IsSuccessStatusCode)
            {
                status(await DescribeAuthFailureAsync(response, "Регистрация не выполнена."));
                return false;
            }
            var result = await response.Content.ReadFromJsonAsync<AuthResponse>(ApiClient.JsonOptions);
            if (result == null || string.IsNullOrWhiteSpace(result.AccessToken))
            {
                status("Сервер вернул пустой ответ.");
                return false;
            }
            await ApplySessionAsync(result);
            // Новая учётная запись — показываем её данные, а не остатки предыдущей из кэша.
            Pages.HubState.ForceNetworkOnce = true;
            await GateIntoRootAsync(onRegistered);
            return true;
        }
        catch (Exception ex)
        {
            status("Нет связи: " + Formats.Friendly(ex));
            return false;
        }
    }

    /// <summary>Обновить сессию по refresh-cookie (при старте). На любую ошибку — тихо выходит.</summary>
    public static async Task TryRefreshAsync()
    {
        try
        {
            // Sent with no body. A non-success status, an empty token or an exception leaves the
            // current session unchanged.
            using var response = await AppServices.Get<ApiClient>().PostAsJsonRawAsync<object>("/api/hub/auth/refresh", null);
            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<AuthResponse>(ApiClient.JsonOptions);
            if (result is not null && !string.IsNullOrWhiteSpace(result.AccessToken))
            {
                await ApplySessionAsync(result);
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves owner name and e-mail before the token, all before any navigation.
    /// </summary>
    private static async Task ApplySessionAsync(AuthResponse result)
    {
        var session = AppServices.Get<SessionState>();
        session.OwnerName = result.OwnerName;
        session.Email = result.Email;
        await session.SaveTokenAsync(result.AccessToken);
        // A new session: the next 401 may redirect to sign-in again.
        SessionExpiry.Reset();
    }

    /// <summary>По коду отказа входа — понятный текст (401 неверный пароль, 403 приостановлен и т.д.).</summary>
    private static async Task<string> DescribeAuthFailureAsync(HttpResponseMessage response, string fallback)
    {
        var code = (int)response.StatusCode;
        string content;
        // An unreadable body counts as empty, so the result drops to the "fallback HTTP code"
        // form.
        try { content = await response.Content.ReadAsStringAsync(); } catch { content = string.Empty; }

        // On these calls, 401 is reported as wrong credentials.
        if (code == 401)
        {
            return "Неверный e-mail или пароль.";
        }
        // A 403 gets the suspended text only when the JSON error equals "suspended", ignoring
        // case. Other 403s fall through.
        if (code == 403 && string.Equals(Formats.TryGetJsonError(content), "suspended", StringComparison.OrdinalIgnoreCase))
        {
            return "Аккаунт приостановлен. Свяжитесь с поддержкой MELVIVIK.";
        }

        var message = Formats.TryGetJsonMessage(content);
        if (message != null)
        {
            return message;
        }
        // Example: a 350-character body with code 500 gives fallback + " HTTP 500: " + the first
        // 200 characters + "…".
        return !string.IsNullOrWhiteSpace(content)
            ? $"{fallback} HTTP {code}: {(content.Length > 200 ? content[..200] + "…" : content)}"
            : $"{fallback} HTTP {code}";
    }

    // После входа показываем обязательное обновление до минимальной версии; переход выполняется один раз.
    private static async Task GateIntoRootAsync(Action setRoot)
    {
        // A fresh flag per call lets setRoot run at most once, even if the gate calls Proceed and
        // then throws.
        var proceeded = 0;
        void Proceed()
        {
            if (Interlocked.Exchange(ref proceeded, 1) == 0)
            {
                setRoot();
            }
        }

        try
        {
            await Pages.UpdateGatePage.GateThenAsync(AppServices.Get<AppUpdater>(), Proceed);
        }
        catch
        {
            // If the gate fails, the user still enters.
            Proceed();
        }
    }
}
