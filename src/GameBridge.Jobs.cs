/*
 * Holds the small jobs and helpers that a Unity IL2CPP game bridge schedules through after, every
 * and post. Each job object carries the state one delayed, repeated or background action needs.
 * CanvasContext draws sign pictures with GDI+ in y-up coordinates. Effect states drive the
 * tornado, the black hole and the bankruptcy screen frame by frame through engine calls.
 * Background loaders download or render a picture off the main thread and post the engine work
 * back. Serial numbers let stale scheduled callbacks do nothing, and two trackers wait for the
 * room to settle after a co-op reset before coopResetFinish runs the held actions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace VelleLix;

public static partial class GameBridge
{
    // Drawing context over a Graphics with a y-up coordinate system.
    sealed partial class CanvasContext : IDisposable {
        /// <summary>
        /// The caller keeps ownership of this Graphics: Dispose frees only the brush and the pen
        /// below.
        /// </summary>
        public readonly Graphics Graphics;
        /// <summary>
        /// Fill and stroke start black, with a 1-unit pen, until SetFill, SetStroke or SetLineWidth
        /// change them.
        /// </summary>
        readonly SolidBrush fill = new SolidBrush(System.Drawing.Color.Black);
        readonly Pen stroke = new Pen(System.Drawing.Color.Black, 1f);

        /// <summary>
        /// The argument must be a Graphics, or the cast throws. GDI+ prepends transforms, so a
        /// point is flipped first and shifted second: y' = height − y. With height 128, y = 8 lands
        /// 120 pixels from the top, near the bottom edge.
        /// </summary>
        public CanvasContext(object o, float height) {
            Graphics = (Graphics)o;
            Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            Graphics.TranslateTransform(0f, height);
            Graphics.ScaleTransform(1f, -1f);
        }

        /// <summary>
        /// Changes the one shared brush, so every later fill uses this colour until the next
        /// SetFill.
        /// </summary>
        public void SetFill(double r, double gg, double b, double a) {
            fill.Color = System.Drawing.Color.FromArgb(ColorToArgb(r, gg, b, a));
        }

        public void SetStroke(double r, double gg, double b, double a) {
            stroke.Color = System.Drawing.Color.FromArgb(ColorToArgb(r, gg, b, a));
        }

        /// <summary>
        /// The flip has a scale of magnitude 1, so a width of 2 still draws 2 pixels wide.
        /// </summary>
        public void SetLineWidth(double w) {
            stroke.Width = (float)w;
        }
    }

    private sealed partial class CanvasContext : IDisposable
    {
        /// <summary>
        /// Returns the brush object itself, so colour changes made through SetFill show through
        /// this reference.
        /// </summary>
        public SolidBrush FillBrush
        {
            get { return fill; }
        }

        public System.Drawing.Color StrokeColor
        {
            get { return stroke.Color; }
        }

        /// <summary>
        /// In the flipped space (x, y) is the visual bottom-left corner. FillRect(0, 0, 512, 8) on
        /// a 128-high context fills the bottom 8 pixel rows.
        /// </summary>
        public void FillRect(double x, double y, double w, double h)
        {
            Graphics.FillRectangle(fill, (float)x, (float)y, (float)w, (float)h);
        }

        public void FillEllipse(double x, double y, double w, double h)
        {
            Graphics.FillEllipse(fill, (float)x, (float)y, (float)w, (float)h);
        }

        public void StrokeEllipse(double x, double y, double w, double h)
        {
            Graphics.DrawEllipse(stroke, (float)x, (float)y, (float)w, (float)h);
        }

        public void StrokeLine(double x0, double y0, double x1, double y1)
        {
            Graphics.DrawLine(stroke, (float)x0, (float)y0, (float)x1, (float)y1);
        }

        /// <summary>
        /// The points are taken in the same y-up coordinates as the other calls.
        /// </summary>
        public void FillPolygon(PointF[] pts)
        {
            Graphics.FillPolygon(fill, pts);
        }

        /// <summary>
        /// Leaves Graphics untouched, since the context never owned it.
        /// </summary>
        public void Dispose()
        {
            fill.Dispose();
            stroke.Dispose();
        }
    }

    /// <summary>
    /// Instance is one shared object whose methods keep no per-call state, so any of them can serve
    /// as a delegate target. The static fields are delegate slots typed for JSON selectors, canvas
    /// drawing callbacks, string maps and plain actions.
    /// </summary>
    [Serializable]
    private sealed class Callbacks
    {
        public static Func<JsonProperty, string> NameSelector;
        public static Func<JsonProperty, JsonElement> ValueSelector;
        public static Func<JsonElement, JsonElement> CloneSelector;
        public static Action<double> SetAmount;
        public static Action OnStartup;
        public static Action OnShutdown;
        public static Action<object> Draw1;
        public static Action<object> Draw2;
        public static Action<object> Draw3;
        public static Action<object> Draw4;
        public static Action<object> Draw5;
        public static Func<string, string> StringMap;
        public static Action<object> Draw6;
        public static Action<object> Draw7;
        public static Action<object> Draw8;
        public static Action<object> Draw9;
        public static Action Action1;
        public static Predicate<string> StringFilter1;
        public static Predicate<string> StringFilter2;
        public static Action Action2;
        public static Action Action3;
        public static Action<object> Draw10;
        public static Action<object> Draw11;
        public static Action Action4;
        public static ThreadStart WorkerStart;
        public static Action Action5;
        public static Action<object> Draw12;
        public static Func<KeyValuePair<string, JsonNode>, string> NodeKeySelector1;
        public static Action Action6;
        public static Action<object> Draw13;
        public static Func<ValueTuple<string, double, string>, string> EntryNameSelector;
        public static Func<KeyValuePair<string, JsonNode>, string> NodeKeySelector2;
        public static Action Action7;
        public static Action<object> Draw14;
        public static Action<double> TickHandler2;
        public static Action Action8;
        public static Action Action9;
        public static Action Action10;
        public static Func<JsonElement, string> KeySelector;
        public static readonly Callbacks Instance = new Callbacks();

        /// <summary>
        /// A cloned JsonElement no longer depends on its JsonDocument, so it stays usable after
        /// that document is disposed.
        /// </summary>
        internal JsonElement CloneElement(JsonElement e)
        {
            return e.Clone();
        }

        /// <summary>
        /// This removes the root that TornadoState.tick looks up by the same name, so any tick
        /// still scheduled afterwards returns at once.
        /// </summary>
        internal void DestroyFireSign()
        {
            destroyNamed("evronia-fire");
        }

        internal void DestroyTornadoSign()
        {
            destroyNamed("evronia-tornado");
        }

        internal string Identity(string d)
        {
            return d;
        }

        internal void ClearBankrupting()
        {
            g_bankrupting = false;
        }

        internal void RestockRounds()
        {
            restockInRounds();
        }

        /// <summary>
        /// The g_ready check is made when the callback runs, not when it was scheduled.
        /// </summary>
        internal void ViewerTagsTickIfReady()
        {
            if (g_ready)
            {
                viewerTagsTick();
            }
        }

        /// <summary>
        /// When the game is not ready, g_roofTick is cleared instead of ticking. This is the same
        /// flag-and-tick pairing that ShowTag uses with g_viewerTagTick.
        /// </summary>
        internal void RoofTickIfReady()
        {
            if (g_ready)
            {
                roofTick();
                return;
            }
            g_roofTick = false;
        }

        /// <summary>
        /// The using block disposes the canvas once the sign is drawn. The picture is 512 × 128 and
        /// is painted in order: a dark background, an 8-unit green band along y 0–8, then the text.
        /// </summary>
        internal void DrawOpenSign(object o)
        {
            using (CanvasGraphics canvas = new CanvasGraphics(o, 128f))
            {
                canvas.SetFill(0.07, 0.08, 0.09, 1d);
                canvas.FillRect(0d, 0d, 512d, 128d);
                canvas.SetFill(0.2, 0.85, 0.45, 1d);
                canvas.FillRect(0d, 0d, 512d, 8d);
                cgText(canvas, "1. OG  ↑", 70d, 1d, 1d, 1d, 256d, 36d, 460d, 1);
            }
        }

        /// <summary>
        /// Restocks first, closes messages for 10 s, then schedules four attempts at the displays.
        /// </summary>
        internal void OpenMessagesAndPlaceDisplays()
        {
            restockInRounds();
            closeMessagesFor(10d);
            // The delays run 3, 6, 9 and 12 s, so four callbacks are scheduled. Each one checks
            // g_ready at its own time, so attempts that come while the game is not ready are
            // skipped and the others still run.
            for (double delay = 3d; delay <= 12d; delay += 3d)
            {
                after(delay, () =>
                {
                    if (g_ready)
                    {
                        placeUpstairsDisplays();
                    }
                });
            }
        }

        internal void FurnishUpstairsIfReady()
        {
            if (g_ready)
            {
                furnishUpstairs();
            }
        }

        /// <summary>
        /// Gives null when the element has no string "key".
        /// </summary>
        internal string ReadKey(JsonElement f)
        {
            return jstr(f, "key");
        }
    }

    /// <summary>
    /// Gives null both when the key is missing and when its value is not a string; {"key": 5}
    /// yields null. The element must be a JSON object, or TryGetProperty throws
    /// InvalidOperationException.
    /// </summary>
    private static string jstr(JsonElement def, string key)
    {
        return def.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private sealed class TempEntry
    {
        public string key;

        /// <summary>
        /// Restores the entry when its expiry is at most 0.5 s away or already past. With until =
        /// 100 and now = 99.6 the difference is 0.4, so it restores. A key missing from g_tempUntil
        /// does nothing.
        /// </summary>
        internal void RestoreIfExpired()
        {
            if (g_tempUntil.TryGetValue(key, out double until) && until - now() <= 0.5)
            {
                restoreTemp(key);
            }
        }
    }

    private sealed class IntervalJob
    {
        public double start;
        public double duration;
        public Action done;
        public Action<double> tick;
        public double interval;

        /// <summary>
        /// start must be set before the first Step. Elapsed time is measured from start rather than
        /// counted in steps, so late scheduling never lengthens the run. With duration 3 and
        /// interval 0.5, about six ticks run, and the first Step at elapsed ≥ 3 runs done instead
        /// of tick.
        /// </summary>
        internal void Step()
        {
            double elapsed = now() - start;
            if (elapsed >= duration)
            {
                // done may be null, but tick is called without a null check and must be set.
                done?.Invoke();
                return;
            }
            tick(elapsed);
            // Each step schedules the next one, so the chain ends only through the duration check
            // above.
            after(interval, Step);
        }
    }

    private sealed class CollisionProxy
    {
        public Vec3 Center;
        public nint physK;
        public bool HasEffect;
        public nint colK;
    }

    /// <summary>
    /// The tornado's state: where it stands, whether it only shows (fxOnly, no push), and the
    /// physics classes it pushes with.
    /// </summary>
    private sealed class TornadoState
    {
        public bool fxOnly;
        public nint physK;
        public nint colK;
        public Vec3 Origin;

        /// <summary>
        /// One step of the vortex: the slabs circle and rise, and unless it only shows, loose
        /// bodies near its middle are flung up and around.
        /// </summary>
        internal unsafe void tick(double t)
        {
            // The root is looked up anew on every step, so once the tornado is destroyed its
            // remaining ticks do nothing.
            nint root = findRootUncached("evronia-tornado");
            if (root == IntPtr.Zero)
            {
                return;
            }
            nint tr = goTransform(root);
            // The spin turns 5 radians per second of run time.
            double yaw = t * 5d;
            for (int i = 0; i < 12; i++)
            {
                // Slab i sits 1.1 rad further round than slab i−1, so the twelve slabs wind about
                // two full turns in a spiral.
                double a = yaw + i * 1.1;
                // The slabs keep rising at 0.35 per second for the whole run.
                float lift = (float)(0.25 + i * 0.28 + t * 0.35), rad = (float)(0.12 + i * 0.035), w = 0.25f + i * 0.13f;
                // Slab i is moved as child i of the root. Higher slabs are wider and circle
                // further out: slab 11 is 1.68 wide on a 0.505 radius, against 0.25 on 0.12 for
                // slab 0. Each width also wobbles by ±0.05 while the thickness stays 0.08.
                moveChild(tr, i, new Vec3((float)Math.Cos(a) * rad, lift, (float)Math.Sin(a) * rad),
                    new Vec3(w + (float)Math.Sin(0.7 * i + t * 4d) * 0.05f, 0.08f, w + (float)Math.Sin(0.3 * i + t * 4d) * 0.05f));
            }
            // Clears any failure flag the moves left, so the push below is not affected by a
            // missed slab.
            g_failed = false;
            if (fxOnly)
            {
                return;
            }
            // The pull centre circles 0.3 around the origin at the current yaw, 1.2 above it. The
            // sphere has a radius of 2.
            Vec3 pt = new Vec3(Origin.x + (float)Math.Cos(yaw) * 0.3f, Origin.y + 1.2f, Origin.z + (float)Math.Sin(yaw) * 0.3f);
            float radius = 2f;
            // A fresh 8-slot buffer, so at most eight colliders are pushed per step; the unused
            // slots stay null.
            nint found = Il2CppNative.il2cpp_array_new(colK, 8);
            // OverlapSphereNonAlloc is static, hence the zero instance. The vector and the radius
            // are passed as pointers to these stack locals, which stay valid for the length of the
            // call.
            call(physK, IntPtr.Zero, "OverlapSphereNonAlloc", 3, "UnityEngine.Vector3,System.Single,UnityEngine.Collider[]", (IntPtr)(&pt), (IntPtr)(&radius), found);
            foreach (nint col in arrayObjects(found))
            {
                // The non-alloc overlap fills its buffer from the start, so the first null slot
                // ends the hits.
                if (col == IntPtr.Zero)
                {
                    break;
                }
                nint rb = call(colK, col, "get_attachedRigidbody", 0, null);
                // get_isKinematic returns a boxed bool, which Unbox reads below. A zero result
                // means the body is missing or the call failed.
                nint kinematic = rb != IntPtr.Zero ? call(ClassHandles.Rigidbody, rb, "get_isKinematic", 0, null) : IntPtr.Zero;
                // No body, a failed call or a kinematic body: nothing to throw.
                if (kinematic == IntPtr.Zero || Unbox<bool>(kinematic))
                {
                    continue;
                }
                // Roughly along the spin (yaw + 90°), up to 3 of sideways jitter and a fixed 8
                // upward.
                Vec3 v = new Vec3((float)(Math.Cos(yaw + 1.57) * 4 + rnd(300) / 100.0), 8f, (float)(Math.Sin(yaw + 1.57) * 4 + rnd(300) / 100.0));
                call(ClassHandles.Rigidbody, rb, "set_velocity", 1, "UnityEngine.Vector3", (IntPtr)(&v));
            }
            g_failed = false;
        }
    }

    private sealed class BlackHoleState
    {
        public nint RigidbodyHandle;
        public Vec3 Position;
        public nint physK;
        public nint colK;
        public HashSet<nint> seen;
        public List<BlackHoleBody> pulled;
        public double tNow;
        public double lastScan;
        public List<nint> slots;
        public nint slotK;
        public bool fx;
        public Queue<ValueTuple<int, Vec3>> looseQueue;
        public double lastTick;
        public nint rootH;
        public double closeAt;
        public bool dropped;
        public nint[] imgT;
        public nint[] imgRaw;
        public int taken;
        public double lastTake;
        public int eaten;
        public List<nint> texH;

        /// <summary>
        /// Spawns at most `most` queued items and stops early if the queue runs dry. With most = 3
        /// and five queued, three spawn now and two wait for the next call. Each spawn has its own
        /// try, so one failure is logged and the rest still run.
        /// </summary>
        internal void SpawnLooseBatch(int most)
        {
            for (int n = 0; n < most && looseQueue.Count > 0; n++)
            {
                (int index, Vec3 spot) = looseQueue.Dequeue();
                try
                {
                    blackHoleSpawnLoose(index, spot);
                }
                catch (Exception e)
                {
                    ld_log("black hole: loose product: " + e.Message);
                }
                g_failed = false;
            }
        }
    }

    /// <summary>
    /// Frees a GC handle and clears it; with destroy, the engine object it kept is destroyed first.
    /// </summary>
    private static void freeHandle(ref nint h, bool destroy)
    {
        // Calling this on a cleared handle does nothing, so freeing twice is harmless.
        if (h == IntPtr.Zero)
        {
            return;
        }
        // The target is read before the handle is freed, since the handle is the only way to reach
        // it.
        nint o = Il2CppNative.il2cpp_gchandle_get_target(h);
        // Objects already destroyed on the native side are not destroyed again.
        if (destroy && unityAlive(o))
        {
            unityDestroy(o);
        }
        Il2CppNative.il2cpp_gchandle_free(h);
        // h is passed by ref so the caller's own field is cleared, not a copy.
        h = IntPtr.Zero;
    }

    /// <summary>
    /// Whether an engine object still has its native side; a destroyed one keeps its managed shell
    /// with m_CachedPtr cleared. Without that field there is no telling, and it counts as alive.
    /// </summary>
    private static unsafe bool unityAlive(nint o)
    {
        if (o == IntPtr.Zero)
        {
            return false;
        }
        // The field lookup waits until ClassHandles.Object is known, then is cached in
        // s_cachedPtrField for every later call.
        if (s_cachedPtrField == IntPtr.Zero && ClassHandles.Object != IntPtr.Zero)
        {
            s_cachedPtrField = Il2CppNative.il2cpp_class_get_field_from_name(ClassHandles.Object, "m_CachedPtr");
        }
        if (s_cachedPtrField == IntPtr.Zero)
        {
            return true;
        }
        // Reads the pointer-sized field straight into this local.
        nint native = IntPtr.Zero;
        Il2CppNative.il2cpp_field_get_value(o, s_cachedPtrField, &native);
        return native != IntPtr.Zero;
    }

    /// <summary>
    /// Whether the player is in the store: behind its front, in the frame of its name sign as the
    /// store scan takes it (within the scan's grid), under a roof as the scan counts a cell inside,
    /// and nearer the sign than the police station. The sign's class (K) and transform (A) and the
    /// player's class (P) and transform (B) are looked up without gameCall, which would log every
    /// miss on each look; g_worldInside keeps the last answer, and a change is logged.
    /// </summary>
    private static bool inStore()
    {
        if (s_inStoreK == IntPtr.Zero) s_inStoreK = gameClass(kCustomization);
        if (s_inStoreP == IntPtr.Zero) s_inStoreP = gameClass("FirstPersonController");
        // live gives zero when the handle is empty or its object was destroyed. The stale handle
        // is then freed without destroying anything, since the object belongs to the game, and the
        // sign is looked up again.
        if (live(s_inStoreA) == IntPtr.Zero)
        {
            freeHandle(ref s_inStoreA, false);
            nint text = fieldValue<nint>(instanceOf(s_inStoreK), s_inStoreK, "m_ShopNameText", IntPtr.Zero);
            if (text != IntPtr.Zero) s_inStoreA = keep(transformOf(text));
        }
        if (live(s_inStoreB) == IntPtr.Zero)
        {
            freeHandle(ref s_inStoreB, false);
            nint fpc = instanceOf(s_inStoreP);
            if (fpc != IntPtr.Zero) s_inStoreB = keep(transformOf(fpc));
        }
        // If either lookup failed, inside stays false and the player counts as out of the store.
        nint sign = live(s_inStoreA), player = live(s_inStoreB);
        bool inside = false;
        if (sign != IntPtr.Zero && player != IntPtr.Zero)
        {
            Vec3 a = tpos(sign), p = tpos(player), fw = tForward(sign);
            // Forward flattened to the ground plane. A sign facing straight up or down gives m ≈
            // 0, which the m > 0.01 test below rejects.
            float m = MathF.Sqrt(fw.x * fw.x + fw.z * fw.z);
            // f is the unit forward and r is f turned a quarter round about the vertical: f = (0,
            // 0, 1) gives r = (1, 0, 0).
            var frame = new StoreFrame { a = a, f = new Vec3(fw.x / m, 0, fw.z / m), r = new Vec3(fw.z / m, 0, -fw.x / m) };
            // frameCoords runs before the m check, so with a near-zero m its results are unused
            // rather than trusted.
            frameCoords(in frame, p, out float u, out float v);
            // The tests are ordered cheapest first. u > 0 means in front of the sign along f. The
            // ray test looks straight up from 1 above the player for a roof within 12. The station
            // comparison applies only once g_stFound is set.
            inside = m > 0.01f && u > 0f && scanCellOf(u, v, out _, out _) && rayHit(MakeVec(p.x, p.y + 1f, p.z), MakeVec(0, 1, 0), 12f, out _)
                && (!g_stFound || FlatDistance(p, a) < FlatDistance(p, StationOrigin));
        }
        g_failed = false;
        // Logs only when the answer changes, comparing against the value stored from the last
        // call.
        if ((inside ? 1 : 0) != g_worldInside) ld_log(inside ? "player in the store" : "player out of the store");
        g_worldInside = inside ? 1 : 0;
        return inside;
    }

    private sealed class BankruptShow
    {
        public nint rootH;
        public BkPiece[] gStep;
        public BkPiece gVignette;
        public BkPiece gStamp;
        public BkPiece gLiquid;
        public BkPiece gSolid;
        public BkPiece gCard;
        public BkPiece gTitle;
        public BkPiece gTrack;
        public BkPiece gFill;
        public List<nint> texs;
        public bool resetDone;
        public Action reset;
        public double start;
        public double total;
        public double resetAt;
        public double gone;
        public Func<bool> ready;
        public double lastLook;
        public double welcome;
        public bool unpaused;
        public bool cleared;
        public int nSteps;
        public int frames;

        /// <summary>
        /// Ends the show; Animate calls it on timeout, on a lost root, or after the final fade.
        /// </summary>
        internal void Finish()
        {
            // Destroying the root takes the pieces under it along, so their handles below are only
            // freed.
            freeHandle(ref rootH, true);
            // Gathers the step labels and every single piece into one sequence; pieces that were
            // never made are null and are skipped.
            IEnumerable<BkPiece> pieces = gStep.Append(gVignette).Append(gStamp).Append(gLiquid).Append(gSolid)
                .Append(gCard).Append(gTitle).Append(gTrack).Append(gFill);
            foreach (BkPiece piece in pieces)
            {
                if (piece != null)
                {
                    Il2CppNative.il2cpp_gchandle_free(piece.transform);
                    Il2CppNative.il2cpp_gchandle_free(piece.raw);
                }
            }
            // Each texture is destroyed through a local copy of its handle, and the list is then
            // emptied.
            for (int i = 0; i < texs.Count; i++)
            {
                nint tex = texs[i];
                freeHandle(ref tex, true);
            }
            texs.Clear();
            g_failed = false;
            // If the show ends before its reset ran, for example because the root vanished, the
            // reset still runs here, exactly once, thanks to resetDone.
            if (!resetDone)
            {
                resetDone = true;
                bankruptRunReset(reset);
            }
            ld_log("bankrupt show over");
        }

        /// <summary>
        /// Runs about every 16 ms. The timeline, in seconds from start: the vignette fades in over
        /// 0.35, the stamp drops from 0.15, the liquid floods from 2.4 to 3.4, the card appears
        /// from 3.6 to 4.0, and the reset runs at resetAt. Once the store is back, everything fades
        /// out.
        /// </summary>
        internal void Animate()
        {
            g_failed = false;
            double t = now() - start;
            nint root = Il2CppNative.il2cpp_gchandle_get_target(rootH);
            // Ends at once when total is reached or the root is gone or destroyed.
            if (t >= total || root == IntPtr.Zero || !unityAlive(root))
            {
                Finish();
                return;
            }
            // From 1.5 s after the reset, each frame checks for the store being back, through the
            // ready callback or else inStore. gone records the first time it is.
            if (resetDone && t > resetAt + 1.5 && gone < 0d)
            {
                if (ready != null ? ready() : inStore())
                {
                    gone = t;
                }
            }
            // For 10 s after gone, windows are closed every 0.25 s. welcome records the last time
            // that closed something.
            if (gone >= 0d && t - lastLook > 0.25 && t < gone + 10d)
            {
                lastLook = t;
                if (bankruptCloseWindows())
                {
                    welcome = t;
                }
            }
            // Until gone is known, fadeAt is 1e9, so no fade can start. With gone = 20 and welcome
            // = 21, fadeAt = max(22.5, 22.5) = 22.5.
            double fadeAt = gone < 0d ? 1e+09 : Math.Max(gone + 2.5, (welcome >= 0d ? welcome : gone) + 1.5);
            if (gone >= 0d && t >= fadeAt && !unpaused)
            {
                unpaused = true;
                bankruptUnpause();
            }
            // The show ends only after the fade (fadeAt + 0.9) and the 10 s window after gone have
            // both passed. In the example above that is t ≥ 30.
            if (gone >= 0d && t > fadeAt + 0.9 && t >= gone + 10d)
            {
                Finish();
                return;
            }
            // The next frame is scheduled before posing. After the fade, frames keep coming only
            // to reach the end test, and posing is skipped.
            after(0.016, Animate);
            if (t > fadeAt + 0.9)
            {
                return;
            }

            // The fade is 1 until fadeAt, then goes linearly to 0 at fadeAt+0.8.
            float fade = (float)Math.Min(1d, Math.Max(0d, 1d - (t - fadeAt) / 0.8));
            // The vignette ramps in over 0.35 s and drops to zero once the flood has cleared the
            // screen.
            bkPose(gVignette, new Vec2(0f, 0f), 1f, 0f, Math.Min(1f, (float)t / 0.35f) * (cleared ? 0f : fade));

            // The stamp starts at 0.15 s. Its scale falls from 3.2 as 3.2 − 2.2·easeBack, its
            // alpha reaches 1 at stampT 0.5 (t ≈ 0.31), and both are zero before it starts.
            float stampT = (float)(t - 0.15) / 0.32f;
            // Between 0.4 and 0.85 s the stamp shakes by up to 26 units, shrinking linearly to
            // nothing.
            float shake = t > 0.4 && t < 0.85 ? (float)(1d - (t - 0.4) / 0.45) * 26f : 0f;
            Vec2 stampPos = new Vec2(shake > 0f ? frand(-shake, shake) : 0f, 120f + (shake > 0f ? frand(-shake, shake) : 0f));
            bkPose(gStamp, stampPos, stampT <= 0f ? 0f : 3.2f - 2.2f * easeBack(stampT), -8f,
                stampT <= 0f || cleared ? 0f : Math.Min(1f, stampT * 2f));

            double flood = Math.Min(1d, Math.Max(0d, (t - 2.4) / 1d));
            // The flood runs from 2.4 to 3.4 s, moving the liquid from y = 1700 to −400. At flood
            // 0.5, 2100·0.5^1.7 ≈ 646, so it sits near y = 1054.
            float liquidY = (float)(1700d - 2100d * Math.Pow(flood, 1.7));
            bkPose(gLiquid, new Vec2(0f, liquidY), 1f, 0f, (t >= 2.4 ? 1 : 0) * fade);
            // The solid cover fades in over the last fifth of the flood, from 0.8 to 1.
            bkPose(gSolid, new Vec2(0f, 0f), 1f, 0f, (float)Math.Min(1d, Math.Max(0d, (flood - 0.8) / 0.2)) * fade);

            // Once the flood is complete, every toast is freed, once only, because cleared stays
            // set.
            if (flood >= 1d && !cleared)
            {
                cleared = true;
                foreach (Toast toast in g_toasts)
                {
                    toastFree(toast);
                }
                g_toasts.Clear();
            }

            float card = (float)Math.Min(1d, Math.Max(0d, (t - 3.6) / 0.4)) * fade;
            bkPose(gCard, new Vec2(0f, 0f), 1f, 0f, card);
            bkPose(gTitle, new Vec2(0f, 36f), 1f, 0f, card);
            bkPose(gTrack, new Vec2(0f, -4f), 1f, 0f, card);

            // Before the reset the bar eases toward 92 % at resetAt. With resetAt = 13.6 and t =
            // 8.6, progressT = 0.5 and progress = 0.92·(1 − 0.33) ≈ 0.62.
            double progressT = Math.Min(1d, Math.Max(0d, (t - 3.6) / (resetAt - 3.6)));
            double progress = 0.92 * (1d - Math.Pow(1d - progressT, 1.6));
            if (gone >= 0d)
            {
                // Once the store is back, the bar climbs from 92 % to 100 % over 1.4 s.
                progress = 0.92 + 0.08 * Math.Min(1d, (t - gone) / 1.4);
            }
            // The centre sits at −220 + w/2, so the left edge stays fixed at −220 while the bar
            // grows right to 220 at full width (440).
            float fillWidth = (float)(440d * progress);
            bkSize(gFill, new Vec2(-220f + fillWidth / 2f, -4f), new Vec2(fillWidth, 8f), card);

            // Steps advance evenly between 3.6 s and resetAt, and the last one is held back until
            // the reset is done. With nSteps = 5 and resetAt = 13.6, each step lasts 2.5 s and t =
            // 8.6 shows step 2.
            int step = resetDone
                ? nSteps - 1
                : Math.Min(nSteps - 2, (int)Math.Max(0d, (t - 3.6) / ((resetAt - 3.6) / (nSteps - 1))));
            for (int i = 0; i < nSteps; i++)
            {
                bkPose(gStep[i], new Vec2(0f, -42f), 1f, 0f, i == step ? card : 0f);
            }

            // The reset runs on the second frame that finds resetAt reached, the card fully shown
            // and the flood complete; it is guarded by resetDone.
            if (!resetDone && t >= resetAt && card >= 1f && flood >= 1d)
            {
                frames++;
                if (frames >= 2)
                {
                    resetDone = true;
                    bankruptRunReset(reset);
                }
            }
        }
    }

    /// <summary>
    /// One piece of the bankruptcy screen: its place on the 1920 × 1080 canvas, its scale, its turn
    /// in degrees and its opacity. A missing piece is skipped.
    /// </summary>
    private static unsafe void bkPose(BkPiece p, Vec2 pos, float scale, float turn, float alpha)
    {
        // A null piece, or one whose transform is gone, gives zero here, and bkShown then turns
        // the call into a no-op.
        nint t = p == null ? IntPtr.Zero : live(p.transform);
        if (!bkShown(p, t, alpha))
        {
            return;
        }
        // The z scale stays 1 and the turn is about z only, since the pieces are flat canvas
        // images.
        Vec3 s = new Vec3(scale, scale, 1f);
        Vec3 e = new Vec3(0f, 0f, turn);
        call(ClassHandles.RectTransform, t, "set_anchoredPosition", 1, "UnityEngine.Vector2", (nint)(&pos));
        call(ClassHandles.Transform, t, "set_localScale", 1, "UnityEngine.Vector3", (nint)(&s));
        call(ClassHandles.Transform, t, "set_localEulerAngles", 1, "UnityEngine.Vector3", (nint)(&e));
        graphicColor(live(p.raw), 1f, 1f, 1f, alpha);
        g_failed = false;
    }

    /// <summary>
    /// Like bkPose, but the piece is sized instead of scaled; the progress bar's fill grows this way.
    /// </summary>
    private static unsafe void bkSize(BkPiece p, Vec2 pos, Vec2 size, float alpha)
    {
        nint t = p == null ? IntPtr.Zero : live(p.transform);
        if (!bkShown(p, t, alpha))
        {
            return;
        }
        call(ClassHandles.RectTransform, t, "set_anchoredPosition", 1, "UnityEngine.Vector2", (nint)(&pos));
        call(ClassHandles.RectTransform, t, "set_sizeDelta", 1, "UnityEngine.Vector2", (nint)(&size));
        graphicColor(live(p.raw), 1f, 1f, 1f, alpha);
        g_failed = false;
    }

    /// <summary>
    /// A piece at zero opacity is switched off, so it costs nothing to draw, and on again when it
    /// shows; true while it shows. The switch is only made when the state changes.
    /// </summary>
    private static bool bkShown(BkPiece p, nint t, float alpha)
    {
        if (t == IntPtr.Zero)
        {
            return false;
        }
        // hidden records the last state applied. Since it starts false, the first call with zero
        // alpha hides the piece and sets hidden.
        bool on = alpha > 0f;
        // Equality here means the wanted state differs from the current one.
        if (on == p.hidden)
        {
            p.hidden = !on;
            showGo(call(ClassHandles.Component, t, "get_gameObject", 0, null), on);
            g_failed = false;
        }
        return on;
    }

    private sealed class JailReleaser
    {
        public int serial;

        /// <summary>
        /// The release runs only if no newer jail has moved g_jailSerial on since this job was
        /// scheduled.
        /// </summary>
        internal void ReleaseIfCurrent()
        {
            if (serial == g_jailSerial)
            {
                releaseJail();
            }
        }
    }

    private sealed class JailCopyCheck
    {
        public int actor;
        public int serial;

        /// <summary>
        /// An actor's copy is removed only while its serial still matches the one this job saw. An
        /// actor no longer in the map is left alone.
        /// </summary>
        internal void RemoveIfCurrent()
        {
            if (g_jailCopySerial.TryGetValue(actor, out int current) && current == serial)
            {
                jailCopyRemove(actor);
            }
        }
    }

    private sealed class CustomBoxLoader
    {
        public string avatar;
        public string labelName;
        public float LidWidth;
        public float LidDepth;
        public float top;

        /// <summary>
        /// The download happens in this method, and only the engine work is posted.
        /// </summary>
        internal void LoadPictureOntoBox()
        {
            byte[] data = null;
            int status = 0;
            // Any exception during the download counts as a failure. status stays 0 if the
            // exception came before it was set.
            try
            {
                data = downloadPicture(avatar, out status);
            }
            catch
            {
                data = null;
            }
            // Empty, missing and oversized pictures, those above kMaxPicture bytes, are all
            // treated as a failed download and logged.
            if (data == null || data.Length == 0 || data.Length > kMaxPicture)
            {
                ld_log($"custom box: picture download failed ({status})");
                return;
            }
            // The closure reads this loader's fields when it runs. The game must still be ready by
            // then.
            post(() =>
            {
                if (g_ready)
                {
                    putPictureOnBox(labelName, data, LidWidth, LidDepth, top);
                }
            });
        }
    }

    private sealed class NetworkBoxLabel
    {
        public int view;
        public string name;
        public string avatar;
        public int tries;

        /// <summary>
        /// Each retry passes one try fewer, so the count runs down to zero.
        /// </summary>
        internal void RetryLabel()
        {
            labelNetworkBox(view, name, avatar, tries - 1);
        }
    }

    /// <summary>
    /// The downloaded avatar laid on the lid of the box named labelName, as a square quad just
    /// above its top. Nothing when the box has gone meanwhile.
    /// </summary>
    private static void putPictureOnBox(string labelName, byte[] data, float lidW, float lidD, float top)
    {
        nint go = findRootUncached(labelName);
        // A texture is only made when the box still exists.
        nint tex = go == IntPtr.Zero ? IntPtr.Zero : textureFromPNG(data);
        if (tex == IntPtr.Zero)
        {
            g_failed = false;
            return;
        }
        // Square on the lid's shorter side, so the picture is not stretched.
        float side = Math.Min(lidW, lidD) * 0.9f;
        // Set 0.003 above the lid so the picture does not flicker against the lid surface. A 0.6 ×
        // 0.4 lid gives a 0.36 square.
        nint quad = primitive(5, goTransform(go), MakeVec(0f, top + 0.003f, 0f), MakeVec(side, side, 1f),
                              litMaterial(new Color(1f, 1f, 1f, 1f), tex, 1f), false);
        // A quad faces -Z; 90 degrees about X lays it face up.
        turn(quad, 90f, 0f, 0f);
        g_failed = false;
    }

    /// <summary>
    /// A co-op peer's copy of a custom box, found by its PhotonView id, is labelled as customBox
    /// labels the original: its name, the text on its front, the avatar on its lid. A box not there
    /// yet is looked for again every half second while tries last.
    /// </summary>
    private static unsafe void labelNetworkBox(int view, string name, string avatar, int tries)
    {
        nint pvK = gameClass("Photon.Pun.PhotonView");
        // PhotonView.Find is static and takes the view id by pointer.
        nint pv = call(pvK, IntPtr.Zero, "Find", 1, "System.Int32", (IntPtr)(&view));
        nint go = pv == IntPtr.Zero ? IntPtr.Zero : call(ClassHandles.Component, pv, "get_gameObject", 0, null);
        g_failed = false;
        if (go == IntPtr.Zero)
        {
            // With tries = 4, the box is looked for four more times at 0.5 s spacing, about 2 s in
            // all, before the miss is logged.
            if (tries > 0)
                after(0.5, new NetworkBoxLabel { view = view, name = name, avatar = avatar, tries = tries }.RetryLabel);
            else
                ld_log($"coop: box {view} not found to label");
            return;
        }
        labelBox(go, name, avatar);
        g_failed = false;
        ld_log($"coop: box {view} labelled");
    }

    private sealed class PendingHandles
    {
        public int round;
        public List<ValueTuple<nint, Vec3, Quat>> pending;
        public Action done;

        internal void FreeAndFinish()
        {
            foreach (ValueTuple<nint, Vec3, Quat> entry in pending)
            {
                Il2CppNative.il2cpp_gchandle_free(entry.Item1);
            }
            done?.Invoke();
        }
    }

    /// <summary>
    /// Newly spawned displays left to settle: each round puts them back where they were placed,
    /// then their handles are freed and `done` runs.
    /// </summary>
    private sealed class PendingDisplayBatch
    {
        public int round;
        public List<ValueTuple<nint, Vec3, Quat>> pending;
        public Action done;

        /// <summary>
        /// Each round increments the count and puts every display that still exists back to its
        /// recorded position and rotation. Displays that are gone are skipped.
        /// </summary>
        internal unsafe void Step(double t)
        {
            round++;
            foreach (ValueTuple<nint, Vec3, Quat> entry in pending)
            {
                nint o = live(entry.Item1);
                if (o == IntPtr.Zero)
                {
                    continue;
                }
                // A display may be held as its object or as one of its components.
                nint tr = Il2CppNative.il2cpp_object_get_class(o) == ClassHandles.GameObject ? goTransform(o) : transformOf(o);
                Vec3 p = entry.Item2;
                Quat q = entry.Item3;
                call(ClassHandles.Transform, tr, "SetPositionAndRotation", 2, "UnityEngine.Vector3,UnityEngine.Quaternion", (IntPtr)(&p), (IntPtr)(&q));
                // One display that will not move must not stop the others.
                g_failed = false;
            }
        }

        internal void ReleasePending()
        {
            // round is the number of Step calls that ran before release.
            ld_log($"floor: {pending.Count} display(s) settled in {round} round(s)");
            // PendingHandles frees every handle, then runs `done`.
            new PendingHandles { round = round, pending = pending, done = done }.FreeAndFinish();
        }
    }

    private sealed class SiteBeacon
    {
        public int serial;

        /// <summary>
        /// The beacons toggle every 0.5 s: t = 1.3 gives 2, which is even, so they are on. The
        /// serial check silences jobs from an older site.
        /// </summary>
        internal void FlashSite(double t)
        {
            if (serial == g_siteSerial)
            {
                flashBeacons("evronia-site", "beacon", (int)(t / 0.5) % 2 == 0);
            }
        }

        /// <summary>
        /// A newer site has another serial, so this job will not destroy it.
        /// </summary>
        internal void DestroySite()
        {
            if (serial == g_siteSerial)
            {
                destroyNamed("evronia-site");
            }
        }
    }

    private sealed class StorageBeacon
    {
        public int serial;

        internal void FlashStorage(double t)
        {
            if (serial == g_storageSerial)
            {
                flashBeacons("evronia-storage-closed", "beacon", (int)(t / 0.5) % 2 == 0);
            }
        }

        internal void DestroyStorage()
        {
            if (serial == g_storageSerial)
            {
                destroyNamed("evronia-storage-closed");
            }
        }
    }

    private sealed class ViewerTagLoader
    {
        public string AvatarUrl;
        public string ViewerName;
        public nint custH;

        /// <summary>
        /// The download and PNG rendering happen here, and only the engine work is posted to
        /// ShowTag.
        /// </summary>
        internal void LoadAndPostTag()
        {
            ViewerTagState state = new ViewerTagState();
            state.Loader = this;
            byte[] picture = null;
            // AvatarUrl must not be null. An empty one skips the download and the tag is drawn
            // without a picture.
            if (AvatarUrl.Length > 0)
            {
                try
                {
                    picture = downloadPicture(AvatarUrl, out int _);
                }
                catch (Exception e)
                {
                    ld_log("picture failed: " + e.GetType().Name);
                    picture = null;
                }
            }
            // On a failed download, picture is null and viewerTagPNG receives that null.
            state.png = viewerTagPNG(ViewerName, picture);
            post(state.ShowTag);
        }
    }

    private sealed partial class ViewerTagState
    {
        public byte[] png;
        public ViewerTagLoader Loader;

        /// <summary>
        /// On the main thread: the tag sheet goes onto a world-space canvas of its own, 600 × 150
        /// units at 2 mm each (1.2 m wide). viewerTagsTick keeps it over the customer, turned to the
        /// camera, and steps its frames. The loader's handle on the customer becomes the tag's.
        /// </summary>
        internal unsafe void ShowTag()
        {
            // The customer handle now belongs to this method. It is either freed on failure or
            // handed to the new ViewerTag.
            nint custH = Loader.custH;
            // Each step below runs only if the one before it succeeded, so one zero result carries
            // through to the cleanup.
            nint tex = g_ready && png != null && unityAlive(Il2CppNative.il2cpp_gchandle_get_target(custH)) ? textureFromPNG(png) : IntPtr.Zero;
            // The serial is incremented first, so every tag canvas gets a name of its own.
            nint root = tex == IntPtr.Zero ? IntPtr.Zero : screenCanvas("evronia-tag-" + ++g_viewerTagSerial, 0);
            nint canvas = componentOf(root, ClassHandles.Canvas);
            nint rt = root == IntPtr.Zero ? IntPtr.Zero : goTransform(root);
            nint raw = rt == IntPtr.Zero ? IntPtr.Zero : overlayOn(rt, "tag", new Vec2(600f, 150f));
            // On failure, whatever was made is destroyed and the customer handle is released.
            if (raw == IntPtr.Zero || canvas == IntPtr.Zero)
            {
                unityDestroy(root);
                unityDestroy(tex);
                Il2CppNative.il2cpp_gchandle_free(custH);
                g_failed = false;
                return;
            }
            // 2 is RenderMode.WorldSpace.
            int worldSpace = 2;
            Vec2 size = new Vec2(600f, 150f);
            Vec3 scale = new Vec3(0.002f, 0.002f, 0.002f);
            // The sheet stacks kTagFrames frames vertically. UV y counts from the bottom, so y = 1
            // − 1/k selects the top frame; were kTagFrames 4, y would be 0.75 and h 0.25.
            Rect4 uv = new Rect4 { x = 0f, y = 1f - 1f / kTagFrames, w = 1f, h = 1f / kTagFrames };
            call(ClassHandles.Canvas, canvas, "set_renderMode", 1, "UnityEngine.RenderMode", (nint)(&worldSpace));
            call(ClassHandles.RectTransform, rt, "set_sizeDelta", 1, "UnityEngine.Vector2", (nint)(&size));
            call(ClassHandles.Transform, rt, "set_localScale", 1, "UnityEngine.Vector3", (nint)(&scale));
            call(rawImageClass(), raw, "set_texture", 1, "UnityEngine.Texture", tex);
            call(rawImageClass(), raw, "set_uvRect", 1, "UnityEngine.Rect", (nint)(&uv));
            g_failed = false;
            // The root, image and texture are kept as handles, and the list takes ownership of
            // them and of custH.
            g_viewerTags.Add(new ViewerTag { Tag = keep(root), Customer = custH, Start = now(), Raw = keep(raw), Tex = keep(tex) });
            // The tick loop is started only when it is not already running.
            if (!g_viewerTagTick)
            {
                g_viewerTagTick = true;
                viewerTagsTick();
            }
        }
    }

    private sealed class ViewerSpawner
    {
        public string ViewerName;
        public string AvatarUrl;
        public Action OnSpawned;

        internal void SpawnCustomer()
        {
            spawnViewerCustomer(ViewerName, AvatarUrl);
        }
    }

    private sealed class WalkLogger
    {
        public nint CharacterHandle;
        public float VelocityY;
        public Vec3 Velocity;
        public nint ControllerClass;
        public Vec3 start;

        internal void LogWalk()
        {
            Vec3 end = playerPos();
            ld_log(FormattableString.Invariant(
                $"walk: ({start.x:F2}, {start.y:F2}, {start.z:F2}) -> ({end.x:F2}, {end.y:F2}, {end.z:F2})"));
            Il2CppNative.il2cpp_gchandle_free(CharacterHandle);
        }
    }

    private sealed class BoardRefresh
    {
        public List<ValueTuple<string, double, string>> help;
        public List<ValueTuple<string, double, string>> nerv;
        public Dictionary<string, byte[]> pics;

        /// <summary>
        /// Draws the board PNG here and posts only the texture swap. A null picture is skipped.
        /// </summary>
        internal void RefreshBoard()
        {
            byte[] png = boardPNGFrom(help, nerv, pics);
            post(() =>
            {
                if (g_ready && png != null)
                {
                    boardRefreshDrawn(png);
                }
            });
        }
    }

    /// <summary>
    /// The new board picture replaces the old one, whose texture is destroyed. Without a stand (at
    /// first, or after a scene change took it) one is put up at boardSpot: a 2.4 × 1.8 m face on a
    /// dark panel between two posts, 0.24 m before the wall it faces away from.
    /// </summary>
    private static void boardRefreshDrawn(byte[] png)
    {
        // The texture is made first; every failure path below destroys it again.
        nint tex = textureFromPNG(png);
        if (tex == IntPtr.Zero)
        {
            g_failed = false;
            return;
        }
        nint mat = live(g_boardMat);
        // The stand is rebuilt when its material handle is dead or the board root is missing. The
        // old material is then destroyed and a new one kept.
        if (mat == IntPtr.Zero || findRootUncached("evronia-board") == IntPtr.Zero)
        {
            freeHandle(ref g_boardMat, true);
            mat = boardStand(tex);
            if (mat == IntPtr.Zero)
            {
                unityDestroy(tex);
                g_failed = false;
                return;
            }
            g_boardMat = keep(mat);
        }
        // The new texture is set before the old one is destroyed, so the material never points at
        // a destroyed texture.
        call(ClassHandles.Material, mat, "set_mainTexture", 1, "UnityEngine.Texture", tex);
        freeHandle(ref g_boardTex, true);
        g_boardTex = keep(tex);
        g_failed = false;
    }

    /// <summary>
    /// Puts up the board stand with its face showing tex; gives the face's material, or zero when
    /// there is no spot.
    /// </summary>
    private static nint boardStand(nint tex)
    {
        // Gives zero when boardSpot finds no place, and the caller then drops the texture.
        if (!boardSpot(out Vec3 at, out Vec3 fwd))
        {
            ld_log("board: no free spot");
            return IntPtr.Zero;
        }
        nint root = effectRoot("evronia-board", at);
        if (root == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }
        // +Z turns to fwd, so the quad's face (-Z) looks back into the store.
        place(root, at, YawRotation(fwd), MakeVec(1f, 1f, 1f));
        nint rt = goTransform(root);
        nint dark = litMaterial(new Color(0.07f, 0.08f, 0.085f, 1f), IntPtr.Zero, 1f);
        // Two posts at x = ±1.25, each 2.6 high and centred at 1.3, so they stand from the ground
        // up.
        for (int side = -1; side <= 1; side += 2)
        {
            primitive(3, rt, MakeVec(side * 1.25f, 1.3f, -0.04f), MakeVec(0.08f, 2.6f, 0.08f), dark, true);
        }
        // The dark panel spans y 0.81–2.69 and is 4 cm wider and taller than the face. It is 0.04
        // deep at z −0.04, with its front at −0.06.
        primitive(3, rt, MakeVec(0f, 1.75f, -0.04f), MakeVec(2.48f, 1.88f, 0.04f), dark, true);
        nint face = litMaterial(new Color(1f, 1f, 1f, 1f), tex, 1f);
        // The face sits at z −0.065, 5 mm in front of the panel's front, so the two do not flicker
        // against each other.
        primitive(5, rt, MakeVec(0f, 1.75f, -0.065f), MakeVec(2.4f, 1.8f, 1f), face, false);
        g_failed = false;
        ld_log("board: put up");
        return face;
    }

    private sealed class ToastAvatarLoader
    {
        public byte[] Picture;
        public string ViewerName;
        public Toast toast;

        /// <summary>
        /// Renders the avatar PNG here and posts only the texture swap to ShowAvatar.
        /// </summary>
        internal void LoadAndPostAvatar()
        {
            ToastAvatarState state = new ToastAvatarState();
            state.Loader = this;
            state.png = toastAvatarPNG(Picture, ViewerName);
            post(state.ShowAvatar);
        }
    }

    private sealed partial class ToastAvatarState
    {
        public byte[] png;
        public ToastAvatarLoader Loader;

        /// <summary>
        /// On the main thread: the new avatar replaces the toast's old one, unless the toast is
        /// gone meanwhile. The old texture goes back to the pool.
        /// </summary>
        internal void ShowAvatar()
        {
            Toast toast = Loader.toast;
            // A toast that has been freed meanwhile is no longer in g_toasts and is skipped.
            nint raw = g_toasts.Contains(toast) ? live(toast.avatarImage) : IntPtr.Zero;
            if (raw == IntPtr.Zero || png == null)
            {
                return;
            }
            nint tex = textureFromPNG(png);
            // Only a texture that was made replaces the old one; otherwise the toast keeps its
            // current avatar.
            if (tex != IntPtr.Zero)
            {
                call(rawImageClass(), raw, "set_texture", 1, "UnityEngine.Texture", tex);
                texPoolPut(ref toast.avTex);
                toast.avTex = keep(tex);
            }
            g_failed = false;
        }
    }

    private sealed class NetSession
    {
        public bool ready;
        public nint StateMachineHandle;
        public string path;
        public List<int> others;
        public string code;
        public nint PlayerHandle;
        public string token;
        public nint NameHandle;
        public nint RoomHandle;

        /// <summary>
        /// Reads the flag that SyncTracker.Look sets once the room has settled.
        /// </summary>
        internal bool IsSessionReady()
        {
            return ready;
        }
    }

    private sealed partial class SyncTracker
    {
        public bool finished;
        public nint NameHandle;
        public HashSet<int> owned;
        public HashSet<int> gone;
        public bool timedOut;
        public double tNew;
        public bool synced;
        public double tSettled;
        public Dictionary<int, int> replays;
        public double lastReplay;
        public NetSession Session;

        /// <summary>
        /// An actor is unclaimed while it is neither back in the store nor gone from the room.
        /// </summary>
        internal bool IsUnclaimed(int actor)
        {
            return !owned.Contains(actor) && !gone.Contains(actor);
        }

        /// <summary>
        /// Whichever comes first, the timeout or the settle in Look, finishes the wait; the other
        /// then does nothing.
        /// </summary>
        internal void TimeOut()
        {
            if (finished)
            {
                return;
            }
            timedOut = true;
            Finish();
        }

        /// <summary>
        /// One look, every 0.25 s, of the host after its co-op reset. Once the store is back here
        /// (the old store's marker gone, the player in the new one), each other player of the
        /// session is claimed when its character stands in the store again (the host's board and
        /// fires then go to it again, as to a newcomer) or gone when it has left the room; the room
        /// has settled 2 s after the last of them.
        /// </summary>
        internal void Look(double t)
        {
            if (finished)
            {
                return;
            }
            // No room, the old store still standing, or the player outside the store all restart
            // the wait for the store.
            if (photonCall(photonK(), IntPtr.Zero, "get_CurrentRoom", 0, null) == IntPtr.Zero
                || findRootUncached(kOldStore) != IntPtr.Zero || !inStore())
            {
                tNew = -1d;
                return;
            }
            if (tNew < 0d)
            {
                tNew = t;
                ld_log("bankrupt-mp: the store is back");
            }
            // The actor numbers of every other player now in the room.
            var here = arrayObjects(photonCall(photonK(), IntPtr.Zero, "get_PlayerListOthers", 0, null)).Select(photonActor).ToHashSet();
            // The list is taken once, so actors claimed or marked gone in this pass are not looked
            // at again.
            foreach (int actor in Session.others.Where(IsUnclaimed).ToList())
            {
                if (!here.Contains(actor))
                {
                    gone.Add(actor);
                    ld_log($"bankrupt-mp: player {actor} is gone");
                }
                else if (avatarPos(actor, out _))
                {
                    owned.Add(actor);
                    g_coopSynced.Remove(actor);
                    // Each claim restarts the 2 s settle window. With A claimed at 30 and B at
                    // 31.5, the room settles at 33.5. A player who is gone does not restart it.
                    lastReplay = t;
                    ld_log($"bankrupt-mp: player {actor} is back");
                }
            }
            // synced is set only once, when no other player is left unclaimed.
            if (!synced && !Session.others.Any(IsUnclaimed))
            {
                synced = true;
                tSettled = t;
            }
            if (synced && t - Math.Max(tSettled, lastReplay) >= 2d)
            {
                Session.ready = true;
                coopMoneyLog("after");
                Finish();
            }
        }

        // The room has settled after the co-op reset, or waiting for it timed out: the actions
        // held meanwhile run now.
        void Finish()
        {
            finished = true;
            // The name handle is freed without destroying anything.
            freeHandle(ref Session.NameHandle, false);
            ld_log(timedOut ? "bankrupt-mp: the room did not settle in time" : "bankrupt-mp: the room has settled");
            coopResetFinish();
        }
    }

    private sealed class JoinWaiter
    {
        public bool ready;
        public nint NameHandle;
        public string token;
        public string code;

        internal bool IsWaiterReady()
        {
            return ready;
        }

        internal void StartWaiting()
        {
            JoinWaitState state = new JoinWaitState();
            state.Waiter = this;
            state.tNew = -1d;
            // tStage = 0 allows the first rejoin request once 10 s of the wait have passed.
            state.tStage = 0d;
            state.loadedHere = false;
            state.queueFixed = false;
            state.acked = false;
            state.finished = false;
            state.rejoin = 0;
            state.tries = 0;
            // The looks run every 0.25 s, and OnTimeout runs when the 160 s run ends. After a
            // success, finished makes that timeout do nothing.
            every(0.25, 160d, state.Look, state.OnTimeout);
        }
    }

    private sealed partial class JoinWaitState
    {
        public bool finished;
        public int rejoin;
        public double tNew;
        public bool loadedHere;
        public bool queueFixed;
        public bool acked;
        public double tStage;
        public int tries;
        public JoinWaiter Waiter;

        /// <summary>
        /// Reports a timeout only if the wait has not already ended.
        /// </summary>
        internal void OnTimeout()
        {
            if (!finished)
            {
                Fail("timed out");
            }
        }

        /// <summary>
        /// One look, every 0.25 s, while the player finds back into the room after the co-op reset.
        /// Out of it, a rejoin of the room is asked for every 10 s, five times at most; back in it
        /// with the store loaded, the wait ends after 2 s more and the held actions run.
        /// </summary>
        internal void Look(double t)
        {
            if (finished)
            {
                return;
            }
            // While the old store stands, the host's new one has not come yet.
            loadedHere |= findRootUncached(kOldStore) == IntPtr.Zero;
            // loadedHere is sticky, so once the old store has gone, later looks go on to the room
            // check.
            if (!loadedHere)
            {
                return;
            }
            nint room = photonCall(photonK(), IntPtr.Zero, "get_CurrentRoom", 0, null);
            bool back = room != IntPtr.Zero && inStore();
            if (!back)
            {
                tNew = -1d;
                // Requests are spaced at least 10 s apart, measured from the last request.
                if (t - tStage < 10d)
                {
                    return;
                }
                tStage = t;
                // rejoin is incremented before the test, so requests 1 to 5 are sent and the sixth
                // time fails. While out of the room throughout, requests go out at 10, 20, 30, 40
                // and 50 s and the wait fails at 60.
                if (++rejoin > 5)
                {
                    Fail("no way back into the room");
                    return;
                }
                g_coopRejoinAsked = true;
                // The room name is read from its handle and passed to RejoinRoom as the single
                // string argument.
                nint name = Il2CppNative.il2cpp_gchandle_get_target(Waiter.NameHandle);
                photonCall(photonK(), IntPtr.Zero, "RejoinRoom", 1, "System.String", new nint[] { name });
                ld_log($"bankrupt-mp: rejoin asked ({rejoin})");
                return;
            }
            // tNew is reset whenever the player is out, so the 2 s must pass back in the room
            // without a break.
            if (tNew < 0d)
            {
                tNew = t;
                ld_log("bankrupt-mp: back in the room");
            }
            if (t - tNew >= 2d)
            {
                finished = true;
                Waiter.ready = true;
                // The name handle is freed without destroying anything, and the held actions run.
                freeHandle(ref Waiter.NameHandle, false);
                coopResetFinish();
            }
        }

        // The way back failed: it is reported, and the held actions run all the same.
        void Fail(string why)
        {
            finished = true;
            coopResetFailed(why);
            coopResetFinish();
        }
    }

    private sealed partial class CatalogAction
    {
        public JsonElement Definition;
        public double amount;
        public int count;
        public string name;
        public Func<JsonElement, string> NameSelector;

        /// <summary>
        /// The catalog text is read from p and has this action's values put in.
        /// </summary>
        internal string ReadName(JsonElement p)
        {
            return FillIn(jtext(p));
        }

        // A catalog text with this action's values put in: {amount}, {count} and {name}.
        string FillIn(string t)
        {
            // A null text stays null. Otherwise, with count 3 and name "Cola", "{count}× {name}"
            // becomes "3× Cola"; a null name puts in an empty string.
            return t?.Replace("{amount}", fmt(amount)).Replace("{count}", count.ToString()).Replace("{name}", name ?? "");
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct RawBlock
    {
        public ulong Value;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TitledName
    {
        public string name;
        public string title;
    }

    /// <summary>
    /// Class pointers resolved at run time. Zero means not resolved yet, which unityAlive checks
    /// for Object before using it.
    /// </summary>
    public static class ClassHandles
    {
        public static nint Object;
        public static nint GameObject;
        public static nint Component;
        public static nint Transform;
        public static nint RectTransform;
        public static nint Camera;
        public static nint Rigidbody;
        public static nint Renderer;
        public static nint Material;
        public static nint Canvas;
        public static nint CanvasScaler;
        public static nint Image;
        public static nint TMPText;
        public static nint TmpUguiHandle;
    }

    /// <summary>
    /// Every member starts at offset 0 and overlays the same bytes, so only the one written last is
    /// meaningful. The size is fixed at 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    private struct Slot
    {
        [FieldOffset(0)]
        public byte Byte;
        [FieldOffset(0)]
        public int Int;
        [FieldOffset(0)]
        public long Long;
        [FieldOffset(0)]
        public float Float;
        [FieldOffset(0)]
        public double Double;
        [FieldOffset(0)]
        public Vec3 Vector;
        [FieldOffset(0)]
        public Quat Rotation;
    }

    /// <summary>
    /// As inStore builds it, a is the sign's position, f its flattened unit forward and r the
    /// matching right-hand direction on the ground.
    /// </summary>
    private struct StoreFrame
    {
        public Vec3 a;
        public Vec3 f;
        public Vec3 r;
        public float floorY;
        public Quat q;
    }

    /// <summary>
    /// Each thread has its own copies of these GDI+ objects. They start null on every new thread,
    /// since a thread-static field has no per-thread initializer.
    /// </summary>
    private static class ToastGdi
    {
        [ThreadStatic]
        public static FontFamily family;
        [ThreadStatic]
        public static FontStyle style;
        [ThreadStatic]
        public static Bitmap measureBmp;
        [ThreadStatic]
        public static Graphics measure;
    }

    /// <summary>
    /// A native cdecl signature taking an object and a method pointer, matching compiled IL2CPP
    /// methods, which take a trailing method-info argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void UpdateFn(nint self, nint method);

    private struct WallFrame
    {
        public float face;
        public int nu;
        public int nv;
        public int tu;
        public int tv;
    }
}
