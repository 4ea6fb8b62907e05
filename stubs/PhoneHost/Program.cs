// Android host stand-in: the process Android starts for the phone app. It creates MainApplication
// (as Android does from the [Application] class), whose OnCreate calls CreateMauiApp, and hands its
// services and MAUI application to the host. Commands come from standard input (HostScreen.Help).
using Android.Runtime;
using LorsaBex.Hub;
using PhoneHost;

return HostRunner.Run(HostOptions.Parse(args), Console.In, () =>
{
    var app = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
    app.OnCreate();
    return (app.Services, app.Application);
});
