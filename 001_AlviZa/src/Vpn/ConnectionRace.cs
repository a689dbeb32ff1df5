/*
 * Builds an ordered queue of direct and link attempts across the servers, then runs them one by
 * one until an attempt returns something other than TryNext. The runner delegate produces each
 * outcome. It may also report Connected samples while running. VerifiedConnectionStability turns
 * five unbroken minutes of those samples into one signal that refills the plan, so a route that
 * held up gets a fresh set of fallbacks. ConnectionTransportPolicy and ConnectionFailurePolicy are
 * pure decision helpers.
 */
namespace AlviZa.Vpn;

public sealed record ConnectionTarget(
    int ServerIndex,
    string ServerHost,
    string LinkRoute,
    bool PreferLink,
    bool AllowDirect = true);

public sealed record ConnectionAttempt(int ServerIndex, AttemptTransport Transport);

/// <summary>
/// The queue is filled at construction and refilled only by RearmAfterStable. TryNext consumes it
/// and never adds to it.
/// </summary>
public sealed class ConnectionAttemptPlan
{
    private readonly IReadOnlyList<ConnectionTarget> _servers;
    private readonly Queue<ConnectionAttempt> _remaining = new();

    public ConnectionAttemptPlan(IReadOnlyList<ConnectionTarget> servers, int selectedIndex)
    {
        // The target list is copied, so later changes to the caller's list cannot alter a refill.
        _servers = new List<ConnectionTarget>(servers);
        Fill(selectedIndex, excluding: null);
    }

    internal void RearmAfterStable(ConnectionAttempt active) => Fill(active.ServerIndex, active);

    /// <summary>
    /// Walks every server once, starting at the selected one and wrapping around. Hosts and routes
    /// are deduplicated case-insensitively. For example, with A(0, hostH, routeX, PreferLink false)
    /// and B(1, hostH, routeY, PreferLink true) and a selection of 1, the queue becomes (1,Link),
    /// (1,Direct), (0,Link). A's direct attempt is dropped because hostH is already taken.
    /// </summary>
    private void Fill(int selectedIndex, ConnectionAttempt? excluding)
    {
        _remaining.Clear();
        if (_servers.Count == 0) return;

        var start = IndexOfServer(selectedIndex);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var offset = 0; offset < _servers.Count; offset++)
        {
            var target = _servers[(start + offset) % _servers.Count];
            if (target.PreferLink) AddLink(target);
            if (target.AllowDirect && !string.IsNullOrWhiteSpace(target.ServerHost)
                && seen.Add("direct:" + target.ServerHost))
            {
                AddAttempt(new ConnectionAttempt(target.ServerIndex, AttemptTransport.Direct));
            }
            if (!target.PreferLink) AddLink(target);
        }

        void AddLink(ConnectionTarget target)
        {
            if (!string.IsNullOrWhiteSpace(target.LinkRoute) && seen.Add("link:" + target.LinkRoute))
                AddAttempt(new ConnectionAttempt(target.ServerIndex, AttemptTransport.Link));
        }

        void AddAttempt(ConnectionAttempt candidate)
        {
            // Records compare by value, so any attempt with the same server index and transport as
            // the active one is left out.
            if (candidate != excluding) _remaining.Enqueue(candidate);
        }
    }

    private int IndexOfServer(int serverIndex)
    {
        for (var index = 0; index < _servers.Count; index++)
            if (_servers[index].ServerIndex == serverIndex) return index;
        // When no server carries that index, the number itself is clamped to a list position. For
        // example, 7 with three servers gives 2, and -1 gives 0.
        return Math.Clamp(serverIndex, 0, _servers.Count - 1);
    }

    public bool TryNext(out ConnectionAttempt attempt)
    {
        if (_remaining.Count == 0)
        {
            attempt = null!;
            return false;
        }
        attempt = _remaining.Dequeue();
        return true;
    }
}

public static class ConnectionTransportPolicy
{
    /// <summary>
    /// Link is allowed only when enabled and the kill switch is off, and then either auto mode or a
    /// pinned link permits it.
    /// </summary>
    public static bool AllowLink(
        bool auto,
        bool pinnedLink,
        bool killSwitch,
        bool enabled) => enabled && !killSwitch && (auto || pinnedLink);
}

public static class ConnectionFailurePolicy
{
    public static ConnectionOutcome Classify(
        bool ok,
        string state,
        string error,
        bool canFailover)
    {
        // The checks run in order. manager_unavailable stops even when failover is possible. The
        // unreachable errors are checked before ok and state, so they fail over even on a failed
        // response.
        if (error == "manager_unavailable") return ConnectionOutcome.Stop;
        if (canFailover
            && error is "tunnel_unreachable" or "link_unreachable")
        {
            return ConnectionOutcome.TryNext;
        }
        if (!ok || state == "error") return ConnectionOutcome.Stop;
        return state switch
        {
            "connected" => ConnectionOutcome.Connected,
            "connecting" => ConnectionOutcome.Pending,
            _ => ConnectionOutcome.Stop,
        };
    }
}

/// <summary>
/// Owns selected-server advancement. A route earns another failover allowance only
/// after it survives a five-minute monotonic stability window.
/// </summary>
public static class ConnectionSession
{
    /// <summary>
    /// The adapted runner never calls the sample callback, so attempts started through this
    /// overload never rearm the plan.
    /// </summary>
    public static Task<ConnectionOutcome> RunAsync(
        ConnectionAttemptPlan plan,
        Func<ConnectionAttempt, CancellationToken, Task<ConnectionOutcome>> runAttempt,
        Func<bool> isCurrent,
        CancellationToken cancellationToken)
        => RunAsync(
            plan,
            (attempt, _, token) => runAttempt(attempt, token),
            isCurrent,
            cancellationToken);

    public static async Task<ConnectionOutcome> RunAsync(
        ConnectionAttemptPlan plan,
        Func<ConnectionAttempt, Action<ConnectionOutcome>, CancellationToken, Task<ConnectionOutcome>> runAttempt,
        Func<bool> isCurrent,
        CancellationToken cancellationToken,
        Func<TimeSpan>? monotonicNow = null)
    {
        // The default clock is Environment.TickCount64 in milliseconds, which does not follow
        // wall-clock changes.
        monotonicNow ??= () => TimeSpan.FromMilliseconds(Environment.TickCount64);
        void ThrowIfSuperseded()
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A superseded session throws the same OperationCanceledException as a cancelled
            // token, so callers handle both alike.
            if (!isCurrent()) throw new OperationCanceledException(cancellationToken);
        }

        ThrowIfSuperseded();
        ConnectionOutcome result;
        do
        {
            // An exhausted plan reports TryNext, telling the caller there is nothing left to try.
            if (!plan.TryNext(out var attempt)) return ConnectionOutcome.TryNext;
            ThrowIfSuperseded();

            // Each attempt gets its own tracker, so one attempt's samples never count toward
            // another's window.
            var stability = new VerifiedConnectionStability();
            result = await runAttempt(attempt, sample =>
            {
                ThrowIfSuperseded();
                // This runs inside the runner's sample callback and can throw there when
                // superseded. A stable attempt refills the plan without itself, so a later TryNext
                // continues with the other routes.
                if (stability.Observe(sample, monotonicNow())) plan.RearmAfterStable(attempt);
            }, cancellationToken);
            ThrowIfSuperseded();
        }
        while (result == ConnectionOutcome.TryNext);
        return result;
    }
}

internal sealed class VerifiedConnectionStability
{
    internal static readonly TimeSpan StableWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaximumSampleGap = TimeSpan.FromSeconds(30);

    private TimeSpan? _since;
    private TimeSpan? _last;
    private bool _rearmed;

    /// <summary>
    /// Returns true once per unbroken run of Connected samples, after five minutes measured from
    /// the run's first sample.
    /// </summary>
    internal bool Observe(ConnectionOutcome sample, TimeSpan now)
    {
        if (sample != ConnectionOutcome.Connected)
        {
            _since = _last = null;
            _rearmed = false;
            return false;
        }
        // A monotonic jump bounds a planned sleep or process/system suspension, so
        // it cannot satisfy the exact five-minute authenticated-success requirement.
        if (_last is { } previous && (now < previous || now - previous > MaximumSampleGap))
        {
            _since = null;
            _rearmed = false;
        }
        // For example, samples every 20 s from 0 s return true at 300 s. A 40 s gap after 0 s
        // restarts the window at 40 s, making 340 s the first true.
        var since = _since ?? now;
        _since = since;
        _last = now;
        // _rearmed keeps later samples in the same run from signalling again until a reset.
        if (_rearmed || now - since < StableWindow) return false;
        _rearmed = true;
        return true;
    }
}
