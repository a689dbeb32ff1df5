using System.Net.NetworkInformation;
using System.Windows.Input;
using AlviZa.Api;
using AlviZa.Builder;
using AlviZa.Models;
using AlviZa.Service.Vpn;
using AlviZa.Services;
using AlviZa.Vpn;

namespace AlviZa.ViewModels;

// Connecting through the service: the server list, the attempt plan over the kept servers, the pipe.
public sealed partial class MainViewModel
{
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CloakWait = TimeSpan.FromSeconds(5);
    private const int PingTimeoutMs = 2000;

    private ConnectPhase _connectPhase = ConnectPhase.Disconnected;
    private string _connectMessage = "Не подключено";
    private ServerCardVm? _selectedServer;
    private CancellationTokenSource? _connectCts;
    private int _connectGen;
    private Task _pingsMeasured = Task.CompletedTask;

    /// <summary>The service's pipe; a test's own pipe in tests.</summary>
    internal string PipeName { get; set; } = Ipc.PipeName;

    public ConnectPhase ConnectPhase
    {
        get => _connectPhase;
        private set
        {
            if (Set(ref _connectPhase, value)) Raise(nameof(IsConnected));
        }
    }

    /// <summary>The main view's state line.</summary>
    public string ConnectMessage
    {
        get => _connectMessage;
        private set => Set(ref _connectMessage, value);
    }

    /// <summary>The chosen card, kept by its host with <see cref="ServerSelectionStore"/>.</summary>
    public ServerCardVm? SelectedServer
    {
        get => _selectedServer;
        set
        {
            if (Set(ref _selectedServer, value) && value != null) ServerSelectionStore.Save(value.Host);
        }
    }

    /// <summary>Runs <see cref="ConnectAsync"/>.</summary>
    public ICommand ConnectCommand { get; }

    /// <summary>Runs <see cref="DisconnectAsync"/>.</summary>
    public ICommand DisconnectCommand { get; }

    /// <summary>A new list of cards: the kept selection is found again and the pings measured once.</summary>
    private void OnServersReplaced()
    {
        var kept = ServerSelectionStore.Load();
        _selectedServer = Servers.FirstOrDefault(c => string.Equals(c.Host, kept, StringComparison.OrdinalIgnoreCase));
        Raise(nameof(SelectedServer));
        _pingsMeasured = Task.WhenAll(Servers.ToList().Select(async card =>
            card.SetPing(await Task.Run(() => PingAsync(card.Host)))));
    }

    private static async Task<long?> PingAsync(string host)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, PingTimeoutMs).ConfigureAwait(false);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Connects through the service: one direct attempt per kept server (the service has no link
    /// lane), the selected one first — the fastest by ping with AutoSelectFastest — run by
    /// <see cref="ConnectionSession"/>. Stays Connected while the tunnel is up; ends in Error with
    /// the service's reason when the plan stops or runs out.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (ConnectPhase is ConnectPhase.Connecting or ConnectPhase.Connected or ConnectPhase.Disconnecting) return;
        var session = _session;
        if (session == null || session.Servers.Count == 0)
        {
            SetConnect(ConnectPhase.Error, "Нет серверов для подключения.");
            return;
        }
        _connectCts?.Cancel();
        var cts = new CancellationTokenSource();
        _connectCts = cts;
        var gen = ++_connectGen;
        var servers = session.Servers.ToList();
        SetConnect(ConnectPhase.Connecting, "Подключение…");

        if (FeatureFlags.AutoSelectFastest) await _pingsMeasured;
        var start = StartIndex(servers);
        var build = ConnectBuilderStore.Load();
        var advanced = build.AdvancedOrAuto;
        var heavy = await HeavyServerAsync(session.Token, build);
        if (gen != _connectGen) return;
        ClientEventLog.Info("CONNECT",
            $"start servers={servers.Count} first={servers[start].Host} advanced={advanced.ChangedCount} " +
            $"cloak={heavy != null} killSwitch={FeatureFlags.KillSwitch}");

        var plan = new ConnectionAttemptPlan(
            servers.Select((s, i) => new ConnectionTarget(i, s.Host, LinkRoute: "", PreferLink: false)).ToList(),
            start);
        IpcResponse? last = null;

        async Task<ConnectionOutcome> RunAttempt(
            ConnectionAttempt attempt, Action<ConnectionOutcome> report, CancellationToken ct)
        {
            var server = servers[attempt.ServerIndex];
            var title = string.IsNullOrWhiteSpace(server.Label) ? server.Host : server.Label;
            SetConnect(ConnectPhase.Connecting, $"Подключение: {title}…");
            ClientEventLog.Info("CONNECT_ATTEMPT", $"server={server.Host} transport={attempt.Transport}");
            var r = await Ipc.SendAsync(new IpcRequest
            {
                Cmd = "connect",
                Config = ApplyAdvanced(server.Config, advanced),
                HeavyConfig = heavy != null && string.Equals(heavy.Host, server.Host, StringComparison.OrdinalIgnoreCase)
                    ? ApplyAdvanced(heavy.Config, advanced)
                    : null,
                KillSwitch = FeatureFlags.KillSwitch,
                KillSwitchAllowLocalNetwork = FeatureFlags.KillSwitchAllowLocalNetwork,
            }, PipeName, ct);

            var wasConnected = false;
            while (true)
            {
                last = r;
                var outcome = ConnectionFailurePolicy.Classify(r.Ok, r.State, r.Error ?? "", r.CanFailover);
                if (outcome is ConnectionOutcome.TryNext or ConnectionOutcome.Stop)
                {
                    ClientEventLog.Warn("CONNECT_ATTEMPT_END",
                        $"server={server.Host} outcome={outcome} state={r.State} error={r.Error}");
                    return outcome;
                }
                report(outcome);
                if (outcome == ConnectionOutcome.Connected && !wasConnected)
                {
                    wasConnected = true;
                    ClientEventLog.Info("CONNECT_OK", $"server={server.Host}");
                    SetConnect(ConnectPhase.Connected, $"Подключено: {title}");
                }
                else if (outcome != ConnectionOutcome.Connected && wasConnected)
                {
                    // Connected, then dropped: the route is lost and the plan moves on.
                    ClientEventLog.Warn("CONNECT_DROPPED", $"server={server.Host} state={r.State}");
                    return ConnectionOutcome.TryNext;
                }
                await Task.Delay(StatusPollInterval, ct);
                r = await Ipc.SendAsync(new IpcRequest { Cmd = "status" }, PipeName, ct);
            }
        }

        ConnectionOutcome result;
        try
        {
            result = await ConnectionSession.RunAsync(plan, RunAttempt, () => gen == _connectGen, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var reason = last?.Error ?? last?.State ?? "";
        ClientEventLog.Warn("CONNECT_FAIL", $"outcome={result} reason={reason}");
        // The service keeps no half session (a failed-over tunnel, an armed kill switch).
        if (reason != "manager_unavailable")
            await Ipc.SendAsync(new IpcRequest { Cmd = "disconnect" }, PipeName);
        if (gen != _connectGen) return;
        SetConnect(ConnectPhase.Error, DescribeServiceError(reason, "Не удалось подключиться"));
    }

    /// <summary>Cancels the connect session and sends <c>disconnect</c> to the service.</summary>
    public async Task DisconnectAsync()
    {
        var gen = ++_connectGen;
        _connectCts?.Cancel();
        _connectCts = null;
        SetConnect(ConnectPhase.Disconnecting, "Отключение…");
        ClientEventLog.Info("DISCONNECT", "start");
        var r = await Ipc.SendAsync(new IpcRequest { Cmd = "disconnect" }, PipeName);
        if (gen != _connectGen) return;
        if (r.Ok)
        {
            ClientEventLog.Info("DISCONNECT_OK", r.State);
            SetConnect(ConnectPhase.Disconnected, "Не подключено");
        }
        else
        {
            ClientEventLog.Warn("DISCONNECT_FAIL", r.Error ?? r.State);
            SetConnect(ConnectPhase.Error, DescribeServiceError(r.Error ?? r.State, "Не удалось отключиться"));
        }
    }

    /// <summary>The selected server's index, or the fastest measured one's with AutoSelectFastest.</summary>
    private int StartIndex(List<StoredServer> servers)
    {
        var first = FeatureFlags.AutoSelectFastest
            ? Servers.Where(c => c.PingMs != null).OrderBy(c => c.PingMs).FirstOrDefault() ?? SelectedServer
            : SelectedServer;
        return first == null ? 0 : Math.Max(0, servers.IndexOf(first.Server));
    }

    /// <summary>
    /// The heavy (cloak) server from /v1/cloak-upgrade when the builder's boost allows the cloak
    /// ascent; null when it does not, when none is available, or when no answer comes within
    /// <see cref="CloakWait"/> (the connect does not wait on the key API).
    /// </summary>
    private static async Task<ApiServer?> HeavyServerAsync(string token, ConnectBuild build)
    {
        var ladder = LadderPlan.Resolve(build, hasAlternate: false, ConnectBuilderConfig.BUILDER_ENABLED);
        if (!ConnectBuilderConfig.CLOAK_ASCENT_ENABLED || ladder.Boost != Protocol.AWG2) return null;
        var call = KeyApiClient.CloakUpgrade(token);
        if (await Task.WhenAny(call, Task.Delay(CloakWait)) != call)
        {
            ClientEventLog.Warn("CLOAK", "no answer in time");
            return null;
        }
        var r = await call;
        var server = r.IsOk && r.Value!.Available ? r.Value.Server : null;
        ClientEventLog.Info("CLOAK", server != null
            ? $"heavy host={server.Host}"
            : $"unavailable {(r.IsOk ? r.Value!.Reason : r.Error!.ToString())}");
        return server;
    }

    /// <summary>
    /// The builder's parameters set in the INI config: MTU and DNS in [Interface],
    /// PersistentKeepalive in each [Peer]; a parameter on Auto leaves the config's own line.
    /// </summary>
    internal static string ApplyAdvanced(string config, AdvancedParams p)
    {
        var set = new List<(string Section, string Key, string Value)>();
        if (p.Mtu is { } mtu) set.Add(("Interface", "MTU", mtu.ToString()));
        var dns = p.EffectiveDnsServers();
        if (dns.Count > 0) set.Add(("Interface", "DNS", string.Join(", ", dns)));
        if (p.KeepaliveSeconds is { } keepalive) set.Add(("Peer", "PersistentKeepalive", keepalive.ToString()));
        if (set.Count == 0) return config;

        var lines = new List<string>();
        string? section = null;
        foreach (var raw in config.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                lines.Add(raw);
                foreach (var (s, key, value) in set)
                    if (s.Equals(section, StringComparison.OrdinalIgnoreCase))
                        lines.Add($"{key} = {value}" + (raw.EndsWith('\r') ? "\r" : ""));
                continue;
            }
            var eq = line.IndexOf('=');
            if (section != null && eq > 0 && set.Any(x =>
                    x.Section.Equals(section, StringComparison.OrdinalIgnoreCase)
                    && x.Key.Equals(line[..eq].Trim(), StringComparison.OrdinalIgnoreCase)))
                continue; // replaced under the section's header
            lines.Add(raw);
        }
        return string.Join('\n', lines);
    }

    /// <summary>A short Russian state line for a failed connect or disconnect, with the service's reason.</summary>
    internal static string DescribeServiceError(string reason, string failed) => reason switch
    {
        "manager_unavailable" => "Служба AlviZa не запущена (manager_unavailable).",
        _ when reason.StartsWith("invalid_config", StringComparison.Ordinal) => "Сервис отклонил конфигурацию: " + reason,
        "" => failed + ".",
        _ => $"{failed}: {reason}",
    };

    private void SetConnect(ConnectPhase phase, string message)
    {
        ConnectPhase = phase;
        ConnectMessage = message;
    }
}
