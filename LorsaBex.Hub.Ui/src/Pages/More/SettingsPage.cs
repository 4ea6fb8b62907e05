/*
 * Builds a settings screen with cards for app updates, language, password change and app
 * information, plus a status strip pinned below them. The update card follows the updater's state:
 * while the page is visible it listens to StateChanged, moves each notification onto the main
 * thread, and then either patches the existing progress bar and caption in place or rebuilds the
 * area for the new state. Password change opens a bottom sheet whose submit handler checks the
 * input locally, sends a PUT request, and completes the sheet's TaskCompletionSource only after a
 * successful response. Failures from checks, retries and password requests are caught and shown in
 * the status strip or the sheet's error label.
 */
namespace LorsaBex.Hub.Pages.More;

public sealed class SettingsPage : ContentPage
{
    private readonly SessionState session;
    private readonly ApiClient api;
    private readonly AppUpdater updater;
    private readonly Label statusLabel;

    // Область «Обновления». Во время загрузки полоска и метка прогресса
    // обновляются на месте, без пересборки области.
    private readonly ContentView updateArea = new();
    /// <summary>
    /// Records which updater state the current content of updateArea was built for, so
    /// RefreshUpdateArea can compare it with updater.CurrentState and choose between updating in
    /// place and rebuilding.
    /// </summary>
    private UpdateState? updateAreaState;
    /// <summary>
    /// Non-null only while the area shows the download layout; every other branch of
    /// BuildUpdateArea clears both, so the in-place path never writes to controls that are no
    /// longer on screen.
    /// </summary>
    private ProgressBar? updateProgressBar;
    private Label? updateProgressLabel;

    public SettingsPage()
    {
        session = AppServices.Get<SessionState>();
        api = AppServices.Get<ApiClient>();
        updater = AppServices.Get<AppUpdater>();
        Title = "Настройки";
        BackgroundColor = Theme.Background;
        statusLabel = UI.Muted("Готово.");

        // The cards scroll in the star row, which takes the remaining height, and the status strip
        // sits in the auto row sized to its content, so it stays visible at the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitionCollection { new(GridLength.Star), new(GridLength.Auto) } };
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children = { UpdatesCard(), LanguageCard(), SecurityCard(), AboutCard() }
            }
        }, 0, 0);
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border { BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14, 10), Content = statusLabel }
            }
        }, 0, 1);
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing the handler before adding it keeps exactly one subscription if OnAppearing runs
        // again without OnDisappearing in between. Removing a handler that is not attached does
        // nothing.
        updater.StateChanged -= OnUpdaterStateChanged;
        updater.StateChanged += OnUpdaterStateChanged;
        // Catches up on any state changes that happened while the page was hidden and not
        // subscribed.
        RefreshUpdateArea();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // While the page is hidden the updater no longer calls into it; OnAppearing refreshes the
        // area when the page returns.
        updater.StateChanged -= OnUpdaterStateChanged;
    }

    /// <summary>
    /// When TryDismissCurrent returns true, the default back handling is skipped and true is
    /// returned, so the first back press closes an open sheet rather than leaving the page.
    /// </summary>
    protected override bool OnBackButtonPressed() => BottomSheet.TryDismissCurrent() || base.OnBackButtonPressed();

    private View UpdatesCard()
    {
        // Fills updateArea before it is placed in the card, so the first render already matches
        // the updater. Later refreshes replace only the area's Content, and the card itself stays
        // in place.
        RefreshUpdateArea();
        return UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UI.TitleWithIcon(Icons.Refresh, Theme.AccentEmerald, Theme.AccentEmeraldSoft, "Обновления"),
                UI.Muted("Текущая версия: " + AppInfo.Current.VersionString),
                updateArea
            }
        });
    }

    /// <summary>
    /// Posting to the main thread lets the updater raise StateChanged from any thread, while all
    /// view changes still happen on the UI thread.
    /// </summary>
    private void OnUpdaterStateChanged() =>
        MainThread.BeginInvokeOnMainThread(RefreshUpdateArea);

    private void RefreshUpdateArea()
    {
        // Пока идёт загрузка, область обновляется на месте: полоска и метка
        // остаются, меняются только их значения.
        static bool SharesDownloadLayout(UpdateState? state) =>
            state is UpdateState.Available or UpdateState.Downloading;
        // Available to Downloading keeps the same bar and only updates its value. Downloading to
        // ReadyToInstall rebuilds the area. On the first call updateAreaState is null, so the area
        // is always built.
        if (SharesDownloadLayout(updateAreaState)
            && SharesDownloadLayout(updater.CurrentState)
            && updateProgressBar is not null)
        {
            updateAreaState = updater.CurrentState;
            updateProgressBar.Progress = updater.Progress;
            if (updateProgressLabel is not null)
            {
                updateProgressLabel.Text = ProgressCaption();
            }
            return;
        }
        // The state is stored before building, so the next refresh compares against the layout
        // that is about to be shown.
        updateAreaState = updater.CurrentState;
        updateArea.Content = BuildUpdateArea();
    }

    /// <summary>
    /// Progress is scaled to a percentage and rounded with Math.Round's default to-even rule: 0.437
    /// becomes 43.7 and then 44, and 0.125 becomes exactly 12.5 and then 12.
    /// </summary>
    private string ProgressCaption() =>
        $"Загружено {(int)Math.Round(updater.Progress * 100)}%";

    private View BuildUpdateArea()
    {
        // Any state not listed below, including UpToDate, falls through to the default branch with
        // the check button.
        switch (updater.CurrentState)
        {
            // Both states use the layout that SharesDownloadLayout recognises. A fresh bar and
            // caption are created here and kept in the fields for in-place updates.
            case UpdateState.Available or UpdateState.Downloading:
                updateProgressBar = new ProgressBar { Progress = updater.Progress, ProgressColor = Theme.Primary };
                updateProgressLabel = UI.Muted(ProgressCaption());
                var downloadArea = new VerticalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        new Label { Text = "Новая версия: " + updater.AvailableVersion, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary }
                    }
                };
                // Release notes are shown only when they are not blank; the null-conditional also
                // covers the case where no release is available.
                if (!string.IsNullOrWhiteSpace(updater.Available?.ReleaseNotes))
                {
                    downloadArea.Children.Add(UI.Muted(updater.Available!.ReleaseNotes));
                }
                downloadArea.Children.Add(updateProgressBar);
                downloadArea.Children.Add(updateProgressLabel);
                return downloadArea;
            case UpdateState.ReadyToInstall:
                updateProgressBar = null;
                updateProgressLabel = null;
                var install = UI.PrimaryButton("Установить");
                // Install is called directly; this handler does no status reporting or error
                // handling.
                install.Clicked += (_, _) => updater.Install();
                return new VerticalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        Badge.Success("Скачано " + updater.AvailableVersion),
                        UI.Muted("Нажмите «Установить» и подтвердите обновление — приложение перезапустится."),
                        install
                    }
                };
            case UpdateState.Failed:
                updateProgressBar = null;
                updateProgressLabel = null;
                var detail = UI.Muted(updater.StatusMessage ?? "Не удалось получить обновление.");
                detail.TextColor = Theme.Danger;
                var retry = UI.PrimaryButton("Повторить");
                // The button stays enabled during the retry. A successful retry shows up through
                // StateChanged rebuilding the area; only exceptions reach the status strip here.
                retry.Clicked += async (_, _) =>
                {
                    try
                    {
                        // Версия уже найдена — докачиваем; иначе проверяем заново.
                        if (updater.Available is not null)
                        {
                            await updater.DownloadAsync();
                        }
                        else
                        {
                            await updater.CheckAsync();
                        }
                    }
                    catch (Exception error)
                    {
                        SetStatus("Повтор не удался: " + Formats.Friendly(error));
                    }
                };
                return new VerticalStackLayout { Spacing = 10, Children = { detail, retry } };
            default:
                var check = UI.PrimaryButton("Проверить");
                updateProgressBar = null;
                updateProgressLabel = null;
                check.Clicked += async (_, _) =>
                {
                    // Disabling the button stops repeated taps from starting overlapping checks,
                    // and finally turns it back on even after an exception. If the check changes
                    // the updater state, the area may be rebuilt and this button replaced.
                    check.IsEnabled = false;
                    SetStatus("Проверяем обновления...");
                    try
                    {
                        await updater.CheckAsync();
                        // Falls back to the generic "done" text when the updater leaves
                        // StatusMessage null.
                        SetStatus(updater.StatusMessage ?? "Готово.");
                    }
                    catch (Exception error)
                    {
                        SetStatus("Проверка не удалась: " + Formats.Friendly(error));
                    }
                    finally
                    {
                        check.IsEnabled = true;
                    }
                };
                var checkArea = new VerticalStackLayout { Spacing = 10 };
                // The badge appears only for UpToDate; other default-branch states show just the
                // button.
                if (updater.CurrentState == UpdateState.UpToDate)
                {
                    checkArea.Children.Add(Badge.Success("У вас последняя версия"));
                }
                checkArea.Children.Add(check);
                return checkArea;
        }
    }

    /// <summary>
    /// Static because it uses no page state; the row is purely informational.
    /// </summary>
    private static View LanguageCard() => UI.Card(new ListRow(
        "Язык: Русский", "Другие языки появятся позже", null, null, null, null,
        false, null, new IconChip(Icons.Language, Theme.AccentIndigo, Theme.AccentIndigoSoft)));

    /// <summary>
    /// The returned task is discarded; ChangePasswordAsync catches its own exceptions and reports
    /// them through the status strip.
    /// </summary>
    private View SecurityCard() => UI.Card(new ListRow(
        "Сменить пароль", "Пароль аккаунта LORSABEX", null, null, null, null,
        true, () => _ = ChangePasswordAsync(), new IconChip(Icons.Lock, Theme.AccentRose, Theme.AccentRoseSoft)));

    private async Task ChangePasswordAsync()
    {
        try
        {
            // One constant drives the placeholder, the length check and the error message, so they
            // cannot disagree.
            const int minimumLength = 6;
            // Passed to BottomSheet.ShowAsync and given a result only after the server accepts the
            // change.
            var completion = new TaskCompletionSource<bool>();
            var currentEntry = UI.Entry("Текущий пароль", string.Empty, isPassword: true);
            var newEntry = UI.Entry($"Новый пароль (мин. {minimumLength} символов)", string.Empty, isPassword: true);
            var repeatEntry = UI.Entry("Повторите новый пароль", string.Empty, isPassword: true);
            var errorLabel = UI.Muted(string.Empty);
            errorLabel.TextColor = Theme.Danger;
            var submit = UI.PrimaryButton("Сменить пароль");
            submit.Clicked += async (_, _) =>
            {
                try
                {
                    // Проверяем и здесь, чтобы не отправлять очевидно неверный пароль.
                    var newPassword = newEntry.Text ?? string.Empty;
                    // For example, "abc12" has length 5, which is below 6, so the error is shown
                    // and no request is sent.
                    if (newPassword.Length < minimumLength)
                    {
                        errorLabel.Text = $"Новый пароль должен быть не короче {minimumLength} символов.";
                        return;
                    }
                    // Null entry texts are treated as empty strings on both sides of the
                    // comparison.
                    if (newPassword != (repeatEntry.Text ?? string.Empty))
                    {
                        errorLabel.Text = "Пароли не совпадают.";
                        return;
                    }

                    // Disabled for the duration of the request to prevent duplicate submissions.
                    // Failure paths enable it again; after success it stays disabled.
                    submit.IsEnabled = false;
                    using var response = await api.PutAsJsonRawAsync(
                        "/api/hub/auth/password",
                        new ChangePasswordRequest(currentEntry.Text ?? string.Empty, newPassword));
                    // The body is read before the status check so that its JSON can supply the
                    // error text as well as the success message.
                    var responseText = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // Текст ошибки берём из ответа сервера, если он есть.
                        errorLabel.Text = ExtractJsonText(responseText, "error") ?? $"Пароль не изменён. HTTP {(int)response.StatusCode}";
                        // Enabled again so the user can correct the fields and resend without
                        // reopening the sheet.
                        submit.IsEnabled = true;
                        return;
                    }
                    SetStatus(ExtractJsonText(responseText, "message") ?? "Пароль обновлён.");
                    // TrySetResult ignores the call if the source is already completed, where
                    // SetResult would throw.
                    completion.TrySetResult(true);
                }
                catch (Exception error)
                {
                    errorLabel.Text = "Нет связи с сервером: " + Formats.Friendly(error);
                    submit.IsEnabled = true;
                }
            };

            var body = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    UI.Muted("Пароль используется для входа в LORSABEX на всех устройствах."),
                    currentEntry, newEntry, repeatEntry, errorLabel, submit
                }
            };
            // Exceptions from building or showing the sheet are caught below and reported in the
            // status strip.
            await BottomSheet.ShowAsync(this, "Сменить пароль", body, completion);
        }
        catch (Exception error)
        {
            SetStatus("Пароль не изменён: " + Formats.Friendly(error));
        }
    }

    /// <summary>
    /// Returns the string value of a top-level property, or null when the property is absent, the
    /// text is not JSON, the root is not an object, or the value is not a string; the last two
    /// throw and are caught. For example, {"error":"x"} with "error" gives "x", and an HTML error
    /// page gives null.
    /// </summary>
    private static string? ExtractJsonText(string json, string property)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(property, out var value) ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    private View AboutCard() => UI.Card(new VerticalStackLayout
    {
        Spacing = 6,
        Children =
        {
            UI.TitleWithIcon(Icons.Description, Theme.AccentAmber, Theme.AccentAmberSoft, "О приложении"),
            UI.Muted("Версия: " + AppInfo.Current.VersionString),
            UI.Muted("Сервер: " + session.ApiUrl),
            UI.Muted("LORSABEX — бесплатный хаб для всех ваших бизнесов.")
        }
    });

    /// <summary>
    /// Every message shares this one label, so the most recent call replaces whatever was shown
    /// before.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}
