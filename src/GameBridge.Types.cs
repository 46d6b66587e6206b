/*
 * Declares the data types that the GameBridge partial class shares: float structs laid out like
 * engine values, state records for fire, hose, ragdoll, police car, toast and text features, a
 * 48-bit linear congruential generator, a System.Drawing wrapper with a flipped y axis, and
 * DelegateCache. Most types are plain fields that other code fills and reads. Behaviour lives in a
 * few places: RepeatingTask's self-rescheduling timer, TextImg's memoized dilation and coverage,
 * Drand48, CanvasGraphics, and DelegateCache's drawing and per-pixel sampling methods.
 * DelegateCache works through one shared instance, and its small actions read and write
 * GameBridge's static fields. Its drawing methods seed Random with fixed constants, so each call
 * paints the same picture.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
namespace VelleLix
{
    public static partial class GameBridge
    {
        private sealed partial class BkPiece
        {
        }
        /// <summary>
        /// The engine's Vector3, Vector2, Quaternion and Color, laid out as the engine lays them out
        /// (sequential floats), since they are unboxed from engine values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Vec3
        {
            public float x, y, z;
            public Vec3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Vec2
        {
            public float x, y;
            public Vec2(float x, float y) { this.x = x; this.y = y; }
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Quat
        {
            public float x, y, z, w;
            public Quat(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Color
        {
            public float r, g, b, a;
            public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        }
        /// <summary>
        /// The order is the order of declaration, and None is the zero value, so a new or reset
        /// field holds None; RespawnAtCell acts only in the Cell stage.
        /// </summary>
        private enum Arrest { None, Approach, Pickup, Ride, Drop, Cell, WalkBack }
        private struct HosePoint { public Vec3 p; public float flat; }
        private struct LcgState { public ulong x48; }
        private struct LayoutRect { public float x, y, w, h; }
        private struct ToastItem { public string name, title; }
        /// <summary>
        /// Copying this struct by value still shares b and parts with the original, because both
        /// are references.
        /// </summary>
        private struct GlbContext
        {
            public JsonElement j, accessors, views, nodes, meshes;
            public byte[] b;
            public int binStart;
            public List<GlbPart> parts;
        }
        /// <summary>One flame, spark, ember, smoke, steam, drop or mist particle of the fire pools.</summary>
        private struct FxParticle
        {
            public int kind;
            public float seed, life, s0, s1, rot, spin, alpha;
            public Vec3 p, v;
        }
        /// <summary>A spray ring of the hose's jet.</summary>
        private sealed class Ring
        {
            public Vec3 at;
            public double born;
            public float size;
        }
        /// <summary>One object of a scene walk: nodes are in pre-order, end is one past the subtree.</summary>
        private struct LDNode { public IntPtr go; public int end; }
        /// <summary>The DirectWrite, Direct2D and WIC factories, made once by dwReady.</summary>
        internal static class DirectWriteState
        {
            public static bool tried, ok;
            public static IntPtr dwrite, d2d, wic;
        }
        /// <summary>
        /// The state of one every() run: tick gets the seconds since start, every interval, until
        /// duration has passed; then done runs once and no tick follows.
        /// </summary>
        private sealed class RepeatingTask
        {
            public double interval, duration, start;
            public Action<double> tick;
            public Action done;

            // Each run reschedules itself through after(), so the interval counts from when the
            // tick ran; a late drain delays the ticks and never runs two to catch up.
            public void RunTimer()
            {
                // Elapsed time is measured from start on each run, not summed, so tick always
                // receives total seconds since start.
                double t = now() - start;
                // The duration check runs before tick, so no tick ever reports t at or past
                // duration. If the first run falls at start with interval 1 and duration 3, ticks
                // come near t=0, 1 and 2, and the run near t=3 calls done instead; done may be
                // null.
                if (t >= duration) { done?.Invoke(); return; }
                tick(t);
                // The next run is queued only after tick returns. If tick throws, this line is
                // never reached, so the task stops without calling done.
                after(interval, RunTimer);
            }
        }
        private sealed class Flame
        {
            public IntPtr gameObject, raw;
            public float originX, originZ, size, phase, speed;
        }
        private sealed class FireSpot
        {
            public string id;
            public Vec3 pos;
            public float intensity;
            /// <summary>
            /// fullSince starts at -1 instead of 0, so its initial value differs from any
            /// non-negative time.
            /// </summary>
            public double born, nextBurn, nextSmoke, fullSince = -1;
            public IntPtr root, light, snd;
            public double nextHiss;
            public bool sprayed;
            public double flameAcc, sparkAcc, emberAcc;
            /// <summary>
            /// readonly fixes the list instance: items can be added or removed, but the field
            /// cannot be pointed at a new list, so other references to it stay current.
            /// </summary>
            public readonly List<Flame> flames = new List<Flame>();
        }
        private sealed class HoseState
        {
            public bool attached, spray, dropped;
            public Vec3 hand, dir, feet, hit;
            public bool hitOk;
            public double seen;
            public List<Vec3> pts = new List<Vec3>();
        }
        /// <summary>
        /// The color initializer runs once per instance, so each part owns its own opaque-white (1,
        /// 1, 1, 1) array, and changing one part's color does not touch another's.
        /// </summary>
        private sealed class GlbPart { public float[] pos, nrm, uv; public int[] idx; public float[] color = { 1, 1, 1, 1 }; public byte[] image; public string type; }
        private sealed class HoseView
        {
            public IntPtr tubeGo, tubeMesh;
            public readonly IntPtr[] parts = new IntPtr[10];
            public IntPtr nozzleRoot, nozzleOl;
            public IntPtr tipGo, tipMesh;
            public readonly IntPtr[] jetGo = new IntPtr[2];
            public readonly IntPtr[] jetMesh = new IntPtr[2];
            public readonly IntPtr[] jetMat = new IntPtr[2];
            /// <summary>
            /// rings and ringImg are both sized by kRingPool, so the two arrays always have the
            /// same length.
            /// </summary>
            public readonly Ring[] rings = new Ring[kRingPool];
            public readonly (IntPtr, IntPtr)[] ringImg = new (IntPtr, IntPtr)[kRingPool];
            public readonly Vec3[] rope = new Vec3[20], ropePrev = new Vec3[20];
            public readonly Vec3[] rise = new Vec3[20];
            public Vec3 ropeTail, ropeFrom, nozzleAt, nozzleDir;
            public double nextSplash, nextRing, lastT, dropAcc, mistAcc, splashAcc;
            public int ropeN, riseN, ropeCalm;
            public float ropeSeg, dt;
            public bool ropeOn;
            public List<HosePoint> cache;
            public Vec3 cacheLast, cacheHyd;
            /// <summary>
            /// cacheN starts at -1 rather than 0, so its initial value differs from any real count,
            /// including zero.
            /// </summary>
            public int cacheN = -1;
            public ulong pathHash;
        }
        private sealed class Knock
        {
            public int id;
            public IntPtr cust, transform, agent, anim;
            public RagState rag;
            public Vec3 pin;
            public readonly List<IntPtr> scripts = new List<IntPtr>();
            public double last;
            public Vec3 lieSpot;
            public readonly bool[] wasOn = new bool[3];
            public int stateHash;
            public float stateT;
            public double t0;
            public Vec3 pos, dir, axis;
            public Quat rotation;
            public float slide;
        }
        private sealed class Part
        {
            public IntPtr gameObject, mat;
            public Vec3 position, velocity;
            public double born, life;
            public float size, red, green, blue, alpha;
            public float seed;
            public int kind;
        }
        private sealed class Road
        {
            public Vec3[] p;
            /// <summary>
            /// next and prev are jagged arrays, so each row can hold a different number of entries.
            /// </summary>
            public int[][] next, prev;
            public bool[] car;
        }
        private sealed class PoliceCar
        {
            public IntPtr root;
            public List<Vec3> path;
            public float[] at;
            public float s, v;
            public double lastT;
            public Vec3 lastP;
            public float yaw;
            public bool yawSet;
            public float stopAt = -1f;
            public readonly List<IntPtr> lamps = new List<IntPtr>();
            public readonly List<IntPtr> lenses = new List<IntPtr>();
        }
        private sealed class Plan
        {
            public List<Vec3> approach, ride;
            public float rideStop;
            public Vec3 jail, jailFwd;
        }
        private sealed class Surf
        {
            public IntPtr tex;
            public Color tint;
            public float metal, gloss, size;
            public string key;
        }
        private sealed class RagState
        {
            public float[] len;
            public Vec3 hipsStand, hipsLie, up0, side0;
            public Quat hipsRot0;
            public float floor;
            public bool up;
            /// <summary>
            /// All five arrays are sized by RagPointCount, so one index addresses the same point in
            /// bones, points, prevPoints, stand and lie.
            /// </summary>
            public readonly IntPtr[] bones = new IntPtr[RagPointCount];
            public readonly Vec3[] points = new Vec3[RagPointCount];
            public readonly Vec3[] prevPoints = new Vec3[RagPointCount];
            public readonly Quat[] stand = new Quat[RagPointCount];
            public readonly Quat[] lie = new Quat[RagPointCount];
        }
        private sealed class StoreScan
        {
            public StoreFrame frame;
            public int reached;
            /// <summary>
            /// Every scan allocates its own SCAN_NU by SCAN_NV byte grid.
            /// </summary>
            public readonly byte[,] cell = new byte[SCAN_NU, SCAN_NV];
        }
        private sealed class TextImg
        {
            public int width, height;
            public byte[] mask, emoji;
            public float baseline, advance;
            public int pad;
            /// <summary>
            /// Results are keyed by dilation radius. Key -1 holds Coverage's merged image, and it
            /// cannot collide with a radius because Grown never stores a key of zero or below.
            /// </summary>
            private readonly Dictionary<int, byte[]> grown = new Dictionary<int, byte[]>();

            public byte[] Grown(int r)
            {
                // A radius of zero or less returns mask itself, not a copy, so writes through the
                // result change mask.
                if (r <= 0) return mask;
                // Grown(2) calls dilate once and stores the result; later calls with 2 return that
                // same array, computed from mask as it was on the first call.
                if (grown.TryGetValue(r, out var cached)) return cached;
                var result = GameBridge.dilate(mask, width, height, r);
                grown[r] = result;
                return result;
            }

            public byte[] Coverage()
            {
                // emoji is read as four bytes per pixel, with alpha at offset 3. Without emoji,
                // coverage is just mask.
                if (emoji == null) return mask;
                if (grown.TryGetValue(-1, out var cached)) return cached;
                var result = new byte[mask.Length];
                for (int i = 0; i < result.Length; i++)
                    result[i] = Math.Max(mask[i], emoji[i * 4 + 3]);
                grown[-1] = result;
                return result;
            }
        }
        private sealed class TextShape : IDisposable
        {
            public TextImg img;
            public double posX, posY;
            /// <summary>
            /// A shape counts as empty exactly when it has no image.
            /// </summary>
            public bool Empty => img == null;
            public void Dispose() { }
        }
        private sealed class ViewerTag
        {
            public IntPtr Tag, Customer;
            public double Start;
            public IntPtr Raw, Tex;
        }
        private sealed class Drand48
        {
            private ulong x;
            /// <summary>
            /// This is the standard drand48 seeding: the 32-bit seed fills the high bits of the
            /// 48-bit state and the low 16 bits are set to 0x330E. The (uint) cast keeps a negative
            /// seed from sign-extending, so -1 becomes 0xFFFFFFFF.
            /// </summary>
            public Drand48(int seed) { x = (ulong)(uint)seed << 16 | 0x330E; }
            public double Next()
            {
                // The product can pass 64 bits and wrap. Because 2^48 divides 2^64, the wrap
                // leaves the low 48 bits exact, and the mask keeps only those bits, which gives
                // (a·x + c) mod 2^48.
                x = (0x5DEECE66DUL * x + 0xB) & 0xFFFFFFFFFFFFUL;
                // Dividing the 48-bit state by 2^48 gives a value in [0, 1).
                return x / (double)(1UL << 48);
            }
        }
        private sealed class CanvasGraphics : IDisposable
        {
            public readonly System.Drawing.Graphics g;
            private readonly System.Drawing.SolidBrush fill = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            private readonly System.Drawing.Pen stroke = new System.Drawing.Pen(System.Drawing.Color.Black, 1f);

            /// <summary>
            /// System.Drawing prepends transforms by default, so points are scaled first and then
            /// translated: y becomes height − y. With height 100, y=10 lands at 90, so callers draw
            /// with y counting up from the bottom edge.
            /// </summary>
            public CanvasGraphics(object o, float height)
            {
                // The argument must be a System.Drawing.Graphics, or the cast throws
                // InvalidCastException.
                g = (System.Drawing.Graphics)o;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.TranslateTransform(0f, height);
                g.ScaleTransform(1f, -1f);
            }

            public void SetFill(double r, double gg, double b, double a = 1) => fill.Color = System.Drawing.Color.FromArgb(ColorToArgb(r, gg, b, a));
            public void SetStroke(double r, double gg, double b, double a = 1) => stroke.Color = System.Drawing.Color.FromArgb(ColorToArgb(r, gg, b, a));
            public void SetLineWidth(double w) => stroke.Width = (float)w;
            /// <summary>
            /// The brush and stroke color are the same objects that SetFill and SetStroke change,
            /// so later Set calls affect anything still using them.
            /// </summary>
            public System.Drawing.SolidBrush FillBrush => fill;
            public System.Drawing.Color StrokeColor => stroke.Color;
            public void FillRect(double x, double y, double w, double h) => g.FillRectangle(fill, (float)x, (float)y, (float)w, (float)h);
            public void FillEllipse(double x, double y, double w, double h) => g.FillEllipse(fill, (float)x, (float)y, (float)w, (float)h);
            public void StrokeEllipse(double x, double y, double w, double h) => g.DrawEllipse(stroke, (float)x, (float)y, (float)w, (float)h);
            public void StrokeLine(double x0, double y0, double x1, double y1) => g.DrawLine(stroke, (float)x0, (float)y0, (float)x1, (float)y1);
            public void FillPolygon(System.Drawing.PointF[] pts) => g.FillPolygon(fill, pts);

            /// <summary>
            /// Only the brush and pen created here are disposed. The Graphics passed in stays with
            /// its owner.
            /// </summary>
            public void Dispose()
            {
                fill.Dispose();
                stroke.Dispose();
            }
        }
        private sealed class Toast
        {
            public IntPtr gameObject, avatarImage, textImage, avTex, txTex;
            public float posY, velocityY, scale, velocityScale;
            public double born, life;
            public int slot;
            public bool leaving;
            public double leftAt;
            public float posX;
            /// <summary>
            /// url and name start as empty strings rather than null.
            /// </summary>
            public string url = "", name = "";
        }
        private struct FRect
        {
            public float u0, u1, v0, v1;
            /// <summary>
            /// Arguments come in (u0, u1, v0, v1) order, both u bounds first, not corner by corner.
            /// </summary>
            public FRect(float u0, float u1, float v0, float v1)
            {
                this.u0 = u0;
                this.u1 = u1;
                this.v0 = v0;
                this.v1 = v1;
            }
        }
        [Serializable]
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// The one shared instance. Its methods keep no state of their own; the small actions
            /// touch GameBridge's static fields such as g_bankrupting and g_arrest.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// JsonElement.Clone returns an element that stays valid after its source JsonDocument
            /// is disposed.
            /// </summary>
            internal JsonElement CloneElement(JsonElement e) => e.Clone();

            internal void DestroyTornado() => destroyNamed("evronia-tornado");

            internal string Identity(string d) => d;

            internal void ResetBankrupting() => g_bankrupting = false;

            internal void DrawFlameTongues(object o)
            {
                var g = (System.Drawing.Graphics)o;
                // The fixed seed 7, with draws always taken in the order sway, bulge, tip, makes
                // every call paint identical tongues. Adding or moving a draw changes every shape
                // after it.
                var rng = new Random(7);
                // Eight side-by-side cells, each 128 px wide, with the tongue centred at left +
                // 64.
                for (int cell = 0; cell < 8; cell++)
                {
                    float left = cell * 128;
                    var layers = new (float width, float height, System.Drawing.Color core, System.Drawing.Color edge)[]
                    {
                        (0.92f, 0.95f, System.Drawing.Color.FromArgb(235, 255, 120, 20), System.Drawing.Color.FromArgb(0, 200, 30, 0)),
                        (0.66f, 0.78f, System.Drawing.Color.FromArgb(245, 255, 190, 40), System.Drawing.Color.FromArgb(0, 255, 90, 0)),
                        (0.36f, 0.52f, System.Drawing.Color.FromArgb(255, 255, 250, 210), System.Drawing.Color.FromArgb(0, 255, 200, 60)),
                    };
                    // Layers go from widest to narrowest, so the brighter inner shapes paint over
                    // the outer ones.
                    foreach (var (width, height, core, edge) in layers)
                    {
                        // Sway moves the tip up to ±9 px sideways. Bulge moves both middle control
                        // points up to ±7 px the same way, so the body leans rather than widening.
                        float sway = (float)(rng.NextDouble() - 0.5) * 18f;
                        float bulge = (float)(rng.NextDouble() - 0.5) * 14f;
                        float cx = left + 64f;
                        float baseY = 250f;
                        // For the outer layer, 256 − 256·0.95 = 12.8, so its tip lands between y
                        // 12.8 and 30.8, above the base at 250.
                        float tipY = 256f - 256f * height + (float)rng.NextDouble() * 18f;
                        float half = 128f * width / 2f;
                        float midY = (baseY + tipY) / 2f;
                        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                        {
                            // Two cubic Béziers form a closed teardrop: the left side runs from
                            // base to tip, and the right side runs from tip back to base.
                            path.AddBezier(cx, baseY, cx - half * 1.15f, baseY - 6f, cx - half * 0.9f + bulge, midY, cx + sway, tipY);
                            path.AddBezier(cx + sway, tipY, cx + half * 0.9f + bulge, midY, cx + half * 1.15f, baseY - 6f, cx, baseY);
                            path.CloseFigure();
                            using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)
                            {
                                CenterPoint = new System.Drawing.PointF(cx, baseY - (baseY - tipY) * 0.28f),
                                CenterColor = core,
                                SurroundColors = new[] { edge },
                            })
                            {
                                g.FillPath(brush, path);
                            }
                        }
                    }
                }
            }

            internal void DrawSmokeBlobs(object o)
            {
                var g = (System.Drawing.Graphics)o;
                // The fixed seed 3 makes every call produce the same seven overlapping blobs.
                var rng = new Random(3);
                for (int blob = 0; blob < 7; blob++)
                {
                    // The radius is 128 × (0.22 to 0.40), about 28 to 51 px. Centres stay within
                    // ±19.2 px of (64, 64).
                    float radius = 128f * (0.22f + (float)rng.NextDouble() * 0.18f);
                    float cx = 64f + (float)(rng.NextDouble() - 0.5) * 128f * 0.3f;
                    float cy = 64f + (float)(rng.NextDouble() - 0.5) * 128f * 0.3f;
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddEllipse(cx - radius, cy - radius, 2f * radius, 2f * radius);
                        using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)
                        {
                            CenterColor = System.Drawing.Color.FromArgb(150, 255, 255, 255),
                            SurroundColors = new[] { System.Drawing.Color.FromArgb(0, 255, 255, 255) },
                        })
                        {
                            g.FillPath(brush, path);
                        }
                    }
                }
            }

            internal Vec3 GetPosition((long, Vec3) x) => x.Item2;

            internal (float, float, float, float) SampleFlameTexture(int x, int y)
            {
                // The atlas is 4×4 tiles of 128 px, with rows counted from the bottom: y 0–127 is
                // row 3. So x=400, y=20 gives 3 + 12 = 15, the round glow tile. Every other tile
                // is a flame whose noise is offset by its tile index.
                int tile = x / 128 + (3 - y / 128) * 4;
                // Adding 0.5 samples pixel centres, so u and v run from 1/256 to 255/256.
                float u = (x % 128 + 0.5f) / 128f;
                float v = (y % 128 + 0.5f) / 128f;
                float value;
                if (tile == 15)
                {
                    // dist is 0 at the tile centre and 1 at the middle of each edge, so the glow
                    // reaches zero there.
                    float dist = MathF.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                    value = MathF.Pow(Math.Max(0f, 1f - dist), 2.2f);
                }
                else
                {
                    // rise is 0 for v up to 0.04 and 1 from v 0.96, measuring height within the
                    // flame.
                    float rise = Math.Clamp((v - 0.04f) / 0.92f, 0f, 1f);
                    float wobble = fxFbm(u * 3.2f + tile * 1.7f, v * 3f - tile * 0.55f, 7);
                    float detail = fxFbm(u * 6f + tile, v * 6f - tile * 0.9f, 11);
                    float center = 0.5f + (wobble - 0.5f) * 0.32f * rise;
                    // The half-width shrinks as rise grows: about 0.38–0.56 at the bottom, down to
                    // just 0.03 at the top.
                    float halfWidth = 0.44f * MathF.Pow(1f - rise, 0.6f) * (0.8f + 0.4f * detail) + 0.03f;
                    float body = Math.Max(0f, 1f - MathF.Abs(u - center) / halfWidth);
                    // baseFade ramps from 0 to 1 over the lowest 12% of the tile.
                    float baseFade = Math.Min(1f, v / 0.12f);
                    value = MathF.Pow(body, 1.1f) * baseFade * MathF.Pow(1f - rise, 0.3f) * (0.65f + 0.55f * detail);
                    // The value is multiplied by 12 times the distance to the nearest tile edge,
                    // capped at 1. This drives every tile border to zero and leaves everything
                    // more than 1/12 inside untouched.
                    value *= Math.Min(1f, Math.Min(Math.Min(u, 1f - u), Math.Min(v, 1f - v)) * 12f);
                }
                value = Math.Clamp(value, 0f, 1f);
                // The same value goes into all four channels.
                return (value, value, value, value);
            }

            internal (float, float, float, float) SampleSoftBlob(int x, int y)
            {
                // A 2×2 atlas of 128 px tiles, rows counted from the bottom, so y under 128 gives
                // tiles 2 and 3. Only tile 1 is a smooth disc; the others are broken up by noise.
                int tile = x / 128 + (1 - y / 128) * 2;
                float u = (x % 128 + 0.5f) / 128f;
                float v = (y % 128 + 0.5f) / 128f;
                float dist = MathF.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                float noise = fxFbm(u * 4f + tile * 3.1f, v * 4f + tile * 1.3f, 23);
                float alpha = tile == 1
                    ? MathF.Pow(Math.Max(0f, 1f - dist), 1.8f) * 1.1f
                    : MathF.Pow(Math.Max(0f, 1f - dist), 1.6f) * (0.35f + 0.9f * noise);
                // Colour is always white and only alpha varies. The smooth tile peaks at 1.1 × 0.9
                // = 0.99.
                return (1f, 1f, 1f, Math.Clamp(alpha * 0.9f, 0f, 1f));
            }

            /// <summary>
            /// ("a", 1, 2) becomes "a|1|2".
            /// </summary>
            internal string FormatKey((string, int, int) r) => $"{r.Item1}|{r.Item2}|{r.Item3}";

            internal (float, float, float, float) SampleNormalMap(int x, int y)
            {
                // Pixels form 4×4 cells, with fx and fy running ±0.375 across each cell.
                float fx = (x % 4 + 0.5f) / 4f - 0.5f;
                float fy = (y % 4 + 0.5f) / 4f - 0.5f;
                // Cells alternate like a checkerboard, swapping which axis gets the steep 1.1
                // slope and which the gentle 0.45.
                bool odd = ((x / 4 + y / 4) & 1) == 1;
                float nx = odd ? -fx * 1.1f : -fx * 0.45f;
                float ny = odd ? -fy * 0.45f : -fy * 1.1f;
                // Columns 60–67 override the pattern with a ridge: the left four tilt +0.35 in x
                // and the right four −0.35.
                if (x >= 60 && x < 68)
                {
                    nx = x < 64 ? 0.35f : -0.35f;
                    ny = 0f;
                }
                // The 0.05 floor keeps the square root defined. With the slopes above, nx² + ny²
                // stays under 0.2, so the floor never applies and length is 1.
                float nz = MathF.Sqrt(Math.Max(0.05f, 1f - nx * nx - ny * ny));
                float length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
                // Components map from [-1, 1] to [0, 1]. At x=61, nx=0.35 and nz≈0.937, giving
                // r≈0.675 and g=0.5. Blue is fixed at 1 and alpha repeats red.
                float r = nx / length * 0.5f + 0.5f;
                float g = ny / length * 0.5f + 0.5f;
                return (r, g, 1f, r);
            }

            internal (float, float, float, float) SampleSillTexture(int x, int y)
            {
                // x/40 keeps the first hash term constant across 40-px runs of a row, which gives
                // long horizontal variation; x/7 adds finer variation.
                float shade = 0.82f + (hash(x / 40, y, 5) - 0.5f) * 0.18f + (hash(x / 7, y, 6) - 0.5f) * 0.06f;
                return (shade, shade, shade, 1f);
            }

            internal (float, float, float, float) SampleSplashRing(int x, int y)
            {
                // Coordinates are centred on (63.5, 63.5) and scaled so dist reaches 1 at 64 px
                // from the centre.
                float dx = (x - 63.5f) / 64f;
                float dy = (y - 63.5f) / 64f;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                // A Gaussian band peaks at 0.75 at radius 0.72 with width 0.07. At dist 0.9 it is
                // down to about 0.001.
                float ring = MathF.Exp(-MathF.Pow((dist - 0.72f) / 0.07f, 2f)) * 0.75f;
                float inner = dist < 0.72f ? 0.1f : 0f;
                // Alpha fades linearly between radius 0.85 and 0.98 and is zero beyond. The faint
                // 0.1 fill applies only inside the ring.
                float edgeFade = dist > 0.98f ? 0f : dist > 0.85f ? (0.98f - dist) / 0.13f : 1f;
                return (1f, 1f, 1f, Math.Max(ring, inner) * edgeFade);
            }

            internal void DrawGlowDot(object o)
            {
                var g = (System.Drawing.Graphics)o;
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // The 28-px disc is inset by 2 px, and the gradient centre (13.44, 12.8) sits
                    // up and to the left of the disc centre (16, 16), moving the highlight
                    // off-centre. The edge fades to transparent light blue.
                    path.AddEllipse(2, 2, 28, 28);
                    using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)
                    {
                        CenterPoint = new System.Drawing.PointF(13.44f, 12.8f),
                        CenterColor = System.Drawing.Color.FromArgb(255, 255, 255, 255),
                        SurroundColors = new[] { System.Drawing.Color.FromArgb(0, 190, 225, 255) },
                    })
                    {
                        g.FillPath(brush, path);
                    }
                }
            }

            internal void DrawHaloRings(object o)
            {
                var g = (System.Drawing.Graphics)o;
                for (int ring = 0; ring < 3; ring++)
                {
                    // The radii are 32, 22.4 and 12.8 around (32, 32). They are drawn largest
                    // first, and only the innermost is fully opaque at its centre.
                    float radius = 32f * (1f - ring * 0.3f);
                    using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        path.AddEllipse(32f - radius, 32f - radius, 2f * radius, 2f * radius);
                        using (var brush = new System.Drawing.Drawing2D.PathGradientBrush(path)
                        {
                            CenterColor = System.Drawing.Color.FromArgb(ring == 2 ? 255 : 150, 255, 255, 255),
                            SurroundColors = new[] { System.Drawing.Color.FromArgb(0, 255, 255, 255) },
                        })
                        {
                            g.FillPath(brush, path);
                        }
                    }
                }
            }

            /// <summary>
            /// Orders ascending by the float alone, ignoring the int. float.CompareTo places NaN
            /// before every number.
            /// </summary>
            internal int CompareByDistance((float, int) a, (float, int) b) => a.Item1.CompareTo(b.Item1);

            internal void RespawnAtCell()
            {
                if (g_arrest == Arrest.Cell)
                    putPlayer(stCellSpot(), ShellYaw(0f));
            }

            internal (float, float, float, float) SampleTileFloor(int x, int y)
            {
                // (x + y) % 4 gives diagonal stripes 2 px wide repeating every 4 px.
                float stripe = (x + y) % 4 < 2 ? 0.06f : 0f;
                float shade = 0.9f - stripe - hash(x, y, 7) * 0.08f;
                return (shade, shade, shade, 1f);
            }

            internal (float, float, float, float) SampleWallPlaster(int x, int y)
            {
                float dirt = FractalNoise(x, y, 128, 4, 11, 4) * 0.06f + hash(x, y, 3) * 0.025f;
                // Blue starts lowest, so the plaster keeps a warm tint as dirt darkens all three
                // channels.
                return ClampedRgba(0.88f - dirt, 0.86f - dirt, 0.8f - dirt);
            }

            internal (float, float, float, float) SampleBrickTexture(int x, int y)
            {
                int row = y / 64;
                int inRow = y % 64;
                // Rows are 64 px tall and bricks 128 px wide, with odd rows shifted half a brick.
                // At x=10, y=70: row 1, inRow 6, col 74, so this is brick, not mortar, and it gets
                // the edge shading.
                int offset = row % 2 == 0 ? 0 : 64;
                int col = (x + offset) % 128;
                bool mortar = inRow < 5 || col < 5;
                float dirt = FractalNoise(x, y, 256, 8, 5, 4) * 0.1f + hash(x, y, 9) * 0.05f;
                // Sampling at x/2, y/2 makes each speck a 2×2 pixel block.
                float speck = hash(x / 2, y / 2, 17) > 0.985f ? 0.12f : 0f;
                if (mortar)
                    return ClampedRgba(0.58f - dirt * 0.5f, 0.58f - dirt * 0.5f, 0.55f - dirt * 0.5f);
                // The 3 px just inside each mortar line (5–7) are darkened by 0.04.
                float edge = inRow < 8 || col < 8 ? 0.04f : 0f;
                return ClampedRgba(0.83f - dirt - speck - edge, 0.82f - dirt - speck - edge, 0.76f - dirt - speck - edge);
            }

            internal (float, float, float, float) SampleSeatTexture(int x, int y)
            {
                float noise = FractalNoise(x, y, 256, 3, 21, 5);
                // Only single pixels with a hash above 0.993 become dark spots.
                float spot = hash(x, y, 4) > 0.993f ? 0.18f : 0f;
                float shade = 0.52f + (noise - 0.5f) * 0.18f - spot;
                return ClampedRgba(shade, shade * 0.99f, shade * 0.96f);
            }

            internal (float, float, float, float) SampleStairTexture(int x, int y)
            {
                // A 2 px border along the low x and low y edges is solid brown.
                if (x < 2 || y < 2)
                    return ClampedRgba(0.6f, 0.5f, 0.3f);
                float grain = FractalNoise(x, y, 256, 4, 41, 4) * 0.05f;
                float pebble = hash(x / 3, y / 3, 43);
                // pebble is shared across each 3×3 block. The thresholds are checked from highest
                // down, giving dark above 0.94, grey from 0.9 to 0.94, and brown from 0.885 to
                // 0.9.
                if (pebble > 0.94f)
                    return ClampedRgba(0.25f, 0.25f, 0.26f);
                if (pebble > 0.9f)
                    return ClampedRgba(0.55f, 0.56f, 0.57f);
                if (pebble > 0.885f)
                    return ClampedRgba(0.6f, 0.38f, 0.25f);
                return ClampedRgba(0.86f - grain, 0.83f - grain, 0.76f - grain);
            }

            internal (float, float, float, float) SampleGraniteTexture(int x, int y)
            {
                float stone = hash(x, y, 51);
                float noise = FractalNoise(x, y, 256, 6, 53, 4) * 0.08f;
                // Each pixel picks one of three stone tones by hash band, then noise darkens all
                // of them alike.
                float shade = (stone > 0.85f ? 0.3f : stone > 0.6f ? 0.48f : 0.56f) - noise;
                return ClampedRgba(shade, shade, shade * 1.02f);
            }

            internal (float, float, float, float) SampleAsphaltTexture(int x, int y)
            {
                // The noise input scales x by 0.9 and y by 0.02, so it changes fast across x and
                // slowly down y, producing streaks that run along y.
                float streak = ValueNoise(x * 0.9f, y * 0.02f, 58, 61) * 0.12f + hash(x, y, 62) * 0.05f;
                float shade = 0.72f - streak;
                return ClampedRgba(shade, shade * 1.01f, shade * 1.03f);
            }

            internal (float, float, float, float) SampleRoadTexture(int x, int y)
            {
                float noise = FractalNoise(x, y, 256, 4, 71, 4);
                float grit = hash(x, y, 72) * 0.04f;
                // High noise gives lighter patches and low noise gives a fixed brown with no grit;
                // the rest is dark surface.
                if (noise > 0.68f)
                    return ClampedRgba(0.48f - grit, 0.49f - grit, 0.5f - grit);
                if (noise < 0.25f)
                    return ClampedRgba(0.3f, 0.2f, 0.14f);
                return ClampedRgba(0.2f - grit, 0.22f - grit, 0.25f - grit);
            }

            internal (float, float, float, float) SampleWindowTexture(int x, int y)
            {
                // 32-px panes with 2-px frame lines along their low x and low y edges.
                bool frame = x % 32 < 2 || y % 32 < 2;
                float noise = FractalNoise(x, y, 128, 4, 81, 4) * 0.06f;
                if (!frame)
                    return ClampedRgba(0.32f - noise, 0.4f - noise, 0.48f - noise);
                return ClampedRgba(0.2f, 0.26f, 0.33f);
            }

            internal (float, float, float, float) SampleCheckerTexture(int x, int y)
            {
                // x/2 and y/2 make a checker of 2×2 squares, darkened slightly further by hash and
                // noise.
                float dark = ((x / 2 + y / 2) % 2 == 0 ? 0.03f : 0f) + hash(x, y, 91) * 0.07f + FractalNoise(x, y, 128, 6, 92, 4) * 0.08f;
                return ClampedRgba(0.45f - dark, 0.44f - dark, 0.42f - dark);
            }

            internal (float, float, float, float) SampleTileGridTexture(int x, int y)
            {
                // 64-px tiles separated by 2-px grout, and the grout is brighter than the tiles.
                bool grout = x % 64 < 2 || y % 64 < 2;
                float grit = hash(x, y, 101) * 0.08f;
                if (!grout)
                    return ClampedRgba(0.88f - grit, 0.88f - grit, 0.86f - grit);
                return ClampedRgba(0.95f, 0.95f, 0.95f);
            }

            internal (float, float, float, float) SampleWaterTexture(int x, int y)
            {
                float ripple = FractalNoise(x, y, 64, 4, 111, 4) * 0.04f;
                return ClampedRgba(0.1f - ripple, 0.16f - ripple, 0.3f - ripple);
            }

            internal (float, float, float, float) SamplePosterTexture(int x, int y)
            {
                // The striped block covers x 13–51 and y 101–119, with 2-px lines alternating
                // every 4 rows.
                bool stripe = y > 100 && y < 120 && y % 4 < 2 && x > 12 && x < 52;
                float grit = hash(x, y, 121) * 0.04f;
                if (!stripe)
                    return ClampedRgba(0.42f - grit, 0.48f - grit, 0.55f - grit);
                return ClampedRgba(0.15f, 0.17f, 0.2f);
            }
        }
    }
}
