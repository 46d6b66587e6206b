// The bankruptcy's co-op reset: what it holds while it runs.
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace VelleLix.Tests;

public class ResetTests
{
    [Fact]
    public void CoopReset_HoldsActionsWhileItsPhaseIsSet_RunsThemOnceItEnds()
    {
        Bridge.Load();
        GameBridge.g_ready = true;
        long mark = Bridge.Mark();
        Bridge.Set("g_coopResetPhase", 1);
        using var msg = JsonDocument.Parse("""{"action":"unheard-of","count":1,"name":"Mia"}""");
        GameBridge.enqueueAction(msg.RootElement);
        Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains("bankrupt-mp: unheard-of held until the reset is done")));
        Assert.DoesNotContain("action unheard-of x1", Bridge.Since(mark));

        // The host's wait for the room runs out: the reset ends and what it held runs.
        var tracker = Bridge.New("SyncTracker", ("Session", Bridge.New("NetSession")));
        tracker.GetType().GetMethod("TimeOut", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tracker, null);
        Assert.Equal(0, Bridge.Get("g_coopResetPhase"));
        Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains("action unheard-of x1")));
        var log = Bridge.Since(mark);
        Assert.Contains("bankrupt-mp: the room did not settle in time", log);
        Assert.Contains("bankrupt-mp: 1 held action(s) run now", log);
    }
}
