using System.Text.RegularExpressions;

namespace AlviZa.Service.Vpn;

/// <summary>A full IPv4 tunnel must also carry IPv6, else IPv6 traffic leaves outside the tunnel.</summary>
internal static class Ipv6LeakGuard
{
    private static readonly Regex AllowedIpsRe =
        new Regex(@"(?im)^([ \t]*AllowedIPs[ \t]*=)([^#\r\n]*)", RegexOptions.Compiled);

    /// <summary>Appends ", ::/0" to every AllowedIPs line that routes 0.0.0.0/0 but not ::/0;
    /// any other config comes back unchanged (so a second pass changes nothing).</summary>
    public static string EnsureFullTunnel(string config) => AllowedIpsRe.Replace(config, m =>
    {
        var value = m.Groups[2].Value;
        var items = value.Split(',').Select(s => s.Trim()).ToArray();
        if (!items.Contains("0.0.0.0/0") || items.Contains("::/0")) return m.Value;
        var kept = value.TrimEnd();
        return m.Groups[1].Value + kept + ", ::/0" + value[kept.Length..];
    });
}
