namespace AlviZa.Service.Vpn.Apc;

internal static class Verifier
{
    /// <summary>
    /// The epoch check comes first, so a stale move never commits or reverts. Canary proof commits
    /// even after the window has closed.
    /// </summary>
    public static VerifyDecision Evaluate(bool canaryProvesData, bool withinWindow, long moveEpoch, long currentSessionEpoch)
    {
        if (moveEpoch != currentSessionEpoch) return VerifyDecision.StaleEpochNoOp;
        if (canaryProvesData) return VerifyDecision.Commit;
        if (!withinWindow) return VerifyDecision.Revert;
        return VerifyDecision.Wait;
    }

    public static VerifyDecision Evaluate(
        bool freshHandshake, bool sustainedRx, bool handshakeOnlyAcceptable,
        bool demandActiveThisTick, bool withinWindow, long moveEpoch, long currentSessionEpoch)
    {
        if (moveEpoch != currentSessionEpoch) return VerifyDecision.StaleEpochNoOp;
        if (sustainedRx || (handshakeOnlyAcceptable && freshHandshake)) return VerifyDecision.Commit;
        // Without demand on this tick, missing data proves nothing, so it waits rather than
        // reverting, even past the window.
        if (!demandActiveThisTick) return VerifyDecision.Wait;
        if (!withinWindow) return VerifyDecision.Revert;
        return VerifyDecision.Wait;
    }
}
