using System.Diagnostics;
using Android.Runtime;
using LorsaBex.Hub.Pages;
using PhoneHost;
using Xunit;
using Xunit.Sdk;

// MAUI keeps its state per process (IPlatformApplication.Current, Application.Current, the
// Essentials implementations, the app's static flags), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorsaBex.Hub.Tests;

[CollectionDefinition("phone")]
public sealed class PhoneCollection : ICollectionFixture<HubServerProcess>;

/// <summary>
/// One run of the phone app, started as stubs/PhoneHost's Program.cs starts it (MainApplication
/// → MauiProgram.CreateMauiApp, window created, App.OnStart) on the calling thread, which becomes
/// the phone's main thread. The screen is read and touched through the host's HostScreen.
/// A run keeps its files (token, preferences, cache) in DataDir, so a second run on the same
/// folder is the app started again on the same phone.
/// </summary>
public sealed class Phone : IDisposable
{
    /// <summary>The latest hub-android release in the server stand-in's data: at this version no update is offered.</summary>
    public const string LatestVersion = "1.1.0";

    readonly List<Exception> unhandled = [];
    readonly bool ownsDataDir;

    public HostPlatform Platform { get; }
    public HostScreen Screen { get; }
    public string DataDir { get; }

    public Phone(string apiUrl, string? dataDir = null, string version = LatestVersion)
    {
        // SessionState reads the API address when the app's container first builds it.
        Environment.SetEnvironmentVariable("MELVIVIK_HUB_API_URL", apiUrl);
        HubState.Period = "7d";
        HubState.ForceNetworkOnce = false;
        BottomSheet.Reset();
        HostOutput.Writer = TextWriter.Null;
        ownsDataDir = dataDir == null;
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "phone-tests-" + Guid.NewGuid().ToString("N"));
        Platform = HostPlatform.Install(HostEssentials.Create(DataDir, version, "lorsabex.hub", "LorsaBex.Hub"));
        Platform.Loop.Unhandled = unhandled.Add;
        var app = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
        app.OnCreate();
        Platform.Start(app.Services, app.Application);
        Screen = new HostScreen(Platform);
    }

    /// <summary>Runs the main thread until nothing has happened for quietMs (at most maxMs); gives the screen.</summary>
    public string Settle(int quietMs = 250, int maxMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        var lastWork = 0L;
        while (clock.ElapsedMilliseconds < maxMs)
        {
            if (Platform.Loop.RunOne(TimeSpan.FromMilliseconds(10), out var tick))
            {
                if (!tick) lastWork = clock.ElapsedMilliseconds;
                continue;
            }
            Platform.UpdateShownPages();
            if ((Platform.Loop.PendingOperations == 0 || Platform.Dialog != null)
                && clock.ElapsedMilliseconds - lastWork >= quietMs)
                break;
        }
        return Render();
    }

    /// <summary>
    /// Runs the main thread until the screen shows every text (fails with the screen after maxMs),
    /// then until the app settles, so that a page still reloading (as on appearing) has rendered
    /// before the next command acts; gives the settled screen.
    /// </summary>
    public string WaitFor(params string[] texts)
    {
        WaitUntil(s => texts.All(s.Contains), string.Join(" + ", texts));
        return Settle();
    }

    public string WaitUntil(Func<string, bool> done, string what, int maxMs = 20000)
    {
        var clock = Stopwatch.StartNew();
        string screen;
        while (!done(screen = Render()))
        {
            if (clock.ElapsedMilliseconds > maxMs)
                throw new XunitException($"Waited {maxMs} ms for {what}; the screen shows:\n{screen}"
                    + string.Concat(unhandled.Select(e => "\nunhandled: " + e)));
            while (Platform.Loop.RunOne(TimeSpan.FromMilliseconds(10), out _)) { }
            Platform.UpdateShownPages();
        }
        return screen;
    }

    /// <summary>
    /// A host command (tap, type, tab, back…) on the screen as it is now; then the app runs until
    /// the screen shows every expected text, or until it settles when none is given.
    /// </summary>
    public string Do(string command, params string[] expect)
    {
        Render();
        Screen.Execute(command);
        return expect.Length > 0 ? WaitFor(expect) : Settle();
    }

    public string Render()
    {
        Platform.UpdateShownPages();
        return Screen.Render();
    }

    /// <summary>Signs in on the login screen and waits for the hub's tabs.</summary>
    public Phone SignIn(Owner owner)
    {
        WaitFor("Вход в аккаунт");
        Do("type E-mail " + owner.Email);
        Do("type Пароль " + owner.Password);
        Do("tap Войти", "tabs: 1.Главная*", "Данные обновлены.");
        return this;
    }

    public void Dispose()
    {
        if (ownsDataDir)
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}
