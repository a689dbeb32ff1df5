using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlviZa.Builder;
using AlviZa.Service.Vpn;
using AlviZa.Services;
using AlviZa.ViewModels;

namespace AlviZa.Tests;

[Collection("AppFiles")]
public class AppConnectTests
{
    /// <summary>
    /// Touching StubApi.Server runs its static constructor, which sets the API URL and data folder
    /// before any view model reads them.
    /// </summary>
    public AppConnectTests() => _ = StubApi.Server; // the key API stand-in and the temp data folder

    private static string Config(string endpoint) =>
        "[Interface]\nPrivateKey = cHJpdmF0ZQ==\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1\nMTU = 1420\n" +
        $"[Peer]\nPublicKey = cHVibGlj\nAllowedIPs = 0.0.0.0/0\nEndpoint = {endpoint}:51820\n";

    private static MainViewModel WithCatalog(string pipeName, params (string Host, string Config)[] servers)
    {
        // A 30-day expiry so RestoreSession accepts the saved session.
        SessionStore.Save(new StoredSession
        {
            Token = "test-token",
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
            Servers = servers.Select(s => new StoredServer { Host = s.Host, Label = s.Host, Config = s.Config }).ToList(),
        });
        var vm = new MainViewModel { PipeName = pipeName };
        Assert.True(vm.RestoreSession());
        return vm;
    }

    [Theory]
    [InlineData(true, "invalid_config: ")]
    [InlineData(false, "manager_unavailable")]
    public async Task Failed_connect_ends_in_error_with_the_service_reason(bool serviceRunning, string reason)
    {
        // A fresh pipe name per test, so runs never reach another test's listener.
        var pipeName = "AlviZaTest-" + Guid.NewGuid().ToString("N");
        // Without a host no pipe server listens, which the app reports as manager_unavailable.
        var host = serviceRunning ? new ServiceHost(new TunnelController(), pipeName) : null;
        host?.Start();
        try
        {
            // The service rejects this config as invalid_config.
            var vm = WithCatalog(pipeName, ("127.0.0.2", "[Interface]\nPostUp = calc.exe\n"));

            await vm.ConnectAsync();

            Assert.Equal(ConnectPhase.Error, vm.ConnectPhase);
            Assert.Contains(reason, vm.ConnectMessage);
            Assert.False(vm.IsConnected);
        }
        finally { host?.Stop(); }
    }

    [Fact]
    public async Task Selected_server_is_tried_first_with_the_builder_parameters_in_its_config()
    {
        // A pipe listener that records each request line and answers a failover-able failure.
        var pipeName = "AlviZaTest-" + Guid.NewGuid().ToString("N");
        var requests = new List<JsonElement>();
        using var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // One instance at a time; each stream accepts one connection, so a new one is made
                // per request.
                await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Cancelling in finally ends the loop with OperationCanceledException, which the
                // discarded task absorbs.
                await pipe.WaitForConnectionAsync(stop.Token);
                using var reader = new StreamReader(pipe, leaveOpen: true);
                requests.Add(JsonDocument.Parse(await reader.ReadLineAsync() ?? "{}").RootElement.Clone());
                // Each reply allows failover, so both servers are tried and two connect requests
                // are seen.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(
                    """{"Ok":false,"State":"error","Error":"tunnel_unreachable","CanFailover":true}""" + "\n"));
            }
        });
        // The advanced parameters are stored globally; the finally block resets them for other
        // tests.
        ConnectBuilderStore.SetAdvanced(new AdvancedParams(Mtu: 1300, KeepaliveSeconds: 20, Dns: DnsChoice.QUAD9));
        try
        {
            var vm = WithCatalog(pipeName, ("127.0.0.2", Config("127.0.0.2")), ("127.0.0.3", Config("127.0.0.3")));
            vm.SelectedServer = vm.Servers[1];

            await vm.ConnectAsync();

            var configs = requests.Where(r => r.GetProperty("Cmd").GetString() == "connect")
                .Select(r => r.GetProperty("Config").GetString()!).ToList();
            Assert.Equal(2, configs.Count);
            Assert.Contains("Endpoint = 127.0.0.3:51820", configs[0]);
            Assert.Contains("Endpoint = 127.0.0.2:51820", configs[1]);
            Assert.Contains("MTU = 1300", configs[0]);
            Assert.Contains("DNS = 9.9.9.9, 149.112.112.112", configs[0]);
            Assert.Contains("PersistentKeepalive = 20", configs[0]);
            Assert.DoesNotContain("1420", configs[0]);
            Assert.DoesNotContain("1.1.1.1", configs[0]);
            Assert.Null(ConfGuard.Validate(configs[0]));
            Assert.Equal(ConnectPhase.Error, vm.ConnectPhase);
        }
        finally
        {
            stop.Cancel();
            ConnectBuilderStore.Reset();
        }
    }
}
