/*
 * Contract for a keyed cache of JSON strings, with per-key update times and a call that clears the
 * analytics cache.
 */
namespace LorsaBex.Hub;

public interface IHubLocalStore
{
    string? GetCache(string key);

    void SetCache(string key, string json);

    DateTimeOffset? GetCacheUpdatedAt(string key);

    void ClearAnalyticsCache();
}
