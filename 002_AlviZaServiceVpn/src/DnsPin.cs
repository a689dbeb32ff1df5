/*
 * Reads the IP name servers from a config's [Interface] section and, once the tunnel adapter is
 * up, writes them to that adapter through iphlpapi's SetInterfaceDnsSettings. ParseDns feeds
 * PinWhenUpAsync, which waits via EndpointBypass.WaitForAdapterAsync, turns the adapter Id into a
 * GUID and calls SetNameServers once for each address family that has servers.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace AlviZa.Service.Vpn;

/// <summary>
/// Pins the config's DNS servers on the tunnel adapter once it is up (iphlpapi SetInterfaceDnsSettings).
/// </summary>
internal static class DnsPin
{
    /// <summary>
    /// Version tag of the settings struct; the flag bits below say which fields the call applies:
    /// NAMESERVER marks NameServer as set, and IPV6 makes the call act on the IPv6 settings.
    /// </summary>
    private const uint DNS_INTERFACE_SETTINGS_VERSION1 = 1;
    private const ulong DNS_SETTING_IPV6 = 0x0001;
    private const ulong DNS_SETTING_NAMESERVER = 0x0002;

    /// <summary>The IP literals of the [Interface] <c>DNS =</c> line(s), in config order, and the same
    /// split into IPv4 and IPv6. Search domains (non-IP entries) are left to the tunnel.</summary>
    public static (IReadOnlyList<string> Servers, IReadOnlyList<string> V4, IReadOnlyList<string> V6) ParseDns(string config)
    {
        var servers = new List<string>();
        var v4 = new List<string>();
        var v6 = new List<string>();
        bool inInterface = false;
        foreach (var raw in config.Split('\n'))
        {
            // Text after '#' is dropped, and each header line switches the section, so DNS lines
            // count only while the latest header is exactly [Interface].
            var line = raw.Split('#')[0].Trim();
            if (line.StartsWith('['))
            {
                inInterface = line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            int eq = line.IndexOf('=');
            if (!inInterface || eq <= 0 || !line[..eq].Trim().Equals("DNS", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var item in line[(eq + 1)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (!IPAddress.TryParse(item, out var ip)) continue;
                var text = ip.ToString();
                servers.Add(text);
                (ip.AddressFamily == AddressFamily.InterNetwork ? v4 : v6).Add(text);
            }
        }
        return (servers, v4, v6);
    }

    /// <summary>Waits for the tunnel adapter to come up, then sets its IPv4 and IPv6 name servers to the
    /// config's. Logs the outcome; never throws.</summary>
    public static async Task PinWhenUpAsync(string tunnelAlias, string config, CancellationToken ct)
    {
        try
        {
            var (servers, v4, v6) = ParseDns(config);
            // Nothing to pin, so it returns before waiting on the adapter.
            if (servers.Count == 0) return;
            var adapter = await EndpointBypass.WaitForAdapterAsync(tunnelAlias, ct).ConfigureAwait(false);
            if (adapter == null)
            {
                SvcLog.Write($"dns: adapter '{tunnelAlias}' did not come up — DNS not pinned");
                return;
            }
            var guid = Guid.Parse(adapter.Id);
            // A family with no servers is not called and counts as 0, so the success line needs
            // each call that ran to return 0; v4 and v6 go in separate calls because the IPV6 flag
            // picks the family.
            uint rc4 = v4.Count == 0 ? 0 : SetNameServers(guid, v4, 0);
            uint rc6 = v6.Count == 0 ? 0 : SetNameServers(guid, v6, DNS_SETTING_IPV6);
            SvcLog.Write(rc4 == 0 && rc6 == 0
                ? $"dns: pinned {string.Join(",", servers)} on '{tunnelAlias}'"
                : $"dns: pin on '{tunnelAlias}' failed (v4 rc={rc4}, v6 rc={rc6})");
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Failures such as an adapter Id that is not a GUID are logged, not thrown;
            // cancellation ends silently.
            SvcLog.Write("dns: pin failed: " + e.Message);
        }
    }

    private static uint SetNameServers(Guid adapter, IReadOnlyList<string> servers, ulong familyFlag)
    {
        // NameServer carries the comma-joined list; the other fields keep their defaults.
        var settings = new DNS_INTERFACE_SETTINGS
        {
            Version = DNS_INTERFACE_SETTINGS_VERSION1,
            Flags = DNS_SETTING_NAMESERVER | familyFlag,
            NameServer = string.Join(",", servers),
        };
        return SetInterfaceDnsSettings(adapter, in settings);
    }

    /// <summary>
    /// Sequential Unicode layout in native field order; the string fields marshal as wide-character
    /// pointers, null when unused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DNS_INTERFACE_SETTINGS
    {
        public uint Version;
        public ulong Flags;
        public string? Domain;
        public string? NameServer;
        public string? SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLLMNR;
        public uint QueryAdapterName;
        public string? ProfileNameServer;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint SetInterfaceDnsSettings(Guid interfaceGuid, in DNS_INTERFACE_SETTINGS settings);
}
