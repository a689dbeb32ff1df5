using System;
using System.Windows.Media;

namespace AlviZa.Theme;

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
    public static readonly Color ErrorRed = Hex.C("#E5484D");

    public static readonly ZenletecPalette Dark = new(
        Background: Hex.C("#0B0B0F"), Surface: Hex.C("#15151B"), SurfaceVariant: Hex.C("#1B1B22"),
        OnBackground: Hex.C("#ECECEF"), OnSurfaceMuted: Hex.C("#8A8A93"), Divider: Hex.C("#14FFFFFF"),
        PanelBackground: Hex.C("#0E0E12"), PanelBorder: Hex.C("#14FFFFFF"),
        ConnectButtonBg: Hex.C("#0B0B0F"), OnAccent: Hex.C("#0B0B12"), ScrimSurface: Hex.C("#15151B"),
        IsLight: false);

    public static readonly ZenletecPalette Light = new(
        Background: Hex.C("#F4F4F6"), Surface: Hex.C("#FFFFFF"), SurfaceVariant: Hex.C("#FAFAFB"),
        OnBackground: Hex.C("#16161A"), OnSurfaceMuted: Hex.C("#6E6E78"), Divider: Hex.C("#14000000"),
        PanelBackground: Hex.C("#ECECEF"), PanelBorder: Hex.C("#14000000"),
        ConnectButtonBg: Hex.C("#FFFFFF"), OnAccent: Hex.C("#FFFFFF"), ScrimSurface: Hex.C("#FFFFFF"),
        IsLight: true);

    public static readonly ZenletecPalette Glass = new(
        Background: Hex.C("#0A0714"), Surface: Hex.C("#2EE8F2FF"), SurfaceVariant: Hex.C("#4FEAF3FF"),
        OnBackground: Hex.C("#F7F8FE"), OnSurfaceMuted: Hex.C("#C9FFFFFF"), Divider: Hex.C("#42FFFFFF"),
        PanelBackground: Hex.C("#1FE8F2FF"), PanelBorder: Hex.C("#42FFFFFF"),
        ConnectButtonBg: Hex.C("#26FFFFFF"), OnAccent: Hex.C("#0B0B12"), ScrimSurface: Hex.C("#181A2C"),
        IsLight: false);

    public static readonly ZenletecPalette Onyx = new(
        Background: Hex.C("#000000"), Surface: Hex.C("#161619"), SurfaceVariant: Hex.C("#1E1E24"),
        OnBackground: Hex.C("#F5F5F7"), OnSurfaceMuted: Hex.C("#8A8A92"), Divider: Hex.C("#1FFFFFFF"),
        PanelBackground: Hex.C("#0C0C0F"), PanelBorder: Hex.C("#1FFFFFFF"),
        ConnectButtonBg: Hex.C("#000000"), OnAccent: Hex.C("#0B0B12"), ScrimSurface: Hex.C("#161619"),
        IsLight: false);
}

public static class Premium
{
    public static readonly Color HairlineTop = Hex.C("#1EFFFFFF");
    public static readonly Color HairlineBottom = Hex.C("#08FFFFFF");
    public static readonly Color SurfaceTop = Hex.C("#1B1B23");
    public static readonly Color Shadow = Hex.C("#FF000000");
    public static readonly Color AtmosphereTop = Hex.C("#0E0E13");
    public static readonly Color ConnectBodyCenter = Hex.C("#121218");
}

public static class Hex
{
    public static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static Color WithAlpha(Color c, double alpha)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);
}
