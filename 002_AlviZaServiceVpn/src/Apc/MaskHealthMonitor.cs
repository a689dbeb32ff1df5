namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// Traffic-delta health of the masked tunnel. Throttled = sustained outbound demand with inbound
/// collapsed: at least <see cref="MinSamples"/> samples in the last <see cref="Window"/>, every one
/// sending at least <see cref="DemandBytes"/> (more than keepalives/handshakes), while all of them
/// together received under 1/<see cref="RxCollapseRatio"/> of what they sent (a blackhole or a
/// shaper starving replies; even a plain TCP upload gets a few percent back as ACKs).
/// </summary>
internal sealed class MaskHealthMonitor
{
    public enum Health
    {
        Healthy,
        Throttled,
    }

    public static readonly TimeSpan Window = TimeSpan.FromSeconds(30);
    public const int MinSamples = 3;
    public const long DemandBytes = 1024;
    public const long RxCollapseRatio = 100;

    private readonly object _gate = new();
    private readonly Queue<(DateTime Utc, long Tx, long Rx)> _samples = new();

    /// <summary>Adds one sample of bytes sent/received since the previous one.</summary>
    public void Record(long txDelta, long rxDelta, DateTime nowUtc)
    {
        lock (_gate)
        {
            _samples.Enqueue((nowUtc, txDelta, rxDelta));
            while (_samples.Count > 0 && nowUtc - _samples.Peek().Utc > Window) _samples.Dequeue();
        }
    }

    /// <summary>Judges the samples of the last <see cref="Window"/> before <paramref name="nowUtc"/>.</summary>
    public Health Assess(DateTime nowUtc)
    {
        lock (_gate)
        {
            var recent = _samples.Where(s => nowUtc - s.Utc <= Window).ToList();
            if (recent.Count < MinSamples || recent.Any(s => s.Tx < DemandBytes)) return Health.Healthy;
            return recent.Sum(s => s.Rx) * RxCollapseRatio < recent.Sum(s => s.Tx) ? Health.Throttled : Health.Healthy;
        }
    }

    /// <summary>Forgets all samples (a new session or profile starts clean).</summary>
    public void Reset()
    {
        lock (_gate) _samples.Clear();
    }
}
