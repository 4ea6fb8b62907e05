/*
 * Loads one endpoint per section and draws it inside a pull-to-refresh scroll area, with a status
 * strip pinned at the bottom. Subclasses implement LoadAsync, usually through LoadEndpointAsync or
 * its skeleton variant. LoadEndpointAsync can paint the cached JSON first, then fetches with an
 * authorized GET. It renders and caches a good body, and on a failed request or a body that cannot
 * be read it redraws the cache or reports the failure. Reloads come from page appearance,
 * pull-to-refresh, restored connectivity, period switches and retry buttons, and all of them pass
 * through LoadAsync.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Networking;

namespace LorsaBex.Hub.Pages;

/// <summary>
/// Base for the Hub sections. Each section loads its endpoint through the
/// authenticated ApiClient, draws it with a pull-to-refresh scroll area, and
/// never blanks on failure: on timeout / offline / 401 / 5xx it falls back to
/// the last cached snapshot for its cache key and labels it.
/// </summary>
public abstract class HubSectionPage : ContentPage
{
    protected readonly SessionState session;
    protected readonly IHubLocalStore localStore;
    protected readonly ApiClient api;
    /// <summary>
    /// Section content. BeginSection clears it, and the skeleton placeholder is added to it.
    /// </summary>
    protected readonly VerticalStackLayout body;
    /// <summary>
    /// Sits above the padded container, so anything a subclass puts here spans the full width.
    /// </summary>
    protected readonly VerticalStackLayout headerHost;
    protected readonly Label statusLabel;
    private readonly Label hintLabel;
    protected readonly string sectionTitle;
    private readonly VerticalStackLayout scrollRoot;
    /// <summary>
    /// Guards HookConnectivityOnce so the connectivity handler is attached at most once per page
    /// instance.
    /// </summary>
    private bool connectivityHooked;

    protected HubSectionPage(string sectionTitle)
    {
        this.sectionTitle = sectionTitle;
        session = AppServices.Get<SessionState>();
        localStore = AppServices.Get<IHubLocalStore>();
        api = AppServices.Get<ApiClient>();
        Title = sectionTitle;
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted(string.Empty);
        hintLabel = new Label { FontSize = 13, TextColor = Theme.AccentAmber, IsVisible = false };
        headerHost = new VerticalStackLayout { Spacing = 0 };
        body = new VerticalStackLayout { Spacing = 12 };

        scrollRoot = new VerticalStackLayout
        {
            Children =
            {
                headerHost,
                new VerticalStackLayout
                {
                    Padding = new Thickness(16, 18, 16, 92),
                    Spacing = 14,
                    Children = { body }
                }
            }
        };
        var scroll = new ScrollView { Content = scrollRoot };
        var refresher = new RefreshView
        {
            Content = scroll,
            RefreshColor = Theme.Primary
        };
        // Pull-to-refresh always goes to the network first. The finally block stops the spinner
        // even when LoadAsync throws.
        refresher.Refreshing += async (_, __) =>
        {
            try { await LoadAsync(useCacheFirst: false); }
            catch (Exception ex) { SetStatus("Ошибка обновления: " + Formats.Friendly(ex)); }
            finally { refresher.IsRefreshing = false; }
        };
        // Row 0 takes the remaining height for the scrolling content, and the auto-sized row 1
        // keeps the status strip fixed below it.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.Add(refresher, 0, 0);
        layout.Add(BottomStatus(), 0, 1);
        Content = layout;
    }

    /// <summary>Load the section's endpoint data. useCacheFirst=true paints the cached
    /// snapshot immediately; false is network-first.</summary>
    protected abstract Task LoadAsync(bool useCacheFirst);

    /// <summary>
    /// This is async void, so exceptions that escape cannot be observed by a caller. The catch
    /// turns them into a status message instead.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        HookConnectivityOnce();
        // Only the visible section reloads when the network comes back; OnDisappearing unhooks.
        AppServices.Get<ConnectivityService>().NetworkRestored -= OnNetworkRestored;
        AppServices.Get<ConnectivityService>().NetworkRestored += OnNetworkRestored;
        UpdateSyncHint();
        try
        {
            AnimateAppear();
            // ForceNetworkOnce is read and then cleared, so only the next appearance skips the
            // cache-first paint.
            var useCache = !HubState.ForceNetworkOnce;
            HubState.ForceNetworkOnce = false;
            await LoadAsync(useCacheFirst: useCache);
        }
        catch (Exception ex) { SetStatus("Ошибка загрузки: " + Formats.Friendly(ex)); }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        AppServices.Get<ConnectivityService>().NetworkRestored -= OnNetworkRestored;
    }

    /// <summary>
    /// Marshals to the main thread because LoadAsync and SetStatus modify views.
    /// </summary>
    private void OnNetworkRestored() => MainThread.BeginInvokeOnMainThread(async () =>
    {
        try { await LoadAsync(useCacheFirst: false); }
        catch (Exception ex) { SetStatus("Ошибка обновления: " + Formats.Friendly(ex)); }
    });

    private void AnimateAppear()
    {
        // Resets the content to transparent and 12 units lower, then fades and slides it back over
        // 180 ms. The two animations are not awaited, so they run together while loading starts.
        scrollRoot.Opacity = 0;
        scrollRoot.TranslationY = 12;
        scrollRoot.FadeTo(1, 180);
        scrollRoot.TranslateTo(0, 0, 180, Easing.CubicOut);
    }

    private void HookConnectivityOnce()
    {
        if (connectivityHooked)
        {
            return;
        }
        connectivityHooked = true;
        // This handler is never removed, so the hint keeps updating for the page's lifetime, even
        // while the page is hidden.
        Connectivity.Current.ConnectivityChanged += (_, __) => MainThread.BeginInvokeOnMainThread(UpdateSyncHint);
    }

    /// <summary>Offline / limited-connection hint; hidden while fully online.</summary>
    private void UpdateSyncHint()
    {
        // The flag is true whenever access is anything other than full Internet. A null hint hides
        // the label.
        var hint = Formats.SyncHint(Connectivity.Current.NetworkAccess != NetworkAccess.Internet);
        hintLabel.Text = hint ?? string.Empty;
        hintLabel.IsVisible = hint != null;
    }

    /// <summary>« · stamp» suffix for a cache stale-notice, or empty when the
    /// cached copy carries no save timestamp.</summary>
    private string CacheSuffix(string cacheKey)
    {
        var stamp = Formats.CacheStamp(localStore.GetCacheUpdatedAt(cacheKey));
        // For example, if CacheStamp yields "12:30", the suffix is " · 12:30". If it yields null,
        // the suffix is empty.
        return stamp != null ? " · " + stamp : string.Empty;
    }

    // ------------ native drawing helpers ------------

    protected void BeginSection(string? caption = null)
    {
        // Clearing also drops any skeleton placeholder that LoadEndpointWithSkeletonAsync put into
        // body.
        body.Children.Clear();
        var titleBlock = new VerticalStackLayout { Spacing = 2 };
        titleBlock.Children.Add(new Label { Text = sectionTitle, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary });
        if (!string.IsNullOrWhiteSpace(caption))
        {
            titleBlock.Children.Add(new Label { Text = caption!, FontSize = 13, TextColor = Theme.TextSecondary });
        }
        body.Children.Add(titleBlock);
    }

    /// <summary>
    /// Returns how the load ended, so callers can choose a failure view. render may run twice in
    /// one call: once for the cache and once for fresh data.
    /// </summary>
    protected async Task<LoadOutcome> LoadEndpointAsync<T>(
        string path,
        string cacheKey,
        Action<T> render,
        bool useCacheFirst,
        Action<HttpResponseMessage>? inspectResponse = null)
    {
        // Short-circuit: the cache is only read here when useCacheFirst is true.
        var cacheShown = useCacheFirst && TryRenderCache(cacheKey, render);
        if (cacheShown)
        {
            SetStatus("Показаны сохранённые данные" + CacheSuffix(cacheKey) + ". Обновляем...");
        }
        try
        {
            using var request = api.AuthorizedRequest(HttpMethod.Get, path);
            using var response = await ApiClient.Http.SendAsync(request);
            // A 401 returns before any cache fallback. A snapshot painted by the cache-first step
            // stays on screen under the sign-in message.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                SetStatus("Требуется вход.");
                return LoadOutcome.AuthRequired;
            }
            if (!response.IsSuccessStatusCode)
            {
                // inspectResponse sees failed responses here, and successful ones before the body
                // is read.
                inspectResponse?.Invoke(response);
                // For example, 503 gives the server-down wording, while 404 falls to the generic
                // message that includes "HTTP 404".
                var serverDown = (int)response.StatusCode >= 500;
                // If the cache was already painted it is not drawn again. Otherwise this is the
                // first attempt to show it.
                if (cacheShown || TryRenderCache(cacheKey, render))
                {
                    SetStatus((serverDown
                        ? "Сервер недоступен — показаны сохранённые данные"
                        : "Не удалось обновить — показаны сохранённые данные") + CacheSuffix(cacheKey) + ".");
                    return LoadOutcome.CacheOnly;
                }
                SetStatus(serverDown
                    ? "Сервер недоступен, попробуйте позже."
                    : $"Не удалось загрузить данные (HTTP {(int)response.StatusCode}).");
                return LoadOutcome.ServerError;
            }
            inspectResponse?.Invoke(response);
            var json = await response.Content.ReadAsStringAsync();
            var value = JsonSerializer.Deserialize<T>(json, ApiClient.JsonOptions);
            // A body of literal JSON null deserializes to null. Nothing is rendered or cached and
            // the status text is left as it was, yet the outcome is still Fresh.
            if (value is not null)
            {
                render(value);
                // The raw body is cached only once it has parsed and rendered, so a body that
                // fails either way never replaces the last good snapshot.
                localStore.SetCache(cacheKey, json);
                SetStatus("Данные обновлены.");
            }
            return LoadOutcome.Fresh;
        }
        catch (Exception ex) when (ex is not (HttpRequestException or OperationCanceledException or IOException))
        {
            // The server answered, but its body did not parse or did not render: not a lost
            // connection. The last good snapshot is drawn again in full, since a failed render
            // may have left the section half drawn.
            if (TryRenderCache(cacheKey, render))
            {
                // This catch also takes exceptions thrown by AuthorizedRequest, not only parse and
                // render errors.
                SetStatus("Не удалось обновить — показаны сохранённые данные" + CacheSuffix(cacheKey) + ".");
                return LoadOutcome.CacheOnly;
            }
            SetStatus("Не удалось прочитать ответ сервера.");
            return LoadOutcome.ServerError;
        }
        catch (Exception) // timeout / offline / DNS → cache
        {
            // HttpClient timeouts raise TaskCanceledException, which derives from
            // OperationCanceledException, so they land here with network errors.
            if (cacheShown || TryRenderCache(cacheKey, render))
            {
                SetStatus("Нет связи — показаны сохранённые данные" + CacheSuffix(cacheKey) + ".");
                return LoadOutcome.CacheOnly;
            }
            SetStatus("Нет связи с сервером. Проверьте подключение.");
            return LoadOutcome.Offline;
        }
    }

    /// <summary>
    /// Fresh means the request succeeded. CacheOnly means a snapshot is shown after a failure. The
    /// other three mark failures with nothing to fall back on.
    /// </summary>
    protected enum LoadOutcome
    {
        Fresh,
        CacheOnly,
        AuthRequired,
        ServerError,
        Offline
    }

    /// <summary>LoadEndpointAsync with a first-load skeleton: while there is no
    /// cached snapshot, shows the shimmer placeholder in the section body until
    /// render or failure lands. If nothing was rendered, the skeleton is swapped
    /// for a failure state.</summary>
    protected async Task LoadEndpointWithSkeletonAsync<T>(
        string path,
        string cacheKey,
        Action<T> render,
        bool useCacheFirst,
        int skeletonRows,
        Action<HttpResponseMessage>? inspectResponse = null)
    {
        // A skeleton is only shown when there is no cached body. When a cache exists, the cache
        // render fills the section instead.
        View? skeleton = null;
        if (string.IsNullOrWhiteSpace(localStore.GetCache(cacheKey)))
        {
            skeleton = SkeletonView.SkeletonList(skeletonRows);
            body.Children.Add(skeleton);
        }
        var rendered = false;
        // Wraps render to record whether anything was drawn, whether from the cache or from fresh
        // data.
        var outcome = await LoadEndpointAsync<T>(path, cacheKey, value =>
        {
            rendered = true;
            render(value);
        }, useCacheFirst, inspectResponse);
        // When something rendered, the skeleton is not removed here and is left to whatever render
        // does with body.
        if (!rendered && skeleton != null)
        {
            body.Children.Remove(skeleton);
            body.Children.Add(FailureState(outcome));
        }
    }

    /// <summary>Failure-state view for an endpoint that never produced data:
    /// auth → call to sign in, server (5xx) → retry, anything else → retry too.</summary>
    protected EmptyStateView FailureState(LoadOutcome outcome)
    {
        // Fresh, CacheOnly and Offline all fall to the default branch. The retry buttons start a
        // network-first LoadAsync and discard its task.
        return outcome switch
        {
            LoadOutcome.AuthRequired => new EmptyStateView(
                Icons.Person, "Требуется вход. Сессия истекла — войдите заново.", "Войти",
                () => AppRoot.SetRoot(RootKind.Login), Theme.AccentAmber, Theme.AccentAmberSoft),
            LoadOutcome.ServerError => new EmptyStateView(
                Icons.Sync, "Сервер недоступен, попробуйте позже.", "Повторить",
                () => _ = LoadAsync(false), Theme.AccentRose, Theme.AccentRoseSoft),
            _ => new EmptyStateView(
                Icons.Sync, "Не удалось загрузить данные. Проверьте подключение.", "Повторить",
                () => _ = LoadAsync(false), Theme.AccentRose, Theme.AccentRoseSoft),
        };
    }

    /// <summary>
    /// Returns false on a blank cache, a null value, or any exception from parsing or rendering. A
    /// render that throws midway may leave partial views in body.
    /// </summary>
    protected bool TryRenderCache<T>(string cacheKey, Action<T> render)
    {
        var raw = localStore.GetCache(cacheKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }
        try
        {
            var value = JsonSerializer.Deserialize<T>(raw, ApiClient.JsonOptions);
            if (value is null)
            {
                return false;
            }
            render(value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Today / 7 days / 30 days segmented period picker; switching period
    /// triggers a network load of the chosen window.</summary>
    protected View PeriodButtons()
    {
        // Three equal star columns give each period button a third of the width.
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        g.Add(PeriodButton("Сегодня", "today"), 0, 0);
        g.Add(PeriodButton("7 дней", "7d"), 1, 0);
        g.Add(PeriodButton("30 дней", "30d"), 2, 0);
        return g;
    }

    private Button PeriodButton(string text, string period)
    {
        // The highlight reflects HubState.Period when the button is built, so it only changes when
        // the picker is rebuilt.
        var b = HubState.Period == period ? UI.PrimaryButton(text) : UI.SoftButton(text);
        b.HeightRequest = 44;
        b.FontSize = 14;
        b.CornerRadius = 22;
        b.Clicked += async (_, __) =>
        {
            // The period is stored before reloading so LoadAsync reads the new window.
            HubState.Period = period;
            await LoadAsync(useCacheFirst: false);
        };
        return b;
    }

    private View BottomStatus()
    {
        // Hint above status. The hint label stays hidden unless connectivity is limited.
        return new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children = { hintLabel, statusLabel }
                    }
                }
            }
        };
    }

    protected void SetStatus(string message)
    {
        // Does not marshal to the main thread. Every caller in this class runs on it or marshals
        // first.
        statusLabel.Text = message;
    }
}
