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
    /// <summary>
    /// The test assets are copied beside the DLL, so g_dir points there.
    /// </summary>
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
            // args is kept so the out values at index 2 and 3 can be read back after the call.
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
            // args[1] comes back as the sample rate of each file.
            Assert.Equal(22050, (int)args[1]);
        }
    }

    [Fact]
    public void FxStep_LeavesCharSpotsOnTheFloor_GlowingEmbersFall()
    {
        // This takes the one private static whose name contains fxStep, and it fails if there are
        // two.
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
        // The count is passed by reference. It stays 2 because neither particle ends at life 1.
        var args = new object[] { a, 2, 0.1f };
        step.Invoke(null, args);
        Assert.Equal(2, (int)args[1]);
        // The y of the spot at rest is unchanged.
        Assert.Equal(0.02f, ((Vec3)pt.GetField("p").GetValue(a.GetValue(0))).y);
        Assert.True(((Vec3)pt.GetField("p").GetValue(a.GetValue(1))).y < 0.02f);
    }

    // glTF's own forms: ushort indices past 255, a node placed as T·R·S, NORMAL as unit directions,
    // and a two-float TEXCOORD that ends the file.
    [Fact]
    public void ReadGlb_UshortIndices_NodeTRS_Normals()
    {
        var js = """
            {"asset":{"version":"2.0"},"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0,"translation":[1,0,0],"rotation":[0,0,0.7071068,0.7071068]}],
            "meshes":[{"primitives":[{"attributes":{"POSITION":1,"NORMAL":1,"TEXCOORD_0":2},"indices":0}]}],"buffers":[{"byteLength":3092}],
            "bufferViews":[{"buffer":0,"byteLength":6},{"buffer":0,"byteOffset":8,"byteLength":3084}],"accessors":[{"bufferView":0,"componentType":5123,"count":3,"type":"SCALAR"},
            {"bufferView":1,"componentType":5126,"count":257,"type":"VEC3","min":[0,0,0],"max":[1,0,0]},{"bufferView":1,"byteOffset":3076,"componentType":5126,"count":1,"type":"VEC2"}]}
            """;
        // Pads with spaces to a multiple of 4, since + binds before &. For example, 1001 becomes
        // 1004.
        js = js.PadRight(js.Length + 3 & ~3);
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        // The total length is the 12-byte header, 8 + js.Length for the JSON chunk, and 8 + 3092
        // for the binary chunk, which gives js.Length + 3120.
        foreach (int v in new[] { 0x46546C67, 2, js.Length + 3120, js.Length, 0x4E4F534A }) w.Write(v);
        w.Write(System.Text.Encoding.ASCII.GetBytes(js)); w.Write(3092); w.Write(0x004E4942);
        // Three indices take 6 bytes, and the fourth value pads them to 8, where bufferView 1
        // begins.
        foreach (ushort i in new ushort[] { 0, 1, 256, 0 }) w.Write(i);
        // The zero bytes are vertices 0–255, at 256 × 12 = 3072 bytes. Vertex 256 is (1, 0, 0).
        // Its last 8 bytes double as the two-float TEXCOORD at offset 3076.
        w.Write(new byte[3072]); w.Write(1f); w.Write(0L);
        string path = Path.Combine(Bridge.Root, "t.glb");
        File.WriteAllBytes(path, ms.ToArray());
        object p = ((System.Collections.IList)Bridge.Call("readGlb", path))[0];
        // [768..] is vertex 256, at 256 × 3 floats. Rounding removes the rotation's float error,
        // and + 0f turns −0 into 0.
        float[] F(string n) => ((float[])p.GetType().GetField(n).GetValue(p))[768..].Select(v => MathF.Round(v, 5) + 0f).ToArray();
        // Each triangle is read in reverse winding, so 0,1,256 comes back as 0,256,1.
        Assert.Equal(new[] { 0, 256, 1 }, (int[])p.GetType().GetField("idx").GetValue(p));
        // (1, 0, 0) is turned a quarter about z to (0, 1, 0), then moved by the translation (1, 0,
        // 0).
        Assert.Equal(new[] { 1f, 1f, 0f }, F("pos"));
        Assert.Equal(new[] { 0f, 1f, 0f }, F("nrm"));
    }
}
