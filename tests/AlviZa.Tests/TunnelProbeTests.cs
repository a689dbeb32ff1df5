using System.Net;
using AlviZa.Service.Vpn;

namespace AlviZa.Tests;

public class TunnelProbeTests
{
    private static byte[] Name(params string[] labels) =>
        labels.SelectMany(l => new[] { (byte)l.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(l))).Append((byte)0).ToArray();

    /// <summary>one.one.one.one → CNAME edge.example.net → A 1.1.1.1, plus an unrelated A record.</summary>
    private static byte[] Response(byte[] query)
    {
        var question = query[12..];
        var cnameTarget = Name("edge", "example", "net");
        var r = new List<byte>();
        r.AddRange(new byte[] { query[0], query[1], 0x81, 0x80, 0, 1, 0, 3, 0, 0, 0, 0 });
        r.AddRange(question);
        r.AddRange(new byte[] { 0xC0, 12, 0, 5, 0, 1, 0, 0, 0, 60, 0, (byte)cnameTarget.Length });
        int targetAt = r.Count;
        r.AddRange(cnameTarget);
        r.AddRange(new byte[] { 0xC0, (byte)targetAt, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 1, 1, 1, 1 });
        r.AddRange(Name("other", "example"));
        r.AddRange(new byte[] { 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 9, 9, 9, 9 });
        return r.ToArray();
    }

    [Fact]
    public void DnsQuery_parses_A_record_through_CNAME_chain()
    {
        var query = TunnelDnsQuery.Build("one.one.one.one");
        Assert.Equal(new[] { IPAddress.Parse("1.1.1.1") }, TunnelDnsQuery.Parse(query, Response(query)));
    }

    [Fact]
    public void DnsQuery_rejects_response_with_other_id()
    {
        var query = TunnelDnsQuery.Build("one.one.one.one");
        var response = Response(query);
        response[0] ^= 0xFF;
        Assert.Empty(TunnelDnsQuery.Parse(query, response));
    }

    [Theory]
    [InlineData("1.1.1.1", true, true)]
    [InlineData("1.0.0.1", false, false)]
    [InlineData("203.0.113.1", true, false)] // a resolver that lies about the control name
    public async Task ConfirmDnsAndData_needs_control_answer_then_https(string answer, bool https, bool expected)
    {
        bool httpsCalled = false;
        var ok = await TunnelDataProbe.ConfirmDnsAndDataAsync(new[] { IPAddress.Parse(answer) },
            _ => { httpsCalled = true; return Task.FromResult(https); }, CancellationToken.None);
        Assert.Equal(expected, ok);
        Assert.Equal(answer != "203.0.113.1", httpsCalled);
    }

    private const string Trace = "fl=1\nh=1.1.1.1\nip=198.51.100.7\nts=1\ncolo=FRA\n";

    [Theory]
    [InlineData(204, "", -1, "", true)]
    [InlineData(200, "<html>portal</html>", 200, Trace, true)]   // 204 rewritten: the trace decides
    [InlineData(-1, "", 200, Trace, true)]
    [InlineData(204, "x", 200, "h=portal.local\nip=198.51.100.7\ncolo=FRA", false)]
    [InlineData(-1, "", 200, "h=1.1.1.1\nip=not-an-ip\ncolo=FRA", false)]
    [InlineData(-1, "", 302, Trace, false)]
    public async Task CheckKnownAnswers_accepts_only_the_known_replies(int status204, string body204, int traceStatus, string traceBody, bool expected)
    {
        Task<TunnelDataProbe.Reply> Send(Uri uri, CancellationToken _)
        {
            var (status, body) = uri.Host == "1.1.1.1" ? (traceStatus, traceBody) : (status204, body204);
            return status < 0 ? throw new HttpRequestException("no route") : Task.FromResult(new TunnelDataProbe.Reply(status, body));
        }
        Assert.Equal(expected, await TunnelDataProbe.CheckKnownAnswersAsync(Send, CancellationToken.None));
    }
}
