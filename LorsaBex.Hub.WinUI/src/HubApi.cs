/*
 * Wraps a JSON HTTP API. Every public call goes through SendAsync or SendNoContentAsync. Those
 * build the request with BuildRequest, which joins ApiBase and the path, adds a Bearer header when
 * AccessToken is set and serializes any body. They then either deserialize a success body or throw
 * a HubApiException with a user-facing message. AccessToken is mutable state read at each request
 * build, and nothing here assigns it, including LoginAsync. The analytics call also reads two
 * optional freshness headers from the raw response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Client of the separate v2 server.
/// All traffic goes as JSON, auth is a Bearer token.
/// The API base can be overridden with the MELVIVIK_HUB_API_URL env var.
/// </summary>
internal sealed class HubApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; the same options serve
    /// request bodies, success bodies and error bodies.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient http;
    public string ApiBase { get; }
    /// <summary>
    /// Read every time a request is built, so a new value applies from the next call onward;
    /// LoginAsync and RefreshAsync return a token but do not store it here.
    /// </summary>
    public string? AccessToken { get; set; }
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(AccessToken);

    public HubApi()
    {
        // Trimming the trailing slash matters because paths are appended by plain concatenation: a
        // base ending in "/hub-api/" plus "/api/hub/auth/login" would otherwise give a double
        // slash, and each path must start with '/'.
        ApiBase = (Environment.GetEnvironmentVariable("MELVIVIK_HUB_API_URL")
                   ?? "https://api.example/hub-api").Trim().TrimEnd('/');
        // One client serves the whole instance; 100 seconds equals HttpClient's own default
        // timeout.
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    }

    // --- auth ---
    public Task<HubAuthResponse> LoginAsync(string email, string password, CancellationToken ct = default)
        => PostAsync<HubLoginRequest, HubAuthResponse>("/api/hub/auth/login",
            new HubLoginRequest(email, password), ct);

    public Task<HubAuthResponse> RegisterAsync(string ownerName, string email, string password,
                                               string phone, CancellationToken ct = default)
        => PostAsync<HubRegisterRequest, HubAuthResponse>("/api/hub/auth/register",
            new HubRegisterRequest(ownerName, email, password, phone), ct);

    /// <summary>
    /// Sends no body, so the server can only identify the session through whatever AccessToken
    /// holds at call time.
    /// </summary>
    public Task<HubAuthResponse> RefreshAsync(CancellationToken ct = default)
        => SendAsync<HubAuthResponse>(HttpMethod.Post, "/api/hub/auth/refresh", null, ct);

    // --- generic ---
    public Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Get, path, null, ct);

    public Task<TResp> PostAsync<TReq, TResp>(string path, TReq body, CancellationToken ct = default)
        => SendAsync<TResp>(HttpMethod.Post, path, body, ct);

    /// <summary>
    /// Only the status is checked; any success body is ignored.
    /// </summary>
    public Task PostAsync<TReq>(string path, TReq body, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post, path, body, ct);

    public Task<TResp> PutAsync<TReq, TResp>(string path, TReq body, CancellationToken ct = default)
        => SendAsync<TResp>(HttpMethod.Put, path, body, ct);

    public Task PutAsync<TReq>(string path, TReq body, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Put, path, body, ct);

    public Task DeleteAsync(string path, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, path, null, ct);

    /// <summary>
    /// Analytics + the two freshness headers
    /// (X-Hub-Data-State / X-Hub-Data-As-Of). The headers are taken from the
    /// RAW response, not the typed body, so the envelope DTOs don't need to
    /// know about them. Both are optional.
    /// </summary>
    public async Task<(HubAnalyticsSummaryDto Summary, string? State, DateTimeOffset? AsOf)> GetBusinessAnalyticsAsync(
        Guid businessId, int days, CancellationToken ct = default)
    {
        // days goes into the query string as given, with no range check here.
        using var request = BuildRequest(HttpMethod.Get, $"/api/hub/businesses/{businessId}/analytics/summary?days={days}", null);
        // ResponseHeadersRead returns once headers arrive; the body is read later while the using
        // scope keeps the response alive.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Throws on a failed status before the headers are looked at, so callers never get state
        // or asOf with an error.
        var body = await ReadOrThrowAsync<HubAnalyticsSummaryDto>(response, ct);

        string? state = null;
        if (response.Headers.TryGetValues("X-Hub-Data-State", out var stateVals))
            state = stateVals.FirstOrDefault();

        DateTimeOffset? asOf = null;
        // The timestamp is parsed culture-invariantly, and a value without an offset is taken as
        // UTC. A missing or unparsable header leaves asOf null instead of failing the call.
        if (response.Headers.TryGetValues("X-Hub-Data-As-Of", out var asOfVals)
            && DateTimeOffset.TryParse(asOfVals.FirstOrDefault(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            asOf = parsed;
        }

        return (body, state, asOf);
    }

    // --- internals ---
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = BuildRequest(method, path, body);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        return await ReadOrThrowAsync<T>(response, ct);
    }

    private async Task SendNoContentAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = BuildRequest(method, path, body);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw await BuildErrorAsync(response, ct);
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, ApiBase + path);
        if (!string.IsNullOrWhiteSpace(AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        if (body is not null)
        {
            // Serializing the runtime type includes properties of derived types even though the
            // parameter is typed object.
            var json = JsonSerializer.Serialize(body, body.GetType(), Json);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }
        return request;
    }

    private static async Task<T> ReadOrThrowAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
            throw await BuildErrorAsync(response, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // A successful but empty body, such as a 204, throws here, so endpoints with no response
        // content need the PostAsync/PutAsync/DeleteAsync overloads that use SendNoContentAsync.
        if (string.IsNullOrWhiteSpace(text))
            throw new HubApiException(response.StatusCode, null, "Сервер вернул пустой ответ.");
        // A body of literal null deserializes to null and hits the next check; malformed JSON
        // throws JsonException, which is not caught here.
        var value = JsonSerializer.Deserialize<T>(text, Json);
        if (value is null)
            throw new HubApiException(response.StatusCode, null, "Не удалось разобрать ответ сервера.");
        return value;
    }

    private static async Task<HubApiException> BuildErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string? errorCode = null;
        string? serverMessage = null;
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!string.IsNullOrWhiteSpace(text))
            {
                var dto = JsonSerializer.Deserialize<HubApiErrorDto>(text, Json);
                errorCode = dto?.Error;
                serverMessage = dto?.Message;
            }
        }
        catch
        {
            // swallow; we report status as fallback
        }

        // The server's message wins, then a known error code, then the status. For example, 401
        // with {"error":"invalid_credentials"} and no message gives the credentials text, while
        // 401 with an empty body falls to DefaultMessage's session text.
        var message = serverMessage ?? errorCode switch
        {
            "invalid_credentials" => "Неверный e-mail или пароль.",
            "suspended" => "Аккаунт приостановлен. Обратитесь в поддержку MELVIVIK.",
            "source_unavailable" => "Источник данных временно недоступен. Попробуйте позже.",
            "no_data" => "Данных пока нет.",
            _ => DefaultMessage(response.StatusCode),
        };

        return new HubApiException(response.StatusCode, errorCode, message);
    }

    /// <summary>
    /// Unlisted statuses keep their number in the text, e.g. 500 yields a message containing 500.
    /// </summary>
    private static string DefaultMessage(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized => "Сессия истекла. Войдите снова.",
        HttpStatusCode.Forbidden => "Доступ запрещён.",
        HttpStatusCode.NotFound => "Данные не найдены.",
        HttpStatusCode.ServiceUnavailable => "Сервер временно недоступен. Попробуйте позже.",
        _ => $"Сервер вернул ошибку {(int)statusCode}.",
    };
}

/// <summary>
/// These records are sent and read through the camelCase Json options, so wire names are the
/// camelCased property names.
/// </summary>
public sealed record HubRegisterRequest(string OwnerName, string Email, string Password, string Phone);
public sealed record HubLoginRequest(string Email, string Password);
public sealed record HubAuthResponse(Guid AccountId, string OwnerName, string Email,
                                     string AccessToken, DateTimeOffset ExpiresAtUtc);
public sealed record HubProfileDto(Guid AccountId, string OwnerName, string Email,
                                   string Phone, DateTimeOffset CreatedAtUtc);
