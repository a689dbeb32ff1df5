using System.Security.Cryptography;
using System.Text;

namespace AlviZa.Service.Vpn.Apc;

internal readonly record struct FingerprintKey(string Key, FingerprintStrength Strength);

internal readonly record struct WinNetFingerprint(
    string? GatewayMac, string? Ssid, string? Bssid, string? InterfaceGuid,
    string? GatewayIp, string? DhcpServer, string? DnsSuffix, string? LinkType,
    string? ConnectionCategory)
{
    private const char FieldSeparator = '|';
    private const string NullToken = "\0";

    public FingerprintKey ComputeKey(ReadOnlySpan<byte> deviceLocalSalt)
    {
        bool strengthOk = !string.IsNullOrEmpty(GatewayMac) || !string.IsNullOrEmpty(Bssid);
        if (strengthOk)
        {
            // An empty SSID falls back to the BSSID, so the access point still contributes to the
            // key.
            string apId = string.IsNullOrEmpty(Ssid) ? (Bssid ?? string.Empty) : Ssid;
            string c = Canonical(GatewayMac, apId, InterfaceGuid);
            return new FingerprintKey(Hmac(deviceLocalSalt, c), FingerprintStrength.Strong);
        }
        else
        {
            string c = Canonical(LinkType, MaskIpv4To24(GatewayIp));
            return new FingerprintKey(Hmac(deviceLocalSalt, c), FingerprintStrength.Coarse);
        }
    }

    private static string Canonical(params string?[] fields)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < fields.Length; i++)
        {
            if (i > 0) sb.Append(FieldSeparator);
            string? f = fields[i];
            // A NUL token stands in for null, so a null field and an empty field hash differently.
            if (f is null) sb.Append(NullToken);
            else sb.Append(f.ToLowerInvariant());
        }
        return sb.ToString();
    }

    private static string MaskIpv4To24(string? ip)
    {
        // A null IP stays null and Canonical turns it into the NUL token.
        if (ip is null) return null!;
        string trimmed = ip.Trim();
        string[] parts = trimmed.Split('.');
        // Anything that is not a dotted quad of bytes, such as an IPv6 address, is kept whole and
        // lowercased.
        if (parts.Length != 4) return trimmed.ToLowerInvariant();
        for (int i = 0; i < 3; i++)
        {
            if (!byte.TryParse(parts[i], out _)) return trimmed.ToLowerInvariant();
        }
        if (!byte.TryParse(parts[3], out _)) return trimmed.ToLowerInvariant();
        return $"{parts[0]}.{parts[1]}.{parts[2]}.0";
    }

    private static string Hmac(ReadOnlySpan<byte> salt, string canonical)
    {
        byte[] mac = HMACSHA256.HashData(salt, Encoding.UTF8.GetBytes(canonical));
        // Lowercase hex keeps keys comparable as plain strings.
        return Convert.ToHexString(mac).ToLowerInvariant();
    }
}
