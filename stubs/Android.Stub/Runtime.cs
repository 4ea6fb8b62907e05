// Device stand-in (stubs/Android.Stub): what Android's runtime types give the phone app on plain
// net10.0. Only the members the app's files use; values as on Android.
namespace Android.Runtime;

/// <summary>How a managed peer takes a Java handle; a host with no Java VM passes DoNotTransfer.</summary>
public enum JniHandleOwnership
{
    DoNotTransfer = 0,
    TransferLocalRef = 1,
    TransferGlobalRef = 2,
}
