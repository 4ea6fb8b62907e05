// Device stand-in (stubs/Android.Stub): the Android side of MAUI (Microsoft.Maui.dll on
// net10.0-android) that the app head derives from. A host starts the app as Android does:
// new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer).OnCreate().
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui;

public abstract class MauiApplication : Android.App.Application, IPlatformApplication
{
    protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    public IServiceProvider Services { get; protected set; } = null!;

    public IApplication Application { get; protected set; } = null!;

    protected abstract MauiApp CreateMauiApp();

    /// <summary>Builds the app and keeps its services and application, as MAUI does on Android.</summary>
    public override void OnCreate()
    {
        IPlatformApplication.Current = this;
        var mauiApp = CreateMauiApp();
        Services = mauiApp.Services;
        Application = Services.GetRequiredService<IApplication>();
        base.OnCreate();
    }
}

/// <summary>The activity MAUI hosts its window in; the stand-in has no screen of its own.</summary>
public class MauiAppCompatActivity
{
}
