/*
 * Shows the platform's app catalogue as a list of cards. LoadAsync passes the catalog endpoint and
 * a cache key to the base loader, which hands the resulting list to Render. Render adds one card
 * per item to the section body. Each card takes its icon, price text, badge and subscription line
 * from the item's fields. The action button checks the device for the two marketplace apps. When
 * Android returns a launch intent, the button starts that app. Otherwise it opens the item's
 * website, or the fallback address if that is blank, and any failure is reported through
 * SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub.Pages.Apps;

/// <summary>
/// Platform apps: the marketplace apps (IXROTO, PLUMBER) plus the whole
/// catalogue served by <c>/api/hub/catalog</c>. IXROTO / PLUMBER show "open" when the store
/// app is installed and "download" when it isn't.
/// </summary>
public sealed class AppsPage : HubSectionPage
{
    /// <summary>
    /// Cache key passed to the base loader together with the catalog endpoint.
    /// </summary>
    private const string CacheKey = "hub_catalog";
    private const string IxrotoPackage = "store.melvivik.ixroto";
    private const string PlumberPackage = "store.melvivik.plumber";
    private const string MarketplaceFallbackUrl = "https://marketplace.example/";

    public AppsPage() : base("Приложения")
    {
        // Hides the Shell navigation bar for this page.
        Shell.SetNavBarIsVisible(this, false);
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        // Sets the section heading before loading starts; Render sets the same heading again when
        // the data arrives.
        BeginSection("Приложения платформы MELVIVIK");
        await this.LoadEndpointWithSkeletonAsync<List<CatalogItemDto>>("/api/hub/catalog", CacheKey, Render,
            useCacheFirst, 3, null);
    }

    private void Render(List<CatalogItemDto> catalog)
    {
        BeginSection("Приложения платформы MELVIVIK");
        // An empty catalogue shows a single empty-state view with no action, and no cards are
        // built.
        if (catalog.Count == 0)
        {
            body.Children.Add(new EmptyStateView(Icons.Apps, "Каталог пока пуст.",
                null, null, Theme.AccentIndigo, Theme.AccentIndigoSoft));
            return;
        }

        foreach (var item in catalog)
            body.Children.Add(CatalogCard(item));
    }

    private View CatalogCard(CatalogItemDto item)
    {
        var isIxroto = IsIxroto(item);
        var isPlumber = IsPlumber(item);
        // Compared ignoring case, so "comingsoon" or "COMINGSOON" also count as coming soon.
        var comingSoon = string.Equals(item.Availability, "ComingSoon", StringComparison.OrdinalIgnoreCase);
        var kind = BusinessKinds.For(item.BusinessType);

        // The two marketplace apps get fixed icons and colours. Every other item takes its glyph
        // and colours from BusinessKinds, keyed by its business type. The first check wins, so an
        // item matching both names gets the first icon.
        var icon = isIxroto
            ? new IconChip(Icons.Medication, Theme.AccentTeal, Theme.AccentTealSoft, 48, 24)
            : isPlumber
                ? new IconChip(Icons.Handyman, Theme.AccentSky, Theme.AccentSkySoft, 48, 24)
                : new IconChip(kind.Glyph, kind.Strong, kind.Soft, 48, 24);

        // Three columns: the icon at its own width, the text in the star column taking the
        // remaining width, and the badge at its own width.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.Add(icon, 0, 0);

        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        texts.Children.Add(new Label
        {
            Text = item.Name,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            LineBreakMode = LineBreakMode.TailTruncation,
        });
        texts.Children.Add(UI.Muted(PriceLine(item)));
        grid.Add(texts, 1, 0);

        // The coming-soon badge takes precedence, so a coming-soon item never shows its
        // subscription badge.
        if (comingSoon)
            grid.Add(Badge.Neutral("Скоро"), 2, 0);
        else if (item.Subscription is { } sub)
            grid.Add(SubscriptionBadge(sub), 2, 0);

        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Children.Add(grid);
        stack.Children.Add(UI.Muted(item.DescriptionRu));

        var subscription = item.Subscription;
        // This line appears only when the subscription has a non-blank business name. The end date
        // is converted to local time and written as day.month.year.
        if (subscription is not null && !string.IsNullOrWhiteSpace(subscription.BusinessName))
        {
            var line = "Подключено: " + subscription.BusinessName;
            if (subscription.CurrentPeriodEndsAtUtc is { } end)
                line += $" · до {end.ToLocalTime():dd.MM.yyyy}";
            stack.Children.Add(UI.Muted(line));
        }

        stack.Children.Add(ActionButton(item, isIxroto, isPlumber, comingSoon));

        var card = UI.Card(stack);
        // Coming-soon cards are dimmed but still listed.
        if (comingSoon)
            card.Opacity = 0.62;
        return card;
    }

    /// <summary>
    /// Matches on either the code or the display name, so a catalogue entry with an unexpected code
    /// is still recognised by its name.
    /// </summary>
    private static bool IsIxroto(CatalogItemDto item)
        => Formats.Contains(item.Code, "ixroto")
           || Formats.Contains(item.Name, "IXROTO");

    private static bool IsPlumber(CatalogItemDto item)
        => Formats.Contains(item.Code, "plumber")
           || Formats.Contains(item.Name, "PLUMBER");

    private static string PriceLine(CatalogItemDto item)
    {
        // The "> 0" pattern is false for null, zero and negative prices. With the "0.#" format,
        // 150 prints as "150" and 12.75 as "12.8".
        if (item.MonthlyPrice is > 0)
            return $"от {item.MonthlyPrice:0.#} сомони/мес";

        return string.Equals(item.Availability, "ComingSoon", StringComparison.OrdinalIgnoreCase)
            ? "В разработке"
            : "Бесплатно";
    }

    private static Badge SubscriptionBadge(CatalogSubscriptionDto subscription)
    {
        var label = subscription.PlanName ?? subscription.Status ?? "—";
        // Status is lowercased first, so "Active" matches. A null status becomes empty and falls
        // to the neutral badge, labelled with the plan name or "—".
        return (subscription.Status ?? string.Empty).ToLowerInvariant() switch
        {
            "active" => Badge.Success(subscription.PlanName ?? "Активна"),
            "suspended" or "expired" => Badge.Danger(subscription.PlanName ?? "Истекла"),
            _ => Badge.Neutral(label),
        };
    }

    private Button ActionButton(CatalogItemDto item, bool isIxroto, bool isPlumber, bool comingSoon)
    {
        // Coming-soon items get a disabled button with no click handler.
        if (comingSoon)
        {
            var soon = UI.SoftButton("Узнать первым");
            soon.IsEnabled = false;
            return soon;
        }

        // IXROTO / PLUMBER act as platform marketplace apps.
        var package = isIxroto ? IxrotoPackage : (isPlumber ? PlumberPackage : null);
        var appName = isIxroto ? "IXROTO" : (isPlumber ? "PLUMBER" : null);

        // The "open" button is offered only when Android returns a launch intent, which means the
        // app is installed and launchable.
        if (package is not null && TryGetLaunchIntent(package) is { } intent)
        {
            var open = UI.PrimaryButton("Открыть " + appName);
            open.Clicked += (_, _) =>
            {
                try
                {
                    // Started from the application context. This needs the NewTask flag that
                    // TryGetLaunchIntent adds.
                    Android.App.Application.Context.StartActivity(intent);
                }
                catch
                {
                    SetStatus($"Не удалось открыть {appName}.");
                }
            };
            return open;
        }

        // Both cases open the item's WebsiteUrl, or the fallback address when it is blank; only
        // the label differs.
        var soft = UI.SoftButton(package is not null ? "Скачать " + appName : "Открыть сайт");
        soft.Clicked += async (_, _) =>
        {
            try
            {
                await Launcher.OpenAsync(string.IsNullOrWhiteSpace(item.WebsiteUrl)
                    ? MarketplaceFallbackUrl : item.WebsiteUrl);
            }
            catch (Exception ex)
            {
                SetStatus("Не удалось открыть сайт: " + Formats.Friendly(ex));
            }
        };
        return soft;
    }

    /// <summary>
    /// Returns null when the PackageManager is unavailable, when the package has no launch intent,
    /// or when the lookup throws.
    /// </summary>
    private static Intent? TryGetLaunchIntent(string package)
    {
        try
        {
            return Android.App.Application.Context.PackageManager?.GetLaunchIntentForPackage(package)
                ?.AddFlags(ActivityFlags.NewTask);
        }
        catch
        {
            return null;
        }
    }
}
