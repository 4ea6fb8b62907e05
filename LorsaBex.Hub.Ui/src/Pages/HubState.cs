namespace LorsaBex.Hub.Pages;

/// <summary>Shared period selector state. Defaults to the last 7 days.</summary>
public static class HubState
{
    /// <summary>
    /// Unrecognised values fall through to 7 days in PeriodDays.
    /// </summary>
    public static string Period = "7d"; // today | 7d | 30d
    /// <summary>
    /// Set by callers to request a live refresh; its reset depends on the code that reads it.
    /// </summary>
    public static bool ForceNetworkOnce;
    /// <summary>
    /// Maps the period string to a day count: "today" gives 1, "30d" gives 30, anything else gives
    /// 7.
    /// </summary>
    public static int PeriodDays() => Period switch { "today" => 1, "30d" => 30, _ => 7 };
}
