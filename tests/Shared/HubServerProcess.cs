// Test fixture shared by the test projects: runs the hub server stand-in (stubs/HubServer, built
// beside the tests through a ProjectReference) on a free loopback port, with its own copy of the
// stand-in's Data folder that a test may edit (the server re-reads it on every request).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorsaBex.Hub.Tests;

/// <summary>
/// Starts the server in the constructor, which blocks until the server answers HTTP. Dispose kills
/// the process tree and deletes this instance's data folder.
/// </summary>
public sealed class HubServerProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();

    public string BaseUrl { get; }
    public string DataDir { get; }

    public HubServerProcess()
    {
        // The test assembly sits in <project>/bin/<Configuration>/<tfm>/; the server was built with
        // the same configuration into stubs/HubServer/bin/<Configuration>/net10.0/.
        var testDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // The test binaries' parent folder is the build configuration, so bin/Debug/net10.0 yields
        // "Debug" and the server is looked for in its own Debug output.
        var configuration = testDir.Parent!.Name;
        var root = testDir;
        // Walks up from the test folder until one contains stubs/HubServer/HubServer.csproj.
        // Reaching the filesystem root gives null.
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "stubs", "HubServer", "HubServer.csproj")))
            root = root.Parent;
        if (root is null) throw new InvalidOperationException("Repository root (stubs/HubServer) not found above " + testDir.FullName);
        var serverDir = Path.Combine(root.FullName, "stubs", "HubServer", "bin", configuration, "net10.0");
        var dll = Path.Combine(serverDir, "HubServer.dll");
        if (!File.Exists(dll)) throw new InvalidOperationException("Hub server stand-in not built: " + dll);

        // A fresh temporary copy for each fixture, so tests that rewrite releases.json or
        // sources.json never touch the build output.
        DataDir = Path.Combine(Path.GetTempPath(), "hubserver-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        foreach (var file in Directory.GetFiles(Path.Combine(serverDir, "Data")))
            File.Copy(file, Path.Combine(DataDir, Path.GetFileName(file)));

        // Port 0 lets the operating system pick a free loopback port. The listener is stopped at
        // once so the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise "dotnet"
        // is resolved from PATH.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = serverDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each item as one argument, so paths containing spaces stay whole.
        foreach (var arg in new[] { dll, "--port", port.ToString(), "--data", DataDir })
            psi.ArgumentList.Add(arg);
        process = Process.Start(psi)!;
        // These callbacks run on pool threads, so they append under the same lock that Output
        // reads.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // Reading starts only after the handlers are attached; the redirected pipes keep being
        // drained.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            WaitUntilAnswering();
        }
        catch
        {
            // A constructor that throws yields no instance for the test framework to dispose, so
            // the process and data folder are cleaned up here before rethrowing.
            Dispose();
            throw;
        }
    }

    /// <summary>Any HTTP answer means the server listens; gives up after 60 s.</summary>
    void WaitUntilAnswering()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            if (process.HasExited)
                throw new InvalidOperationException("Hub server stand-in exited: " + Output);
            try
            {
                // Any status code, even 404, proves the server is listening.
                using var _ = http.GetAsync(BaseUrl + "/").GetAwaiter().GetResult();
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && DateTime.UtcNow < deadline)
            {
                // Only connection failures and timeouts before the deadline are retried. After the
                // deadline the exception propagates out of the loop.
                Thread.Sleep(100);
            }
        }
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>Sets fields of one IXROTO or PLUMBER account (by login) in this server's sources.json until disposed.</summary>
    public IDisposable SetSource(string login, params (string Field, string Value)[] fields)
    {
        var path = Path.Combine(DataDir, "sources.json");
        var saved = File.ReadAllText(path);
        var root = JsonNode.Parse(saved, documentOptions: new() { CommentHandling = JsonCommentHandling.Skip })!;
        // Searches both the ixroto and plumber arrays, matching "email" or, where that is absent,
        // "userName". Single throws if no account or more than one matches.
        var account = root["ixroto"]!.AsArray().Concat(root["plumber"]!.AsArray())
            .Single(a => (string?)(a!["email"] ?? a["userName"]) == login)!;
        foreach (var (field, value) in fields) account[field] = value;
        File.WriteAllText(path, root.ToJsonString());
        // Restore writes back the saved original text, including any comments that the rewrite
        // above dropped.
        return new Restore(() => File.WriteAllText(path, saved));
    }

    public sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree, then waits up to 10 seconds for it to exit.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10_000);
            }
        }
        catch (InvalidOperationException) { }
        process.Dispose();
        // An IOException is ignored, so a file still held open does not fail disposal.
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
