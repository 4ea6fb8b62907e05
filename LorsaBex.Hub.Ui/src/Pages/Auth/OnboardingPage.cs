/*
 * Runs a three-step setup wizard: confirming the account, creating a first business, and
 * optionally linking an external source app. Each Render method moves the StepIndicator, clears
 * stepHost and rebuilds that step's controls, so only one step's widgets are shown at a time. The
 * business step posts to the hub API and stores the new id and type in fields, and the link step
 * then hands that id to the link page. The skip buttons, the back button and the link pages'
 * callbacks all replace the app root with the hub.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Graphics;
using LorsaBex.Hub.Pages.Businesses;

namespace LorsaBex.Hub.Pages.Auth;

public sealed class OnboardingPage : ContentPage
{
    /// <summary>
    /// Three steps, starting at index 0. The Render methods set it to 0, 1 and 2.
    /// </summary>
    private readonly StepIndicator steps = new(3, 0);
    private readonly Label stepTitle;
    private readonly VerticalStackLayout stepHost = new() { Spacing = 12 };
    private readonly Label statusLabel;
    /// <summary>
    /// Set only after a successful create. It stays Guid.Empty when no id could be read from the
    /// response.
    /// </summary>
    private Guid createdBusinessId;
    private string? createdBusinessType;

    public OnboardingPage()
    {
        Title = "Начало работы";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        stepTitle = new Label { FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary };
        statusLabel = UI.Muted(string.Empty);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(20, 40, 20, 28),
                Spacing = 16,
                Children = { steps, stepTitle, stepHost, statusLabel }
            }
        };

        RenderAccountStep();
    }

    /// <summary>
    /// Returning true consumes the back press. Instead of popping the wizard, the app switches its
    /// root to the hub.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        AppRoot.SetRoot(RootKind.Hub);
        return true;
    }

    private void RenderAccountStep()
    {
        steps.SetCurrent(0);
        stepTitle.Text = "Аккаунт";
        stepHost.Children.Clear();

        // Reads the owner name from the shared session state for the greeting.
        var state = AppServices.Get<SessionState>();
        var nextButton = UI.PrimaryButton("Далее");
        nextButton.Clicked += (_, _) => RenderBusinessStep();

        stepHost.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new IconChip(Icons.CheckCircle, Theme.AccentEmerald, Theme.AccentEmeraldSoft, 56, 30) { HorizontalOptions = LayoutOptions.Start },
                new Label { Text = $"Готово, {state.OwnerName}!", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted("Аккаунт создан. Осталось добавить ваш первый бизнес — это займёт меньше минуты.")
            }
        }));
        stepHost.Children.Add(nextButton);
    }

    private void RenderBusinessStep()
    {
        steps.SetCurrent(1);
        stepTitle.Text = "Добавьте первый бизнес";
        stepHost.Children.Clear();
        statusLabel.Text = string.Empty;

        var nameEntry = UI.Entry("Название бизнеса", string.Empty, false);
        var picker = new BusinessTypePicker(null);

        var create = UI.PrimaryButton("Добавить бизнес");
        // Validation failures return before the button is disabled, so it stays usable. Once the
        // request starts, each failure path re-enables it. Success leaves it disabled because the
        // step is replaced or the root changes.
        create.Clicked += async (_, _) =>
        {
            try
            {
                // Trimming first makes a name of only spaces empty, so it is rejected.
                var name = nameEntry.Text?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    SetStatus("Введите название бизнеса.");
                    return;
                }

                if (picker.Selected == null)
                {
                    SetStatus("Выберите тип бизнеса.");
                    return;
                }

                create.IsEnabled = false;
                SetStatus("Сохраняем...");

                var api = AppServices.Get<ApiClient>();
                // The response is disposed when the handler exits, including on the early error
                // return.
                using var response = await api.PostAsJsonRawAsync("/api/hub/businesses", new CreateBusinessRequest(name, picker.Selected, null));
                if (!response.IsSuccessStatusCode)
                {
                    SetStatus(await Formats.ReadErrorAsync(response, "Не удалось добавить бизнес."));
                    create.IsEnabled = true;
                    return;
                }

                // A body that deserialises to null yields Guid.Empty here, which skips the link
                // step below.
                var created = await response.Content.ReadFromJsonAsync<BusinessDto>(ApiClient.JsonOptions);
                createdBusinessId = created?.Id ?? Guid.Empty;
                createdBusinessType = picker.Selected;
                SetStatus(string.Empty);

                // Example: the type "Retail" with a returned id maps to PLUMBER and opens the link
                // step. An unmapped type, or an empty id, goes straight to the hub.
                if (createdBusinessId != Guid.Empty && SourceAppFor(createdBusinessType) is { } source)
                    RenderLinkStep(source);
                else
                    AppRoot.SetRoot(RootKind.Hub);
            }
            catch (Exception exception)
            {
                // Network or deserialisation exceptions land here and re-enable the button so the
                // user can retry.
                SetStatus($"Не удалось добавить бизнес: {Formats.Friendly(exception)}");
                create.IsEnabled = true;
            }
        };

        var skipButton = new Button
        {
            Text = "Пропустить",
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextSecondary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            HeightRequest = 44
        };
        // Skipping leaves the wizard without creating a business.
        skipButton.Clicked += (_, _) => AppRoot.SetRoot(RootKind.Hub);

        stepHost.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UI.Muted("Как называется ваш бизнес и чем он занимается?"),
                UI.InputField(Icons.Storefront, nameEntry),
                picker
            }
        }));
        stepHost.Children.Add(create);
        stepHost.Children.Add(skipButton);
    }

    /// <summary>
    /// Matching ignores case, so "Pharmacy" and "pharmacy" both map to IXROTO; unknown types and null
    /// give null, meaning no link step.
    /// </summary>
    private static string? SourceAppFor(string? businessType) => businessType?.ToLowerInvariant() switch
    {
        "pharmacy" => "IXROTO",
        "retail" => "PLUMBER",
        _ => null
    };

    private void RenderLinkStep(string source)
    {
        steps.SetCurrent(2);
        stepTitle.Text = $"Подключите {source}";
        stepHost.Children.Clear();
        // Clears any message left over from the business step.
        statusLabel.Text = string.Empty;

        var connect = UI.PrimaryButton($"Подключить {source}");
        connect.Clicked += async (_, _) =>
        {
            try
            {
                // Any source other than PLUMBER opens the IXROTO page. Both pages get the id
                // created in the business step and a callback that switches the root to the hub.
                Page page = source == "PLUMBER"
                    ? new LinkPlumberPage(createdBusinessId, () => AppRoot.SetRoot(RootKind.Hub))
                    : new LinkIxrotoPage(createdBusinessId, () => AppRoot.SetRoot(RootKind.Hub));

                // The page is pushed on top of the wizard, so backing out of it returns to this
                // step.
                await Navigation.PushAsync(page);
            }
            catch (Exception exception)
            {
                SetStatus($"Не удалось открыть подключение: {Formats.Friendly(exception)}");
            }
        };

        var skipButton = new Button
        {
            Text = "Пропустить",
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.TextSecondary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            HeightRequest = 44
        };
        skipButton.Clicked += (_, _) => AppRoot.SetRoot(RootKind.Hub);

        // The accent colours and question text are chosen by the same source check, so any source
        // other than PLUMBER gets the IXROTO styling.
        var (sourceColor, sourceSoft) = source == "PLUMBER"
            ? (Theme.AccentSky, Theme.AccentSkySoft)
            : (Theme.AccentTeal, Theme.AccentTealSoft);

        var question = source == "PLUMBER" ? "У вас магазин на PLUMBER?" : "У вас аптека на IXROTO?";

        stepHost.Children.Add(UI.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new IconChip(Icons.Link, sourceColor, sourceSoft, 56, 30) { HorizontalOptions = LayoutOptions.Start },
                new Label { Text = question, FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted("Подключите — выручка и чеки появятся в хабе автоматически. Хаб получит доступ только для чтения к аналитике.")
            }
        }));
        stepHost.Children.Add(connect);
        stepHost.Children.Add(skipButton);
    }

    private void SetStatus(string message) => statusLabel.Text = message;
}
