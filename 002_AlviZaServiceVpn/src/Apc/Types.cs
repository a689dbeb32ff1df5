namespace AlviZa.Service.Vpn.Apc;

public enum CleanInternetProbeResult
{
    InternetUp,
    NoInternet,
}

public enum FingerprintStrength
{
    Strong,
    Coarse,
}

public enum HandshakeBucket
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    Fresh,
    Aging,
    Stale,
    Dead,
}

/// <summary>
/// The identity-mix vocabulary of moves. Three of them, one per ¬L discipline arm:
/// <list type="bullet">
///   <item><description><see cref="AscendCloak"/> (L1 loosening arm at the floor, the XOR ascent BODY's
///     replacement): relax the ClientHello bucket; sub-staged BrowserSpoof then WebsiteSpoof then SizeCensorshipEvasion.</description></item>
///   <item><description><see cref="DescendToFloor"/> (de-escalation / data-flow arm):
///     return to the matching F1 floor 13 = 55 21 53 compact ClientHello + ChaChaPoly framing.</description></item>
///   <item><description><see cref="FallbackToWg"/> (L3 floor arm, UdpOnly many-small-datagram, never TcpTraffic):
///     mediated fall to OutputMethod.ToWireGuard on the L3 floor.</description></item>
/// </list>
/// </summary>
public enum Move
{
    /// <summary>
    /// Only AscendCloak, DescendToFloor and FallbackToWg are the identity-mix moves described
    /// above.
    /// </summary>
    Reup,
    FallbackToWg,
    AscendCloak,
    DescendToFloor,
    TuneDnsPin,
    RepairEndpointBypass,
    HopPortEndpoint,
    SwitchServer,
}

public enum OffTunnelProbeResult
{
    Reachable,
    NoResponse,
    AltPortOnly,
    Error,
}

/// <summary>
/// RestrictionClass (13 values): HEALTHY and NO_INTERNET; ROAM; SERVICE_DOWN,
/// HANDSHAKE_BLOCKED (THROTTLED_BLACKHOLE on stalled-flow corroboration), ENDPOINT_DEAD (THROTTLED_SHAPED
/// on stalled-flow corroboration; SHAPED-only or TCP-285/204 alone is ENDPOINT_DEAD),
/// PORT_BLOCKED, DNS_TAMPER; THROTTLED_BLACKHOLE, THROTTLED_SHAPED; RESET_OR_FLAP_SUSPECTED; UNKNOWN_TARGETED,
/// UNKNOWN_LOW_CONFIDENCE.
/// </summary>
public enum RestrictionClass
{
    /// <summary>
    /// Declaration order fixes the underlying integers, so reordering changes any stored or logged
    /// numeric values.
    /// </summary>
    HEALTHY,
    NO_INTERNET,
    ROAM,
    SERVICE_DOWN,
    HANDSHAKE_BLOCKED,
    ENDPOINT_DEAD,
    PORT_BLOCKED,
    DNS_TAMPER,
    THROTTLED_BLACKHOLE,
    THROTTLED_SHAPED,
    RESET_OR_FLAP_SUSPECTED,
    UNKNOWN_TARGETED,
    UNKNOWN_LOW_CONFIDENCE,
}

/// <summary>
/// The two lanes, never offered together: Adaptation is a
/// physical-change offer with a top-strata active-session consequence note; Recovery is an endpoint re-find
/// offer with an L3-or-15-minute consequence note. Neither is consent-before-action theater.
/// </summary>
public enum SafetyLane
{
    Adaptation,
    Recovery,
}

public enum SwitchTier
{
    /// <summary>
    /// Tier2 is declared first, so its numeric value is 0 and Tier0 is 2; numeric order runs
    /// opposite to the tier number.
    /// </summary>
    Tier2,
    Tier1,
    Tier0,
}

public enum TunnelServiceState
{
    /// <summary>
    /// Unknown is the default value.
    /// </summary>
    Unknown,
    Stopped,
    Starting,
    Running,
}

public enum VerifyDecision
{
    Commit,
    Revert,
    Wait,
    /// <summary>
    /// Returned when the move's epoch differs from the session epoch; it takes precedence over
    /// every other decision.
    /// </summary>
    StaleEpochNoOp,
}
