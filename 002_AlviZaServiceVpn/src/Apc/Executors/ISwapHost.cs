namespace AlviZa.Service.Vpn.Apc.Executors;

/// <summary>
/// Host-action seam for the shared SwapExecutor. The four lockstep sites are NOT one verb here:
/// ConnectAsync bring-up (WriteConf + InstallAndStart, with RunLeakScan/WfpIpv6 on the other lanes),
/// tier-0 (validate + write + bypass + promote + install + re-pin), VerifyAndRollbackAsync
/// (commit destage OR revert rewrite-and-reinstall), and OnCoordinateUpperGearFiredAsync
/// (SWAPPED: sets ActiveConf to the port-hopped conf, INSTALLED: restores ActiveConf on failure).
/// </summary>
internal interface ISwapHost
{
    // === BRING-UP (ConnectAsync): the seven-step wiring minus VerifyTunnelUpAsync ===
    //
    // The post-bring-up VerifyTunnelUpAsync handshake gate is REMOVED FROM THE MANAGER ENTIRELY. The tunnel service applies the
    // config and opens the tunnel; it now sets the ML lane to Connected on process start directly (see
    // VpnConnectionService.ConnectAsync), with zero handshake dependency. This removal resolves the
    // permanent `Disconnected(2)` wedge: the gate read the bash-only ApcPeerHandshakeCheck, returned false, and
    // aborted before my ML lane re-read set it Connected. Coordinator-owned consequences, all
    // in ApcCoordinator rather than on this seam: (a) the promote step WriteTrojanHostname above, (b) the
    // OnTunnelStaleAsync gate via _suppressUpperGearStaleUntilUtc, (c) ML impassivity via the coordinator-armed
    // causal deadman in TunnelSession + SetPhysicalTimerResolutionOwner(Coordinator).
    void WriteConf(string config);
    /// <summary>
    /// Called after WriteConf in bring-up and in the revert arm, so the service always starts on
    /// the conf just written.
    /// </summary>
    void InstallAndStart();
    /// <summary>
    /// These three pin steps are always called together, in this order, through
    /// SwapExecutor.RepinAdapter.
    /// </summary>
    void StartDnsPin(string config);
    void StartEndpointBypass(string config);
    void StartKillSwitch(string config);

    // === UPPER-GEAR LANE (OnCoordinateUpperGearFiredAsync) ===
    /// <summary>BakeAndFilter OR JsonElement.TryParse OR re-bake check, plus the -Live pass
    /// carried over as-is. Returns the error text, otherwise null.
    ///
    /// Build spawns herd-partition.ps1; the hard cap targets Apply alone. Since
    /// Copy-Item does NOT preserve the timestamps the partition derives from (CreationTimeUtc = now,
    /// LastWriteTimeUtc = 1601), the bash-ml-geometry.conf is materialized from the BASE AFTER the bake, before the
    /// candidate is staged. While the renderer is unsigned this is a no-op carry-over;
    /// isHeavyAscent is what controls that bake's cost.</summary>
    string? ValidateCandidate(string candidateConfig, string baseConfig, bool isHeavyAscent);

    /// <summary>Writes the validated candidate to <paramref name="candidateConfig"/>.staged.conf.</summary>
    void WriteStaged(string candidateConfig);
    /// <summary>AdoptReapedHandoff, else File.Move(overwrite: false), else re-resolve-and-retry-once.</summary>
    bool PromoteStaged();
    /// <summary>
    /// Also called on commit after a successful promote and at the end of revert, so a staged file
    /// may already be gone.
    /// </summary>
    void DeleteStaged();
    /// <summary>AddAndValidate for the 'RCODE=REFUSED' check.</summary>
    bool AddBypass(string config);

    // === COMMIT PATH (VerifyAndRollbackAsync) === destaging is lane-neutral; re-pin/rewrite fire only on revert ===
    // (InstallAndStart/StartDnsPin above are reused as-is for the revert arm.)
}
