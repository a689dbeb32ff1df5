namespace AlviZa.Service.Vpn;

/// <summary>
/// The verified-session fact behind <see cref="TunnelController.Status"/>: a session is "connected"
/// only once a data-plane proof through the tunnel has succeeded. Start (and Invalidate) open a
/// proof window; a proof that has not come within it fails the session ("error", <see cref="Failed"/>)
/// until the next Start or Stop. A probe result from before a Start/Stop/Invalidate is dropped.
/// </summary>
internal sealed class VerifiedSessionHealth
{
    /// <summary>How long after Start/Invalidate the first successful proof may take.</summary>
    public static readonly TimeSpan ProofWindow = TimeSpan.FromSeconds(60);
    /// <summary>Upper bound of one probe run.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);

    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    private long _generation;
    private bool _active, _verified, _failed;
    private DateTime _deadlineUtc;
    private CancellationTokenSource? _probeCts;
    private int _probing;

    /// <param name="clock">UTC clock; null = <see cref="DateTime.UtcNow"/>.</param>
    public VerifiedSessionHealth(Func<DateTime>? clock) => _clock = clock ?? (() => DateTime.UtcNow);

    /// <summary>"disconnected", "connecting" (proof pending), "connected" (proven) or "error" (window missed).</summary>
    public string State
    {
        get
        {
            lock (_gate)
            {
                Expire();
                return !_active ? "disconnected" : _failed ? "error" : _verified ? "connected" : "connecting";
            }
        }
    }

    /// <summary>True once the proof window has passed without a proof.</summary>
    public bool Failed
    {
        get { lock (_gate) { Expire(); return _failed; } }
    }

    /// <summary>Begins a session: proof pending, fresh window, no failure carried over.</summary>
    public void Start()
    {
        lock (_gate) { NextGeneration(); _active = true; _failed = false; }
    }

    /// <summary>Ends the session.</summary>
    public void Stop()
    {
        lock (_gate) { NextGeneration(); _active = false; _failed = false; }
    }

    /// <summary>Drops the verified fact (back to pending, fresh window) without failing the session.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            Expire(); // a window already missed stays missed
            NextGeneration();
        }
    }

    /// <summary>
    /// Runs <paramref name="probe"/> while a proof is pending, one at a time and bounded by
    /// <see cref="ProbeTimeout"/>; true makes the session "connected" unless the session moved on
    /// meanwhile. A false or failed probe leaves it pending; the window running out fails it.
    /// </summary>
    public async Task TickAsync(Func<CancellationToken, Task<bool>> probe)
    {
        long generation;
        CancellationTokenSource cts;
        lock (_gate)
        {
            Expire();
            if (!_active || _verified || _failed) return;
            if (Interlocked.Exchange(ref _probing, 1) == 1) return;
            generation = _generation;
            cts = new CancellationTokenSource(ProbeTimeout);
            _probeCts = cts;
        }
        try
        {
            bool ok;
            try { ok = await probe(cts.Token).ConfigureAwait(false); }
            catch { ok = false; }
            lock (_gate)
            {
                Expire();
                if (ok && generation == _generation && _active && !_failed) _verified = true;
            }
        }
        finally
        {
            lock (_gate) { if (_probeCts == cts) _probeCts = null; }
            Volatile.Write(ref _probing, 0);
        }
    }

    private void NextGeneration()
    {
        _generation++;
        _verified = false;
        _deadlineUtc = _clock() + ProofWindow;
        _probeCts?.Cancel(); // the running probe's result is stale now
        _probeCts = null;
    }

    private void Expire()
    {
        if (_active && !_verified && !_failed && _clock() >= _deadlineUtc) _failed = true;
    }
}
