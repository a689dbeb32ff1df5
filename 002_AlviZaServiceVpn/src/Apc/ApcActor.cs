using System.Net;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>
/// The observe-only APC wiring, run from the service poll loop. It reads the network
/// fingerprint, off-tunnel endpoint, clean-internet and DNS-tamper sensors, builds a
/// signal frame, asks the governor for a decision and logs one line per change:
/// <c>APC-ACT: class=&lt;…&gt; conf=&lt;0..1&gt; would=&lt;move|none&gt; grant=&lt;yes|no:&lt;why&gt;&gt;
/// tier=&lt;…&gt; lane=&lt;…&gt; why=&lt;reason&gt;</c>. It does not act on the decision: no stop,
/// no endpoint swap, no server rebind, no rung move.
/// </summary>
internal sealed class ApcActor
{
    // Sensor sources are process-local and reused across polls, so their own state
    // is not reset every tick.
    private readonly WinNetFingerprintSource _fp = new();
    private readonly OffTunnelProbeSource _ep = new();
    private readonly CleanProbeSource _cl = new();
    private readonly DnsTamperProbeSource _dns = new();

    /// <summary>Line of last emission — emits on change only (APC-ACT is high-frequency by nature).</summary>
    private string? _lastLogged;
    /// <summary>
    /// Cached after the first successful DeviceSalt.Get; if Get throws, this stays null and the
    /// next tick tries again.
    /// </summary>
    private byte[]? _salt;

    /// <summary>
    /// One observe-only poll. Returns the governor's decision (logged, acted upon nowhere).
    /// Never throws.
    /// </summary>
    public Decision Decide(
        bool wantConnected,
        uint serviceState,
        uint runningStateConst,
        TunnelStats? stats,
        bool throttled,
        long rxDelta,
        long txDelta,
        bool inWarmup,
        bool keepaliveArmed,
        bool heavyArmed,
        bool onHeavy,
        bool wgAlternateAvailable,
        IPAddress? endpointIp,
        ushort endpointPort,
        bool ksArmed,
        bool ksActiveForSession,
        SafetyGate gate,
        ApcKnowledge kb,
        TransportSwapGuard transportGuard,
        DateTime nowUtc)
    {
        // Every failure falls through to the outer catch, so the poll loop never sees an exception
        // from this method.
        try
        {
            // Only while actually connected.
            if (!wantConnected || serviceState != runningStateConst || stats is null)
                return Decision.NoOp(RestrictionClass.HEALTHY, 0, "not_running");

            var rx = stats.RxBytes;
            var tx = stats.TxBytes;

            // ---- Sensor observations. ----
            string? fpKey = null;
            bool fpChanged = false, roamSuppressed = false;
            try
            {
                _salt ??= DeviceSalt.Get();
                (fpKey, fpChanged, roamSuppressed) = _fp.Probe(_salt, nowUtc);
            }
            catch { /* fail-safe: no fingerprint this tick */ }

            // The off-tunnel endpoint is probed only when the handshake is already stale or dead.
            OffTunnelProbeResult? ep = null;
            if (endpointIp is not null)
            {
                // The endpoint is probed only on a stale or dead handshake, so a live tunnel is
                // never probed off-tunnel on every tick.
                var epBucket = HandshakeBuckets.Classify(stats.HandshakeAgeSec, keepaliveArmed);
                if (epBucket == HandshakeBucket.Stale || epBucket == HandshakeBucket.Dead)
                {
                    try { ep = _ep.Probe(endpointIp, endpointPort, nowUtc); } catch { }
                }
            }

            // Clean-internet probe: wanted while throttled or the handshake is stale/dead.
            CleanInternetProbeResult? cl = null;
            var handshakeBucket = HandshakeBuckets.Classify(stats.HandshakeAgeSec, keepaliveArmed);
            var clArmWanted = throttled
                || handshakeBucket == HandshakeBucket.Stale || handshakeBucket == HandshakeBucket.Dead;
            // Called on every tick, even when not wanted; clArmWanted is passed through, so the
            // probe source decides whether to arm.
            try { cl = _cl.Probe(ksArmed, clArmWanted, nowUtc); } catch { }

            // DNS-tamper probe: gated the same way as the clean-internet probe.
            bool dnsTamper = false;
            if (throttled
                || handshakeBucket == HandshakeBucket.Stale
                || handshakeBucket == HandshakeBucket.Dead)
            {
                try { dnsTamper = _dns.Probe(nowUtc); } catch { }
            }

            var frame = SignalSource.BuildFrame(
                nowUtc,
                wantConnected,
                inWarmup,
                stats.HasHandshake,
                stats.HandshakeAgeSec,
                rx, tx,
                rxDelta, txDelta,
                keepaliveArmed,
                throttled,
                ep, cl,
                fpKey, fpChanged, roamSuppressed, false,
                dnsTamper,
                true);

            // ---- The strategist context. ----
            var capabilities = new StrategistContext
            {
                // runtime truth at the WG tier
                HeavyArmed = heavyArmed,
                OnHeavy = onHeavy,
                WgAlternateAvailable = wgAlternateAvailable,
                AltPortAdvertised = false,
                MultipleServersAvailable = false,
                ServiceLocalFailure = false,
            };
            var decision = ApcGovernor.Decide(
                frame, kb, gate, SwitchCaps.Default, DateOnly.FromDateTime(nowUtc), nowUtc, capabilities);

            // A healthy class resets the gate's recovery state.
            if (decision.Class == RestrictionClass.HEALTHY) gate.ResetRecovery();

            // ---- Compose the APC-ACT line. ----
            var would = decision.WouldMove ? decision.Move.ToString() : "none";
            string grant;
            if (!decision.WouldMove)
            {
                grant = "-";
            }
            else
            {
                // The governor tested the lane with hold and guardian both true; here it is tested
                // again with the real values, so grant can be "no" for a move the governor chose.
                var (holdRequired, guardianHolding) = GuardianSeam.Resolve(decision.Lane, true, ksActiveForSession, ksArmed);
                var laneOk = gate.CanConsume(decision.Lane, nowUtc, holdRequired, guardianHolding);
                var transportOk = transportGuard.AllowedNow(nowUtc);
                // The lane is checked first, so when both lane and transport fail, the line reads
                // "no:budget".
                grant = laneOk && transportOk ? "yes"
                    : !laneOk ? "no:budget"
                    : "no:transport90s";
            }
            // At most 8 characters are logged; a shorter key is used whole, and Math.Min keeps the
            // range inside the string.
            var fpTag = fpKey is null ? "" : " fp=" + fpKey[..Math.Min(8, fpKey.Length)] + (fpChanged ? " NETCHANGED" : "");
            var epTag = ep is null ? "" : $" ep={ep}";
            var clTag = cl is null ? "" : $" cl={cl}";
            var dnsLine = dnsTamper ? " dns=tamper" : "";

            var line = $"APC-ACT: class={decision.Class} conf={decision.Confidence:0.00} "
                     + $"would={would} grant={grant} tier={decision.Tier} lane={decision.Lane} why={decision.Reason}{fpTag}{epTag}{clTag}{dnsLine}";
            // Confidence and every tag are part of the line, so any change to them emits again;
            // identical ticks in a row log nothing.
            if (line != _lastLogged)
            {
                _lastLogged = line;
                SvcLog.Write(line);
            }

            return decision;
        }
        catch
        {
            // An error reads as HEALTHY with confidence 0, the same shape as the "not_running"
            // result.
            return Decision.NoOp(RestrictionClass.HEALTHY, 0, "error");
        }
    }
}
