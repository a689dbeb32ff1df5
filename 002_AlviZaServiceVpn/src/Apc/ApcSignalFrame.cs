/*
 * An immutable, value-compared snapshot of one observation tick, which Classifier reads to pick a
 * restriction class.
 */
namespace AlviZa.Service.Vpn.Apc;

internal readonly record struct ApcSignalFrame
{
    public required DateTime Utc { get; init; }
    public string? SessionId { get; init; }
    public long SessionEpoch { get; init; }
    public TunnelServiceState ServiceState { get; init; }
    public bool WantConnected { get; init; }
    public bool InWarmup { get; init; }
    public bool HasHandshake { get; init; }
    public long HandshakeAgeSec { get; init; }
    public HandshakeBucket HandshakeBucket { get; init; }
    public long RxBytes { get; init; }
    public long TxBytes { get; init; }
    public long RxDelta { get; init; }
    public long TxDelta { get; init; }
    /// <summary>
    /// When this is false, Classifier reports HEALTHY before looking at either throttle flag below,
    /// so those flags matter only when demand is likely.
    /// </summary>
    public bool DemandLikely { get; init; }
    public bool ThrottleBlackholeLikely { get; init; }
    public bool ShapedThrottleCandidate { get; init; }
    public bool EndpointBypassPresent { get; init; }
    public OffTunnelProbeResult? OffTunnelProbe { get; init; }
    public CleanInternetProbeResult? CleanProbe { get; init; }
    public bool DnsTamperSuspected { get; init; }
    public string? FingerprintKey { get; init; }
    public bool NetworkChanged { get; init; }
    /// <summary>
    /// Either this or NetworkChanged makes Classifier return ROAM ahead of every other check.
    /// </summary>
    public bool RoamSuppressionActive { get; init; }
}
