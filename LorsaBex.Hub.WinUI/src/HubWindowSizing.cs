using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Gives a window its start size in effective pixels (scaled by the monitor's DPI), kept inside the
/// work area and centred, sets its minimum size, and remembers the size it was closed at under the
/// key, in %LOCALAPPDATA%\LorsaBex\window-{key}.json, for the next start.
/// </summary>
internal static class HubWindowSizing
{
    private sealed record SavedSize(int Width, int Height);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    public static void Apply(Window window, string key, int width, int height, int minWidth, int minHeight)
    {
        var appWindow = window.AppWindow;
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(window));
        var scale = dpi == 0 ? 1.0 : dpi / 96.0;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorsaBex", $"window-{key}.json");
        var saved = Load(path);

        // A saved size below the minimum is raised to it, and any size is capped by the work area.
        var work = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        var w = Math.Min((int)(Math.Max(saved?.Width ?? width, minWidth) * scale), work.Width);
        var h = Math.Min((int)(Math.Max(saved?.Height ?? height, minHeight) * scale), work.Height);
        appWindow.MoveAndResize(new RectInt32(work.X + (work.Width - w) / 2, work.Y + (work.Height - h) / 2, w, h));

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(minWidth * scale);
            presenter.PreferredMinimumHeight = (int)(minHeight * scale);
        }

        appWindow.Closing += (sender, _) =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(new SavedSize((int)(sender.Size.Width / scale), (int)(sender.Size.Height / scale))));
            }
            catch { }
        };
    }

    private static SavedSize? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<SavedSize>(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }
}
