using System.Collections.Generic;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// Per-network knowledge base keyed by fingerprint×class. Records which move last won
/// on this network shape and biases the next ladder build for that class (it never adds
/// steps). Identity is an opaque fingerprint key. Lives in memory; scores age down by
/// days since last seen and stale entries are pruned.
/// </summary>
internal sealed class ApcKnowledge
{
    /// <summary>Days since <paramref name="lastSeen"/>; min 0.</summary>
    private static int AgeDays(DateOnly today, DateOnly lastSeen)
    {
        // A last-seen day after today, for example after the clock moves back, clamps to 0, so a
        // record never counts as younger than today.
        var d = today.DayNumber - lastSeen.DayNumber;
        return d < 0 ? 0 : d;
    }

    public void RecordOutcome(
        string key,
        FingerprintStrength strength,
        RestrictionClass cls,
        Move move,
        bool success,
        DateOnly today,
        string lastTier = "",
        int heldDurationSec = 0)
    {
        lock (_gate)
        {
            var k = new Key(key, cls);
            var moveName = move.ToString();
            if (_entries.TryGetValue(k, out var existing))
            {
                // The comparison is ordinal, so names must match case exactly.
                var sameWin = string.Equals(existing.WinningMoveId, moveName, StringComparison.Ordinal);
                var nextScore = success ? ApcScoring.OnSuccess(existing.Score) : ApcScoring.OnFailure(existing.Score);
                // A success always takes over as winner. A failure of a different move changes the
                // shared score and failure count but keeps the existing winner.
                var winner = sameWin || success;
                // An empty lastTier or a non-positive heldDurationSec keeps the previous value.
                var updated = existing with
                {
                    FingerprintStrength = strength,
                    WinningMoveId = winner ? moveName : existing.WinningMoveId,
                    Score = nextScore,
                    Successes = existing.Successes + (success ? 1 : 0),
                    Failures = existing.Failures + (success ? 0 : 1),
                    LastSeenDay = today,
                    LastTier = string.IsNullOrEmpty(lastTier) ? existing.LastTier : lastTier,
                    HeldDurationSec = heldDurationSec > 0 ? heldDurationSec : existing.HeldDurationSec,
                };
                _entries[k] = updated;
            }
            else
            {
                // A new entry starts from score 0, adjusted once by this outcome. A failed first
                // outcome still names this move as the winning move.
                var startScore = success ? ApcScoring.OnSuccess(0.0) : ApcScoring.OnFailure(0.0);
                var record = new MoveRecord
                {
                    FingerprintKey = key,
                    FingerprintStrength = strength,
                    RestrictionClass = cls,
                    WinningMoveId = moveName,
                    Score = startScore,
                    Successes = success ? 1 : 0,
                    Failures = success ? 0 : 1,
                    LastSeenDay = today,
                    HeldDurationSec = heldDurationSec > 0 ? heldDurationSec : 0,
                    LastTier = lastTier,
                };
                _entries[k] = record;
            }
        }
    }

    /// <summary>
    /// The winning move and its aged (effective) score for this network class, or
    /// (null, 0) when unknown, due for pruning, or not a known move.
    /// </summary>
    public (Move?, double) Bias(string key, RestrictionClass cls, DateOnly today)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(new Key(key, cls), out var record)) return (null, 0.0);

            var days = AgeDays(today, record.LastSeenDay);
            var effective = ApcScoring.Effective(record.Score, days);
            // An entry due for pruning gives no bias here but stays stored until Prune runs.
            if (ApcScoring.ShouldPrune(effective, days)) return (null, 0.0);

            // The parse is case-sensitive; a stored name that is no longer a Move gives no bias.
            if (!Enum.TryParse<Move>(record.WinningMoveId, false, out var move)) return (null, 0.0);
            return (move, effective);
        }
    }

    public void Prune(DateOnly today)
    {
        lock (_gate)
        {
            // Keys are collected first and removed after the loop, because a Dictionary cannot be
            // modified while it is being enumerated.
            List<Key>? drop = null;
            foreach (var kv in _entries)
            {
                var days = AgeDays(today, kv.Value.LastSeenDay);
                if (ApcScoring.ShouldPrune(ApcScoring.Effective(kv.Value.Score, days), days))
                    (drop ??= []).Add(kv.Key);
            }

            if (drop is null) return;
            foreach (var key in drop) _entries.Remove(key);
        }
    }

    public IReadOnlyList<MoveRecord> Snapshot()
    {
        // This is a list copy taken under the lock, so callers can enumerate it without holding
        // the lock.
        lock (_gate) return _entries.Values.ToList();
    }

    public void Load(IEnumerable<MoveRecord> records)
    {
        lock (_gate)
        {
            // Load replaces everything. Null records, empty keys and unknown move names are
            // dropped, and a later record with the same key and class overwrites an earlier one.
            _entries.Clear();
            foreach (var r in records)
            {
                if (r is not null && !string.IsNullOrEmpty(r.FingerprintKey)
                    && Enum.TryParse<Move>(r.WinningMoveId, false, out _))
                {
                    _entries[new Key(r.FingerprintKey, r.RestrictionClass)] = r;
                }
            }
        }
    }

    /// <summary>Entry count (logging/diag only).</summary>
    public int Count { get { lock (_gate) return _entries.Count; } }

    private readonly Dictionary<Key, MoveRecord> _entries = [];

    /// <summary>All reads and mutations go through this lock.</summary>
    private readonly object _gate = new();

    /// <summary>
    /// Value equality on fingerprint string plus class, so the same fingerprint keeps a separate
    /// entry per class.
    /// </summary>
    private readonly record struct Key(string FingerprintKey, RestrictionClass Class);
}
