using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlviZa.Service.Vpn.Apc;
using AlviZa.Service.Vpn.Apc.Executors;
using AlviZa.Service.Vpn.KillSwitch;

namespace AlviZa.Service.Vpn
{
    /// <summary>
    /// Owns the tunnel service lifecycle behind one coarse lock: connect/disconnect, status,
    /// the reconnect monitor, the kill switch and the APC observe/act hooks. The swap host
    /// members let <see cref="SwapExecutor"/> drive the SecureConf/ScmHelper/EndpointBypass/
    /// DnsPin/KillSwitch primitives from inside this boundary.
    /// </summary>
    public sealed class TunnelController : ISwapHost
    {
        private readonly object _lock = new object();
        private readonly VerifiedSessionHealth _verified = new VerifiedSessionHealth(null);
        private volatile bool _wantConnected;   // the reconnect loops read this from their own thread
        private bool _stopPending;              // Connect must not come back while teardown of the lane is unresolved
        private string? _lastConfig;
        private SwapExecutor? _swap;
        private int _reconnectAttempts;
        private DateTime _nextReconnectUtc = DateTime.MinValue;
        private string? _altConfig;
        private CancellationTokenSource? _probeCts;
        private CancellationTokenSource? _dnsCts;
        private CancellationTokenSource? _bypassCts;
        private const int HandshakePollMs = 500;
        private const int AltProbeMs = 10000;
        /// <summary>
        /// Handshake age in seconds beyond which an armed keepalive session counts as stale.
        /// </summary>
        private const long StaleHandshakeSec = 180;
        private volatile bool _onHeavy;
        private bool _onAlternate;
        private string? _heavyConfig;
        private string? _primaryConfig;
        private long _prevRx;
        private long _prevTx;
        private CancellationTokenSource? _cloakCts;
        private long _sessionEpoch;

        // Last health sample handed from HealthTick to ActApc.
        private TunnelStats? _apcSampleStats;
        private long _apcSampleRxDelta;
        private long _apcSampleTxDelta;
        private bool _apcSampleThrottled;
        private bool _apcSampleKeepalive;
        private bool _apcSampleValid;
        private bool _apcKbPreWarmed;

        private const int HealthSampleMs = 5000;
        private const int HealthWarmupMs = 30000;
        /// <summary>
        /// Window for an ascent to show a handshake before it is reverted.
        /// </summary>
        private const int CloakHeavyConfirmMs = 10000;
        private DateTime _healthIgnoreUntilUtc = DateTime.MinValue;
        private readonly MaskHealthMonitor _health = new MaskHealthMonitor();

        private readonly ApcObserver _apcObserver = new ApcObserver();
        private readonly ApcActor _apcActor = new ApcActor();
        private readonly SafetyGate _apcGate = new SafetyGate();
        private readonly ApcKnowledge _apcKb = new ApcKnowledge();
        private readonly TransportSwapGuard _apcTransportGuard = new TransportSwapGuard();
        private Move? _apcGatedLast;

        private KillSwitchGuardian? _ks;
        private readonly object _ksGate = new object();
        private volatile bool _ksRequested;
        private volatile bool _ksAllowLan = true;
        private DateTime _ksDownSinceUtc = DateTime.MinValue;

        private string _lastLogged = "";

        private static readonly Regex KeepaliveRe =
            new Regex(@"(?im)^\s*PersistentKeepalive\s*=\s*(\d+)", RegexOptions.Compiled);
        private static readonly Regex KsEndpointLineRe =
            new Regex(@"(?im)^[ \t]*Endpoint[ \t]*=[ \t]*(.+)$", RegexOptions.Compiled);

        /// <summary>
        /// Created on first use with this controller as its host.
        /// </summary>
        private SwapExecutor Swap => _swap ??= new SwapExecutor(this);
        // ISwapHost — the real ownership boundary (each wraps the proven primitive).
        void ISwapHost.WriteConf(string config) => SecureConf.WriteProtected(config);
        void ISwapHost.InstallAndStart() => ScmHelper.InstallAndStart("AlviZa", TunnelBinPath());
        void ISwapHost.StartDnsPin(string config) => StartDnsPin(config);
        void ISwapHost.StartEndpointBypass(string config) => StartEndpointBypass(config);
        void ISwapHost.StartKillSwitch(string config) => StartKillSwitch(config);
        /// <summary>Codec confinement, plus cloak-profile confinement against the base config
        /// for a heavy ascent. A descent stages the base config itself, so it is codec-only.</summary>
        string? ISwapHost.ValidateCandidate(string candidateConfig, string baseConfig, bool isHeavyAscent)
        {
            var err = ConfGuard.Validate(candidateConfig);
            if (err != null) return err;
            // A descent stages the base config itself, so only the codec check applies to it.
            return isHeavyAscent ? CloakGuard.ValidateHeavy(candidateConfig, baseConfig) : null;
        }
        void ISwapHost.WriteStaged(string candidateConfig) => SecureConf.WriteStaged(candidateConfig);
        bool ISwapHost.PromoteStaged() => SecureConf.PromoteStaged();
        void ISwapHost.DeleteStaged() => SecureConf.DeleteStaged();
        /// <summary>Resolves the outside endpoint and its gateway, adds the /32 bypass route
        /// through EndpointBypass and verifies it wins the longest-prefix match. False when the
        /// endpoint cannot be resolved or the route cannot be added/verified.</summary>
        bool ISwapHost.AddBypass(string config)
        {
            var ep = EndpointBypass.ResolveEndpointAndGateway(config, "AlviZa");
            if (ep == null) return false;
            // Verification runs only if the route was added. Either step failing returns false.
            return EndpointBypass.AddEndpointBypass(ep.Value.endpoint, ep.Value.gateway) &&
                   EndpointBypass.VerifyLongestPrefix(ep.Value.endpoint);
        }

        public IpcResponse Connect(string configText, string? altConfigText = null, string? heavyConfigText = null,
                                    bool killSwitch = false, bool killSwitchAllowLocalNetwork = true)
        {
            // Ensure IPv6 is also tunneled (::/0) — the inline-config GUI connect
            // didn't get it (nssm AppEnvironmentExtra is install-time only), so an
            // IPv6 address could leak outside. Config-driven = both connect paths.
            configText = Ipv6LeakGuard.EnsureFullTunnel(configText);
            if (altConfigText != null) altConfigText = Ipv6LeakGuard.EnsureFullTunnel(altConfigText);
            if (heavyConfigText != null) heavyConfigText = Ipv6LeakGuard.EnsureFullTunnel(heavyConfigText);

            // The engine never installs/starts the tunnel service on an unvalidated config,
            // nor through parser-inconsistent secondary configs (bad fallback gets dropped, never run alone).
            var rejection = ConfGuard.Validate(configText);
            if (rejection != null)
            {
                SvcLog.Write($"connect: rejected config — {rejection}");
                return new IpcResponse { Ok = false, State = "error", Error = "invalid_config: " + rejection };
            }
            if (altConfigText != null)
            {
                var wgRejection = ConfGuard.Validate(altConfigText);
                // A rejected alternate only disables fallback, and the connect carries on with the
                // base config.
                if (wgRejection != null) { SvcLog.Write($"connect: alt (wg0) config rejected — {wgRejection}; fallback disabled"); altConfigText = null; }
            }
            if (heavyConfigText != null)
            {
                var awg1Rejection = ConfGuard.Validate(heavyConfigText);
                if (awg1Rejection != null) { SvcLog.Write($"connect: heavy (awg1) config rejected — {awg1Rejection}; cloak ascent disarmed"); heavyConfigText = null; }
                else
                {
                    // Heavy is not free breadth: its masking constants must match the base config,
                    // else the swap is refused (different profile).
                    var heavyRejection = CloakGuard.ValidateHeavy(heavyConfigText, configText);
                    // A heavy config that passes codec checks but differs in cloak profile from
                    // the base is dropped as well.
                    if (heavyRejection != null) { SvcLog.Write($"connect: heavy (awg1) config does not match base — {heavyRejection}; cloak ascent disarmed"); heavyConfigText = null; }
                }
            }

            lock (_lock)
            {
                // A stop timed out or was unobservable: we cannot prove the previous service's
                // adapter is gone, so bringing a second one up now is refused until teardown is confirmed.
                if (_stopPending && !Disconnect().Ok)
                    return EngineCommands.StopFailed();

                // Same config, still wanted and not failed: a running or start-pending service is
                // left alone and only the status is returned. A changed config falls through to a
                // full reinstall.
                if (_wantConnected && !_verified.Failed && _lastConfig == configText)
                {
                    var existing = ScmHelper.QueryState("AlviZa");
                    if (existing == ScmHelper.SERVICE_RUNNING || existing == ScmHelper.SERVICE_START_PENDING)
                        return Status(); // already connecting/connected — don't churn it
                }

                // A new explicit connect may not inherit a previous connection fact. Rotating the epoch
                // before re-entering the possibly-disconnected states cancels older waiters.
                _sessionEpoch++;
                _verified.Start();
                _probeCts?.Cancel();
                _cloakCts?.Cancel();
                _cloakCts = null;

                try
                {
                    _lastConfig = configText;
                    _altConfig = altConfigText;
                    _onHeavy = false; _onAlternate = false;
                    _heavyConfig = heavyConfigText;
                    _primaryConfig = configText;
                    _ksRequested = killSwitch;
                    _ksAllowLan = killSwitchAllowLocalNetwork;
                    _health.Reset();
                    _prevRx = 0; _prevTx = 0;
                    ArmHealthWarmup(DateTime.UtcNow);   // a fresh session ignores fresh-handshake grace/burst
                    // The config file must exist before the service starts, because the service
                    // binary reads it from SecureConf.ConfPath.
                    SecureConf.WriteProtected(configText);
                    SvcLog.Write($"connect: received config ({configText.Length} chars, awg={configText.Contains("Jc")}, fallback={(altConfigText != null)}, cloak={(heavyConfigText != null)}), installing+starting tunnel service…");
                    ScmHelper.InstallAndStart("AlviZa", TunnelBinPath());
                    // Set only after the start succeeded. If the start throws, the catch below
                    // tears down whatever was started.
                    _wantConnected = true;
                    _reconnectAttempts = 0;
                    _nextReconnectUtc = DateTime.MinValue;
                    SvcLog.Write("connect: StartService OK — tunnel service launched, waiting for handshake.");
                    StartDnsPin(configText);       // background DNS pin (once the adapter is up)
                    StartEndpointBypass(configText); // VPN-endpoint /32 bypass (once the adapter is up)
                    StartKillSwitch(configText);   // arms only if the toggle is ON
                }
                catch (Exception e)
                {
                    SvcLog.Write($"connect FAILED at start: {e.Message}");
                    // We may have started a service before the failure. Refuse to recreate until
                    // its cleanup is actually confirmed.
                    if (!Disconnect().Ok)
                        return EngineCommands.StopFailed();
                    return new IpcResponse { Ok = false, State = "error", Error = "start_failed: " + e.Message };
                }
            }
            return Status();
        }

        public IpcResponse Disconnect()
        {
            lock (_lock)
            {
                // _wantConnected is cleared first, so the reconnect loops stop re-upping before
                // any teardown begins.
                _wantConnected = false;
                // Invalidate before any service bindings disappear or teardown is attempted.
                _stopPending = true;
                _verified.Stop();
                StopKillSwitch(); // disarm the firewall (the tunnel is going down by intent)
                _sessionEpoch++;  // older waiter epochs are lost for good
                _probeCts?.Cancel();
                _cloakCts?.Cancel();
                _cloakCts = null;
                _dnsCts?.Cancel();
                _bypassCts?.Cancel();
                _onHeavy = false; _onAlternate = false; _heavyConfig = null; _primaryConfig = null;
                _health.Reset();

                try
                {
                    ScmHelper.StopAndDelete("AlviZa");
                    // Remove our /32 endpoint bypass route.
                    EndpointBypass.Remove(_lastConfig);
                    // Remove the protected config file.
                    SecureConf.Delete();
                    // Cleared only after the service, route and config file have all been removed
                    // without an exception.
                    _stopPending = false;
                }
                catch (Exception e)
                {
                    SvcLog.Write($"disconnect: AWG cleanup not confirmed: {e.Message}");
                    return EngineCommands.StopFailed(); // keep the reconnect monitor alive
                }
            }
            return new IpcResponse { Ok = true, State = "disconnected" };
        }

        /// <summary>
        /// Status is a request boundary and must not synchronously wait for a remote HTTP
        /// response while holding the controller's global lock. The HTTP proof remains the
        /// async <see cref="VerifyDataPlaneAsync"/> path and changes only the verified fact.
        /// </summary>
        public IpcResponse Status()
        {
            lock (_lock)
            {
                // While a teardown is unconfirmed, never report a normal state.
                if (_stopPending) return EngineCommands.StopFailed();
                // A failed data-plane proof wins over SCM running + fresh handshake.
                var verifiedState = _verified.State;
                if (_wantConnected && verifiedState == "error")
                    return new IpcResponse { Ok = false, State = "error", Error = "tunnel_unreachable", CanFailover = true };
                uint svc = ScmHelper.QueryState("AlviZa");
                IpcResponse result;
                // A state of 0 means the service is absent. Absent and stopped both report
                // connecting while the tunnel is still wanted.
                if (svc == 0u || svc == ScmHelper.SERVICE_STOPPED) // absent or explicit stop
                {
                    result = new IpcResponse { Ok = true, State = _wantConnected ? "connecting" : "disconnected" };
                }
                else
                {
                    var stats = TunnelUapi.Query("AlviZa");
                    // Query the verified authority once more at the synchronous boundary. The
                    // authenticated HTTP proof is asynchronous; a transport fact alone must never cross it.
                    verifiedState = _verified.State;
                    if (_wantConnected && verifiedState == "error")
                        return new IpcResponse { Ok = false, State = "error", Error = "tunnel_unreachable", CanFailover = true };
                    bool up = _wantConnected
                        && verifiedState == "connected"
                        && svc == ScmHelper.SERVICE_RUNNING
                        && stats != null && stats.HasHandshake
                        && (!StaleDetectionArmed(_lastConfig) || stats.HandshakeAgeSec <= StaleHandshakeSec);
                result = new IpcResponse
                {
                    Ok = true,
                    State = up ? "connected" : (_wantConnected ? "connecting" : "disconnected"),
                    RxBytes = stats?.RxBytes ?? 0,
                    TxBytes = stats?.TxBytes ?? 0,
                    HandshakeAgeSec = stats?.HandshakeAgeSec ?? -1
                };
                }
                // The key includes the handshake age, so every change of age, state or service
                // state writes a line. Identical polls write nothing.
                var logKey = $"{result.State}/svc={svc}/hs={result.HandshakeAgeSec}";
                if (logKey != _lastLogged)
                {
                    SvcLog.Write($"status: {result.State} (svcState={svc}, handshakeAge={result.HandshakeAgeSec}s, rx={result.RxBytes}, tx={result.TxBytes})");
                    _lastLogged = logKey;
                }
                return result;
            }
        }

        /// <summary>
        /// Runs the slow data-plane proof outside the controller lock: the service must be running
        /// with a handshake, and a probe through the tunnel to the configured DNS hosts must succeed.
        /// </summary>
        public Task VerifyDataPlaneAsync()
        {
            return _verified.TickAsync(async token =>
            {
                // The preconditions are read without _lock, because this proof must not hold it
                // across network I/O.
                bool liveServiceCandidate = _wantConnected && ScmHelper.QueryState("AlviZa") == ScmHelper.SERVICE_RUNNING;
                if (!liveServiceCandidate) return false;
                var stats = await TunnelUapi.QueryAsync("AlviZa", token).ConfigureAwait(false);
                if (stats == null || !stats.HasHandshake) return false;
                var config = _lastConfig;
                if (config == null) return false;
                var (dnsServers, _, _) = DnsPin.ParseDns(config);
                // A config with no DNS servers has no probe target, so the proof fails.
                if (dnsServers.Count == 0) return false;
                return await TunnelDataProbe.ThroughAwgAsync("AlviZa", dnsServers, token).ConfigureAwait(false);
            });
        }

        /// <summary>Called by the service's periodic timer: if the user wants us connected but the
        /// tunnel has gone absent/stopped (network change, sleep/wake), bring it back up.
        /// Runs on the timer thread, so the Connect lock is taken — exponential backoff (5s,10s,20s,40s,
        /// then 60s cap; reset on success) so a hard-down network isn't hammered.</summary>
        public void Tick()
        {
            if (!_wantConnected || _verified.Failed) return;
            var svc = ScmHelper.QueryState("AlviZa");
            if (svc == ScmHelper.SERVICE_RUNNING || svc == ScmHelper.SERVICE_START_PENDING)
            {
                // STALE-HANDSHAKE RECONNECT: service Running but the handshake stopped
                // advancing. Only when WE configured PersistentKeepalive=1..50 — otherwise a quiet
                // session is expected silence, not a backend failure.
                bool healthWarm = DateTime.UtcNow >= _healthIgnoreUntilUtc;
                if (svc == ScmHelper.SERVICE_RUNNING && healthWarm && StaleDetectionArmed(_lastConfig))
                {
                    var stats = TunnelUapi.Query("AlviZa");
                    if (stats != null && stats.HasHandshake && stats.HandshakeAgeSec > StaleHandshakeSec)
                    {
                        // Throttle (do NOT fall through to the counter-reset below): the stale path gets
                        // the SAME 5s→60s backoff schedule the down-path uses, and the counter resets
                        // only once the re-up is real.
                        if (DateTime.UtcNow < _nextReconnectUtc) return;
                        lock (_lock)
                        {
                            // Re-validate every gate under the lock before the destructive branch.
                            if (!_wantConnected || _verified.Failed) return;
                            if (ScmHelper.QueryState("AlviZa") != ScmHelper.SERVICE_RUNNING) return;
                            if (DateTime.UtcNow < _healthIgnoreUntilUtc) return;
                            var staleStats = TunnelUapi.Query("AlviZa");
                            if (staleStats == null || !staleStats.HasHandshake || staleStats.HandshakeAgeSec <= StaleHandshakeSec) return;
                            try
                            {
                                SvcLog.Write($"reconnect monitor: service up but handshake stale ({staleStats.HandshakeAgeSec}s) — re-upping…");
                                ReupTunnelLocked();
                                _reconnectAttempts = 0;
                                _nextReconnectUtc = DateTime.MinValue;
                            }
                            catch (Exception ex)
                            {
                                _reconnectAttempts++;
                                // Attempt 1 gives 5s, 2 gives 10s, 3 gives 20s and 4 gives 40s.
                                // From attempt 5 on, 5*16=80 is capped to 60. Clamping the
                                // exponent at 4 also keeps the shift small however high the
                                // counter climbs.
                                int backoffSec = Math.Min(60, 5 * (1 << Math.Min(_reconnectAttempts - 1, 4)));
                                _nextReconnectUtc = DateTime.UtcNow.AddSeconds(backoffSec);
                                SvcLog.Write($"reconnect monitor: stale re-up failed (attempt {_reconnectAttempts}): {ex.Message} — next try in {backoffSec}s");
                            }
                        }
                        return;
                    }
                }
                // A running or pending service with no stale verdict clears the backoff, so the
                // next outage starts again at 5s.
                _reconnectAttempts = 0; // healthy this tick, incl. benign keepalive/read-timeout silence
                _nextReconnectUtc = DateTime.MinValue;
                return;
            }
            // Only an absent or stopped service is re-upped; other pending states are left alone.
            if (svc <= ScmHelper.SERVICE_STOPPED)
            {
                if (DateTime.UtcNow < _nextReconnectUtc) return; // backoff window — skip this tick
                lock (_lock)
                {
                    if (!_wantConnected || _verified.Failed) return;
                    var state = ScmHelper.QueryState("AlviZa");
                    // Another path may have restarted the service while this tick waited for the
                    // lock. That counts as healthy, and no re-up happens.
                    if (state == ScmHelper.SERVICE_RUNNING || state == ScmHelper.SERVICE_START_PENDING) { _reconnectAttempts = 0; _nextReconnectUtc = DateTime.MinValue; return; }
                    try
                    {
                        SvcLog.Write($"reconnect monitor: tunnel down but wanted — re-upping (attempt {_reconnectAttempts + 1})…");
                        ReupTunnelLocked();
                        _reconnectAttempts = 0; _nextReconnectUtc = DateTime.MinValue;
                    }
                    catch (Exception e)
                    {
                        // A failed re-up only lengthens the wait. _wantConnected stays true, so
                        // later ticks keep retrying.
                        _reconnectAttempts++;
                        int backoffSec = Math.Min(60, 5 * (1 << Math.Min(_reconnectAttempts - 1, 4))); // 5,10,20,40,60
                        _nextReconnectUtc = DateTime.UtcNow.AddSeconds(backoffSec);
                        SvcLog.Write($"reconnect monitor: re-up failed (attempt {_reconnectAttempts}): {e.Message} — next try in {backoffSec}s");
                    }
                }
            }
        }

        /// <summary>Recreate the tunnel service (+adapter pin) after a network drop.
        /// Called from <see cref="Tick"/> under _lock.</summary>
        private void ReupTunnelLocked()
        {
            _verified.Invalidate();
            // Rewrite the protected config from the in-memory accepted config before starting the service.
            if (_lastConfig != null) SecureConf.WriteProtected(_lastConfig);
            // The service is started only if the protected config file exists. With no in-memory
            // config and no file, nothing is started.
            if (System.IO.File.Exists(SecureConf.ConfPath)) ScmHelper.InstallAndStart("AlviZa", TunnelBinPath());
            // Each re-up creates a new adapter, so the pin has to be asserted again for it.
            if (_lastConfig != null) Swap.RepinAdapter(_lastConfig); // fresh adapter + handshake → re-assert pin
            _health.Reset();
            _prevRx = 0; _prevTx = 0;
            ArmHealthWarmup(DateTime.UtcNow);   // a re-up is a fresh session too
        }

        /// <summary>Stale detection is armed only for a concrete PersistentKeepalive value 1..50;
        /// unset, non-numeric, or other values must not let expected silence tear down a valid session.</summary>
        private static bool StaleDetectionArmed(string? config)
        {
            if (string.IsNullOrEmpty(config)) return false;
            var m = KeepaliveRe.Match(config);
            // Only the first PersistentKeepalive line counts. "25" arms stale detection, while
            // "0", "60", "off" or a missing line do not.
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) && v >= 1 && v <= 50;
        }

        public void Shutdown()
        {
            var result = Disconnect();
            // Shutdown only logs a teardown it could not confirm, and the stop-failed state stays
            // set.
            if (!result.Ok) SvcLog.Write("shutdown: native AWG teardown could not be confirmed");
        }

        /// <summary>Start a background watcher that pins the DNS once the adapter handshakes.</summary>
        private void StartDnsPin(string conf)
        {
            // Cancelling the previous watcher keeps one DNS pin task per session, working on the
            // current config.
            _dnsCts?.Cancel();
            var cts = new CancellationTokenSource();
            _dnsCts = cts;
            var token = cts.Token;
            _ = Task.Run(() => DnsPin.PinWhenUpAsync("AlviZa", conf, token));
        }

        /// <summary>Start a background watcher that adds a /32 route to the VPN endpoint via the
        /// original gateway, so the tunnel's outer packets reach the real ISP instead of looping
        /// into the TUN.</summary>
        private void StartEndpointBypass(string conf)
        {
            // As with DNS, a new bypass watcher replaces the previous one, which stays cancelled.
            _bypassCts?.Cancel();
            var cts = new CancellationTokenSource();
            _bypassCts = cts;
            var token = cts.Token;
            _ = Task.Run(() => EndpointBypass.ApplyWhenUpAsync("AlviZa", conf, token));
        }

        /// <summary>
        /// Endpoint for the kill switch. IPv4 literal only, nothing else. A config whose endpoint
        /// is a domain name or an IPv6 literal yields NULL here, and the caller then does NOT arm
        /// (fail-open): we never block the tunnel because we could not pin its endpoint.
        /// </summary>
        private static (IPAddress address, ushort port)? ParseKsEndpoint(string conf)
        {
            var host = EndpointBypass.ParseEndpointHost(conf);
            if (string.IsNullOrEmpty(host)) return null;
            // Only an IPv4 literal is accepted. Hostnames and IPv6 literals return null, and the
            // kill switch is not armed.
            if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return null;
            var m = KsEndpointLineRe.Match(conf);
            if (!m.Success) return null;
            var val = m.Groups[1].Value.Trim();
            // LastIndexOf, so the port is taken after the final colon. A colon at index 0 (no
            // host) or at the very end (no port) yields null.
            var colon = val.LastIndexOf(':');
            if (colon <= 0 || colon >= val.Length - 1) return null;
            // Bracket and space characters are trimmed from the port text. Port 0 and anything
            // outside 1..65535 are refused, so "host:51820" arms and "host:0" does not.
            if (!ushort.TryParse(val[(colon + 1)..].Trim('[', ']', ' '), out var port) || port == 0) return null;
            return (ip, port);
        }

        /// <summary>
        /// Arm the kill switch for this session if the toggle is ON. The window opens FIRST
        /// (tunnel still down: any stray traffic that leaves is blocked), then the rule is
        /// scoped to the tunnel adapter's LUID, polled until the adapter appears. If the LUID
        /// does not resolve within 20s, or arming fails, the switch is left OFF (fail-open).
        /// A tunnel that stays down for 120s (<see cref="KillSwitchWatchdogTick"/>) force-disarms
        /// rather than block forever.
        /// </summary>
        private void StartKillSwitch(string conf)
        {
            // Toggle off: no firewall window is created at all.
            if (!_ksRequested) return;
            var ep = ParseKsEndpoint(conf);
            if (ep == null)
            {
                SvcLog.Write("killswitch: endpoint not an IPv4 literal - NOT arming (fail-open)");
                return;
            }
            // The arming task compares this against _sessionEpoch before every step. A Disconnect
            // or a new Connect in the meantime makes it return without touching the firewall.
            long armEpoch = _sessionEpoch;
            _ = Task.Run(async () =>
            {
                try
                {
                    lock (_ksGate)
                    {
                        if (!_wantConnected || !_ksRequested || _sessionEpoch != armEpoch) return;
                        _ks ??= new KillSwitchGuardian();
                        // The window is opened only once per guardian. A refresh on a later
                        // session re-arms the existing one instead of reopening it.
                        if (!_ks.IsOpen) _ks.Open(); // blocks right away, tunnel still down
                        _ks.Arm(ep.Value.address, ep.Value.port, _ksAllowLan);
                    }
                    // 40 polls of HandshakePollMs (500ms) make the 20s limit that the failure log
                    // reports.
                    for (int i = 0; i < 40; i++) // adapter LUID can lag service Running
                    {
                        lock (_ksGate)
                        {
                            if (!_wantConnected || !_ksRequested || _sessionEpoch != armEpoch || _ks == null) return;
                            try
                            {
                                _ks.ApplyTunnelLuid("AlviZa");
                                _ksDownSinceUtc = DateTime.MinValue; // tunnel is up: reset the stuck-down clock
                                SvcLog.Write($"killswitch: armed/refreshed for {ep.Value.address}:{ep.Value.port} (allowLan={_ksAllowLan})");
                                return;
                            }
                            catch { /* adapter LUID may not have resolved yet; retry next poll */ }
                        }
                        // The delay takes no token, so cancellation is noticed only through the
                        // epoch check at the next poll.
                        try { await Task.Delay(HandshakePollMs); } catch { }
                    }
                    SvcLog.Write("killswitch: tunnel adapter LUID did not resolve within 20s — disarming to fail-open");
                    StopKillSwitch();
                }
                catch (Exception e) { SvcLog.Write("killswitch: arm/refresh failed (fail-open, continuing): " + e.Message); }
            });
        }

        /// <summary>Close the window and all filters. Called on Disconnect and by the watchdog.
        /// Never throws out of teardown.</summary>
        private void StopKillSwitch()
        {
            // Dispose runs under _ksGate, so it cannot interleave with an arming step that is
            // halfway through Arm or ApplyTunnelLuid.
            try { lock (_ksGate) { _ks?.Dispose(); _ks = null; _ksDownSinceUtc = DateTime.MinValue; } }
            catch { }
        }

        /// <summary>Is a kill-switch window currently armed? False when off, disarmed, or
        /// never armed.</summary>
        private bool KillSwitchArmed()
        {
            try { lock (_ksGate) return _ks?.IsArmed() == true; }
            catch { return false; }
        }

        /// <summary>
        /// Backstop: while a kill-switch window exists, disarm it if the tunnel service stays
        /// down for 120s continuously, so the failure mode is "no window" and never a permanent
        /// lockout. It never brings the tunnel back; it only removes its own filters.
        /// </summary>
        public void KillSwitchWatchdogTick()
        {
            try
            {
                bool hasWindow;
                lock (_ksGate) hasWindow = _ks != null;
                if (!hasWindow) return;
                uint svc = ScmHelper.QueryState("AlviZa");
                // Any running or start-pending sighting restarts the 120s count from scratch.
                if (svc == ScmHelper.SERVICE_RUNNING || svc == ScmHelper.SERVICE_START_PENDING) { _ksDownSinceUtc = DateTime.MinValue; return; }
                // The first down observation only starts the clock. Disarming needs more than 120s
                // between that first sighting and a later tick, with no running or start-pending
                // state in between.
                if (_ksDownSinceUtc == DateTime.MinValue) { _ksDownSinceUtc = DateTime.UtcNow; return; }
                if ((DateTime.UtcNow - _ksDownSinceUtc) > TimeSpan.FromSeconds(120))
                {
                    SvcLog.Write("killswitch: tunnel DOWN >120s while armed - force-disarming (fail-open-on-stuck)");
                    StopKillSwitch();
                }
            }
            catch { }
        }

        /// <summary>Periodic health sample: records the traffic deltas into the mask health
        /// monitor and parks the sample for <see cref="ActApc"/>.</summary>
        public void HealthTick()
        {
            if (!_wantConnected || _verified.Failed)
            {
                // An unwanted or failed session invalidates the parked sample, so ActApc cannot
                // act on old numbers.
                _apcSampleValid = false;
                return;
            }
            var stats = TunnelUapi.Query("AlviZa");
            if (stats == null)
            {
                _apcSampleValid = false;
                return;
            }
            var now = DateTime.UtcNow;
            long rx = stats.RxBytes;
            long tx = stats.TxBytes;
            // If the counter is lower than the previous sample, the adapter was recreated, so the
            // new value is counted from zero. For example, prev=10000 and now=3000 gives a delta
            // of 3000 rather than -7000.
            long rxDelta = rx >= _prevRx ? rx - _prevRx : rx; // counters restarted → count from zero
            long txDelta = tx >= _prevTx ? tx - _prevTx : tx;
            _prevRx = rx;
            _prevTx = tx;
            _health.Record(txDelta, rxDelta, now);
            _apcSampleStats = stats;
            _apcSampleRxDelta = rxDelta;
            _apcSampleTxDelta = txDelta;
            _apcSampleThrottled = _health.Assess(now) == MaskHealthMonitor.Health.Throttled;
            _apcSampleKeepalive = StaleDetectionArmed(_lastConfig);
            // The valid flag is set last, after every sample field has been written.
            _apcSampleValid = true;
        }

        /// <summary>Feeds the current tunnel facts to the APC observer. Never throws.</summary>
        public void ObserveApc()
        {
            try
            {
                uint svc = ScmHelper.QueryState("AlviZa");
                var stats = TunnelUapi.Query("AlviZa");
                bool warmingUp = DateTime.UtcNow < _healthIgnoreUntilUtc;
                bool keepaliveArmed = StaleDetectionArmed(_lastConfig);
                bool hasHeavy = _heavyConfig != null;
                bool onHeavy = _onHeavy;
                bool hasAlt = _altConfig != null;
                // Null for a non-IPv4 endpoint, which the observer receives as no address and port
                // 0.
                var ep = _lastConfig == null ? null : ParseKsEndpoint(_lastConfig);
                bool ksArmed = KillSwitchArmed();
                _apcObserver.Observe(_wantConnected, svc, ScmHelper.SERVICE_RUNNING, stats, warmingUp, keepaliveArmed,
                    hasHeavy, onHeavy, hasAlt, ep?.address, ep?.port ?? 0, ksArmed, DateTime.UtcNow);
            }
            catch { }
        }

        /// <summary>Asks the APC actor for a decision on the last health sample. Only a cloak
        /// ascent is executed; other moves are logged as decide-only.</summary>
        public void ActApc()
        {
            if (!_wantConnected || _verified.Failed) return;
            // The flag is set before loading, so the knowledge store is loaded at most once per
            // controller.
            if (!_apcKbPreWarmed)
            {
                _apcKbPreWarmed = true;
                ApcKnowledgeStore.Load(_apcKb);
            }
            try
            {
                var stats = _apcSampleStats;
                // Without a complete sample from HealthTick, no decision is made.
                if (!_apcSampleValid || stats == null) return;
                bool throttled = _apcSampleThrottled;
                long rxDelta = _apcSampleRxDelta;
                long txDelta = _apcSampleTxDelta;
                bool keepaliveArmed = _apcSampleKeepalive;
                uint svc = ScmHelper.QueryState("AlviZa");
                var now = DateTime.UtcNow;
                bool warmingUp = now < _healthIgnoreUntilUtc;
                bool hasHeavy = _heavyConfig != null;
                bool onHeavy = _onHeavy;
                bool hasAlt = _altConfig != null;
                var ep = _lastConfig == null ? null : ParseKsEndpoint(_lastConfig);
                bool ksArmed = KillSwitchArmed();
                bool ksRequested = _ksRequested;
                var decision = _apcActor.Decide(_wantConnected, svc, ScmHelper.SERVICE_RUNNING, stats, throttled, rxDelta, txDelta,
                    warmingUp, keepaliveArmed, hasHeavy, onHeavy, hasAlt, ep?.address, ep?.port ?? 0,
                    ksArmed, ksRequested, _apcGate, _apcKb, _apcTransportGuard, now);
                if (!decision.WouldMove)
                {
                    _apcGatedLast = null;
                    return;
                }
                // Adaptation moves below the confidence floor are logged once per distinct move
                // and not executed. _apcGatedLast suppresses the repeat lines.
                if (decision.Lane == SafetyLane.Adaptation && decision.Confidence < ApcConfig.MinAdaptationActConfidence)
                {
                    if (_apcGatedLast != decision.Move)
                    {
                        _apcGatedLast = decision.Move;
                        SvcLog.Write($"apc: would {decision.Move} (class={decision.Class} conf={decision.Confidence:0.00}) below act-floor {ApcConfig.MinAdaptationActConfidence:0.00} - decide-only.");
                    }
                    return;
                }
                // Only AscendCloak reaches execution. DescendToFloor and FallbackToWg are logged
                // as decide-only.
                if (decision.Move == Move.AscendCloak || decision.Move == Move.DescendToFloor)
                {
                    if (decision.Move == Move.AscendCloak)
                        MaybeExecuteCloak(decision, now);
                    else
                        LogApcGated(decision.Move);
                }
                else if (decision.Move == Move.FallbackToWg)
                {
                    LogApcGated(decision.Move);
                }
                else
                {
                    // Any other move clears the dedup marker, so the next gated move is logged
                    // again.
                    _apcGatedLast = null;
                }
            }
            catch { }
        }

        private void LogApcGated(Move move)
        {
            if (_apcGatedLast == move) return;
            _apcGatedLast = move;
            SvcLog.Write($"apc: would {move} but ApcConfig.Enable{move}=false - decide-only, not executed.");
        }

        private void RecordApcOutcome(Decision d, bool success, DateTime now)
        {
            // Without a fingerprint key there is nothing to file the outcome under, so nothing is
            // recorded.
            if (string.IsNullOrEmpty(d.FingerprintKey)) return;
            try
            {
                var today = DateOnly.FromDateTime(now);
                _apcKb.RecordOutcome(d.FingerprintKey, FingerprintStrength.Strong, d.Class, d.Move, success, today, "", 0);
                // Pruning happens before saving, so stale entries never reach the persisted store.
                _apcKb.Prune(today);
                ApcKnowledgeStore.Save(_apcKb);
            }
            catch { }
        }

        /// <summary>Swaps between the base (awg0) and heavy (awg1) profiles under the safety gate.
        /// An ascent is confirmed by a handshake within the confirm window, else reverted.</summary>
        private void MaybeExecuteCloak(Decision d, DateTime now)
        {
            CancellationToken cloakToken;
            long swapEpoch;
            MoveContext ctx;
            string previousConfig;
            bool previousOnHeavy;
            var lane = d.Lane;
            string moveName = d.Move.ToString();
            bool ascend = d.Move == Move.AscendCloak;
            string candidate, baseConfig;
            lock (_lock)
            {
                if (!_wantConnected || _verified.Failed) return;
                if (ascend)
                {
                    // An ascent starts only from the base profile. It is refused while on heavy,
                    // on the alternate, or with no heavy config.
                    if (_onHeavy || _onAlternate || _heavyConfig == null) return;
                    // The heavy config is clamped against the primary config when one exists, and
                    // otherwise against the current one.
                    baseConfig = _primaryConfig ?? _lastConfig ?? "";
                    candidate = CloakMtu.ClampForHeavy(_heavyConfig, baseConfig);
                }
                else
                {
                    // A descent makes sense only while on heavy. Its target is the primary config,
                    // and it is refused when that is empty.
                    if (!_onHeavy) return;
                    candidate = _primaryConfig ?? _lastConfig ?? "";
                    if (string.IsNullOrEmpty(candidate)) return;
                    baseConfig = candidate;
                }
                // Both gates are evaluated before the ticket is consumed. A move blocked by the
                // 90s cross-lane guard therefore spends no budget.
                bool needsGuardian = GuardianSeam.RequiresGuardianHold(lane, true, _ksRequested);
                bool guardianHeld = !needsGuardian || KillSwitchArmed();
                if (!_apcTransportGuard.AllowedNow(now))
                {
                    SvcLog.Write("apc: " + moveName + " blocked — cross-lane 90s guard.");
                    return;
                }
                var ticket = _apcGate.TryConsume(lane, now, _sessionEpoch, moveName, needsGuardian, guardianHeld);
                if (!ticket.HasValue)
                {
                    SvcLog.Write("apc: " + moveName + " refused — budget/guardian (fail-closed).");
                    return;
                }
                // The cross-lane guard time is recorded only after a ticket is actually granted.
                _apcTransportGuard.Record(now);
                swapEpoch = _sessionEpoch;
                // When there is no previous config, the candidate itself counts as the previous
                // one.
                previousConfig = _lastConfig ?? candidate;
                previousOnHeavy = _onHeavy;
                ctx = new MoveContext(candidate, previousConfig, baseConfig, previousOnHeavy, ascend, swapEpoch, moveName, lane);
                _cloakCts?.Cancel();
                var cts = new CancellationTokenSource();
                _cloakCts = cts;
                cloakToken = cts.Token;
                SvcLog.Write(ascend ? $"apc: {d.Class} on awg0 — ascending to awg1…" : $"apc: {d.Class} on awg1 — descending to awg0…");
                // The controller switches to the candidate before installing it, so Status, Tick
                // and HealthTick already see the new profile. Both failure branches below put the
                // previous values back.
                _lastConfig = candidate;
                _onHeavy = ascend;
                // The swap is a fresh session: the verified fact, health history and counters
                // restart, and stale and health signals are ignored for 30s.
                ArmHealthWarmup(now);
                _prevRx = 0; _prevTx = 0;
                bool installed;
                try
                {
                    installed = Swap.PrepareAndInstall(ctx);
                }
                catch (Exception e)
                {
                    // An exception during install restores the previous profile state and lets the
                    // executor revert whatever it had staged.
                    SvcLog.Write($"apc: {moveName} swap failed: {e.Message} — restoring previous profile.");
                    _lastConfig = previousConfig;
                    _onHeavy = previousOnHeavy;
                    try { Swap.Revert(ctx); } catch { }
                    return;
                }
                if (!installed)
                {
                    // A candidate rejected by validation leaves the previous profile in place and
                    // state is restored.
                    SvcLog.Write("apc: " + moveName + " candidate rejected — staying put.");
                    _lastConfig = previousConfig;
                    _onHeavy = previousOnHeavy;
                    return;
                }
            }
            // A descent returns to the base profile and gets no handshake confirm wait.
            if (!ascend) return;
            _ = Task.Run(async () =>
            {
                bool fresh;
                try
                {
                    fresh = await WaitForHandshake(CloakHeavyConfirmMs, cloakToken);
                }
                catch (Exception e)
                {
                    SvcLog.Write("apc: cloak confirm wait error: " + e.Message);
                    fresh = false;
                }
                // Cancellation means a later swap, Connect or Disconnect has taken over. Neither
                // commit nor revert may run on its behalf.
                if (cloakToken.IsCancellationRequested) return;
                bool dataConfirmed = false;
                lock (_lock)
                {
                    if (_verified.Failed) return;
                    // Both the swap-time epoch and the current one are passed, so the verdict can
                    // see whether the session changed while the confirm wait was running.
                    var verdict = Verifier.Evaluate(fresh, dataConfirmed, true, true, false, swapEpoch, _sessionEpoch);
                    if (verdict == VerifyDecision.Commit)
                    {
                        try { Swap.Commit(ctx); } catch { }
                        SvcLog.Write(dataConfirmed ? "apc: awg1 data-confirmed (in-tunnel canary OK) — committed cloak." : "apc: awg1 handshake OK — committed cloak.");
                        RecordApcOutcome(d, true, now);
                        return;
                    }
                    if (verdict == VerifyDecision.Revert)
                    {
                        SvcLog.Write("apc: awg1 did not handshake in 10s — reverting to awg0.");
                        _lastConfig = previousConfig;
                        _onHeavy = previousOnHeavy;
                        ArmHealthWarmup(now);
                        _prevRx = 0; _prevTx = 0;
                        try { Swap.Revert(ctx); } catch { }
                        RecordApcOutcome(d, false, now);
                    }
                }
            });
        }

        /// <summary>Falls back to the alternate (wg0) config on the same host under the safety gate,
        /// then waits for its handshake and records the outcome.</summary>
        private void MaybeExecuteFallback(Decision d, DateTime now)
        {
            CancellationToken probeToken;
            long swapEpoch;
            var lane = d.Lane;
            string moveName = d.Move.ToString();
            string altConfig;
            lock (_lock)
            {
                if (!_wantConnected || _verified.Failed) return;
                if (_onAlternate || _onHeavy || _altConfig == null) return;
                altConfig = _altConfig;
                var primaryHost = EndpointBypass.ParseEndpointHost(_primaryConfig ?? _lastConfig ?? "");
                var altHost = EndpointBypass.ParseEndpointHost(altConfig);
                // The fallback runs only when both hosts are known and equal, or when either one
                // cannot be parsed.
                if (!string.IsNullOrEmpty(primaryHost) && !string.IsNullOrEmpty(altHost) &&
                    !string.Equals(primaryHost, altHost, StringComparison.OrdinalIgnoreCase))
                {
                    SvcLog.Write("apc: " + moveName + " skipped — wg0 is a different host (needs §4.5 dual-permit).");
                    return;
                }
                bool needsGuardian = GuardianSeam.RequiresGuardianHold(lane, true, _ksRequested);
                bool guardianHeld = !needsGuardian || KillSwitchArmed();
                if (!_apcTransportGuard.AllowedNow(now))
                {
                    SvcLog.Write("apc: " + moveName + " blocked — cross-lane 90s guard.");
                    return;
                }
                if (!_apcGate.TryConsume(lane, now, _sessionEpoch, moveName, needsGuardian, guardianHeld).HasValue)
                {
                    SvcLog.Write("apc: " + moveName + " refused — recovery budget.");
                    return;
                }
                _apcTransportGuard.Record(now);
                _probeCts?.Cancel();
                var cts = new CancellationTokenSource();
                _probeCts = cts;
                probeToken = cts.Token;
                swapEpoch = _sessionEpoch;
                try
                {
                    SvcLog.Write($"apc: {d.Class} — no awg0 handshake, falling back to wg0 (ALTERNATE)…");
                    _lastConfig = altConfig;
                    _onAlternate = true;
                    ArmHealthWarmup(now);
                    _prevRx = 0; _prevTx = 0;
                    Swap.BringUp(altConfig);
                    Swap.RepinAdapter(altConfig);
                }
                catch (Exception e)
                {
                    SvcLog.Write($"apc: {moveName} wg0 swap failed: {e.Message} — reconnect monitor will retry.");
                    return;
                }
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    bool ok = await WaitForHandshake(AltProbeMs, probeToken);
                    if (probeToken.IsCancellationRequested) return;
                    if (ok)
                        SvcLog.Write("apc: wg0 handshake OK — on ALTERNATE for this session.");
                    else
                        SvcLog.Write("apc: wg0 also no handshake — reconnect monitor will keep retrying.");
                    lock (_lock)
                    {
                        // The outcome is recorded only if the session is unchanged since the swap.
                        if (_sessionEpoch == swapEpoch) RecordApcOutcome(d, ok, now);
                    }
                }
                catch { }
            });
        }

        /// <summary>A fresh session: drop the verified fact and health history, and ignore
        /// health/stale signals for the warmup window.</summary>
        private void ArmHealthWarmup(DateTime now)
        {
            _verified.Invalidate();
            _health.Reset();
            // Signals are ignored for HealthWarmupMs (30s) after this point.
            _healthIgnoreUntilUtc = now.AddMilliseconds(HealthWarmupMs);
        }

        /// <summary>Polls the tunnel until it reports a handshake, the window elapses, or the token
        /// is cancelled.</summary>
        private static async Task<bool> WaitForHandshake(int windowMs, CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(windowMs);
            while (DateTime.UtcNow < deadline)
            {
                if (token.IsCancellationRequested) return false;
                var stats = TunnelUapi.Query("AlviZa");
                if (stats != null && stats.HasHandshake) return true;
                try
                {
                    await Task.Delay(HandshakePollMs, token);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
            // One last query after the deadline, so a handshake that lands during the final 500ms
            // sleep still counts.
            var last = TunnelUapi.Query("AlviZa");
            return last != null && last.HasHandshake;
        }

        private static string TunnelBinPath() =>
            $"\"{Environment.ProcessPath ?? throw new InvalidOperationException("cannot resolve own exe path")}\" /tunnel \"{SecureConf.ConfPath}\"";
    }
}
