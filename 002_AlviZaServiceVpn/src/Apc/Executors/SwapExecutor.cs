namespace AlviZa.Service.Vpn.Apc.Executors;

/// <summary>
/// The one bring-up path. Collapses ConnectAsync's three call sites onto one executor with one surface.
/// The StartAdapter call site also re-pins (DNS lock + endpoint bypass + kill switch), via
/// <see cref="RepinAdapter"/>, because a cross-provider port-hop or carrier-changing swap crosses an endpoint while the adapter is live.
/// </summary>
internal sealed class SwapExecutor
{
    private readonly ISwapHost _host;

    public SwapExecutor(ISwapHost host) => _host = host;

    /// <summary>
    /// Writes before installing so the service starts on this conf; unlike PrepareAndInstall it
    /// does no re-pin.
    /// </summary>
    public void BringUp(string config)
    {
        _host.WriteConf(config);
        _host.InstallAndStart();
    }

    /// <summary>
    /// Retune-lane re-pin ONLY: DNS lock (tunnel iface then physical, EXISTING retry + 10 MiB cap + Wfp-filter-rebuild idiom),
    /// then endpoint bypass (idempotent), then kill switch install with intent hash. Does NOT touch the adapter, WfpIpv6, RunLeakScan, or WriteConf.
    /// </summary>
    public void RepinAdapter(string config)
    {
        _host.StartDnsPin(config);
        _host.StartEndpointBypass(config);
        _host.StartKillSwitch(config);
    }

    public bool PrepareAndInstall(MoveContext ctx)
    {
        // Any error text rejects the candidate before anything is written, so there is nothing to
        // clean up.
        if (_host.ValidateCandidate(ctx.CandidateConfig, ctx.BaseConfig, ctx.IsHeavyAscent) is not null) return false;
        _host.WriteStaged(ctx.CandidateConfig);
        if (!_host.AddBypass(ctx.CandidateConfig)) { _host.DeleteStaged(); return false; }   // before install, else the tunnel self-sabotages
        // The staged file is removed on failure; the live conf is untouched because install has
        // not run yet.
        if (!_host.PromoteStaged()) { _host.DeleteStaged(); return false; }
        _host.InstallAndStart();
        RepinAdapter(ctx.CandidateConfig);      // re-pin after the endpoint change
        return true;
    }

    /// <summary>Destaging-level only.</summary>
    public void Commit(MoveContext ctx) => _host.DeleteStaged();

    /// <summary>
    /// The previous conf is written before install so the restarted service loads it, then pins
    /// follow the restored endpoint, and staging is cleared last.
    /// </summary>
    public void Revert(MoveContext ctx)
    {
        _host.WriteConf(ctx.PreviousConfig);
        _host.InstallAndStart();
        RepinAdapter(ctx.PreviousConfig);
        _host.DeleteStaged();
    }
}
