/*
 * Maps each move to its safety lane: Reup, FallbackToWg, TuneDnsPin and RepairEndpointBypass are
 * Recovery, and every other value, including unlisted ones, is Adaptation.
 */
namespace AlviZa.Service.Vpn.Apc;

internal static class MoveLanes
{
    public static SafetyLane LaneFor(Move move) => move switch
    {
        Move.Reup => SafetyLane.Recovery,
        Move.FallbackToWg => SafetyLane.Recovery,
        Move.TuneDnsPin => SafetyLane.Recovery,
        Move.RepairEndpointBypass => SafetyLane.Recovery,
        Move.AscendCloak => SafetyLane.Adaptation,
        Move.DescendToFloor => SafetyLane.Adaptation,
        Move.HopPortEndpoint => SafetyLane.Adaptation,
        Move.SwitchServer => SafetyLane.Adaptation,
        _ => SafetyLane.Adaptation,
    };
}
