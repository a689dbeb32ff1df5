using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using AlviZa.Api;
using AlviZa.Models;
using AlviZa.Services;

namespace AlviZa.ViewModels;

/// <summary>
/// The shell's view model: the route, the kept session (token, plan, expiry, catalog)
/// and its status, activation and purchase. It touches no WPF type; awaits resume on the
/// caller's SynchronizationContext (the UI thread in the app).
/// </summary>
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private StoredSession? _session;
    private Route _route = Route.Activation;
    private bool _hasSession;
    private string _planTitle = "";
    private string _expiryText = "";
    private string _activationKey = "";
    private ActivationPhase _activationPhase = ActivationPhase.Idle;
    private string _activationMessage = "";

    public MainViewModel()
    {
        NavigateCommand = new RelayCommand(p => { if (p is Route r) Route = r; });
        GoHomeCommand = new RelayCommand(_ => Route = HasSession ? Route.Main : Route.Activation);
        ActivateCommand = new RelayCommand(_ => _ = ActivateAsync());
        ConnectCommand = new RelayCommand(_ => _ = ConnectAsync());
        DisconnectCommand = new RelayCommand(_ => _ = DisconnectAsync());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // --- route ---------------------------------------------------------------

    /// <summary>The view the shell shows.</summary>
    public Route Route
    {
        get => _route;
        set => Set(ref _route, value);
    }

    /// <summary>Moves to the <see cref="ViewModels.Route"/> given as parameter.</summary>
    public ICommand NavigateCommand { get; }

    /// <summary>Main with an active key, otherwise Activation.</summary>
    public ICommand GoHomeCommand { get; }

    // --- session and status --------------------------------------------------

    /// <summary>A key is activated and its session kept.</summary>
    public bool HasSession
    {
        get => _hasSession;
        private set => Set(ref _hasSession, value);
    }

    /// <summary>The plan's name (SubscriptionFormatting.PlanName).</summary>
    public string PlanTitle
    {
        get => _planTitle;
        private set => Set(ref _planTitle, value);
    }

    /// <summary>The expiry date and the days left, or that the plan has expired.</summary>
    public string ExpiryText
    {
        get => _expiryText;
        private set => Set(ref _expiryText, value);
    }

    /// <summary>The kept catalog as cards.</summary>
    public ObservableCollection<ServerCardVm> Servers { get; } = new();

    /// <summary>The tunnel is up (<see cref="ConnectPhase"/> is Connected).</summary>
    public bool IsConnected => ConnectPhase == ConnectPhase.Connected;

    /// <summary>
    /// The start: the kept session is shown at once (route Main), then its status is
    /// refreshed; without one the route is Activation. With ConnectOnLaunch the connect
    /// starts once the refresh has kept the session (not awaited: it lasts while connected).
    /// </summary>
    public async Task StartAsync()
    {
        if (!RestoreSession())
        {
            Route = Route.Activation;
            return;
        }
        Route = Route.Main;
        await RefreshStatusAsync();
        if (FeatureFlags.ConnectOnLaunch && HasSession) _ = ConnectAsync();
    }

    /// <summary>Loads the kept session, if any, into the view model.</summary>
    internal bool RestoreSession()
    {
        var kept = SessionStore.Load();
        ApplySession(kept);
        ClientEventLog.Info("SESSION", kept == null ? "none kept" : $"restored servers={kept.Servers.Count}");
        return kept != null;
    }

    /// <summary>
    /// GET /v1/status with the kept token: refreshes plan, expiry and servers. An invalid
    /// token, a revoked key or a removed device drops the session (back to Activation);
    /// a network or server failure keeps the kept session as it is.
    /// </summary>
    internal async Task RefreshStatusAsync()
    {
        var session = _session;
        if (session == null) return;
        ClientEventLog.Info("STATUS", "refresh");
        var r = await KeyApiClient.Status(session.Token);
        if (!ReferenceEquals(session, _session)) return;
        if (!r.IsOk)
        {
            if (r.Error is ApiError.InvalidToken or ApiError.Revoked or ApiError.DeviceRemoved)
                DropSession(r.Error);
            else
                ClientEventLog.Warn("STATUS_FAIL", r.Error!.ToString());
            return;
        }

        var ok = r.Value!;
        if (!ok.Valid && ok.Reason != "expired")
        {
            DropSession(ok.Reason switch
            {
                "revoked" => new ApiError.Revoked(),
                "device_removed" => new ApiError.DeviceRemoved(),
                _ => new ApiError.InvalidToken(),
            });
            return;
        }
        if (ok.Plan != null) session.Plan = ok.Plan;
        if (ok.ExpiresAt is long expiresAt) session.ExpiresAt = expiresAt;
        if (ok.Servers is { } servers) session.Servers = servers.Select(StoredServer.From).ToList();
        SessionStore.Save(session);
        ApplySession(session);
        ClientEventLog.Info("STATUS_OK",
            $"valid={ok.Valid} plan={session.Plan} servers={session.Servers.Count}");
    }

    private void DropSession(ApiError error)
    {
        ClientEventLog.Warn("STATUS_DROP", error.ToString());
        SessionStore.Clear();
        ApplySession(null);
        if (ConnectPhase is not ConnectPhase.Disconnected) _ = DisconnectAsync(); // no tunnel without a valid key
        ActivationMessage = Describe(error);
        ActivationPhase = ActivationPhase.Error;
        Route = Route.Activation;
    }

    private void ApplySession(StoredSession? session)
    {
        _session = session;
        HasSession = session != null;
        PlanTitle = session == null ? "" : SubscriptionFormatting.PlanName(session.Plan);
        ExpiryText = session == null ? "" : FormatExpiry(session.ExpiresAt);
        Servers.Clear();
        if (session == null) return;
        foreach (var s in session.Servers)
            Servers.Add(new ServerCardVm(s));
        OnServersReplaced();
    }

    private static string FormatExpiry(long expiresAt)
    {
        var left = expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (left <= 0) return "Подписка истекла";
        var days = (int)Math.Ceiling(left / 86400.0);
        var date = DateTimeOffset.FromUnixTimeSeconds(expiresAt).ToLocalTime();
        return $"до {date:dd.MM.yyyy} · осталось {days} {SubscriptionFormatting.PluralDays(days)}";
    }

    // --- activation ----------------------------------------------------------

    /// <summary>The key typed on the activation view.</summary>
    public string ActivationKey
    {
        get => _activationKey;
        set => Set(ref _activationKey, value ?? "");
    }

    public ActivationPhase ActivationPhase
    {
        get => _activationPhase;
        private set => Set(ref _activationPhase, value);
    }

    /// <summary>The activation view's message line.</summary>
    public string ActivationMessage
    {
        get => _activationMessage;
        private set => Set(ref _activationMessage, value);
    }

    /// <summary>Runs <see cref="ActivateAsync"/>.</summary>
    public ICommand ActivateCommand { get; }

    /// <summary>Activates <see cref="ActivationKey"/> on this device.</summary>
    public Task ActivateAsync() => ActivateKeyAsync(ActivationKey);

    /// <summary>
    /// POST /v1/activate; on success the session is kept and the route goes Main,
    /// otherwise the error's message is shown.
    /// </summary>
    private async Task<bool> ActivateKeyAsync(string key)
    {
        if (ActivationPhase == ActivationPhase.Running) return false;
        ActivationPhase = ActivationPhase.Running;
        ActivationMessage = "Проверяем ключ…";
        ClientEventLog.Info("ACTIVATE", "start");

        var r = await KeyApiClient.Activate(key.Trim(), DeviceId.Get(), DeviceId.Label());
        if (!r.IsOk)
        {
            ClientEventLog.Warn("ACTIVATE_FAIL", r.Error!.ToString());
            ActivationMessage = Describe(r.Error);
            ActivationPhase = ActivationPhase.Error;
            return false;
        }

        var ok = r.Value!;
        var session = new StoredSession
        {
            Token = ok.BearerToken,
            Plan = ok.Plan,
            ExpiresAt = ok.ExpiresAt,
            Servers = ok.Servers.Select(StoredServer.From).ToList(),
        };
        SessionStore.Save(session);
        ApplySession(session);
        ClientEventLog.Info("ACTIVATE_OK",
            $"plan={ok.Plan} devices={ok.DeviceCount}/{ok.DeviceLimit} servers={session.Servers.Count}");
        ActivationMessage = "Ключ активирован";
        ActivationPhase = ActivationPhase.Success;
        Route = Route.Main;
        return true;
    }

    /// <summary>A short Russian message for an API error.</summary>
    internal static string Describe(ApiError error) => error switch
    {
        ApiError.Network => "Нет связи с сервером. Проверьте интернет и попробуйте снова.",
        ApiError.InvalidFormat => "Неверный формат ключа.",
        ApiError.NotFound => "Ключ не найден.",
        ApiError.Revoked => "Ключ отозван.",
        ApiError.Expired => "Срок действия ключа истёк.",
        ApiError.DeviceRemoved => "Это устройство отключено от ключа.",
        ApiError.DeviceLimitReached d =>
            $"Достигнут лимит устройств: {d.Active} из {d.Limit}. Отключите одно из устройств.",
        ApiError.InvalidToken => "Сеанс недействителен. Активируйте ключ снова.",
        ApiError.ServerError s when !string.IsNullOrEmpty(s.Message) =>
            $"Ошибка сервера ({s.Message}). Попробуйте позже.",
        _ => "Ошибка сервера. Попробуйте позже.",
    };

    // --- plumbing ------------------------------------------------------------

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
