using System.Net;
using System.Net.Sockets;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// DNS-tamper probe, rate-limited. Resolves a control name with the system resolver: an answer
/// without the control's known addresses, or with a private/bogon address, is tamper. No answer
/// is not evidence (false).
/// </summary>
internal sealed class DnsTamperProbeSource
{
    private const string ControlName = "one.one.one.one";
    private static readonly IPAddress[] Known = [IPAddress.Parse("1.1.1.1"), IPAddress.Parse("1.0.0.1")];
    private const int TimeoutMs = 2000;
    private const double MinIntervalSec = 10.0;
    private DateTime _lastUtc = DateTime.MinValue;
    private bool _last;

    public bool Probe(DateTime nowUtc)
    {
        if ((nowUtc - _lastUtc).TotalSeconds < MinIntervalSec)
            return _last;
        _lastUtc = nowUtc;
        try
        {
            var lookup = Dns.GetHostAddressesAsync(ControlName, AddressFamily.InterNetwork);
            _last = lookup.Wait(TimeoutMs) && IsTampered(lookup.Result);
        }
        catch
        {
            _last = false;
        }
        return _last;
    }

    /// <summary>True when the answers lack every known address or carry a private/bogon one.</summary>
    private static bool IsTampered(IReadOnlyList<IPAddress> answers)
    {
        if (answers.Count == 0) return false;
        return !answers.Any(a => Known.Contains(a)) || answers.Any(IsBogon);
    }

    private static bool IsBogon(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return b[0] is 0 or 10 or 127 or >= 224
            || (b[0] == 100 && (b[1] & 0xC0) == 64)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 172 && (b[1] & 0xF0) == 16)
            || (b[0] == 192 && b[1] == 168);
    }
}
