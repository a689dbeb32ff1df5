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
    /// <summary>
    /// Indigo is declared above All because static initializers run in text order, so All would
    /// otherwise hold a null in its first slot.
    /// </summary>
    public static readonly AccentPalette Indigo = new("indigo", Hex.ToColor("#818CF8"), Hex.ToColor("#4F46E5"), Hex.ToColor("#312E81"));

    public static readonly IReadOnlyList<AccentPalette> All = new[]
    {
        Indigo,
        new AccentPalette("violet", Hex.ToColor("#A78BFA"), Hex.ToColor("#7C3AED"), Hex.ToColor("#4C1D95")),
        new AccentPalette("blue", Hex.ToColor("#60A5FA"), Hex.ToColor("#2563EB"), Hex.ToColor("#1E3A8A")),
        new AccentPalette("teal", Hex.ToColor("#2DD4BF"), Hex.ToColor("#0D9488"), Hex.ToColor("#134E4A")),
        new AccentPalette("emerald", Hex.ToColor("#34D399"), Hex.ToColor("#059669"), Hex.ToColor("#064E3B")),
        new AccentPalette("amber", Hex.ToColor("#FBBF24"), Hex.ToColor("#D97706"), Hex.ToColor("#78350F")),
        new AccentPalette("orange", Hex.ToColor("#FB923C"), Hex.ToColor("#EA580C"), Hex.ToColor("#7C2D12")),
        new AccentPalette("rose", Hex.ToColor("#FB7185"), Hex.ToColor("#E11D48"), Hex.ToColor("#881337")),
    };

    /// <summary>
    /// Keys are compared exactly and case-sensitively, so a null, unknown or differently cased key
    /// such as "Indigo" gives the Indigo preset.
    /// </summary>
    public static AccentPalette ByKey(string? key)
    {
        foreach (var p in All)
            if (p.Key == key) return p;
        return Indigo;
    }
}
