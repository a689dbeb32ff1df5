namespace AlviZa.Service.Vpn.Apc;

/// <summary>What the running session can do, plus the knowledge-base bias the governor fills in.</summary>
internal struct StrategistContext
{
    /// <summary>A heavy (awg1) profile is on hand.</summary>
    public bool HeavyArmed { get; set; }
    /// <summary>The heavy profile is the one running.</summary>
    public bool OnHeavy { get; set; }
    /// <summary>A plain WireGuard alternate config is on hand.</summary>
    public bool WgAlternateAvailable { get; set; }
    /// <summary>The server advertises another port for its endpoint.</summary>
    public bool AltPortAdvertised { get; set; }
    /// <summary>More than one server is known.</summary>
    public bool MultipleServersAvailable { get; set; }
    /// <summary>The fault is in the local service, not the network: only a re-up applies.</summary>
    public bool ServiceLocalFailure { get; set; }
    /// <summary>The move that last won on this network for this class, if any.</summary>
    public Move? KbWinningMove { get; set; }
    /// <summary>That move's aged score.</summary>
    public double KbEffectiveScore { get; set; }
}

/// <summary>The moves to try for one class, best first.</summary>
internal sealed record StrategistPlan(IReadOnlyList<Move> Moves)
{
    public bool IsEmpty => Moves.Count == 0;
}

/// <summary>
/// One fixed ladder per class, cut to what the session can do. The knowledge base only
/// reorders: a winning move already on the ladder goes first; nothing is added.
/// </summary>
internal static class Strategist
{
    private static readonly Dictionary<RestrictionClass, Move[]> Ladders = new()
    {
        [RestrictionClass.SERVICE_DOWN] = [Move.Reup],
        [RestrictionClass.HANDSHAKE_BLOCKED] = [Move.AscendCloak, Move.DescendToFloor, Move.FallbackToWg, Move.Reup],
        [RestrictionClass.ENDPOINT_DEAD] = [Move.Reup, Move.RepairEndpointBypass, Move.SwitchServer],
        [RestrictionClass.PORT_BLOCKED] = [Move.HopPortEndpoint, Move.FallbackToWg],
        [RestrictionClass.DNS_TAMPER] = [Move.TuneDnsPin],
        [RestrictionClass.THROTTLED_BLACKHOLE] = [Move.AscendCloak, Move.DescendToFloor, Move.SwitchServer],
        [RestrictionClass.THROTTLED_SHAPED] = [Move.AscendCloak, Move.DescendToFloor, Move.SwitchServer],
        [RestrictionClass.RESET_OR_FLAP_SUSPECTED] = [Move.Reup],
        [RestrictionClass.UNKNOWN_TARGETED] = [Move.AscendCloak, Move.DescendToFloor, Move.Reup],
    };

    public static StrategistPlan Plan(RestrictionClass cls, StrategistContext ctx)
    {
        if (!Ladders.TryGetValue(cls, out var ladder)) return new StrategistPlan([]);

        var moves = ladder.Where(m => Possible(m, ctx)).ToList();
        if (ctx.KbWinningMove is { } kb && ctx.KbEffectiveScore > 0 && moves.Remove(kb))
            moves.Insert(0, kb);
        return new StrategistPlan(moves);
    }

    private static bool Possible(Move move, StrategistContext ctx)
    {
        if (ctx.ServiceLocalFailure && move != Move.Reup) return false;
        return move switch
        {
            Move.AscendCloak => ctx.HeavyArmed && !ctx.OnHeavy,
            Move.DescendToFloor => ctx.OnHeavy,
            Move.FallbackToWg => ctx.WgAlternateAvailable,
            Move.HopPortEndpoint => ctx.AltPortAdvertised,
            Move.SwitchServer => ctx.MultipleServersAvailable,
            _ => true,
        };
    }
}
