/*
 * Keeps the tunnel's own outer packets off the tunnel by adding a host route to the VPN endpoint
 * through a non-tunnel default gateway. ApplyWhenUpAsync waits for the tunnel adapter,
 * ResolveEndpointAndGateway picks the lowest-cost default route not on the tunnel,
 * AddEndpointBypass creates the /32 route stamped with the NETMGMT protocol, and
 * VerifyLongestPrefix checks that the system now picks it. Remove deletes the /32 routes to the
 * endpoint that carry that stamp. All route work goes through iphlpapi P/Invoke on the IPv4 table,
 * using partial struct views with fixed byte offsets.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace AlviZa.Service.Vpn;

/// <summary>
/// The VPN endpoint's /32 bypass route: the tunnel's outer packets go to the endpoint via the
/// original (non-tunnel) default gateway instead of looping into the tunnel (iphlpapi route table).
/// </summary>
internal static class EndpointBypass
{
    private const ushort AF_INET = 2;
    /// <summary>
    /// Protocol value stamped on the routes added here; VerifyLongestPrefix and Remove recognise
    /// those routes by it.
    /// </summary>
    private const int MIB_IPPROTO_NETMGMT = 3;
    /// <summary>
    /// Returned by CreateIpForwardEntry2 when the same route already exists; treated as success, so
    /// a repeated apply reports the route as in place.
    /// </summary>
    private const uint ERROR_OBJECT_ALREADY_EXISTS = 5010;
    private const int AdapterPollMs = 500;
    /// <summary>
    /// 60 polls at 500 ms: WaitForAdapterAsync gives up after about 30 seconds.
    /// </summary>
    private const int AdapterPolls = 60;

    /// <summary>The host part of the [Peer] <c>Endpoint = host:port</c> (IPv6 brackets stripped);
    /// null when the config has none.</summary>
    public static string? ParseEndpointHost(string config)
    {
        bool inPeer = false;
        foreach (var raw in config.Split('\n'))
        {
            // '#' ends the line and a header switches the section; only the first Endpoint line
            // found in a [Peer] section is read.
            var line = raw.Split('#')[0].Trim();
            if (line.StartsWith('['))
            {
                inPeer = line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            int eq = line.IndexOf('=');
            if (!inPeer || eq <= 0 || !line[..eq].Trim().Equals("Endpoint", StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(eq + 1)..].Trim();
            // Bracketed IPv6: "[2001:db8::1]:51820" gives "2001:db8::1", while "[]" has its close
            // at 1 and gives null.
            if (value.StartsWith('['))
            {
                int close = value.IndexOf(']');
                return close > 1 ? value[1..close] : null;
            }
            int colon = value.LastIndexOf(':');
            return colon > 0 ? value[..colon] : null;
        }
        return null;
    }

    /// <summary>The endpoint as IPv4 and the best default gateway that is not through
    /// <paramref name="tunnelAlias"/>; null when either cannot be found.</summary>
    public static (IPAddress endpoint, IPAddress gateway)? ResolveEndpointAndGateway(string config, string tunnelAlias)
    {
        try
        {
            var endpoint = ResolveEndpoint(config);
            if (endpoint == null) return null;

            // If the alias does not convert, tunnelLuid stays 0, so the LUID test excludes no
            // route.
            ulong tunnelLuid = KillSwitch.WfpNative.ConvertInterfaceAliasToLuid(tunnelAlias, out var luid) == 0 ? luid : 0;
            MIB_IPFORWARD_ROW2? best = null;
            uint bestMetric = uint.MaxValue;
            foreach (var row in ForwardTable())
            {
                // Only default routes (prefix length 0) with a real next hop that are not on the
                // tunnel qualify; on-link routes have next hop 0.
                if (row.DestinationPrefixLength != 0 || row.NextHop.Addr == 0 || row.InterfaceLuid == tunnelLuid) continue;
                var ifRow = new MIB_IPINTERFACE_ROW { Family = AF_INET, InterfaceLuid = row.InterfaceLuid };
                // Interfaces whose IPv4 entry cannot be read or that are not connected are
                // skipped.
                if (GetIpInterfaceEntry(ref ifRow) != 0 || ifRow.Connected == 0) continue;
                // Route plus interface metric is the effective cost: route 0 on interface 25 (25)
                // beats route 10 on interface 35 (45); strict less-than keeps the first row on a
                // tie.
                uint metric = row.Metric + ifRow.Metric;
                if (metric < bestMetric) { bestMetric = metric; best = row; }
            }
            return best == null ? null : (endpoint, ToAddress(best.Value.NextHop.Addr));
        }
        catch
        {
            // Any failure, including a failed name lookup or route-table read, yields null.
            return null;
        }
    }

    /// <summary>Adds the /32 route to <paramref name="endpoint"/> via <paramref name="gateway"/> on the
    /// interface whose default route uses that gateway. True when the route is in place.</summary>
    public static bool AddEndpointBypass(IPAddress endpoint, IPAddress gateway)
    {
        try
        {
            uint gw = ToRaw(gateway);
            // The interface is found again from the gateway; when no default route uses it,
            // FirstOrDefault returns a default row whose InterfaceLuid is 0.
            var via = ForwardTable().FirstOrDefault(r => r.DestinationPrefixLength == 0 && r.NextHop.Addr == gw);
            if (via.InterfaceLuid == 0) return false;

            // Starts from the API's initialized row before the fields used here are set.
            InitializeIpForwardEntry(out var row);
            row.InterfaceLuid = via.InterfaceLuid;
            row.DestinationPrefix = new SOCKADDR_INET { Family = AF_INET, Addr = ToRaw(endpoint) };
            row.DestinationPrefixLength = 32;
            row.NextHop = new SOCKADDR_INET { Family = AF_INET, Addr = gw };
            // The /32 already outranks the default routes by prefix length; metric 0 adds no extra
            // cost.
            row.Metric = 0;
            row.Protocol = MIB_IPPROTO_NETMGMT;
            uint rc = CreateIpForwardEntry2(ref row);
            return rc == 0 || rc == ERROR_OBJECT_ALREADY_EXISTS;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the best route to <paramref name="endpoint"/> is our /32 via a gateway
    /// (not the tunnel's on-link route).</summary>
    public static bool VerifyLongestPrefix(IPAddress endpoint)
    {
        try
        {
            var dest = new SOCKADDR_INET { Family = AF_INET, Addr = ToRaw(endpoint) };
            // Zero LUID, index and source let the system pick the route for this destination as it
            // would for ordinary traffic.
            if (GetBestRoute2(0, 0, 0, ref dest, 0, out var route, out _) != 0) return false;
            // All must hold: a /32 for this exact address, through a gateway, stamped with
            // NETMGMT, which is the shape of the route this class adds.
            return route.DestinationPrefixLength == 32 && route.DestinationPrefix.Addr == dest.Addr
                   && route.NextHop.Addr != 0 && route.Protocol == MIB_IPPROTO_NETMGMT;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Waits for the tunnel adapter to come up, then resolves, adds and verifies the bypass.
    /// Logs the outcome; never throws.</summary>
    public static async Task ApplyWhenUpAsync(string tunnelAlias, string config, CancellationToken ct)
    {
        try
        {
            // If the adapter never comes up, no route is added.
            if (await WaitForAdapterAsync(tunnelAlias, ct).ConfigureAwait(false) == null)
            {
                SvcLog.Write($"bypass: adapter '{tunnelAlias}' did not come up — no /32 bypass");
                return;
            }
            var ep = ResolveEndpointAndGateway(config, tunnelAlias);
            if (ep == null)
            {
                SvcLog.Write("bypass: endpoint or non-tunnel gateway did not resolve — no /32 bypass");
                return;
            }
            // Verification runs only after a successful add; either failure gives the same log
            // line.
            bool ok = AddEndpointBypass(ep.Value.endpoint, ep.Value.gateway) && VerifyLongestPrefix(ep.Value.endpoint);
            SvcLog.Write(ok
                ? $"bypass: {ep.Value.endpoint}/32 via {ep.Value.gateway} in place"
                : $"bypass: {ep.Value.endpoint}/32 via {ep.Value.gateway} could not be added/verified");
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            SvcLog.Write("bypass: failed: " + e.Message);
        }
    }

    /// <summary>Deletes the /32 bypass route(s) to this config's endpoint. Never throws.</summary>
    public static void Remove(string? config)
    {
        try
        {
            // A null config or an endpoint that does not resolve leaves nothing to remove; a name
            // endpoint is looked up again here.
            var endpoint = config == null ? null : ResolveEndpoint(config);
            if (endpoint == null) return;
            uint ep = ToRaw(endpoint);
            foreach (var r in ForwardTable())
            {
                // Matches by destination, prefix length and protocol on any interface; each match
                // is deleted and the delete result is ignored.
                if (r.DestinationPrefixLength != 32 || r.DestinationPrefix.Addr != ep || r.Protocol != MIB_IPPROTO_NETMGMT) continue;
                var row = r;
                DeleteIpForwardEntry2(ref row);
            }
        }
        catch { }
    }

    /// <summary>The config's endpoint as an IPv4 address (a name is resolved); null when there is none.</summary>
    private static IPAddress? ResolveEndpoint(string config)
    {
        var host = ParseEndpointHost(config);
        if (string.IsNullOrEmpty(host)) return null;
        // A literal is used as is, and a name takes the first IPv4 lookup result; an IPv6 literal
        // ends up null because only IPv4 is kept.
        var endpoint = IPAddress.TryParse(host, out var literal)
            ? literal
            : Dns.GetHostAddresses(host, AddressFamily.InterNetwork).FirstOrDefault();
        return endpoint?.AddressFamily == AddressFamily.InterNetwork ? endpoint : null;
    }

    /// <summary>Polls until the adapter <paramref name="alias"/> is up (null after the polls run out).</summary>
    internal static async Task<NetworkInterface?> WaitForAdapterAsync(string alias, CancellationToken ct)
    {
        for (int i = 0; i < AdapterPolls; i++)
        {
            // Cancellation surfaces as OperationCanceledException, which the callers in this class
            // and DnsPin swallow.
            ct.ThrowIfCancellationRequested();
            // The adapter name is matched case-insensitively, and only while its status is Up.
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.Name.Equals(alias, StringComparison.OrdinalIgnoreCase) && n.OperationalStatus == OperationalStatus.Up);
            if (adapter != null) return adapter;
            await Task.Delay(AdapterPollMs, ct).ConfigureAwait(false);
        }
        return null;
    }

    private static List<MIB_IPFORWARD_ROW2> ForwardTable()
    {
        // The API allocates the table; FreeMibTable in the finally releases it even when copying
        // throws. A nonzero result becomes a Win32Exception that the callers catch.
        uint rc = GetIpForwardTable2(AF_INET, out var table);
        if (rc != 0) throw new System.ComponentModel.Win32Exception((int)rc, "GetIpForwardTable2");
        try
        {
            // The table opens with a 4-byte entry count; rows start at offset 8 and are copied out
            // by value at the struct-size stride.
            int count = Marshal.ReadInt32(table);
            int size = Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
            var rows = new List<MIB_IPFORWARD_ROW2>(count);
            for (int i = 0; i < count; i++)
                rows.Add(Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(table + 8 + i * size));
            return rows;
        }
        finally { FreeMibTable(table); }
    }

    /// <summary>
    /// GetAddressBytes is in network order and BitConverter reads it in machine order, so the
    /// uint's bytes in memory equal the address bytes, as sin_addr needs; ToAddress reverses it.
    /// </summary>
    private static uint ToRaw(IPAddress ip) => BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
    private static IPAddress ToAddress(uint raw) => new IPAddress(BitConverter.GetBytes(raw));

    /// <summary>SOCKADDR_INET, IPv4 view (sin_family, sin_addr in network order).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    private struct SOCKADDR_INET
    {
        /// <summary>
        /// Family at offset 0, port skipped, IPv4 address at 4; Size 28 covers the larger IPv6 form
        /// of the union.
        /// </summary>
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(4)] public uint Addr;
    }

    /// <summary>
    /// Explicit offsets name only the fields read or set here; the rest of the 104-byte native row
    /// stays as raw bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 104)]
    private struct MIB_IPFORWARD_ROW2
    {
        [FieldOffset(0)] public ulong InterfaceLuid;
        [FieldOffset(8)] public uint InterfaceIndex;
        [FieldOffset(12)] public SOCKADDR_INET DestinationPrefix;
        [FieldOffset(40)] public byte DestinationPrefixLength;
        [FieldOffset(44)] public SOCKADDR_INET NextHop;
        [FieldOffset(84)] public uint Metric;
        [FieldOffset(88)] public int Protocol;
    }

    /// <summary>
    /// Partial view: Family and InterfaceLuid pick the row to look up, and Metric and Connected are
    /// read back.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 168)]
    private struct MIB_IPINTERFACE_ROW
    {
        [FieldOffset(0)] public ushort Family;
        [FieldOffset(8)] public ulong InterfaceLuid;
        [FieldOffset(148)] public uint Metric;
        [FieldOffset(156)] public byte Connected;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpForwardTable2(ushort family, out nint table);

    [DllImport("iphlpapi.dll")]
    private static extern void FreeMibTable(nint memory);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

    [DllImport("iphlpapi.dll")]
    private static extern void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    private static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    private static extern uint DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    /// <summary>
    /// The LUID and source are passed as pointer-sized values so that 0 means none.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestRoute2(nint interfaceLuid, uint interfaceIndex, nint sourceAddress,
        ref SOCKADDR_INET destinationAddress, uint addressSortOptions, out MIB_IPFORWARD_ROW2 bestRoute,
        out SOCKADDR_INET bestSourceAddress);
}
