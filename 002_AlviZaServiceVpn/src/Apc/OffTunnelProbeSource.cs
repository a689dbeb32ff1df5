using System.Net;
using System.Net.NetworkInformation;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// Off-tunnel endpoint probe, rate-limited. WireGuard never answers a stray UDP datagram, so
/// the check is an ICMP echo to the endpoint (Reachable) and, failing that, a TCP connect to
/// its port 443 (AltPortOnly); neither answering is NoResponse, a probe that throws is Error.
/// The endpoint's bypass route sends both outside the tunnel.
/// </summary>
internal sealed class OffTunnelProbeSource
{
    private const int AltPort = 443;
    private const int TimeoutMs = 1500;
    private const double MinIntervalSec = 10.0;
    private DateTime _lastUtc = DateTime.MinValue;
    private IPAddress? _lastEndpoint;
    private ushort _lastPort;
    private OffTunnelProbeResult? _last;

    public OffTunnelProbeResult? Probe(IPAddress endpoint, ushort port, DateTime nowUtc)
    {
        if ((nowUtc - _lastUtc).TotalSeconds < MinIntervalSec && endpoint.Equals(_lastEndpoint) && port == _lastPort)
            return _last;
        _lastUtc = nowUtc;
        _lastEndpoint = endpoint;
        _lastPort = port;
        try
        {
            using var ping = new Ping();
            if (ping.Send(endpoint, TimeoutMs).Status == IPStatus.Success)
                _last = OffTunnelProbeResult.Reachable;
            else
                _last = CleanProbeSource.TcpReachable(endpoint, AltPort)
                    ? OffTunnelProbeResult.AltPortOnly
                    : OffTunnelProbeResult.NoResponse;
        }
        catch
        {
            _last = OffTunnelProbeResult.Error;
        }
        return _last;
    }
}
