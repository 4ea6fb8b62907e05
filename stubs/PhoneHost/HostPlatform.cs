// Android host stand-in: what Android's activity and window do for a MAUI app — the platform
// services are installed, the app's window is created through IApplication.CreateWindow with a
// window context, and the window's lifecycle (Created → App.OnStart, Activated) is raised. Pages
// shown in the window are made "platform enabled" and get their appearing events, as the platform
// views would do. Alerts become a text dialog (see HostDialog).
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace PhoneHost;

public sealed class HostPlatform
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly PropertyInfo IsPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", Any)!;
    static readonly MethodInfo SendAppearing = typeof(Page).GetMethod("SendAppearing", Any, Type.EmptyTypes)!;
    static readonly MethodInfo SendDisappearing = typeof(Page).GetMethod("SendDisappearing", Any, Type.EmptyTypes)!;

    readonly List<Page> shown = [];

    HostPlatform(HostLoop loop, HostEssentials essentials)
    {
        Loop = loop;
        Essentials = essentials;
    }

    public HostLoop Loop { get; }
    public HostEssentials Essentials { get; }
    public Window? Window { get; private set; }
    public IMauiContext? WindowContext { get; private set; }
    /// <summary>The alert the app is waiting on, if any.</summary>
    public HostDialog? Dialog { get; set; }

    /// <summary>
    /// Makes the calling thread the phone's main thread and gives MAUI the platform's dispatcher
    /// and Essentials. Call before the app's CreateMauiApp.
    /// </summary>
    public static HostPlatform Install(HostEssentials essentials)
    {
        var loop = new HostLoop();
        loop.Attach();
        DispatcherProvider.SetCurrent(new HostDispatcherProvider(loop));
        essentials.Install(loop);
        return new HostPlatform(loop, essentials);
    }

    /// <summary>
    /// Creates the app's window as the activity does and raises its start: Created (which runs
    /// App.OnStart) and Activated.
    /// </summary>
    public Window Start(IServiceProvider appServices, IApplication application)
    {
        var scope = appServices.CreateScope();
        WindowContext = new MauiContext(new HostServices(scope.ServiceProvider, this));
        var window = (Window)application.CreateWindow(new ActivationState(WindowContext));
        var handler = new HostWindowHandler();
        handler.SetMauiContext(WindowContext);
        window.Handler = handler;
        Window = window;
        // The window hooks its page (alert manager, modal stack) when the page gets its platform
        // view; pages here have none, so it is told so after each change of its page.
        window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) Loop.Enqueue(() => PageAttached(window));
        };
        PageAttached(window);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        UpdateShownPages();
        return window;
    }

    static void PageAttached(Window window)
    {
        if (window.Page != null)
            typeof(Window).GetMethod("OnPageHandlerChanged", Any)!.Invoke(window, [window.Page, EventArgs.Empty]);
    }

    /// <summary>The page chain on screen, from the window's root to the page the user sees.</summary>
    public List<Page> ShownPages()
    {
        var chain = new List<Page>();
        if (Window?.Page is not { } root)
            return chain;
        var modal = Window.Navigation.ModalStack;
        var page = modal.Count > 0 ? modal[^1] : root;
        while (page != null)
        {
            chain.Add(page);
            page = page switch
            {
                Shell shell => CurrentShellPage(shell),
                NavigationPage nav => nav.CurrentPage,
                _ => null,
            };
        }
        return chain;
    }

    /// <summary>
    /// The shell's page on screen; a tab's page is built from its template when first shown, as
    /// the platform's shell renderer does.
    /// </summary>
    static Page? CurrentShellPage(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        return shell.CurrentPage is { } page && page != shell ? page : null;
    }

    /// <summary>
    /// Enables the pages now on screen (queued alerts run) and sends appearing / disappearing as
    /// pages come and go, as the platform views do.
    /// </summary>
    public void UpdateShownPages()
    {
        var now = ShownPages();
        foreach (var gone in shown.Where(p => !now.Contains(p)).Reverse().ToList())
            SendDisappearing.Invoke(gone, null);
        foreach (var page in now)
        {
            if (!(bool)IsPlatformEnabled.GetValue(page)!)
                IsPlatformEnabled.SetValue(page, true);
            SendAppearing.Invoke(page, null);
        }
        shown.Clear();
        shown.AddRange(now);
    }

    /// <summary>Android's Back key.</summary>
    public bool Back()
    {
        if (Dialog is { } dialog)
        {
            dialog.Cancel();
            return true;
        }
        return Window is IWindow window && window.BackButtonClicked();
    }

    // What AlertManager asks the window's services for (its keyed Display* delegates).
    internal Task<bool> Alert(Page page, AlertArguments a)
    {
        var buttons = new List<(string, object?)>();
        if (a.Accept != null) buttons.Add((a.Accept, true));
        if (a.Cancel != null) buttons.Add((a.Cancel, false));
        var done = new TaskCompletionSource<bool>();
        Dialog = new HostDialog("Alert", a.Title, a.Message, buttons, false)
        {
            Completed = result =>
            {
                Dialog = null;
                done.TrySetResult((bool)result!);
            },
        };
        return done.Task;
    }
}

/// <summary>A modal system dialog: its buttons are tapped by number or text, Back cancels it.</summary>
public sealed class HostDialog(string kind, string? title, string? message,
    List<(string Text, object? Result)> buttons, object? cancelResult)
{
    public string Kind => kind;
    public string? Title => title;
    public string? Message => message;
    public IReadOnlyList<(string Text, object? Result)> Buttons => buttons;
    internal Action<object?>? Completed { get; set; }

    public void Choose(int index) => Completed?.Invoke(buttons[index].Result);

    public void Cancel() => Completed?.Invoke(cancelResult);
}

/// <summary>The window's services: the app's, plus the DisplayAlert delegate the alert manager looks up.</summary>
sealed class HostServices(IServiceProvider inner, HostPlatform platform) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => new Func<Page, AlertArguments, Task<bool>>(platform.Alert),
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No service for {serviceType} keyed {serviceKey}.");
}

/// <summary>The window's platform side: it holds the window's context and has no view to update.</summary>
sealed class HostWindowHandler : IElementHandler
{
    public object? PlatformView => this;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext { get; private set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args) { }
    public void DisconnectHandler() => VirtualView = null;
}
