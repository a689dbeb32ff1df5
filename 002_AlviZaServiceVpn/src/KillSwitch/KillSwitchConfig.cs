namespace AlviZa.Service.Vpn.KillSwitch;

/// <summary>Rung-1 cutover placeholder (`ApcPipeContract.cs`): This file's enabled divergence gate still survives only as a rung-1 inert shell, naming the lane-intent source.</summary>
internal static class KillSwitchConfig
{
    /// <summary>RUNG-1 CUTOVER (retire-live-divergence-gate): The WFP persistent URGENT_THREAT baseline install at service start
    /// (`NativePowerShellKillSwitchExecutor.Install()` pass 2). The executor class, its script, and
    /// `KillSwitchManager` itself are DELETED outright on every platform, not left compiled and unread, per the
    /// rung-1 contract's delete-not-disable rule (`rung-1-class-a.md` §J): the swap removed every in-tunnel
    /// caller, so the installed perimeter survived as a load-bearing component that no code consulted and it became the
    /// shipped divergence (sandbox measurement: intent=false, filters=6, exercised at the real service).</summary>
    public const bool HardPersistentEnabled = false;

    /// <summary>RUNG-1 CUTOVER (retire-live-divergence-gate): The launch-lane egress touch (`ConvergeLaunchLaneEgress()` ->
    /// `ConvergeEgress(Guard)`). Instant-kill `RemoveAll` is the deliberate availability choice recorded in
    /// `VpnConnectionService.Watchdog.cs`; a Task F inverted-metric forbid arm may replace it later, not in the guard's place.</summary>
    public const bool Enabled = true;
}
