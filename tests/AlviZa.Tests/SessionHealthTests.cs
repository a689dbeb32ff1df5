using AlviZa.Service.Vpn;
using AlviZa.Service.Vpn.Apc;

namespace AlviZa.Tests;

public class SessionHealthTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task VerifiedSessionHealth_fails_when_no_proof_within_window()
    {
        var now = T0;
        var health = new VerifiedSessionHealth(() => now);
        health.Start();
        await health.TickAsync(_ => Task.FromResult(false));
        Assert.Equal("connecting", health.State);

        now += VerifiedSessionHealth.ProofWindow;
        await health.TickAsync(_ => Task.FromResult(true)); // too late
        Assert.Equal("error", health.State);
        Assert.True(health.Failed);

        health.Stop();
        Assert.Equal("disconnected", health.State);
        Assert.False(health.Failed);
    }

    [Fact]
    public async Task VerifiedSessionHealth_applies_a_proof_only_for_its_own_generation()
    {
        var health = new VerifiedSessionHealth(() => T0);
        health.Start();
        var gate = new TaskCompletionSource<bool>();
        var stale = health.TickAsync(_ => gate.Task);
        health.Invalidate();
        gate.SetResult(true);
        await stale;
        Assert.Equal("connecting", health.State);

        await health.TickAsync(_ => Task.FromResult(true));
        Assert.Equal("connected", health.State);
    }

    [Theory]
    [InlineData(50_000, 0, true)]      // blackhole: sending, nothing back
    [InlineData(50_000, 1_500, false)] // upload with ACKs coming back
    [InlineData(200, 0, false)]        // keepalive-only silence is no demand
    public void MaskHealthMonitor_throttled_only_on_sustained_demand_without_inbound(long tx, long rx, bool throttled)
    {
        var monitor = new MaskHealthMonitor();
        for (int i = 0; i < 4; i++) monitor.Record(tx, rx, T0.AddSeconds(5 * i));
        Assert.Equal(throttled, monitor.Assess(T0.AddSeconds(15)) == MaskHealthMonitor.Health.Throttled);
    }
}
