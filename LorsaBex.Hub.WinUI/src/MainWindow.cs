/*
 * Builds parts of the hub's main window in code: the catalog app cards with their action panels,
 * the apps footer, and the business analytics detail view. BuildAppCard picks the accent, glyph,
 * badges and at most one action for an app, and Ixroto and Plumber get a panel that redraws from
 * their service's runtime status after every click. The detail section is built once into fields
 * (detailHeaderName, detailStatus, detailContent, detailPeriodButtons), which OpenBusinessDetail,
 * SetDetailPeriod, LoadBusinessDetailAsync and RenderBusinessDetail then update. The selected
 * business, period, loading flag and cached data are kept in fields. LoadBusinessDetailAsync does
 * nothing until the section has been built, because it returns while those fields are null.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays out one catalog card as a two-column grid: the icon chip sits in an auto-width column,
    /// and the body sits in a star column with title badges, description, price, subscription line
    /// and one action row. The action row is chosen in the order Ixroto, Plumber, coming soon,
    /// website, and an available app with no website gets none. For example, a ComingSoon Ixroto
    /// entry keeps the teal accent and fixed glyph but shows only the disabled button, and the
    /// whole card is drawn at 0.72 opacity.
    /// </summary>
    private Border BuildAppCard(CatalogItemDto app)
    {
        var isIxroto = IsIxrotoApp(app);
        var isPlumber = IsPlumberApp(app);
        // The availability match ignores case. Coming soon overrides the install and open actions
        // even for Ixroto and Plumber.
        var comingSoon = string.Equals(app.Availability, "ComingSoon", StringComparison.OrdinalIgnoreCase);
        // The accent is a resource key prefix. The chip gets it bare, and the badge and price
        // append "Brush", so "HubAccentTeal" becomes "HubAccentTealBrush".
        var accent = isIxroto ? "HubAccentTeal" : isPlumber ? "HubAccentSky" : BusinessTypeAccent(app.BusinessType);

        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Ixroto has a fixed glyph. Plumber and the other apps take the glyph from their business
        // type.
        var chip = MelvivikHubUi.IconChip(isIxroto ? "\uE95E" : BusinessTypeGlyph(app.BusinessType), accent, 46);
        chip.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(chip);

        var body = new StackPanel { Spacing = 8 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(new TextBlock
        {
            Text = app.Name,
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            Foreground = MelvivikHubUi.Res("HubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        if (!string.IsNullOrWhiteSpace(app.BusinessType))
        {
            // The null-forgiving operator relies on the whitespace check just above.
            titleRow.Children.Add(MelvivikHubUi.MakeBadge(BusinessTypeLabel(app.BusinessType!), $"{accent}Brush"));
        }

        if (comingSoon)
        {
            titleRow.Children.Add(MelvivikHubUi.PillBadge("Скоро", "HubMutedTextBrush"));
        }

        var sub = SubscriptionBadge(app.Subscription);
        // A badge is added only when SubscriptionBadge returns a value with both a text and a
        // brush key; a null result or a missing part adds nothing.
        if (sub is { } badge && badge.Text is not null && badge.BrushKey is not null)
        {
            titleRow.Children.Add(MelvivikHubUi.PillBadge(badge.Text, badge.BrushKey));
        }
        body.Children.Add(titleRow);

        body.Children.Add(new TextBlock
        {
            Text = app.DescriptionRu,
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });

        // The price line appears only for a set, positive price, so a null or zero price omits it.
        // The decimal is cast to double for FmtQty.
        if (app.MonthlyPrice is { } price && price > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = $"от {MelvivikHubUi.FmtQty((double)price)} сомони/мес",
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                Foreground = MelvivikHubUi.Res($"{accent}Brush"),
            });
        }

        // Builds the subscription line from the business name, then the plan and the period end
        // when present, joined with " · ". The UTC end is converted to local time and formatted
        // dd.MM.yyyy.
        if (app.Subscription is { } s)
        {
            var subLine = $"Подписка: {s.BusinessName}";
            if (!string.IsNullOrWhiteSpace(s.PlanName))
            {
                subLine += $" · {s.PlanName}";
            }

            if (s.CurrentPeriodEndsAtUtc is { } until)
            {
                subLine += $" · до {until.ToLocalTime():dd.MM.yyyy}";
            }

            body.Children.Add(new TextBlock
            {
                Text = subLine,
                FontSize = 11,
                Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // The order of the branches matters. Because the first two check !comingSoon, a
        // coming-soon Ixroto or Plumber falls through to the disabled button, and the website
        // branch is reached only by other available apps.
        if (isIxroto && !comingSoon)
        {
            body.Children.Add(BuildIxrotoActions());
        }
        else if (isPlumber && !comingSoon)
        {
            body.Children.Add(BuildPlumberActions());
        }
        else if (comingSoon)
        {
            var soon = MelvivikHubUi.SoftButton("Узнать первым");
            soon.IsEnabled = false;
            soon.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(soon);
        }
        else if (!string.IsNullOrWhiteSpace(app.WebsiteUrl))
        {
            var openSite = MelvivikHubUi.SoftButton("Сайт приложения");
            openSite.HorizontalAlignment = HorizontalAlignment.Left;
            // The lambda captures this local, so the click opens the address read when the card
            // was built.
            var url = app.WebsiteUrl;
            openSite.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute hands the URL to the shell's default handler. Any exception
                    // is shown through ShowAction rather than escaping the click handler.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ShowAction("Не удалось открыть сайт: " + ex.Message);
                }
            };
            body.Children.Add(openSite);
        }

        Grid.SetColumn(body, 1);
        row.Children.Add(body);

        var card = MelvivikHubUi.Card(row, 18);
        if (comingSoon)
        {
            card.Opacity = 0.72;
        }

        return card;
    }

    /// <summary>
    /// Builds the Ixroto panel: a primary button, a retry button, a progress bar, progress text and
    /// error text. All of them are redrawn by the local RenderIxrotoAction from
    /// ixroto.GetRuntimeStatus(). Nothing here polls, so the panel refreshes only when built and
    /// after each click's await completes.
    /// </summary>
    private StackPanel BuildIxrotoActions()
    {
        var box = new StackPanel { Spacing = 8 };
        var progressText = new TextBlock { Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        var errorText = new TextBlock { Foreground = MelvivikHubUi.Res("HubDangerBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var action = MelvivikHubUi.PrimaryButton("…");
        action.HorizontalAlignment = HorizontalAlignment.Left;
        var retry = MelvivikHubUi.SoftButton("Повторить");
        retry.Visibility = Visibility.Collapsed;
        row.Children.Add(action);
        row.Children.Add(retry);

        void RenderIxrotoAction()
        {
            var status = ixroto.GetRuntimeStatus();
            // The button is disabled for "busy" and "install-pending". These compares are exact,
            // unlike the case-insensitive "install" check for retry below.
            action.IsEnabled = status.Action != "busy" && status.Action != "install-pending";
            // Any other action value, including null, falls to the launch label.
            action.Content = status.Action switch
            {
                "install-pending" => "Ожидается установка Ixroto",
                "busy" => "Идёт работа с Ixroto",
                "install" => "Установить Ixroto",
                "configure" => "Открыть настройку",
                _ => "Запустить Ixroto",
            };
            progressText.Visibility = string.IsNullOrWhiteSpace(status.Progress) ? Visibility.Collapsed : Visibility.Visible;
            progressText.Text = status.Progress ?? "";
            // A known percent gives a determinate bar, with Maximum 100. If there is no percent
            // but the status is busy, the bar is indeterminate; otherwise the bar is hidden.
            if (status.Percent is int percent)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = percent;
                progressBar.Visibility = Visibility.Visible;
            }
            else if (status.Busy)
            {
                progressBar.IsIndeterminate = true;
                progressBar.Visibility = Visibility.Visible;
            }
            else
            {
                progressBar.Visibility = Visibility.Collapsed;
            }

            errorText.Visibility = string.IsNullOrWhiteSpace(status.LastError) ? Visibility.Collapsed : Visibility.Visible;
            errorText.Text = status.LastError ?? "";
            // Retry is visible only for the install action when not busy. Its click calls
            // InstallOrUpdateAsync directly, with preview off and interactive on.
            retry.Visibility = "install".Equals(status.Action, StringComparison.OrdinalIgnoreCase) && !status.Busy
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        action.Click += async (_, _) =>
        {
            // Sends the current access token. After the await the status is redrawn first, so the
            // button label reflects the result before the outcome text is shown.
            var outcome = await ixroto.PerformPrimaryActionAsync(api.AccessToken);
            RenderIxrotoAction();
            if (outcome != "needs-auth" && outcome != "launch-needs-auth")
            {
                ShowAction(outcome);
            }
        };
        retry.Click += async (_, _) =>
        {
            var outcome = await ixroto.InstallOrUpdateAsync(includePreview: false, interactive: true);
            RenderIxrotoAction();
            ShowAction(outcome);
        };
        // The first render replaces the "…" placeholder label with the real action before the
        // panel is shown.
        RenderIxrotoAction();

        box.Children.Add(row);
        box.Children.Add(progressBar);
        box.Children.Add(progressText);
        box.Children.Add(errorText);
        return box;
    }

    /// <summary>
    /// Builds the Plumber panel with the same layout and controls as the Ixroto panel, driven by
    /// the plumber service.
    /// </summary>
    private StackPanel BuildPlumberActions()
    {
        var box = new StackPanel { Spacing = 8 };
        var progressText = new TextBlock { Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        var errorText = new TextBlock { Foreground = MelvivikHubUi.Res("HubDangerBrush"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var action = MelvivikHubUi.PrimaryButton("…");
        action.HorizontalAlignment = HorizontalAlignment.Left;
        var retry = MelvivikHubUi.SoftButton("Повторить");
        retry.Visibility = Visibility.Collapsed;
        row.Children.Add(action);
        row.Children.Add(retry);

        // This is the same rendering as for Ixroto, with Plumber's texts and service.
        void RenderAction()
        {
            var status = plumber.GetRuntimeStatus();
            // This disables the button while busy or waiting for install, as for Ixroto.
            action.IsEnabled = status.Action != "busy" && status.Action != "install-pending";
            action.Content = status.Action switch
            {
                "install-pending" => "Ожидается установка",
                "busy" => "Идёт работа с MELVIVIK Plumber",
                "install" => "Установить MELVIVIK Plumber",
                "configure" => "Запустить настройку",
                _ => "Открыть",
            };
            progressText.Visibility = string.IsNullOrWhiteSpace(status.Progress) ? Visibility.Collapsed : Visibility.Visible;
            progressText.Text = status.Progress ?? "";
            if (status.Percent is int pct)
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = pct;
                progressBar.Visibility = Visibility.Visible;
            }
            else if (status.Busy)
            {
                progressBar.IsIndeterminate = true;
                progressBar.Visibility = Visibility.Visible;
            }
            else
            {
                progressBar.Visibility = Visibility.Collapsed;
            }

            errorText.Visibility = string.IsNullOrWhiteSpace(status.LastError) ? Visibility.Collapsed : Visibility.Visible;
            errorText.Text = status.LastError ?? "";
            retry.Visibility = "install".Equals(status.Action, StringComparison.OrdinalIgnoreCase) && !status.Busy
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // As for Ixroto, the view is refreshed after the call and the two auth outcomes are not
        // shown.
        action.Click += async (_, _) =>
        {
            var outcome = await plumber.PerformPrimaryActionAsync(api.AccessToken);
            RenderAction();
            if (outcome != "needs-auth" && outcome != "launch-needs-auth")
            {
                ShowAction(outcome);
            }
        };
        retry.Click += async (_, _) =>
        {
            // Retry reinstalls without preview and interactively. Every outcome is shown,
            // including any auth outcome.
            var outcome = await plumber.InstallOrUpdateAsync(includePreview: false, interactive: true);
            RenderAction();
            ShowAction(outcome);
        };
        // The first render replaces the "…" placeholder.
        RenderAction();

        box.Children.Add(row);
        box.Children.Add(progressBar);
        box.Children.Add(progressText);
        box.Children.Add(errorText);
        return box;
    }

    /// <summary>
    /// The version text fills the star column, and the update button sits in the auto column on the
    /// right.
    /// </summary>
    private Border BuildAppsFooter()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var versionText = new TextBlock
        {
            Text = "LORSABEX · версия " + HubSelfUpdater.CurrentVersion(),
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(versionText);

        var btn = MelvivikHubUi.SoftButton("Проверить обновления");
        btn.Click += (_, _) =>
        {
            // Switches to the Settings panel first, then starts the manual update check without
            // awaiting it; the task is discarded.
            ShowPanel(HubNav.Settings);
            _ = CheckForUpdatesManualAsync();
        };
        Grid.SetColumn(btn, 1);
        grid.Children.Add(btn);

        return MelvivikHubUi.Card(grid, 14);
    }

    /// <summary>
    /// Builds the detail section and stores the header, status and content controls in fields.
    /// Later opens and loads write into those fields, so building the section again replaces the
    /// controls they point to.
    /// </summary>
    private FrameworkElement BuildBusinessDetailSection()
    {
        var backBtn = MelvivikHubUi.SoftButton("← Назад");
        backBtn.HorizontalAlignment = HorizontalAlignment.Left;
        // Back returns to whichever panel OpenBusinessDetail recorded as the caller.
        backBtn.Click += (_, _) => ShowPanel(detailReturnNav);

        detailHeaderName = new TextBlock
        {
            Text = "",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = MelvivikHubUi.Res("HubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        headerRow.Children.Add(backBtn);
        headerRow.Children.Add(detailHeaderName);

        var periodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        periodRow.Children.Add(new TextBlock { Text = "Период:", VerticalAlignment = VerticalAlignment.Center, Foreground = MelvivikHubUi.Res("HubTextBrush") });

        // The list is cleared first so a rebuild does not leave old toggles in the list that
        // SetDetailPeriod walks.
        detailPeriodButtons.Clear();
        foreach (var (label, days) in new[] { ("1 день", 1), ("7 дней", 7), ("30 дней", 30) })
        {
            // The initial check state comes from detailDays. Each click lambda captures its own
            // days value (1, 7 or 30).
            var btn = new ToggleButton { Content = label, MinWidth = 92, IsChecked = days == detailDays };
            btn.Click += (_, _) => SetDetailPeriod(days);
            detailPeriodButtons.Add((btn, days));
            periodRow.Children.Add(btn);
        }

        detailStatus = new TextBlock { Text = "Загружаем аналитику…", Foreground = MelvivikHubUi.Res("HubMutedTextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        detailContent = new StackPanel { Spacing = 12 };

        var box = new StackPanel { Spacing = 12 };
        box.Children.Add(headerRow);
        box.Children.Add(periodRow);
        box.Children.Add(detailStatus);
        box.Children.Add(detailContent);

        return MelvivikHubUi.WrapScroll(box);
    }

    private void OpenBusinessDetail(Guid businessId, string businessName, HubNav returnNav)
    {
        // Only a change of business id drops the cached data, the selected store and the drawn
        // content. Reopening the same business keeps them.
        detailReturnNav = returnNav;
        var businessChanged = detailBusinessId != businessId;
        detailBusinessId = businessId;
        detailBusinessName = businessName;
        if (businessChanged)
        {
            detailData = null;
            detailSelectedStoreId = null;
            detailContent?.Children.Clear();
        }
        if (detailHeaderName is not null)
        {
            detailHeaderName.Text = businessName;
        }

        ShowPanel(HubNav.BusinessDetail);
        // Шапка всегда = название выбранного бизнеса (вместо общего «Аналитика»);
        // не ждём загрузку данных, чтобы заголовок менялся мгновенно при смене бизнеса.
        PanelTitle.Text = businessName;
        // Loads when the business changed or no data is held. Reopening the same business with
        // data shows the existing render without a request.
        if (businessChanged || detailData is null)
        {
            _ = LoadBusinessDetailAsync();
        }
    }

    private void SetDetailPeriod(int days)
    {
        // Re-syncs every toggle, so clicking the already-checked toggle, which would uncheck
        // itself, stays checked.
        foreach (var (button, value) in detailPeriodButtons)
        {
            button.IsChecked = value == days;
        }

        // The same period with data already held needs no request. The same period with no data,
        // for example after a failure, loads again.
        if (detailDays == days && detailData is not null)
        {
            return;
        }

        detailDays = days;
        _ = LoadBusinessDetailAsync();
    }

    /// <summary>
    /// Allows one request at a time. A call made while detailLoading is set returns at once, and
    /// the finally block catches up. Trace: a 1-day load is running and the user picks 7, so
    /// detailDays becomes 7 and that load returns as busy. The 1-day answer arrives and is dropped
    /// by the mismatch check, then the finally block sees 1 != 7 and starts the 7-day load.
    /// </summary>
    private async Task LoadBusinessDetailAsync()
    {
        if (detailLoading || detailBusinessId is not { } bid || detailStatus is null || detailContent is null)
        {
            return;
        }

        detailLoading = true;
        detailStatus.Visibility = Visibility.Visible;
        detailStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
        detailStatus.Text = "Загружаем аналитику…";

        // The period is read before the await, so the checks after it can tell whether the
        // selection moved during the request.
        var days = detailDays;
        try
        {
            // The result carries the data together with its state string and as-of time, which
            // RenderBusinessDetail and the stale banner use.
            var (data, state, asOf) = await api.GetBusinessAnalyticsAsync(bid, days);
            // A business or period picked meanwhile was dropped above as busy: this answer is not
            // its data, so it is neither stored nor shown, and the finally loads the new choice.
            if (detailBusinessId != bid || detailDays != days)
            {
                return;
            }
            detailData = data;
            detailDataState = state;
            detailAsOfUtc = asOf;
            RenderBusinessDetail(data);
        }
        catch (HubApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // No data is held after a failure, so picking the same period or business again retries.
            detailData = null;
            // On 404 the old content is cleared and a warning is shown instead.
            detailContent.Children.Clear();
            detailStatus.Visibility = Visibility.Visible;
            detailStatus.Foreground = MelvivikHubUi.Res("HubWarnBrush");
            detailStatus.Text = "Данных пока нет: бизнес не подключён к источнику или аналитика ещё не собрана.";
        }
        catch (Exception ex)
        {
            // On any other failure only the status changes to the error text. Content drawn
            // earlier stays in place below it.
            detailData = null;
            detailStatus.Visibility = Visibility.Visible;
            detailStatus.Foreground = MelvivikHubUi.Res("HubDangerBrush");
            detailStatus.Text = "Не удалось загрузить аналитику: " + ex.Message;
        }
        finally
        {
            // The flag is reset before the re-check, so the follow-up load is not dropped as busy.
            detailLoading = false;
            if (detailBusinessId != bid || detailDays != days)
            {
                _ = LoadBusinessDetailAsync();
            }
        }
    }

    /// <summary>
    /// Draws, in order, the stale and collecting banners, the summary tiles, and then the cards for
    /// one selected store. The status line is hidden once data is drawn.
    /// </summary>
    private void RenderBusinessDetail(HubAnalyticsSummaryDto data)
    {
        if (detailStatus is null || detailContent is null)
        {
            return;
        }

        detailStatus.Visibility = Visibility.Collapsed;
        detailContent.Children.Clear();

        // The stale banner depends on the state saved by the last load, compared without case.
        if (string.Equals(detailDataState, "stale", StringComparison.OrdinalIgnoreCase))
        {
            detailContent.Children.Add(BuildStaleBanner());
        }

        if (data.Collection is not null)
        {
            detailContent.Children.Add(BuildCollectingBanner(data.Collection));
        }

        detailContent.Children.Add(BuildDetailTiles(data));

        // With no stores, only the tiles and a message are shown and no store is selected.
        if (data.Stores.Count == 0)
        {
            detailContent.Children.Add(new TextBlock
            {
                Text = "Пока нет данных по точкам за выбранный период.",
                Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        // Keeps the previously selected store if it is still in the list, otherwise takes the
        // first. The choice is written back so a later render with a new period keeps it.
        var selectedStore = data.Stores.FirstOrDefault(s => s.StoreId == detailSelectedStoreId) ?? data.Stores[0];
        detailSelectedStoreId = selectedStore.StoreId;

        // Store chips appear only when there is more than one store to choose between.
        if (data.Stores.Count > 1)
        {
            detailContent.Children.Add(BuildDetailStoreChips(data.Stores, selectedStore.StoreId));
        }

        // All four cards are built from the selected store only.
        detailContent.Children.Add(BuildRevenueByDayCard(selectedStore));
        detailContent.Children.Add(BuildHoursCard(selectedStore));
        detailContent.Children.Add(BuildTopProductsCard(selectedStore));
        detailContent.Children.Add(BuildStaffProductivityCard(selectedStore));
    }
}
