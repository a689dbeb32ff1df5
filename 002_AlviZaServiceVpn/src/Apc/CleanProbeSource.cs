/*
 * Answers whether plain internet is reachable beneath the tunnel, returning InternetUp, NoInternet
 * or null for no verdict. Probe caches its result and reuses it for ten seconds. It reports
 * NoInternet when no physical interface has an IPv4 gateway, null when there is no trouble, and
 * InternetUp when the kill switch is armed. Otherwise a timed TCP connect to a fixed neutral
 * address decides.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// Clean-internet probe, trouble-gated + rate-limited. Null = no probe.
/// </summary>
internal sealed class CleanProbeSource
{
    private static readonly IPAddress NeutralIp = IPAddress.Parse("1.1.1.1");
    private const int NeutralPort = 443;
    private const int ConnectTimeoutMs = 1500;
    private const double MinIntervalSec = 10.0;
    private System.DateTime _lastUtc = System.DateTime.MinValue;
    private CleanInternetProbeResult? _last;

    public CleanInternetProbeResult? Probe(bool ksArmed, bool trouble, System.DateTime nowUtc)
    {
        try
        {
            // Returns the cached verdict inside the interval. The first call passes because
            // _lastUtc starts at MinValue, and a nowUtc earlier than the last probe also counts as
            // inside.
            if ((nowUtc - _lastUtc).TotalSeconds < MinIntervalSec)
                return _last;
            // Stamped before any check, so a null or failed probe is also reused for the next ten
            // seconds.
            _lastUtc = nowUtc;
            if (!HasPhysicalUpGatewayedNic())
            {
                _last = CleanInternetProbeResult.NoInternet;
                return _last;
            }
            if (!trouble)
            {
                _last = null;
                return _last;
            }
            if (ksArmed)
            {
                _last = CleanInternetProbeResult.InternetUp;
                return _last;   // neutral anchor IS the verdict — no TCP
            }
            _last = TcpReachable(NeutralIp, NeutralPort)
                ? CleanInternetProbeResult.InternetUp
                : CleanInternetProbeResult.NoInternet;
            return _last;
        }
        catch
        {
            _last = null;
            return _last;
        }
    }

    // True when an up, non-loopback interface other than the tunnel adapter
    // has an IPv4 gateway other than 0.0.0.0.
    private static bool HasPhysicalUpGatewayedNic() => PhysicalUpGatewayedNic() != null;

    /// <summary>The first such interface and its IPv4 gateway (the network under the tunnel).</summary>
    internal static (NetworkInterface Nic, IPAddress Gateway)? PhysicalUpGatewayedNic()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Skips the tunnel's own adapter, matched by name ignoring case, so its gateway is
            // never taken as the network underneath.
            if (string.Equals(ni.Name, "AlviZa", StringComparison.OrdinalIgnoreCase))
                continue;
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var gw in ni.GetIPProperties().GatewayAddresses)
            {
                var addr = gw.Address;
                if (addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (addr.Equals(System.Net.IPAddress.Any)) continue;
                return (ni, addr);
            }
        }
        return null;
    }

    internal static bool TcpReachable(IPAddress ip, int port)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var ar = s.BeginConnect(ip, port, null, null);
            // A connect still pending after 1500 ms counts as unreachable; disposing the socket
            // abandons it.
            if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeoutMs)) return false;
            s.EndConnect(ar);
            return s.Connected;
        }
        catch { return false; }
    }
}
