using LorsaBex.Hub.Tests;
using Xunit;

namespace LorsaBex.Hub.WinUI.Tests;

[Collection("hub server")]
public sealed class HubSelfUpdaterTests
{
    const string Refused = "Обновление не прошло проверку подписи и было отклонено. Попробуем позже.";
    readonly HubServerProcess server;
    readonly HubSelfUpdater updater;
    readonly List<string> progress = [];

    public HubSelfUpdaterTests(HubServerProcess server)
    {
        this.server = server;
        TestEnvironment.Reset(server);
        // As MainWindow.Updates builds it.
        updater = new HubSelfUpdater(new HubApi().ApiBase);
        updater.Progress = (_, message, _, _) => { lock (progress) progress.Add(message); };
    }

    static string Package => TestEnvironment.LocalAppData("LorsaBex", "updates", "LorsaBexHub-win-1.1.0.zip");

    string Last { get { lock (progress) return progress[^1]; } }

    /// <summary>
    /// No release on the channel, and a release no newer than the installed version (install.json
    /// wins over the assembly's 1.0.0, as after a swap): nothing is downloaded.
    /// </summary>
    [Theory]
    [InlineData("""{ "hub": {}, "launcher": {} }""", null, "Установлена версия 1.0.0 — обновлений на сервере нет.")]
    [InlineData(TestEnvironment.DefaultReleases, "1.1.0", "Установлена актуальная версия 1.1.0.")]
    public async Task Check_WithNothingNewer_DownloadsNothing(string releases, string? installed, string expected)
    {
        File.WriteAllText(Path.Combine(server.DataDir, "releases.json"), releases);
        if (installed is not null)
        {
            Directory.CreateDirectory(TestEnvironment.LocalAppData("LorsaBex"));
            File.WriteAllText(TestEnvironment.LocalAppData("LorsaBex", "install.json"),
                $$"""{"version":"{{installed}}","installPath":"x","updatedAtUtc":"2025-01-01T00:00:00Z"}""");
        }

        Assert.Equal(expected, await updater.CheckAsync());
        Assert.False(Directory.Exists(TestEnvironment.LocalAppData("LorsaBex", "updates")));
    }

    /// <summary>"Проверить обновления": a newer release downloads in the background, then is marked ready.</summary>
    [Fact]
    public async Task Check_WithNewerRelease_DownloadsInBackgroundAndMarksItReady()
    {
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        updater.Ready = version => ready.TrySetResult(version);

        Assert.Equal("Найдена версия 1.1.0. Скачивание идёт в фоне.", await updater.CheckAsync());
        Assert.Equal("1.1.0", await ready.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        lock (progress) Assert.Contains(progress, m => m.StartsWith("Скачивание обновления: 100%"));
        Assert.True(File.Exists(Package));
    }

    /// <summary>The package changes on its way to disk: its SHA-256 no longer fits the release.</summary>
    [Fact]
    public async Task Download_WithWrongChecksum_IsDeleted()
    {
        updater.Progress += (_, message, _, _) => { if (message == "Проверяем файл обновления...") File.AppendAllText(Package, "x"); };
        await updater.AutoCheckAsync();

        Assert.Equal("Файл обновления повреждён. Попробуем скачать позже.", Last);
        Assert.False(File.Exists(Package));
        Assert.Null(updater.ReadyVersion);
    }

    /// <summary>The release is withdrawn before its signature is fetched, so the .sig answers 404.</summary>
    [Fact]
    public async Task Download_WithoutSignature_IsRefusedAndDeleted()
    {
        updater.Progress += (_, message, _, _) =>
        {
            if (message == "Проверяем подпись обновления...")
                File.WriteAllText(Path.Combine(server.DataDir, "releases.json"), """{ "hub": {}, "launcher": {} }""");
        };
        await updater.AutoCheckAsync();

        Assert.Equal(Refused, Last);
        Assert.False(File.Exists(Package));
        Assert.Null(updater.ReadyVersion);
    }

    /// <summary>"Установить": a ready package changed since its download fails the signature checked again.</summary>
    [Fact]
    public async Task Install_OfAReadyPackageChangedSince_IsRefusedAndDeleted()
    {
        await updater.AutoCheckAsync();
        Assert.Equal("1.1.0", updater.ReadyVersion);
        File.AppendAllText(Package, "x");

        Assert.False(await updater.InstallAsync());
        Assert.Equal(Refused, Last);
        Assert.False(File.Exists(Package));
    }

    /// <summary>
    /// The release's version is its first dotted number, padded to three parts and compared as
    /// numbers; none at all never counts as newer, an unreadable current version always does.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("v1.1-beta", "1.1.0", false)]
    [InlineData("latest", "0.0.1", false)]
    [InlineData("1.0.1", "dev", true)]
    public void ReleaseVersion_IsNewerThanCurrent(string release, string current, bool newer) =>
        Assert.Equal(newer, HubSelfUpdater.IsNewerVersion(
            HubSelfUpdater.DisplayVersion(new HubReleaseDto(release, "http://127.0.0.1/x.zip", "", null, null)), current));
}
