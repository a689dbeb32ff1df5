namespace AlviZa.Service.Vpn.Apc;

/// <summary>The cross-lane transport guard: after any transport swap (cloak ascent, fallback),
/// no other swap on any lane for <see cref="Interval"/>.</summary>
internal sealed class TransportSwapGuard
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(90);

    private long _lastSwapTicks = DateTime.MinValue.Ticks;

    /// <summary>False within <see cref="Interval"/> after the last <see cref="Record"/>.</summary>
    public bool AllowedNow(DateTime nowUtc) => nowUtc.Ticks - Interlocked.Read(ref _lastSwapTicks) >= Interval.Ticks;

    /// <summary>Notes a transport swap at <paramref name="nowUtc"/>.</summary>
    public void Record(DateTime nowUtc) => Interlocked.Exchange(ref _lastSwapTicks, nowUtc.Ticks);
}
