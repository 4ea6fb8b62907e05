namespace LorsaBex.Hub;

/// <summary>
/// Lets pages and services switch the app's root page without knowing App: MauiProgram hands in
/// App's methods before the app is built. With no handler set, a call does nothing.
/// </summary>
public static class AppRoot
{
    public static Action<RootKind>? SetRootHandler { get; set; }

    public static Action<Page>? SetRootPageHandler { get; set; }

    public static void SetRoot(RootKind kind) => SetRootHandler?.Invoke(kind);

    public static void SetRootPage(Page page) => SetRootPageHandler?.Invoke(page);
}
