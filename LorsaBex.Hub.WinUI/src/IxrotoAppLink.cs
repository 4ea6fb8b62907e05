using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorsaBex.Hub.WinUI;

internal static class IxrotoAppLink
{
    // Hub must launch the launcher that actually exists after installation.
    // The canonical user-local path is
    // %LOCALAPPDATA%\IXROTO\current\Ixroto.Launcher.WinUI.exe, but old clients still
    // exist whose files live directly in %LOCALAPPDATA%\IXROTO. So we resolve in order:
    //   1) install.json installPath / installDir
    //   2) %LOCALAPPDATA%\IXROTO\current              (canonical target)
    //   3) %LOCALAPPDATA%\IXROTO                      (flat layout)
    private const string LauncherExeName = "Ixroto.Launcher.WinUI.exe";

    /// <summary>
    /// Read on every access, so a changed IXROTO_API_URL applies to the next request. The trailing
    /// slash is stripped because paths are appended with a leading one.
    /// </summary>
    private static string IxrotoApiBase =>
        (Environment.GetEnvironmentVariable("IXROTO_API_URL") ?? "https://ixroto-api.example").Trim().TrimEnd('/');

    private static readonly string IxrotoRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXROTO");

    private static readonly string IxrotoCanonicalInstallDir = Path.Combine(IxrotoRoot, "current");
    private static readonly string IxrotoInstallStatePath = Path.Combine(IxrotoRoot, "install.json");

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string DownloadsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorsaBex", "downloads");

    /// <summary>
    /// Finds Ixroto.Launcher.WinUI.exe using the transition chain:
    /// install.json -> canonical current\ -> flat IXROTO\. Returns null when
    /// nothing usable exists (covers both "not installed" and "install.json
    /// points at a deleted path" for the caller's error message).
    /// </summary>
    public static string? ResolveIxrotoLauncher()
    {
        foreach (var candidate in LauncherCandidates())
        {
            try
            {
                if (File.Exists(candidate))
                {
                    // A relative installPath from install.json resolves against the current
                    // working directory here.
                    return Path.GetFullPath(candidate);
                }
            }
            catch
            {
                // Bad path shape (reserved name, too long, etc.): try next candidate.
            }
        }

        return null;
    }

    private static IEnumerable<string> LauncherCandidates()
    {
        // Returns null on a missing, unreadable or malformed install.json, so the two fixed
        // locations are still tried.
        var fromInstallState = ReadIxrotoInstallDir();
        if (!string.IsNullOrWhiteSpace(fromInstallState))
        {
            yield return Path.Combine(fromInstallState, LauncherExeName);
        }

        yield return Path.Combine(IxrotoCanonicalInstallDir, LauncherExeName);
        yield return Path.Combine(IxrotoRoot, LauncherExeName);
    }

    private static string? ReadIxrotoInstallDir()
    {
        try
        {
            if (!File.Exists(IxrotoInstallStatePath))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(IxrotoInstallStatePath));
            // installPath is preferred; installDir is the older property name.
            if (doc.RootElement.TryGetProperty("installPath", out var installPath)
                && installPath.ValueKind == JsonValueKind.String)
            {
                return installPath.GetString();
            }

            if (doc.RootElement.TryGetProperty("installDir", out var installDir)
                && installDir.ValueKind == JsonValueKind.String)
            {
                return installDir.GetString();
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    public static void LaunchIxroto(string launcherExePath)
    {
        // The working directory is the launcher's own folder so files it loads by relative path
        // resolve; IxrotoRoot is the fallback when there is no parent.
        var process = Process.Start(new ProcessStartInfo(launcherExePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(launcherExePath) ?? IxrotoRoot,
        });

        // Process.Start can return null without throwing; that case is turned into an error here.
        if (process == null)
        {
            throw new InvalidOperationException("Windows не вернул процесс IXROTO.");
        }
    }

    /// <summary>
    /// Installs IXROTO from the Hub. Everything is non-elevated, into
    /// %LOCALAPPDATA%\IXROTO\current. The temp .partial/.zip live under the
    /// per-user downloads folder rather than %TEMP%: a well-known
    /// world-writable dir would be a substitution/race target for this
    /// trusted-install path.
    /// </summary>
    public static async Task<string> InstallIxrotoAsync(Action<double, string> progress, CancellationToken ct = default)
    {
        // No client-wide timeout, because the package download may run long. The signature fetch
        // sets its own per-attempt limit.
        HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
        try
        {
            progress(0, "Запрашиваем последнюю версию IXROTO...");
            var release = await GetLatestIxrotoReleaseAsync(http, ct)
                ?? throw new InvalidOperationException("Сервер IXROTO не вернул доступный выпуск.");
            var version = HubSelfUpdater.DisplayVersion(release);

            Directory.CreateDirectory(DownloadsDir);
            var baseName = HubSelfUpdater.SafeFileName(Path.GetFileNameWithoutExtension(
                HubSelfUpdater.GetReleaseFileName(release.DownloadUrl, version)), "IXROTO-" + version);
            var target = Path.Combine(DownloadsDir, baseName + ".zip");

            var needsDownload = true;
            if (File.Exists(target))
            {
                // A hash match means the cached zip already holds this release, so download is
                // skipped; a mismatch deletes it and forces a fresh download.
                needsDownload = !(await HubSelfUpdater.Sha256Async(target))
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
                if (needsDownload)
                {
                    File.Delete(target);
                }
            }

            if (needsDownload)
            {
                await DownloadWithProgressAsync(http, release.DownloadUrl, target, progress, ct);
            }

            progress(100, "Проверяем файл IXROTO...");
            // Checked again after either branch, so a reused file and a fresh download pass the
            // same test before anything is unpacked.
            if (!(await HubSelfUpdater.Sha256Async(target))
                .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(target);
                throw new InvalidOperationException("Файл IXROTO повреждён (checksum не совпадает). Попробуйте ещё раз.");
            }

            // Verify the signature over the package SHA-256 BEFORE writing a
            // single byte of IXROTO into the user's install tree. A bad or missing
            // signature is a HARD refusal: the package is deleted and the install aborts.
            progress(100, "Проверяем подпись IXROTO...");
            if (!await VerifyIxrotoSignatureAsync(http, target, release.DownloadUrl, ct))
            {
                TryDelete(target);
                throw new InvalidOperationException(
                    "Пакет IXROTO не прошёл проверку подписи и был удалён. Попробуйте позже.");
            }

            progress(100, "Распаковываем IXROTO...");
            // Staging sits under IxrotoRoot so the Directory.Move below stays on one volume. The
            // name has one-second resolution, so two installs in the same second share it; hence
            // the delete first.
            var stagingDirectory = Path.Combine(IxrotoRoot, "staging-hub-install-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
            if (Directory.Exists(stagingDirectory))
            {
                Directory.Delete(stagingDirectory, true);
            }

            Directory.CreateDirectory(stagingDirectory);
            try
            {
                await Task.Run(() => ZipFile.ExtractToDirectory(target, stagingDirectory, true), ct);
                var sourceRoot = ResolveIxrotoPackageRoot(stagingDirectory);
                var ixrotoExe = HubSelfUpdater.FindFirstExecutable(sourceRoot, LauncherExeName);
                if (ixrotoExe == null)
                {
                    throw new InvalidOperationException("В пакете IXROTO не найден Ixroto.Launcher.WinUI.exe.");
                }

                progress(100, "Устанавливаем IXROTO...");
                // A Launcher holding files inside \current blocks this rename —
                // surface a clean Russian message instead of an opaque IOException.
                if (Directory.Exists(IxrotoCanonicalInstallDir))
                {
                    try
                    {
                        // Directory.Move needs a destination that does not exist yet, so the old
                        // current\ must be gone first.
                        Directory.Delete(IxrotoCanonicalInstallDir, true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        throw new InvalidOperationException(
                            "Не удалось обновить папку IXROTO — закройте IXROTO и повторите установку.");
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(IxrotoCanonicalInstallDir)!);
                Directory.Move(sourceRoot, IxrotoCanonicalInstallDir);

                // Web defaults write camelCase, so InstallPath lands as "installPath", the first
                // key ReadIxrotoInstallDir reads. UTF8Encoding(false) writes no BOM.
                File.WriteAllText(IxrotoInstallStatePath,
                    JsonSerializer.Serialize(new IxrotoInstallState(version, IxrotoCanonicalInstallDir, DateTimeOffset.UtcNow), JsonOptions),
                    new UTF8Encoding(false));
            }
            finally
            {
                // After a root-level package was moved, staging no longer exists. Otherwise this
                // removes the leftover wrapper folders.
                if (Directory.Exists(stagingDirectory))
                {
                    try { Directory.Delete(stagingDirectory, true); } catch { }
                }
            }

            progress(100, "IXROTO " + version + " установлен.");
            return Path.Combine(IxrotoCanonicalInstallDir, LauncherExeName);
        }
        finally
        {
            http.Dispose();
        }
    }

    private static async Task<HubReleaseDto?> GetLatestIxrotoReleaseAsync(HttpClient http, CancellationToken ct)
    {
        using var response = await http.GetAsync(IxrotoApiBase + "/api/launcher/releases/latest?channel=stable", ct);
        // 404 means no stable release is published; the caller turns null into its own message.
        // Other error statuses throw from EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<HubReleaseDto>(await response.Content.ReadAsStringAsync(ct), JsonOptions);
    }

    private static async Task DownloadWithProgressAsync(HttpClient http, string downloadUrl, string target, Action<double, string> progress, CancellationToken ct)
    {
        // A leftover .partial from an interrupted run is discarded; downloads never resume.
        var partial = target + ".partial";
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }

        using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        long downloadedBytes = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var destination = File.Create(partial))
        {
            var buffer = new byte[96 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                downloadedBytes += read;
                // A missing or zero Content-Length gives no percentage, so progress stays at 0 and
                // only the byte count moves.
                if (totalBytes is > 0)
                {
                    // Example: 48 MiB of 96 MiB gives 50. The clamp keeps a body longer than
                    // announced from reporting over 100.
                    var percent = Math.Clamp(downloadedBytes * 100.0 / totalBytes.Value, 0, 100);
                    progress(percent, $"Скачивание IXROTO: {percent:0}% ({HubSelfUpdater.FormatBytes(downloadedBytes)} из {HubSelfUpdater.FormatBytes(totalBytes.Value)})");
                }
                else
                {
                    progress(0, "Скачивание IXROTO: " + HubSelfUpdater.FormatBytes(downloadedBytes));
                }
            }
        }

        // Only checkable when Content-Length was sent; without it any length is accepted and only
        // the SHA-256 check catches a short file.
        if (totalBytes is > 0 && downloadedBytes != totalBytes.Value)
        {
            File.Delete(partial);
            throw new InvalidOperationException($"Загрузка неполная: получено {HubSelfUpdater.FormatBytes(downloadedBytes)} из {HubSelfUpdater.FormatBytes(totalBytes.Value)}. Повторите попытку.");
        }

        if (File.Exists(target))
        {
            File.Delete(target);
        }

        // The zip appears under its final name only after a full copy, so the target never holds a
        // truncated body.
        File.Move(partial, target);
    }

    /// <summary>
    /// Fetches the detached signature for the IXROTO package and verifies it
    /// over SHA-256(package) with the IXROTO public key
    /// (ReleaseSignatureVerifier.VerifyIxroto). The package is only treated as
    /// verified after this returns true.
    /// </summary>
    private static async Task<bool> VerifyIxrotoSignatureAsync(HttpClient http, string packagePath, string downloadUrl, CancellationToken ct)
    {
        try
        {
            byte[] packageSha256;
            await using (var stream = File.OpenRead(packagePath))
            {
                packageSha256 = await SHA256.HashDataAsync(stream, ct);
            }

            // Same sidecar URL resolution as the Hub self-update path.
            var signatureUrl = HubSelfUpdater.BuildSignatureUrl(downloadUrl);

            // Bounded timeout + 2 attempts, any failure aborts the install.
            const int maxAttempts = 2;
            string? signature = null;
            // Runs until a non-empty signature arrives or both attempts are used. A 404 stops at
            // once; other failures and empty bodies get one retry.
            for (var attempt = 1; attempt <= maxAttempts && signature is null; attempt++)
            {
                try
                {
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each attempt gets its own 15 s limit, linked to ct so caller cancellation
                    // also ends it. The shared client has no timeout of its own.
                    attemptCts.CancelAfter(TimeSpan.FromSeconds(15));
                    using var response = await http.GetAsync(signatureUrl, attemptCts.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        HubSelfUpdater.LogUpdateSecurityEvent(
                            $"IXROTO signature fetch failed: HTTP {(int)response.StatusCode} for {signatureUrl} (attempt {attempt}).");
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            break; // no signature published — hard refusal, no point retrying
                        }
                        continue;
                    }

                    var raw = (await response.Content.ReadAsStringAsync(attemptCts.Token)).Trim();
                    // A blank or whitespace-only body counts as no signature.
                    signature = raw.Length == 0 ? null : raw;
                }
                catch (Exception ex)
                {
                    HubSelfUpdater.LogUpdateSecurityEvent(
                        $"IXROTO signature fetch error for {signatureUrl} (attempt {attempt}): {ex.Message}");
                }
            }

            if (signature is null)
            {
                HubSelfUpdater.LogUpdateSecurityEvent(
                    $"IXROTO install REFUSED: signature missing or unreadable for {downloadUrl}.");
                return false;
            }

            if (!ReleaseSignatureVerifier.VerifyIxroto(packageSha256, signature))
            {
                HubSelfUpdater.LogUpdateSecurityEvent(
                    $"IXROTO install REFUSED: ECDSA signature verification failed for {downloadUrl} (sha256={Convert.ToHexString(packageSha256)}).");
                return false;
            }

            HubSelfUpdater.LogUpdateSecurityEvent(
                $"IXROTO package signature OK for {downloadUrl} (sha256={Convert.ToHexString(packageSha256)}).");
            return true;
        }
        catch (Exception ex)
        {
            // Any error, including failure to read the package for hashing, becomes a refusal
            // rather than an exception.
            HubSelfUpdater.LogUpdateSecurityEvent($"IXROTO install REFUSED: signature check error for {downloadUrl}: {ex.Message}");
            return false;
        }
    }

    private static string ResolveIxrotoPackageRoot(string extractedDir)
    {
        if (File.Exists(Path.Combine(extractedDir, LauncherExeName)))
        {
            return extractedDir;
        }

        // A zip wrapped in a top folder yields that folder, taking the first match in enumeration
        // order. With no match the extraction root is returned and the caller's search decides.
        return Directory.EnumerateFiles(extractedDir, LauncherExeName, SearchOption.AllDirectories).FirstOrDefault()
            is { } exe
                ? Path.GetDirectoryName(exe)!
                : extractedDir;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private sealed record IxrotoInstallState(string Version, string InstallPath, DateTimeOffset UpdatedAtUtc);
}
