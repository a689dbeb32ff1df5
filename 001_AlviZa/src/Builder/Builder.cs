/*
 * Holds the advanced tunnel settings a user can change, cleans them up, and maps the setting enums
 * to short string ids, display labels and DNS server lists. AdvancedParams stores null or AUTO for
 * every untouched setting, so IsAuto and ChangedCount look only at fields that differ from those
 * defaults. Sanitize rebuilds a record with out-of-range or unsupported values reset to auto.
 * BuilderEnumX turns Protocol, DnsChoice, Ipv6Mode and MaskLevel into ids and back; unknown ids
 * fall back to AUTO, or to null for protocols. ProtocolNames adds user-facing names and a Windows
 * availability check.
 */
namespace AlviZa.Builder;

public sealed record AdvancedParams(
    int? Mtu = null,
    int? KeepaliveSeconds = null,
    DnsChoice Dns = DnsChoice.AUTO,
    IReadOnlyList<string>? CustomDns = null,
    Ipv6Mode Ipv6 = Ipv6Mode.AUTO,
    MaskLevel Obfuscation = MaskLevel.AUTO)
{
    public const int MtuMin = 1280;
    public const int MtuMax = 1440;

    /// <summary>
    /// Turns a null CustomDns into an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> CustomDnsList => CustomDns ?? Array.Empty<string>();

    public bool IsAuto =>
        Mtu is null && KeepaliveSeconds is null
        && Dns == DnsChoice.AUTO && Ipv6 == Ipv6Mode.AUTO && Obfuscation == MaskLevel.AUTO;

    /// <summary>
    /// CUSTOM returns CustomDnsList as stored, so unless the record came through Sanitize it may
    /// hold invalid addresses or more than two entries. Preset choices take their list from
    /// Servers().
    /// </summary>
    public IReadOnlyList<string> EffectiveDnsServers() => Dns switch
    {
        DnsChoice.AUTO => Array.Empty<string>(),
        DnsChoice.CUSTOM => CustomDnsList,
        _ => Dns.Servers(),
    };

    /// <summary>
    /// Counts the same five fields IsAuto checks; CustomDns is not counted. For example, Mtu 1400
    /// with Dns GOOGLE gives 2.
    /// </summary>
    public int ChangedCount =>
        (Mtu is not null ? 1 : 0) + (KeepaliveSeconds is not null ? 1 : 0) +
        (Dns != DnsChoice.AUTO ? 1 : 0) + (Ipv6 != Ipv6Mode.AUTO ? 1 : 0) +
        (Obfuscation != MaskLevel.AUTO ? 1 : 0);

    /// <summary>
    /// Accepts only four dot-separated decimal octets in the range 0..255, after trimming the whole
    /// string; an empty octet such as in "1..2.3" fails TryParse.
    /// </summary>
    public static bool IsIpv4(string s)
    {
        var octets = s.Trim().Split('.');
        if (octets.Length != 4) return false;
        foreach (var o in octets)
        {
            if (!int.TryParse(o, out var n)) return false;
            if (n < 0 || n > 255) return false;
            // Rejects leading zeros, signs and inner spaces that TryParse would accept: "01", "+1"
            // and " 1" all parse to 1 but are longer than "1".
            if (o.Length != n.ToString().Length) return false;
        }
        return true;
    }

    public static AdvancedParams Sanitize(AdvancedParams p)
    {
        var dns = (p.CustomDns ?? Array.Empty<string>())
            .Select(x => x.Trim()).Where(IsIpv4).Distinct().Take(2).ToList();
        // Mtu outside 1280..1440 (e.g. 1500) and keepalive outside 10..25 become null. CUSTOM with
        // no valid servers falls back to AUTO. Ipv6 ALLOW and MaskLevel HEAVY are reset to AUTO,
        // so a sanitized record never carries those two values.
        return new AdvancedParams(
            Mtu: p.Mtu is { } m && m >= MtuMin && m <= MtuMax ? m : null,
            KeepaliveSeconds: p.KeepaliveSeconds is { } k && k >= 10 && k <= 25 ? k : null,
            Dns: p.Dns == DnsChoice.CUSTOM && dns.Count == 0 ? DnsChoice.AUTO : p.Dns,
            CustomDns: dns,
            Ipv6: p.Ipv6 == Ipv6Mode.ALLOW ? Ipv6Mode.AUTO : p.Ipv6,
            Obfuscation: p.Obfuscation == MaskLevel.HEAVY ? MaskLevel.AUTO : p.Obfuscation);
    }

    /// <summary>
    /// All parameters at their defaults, so IsAuto is true and ChangedCount is 0.
    /// </summary>
    public static readonly AdvancedParams AUTO = new();
}

public static class BuilderEnumX
{
    public static string Id(this Protocol p) => p switch
    {
        Protocol.AWG => "awg",
        Protocol.WG => "wg",
        Protocol.AWG2 => "awg2",
        Protocol.SS => "ss",
        Protocol.REALITY => "reality",
        Protocol.LINK => "link",
        _ => "awg",
    };

    /// <summary>
    /// Unlike the other FromId methods, an unknown or null id yields null rather than a default
    /// value.
    /// </summary>
    public static Protocol? ProtocolFromId(string? id) => id switch
    {
        "awg" => Protocol.AWG,
        "wg" => Protocol.WG,
        "awg2" => Protocol.AWG2,
        "ss" => Protocol.SS,
        "reality" => Protocol.REALITY,
        "link" => Protocol.LINK,
        _ => null,
    };

    public static string Id(this DnsChoice d) => d switch
    {
        DnsChoice.AUTO => "auto",
        DnsChoice.CLOUDFLARE => "cf",
        DnsChoice.GOOGLE => "google",
        DnsChoice.QUAD9 => "quad9",
        DnsChoice.ADGUARD => "adguard",
        DnsChoice.CUSTOM => "custom",
        _ => "auto",
    };

    public static DnsChoice DnsFromId(string? id) => id switch
    {
        "cf" => DnsChoice.CLOUDFLARE,
        "google" => DnsChoice.GOOGLE,
        "quad9" => DnsChoice.QUAD9,
        "adguard" => DnsChoice.ADGUARD,
        "custom" => DnsChoice.CUSTOM,
        _ => DnsChoice.AUTO,
    };

    public static string DisplayName(this DnsChoice d) => d switch
    {
        DnsChoice.AUTO => "Авто",
        DnsChoice.CLOUDFLARE => "Cloudflare",
        DnsChoice.GOOGLE => "Google",
        DnsChoice.QUAD9 => "Quad9",
        DnsChoice.ADGUARD => "AdGuard",
        DnsChoice.CUSTOM => "Свой",
        _ => "Авто",
    };

    /// <summary>
    /// AUTO and CUSTOM have no fixed servers and return an empty list, which is why
    /// EffectiveDnsServers handles CUSTOM on its own.
    /// </summary>
    public static IReadOnlyList<string> Servers(this DnsChoice d) => d switch
    {
        DnsChoice.CLOUDFLARE => new[] { "1.1.1.1", "1.0.0.1" },
        DnsChoice.GOOGLE => new[] { "8.8.8.8", "8.8.4.4" },
        DnsChoice.QUAD9 => new[] { "9.9.9.9", "149.112.112.112" },
        DnsChoice.ADGUARD => new[] { "94.140.14.14", "94.140.15.15" },
        _ => Array.Empty<string>(),
    };

    public static string Id(this Ipv6Mode m) => m switch
    {
        Ipv6Mode.AUTO => "auto",
        Ipv6Mode.BLOCK => "block",
        Ipv6Mode.ALLOW => "allow",
        _ => "auto",
    };

    public static Ipv6Mode Ipv6FromId(string? id) => id switch
    {
        "block" => Ipv6Mode.BLOCK,
        "allow" => Ipv6Mode.ALLOW,
        _ => Ipv6Mode.AUTO,
    };

    public static string Id(this MaskLevel m) => m switch
    {
        MaskLevel.AUTO => "auto",
        MaskLevel.LIGHT => "light",
        MaskLevel.HEAVY => "heavy",
        _ => "auto",
    };

    public static MaskLevel MaskFromId(string? id) => id switch
    {
        "light" => MaskLevel.LIGHT,
        "heavy" => MaskLevel.HEAVY,
        _ => MaskLevel.AUTO,
    };
}

public static class ProtocolNames
{
    public static string DisplayName(this Protocol p) => p switch
    {
        Protocol.AWG => "AmneziaWG",
        Protocol.WG => "WireGuard",
        Protocol.AWG2 => "AmneziaWG 2.0",
        Protocol.SS => "Shadowsocks",
        Protocol.REALITY => "VLESS + Reality",
        Protocol.LINK => "Cloudflare",
        _ => "AmneziaWG",
    };

    public static string Blurb(this Protocol p) => p switch
    {
        Protocol.AWG => "Маскировка и стабильность — рекомендуем",
        Protocol.WG => "Максимальная скорость, без маскировки",
        Protocol.AWG2 => "Усиленная маскировка при замедлении",
        Protocol.SS => "Отдельный движок, трафик под видом обычного",
        Protocol.REALITY => "Настоящий TLS на 443 порту",
        Protocol.LINK => "Через Cloudflare — работает, когда прямые адреса недоступны",
        _ => "",
    };

    /// <summary>
    /// Only AWG, WG and LINK return true.
    /// </summary>
    public static bool AvailableOnWindows(this Protocol p) => p switch
    {
        Protocol.AWG or Protocol.WG or Protocol.LINK => true,
        _ => false,
    };
}
