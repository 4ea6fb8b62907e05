using System.Globalization;
using System.Text.Json;

namespace LorsaBex.Hub;

/// <summary>Texts shown to the owner: money, cache stamps, error reasons and the server's JSON error fields.</summary>
public static class Formats
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Somoni with grouped thousands and at most two decimals: 1234.5 gives "1 234,5 сомони".</summary>
    public static string MoneyText(decimal amount) => amount.ToString("#,0.##", Russian) + " сомони";

    /// <summary>Short reason for an exception, for lines such as "Нет связи: …".</summary>
    public static string Friendly(Exception ex) => ex switch
    {
        TaskCanceledException or TimeoutException => "сервер не ответил вовремя.",
        HttpRequestException => "сервер недоступен.",
        JsonException => "сервер прислал непонятный ответ.",
        _ => ex.Message,
    };

    /// <summary>Hint under a section while the device is offline; null when online.</summary>
    public static string? SyncHint(bool offline) =>
        offline ? "Нет сети — данные обновятся, когда связь появится." : null;

    /// <summary>"сохранено 05.03 14:20" in local time; null when there is no time.</summary>
    public static string? CacheStamp(DateTimeOffset? savedAt) =>
        savedAt is { } at ? $"сохранено {at.ToLocalTime():dd.MM HH:mm}" : null;

    /// <summary>Case-insensitive; a null text contains nothing.</summary>
    public static bool Contains(string? text, string part) =>
        text?.Contains(part, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The "error" string of a JSON object body, or null.</summary>
    public static string? TryGetJsonError(string? json) => TryGetJsonString(json, "error");

    /// <summary>The "message" string of a JSON object body, or null.</summary>
    public static string? TryGetJsonMessage(string? json) => TryGetJsonString(json, "message");

    /// <summary>The server's message for a failed response, else fallback with the HTTP code.</summary>
    public static async Task<string> ReadErrorAsync(HttpResponseMessage response, string fallback)
    {
        string body;
        try { body = await response.Content.ReadAsStringAsync(); } catch { body = string.Empty; }
        return TryGetJsonMessage(body) ?? $"{fallback} HTTP {(int)response.StatusCode}";
    }

    private static string? TryGetJsonString(string? json, string property)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(property, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
