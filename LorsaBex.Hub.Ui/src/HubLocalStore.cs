namespace LorsaBex.Hub;

/// <summary>
/// IHubLocalStore on files: one JSON file per key in a folder under the app data folder; a file's
/// write time is its cache time.
/// </summary>
public sealed class HubLocalStore : IHubLocalStore
{
    private readonly string folder;
    private readonly object gate = new();

    public HubLocalStore(string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
    }

    public static HubLocalStore Create() => new(Path.Combine(FileSystem.AppDataDirectory, "hub_cache"));

    public string? GetCache(string key)
    {
        lock (gate)
        {
            var path = PathFor(key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    public void SetCache(string key, string json)
    {
        lock (gate)
        {
            File.WriteAllText(PathFor(key), json);
        }
    }

    public DateTimeOffset? GetCacheUpdatedAt(string key)
    {
        lock (gate)
        {
            var path = PathFor(key);
            return File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTimeUtc(path)) : null;
        }
    }

    /// <summary>Every cached response belongs to the signed-in account, so all of them go.</summary>
    public void ClearAnalyticsCache()
    {
        lock (gate)
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>Characters a file name cannot hold become '_'.</summary>
    private string PathFor(string key) =>
        Path.Combine(folder, string.Concat(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");
}
