using System.Text.RegularExpressions;

namespace AlviZa.Service.Vpn;

/// <summary>The heavy (cloak) profile carries more padding on the same path, so its MTU never exceeds the base's.</summary>
internal static class CloakMtu
{
    private static readonly Regex MtuRe = new Regex(@"(?im)^([ \t]*MTU[ \t]*=[ \t]*)([^#\r\n]*)", RegexOptions.Compiled);
    private static readonly Regex InterfaceRe = new Regex(@"(?im)^[ \t]*\[[ \t]*Interface[ \t]*\][ \t]*\r?$", RegexOptions.Compiled);

    /// <summary>When the base sets an MTU and heavy's is absent or larger, heavy's [Interface] MTU
    /// becomes the base's; otherwise heavy is returned unchanged.</summary>
    public static string ClampForHeavy(string heavy, string baseConfig)
    {
        var b = MtuRe.Match(baseConfig);
        if (!b.Success || !int.TryParse(b.Groups[2].Value.Trim(), out var baseMtu)) return heavy;
        var h = MtuRe.Match(heavy);
        if (h.Success)
            return int.TryParse(h.Groups[2].Value.Trim(), out var heavyMtu) && heavyMtu <= baseMtu
                ? heavy
                : heavy[..h.Index] + h.Groups[1].Value + baseMtu + heavy[(h.Index + h.Length)..];
        var section = InterfaceRe.Match(heavy);
        if (!section.Success) return heavy;
        var nl = heavy.Contains("\r\n") ? "\r\n" : "\n";
        var at = heavy.IndexOf('\n', section.Index);
        return at < 0
            ? heavy + nl + "MTU = " + baseMtu
            : heavy[..(at + 1)] + "MTU = " + baseMtu + nl + heavy[(at + 1)..];
    }
}
