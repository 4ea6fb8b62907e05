/*
 * Builds the main window's portfolio and registry views in code, and runs the dialogs that change
 * the registry. A portfolio card turns a PortfolioBusinessDto into an icon header, a state badge,
 * a revenue figure and a bar chart of recent days, plus a button that opens the business detail.
 * The registry path starts with BuildRegistrySection, which creates the registryStatus and
 * registryContent fields. LoadRegistryAsync then fetches the list and passes it to RenderRegistry,
 * which builds one card per business. Successful create and link requests reload the registry, so
 * the cards show the new state.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using WinRT.Interop;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Maps the server's state string to badge text and a brush resource key. An unknown state is
    /// shown as its raw text in the muted brush, so a new server state still renders.
    /// </summary>
    private static (string Text, string BrushKey) PortfolioStateBadge(PortfolioBusinessDto business)
    {
        // In "collecting", a missing Collection falls back to day 0 of 7, giving "день 0 из 7". In
        // "stale", the as-of time is converted to local time; without it, a generic text is shown.
        return business.State switch
        {
            "live" => ("Онлайн", "HubAccentEmeraldBrush"),
            "stale" => (business.AsOfUtc is { } asOf ? $"Данные на {asOf.ToLocalTime():dd.MM HH:mm}" : "Данные устарели", "HubWarnBrush"),
            "collecting" => ($"Собираем данные: день {business.Collection?.DayN ?? 0} из {business.Collection?.RequiredDays ?? 7}", "HubWarnBrush"),
            "no_source" => ("Не подключено", "HubMutedTextBrush"),
            "unavailable" => ("Нет связи", "HubAccentRoseBrush"),
            "suspended" => ("Приостановлено", "HubAccentRoseBrush"),
            _ => (business.State, "HubMutedTextBrush")
        };
    }

    private FrameworkElement BuildPortfolioBusinessCard(PortfolioBusinessDto business)
    {
        var stack = new StackPanel { Spacing = 8 };
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The same glyph and accent helpers keyed by business type are used on the registry cards,
        // so both views show the same icon.
        var icon = MelvivikHubUi.IconChip(BusinessTypeGlyph(business.BusinessType), BusinessTypeAccent(business.BusinessType), 40);
        icon.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(icon);
        var titles = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        // The name is cut to one line with an ellipsis, so a long name keeps every card's header
        // the same height.
        titles.Children.Add(new TextBlock { Text = business.Name, FontWeight = FontWeights.Bold, FontSize = 16, Foreground = MelvivikHubUi.Res("HubTextBrush"), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, TextWrapping = TextWrapping.NoWrap });
        titles.Children.Add(new TextBlock { Text = BusinessTypeLabel(business.BusinessType), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = MelvivikHubUi.Res("HubMutedTextBrush") });
        Grid.SetColumn(titles, 1);
        head.Children.Add(titles);
        stack.Children.Add(head);

        var (badgeText, badgeBrushKey) = PortfolioStateBadge(business);
        var badge = MelvivikHubUi.PillBadge(badgeText, badgeBrushKey);
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(badge);

        // A null revenue shows a dash rather than a zero amount, which keeps "no figure" apart
        // from "zero sales".
        stack.Children.Add(new TextBlock { Text = business.Revenue is { } rev ? MelvivikHubUi.FmtMoney((double)rev) : "—", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = MelvivikHubUi.Res("HubTextBrush") });
        stack.Children.Add(BuildMiniRevenueChart(business.RevenueByDay));

        var open = MelvivikHubUi.SoftButton("Открыть аналитику →");
        open.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Analytics opens only for states that have or are gathering data. For no_source,
        // unavailable, suspended or an unknown state, the button stays disabled.
        open.IsEnabled = business.State is "live" or "stale" or "collecting";
        // The click handler uses these locals and the Portfolio nav value, so the detail view
        // knows which business to open and where to return.
        var bid = business.BusinessId;
        var bname = business.Name;
        open.Click += (_, _) => OpenBusinessDetail(bid, bname, HubNav.Portfolio);
        stack.Children.Add(open);

        var outer = MelvivikHubUi.Card(stack, 18);
        // The right and bottom margins leave gaps between cards when they are laid out side by
        // side.
        outer.Margin = new Thickness(0, 0, 12, 12);
        outer.VerticalAlignment = VerticalAlignment.Stretch;
        outer.HorizontalAlignment = HorizontalAlignment.Stretch;
        return outer;
    }

    /// <summary>
    /// Draws up to the last seven revenue points as bottom-aligned bars that share the 46-pixel
    /// height.
    /// </summary>
    private static FrameworkElement BuildMiniRevenueChart(IReadOnlyList<RevenuePointDto> points)
    {
        // A null list is treated as empty. With ten points, only the last seven are kept.
        var last7 = points is null ? new List<RevenuePointDto>() : points.TakeLast(7).ToList();
        var max = last7.Count == 0 ? 0m : last7.Max(p => p.Revenue);
        // When there is no point, or no revenue above zero, a placeholder text of the same height
        // is returned, so the card layout stays the same and the division by max below never uses
        // zero.
        if (last7.Count == 0 || max <= 0)
        {
            return new TextBlock { Text = "Нет данных о продажах за период.", FontSize = 11, Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), Height = 46, VerticalAlignment = VerticalAlignment.Center };
        }
        var grid = new Grid { Height = 46 };
        // One equal star column per point, so fewer than seven points still fill the full width.
        for (var i = 0; i < last7.Count; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < last7.Count; i++)
        {
            var pt = last7[i];
            // Each bar's height is its share of the largest value. For revenues 100, 0 and 50, max
            // is 100, giving heights of 46, 2 and 23. The 2-pixel floor keeps zero or negative
            // days visible, and days that are not positive get the accent brush with alpha 50.
            var bar = new Border
            {
                Background = pt.Revenue > 0 ? MelvivikHubUi.Res("HubAccentBrush") : MelvivikHubUi.WithAlpha(MelvivikHubUi.Res("HubAccentBrush"), 50),
                CornerRadius = new CornerRadius(2, 2, 0, 0),
                Height = Math.Max(2, (double)(pt.Revenue / max) * 46),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(2, 0, 2, 0)
            };
            // The tooltip carries the exact date, amount and receipt count that the bar height
            // only approximates.
            ToolTipService.SetToolTip(bar, $"{pt.Day:dd.MM}: {MelvivikHubUi.FmtMoney((double)pt.Revenue)} · чеков: {pt.Receipts}");
            Grid.SetColumn(bar, i);
            grid.Children.Add(bar);
        }
        return grid;
    }

    /// <summary>
    /// Must run before LoadRegistryAsync or RenderRegistry, because both return at once while
    /// registryStatus or registryContent is still null.
    /// </summary>
    private FrameworkElement BuildRegistrySection()
    {
        var header = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = MelvivikHubUi.GradientHeader("Бизнесы", "Реестр ваших бизнесов и подключение источников данных");
        header.Children.Add(title);
        var addBtn = MelvivikHubUi.PrimaryButton("Добавить бизнес");
        addBtn.VerticalAlignment = VerticalAlignment.Center;
        // The dialog task is started and discarded, so the click handler returns at once and the
        // task's errors are not observed here.
        addBtn.Click += (_, _) => _ = OpenAddBusinessDialogAsync();
        Grid.SetColumn(addBtn, 1);
        header.Children.Add(addBtn);

        // Starts with the loading text, so the section reads correctly before the first load
        // finishes.
        registryStatus = new TextBlock { Text = "Загружаем бизнесы…", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        registryContent = new StackPanel { Spacing = 12 };
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(header);
        content.Children.Add(registryStatus);
        content.Children.Add(registryContent);
        return MelvivikHubUi.WrapScroll(content);
    }

    /// <summary>
    /// Fetches the business list and renders it.
    /// </summary>
    private async Task LoadRegistryAsync()
    {
        // The registryLoading flag drops any call made while a load is in progress, rather than
        // queueing it. Such a call returns without loading again.
        if (registryLoading || registryStatus is null || registryContent is null)
        {
            return;
        }

        // The status line is reset to the muted loading text, which clears any red error left by
        // an earlier attempt.
        registryLoading = true;
        registryStatus.Visibility = Visibility.Visible;
        registryStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
        registryStatus.Text = "Загружаем бизнесы…";
        try
        {
            // The fetched list is kept in registryBusinesses as well as rendered.
            registryBusinesses = await api.GetAsync<List<BusinessDto>>("/api/hub/businesses");
            RenderRegistry(registryBusinesses);
        }
        catch (Exception ex)
        {
            // On failure, RenderRegistry is not reached, so the cards from the previous load stay
            // below the error text.
            registryStatus.Visibility = Visibility.Visible;
            registryStatus.Foreground = MelvivikHubUi.Res("HubDangerBrush");
            registryStatus.Text = "Не удалось загрузить бизнесы: " + ex.Message;
        }
        finally
        {
            // Cleared in finally, so a failed load does not block later ones.
            registryLoading = false;
        }
    }

    private void RenderRegistry(IReadOnlyList<BusinessDto> businesses)
    {
        if (registryStatus is null || registryContent is null)
        {
            return;
        }

        // Old cards are cleared before the empty check, so an empty result removes them and leaves
        // only the hint text.
        registryContent.Children.Clear();
        if (businesses.Count == 0)
        {
            registryStatus.Visibility = Visibility.Visible;
            registryStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
            registryStatus.Text = "Пока нет бизнесов. Нажмите «Добавить бизнес», чтобы начать.";
            return;
        }

        // The status line is hidden whenever at least one card is shown.
        registryStatus.Visibility = Visibility.Collapsed;
        foreach (var business in businesses)
        {
            registryContent.Children.Add(BuildRegistryBusinessCard(business));
        }
    }

    /// <summary>
    /// A null link, or a link whose Status is null, gives the not-connected text, which does not
    /// name the source. An unrecognised status is shown as its raw text.
    /// </summary>
    private static (string Text, string BrushKey) LinkBadge(LinkStatusDto? link, string source)
    {
        return link?.Status switch
        {
            "Active" => (source + " подключён", "HubAccentEmeraldBrush"),
            "TokenExpired" => ("Требуется переподключение " + source, "HubWarnBrush"),
            "Revoked" => (source + " отключён", "HubAccentRoseBrush"),
            null => ("Источник не подключён", "HubMutedTextBrush"),
            _ => (link.Status, "HubMutedTextBrush")
        };
    }

    /// <summary>
    /// Case-insensitive: "Pharmacy" maps like "pharmacy". A null type or any other type yields
    /// null, and the card then shows no source buttons.
    /// </summary>
    private static string? SourceAppFor(string businessType)
        => businessType?.ToLowerInvariant() switch { "pharmacy" => "IXROTO", "retail" => "PLUMBER", _ => null };

    private Border BuildRegistryBusinessCard(BusinessDto business)
    {
        var stack = new StackPanel { Spacing = 10 };
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = MelvivikHubUi.IconChip(BusinessTypeGlyph(business.Type), BusinessTypeAccent(business.Type), 44);
        icon.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(icon);

        var titles = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var title = new TextBlock { Text = business.Name, FontWeight = FontWeights.Bold, FontSize = 20, Foreground = MelvivikHubUi.Res("HubTextBrush"), VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(title);
        titleRow.Children.Add(MelvivikHubUi.MakeBadge(BusinessTypeLabel(business.Type), BusinessTypeAccent(business.Type) + "Brush"));
        // "источник" is only a display fallback. It fails the IXROTO or PLUMBER check below, so
        // such cards get no connect, relink or unlink buttons.
        var source = SourceAppFor(business.Type) ?? "источник";
        // When both links are present, the IXROTO link is the one shown and acted on.
        var link = business.IxrotoLink ?? business.PlumberLink;
        var (badgeText, badgeBrushKey) = LinkBadge(link, source);
        titleRow.Children.Add(MelvivikHubUi.MakeBadge(badgeText, badgeBrushKey));
        titles.Children.Add(titleRow);

        // Details are joined with " · " into one wrapping line. The creation date is always
        // present, and the link's name, last sync and last error are added only when set.
        var details = new List<string> { $"добавлен {business.CreatedAtUtc.ToLocalTime():dd.MM.yyyy}" };
        if (link is { } linkValue)
        {
            // The IxrotoBusinessName field is read for either kind of link and is prefixed with
            // the source name.
            if (!string.IsNullOrWhiteSpace(linkValue.IxrotoBusinessName)) details.Add(source + ": " + linkValue.IxrotoBusinessName);
            if (linkValue.LastSyncAtUtc is { } sync) details.Add($"синхронизация {sync.ToLocalTime():dd.MM HH:mm}");
            if (!string.IsNullOrWhiteSpace(linkValue.LastError)) details.Add("ошибка: " + linkValue.LastError);
        }
        titles.Children.Add(new TextBlock { Text = string.Join(" · ", details), FontSize = 13, Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(business.Notes))
        {
            titles.Children.Add(new TextBlock { Text = business.Notes, FontSize = 13, Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        }
        Grid.SetColumn(titles, 1);
        head.Children.Add(titles);
        stack.Children.Add(head);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var open = MelvivikHubUi.SoftButton("Аналитика");
        open.Click += (_, _) => OpenBusinessDetail(business.Id, business.Name, HubNav.Registry);
        actions.Children.Add(open);
        // With no link, only Connect is shown. With TokenExpired, Relink and Unlink are shown. Any
        // other link status shows Unlink alone.
        if (source is "IXROTO" or "PLUMBER")
        {
            if (link is null)
            {
                var connect = MelvivikHubUi.PrimaryButton("Подключить " + source);
                connect.Click += (_, _) => _ = ShowLinkSourceDialogAsync(business, source, relink: false);
                actions.Children.Add(connect);
            }
            if (link?.Status == "TokenExpired")
            {
                var relink = MelvivikHubUi.PrimaryButton("Переподключить " + source);
                relink.Click += (_, _) => _ = ShowLinkSourceDialogAsync(business, source, relink: true);
                actions.Children.Add(relink);
            }
            if (link is not null)
            {
                var unlink = MelvivikHubUi.SoftButton("Отключить " + source);
                unlink.Click += (_, _) => _ = UnlinkSourceWithConfirmAsync(business, source);
                actions.Children.Add(unlink);
            }
        }
        // Archive is added to every card, whatever the source or link state. The confirmation step
        // is handled by ConfirmArchiveBusinessAsync.
        var archive = new Button
        {
            Content = "Архивировать",
            Foreground = MelvivikHubUi.Res("HubDangerBrush"),
            Background = MelvivikHubUi.Res("HubFieldBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 8, 16, 8),
            FontWeight = FontWeights.SemiBold
        };
        archive.Click += (_, _) => _ = ConfirmArchiveBusinessAsync(business);
        actions.Children.Add(archive);
        stack.Children.Add(actions);
        return MelvivikHubUi.Card(stack, 18);
    }

    /// <summary>
    /// Collects a name, a type and notes, then creates the business on the server.
    /// </summary>
    private async Task ShowAddBusinessDialogAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Добавить бизнес",
            PrimaryButtonText = "Создать",
            SecondaryButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            Background = MelvivikHubUi.Res("HubPanelBrush"),
            Foreground = MelvivikHubUi.Res("HubTextBrush")
        };
        var stack = new StackPanel { Spacing = 10, Width = 320 };
        var nameBox = MelvivikHubUi.Field();
        nameBox.PlaceholderText = "Название";
        var typeCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(6),
            Background = MelvivikHubUi.Res("HubFieldBrush"),
            Foreground = MelvivikHubUi.Res("HubTextBrush"),
            BorderBrush = MelvivikHubUi.Res("HubFieldBorderBrush")
        };
        // The Tag holds the type string that is sent to the server, and the Content is only the
        // label. Index 0 makes "pharmacy" the default.
        typeCombo.Items.Add(new ComboBoxItem { Content = "Аптека (IXROTO)", Tag = "pharmacy" });
        typeCombo.Items.Add(new ComboBoxItem { Content = "Ритейл (PLUMBER)", Tag = "retail" });
        typeCombo.SelectedIndex = 0;
        var notesBox = MelvivikHubUi.Field();
        notesBox.PlaceholderText = "Заметки (необязательно)";
        notesBox.AcceptsReturn = true;
        notesBox.TextWrapping = TextWrapping.Wrap;
        notesBox.MinHeight = 64;
        var error = new TextBlock { Foreground = MelvivikHubUi.Res("HubDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        stack.Children.Add(nameBox);
        stack.Children.Add(typeCombo);
        stack.Children.Add(notesBox);
        stack.Children.Add(error);
        dialog.Content = stack;

        // The dialog is shown once. A cancel, or any result other than Primary, ends the flow with
        // no request.
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(nameBox.Text))
        {
            error.Text = "Укажите название бизнеса.";
            error.Visibility = Visibility.Visible;
            // The dialog has closed by now, so the message is shown on its own, as for a failed request.
            await ShowDialogAsync("Не удалось создать бизнес", error.Text);
            return;
        }
        try
        {
            // If no item carries a string Tag, the type falls back to "pharmacy". The name is
            // trimmed, but the notes are sent as typed.
            var type = (typeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "pharmacy";
            await api.PostAsync<CreateBusinessRequest, BusinessDto>("/api/hub/businesses", new CreateBusinessRequest(nameBox.Text.Trim(), type, notesBox.Text));
            // The registry is reloaded before the portfolio. An exception from the POST or from
            // either reload goes to the catch below.
            await LoadRegistryAsync();
            await LoadPortfolioAsync();
        }
        catch (Exception ex)
        {
            // As in the empty-name case, the closed dialog's error text is set, and the message is
            // then shown in a separate dialog.
            error.Text = "Не удалось создать бизнес: " + ex.Message;
            error.Visibility = Visibility.Visible;
            await ShowDialogAsync("Не удалось создать бизнес", ex.Message);
        }
    }

    private static (string Label, string Caption, string Hint) LinkCopy(string source)
    {
        // Any source other than "IXROTO" gets the PLUMBER wording.
        return source == "IXROTO"
            ? ("E-mail владельца IXROTO", "owner@email.com", "Хаб получит доступ только для чтения к аналитике вашей аптеки. Кассы, товары и цены остаются под управлением IXROTO.")
            : ("Логин владельца PLUMBER", "admin", "Хаб получит доступ только для чтения к аналитике вашего магазина. Касса и склад остаются под управлением PLUMBER.");
    }

    /// <summary>
    /// Collects credentials for the given source and posts them to that business's link endpoint.
    /// The same flow serves first links and relinks, which differ only in their wording.
    /// </summary>
    private async Task ShowLinkSourceDialogAsync(BusinessDto business, string source, bool relink)
    {
        var (label, caption, hint) = LinkCopy(source);
        var dialog = new ContentDialog
        {
            Title = (relink ? "Переподключить " : "Подключить ") + source,
            PrimaryButtonText = "Подключить",
            SecondaryButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            Background = MelvivikHubUi.Res("HubPanelBrush"),
            Foreground = MelvivikHubUi.Res("HubTextBrush")
        };
        var stack = new StackPanel { Spacing = 10, Width = 340 };
        stack.Children.Add(new TextBlock { Text = (relink ? "Переподключить " : "Подключить ") + source + " к «" + business.Name + "».", TextWrapping = TextWrapping.Wrap });
        var username = MelvivikHubUi.Field();
        username.PlaceholderText = label;
        // The password stays hidden, with no reveal button.
        var password = new PasswordBox();
        password.PlaceholderText = "Пароль";
        password.PasswordRevealMode = PasswordRevealMode.Hidden;
        var error = new TextBlock { Foreground = MelvivikHubUi.Res("HubDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        stack.Children.Add(username);
        stack.Children.Add(password);
        stack.Children.Add(new TextBlock { Text = hint, FontSize = 12, Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(error);
        dialog.Content = stack;

        // The dialog closes on any button, so after a failed check or request it is shown again,
        // with the entered values and the error, until the link succeeds or the user cancels.
        while (true)
        {
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }
            // A username of only spaces is rejected. The password only has to be non-empty, so a
            // password of spaces is sent.
            if (string.IsNullOrWhiteSpace(username.Text) || string.IsNullOrEmpty(password.Password))
            {
                error.Text = "Укажите логин и пароль.";
                error.Visibility = Visibility.Visible;
                continue;
            }
            try
            {
                // Any source other than "PLUMBER" is posted to the IXROTO link endpoint.
                var path = $"/api/hub/businesses/{business.Id}/link/" + (source == "PLUMBER" ? "plumber" : "ixroto");
                // The body type follows the same source check as the path, so the PLUMBER request
                // always goes to the plumber endpoint.
                await api.PostAsync<object>(path, source == "PLUMBER"
                    ? new LinkPlumberRequest(username.Text.Trim(), password.Password)
                    : new LinkIxrotoRequest(username.Text.Trim(), password.Password));
                // Only the registry is reloaded after a link, and the loop ends. If a registry
                // load is already running, this call does nothing.
                await LoadRegistryAsync();
                return;
            }
            catch (HubApiException ex)
            {
                // The server's message, or HubApi's text for the error code or status, is shown as is.
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // Other failures, such as network errors, get a generic prefix before the
                // exception text, and the loop shows the dialog again.
                error.Text = "Не удалось подключить источник: " + ex.Message;
                error.Visibility = Visibility.Visible;
            }
        }
    }
}
