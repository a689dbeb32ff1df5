using AlviZa.Service.Vpn;

namespace AlviZa.Tests;

public class ServicePlumbingTests
{
    private static readonly DateTime Now = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly long NowSec = new DateTimeOffset(Now).ToUnixTimeSeconds();

    [Fact]
    public void UapiReply_TwoPeers_SumsCountersAndAgesNewestHandshake()
    {
        var reply =
            "private_key=aa\nlisten_port=51820\n" +
            $"public_key=bb\nlast_handshake_time_sec={NowSec - 100}\nlast_handshake_time_nsec=0\nrx_bytes=1000\ntx_bytes=200\n" +
            $"public_key=cc\nlast_handshake_time_sec={NowSec - 7}\nlast_handshake_time_nsec=500000000\nrx_bytes=24\ntx_bytes=3\n" +
            "errno=0\n";

        var stats = TunnelUapi.Parse(reply, Now);

        Assert.Equal(new TunnelStats(true, 1024, 203, 6), stats);
    }

    [Fact]
    public void UapiReply_NoHandshake_ReportsNoneWithAgeMinusOne()
    {
        var stats = TunnelUapi.Parse("public_key=bb\nlast_handshake_time_sec=0\nlast_handshake_time_nsec=0\nrx_bytes=0\ntx_bytes=92\nerrno=0\n", Now);

        Assert.Equal(new TunnelStats(false, 0, 92, -1), stats);
    }

    [Fact]
    public void UapiReply_NonZeroErrno_IsNull()
    {
        Assert.Null(TunnelUapi.Parse($"public_key=bb\nlast_handshake_time_sec={NowSec}\nrx_bytes=5\nerrno=2\n", Now));
    }

    private const string Conf = "[Interface]\nPrivateKey = x\nAddress = 10.8.0.2/32\nDNS = 10.8.0.1, 2001:db8::53, corp.example # resolvers\n\n[Peer]\nPublicKey = y\nAllowedIPs = 0.0.0.0/0, ::/0\n";

    [Theory]
    [InlineData("Endpoint = 203.0.113.5:51820", "203.0.113.5")]
    [InlineData("endpoint=[2001:db8::1]:443", "2001:db8::1")]
    [InlineData("Endpoint = vpn.example.com:51820", "vpn.example.com")]
    [InlineData("", null)]
    public void ParseEndpointHost_TakesHostOfPeerEndpoint(string endpointLine, string? host)
    {
        Assert.Equal(host, EndpointBypass.ParseEndpointHost(Conf + endpointLine + "\n"));
    }

    [Fact]
    public void ParseDns_ReadsInterfaceDnsIpLiteralsSplitByFamily()
    {
        var (servers, v4, v6) = DnsPin.ParseDns(Conf + "DNS = 9.9.9.9\n");

        Assert.Equal(new[] { "10.8.0.1", "2001:db8::53" }, servers);
        Assert.Equal(new[] { "10.8.0.1" }, v4);
        Assert.Equal(new[] { "2001:db8::53" }, v6);
    }
}
