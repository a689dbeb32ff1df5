namespace AlviZa.Service.Vpn.Apc;

/// <summary>Builds the governor's <see cref="ApcSignalFrame"/> from one poll's raw facts.</summary>
internal static class SignalSource
{
    /// <summary>Outbound bytes per poll below which the tunnel is idle: keepalives (32 B each)
    /// and a rekey handshake (148 B plus AmneziaWG padding) stay under it, user traffic goes past it.</summary>
    private const long IdleTxBytes = 256;

    /// <param name="sessionEpochReset">Both callers pass true: they keep no epoch across frames, so the
    /// frame's SessionEpoch stays 0 (TunnelController owns the real session epoch).</param>
    public static ApcSignalFrame BuildFrame(
        DateTime utcNow,
        bool wantConnected,
        bool inWarmup,
        bool hasHandshake,
        long handshakeAgeSec,
        long rxTotal,
        long txTotal,
        long rxDelta,
        long txDelta,
        bool keepaliveArmed,
        bool throttled,
        OffTunnelProbeResult? offTunnelProbe,
        CleanInternetProbeResult? cleanProbe,
        string? fingerprintKey,
        bool networkChanged,
        bool roamSuppressionActive,
        bool endpointBypassPresent,
        bool dnsTamperSuspected,
        bool sessionEpochReset)
    {
        // Demand: more went out than an idle tunnel's keepalives/handshakes, so something is waiting for answers.
        var demand = txDelta > IdleTxBytes;
        return new ApcSignalFrame
        {
            Utc = utcNow,
            // Service state: both callers build a frame only while the tunnel service runs.
            ServiceState = TunnelServiceState.Running,
            WantConnected = wantConnected,
            InWarmup = inWarmup,
            HasHandshake = hasHandshake,
            HandshakeAgeSec = handshakeAgeSec,
            // Bucket: the shared age buckets; no handshake yet is None.
            HandshakeBucket = hasHandshake ? HandshakeBuckets.Classify(handshakeAgeSec, keepaliveArmed) : HandshakeBucket.None,
            RxBytes = rxTotal,
            TxBytes = txTotal,
            RxDelta = rxDelta,
            TxDelta = txDelta,
            DemandLikely = demand,
            // Blackhole: the health monitor says throttled while we send and nothing comes back.
            ThrottleBlackholeLikely = throttled && demand && rxDelta <= 0,
            // Shaped: throttled while we send, but some data still comes back.
            ShapedThrottleCandidate = throttled && demand && rxDelta > 0,
            EndpointBypassPresent = endpointBypassPresent,
            OffTunnelProbe = offTunnelProbe,
            CleanProbe = cleanProbe,
            DnsTamperSuspected = dnsTamperSuspected,
            FingerprintKey = fingerprintKey,
            NetworkChanged = networkChanged,
            RoamSuppressionActive = roamSuppressionActive,
        };
    }
}
