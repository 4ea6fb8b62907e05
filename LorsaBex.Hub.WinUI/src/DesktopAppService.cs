using System.Diagnostics;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// What a desktop app card of the catalogue does ("ixroto" or "plumber"). IXROTO is installed,
/// updated and launched through IxrotoAppLink. PLUMBER has no Windows program, so its card finds
/// nothing to launch and opens PLUMBER's website from the catalogue instead.
/// </summary>
internal sealed class DesktopAppService(string code)
{
    /// <summary>
    /// Action is "busy" while an install runs, "install" when IXROTO is not on this machine,
    /// "launch" when it is, and "open" for PLUMBER's website. Percent and Progress describe the
    /// running install; LastError is the last failure, cleared by the next success.
    /// </summary>
    public sealed record RuntimeStatus(string Action, bool Busy, int? Percent, string? Progress, string? LastError);

    private bool busy;
    private int? percent;
    private string? progress;
    private string? lastError;

    private bool IsIxroto => string.Equals(code, "ixroto", StringComparison.OrdinalIgnoreCase);

    /// <summary>PLUMBER's website as the catalogue gives it; null until the catalogue has loaded.</summary>
    public string? WebsiteUrl { get; set; }

    public RuntimeStatus GetRuntimeStatus()
    {
        var action = busy ? "busy"
            : !IsIxroto ? "open"
            : IxrotoAppLink.ResolveIxrotoLauncher() is null ? "install" : "launch";
        return new RuntimeStatus(action, busy, percent, progress, lastError);
    }

    /// <summary>
    /// Returns the text for the status line, or "needs-auth" without a hub session. IXROTO is
    /// launched when installed and installed otherwise.
    /// </summary>
    public async Task<string> PerformPrimaryActionAsync(string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return "needs-auth";
        if (!IsIxroto) return OpenWebsite();
        if (busy) return "Установка IXROTO уже идёт.";

        var launcher = IxrotoAppLink.ResolveIxrotoLauncher();
        if (launcher is null) return await InstallOrUpdateAsync(includePreview: false, interactive: true);
        try
        {
            IxrotoAppLink.LaunchIxroto(launcher);
            lastError = null;
            return "IXROTO запущен.";
        }
        catch (Exception ex)
        {
            lastError = "Не удалось запустить IXROTO: " + ex.Message;
            return lastError;
        }
    }

    /// <summary>
    /// Installs or updates IXROTO from its stable channel, the only one its server publishes, so
    /// includePreview adds nothing; every install here starts from a click, as interactive says.
    /// PLUMBER has nothing to install on Windows and gets its website.
    /// </summary>
    public async Task<string> InstallOrUpdateAsync(bool includePreview, bool interactive)
    {
        if (!IsIxroto) return OpenWebsite();
        if (busy) return "Установка IXROTO уже идёт.";

        busy = true;
        lastError = null;
        try
        {
            await IxrotoAppLink.InstallIxrotoAsync((value, message) =>
            {
                percent = (int)value;
                progress = message;
            });
            return progress ?? "IXROTO установлен.";
        }
        catch (Exception ex)
        {
            lastError = "Не удалось установить IXROTO: " + ex.Message;
            return lastError;
        }
        finally
        {
            busy = false;
            percent = null;
            progress = null;
        }
    }

    private string OpenWebsite()
    {
        if (string.IsNullOrWhiteSpace(WebsiteUrl))
            return "MELVIVIK Plumber не устанавливается на Windows, а сайт в каталоге не указан.";
        try
        {
            // UseShellExecute opens the address in the default browser.
            Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            lastError = null;
            return "MELVIVIK Plumber работает не на Windows — открываем его сайт.";
        }
        catch (Exception ex)
        {
            lastError = "Не удалось открыть сайт: " + ex.Message;
            return lastError;
        }
    }
}
