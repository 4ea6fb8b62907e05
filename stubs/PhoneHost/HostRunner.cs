// Android host stand-in: the phone's run — options, platform set-up, app start, and the loop that
// shows the screen whenever the app settles and feeds it the commands read from standard input.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace PhoneHost;

public sealed class HostOptions
{
    public string DataDir { get; set; } = Path.Combine(Path.GetTempPath(), "phonehost");
    public string Version { get; set; } = "1.0.0";
    public string? PackageName { get; set; }
    public string? ApiUrl { get; set; }
    /// <summary>Package names installed on the device besides the app (Android's package manager).</summary>
    public List<string> Installed { get; } = [];
    /// <summary>How long the main thread must stay idle before the screen is shown.</summary>
    public int QuietMs { get; set; } = 300;
    /// <summary>The longest a command waits for the app to settle.</summary>
    public int MaxWaitMs { get; set; } = 15000;

    public static HostOptions Parse(string[] args)
    {
        var o = new HostOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i])
            {
                case "--data-dir": o.DataDir = Next(); break;
                case "--version": o.Version = Next(); break;
                case "--package": o.PackageName = Next(); break;
                case "--api": o.ApiUrl = Next(); break;
                case "--installed": o.Installed.AddRange(Next().Split(',', StringSplitOptions.RemoveEmptyEntries)); break;
                case "--quiet-ms": o.QuietMs = int.Parse(Next()); break;
                case "--max-wait-ms": o.MaxWaitMs = int.Parse(Next()); break;
                default: throw new ArgumentException($"unknown option {args[i]}; options: --data-dir DIR --version V --package ID --api URL --installed PKG[,PKG] --quiet-ms N --max-wait-ms N");
            }
        }
        return o;
    }
}

public static class HostRunner
{
    /// <summary>
    /// Sets up the platform, starts the app through <paramref name="start"/> (which creates the
    /// Android application object and returns its services and MAUI application), then runs the
    /// screen and command loop until input ends or `quit`.
    /// </summary>
    public static int Run(HostOptions options, TextReader input, Func<(IServiceProvider Services, IApplication Application)> start)
    {
        if (options.ApiUrl != null)
            Environment.SetEnvironmentVariable("MELVIVIK_HUB_API_URL", options.ApiUrl);
        var appName = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
        var essentials = HostEssentials.Create(options.DataDir, options.Version,
            options.PackageName ?? "lorsabex.hub", appName);
        var platform = HostPlatform.Install(essentials);
        lock (Android.Content.PM.PackageManager.InstalledPackages)
            Android.Content.PM.PackageManager.InstalledPackages.AddRange(options.Installed);
        platform.Loop.Unhandled = e => HostOutput.Line($"[app] unhandled exception: {e}");
        HostOutput.Line($"[system] data {essentials.DataDir}, version {options.Version}, " +
            $"MELVIVIK_HUB_API_URL={Environment.GetEnvironmentVariable("MELVIVIK_HUB_API_URL") ?? "(unset)"}");

        var (services, application) = start();
        platform.Start(services, application);
        var screen = new HostScreen(platform);

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (input.ReadLine() is { } line) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true, Name = "stdin" }.Start();

        var clock = Stopwatch.StartNew();
        long lastWork = 0, commandAt = 0, waitUntil = 0;
        bool dirty = true, mustPrint = true;
        string? printed = null;
        var started = 0;
        while (true)
        {
            if (platform.Loop.RunOne(TimeSpan.FromMilliseconds(20), out var tick))
            {
                if (!tick) lastWork = clock.ElapsedMilliseconds;
                dirty = true;
                continue;
            }
            platform.UpdateShownPages();
            var now = clock.ElapsedMilliseconds;
            var settled = (platform.Loop.PendingOperations == 0 || platform.Dialog != null) && now - lastWork >= options.QuietMs;
            if ((!settled && now - commandAt < options.MaxWaitMs) || now < waitUntil)
                continue;
            // What the app asked the system to start (Context.StartActivity) since the last look.
            lock (Android.Content.Context.StartedActivities)
                for (; started < Android.Content.Context.StartedActivities.Count; started++)
                    HostOutput.Line($"[system] start {Android.Content.Context.StartedActivities[started].Package} ({Android.Content.Context.StartedActivities[started].Flags})");
            if (dirty || mustPrint)
            {
                var text = screen.Render();
                if (mustPrint || text != printed)
                    HostOutput.Writer.Write(text);
                HostOutput.Writer.Flush();
                printed = text;
                dirty = mustPrint = false;
            }
            if (!commands.TryTake(out var command, 50))
            {
                if (commands.IsCompleted) break;
                continue;
            }
            HostOutput.Line($"> {command}");
            commandAt = lastWork = clock.ElapsedMilliseconds;
            mustPrint = true;
            var parts = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts is ["wait", var ms] && int.TryParse(ms, out var wait))
            {
                waitUntil = commandAt + wait;
                continue;
            }
            try
            {
                if (!screen.Execute(command)) break;
            }
            catch (Exception e)
            {
                HostOutput.Line($"[app] exception: {(e is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : e)}");
            }
        }
        HostOutput.Writer.Flush();
        return 0;
    }
}
