using System.IO.Pipes;
using System.Text.Json;
using AlviZa.Service.Vpn;

namespace AlviZa.Tests;

public class ServiceHostTests
{
    [Fact]
    public async Task Connect_with_rejected_config_answers_invalid_config_through_the_pipe()
    {
        var pipeName = "AlviZaTest-" + Guid.NewGuid().ToString("N");
        var host = new ServiceHost(new TunnelController(), pipeName);
        host.Start();
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(5000);
            using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(client, leaveOpen: true);
            var request = new IpcRequest { Cmd = "connect", Config = "[Interface]\nPostUp = calc.exe\n" };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            var response = JsonSerializer.Deserialize<IpcResponse>(await reader.ReadLineAsync() ?? "")!;

            Assert.False(response.Ok);
            Assert.Equal("error", response.State);
            Assert.StartsWith("invalid_config: ", response.Error);
        }
        finally { host.Stop(); }
    }
}
