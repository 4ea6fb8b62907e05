// Device stand-in (stubs/Android.Stub): Android's package manager and the manifest enums the app's
// MainActivity names. The installed packages are whatever the host or a test puts in
// InstalledPackages.
namespace Android.Content.PM;

public class PackageManager
{
    /// <summary>Package names installed on the stand-in device.</summary>
    public static List<string> InstalledPackages { get; } = new();

    /// <summary>An intent that opens the package, or null when it is not installed.</summary>
    public virtual Intent? GetLaunchIntentForPackage(string packageName)
    {
        lock (InstalledPackages)
        {
            return InstalledPackages.Contains(packageName) ? new Intent { Package = packageName } : null;
        }
    }
}

public enum LaunchMode
{
    Multiple = 0,
    SingleTop = 1,
    SingleTask = 2,
    SingleInstance = 3,
}

[Flags]
public enum ConfigChanges
{
    Orientation = 0x80,
    ScreenLayout = 0x100,
    UiMode = 0x200,
    ScreenSize = 0x400,
    SmallestScreenSize = 0x800,
    Density = 0x1000,
}
