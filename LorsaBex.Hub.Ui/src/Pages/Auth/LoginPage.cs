/*
 * Builds the sign-in screen: a gradient header above a white card holding e-mail and password
 * fields, a login button, a register button and a status line. The login button passes both field
 * values to AuthFlow.LoginAsync along with SetStatus, so messages from that flow and this page's
 * own error text land in the same label.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace LorsaBex.Hub.Pages.Auth;

public sealed class LoginPage : ContentPage
{
    /// <summary>
    /// Shared target of SetStatus; it is assigned in the constructor before the login handler that
    /// uses it is attached.
    /// </summary>
    private readonly Label statusLabel;

    public LoginPage()
    {
        Title = "LORSABEX";
        BackgroundColor = Theme.Background;
        NavigationPage.SetHasNavigationBar(this, false);

        // Prefills the e-mail from the stored ownerEmail preference, or leaves the field empty
        // when none is saved.
        var emailEntry = UI.Entry("E-mail", Preferences.Default.Get("ownerEmail", string.Empty), false);
        emailEntry.Keyboard = Microsoft.Maui.Keyboard.Email;
        var passwordEntry = UI.Entry("Пароль", string.Empty, isPassword: true);
        var loginButton = UI.PrimaryButton("Войти");
        statusLabel = UI.Muted(string.Empty);

        // The button is disabled for the call and re-enabled in finally, so repeated taps cannot
        // start overlapping logins and the button returns after success or failure. Exceptions
        // become status text instead of escaping the async handler.
        loginButton.Clicked += async (_, _) =>
        {
            try
            {
                loginButton.IsEnabled = false;
                // SetStatus is handed over as a callback so AuthFlow can write its own progress or
                // result messages into statusLabel.
                await AuthFlow.LoginAsync(emailEntry.Text, passwordEntry.Text, SetStatus);
            }
            catch (Exception exception)
            {
                SetStatus($"Вход не выполнен: {Formats.Friendly(exception)}");
            }
            finally
            {
                loginButton.IsEnabled = true;
            }
        };

        var eye = UI.IconButton(Icons.Visibility, Theme.TextPlaceholder, Colors.Transparent, 40, 22);
        // Flips masking and swaps the icon to match: masked shows Visibility, unmasked shows
        // VisibilityOff.
        eye.Clicked += (_, _) =>
        {
            passwordEntry.IsPassword = !passwordEntry.IsPassword;
            eye.Text = passwordEntry.IsPassword ? Icons.Visibility : Icons.VisibilityOff;
        };

        var registerButton = new Button
        {
            Text = "Создать аккаунт",
            BackgroundColor = Theme.PrimarySoft,
            TextColor = Theme.Primary,
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            CornerRadius = 16,
            HeightRequest = 52
        };
        // Pushes registration onto the navigation stack, so going back returns to this page.
        registerButton.Clicked += async (_, _) => await Navigation.PushAsync(new RegisterPage());

        var header = new VerticalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(24, 64, 24, 48),
            Children =
            {
                new BrandMark(72) { HorizontalOptions = LayoutOptions.Start },
                new Label { Text = "LORSABEX", FontSize = 34, FontAttributes = FontAttributes.Bold, TextColor = Colors.White },
                new Label { Text = "Все ваши бизнесы в одном месте", FontSize = 16, TextColor = Colors.White.WithAlpha(0.75f) }
            }
        };

        // The card's -28 top margin pulls it up over the header by the same 28 units as its top
        // corner radius, so the rounded corners sit on the gradient. The header's 48-unit bottom
        // padding leaves room for that overlap.
        var card = new Border
        {
            BackgroundColor = Colors.White,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(28, 28, 0, 0) },
            Margin = new Thickness(0, -28, 0, 0),
            Padding = new Thickness(20, 26, 20, 28),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    new Label { Text = "Вход в аккаунт", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                    UI.InputField(Icons.Mail, emailEntry),
                    UI.InputField(Icons.Lock, passwordEntry, eye),
                    loginButton,
                    registerButton,
                    statusLabel
                }
            }
        };

        Content = new ScrollView
        {
            BackgroundColor = Theme.Background,
            Content = new VerticalStackLayout
            {
                Children =
                {
                    new Border
                    {
                        StrokeThickness = 0,
                        Background = UI.HeaderGradient(),
                        Content = header
                    },
                    card
                }
            }
        };
    }

    private void SetStatus(string message) => statusLabel.Text = message;
}
