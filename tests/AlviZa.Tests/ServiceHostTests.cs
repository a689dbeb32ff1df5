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
            // Raw lines: the app links the same message types, so naming them here is ambiguous.
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { Cmd = "connect", Config = "[Interface]\nPostUp = calc.exe\n" }));
            using var response = JsonDocument.Parse(await reader.ReadLineAsync() ?? "");
            var root = response.RootElement;

            Assert.False(root.GetProperty("Ok").GetBoolean());
            Assert.Equal("error", root.GetProperty("State").GetString());
            Assert.StartsWith("invalid_config: ", root.GetProperty("Error").GetString());
        }
        finally { host.Stop(); }
    }
}
