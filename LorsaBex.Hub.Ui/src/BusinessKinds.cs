namespace LorsaBex.Hub;

/// <summary>Business types the hub knows, with the title, glyph and colours every page shows for them.</summary>
public static class BusinessKinds
{
    public sealed record Kind(string Code, string TitleRu, string Glyph, Color Strong, Color Soft);

    /// <summary>In the order the type picker shows them; the codes are the server's.</summary>
    public static IReadOnlyList<Kind> All { get; } =
    [
        new("Pharmacy", "Аптека", Icons.LocalPharmacy, Theme.AccentTeal, Theme.AccentTealSoft),
        new("Cargo", "Карго", Icons.LocalShipping, Theme.AccentViolet, Theme.AccentVioletSoft),
        new("Retail", "Магазин", Icons.Storefront, Theme.AccentSky, Theme.AccentSkySoft),
        new("Restaurant", "Ресторан", Icons.Restaurant, Theme.AccentAmber, Theme.AccentAmberSoft),
        new("Services", "Услуги", Icons.Handyman, Theme.AccentRose, Theme.AccentRoseSoft),
        new("Other", "Другое", Icons.BusinessCenter, Theme.AccentIndigo, Theme.AccentIndigoSoft),
    ];

    /// <summary>The kind of a type code, ignoring case; an unknown or null code gives "Other".</summary>
    public static Kind For(string? code) =>
        All.FirstOrDefault(k => string.Equals(k.Code, code, StringComparison.OrdinalIgnoreCase)) ?? All[^1];
}
