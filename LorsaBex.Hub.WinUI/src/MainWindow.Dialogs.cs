/*
 * Builds and shows three modal dialogs for the main window: adding a business with a type picker,
 * changing the account password, and confirming that a business should be archived. Each dialog is
 * assembled in code and shown with ShowAsync. The add and password dialogs validate input and call
 * the API inside their primary-button handler, where a failure shows red error text and cancels
 * the click so the dialog stays open. Their outcome is stored in a local variable that is checked
 * after ShowAsync returns. After a business is added or archived, portfolioData is cleared and
 * LoadRegistryAsync reloads the registry.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task OpenAddBusinessDialogAsync()
    {
        // Without authentication the method returns silently and shows no dialog.
        if (!api.IsAuthenticated)
        {
            return;
        }

        TextBox nameBox = MelvivikHubUi.InputField("Название бизнеса", "Например: Аптека на Рудаки");

        TextBlock typeLabel = new()
        {
            Text = "Тип бизнеса",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush")
        };

        // A one-element array lets every tile's click lambda read and write the same selection. It
        // stays null if no tile is clicked, and null is then sent as the business type.
        string?[] selectedType = new string?[1];
        List<(ToggleButton button, string value)> typeButtons = new();

        VariableSizedWrapGrid typeGrid = new()
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 118,
            ItemHeight = 92
        };

        foreach (string value in new[] { "Pharmacy", "Cargo", "Retail", "Restaurant", "Services", "Other" })
        {
            StackPanel tileContent = new()
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Border chip = MelvivikHubUi.IconChip(BusinessTypeGlyph(value), BusinessTypeAccent(value), 34);
            chip.HorizontalAlignment = HorizontalAlignment.Center;
            tileContent.Children.Add(chip);
            tileContent.Children.Add(new TextBlock
            {
                Text = BusinessTypeLabel(value),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = MelvivikHubUi.Res("HubTextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            ToggleButton button = new()
            {
                Content = tileContent,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(6),
                Margin = new Thickness(0, 0, 8, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            // Each click re-syncs every tile so only the clicked one is checked. Clicking an
            // already checked tile leaves it checked, because the handler sets it back to true
            // after the ToggleButton unchecks it.
            button.Click += (_, _) =>
            {
                selectedType[0] = value;
                foreach ((ToggleButton b, string v) in typeButtons)
                    b.IsChecked = v == selectedType[0];
            };

            // The handler reads typeButtons when it runs, not when it is created, so it sees all
            // six tiles even though they are added later in this loop.
            typeButtons.Add((button, value));
            typeGrid.Children.Add(button);
        }

        TextBox notesBox = MelvivikHubUi.InputField("Заметка (необязательно)", "Адрес, ориентир, комментарий…");
        TextBlock errorText = new() { Foreground = MelvivikHubUi.Res("HubDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        StackPanel content = new()
        {
            Spacing = 12,
            Width = 420,
            Children = { nameBox, typeLabel, typeGrid, notesBox, errorText }
        };

        // The ScrollViewer limits the dialog content to 560 pixels of height so the tile grid and
        // fields can scroll.
        ContentDialog dialog = CreateDialog("Добавить бизнес", new ScrollViewer { Content = content, MaxHeight = 560 }, "Добавить");
        // Set only by a successful POST inside the handler, and read after ShowAsync returns.
        BusinessDto? created = null;
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // The deferral keeps the dialog open until the async work finishes. The outer finally
            // completes it on every path, including validation failures and errors.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                if (string.IsNullOrWhiteSpace(nameBox.Text))
                {
                    errorText.Text = "Введите название бизнеса.";
                    errorText.Visibility = Visibility.Visible;
                    // Cancel keeps the dialog open so the user can fix the name.
                    args.Cancel = true;
                    return;
                }

                // Disabling the button during the request stops a second submit. The inner finally
                // turns it back on whether the call succeeds or throws.
                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;

                try
                {
                    // The name is sent trimmed. Notes that are empty or only whitespace are sent
                    // as null instead of an empty string.
                    created = await api.PostAsync<CreateBusinessRequest, BusinessDto>(
                        "/api/hub/businesses",
                        new CreateBusinessRequest(nameBox.Text.Trim(), selectedType[0], string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim()));
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось создать бизнес: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Closing the dialog, or any path where created stays null, ends the method without a
        // message or reload.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || created is null)
            return;

        ShowAction($"Бизнес «{created.Name}» добавлен.");
        portfolioData = null;
        await LoadRegistryAsync();

        // Сразу предлагаем подключить источник данных для нового бизнеса.
        string? firstSource = SourceAppFor(created.Type);
        // For example, if no tile was chosen, created.Type is whatever the server returned. If
        // SourceAppFor gives null for it, the link-source dialog is skipped.
        if (firstSource is not null)
            await ShowLinkSourceDialogAsync(created, firstSource, relink: false);
    }

    private async Task OpenChangePasswordDialogAsync()
    {
        PasswordBox currentBox = MelvivikHubUi.PasswordField("Текущий пароль");
        PasswordBox newBox = MelvivikHubUi.PasswordField("Новый пароль", "Не короче 6 символов");
        PasswordBox repeatBox = MelvivikHubUi.PasswordField("Повторите новый пароль");
        TextBlock errorText = new() { Foreground = MelvivikHubUi.Res("HubDangerBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        StackPanel content = new()
        {
            Spacing = 10,
            Width = 380,
            Children = { currentBox, newBox, repeatBox, errorText }
        };

        ContentDialog dialog = CreateDialog("Сменить пароль", content, "Сохранить");
        bool changed = false;
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // Only the current and new fields are checked for emptiness. An empty repeat field
                // is caught by the mismatch check below. The six-character hint in the placeholder
                // is not checked here.
                if (currentBox.Password.Length == 0 || newBox.Password.Length == 0)
                {
                    errorText.Text = "Заполните оба пароля.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                if (newBox.Password != repeatBox.Password)
                {
                    errorText.Text = "Новый пароль и повтор не совпадают.";
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                s.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;

                try
                {
                    // changed becomes true only if PutAsync returns without throwing.
                    await api.PutAsync("/api/hub/auth/password", new HubChangePasswordRequest(currentBox.Password, newBox.Password));
                    changed = true;
                }
                catch (Exception ex)
                {
                    errorText.Text = "Не удалось сменить пароль: " + ex.Message;
                    errorText.Visibility = Visibility.Visible;
                    // On failure the dialog stays open with the error, so the user can retry
                    // without retyping.
                    args.Cancel = true;
                }
                finally
                {
                    s.IsPrimaryButtonEnabled = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Both conditions are needed, because the Primary result alone does not prove the request
        // succeeded.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && changed)
        {
            ShowAction("Пароль изменён.");
        }
    }

    private async Task ConfirmArchiveBusinessAsync(BusinessDto business)
    {
        // DefaultButton is Close, so pressing Enter cancels instead of archiving.
        ContentDialog dialog = new()
        {
            Title = "Архивировать бизнес?",
            Content = new TextBlock
            {
                Text = $"«{business.Name}» исчезнет из портфеля и списков. Это архивация, а не удаление данных — обратитесь в поддержку, чтобы вернуть бизнес.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Архивировать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // The DELETE, the message and the registry reload all run inside RunAsync. The message is
        // shown before the reload starts, and it is skipped if DeleteAsync throws.
        await RunAsync(async () =>
        {
            await api.DeleteAsync($"/api/hub/businesses/{business.Id}");
            ShowAction($"Бизнес «{business.Name}» отправлен в архив.");
            portfolioData = null;
            await LoadRegistryAsync();
        });
    }
}
