using System.Net;
using System.Runtime.InteropServices;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// Fingerprint of the physical network under the tunnel (the default-gateway NIC other than
/// the "AlviZa" adapter), rate-limited. A key that differs from the last one is a network change;
/// the roam suppression window runs for a while after each change.
/// </summary>
internal sealed class WinNetFingerprintSource
{
    private const double MinIntervalSec = 10.0;
    private const double RoamSuppressionSec = 30.0;
    private DateTime _lastUtc = DateTime.MinValue;
    private DateTime _changedUtc = DateTime.MinValue;
    private string? _lastKey;

    public (string? key, bool changed, bool roamSuppressed) Probe(byte[] salt, DateTime nowUtc)
    {
        var changed = false;
        if ((nowUtc - _lastUtc).TotalSeconds >= MinIntervalSec)
        {
            _lastUtc = nowUtc;
            var fp = Read();
            if (fp is { } f)
            {
                var key = f.ComputeKey(salt).Key;
                if (_lastKey is not null && key != _lastKey)
                {
                    changed = true;
                    _changedUtc = nowUtc;
                }
                _lastKey = key;
            }
        }
        var suppressed = (nowUtc - _changedUtc).TotalSeconds < RoamSuppressionSec;
        return (_lastKey, changed, suppressed);
    }

    private static WinNetFingerprint? Read()
    {
        if (CleanProbeSource.PhysicalUpGatewayedNic() is not { } found) return null;
        var (ni, gw) = found;
        var props = ni.GetIPProperties();
        string? dhcp = null;
        if (OperatingSystem.IsWindows())
            dhcp = props.DhcpServerAddresses.FirstOrDefault()?.ToString();
        return new WinNetFingerprint(
            GatewayMac: GatewayMac(gw),
            Ssid: null,
            Bssid: null,
            InterfaceGuid: ni.Id,
            GatewayIp: gw.ToString(),
            DhcpServer: dhcp,
            DnsSuffix: string.IsNullOrEmpty(props.DnsSuffix) ? null : props.DnsSuffix,
            LinkType: ni.NetworkInterfaceType.ToString(),
            ConnectionCategory: null);
    }

    /// <summary>The gateway's MAC from the ARP cache (or an ARP request), Windows only.</summary>
    private static string? GatewayMac(IPAddress gateway)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var mac = new byte[8];
        var len = (uint)mac.Length;
        var dest = BitConverter.ToUInt32(gateway.GetAddressBytes(), 0); // network byte order, as IPAddr
        if (SendARP(dest, 0, mac, ref len) != 0 || len == 0) return null;
        return Convert.ToHexString(mac, 0, (int)len);
    }

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint macAddrLen);
}
