namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// The stateless APC governor: classify → let the strategist plan the ladder for the
/// class (biased by the knowledge base) → pick the first move whose safety lane still
/// has budget. The knowledge-base bias works WITHIN the chosen class.
/// </summary>
internal static class ApcGovernor
{
    /// <summary>The established observe entry point: no strategist capabilities known.</summary>
    public static Decision Decide(
        ApcSignalFrame frame,
        ApcKnowledge knowledge,
        SafetyGate gate,
        SwitchCaps caps,
        DateOnly today,
        DateTime nowUtc)
        => Decide(frame, knowledge, gate, caps, today, nowUtc, default);

    /// <summary>
    /// One stateless decision pass. Every branch resolves to either NoOp (WouldMove =
    /// false) or a <see cref="Decision"/> naming a ladder move. When the first move's lane
    /// has no budget left, the rest of the prioritised ladder is tried before giving up.
    /// Nothing here writes the knowledge base.
    /// </summary>
    public static Decision Decide(
        ApcSignalFrame frame,
        ApcKnowledge knowledge,
        SafetyGate gate,
        SwitchCaps caps,
        DateOnly today,
        DateTime nowUtc,
        StrategistContext capabilities)
    {
        // Classify first, so every NoOp below still reports the class and confidence.
        var result = Classifier.Classify(frame);
        var cls = result.Class;
        var confidence = result.Confidence;

        // ---- Global no-move conditions (frame-level) ----
        if (frame.InWarmup)     return Decision.NoOp(cls, confidence, "warmup");
        // Warmup is checked before the class, so even a restricted class holds still during
        // warmup.
        if (cls == RestrictionClass.HEALTHY)         return Decision.NoOp(cls, confidence, "healthy");
        if (cls == RestrictionClass.NO_INTERNET)     return Decision.NoOp(cls, confidence, "no_internet");
        if (cls == RestrictionClass.ROAM)            return Decision.NoOp(cls, confidence, "roam");

        // Class-local activity floor: only unknown-low-confidence blocks here.
        if (cls == RestrictionClass.UNKNOWN_LOW_CONFIDENCE)
            return Decision.NoOp(cls, confidence, "low_confidence");

        // No-demand hold: these classes need observed demand (no traffic ⇒ keep the
        // ladder parked).
        if (IsDemandGated(cls) && !frame.DemandLikely)
            return Decision.NoOp(cls, confidence, "no_demand");

        // ---- KB bias: the winning move for this network class seeds the ranking. ----
        Move? kbMove = null;
        double kbScore = 0;
        // A null or empty fingerprint skips the KB: no bias, score 0.
        if (!string.IsNullOrEmpty(frame.FingerprintKey))
            (kbMove, kbScore) = knowledge.Bias(frame.FingerprintKey, cls, today);

        var strategist = capabilities;
        strategist.KbWinningMove = kbMove;
        strategist.KbEffectiveScore = kbScore;

        var plan = Strategist.Plan(cls, strategist);
        if (plan.IsEmpty)
            return Decision.NoOp(cls, confidence, "no_move_for_class");

        // First move whose lane still has budget wins; remember the first blocked lane.
        var firstBlockedLane = SafetyLane.Adaptation;
        var anyBlocked = false;

        foreach (var move in plan.Moves)
        {
            var lane = MoveLanes.LaneFor(move);
            // Hold and guardian are passed as true here; the caller re-checks the lane with the
            // session's real values before granting.
            if (gate.CanConsume(lane, nowUtc, true, true))
            {
                var tier = SwitchPlanner.PlanTier(move, caps);

                return new Decision
                {
                    WouldMove = true,
                    Move = move,
                    Tier = tier,
                    Lane = lane,
                    Class = cls,
                    Confidence = confidence,
                    Reason = move.ToString(),
                    FingerprintKey = frame.FingerprintKey ?? "",
                };
            }

            if (!anyBlocked)
            {
                firstBlockedLane = lane;
                anyBlocked = true;
            }
        }

        // Example: if moves A and B are both blocked, the reason is "budget_exhausted:" followed
        // by A's lane, the first one blocked.
        var noMoveReason = anyBlocked ? $"budget_exhausted:{firstBlockedLane}" : "no_move_for_class";
        return Decision.NoOp(cls, confidence, noMoveReason);
    }

    /// <summary>
    /// Classes that must not read as "restricted" on a session with zero user traffic.
    /// </summary>
    private static bool IsDemandGated(RestrictionClass cls) => cls is
        RestrictionClass.THROTTLED_BLACKHOLE or
        RestrictionClass.THROTTLED_SHAPED or
        RestrictionClass.RESET_OR_FLAP_SUSPECTED or
        RestrictionClass.UNKNOWN_TARGETED;
}
