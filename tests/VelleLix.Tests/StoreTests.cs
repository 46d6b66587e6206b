// The store scan's cell codes, the catalog's game targets and the settling of new displays, through
// the plug-in's own members.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace VelleLix.Tests;

public class StoreTests
{
    /// <summary>
    /// The split at the last dot makes UnityEngine.SceneManagement the namespace and SceneManager
    /// the class, so the full name is reached. A bare SceneManager gives false.
    /// </summary>
    [Fact]
    public void CatalogTarget_TakesNamespaceAndClassApartAtTheLastDot()
    {
        bool reached(string target) => (bool)Bridge.Call("runCatalogAction",
            JsonDocument.Parse($$"""{"when":["{{target}}","GetActiveScene","none"]}""").RootElement, 1, "");
        // The game stand-in holds SceneManager in the namespace UnityEngine.SceneManagement.
        Assert.True(reached("UnityEngine.SceneManagement.SceneManager"));
        Assert.False(reached("SceneManager"));
    }

    [Fact]
    public void Scan_KeepClear_LeavesReachedCellsNearAPointOpen_ButNoLongerFreeForADisplay()
    {
        var frame = Bridge.New("StoreFrame", ("f", new GameBridge.Vec3(0, 0, 1)), ("r", new GameBridge.Vec3(1, 0, 0)));
        var sc = Bridge.New("StoreScan", ("frame", frame));
        var cell = (byte[,])sc.GetType().GetField("cell").GetValue(sc);
        byte reachedCode = (byte)typeof(GameBridge).GetField("C_REACHED", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // Every cell starts as reached, so only what keepClear changes shows in the checks.
        for (int i = 0; i < cell.GetLength(0); i++) for (int j = 0; j < cell.GetLength(1); j++) cell[i, j] = reachedCode;
        // u runs along f (world z), v along r (world x).
        Bridge.Call("keepClear", sc, new GameBridge.Vec3(0, 0, 5), 1f);
        // Within radius 1 of u 5, the point itself still reads open, but the rect around it is no
        // longer all reached. The rect at u 7–8, beyond the radius, still is.
        Assert.True((bool)Bridge.Call("openAt", sc, 5.1f, 0.1f));
        Assert.False((bool)Bridge.Call("rectIs", sc, 4.6f, 5.4f, -0.4f, 0.4f, reachedCode));
        Assert.True((bool)Bridge.Call("rectIs", sc, 7f, 8f, -0.4f, 0.4f, reachedCode));
        Assert.False((bool)Bridge.Call("openAt", sc, -0.1f, 0f)); // behind the sign: off the grid
    }

    [Fact]
    public void NewDisplays_SettleInRounds_ThenTheirHandlesGoAndTheFollowUpRuns()
    {
        Bridge.Load();
        var held = GameBridge.ToIl2CppString("display");
        // A strong handle, so the test can check afterwards that settling freed it.
        nint h = Il2CppNative.il2cpp_gchandle_new(held, false);
        Bridge.Set("g_pendingDisplays", new List<(nint, GameBridge.Vec3, GameBridge.Quat)> { (h, default, default) });
        bool done = false;
        long mark = Bridge.Mark();
        // The pending list is taken at once, so the static already reads null when the call
        // returns. The follow-up runs later, after the rounds are logged, and by then the handle's
        // target reads as zero.
        Bridge.Call("settlePendingDisplays", (Action)(() => done = true));
        Assert.Null(Bridge.Get("g_pendingDisplays"));
        Assert.True(Bridge.Until(() => done));
        Assert.Matches(@"floor: 1 display\(s\) settled in \d round\(s\)", Bridge.Since(mark));
        Assert.Equal(IntPtr.Zero, Il2CppNative.il2cpp_gchandle_get_target(h));
    }
}
