// The rules the jobs rest on; expected values follow the rules written in the code's comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using Vec3 = VelleLix.GameBridge.Vec3;

namespace VelleLix.Tests;

public class RuleTests
{
    /// <summary>
    /// Each case feeds its packets in array order and then draws 300 picks over a, b and c. The
    /// sorted set of keys ever drawn must equal picks. So a key weighed 0 must never come up, and
    /// every key with a share must show at least once.
    /// </summary>
    [Theory]
    [InlineData("""[{"weights":{"a":0,"b":0}}]""", "c")]             // the unset key takes what is left of 100; 0 is never picked
    [InlineData("""[{"weights":{"a":100}}]""", "a")]                 // set weights reach 100: the unset keys weigh 0
    [InlineData("""[{"weights":{"a":-5,"b":0,"c":"9"}}]""", "a,c")]  // negative and non-number weights count as unset
    [InlineData("""[{"weights":{"a":0,"b":0,"c":0}}]""", "a,b,c")]   // everything 0: an even pick
    [InlineData("""[{"weights":{"b":100}},{"count":1}]""", "b")]     // a packet without weights keeps the old ones
    [InlineData("""[{"weights":{"b":100}},{"weights":{}}]""", "a,b,c")] // new weights replace the old as a whole
    public void Wheel_PicksByItsWeights(string packets, string picks)
    {
        // readWheelWeights keeps what it read between calls, so a later packet in the same case
        // either keeps or replaces what an earlier one set.
        foreach (var p in JsonDocument.Parse(packets).RootElement.EnumerateArray()) Bridge.Call("readWheelWeights", p);
        var keys = new List<string> { "a", "b", "c" };
        // wheelPick returns an index into keys. Worked: in the third case, a and c split the 100
        // left over, 50 each, so missing either in 300 draws is practically impossible.
        var seen = Enumerable.Range(0, 300).Select(_ => keys[(int)Bridge.Call("wheelPick", keys)]).Distinct().Order();
        Assert.Equal(picks, string.Join(",", seen));
    }

    /// <summary>
    /// Builds the argument in the form the case names: d is an invariant-culture double, s the raw
    /// string, j a parsed JsonElement, and any other kind gives null.
    /// </summary>
    static object arg(string kind, string text) => kind switch
    {
        "d" => double.Parse(text, CultureInfo.InvariantCulture),
        "s" => text,
        "j" => JsonDocument.Parse(text).RootElement,
        _ => null,
    };

    /// <summary>
    /// argNum and argStr must agree over all input kinds. A string is parsed as an invariant number
    /// ("1.5e1" gives 15) or gives 0 when it does not parse ("1,5"). A JSON string is unquoted
    /// first, and a JSON number keeps its raw text "1.50". An object gives 0 and its raw text, and
    /// null gives 0 and the empty string.
    /// </summary>
    [Theory]
    [InlineData("d", "2.5", 2.5, "2.5")]
    [InlineData("s", "1.5e1", 15, "1.5e1")]
    [InlineData("s", "1,5", 0, "1,5")]
    [InlineData("j", "1.50", 1.5, "1.50")]
    [InlineData("j", "\"-2.25\"", -2.25, "-2.25")]
    [InlineData("j", "\"a\\\"b\"", 0, "a\"b")]
    [InlineData("j", "{\"k\":1}", 0, "{\"k\":1}")]
    [InlineData("n", "", 0, "")]
    public void Args_ReadNumbersStringsAndJsonValues(string kind, string text, double num, string str)
    {
        Assert.Equal(num, GameBridge.argNum(arg(kind, text)));
        Assert.Equal(str, GameBridge.argStr(arg(kind, text)));
    }

    /// <summary>
    /// The rows show value 0 leaving both fallback and count as they are. 1000 comes out of secs as
    /// 600, while times takes the full 1000. For 2.7, secs gives 2.7 s and times gives 8 for count
    /// 4.
    /// </summary>
    [Theory]
    [InlineData(0, 60, 60, 3, 3)]
    [InlineData(1000, 60, 600, 1, 1000)]
    [InlineData(2.7, 5, 2.7, 4, 8)]
    public void SecsAndTimes_TakeTheEventsAmount(double value, double fallback, double secs, int count, int times)
    {
        // g_actionValue is a static shared with the rest of the tests, so it is saved here and put
        // back in finally even when an assert throws.
        double was = GameBridge.g_actionValue;
        GameBridge.g_actionValue = value;
        try
        {
            Assert.Equal(secs, GameBridge.secs(fallback));
            Assert.Equal(times, GameBridge.times(count));
        }
        finally { GameBridge.g_actionValue = was; }
    }

    /// <summary>
    /// One row per JSON kind under key k. On an element, JsonString reads only JSON strings and
    /// JsonNumber only JSON numbers, so "5" gives 0. On a node, "5" reads as 5 and true as 1. A
    /// JSON null and a missing key both count as no value.
    /// </summary>
    [Theory]
    [InlineData("""{"k":"5"}""", "5", true, 0, "5", 5)]
    [InlineData("""{"k":1.50}""", null, true, 1.5, "1.50", 1.5)]
    [InlineData("""{"k":null}""", null, false, 0, "null", 0)]
    [InlineData("""{"k":true}""", null, true, 0, "true", 1)]
    [InlineData("""{"k":{"a":[1]}}""", null, true, 0, """{"a":[1]}""", 0)]
    [InlineData("""{}""", null, false, 0, null, 0)]
    public void JsonHelpers_ReadAValueByItsKind(string json, string str, bool has, double num, string text, double nodeNum)
    {
        var e = JsonDocument.Parse(json).RootElement;
        Assert.Equal(str, Bridge.Call("JsonString", e, "k"));
        Assert.Equal(has, Bridge.Call("JsonHasValue", e, "k"));
        Assert.Equal(num, Bridge.Call("JsonNumber", e, "k"));
        // A missing key has no element to hand to jtext, so that check is skipped when text is
        // null.
        if (text != null) Assert.Equal(text, Bridge.Call("jtext", e.GetProperty("k")));
        // For a JSON null or a missing key, the node jnget returns can be null, and JsonString and
        // JsonNumber must take that and give null and 0.
        var node = (JsonNode)Bridge.Call("jnget", JsonNode.Parse(json), "k");
        Assert.Equal(str, Bridge.Call("JsonString", node));
        Assert.Equal(nodeNum, Bridge.Call("JsonNumber", node));
    }

    // Each is one text element: 11 and 8 UTF-16 units.
    const string Family4 = "\U0001F469\u200D\U0001F469\u200D\U0001F467\u200D\U0001F466", Family3 = "\U0001F469\u200D\U0001F467\u200D\U0001F466";

    /// <summary>
    /// cleanName trims, drops control characters and keeps at most 24 text elements, with a second
    /// limit near 120 UTF-16 units. Worked: with the 11-unit family, 10 copies make 110 units; the
    /// 11th reaches 121 and stays, then the name ends. With the 8-unit family, the 15th copy
    /// reaches exactly 120. "e" plus a combining accent counts as one element, so 30 of them give
    /// 24.
    /// </summary>
    [Theory]
    [InlineData("  Anna Lee  ", 1, "Anna Lee", 1)]
    [InlineData("A\tB\u0007C\r\n", 1, "ABC", 1)]
    [InlineData("x", 30, "x", 24)]
    [InlineData("e\u0301", 30, "e\u0301", 24)]
    [InlineData(Family4, 15, Family4, 11)] // the element that crosses 120 units is kept
    [InlineData(Family3, 20, Family3, 15)] // and one that reaches 120 ends it
    public void Names_KeepAtMost24PrintableTextElements(string unit, int n, string kept, int k)
    {
        // The name goes in as the name property of a JSON object, the form cleanName reads.
        var msg = JsonSerializer.SerializeToElement(new { name = string.Concat(Enumerable.Repeat(unit, n)) });
        Assert.Equal(string.Concat(Enumerable.Repeat(kept, k)), Bridge.Call("cleanName", msg));
    }

    /// <summary>
    /// withExtras drops the keys the extras name (cam here) and appends the extras in insertion
    /// order. Ints, doubles, bools and lists of int arrays are written out; the float and the null
    /// entry do not appear.
    /// </summary>
    [Fact]
    public void WithExtras_DropsFirst_ThenAddsTheKindsItKnows()
    {
        var e = JsonDocument.Parse("""{"a":"x","cam":"old","keep":1}""").RootElement;
        var extra = new Dictionary<string, object>
        {
            ["cam"] = "new", ["n"] = 2, ["d"] = 1.5, ["b"] = false,
            ["rs"] = new List<int[]> { new[] { 1, 2 }, new[] { 3 } }, ["f"] = 2.5f, ["o"] = null,
        };
        var r = (JsonElement)Bridge.Call("withExtras", e, extra, "cam");
        Assert.Equal("""{"a":"x","keep":1,"cam":"new","n":2,"d":1.5,"b":false,"rs":[[1,2],[3]]}""", r.GetRawText());
    }

    /// <summary>
    /// coopPoint reads a comma-separated string of exactly three numbers into the Vec3 out slot.
    /// Two parts, an unparsable part, 1e39 (beyond float range) and a JSON array all give false.
    /// </summary>
    [Theory]
    [InlineData("""{"tf":"1,2.5,-3"}""", true, 1, 2.5, -3)]
    [InlineData("""{"tf":"1,2"}""", false, 0, 0, 0)]
    [InlineData("""{"tf":"1,x,3"}""", false, 0, 0, 0)]
    [InlineData("""{"tf":"1e39,0,0"}""", false, 0, 0, 0)]
    [InlineData("""{"tf":[1,2,3]}""", false, 0, 0, 0)]
    public void CoopPoint_ReadsThreeFiniteNumbers(string json, bool ok, float x, float y, float z)
    {
        // Passed as an array so the Vec3 written to the out parameter can be read back from
        // args[2].
        var args = new object[] { JsonDocument.Parse(json).RootElement, "tf", default(Vec3) };
        Assert.Equal(ok, Bridge.Call("coopPoint", args));
        if (ok) Assert.Equal(new Vec3(x, y, z), args[2]);
    }

    /// <summary>
    /// The buffer is a 4-byte ASCII tag, then width and height as BitConverter writes them, then
    /// w·h·4 pixel bytes. Worked: 2×3 needs 12 + 24 = 36 bytes, so 35 fails. Another tag, a zero
    /// width or a negative height fail too.
    /// </summary>
    [Theory]
    [InlineData("LDRW", 2, 3, 36, true)]
    [InlineData("LDRW", 2, 3, 35, false)]
    [InlineData("LDRX", 2, 3, 36, false)]
    [InlineData("LDRW", 0, 3, 36, false)]
    [InlineData("LDRW", 2, -3, 36, false)]
    [InlineData("LDRW", 65536, 65536, 36, false)] // w·h·4 = 2^34, which wraps to 0 in 32 bits
    public void RawPixels_NeedTheirHeaderAndEveryPixel(string head, int w, int h, int length, bool ok)
    {
        var b = new byte[length];
        Encoding.ASCII.GetBytes(head).CopyTo(b, 0);
        BitConverter.GetBytes(w).CopyTo(b, 4);
        BitConverter.GetBytes(h).CopyTo(b, 8);
        // The last two slots receive width and height, which are checked only when the header
        // passes.
        var args = new object[] { b, 0, 0 };
        Assert.Equal(ok, Bridge.Call("isRawPixels", args));
        if (ok) Assert.Equal((w, h), ((int)args[1], (int)args[2]));
    }

    /// <summary>
    /// ColorToArgb takes 0–1 channels and rgbaColor takes a packed 0xRRGGBBAA; both must give the
    /// same ARGB. Worked: 0.133·255 ≈ 34 = 0x22, 0.773·255 ≈ 197 = 0xC5, and 0.373·255 ≈ 95 = 0x5F.
    /// The second row clamps -1 to 0 and 2 to 0xFF, and 0.2 gives 51 = 0x33.
    /// </summary>
    [Theory]
    [InlineData(0.133, 0.773, 0.373, 1, 0x22C55FFFu, 0xFF22C55Fu)]
    [InlineData(-1, 2, 0.2, 0, 0x00FF3300u, 0x0000FF33u)]
    public void Colours_PackedRgbaAndFromChannels_GiveTheSameArgb(double r, double g, double b, double a, uint rgba, uint argb)
    {
        // Cast through uint so an alpha of 0x80 or more compares without a sign.
        Assert.Equal(argb, (uint)(int)Bridge.Call("ColorToArgb", r, g, b, a));
        Assert.Equal(argb, (uint)((System.Drawing.Color)Bridge.Call("rgbaColor", rgba)).ToArgb());
    }

    /// <summary>
    /// hintPNG reports the picture's height in the last slot. The rows give the height for a chip
    /// row (190), a plain line (160) and a gray water line (150). A mix of all of them gives 288,
    /// and a key too wide for one line gives 218.
    /// </summary>
    [Theory]
    [InlineData("[E] Spray · [R/G] Wechseln", 190)]                  // one row of chips
    [InlineData("Taste: E", 190)]                                    // "key: label" is a chip too
    [InlineData("Geh zum Hydranten\n\n", 160)]                       // a plain line
    [InlineData("Ein Satz mit einem späten Doppelpunkt: hier", 160)] // a late ": " stays plain
    [InlineData("💧 Wasser · 12 l", 150)]                             // a water line, gray
    [InlineData("🔥\n[E] Löschen\nFeuer aus!\n💧 a · b", 288)]       // one of each
    [InlineData("[Linke Maustaste gedrückt halten] Ziehen", 218)]     // a key too wide for one line
    public void Hint_SortsLinesIntoChipsPlainAndGray(string text, int height)
    {
        var args = new object[] { text, 0, 0 };
        Assert.NotNull(Bridge.Drawn("hintPNG", args));
        Assert.Equal(height, args[2]);
    }

    // A small road: 0 is the stop, 2 the goal; 4 is a shortcut closed to cars, 7 a longer detour,
    // 6 a side road after the goal, 3 → 5 → 8 → 10 the straight road on, and 9 cannot be reached.
    static readonly Vec3[] P =
    {
        new(0, 0, 0), new(10, 0, 10), new(20, 0, 0), new(30, 0, 0), new(10, 0, 0), new(75, 0, 0),
        new(20, 0, 10), new(10, 0, 20), new(100, 0, 0), new(0, 0, -50), new(120, 0, 0),
    };

    /// <summary>
    /// Only car nodes count, so the 20 m shortcut through 4 is refused. The route through 1 (2·√200
    /// ≈ 28.3 m) beats the detour through 7 (2·√500 ≈ 44.7 m). Past the goal, 3 is taken over 6 and
    /// the ride runs until it is more than 60 m beyond the goal. Node 9 has no incoming edge, so it
    /// gives null.
    /// </summary>
    [Fact]
    public void Route_TakesTheShortestCarLane_ThenGoesOnStraightUntilPast60m()
    {
        var road = Bridge.New("Road", ("p", P), ("car", P.Select((_, i) => i != 4).ToArray()),
            ("next", new[] { new[] { 1, 4, 7 }, new[] { 2 }, new[] { 3, 6 }, new[] { 5 }, new[] { 2 }, new[] { 8 }, new int[0], new[] { 2 }, new[] { 10 }, new int[0], new int[0] }),
            ("prev", new[] { new int[0], new[] { 0 }, new[] { 1, 4, 7 }, new[] { 2 }, new[] { 0 }, new[] { 3 }, new[] { 2 }, new[] { 0 }, new[] { 5 }, new int[0], new[] { 8 } }));
        // The last slot receives the length up to the goal only, without the run past it.
        var args = new object[] { road, 0, 2, 0f };
        var ride = (List<Vec3>)Bridge.Call("rideTo", args);
        Assert.Equal(new[] { P[0], P[1], P[2], P[3], P[5], P[8] }, ride); // 55 m past the goal at 5, 80 m at 8
        Assert.Equal(2 * MathF.Sqrt(200), (float)args[3], 3);
        Assert.Null(Bridge.Call("rideTo", road, 0, 9, 0f));
    }

    /// <summary>
    /// The waypoints sit at cumulative distances 0, 10 and 15. An s below 0 gives the first point.
    /// 12.5 is halfway along the 5 m second leg, so z is 2.5.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, 0, 0)]
    [InlineData(4, 4, 0, 0)]
    [InlineData(12.5, 10, 0, 2.5)]
    [InlineData(15, 10, 0, 5)]
    public void PathAt_GoesLinearlyBetweenWaypoints(float s, float x, float y, float z)
    {
        var car = Bridge.New("PoliceCar", ("path", new List<Vec3> { new(0, 0, 0), new(10, 0, 0), new(10, 0, 5) }), ("at", new[] { 0f, 10f, 15f }));
        var p = (Vec3)Bridge.Call("pathAt", car, s);
        Assert.Equal((x, y, z), (p.x, p.y, p.z));
    }

    /// <summary>
    /// A 403 answer makes startStream log a 300 s wait before reconnecting; a 500 logs a 4 s wait.
    /// </summary>
    [Theory]
    [InlineData(403, "300")]
    [InlineData(500, "4")]
    public void Stream_WaitsFiveMinutesAfter403Or404_ElseBacksOffFrom2s(int code, string secs)
    {
        Bridge.Load();
        long mark = Bridge.Mark();
        // The next stream request is answered with the queued status; the log after the mark is
        // then polled until the reconnect line appears.
        Bridge.Svc.Codes.Enqueue(code);
        GameBridge.startStream();
        Assert.True(Bridge.Until(() => Bridge.Since(mark).Contains($"evronia: reconnect in {secs} s")));
        Assert.Contains($"evronia: HTTP {code}", Bridge.Since(mark));
    }
}
