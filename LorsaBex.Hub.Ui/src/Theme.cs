/*
 * Holds design tokens as constants and as static read-only colours that the views read directly,
 * for example Primary in the step bars and the chart, and TextSecondary in labels. The colours are
 * parsed from hex strings once, when the class is first used. Each shadow factory builds a new
 * Shadow on every call, so each element gets its own instance. The card shadow falls 4 downward,
 * while the bar shadow is offset 3 upward.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub;

/// <summary>
/// Single source of truth for the native screens' colours, spacing, radii and font
/// metrics. Static <see cref="Color"/> fields double as the palette for controls built in code.
/// </summary>
public static class Theme
{
    // Spacing on a 4pt rhythm.
    public const double SpacingXs = 4;
    /// <summary>
    /// The views in these files set spacings, font sizes and most radii with literals such as 12,
    /// 16, 13 and 11 rather than these constants. Only RadiusFull is referenced, so changing the
    /// other values here does not restyle those controls.
    /// </summary>
    public const double SpacingSm = 8;
    public const double SpacingMd = 12;
    public const double SpacingLg = 16;
    public const double SpacingXl = 20;
    public const double SpacingXxl = 24;

    // Radii: 16 for cards, 12 for controls, pills for chips/avatars.
    public const double RadiusCard = 16;
    public const double RadiusControl = 12;
    public const double RadiusXl = 20;
    /// <summary>
    /// Used as a pill radius, far larger than any shown element, for example the 8-high step
    /// segments.
    /// </summary>
    public const double RadiusFull = 999;

    // Font scale.
    public const double Display = 32;
    public const double Title1 = 26;
    public const double Title2 = 20;
    public const double Body = 16;
    public const double Caption = 13;
    public const double Micro = 11;

    /// <summary>Soft floating shadow for cards.</summary>
    public static Shadow CardShadow() => new()
    {
        Brush = new SolidColorBrush(Color.FromArgb("#0F172A")),
        Opacity = 0.07f,
        Radius = 16,
        Offset = new Point(0, 4),
    };

    /// <summary>Upward tab-bar shadow so the bar floats above the surface.</summary>
    public static Shadow BarShadow() => new()
    {
        Brush = new SolidColorBrush(Color.FromArgb("#0F172A")),
        Opacity = 0.1f,
        Radius = 14,
        Offset = new Point(0, -3),
    };

    // ── Indigo / Violet palette ──
    public static readonly Color Primary = Color.FromArgb("#4338CA");
    public static readonly Color PrimaryPressed = Color.FromArgb("#3730A3");
    public static readonly Color PrimaryAccent = Color.FromArgb("#6366F1");
    public static readonly Color PrimarySoft = Color.FromArgb("#EEF2FF");
    public static readonly Color PrimaryChip = Color.FromArgb("#E0E7FF");

    public static readonly Color Background = Color.FromArgb("#FAFBFC");
    public static readonly Color Surface = Color.FromArgb("#FFFFFF");
    public static readonly Color SurfaceAlt = Color.FromArgb("#F7F8FE");
    public static readonly Color Border = Color.FromArgb("#E0E4F6");
    public static readonly Color BorderSoft = Color.FromArgb("#EAEDFA");

    /// <summary>
    /// TextPrimary has the same hex value as the brush in both shadow factories, but they are
    /// separate parses, so changing one leaves the other unchanged.
    /// </summary>
    public static readonly Color TextPrimary = Color.FromArgb("#0F172A");
    public static readonly Color TextSecondary = Color.FromArgb("#64748B");
    public static readonly Color TextPlaceholder = Color.FromArgb("#94A3B8");

    public static readonly Color Success = Color.FromArgb("#16A34A");
    public static readonly Color SuccessSoft = Color.FromArgb("#DCFCE7");
    public static readonly Color Warning = Color.FromArgb("#F59E0B");
    public static readonly Color WarningSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color Danger = Color.FromArgb("#DC2626");
    public static readonly Color DangerSoft = Color.FromArgb("#FDE7E7");
    public static readonly Color Info = Color.FromArgb("#0EA5E9");

    public static readonly Color Accent2 = Color.FromArgb("#7C3AED");
    public static readonly Color GradientEnd = Color.FromArgb("#6D28D9");
    public static readonly Color Field = Color.FromArgb("#F1F5F9");

    // ── Accent pairs (strong / soft) for icon badges, hero stats and list dots ──
    public static readonly Color AccentIndigo = Color.FromArgb("#4338CA");
    /// <summary>
    /// The indigo pair repeats the Primary and PrimarySoft hex values as separate fields, so
    /// retinting one does not retint the other. AccentAmberSoft likewise repeats WarningSoft.
    /// </summary>
    public static readonly Color AccentIndigoSoft = Color.FromArgb("#EEF2FF");
    public static readonly Color AccentViolet = Color.FromArgb("#7C3AED");
    public static readonly Color AccentVioletSoft = Color.FromArgb("#F3E8FF");
    public static readonly Color AccentSky = Color.FromArgb("#0284C7");
    public static readonly Color AccentSkySoft = Color.FromArgb("#E0F2FE");
    public static readonly Color AccentEmerald = Color.FromArgb("#059669");
    public static readonly Color AccentEmeraldSoft = Color.FromArgb("#D1FAE5");
    public static readonly Color AccentAmber = Color.FromArgb("#D97706");
    public static readonly Color AccentAmberSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color AccentRose = Color.FromArgb("#E11D48");
    public static readonly Color AccentRoseSoft = Color.FromArgb("#FFE4E6");
    public static readonly Color AccentTeal = Color.FromArgb("#0F766E");
    public static readonly Color AccentTealSoft = Color.FromArgb("#E6F4F2");

    /// <summary>
    /// Six pairs in a fixed order, so valid indexes run from 0 to 5. The teal pair is defined above
    /// but is not part of this array.
    /// </summary>
    public static readonly (Color Strong, Color Soft)[] AccentPairs =
    [
        (AccentIndigo, AccentIndigoSoft),
        (AccentViolet, AccentVioletSoft),
        (AccentSky, AccentSkySoft),
        (AccentEmerald, AccentEmeraldSoft),
        (AccentAmber, AccentAmberSoft),
        (AccentRose, AccentRoseSoft),
    ];
}
