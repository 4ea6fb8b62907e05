/*
 * Shows the user's businesses from /api/hub/businesses as rows with the type's icon and a
 * connection badge. Tapping a row opens a bottom sheet of actions, and the chosen action string
 * decides whether to navigate, unlink or archive. The add button opens a sheet with a name field
 * and BusinessTypePicker that posts a new business and closes only on success. After an add,
 * unlink or archive succeeds, the list is reloaded bypassing the cache. BusinessStaffPage loads
 * one business's staff, shows two totals and a sorted member list. Both pages use HubSectionPage's
 * BeginSection, body, LoadEndpointWithSkeletonAsync and SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub.Pages.Businesses;

/// <summary>
/// «Бизнесы»: на каждую компанию карточка,
/// бейдж «Подключено к IXROTO/PLUMBER» вместо раздельных чипов.
/// Добавление бизнеса — через шторку снизу.
/// </summary>
public sealed class BusinessesPage : HubSectionPage
{
    /// <summary>
    /// Cache key for the business list; the staff page builds its own key per business.
    /// </summary>
    private const string CacheKey = "hub_businesses";

    public BusinessesPage() : base("Бизнесы")
    {
        Shell.SetNavBarIsVisible(this, false);
    }

    /// <summary>
    /// If a sheet is open, back only closes it; the default back handling runs only when
    /// TryDismissCurrent returns false.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Не выходим из страницы, а закрываем открытую шторку.
        return BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginSection("Все ваши компании и их подключения");
        // Render is the callback that receives the loaded list.
        await LoadEndpointWithSkeletonAsync<List<BusinessDto>>("/api/hub/businesses", CacheKey, Render, useCacheFirst, 4);
    }

    private void Render(List<BusinessDto> businesses)
    {
        BeginSection("Все ваши компании и их подключения");

        var addButton = UI.PrimaryButton("Добавить бизнес");
        // The returned task is discarded; ShowAddSheetAsync catches its own errors and reports
        // them through SetStatus.
        addButton.Clicked += (_, _) => ShowAddSheetAsync();
        body.Children.Add(addButton);

        // The add button is added before this check, so it stays visible above the empty state.
        if (businesses.Count == 0)
        {
            body.Children.Add(new EmptyStateView(
                Icons.Storefront,
                "Нет бизнесов. Добавьте первый — аптеку, магазин, кафе или что-то ещё.",
                accentStrong: Theme.AccentIndigo,
                accentSoft: Theme.AccentIndigoSoft));
            return;
        }

        foreach (var b in businesses)
        {
            body.Children.Add(BusinessRow(b));
        }
    }

    private View BusinessRow(BusinessDto business)
    {
        // The type's title, glyph and colors all come from BusinessKinds, the same source the
        // picker uses.
        var kind = BusinessKinds.For(business.Type);
        // The connection badge fills the trailing slot, and tapping the row opens the actions
        // sheet for this business.
        return new ListRow(
            business.Name,
            kind.TitleRu,
            null,
            null,
            null,
            LinkBadge(business),
            true,
            () => ShowActionsSheetAsync(business),
            new IconChip(kind.Glyph, kind.Strong, kind.Soft, size: 44));
    }

    /// <summary>Код приложения-источника по типу бизнеса; null — у типа своего приложения нет.</summary>
    private static string? SourceAppFor(string businessType) => businessType?.ToLowerInvariant() switch
    {
        "pharmacy" => "IXROTO",
        "retail" => "PLUMBER",
        _ => null,
    };

    /// <summary>Бейдж статуса подключения: одно из двух полей может быть null.</summary>
    private static Badge LinkBadge(BusinessDto business)
    {
        // source feeds the success text, e.g. a pharmacy with an Active link shows "IXROTO
        // подключён".
        var source = SourceAppFor(business.Type);
        // Only one of the two link fields is read: IxrotoLink wins when both are set, so a
        // PlumberLink status is shown only while IxrotoLink is null.
        var link = business.IxrotoLink ?? business.PlumberLink;
        if (link is not null)
        {
            // Status is matched case-insensitively, so "TokenExpired" gives the warning badge; a
            // null or any other status falls to "Не подключено".
            return link.Status?.ToLowerInvariant() switch
            {
                "active" => Badge.Success($"{source} подключён"),
                "tokenexpired" => Badge.Warning("Требуется вход"),
                _ => Badge.Neutral("Не подключено"),
            };
        }

        // У типа нет своего приложения — подключать нечего, поэтому не обещаем кнопкой.
        return source is null ? Badge.Neutral("Скоро") : Badge.Neutral("Не подключено");
    }

    /// <summary>Шторка добавления: название + тип.</summary>
    private async Task ShowAddSheetAsync()
    {
        try
        {
            // The sheet stays open until this completes; only a successful POST sets it, so
            // validation or server errors keep the form on screen.
            var completion = new TaskCompletionSource<bool>();
            var nameEntry = UI.Entry("Название бизнеса", string.Empty);
            var picker = new BusinessTypePicker();

            var errorLabel = UI.Muted(string.Empty);
            errorLabel.TextColor = Theme.Danger;

            var submit = UI.PrimaryButton("Добавить");
            // The handler is an async lambda, so it has its own try/catch; its exceptions would
            // not reach the outer catch of this method.
            submit.Clicked += async (_, _) =>
            {
                try
                {
                    // Trimming makes a name of only spaces fail the check below and sends the name
                    // without surrounding spaces.
                    var name = nameEntry.Text?.Trim();
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        errorLabel.Text = "Введите название бизнеса.";
                        return;
                    }

                    // The picker was created with no initial code, so Selected stays null until
                    // the user taps a tile.
                    if (picker.Selected is null)
                    {
                        errorLabel.Text = "Выберите тип бизнеса.";
                        return;
                    }

                    // Disabled while the request is in flight to block repeated posts; every
                    // failure path re-enables it, while success leaves it disabled as the sheet
                    // closes.
                    submit.IsEnabled = false;
                    using var response = await api.PostAsJsonRawAsync(
                        "/api/hub/businesses",
                        new CreateBusinessRequest(name, picker.Selected, null));
                    if (!response.IsSuccessStatusCode)
                    {
                        errorLabel.Text = await Formats.ReadErrorAsync(response, "Не удалось добавить бизнес.");
                        submit.IsEnabled = true;
                        return;
                    }

                    // TrySetResult ignores any later attempt to complete the same sheet.
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    errorLabel.Text = $"Нет связи с сервером: {Formats.Friendly(ex)}";
                    submit.IsEnabled = true;
                }
            };

            var layout = new VerticalStackLayout { Spacing = 12 };
            layout.Children.Add(UI.InputField(Icons.Storefront, nameEntry));
            layout.Children.Add(picker);
            layout.Children.Add(errorLabel);
            layout.Children.Add(submit);

            var added = await BottomSheet.ShowAsync(this, "Добавить бизнес", layout, completion);
            // Any result other than true leaves the status and the list unchanged.
            if (added is true)
            {
                SetStatus("Бизнес добавлен.");
                // Reloading with useCacheFirst false makes the new business appear instead of the
                // cached list.
                await LoadAsync(useCacheFirst: false);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось добавить бизнес: {Formats.Friendly(ex)}");
        }
    }

    /// <summary>
    /// Действия с бизнесом: аналитика, сотрудники, (пере)подключение и отключение
    /// источника, архив.
    /// </summary>
    private async Task ShowActionsSheetAsync(BusinessDto business)
    {
        try
        {
            // Each row's tap completes this with its action string, which closes the sheet and
            // feeds the switch below.
            var completion = new TaskCompletionSource<string?>();
            var rows = new VerticalStackLayout { Spacing = 4 };

            // Local helper that appends one tappable action row to the sheet.
            void Entry(string action, string title, string subtitle, string glyph, Color strong, Color soft) =>
                rows.Add(new ListRow(title, subtitle, null, null, null, null, true, () => completion.TrySetResult(action),
                    new IconChip(glyph, strong, soft, size: 40, iconSize: 20)));

            Entry("analytics", "Аналитика", "Выручка, часы пик и топ товаров", Icons.Insights, Theme.AccentIndigo, Theme.AccentIndigoSoft);
            Entry("staff", "Сотрудники", "Команда и зарплаты", Icons.Group, Theme.AccentSky, Theme.AccentSkySoft);

            // source and link are derived exactly as in LinkBadge, so the offered actions match
            // the badge on the row.
            var source = SourceAppFor(business.Type);
            var link = business.IxrotoLink ?? business.PlumberLink;

            // Подключить/переподключить — только там, где приложение-источник есть.
            if (source is not null && !(link is not null
                && string.Equals(link.Status, "Active", StringComparison.OrdinalIgnoreCase)))
            {
                // Offered only for a type with a source app whose link is missing or not Active;
                // e.g. retail with a PlumberLink in "TokenExpired" shows "Переподключить PLUMBER".
                Entry("link", link is null ? $"Подключить {source}" : $"Переподключить {source}",
                    "Аналитика появится в хабе", Icons.Link, Theme.AccentTeal, Theme.AccentTealSoft);
            }

            // Unlink is offered for any existing link, Active or not, as long as the type has a
            // source app.
            if (link is not null && source is not null)
            {
                Entry("unlink", $"Отключить {source}", "Хаб перестанет получать данные", Icons.Close, Theme.AccentAmber, Theme.AccentAmberSoft);
            }

            Entry("archive", "Архивировать", "Скрыть бизнес из хаба", Icons.Delete, Theme.AccentRose, Theme.AccentRoseSoft);

            var action = await BottomSheet.ShowAsync(this, business.Name, rows, completion);
            // A null result or any unlisted value matches no case, so nothing happens.
            switch (action)
            {
                case "analytics":
                    await Navigation.PushAsync(new Business.BusinessDashboardPage(business.Id, business.Name));
                    break;

                case "staff":
                    await Navigation.PushAsync(new BusinessStaffPage(business.Id, business.Name));
                    break;

                case "link":
                    // Any source other than PLUMBER opens the IXROTO page; "link" is only offered
                    // when SourceAppFor returned IXROTO or PLUMBER.
                    await Navigation.PushAsync(source == "PLUMBER"
                        ? new LinkPlumberPage(business.Id, null)
                        : new LinkIxrotoPage(business.Id, null));
                    break;

                case "unlink":
                    // source is non-null here because the unlink row is added only when source is
                    // not null.
                    await UnlinkAsync(business, source!);
                    break;

                case "archive":
                    await ArchiveAsync(business);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Also catches exceptions from navigation and from UnlinkAsync and ArchiveAsync, which
            // do not catch their own.
            SetStatus($"Действие не выполнено: {Formats.Friendly(ex)}");
        }
    }

    /// <summary>Отключить источник аналитики: DELETE /api/hub/businesses/{id}/link или /link/plumber.</summary>
    private async Task UnlinkAsync(BusinessDto business, string source)
    {
        // Cancelling returns before any status change or request.
        var confirm = await DisplayAlert($"Отключить {source}",
            $"Хаб перестанет получать аналитику «{business.Name}». Отключить?", "Отключить", "Отмена");
        if (!confirm)
        {
            return;
        }

        SetStatus("Отключаем...");
        // IXROTO and PLUMBER use different endpoints: the bare /link is the IXROTO one, PLUMBER has
        // its own suffix.
        var url = source == "PLUMBER"
            ? $"/api/hub/businesses/{business.Id}/link/plumber"
            : $"/api/hub/businesses/{business.Id}/link";
        // The response is disposed when the method ends, on both branches.
        using var response = await api.DeleteRawAsync(url);
        if (response.IsSuccessStatusCode)
        {
            SetStatus($"{source} отключён.");
            // Reloads from the server so the badge and actions reflect the removed link.
            await LoadAsync(useCacheFirst: false);
        }
        else
        {
            // Shows the server's error text when ReadErrorAsync can read one, otherwise the given
            // fallback message.
            SetStatus(await Formats.ReadErrorAsync(response, $"Не удалось отключить {source}."));
        }
    }

    /// <summary>Архивировать бизнес: DELETE /api/hub/businesses/{id}.</summary>
    private async Task ArchiveAsync(BusinessDto business)
    {
        // Cancelling returns before any request is sent.
        var confirm = await DisplayAlert("Архивировать",
            $"«{business.Name}» исчезнет из хаба вместе со своей аналитикой. Архивировать?", "Архивировать", "Отмена");
        if (!confirm)
        {
            return;
        }

        SetStatus("Архивируем...");
        // Archiving deletes the business resource itself, unlike unlink's /link endpoints.
        using var response = await api.DeleteRawAsync($"/api/hub/businesses/{business.Id}");
        if (response.IsSuccessStatusCode)
        {
            SetStatus("Бизнес архивирован.");
            // Reloading from the server drops the archived business from the list.
            await LoadAsync(useCacheFirst: false);
        }
        else
        {
            SetStatus(await Formats.ReadErrorAsync(response, "Не удалось архивировать бизнес."));
        }
    }
}

/// <summary>
/// Страница сотрудников бизнеса: метрики активного состава и фонд зарплат,
/// затем список сотрудников. GET /api/hub/businesses/{id}/staff.
/// </summary>
public sealed class BusinessStaffPage : HubSectionPage
{
    /// <summary>
    /// Used for the request URL, the per-business cache key and filtering the response's business
    /// groups.
    /// </summary>
    private readonly Guid businessId;

    public BusinessStaffPage(Guid businessId, string businessName) : base(businessName)
    {
        this.businessId = businessId;
    }

    protected override async Task LoadAsync(bool useCacheFirst)
    {
        BeginSection("Сотрудники и зарплаты");
        // The cache key includes the id, so staff pages for different businesses never share
        // cached data.
        await LoadEndpointWithSkeletonAsync<StaffResponse>($"/api/hub/businesses/{businessId}/staff", $"hub_staff_{businessId}", Render, useCacheFirst, 4);
    }

    private void Render(StaffResponse data)
    {
        BeginSection("Сотрудники и зарплаты");

        var metrics = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
        };
        // Both numbers come from the response totals, not from the member list built below.
        metrics.Add(new MetricTile("Активных", data.TotalActive.ToString(), glyph: Icons.Group, accentStrong: Theme.AccentIndigo, accentSoft: Theme.AccentIndigoSoft), 0, 0);
        metrics.Add(new MetricTile("Фонд оплаты", Formats.MoneyText(data.TotalMonthlyPayroll), glyph: Icons.Payments, accentStrong: Theme.AccentEmerald, accentSoft: Theme.AccentEmeraldSoft), 1, 0);
        body.Children.Add(metrics);

        // Keeps this business's group; if the response has exactly one group it is kept whatever
        // its id, e.g. a single group with another id still shows its members.
        var members = data.Businesses
            .Where(b => b.BusinessId == businessId || data.Businesses.Count == 1)
            .SelectMany(b => b.Members)
            .ToList();
        // All is also true when Businesses is empty, in which case the fallback yields no members
        // and the empty state is shown.
        if (members.Count == 0 && data.Businesses.All(b => b.BusinessId != businessId))
        {
            // Fallback: if the response does not hold this business at all, show every member in
            // it rather than an empty screen; a business that is there with no staff stays empty.
            members = data.Businesses.SelectMany(b => b.Members).ToList();
        }

        if (members.Count == 0)
        {
            body.Children.Add(new EmptyStateView(
                Icons.Group,
                "Пока нет сотрудников. Подключите IXROTO — команда появится автоматически.",
                accentStrong: Theme.AccentSky,
                accentSoft: Theme.AccentSkySoft));
            return;
        }

        // Descending on IsActive puts active members (true) first, then each group is sorted by
        // name.
        body.Children.Add(UI.Section(
            "Команда",
            members.OrderByDescending(m => m.IsActive).ThenBy(m => m.Name).Select(MemberRow),
            (Icons.Group, Theme.AccentIndigo, Theme.AccentIndigoSoft)));
    }

    private static View MemberRow(StaffMemberDto member)
    {
        // Subtitle parts are joined with " · ", e.g. "store name · из IXROTO", or just the source
        // text when there is no store name.
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(member.StoreName))
        {
            details.Add(member.StoreName!);
        }
        // Source is matched case-insensitively; null or any other value is shown as added by hand.
        details.Add(string.Equals(member.Source, "ixroto", StringComparison.OrdinalIgnoreCase) ? "из IXROTO" : "добавлен вручную");

        // Holds the role badge and salary; passed to the row only when it has at least one child.
        var trailing = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        if (!string.IsNullOrWhiteSpace(member.Role))
        {
            var role = Badge.Info(member.Role);
            role.HorizontalOptions = LayoutOptions.End;
            trailing.Children.Add(role);
        }
        // Matches only when MonthlySalary has a value, so members without a salary show no amount.
        if (member.MonthlySalary is { } salary)
        {
            trailing.Children.Add(new Label
            {
                Text = Formats.MoneyText(salary),
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Primary,
                HorizontalTextAlignment = TextAlignment.End,
            });
        }

        // "неактивен" is shown as text only when there is no role or salary; otherwise inactivity
        // is marked only by the dimming below.
        var row = new ListRow(
            member.Name,
            string.Join(" · ", details),
            null,
            trailing.Children.Count == 0 && !member.IsActive ? "неактивен" : null,
            Theme.TextSecondary,
            trailing.Children.Count > 0 ? trailing : null,
            false,
            null,
            new Avatar(member.Name, 40));
        if (!member.IsActive)
        {
            // Неактивный — приглушаем на месте.
            row.Opacity = 0.5;
        }
        return row;
    }
}
