/*
 * Decides whether a move's lane needs the guardian holding and whether that need is met.
 */
namespace AlviZa.Service.Vpn.Apc;

internal static class GuardianSeam
{
    /// <summary>True ⟹ this lane's moves require the guardian to be holding.</summary>
    public static bool RequiresGuardianHold(SafetyLane lane, bool killSwitchEnabled, bool killSwitchActiveForSession)
        => lane == SafetyLane.Adaptation
            && killSwitchEnabled
            && killSwitchActiveForSession;

    public static (bool Required, bool Hold) Resolve(
        SafetyLane lane,
        bool killSwitchEnabled,
        bool killSwitchActiveForSession,
        bool guardianArmedSnapshot)
    {
        var required = RequiresGuardianHold(lane, killSwitchEnabled, killSwitchActiveForSession);
        // Hold is true whenever no hold is required; for an Adaptation lane with the kill switch
        // enabled and active, it equals guardianArmedSnapshot.
        var hold = !required || guardianArmedSnapshot;
        return (required, hold);
    }
}
