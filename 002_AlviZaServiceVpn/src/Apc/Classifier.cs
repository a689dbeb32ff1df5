/*
 * Maps one signal frame to a restriction class and a confidence through an ordered chain of rules
 * in which the first match wins, so earlier rules mask later ones. The order is roaming, no
 * internet, service down, warmup, dead handshake and DNS tamper, followed by the traffic-based
 * classes.
 */
namespace AlviZa.Service.Vpn.Apc;

internal readonly record struct ClassificationResult(RestrictionClass Class, double Confidence);

internal static class Classifier
{
    /// <summary>
    /// Setting this to false skips the DNS_TAMPER rule, so such frames fall through to the traffic
    /// checks.
    /// </summary>
    private const bool DnsTamperEnabled = true;

    public static ClassificationResult Classify(ApcSignalFrame frame)
    {
        if (frame.NetworkChanged || frame.RoamSuppressionActive)
            return new ClassificationResult(RestrictionClass.ROAM, 0.90);

        if (frame.CleanProbe == CleanInternetProbeResult.NoInternet)
            return new ClassificationResult(RestrictionClass.NO_INTERNET, 0.95);

        if (frame.WantConnected &&
            (frame.ServiceState is TunnelServiceState.Stopped or TunnelServiceState.Starting))
            return new ClassificationResult(RestrictionClass.SERVICE_DOWN, 0.95);

        if (frame.InWarmup)
            return new ClassificationResult(RestrictionClass.HEALTHY, 0.50);

        // A missing handshake is treated like a dead one. The off-tunnel probe then separates port
        // blocking, handshake blocking and a dead endpoint, and with no probe result the rule
        // falls back to HANDSHAKE_BLOCKED at 0.60.
        if (frame.HandshakeBucket == HandshakeBucket.Dead || !frame.HasHandshake)
        {
            if (frame.OffTunnelProbe == OffTunnelProbeResult.AltPortOnly)
                return new ClassificationResult(RestrictionClass.PORT_BLOCKED, 0.80);
            if (frame.OffTunnelProbe == OffTunnelProbeResult.Reachable)
                return new ClassificationResult(RestrictionClass.HANDSHAKE_BLOCKED, 0.75);
            if (frame.OffTunnelProbe == OffTunnelProbeResult.NoResponse)
                return new ClassificationResult(RestrictionClass.ENDPOINT_DEAD, 0.70);
            return new ClassificationResult(RestrictionClass.HANDSHAKE_BLOCKED, 0.60);
        }

        if (DnsTamperEnabled && frame.DnsTamperSuspected
            && frame.OffTunnelProbe == OffTunnelProbeResult.Reachable)
            return new ClassificationResult(RestrictionClass.DNS_TAMPER, 0.70);

        if (!frame.DemandLikely)
            return new ClassificationResult(RestrictionClass.HEALTHY, 0.80);

        if (frame.ThrottleBlackholeLikely)
            return new ClassificationResult(RestrictionClass.THROTTLED_BLACKHOLE, 0.85);

        if (frame.ShapedThrottleCandidate)
            return new ClassificationResult(RestrictionClass.THROTTLED_SHAPED, 0.40);

        // Example: an RxDelta of 0 with a TxDelta of 1500 means traffic goes out but nothing comes
        // back, which gives UNKNOWN_TARGETED. When both deltas are zero, the frame reaches the
        // final low-confidence result.
        if (frame.RxDelta <= 0 && frame.TxDelta > 0)
            return new ClassificationResult(RestrictionClass.UNKNOWN_TARGETED, 0.45);

        if (frame.RxDelta > 0)
            return new ClassificationResult(RestrictionClass.HEALTHY, 0.85);

        return new ClassificationResult(RestrictionClass.UNKNOWN_LOW_CONFIDENCE, 0.30);
    }
}
