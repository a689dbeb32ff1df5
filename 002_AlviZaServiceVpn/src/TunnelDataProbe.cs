using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AlviZa.Service.Vpn;

internal static class TunnelDataProbe
{
    internal const string LinkInterfaceName = "ZenletecLink"; private const int MaximumBody = 8192;
    /// <summary>
    /// Matches the adapter by name only and accepts any IPv4 address on it; for this path the
    /// adapter's configured DNS servers must also include one of the given dns entries.
    /// </summary>
    internal static Task<bool> ThroughAwgAsync(string tunnelAlias, IReadOnlyList<string> dns, CancellationToken ct) => ThroughAdapterAsync(n => n.Name.Equals(tunnelAlias, StringComparison.OrdinalIgnoreCase), dns, null, ct);
    internal static Task<bool> ThroughLinkAsync(CancellationToken ct) => ThroughAdapterAsync(
        n => n.Name.Equals(LinkInterfaceName, StringComparison.OrdinalIgnoreCase) && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(IPAddress.Parse("172.19.0.1"))),
        new[] { "1.1.1.1" }, IPAddress.Parse("172.19.0.1"), ct);
    private static async Task<bool> ThroughAdapterAsync(Func<NetworkInterface, bool> matches, IReadOnlyList<string> dns, IPAddress? expectedSource, CancellationToken ct)
    {
        var p = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => matches(n) && n.OperationalStatus == OperationalStatus.Up)?.GetIPProperties();
        var source = p?.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork && (expectedSource == null || a.Address.Equals(expectedSource)))?.Address;
        var index = p?.GetIPv4Properties()?.Index;
        // Fails when no Up adapter matches, the adapter lacks a suitable IPv4 address or a
        // positive interface index, or the host is not Windows.
        if (source == null || index is null or <= 0 || !OperatingSystem.IsWindows()) return false;
        if (expectedSource == null && !p!.DnsAddresses.Any(a => dns.Contains(a.ToString()))) return false;
        IPAddress? resolver = null; IReadOnlyList<IPAddress> controlAnswers = Array.Empty<IPAddress>();
        // Only the first two dns entries are tried, in order, and entries that are unparsable or
        // not IPv4 are skipped. The first entry whose answer includes a control address becomes
        // the resolver for every later lookup.
        foreach (var value in dns.Take(2))
        {
            if (IPAddress.TryParse(value, out var candidate) && candidate.AddressFamily == AddressFamily.InterNetwork)
            {
                var answers = await ResolveAsync("one.one.one.one", candidate, source, index.Value, ct).ConfigureAwait(false);
                if (answers.Any(a => a.Equals(IPAddress.Parse("1.1.1.1")) || a.Equals(IPAddress.Parse("1.0.0.1")))) { resolver = candidate; controlAnswers = answers; break; }
            }
        }
        if (resolver == null) return false;
        return await ConfirmDnsAndDataAsync(controlAnswers, httpsCt => ThroughConnectorAsync(async (context, token) =>
        {
            IReadOnlyList<IPAddress> addresses = IPAddress.TryParse(context.DnsEndPoint.Host, out var host)
            ? new[] { host }
            : await ResolveAsync(context.DnsEndPoint.Host, resolver, source, index.Value, token).ConfigureAwait(false);
            foreach (var address in addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork))
            {
                var socket = NewBoundSocket(SocketType.Stream, ProtocolType.Tcp, source, index.Value);
                // Each address is tried in turn: a failed connect disposes its socket and moves
                // on, and a connected socket is handed to the NetworkStream, which owns it.
                try { await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), token).ConfigureAwait(false); return new NetworkStream(socket, true); }
                catch { socket.Dispose(); }
                token.ThrowIfCancellationRequested();
            }
            // Reached when no IPv4 address connects; the exception surfaces from the HTTP send and
            // fails that probe URL.
            throw new IOException("No verified tunnel path");
        }, httpsCt), ct).ConfigureAwait(false);
    }
    internal static Task<bool> ConfirmDnsAndDataAsync(IReadOnlyList<IPAddress> controlAnswers, Func<CancellationToken, Task<bool>> checkHttps, CancellationToken ct) =>
        ct.IsCancellationRequested || !controlAnswers.Any(a => a.Equals(IPAddress.Parse("1.1.1.1")) || a.Equals(IPAddress.Parse("1.0.0.1"))) ? Task.FromResult(false) : checkHttps(ct);
    /// <summary>
    /// Sets an IP-level option to the interface index in network byte order, then binds to the
    /// adapter's address with an ephemeral port; on failure the socket is disposed before
    /// rethrowing.
    /// </summary>
    private static Socket NewBoundSocket(SocketType type, ProtocolType protocol, IPAddress source, int index)
    { var s = new Socket(AddressFamily.InterNetwork, type, protocol); try { s.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)31, IPAddress.HostToNetworkOrder(index)); s.Bind(new IPEndPoint(source, 0)); return s; } catch { s.Dispose(); throw; } }
    private static async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, IPAddress resolver, IPAddress source, int index, CancellationToken ct)
    {
        try
        {
            // Each lookup gets at most 1500 ms within the caller's token; a timeout, a socket
            // error or a bad reply all return an empty list.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMilliseconds(1500));
            using var socket = NewBoundSocket(SocketType.Dgram, ProtocolType.Udp, source, index);
            await socket.ConnectAsync(new IPEndPoint(resolver, 53), timeout.Token).ConfigureAwait(false);
            var query = TunnelDnsQuery.Build(host);
            await socket.SendAsync(query, SocketFlags.None, timeout.Token).ConfigureAwait(false);
            // Only the first datagram is read, and Parse rejects it unless its ID matches the
            // query.
            var buffer = new byte[4096]; var n = await socket.ReceiveAsync(buffer, SocketFlags.None, timeout.Token).ConfigureAwait(false);
            return TunnelDnsQuery.Parse(query, buffer[..n]);
        }
        catch { return Array.Empty<IPAddress>(); }
    }
    private static async Task<bool> ThroughConnectorAsync(Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> connect, CancellationToken ct)
    {
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = connect,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            PooledConnectionLifetime = TimeSpan.Zero
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
        return await CheckKnownAnswersAsync(async (uri, token) =>
        {
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            requestTimeout.CancelAfter(TimeSpan.FromSeconds(4));
            var requestToken = requestTimeout.Token;
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestToken).ConfigureAwait(false);
            // An oversized body becomes Reply(0, ""), which fails both the 204 check and the 200
            // trace check.
            if (response.Content.Headers.ContentLength is > MaximumBody) return new Reply(0, "");
            using var stream = await response.Content.ReadAsStreamAsync(requestToken).ConfigureAwait(false);
            // The buffer is one byte larger than the cap, so a body of 8193 bytes fills it and is
            // caught as too long.
            var buffer = new byte[MaximumBody + 1]; var length = 0; int n;
            while (length < buffer.Length && (n = await stream.ReadAsync(buffer.AsMemory(length), requestToken).ConfigureAwait(false)) != 0) length += n;
            return length > MaximumBody ? new Reply(0, "") : new Reply((int)response.StatusCode, Encoding.UTF8.GetString(buffer, 0, length));
        }, ct).ConfigureAwait(false);
    }
    internal static async Task<bool> CheckKnownAnswersAsync(Func<Uri, CancellationToken, Task<Reply>> send, CancellationToken ct)
    {
        // Passes on status 204 with an empty body. Cancellation of ct returns false, while any
        // other failure falls through to the trace request.
        try { var empty = await send(new Uri("https://www.gstatic.com/generate_204"), ct).ConfigureAwait(false); if (empty.Status == 204 && empty.Body.Length == 0) return true; } catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; } catch { }
        if (ct.IsCancellationRequested) return false;
        try
        {
            var trace = await send(new Uri("https://1.1.1.1/cdn-cgi/trace"), ct).ConfigureAwait(false);
            if (trace.Status != 200) return false;
            var lines = trace.Body.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            return lines.Contains("h=1.1.1.1") && lines.Any(l => l.StartsWith("ip=", StringComparison.Ordinal) && IPAddress.TryParse(l[3..], out _)) && lines.Any(l => l.StartsWith("colo=", StringComparison.Ordinal) && l.Length > 5);
        }
        catch { return false; }
    }
    internal sealed record Reply(int Status, string Body);
}
