/*
 * Hooks shared static callbacks to the app before the MAUI host is built, then registers fonts and
 * services.
 */
using LorsaBex.Hub.Pages.Auth;

namespace LorsaBex.Hub;

public static class MauiProgram
{
    const string UpdateChannel = "hub-android";

    public static MauiApp CreateMauiApp()
    {
        // AppRoot's root switching is routed to App, so any caller of AppRoot changes the first
        // window's page.
        AppRoot.SetRootHandler = App.SetRoot;
        AppRoot.SetRootPageHandler = App.SetRootPage;
        // Drop the analytics cache whenever the shared session state is reset.
        SessionState.SharedStateReset = () =>
        {
            // Any exception from resolving or clearing the store is swallowed, so a session reset
            // never fails because of the cache.
            try { AppServices.Get<IHubLocalStore>().ClearAnalyticsCache(); }
            catch { /* store not initialized yet — nothing to wipe anyway */ }
        };

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("MaterialIcons-Regular.ttf", "MaterialIcons");
            });

        builder.Services.AddSingleton<SessionState>();
        // The factory runs once, on the first resolve of the store.
        builder.Services.AddSingleton<IHubLocalStore>(_ => HubLocalStore.Create());
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<ConnectivityService>();
        // The updater gets the shared session and the fixed update channel.
        builder.Services.AddSingleton(sp => new AppUpdater(
            sp.GetRequiredService<SessionState>(),
            UpdateChannel));
        // Transient, so each resolve creates a new LoginPage.
        builder.Services.AddTransient<LoginPage>();

        return builder.Build();
    }
}
