namespace AlviZa.Service.Vpn.Apc;

/// <summary>What the switcher can do on a live tunnel.</summary>
/// <param name="LiveEndpointSet">The peer endpoint can be set on the running tunnel (UAPI <c>set=1</c>)
/// instead of reinstalling a new config.</param>
internal readonly record struct SwitchCaps(bool LiveEndpointSet)
{
    /// <summary>This build reads the tunnel's UAPI only (<c>get=1</c>): endpoint moves reinstall the config.</summary>
    public static SwitchCaps Default => new(LiveEndpointSet: false);
}

/// <summary>
/// How deep a move reaches: Tier2 leaves the tunnel alone (host-side pins), Tier1 re-handshakes
/// the running config, Tier0 brings up a new config through the SwapExecutor
/// (validate, stage, promote, install, re-pin).
/// </summary>
internal static class SwitchPlanner
{
    public static SwitchTier PlanTier(Move move, SwitchCaps caps) => move switch
    {
        Move.TuneDnsPin or Move.RepairEndpointBypass => SwitchTier.Tier2,
        Move.Reup => SwitchTier.Tier1,
        Move.HopPortEndpoint or Move.SwitchServer => caps.LiveEndpointSet ? SwitchTier.Tier1 : SwitchTier.Tier0,
        _ => SwitchTier.Tier0,
    };
}
