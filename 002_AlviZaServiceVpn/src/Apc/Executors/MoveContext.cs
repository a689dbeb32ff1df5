namespace AlviZa.Service.Vpn.Apc.Executors;

/// <summary>
/// PreviousConfig is what Revert rewrites and reinstalls; BaseConfig feeds only candidate
/// validation.
/// </summary>
internal readonly record struct MoveContext(
    string CandidateConfig, string PreviousConfig, string BaseConfig,
    bool PreviousOnHeavy, bool IsHeavyAscent, long SwapEpoch, string MoveId, SafetyLane Lane);
