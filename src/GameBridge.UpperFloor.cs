using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleLix
{
    public static partial class GameBridge
    {
        // Supermarket floor geometry depends on the build+seed, so it lives apart from the packs.
        static string floorPath() => Path.Combine(Path.GetDirectoryName(boardPath()), "supermarket-floor.json");
        /// <summary>
        /// Read once and cached in g_floor. An unreadable file gives an empty object, and floorSave
        /// writes the cache back.
        /// </summary>
        static JsonObject floorData() => g_floor ??= readJsonObject(floorPath()) ?? new JsonObject();
        static void floorSave() => writeJsonObject(floorPath(), floorData());

        /// <summary>
        /// Strict comparisons, so rects that only share an edge do not intersect.
        /// </summary>
        static bool frIntersects(FRect a, FRect b) => a.u0 < b.u1 && b.u0 < a.u1 && a.v0 < b.v1 && b.v0 < a.v1;

        // Up to four rects that cover r minus the hole; r comes back whole when the hole misses it.
        static int frMinus(FRect r, FRect hole, FRect[] outv)
        {
            // outv must hold at least four rects. A hole covering all of r returns 0.
            if (!frIntersects(r, hole)) { outv[0] = r; return 1; }
            var cut = new FRect(MathF.Max(r.u0, hole.u0), MathF.Min(r.u1, hole.u1), MathF.Max(r.v0, hole.v0), MathF.Min(r.v1, hole.v1));
            int n = 0;
            // Left and right strips span r's full v range; the lower and upper strips only span
            // the cut's u range, so the pieces never overlap. Strips thinner than 0.01 are
            // dropped. Example: r u 0..10, v 0..10 minus hole u 4..6, v 4..6 gives u 0..4 and u
            // 6..10 at full height, plus u 4..6 at v 0..4 and at v 6..10.
            if (cut.u0 > r.u0 + 0.01f) outv[n++] = new FRect(r.u0, cut.u0, r.v0, r.v1);
            if (cut.u1 < r.u1 - 0.01f) outv[n++] = new FRect(cut.u1, r.u1, r.v0, r.v1);
            if (cut.v0 > r.v0 + 0.01f) outv[n++] = new FRect(cut.u0, cut.u1, r.v0, cut.v0);
            if (cut.v1 < r.v1 - 0.01f) outv[n++] = new FRect(cut.u0, cut.u1, cut.v1, r.v1);
            return n;
        }

        // Axis-aligned footprint of a bounds (center, extents) in store coordinates.
        static FRect frOfBounds(in StoreFrame s, float[] b)
        {
            frameCoords(in s, new Vec3(b[0], b[1], b[2]), out var pu, out var pv);
            // The box's extents are projected onto the frame axes; b[4], the y extent, plays no
            // part. With f = (0, 0, 1), ex is just b[5].
            var ex = MathF.Abs(s.f.x) * b[3] + MathF.Abs(s.f.z) * b[5]; // extent along store X
            var ey = MathF.Abs(s.r.x) * b[3] + MathF.Abs(s.r.z) * b[5]; // extent along store Z
            return new FRect(pu - ex, pu + ex, pv - ey, pv + ey);
        }

        // One box primitive covering the rect from y0 to y1.
        static IntPtr fBox(IntPtr rt, FRect r, float y0, float y1, IntPtr mat, bool solid)
        {
            g_failed = false;
            // Rect u maps to world z and v to world x, so the pair is swapped here.
            var center = new Vec3((r.v0 + r.v1) / 2f, (y0 + y1) / 2f, (r.u0 + r.u1) / 2f);
            var size = new Vec3(r.v1 - r.v0, y1 - y0, r.u1 - r.u0);
            return primitive(3, rt, center, size, mat, solid);
        }

        // The extent of a wall's footprint in the store's floor-plane coords.
        static FRect wRect(WallFrame w, float p0, float p1, float q0, float q1)
        {
            var ps = new[] { p0, p1 }; var qs = new[] { q0, q1 };
            // Inverted sentinels so the first corner sets every bound.
            var r = new FRect(1e9f, -1e9f, 1e9f, -1e9f);
            for (int a = 0; a < 2; a++) for (int c = 0; c < 2; c++)
            {
                // On an axis the wall's normal touches, the coordinate is face plus the signed
                // offset p; otherwise it is q along the tangent. Example: nu = -1, face = 5, p
                // 0..0.2 gives u from 5 down to 4.8, and min/max turns that into 4.8..5.
                float u = w.nu != 0 ? w.face * w.nu * w.nu + w.nu * ps[a] : w.tu * qs[c];
                float v = w.nv != 0 ? w.face * w.nv * w.nv + w.nv * ps[a] : w.tv * qs[c];
                r.u0 = MathF.Min(r.u0, u); r.u1 = MathF.Max(r.u1, u); r.v0 = MathF.Min(r.v0, v); r.v1 = MathF.Max(r.v1, v);
            }
            return r;
        }
        // Cuts all holes out of a rect; pieces that miss every hole come back whole.
        static int frMinusAll(FRect r, FRect[] holes, int nh, FRect[] outv, int max)
        {
            var a = new FRect[16]; var b = new FRect[16]; var p = new FRect[4];
            int na = 1; a[0] = r;
            for (int h = 0; h < nh; h++)
            {
                int nb = 0;
                // Each pass keeps at most 16 pieces, and later pieces are not carried on. With nh
                // = 0, r comes back whole.
                for (int i = 0; i < na; i++) { int k = frMinus(a[i], holes[h], p); for (int j = 0; j < k && nb < 16; j++) b[nb++] = p[j]; }
                Array.Copy(b, a, nb); na = nb;
            }
            // outv must hold at least max rects.
            na = Math.Min(na, max); Array.Copy(a, outv, na);
            return na;
        }
        static bool frHitsAny(FRect r, FRect[] holes, int nh)
        {
            for (int i = 0; i < nh; i++) if (frIntersects(r, holes[i])) return true;
            return false;
        }

        // A railing along the rect's edge: top rod, an invisible wall to hold players back, and posts at most one unit apart.
        static void railEdgeEx(IntPtr rt, FRect r, float T, IntPtr steel, bool postStart, bool postEnd)
        {
            const float height = 1f, rod = 0.05f, post = 1f;
            // The rod's top sits one unit above T. The posts below stop where the rod begins.
            fBox(rt, r, T + height - rod, T + height, steel, false);
            invisibleWall(rt, new Vec3((r.v0 + r.v1) / 2f, T + height / 2f, (r.u0 + r.u1) / 2f),
                new Vec3(r.v1 - r.v0, height, r.u1 - r.u0));
            bool across = r.u1 - r.u0 > r.v1 - r.v0;
            float len = across ? r.u1 - r.u0 : r.v1 - r.v0;
            // The step is taken over len - rod, so the last post ends flush with the edge.
            // Example: len 3.5 gives n = 4, step 0.8625, and posts at 0 up to 3.45, five in all.
            float n = MathF.Max(1f, MathF.Ceiling(len / post)), step = (len - rod) / n;
            for (float i = 0; i <= n; i++)
            {
                // Edges that meet can skip the shared corner post so it is not drawn twice.
                if (i == 0 && !postStart) continue; if (i == n && !postEnd) continue;
                float off = i * step;
                var pr = across
                    ? new FRect(r.u0 + off, r.u0 + off + rod, r.v0, r.v1)
                    : new FRect(r.u0, r.u1, r.v0 + off, r.v0 + off + rod);
                fBox(rt, pr, T, T + height - rod, steel, false);
            }
        }

        static void paintWallsRegister()
        {
            gameCall(new[] { "__Project__.Scripts.Managers.PaintManager", "SetAllPaintableWalls" });
            gameCall(new[] { "__Project__.Scripts.Managers.PaintManager", "LoadWallPaintData" });
            // The flag is cleared so neither game call's outcome carries into the caller.
            g_failed = false;
        }

        static void closeMessagesFor(double seconds) => every(1.0, seconds, _ => call(objectsOf("MessageAppManager"), "CloseMessage"), null);

        // While the player is in the stair tower or the room upstairs, the store's own ceiling over
        // the stairwell (g_roofColliders, from upperFloor) lets them through: collisions between
        // the player and those pieces are ignored, and made again once they leave. Runs every
        // 0.1 s while g_roofTick holds; a run after it is cleared makes the listed pieces solid again.
        static unsafe void roofTick()
        {
            nint player = live(g_playerT);
            if (player == IntPtr.Zero && g_roofTick)
            {
                // Looked up without gameCall, which would log every miss ten times a second.
                nint fpc = instanceOf(gameClass("FirstPersonController"));
                player = fpc != IntPtr.Zero ? transformOf(fpc) : IntPtr.Zero;
                if (player != IntPtr.Zero) g_playerT = keep(player);
            }
            bool inside = false;
            if (g_roofTick && player != IntPtr.Zero)
            {
                frameCoords(in g_roofFrame, posOf(player), out float u, out float v);
                inside = (u >= g_towerRect.u0 && u <= g_towerRect.u1 && v >= g_towerRect.v0 && v <= g_towerRect.v1)
                      || (u >= g_roomRect.u0 && u <= g_roomRect.u1 && v >= g_roomRect.v0 && v <= g_roomRect.v1);
            }
            nint me = live(g_playerCol);
            if (me == IntPtr.Zero && player != IntPtr.Zero)
            {
                me = componentOf(call(ClassHandles.Component, player, "get_gameObject", 0, null), colliderK());
                if (me != IntPtr.Zero) g_playerCol = keep(me);
            }
            if (inside != g_roofIgnored && me != IntPtr.Zero)
            {
                bool ignore = inside;
                foreach (nint h in g_roofColliders)
                {
                    nint c = live(h);
                    if (c != IntPtr.Zero)
                        call(physicsK(), IntPtr.Zero, "IgnoreCollision", 3, "UnityEngine.Collider,UnityEngine.Collider,System.Boolean", me, c, (IntPtr)(&ignore));
                }
                g_roofIgnored = inside;
            }
            g_failed = false;
            if (g_roofTick) after(0.1, Callbacks.Instance.RoofTickIfReady);
        }

        // --- upstairs: place every display standing on the upper level again.
        static int placeUpstairsDisplays()
        {
            var room = jnget(floorData(), "room") as JsonObject;
            if (room == null || !storeFrame(out var s)) return 0;
            // Anything standing above half a unit below the upper floor counts as upstairs.
            // Example: store floor 0 and T 4 give a cutoff of 3.5.
            float floorY = s.floorY + (float)JsonNumber(jnget(room, "T")) - 0.5f;
            var disp = gameClass("Display");
            int n = 0;
            foreach (var t in objectsOf("Display"))
            {
                g_failed = false;
                if (posOf(t).y < floorY) continue; // ground floor
                call(disp, t, "Place", 0, null, null);
                // The flag is cleared per display so one failed Place doesn't affect the rest. n
                // counts calls made, not successes.
                g_failed = false; n++;
            }
            ld_log($"floor: {n} display(s) upstairs placed again");
            return n;
        }

        // A furniture's prefab, from the game's FurnitureSO of that id; zero when there is none.
        static IntPtr furniturePrefab(int id)
        {
            var so = LookupFirst("IDManager", "FurnitureSO", id.ToString());
            g_failed = false;
            return so == IntPtr.Zero ? IntPtr.Zero : fieldValue(so, Il2CppNative.il2cpp_object_get_class(so), "FurniturePrefab", IntPtr.Zero);
        }

        // Every furniture id whose prefab is a Display, with the footprint of the prefab's box
        // collider: width (local x), depth (local z), then the collider centre's offsets along the
        // front (z) and the side (x), which spawnDisplay takes back out.
        static Dictionary<int, float[]> displaySizes()
        {
            var sizes = new Dictionary<int, float[]>();
            var disp = gameClass("Display");
            var boxK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "BoxCollider");
            // Ids run as in logFurnitures.
            for (int id = 1; id <= 120; id++)
            {
                var prefab = furniturePrefab(id);
                if (componentOf(prefab, disp) == IntPtr.Zero) continue;
                var box = componentOf(prefab, boxK);
                var size = box == IntPtr.Zero ? IntPtr.Zero : call(boxK, box, "get_size", 0, null);
                var centre = box == IntPtr.Zero ? IntPtr.Zero : call(boxK, box, "get_center", 0, null);
                g_failed = false;
                if (size == IntPtr.Zero || centre == IntPtr.Zero) continue;
                Vec3 s = Unbox<Vec3>(size), c = Unbox<Vec3>(centre);
                sizes[id] = new[] { s.x, s.z, c.z, c.x };
            }
            return sizes;
        }

        // A new display of that furniture id with its front toward `facing`, put so the centre of
        // its collider lands on `at` (offsets as displaySizes gives them). It waits in
        // g_pendingDisplays until settlePendingDisplays has held it in place.
        static unsafe IntPtr spawnDisplay(int id, Vec3 at, Vec3 facing, float offFront, float offSide)
        {
            var prefab = furniturePrefab(id);
            if (prefab == IntPtr.Zero) return IntPtr.Zero;
            var q = YawRotation(facing);
            var off = qrot(q, new Vec3(offSide, 0, offFront));
            var p = new Vec3(at.x - off.x, at.y, at.z - off.z);
            var go = call(ClassHandles.Object, IntPtr.Zero, "Instantiate", 3, "UnityEngine.Object,UnityEngine.Vector3,UnityEngine.Quaternion",
                          prefab, (IntPtr)(&p), (IntPtr)(&q));
            g_failed = false;
            if (go == IntPtr.Zero) return IntPtr.Zero;
            (g_pendingDisplays ??= new List<(nint, Vec3, Quat)>()).Add((keep(go), p, q));
            return go;
        }

        static int furnishUpstairs()
        {
            var room = floorData()["room"] as JsonObject;
            var sizes = displaySizes();
            if (room == null || sizes.Count == 0 || !storeFrame(out var s)) return 0;
            var upper = new FRect((float)JsonNumber(room["u0"]), (float)JsonNumber(room["u1"]), (float)JsonNumber(room["v0"]), (float)JsonNumber(room["v1"]));
            float floorY = (float)JsonNumber(room["T"]);
            var picked = shuffled(sizes.Keys);
            float cv = (upper.v0 + upper.v1) / 2f;
            int placed = 0;
            float u = upper.u0 + 1.8f;
            // At most two back-to-back pairs along the middle of the upper level.
            for (int n = 0; n < 2; n++)
            {
                // With only one size, both pairs reuse it.
                int pick = picked[n % picked.Count];
                float size = sizes[pick][0], ex = sizes[pick][1], offFront = sizes[pick][2], offSide = sizes[pick][3];
                // A 1.8 margin is kept at the start edge and 1.6 at the far edge, with 0.1 between
                // pairs.
                if (u + size > upper.u1 - 1.6f) break;
                var facing = new Vec3(-s.r.x, 0, -s.r.z);
                var against = new Vec3(s.r.x, 0, s.r.z);
                // The two halves stand back to back across the middle line and face opposite ways.
                var a = framePoint(in s, u + size / 2f, cv - ex / 2f, floorY);
                var b = framePoint(in s, u + size / 2f, cv + ex / 2f, floorY);
                if (spawnDisplay(pick, a, facing, offFront, offSide) == IntPtr.Zero) break;
                spawnDisplay(pick, b, against, offFront, offSide);
                placed++; u += size + 0.1f;
            }
            ld_log($"floor: {placed} pair(s) of shelves upstairs");
            if (placed > 0) settlePendingDisplays(() =>
            {
                restockInRounds();
                closeMessagesFor(10);
                // Displays upstairs are placed again at 3, 6, 9 and 12 seconds, while g_ready
                // holds.
                for (double t = 3; t <= 12; t += 3) after(t, () => { if (g_ready) placeUpstairsDisplays(); });
            });
            // This runs even when no pair was placed.
            closeMessagesFor(4);
            return placed;
        }

        static string fieldLabel(JsonElement f, string fallback)
        {
            if (!f.TryGetProperty("label", out var label) || label.ValueKind == JsonValueKind.Null) return fallback;
            return jtext(label);
        }

        // Fills a circle with a gradient from its center (locs[0]) out to its rim (locs[last]).
        static void radialGradient(CanvasGraphics ctx, double cx, double cy, double r, System.Drawing.Color[] cols, float[] locs)
        {
            using (var path = new GraphicsPath())
            {
                path.AddEllipse((float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r));
                using (var brush = new PathGradientBrush(path) { CenterPoint = new PointF((float)cx, (float)cy) })
                {
                    int n = cols.Length;
                    var blend = new ColorBlend(n);
                    for (int i = 0; i < n; i++)
                    {
                        blend.Colors[i] = cols[n - 1 - i];
                        // PathGradientBrush blends run from the path edge (position 0) to the
                        // center point (position 1), so colors are reversed and positions
                        // mirrored. Locations {0, .55, 1} become positions {0, .45, 1}, rim color
                        // first. GDI+ needs the first position to be 0 and the last 1, and cols
                        // and locs must be the same length.
                        blend.Positions[i] = 1f - locs[n - 1 - i];
                    }
                    brush.InterpolationColors = blend;
                    ctx.g.FillPath(brush, path);
                }
            }
        }

        static byte[] wheelPNG(List<JsonElement> fields)
        {
            // With no fields only the background, sheen and rings are drawn, because every
            // per-field loop is skipped.
            int n = fields.Count;
            return drawPNG(1024, 1024, o =>
            {
                using (var x = new CanvasGraphics(o, 1024))
                {
                    double cx = 512, cy = 512, R = 512;
                    x.SetFill(0.36, 0.22, 0.12); x.FillRect(0, 0, 1024, 1024);
                    double seg = 2 * Math.PI / n;

                    // wedges: each filled with a radial gradient (darker center, brighter rim), then speckled with faint dots
                    for (int i = 0; i < n; i++)
                    {
                        // Wedge 0 begins at the bottom point (pi/2 with y pointing down). The arc
                        // is inset 26 px to leave room for the rim ring.
                        double a0 = Math.PI / 2 - i * seg, a1 = a0 - seg;
                        double hr = kWheelPal[i % 8, 0], hg = kWheelPal[i % 8, 1], hb = kWheelPal[i % 8, 2];
                        // Holds the center plus 65 arc points.
                        var wedge = new PointF[66];
                        wedge[0] = new PointF((float)cx, (float)cy);
                        for (int k = 0; k <= 64; k++)
                        {
                            double t = a0 + (a1 - a0) * k / 64;
                            wedge[k + 1] = new PointF((float)(cx + (R - 26) * Math.Cos(t)),
                                (float)(cy + (R - 26) * Math.Sin(t)));
                        }
                        var save = x.g.Save();
                        using (var clip = new GraphicsPath())
                        {
                            clip.AddPolygon(wedge);
                            x.g.SetClip(clip, CombineMode.Intersect);
                        }
                        var wcols = new[] { System.Drawing.Color.FromArgb(ColorToArgb(hr * 0.62, hg * 0.62, hb * 0.62, 1)),
                                            System.Drawing.Color.FromArgb(ColorToArgb(hr, hg, hb, 1)),
                                            System.Drawing.Color.FromArgb(ColorToArgb(Math.Min(1, hr * 1.12 + 0.05), Math.Min(1, hg * 1.12 + 0.05), Math.Min(1, hb * 1.12 + 0.05), 1)) };
                        radialGradient(x, cx, cy, R - 26, wcols, new[] { 0f, .55f, 1f });
                        // The seed depends on the wedge index, so each wedge gets its own dot
                        // pattern, and the same seed repeats it.
                        var rng = new Drand48(11 + i);
                        for (int j = 0; j < 900; j++)
                        {
                            // Dot radius ranges from 120 to R - 30. The wedge clip trims any dot
                            // that strays.
                            double r = 120 + rng.Next() * (R - 150);
                            double a = a1 + rng.Next() * seg;
                            int tone = rng.Next() < 0.5 ? 0 : 1;
                            x.SetFill(tone, tone, tone, 0.035);
                            x.FillEllipse(cx + r * Math.Cos(a), cy + r * Math.Sin(a), 3, 3);
                        }
                        x.g.Restore(save);
                    }
                    // soft sheen over the disc
                    var save2 = x.g.Save();
                    using (var clip = new GraphicsPath())
                    {
                        clip.AddEllipse(26f, 26f, (float)(2 * R - 52), (float)(2 * R - 52));
                        x.g.SetClip(clip, CombineMode.Intersect);
                    }
                    radialGradient(x, cx - 220, cy + 260, 620,
                        new[] { System.Drawing.Color.FromArgb(ColorToArgb(1, .97, .9, .22)), System.Drawing.Color.FromArgb(ColorToArgb(1, .97, .9, 0)) }, new[] { 0f, 1f });
                    x.g.Restore(save2);

                    // spokes from the center to each rim bulb, wide and dark first, thin and light last
                    var rw = new double[] { 16, 10, 3 };
                    var rc = new double[,] { { .35, .22, .08 }, { .88, .7, .34 }, { 1, .93, .7 } };
                    for (int i = 0; i < n; i++)
                    {
                        double a = Math.PI / 2 - i * seg;
                        double ix = cx + (R - 26) * Math.Cos(a), iy = cy + (R - 26) * Math.Sin(a);
                        for (int k = 0; k < 3; k++)
                        {
                            x.SetStroke(rc[k, 0], rc[k, 1], rc[k, 2]);
                            x.SetLineWidth(rw[k]);
                            x.StrokeLine(cx, cy, ix, iy);
                        }
                    }
                    // These are the rim ring at R - 26 and the hub ring at 118. Each is a dark
                    // band 6 px wider, a gold band, and then a thin highlight pushed out by a
                    // quarter of the width.
                    var dr = new double[] { R - 26, 118 }; var dw = new double[] { 22, 16 };
                    for (int k = 0; k < 2; k++)
                    {
                        double rr = dr[k], w = dw[k];
                        x.SetStroke(.35, .22, .08); x.SetLineWidth(w + 6); x.StrokeEllipse(cx - rr, cy - rr, 2 * rr, 2 * rr);
                        x.SetStroke(.88, .7, .34); x.SetLineWidth(w); x.StrokeEllipse(cx - rr, cy - rr, 2 * rr, 2 * rr);
                        double s = w * .25;
                        x.SetStroke(1, .93, .7, .8); x.SetLineWidth(3); x.StrokeEllipse(cx - rr - s, cy - rr - s, 2 * rr + 2 * s, 2 * rr + 2 * s);
                    }
                    // Bulbs are drawn after the rings so they sit on top at each spoke's end.
                    for (int i = 0; i < n; i++)
                    {
                        double a = Math.PI / 2 - i * seg;
                        double ix = cx + (R - 26) * Math.Cos(a), iy = cy + (R - 26) * Math.Sin(a);
                        x.SetFill(.35, .22, .08); x.FillEllipse(ix - 17, iy - 17, 34, 34);
                        x.SetFill(1, .88, .55); x.FillEllipse(ix - 12, iy - 12, 24, 24);
                    }
                    // labels along each wedge's middle: a dark outline, then cream text
                    for (int i = 0; i < n; i++)
                    {
                        double a = Math.PI / 2 - i * seg - seg / 2;
                        // A missing or null label, or a null translation, shows "?".
                        var label = Localize(fieldLabel(fields[i], "?")) ?? "?";
                        var save = x.g.Save();
                        x.g.TranslateTransform((float)cx, (float)cy);
                        x.g.RotateTransform((float)(a * 180 / Math.PI)); // y down: matches the clockwise draw direction
                        x.SetFill(.22, .12, .06, .9); x.SetStroke(.22, .12, .06, .9);
                        toastLine(x, label, 58, 160, -20, R - 230, 12);
                        x.SetFill(1, .98, .93); toastLine(x, label, 58, 160, -20, R - 230, 0);
                        x.g.Restore(save);
                    }
                }
            });
        }
    }
}
