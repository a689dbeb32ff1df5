namespace AlviZa.Services;

/// <summary>Шведский «флаг» для ServersPage (эмодзи н/д на некоторых системах).</summary>
public static class CountryFlags
{
    public static bool IsSweden(string country)
    {
        var s = (country ?? "").Trim().ToLowerInvariant();
        // Null counts as empty; short codes match exactly, country names by substring.
        return s == "se" || s == "swe" || s == "stockholm" || s == "стокгольм"
            || s.Contains("швец") || s.Contains("sweden") || s.Contains("sverige");
    }
}
