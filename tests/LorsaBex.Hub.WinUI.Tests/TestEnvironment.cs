using System.Runtime.CompilerServices;
using LorsaBex.Hub.Tests;
using Xunit;

// One server stand-in, the process-wide environment variables and one local-app-data folder are
// shared by all tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorsaBex.Hub.WinUI.Tests;

/// <summary>
/// The program keeps its files under LocalApplicationData, read once per process into static
/// fields. Off Windows that folder is $XDG_DATA_HOME, set here to a folder of this run before any
/// program type is touched.
/// </summary>
static class TestEnvironment
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "lorsabex-winui-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    public static string LocalAppData(params string[] parts) =>
        Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), .. parts]);

    /// <summary>Points the program at the server and removes what earlier tests left in its folders.</summary>
    public static void Reset(HubServerProcess server, string releasesJson = DefaultReleases)
    {
        // On Windows the folder cannot be redirected; never delete a real installation.
        if (!LocalAppData().StartsWith(Root, StringComparison.Ordinal))
            throw new InvalidOperationException("LocalApplicationData is not redirected (Windows): these tests run off Windows only.");
        Environment.SetEnvironmentVariable("MELVIVIK_HUB_API_URL", server.BaseUrl);
        Environment.SetEnvironmentVariable("IXROTO_API_URL", server.BaseUrl);
        foreach (var dir in new[] { "LorsaBex", "IXROTO" })
            if (Directory.Exists(LocalAppData(dir))) Directory.Delete(LocalAppData(dir), true);
        File.WriteAllText(Path.Combine(server.DataDir, "releases.json"), releasesJson);
    }

    public const string DefaultReleases = """
        { "hub": { "hub-win": { "version": "1.1.0", "publishedDaysAgo": 1 } },
          "launcher": { "stable": { "version": "2.4.1", "publishedDaysAgo": 1 } } }
        """;
}

[CollectionDefinition("hub server")]
public sealed class HubServerCollection : ICollectionFixture<HubServerProcess>;
