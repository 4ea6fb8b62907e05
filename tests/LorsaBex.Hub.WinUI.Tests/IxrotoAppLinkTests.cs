using System.Text.Json;
using LorsaBex.Hub.Tests;
using Xunit;

namespace LorsaBex.Hub.WinUI.Tests;

[Collection("hub server")]
public sealed class IxrotoAppLinkTests
{
    const string Exe = "Ixroto.Launcher.WinUI.exe";

    public IxrotoAppLinkTests(HubServerProcess server) => TestEnvironment.Reset(server);

    /// <summary>The IXROTO card's button: not installed, so it installs the stable release, then offers to launch it.</summary>
    [Fact]
    public async Task AppCard_InstallsIxrotoThenFindsItsLauncher()
    {
        var card = new DesktopAppService("ixroto");
        Assert.Equal("install", card.GetRuntimeStatus().Action);

        Assert.Equal("IXROTO 2.4.1 установлен.", await card.PerformPrimaryActionAsync("token"));
        Assert.Equal("launch", card.GetRuntimeStatus().Action);
        Assert.Equal(TestEnvironment.LocalAppData("IXROTO", "current", Exe), IxrotoAppLink.ResolveIxrotoLauncher());
        using var state = JsonDocument.Parse(File.ReadAllText(TestEnvironment.LocalAppData("IXROTO", "install.json")));
        Assert.Equal("2.4.1", state.RootElement.GetProperty("version").GetString());
    }

    /// <summary>The package changes after its checksum passed, so its signature no longer fits.</summary>
    [Fact]
    public async Task Install_WithSignatureThatDoesNotFit_LeavesNothingInstalled()
    {
        var downloads = TestEnvironment.LocalAppData("LorsaBex", "downloads");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => IxrotoAppLink.InstallIxrotoAsync((_, message) =>
        {
            if (message == "Проверяем подпись IXROTO...")
                foreach (var file in Directory.GetFiles(downloads)) File.AppendAllText(file, "x");
        }));

        Assert.StartsWith("Пакет IXROTO не прошёл проверку подписи", ex.Message);
        Assert.Empty(Directory.GetFiles(downloads));
        Assert.False(Directory.Exists(TestEnvironment.LocalAppData("IXROTO")));
        Assert.Null(IxrotoAppLink.ResolveIxrotoLauncher());
    }

    /// <summary>
    /// The launcher is looked for in install.json's folder, then current\, then the flat IXROTO\ of
    /// old clients; an install.json naming a folder that is gone finds nothing.
    /// </summary>
    [Theory]
    [InlineData("custom", "custom")]
    [InlineData(null, "")]
    [InlineData("custom", null)]
    public void Launcher_IsFoundWhereTheInstallPutIt(string? installPath, string? exeDir)
    {
        Directory.CreateDirectory(TestEnvironment.LocalAppData("IXROTO"));
        if (installPath is not null)
            File.WriteAllText(TestEnvironment.LocalAppData("IXROTO", "install.json"),
                JsonSerializer.Serialize(new { installPath = TestEnvironment.LocalAppData("IXROTO", installPath) }));
        string? expected = null;
        if (exeDir is not null)
        {
            Directory.CreateDirectory(TestEnvironment.LocalAppData("IXROTO", exeDir));
            File.WriteAllText(expected = TestEnvironment.LocalAppData("IXROTO", exeDir, Exe), "");
        }

        Assert.Equal(expected, IxrotoAppLink.ResolveIxrotoLauncher());
    }
}
