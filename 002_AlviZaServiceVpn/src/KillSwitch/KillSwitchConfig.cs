namespace AlviZa.Service.Vpn.KillSwitch;

/// <summary>This file's enabled divergence gate still survives only as an inert shell, naming the lane-intent source.</summary>
internal static class KillSwitchConfig
{
    /// <summary>The WFP persistent URGENT_THREAT baseline install at service start
    /// (`NativePowerShellKillSwitchExecutor.Install()` pass 2). The executor class, its script, and
    /// `KillSwitchManager` itself are DELETED outright on every platform, not left compiled and unread:
    /// the swap removed every in-tunnel caller, so the installed perimeter survived as a load-bearing component that no code consulted and it became the
    /// shipped divergence (sandbox measurement: intent=false, filters=6, exercised at the real service).</summary>
    public const bool HardPersistentEnabled = false;

    /// <summary>The launch-lane egress touch (`ConvergeLaunchLaneEgress()` ->
    /// `ConvergeEgress(Guard)`). Instant-kill `RemoveAll` is the deliberate availability choice recorded in
    /// `VpnConnectionService.Watchdog.cs`; an inverted-metric forbid arm may replace it later, not in the guard's place.</summary>
    public const bool Enabled = true;
}
