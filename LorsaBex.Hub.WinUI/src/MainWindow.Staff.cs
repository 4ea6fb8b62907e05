/*
 * Builds and fills the staff page, which has a gradient header, a status line and a panel of
 * per-business cards. BuildStaffSection must run first, because LoadStaffAsync and RenderStaff
 * return early while staffStatus or staffContent is null. LoadStaffAsync fetches the overview,
 * stores it in staffData and passes it to RenderStaff; the staffLoading flag blocks overlapping
 * loads, and errors replace the status text using the danger brush. RenderStaff either shows an
 * empty-state message or hides the status line and lists the totals followed by one card per
 * business.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow
{
    private FrameworkElement BuildStaffSection()
    {
        staffStatus = new TextBlock
        {
            Text = "Загружаем сотрудников…",
            Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        staffContent = new StackPanel { Spacing = 12 };

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(MelvivikHubUi.GradientHeader("Сотрудники", "Команды всех ваших бизнесов — люди, роли и фонд зарплат"));
        content.Children.Add(staffStatus);
        content.Children.Add(staffContent);
        return MelvivikHubUi.WrapScroll(content);
    }

    private async Task LoadStaffAsync()
    {
        // A load already in progress, or a section not yet built, makes this call a no-op.
        if (staffLoading || staffStatus is null || staffContent is null) return;
        staffLoading = true;
        // The status is reset to a visible, muted loading message so an earlier error or a
        // collapsed state does not linger during the new request.
        staffStatus.Visibility = Visibility.Visible;
        staffStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
        staffStatus.Text = "Загружаем сотрудников…";
        try
        {
            var overview = await api.GetAsync<StaffResponse>("/api/hub/staff");
            // staffData is stored before rendering, so it is available even if rendering throws
            // and the error text is shown.
            staffData = overview;
            RenderStaff(overview);
        }
        catch (Exception ex)
        {
            // On failure staffContent is not cleared, so previously rendered cards stay visible
            // under the error message.
            staffStatus.Visibility = Visibility.Visible;
            staffStatus.Foreground = MelvivikHubUi.Res("HubDangerBrush");
            staffStatus.Text = $"Не удалось загрузить сотрудников: {ex.Message}";
        }
        finally { staffLoading = false; }
    }

    private void RenderStaff(StaffResponse overview)
    {
        if (staffStatus is null || staffContent is null) return;
        staffContent.Children.Clear();
        // Members are counted across all businesses; two businesses with empty member lists give
        // zero, so only the empty-state message shows and no business cards are built.
        var hasAnyMembers = overview.Businesses.Sum(b => b.Members.Count) > 0;
        if (!hasAnyMembers)
        {
            staffStatus.Visibility = Visibility.Visible;
            staffStatus.Foreground = MelvivikHubUi.Res("HubMutedTextBrush");
            staffStatus.Text = "Пока нет сотрудников. Они появятся после подключения бизнеса к источнику данных (например, IXROTO).";
            return;
        }
        staffStatus.Visibility = Visibility.Collapsed;

        // The column ratio is 1:1:2, and only the first two columns get tiles; with 824 px and two
        // 12 px gaps, each tile is 200 px and 400 px stay empty.
        var totals = new Grid { ColumnSpacing = 12 };
        totals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        totals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        totals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        var activeCard = MelvivikHubUi.MetricTile("\uE716", "Всего активных", overview.TotalActive.ToString(), "HubAccentSky");
        totals.Children.Add(activeCard);
        // Payroll is cast to double for FmtMoney and suffixed as a monthly amount.
        var fundCard = MelvivikHubUi.MetricTile("\uE7EF", "Фонд зарплат", $"{MelvivikHubUi.FmtMoney((double)overview.TotalMonthlyPayroll)}/мес", "HubAccentEmerald");
        Grid.SetColumn(fundCard, 1);
        totals.Children.Add(fundCard);
        staffContent.Children.Add(totals);

        foreach (var business in overview.Businesses)
        {
            staffContent.Children.Add(BuildStaffBusinessCard(business));
        }
    }

    private Border BuildStaffBusinessCard(StaffBusinessDto business)
    {
        var stack = new StackPanel { Spacing = 10 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var icon = MelvivikHubUi.IconChip(BusinessTypeGlyph(business.BusinessType), BusinessTypeAccent(business.BusinessType), 34);
        icon.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(icon);
        header.Children.Add(new TextBlock
        {
            Text = business.BusinessName,
            FontWeight = FontWeights.Bold, FontSize = 20,
            Foreground = MelvivikHubUi.Res("HubTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The badge brush key is built by appending "Brush" to the accent key, so the badge colour
        // matches the icon chip.
        header.Children.Add(MelvivikHubUi.MakeBadge(BusinessTypeLabel(business.BusinessType), BusinessTypeAccent(business.BusinessType) + "Brush"));
        header.Children.Add(MelvivikHubUi.MakeBadge($"Активных: {business.ActiveCount}", "HubMutedTextBrush"));
        // The payroll badge is shown only for a positive amount; zero or negative payroll hides
        // it.
        if (business.MonthlyPayroll > 0)
        {
            header.Children.Add(MelvivikHubUi.MakeBadge($"Фонд ЗП: {MelvivikHubUi.FmtMoney((double)business.MonthlyPayroll)}/мес", "HubAccentDarkBrush"));
        }
        stack.Children.Add(header);

        // An empty business still gets a card with a note, because other businesses may have
        // members that keep the page out of its empty state.
        if (business.Members.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Нет сотрудников.",
                Foreground = MelvivikHubUi.Res("HubMutedTextBrush"),
                FontSize = 12,
            });
        }
        else
        {
            foreach (var member in business.Members)
            {
                stack.Children.Add(BuildStaffMemberRow(member));
            }
        }

        return MelvivikHubUi.WrapCard(stack);
    }
}
