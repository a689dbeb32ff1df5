/*
 * Runs one tariff purchase through phases. BeginPurchase resets state for a code,
 * StartPurchaseAsync creates the order and opens its pay page, and a background loop calls
 * CheckPurchaseNow until the order leaves AwaitingPayment. A paid order's key then goes through
 * ActivateKeyAsync. A generation counter, bumped only by BeginPurchase, lets each await discard
 * its result once a newer purchase has begun, and an interlocked flag stops the poll and the
 * manual check from querying at once.
 */
using AlviZa.Api;
using AlviZa.Models;
using AlviZa.Services;

namespace AlviZa.ViewModels;

// Buying a plan: PricingView → PlanDetailDialog → PurchaseDialog.
public sealed partial class MainViewModel
{
    /// <summary>
    /// Set by BeginPurchase; StartPurchaseAsync does nothing while it is null.
    /// </summary>
    private string? _purchaseCode;
    /// <summary>
    /// Each async step captures this and stops writing state once it no longer matches.
    /// </summary>
    private int _purchaseGen;
    /// <summary>
    /// Holds 0 or 1, swapped with Interlocked so that only one CheckPurchaseNow queries the order
    /// at a time.
    /// </summary>
    private int _purchaseChecking;
    private CancellationTokenSource? _purchasePoll;
    private PurchasePhase _purchasePhase = PurchasePhase.EmailStep;
    private string? _purchaseTariffTitle;
    private int _purchaseAmount;
    private string? _purchasePayUrl;
    private string _purchaseMessage = "";

    public PurchasePhase PurchasePhase
    {
        get => _purchasePhase;
        private set
        {
            // The three Is* flags are raised only on a real change. IsEmailStep and IsDone also
            // read PurchaseOrderId, which raises nothing, so the code sets the id before the
            // phase.
            if (!Set(ref _purchasePhase, value)) return;
            Raise(nameof(IsEmailStep));
            Raise(nameof(IsAwaiting));
            Raise(nameof(IsDone));
        }
    }

    /// <summary>The chosen tariff's title (Tariff.Title).</summary>
    public string? PurchaseTariffTitle
    {
        get => _purchaseTariffTitle;
        private set => Set(ref _purchaseTariffTitle, value);
    }

    /// <summary>The order's amount in roubles; 0 until the order is created.</summary>
    public int PurchaseAmount
    {
        get => _purchaseAmount;
        private set => Set(ref _purchaseAmount, value);
    }

    /// <summary>The order's payment page.</summary>
    public string? PurchasePayUrl
    {
        get => _purchasePayUrl;
        private set => Set(ref _purchasePayUrl, value);
    }

    /// <summary>The purchase dialog's status/error line.</summary>
    public string PurchaseMessage
    {
        get => _purchaseMessage;
        private set => Set(ref _purchaseMessage, value);
    }

    /// <summary>The created order's id.</summary>
    internal string? PurchaseOrderId { get; private set; }

    /// <summary>The e-mail/pay row shows: before an order exists (also to retry a failed creation).</summary>
    public bool IsEmailStep => PurchasePhase is PurchasePhase.EmailStep or PurchasePhase.Creating
                               || (PurchasePhase == PurchasePhase.Error && PurchaseOrderId == null);

    /// <summary>The reopen/check row shows: the order waits for payment.</summary>
    public bool IsAwaiting => PurchasePhase is PurchasePhase.AwaitingPayment or PurchasePhase.Activating;

    /// <summary>The done/close row shows: the order has ended.</summary>
    public bool IsDone => PurchasePhase == PurchasePhase.Success
                          || (PurchasePhase == PurchasePhase.Error && PurchaseOrderId != null);

    /// <summary>Opens the pay URL; the default browser unless replaced.</summary>
    public Action<string> OpenUrl { get; set; } = Browser.Open;

    /// <summary>How often an awaited order's status is checked.</summary>
    public TimeSpan PurchasePollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Starts a purchase of the tariff <paramref name="code"/> at the e-mail step.</summary>
    public void BeginPurchase(string code)
    {
        _purchaseGen++;
        _purchasePoll?.Cancel();
        _purchasePoll = null;
        _purchaseCode = code;
        PurchaseOrderId = null;
        // Falls back to the raw code when Tariff.ByCode finds no tariff.
        PurchaseTariffTitle = Tariff.ByCode(code)?.Title ?? code;
        PurchaseAmount = 0;
        PurchasePayUrl = null;
        PurchaseMessage = "";
        PurchasePhase = PurchasePhase.EmailStep;
        ClientEventLog.Info("PURCHASE", $"begin tariff={code}");
    }

    /// <summary>Runs <see cref="StartPurchaseAsync"/> (the dialog's pay button).</summary>
    public void StartPurchase(string? email) => _ = StartPurchaseAsync(email);

    /// <summary>
    /// POST /v1/purchase/create, opens the pay URL and waits for the payment,
    /// checking the order every <see cref="PurchasePollInterval"/>.
    /// </summary>
    internal async Task StartPurchaseAsync(string? email)
    {
        var code = _purchaseCode;
        // IsEmailStep also covers Creating, so the extra check stops a second click during
        // creation. Error with no order id passes, which lets a failed creation be retried.
        if (code == null || !IsEmailStep || PurchasePhase == PurchasePhase.Creating) return;
        var gen = _purchaseGen;
        PurchaseMessage = "Создаём заказ…";
        PurchasePhase = PurchasePhase.Creating;
        ClientEventLog.Info("PURCHASE_CREATE", $"tariff={code} receipt={email != null}");

        var r = await KeyApiClient.CreatePurchase(code, DeviceId.Get(), DeviceId.Label(), email);
        // If a new purchase began during the request, this result is dropped, along with any order
        // it created.
        if (gen != _purchaseGen) return;
        if (!r.IsOk)
        {
            ClientEventLog.Warn("PURCHASE_CREATE_FAIL", r.Error!.ToString());
            PurchaseMessage = "Не удалось создать заказ. " + Describe(r.Error);
            PurchasePhase = PurchasePhase.Error;
            return;
        }

        var ok = r.Value!;
        // The id is set before the phase moves to AwaitingPayment, so IsEmailStep turns false and
        // a later Error shows as IsDone.
        PurchaseOrderId = ok.OrderId;
        PurchasePayUrl = ok.PayUrl;
        PurchaseAmount = ok.Amount;
        PurchaseMessage = "Ожидаем оплату. Страница оплаты открыта в браузере.";
        PurchasePhase = PurchasePhase.AwaitingPayment;
        ClientEventLog.Info("PURCHASE_CREATED", $"order={ok.OrderId} amount={ok.Amount}");
        OpenUrl(ok.PayUrl);

        var poll = new CancellationTokenSource();
        _purchasePoll = poll;
        _ = PollPurchaseAsync(gen, poll.Token);
    }

    private async Task PollPurchaseAsync(int gen, CancellationToken ct)
    {
        try
        {
            // The loop ends by itself once a check moves the phase off AwaitingPayment, for
            // example to Activating or Error, or once BeginPurchase bumps the generation.
            while (gen == _purchaseGen && PurchasePhase == PurchasePhase.AwaitingPayment)
            {
                // The delay comes first, so the first check runs one interval after the pay page
                // opens: 5 seconds by default.
                await Task.Delay(PurchasePollInterval, ct);
                await CheckPurchaseNow();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// GET /v1/purchase/&lt;id&gt;: pending keeps waiting; paid activates the order's key
    /// through the activation path; any other status ends the order.
    /// </summary>
    public async Task CheckPurchaseNow()
    {
        var orderId = PurchaseOrderId;
        var gen = _purchaseGen;
        // Only orders that are waiting are checked, so a press of the check button during
        // activation returns here.
        if (orderId == null || PurchasePhase != PurchasePhase.AwaitingPayment) return;
        // A check that arrives while another is running returns at once rather than queuing.
        if (Interlocked.Exchange(ref _purchaseChecking, 1) == 1) return;
        try
        {
            var r = await KeyApiClient.PurchaseStatus(orderId, DeviceId.Get());
            // Re-checked after the await, because the purchase or its phase may have changed
            // during the request.
            if (gen != _purchaseGen || PurchasePhase != PurchasePhase.AwaitingPayment) return;
            if (!r.IsOk)
            {
                ClientEventLog.Warn("PURCHASE_CHECK_FAIL", $"order={orderId} {r.Error}");
                // Only NotFound ends the order; other errors update the message and the poll keeps
                // trying.
                if (r.Error is ApiError.NotFound)
                {
                    PurchaseMessage = "Заказ не найден.";
                    PurchasePhase = PurchasePhase.Error;
                }
                else
                {
                    PurchaseMessage = "Не удалось проверить оплату. " + Describe(r.Error!);
                }
                return;
            }

            var st = r.Value!;
            ClientEventLog.Info("PURCHASE_CHECK", $"order={orderId} status={st.Status}");
            // A paid status with no key yet is treated like pending and keeps the order waiting.
            if (st.Status == "pending" || (st.Status == "paid" && string.IsNullOrEmpty(st.Key)))
            {
                PurchaseMessage = st.Status == "pending"
                    ? "Оплата ещё не поступила."
                    : "Оплата получена, ждём ключ…";
                return;
            }
            // Any status other than pending or paid ends the order in Error.
            if (st.Status != "paid")
            {
                PurchaseMessage = $"Заказ не оплачен ({st.Status}).";
                PurchasePhase = PurchasePhase.Error;
                return;
            }

            ClientEventLog.Info("PURCHASE_PAID", $"order={orderId} tariff={st.Tariff}");
            PurchaseMessage = "Оплата получена. Активируем ключ…";
            PurchasePhase = PurchasePhase.Activating;
            // The key is placed in ActivationKey before activation, so the activation view shows
            // the same key.
            ActivationKey = st.Key;
            var activated = await ActivateKeyAsync(st.Key);
            // If a new purchase began during activation, its state is left alone.
            if (gen != _purchaseGen) return;
            if (activated)
            {
                PurchaseMessage = "Оплата получена, ключ активирован.";
                PurchasePhase = PurchasePhase.Success;
                ClientEventLog.Info("PURCHASE_DONE", $"order={orderId}");
            }
            else
            {
                // The key is included in the message so the user can still activate it by hand.
                PurchaseMessage = $"Оплата получена, но ключ не активирован: {ActivationMessage} Ваш ключ: {st.Key}";
                PurchasePhase = PurchasePhase.Error;
                ClientEventLog.Warn("PURCHASE_DONE", $"order={orderId} key not activated");
            }
        }
        finally
        {
            // Cleared in finally, so every return path, including the early ones, frees the flag
            // for the next check.
            Interlocked.Exchange(ref _purchaseChecking, 0);
        }
    }
}
