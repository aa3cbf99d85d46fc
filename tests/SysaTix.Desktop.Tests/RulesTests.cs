using System.Reflection;
using SysaTix.Desktop.Services;

namespace SysaTix.Desktop.Tests;

public class RulesTests
{
    // Known tiers against each other are covered through MountEditDialog's gates (ViewTests).
    [Theory]
    [InlineData("pro", "PRO", true)]
    [InlineData("Gold", "Trial", true)]      // unknown tier ranks as Trial …
    [InlineData("Gold", "Basic", false)]     // … and no higher
    [InlineData("Premium", "Platinum", false)] // unknown requirement fails closed
    public void TierLadder(string have, string need, bool allowed) =>
        Assert.Equal(allowed, LicenseGate.TierAtLeast(have, need));

    [Fact]
    public void ProcessorMetricsWireTupleIsReassembledInOrder()
    {
        using var client = new EngineClient();
        var seen = new List<ProcessorMetricsDto>();
        client.ProcessorMetrics += seen.Add;
        var handle = typeof(EngineClient).GetMethod("HandleProcessorMetrics", BindingFlags.NonPublic | BindingFlags.Instance)!;
        object?[] wire = [1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f, 11f, true, false, false, true, 42, true];
        handle.Invoke(client, [wire]);
        handle.Invoke(client, [wire[..16]]); // older engine without isWarmingUp

        var m = seen[0];
        Assert.Equal((1f, 2f, 3f, 4f, 5f, 6f, 7f),
            (m.InL, m.InR, m.MomentaryLufs, m.ShortTermLufs, m.IntegratedLufs, m.GainReductionDb, m.AgcGainDb));
        Assert.Equal([8f, 9f, 10f, 11f], m.BandGr);
        Assert.Equal([true, false, false, true], m.BandGated);
        Assert.Equal(42, m.ClipsRepaired);
        Assert.True(m.IsWarmingUp);
        Assert.False(m.AgcGated);
        Assert.False(seen[1].IsWarmingUp);
    }

    [Fact]
    public async Task LauncherReportsEngineState()
    {
        var status = new List<string>();
        var result = await EngineLauncher.EnsureRunningAsync(new EngineClient(), status.Add);

        Assert.NotEmpty(status);
        // The engine tests may have an engine up on port 5100 at the same time.
        if (result.EngineUp) return;
        // Off Windows nothing is started: the notice names the service command.
        Assert.Equal(EngineLauncher.Outcome.Failed, result.Outcome);
        var (title, message) = EngineLauncher.Describe(result);
        Assert.Equal("Engine Not Running", title);
        Assert.Contains("systemctl start sysatix", message);
    }
}
