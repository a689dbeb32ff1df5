/*
 * Immutable outcome of one planning step: whether to move, which move, its tier, lane and class,
 * plus confidence and reason.
 */
using System.Text.Json;
namespace AlviZa.Service.Vpn.Apc;

internal readonly record struct Decision
{
    public bool WouldMove { get; init; }
    public Move Move { get; init; }
    public SwitchTier Tier { get; init; }
    public SafetyLane Lane { get; init; }
    public RestrictionClass Class { get; init; }
    public double Confidence { get; init; }
    public string Reason { get; init; }
    public string FingerprintKey { get; init; }

    /// <summary>
    /// Declines a move; Move, Tier and Lane hold fixed placeholder values and FingerprintKey is
    /// empty.
    /// </summary>
    public static Decision NoOp(RestrictionClass cls, double confidence, string why) => new() { WouldMove = false, Move = Vpn.Apc.Move.Reup, Tier = SwitchTier.Tier2, Lane = SafetyLane.Adaptation, Class = cls, Confidence = confidence, Reason = why, FingerprintKey = "" };
}
