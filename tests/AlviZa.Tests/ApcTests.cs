using AlviZa.Service.Vpn.Apc;
using AlviZa.Service.Vpn.Apc.Executors;

namespace AlviZa.Tests;

public class ApcGovernorTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(true, 0L, false, "AscendCloak")]                   // throttled, nothing back → ascend the cloak
    [InlineData(false, 50_000L, false, "healthy")]                 // data flowing both ways
    [InlineData(true, 0L, true, "budget_exhausted:Adaptation")]    // the adaptation lane already spent
    public void Decide_ThroughClassifierAndStrategist(bool throttled, long rxDelta, bool laneSpent, string expected)
    {
        // Only rxDelta and throttled vary between cases; every other argument is fixed.
        var frame = SignalSource.BuildFrame(T0, true, false, true, 5, 1_000_000, 1_000_000, rxDelta, 20_000,
            true, throttled, null, null, "fp", false, false, false, false, true);
        var gate = new SafetyGate();
        // Spent 10 s before T0, inside the 90 s spacing, so the gate refuses the adaptation move.
        if (laneSpent) gate.TryConsume(SafetyLane.Adaptation, T0.AddSeconds(-10));
        var ctx = new StrategistContext { HeavyArmed = true };

        var d = ApcGovernor.Decide(frame, new ApcKnowledge(), gate, SwitchCaps.Default, DateOnly.FromDateTime(T0), T0, ctx);

        // One expected column covers both outcomes: the move name when it would move, else the
        // reason.
        Assert.Equal(expected, d.WouldMove ? d.Move.ToString() : d.Reason);
    }
}

public class SafetyGateTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Adaptation_Spaces90s_AndCaps3Per15Min()
    {
        var gate = new SafetyGate();
        Assert.NotNull(gate.TryConsume(SafetyLane.Adaptation, T0));
        // Grants at 0, 91 and 182 s are each at least 90 s apart.
        Assert.Null(gate.TryConsume(SafetyLane.Adaptation, T0.AddSeconds(60)));    // inside 90 s
        Assert.NotNull(gate.TryConsume(SafetyLane.Adaptation, T0.AddSeconds(91)));
        Assert.NotNull(gate.TryConsume(SafetyLane.Adaptation, T0.AddSeconds(182)));
        // 300 s is 118 s after the last grant, so only the three-in-window cap refuses it.
        Assert.Null(gate.TryConsume(SafetyLane.Adaptation, T0.AddSeconds(300)));   // 4th inside 15 min
        // 901 s puts the grant at 0 just over 15 minutes back.
        Assert.NotNull(gate.TryConsume(SafetyLane.Adaptation, T0.AddSeconds(901))); // first aged out
    }

    [Fact]
    public void Recovery_BacksOffDoubling_AndResets()
    {
        var gate = new SafetyGate();
        Assert.NotNull(gate.TryConsume(SafetyLane.Recovery, T0));
        // The first wait is 5 s.
        Assert.False(gate.CanConsume(SafetyLane.Recovery, T0.AddSeconds(4)));
        Assert.NotNull(gate.TryConsume(SafetyLane.Recovery, T0.AddSeconds(5)));
        // After the second grant at 5 s the wait doubles, so 5 + 10 = 15 s.
        Assert.False(gate.CanConsume(SafetyLane.Recovery, T0.AddSeconds(14)));      // now 10 s
        Assert.True(gate.CanConsume(SafetyLane.Recovery, T0.AddSeconds(15)));
        gate.ResetRecovery();
        // Only 1 s after the last grant, so the reset clears the wait entirely.
        Assert.True(gate.CanConsume(SafetyLane.Recovery, T0.AddSeconds(6)));
    }
}

public class ApcKnowledgeTests
{
    private static readonly DateOnly Day0 = new(2025, 1, 1);

    [Fact]
    public void Bias_ReordersThePlan_NeverAdds_WithAgedScore()
    {
        var kb = new ApcKnowledge();
        kb.RecordOutcome("net", FingerprintStrength.Strong, RestrictionClass.THROTTLED_SHAPED, Move.SwitchServer, true, Day0);
        kb.RecordOutcome("net", FingerprintStrength.Strong, RestrictionClass.DNS_TAMPER, Move.Reup, true, Day0);
        var caps = new StrategistContext { HeavyArmed = true, MultipleServersAvailable = true };

        // One success scored exactly one half-life later halves to Alpha / 2.
        var (move, score) = kb.Bias("net", RestrictionClass.THROTTLED_SHAPED, Day0.AddDays(ApcScoring.HalfLifeDays));
        Assert.Equal(ApcScoring.Alpha / 2, score, 3);                              // half after the half-life
        caps.KbWinningMove = move; caps.KbEffectiveScore = score;
        // With the bias applied, SwitchServer leads the THROTTLED_SHAPED plan.
        Assert.Equal([Move.SwitchServer, Move.AscendCloak], Strategist.Plan(RestrictionClass.THROTTLED_SHAPED, caps).Moves);

        (caps.KbWinningMove, caps.KbEffectiveScore) = kb.Bias("net", RestrictionClass.DNS_TAMPER, Day0);
        // Reup is not in the DNS_TAMPER plan, so the winning move changes no order and adds
        // nothing.
        Assert.Equal([Move.TuneDnsPin], Strategist.Plan(RestrictionClass.DNS_TAMPER, caps).Moves); // Reup not added
    }

    [Fact]
    public void Prune_DropsOldEntries_KeepsFreshOnes()
    {
        var kb = new ApcKnowledge();
        kb.RecordOutcome("old", FingerprintStrength.Strong, RestrictionClass.THROTTLED_SHAPED, Move.AscendCloak, true, Day0);
        kb.RecordOutcome("new", FingerprintStrength.Strong, RestrictionClass.THROTTLED_SHAPED, Move.AscendCloak, true, Day0.AddDays(40));

        // At day 45 the 45-day-old entry goes and the 5-day-old one stays.
        kb.Prune(Day0.AddDays(45));

        Assert.Equal(["new"], kb.Snapshot().Select(r => r.FingerprintKey));
    }
}

public class SwapExecutorTests
{
    /// <summary>
    /// Records each call in order; PromoteStaged always succeeds here.
    /// </summary>
    private sealed class FakeHost(string? rejection, bool bypassOk = true) : ISwapHost
    {
        public List<string> Calls { get; } = [];
        public void WriteConf(string config) => Calls.Add("WriteConf:" + config);
        public void InstallAndStart() => Calls.Add("InstallAndStart");
        public void StartDnsPin(string config) => Calls.Add("StartDnsPin:" + config);
        public void StartEndpointBypass(string config) => Calls.Add("StartEndpointBypass:" + config);
        public void StartKillSwitch(string config) => Calls.Add("StartKillSwitch:" + config);
        public string? ValidateCandidate(string candidateConfig, string baseConfig, bool isHeavyAscent) { Calls.Add("Validate"); return rejection; }
        public void WriteStaged(string candidateConfig) => Calls.Add("WriteStaged");
        public bool PromoteStaged() { Calls.Add("PromoteStaged"); return true; }
        public void DeleteStaged() => Calls.Add("DeleteStaged");
        public bool AddBypass(string config) { Calls.Add("AddBypass"); return bypassOk; }
    }

    private static readonly MoveContext Ctx = new("cand", "prev", "base", false, true, 1, "AscendCloak", SafetyLane.Adaptation);

    [Fact]
    public void PrepareAndInstall_RejectedCandidate_InstallsNothing()
    {
        var host = new FakeHost("bad key");
        Assert.False(new SwapExecutor(host).PrepareAndInstall(Ctx));
        // A rejected candidate is neither staged nor installed.
        Assert.Equal(["Validate"], host.Calls);
    }

    [Fact]
    public void PrepareAndInstall_BypassFails_DeletesStaged_InstallsNothing()
    {
        var host = new FakeHost(null, bypassOk: false);
        Assert.False(new SwapExecutor(host).PrepareAndInstall(Ctx));
        // A failed bypass removes the staged file and never promotes or installs.
        Assert.Equal(["Validate", "WriteStaged", "AddBypass", "DeleteStaged"], host.Calls);
    }

    [Fact]
    public void Revert_RewritesPrevious_Installs_Repins_DeletesStaged()
    {
        var host = new FakeHost(null);
        new SwapExecutor(host).Revert(Ctx);
        Assert.Equal(["WriteConf:prev", "InstallAndStart", "StartDnsPin:prev", "StartEndpointBypass:prev",
            "StartKillSwitch:prev", "DeleteStaged"], host.Calls);
    }
}
