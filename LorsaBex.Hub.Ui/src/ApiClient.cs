using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LorsaBex.Hub;

/// <summary>
/// HTTP access to the hub API at SessionState.ApiUrl. The Raw methods return the response as it
/// came, for the caller to read. A 401 on a request that carried the owner's token (a link call
/// aside) goes to SessionExpiry.OnUnauthorized.
/// </summary>
public sealed class ApiClient
{
    public static HttpClient Http { get; } = new(new UnauthorizedHandler { InnerHandler = new HttpClientHandler() });

    /// <summary>Web defaults, as the desktop part: camelCase names, case-insensitive reading.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    private readonly SessionState session;

    public ApiClient(SessionState session) => this.session = session;

    /// <summary>A request to path (e.g. "/api/hub/businesses") with the Bearer token when there is one.</summary>
    public HttpRequestMessage AuthorizedRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, session.ApiUrl + path);
        if (!string.IsNullOrWhiteSpace(session.AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        }
        return request;
    }

    public Task<HttpResponseMessage> PostAsJsonNoAuthAsync<T>(string path, T body) =>
        Http.PostAsJsonAsync(session.ApiUrl + path, body, JsonOptions);

    /// <summary>A null body sends no content.</summary>
    public Task<HttpResponseMessage> PostAsJsonRawAsync<T>(string path, T? body) => SendAsync(HttpMethod.Post, path, body);

    public Task<HttpResponseMessage> PutAsJsonRawAsync<T>(string path, T body) => SendAsync(HttpMethod.Put, path, body);

    public Task<HttpResponseMessage> DeleteRawAsync(string path) => SendAsync<object>(HttpMethod.Delete, path, null);

    private async Task<HttpResponseMessage> SendAsync<T>(HttpMethod method, string path, T? body)
    {
        using var request = AuthorizedRequest(method, path);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }
        return await Http.SendAsync(request);
    }

    private sealed class UnauthorizedHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // On a link call a 401 refuses the source account's login (the link pages say so), not
            // the owner's session.
            if (response.StatusCode == HttpStatusCode.Unauthorized && request.Headers.Authorization is not null
                && request.RequestUri?.AbsolutePath.Contains("/link/") != true)
            {
                SessionExpiry.OnUnauthorized();
            }
            return response;
        }
    }
}
