using System.Net.Http.Headers;
using System.Security.Cryptography;
using AlviZa.Build;

namespace AlviZa.Service.Vpn.Apc.Sources;

/// <summary>DataCanaryProbe: the APC data-canary (HTTPS GET with per-request nonce to <c>/v1/apc/health</c>).
/// Binary-only success: body contains <c>"apc":"ok"</c> AND echoes the 16-hex-char <c>n</c> we sent.
/// Uncached, or the canary is useless; 3 s connect/4 s total. Known regression, logged but not mitigated:
/// the single host is a cover-credibility liability, defer only to a Browser-Mimic lane.
/// Returns false whether the canary is *provably dead* or *unknown*; the caller waits for TCP-established if unknown.</summary>
internal static class DataCanaryProbe
{
    private const string CanaryUrl = "https://api.alviza.example/v1/apc/health";
    private const string KnownToken = "\"apc\":\"ok\"";
    private const int ConnectTimeoutSec = 3;
    private const int TotalTimeoutSec = 4;

    private static readonly HttpClient Http;

    /// <summary>
    /// With no proxy and no redirects, only the direct path is measured and a redirect can never
    /// count as success.
    /// </summary>
    static DataCanaryProbe()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSec),
            UseProxy = false,
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // The 4 s timeout bounds the whole request, including the body read, on top of the 3 s
        // connect cap.
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(TotalTimeoutSec) };
    }

    private static string NewNonce()
    {
        // 8 random bytes give the 16 hex chars the response must echo.
        Span<byte> b = stackalloc byte[8];
        RandomNumberGenerator.Fill(b);
        return Convert.ToHexString(b).ToLowerInvariant();
    }

    public static async Task<bool> ProbeAsync(CancellationToken ct)
    {
        // The smoke build never issues the canary probe and never reaches the public production host.
        if (AlviZa.Build.BuildIdentity.IsSmoke) return false;
        try
        {
            string nonce = NewNonce();
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{CanaryUrl}?n={nonce}");
            // no-store and no-cache keep an intermediate cache from replaying an old "ok".
            req.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return false;

            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Both the token and the echoed nonce must appear, compared ordinally, so a canned or
            // replayed body fails.
            return body.Contains(KnownToken, StringComparison.Ordinal) &&
                   body.Contains($"\"n\":\"{nonce}\"", StringComparison.Ordinal);
        }
        catch
        {
            // Timeouts, cancellation and network errors all return false, the same result as a
            // dead canary.
            return false;
        }
    }
}
