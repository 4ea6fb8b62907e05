namespace LorsaBex.Hub;

/// <summary>
/// The owner's session on this device. The token lives in SecureStorage; the e-mail is also kept
/// under the preference "ownerEmail", which LoginPage reads to fill its field, and it stays there
/// after sign-out.
/// </summary>
public sealed class SessionState
{
    private const string TokenKey = "hub_access_token";
    private const string EmailKey = "ownerEmail";

    /// <summary>Runs after the token is cleared (sign-out or expiry) so shared caches are dropped.</summary>
    public static Action? SharedStateReset { get; set; }

    /// <summary>Hub API base: MELVIVIK_HUB_API_URL, else the same default as the desktop part.</summary>
    public string ApiUrl { get; } = (Environment.GetEnvironmentVariable("MELVIVIK_HUB_API_URL")
        ?? "https://api.example/hub-api").Trim().TrimEnd('/');

    public string? AccessToken { get; private set; }

    public string? OwnerName { get; set; }

    public string? Email { get; set; }

    /// <summary>Loads the saved token (null when none) and the saved e-mail.</summary>
    public async Task ReadTokenAsync()
    {
        AccessToken = await SecureStorage.Default.GetAsync(TokenKey);
        Email ??= Preferences.Default.Get<string?>(EmailKey, null);
    }

    public async Task SaveTokenAsync(string token)
    {
        AccessToken = token;
        await SecureStorage.Default.SetAsync(TokenKey, token);
        if (!string.IsNullOrWhiteSpace(Email))
        {
            Preferences.Default.Set(EmailKey, Email);
        }
    }

    public Task ClearTokenAsync()
    {
        AccessToken = null;
        SecureStorage.Default.Remove(TokenKey);
        SharedStateReset?.Invoke();
        return Task.CompletedTask;
    }
}
