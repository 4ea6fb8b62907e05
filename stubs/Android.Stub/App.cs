// Device stand-in (stubs/Android.Stub): Android's Application and the manifest attributes of the
// app's MainActivity. Application.Context is the running application once one is created, and a
// plain context before that.
using Android.Content.PM;
using Android.Runtime;

namespace Android.App;

public class Application : Android.Content.Context
{
    public static Android.Content.Context Context { get; private set; } = new();

    protected Application(IntPtr javaReference, JniHandleOwnership transfer)
    {
        Context = this;
    }

    /// <summary>Called by the host when the application process starts.</summary>
    public virtual void OnCreate()
    {
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ActivityAttribute : Attribute
{
    public string? Theme { get; set; }
    public bool MainLauncher { get; set; }
    public LaunchMode LaunchMode { get; set; }
    public ConfigChanges ConfigurationChanges { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ApplicationAttribute : Attribute
{
}
