/*
 * Builds four fixed theme palettes and a few extra colours, all parsed from hex strings through
 * Hex.ToColor when each class's static fields first initialise. Eight-digit strings carry alpha
 * first (#AARRGGBB), as WPF's ColorConverter reads them, and a malformed string throws during that
 * initialisation.
 */
using System;
using System.Windows.Media;

namespace AlviZa.Theme;

/// <summary>
/// Being a record, two palettes with the same colours and flag compare equal, and consumers can
/// read IsLight instead of inspecting the colours to tell light from dark.
/// </summary>
public sealed record ZenletecPalette(
    Color Background,
    Color Surface,
    Color SurfaceVariant,
    Color OnBackground,
    Color OnSurfaceMuted,
    Color Divider,
    Color PanelBackground,
    Color PanelBorder,
    Color ConnectButtonBg,
    Color OnAccent,
    Color ScrimSurface,
    bool IsLight)
{
    /// <summary>
    /// Kept outside the record's members, so every palette shares this one error colour.
    /// </summary>
    public static readonly Color ErrorRed = Hex.ToColor("#E5484D");

    public static readonly ZenletecPalette Dark = new(
        Background: Hex.ToColor("#0B0B0F"), Surface: Hex.ToColor("#15151B"), SurfaceVariant: Hex.ToColor("#1B1B22"),
        OnBackground: Hex.ToColor("#ECECEF"), OnSurfaceMuted: Hex.ToColor("#8A8A93"), Divider: Hex.ToColor("#14FFFFFF"),
        PanelBackground: Hex.ToColor("#0E0E12"), PanelBorder: Hex.ToColor("#14FFFFFF"),
        ConnectButtonBg: Hex.ToColor("#0B0B0F"), OnAccent: Hex.ToColor("#0B0B12"), ScrimSurface: Hex.ToColor("#15151B"),
        IsLight: false);

    public static readonly ZenletecPalette Light = new(
        Background: Hex.ToColor("#F4F4F6"), Surface: Hex.ToColor("#FFFFFF"), SurfaceVariant: Hex.ToColor("#FAFAFB"),
        OnBackground: Hex.ToColor("#16161A"), OnSurfaceMuted: Hex.ToColor("#6E6E78"), Divider: Hex.ToColor("#14000000"),
        PanelBackground: Hex.ToColor("#ECECEF"), PanelBorder: Hex.ToColor("#14000000"),
        ConnectButtonBg: Hex.ToColor("#FFFFFF"), OnAccent: Hex.ToColor("#FFFFFF"), ScrimSurface: Hex.ToColor("#FFFFFF"),
        IsLight: true);

    public static readonly ZenletecPalette Glass = new(
        Background: Hex.ToColor("#0A0714"), Surface: Hex.ToColor("#2EE8F2FF"), SurfaceVariant: Hex.ToColor("#4FEAF3FF"),
        OnBackground: Hex.ToColor("#F7F8FE"), OnSurfaceMuted: Hex.ToColor("#C9FFFFFF"), Divider: Hex.ToColor("#42FFFFFF"),
        PanelBackground: Hex.ToColor("#1FE8F2FF"), PanelBorder: Hex.ToColor("#42FFFFFF"),
        ConnectButtonBg: Hex.ToColor("#26FFFFFF"), OnAccent: Hex.ToColor("#0B0B12"), ScrimSurface: Hex.ToColor("#181A2C"),
        IsLight: false);

    public static readonly ZenletecPalette Onyx = new(
        Background: Hex.ToColor("#000000"), Surface: Hex.ToColor("#161619"), SurfaceVariant: Hex.ToColor("#1E1E24"),
        OnBackground: Hex.ToColor("#F5F5F7"), OnSurfaceMuted: Hex.ToColor("#8A8A92"), Divider: Hex.ToColor("#1FFFFFFF"),
        PanelBackground: Hex.ToColor("#0C0C0F"), PanelBorder: Hex.ToColor("#1FFFFFFF"),
        ConnectButtonBg: Hex.ToColor("#000000"), OnAccent: Hex.ToColor("#0B0B12"), ScrimSurface: Hex.ToColor("#161619"),
        IsLight: false);
}

/// <summary>
/// These colours sit outside ZenletecPalette, so they do not change when the palette is switched.
/// </summary>
public static class Premium
{
    public static readonly Color HairlineTop = Hex.ToColor("#1EFFFFFF");
    public static readonly Color HairlineBottom = Hex.ToColor("#08FFFFFF");
    public static readonly Color SurfaceTop = Hex.ToColor("#1B1B23");
    public static readonly Color Shadow = Hex.ToColor("#FF000000");
    public static readonly Color AtmosphereTop = Hex.ToColor("#0E0E13");
    public static readonly Color ConnectBodyCenter = Hex.ToColor("#121218");
}

public static class Hex
{
    /// <summary>
    /// ConvertFromString returns object, hence the cast; it also accepts named colours as well as
    /// hex forms.
    /// </summary>
    public static Color ToColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// The colour's own alpha is discarded and replaced; alpha is clamped to 0..1 first, so 0.5
    /// gives 127.5, which Math.Round's default to-even rounding makes 128, while 1.7 gives 255.
    /// </summary>
    public static Color WithAlpha(Color c, double alpha)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);
}
