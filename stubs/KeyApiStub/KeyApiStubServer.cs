// Stand-in for the AlviZa key API (not the real server): licence always refuses, billing stays unpaid.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace KeyApiStub;

/// <summary>
/// HttpListener on 127.0.0.1 answering the requests the app's KeyApiClient sends:
/// licence calls are refused, orders stay pending until <see cref="MarkPaid"/>.
/// </summary>
public sealed class KeyApiStubServer : IDisposable
{
    // Tariff codes and prices (RUB), as the app's Tariff.All has them.
    private static readonly Dictionary<string, int> TariffPrices = new()
    {
        ["1m"] = 199,
        ["3m"] = 499,
        ["6m"] = 799,
        ["1y"] = 1449,
    };

    // Key format from the app (OnbArt's sample "ZENLETEC-A7K2-9QX4-5MZ1", ClientEventLog's "ZENLETEC-" redaction):
    // "ZENLETEC" and three dash-separated groups of four letters/digits; outer whitespace and letter case are ignored.
    private static readonly Regex KeyFormat = new(
        @"^ZENLETEC(-[A-Z0-9]{4}){3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private const string KeyAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Order> _orders = new();
    private readonly TextWriter? _log;
    private Task? _loop;

    /// <summary>Prefix such as "http://127.0.0.1:5077/"; any other host than 127.0.0.1 is refused.</summary>
    public KeyApiStubServer(string prefix, TextWriter? log = null)
    {
        if (!prefix.EndsWith('/')) prefix += "/";
        if (new Uri(prefix).Host != "127.0.0.1")
            throw new ArgumentException("The stand-in binds only to 127.0.0.1.", nameof(prefix));
        _listener.Prefixes.Add(prefix);
        BaseUrl = prefix.TrimEnd('/');
        _log = log;
    }

    /// <summary>The stand-in's base URL, without a trailing slash (the value for ALVIZA_API_URL).</summary>
    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>Marks an order paid: its status then answers "paid" with a new well-formed key.</summary>
    public void MarkPaid(string orderId)
    {
        if (!_orders.TryGetValue(orderId, out var order))
            throw new ArgumentException($"Unknown order {orderId}.", nameof(orderId));
        Interlocked.CompareExchange(ref order.Key, NewKey(), null);
    }

    public void Dispose()
    {
        _listener.Close();
        _loop?.Wait();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (
                ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        string text;
        using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            text = await reader.ReadToEndAsync().ConfigureAwait(false);

        var reply = Route(req.HttpMethod, path, text, req.QueryString["deviceFp"]);
        _log?.WriteLine($"{req.HttpMethod} {path} -> {reply.Status} "
                        + (reply.ContentType.StartsWith("application/json") ? reply.Body : "(text page)"));

        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            ctx.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
            // The client went away or the stand-in is stopping.
        }
    }

    private Reply Route(string method, string path, string body, string? deviceFp)
    {
        const string purchasePrefix = "/v1/purchase/";
        const string payPrefix = "/pay/";
        return (method, path) switch
        {
            ("POST", "/v1/activate") => Activate(body),
            ("GET", "/v1/status") => Error(401, "invalid_token"),
            ("POST", "/v1/cloak-upgrade") => Error(401, "invalid_token"),
            ("POST", "/v1/purchase/create") => CreatePurchase(body),
            ("GET", _) when path.StartsWith(purchasePrefix, StringComparison.Ordinal) =>
                PurchaseStatus(Uri.UnescapeDataString(path[purchasePrefix.Length..]), deviceFp),
            ("GET", _) when path.StartsWith(payPrefix, StringComparison.Ordinal) =>
                PayPage(Uri.UnescapeDataString(path[payPrefix.Length..])),
            _ => Error(404, "not_found"),
        };
    }

    // Licence: a malformed key is refused as invalid_format, a well-formed one as not_found.
    private static Reply Activate(string body)
    {
        var key = Str(Parse(body), "key");
        return key != null && KeyFormat.IsMatch(key.Trim())
            ? Error(404, "not_found")
            : Error(400, "invalid_format");
    }

    private Reply CreatePurchase(string body)
    {
        var o = Parse(body);
        var tariff = Str(o, "tariff");
        var deviceFp = Str(o, "deviceFp");
        if (tariff == null || !TariffPrices.TryGetValue(tariff, out var amount) || string.IsNullOrEmpty(deviceFp))
            return Error(400, "invalid_format");

        var orderId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        _orders[orderId] = new Order(tariff, deviceFp);
        return Json(200, new JsonObject
        {
            ["orderId"] = orderId,
            ["payUrl"] = $"{BaseUrl}/pay/{orderId}",
            ["amount"] = amount,
        });
    }

    // An order is found by its id and the device that created it.
    private Reply PurchaseStatus(string orderId, string? deviceFp)
    {
        if (!_orders.TryGetValue(orderId, out var order) || order.DeviceFp != deviceFp)
            return Error(404, "not_found");
        var key = Volatile.Read(ref order.Key);
        var o = new JsonObject { ["status"] = key == null ? "pending" : "paid", ["tariff"] = order.Tariff };
        if (key != null) o["key"] = key;
        return Json(200, o);
    }

    private Reply PayPage(string orderId) => _orders.ContainsKey(orderId)
        ? new Reply(200,
            "AlviZa key API stand-in, not a payment page: nothing is charged here.\n"
            + $"Order {orderId} stays pending until a test marks it paid.\n",
            "text/plain; charset=utf-8")
        : new Reply(404, "AlviZa key API stand-in: no such order.\n", "text/plain; charset=utf-8");

    private static string NewKey() =>
        "ZENLETEC-" + string.Join('-', Enumerable.Range(0, 3)
            .Select(_ => new string(RandomNumberGenerator.GetItems<char>(KeyAlphabet, 4))));

    private static JsonObject? Parse(string body)
    {
        try
        {
            return JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static Reply Error(int status, string code) => Json(status, new JsonObject { ["error"] = code });

    private static Reply Json(int status, JsonObject body) =>
        new(status, body.ToJsonString(), "application/json; charset=utf-8");

    private sealed record Reply(int Status, string Body, string ContentType);

    private sealed class Order(string tariff, string deviceFp)
    {
        public string Tariff { get; } = tariff;
        public string DeviceFp { get; } = deviceFp;
        public string? Key;
    }
}
