// The fire job's rules: the hydrant model and the clips beside the DLL, and its particles.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using Vec3 = VelleLix.GameBridge.Vec3;

namespace VelleLix.Tests;

public class FireTests
{
    static readonly string Dir = Path.GetDirectoryName(typeof(GameBridge).Assembly.Location);

    [Fact]
    public void HydrantModel_BesideTheDll_GivesItsSideOutlet()
    {
        string was = GameBridge.g_dir;
        GameBridge.g_dir = Dir;
        try
        {
            var parts = Bridge.Call("readGlb", (string)Bridge.Call("hydrantModelPath"));
            Assert.NotNull(parts);
            var args = new object[] { parts, 0.85f, default(Vec3), 0f };
            Assert.True((bool)Bridge.Call("glbOutlet", args));
            var tip = (Vec3)args[2];
            Assert.True(tip.x < 0f, "the outlet is on the side at the lowest x");
            Assert.InRange(tip.y, 0f, 0.85f);
        }
        finally { GameBridge.g_dir = was; }
    }

    [Fact]
    public void SoundFiles_BesideTheDll_ReadAsSamples()
    {
        foreach (var name in ((string[])Bridge.Get("s_sndNames")).Append("screams/f1.wav"))
        {
            var args = new object[] { Path.Combine(Dir, name), 0 };
            var samples = (float[])Bridge.Call("wavSamples", args);
            Assert.NotNull(samples);
            Assert.NotEmpty(samples);
            Assert.Equal(22050, (int)args[1]);
        }
    }

    [Fact]
    public void FxStep_LeavesCharSpotsOnTheFloor_GlowingEmbersFall()
    {
        var step = typeof(GameBridge).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(m => m.Name.Contains("fxStep"));
        var pt = typeof(GameBridge).GetNestedType("FxParticle", BindingFlags.NonPublic);
        var a = Array.CreateInstance(pt, 2);
        for (int i = 0; i < 2; i++)
        {
            object p = Activator.CreateInstance(pt);
            pt.GetField("kind").SetValue(p, 2); // FX_EMBER
            pt.GetField("life").SetValue(p, 1f);
            pt.GetField("spin").SetValue(p, (float)i); // 0: a char spot at rest, 1: a glowing ember
            pt.GetField("p").SetValue(p, new Vec3(0f, 0.02f, 0f));
            a.SetValue(p, i);
        }
        var args = new object[] { a, 2, 0.1f };
        step.Invoke(null, args);
        Assert.Equal(2, (int)args[1]);
        Assert.Equal(0.02f, ((Vec3)pt.GetField("p").GetValue(a.GetValue(0))).y);
        Assert.True(((Vec3)pt.GetField("p").GetValue(a.GetValue(1))).y < 0.02f);
    }
}
