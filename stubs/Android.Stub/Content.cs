// Device stand-in (stubs/Android.Stub): Android's Context and Intent as the phone app uses them.
// There is no device: StartActivity records each started intent in StartedActivities, and the
// package manager answers from the package names its host puts in PackageManager.InstalledPackages.
using Android.Content.PM;

namespace Android.Content;

public class Context
{
    /// <summary>Every intent started through any context, oldest first.</summary>
    public static List<Intent> StartedActivities { get; } = new();

    public virtual PackageManager? PackageManager { get; } = new();

    public virtual void StartActivity(Intent intent)
    {
        lock (StartedActivities)
        {
            StartedActivities.Add(intent);
        }
    }
}

public class Intent
{
    /// <summary>Package whose launcher activity the intent starts.</summary>
    public string? Package { get; set; }

    public ActivityFlags Flags { get; set; }

    public Intent AddFlags(ActivityFlags flags)
    {
        Flags |= flags;
        return this;
    }
}

[Flags]
public enum ActivityFlags
{
    NewTask = 0x10000000,
}
