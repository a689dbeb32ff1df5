using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlviZa.Build;
using AlviZa.Models;

namespace AlviZa.Api;

/// <summary>
/// HTTP client for the AlviZa key API, with server failover and retry.
/// JSON content type is sent with every request body.
/// </summary>
public static class KeyApiClient
{
    private static HttpClient BuildClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMilliseconds(75000) };
        c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        var version = typeof(KeyApiClient).Assembly.GetName().Version;
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"AlviZa-Windows/{version?.ToString(3) ?? "unknown"}");
        return c;
    }

    private static readonly HttpClient Http = BuildClient();

    /// <summary>
    /// POST /v1/activate with server failover. A network failure across
    /// all hosts yields a <see cref="ApiError.Network"/> failure.
    /// </summary>
    public static async Task<ApiOutcome<ActivateOk>> Activate(
        string key,
        string deviceFp,
        string? deviceLabel)
    {
        var body = new JsonObject
        {
            ["key"] = key,
            ["device_fp"] = deviceFp,
        };
        if (deviceLabel != null) body["device_label"] = deviceLabel;
        var payload = body.ToJsonString();

        var resp = await SendWithFailover(
            host => PostJson($"{host}/v1/activate", payload, bearer: null));
        if (resp == null)
            return ApiOutcome<ActivateOk>.Fail(new ApiError.Network("connection failed"));
        if (!IsOk(resp.Code))
            return ApiOutcome<ActivateOk>.Fail(ParseErrorBody(resp.Code, resp.Body));

        try
        {
            using var doc = JsonDocument.Parse(resp.Body);
            var root = doc.RootElement;
            var ok = new ActivateOk(
                root.GetProperty("bearer_token").GetString()!,
                root.GetProperty("plan").GetString()!,
                root.GetProperty("device_limit").GetInt32(),
                OptInt(root, "device_count") ?? -1,
                root.GetProperty("expires_at").GetInt64(),
                root.GetProperty("now").GetInt64(),
                ParseServers(root.GetProperty("servers")));
            return ApiOutcome<ActivateOk>.Ok(ok);
        }
        catch
        {
            return ApiOutcome<ActivateOk>.Fail(new ApiError.ServerError("malformed response"));
        }
    }

    /// <summary>
    /// GET /v1/status with server failover. An unparseable success body →
    /// <see cref="ApiError.ServerError"/>.
    /// </summary>
    public static async Task<ApiOutcome<StatusOk>> Status(string bearerToken)
    {
        var resp = await SendWithFailover(host => GetJson($"{host}/v1/status", bearerToken));
        if (resp == null)
            return ApiOutcome<StatusOk>.Fail(new ApiError.Network("connection failed"));
        if (!IsOk(resp.Code))
            return ApiOutcome<StatusOk>.Fail(ParseErrorBody(resp.Code, resp.Body));

        try
        {
            using var doc = JsonDocument.Parse(resp.Body);
            var root = doc.RootElement;
            IReadOnlyList<ApiServer>? servers = null;
            if (root.TryGetProperty("servers", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
                servers = ParseServers(sEl);
            var ok = new StatusOk(
                root.GetProperty("valid").GetBoolean(),
                root.GetProperty("now").GetInt64(),
                OptLong(root, "expires_at"),
                OptString(root, "plan"),
                servers,
                OptString(root, "reason"));
            return ApiOutcome<StatusOk>.Ok(ok);
        }
        catch
        {
            return ApiOutcome<StatusOk>.Fail(new ApiError.ServerError("malformed response"));
        }
    }

    /// <summary>
    /// POST /v1/cloak-upgrade with server failover. A non-2xx answer is
    /// non-fatal: it yields an unavailable result whose reason carries the
    /// HTTP code. Any 2xx answer is decoded.
    /// </summary>
    public static async Task<ApiOutcome<CloakUpgradeOk>> CloakUpgrade(string bearerToken)
    {
        var resp = await SendWithFailover(
            host => PostJson($"{host}/v1/cloak-upgrade", "{}", bearerToken));
        if (resp == null)
            return ApiOutcome<CloakUpgradeOk>.Fail(new ApiError.Network("connection failed"));
        if (!IsOk(resp.Code))
        {
            // Non-fatal: report as unavailable.
            return ApiOutcome<CloakUpgradeOk>.Ok(
                new CloakUpgradeOk(false, 0, Server: null, $"http_{resp.Code}"));
        }

        try
        {
            using var doc = JsonDocument.Parse(resp.Body);
            var root = doc.RootElement;
            var available = root.TryGetProperty("available", out var av)
                            && av.ValueKind == JsonValueKind.True;
            var now = OptLong(root, "now") ?? 0L;
            ApiServer? server = null;
            if (root.TryGetProperty("server", out var sv) && sv.ValueKind == JsonValueKind.Object)
                server = ParseServer(sv);
            return ApiOutcome<CloakUpgradeOk>.Ok(
                new CloakUpgradeOk(available, now, server, OptString(root, "reason")));
        }
        catch
        {
            return ApiOutcome<CloakUpgradeOk>.Ok(
                new CloakUpgradeOk(false, 0, Server: null, "malformed"));
        }
    }

    // --- purchase ----------------------------------------------------------

    /// <summary>
    /// POST /v1/purchase/create with server failover — mirror of <see cref="Activate"/>.
    /// The amount is not sent; the response carries order id, pay URL and amount.
    /// </summary>
    public static async Task<ApiOutcome<PurchaseCreateOk>> CreatePurchase(
        string tariff,
        string deviceFp,
        string? deviceLabel,
        string? email)
    {
        var body = new JsonObject
        {
            ["tariff"] = tariff,
            ["deviceFp"] = deviceFp,
        };
        if (deviceLabel != null) body["deviceLabel"] = deviceLabel;
        if (!string.IsNullOrWhiteSpace(email)) body["email"] = email;
        var payload = body.ToJsonString();

        var resp = await SendWithFailover(
            host => PostJson($"{host}/v1/purchase/create", payload, bearer: null));
        if (resp == null)
            return ApiOutcome<PurchaseCreateOk>.Fail(new ApiError.Network("connection failed"));
        if (!IsOk(resp.Code))
            return ApiOutcome<PurchaseCreateOk>.Fail(ParsePurchaseError(resp.Code, resp.Body));

        try
        {
            using var doc = JsonDocument.Parse(resp.Body);
            var root = doc.RootElement;
            return ApiOutcome<PurchaseCreateOk>.Ok(new PurchaseCreateOk(
                root.GetProperty("orderId").GetString()!,
                root.GetProperty("payUrl").GetString()!,
                root.GetProperty("amount").GetInt32()));
        }
        catch
        {
            return ApiOutcome<PurchaseCreateOk>.Fail(new ApiError.ServerError("malformed response"));
        }
    }

    /// <summary>
    /// GET /v1/purchase/&lt;orderId&gt;?deviceFp= with server failover.
    /// Returns the order status and, when present, the key and tariff.
    /// </summary>
    public static async Task<ApiOutcome<PurchaseStatusOk>> PurchaseStatus(
        string orderId,
        string deviceFp)
    {
        var resp = await SendWithFailover(
            host => GetJson(
                $"{host}/v1/purchase/{Uri.EscapeDataString(orderId)}"
                + $"?deviceFp={Uri.EscapeDataString(deviceFp)}",
                bearer: null));
        if (resp == null)
            return ApiOutcome<PurchaseStatusOk>.Fail(new ApiError.Network("connection failed"));
        if (!IsOk(resp.Code))
            return ApiOutcome<PurchaseStatusOk>.Fail(ParsePurchaseError(resp.Code, resp.Body));

        try
        {
            using var doc = JsonDocument.Parse(resp.Body);
            var root = doc.RootElement;
            return ApiOutcome<PurchaseStatusOk>.Ok(new PurchaseStatusOk(
                root.GetProperty("status").GetString()!,
                OptString(root, "key"),
                OptString(root, "tariff")));
        }
        catch
        {
            return ApiOutcome<PurchaseStatusOk>.Fail(new ApiError.ServerError("malformed response"));
        }
    }

    private static bool IsOk(int code) => code is >= 200 and <= 299;

    // --- decoding ----------------------------------------------------------

    // Internal for offline unit tests (link/ws wire contract).
    internal static IReadOnlyList<ApiServer> ParseServers(JsonElement arr)
    {
        var list = new List<ApiServer>();
        foreach (var e in arr.EnumerateArray())
            list.Add(ParseServer(e));
        return list;
    }

    private static ApiServer ParseServer(JsonElement o) => new(
        Host: o.GetProperty("host").GetString()!,
        Country: OptString(o, "country"),
        Label: OptString(o, "label"),
        Config: o.GetProperty("config").GetString()!,
        Address: o.GetProperty("address").GetString()!,
        Cloak: ParseCloak(o),
        Link: ParseLink(o));

    /// <summary>Optional "link" object — host/port/uuid/sni/path/transport/recommended.</summary>
    private static ApiLink? ParseLink(JsonElement server)
    {
        if (!server.TryGetProperty("link", out var l)
            || l.ValueKind != JsonValueKind.Object)
            return null;

        var host = OptString(l, "host");
        var uuid = OptString(l, "uuid");
        var sni = OptString(l, "sni");
        var path = OptString(l, "path");
        var transport = OptString(l, "transport");
        var port = l.TryGetProperty("port", out var pEl)
                   && pEl.ValueKind == JsonValueKind.Number
                   ? pEl.GetInt32()
                   : 0;
        var recommended = l.TryGetProperty("recommended", out var rEl)
                          && rEl.ValueKind == JsonValueKind.True;

        if (transport != "ws"
            || string.IsNullOrEmpty(host)
            || string.IsNullOrEmpty(uuid)
            || string.IsNullOrEmpty(sni)
            || string.IsNullOrEmpty(path) || !path.StartsWith('/')
            || port is <= 0 or > 65535)
            return null;

        return new ApiLink(host, port, uuid, sni, path, recommended);
    }

    /// <summary>Optional server-level cloak.</summary>
    private static ApiCloak? ParseCloak(JsonElement server)
    {
        if (!server.TryGetProperty("cloak", out var c)
            || c.ValueKind != JsonValueKind.Object)
            return null;
        var weight = OptString(c, "weight");
        if (weight == null)
            return null;
        var rank = c.TryGetProperty("rank", out var rEl)
                   && rEl.ValueKind == JsonValueKind.Number
                   ? rEl.GetInt32()
                   : -1;
        return new ApiCloak(weight, rank);
    }

    private static string? OptString(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var e)
            || e.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        var s = e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static long? OptLong(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            ? e.GetInt64()
            : null;

    private static int? OptInt(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            ? e.GetInt32()
            : null;

    /// <summary>Maps an error body's code to an <see cref="ApiError"/>.</summary>
    // Internal for offline unit tests (error-code mapping).
    internal static ApiError ParseErrorBody(int httpCode, string body)
    {
        try
        {
            var root = TryParse(body);
            var code = (root != null && root.Value.TryGetProperty("error", out var e)
                        && e.ValueKind == JsonValueKind.String)
                ? e.GetString() ?? ""
                : "";
            var detail = root != null
                         && root.Value.TryGetProperty("detail", out var dEl)
                         && dEl.ValueKind == JsonValueKind.Object
                ? (JsonElement?)dEl
                : null;

            // Without a top-level error, the code may be nested under detail.
            if (code.Length == 0 && detail != null
                && detail.Value.TryGetProperty("error", out var nested)
                && nested.ValueKind == JsonValueKind.String)
            {
                code = nested.GetString() ?? "";
            }

            return code switch
            {
                "invalid_format" => new ApiError.InvalidFormat(),
                "not_found" => new ApiError.NotFound(),
                "revoked" => new ApiError.Revoked(),
                "expired" => new ApiError.Expired(),
                "device_removed" => new ApiError.DeviceRemoved(),
                "device_limit_reached" => new ApiError.DeviceLimitReached(
                    detail != null && detail.Value.TryGetProperty("limit", out var lEl)
                    && lEl.ValueKind == JsonValueKind.Number
                    && lEl.TryGetInt32(out var limit) ? limit : 0,
                    detail != null && detail.Value.TryGetProperty("active", out var aEl)
                    && aEl.ValueKind == JsonValueKind.Number
                    && aEl.TryGetInt32(out var active) ? active : 0),
                "invalid_token" => new ApiError.InvalidToken(),
                _ => new ApiError.ServerError(
                    detail != null && detail.Value.TryGetProperty("message", out var mEl)
                    && mEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrEmpty(mEl.GetString())
                        ? mEl.GetString()
                        : $"HTTP {httpCode}"),
            };
        }
        catch
        {
            return new ApiError.ServerError($"HTTP {httpCode}");
        }
    }

    /// <summary>
    /// Purchase endpoint error decoder: not_found maps to NotFound, any other
    /// code is passed through as a ServerError carrying the raw code.
    /// </summary>
    private static ApiError ParsePurchaseError(int httpCode, string body)
    {
        try
        {
            var root = TryParse(body);
            var code = (root != null && root.Value.TryGetProperty("error", out var e)
                        && e.ValueKind == JsonValueKind.String)
                ? e.GetString() ?? ""
                : "";
            return code switch
            {
                "not_found" => new ApiError.NotFound(),
                "" => new ApiError.ServerError($"HTTP {httpCode}"),
                _ => new ApiError.ServerError(code),
            };
        }
        catch
        {
            return new ApiError.ServerError($"HTTP {httpCode}");
        }
    }

    private static JsonElement? TryParse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var clone = doc.RootElement.Clone();
            return clone.ValueKind == JsonValueKind.Object ? clone : null;
        }
        catch
        {
            return null;
        }
    }

    // --- failover + HTTP ---------------------------------------------------

    private static async Task<HttpResp?> SendWithFailover(
        Func<string, Task<HttpResp?>> block)
    {
        // Try each base URL with retries; return the first non-null response.
        // Smoke builds never touch the network.
        if (BuildIdentity.IsSmoke)
            return null;
        HttpResp? last = null;
        foreach (var host in KeyApi.BaseUrls)
        {
            last = await WithRetry(() => block(host)).ConfigureAwait(false);
            if (last != null)
                return last;
        }
        return last;
    }

    private static async Task<HttpResp?> WithRetry(Func<Task<HttpResp?>> block)
    {
        // One attempt plus one retry per configured delay; the first
        // non-null result wins.
        var delays = KeyApi.RetryDelaysMs;
        for (var attempt = 0; attempt <= delays.Length; attempt++)
        {
            var r = await block().ConfigureAwait(false);
            if (r != null)
                return r;
            if (attempt < delays.Length)
                await Task.Delay(delays[attempt]).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Non-throwing POST; transport failures yield null.</summary>
    private static async Task<HttpResp?> PostJson(string url, string body, string? bearer)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (bearer != null)
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearer);
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return new HttpResp((int)resp.StatusCode, text);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }

    private static async Task<HttpResp?> GetJson(string url, string? bearer)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (bearer != null)
                req.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", bearer);
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return new HttpResp((int)resp.StatusCode, text);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }

    private sealed record HttpResp(int Code, string Body);
}
