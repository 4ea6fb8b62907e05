using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorsaBex.Hub;

/// <summary>
/// In-app update: asks the hub for the latest release of the app's channel, downloads a newer
/// package into the cache folder in the background, checks its SHA-256 against the release and
/// hands it to the system installer through MAUI's Launcher. Pages follow it through StateChanged,
/// which may be raised off the main thread.
/// </summary>
public sealed class AppUpdater
{
    private const string PackageContentType = "application/vnd.android.package-archive";

    private readonly SessionState session;
    private readonly string channel;
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private string? packagePath;
    private int downloading;

    public AppUpdater(SessionState session, string channel)
    {
        this.session = session;
        this.channel = channel;
    }

    public event Action? StateChanged;

    public UpdateState CurrentState { get; private set; } = UpdateState.Idle;

    /// <summary>The newer release found by the last check, or null.</summary>
    public HubReleaseDto? Available { get; private set; }

    public string? AvailableVersion => Available?.Version;

    public bool UpdateExists => Available is not null;

    /// <summary>Set when the owner closes the update banner on MorePage.</summary>
    public bool BannerDismissed { get; set; }

    /// <summary>Download progress, 0 to 1.</summary>
    public double Progress { get; private set; }

    public string? StatusMessage { get; private set; }

    /// <summary>
    /// Looks for a newer release; when there is one the download starts in the background and this
    /// returns at once. Failures end in Failed with the reason in StatusMessage. With nothing newer
    /// a check the owner asked for ends in UpToDate, another one in Idle.
    /// </summary>
    public async Task CheckAsync(bool userInitiated = true)
    {
        // A download under way keeps its own states.
        if (CurrentState == UpdateState.Downloading)
        {
            return;
        }
        try
        {
            var release = await GetLatestReleaseAsync();
            var current = AppInfo.Current.VersionString;
            if (release is null || !IsNewerVersion(release.Version, current))
            {
                Available = null;
                SetState(userInitiated ? UpdateState.UpToDate : UpdateState.Idle, $"Установлена актуальная версия {current}.");
                return;
            }
            Available = release;
            Progress = 0;
            SetState(UpdateState.Available, $"Доступна версия {release.Version}.");
            _ = DownloadAsync();
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Failed, "Не удалось проверить обновления: " + Formats.Friendly(ex));
        }
    }

    /// <summary>Downloads the available package (a verified copy already in the cache is reused).</summary>
    public async Task DownloadAsync()
    {
        var release = Available;
        if (release is null || Interlocked.Exchange(ref downloading, 1) == 1)
        {
            return;
        }
        try
        {
            var url = new Uri(new Uri(session.ApiUrl + "/"), release.DownloadUrl);
            var fileName = Path.GetFileName(url.LocalPath);
            var target = Path.Combine(FileSystem.CacheDirectory, string.IsNullOrWhiteSpace(fileName) ? "LorsaBex.Hub.apk" : fileName);
            if (!File.Exists(target) || !await MatchesAsync(target, release))
            {
                Progress = 0;
                SetState(UpdateState.Downloading, $"Скачиваем версию {release.Version}...");
                await DownloadToAsync(url, target);
                if (!await MatchesAsync(target, release))
                {
                    File.Delete(target);
                    SetState(UpdateState.Failed, "Файл обновления повреждён. Попробуйте ещё раз.");
                    return;
                }
            }
            packagePath = target;
            Progress = 1;
            SetState(UpdateState.ReadyToInstall, $"Версия {release.Version} скачана и проверена.");
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Failed, "Не удалось скачать обновление: " + Formats.Friendly(ex));
        }
        finally
        {
            Interlocked.Exchange(ref downloading, 0);
        }
    }

    /// <summary>Opens the downloaded package with the system installer.</summary>
    public async void Install()
    {
        try
        {
            if (CurrentState != UpdateState.ReadyToInstall || packagePath is null || !File.Exists(packagePath))
            {
                SetState(UpdateState.Failed, "Обновление ещё не скачано.");
                return;
            }
            await Launcher.OpenAsync(new OpenFileRequest("Обновление LORSABEX", new ReadOnlyFile(packagePath, PackageContentType)));
        }
        catch (Exception ex)
        {
            SetState(UpdateState.Failed, "Не удалось открыть установщик: " + Formats.Friendly(ex));
        }
    }

    /// <summary>Null when the channel has no release (404).</summary>
    private async Task<HubReleaseDto?> GetLatestReleaseAsync()
    {
        using var response = await http.GetAsync(
            $"{session.ApiUrl}/api/hub/releases/latest?channel={Uri.EscapeDataString(channel)}");
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<HubReleaseDto>(await response.Content.ReadAsStringAsync(), ApiClient.JsonOptions);
    }

    /// <summary>Writes to a .partial file first, so the target exists only once complete.</summary>
    private async Task DownloadToAsync(Uri url, string target)
    {
        var partial = target + ".partial";
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        long done = 0;
        var percent = -1;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var destination = File.Create(partial))
        {
            var buffer = new byte[96 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Progress is raised once per whole percent, and only when the size is known.
                if (total is > 0 && (int)(done * 100 / total.Value) is var now && now != percent)
                {
                    percent = now;
                    Progress = Math.Min(done / (double)total.Value, 1);
                    StateChanged?.Invoke();
                }
            }
        }
        File.Move(partial, target, overwrite: true);
    }

    private static async Task<bool> MatchesAsync(string path, HubReleaseDto release)
    {
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares the first dotted numbers of both texts ("v2.4.1-beta" reads as 2.4.1), as the desktop
    /// updater does; a candidate with no number is never newer.
    /// </summary>
    private static bool IsNewerVersion(string candidate, string current)
    {
        static Version? Parse(string? text)
        {
            // Padded to three parts, so "2.4" and "2.4.0" are the same version.
            var match = Regex.Match(text ?? string.Empty, @"\d+(?:\.\d+){0,3}");
            var parts = match.Value.Split('.').Concat(["0", "0"]).Take(Math.Max(3, match.Value.Split('.').Length));
            return match.Success && Version.TryParse(string.Join('.', parts), out var v) ? v : null;
        }
        var left = Parse(candidate);
        var right = Parse(current);
        return left is not null && (right is null || left > right);
    }

    private void SetState(UpdateState state, string? message)
    {
        CurrentState = state;
        StatusMessage = message;
        StateChanged?.Invoke();
    }
}
