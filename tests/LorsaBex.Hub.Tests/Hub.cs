using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace LorsaBex.Hub.Tests;

/// <summary>An owner's account made straight through the server's API, for arranging a test.</summary>
public sealed record Owner(string Name, string Email, string Password, string Token);

/// <summary>Arranges accounts and businesses through the server stand-in's API.</summary>
public static class Hub
{
    /// <summary>
    /// One client is shared by all calls; a stalled server fails a call after 20 seconds.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static Owner NewOwner(HubServerProcess server, string name = "Тест Владелец")
    {
        // A fresh GUID keeps each registration's email unique, so repeated runs against one server
        // do not collide.
        var email = $"owner-{Guid.NewGuid():N}@test.example";
        var auth = Send(server, HttpMethod.Post, "/api/hub/auth/register", null,
            new { ownerName = name, email, password = "Secret-123" });
        return new Owner(name, email, "Secret-123", auth.GetProperty("accessToken").GetString()!);
    }

    /// <summary>A business, linked to a source account when source is "ixroto" or "plumber".</summary>
    public static Guid AddBusiness(HubServerProcess server, Owner owner, string name, string type,
        string? source = null, string? login = null, string? password = null)
    {
        var id = Send(server, HttpMethod.Post, "/api/hub/businesses", owner, new { name, type }).GetProperty("id").GetGuid();
        // Any other source value, null included, leaves the business created but unlinked.
        if (source == "ixroto")
            Send(server, HttpMethod.Post, $"/api/hub/businesses/{id}/link/ixroto", owner, new { ownerEmail = login, password });
        else if (source == "plumber")
            Send(server, HttpMethod.Post, $"/api/hub/businesses/{id}/link/plumber", owner, new { userName = login, password });
        return id;
    }

    public static JsonElement Get(HubServerProcess server, Owner owner, string path) => Send(server, HttpMethod.Get, path, owner, null);

    static JsonElement Send(HubServerProcess server, HttpMethod method, string path, Owner? owner, object? body)
    {
        using var request = new HttpRequestMessage(method, server.BaseUrl + path);
        if (owner != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", owner.Token);
        if (body != null) request.Content = JsonContent.Create(body);
        // The call is synchronous, so arranging code stays outside async test flow.
        using var response = Http.Send(request);
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{method} {path}: {(int)response.StatusCode} {text}");
        // Clone gives an element that stands apart from the parsed document.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Makes every API call of the server answer 500 (its data file unreadable) until disposed.</summary>
    public static IDisposable Down(HubServerProcess server, string file = "sources.json")
    {
        var path = Path.Combine(server.DataDir, file);
        // The file must already exist, since its text is read before being overwritten; disposal
        // writes that saved text back.
        var saved = File.ReadAllText(path);
        File.WriteAllText(path, "{ broken");
        return new HubServerProcess.Restore(() => File.WriteAllText(path, saved));
    }

    /// <summary>A server on a free port of 127.0.0.1 that answers every request 200 with a body that is not JSON, until disposed.</summary>
    public static IDisposable Garbled(out string url)
    {
        // Binding to port 0 lets the system pick a free port, which is read and then handed to the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener { Prefixes = { url + "/" } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The body claims to be JSON yet cannot be parsed, so a client gets a 200 it
                // cannot read.
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync("{ broken"u8.ToArray());
                context.Response.Close();
            }
        });
        return new HubServerProcess.Restore(listener.Close);
    }

    /// <summary>Replaces a data file (e.g. releases.json) until disposed.</summary>
    public static IDisposable With(HubServerProcess server, string file, string content)
    {
        var path = Path.Combine(server.DataDir, file);
        var saved = File.ReadAllText(path);
        File.WriteAllText(path, content);
        return new HubServerProcess.Restore(() => File.WriteAllText(path, saved));
    }
}
