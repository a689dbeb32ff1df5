/*
 * Rations moves per lane under one lock. CanConsume checks whether a move would be allowed without
 * recording it, while TryConsume checks and records in one step and returns a ticket or null.
 * Adaptation moves need 90 s spacing and at most three within a sliding 15-minute window. Recovery
 * moves wait out an exponential backoff that ResetRecovery clears. Both calls refuse first when a
 * guardian hold is required but not held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlviZa.Service.Vpn.Apc;

internal sealed class SafetyGate
{
    public const long MinMsBetweenMoves = 90_000;
    public const long MoveRateWindowMs = 15 * 60 * 1000;
    public const int  MaxMovesPerWindow = 3;
    public const long RecoveryBaseSec = 5;
    public const long RecoveryCapSec = 60;
    public const int RecoveryMaxShift = 4;

    private readonly object _gate = new();
    private DateTime _lastAdaptationMoveUtc = DateTime.MinValue;
    private bool _hasAdaptationMove;
    private int _recoveryAttempts;
    private DateTime _nextRecoveryUtc = DateTime.MinValue;
    /// <summary>
    /// Times of recent adaptation moves, pruned to the rate window before each count.
    /// </summary>
    private readonly List<DateTime> _adaptationMoveTimes = new();

    /// <summary>Non-consuming preflight for PlanAt.</summary>
    public bool CanConsume(
        SafetyLane lane,
        DateTime nowUtc,
        bool requiresGuardianHold = true,
        bool guardianHolding = true)
    {
        lock (_gate)
        {
            // With the default arguments both flags are true and this check passes.
            if (requiresGuardianHold && !guardianHolding)
                return false;
            // Lanes other than Adaptation and Recovery are never allowed.
            return lane switch
            {
                SafetyLane.Adaptation => AdaptationAllowed(nowUtc),
                SafetyLane.Recovery => RecoveryAllowed(nowUtc),
                _ => false,
            };
        }
    }

    /// <summary>Consuming reservation for ApplyMove.</summary>
    public MoveTicket? TryConsume(
        SafetyLane lane,
        DateTime nowUtc,
        long sessionEpoch = 0,
        string moveId = "",
        bool requiresGuardianHold = true,
        bool guardianHolding = true)
    {
        lock (_gate)
        {
            if (requiresGuardianHold && !guardianHolding)
                return null;
            switch (lane)
            {
                case SafetyLane.Adaptation:
                    if (!AdaptationAllowed(nowUtc))
                        return null;
                    // Recording inside the same lock as the check keeps two callers from both
                    // taking the last slot.
                    RecordAdaptationLocked(nowUtc);
                    return new MoveTicket(lane, nowUtc, sessionEpoch, moveId);
                case SafetyLane.Recovery:
                    if (!RecoveryAllowed(nowUtc))
                        return null;
                    RecordRecoveryLocked(nowUtc);
                    return new MoveTicket(lane, nowUtc, sessionEpoch, moveId);
                default:
                    return null;
            }
        }
    }

    public void RecordMove(SafetyLane lane, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Records without checking limits; any lane other than Adaptation is counted as a
            // recovery attempt and pushes back the backoff.
            if (lane == SafetyLane.Adaptation)
                RecordAdaptationLocked(nowUtc);
            else
                RecordRecoveryLocked(nowUtc);
        }
    }

    /// <summary>New tunnel generation clears failure backoff.</summary>
    public void ResetRecovery()
    {
        lock (_gate)
        {
            _recoveryAttempts = 0;
            _nextRecoveryUtc = DateTime.MinValue;
        }
    }

    public int AdaptationMovesInWindow(DateTime nowUtc)
    {
        lock (_gate)
        {
            TrimAdaptationLocked(nowUtc);
            return _adaptationMoveTimes.Count;
        }
    }

    public int RecoveryAttempts
    {
        get { lock (_gate) return _recoveryAttempts; }
    }

    private bool AdaptationAllowed(DateTime nowUtc)
    {
        // Until the first adaptation move no spacing applies; after a move at time t, another
        // before t plus 90 s is refused.
        if (_hasAdaptationMove && (nowUtc - _lastAdaptationMoveUtc).TotalMilliseconds < MinMsBetweenMoves)
            return false;
        TrimAdaptationLocked(nowUtc);
        return _adaptationMoveTimes.Count < MaxMovesPerWindow;
    }

    private void RecordAdaptationLocked(DateTime nowUtc)
    {
        _lastAdaptationMoveUtc = nowUtc;
        _hasAdaptationMove = true;
        _adaptationMoveTimes.Add(nowUtc);
        TrimAdaptationLocked(nowUtc);
    }

    private void TrimAdaptationLocked(DateTime nowUtc)
    {
        // Drops entries older than 15 minutes; one exactly 15 minutes old still counts.
        _adaptationMoveTimes.RemoveAll(t => (nowUtc - t).TotalMilliseconds > MoveRateWindowMs);
    }

    /// <summary>
    /// _nextRecoveryUtc starts at MinValue, so the first recovery is allowed at once.
    /// </summary>
    private bool RecoveryAllowed(DateTime nowUtc) => nowUtc >= _nextRecoveryUtc;

    private void RecordRecoveryLocked(DateTime nowUtc)
    {
        _recoveryAttempts++;
        // Backoff doubles from 5 s: attempts 1 to 4 give 5, 10, 20 and 40 s, attempt 5 gives 80 s
        // capped to 60 s, and later attempts stay at 60 s.
        var shift = Math.Min(_recoveryAttempts - 1, RecoveryMaxShift);
        var backoffSec = Math.Min(RecoveryCapSec, RecoveryBaseSec * (1L << shift));
        _nextRecoveryUtc = nowUtc.AddSeconds(backoffSec);
    }

    /// <summary>
    /// Result for one consumed slot. SessionEpoch + MoveId bind the consume to the
    /// planned move.
    /// </summary>
    internal readonly record struct MoveTicket(
        SafetyLane Lane,
        DateTime StartedUtc,
        long SessionEpoch,
        string MoveId);
}
