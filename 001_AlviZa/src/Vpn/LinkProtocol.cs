/*
 * Turns stored link settings into a LinkProfile only when host, SNI, port, UUID and path pass
 * fixed checks. Separately resolves a host to one address string, preferring IPv4.
 */
using AlviZa.Services;

namespace AlviZa.Vpn;

public sealed record LinkProfile(
    string Host,
    int Port,
    string Uuid,
    string Sni,
    string Path,
    bool Recommended);

public static class LinkGuard
{
    private const string Zone = "service.example";

    /// <summary>
    /// Host and SNI must both be the zone itself or a subdomain of it. The port must be exactly 443
    /// and the path must start with a slash.
    /// </summary>
    public static bool Allowed(LinkProfile p)
    {
        if (!OnZone(p.Host) || !OnZone(p.Sni)) return false;
        if (p.Port != 443) return false;
        if (string.IsNullOrWhiteSpace(p.Uuid) || !p.Path.StartsWith('/')) return false;
        return true;
    }

    public static LinkProfile? FromStored(StoredServer s)
    {
        // A blank field yields null before validation runs.
        if (string.IsNullOrWhiteSpace(s.LinkHost)
            || string.IsNullOrWhiteSpace(s.LinkUuid)
            || string.IsNullOrWhiteSpace(s.LinkSni)
            || string.IsNullOrWhiteSpace(s.LinkPath))
            return null;
        if (!Allowed(new LinkProfile(s.LinkHost, s.LinkPort, s.LinkUuid, s.LinkSni, s.LinkPath, s.LinkRecommended)))
            return null;
        return new LinkProfile(s.LinkHost, s.LinkPort, s.LinkUuid, s.LinkSni, s.LinkPath, s.LinkRecommended);
    }

    private static bool OnZone(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim().ToLowerInvariant();
        // Slashes and colons reject URLs and host:port forms. The leading dot in the suffix check
        // rejects names like otherservice.example.
        if (h.Contains('/') || h.Contains(':')) return false;
        return h == Zone || h.EndsWith("." + Zone, StringComparison.Ordinal);
    }
}

public static class LinkResolver
{
    public static async Task<string?> ResolveAsync(string host)
    {
        // An IP literal is returned in canonical form with no DNS lookup. A failed lookup, or one
        // with no IPv4 or IPv6 address, yields null.
        if (System.Net.IPAddress.TryParse(host, out var ip))
            return ip.ToString();
        try
        {
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host);
            var prefer = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                         ?? addresses.FirstOrDefault(
                             a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            return prefer?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
