// Hub server stand-in (stubs/HubServer): its signed release packages.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace HubServer;

public sealed record ReleaseOut(string Version, string DownloadUrl, string Sha256, string? ReleaseNotes, DateTimeOffset? PublishedAtUtc);

/// <summary>
/// Release packages of each channel, built in memory on first request: a zip holding the file the
/// client looks for, its SHA-256 (hex) and a detached signature — Base64 of the ECDSA P-256
/// signature (DER) over the package's SHA-256, made with the channel's private key from Keys/.
/// </summary>
public sealed class Releases(string keysDir)
{
    public sealed record Package(string FileName, byte[] Bytes, string Sha256, string Signature);

    readonly ConcurrentDictionary<string, Package> packages = new();

    /// <summary>The file each client looks for inside the package, and the key that signs it.</summary>
    static (string Entry, string PackageName, string Key) Layout(string channel) => channel switch
    {
        "hub-win" => ("LorsaBex.Hub.WinUI.exe", "LorsaBexHub-win-{0}.zip", "hub"),
        "hub-android" => ("AndroidManifest.xml", "LorsaBexHub-android-{0}.apk", "hub"),
        _ => ("Ixroto.Launcher.WinUI.exe", "IXROTO-{1}-{0}.zip", "ixroto"),
    };

    public Package Get(string channel, string version) => packages.GetOrAdd(channel + "/" + version, _ =>
    {
        var (entry, nameFormat, key) = Layout(channel);
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            var file = zip.CreateEntry(entry);
            file.LastWriteTime = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var writer = new StreamWriter(file.Open(), new UTF8Encoding(false));
            writer.Write($"Placeholder {entry} of channel {channel}, version {version}, served by the hub server stand-in.\n");
        }
        var bytes = buffer.ToArray();
        var digest = SHA256.HashData(bytes);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(Path.Combine(keysDir, key + ".pkcs8.pem")));
        var signature = ecdsa.SignHash(digest, DSASignatureFormat.Rfc3279DerSequence);
        return new Package(string.Format(nameFormat, version, channel), bytes, Convert.ToHexString(digest).ToLowerInvariant(),
            Convert.ToBase64String(signature));
    });
}
