using System.Text.RegularExpressions;

namespace AlviZa.Service.Vpn;

/// <summary>
/// The heavy (cloak) profile may only add junk (Jc/Jmin/Jmax, I1..I5 are the client's own); the
/// constants the server checks on every packet — S1/S2 handshake padding, H1..H4 message headers,
/// and S3/S4 where AmneziaWG 2.0 uses them — must be the base's, else it is a different profile.
/// </summary>
internal static class CloakGuard
{
    private static readonly string[] RequiredConstants = { "S1", "S2", "H1", "H2", "H3", "H4" };
    private static readonly string[] OptionalConstants = { "S3", "S4" };

    /// <summary>Null when <paramref name="heavy"/> keeps every masking constant of
    /// <paramref name="baseConfig"/>, else a reason naming the first constant that differs or is missing.</summary>
    public static string? ValidateHeavy(string heavy, string baseConfig)
    {
        foreach (var key in RequiredConstants.Concat(OptionalConstants))
        {
            var h = Read(heavy, key);
            var b = Read(baseConfig, key);
            if (h == null && b == null && !RequiredConstants.Contains(key)) continue;
            if (h == null || b == null) return $"{key} missing";
            if (h != b) return $"{key} differs from base";
        }
        return null;
    }

    private static string? Read(string config, string key)
    {
        var m = Regex.Match(config, $@"(?im)^[ \t]*{key}[ \t]*=[ \t]*([^#\r\n]*)");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }
}
