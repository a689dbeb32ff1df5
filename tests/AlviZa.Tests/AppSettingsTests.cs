using AlviZa.Services;
using AlviZa.ViewModels;

namespace AlviZa.Tests;

[Collection("AppFiles")]
public class AppSettingsTests
{
    public AppSettingsTests() => _ = StubApi.Server; // the key API stand-in and the temp data folder

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ConnectOnLaunch_connects_with_the_kept_key_unless_the_key_api_refuses_it(bool apiReachable)
    {
        SessionStore.Save(new StoredSession
        {
            Token = "test-token",
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
            Servers = [new StoredServer { Host = "127.0.0.2", Label = "127.0.0.2", Config = "[Interface]\n" }],
        });
        FeatureFlags.ConnectOnLaunch = true;
        // The stand-in refuses every token; with the key API out of reach the kept key stays active.
        if (!apiReachable) Environment.SetEnvironmentVariable("ALVIZA_API_URL", "http://127.0.0.1:9");
        try
        {
            // No service on this pipe: the launch connect ends in manager_unavailable.
            var vm = new MainViewModel { PipeName = "AlviZaTest-" + Guid.NewGuid().ToString("N") };

            await vm.StartAsync();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!apiReachable && vm.ConnectPhase != ConnectPhase.Error && DateTime.UtcNow < deadline)
                await Task.Delay(50);

            if (apiReachable)
            {
                Assert.Equal((Route.Activation, ConnectPhase.Disconnected), (vm.Route, vm.ConnectPhase));
                return;
            }
            Assert.Equal(ConnectPhase.Error, vm.ConnectPhase);
            Assert.Contains("manager_unavailable", vm.ConnectMessage);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ALVIZA_API_URL", StubApi.Url);
            FeatureFlags.ConnectOnLaunch = false;
            SessionStore.Clear();
        }
    }

    [Fact]
    public void Theme_choices_survive_a_reload()
    {
        var kept = SettingsStore.Load();
        try
        {
            SettingsStore.Save(new AppSettings { IsLight = true, AccentKey = "teal", Skin = "Glass", ConnectLayout = "Bottom" });

            var loaded = SettingsStore.Load();

            Assert.Equal((true, "teal", "Glass", "Bottom"),
                (loaded.IsLight, loaded.AccentKey, loaded.Skin, loaded.ConnectLayout));
        }
        finally { SettingsStore.Save(kept); }
    }
}
