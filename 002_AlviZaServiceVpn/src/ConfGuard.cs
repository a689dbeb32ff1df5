namespace AlviZa.Service.Vpn;

/// <summary>
/// Codec confinement: the tunnel is only ever given an (Amnezia)WireGuard INI — sections
/// [Interface] and [Peer], only the keys such a config has, the required ones present — so no
/// script/hook key (PreUp, PostUp, Table, …) and no key the tunnel and our own line readers could
/// read differently (a repeated single-value key) reaches the tunnel service.
/// </summary>
internal static class ConfGuard
{
    private static readonly string[] InterfaceKeys =
    {
        "PrivateKey", "Address", "DNS", "MTU", "ListenPort",
        // AmneziaWG masking: junk packets, handshake/cookie/data padding, message headers, special junk (1.5/2.0).
        "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5",
    };
    private static readonly string[] PeerKeys = { "PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive" };
    private static readonly string[] ListKeys = { "Address", "DNS", "AllowedIPs" }; // may repeat; their lines add up

    /// <summary>Null when the config is acceptable, else a short reason.</summary>
    public static string? Validate(string config)
    {
        var sections = new List<(bool IsInterface, Dictionary<string, string> Keys)>();
        foreach (var raw in config.Split('\n'))
        {
            var hash = raw.IndexOf('#'); // the tunnel's parser ends a line at '#'
            var line = (hash >= 0 ? raw[..hash] : raw).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                bool isInterface = name.Equals("Interface", StringComparison.OrdinalIgnoreCase);
                if (!isInterface && !name.Equals("Peer", StringComparison.OrdinalIgnoreCase)) return $"section [{name}] not allowed";
                if (isInterface && sections.Any(s => s.IsInterface)) return "more than one [Interface]";
                sections.Add((isInterface, new Dictionary<string, string>()));
                continue;
            }
            var eq = line.IndexOf('=');
            if (eq <= 0) return "malformed line";
            if (sections.Count == 0) return "key outside a section";
            var (inInterface, keys) = sections[^1];
            var rawKey = line[..eq].Trim();
            var key = (inInterface ? InterfaceKeys : PeerKeys).FirstOrDefault(k => k.Equals(rawKey, StringComparison.OrdinalIgnoreCase));
            if (key == null) return $"key {rawKey} not allowed in [{(inInterface ? "Interface" : "Peer")}]";
            var value = line[(eq + 1)..].Trim();
            if (value.Length == 0) return $"empty {key}";
            if (keys.ContainsKey(key) && !ListKeys.Contains(key)) return $"duplicate {key}";
            keys[key] = value;
        }

        var iface = sections.Where(s => s.IsInterface).Select(s => s.Keys).FirstOrDefault();
        if (iface == null) return "no [Interface]";
        foreach (var k in new[] { "PrivateKey", "Address" })
            if (!iface.ContainsKey(k)) return $"[Interface] lacks {k}";
        if (!sections.Any(s => !s.IsInterface)) return "no [Peer]";
        foreach (var (_, peer) in sections.Where(s => !s.IsInterface))
            foreach (var k in new[] { "PublicKey", "AllowedIPs", "Endpoint" })
                if (!peer.ContainsKey(k)) return $"[Peer] lacks {k}";
        return null;
    }
}
