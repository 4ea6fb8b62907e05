/*
 * Fetches the latest release of the hub and IXROTO channels from the test server, hashes the
 * downloaded package with SHA-256 and reads the detached signature at its URL plus ".sig". It then
 * checks that each signature verifies against its own product's key only.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LorsaBex.Hub.Tests;
using Xunit;

namespace LorsaBex.Hub.WinUI.Tests;

[Collection("hub server")]
public sealed class ReleaseSignatureVerifierTests(HubServerProcess server)
{
    /// <summary>The stand-in's hub packages pass only the hub key, IXROTO's only IXROTO's.</summary>
    [Theory]
    [InlineData("/api/hub/releases/latest?channel=hub-win", true)]
    [InlineData("/api/launcher/releases/latest?channel=stable", false)]
    public async Task Signature_FitsOnlyItsOwnKey(string latest, bool hub)
    {
        TestEnvironment.Reset(server);
        using var http = new HttpClient();
        var release = (await http.GetFromJsonAsync<HubReleaseDto>(server.BaseUrl + latest, JsonSerializerOptions.Web))!;
        var digest = SHA256.HashData(await http.GetByteArrayAsync(release.DownloadUrl));
        var signature = await http.GetStringAsync(release.DownloadUrl + ".sig");

        // Comparing both results as a pair catches a key that rejects its own package as well as
        // one that accepts the other product's.
        Assert.Equal((hub, !hub), (ReleaseSignatureVerifier.VerifyHub(digest, signature), ReleaseSignatureVerifier.VerifyIxroto(digest, signature)));
    }
}
