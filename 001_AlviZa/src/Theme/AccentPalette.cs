using System.Windows.Media;

namespace AlviZa.Theme;

/// <summary>
/// One accent preset: Base (the tint on Dark), Deep (the legible tint on Light)
/// and Dim (the muted wash).
/// </summary>
public sealed record AccentPalette(string Key, Color Base, Color Deep, Color Dim);

/// <summary>The 8 accent presets; unknown keys fall back to Indigo.</summary>
public static class AccentPalettes
{
    public static readonly AccentPalette Indigo = new("indigo", Hex.C("#818CF8"), Hex.C("#4F46E5"), Hex.C("#312E81"));

    public static readonly IReadOnlyList<AccentPalette> All = new[]
    {
        Indigo,
        new AccentPalette("violet", Hex.C("#A78BFA"), Hex.C("#7C3AED"), Hex.C("#4C1D95")),
        new AccentPalette("blue", Hex.C("#60A5FA"), Hex.C("#2563EB"), Hex.C("#1E3A8A")),
        new AccentPalette("teal", Hex.C("#2DD4BF"), Hex.C("#0D9488"), Hex.C("#134E4A")),
        new AccentPalette("emerald", Hex.C("#34D399"), Hex.C("#059669"), Hex.C("#064E3B")),
        new AccentPalette("amber", Hex.C("#FBBF24"), Hex.C("#D97706"), Hex.C("#78350F")),
        new AccentPalette("orange", Hex.C("#FB923C"), Hex.C("#EA580C"), Hex.C("#7C2D12")),
        new AccentPalette("rose", Hex.C("#FB7185"), Hex.C("#E11D48"), Hex.C("#881337")),
    };

    public static AccentPalette ByKey(string? key)
    {
        foreach (var p in All)
            if (p.Key == key) return p;
        return Indigo;
    }
}
