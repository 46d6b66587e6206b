// Co-op rules, through coopTick's own handling of one room entry (its local function play) and the
// wheel's pick. The game stand-in has no network room, so the fields the room would set are set here.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace VelleLix.Tests;

public class CoopTests
{
    const string Cam = "1,1.6,2,0,0,1";

    /// <summary>coopTick's play: one entry, a request from a guest on the host or the host's action on a guest.</summary>
    static void play(string entry, bool request) =>
        typeof(GameBridge).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(m => m.Name.StartsWith("<coopTick>g__play|"))
            .Invoke(null, new object[] { JsonDocument.Parse(entry).RootElement.Clone(), request });

    static string catalog(string json)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Bridge.Root, "coop")).FullName;
        File.WriteAllText(Path.Combine(dir, "supermarket-actions.json"), json);
        return dir;
    }

    [Fact]
    public void Replay_AGuestsSharedRequest_RunsAtItsCamera_AndGoesOutUnderItsOwnIdAndOrigin_WithThePick()
    {
        Bridge.Load();
        string was = GameBridge.g_dir;
        GameBridge.g_dir = catalog("""{"actions":{"up":{"builtin":"level","arg":1},"spin":{"builtin":"wheel","arg":{"fields":[{"key":"up","label":"Up","action":"up"}]}}}}""");
        var outList = (List<JsonElement>)Bridge.Get("g_coopOut");
        outList.Clear();
        Bridge.Set("g_coopRoleNow", 1);
        Bridge.Set("g_coopRoomSynced", true);
        try
        {
            play($$"""{"id":"2-0badf00d","a":"spin","c":1,"o":2,"n":"Mia","cam":"{{Cam}}"}""", true);
            var e = Assert.Single(outList);
            Assert.Equal("2-0badf00d", e.GetProperty("id").GetString());
            Assert.Equal(2, e.GetProperty("o").GetInt32());
            Assert.Equal(Cam, e.GetProperty("cam").GetString());
            Assert.Equal("up", e.GetProperty("wp").GetString());
            Assert.False((bool)Bridge.Get("g_coopReplay"));
            Assert.Equal("third", GameBridge.g_coopCam);
        }
        finally
        {
            GameBridge.g_dir = was; outList.Clear();
            Bridge.Set("g_coopRoleNow", 0); Bridge.Set("g_coopRoomSynced", false);
        }
    }

    [Fact]
    public void Wheel_OnAGuest_ThePickRunsAsEffectsOnly_AfterPlayHasPutTheModeBack()
    {
        Bridge.Load();
        string was = GameBridge.g_dir;
        GameBridge.g_dir = catalog("""{"actions":{"up":{"builtin":"level","arg":1}}}""");
        var won = JsonDocument.Parse("""{"key":"up","label":"Up","action":"up"}""").RootElement;
        try
        {
            GameBridge.g_fxOnly = false;
            long mark = Bridge.Mark();
            Bridge.Call("wheelRunPick", won, "Mia", "", true, Cam);
            Assert.DoesNotContain("StoreLevelManager", Bridge.Since(mark));
            Assert.False(GameBridge.g_fxOnly);
            // The host's own wheel: the pick reaches the game.
            Bridge.Call("wheelRunPick", won, "Mia", "", false, Cam);
            Assert.Contains("call StoreLevelManager.get_IsLastLevel: StoreLevelManager not found", Bridge.Since(mark));
        }
        finally { GameBridge.g_dir = was; }
    }

    [Fact]
    public void Guest_LabelsTheHostsCustomBox_FromThePublishedAction()
    {
        Bridge.Load();
        string was = GameBridge.g_dir;
        GameBridge.g_dir = catalog("""{"actions":{"cbox":{"builtin":"custom_box","arg":"{name}"}}}""");
        Bridge.Set("g_coopRoleNow", 2);
        Bridge.Set("g_coopRoomSynced", true);
        long mark = Bridge.Mark();
        try
        {
            play("""{"id":"1-00c0ffee","a":"cbox","c":1,"o":1,"n":"Mia","bv":1007,"bn":"Mia"}""", false);
            // The stand-in has no network: the box is looked for while the tries last.
            Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains("coop: box 1007 not found to label")));
        }
        finally { GameBridge.g_dir = was; Bridge.Set("g_coopRoleNow", 0); Bridge.Set("g_coopRoomSynced", false); }
    }
}
