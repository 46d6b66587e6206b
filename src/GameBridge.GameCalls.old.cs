/*
 * Loads bridge settings, wraps raw Il2Cpp calls, runs a timed action queue and builds spawned
 * effects and their textures. Settings come from environment variables first, then JSON files
 * under the user's application data, then defaults. Class and method handles feed `call`, which
 * many helpers wrap while resetting the shared `g_failed` flag around it. `after` and `post` put
 * actions on `g_queue` under `g_qLock`. Each `drain` runs the due ones, so effects built with
 * `every` animate only while `drain` keeps being called. The PNG builders draw with System.Drawing
 * and fixed seeds, so the same image comes out every run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelleLix;

public static partial class GameBridge
{
    /// <summary>
    /// Each setting is chosen in order: environment variable, then the JSON file, then a default. A
    /// missing or unparseable file is ignored, which leaves `hasFile` false so every lookup falls
    /// through.
    /// </summary>
    public static void loadConfig()
    {
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evronia");
        var logRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evronia", "Logs");
        // `g_logPath` is set only if the log directory could be created. Otherwise it keeps its
        // earlier value.
        try { Directory.CreateDirectory(logRoot); g_logPath = Path.Combine(logRoot, "supermarket-bridge.log"); } catch { }

        JsonElement file = default; bool hasFile = false;
        try
        {
            var raw = File.ReadAllText(Path.Combine(dataRoot, "supermarket-bridge.json"));
            file = JsonDocument.Parse(raw).RootElement;
            hasFile = file.ValueKind == JsonValueKind.Object;
        }
        catch { }
        // Returns null for a missing, non-string or empty value, so the `??` chains below move on
        // to the next source.
        string str(string f) => hasFile && file.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.String && v.GetString().Length > 0 ? v.GetString() : null;
        bool flag(string f) => hasFile && file.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.True;
        // The key has no default and stays null if neither source gives one.
        g_key = env("EVRONIA_KEY") ?? str("key");
        g_url = env("EVRONIA_URL") ?? str("url") ?? g_url;
        g_slug = env("EVRONIA_SLUG") ?? str("slug") ?? "steamsupermarket";
        // A present variable wins over the file even when it says "0". Any value other than "1"
        // counts as false.
        g_localTest = env("EVRONIA_LOCAL_TEST") != null ? env("EVRONIA_LOCAL_TEST") == "1" : flag("localTest");
        // Auto-continue can only be turned on by the environment. The file has no setting for it.
        g_autoContinue = env("EVRONIA_AUTO_CONTINUE") == "1";
        g_dump = env("EVRONIA_DUMP") != null ? env("EVRONIA_DUMP") == "1" : flag("dump");
        var dev = false;
        try
        {
            var devFile = JsonDocument.Parse(File.ReadAllText(Path.Combine(dataRoot, "supermarket-dev.json"))).RootElement;
            // Only a literal JSON `true` for `upperFloor` in the separate dev file turns this on.
            // Any error reading that file leaves it off.
            dev = devFile.ValueKind == JsonValueKind.Object && devFile.TryGetProperty("upperFloor", out var u) && u.ValueKind == JsonValueKind.True;
        }
        catch { }
        g_upperFloor = env("EVRONIA_UPPER_FLOOR") != null ? env("EVRONIA_UPPER_FLOOR") == "1" : dev;
        // Strips every trailing slash, so "a/b//" becomes "a/b".
        g_url = g_url.TrimEnd('/');
    }

    public static IntPtr klassOf(string file, string ns, string name) { return findClass(file, ns, name); }

    /// <summary>
    /// A zero handle gives "?" without calling into native code.
    /// </summary>
    public static string className(IntPtr klass) { return klass == IntPtr.Zero ? "?" : Il2CppNative.Str(Il2CppNative.il2cpp_class_get_name(klass)); }
    public static string classNamespace(IntPtr klass) { return klass == IntPtr.Zero ? "?" : Il2CppNative.Str(Il2CppNative.il2cpp_class_get_namespace(klass)); }
    public static string methodName(IntPtr m) { return Il2CppNative.Str(Il2CppNative.il2cpp_method_get_name(m)); }

    /// <summary>
    /// With no comma in `sig`, only the first parameter's type is compared, whatever `argc` is.
    /// With a comma, the first `argc` type names are joined and compared, so
    /// "System.String,System.Int32" with argc 2 checks parameters 0 and 1.
    /// </summary>
    static bool paramsMatch(IntPtr m, string sig, int argc)
    {
        var args = sig.Contains(',');
        var names = new List<string>();
        for (int i = 0; i < (args ? argc : 1); i++) names.Add(typeName(Il2CppNative.il2cpp_method_get_param(m, (uint)i)));
        return string.Join(",", names) == sig;
    }

    /// <summary>
    /// Results are memoised by class, name, argc and signature, with a null signature keyed as "".
    /// A failed lookup is cached as zero too, so it is not searched again.
    /// </summary>
    public static IntPtr findMethod(IntPtr klass, string name, int argc, string sig)
    {
        if (klass == IntPtr.Zero) return IntPtr.Zero;
        var key = (klass, name, argc, sig ?? "");
        if (s_methodCache.TryGetValue(key, out var cached)) return cached;
        var m = findMethodUncached(klass, name, argc, sig);
        s_methodCache[key] = m;
        return m;
    }

    public static IntPtr StringHandle(string s) { return Il2CppNative.il2cpp_string_new(s); }
    /// <summary>
    /// Reads a `T` straight from the unboxed data pointer. The caller must pick a `T` whose layout
    /// matches the boxed value.
    /// </summary>
    public static unsafe T Unbox<T>(IntPtr boxed) where T : unmanaged { return *(T*)Il2CppNative.il2cpp_object_unbox(boxed); }

    /// <summary>
    /// Allocates the object and then runs its one-string constructor. It returns zero if that call
    /// left `g_failed` set.
    /// </summary>
    public static IntPtr newGameObject(string name)
    {
        g_rootMisses.Clear();
        var go = Il2CppNative.il2cpp_object_new(ClassHandles.GameObject);
        call(ClassHandles.GameObject, go, ".ctor", 1, "System.String", new IntPtr[] { StringHandle(name) });
        return g_failed ? IntPtr.Zero : go;
    }

    public static IntPtr addComponent(IntPtr go, IntPtr klass) { return call(ClassHandles.GameObject, go, "AddComponent", 1, "System.Type", new[] { typeOf(klass) }); }
    public static IntPtr transformOf(IntPtr component) { return call(ClassHandles.Component, component, "get_transform", 0, null); }
    public static IntPtr goTransform(IntPtr go) { return call(ClassHandles.GameObject, go, "get_transform", 0, null); }

    /// <summary>
    /// Copies the UTF-16 characters. A negative length is clamped to 0, and a zero handle gives the
    /// text "null".
    /// </summary>
    public static unsafe string Il2CppToString(IntPtr s) { return s == IntPtr.Zero ? "null" : new string(Il2CppNative.il2cpp_string_chars(s), 0, Math.Max(0, Il2CppNative.il2cpp_string_length(s))); }

    static string FormatG6(double d) { return d.ToString("G6", CultureInfo.InvariantCulture); }
    public static string FormatNumber(double d) { return d.ToString("G", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Any non-value type, any enum and Vector3 count as readable. Other structs do not.
    /// </summary>
    public static bool readable(IntPtr type) { return Il2CppNative.il2cpp_type_get_type(type) != T_VALUETYPE || isEnumType(type) || typeName(type) == "UnityEngine.Vector3"; }

    static bool isNumber(string s) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _); }
    /// <summary>
    /// Parses as a double and truncates toward zero: "3.9" gives 3 and "-2.5" gives -2. Unparseable
    /// text gives 0.
    /// </summary>
    static int toInt(string s) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (int)v : 0; }
    public static float toFloat(string s) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0; }

    /// <summary>
    /// Splits "A.B.C:m:x" into ["A.B", "C", "m", "x"], separating the type's last dotted part from
    /// its namespace. It returns null when the first segment has no dot.
    /// </summary>
    static List<string> splitTarget(string spec)
    {
        var parts = spec.Split(':').ToList();
        var cut = parts[0].LastIndexOf('.');
        if (cut < 0) return null;
        var type = parts[0];
        parts[0] = type.Substring(cut + 1);
        parts.Insert(0, type.Substring(0, cut));
        return parts;
    }
    public static bool gameCall(params string[] argv) { return gameCallEx(argv, out _); }
    public static bool gameCall(IList<string> argv) { return gameCallEx(argv, out _); }

    /// <summary>
    /// The length is read from the word three pointers into the array object, and the elements
    /// start four pointers in. On a 64-bit process these are offsets 24 and 32.
    /// </summary>
    public static unsafe ulong arrayLength(IntPtr arr) { return *(ulong*)((byte*)arr + (IntPtr.Size * 3)); }
    public static unsafe void* arrayData(IntPtr arr) { return (byte*)arr + (IntPtr.Size * 4); }
    /// <summary>
    /// Gives an empty list for a zero handle. Each element is read as one pointer-sized reference.
    /// </summary>
    public static unsafe List<IntPtr> arrayObjects(IntPtr arr)
    {
        var list = new List<IntPtr>();
        if (arr == IntPtr.Zero) return list;
        var len = arrayLength(arr); var p = (IntPtr*)arrayData(arr);
        for (ulong i = 0; i < len; i++) list.Add(p[i]);
        return list;
    }
    /// <summary>
    /// Falls back to "0,1,0" only when `originView` fails and the origin is NaN. Otherwise it uses
    /// the origin it got. With p=(1,2,3), fwd=(0,0,1) and dist 2 it returns "1,1.7,5".
    /// </summary>
    public static string frontOfCamera(float dist)
    {
        if (!originView(out var p, out var fwd) && float.IsNaN(p.x)) return "0,1,0";
        return $"{FormatNumber(p.x + fwd.x * dist)},{FormatNumber(p.y - 0.3f)},{FormatNumber(p.z + fwd.z * dist)}";
    }
    public static float floorUnder(Vec3 p, float eyeY)
    {
        // Casts 4 units straight down from eye height above p.
        if (rayHit(new Vec3(p.x, eyeY, p.z), new Vec3(0, -1, 0), 4f, out var hit)) return hit.y;
        // A partner (coop) camera's y is a head bob, never the floor: ray-miss → floor under the player.
        return g_coopCam != null ? eyeY - 1.6f : playerPos().y;
    }
    /// <summary>
    /// Returns the call's output object only when the call succeeded, and zero otherwise.
    /// </summary>
    public static IntPtr Query(params string[] argv) { return gameCallEx(argv, out var o) ? o : IntPtr.Zero; }
    public static int RandomInt(int n) { return n > 0 ? g_rand.Next(n) : 0; }
    /// <summary>
    /// Fisher–Yates shuffle over a copied list, so the input is left unchanged. Each step swaps the
    /// last unsettled slot with a random slot at or before it.
    /// </summary>
    public static List<T> shuffled<T>(IEnumerable<T> a) { var l = a.ToList(); for (int i = l.Count; i > 1; i--) { int j = RandomInt(i); (l[i - 1], l[j]) = (l[j], l[i - 1]); } return l; }
    /// <summary>
    /// Steps in units of (b-a)/10000 over [a, b): frand(0,1) is at most 0.9999.
    /// </summary>
    public static float frand(float a, float b) { return a + (b - a) * RandomInt(10000) / 10000f; }
    /// <summary>
    /// Clears `g_failed` before and after, so a missing object does not leave the failure flag set
    /// for later calls.
    /// </summary>
    static IntPtr findRootUncached(string name) { g_failed = false; var go = call(ClassHandles.GameObject, IntPtr.Zero, "Find", 1, "System.String", new[] { StringHandle(name) }); g_failed = false; return go; }

    /// <summary>Parses a point written as "x,y,z".</summary>
    public static Vec3 vecOf(string s)
    {
        // Anything other than exactly three parts gives the origin. A part that does not parse
        // becomes 0.
        var p = s.Split(','); return p.Length == 3 ? new Vec3(toFloat(p[0]), toFloat(p[1]), toFloat(p[2])) : new Vec3(0, 0, 0);
    }

    public static double now() { return g_clock.Elapsed.TotalSeconds; }

    public static void post(Action run) { after(0, run); }
    /// <summary>
    /// Stores an absolute due time, now() plus the delay. `post` uses zero delay, so its action
    /// runs at the next `drain`.
    /// </summary>
    public static void after(double seconds, Action run) { lock (g_qLock) g_queue.Add((now() + seconds, run)); }
    /// <summary>
    /// Due actions are taken out under the lock but run outside it, so an action may schedule more
    /// without deadlocking. Anything it adds waits for a later drain.
    /// </summary>
    public static void drain()
    {
        List<Action> due = null; double t = now();
        // `i--` keeps the index right after `RemoveAt` shifts the later items down.
        lock (g_qLock) for (int i = 0; i < g_queue.Count; i++) if (g_queue[i].at <= t) { (due ??= new()).Add(g_queue[i].run); g_queue.RemoveAt(i--); }
        if (due == null) return;
        // Each action starts with `g_failed` cleared. A throwing action is logged and does not
        // stop the rest.
        foreach (var run in due) try { g_failed = false; run(); } catch (Exception e) { ld_log("error: " + e.Message); }
    }

    /// <summary>
    /// Ticks right away and then reschedules itself through `after`. Once elapsed time reaches
    /// `duration` it calls `done` a single time and stops. A throwing tick is logged but the
    /// schedule keeps going. The real rate depends on how often `drain` runs.
    /// </summary>
    public static void every(double interval, double duration, Action<double> tick, Action done)
    {
        var start = now();
        void run() { var t = now() - start; if (t >= duration) { done?.Invoke(); return; } try { tick(t); } catch (Exception e) { ld_log("error: " + e.Message); } after(interval, run); }
        run();
    }

    public static double argNum(object a)
    {
        // Takes a double, a numeric string, a JSON number or a JSON string holding a number.
        // Anything else gives 0.
        var r = a is double d ? d : a is string s ? (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d2) ? d2 : 0) :
            a is JsonElement e && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : a is JsonElement e2 && e2.ValueKind == JsonValueKind.String ? (double.TryParse(e2.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d3) ? d3 : 0) : 0;
        return r;
    }
    public static int argInt(object a) { return (int)argNum(a); }
    public static float argFloat(object a) { return (float)argNum(a); }
    /// <summary>
    /// A non-string JSON element gives its raw JSON text, and other types give "".
    /// </summary>
    public static string argStr(object a) { return a is string s ? s : a is double x ? FormatNumber(x) : a is JsonElement e ? (e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString()) : ""; }

    /// <summary>
    /// A positive `g_actionValue` is used, capped at 600 seconds: 900 gives 600. Otherwise the
    /// fallback is used.
    /// </summary>
    public static double ClampedSeconds(double fallback) { return g_actionValue > 0 ? Math.Min(g_actionValue, 600) : fallback; }

    /// <summary>
    /// A positive `g_actionValue` is truncated and multiplies count: 2.7 with count 3 gives 6.
    /// </summary>
    public static int times(int count) { return (g_actionValue > 0 ? (int)g_actionValue : 1) * count; }

    /// <summary>
    /// Builds a point from the shop-name text's position plus its forward and right axes. The
    /// height comes from the player's y plus `up`, not from the sign. It fails if any of the three
    /// queries returned zero.
    /// </summary>
    static bool storePoint(float depth, float side, float up, out Vec3 outv)
    {
        outv = default;
        var pos = Query("=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform", "get_position");
        var fwd = Query("=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform", "get_forward");
        var right = Query("=%__Project__.Scripts.Managers.CustomizationManager.m_ShopNameText.get_transform", "get_right");
        if (pos == IntPtr.Zero || fwd == IntPtr.Zero || right == IntPtr.Zero) return false;
        var p = Unbox<Vec3>(pos); var f = Unbox<Vec3>(fwd); var r = Unbox<Vec3>(right);
        outv = new Vec3(p.x + f.x * depth + r.x * side, playerPos().y + up, p.z + f.z * depth + r.z * side);
        return true;
    }

    static bool fire(double seconds)
    {
        if (!originView(out var origin, out var fwd)) return false;
        // Ground at the intended point, not at the player: no floating sandbox, even off a ledge.
        var at = new Vec3(origin.x + fwd.x * 2.2f, 0, origin.z + fwd.z * 2.2f);
        // Lifts the root 0.05 above the found floor.
        at.y = floorUnder(at, origin.y) + 0.05f;
        var root = effectRoot("evronia-fire", at);
        if (root == IntPtr.Zero) return false;
        var trK = goTransform(root);
        var palette = new[] { new Color(1f, .85f, .2f, 1), new Color(1f, .5f, .05f, 1), new Color(.9f, .15f, .05f, 1) };
        var mats = new IntPtr[palette.Length];
        for (int i = 0; i < palette.Length; i++) mats[i] = unlitMaterial(palette[i]);
        // Eighteen children cycle through the three palette colours, and moveChild addresses them
        // by index later.
        for (int i = 0; i < 18; i++) primitive(3, trK, new Vec3(0, 0, 0), new Vec3(0.2f, 0.2f, 0.2f), mats[i % 3], false);
        pointLight(trK, new Vec3(0, .6f, 0), new Color(1f, .55f, .15f, 1), 4f, 6f);
        // About every 0.06 s, each child gets a random offset: x and z from -0.20 to 0.19, y from
        // 0 to 0.31. It also gets a uniform scale from 0.15 to 1.34. No done action is passed.
        every(.06, seconds, _ => { for (int i = 0; i < 18; i++) { var s = 0.15f + (float)RandomInt(120) / 100; moveChild(trK, i, new Vec3(((float)RandomInt(40) - 20) / 100, (float)RandomInt(32) / 100, ((float)RandomInt(40) - 20) / 100), new Vec3(s, s, s)); } }, null);
        ld_log("fire");
        return true;
    }

    static unsafe bool tornado(double seconds)
    {
        // Taken once here, so a later change to `g_fxOnly` does not affect a tornado already
        // running.
        var fx = g_fxOnly;
        if (!originView(out var origin, out var fwd)) return false;
        var at = new Vec3(origin.x + fwd.x * 3, 0, origin.z + fwd.z * 3);
        at.y = floorUnder(at, origin.y);
        var root = effectRoot("evronia-tornado", at);
        if (root == IntPtr.Zero) return false;
        var trK = goTransform(root);
        var matA = unlitMaterial(new Color(.55f, .58f, .62f, 1));
        var matB = unlitMaterial(new Color(.35f, .37f, .40f, 1));
        for (int i = 0; i < RingCount; i++)
        {
            // Ring i gets scale 0.25+0.13i and height 0.25+0.28i: i=3 gives scale 0.64 at y 1.09.
            var s = 0.25f + i * 0.13f;
            primitive(2, trK, new Vec3(.12f * i, 0.25f + i * 0.28f, 0), new Vec3(s, 0.08f, s), i % 2 == 0 ? matA : matB, false);
        }
        // Looked up once, outside the tick.
        IntPtr physK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Physics"), colK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Collider");
        var c0 = at;
        every(.05, seconds, t =>
        {
            // Spin rate is 5 radians per second. Rings are offset by 1.1 rad each, and the column
            // lifts 0.35 units per second.
            var yaw = t * 5;
            for (int i = 0; i < RingCount; i++)
            {
                var a = yaw + i * 1.1;
                var lift = 0.25 + i * 0.28 + t * .35;
                var rad = .12 + i * .035;
                moveChild(trK, i, new Vec3((float)(Math.Cos(a) * rad), (float)lift, (float)(Math.Sin(a) * rad)), new Vec3(
                    0.25f + i * 0.13f + (float)(Math.Sin(.7 * i + t * 4) * .05), 0.08f, 0.25f + i * 0.13f + (float)(Math.Sin(.3 * i + t * 4) * .05)));
            }
            if (fx) return; // FX-only: no physics push.
            // The probe point circles 0.3 units around the start point, 1.2 units above it.
            var pt = new Vec3(c0.x + (float)(Math.Cos(yaw) * .3), c0.y + 1.2f, c0.z + (float)(Math.Sin(yaw) * .3));
            var radius = 2f;
            // A fresh 8-slot array each tick, so at most eight colliders are pushed per tick.
            var outs = Il2CppNative.il2cpp_array_new(colK, 8);
            // Passes pointers to the locals `pt` and `radius`. A failure is logged and the loop
            // reads whatever the array holds.
            try { call(physK, IntPtr.Zero, "OverlapSphereNonAlloc", 3, "UnityEngine.Vector3,System.Single,UnityEngine.Collider[]", new[] { (IntPtr)(&pt), (IntPtr)(&radius), outs }); } catch (Exception e) { ld_log($"tornado: OverlapSphereNonAlloc failed: {e.Message}"); }
            foreach (var cl in arrayObjects(outs))
            {
                // Stops at the first empty slot, because filled entries come first.
                if (cl == IntPtr.Zero) break;
                var ctr = call(colK, cl, "get_transform", 0, null); var rb = call(ClassHandles.Component, ctr, "GetComponent", 1, "System.Type", new[] { typeOf(ClassHandles.Rigidbody) });
                var kinematic = rb != IntPtr.Zero ? call(ClassHandles.Rigidbody, rb, "get_isKinematic", 0, null) : IntPtr.Zero;
                // Only bodies whose kinematic flag was read as false are pushed. A missing
                // Rigidbody or a failed read skips the collider.
                if (kinematic != IntPtr.Zero && !Unbox<bool>(kinematic))
                {
                    // Aims about a quarter turn (1.57 rad) ahead of the yaw, at speed 4. It adds 0
                    // to 2.99 at random on x and z and gives an upward 8.
                    var v = new Vec3((float)(Math.Cos(yaw + 1.57) * 4 + (double)RandomInt(300) / 100), 8, (float)(Math.Sin(yaw + 1.57) * 4 + (double)RandomInt(300) / 100));
                    call(ClassHandles.Rigidbody, rb, "set_velocity", 1, "UnityEngine.Vector3", new[] { (IntPtr)(&v) });
                }
            }
        }, null);
        ld_log("tornado");
        return true;
    }

    // ── black-hole burst ──────────────────────

    static byte[] anomalyVeilPNG()
    {
        // The ellipse is larger than the 480×270 canvas. Gradient positions run from the edge (0)
        // to the centre (1), so the edge colour blends to the centre colour by 75% of the way in
        // and stays flat after that.
        return drawPNG(480, 270, o => { using var d = new CanvasContext(o, 270); using var p = new GraphicsPath(); p.AddEllipse(-50, -155, 580, 580);
            using var b = new PathGradientBrush(p) { CenterPoint = new PointF(240, 135), CenterColor = System.Drawing.Color.FromArgb(ArgbFromComponents(.55, .15, .95, 0)), SurroundColors = new[] { System.Drawing.Color.FromArgb(ArgbFromComponents(.4, .05, .75, .85)) },
                InterpolationColors = new ColorBlend { Colors = new[] { System.Drawing.Color.FromArgb(ArgbFromComponents(.4, .05, .75, .85)), System.Drawing.Color.FromArgb(ArgbFromComponents(.55, .15, .95, 0)), System.Drawing.Color.FromArgb(ArgbFromComponents(.55, .15, .95, 0)) }, Positions = new float[] { 0, .75f, 1 } } };
            d.Graphics.FillPath(b, p); });
    }

    /// <summary>
    /// Clipped to a 480-pixel circle inset 16. The fixed seed 23 makes the same field every time.
    /// Of 420 stars, about 92% get radius 0.6–1.8 and the rest 1.8–3.4.
    /// </summary>
    static byte[] blackHoleStarsPNG() { return drawPNG(512, 512, o => { using var g = new CanvasContext(o, 512); using var c = new GraphicsPath(); c.AddEllipse(16, 16, 480, 480); g.Graphics.SetClip(c);
        g.SetFill(.01, 0, .03, 1); g.FillRect(0, 0, 512, 512); var rnd = new Drand48(23);
        for (int i = 0; i < 420; i++)
        {
            var x = rnd.Next() * 512; var y = rnd.Next() * 512; var r = rnd.Next() < .92 ? .6 + rnd.Next() * 1.2 : 1.8 + rnd.Next() * 1.6;
            var warm = .85 + rnd.Next() * .15; var extra = .85 + rnd.Next() * .15; var a = .5 + rnd.Next() * .5;
            g.SetFill(warm, extra, 1, a); g.FillEllipse(x - r, y - r, 2 * r, 2 * r);
        } using var hole = new GraphicsPath(); hole.AddEllipse(106, 106, 300, 300); using var falloff = new PathGradientBrush(hole) { CenterPoint = new PointF(256, 256) };
        falloff.InterpolationColors = new ColorBlend { Colors = new[] { System.Drawing.Color.FromArgb(0, 0, 0, 0), System.Drawing.Color.FromArgb(255, 0, 0, 0), System.Drawing.Color.FromArgb(255, 0, 0, 0) }, Positions = new float[] { 0, .55f, 1 } };
        g.Graphics.FillPath(falloff, hole); }); }

    /// <summary>
    /// Black, width 1, round caps. The caller disposes it.
    /// </summary>
    static Pen roundPen() { return new Pen(System.Drawing.Color.Black, 1) { StartCap = LineCap.Round, EndCap = LineCap.Round }; }
    /// <summary>Thin bright accretion disk.</summary>
    static byte[] blackHoleRingPNG() { return drawPNG(512, 512, o => { using var g = new CanvasContext(o, 512); using var ring = roundPen();
        // The fixed seed makes the arcs the same on each call.
        var rnd = new Drand48(5);
        // bright arcs spread around the ring
        for (int i = 0; i < 70; i++)
        {
            var radius = 150 + rnd.Next() * 95;
            var start = rnd.Next() * 2 * Math.PI;
            var sweep = .4 + rnd.Next() * 1.4;
            var brightness = .04 + rnd.Next() * .1;
            var alpha = .45 + rnd.Next() * .5;
            ring.Color = System.Drawing.Color.FromArgb(ArgbFromComponents(brightness, brightness, brightness, alpha));
            ring.Width = (float)(2 + rnd.Next() * 7);
            // Arcs lie at radius 150–245 around the centre. Angles are turned from radians to
            // degrees with the 180/π factor.
            g.Graphics.DrawArc(ring, (float)(256 - radius), (float)(256 - radius), (float)(2 * radius), (float)(2 * radius), (float)(start * 57.29577951308232), (float)(sweep * 57.29577951308232));
        }
        // knockout hole: redraw black so sparse arcs leave a clean hole behind
        ring.Color = System.Drawing.Color.Black; ring.Width = 10;
        g.Graphics.DrawEllipse(ring, 108, 108, 296, 296);
    }); }

    /// <summary>wide soft glow - darker than the disk, dimmed back behind it.</summary>
    static byte[] blackHoleGlowPNG()
    {
        return drawPNG(256, 256, o =>
        {
            // Positions run from edge (0) to centre (1), so the darkest band sits 45% in, about
            // radius 70 of 128. It is clear at both the rim and the centre.
            using var g = new CanvasContext(o, 256); using var p = new GraphicsPath(); p.AddEllipse(0, 0, 256, 256);
            using var b = new PathGradientBrush(p) { CenterPoint = new PointF(128, 128) };
            // Premultiplied close: alpha 0 has no color, so no outer RGB residue.
            b.InterpolationColors = new ColorBlend { Colors = new[] { System.Drawing.Color.FromArgb(0, 0, 0, 0), System.Drawing.Color.FromArgb(ArgbFromComponents(0, 0, 0, .85)), System.Drawing.Color.FromArgb(0, 0, 0, 0), System.Drawing.Color.FromArgb(0, 0, 0, 0) }, Positions = new float[] { 0, .45f, .65f, 1 } };
            g.Graphics.FillPath(b, p);
        });
    }

    /// <summary>Radial streaks and pinpricks around the center.</summary>
    static byte[] blackHoleStreaksPNG()
    {
        return drawPNG(512, 512, o =>
        {
            using var g = new CanvasContext(o, 512); using var pen = roundPen();
            // The fixed seed 41 is shared by both loops, so the pinpricks depend on the streak
            // draws before them.
            var rnd = new Drand48(41);
            // faint long radial streaks spreading outward
            for (int i = 0; i < 150; i++)
            {
                var angle = rnd.Next() * 2 * Math.PI;
                var start = 150 + rnd.Next() * 80;
                var length = 20 + rnd.Next() * 60;
                var brightness = .02 + rnd.Next() * .2;
                var width = 1.5 + rnd.Next() * 4;
                var alpha = .35 + rnd.Next() * .55;
                pen.Color = System.Drawing.Color.FromArgb(ArgbFromComponents(brightness, brightness, brightness, alpha));
                pen.Width = (float)width;
                // The outer end sits at start+length and the inner end at start, rotated 0.12 rad,
                // so streaks slant. With start 150 and length 20 they run from radius 170 to 150.
                g.Graphics.DrawLine(pen, (float)(256 + Math.Cos(angle) * (start + length)), (float)(256 + Math.Sin(angle) * (start + length)), (float)(256 + Math.Cos(angle + .12) * start), (float)(256 + Math.Sin(angle + .12) * start));
            }
            // scattered grey pinpricks on the same radial field
            for (int i = 0; i < 120; i++)
            {
                var angle = rnd.Next() * 2 * Math.PI;
                // Pinpricks lie 140–250 pixels from the centre.
                var radius = 140 + rnd.Next() * 110;
                var size = 1 + rnd.Next() * 3;
                var brightness = .15 + rnd.Next() * .5;
                g.SetFill(brightness, brightness, brightness, .6);
                g.FillEllipse(256 + Math.Cos(angle) * radius - size, 256 + Math.Sin(angle) * radius - size, 2 * size, 2 * size);
            }
        });
    }

    /// <summary>
    /// Zero handles return zero without a call. `g_failed` is cleared before and after, so an
    /// absent component is not reported as a failure.
    /// </summary>
    static IntPtr componentOf(IntPtr go, IntPtr klass) { if (go == IntPtr.Zero || klass == IntPtr.Zero) return IntPtr.Zero; g_failed = false; var r = call(ClassHandles.GameObject, go, "GetComponent", 1, "System.Type", new[] { typeOf(klass) }); g_failed = false; return r; }

    /// <summary>
    /// While one is active, it returns true without starting another.
    /// </summary>
    static bool blackHole(double seconds)
    {
        if (g_blackHole) return true;
        // The duration is clamped to 6–14 s: 20 gives 14 and 2 gives 6.
        var fx = g_fxOnly; seconds = Math.Max(6, Math.Min(seconds, 14));
        originView(out var o, out var fwd);
        // Only a NaN origin aborts. `originView`'s own result is not checked here.
        if (float.IsNaN(o.x)) return false;
        g_blackHole = true;
        var at = new Vec3(o.x + fwd.x * 4.5f, o.y + .2f, o.z + fwd.z * 4.5f);
        // The four textures are drawn through `onDrawThread`, then `post` queues the open for the
        // next drain. The method returns true before the effect has opened. `g_blackHole` is
        // cleared if the bridge is not ready or the open throws.
        onDrawThread(() => { var starsPNG = blackHoleStarsPNG(); var ringPNG = blackHoleRingPNG(); var glowPNG = blackHoleGlowPNG(); var streaksPNG = blackHoleStreaksPNG(); post(() =>
        {
            if (!g_ready) { g_blackHole = false; return; }
            try { blackHoleOpen(at, seconds, glowPNG, starsPNG, ringPNG, streaksPNG, fx); } catch (Exception e) { ld_log("black hole: " + e.Message); g_blackHole = false; }
        }); });
        return true;
    }

    static byte[] bankruptStampPNG(string word)
    {
        return drawPNG(1400, 440, o =>
        {
            using var g = new CanvasContext(o, 440);
            // Ink is one red used for both borders and the word.
            var ink = (.86, .1, .12);
            g.SetStroke(ink.Item1, ink.Item2, ink.Item3, 1);
            using var outer = bkRoundRect(24, 24, 1352, 392, 46); using var op = new Pen(g.StrokeColor, 22) { LineJoin = LineJoin.Round }; g.Graphics.DrawPath(op, outer);
            using var inner = bkRoundRect(58, 58, 1284, 324, 30); using var ipn = new Pen(g.StrokeColor, 8) { LineJoin = LineJoin.Round }; g.Graphics.DrawPath(ipn, inner);
            cgText(g, word, 230, ink.Item1, ink.Item2, ink.Item3, 700, 138, 1180, 1);
            // paint-hole emulation: punch random elliptical transparent gaps all over the stamp.
            { var rnd = new Drand48(7); var oldMode = g.Graphics.CompositingMode; var oldSmooth = g.Graphics.SmoothingMode; g.Graphics.CompositingMode = CompositingMode.SourceCopy; g.Graphics.SmoothingMode = SmoothingMode.None; using var hole = new SolidBrush(System.Drawing.Color.FromArgb(0, 0xDB, 0x1A, 0x1F));
                for (int i = 0; i < 900; i++) { var r = 1.5 + rnd.Next() * 7.0; var x = rnd.Next() * 1400; var y = rnd.Next() * 440; var rx = r * (0.6 + rnd.Next() * .8); g.Graphics.FillEllipse(hole, (float)x, (float)y, (float)r, (float)rx); } g.Graphics.CompositingMode = oldMode; g.Graphics.SmoothingMode = oldSmooth; }
        });
    }

    /// <summary>
    /// Four quarter arcs of diameter 2r go clockwise from the top-left, and `CloseFigure` joins
    /// them with straight edges. The caller disposes the path. For e.g. r 46 on a 1352×392 box the
    /// corners fit, since 2r is under both sides.
    /// </summary>
    static GraphicsPath bkRoundRect(double x, double y, double w, double h, double r)
    {
        var gp = new GraphicsPath(); var d = (float)(2 * r);
        gp.AddArc((float)x, (float)y, d, d, 180, 90); gp.AddArc((float)(x + w - d), (float)y, d, d, 270, 90); gp.AddArc((float)(x + w - d), (float)(y + h - d), d, d, 0, 90); gp.AddArc((float)x, (float)(y + h - d), d, d, 90, 90); gp.CloseFigure(); return gp;
    }
}
