/*
 * Declares the Android launcher activity and the application class, which hands app construction
 * to MauiProgram.CreateMauiApp.
 */
using Android.App;
using Android.Content.PM;
using Android.Runtime;

namespace LorsaBex.Hub;

/// <summary>
/// For the listed configuration changes, Android keeps this activity alive instead of recreating
/// it, and SingleTop reuses an instance already on top.
/// </summary>
[Activity(
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation
        | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize
        | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}

[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
