/*
 * Builds one staff member's card as a three-column grid. The left column is a round avatar showing
 * the name's initial. The middle column holds the name with its badges and, below it, the store.
 * The right column shows the monthly salary when there is one. An inactive member switches the
 * accent from indigo to rose, gets an extra badge, and the whole row is drawn faded.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static LorsaBex.Hub.WinUI.MelvivikHubUi;

namespace LorsaBex.Hub.WinUI;

public sealed partial class MainWindow
{
    private Border BuildStaffMemberRow(StaffMemberDto member)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The accent key is turned into two resource keys by appending "SoftBrush" and "Brush".
        // For example, "HubAccentRose" becomes "HubAccentRoseSoftBrush" and "HubAccentRoseBrush",
        // so every accent used here needs both resources.
        var accent = member.IsActive ? "HubAccentIndigo" : "HubAccentRose";
        // A null or blank name gives "?". Otherwise the name is trimmed first so leading spaces do
        // not produce a blank initial, for example "  anna" gives "A".
        var initial = string.IsNullOrWhiteSpace(member.Name) ? "?" : member.Name.Trim().Substring(0, 1).ToUpperInvariant();
        var avatar = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            Background = Res(accent + "SoftBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = initial,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = Res(accent + "Brush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        grid.Children.Add(avatar);

        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The name is shown untrimmed, as received.
        nameRow.Children.Add(new TextBlock { Text = member.Name, FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = Res("HubTextBrush"), VerticalAlignment = VerticalAlignment.Center });
        // The role badge is added only when the role has non-blank text.
        if (!string.IsNullOrWhiteSpace(member.Role))
        {
            nameRow.Children.Add(MelvivikHubUi.MakeBadge(member.Role, "HubInfoBrush"));
        }
        // The comparison ignores case, so "IXROTO" and "ixroto" both add the badge.
        if (string.Equals(member.Source, "ixroto", StringComparison.OrdinalIgnoreCase))
        {
            nameRow.Children.Add(MelvivikHubUi.MakeBadge("IXROTO", "HubAccentTealBrush"));
        }
        if (!member.IsActive)
        {
            nameRow.Children.Add(MelvivikHubUi.MakeBadge("Неактивен", "HubMutedTextBrush"));
        }
        info.Children.Add(nameRow);
        // The store line is added only when it has non-blank text, and it wraps instead of
        // widening the middle column.
        if (!string.IsNullOrWhiteSpace(member.StoreName))
        {
            info.Children.Add(new TextBlock { Text = member.StoreName, Foreground = Res("HubMutedTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
        // The middle column is the star column, so it takes the remaining width and leaves the
        // salary column at its natural width.
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // The pattern matches only a non-null value, and zero or negative amounts show nothing.
        // For example, 45000 is converted to double for FmtMoney and "/мес" is appended.
        if (member.MonthlySalary is decimal salary && salary > 0)
        {
            var salaryText = new TextBlock
            {
                Text = MelvivikHubUi.FmtMoney((double)salary) + "/мес",
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                Foreground = Res("HubTextBrush"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(salaryText, 2);
            grid.Children.Add(salaryText);
        }

        var row = new Border
        {
            Child = grid,
            Background = Res("HubSurfaceSoftBrush"),
            BorderBrush = Res("HubBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10, 12, 10)
        };
        if (!member.IsActive)
        {
            // The opacity fades the whole row, including the avatar, the badges and the salary.
            row.Opacity = 0.55;
        }
        return row;
    }
}
