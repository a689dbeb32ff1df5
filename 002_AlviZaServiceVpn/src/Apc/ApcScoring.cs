/*
 * Scoring arithmetic for knowledge records, covering success and failure updates plus age-based
 * decay and pruning.
 */
namespace AlviZa.Service.Vpn.Apc;

internal static class ApcScoring
{
    public const double Alpha = 0.35;
    public const double DecayFactor = 0.65;
    public const int HalfLifeDays = 14;
    public const double DropEffective = 0.05;
    public const int MaxAgeDays = 90;
    public const double Lambda = 0.049510512897138946;

    /// <summary>
    /// Starting from 0, a success gives 0.35; starting from 1, the result stays capped at 1.
    /// </summary>
    public static double OnSuccess(double score) =>
        Math.Min(1, score * DecayFactor + Alpha);

    public static double OnFailure(double score) =>
        Math.Max(0, score * DecayFactor);

    /// <summary>
    /// With this Lambda, a score 14 days old keeps about half its value.
    /// </summary>
    public static double Effective(double score, int ageDays) =>
        score * Math.Exp(-Lambda * ageDays);

    public static bool ShouldPrune(double effective, int ageDays) =>
        effective < DropEffective || ageDays > MaxAgeDays;
}
