using System.Text;
using System.Text.Json;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// The signed-in owner: the hub access token and who it belongs to.
/// </summary>
public sealed record HubSession(string AccessToken, string OwnerName, string Email);

/// <summary>
/// Keeps the session between runs in %LOCALAPPDATA%\LorsaBex\session.json, beside the updater's
/// files, so the next start can refresh the token instead of asking for a login.
/// </summary>
internal static class HubSessionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorsaBex", "session.json");

    /// <summary>
    /// A missing, unreadable or tokenless file counts as no session.
    /// </summary>
    public static HubSession? Load()
    {
        try
        {
            if (!File.Exists(SessionPath)) return null;
            var session = JsonSerializer.Deserialize<HubSession>(File.ReadAllText(SessionPath), JsonOptions);
            return string.IsNullOrWhiteSpace(session?.AccessToken) ? null : session;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A session that cannot be written still works for this run; only the next start asks for a
    /// login again.
    /// </summary>
    public static void Save(HubSession session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, JsonOptions), new UTF8Encoding(false));
        }
        catch { }
    }

    public static void Clear()
    {
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
    }
}
