// One test for each job that runs here, through the plug-in's own entry points.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP.Hook;
using Xunit;

namespace VelleLix.Tests;

public class JobTests
{
    [Fact]
    public void Start_TakesConfigFromEnvironmentAndFile_LogsToItsOwnFile_StartsStreamAndSender()
    {
        Bridge.Load();
        Assert.Equal("file-key", GameBridge.g_key);
        // The key comes from the file because EVRONIA_KEY is unset. The URL comes from the
        // environment.
        Assert.Equal(Bridge.Svc.Url, GameBridge.g_url); // the environment's, without its trailing slash
        Assert.Equal("shop", GameBridge.g_slug);
        Assert.True(GameBridge.g_localTest);
        Assert.Contains("vellelix 0.2.0 (windows), stream on, local test on", Bridge.Since(0));
        Assert.Contains("hook: on EventSystem.Update", Bridge.Since(0));
        Assert.True(Bridge.Until(() => Bridge.Since(0).Contains("local test sender on 127.0.0.1:47811")));
        // This is the first connection, which was made during Load.
        var stream = Bridge.Svc.Streams.First();
        Assert.Equal("Bearer file-key", stream.Headers["Authorization"]);
        Assert.Equal("/api/games/external/stream?game=shop", stream.Url.PathAndQuery);
    }

    /// <summary>
    /// Matches the native Update: the object, then the method record.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void UpdateFn(nint self, nint method);

    [Fact]
    public void Frame_ThroughTheDetour_BecomesReadyOnTheStoreScene_RunsTheWaitingAction_FollowsTheGamesLanguage()
    {
        Bridge.Load();
        var pending = (List<JsonElement>)Bridge.Get("g_pending");
        // While not ready, a drained action waits in g_pending.
        GameBridge.g_ready = false;
        pending.Clear();
        long mark = Bridge.Mark();
        try
        {
            GameBridge.enqueueAction(JsonDocument.Parse("""{"type":"action","action":"test","count":3}""").RootElement);
            GameBridge.drain();
            Assert.Single(pending);
            // One frame of the game, as the host plays it: EventSystem.Update through its detour.
            nint klass = GameBridge.klassOf("UnityEngine.UI.dll", "UnityEngine.EventSystems", "EventSystem");
            nint update = GameBridge.findMethod(klass, "Update", 0, null);
            // Calls the code address stored first in the method record, which goes through the
            // detour with a fresh object as self.
            INativeDetour.Invoke<UpdateFn>(Marshal.ReadIntPtr(update), Il2CppNative.il2cpp_object_new(klass), update);
            Assert.True(GameBridge.g_ready);
            Assert.Empty(pending);
            var log = Bridge.Since(mark);
            Assert.Contains("ready: store scene loaded", log);
            Assert.Contains("action test x3", log);
            Assert.Contains("game language: de", log);
        }
        finally { GameBridge.g_ready = false; pending.Clear(); }
    }

    [Fact]
    public void Stream_HandlesHelloLiveActionAndSendLog_OfItsOwnSlugOnly()
    {
        Bridge.Load();
        var pending = (List<JsonElement>)Bridge.Get("g_pending");
        GameBridge.g_ready = false;
        pending.Clear();
        long mark = Bridge.Mark();
        var s = Bridge.Svc;
        s.Send("""data: {"type":"hello"}""");
        // An event's data lines are joined with a newline into one JSON text.
        s.Send("data: {\"type\":\"live\",\ndata: \"status\":\"on\"}"); // two data lines, one event
        s.Send("""data: {"type":"action","slug":"other","action":"a1"}""");
        s.Send("""data: {"type":"action","slug":"shop","action":"a2","count":2}""");
        s.Send("""data: {"type":"send_log","slug":"shop"}""");
        // Once that upload is over, so that its one-at-a-time guard cannot drop the next one.
        Assert.True(Bridge.Until(() => (int)Bridge.Get("g_logSending") == 0 && Bridge.Since(mark).Contains("support: log sent")));
        s.Send("""data: {"type":"send_log","slug":"other"}""");
        s.Send("""data: {"type":"live","status":"off"}""");
        Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains("evronia: live off")));
        var log = Bridge.Since(mark);
        Assert.Contains("evronia: connected", log);
        Assert.Contains("evronia: live on", log);
        // Only a2 waits: a1 belongs to another slug, and the plug-in is not ready.
        Assert.Equal("a2", Assert.Single(pending).GetProperty("action").GetString());
        // One upload means the send_log for the other slug was ignored.
        Assert.Single(Regex.Matches(log, "support: sending the log"));
        pending.Clear();
    }

    [Fact]
    public void SupportLog_UploadsTheLogFile_OneUploadAtATime()
    {
        Bridge.Load();
        string marker = "marker " + Guid.NewGuid();
        GameBridge.ld_log(marker);
        int before = Bridge.Svc.Uploads.Count;
        long mark = Bridge.Mark();
        GameBridge.sendSupportLog();
        // The second call is ignored rather than queued.
        GameBridge.sendSupportLog(); // while the first is under way: not queued
        Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains("support: log sent (HTTP 200)")));
        Assert.Single(Regex.Matches(Bridge.Since(mark), "support: sending the log"));
        Assert.Equal(before + 1, Bridge.Svc.Uploads.Count);
        var (req, body) = Bridge.Svc.Uploads.Last();
        Assert.Equal("/api/games/external/log?game=shop", req.Url.PathAndQuery);
        Assert.Equal("Bearer file-key", req.Headers["Authorization"]);
        Assert.StartsWith("text/plain", req.ContentType);
        Assert.Contains("===== supermarket-bridge.log =====\n", body);
        Assert.Contains(marker, body);
    }

    [Fact]
    public void LocalSender_QueuesAnActionLine_RunsADevVerbOnlyWhenReady()
    {
        Bridge.Load();
        var pending = (List<JsonElement>)Bridge.Get("g_pending");
        GameBridge.g_ready = false;
        pending.Clear();
        long mark = Bridge.Mark();
        try
        {
            // While not ready, the dev verb is neither run nor queued, so pending holds only the
            // test line.
            send("texts");
            // Parsed as count 2, a name that may contain spaces, and an avatar URL last.
            send("test 2 Anna Lee https://127.0.0.1:1/a.png");
            Assert.True(Bridge.Until(() => pending.Count == 1));
            Assert.DoesNotContain("texts:", Bridge.Since(mark));
            // runPending runs the action even though g_ready is false.
            GameBridge.runPending();
            Assert.Contains("action test x2", Bridge.Since(mark));
            Assert.Equal("Anna Lee", GameBridge.g_actionName);
            Assert.Equal("https://127.0.0.1:1/a.png", GameBridge.g_actionAvatar);
            GameBridge.g_ready = true;
            send("texts");
            Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains("texts: 0")));
        }
        finally { GameBridge.g_ready = false; pending.Clear(); }

        static void send(string line)
        {
            // A new connection for each line. The line has no newline and ends when the connection
            // closes.
            using var c = new TcpClient("127.0.0.1", GameBridge.LocalPort);
            c.GetStream().Write(Encoding.UTF8.GetBytes(line));
        }
    }

    [Fact]
    public void Catalog_EntryReachesItsBuiltin_AndAGameCallsFailureIsReported()
    {
        Bridge.Load();
        string dir = Directory.CreateDirectory(Path.Combine(Bridge.Root, "catalog")).FullName, was = GameBridge.g_dir;
        File.WriteAllText(Path.Combine(dir, "supermarket-actions.json"), """{"actions":{"pay":{"builtin":"card_only"},"up":{"builtin":"level","arg":1}}}""");
        long mark = Bridge.Mark();
        GameBridge.g_dir = dir;
        GameBridge.g_ready = true;
        try
        {
            GameBridge.enqueueAction(JsonDocument.Parse("""{"type":"action","action":"pay","value":90}""").RootElement);
            GameBridge.enqueueAction(JsonDocument.Parse("""{"type":"action","action":"up"}""").RootElement);
            GameBridge.drain();
            Assert.Contains("payment mode: card for 90 s", Bridge.Since(mark));
            // The game stand-in has no StoreLevelManager: the builtin stops at its first game call.
            Assert.Contains("call StoreLevelManager.get_IsLastLevel: StoreLevelManager not found", Bridge.Since(mark));
            Assert.Contains("action up: not done (see above)", Bridge.Since(mark));
        }
        finally { GameBridge.g_dir = was; GameBridge.g_ready = false; Bridge.Set("g_payUntil", null); }
    }

    [Fact]
    public void Pictures_ToastBoardAndBanner_DrawTheirTextInTheSizesTheirCodeGives()
    {
        using (var avatar = Image.FromStream(new MemoryStream((byte[])Bridge.Drawn("toastAvatarPNG", null, "Anna"))))
        {
            Assert.Equal((156, 156), (avatar.Width, avatar.Height));
            // The centre pixel is fully opaque.
            Assert.Equal(255, ((Bitmap)avatar).GetPixel(78, 78).A);
        }
        var toast = (byte[])Bridge.Drawn("toastTextPNG", "evronia test", "Anna");
        Assert.Equal((930, 1560), size(toast));
        // count checks every second pixel in each direction and multiplies by 4. For example,
        // 2,600 hits give 10,400.
        Assert.True(count(toast, c => c.A > 128) > 10000); // the text alone, on a clear ground
        var board = (byte[])Bridge.Drawn("boardPNGFrom", new List<(string, double, string)> { ("Anna", 3, ""), ("Ben", 1, "") },
                                         new List<(string, double, string)>(), new Dictionary<string, byte[]>());
        Assert.Equal((1280, 960), size(board));
        Assert.True(count(board, c => c.R > 220 && c.G > 220 && c.B > 220) > 5000); // the white title and names
        // Width and height come back in args[2] and args[3].
        var args = new object[] { "POLICE", "Anna", 0, 0 };
        using var banner = Image.FromStream(new MemoryStream((byte[])Bridge.Drawn("policeHintPNG", args)));
        Assert.Equal((480, 169), (banner.Width, banner.Height));
        Assert.Equal((480, 169), ((int)args[2], (int)args[3]));

        static (int, int) size(byte[] png)
        {
            using var img = Image.FromStream(new MemoryStream(png));
            return (img.Width, img.Height);
        }

        static int count(byte[] png, Func<Color, bool> pick)
        {
            using var img = new Bitmap(new MemoryStream(png));
            int n = 0;
            for (int y = 0; y < img.Height; y += 2)
                for (int x = 0; x < img.Width; x += 2)
                    if (pick(img.GetPixel(x, y))) n++;
            return n * 4;
        }
    }
}
