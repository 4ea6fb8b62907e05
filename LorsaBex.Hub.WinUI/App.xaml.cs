using Microsoft.UI.Xaml;

namespace LorsaBex.Hub.WinUI;

/// <summary>
/// Starts the desktop hub: App.xaml holds every brush the code reads by key, and launch creates and
/// activates the one MainWindow.
/// </summary>
public partial class App : Application
{
    private MainWindow? window;

    public App()
    {
        InitializeComponent();
        // An exception no handler caught goes to the window's status line instead of ending the
        // program.
        UnhandledException += (_, e) =>
        {
            if (window is null) return;
            e.Handled = true;
            window.ReportNonFatalError(e.Message);
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
