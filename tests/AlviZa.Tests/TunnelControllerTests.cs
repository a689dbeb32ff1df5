using AlviZa.Service.Vpn;

namespace AlviZa.Tests;

public class TunnelControllerTests
{
    private const string Config =
        "[Interface]\nPrivateKey = cHJpdmF0ZQ==\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1\n" +
        "[Peer]\nPublicKey = cHVibGlj\nAllowedIPs = 0.0.0.0/0\nEndpoint = 203.0.113.9:51820\n";

    [Fact]
    public void Connect_rejects_an_invalid_config_before_touching_the_tunnel()
    {
        var controller = new TunnelController();

        var response = controller.Connect(Config + "PostUp = calc.exe\n");

        Assert.False(response.Ok);
        Assert.Equal("error", response.State);
        Assert.StartsWith("invalid_config: ", response.Error);
        Assert.Equal("disconnected", controller.Status().State);
    }

    [Fact]
    public void Connect_that_cannot_start_the_tunnel_answers_start_failed_and_removes_the_config()
    {
        if (OperatingSystem.IsWindows()) return; // there it would install a real tunnel service
        var controller = new TunnelController();

        var response = controller.Connect(Config);

        Assert.Equal("error", response.State);
        Assert.StartsWith("start_failed: ", response.Error);
        Assert.False(File.Exists(SecureConf.ConfPath));
        Assert.Equal("disconnected", controller.Status().State);
    }
}
