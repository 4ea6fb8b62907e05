// Android host stand-in: what the phone's system gives the app through MAUI Essentials —
// Preferences and SecureStorage (kept as JSON files in the host's data folder, SecureStorage
// without the Keystore encryption), Connectivity (Internet, switched by the `offline`/`online`
// commands; offline, the app's HTTP requests fail as with no network), AppInfo (package name and
// version), Launcher (prints what the app asks the system to open) and FileSystem (app data and
// cache folders under the data folder).
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace PhoneHost;

/// <summary>A JSON object kept in a file, saved after each change.</summary>
sealed class JsonFileStore(string path)
{
    readonly object gate = new();
    JsonObject? data;

    JsonObject Data => data ??= File.Exists(path)
        ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
        : new JsonObject();

    public T Read<T>(Func<JsonObject, T> read) { lock (gate) return read(Data); }

    public void Change(Action<JsonObject> change)
    {
        lock (gate)
        {
            change(Data);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, Data.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

public sealed class HostPreferences(string path) : IPreferences
{
    readonly JsonFileStore store = new(path);

    static string Group(string? sharedName) => string.IsNullOrEmpty(sharedName) ? "default" : sharedName;

    public bool ContainsKey(string key, string? sharedName) =>
        store.Read(d => (d[Group(sharedName)] as JsonObject)?.ContainsKey(key) == true);

    public void Remove(string key, string? sharedName) =>
        store.Change(d => (d[Group(sharedName)] as JsonObject)?.Remove(key));

    public void Clear(string? sharedName) => store.Change(d => d.Remove(Group(sharedName)));

    public void Set<T>(string key, T value, string? sharedName) => store.Change(d =>
    {
        var group = d[Group(sharedName)] as JsonObject ?? new JsonObject();
        d[Group(sharedName)] = group;
        // Android keeps a null string as a removed key.
        if (value == null) group.Remove(key);
        else group[key] = JsonSerializer.SerializeToNode(value);
    });

    public T Get<T>(string key, T defaultValue, string? sharedName) => store.Read(d =>
    {
        var node = (d[Group(sharedName)] as JsonObject)?[key];
        if (node == null) return defaultValue;
        try { return node.Deserialize<T>() ?? defaultValue; }
        catch (JsonException) { return defaultValue; }
    });
}

public sealed class HostSecureStorage(string path) : ISecureStorage
{
    readonly JsonFileStore store = new(path);

    public Task<string?> GetAsync(string key) => Task.FromResult(store.Read(d => d[key]?.GetValue<string>()));

    public Task SetAsync(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        store.Change(d => d[key] = value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var removed = false;
        store.Change(d => removed = d.Remove(key));
        return removed;
    }

    public void RemoveAll() => store.Change(d => d.Clear());
}

public sealed class HostConnectivity : IConnectivity
{
    bool online = true;

    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        online ? [ConnectionProfile.WiFi] : [];

    public NetworkAccess NetworkAccess => online ? NetworkAccess.Internet : NetworkAccess.None;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    /// <summary>Switches the network on or off and tells the app, as Android's network callback does.</summary>
    public void SetOnline(bool value)
    {
        if (online == value) return;
        online = value;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

/// <summary>The app's HTTP route (HttpClient.DefaultProxy): offline, every request goes to a closed port and fails.</summary>
sealed class HostNetworkRoute(HostConnectivity connectivity) : IWebProxy
{
    static readonly Uri Nowhere = new("http://127.0.0.1:9");
    public ICredentials? Credentials { get; set; }
    public Uri GetProxy(Uri destination) => Nowhere;
    public bool IsBypassed(Uri host) => connectivity.NetworkAccess == NetworkAccess.Internet;
}

public sealed class HostAppInfo(string packageName, string name, string version) : IAppInfo
{
    public string PackageName => packageName;
    public string Name => name;
    public string VersionString => version;
    public Version Version => Version.TryParse(version, out var v) ? v : new Version(0, 0);
    public string BuildString => Version.Build >= 0 ? Version.Build.ToString() : "0";
    public void ShowSettingsUI() => HostOutput.Line($"[system] app settings of {packageName}");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

public sealed class HostLauncher : ILauncher
{
    /// <summary>Everything the app asked the system to open, in order (URIs and file paths).</summary>
    public List<string> Opened { get; } = [];

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri) => Open(uri.ToString());

    public Task<bool> OpenAsync(OpenFileRequest request) =>
        Open($"file {request.File?.FullPath} ({request.File?.ContentType}) \"{request.Title}\"");

    public Task<bool> TryOpenAsync(Uri uri) => Open(uri.ToString());

    Task<bool> Open(string what)
    {
        Opened.Add(what);
        HostOutput.Line($"[launcher] open {what}");
        return Task.FromResult(true);
    }
}

public sealed class HostFileSystem(string dataDir) : IFileSystem
{
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "files")).FullName;
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;

    // The app package's assets: files copied beside the app's assemblies.
    static string PackageFile(string filename) => Path.Combine(AppContext.BaseDirectory, filename);

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(PackageFile(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackageFile(filename)));
}

/// <summary>Where the host writes its own lines (screen dumps, system events).</summary>
public static class HostOutput
{
    public static TextWriter Writer { get; set; } = Console.Out;
    public static void Line(string text) => Writer.WriteLine(text);
}

/// <summary>The Essentials implementations one host run gives the app.</summary>
public sealed class HostEssentials
{
    public required string DataDir { get; init; }
    public required HostPreferences Preferences { get; init; }
    public required HostSecureStorage SecureStorage { get; init; }
    public required HostConnectivity Connectivity { get; init; }
    public required HostAppInfo AppInfo { get; init; }
    public required HostLauncher Launcher { get; init; }
    public required HostFileSystem FileSystem { get; init; }

    public static HostEssentials Create(string dataDir, string version, string packageName, string appName)
    {
        dataDir = Directory.CreateDirectory(dataDir).FullName;
        return new HostEssentials
        {
            DataDir = dataDir,
            Preferences = new HostPreferences(Path.Combine(dataDir, "preferences.json")),
            SecureStorage = new HostSecureStorage(Path.Combine(dataDir, "securestorage.json")),
            Connectivity = new HostConnectivity(),
            AppInfo = new HostAppInfo(packageName, appName, version),
            Launcher = new HostLauncher(),
            FileSystem = new HostFileSystem(dataDir),
        };
    }

    /// <summary>
    /// On net10.0 MAUI takes platform implementations only through internal static setters, so
    /// they are called by reflection.
    /// </summary>
    public void Install(HostLoop loop)
    {
        SetStatic(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        SetStatic(typeof(Microsoft.Maui.Storage.SecureStorage), "SetDefault", SecureStorage);
        SetStatic(typeof(Microsoft.Maui.Networking.Connectivity), "SetCurrent", Connectivity);
        SetStatic(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", AppInfo);
        SetStatic(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
        SetStatic(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", FileSystem);
        HttpClient.DefaultProxy = new HostNetworkRoute(Connectivity);
        SetStatic(typeof(MainThread), "SetCustomImplementation",
            new Func<bool>(() => loop.IsOnLoop), new Action<Action>(a => loop.Enqueue(a)));
    }

    static void SetStatic(Type type, string method, params object[] args)
    {
        var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, method);
        m.Invoke(null, args);
    }
}
