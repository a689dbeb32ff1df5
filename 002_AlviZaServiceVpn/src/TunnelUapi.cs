using System.IO.Pipes;
using System.Text;

namespace AlviZa.Service.Vpn;

/// <summary>
/// Reads the running tunnel's counters over its UAPI named pipe
/// (<c>\\.\pipe\ProtectedPrefix\Administrators\AmneziaWG\&lt;name&gt;</c>): "get=1", then key=value lines up to a blank line.
/// </summary>
internal static class TunnelUapi
{
    private const int ConnectTimeoutMs = 1000;
    private const int ReplyTimeoutMs = 2000;

    /// <summary>The tunnel's stats, or null when the pipe is absent, times out or answers an error.</summary>
    public static TunnelStats? Query(string name) =>
        QueryAsync(name, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc cref="Query"/>
    public static async Task<TunnelStats?> QueryAsync(string name, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ConnectTimeoutMs + ReplyTimeoutMs);
            using var pipe = new NamedPipeClientStream(".", $@"ProtectedPrefix\Administrators\AmneziaWG\{name}",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs, timeout.Token).ConfigureAwait(false);
            await pipe.WriteAsync(Encoding.ASCII.GetBytes("get=1\n\n"), timeout.Token).ConfigureAwait(false);
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var reply = new StringBuilder();
            string? line;
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false)))
                reply.Append(line).Append('\n');
            return Parse(reply.ToString(), DateTime.UtcNow);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a UAPI "get" reply: rx_bytes/tx_bytes summed over peers, the newest
    /// last_handshake_time (sec + nsec) as the handshake age in seconds (-1 when no peer has one).
    /// Null when the reply carries no errno or a non-zero errno.
    /// </summary>
    internal static TunnelStats? Parse(string reply, DateTime nowUtc)
    {
        long rx = 0, tx = 0, sec = 0, nsec = 0;
        DateTime? newest = null;
        bool sawErrno = false;

        void EndPeer()
        {
            if (sec != 0 || nsec != 0)
            {
                var at = DateTime.UnixEpoch.AddSeconds(sec).AddTicks(nsec / 100);
                if (newest == null || at > newest) newest = at;
            }
            sec = 0;
            nsec = 0;
        }

        foreach (var raw in reply.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq];
            var value = line[(eq + 1)..];
            long.TryParse(value, out var n);
            switch (key)
            {
                case "public_key": EndPeer(); break;
                case "rx_bytes": rx += n; break;
                case "tx_bytes": tx += n; break;
                case "last_handshake_time_sec": sec = n; break;
                case "last_handshake_time_nsec": nsec = n; break;
                case "errno":
                    if (value != "0") return null;
                    sawErrno = true;
                    break;
            }
        }
        EndPeer();
        if (!sawErrno) return null;

        long age = newest == null ? -1 : Math.Max(0L, (long)(nowUtc - newest.Value).TotalSeconds);
        return new TunnelStats(newest != null, rx, tx, age);
    }
}
