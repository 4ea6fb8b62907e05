namespace LorsaBex.Hub.WinUI;

/// <summary>
/// The window's sections. BusinessDetail has no nav button; it opens from a business card.
/// </summary>
internal enum HubNav
{
    Portfolio,
    Registry,
    Staff,
    Advisor,
    Apps,
    Updates,
    Settings,
    BusinessDetail,
}
