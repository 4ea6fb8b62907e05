/*
 * Holds named string constants, each a single character from the Unicode Private Use Area, so what
 * appears on screen depends on the font that draws it. Views such as AdvisorPage pass these names
 * into metric tiles, icon chips and empty states instead of writing escape codes inline.
 */
namespace LorsaBex.Hub;

/// <summary>
/// Because these are const, each value is copied into every calling assembly when that assembly is
/// built, so changing one takes a rebuild of those callers.
/// </summary>
public static class Icons
{
    public const string Home = "\uE88A";
    public const string Insights = "\uF092";
    public const string BarChart = "\uE26B";
    public const string Inventory2 = "\uE1A1";
    public const string AccountBalanceWallet = "\uE850";
    public const string MoreHoriz = "\uE5D3";
    public const string Search = "\uE8B6";
    public const string Add = "\uE145";
    public const string Close = "\uE5CD";
    public const string ChevronRight = "\uE5CC";
    public const string ArrowBack = "\uE5C4";
    public const string Person = "\uE7FD";
    public const string Group = "\uE7EF";
    public const string Storefront = "\uEA12";
    public const string LocalShipping = "\uE558";
    public const string ReceiptLong = "\uEF6E";
    public const string Payments = "\uEF63";
    /// <summary>
    /// TrendingUp marks the advisor's yearly opportunity tile.
    /// </summary>
    public const string TrendingUp = "\uE8E5";
    /// <summary>
    /// Warning backs the warning-severity chip on advisor insight cards and also marks the Critical
    /// metric tile; Error, below, backs the critical-severity chip.
    /// </summary>
    public const string Warning = "\uE002";
    public const string Error = "\uE000";
    public const string CheckCircle = "\uE86C";
    public const string Sync = "\uE627";
    public const string Settings = "\uE8B8";
    public const string Logout = "\uE9BA";
    public const string Edit = "\uE3C9";
    public const string Delete = "\uE872";
    public const string Visibility = "\uE8F4";
    public const string VisibilityOff = "\uE8F5";
    public const string ShoppingCart = "\uE8CC";
    public const string Category = "\uE574";
    public const string BadgeIcon = "\uEA67";
    public const string Schedule = "\uE8B5";
    public const string AttachMoney = "\uE227";
    public const string CreditCard = "\uE870";
    public const string AccountCircle = "\uE853";
    public const string Refresh = "\uE5D5";
    public const string Phone = "\uE0CD";
    public const string CalendarMonth = "\uEBCC";
    public const string Medication = "\uF033";
    public const string ExpandMore = "\uE5CF";
    public const string ExpandLess = "\uE5CE";
    public const string Check = "\uE5CA";
    public const string Store = "\uE8D1";
    public const string Notifications = "\uE7F4";
    public const string Description = "\uE873";
    public const string Tune = "\uE429";
    public const string Menu = "\uE5D2";
    public const string Apps = "\uE5C3";
    public const string LocalPharmacy = "\uE550";
    public const string Restaurant = "\uE56C";
    public const string Handyman = "\uEA3C";
    public const string Link = "\uE157";
    /// <summary>
    /// Info is the fallback chip for any insight severity other than critical or warning, including
    /// a missing one.
    /// </summary>
    public const string Info = "\uE88E";
    public const string Mail = "\uE158";
    public const string Lock = "\uE897";
    public const string OpenInNew = "\uE89E";
    public const string Download = "\uF090";
    /// <summary>
    /// Lightbulb appears on both the insight-count tile and the advisor's empty state.
    /// </summary>
    public const string Lightbulb = "\uE0F0";
    public const string Language = "\uE894";
    public const string RocketLaunch = "\uEB9B";
    public const string BusinessCenter = "\uEB3F";
    public const string Hub = "\uE9F4";
}
