namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Error body of the v2 server: a machine code (for example "invalid_credentials") and an optional
/// human message. Either may be absent.
/// </summary>
public sealed record HubApiErrorDto(string? Error, string? Message);
