/*
 * Feeds one tunnel-timer tick into the APC Governor and logs what it would decide, without acting
 * on it. Byte-counter deltas go to a MaskHealthMonitor for a throttle verdict. A network
 * fingerprint probe runs on every tick, and the off-tunnel endpoint, clean-internet and DNS-tamper
 * probes add further evidence. The endpoint and DNS probes run only on a throttle verdict or a
 * stale or dead handshake, while the clean probe is always called and handed a flag for those
 * conditions. Everything is folded into a signal frame and passed, with the knowledge base and
 * safety gate, to ApcGovernor.Decide. Between calls the class keeps the last byte totals, the
 * cached device salt and the last log line.
 */
using System.Net;
using AlviZa.Service;

namespace AlviZa.Service.Vpn.Apc;

/// <summary>Shadow observer. READ-ONLY: reports what the Governor WOULD do. It never
/// calls Engine.Move or mutates tunnel state — the integration point is observer-only.</summary>
internal sealed class ApcObserver
{
    private readonly MaskHealthMonitor _health = new();
    private readonly SafetyGate _gate = new();
    private readonly ApcKnowledge _kb = new();
    private readonly WinNetFingerprintSource _fp = new();
    private readonly OffTunnelProbeSource _ep = new();
    private readonly CleanProbeSource _cl = new();
    private readonly DnsTamperProbeSource _dns = new();
    /// <summary>
    /// These are the totals from the previous running observation; they are left untouched while
    /// the tunnel is not running, so the first delta after a pause spans the whole gap.
    /// </summary>
    private long _prevRx, _prevTx;
    private string? _lastLogged;
    private byte[]? _salt;

    /// <summary>One observation. Best-effort: never throws, never blocks the caller.</summary>
    public void Observe(bool wantConnected, uint serviceState, uint runningStateConst,
        TunnelStats? stats, bool inWarmup, bool keepaliveArmed, bool heavyArmed, bool onHeavy,
        bool wgAlternateAvailable, IPAddress? endpointIp, ushort endpointPort, bool ksArmed,
        DateTime nowUtc)
    {
        try
        {
            if (!wantConnected || serviceState != runningStateConst || stats == null)
                return; // nothing to observe when the tunnel is not actively running

            var rx = stats.RxBytes;
            var tx = stats.TxBytes;
            // Example: a previous total of 5000 and a current total of 1200 give a delta of 1200.
            // On the very first call the previous totals are zero, so the delta is the whole
            // running total.
            var rxD = rx >= _prevRx ? rx - _prevRx : rx; // counter reset → full current value as delta
            var txD = tx >= _prevTx ? tx - _prevTx : tx;
            _prevRx = rx;
            _prevTx = tx;
            _health.Record(txD, rxD, nowUtc);
            var throttled = _health.Assess(nowUtc) == MaskHealthMonitor.Health.Throttled;

            // Observe-only enriched evidence
            string? fpKey = null;
            var netChanged = false;
            var roamSuppressed = false;
            try
            {
                // The salt is fetched once and cached; if fetching throws, it stays null and is
                // retried on the next tick.
                _salt ??= DeviceSalt.Get();
                (fpKey, netChanged, roamSuppressed) = _fp.Probe(_salt, nowUtc);
            }
            catch { }

            OffTunnelProbeResult? epProbe = null;
            if (endpointIp is not null)
            {
                var bucket = HandshakeBuckets.Classify(stats.HandshakeAgeSec, keepaliveArmed);
                if (bucket is HandshakeBucket.Stale or HandshakeBucket.Dead)
                {
                    try { epProbe = _ep.Probe(endpointIp, endpointPort, nowUtc); } catch { }
                }
            }

            CleanInternetProbeResult? clProbe = null;
            // needClean is passed as a flag rather than gating the call, so the clean probe is
            // invoked on every running tick along with ksArmed.
            var cBucket = HandshakeBuckets.Classify(stats.HandshakeAgeSec, keepaliveArmed);
            var needClean = throttled || cBucket is HandshakeBucket.Stale or HandshakeBucket.Dead;
            try { clProbe = _cl.Probe(ksArmed, needClean, nowUtc); } catch { }

            var dnsTamper = false;
            var dBucket = HandshakeBuckets.Classify(stats.HandshakeAgeSec, keepaliveArmed);
            if (throttled || dBucket is HandshakeBucket.Stale or HandshakeBucket.Dead)
            {
                try { dnsTamper = _dns.Probe(nowUtc); } catch { }
            }

            // The bypass flag is fixed to false, and every frame claims a session epoch reset.
            var frame = SignalSource.BuildFrame(
                utcNow: nowUtc,
                wantConnected: wantConnected,
                inWarmup: inWarmup,
                hasHandshake: stats.HasHandshake,
                handshakeAgeSec: stats.HandshakeAgeSec,
                rxTotal: rx, txTotal: tx,
                rxDelta: rxD, txDelta: txD,
                keepaliveArmed: keepaliveArmed,
                throttled: throttled,
                offTunnelProbe: epProbe,
                cleanProbe: clProbe,
                fingerprintKey: fpKey,
                networkChanged: netChanged,
                roamSuppressionActive: roamSuppressed,
                endpointBypassPresent: false,
                dnsTamperSuspected: dnsTamper,
                sessionEpochReset: true);

            // Alternate port, multiple servers and local failure are hardwired to false, so the
            // Governor never sees those options from here.
            var ctx = new StrategistContext
            {
                HeavyArmed = heavyArmed,
                OnHeavy = onHeavy,
                WgAlternateAvailable = wgAlternateAvailable,
                AltPortAdvertised = false,
                MultipleServersAvailable = false,
                ServiceLocalFailure = false
            };
            var decision = ApcGovernor.Decide(frame, _kb, _gate, SwitchCaps.Default, DateOnly.FromDateTime(nowUtc), nowUtc, ctx);

            var would = decision.WouldMove ? decision.Move.ToString() : "none";
            // Only the first eight characters of the fingerprint are logged.
            var fpSuffix = fpKey == null ? "" : " fp=" + fpKey[..Math.Min(8, fpKey.Length)] + (netChanged ? " NETCHANGED" : "");
            var epSuffix = epProbe == null ? "" : $" ep={epProbe}";
            var clSuffix = clProbe == null ? "" : $" cl={clProbe}";
            var dSuffix = dnsTamper ? " dns=tamper" : "";
            var line = $"APC-OBSERVE: class={decision.Class} conf={decision.Confidence:0.00} would={would} tier={decision.Tier} lane={decision.Lane} why={decision.Reason}{fpSuffix}{epSuffix}{clSuffix}{dSuffix}";
            // Identical consecutive decisions are logged once; a line is written only when a field
            // changes, including the confidence rounded to two decimals.
            if (line != _lastLogged) { _lastLogged = line; SvcLog.Write(line); }
        }
        catch { /* observer must never throw into the service timer */ }
    }
}
