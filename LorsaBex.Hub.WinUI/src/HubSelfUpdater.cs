/*
 * Checks a release server for a newer hub build on a fixed channel and downloads the package into
 * an updates folder. The package must match the release's SHA-256 and a detached signature fetched
 * beside it. CheckAsync and AutoCheckAsync start the download through EnsureUpdatePackageAsync,
 * which records the ready path, version and URL. InstallAsync either reuses that state or
 * downloads the package itself; InstallPackageAsync then verifies the signature again and extracts
 * to a staging folder. It then hands off to a generated cmd script and exits the app. The script
 * swaps the install folder, rolls back on failure and leaves a marker that TakeUpdateFailureNotice
 * reads on the next start. Progress, Status and Ready callbacks carry every user-facing message.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// One instance holds the ready-package state between a check and an install, so the same instance
/// must be used for both.
/// </summary>
internal sealed class HubSelfUpdater
{
    private const string Channel = "hub-win";
    private const string HubExeName = "LorsaBex.Hub.WinUI.exe";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, both for the release record
    /// and for install.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Every file this class writes lives under this folder: install state, updates, staging,
    /// previous versions, the signature log and swap scripts.
    /// </summary>
    private static readonly string HubRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorsaBex");
    /// <summary>
    /// The swap script always installs here, wherever the running executable actually lives.
    /// </summary>
    private static readonly string CanonicalInstallDir = Path.Combine(HubRoot, "current");
    /// <summary>
    /// Only the swap script creates this file, by moving the pending copy over it after a
    /// successful copy, so it names the last version that installed completely.
    /// </summary>
    private static readonly string InstallStatePath = Path.Combine(HubRoot, "install.json");
    /// <summary>
    /// The swap script writes the failed version here; TakeUpdateFailureNotice reads the file once
    /// and deletes it.
    /// </summary>
    private static readonly string UpdateFailedMarkerPath = Path.Combine(HubRoot, "update-failed.marker");

    private sealed record InstallState(string Version, string InstallPath, DateTimeOffset UpdatedAtUtc);

    private readonly string apiBase;
    /// <summary>
    /// No client timeout, so large packages are not cut off; only the signature fetch sets its own
    /// 15-second limit through a token.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Set by each successful check and reused by InstallAsync without asking the server again.
    /// </summary>
    private HubReleaseDto? latestRelease;
    /// <summary>
    /// The three ready fields are set together once a package passes its checks, and
    /// RefuseUnsignedUpdate clears them together.
    /// </summary>
    private string? readyUpdatePath;
    private string? readyUpdateVersion;
    private string? readyUpdateDownloadUrl;
    /// <summary>
    /// Checked by check, auto-check and install so that a second download is not started while one
    /// is running.
    /// </summary>
    private bool updateDownloadInProgress;
    private double updateDownloadPercent;

    public HubSelfUpdater(string apiBase) => this.apiBase = apiBase.Trim().TrimEnd('/');

    /// <summary>
    /// Arguments are percent, message, whether the progress area is visible, and whether it shows
    /// as busy.
    /// </summary>
    public Action<double, string, bool, bool>? Progress { get; set; }
    public Action<string>? Status { get; set; }
    public Action<string>? Ready { get; set; }

    public bool DownloadInProgress => updateDownloadInProgress;
    public string? ReadyVersion => readyUpdateVersion;

    public static string CurrentVersion()
    {
        var installed = ReadInstallState()?.Version;
        return string.IsNullOrWhiteSpace(installed)
            ? typeof(HubSelfUpdater).Assembly.GetName().Version?.ToString(3) ?? "1.0.0"
            : installed;
    }

    /// <summary>
    /// A missing, unreadable or malformed file gives null, so CurrentVersion falls back to the
    /// assembly version instead of failing.
    /// </summary>
    private static InstallState? ReadInstallState()
    {
        try
        {
            return File.Exists(InstallStatePath)
                ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(InstallStatePath), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A 404 means the channel has no release and gives null; any other non-success status throws.
    /// </summary>
    public async Task<HubReleaseDto?> GetLatestReleaseAsync(CancellationToken ct = default)
    {
        using var response = await http.GetAsync(
            $"{apiBase}/api/hub/releases/latest?channel={Uri.EscapeDataString(Channel)}",
            ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<HubReleaseDto>(json, JsonOptions);
    }

    /// <summary>
    /// A manual check that returns a message for the user. Server errors propagate to the caller,
    /// but a found update is downloaded without being awaited.
    /// </summary>
    public async Task<string> CheckAsync()
    {
        var release = await GetLatestReleaseAsync();
        if (release is null)
        {
            SetProgress(0, "Обновлений пока нет.", false, false);
            return $"Установлена версия {CurrentVersion()} — обновлений на сервере нет.";
        }
        latestRelease = release;
        var version = DisplayVersion(release);
        var current = CurrentVersion();
        if (!IsNewerVersion(version, current))
        {
            // While a download is running, the progress line keeps showing download progress
            // instead of being reset.
            if (!updateDownloadInProgress)
                SetProgress(0, $"У вас уже установлена версия {current}.", false, false);
            return $"Установлена актуальная версия {current}.";
        }
        if (updateDownloadInProgress)
            return $"Найдена версия {version}. Обновление уже скачивается ({updateDownloadPercent:0}%).";
        // Fire-and-forget: EnsureUpdatePackageAsync catches its own failures and reports them
        // through Progress, so nothing is observed here.
        _ = EnsureUpdatePackageAsync(release, version);
        return $"Найдена версия {version}. Скачивание идёт в фоне.";
    }

    /// <summary>
    /// A silent version of CheckAsync: it awaits the download and swallows every exception, so a
    /// failed background check leaves no trace in the UI.
    /// </summary>
    public async Task AutoCheckAsync()
    {
        try
        {
            if (updateDownloadInProgress)
                return;
            var release = await GetLatestReleaseAsync();
            if (release is null)
                return;
            latestRelease = release;
            var version = DisplayVersion(release);
            if (!IsNewerVersion(version, CurrentVersion()))
                return;
            await EnsureUpdatePackageAsync(release, version);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries three sources in order: the package already marked ready, a file left in the updates
    /// folder, then a fresh download. A fresh download is checked by hash and then by signature.
    /// </summary>
    private async Task EnsureUpdatePackageAsync(HubReleaseDto release, string version)
    {
        if (updateDownloadInProgress)
            return;

        try
        {
            // The fast path re-marks the package ready without hashing it again; only the version
            // and the file's presence are checked.
            if (readyUpdatePath is { } path &&
                readyUpdateVersion == version &&
                File.Exists(path))
            {
                MarkUpdateReady(version);
                return;
            }

            // The target path depends only on the URL and version, so a file from an earlier
            // session is found again here.
            var target = BuildUpdateTargetPath(release, version);
            if (File.Exists(target))
            {
                // A leftover file with the right hash is accepted without a signature check at
                // this point; InstallPackageAsync checks the signature before anything is applied.
                // A mismatching file is deleted and downloaded again.
                var cached = await Sha256Async(target);
                if (cached.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    readyUpdatePath = target;
                    readyUpdateVersion = version;
                    readyUpdateDownloadUrl = release.DownloadUrl;
                    MarkUpdateReady(version);
                    return;
                }
                File.Delete(target);
            }

            updateDownloadInProgress = true;
            updateDownloadPercent = 0;
            try
            {
                SetProgress(0, $"Доступна версия {version} — скачивается...", true, true);
                await DownloadUpdateAsync(release.DownloadUrl, target);
                SetProgress(100, "Проверяем файл обновления...", true, false);
                var hash = await Sha256Async(target);
                if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(target);
                    SetProgress(0, "Файл обновления повреждён. Попробуем скачать позже.", false, false);
                    return;
                }
                SetProgress(100, "Проверяем подпись обновления...", true, false);
                if (!await VerifyUpdateSignatureAsync(target, release.DownloadUrl))
                {
                    RefuseUnsignedUpdate(target);
                    return;
                }
                readyUpdatePath = target;
                readyUpdateVersion = version;
                readyUpdateDownloadUrl = release.DownloadUrl;
                MarkUpdateReady(version);
            }
            finally
            {
                // Cleared on success, on a hash or signature refusal, and on any exception, so a
                // failed attempt never blocks later checks.
                updateDownloadInProgress = false;
            }
        }
        catch
        {
            // Download and file errors end up here only as a message; InstallAsync can retry the
            // whole sequence.
            SetProgress(0, $"Не удалось скачать версию {version} автоматически. Нажмите «Установить», чтобы повторить.", false, false);
        }
    }

    /// <summary>
    /// Fires Progress, then Ready, then Status, in that order.
    /// </summary>
    private void MarkUpdateReady(string version)
    {
        SetProgress(100, $"Версия {version} скачана и проверена. Установка займёт меньше минуты.", true, false);
        Ready?.Invoke(version);
        Status?.Invoke($"Обновление {version} готово к установке в один клик.");
    }

    /// <summary>
    /// Returns false when a download is running, when no newer release exists, or when the
    /// signature is refused. Returns true once the swap helper has started and app exit has been
    /// requested. A hash mismatch after downloading throws instead of returning.
    /// </summary>
    public async Task<bool> InstallAsync()
    {
        if (updateDownloadInProgress)
        {
            Status?.Invoke($"Обновление ещё скачивается ({updateDownloadPercent:0}%). Установка станет доступна после завершения.");
            return false;
        }
        if (readyUpdatePath is { } ready && readyUpdateVersion is { } readyVersion && readyUpdateDownloadUrl is { } url
            && File.Exists(ready))
        {
            return await InstallPackageAsync(ready, readyVersion, url);
        }
        // A release already stored by an earlier check is reused as is; the server is asked only
        // when no check has run yet.
        latestRelease ??= await GetLatestReleaseAsync();
        if (latestRelease is null)
        {
            SetProgress(0, "Обновлений пока нет.", false, false);
            return false;
        }

        var release = latestRelease;
        var version = DisplayVersion(release);
        var current = CurrentVersion();
        if (!IsNewerVersion(version, current))
        {
            SetProgress(0, $"Обновление не требуется: установлена версия {current}.", false, false);
            Status?.Invoke("LORSABEX уже обновлён.");
            return false;
        }

        var targetPath = BuildUpdateTargetPath(release, version);
        // Short-circuit: the file is hashed only when it exists, and a mismatching file is simply
        // downloaded over.
        var cached = File.Exists(targetPath)
            && (await Sha256Async(targetPath)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
        if (cached)
        {
            readyUpdatePath = targetPath;
            readyUpdateVersion = version;
            readyUpdateDownloadUrl = release.DownloadUrl;
            return await InstallPackageAsync(targetPath, version, release.DownloadUrl);
        }

        SetProgress(0, $"Скачиваем версию {version}...", true, true);
        // The flag makes CheckAsync and AutoCheckAsync stay away while this download runs.
        updateDownloadInProgress = true;
        try
        {
            await DownloadUpdateAsync(release.DownloadUrl, targetPath);
        }
        finally
        {
            updateDownloadInProgress = false;
        }

        SetProgress(100, "Проверяем файл обновления...", true, false);
        var hash = await Sha256Async(targetPath);
        if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            SetProgress(0, "Файл обновления повреждён.", false, false);
            // The mismatching file stays on disk; the next background attempt re-hashes it and
            // deletes it.
            throw new InvalidOperationException("Checksum обновления не совпадает. Установка остановлена.");
        }

        return await InstallPackageAsync(targetPath, version, release.DownloadUrl);
    }

    /// <summary>
    /// The signature is checked again on every install, so packages accepted by hash alone, from
    /// the cache or the ready state, are still verified before extraction.
    /// </summary>
    private async Task<bool> InstallPackageAsync(string packagePath, string version, string downloadUrl)
    {
        SetProgress(100, "Проверяем подпись обновления...", true, true);
        if (!await VerifyUpdateSignatureAsync(packagePath, downloadUrl))
        {
            RefuseUnsignedUpdate(packagePath);
            return false;
        }

        SetProgress(100, $"Версия {version} скачана. Распаковываем пакет...", true, true);
        var extracted = await ExtractToStagingAsync(packagePath, version);
        // Handles archives that wrap the build in one or more subfolders.
        var packageRoot = ResolvePackageRoot(extracted);

        // When ResolvePackageRoot found no executable it returns the staging folder itself, and
        // this search then fails with the exception below.
        var foundExe = FindFirstExecutable(packageRoot, HubExeName);
        if (foundExe is null)
            throw new InvalidOperationException("В пакете обновления не найден LorsaBex.Hub.WinUI.exe.");

        SetProgress(100, $"Версия {version} готова. Применяем обновление и перезапускаем...", true, false);
        LaunchSwapHelperAndExit(packageRoot, version);
        return true;
    }

    private static string BuildUpdateTargetPath(HubReleaseDto release, string version)
    {
        var updatesDir = Path.Combine(HubRoot, "updates");
        Directory.CreateDirectory(updatesDir);
        var fileName = GetReleaseFileName(release.DownloadUrl, version);
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".zip";
        var baseName = SafeFileName(Path.GetFileNameWithoutExtension(fileName), $"LorsaBexHub-{version}");
        return Path.Combine(updatesDir, baseName + extension);
    }

    /// <summary>
    /// Writes to a ".partial" file and renames it only after the length check, so the target path
    /// only ever holds a completely received body.
    /// </summary>
    private async Task DownloadUpdateAsync(string downloadUrl, string target)
    {
        var partial = target + ".partial";
        if (File.Exists(partial))
            File.Delete(partial);

        // Headers-only completion streams the body instead of buffering the whole package in
        // memory.
        using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        long downloadedBytes = 0;

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var destination = File.Create(partial))
        {
            // Progress is reported once per chunk read, up to 96 KiB each.
            var buffer = new byte[96 * 1024];
            while (true)
            {
                var read = await source.ReadAsync(buffer);
                if (read <= 0) break;

                await destination.WriteAsync(buffer.AsMemory(0, read));
                downloadedBytes += read;
                // With a known length, 3 MB received out of 12 MB reports 25%. Without a length,
                // only the received byte count is shown and the percent stays 0.
                if (totalBytes is > 0)
                {
                    var percent = Math.Clamp(downloadedBytes * 100d / totalBytes.Value, 0, 100);
                    updateDownloadPercent = percent;
                    SetProgress(percent, $"Скачивание обновления: {percent:0}% ({FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)})", true, true);
                }
                else
                {
                    SetProgress(0, $"Скачивание обновления: {FormatBytes(downloadedBytes)}", true, true);
                }
            }
        }

        // A truncated body can only be detected when the server sent a Content-Length.
        if (totalBytes is > 0 && downloadedBytes != totalBytes.Value)
        {
            File.Delete(partial);
            throw new InvalidOperationException($"Загрузка неполная: получено {FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)}. Повторите попытку.");
        }

        // File.Move does not overwrite by default, so an old target is removed first.
        if (File.Exists(target))
            File.Delete(target);
        File.Move(partial, target);
    }

    /// <summary>
    /// Hashes the package bytes and checks the raw digest against the signature text with
    /// ReleaseSignatureVerifier.VerifyHub. Each outcome is logged, and any exception counts as a
    /// refusal.
    /// </summary>
    private async Task<bool> VerifyUpdateSignatureAsync(string packagePath, string downloadUrl)
    {
        try
        {
            byte[] digest;
            // The digest is computed again from the file as raw bytes, not taken from the hex
            // string used for the checksum comparison.
            await using (var fs = File.OpenRead(packagePath))
            {
                digest = await SHA256.HashDataAsync(fs);
            }
            var signature = await FetchSignatureAsync(downloadUrl);
            if (signature is null)
            {
                LogUpdateSecurityEvent($"Update REFUSED: signature file missing or unreadable for {downloadUrl}.");
                return false;
            }

            if (!ReleaseSignatureVerifier.VerifyHub(digest, signature))
            {
                LogUpdateSecurityEvent($"Update REFUSED: ECDSA signature verification failed for {downloadUrl} (sha256={Convert.ToHexString(digest)}).");
                return false;
            }

            LogUpdateSecurityEvent($"Update signature OK for {downloadUrl} (sha256={Convert.ToHexString(digest)}).");
            return true;
        }
        catch (Exception ex)
        {
            LogUpdateSecurityEvent($"Update REFUSED: signature check error for {downloadUrl}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// At most two attempts with 15 seconds each. A 404 stops at once, while other HTTP errors and
    /// exceptions try again. An empty or whitespace body counts as no signature.
    /// </summary>
    private async Task<string?> FetchSignatureAsync(string downloadUrl)
    {
        var signatureUrl = BuildSignatureUrl(downloadUrl);
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var response = await http.GetAsync(signatureUrl, cts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    LogUpdateSecurityEvent($"Signature fetch failed: HTTP {(int)response.StatusCode} for {signatureUrl} (attempt {attempt}).");
                    if (response.StatusCode == HttpStatusCode.NotFound) return null;
                    continue;
                }

                var text = (await response.Content.ReadAsStringAsync(cts.Token)).Trim();
                return text.Length > 0 ? text : null;
            }
            catch (Exception ex)
            {
                LogUpdateSecurityEvent($"Signature fetch error for {signatureUrl} (attempt {attempt}): {ex.Message}");
            }
        }

        return null;
    }

    internal static string BuildSignatureUrl(string downloadUrl)
    {
        var queryIndex = downloadUrl.IndexOf('?');
        if (queryIndex >= 0)
        {
            var basePath = downloadUrl[..queryIndex];
            return basePath + ".sig" + downloadUrl[queryIndex..];
        }
        return downloadUrl + ".sig";
    }

    /// <summary>
    /// Deletes the package and clears the ready state, so the next install or check downloads again
    /// instead of reusing the refused file.
    /// </summary>
    private void RefuseUnsignedUpdate(string packagePath)
    {
        try
        {
            if (File.Exists(packagePath))
                File.Delete(packagePath);
        }
        catch (Exception ex)
        {
            LogUpdateSecurityEvent($"Failed to delete refused update package {packagePath}: {ex.Message}");
        }

        readyUpdatePath = null;
        readyUpdateVersion = null;
        readyUpdateDownloadUrl = null;
        SetProgress(0, "Обновление не прошло проверку подписи и было отклонено. Попробуем позже.", true, false);
        Status?.Invoke("Обновление не прошло проверку подписи и было отклонено. Попробуем позже.");
    }

    /// <summary>
    /// Each line starts with a round-trip ("O") local timestamp including the offset.
    /// </summary>
    internal static void LogUpdateSecurityEvent(string message)
    {
        try
        {
            Directory.CreateDirectory(HubRoot);
            var line = $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(HubRoot, "update-signature.log"), line);
        }
        catch
        {
            // Лог ошибок диагностики — ни при каких условиях не бросаем
            // исключений поверх проверки подписи.
        }
    }

    /// <summary>
    /// The folder name carries the version and a UTC stamp to the second, so a same-named folder is
    /// only removed when two extractions fall in the same second.
    /// </summary>
    private static async Task<string> ExtractToStagingAsync(string packagePath, string version)
    {
        Directory.CreateDirectory(HubRoot);
        // staging в %LOCALAPPDATA%\LorsaBex\staging-версия, а не %TEMP%.
        var staging = Path.Combine(
            HubRoot,
            $"staging-{SafeFileName(version, "update")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        if (Directory.Exists(staging))
            Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);

        // Extraction is synchronous, so it runs on the thread pool; overwriteFiles lets duplicate
        // entries replace earlier ones.
        await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, staging, overwriteFiles: true));
        return staging;
    }

    // Ищем LorsaBex.Hub.WinUI.exe в любом вложении.
    internal static string ResolvePackageRoot(string extractedDir)
    {
        // A top-level executable wins. Otherwise the first match in enumeration order is used, and
        // with no match the staging folder itself is returned.
        if (File.Exists(Path.Combine(extractedDir, HubExeName)))
            return extractedDir;
        var exe = Directory
            .EnumerateFiles(extractedDir, HubExeName, SearchOption.AllDirectories)
            .FirstOrDefault();
        return exe is not null ? Path.GetDirectoryName(exe)! : extractedDir;
    }

    /// <summary>
    /// Chooses the shallowest match by separator count, then the case-insensitive path order, so
    /// "a\x.exe" comes before "a\b\x.exe" and the choice is repeatable.
    /// </summary>
    internal static string? FindFirstExecutable(string root, string executableName) =>
        Directory.EnumerateFiles(root, executableName, SearchOption.AllDirectories)
            .OrderBy(path => path.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    // Пишет cmd-скрипт, который ждёт завершения текущего процесса, переносит
    // каталог current в previous-*, копирует пакет и перезапускает Hub;
    // при ошибке возвращает прежнюю версию и оставляет маркер неудачи.
    private void LaunchSwapHelperAndExit(string packageRoot, string version)
    {
        // The script polls this process id and starts copying only after the process is gone and
        // its files are released.
        var processId = Environment.ProcessId;
        // A millisecond stamp keeps script names apart; the script deletes itself at the end with
        // del "%~f0".
        var scriptPath = Path.Combine(HubRoot, $"apply-update-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.cmd");
        var installedExe = Path.Combine(CanonicalInstallDir, HubExeName);
        // The backup folder is named after the version being replaced, so a rollback target can be
        // told apart by its name.
        var previousDir = Path.Combine(HubRoot, $"previous-{SafeFileName(CurrentVersion(), "unknown")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        // Used only on the failure path when the install folder has no executable after the
        // rollback.
        var fallbackExe = Environment.ProcessPath ?? installedExe;
        var pendingStatePath = InstallStatePath + ".pending";

        // The new version is written to a pending file first. The script turns it into
        // install.json only after robocopy succeeds, so CurrentVersion never reports a version
        // that failed to copy.
        File.WriteAllText(
            pendingStatePath,
            JsonSerializer.Serialize(new InstallState(version, CanonicalInstallDir, DateTimeOffset.UtcNow), JsonOptions),
            new UTF8Encoding(false));

        // Waits once a second until the process exits, moves the install folder to the backup
        // (PREV=1 records that there is one) and copies the package. Robocopy exit codes of 8 or
        // more mean failure. On success the script commits the state, deletes the package folder
        // and every other previous-* folder, then starts the hub. On failure it removes the
        // partial copy, restores the backup, discards the pending state, writes the marker and
        // still starts an executable.
        var script = string.Join("\r\n", new[]
        {
            "@echo off",
            "setlocal",
            ":waitloop",
            $"tasklist /FI \"PID eq {processId}\" 2>nul | find \"{processId}\" >nul",
            "if not errorlevel 1 (",
            "    timeout /t 1 /nobreak >nul",
            "    goto waitloop",
            ")",
            "set PREV=0",
            $"if not exist \"{CanonicalInstallDir}\" goto :copynew",
            $"move /y \"{CanonicalInstallDir}\" \"{previousDir}\" >nul",
            "if errorlevel 1 goto :restoreold",
            "set PREV=1",
            ":copynew",
            $"robocopy \"{packageRoot}\" \"{CanonicalInstallDir}\" /E /NFL /NDL /NJH /NJS /NC /NS /R:3 /W:1 >nul",
            "if %errorlevel% GEQ 8 goto :undo",
            $"move /y \"{pendingStatePath}\" \"{InstallStatePath}\" >nul",
            $"rmdir /s /q \"{packageRoot}\" 2>nul",
            $"for /d %%D in (\"{HubRoot}\\previous-*\") do if /i not \"%%~fD\"==\"{previousDir}\" rmdir /s /q \"%%D\" 2>nul",
            $"if exist \"{installedExe}\" start \"\" \"{installedExe}\"",
            "goto :done",
            ":undo",
            $"if exist \"{CanonicalInstallDir}\" rmdir /s /q \"{CanonicalInstallDir}\"",
            $"if \"%PREV%\"==\"1\" move /y \"{previousDir}\" \"{CanonicalInstallDir}\" >nul",
            ":restoreold",
            $"del \"{pendingStatePath}\" 2>nul",
            $"echo {version}> \"{UpdateFailedMarkerPath}\"",
            $"if exist \"{installedExe}\" (",
            $"    start \"\" \"{installedExe}\"",
            ") else (",
            $"    if exist \"{fallbackExe}\" start \"\" \"{fallbackExe}\"",
            ")",
            ":done",
            "del \"%~f0\"",
        });
        File.WriteAllText(scriptPath, script, new UTF8Encoding(false));

        // Runs cmd without a window or shell so the script survives this process exiting.
        var psi = new ProcessStartInfo("cmd.exe", $"/c \"{scriptPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = HubRoot,
        };
        Process.Start(psi);

        Status?.Invoke($"Обновление {version} применяется. Программа перезапустится автоматически.");
        // The process has to exit before the script's wait loop lets the file swap begin.
        Application.Current.Exit();
    }

    /// <summary>
    /// Read-once notice: the marker is deleted as soon as it is read. Null means there was no
    /// failure or the marker could not be read.
    /// </summary>
    public static string? TakeUpdateFailureNotice()
    {
        try
        {
            if (!File.Exists(UpdateFailedMarkerPath)) return null;
            var version = File.ReadAllText(UpdateFailedMarkerPath).Trim();
            File.Delete(UpdateFailedMarkerPath);
            return string.IsNullOrWhiteSpace(version)
                ? "Обновление не удалось — работает прежняя версия."
                : $"Обновление до версии {version} не удалось — работает прежняя версия.";
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the newest previous-* folder whatever its age. Deletes older previous-* folders and
    /// any staging-* folder last written more than seven days ago. Failures are ignored, each
    /// folder on its own.
    /// </summary>
    public static void CleanupOldUpdateFolders()
    {
        try
        {
            if (!Directory.Exists(HubRoot)) return;
            var currentDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var cutoffUtc = DateTime.UtcNow.AddDays(-7);
            // Самый свежий каталог previous-* оставляем для отката; остальные
            // previous-* и staging-* старше недели удаляем.
            var staleDirs = Directory.EnumerateDirectories(HubRoot, "previous-*")
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .ToList()
                .Skip(1)
                .Concat(Directory.EnumerateDirectories(HubRoot, "staging-*"))
                .Where(path => Directory.GetLastWriteTimeUtc(path) < cutoffUtc);

            foreach (var path in staleDirs)
            {
                var normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Skips a folder when the running app's base directory starts with its path, such
                // as a hub running out of a previous-* backup after a rollback.
                if (currentDir.StartsWith(normalizedPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                try { Directory.Delete(path, recursive: true); }
                catch { }
            }
        }
        catch
        {
            // Очистка — второй уровень безопасности: никакого исключения.
        }
    }

    private void SetProgress(double percent, string message, bool visible, bool busy)
    {
        Progress?.Invoke(percent, message, visible, busy);
    }

    /// <summary>
    /// Takes the first run of two to four dotted numbers, so "v2.3.1-beta" gives "2.3.1"; "build 7"
    /// has no match and gives "0.0.0".
    /// </summary>
    internal static string DisplayVersion(HubReleaseDto release)
    {
        var raw = release.Version?.Trim() ?? string.Empty;
        var match = Regex.Match(raw, @"\d+(?:\.\d+){1,3}");
        return match.Success ? match.Value : "0.0.0";
    }

    /// <summary>
    /// An unparseable candidate is never newer, while an unparseable current version makes any
    /// parseable candidate newer. "2.3" against "2.3.0" normalizes both to 2.3.0 and is not newer.
    /// </summary>
    internal static bool IsNewerVersion(string candidate, string current)
    {
        if (!Version.TryParse(NormalizeVersion(candidate), out var left))
            return false;
        return !(Version.TryParse(NormalizeVersion(current), out var right) && left.CompareTo(right) <= 0);
    }

    private static string NormalizeVersion(string value)
    {
        // Accepts one to four numbers and pads to three parts, so "7" becomes "7.0.0". Numbers too
        // large for Int32 then fail parsing in IsNewerVersion.
        var match = Regex.Match(value?.Trim() ?? string.Empty, @"\d+(?:\.\d+){0,3}");
        var parts = (match.Success ? match.Value : "0.0.0").Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count < 3)
            parts.Add("0");
        return string.Join('.', parts.Take(4));
    }

    /// <summary>
    /// A fileName query value wins, with any directory part removed. Next comes the unescaped last
    /// path segment, and finally a version-based zip name. A relative URL always gets that default.
    /// </summary>
    internal static string GetReleaseFileName(string downloadUrl, string version)
    {
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri))
        {
            var query = GetQueryValue(uri.Query, "fileName");
            if (!string.IsNullOrWhiteSpace(query))
                return Path.GetFileName(query);

            var tail = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(tail))
                return Uri.UnescapeDataString(tail);
        }

        return $"LorsaBexHub-{version}.zip";
    }

    /// <summary>
    /// Returns the first pair whose key matches case-insensitively. A '+' becomes a space before
    /// unescaping, and a pair without '=' is skipped.
    /// </summary>
    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(parts[1].Replace("+", " "));
        }
        return null;
    }

    /// <summary>
    /// Invalid file-name characters are replaced with '-', so "1.2/3" gives "1.2-3" on Windows;
    /// null or whitespace input gives the fallback.
    /// </summary>
    internal static string SafeFileName(string value, string fallback)
    {
        var safe = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '-');
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe;
    }

    /// <summary>
    /// Returns uppercase hex; every comparison with release hashes ignores case.
    /// </summary>
    internal static async Task<string> Sha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Divides by 1024 while the unit can grow, up to GB, and keeps one optional decimal: 1536
    /// gives "1.5 KB", and 5 TB shows as "5120 GB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.#} {units[index]}";
    }
}
