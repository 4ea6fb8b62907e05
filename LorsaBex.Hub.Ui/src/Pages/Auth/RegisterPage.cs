/*
 * Builds the registration screen in code: a gradient header with a back button, and a white panel
 * whose rounded top overlaps the header. The panel holds name, e-mail, password and phone fields.
 * Pressing the register button checks the password length, then passes the raw field values to
 * AuthFlow.RegisterAsync. That call also receives the status setter and an action that replaces
 * the app root with onboarding. The button is disabled for the duration of the call, and every
 * message lands in the one status label.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub.Pages.Auth;

/// <summary>Registration — name, e-mail, password and optional phone.</summary>
public sealed class RegisterPage : ContentPage
{
    /// <summary>
    /// Single message target shared by local validation, AuthFlow's status callback and exception
    /// reports.
    /// </summary>
    private readonly Label statusLabel;

    public RegisterPage()
    {
        Title = "Регистрация";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        var nameEntry = UI.Entry("Ваше имя", string.Empty, false);
        var emailEntry = UI.Entry("E-mail", string.Empty, false);
        emailEntry.Keyboard = Keyboard.Email;
        var passwordEntry = UI.Entry("Пароль (минимум 6 символов)", string.Empty, true);
        var phoneEntry = UI.Entry("Телефон (необязательно)", string.Empty, false);
        phoneEntry.Keyboard = Keyboard.Telephone;

        statusLabel = UI.Muted("");

        // Toggles password masking and swaps the glyph: masked shows Visibility, unmasked shows
        // VisibilityOff.
        var eye = UI.IconButton(Icons.Visibility, Theme.TextPlaceholder,
            Colors.Transparent, 40, 22);
        eye.Clicked += (_, _) =>
        {
            passwordEntry.IsPassword = !passwordEntry.IsPassword;
            eye.Text = passwordEntry.IsPassword ? Icons.Visibility : Icons.VisibilityOff;
        };

        var registerButton = UI.PrimaryButton("Создать аккаунт");
        registerButton.Clicked += async (_, _) =>
        {
            try
            {
                // Null text counts as empty, so an empty password fails here. Only the password
                // length is checked locally; the other fields go to AuthFlow as they are,
                // including a blank phone.
                if ((passwordEntry.Text ?? string.Empty).Length < 6)
                {
                    SetStatus("Пароль должен быть не короче 6 символов.");
                    return;
                }

                // Disabled before the await so repeated taps cannot start a second registration
                // while one is running.
                registerButton.IsEnabled = false;
                // If AuthFlow calls the last argument, the root becomes a new navigation stack
                // starting at OnboardingPage, so Back cannot return to this form.
                await AuthFlow.RegisterAsync(nameEntry.Text, emailEntry.Text, passwordEntry.Text,
                    phoneEntry.Text, SetStatus,
                    () => AppRoot.SetRootPage(new NavigationPage(new OnboardingPage())));
            }
            catch (Exception ex)
            {
                SetStatus("Регистрация не выполнена: " + Formats.Friendly(ex));
            }
            finally
            {
                // Re-enabled on every exit path, including success, a thrown error and the early
                // validation return.
                registerButton.IsEnabled = true;
            }
        };

        var back = UI.IconButton(Icons.ArrowBack, Colors.White,
            Colors.White.WithAlpha(0.16f), 44, 22);
        // Pops this page off the surrounding NavigationPage stack, returning to the page that
        // pushed it.
        back.Clicked += async (_, _) => await Navigation.PopAsync();

        // The 44-unit bottom padding leaves room for the panel's negative top margin to overlap
        // the header.
        var header = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(20, 20, 20, 44),
            Children =
            {
                new HorizontalStackLayout { Children = { back } },
                new Label
                {
                    Text = "Создать аккаунт", FontSize = 30,
                    FontAttributes = FontAttributes.Bold, TextColor = Colors.White,
                },
                new Label
                {
                    Text = "Бесплатно. Все ваши бизнесы в одном месте.", FontSize = 16,
                    TextColor = Colors.White.WithAlpha(0.75f),
                },
            },
        };

        // The -28 top margin pulls the panel up over the header, and the matching 28-unit top
        // corners round off that overlap.
        var panel = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(28, 28, 0, 0) },
            Margin = new Thickness(0, -28, 0, 0),
            Padding = new Thickness(20, 26, 20, 28),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    UI.InputField(Icons.Person, nameEntry, null),
                    UI.InputField(Icons.Mail, emailEntry, null),
                    UI.InputField(Icons.Lock, passwordEntry, eye),
                    UI.InputField(Icons.Phone, phoneEntry, null),
                    registerButton,
                    statusLabel,
                },
            },
        };

        var content = new VerticalStackLayout
        {
            Children =
            {
                new Border
                {
                    // Zero stroke, so the gradient header has no border line where the panel
                    // overlaps it.
                    StrokeThickness = 0,
                    Background = UI.HeaderGradient(),
                    Content = header,
                },
                panel,
            },
        };

        // Wrapped in a ScrollView so the form can still be scrolled when it is taller than the
        // screen.
        Content = new ScrollView { Content = content, BackgroundColor = Theme.Background };
    }

    /// <summary>
    /// Replaces any previous message rather than appending to it.
    /// </summary>
    private void SetStatus(string message) => statusLabel.Text = message;
}
