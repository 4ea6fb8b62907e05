using System.Net;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Carries the HTTP status of a failed exchange and the parsed API error
/// code, so callers can branch semantically instead of pattern-matching
/// localized message text. Extends <see cref="InvalidOperationException"/>
/// so existing catch handlers keep working unchanged.
/// </summary>
internal sealed class HubApiException : InvalidOperationException
{
    /// <summary>
    /// The message goes unchanged to the base exception. errorCode may be null, leaving StatusCode
    /// as the only branch key.
    /// </summary>
    public HubApiException(HttpStatusCode statusCode, string? errorCode, string message) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }
}
