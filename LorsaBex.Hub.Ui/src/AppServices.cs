namespace LorsaBex.Hub;

/// <summary>Services of the running app (registered in MauiProgram), for code the container does not build.</summary>
public static class AppServices
{
    /// <summary>Throws when the app has not started yet or T is not registered.</summary>
    public static T Get<T>() where T : notnull =>
        IPlatformApplication.Current!.Services.GetRequiredService<T>();
}
