using System;
using System.Reflection.Emit;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.Http;
using System.Net.Sockets;
using System.Net;

namespace VelleLix
{
    public static partial class GameBridge
    {
        /// <summary>
        /// Colors are packed with alpha in the low byte, and zero alpha skips that pass. The stroke
        /// path is inset by lw/2 so the pen stays inside the box. Example: x=0, w=100, lw=4 gives a
        /// path from 2 to 98 and a stroke covering 0..100.
        /// </summary>
        private static void ldRound(CanvasGraphics ctx, double x, double y, double w, double h, double rad, uint fill, uint stroke, double lw) {
            ctx.g.SmoothingMode = SmoothingMode.AntiAlias;
            if ((fill & 255) != 0) using (var p = roundPath(x, y, w, h, rad)) using (var b = new SolidBrush(rgbaColor(fill))) ctx.g.FillPath(b, p);
            if ((stroke & 255) != 0) using (var p = roundPath(x + lw / 2, y + lw / 2, w - lw, h - lw, Math.Max(0, rad - lw / 2))) using (var pen = new Pen(rgbaColor(stroke), (float)lw)) ctx.g.DrawPath(pen, p);
        }
        // der Knoten lebt in seinem eigenen Eltern-Raum: zwei Ecken durch die Matrix bringen, Achsenhülle bilden
        private static LayoutRect rectIn(IntPtr t, IntPtr reff) {
            var b = rtRect(t);
            Vec3 a = tInv(reff, tPoint(t, new Vec3(b.x, b.y, 0)));
            Vec3 c = tInv(reff, tPoint(t, new Vec3(b.x + b.w, b.y + b.h, 0)));
            // Min and Abs keep w and h non-negative when the transform mirrors or turns an axis.
            return new LayoutRect { x = Math.Min(a.x, c.x), y = Math.Min(a.y, c.y), w = Math.Abs(c.x - a.x), h = Math.Abs(c.y - a.y) };
        }
        // A point from the transform's local space into the world, and back; NaN when the call fails.
        private static unsafe Vec3 tPoint(IntPtr t, Vec3 p) {
            var r = call(ClassHandles.Transform, t, "TransformPoint", 1, "UnityEngine.Vector3", (IntPtr)(&p));
            g_failed = false;
            return r == IntPtr.Zero ? new Vec3(float.NaN, float.NaN, float.NaN) : Unbox<Vec3>(r);
        }
        private static unsafe Vec3 tInv(IntPtr t, Vec3 p) {
            var r = call(ClassHandles.Transform, t, "InverseTransformPoint", 1, "UnityEngine.Vector3", (IntPtr)(&p));
            g_failed = false;
            return r == IntPtr.Zero ? new Vec3(float.NaN, float.NaN, float.NaN) : Unbox<Vec3>(r);
        }
        /// <summary>
        /// Nodes are in pre-order, and end is one past the subtree. anc &lt; 0 means no ancestor,
        /// giving false.
        /// </summary>
        private static bool nodeUnder(List<LDNode> n, int i, int anc) { return anc >= 0 && i > anc && i < n[anc].end; }
        private static int nodeNamed(List<LDNode> n, string name, bool prefix) {
            // The first match in list order is returned, -1 if none.
            for (int i = 0; i < n.Count; i++) { var s = goName(n[i].go); if (prefix ? s.StartsWith(name) : s == name) return i; }
            return -1;
        }
        private static string tmpText(IntPtr tmp) {
            return Regex.Replace(textOf(tmp), "<[^>]+>", "").Trim();
        }
        /// <summary>
        /// The name of any engine object; a component answers with its object's name. "null" when
        /// there is none.
        /// </summary>
        private static string goName(IntPtr o) {
            var s = call(ClassHandles.Object, o, "get_name", 0, null);
            g_failed = false;
            return il2str(s);
        }
        // A TextMeshPro field's text as the game set it, tags included; empty when there is none.
        private static string textOf(IntPtr tmp) {
            var s = call(ClassHandles.TMPText, tmp, "get_text", 0, null);
            g_failed = false;
            return s == IntPtr.Zero ? "" : il2str(s);
        }
private static byte[] hintPNG(string text, out int outW, out int outH) {
            var chips = new List<(string, string)>();
            var plain = new List<string>();
            var gray = new List<string>();
            bool fire = text.Contains("🔥");
            foreach (var l in text.Split('\n')) {
                var s = l.Replace("🔥", "").Trim();
                if (s.Length == 0) continue;
                // Water lines keep only the text after the last '·'.
                if (s.StartsWith("💧")) { gray.Add(s.Split('·').Last().Trim()); continue; }
                if (s.StartsWith(Localize("Wasserschulden"))) { gray.Add(s); continue; }
                bool chipped = false;
                // Parts of a chipped line that are neither "[key]" nor "key: " are dropped.
                foreach (var part in s.Split(" · ")) {
                    var p = part.Trim();
                    int e = p.IndexOf(']');
                    // Example: "[E] Spray" gives key "E" and label "Spray". "R/G" shows as "R".
                    if (p.StartsWith("[") && e > 0) { var key = p.Substring(1, e - 1); if (key == "R/G") key = "R"; chips.Add((key, p.Substring(e + 1).Trim())); chipped = true; continue; }
                    int cl = p.IndexOf(": ");
                    // The colon must come before char 18, so a sentence with a late ": " stays
                    // plain.
                    if (cl >= 0 && cl < 18) { chips.Add((p.Substring(0, cl), p.Substring(cl + 2))); chipped = true; continue; }
                }
                if (!chipped) plain.Add(s);
            }
            // Each chip is key + 20 + label + 44, minus the trailing 44. Example: key 60 and label
            // 200, twice, gives 604.
            double rowW = 0; foreach (var c in chips) rowW += MeasureLabelWidth(c.Item1) + 20 + ldWidth(c.Item2, true, 38) + 44; if (chips.Count > 0) rowW -= 44;
            double iw = rowW;
            foreach (var s in plain) iw = Math.Max(iw, ldWidth(s, true, 38));
            foreach (var s in gray) iw = Math.Max(iw, ldWidth(s, true, 32));
            // 520 is the minimum. The 88 matches the wrap width imgW - 88 used below.
            iw = Math.Max(iw, 520) + 88;
            // Abstand und Tasterbreite in den Maßen mitverfolgt – ein Eintrag mit Mehrfachtaste darf die Schrift nicht decken
            bool twoKey = chips.Exists(c => WrapLabel(c.Item1).Count > 1);
            double chipRowH = twoKey ? 88 : 60;
            // 53.2 per plain line equals 47.5 + 5.7 in the drawing, and the gray 44 also matches.
            // Example: one plain line, one single-key chip row and one gray line give 287.2, so
            // 288.
            double ih = 86 + plain.Count * 53.2 + (chips.Count > 0 ? chipRowH + 24 : 0) + gray.Count * 22 * 2 + 20;
            // auf ganze Pixel
            int imgW = (int)Math.Ceiling(iw), imgH = (int)Math.Ceiling(ih);
            outW = imgW; outH = imgH;
            return drawPNG(imgW, imgH, o => {
                using (var ctx = new CanvasGraphics(o, imgH)) {
                    ldRound(ctx, 0, 0, imgW, imgH, 28, 0x0A0A0AFF, 0x1F1F1FFF, 4);
                    double yy = imgH - 36 - 26;
                    // Unterschrift nach dem Zustand der Anlage
                    ldText(ctx, fire ? Localize("FEUER", "FIRE") : Localize("Schlauch").ToUpperInvariant(), true, 26, fire ? 0xFCA5A5FF : 0xA3A3A3FF, imgW / 2.0, yy, 1, 0);
                    yy -= 24;
                    foreach (var s in plain) { yy -= 47.5; ldText(ctx, s, true, 38, 0xFFFFFFFF, imgW / 2.0, yy, 1, imgW - 88); yy -= 5.7; }
                    if (chips.Count > 0) {
                        yy -= chipRowH;
                        double x = (imgW - rowW) / 2;
                        foreach (var c in chips) {
                            var keys = WrapLabel(c.Item1);
                            double kw = MeasureLabelWidth(c.Item1), kh = keys.Count > 1 ? chipRowH : 60;
                            // einzelne Taste: mittig; mehrere Tasten: übereinander
                            double ky = yy + (chipRowH - kh) / 2;
                            ldRound(ctx, x, ky, kw, kh, 14, 0x262626FF, 0x3A3A3AFF, 3);
                            // Key lines are 33.6 apart. Shifting by (lines - 1) * 16.8 centers the
                            // block around the baseline offset of 0.36 * 28.
                            double ty = ky + kh / 2 + (keys.Count - 1) * (28 * 0.6) - 28 * 0.36;
                            foreach (var k in keys) { ldText(ctx, k, true, 28, 0xFFFFFFFF, x + kw / 2, ty, 1, 0); ty -= 28 * 1.2; }
                            // The label is left-aligned, and x advances exactly as rowW was
                            // summed, which keeps the row centered.
                            x += kw + 20; ldText(ctx, c.Item2, true, 38, 0xFFFFFFFF, x, yy + chipRowH / 2 - 38 * 0.36, 0, 0);
                            x += ldWidth(c.Item2, true, 38) + 44;
                        }
                        yy -= 24;
                    }
                    foreach (var s in gray) { yy -= 22 * 2; ldText(ctx, s, true, 32, 0xA3A3A3FF, imgW / 2.0, yy + 8, 1, imgW - 88); }
                }
            });
        }
        private static Quat QuatMultiply(Quat a, Quat b) {
            return new Quat(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        // The network id of an object's PhotonView, the same on every machine; 0 without one.
        private static int viewIdOf(IntPtr go) {
            IntPtr pvK = gameClass("Photon.Pun.PhotonView");
            IntPtr pv = componentOf(go, pvK);
            IntPtr id = pv == IntPtr.Zero ? IntPtr.Zero : photonCall(pvK, pv, "get_ViewID", 0, null);
            return id == IntPtr.Zero ? 0 : Unbox<int>(id);
        }
        private static void knockPublish(IntPtr go, Vec3 pos, Vec3 dir, bool female, int scream) {
            string id = coopNewId();
            g_knockOut.Add("{\"id\":\"" + id + "\",\"v\":" + viewIdOf(go) + ",\"p\":" + vjson(pos)
                          + ",\"d\":" + vjson(dir) + ",\"f\":" + (female ? "true" : "false") + ",\"s\":" + scream + "}");
            while (g_knockOut.Count > 10) g_knockOut.RemoveAt(0);
            // The id is recorded in g_knockSeen before the list is published.
            g_knockSeen.Add(id);
            coopSetJson(true, "ldknock", "[" + string.Join(",", g_knockOut) + "]");
            g_failed = false;
        }
        private static void knockCheck(Vec3[] arc, int an) {
            // an is the count of valid points in arc. Fewer than two make no segment.
            if (an < 2) return;
            // 99 stays as the logged distance when no customer was tested.
            float best = 99;
            foreach (var c in customersNow()) {
                // ein Pflock je Kunde bis er wieder steht
                if (g_knocks.Exists(k => k.id == instanceId(c))) continue;
                double cool;
                if (g_knockCool.TryGetValue(instanceId(c), out cool) && now() < cool) continue;
                Vec3 p = posOf(c);
                for (int j = 1; j < an; j++) {
                    Vec3 a = arc[j - 1], b = SubtractVec(arc[j], a);
                    float div = b.x * b.x + b.z * b.z;
                    // Closest point on the segment in the XZ plane. A vertical segment (div ~ 0)
                    // uses its start. Example: a=(0,0,0), b=(2,0,0), p=(1,y,0.3) gives t=0.5 and
                    // d=0.3.
                    float t = div > 1e-6f ? Math.Clamp(((p.x - a.x) * b.x + (p.z - a.z) * b.z) / div, 0, 1) : 0;
                    Vec3 cl = AddVec(a, ScaleVec(b, t));
                    float d = FlatDistance(cl, p); best = Math.Min(best, d);
                    // A hit needs to be under 0.5 m flat and between 0.1 m below and 2 m above the
                    // customer's position. Only the first hit per customer counts.
                    if (d < 0.5f && cl.y > p.y - 0.1f && cl.y < p.y + 2.0f) {
                        ld_log("gag: knockdown " + il2str(call(ClassHandles.Object, call(ClassHandles.Component, c, "get_gameObject"), "get_name")));
                        g_failed = false; knockOver(c, SubtractVec(arc[j], arc[j - 1])); break;
                    }
                }
            }
            // The diagnostic goes out at most every 3 s.
            if (now() >= s_nextDiag) { s_nextDiag = now() + 3; ld_log($"gag: {g_custHandles.Count} people around, the jet passed the nearest at {best:0.0} m"); }
        }
        private static void knocksReset() {
            foreach (var k in g_knocks) k.t0 = -1e9;
            if (g_knocks.Count > 0) tickKnocks();
        }
        /// <summary>
        /// Knocks a customer over along the push: walking, animation and the figure's scripts
        /// stop, and the figure falls as a ragdoll when its bones are found, or else tips over stiffly
        /// about its feet, screaming. At most 8 lie at once. In co-op the knockdown goes to the others
        /// with the scream played, unless it came from them; theirs says whether the figure is female.
        /// </summary>
        private static unsafe void knockOver(IntPtr cust, Vec3 push, bool? female = null) {
            int id = instanceId(cust);
            if (g_knocks.Count >= 8 || g_knocks.Exists(k => k.id == id)) return;
            IntPtr go = call(ClassHandles.Component, cust, "get_gameObject", 0, null, Array.Empty<nint>());
            IntPtr tr = call(ClassHandles.Component, cust, "get_transform", 0, null, Array.Empty<nint>());
            g_failed = false;
            if (go == IntPtr.Zero || tr == IntPtr.Zero) return;
            // A push straight down has no direction on the floor; the figure then falls backwards.
            Vec3 dir = MathF.Abs(push.x) + MathF.Abs(push.z) > 1e-4f ? flatn(push) : ScaleVec(flatn(tForward(tr)), -1);
            var k = new Knock { id = id, cust = keep(cust), transform = keep(tr), t0 = now(), last = now(), dir = dir, pos = tpos(tr), rotation = rotOf(tr) };
            k.pin = k.pos;
            // Turning about up × dir tips the top of the figure towards dir.
            k.axis = NormalizeVec(cross(MakeVec(0, 1, 0), dir));
            IntPtr agent = componentOf(go, klassOf("UnityEngine.AIModule.dll", "UnityEngine.AI", "NavMeshAgent"));
            var anims = compsDeep(go, animatorK());
            IntPtr anim = anims.Count > 0 ? anims[0] : IntPtr.Zero;
            if (agent != IntPtr.Zero) k.agent = keep(agent);
            if (anim != IntPtr.Zero) k.anim = keep(anim);
            // The animator's state (AnimatorStateInfo: its full path hash, then its normalized time) to go back to.
            int layer = 0;
            IntPtr st = anim == IntPtr.Zero ? IntPtr.Zero : call(animatorK(), anim, "GetCurrentAnimatorStateInfo", 1, "System.Int32", (IntPtr)(&layer));
            if (st != IntPtr.Zero) { int* si = (int*)Il2CppNative.il2cpp_object_unbox(st); k.stateHash = si[2]; k.stateT = ((float*)si)[3]; }
            g_failed = false;
            k.wasOn[0] = behaviourOn(agent, false); k.wasOn[1] = behaviourOn(anim, false); k.wasOn[2] = behaviourOn(cust, false);
            // The figure's other scripts that were on stop too while it lies.
            foreach (IntPtr sc in arrayObjects(call(ClassHandles.GameObject, go, "GetComponents", 1, "System.Type", typeOf(klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "MonoBehaviour")))))
                if (sc != cust && behaviourOn(sc, false)) k.scripts.Add(keep(sc));
            g_failed = false;
            IntPtr[] bones = anim != IntPtr.Zero ? findBones(anim) : null;
            if (bones != null) {
                var r = new RagState { floor = k.pos.y, len = new float[kEdges.GetLength(0)] };
                for (int i = 0; i < RagPointCount; i++) {
                    r.bones[i] = keep(bones[i]); r.points[i] = tpos(bones[i]); r.stand[i] = rotOf(bones[i]);
                    // The push is 3 m/s at the head and less towards the feet, so the figure tips as it
                    // goes; the previous points sit one 60th of a second behind.
                    r.prevPoints[i] = SubtractVec(r.points[i], ScaleVec(dir, 3f / 60f * Math.Clamp(r.points[i].y - k.pos.y, 0.2f, 1.8f) / 1.8f));
                }
                for (int e = 0; e < r.len.Length; e++) r.len[e] = VecLength(SubtractVec(r.points[kEdges[e, 1]], r.points[kEdges[e, 0]]));
                r.hipsStand = r.points[0]; r.hipsRot0 = r.stand[0];
                r.up0 = SubtractVec(r.points[1], r.points[0]); r.side0 = SubtractVec(r.points[12], r.points[9]);
                k.rag = r;
            }
            g_knocks.Add(k);
            bool fem = female ?? isFemaleFigure(goName(go));
            scream(k.pos, fem);
            if (g_coopRoleNow != 0 && !g_coopReplay) knockPublish(go, k.pos, dir, fem, g_screamPicked);
            startFireTick();
        }
        /// <summary>
        /// Moves every knocked-over customer on: falling and lying for 4 s, getting up in the next
        /// second, then on their way as before, with 6 s before they can be knocked over again. One
        /// whose object is gone is let go.
        /// </summary>
        private static void tickKnocks() {
            double t = now();
            for (int i = g_knocks.Count - 1; i >= 0; i--) {
                var k = g_knocks[i];
                float dt = (float)Math.Clamp(t - k.last, 0, 0.05); k.last = t;
                double age = t - k.t0;
                IntPtr tr = live(k.transform);
                if (tr == IntPtr.Zero || age >= 5) { end(k, tr); g_knocks.RemoveAt(i); continue; }
                // Up again smoothly over the last second.
                float up = age < 4 ? 0 : (float)(age - 4); up = up * up * (3 - 2 * up);
                if (k.rag != null) {
                    var r = k.rag;
                    IntPtr hips = live(r.bones[0]);
                    if (!r.up) {
                        // The hips follow the ragdoll's hips, turned as its trunk turned; the limbs
                        // come along as the hips' children.
                        ragStep(r, dt);
                        r.hipsLie = r.points[0];
                        r.lie[0] = QuatMultiply(qFrame(r.up0, r.side0, SubtractVec(r.points[1], r.points[0]), SubtractVec(r.points[12], r.points[9])), r.hipsRot0);
                        r.up = age >= 4;
                    }
                    poseAt(hips, lerp(r.hipsLie, r.hipsStand, up), qslerp(r.lie[0], r.hipsRot0, up));
                } else {
                    // Tipping about the feet: down in half a second, sliding 35 cm along the push.
                    float down = age < 4 ? (float)Math.Min(1, age * age / 0.25) : 1 - up;
                    float half = down * 0.75f, sn = MathF.Sin(half);
                    k.slide = 0.35f * down;
                    k.lieSpot = AddVec(k.pin, ScaleVec(k.dir, k.slide));
                    poseAt(tr, k.lieSpot, QuatMultiply(new Quat(k.axis.x * sn, k.axis.y * sn, k.axis.z * sn, MathF.Cos(half)), k.rotation));
                }
            }
            // Standing as before and walking again; the handles are let go, the objects stay.
            static unsafe void end(Knock k, IntPtr tr) {
                if (k.rag != null) poseAt(live(k.rag.bones[0]), k.rag.hipsStand, k.rag.hipsRot0);
                else if (tr != IntPtr.Zero) poseAt(tr, k.pin, k.rotation);
                behaviourOn(live(k.agent), k.wasOn[0]); behaviourOn(live(k.anim), k.wasOn[1]); behaviourOn(live(k.cust), k.wasOn[2]);
                // A re-enabled animator starts over; it goes back to the state it was in.
                IntPtr anim = k.wasOn[1] ? live(k.anim) : IntPtr.Zero;
                int hash = k.stateHash, layer = 0; float at = k.stateT;
                if (anim != IntPtr.Zero && hash != 0) call(animatorK(), anim, "Play", 3, "System.Int32,System.Int32,System.Single", (IntPtr)(&hash), (IntPtr)(&layer), (IntPtr)(&at));
                for (int s = 0; s < k.scripts.Count; s++) { IntPtr h = k.scripts[s]; behaviourOn(live(h), true); freeHandle(ref h, false); }
                k.scripts.Clear();
                g_knockCool[k.id] = now() + 6;
                if (k.rag != null) for (int b = 0; b < RagPointCount; b++) freeHandle(ref k.rag.bones[b], false);
                freeHandle(ref k.agent, false); freeHandle(ref k.anim, false); freeHandle(ref k.cust, false); freeHandle(ref k.transform, false);
                g_failed = false;
            }
        }
        // Switches a behaviour (agent, animator, script) and tells whether it was on; zero is left alone.
        private static unsafe bool behaviourOn(IntPtr comp, bool on) {
            if (comp == IntPtr.Zero) return false;
            IntPtr was = call(behaviourClass(), comp, "get_enabled", 0, null);
            call(behaviourClass(), comp, "set_enabled", 1, "System.Boolean", (IntPtr)(&on));
            g_failed = false;
            return was != IntPtr.Zero && Unbox<byte>(was) != 0;
        }
        private static Quat rotOf(IntPtr t) {
            IntPtr q = call(ClassHandles.Transform, t, "get_rotation", 0, null);
            g_failed = false;
            return q == IntPtr.Zero ? new Quat(0, 0, 0, 1) : Unbox<Quat>(q);
        }
        private static Vec3 tForward(IntPtr t) {
            IntPtr f = call(ClassHandles.Transform, t, "get_forward", 0, null);
            g_failed = false;
            return f == IntPtr.Zero ? MakeVec(0, 0, 1) : Unbox<Vec3>(f);
        }
        // A transform's world position and rotation.
        private static unsafe void poseAt(IntPtr t, Vec3 p, Quat q) {
            if (t == IntPtr.Zero) return;
            call(ClassHandles.Transform, t, "set_position", 1, "UnityEngine.Vector3", (IntPtr)(&p));
            call(ClassHandles.Transform, t, "set_rotation", 1, "UnityEngine.Quaternion", (IntPtr)(&q));
            g_failed = false;
        }
        private static int pictureOf(int kind) {
            switch (kind) { case 1: return 1; case 0: return 0; default: return 2; }
        }
        private static void EmitPuff(Vec3 p, float size, float r, float g, float b, float a, double life, Vec3 v) { emit(0, p, v, size, life, r, g, b, a); }
        private static void partsReset() {
            foreach (var q in g_parts) partDone(q);
            g_parts.Clear(); Array.Clear(g_partCount, 0, g_partCount.Length);
        }
        /// <summary>
        /// One billboard particle of the older pooled kind: a quad with the kind's picture (smoke
        /// puff, water drop or glow), taken from the picture's pool when one is free. Past the kind's
        /// cap nothing is made. The fire tick moves, turns and fades it.
        /// </summary>
        private static void emit(int kind, Vec3 p, Vec3 v, float size, double life, float r, float g, float b, float a) {
            if (g_partCount[kind] >= kPartCap[kind]) return;
            var pool = g_partPool[pictureOf(kind)];
            (IntPtr go, IntPtr mat) slot = (IntPtr.Zero, IntPtr.Zero);
            while (pool.Count > 0 && slot.go == IntPtr.Zero) {
                slot = pool[pool.Count - 1]; pool.RemoveAt(pool.Count - 1);
                // A quad that went with its scene is let go.
                if (live(slot.go) == IntPtr.Zero) { freeHandle(ref slot.go, false); freeHandle(ref slot.mat, false); }
            }
            if (slot.go == IntPtr.Zero) {
                if (live(g_partRoot) == IntPtr.Zero) g_partRoot = keep(newGameObject("evronia-parts"));
                IntPtr tex = pictureOf(kind) == 0 ? texOf(ref g_puffTex, 128, DelegateCache.Instance.DrawSmokeBlobs)
                           : pictureOf(kind) == 1 ? texOf(ref g_dropTex, 32, DelegateCache.Instance.DrawGlowDot)
                           : texOf(ref g_glowTex, 64, DelegateCache.Instance.DrawHaloRings);
                IntPtr mat = fxMaterial(kind >= kFlame, tex);
                IntPtr go = primitive(5, goTransform(live(g_partRoot)), p, MakeVec(size, size, size), mat, false);
                g_failed = false;
                if (go == IntPtr.Zero) return;
                slot = (keep(go), keep(mat));
            }
            showGo(live(slot.go), true);
            g_parts.Add(new Part { gameObject = slot.go, mat = slot.mat, position = p, velocity = v, born = now(), life = life, size = size,
                                   red = r, green = g, blue = b, alpha = a, seed = (float)s_fx.NextDouble(), kind = kind });
            g_partCount[kind]++;
            startFireTick();
            static IntPtr texOf(ref IntPtr h, int px, Action<object> draw) {
                if (live(h) == IntPtr.Zero) h = keep(textureFromPNG(drawPNG(px, px, draw)));
                return live(h);
            }
        }
        // A particle's quad goes back to its picture's pool, hidden.
        private static void partDone(Part q) {
            g_partCount[q.kind] = Math.Max(0, g_partCount[q.kind] - 1);
            showGo(live(q.gameObject), false);
            g_partPool[pictureOf(q.kind)].Add((q.gameObject, q.mat));
            q.gameObject = q.mat = IntPtr.Zero;
        }
        // The game's per-frame update is EventSystem.Update: every scene with a UI has one, the
        // main menu as well as the store, so onUpdate runs from the first menu frame on.
        public static void installHook() {
            classHandles();
            IntPtr m = findMethod(klassOf("UnityEngine.UI.dll", "UnityEngine.EventSystems", "EventSystem"), "Update", 0, null);
            if (m == IntPtr.Zero) { ld_log("hook: EventSystem.Update not found"); return; }
            // A MethodInfo starts with its method pointer. g_hook keeps the delegate alive while
            // the game calls it.
            g_hook = onUpdate;
            g_detour = BepInEx.Unity.IL2CPP.Hook.INativeDetour.CreateAndApply(System.Runtime.InteropServices.Marshal.ReadIntPtr(m), g_hook, out g_orig);
            ld_log("hook: on EventSystem.Update");
        }
        // The engine classes that calls name through ClassHandles; a class the game lacks stays zero.
        static void classHandles() {
            const string core = "UnityEngine.CoreModule.dll";
            ClassHandles.Object = klassOf(core, "UnityEngine", "Object");
            ClassHandles.GameObject = klassOf(core, "UnityEngine", "GameObject");
            ClassHandles.Component = klassOf(core, "UnityEngine", "Component");
            ClassHandles.Transform = klassOf(core, "UnityEngine", "Transform");
            ClassHandles.RectTransform = klassOf(core, "UnityEngine", "RectTransform");
            ClassHandles.Camera = klassOf(core, "UnityEngine", "Camera");
            ClassHandles.Renderer = klassOf(core, "UnityEngine", "Renderer");
            ClassHandles.Material = klassOf(core, "UnityEngine", "Material");
            ClassHandles.Rigidbody = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "Rigidbody");
            ClassHandles.Canvas = klassOf("UnityEngine.UIModule.dll", "UnityEngine", "Canvas");
            ClassHandles.CanvasScaler = klassOf("UnityEngine.UI.dll", "UnityEngine.UI", "CanvasScaler");
            ClassHandles.Image = klassOf("UnityEngine.UI.dll", "UnityEngine.UI", "Image");
            ClassHandles.TMPText = klassOf("Unity.TextMeshPro.dll", "TMPro", "TMP_Text");
            ClassHandles.TmpUguiHandle = klassOf("Unity.TextMeshPro.dll", "TMPro", "TextMeshProUGUI");
        }
        static void onUpdate(IntPtr self, IntPtr method) {
            // The game's own update always runs first, even on throttled frames.
            g_orig(self, method);
            double now = GameBridge.now();
            // At most one tick per 4 ms. g_lastTick is set before the work, so a throwing tick
            // still counts.
            if (now - g_lastTick < 0.004) return;
            g_lastTick = now;
            try { if (!g_ready) becomeReady(); drain(); if (g_ready) hudCardsTick(); }
            catch (Exception e) { ld_log("tick: " + e.Message); }
        }
        // Runs every tick until the store scene is the active scene; then the actions that waited
        // run and co-op starts. The engine's scene path ends in the scene file's extension.
        static void becomeReady() {
            if (activeScenePath() != StoreScenePath + ".unity") {
                if (g_autoContinue && !g_gaveUp) autoContinue();
                return;
            }
            g_ready = true;
            ld_log("ready: store scene loaded");
            if (g_dump) dumpClasses();
            startCoop();
            // The game's language now and every 5 s after, so a change in its menu is followed.
            every(5, double.PositiveInfinity, _ => followGameLanguage(), null);
            runPending();
        }
        // Scene is a struct holding only its handle; the path is read with the handle through the
        // static Scene.GetPathInternal. Null when either call fails.
        static unsafe string activeScenePath() {
            g_failed = false;
            IntPtr boxed = call(klassOf("UnityEngine.CoreModule.dll", "UnityEngine.SceneManagement", "SceneManager"), IntPtr.Zero, "GetActiveScene", 0, null);
            if (g_failed || boxed == IntPtr.Zero) { g_failed = false; return null; }
            int handle = Unbox<int>(boxed);
            IntPtr path = call(klassOf("UnityEngine.CoreModule.dll", "UnityEngine.SceneManagement", "Scene"), IntPtr.Zero, "GetPathInternal", 1, "System.Int32", (IntPtr)(&handle));
            if (g_failed || path == IntPtr.Zero) { g_failed = false; return null; }
            return il2str(path);
        }
        // EVRONIA_AUTO_CONTINUE: phase 0 waits for the main menu's active Continue button and
        // presses it, phase 1 waits for the store scene. Either phase gives up after 1800 ticks
        // (about 30 s at 60 frames a second); the player can still continue by hand.
        static void autoContinue() {
            g_acTicks++;
            if (g_acPhase == 0) {
                foreach (var b in objectsOf("UnityEngine.UI.Button")) {
                    IntPtr go = call(ClassHandles.Component, b, "get_gameObject", 0, null); g_failed = false;
                    if (!goActive(go) || goName(go).IndexOf("continue", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    IntPtr onClick = call(klassOf("UnityEngine.UI.dll", "UnityEngine.UI", "Button"), b, "get_onClick", 0, null);
                    call(klassOf("UnityEngine.CoreModule.dll", "UnityEngine.Events", "UnityEvent"), onClick, "Invoke", 0, null);
                    if (g_failed) { g_failed = false; continue; }
                    ld_log("auto-continue: pressed " + goName(go));
                    g_acPhase = 1; g_acTicks = 0;
                    return;
                }
            }
            if (g_acTicks < 1800) return;
            g_gaveUp = true;
            ld_log(g_acPhase == 0 ? "auto-continue: no Continue button, gave up" : "auto-continue: the store scene did not load, gave up");
        }
        // EVRONIA_DUMP: the names of the game's own classes (Assembly-CSharp), once, for finding
        // catalog targets.
        static void dumpClasses() {
            images();
            if (!s_imageCache.TryGetValue("Assembly-CSharp.dll", out IntPtr img)) return;
            ulong n = (ulong)Il2CppNative.il2cpp_image_get_class_count(img);
            ld_log($"dump: {n} classes in Assembly-CSharp.dll");
            for (ulong c = 0; c < n; c++) {
                IntPtr k = Il2CppNative.il2cpp_image_get_class(img, (UIntPtr)c);
                string ns = classNamespace(k);
                ld_log("dump: " + (ns.Length > 0 ? ns + "." : "") + className(k));
            }
        }
        public static void startStream() {
            new Thread(streamLoop) { IsBackground = true, Name = "evronia-stream" }.Start();
        }
        // Dauerverbindung zum Ereignisstrom
        private static void streamLoop() {
            double back = 2.0;
            // No client timeout, because the stream is long-lived. Silence is caught instead by
            // the 45 s per-line wait.
            using (var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            while (true) {
                try {
                    var url = g_url + "/api/games/external/stream?game=" + Uri.EscapeDataString(g_slug);
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Accept.ParseAdd("text/event-stream");
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + g_key);
                    req.Headers.TryAddWithoutValidation("User-Agent", "evronia-supermarket-bridge/0.2.0 (windows)");
                    ld_log("evronia: connecting to " + new Uri(g_url).Host);
                    // ResponseHeadersRead returns before the body arrives, so events can be read
                    // as they come.
                    using (var resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                        int code = (int)resp.StatusCode;
                        if (code != 200) {
                            ld_log($"evronia: HTTP {code}");
                            // Schlüssel abgelehnt oder Quelle weg: erst nach fünf Minuten wieder versuchen
                            back = code == 403 || code == 404 ? 300.0 : Math.Min(back * 2, 60);
                        } else {
                        back = 2.0;
                        using (var s = resp.Content.ReadAsStream())
                        using (var r = new StreamReader(s, Encoding.UTF8)) {
                            var data = new StringBuilder();
                            while (true) {
                                var t = r.ReadLineAsync();
                                // On timeout the pending read is left behind and the response is
                                // disposed on leaving the using block.
                                if (!t.Wait(TimeSpan.FromSeconds(45))) { ld_log("evronia: stream silent, reconnecting"); break; }
                                var line = t.Result;
                                if (line == null) { ld_log("evronia: stream closed by server"); break; }
                                // Server-sent events: a blank line ends an event. Several data:
                                // lines are joined with no newline between them. Other fields such
                                // as event:, id: or ":" comments are ignored.
                                if (line.Length == 0) { // Satzende
                                    if (data.Length > 0) {
                                        // Only JSON objects reach handleMessage. Parse errors and
                                        // exceptions thrown inside the handler are logged here,
                                        // so the connection stays open.
                                        try { using (var doc = System.Text.Json.JsonDocument.Parse(data.ToString()))
                                              if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object) handleMessage(doc.RootElement); }
                                        catch (Exception e) { ld_log("evronia: event dropped (" + e.GetType().Name + ": " + e.Message + ")"); }
                                        data.Clear();
                                    }
                                } else if (line.StartsWith("data:")) { data.Append(line.Substring(5).Trim()); if (data.Length > 1 << 20) data.Clear(); }
                            }
                        }
                        }
                    }
                } catch (Exception e) { ld_log("evronia: stream ended (" + e.GetType().Name + ")"); }
                // d is the wait for this round. back is doubled for the next one, capped at 60 s.
                // After a normal stream end, back was reset to 2, so the wait is 2 s.
                double d = back; back = Math.Min(back * 2, 60);
                ld_log($"evronia: reconnect in {d:0} s");
                Thread.Sleep(TimeSpan.FromSeconds(d));
            }
        }
        public static void startLocalServer() {
            new Thread(localServer) { IsBackground = true, Name = "evronia-local" }.Start();
        }
        private static void localServer() {
            TcpListener lis;
            try { lis = new TcpListener(IPAddress.Loopback, LocalPort); lis.Start(); }
            catch { ld_log($"local test sender: port {LocalPort} busy"); return; }
            ld_log($"local test sender on 127.0.0.1:{LocalPort}");
            while (true) {
                string line;
                try {
                    using (var c = lis.AcceptTcpClient()) {
                        c.ReceiveTimeout = 2000;
                        // Only the first read of at most 256 bytes counts. A 2 s timeout throws
                        // and the connection is skipped.
                        var buf = new byte[256]; int n = c.GetStream().Read(buf, 0, buf.Length);
                        if (n <= 0) continue;
                        line = Encoding.UTF8.GetString(buf, 0, n).Trim();
                    }
                } catch { continue; }
                var argv = new List<string>(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                if (argv.Count == 0) continue;
                // Dev verbs run on the game thread and do nothing until g_ready. argv2 is copied
                // before the closure.
                if (Array.IndexOf(DevCommands, argv[0]) >= 0) { // Analyse-Verben: nur mit geladenem Modell im Spielthread sinnvoll
                    var cmd = argv[0]; var argv2 = argv.GetRange(1, argv.Count - 1);
                    post(() => {
                        if (!g_ready) return;
                        switch (cmd) {
                        case "texts": logTexts(); break;
                        case "roads": if (argv2.Count == 0) logRoads("me", 40f); else logRoads(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : 40f); break;
                        case "furnitures": logFurnitures(); break;
                        case "scan": logScan(); break;
        case "replace": placeUpstairsDisplays(); break;
                        default:
                            // Every other verb needs an argument. An unknown verb with an argument
                            // logs fields.
                            if (argv2.Count == 0) break;
                            switch (cmd) {
                            case "list": logList(argv2[0]); break;
                            case "roads": logRoads(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : 40f); break;
                            case "cols": logCols(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : 0.5f); break;
                            case "tree": logTree(argv2[0], argv2.Count > 1 ? (int)toFloat(argv2[1]) : 2); break;
                            case "tp": putPlayer(vecOf(argv2[0]), argv2.Count > 1 ? toFloat(argv2[1]) : 0f); break;
                            case "objs": logObjs(argv2[0], argv2.Count > 1 ? (int)toFloat(argv2[1]) : 40); break;
                            case "ray": if (argv2.Count > 1) logRay(argv2[0], argv2[1]); break;
                            case "nav": logNav(argv2[0]); break;
                            case "walk": devWalk(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : 2f, argv2.Count > 2 ? toFloat(argv2[2]) : 2.5f); break;
                            case "at": logAt(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : 0.1f); break;
                            case "near": logNear(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : 3f); break;
                            case "call": gameCall(argv2); break;
                            case "methods": logMethods(argv2[0]); break;
                            case "set": setField(argv2); break;
                            default: logFields(argv2[0]); break;
                            }
                            break;
                        }
                    });
                } else {
                    var type = argv[0]; argv.RemoveAt(0);
                    int n = 1;
                    if (argv.Count > 0 && int.TryParse(argv[0], out int x) && x > 0) { n = x; argv.RemoveAt(0); }
                    var urlArg = argv.Find(a => a.StartsWith("https://")) ?? "";
                    argv.RemoveAll(a => a.StartsWith("https://"));
                    // The anonymous object is serialized and reparsed to obtain a JsonElement.
                    using (var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(
                        new { action = type, count = n, name = string.Join(" ", argv), avatar = urlArg })))
                        enqueueAction(doc.RootElement.Clone()); // Clone: das Dokument wird sofort wieder entsorgt
                }
            }
        }

        // --- dev verbs of the local test sender: they log what they find; "set" and "walk" act.
        /// <summary>Every TextMeshPro text in the scene, tags stripped, with its object's name.</summary>
        internal static void logTexts() {
            int n = 0;
            foreach (var t in objectsOf("TMPro.TMP_Text")) {
                var s = tmpText(t);
                if (s.Length == 0) continue;
                ld_log($"  text '{goName(t)}': {s.Replace('\n', ' ')}"); n++;
            }
            ld_log($"texts: {n}");
        }
        /// <summary>The game's classes whose full name contains filter (any case), with their image.</summary>
        internal static void logList(string filter) {
            int n = 0;
            foreach (var image in images()) {
                string file = Il2CppNative.Str(Il2CppNative.il2cpp_image_get_name(image));
                ulong count = (ulong)Il2CppNative.il2cpp_image_get_class_count(image);
                for (ulong i = 0; i < count; i++) {
                    IntPtr k = Il2CppNative.il2cpp_image_get_class(image, (UIntPtr)i);
                    string ns = classNamespace(k), full = string.IsNullOrEmpty(ns) ? className(k) : ns + "." + className(k);
                    if (full.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    ld_log($"  class {full} ({file})"); n++;
                }
            }
            ld_log($"list: {n} class(es) with '{filter}'");
        }
        /// <summary>The colliders touching a sphere of radius r around a point ("me" or "x,y,z"), with their bounds.</summary>
        internal static unsafe void logCols(string at, float r) {
            Vec3 p = (string.IsNullOrEmpty(at) || at == "me") ? playerPos() : vecOf(at);
            var cols = arrayObjects(call(physicsK(), IntPtr.Zero, "OverlapSphere", 2, "UnityEngine.Vector3,System.Single", (IntPtr)(&p), (IntPtr)(&r)));
            foreach (var c in cols) {
                string what = $"  col {className(Il2CppNative.il2cpp_object_get_class(c))} '{goName(c)}'";
                if (boundsOf(Il2CppNative.il2cpp_object_get_class(c), c, out Vec3 m, out Vec3 e))
                    what += $" centre ({fixed2(m.x)}, {fixed2(m.y)}, {fixed2(m.z)}) half ({fixed2(e.x)}, {fixed2(e.y)}, {fixed2(e.z)})";
                ld_log(what);
            }
            g_failed = false;
            ld_log($"cols: {cols.Count} within {fixed2(r)} m");
        }
        /// <summary>The object GameObject.Find gives for name and its children down to depth levels, with position and active state.</summary>
        internal static unsafe void logTree(string name, int depth) {
            IntPtr go = findRootUncached(name);
            if (go == IntPtr.Zero) { ld_log($"tree: no object '{name}'"); return; }
            void branch(IntPtr t, int level) {
                Vec3 p = tpos(t);
                IntPtr g = call(ClassHandles.Component, t, "get_gameObject");
                ld_log($"  {new string(' ', level * 2)}{goName(t)} ({fixed2(p.x)}, {fixed2(p.y)}, {fixed2(p.z)}){(goActive(g) ? "" : " inactive")}");
                if (level >= depth) return;
                IntPtr cn = call(ClassHandles.Transform, t, "get_childCount");
                int count = cn == IntPtr.Zero ? 0 : Unbox<int>(cn);
                for (int i = 0; i < count; i++) branch(call(ClassHandles.Transform, t, "GetChild", 1, "System.Int32", (IntPtr)(&i)), level + 1);
            }
            branch(goTransform(go), 0);
            g_failed = false;
        }
        /// <summary>Up to max objects of a class, with their name and position.</summary>
        internal static void logObjs(string cls, int max) {
            var all = objectsOf(cls);
            for (int i = 0; i < all.Count && i < max; i++) {
                Vec3 p = posOf(all[i]);
                ld_log($"  obj {i} '{goName(all[i])}' ({fixed2(p.x)}, {fixed2(p.y)}, {fixed2(p.z)})");
            }
            g_failed = false;
            ld_log($"objs: {all.Count} {cls}");
        }
        /// <summary>The nearest point of the navigation mesh within 5 m of a point ("me" or "x,y,z").</summary>
        internal static unsafe void logNav(string at) {
            Vec3 p = (string.IsNullOrEmpty(at) || at == "me") ? playerPos() : vecOf(at);
            // NavMeshHit: position, normal, distance, area mask, hit flag.
            var hit = stackalloc byte[64]; for (int i = 0; i < 64; i++) hit[i] = 0;
            float max = 5f; int areas = -1;
            var r = call(klassOf("UnityEngine.AIModule.dll", "UnityEngine.AI", "NavMesh"), IntPtr.Zero, "SamplePosition", 4,
                "UnityEngine.Vector3,UnityEngine.AI.NavMeshHit&,System.Single,System.Int32", (IntPtr)(&p), (IntPtr)hit, (IntPtr)(&max), (IntPtr)(&areas));
            g_failed = false;
            if (r == IntPtr.Zero || Unbox<byte>(r) == 0) { ld_log("nav: no navigation mesh within 5 m"); return; }
            Vec3 q = *(Vec3*)hit;
            ld_log($"nav: mesh at ({fixed2(q.x)}, {fixed2(q.y)}, {fixed2(q.z)}), {fixed2(*(float*)(hit + 24))} m away, area mask {*(int*)(hit + 28)}");
        }
        /// <summary>
        /// Walks the player through its CharacterController along a direction ("x,y,z", level part
        /// only) at speed m/s for the given seconds, with gravity, then logs where it started and ended.
        /// </summary>
        internal static unsafe void devWalk(string dir, float seconds, float speed) {
            Vec3 d = vecOf(dir); float len = MathF.Sqrt(d.x * d.x + d.z * d.z);
            IntPtr ccK = klassOf("UnityEngine.PhysicsModule.dll", "UnityEngine", "CharacterController");
            IntPtr fpc = instanceOf(gameClass("FirstPersonController"));
            IntPtr cc = fpc == IntPtr.Zero ? IntPtr.Zero : call(ClassHandles.Component, fpc, "GetComponent", 1, "System.Type", typeOf(ccK));
            g_failed = false;
            if (cc == IntPtr.Zero || len < 0.0001f) { ld_log("walk: no character controller or no direction"); return; }
            var w = new WalkLogger { CharacterHandle = Il2CppNative.il2cpp_gchandle_new(cc, false), ControllerClass = ccK,
                Velocity = MakeVec(d.x / len * speed, 0, d.z / len * speed), start = playerPos() };
            double last = 0;
            every(0.02, seconds, t => {
                float dt = (float)(t - last); last = t;
                // Gravity builds up until a move reports ground below (CollisionFlags.Below is 4).
                w.VelocityY -= 9.81f * dt;
                Vec3 step = MakeVec(w.Velocity.x * dt, w.VelocityY * dt, w.Velocity.z * dt);
                var flags = call(w.ControllerClass, Il2CppNative.il2cpp_gchandle_get_target(w.CharacterHandle), "Move", 1, "UnityEngine.Vector3", (IntPtr)(&step));
                g_failed = false;
                if (flags != IntPtr.Zero && (Unbox<int>(flags) & 4) != 0) w.VelocityY = 0;
            }, w.LogWalk);
        }
        /// <summary>Every object within r of a point ("me" or "x,y,z"), by its transform's position.</summary>
        internal static void logAt(string at, float r) {
            Vec3 p = (string.IsNullOrEmpty(at) || at == "me") ? playerPos() : vecOf(at);
            int n = 0;
            foreach (var t in objectsOf("UnityEngine.Transform")) {
                float d = VecLength(SubtractVec(tpos(t), p));
                if (!(d <= r)) continue;
                ld_log($"  at '{goName(t)}' {fixed2(d)} m"); n++;
            }
            g_failed = false;
            ld_log($"at: {n} object(s) within {fixed2(r)} m");
        }
        /// <summary>The objects of a class within r of the player, nearest first.</summary>
        internal static void logNear(string cls, float r) {
            Vec3 me = playerPos();
            var near = objectsOf(cls).Select(o => (o, d: VecLength(SubtractVec(posOf(o), me)))).Where(x => x.d <= r).OrderBy(x => x.d).ToList();
            foreach (var (o, d) in near) ld_log($"  near '{goName(o)}' {fixed2(d)} m");
            g_failed = false;
            ld_log($"near: {near.Count} {cls} within {fixed2(r)} m");
        }
        /// <summary>The methods of a call target (as gameCallEx reads it) and of its parents, with their types.</summary>
        internal static void logMethods(string spec) {
            if (!targetOf(spec, out IntPtr k, out _)) { ld_log($"methods: {spec} not found"); return; }
            foreach (var m in methodsOf(k)) {
                var ps = new List<string>();
                for (uint i = 0; i < Il2CppNative.il2cpp_method_get_param_count(m); i++) ps.Add(typeName(Il2CppNative.il2cpp_method_get_param(m, i)));
                // 0x10 is METHOD_ATTRIBUTE_STATIC.
                bool isStatic = (Il2CppNative.il2cpp_method_get_flags(m, out _) & 0x10) != 0;
                ld_log($"  {(isStatic ? "static " : "")}{typeName(Il2CppNative.il2cpp_method_get_return_type(m))} {methodName(m)}({string.Join(", ", ps)})");
            }
            g_failed = false;
        }
        /// <summary>
        /// Writes a field of a call target from text, "set target field value" (a static field in
        /// place); the value is read as putText reads arguments.
        /// </summary>
        internal static unsafe void setField(IList<string> argv) {
            if (argv.Count < 3) { ld_log("set: target field value"); return; }
            if (!targetOf(argv[0], out IntPtr k, out IntPtr obj)) { ld_log($"set: {argv[0]} not found"); return; }
            IntPtr f = Il2CppNative.il2cpp_class_get_field_from_name(k, argv[1]);
            IntPtr t = f == IntPtr.Zero ? IntPtr.Zero : Il2CppNative.il2cpp_field_get_type(f);
            if (t == IntPtr.Zero || !readable(t)) { ld_log($"set: no field {argv[1]} that takes text"); return; }
            string value = string.Join(" ", argv.Skip(2));
            if ((Il2CppNative.il2cpp_field_get_flags(f) & 0x10) != 0) {
                void* p = staticSlot(f);
                if (p == null) { ld_log($"set: {argv[1]} has no storage"); return; }
                putText(t, value, p);
            } else {
                if (obj == IntPtr.Zero) { ld_log($"set: no {argv[0]} in the scene"); return; }
                // il2cpp_field_set_value takes a value type by address and a reference as the object.
                Slot s = default;
                Il2CppNative.il2cpp_field_set_value(obj, f, (void*)putText(t, value, &s));
            }
            g_failed = false;
            ld_log($"set: {argv[0]}.{argv[1]} = {value}");
        }
        /// <summary>
        /// The fields of a call target and of its parents with their types and, where the type reads
        /// as text, their values; instance values need the target's object.
        /// </summary>
        internal static unsafe void logFields(string spec) {
            if (!targetOf(spec, out IntPtr k, out IntPtr obj)) { ld_log($"fields: {spec} not found"); return; }
            // Values are read into one buffer, wider than the types readable as text need.
            var buf = stackalloc byte[256];
            for (IntPtr c = k; c != IntPtr.Zero; c = Il2CppNative.il2cpp_class_get_parent(c)) {
                IntPtr iter = IntPtr.Zero, f;
                while ((f = Il2CppNative.il2cpp_class_get_fields(c, ref iter)) != IntPtr.Zero) {
                    IntPtr t = Il2CppNative.il2cpp_field_get_type(f);
                    bool isStatic = (Il2CppNative.il2cpp_field_get_flags(f) & 0x10) != 0;
                    string value = "";
                    if (readable(t) && (isStatic || obj != IntPtr.Zero)) {
                        for (int i = 0; i < 256; i++) buf[i] = 0;
                        if (isStatic) { Il2CppNative.il2cpp_runtime_class_init(c); Il2CppNative.il2cpp_field_static_get_value(f, buf); }
                        else Il2CppNative.il2cpp_field_get_value(obj, f, buf);
                        value = " = " + fmtValue(t, buf);
                    }
                    ld_log($"  {(isStatic ? "static " : "")}{typeName(t)} {Il2CppNative.Str(Il2CppNative.il2cpp_field_get_name(f))}{value}");
                }
            }
            g_failed = false;
        }
        private static unsafe int[] intArrayField(IntPtr obj, IntPtr klass, string name) {
            IntPtr a = fieldValue<IntPtr>(obj, klass, name, IntPtr.Zero);
            if (a == IntPtr.Zero) return Array.Empty<int>();
            // The values are copied straight away into a managed array. A null field gives an
            // empty array.
            int n = (int)arrayLength(a); int* p = (int*)arrayData(a);
            var r = new int[n]; for (int i = 0; i < n; i++) r[i] = p[i]; return r;
        }
        // The traffic system's lane network: every waypoint of Gley's TrafficWaypointsData with its
        // links; car marks lanes open to the "Car" vehicle type. Read again only for a new data object.
        private static Road roads() {
            var owners = objectsOf("Gley.TrafficSystem.Internal.TrafficWaypointsData");
            if (owners.Count == 0) return null;
            if (g_road != null && owners[0] == g_roadOwner) return g_road;
            IntPtr dk = gameClass("Gley.TrafficSystem.Internal.TrafficWaypointsData");
            var wps = arrayObjects(call(dk, owners[0], "get_AllTrafficWaypoints", 0, null));
            g_failed = false;
            if (wps.Count == 0) return null;
            int car = fieldValue(IntPtr.Zero, gameClass("Gley.TrafficSystem.VehicleTypes"), "Car", -1);
            var r = new Road { p = new Vec3[wps.Count], next = new int[wps.Count][], prev = new int[wps.Count][], car = new bool[wps.Count] };
            for (int i = 0; i < wps.Count; i++) {
                IntPtr wk = Il2CppNative.il2cpp_object_get_class(wps[i]);
                r.p[i] = fieldValue(wps[i], wk, "Position", default(Vec3));
                r.next[i] = intArrayField(wps[i], wk, "Neighbors");
                r.prev[i] = intArrayField(wps[i], wk, "Prev");
                // The allowed types are enum values, read as their ints.
                r.car[i] = Array.IndexOf(intArrayField(wps[i], wk, "AllowedVehicles"), car) >= 0;
            }
            g_road = r; g_roadOwner = owners[0];
            ld_log($"roads: {wps.Count} waypoints");
            return r;
        }
        internal static void logRoads(string at, float rad) {
            Road r = roads(); if (r == null) { ld_log("roads: none"); return; }
            Vec3 o = (string.IsNullOrEmpty(at) || at == "me") ? playerPos() : vecOf(at);
            // Squared XZ distance against rad² avoids a square root.
            for (int i = 0; i < r.p.Length; i++) { float dx = r.p[i].x - o.x, dz = r.p[i].z - o.z; if (dx * dx + dz * dz > rad * rad) continue;
                ld_log($"  wp {i} ({fixed2(r.p[i].x)}, {fixed2(r.p[i].y)}, {fixed2(r.p[i].z)}) car {r.car[i]} next [{string.Join(",", r.next[i])}] prev [{string.Join(",", r.prev[i])}]");
            }
        }
        // Fahrtrichtung des Pfades, auf dem das Auto tatsächlich fährt
        private static Vec3 laneDir(Road r, int i) {
            // Direction is flattened to XZ. It uses the first successor, else the first
            // predecessor, else +Z.
            if (r.next[i].Length > 0) return NormalizeVec(MakeVec(r.p[r.next[i][0]].x - r.p[i].x, 0, r.p[r.next[i][0]].z - r.p[i].z));
            if (r.prev[i].Length > 0) return NormalizeVec(MakeVec(r.p[i].x - r.p[r.prev[i][0]].x, 0, r.p[i].z - r.p[r.prev[i][0]].z));
            return MakeVec(0, 0, 1);
        }
        // Rechts zur Fahrtrichtung: Vorwärts ist (sin yaw, cos yaw)
        private static Vec3 rightOf(Vec3 d) { return MakeVec(d.z, 0, -d.x); }
        // The store's door: where its name sign stands, with the sign's flat forward, which points
        // into the store. NaN when the store has no sign.
        private static Vec3 storeAnchor(out Vec3 fwd) {
            if (storeFrame(out var s)) { fwd = s.f; return s.a; }
            fwd = MakeVec(0, 0, 1);
            return MakeVec(float.NaN, float.NaN, float.NaN);
        }
        // Haltepunkt vor dem Laden: befahrbarer Wegpunkt nahe am Eingang, dessen rechte Seite zum Laden zeigt
        private static int storeStop(Road r) {
            // Only car waypoints with a successor count. The nearest to front wins if its lane's
            // right vector has a dot with fwd of at least 0.7. The result is -1 unless that
            // waypoint is within 20 m.
            Vec3 door = storeAnchor(out Vec3 fwd);
            Vec3 front = MakeVec(door.x - fwd.x * 11f, door.y, door.z - fwd.z * 11f);
            int best = -1; float bestD = 1e9f;
            for (int i = 0; i < r.p.Length; i++) {
                if (!r.car[i] || r.next[i].Length == 0) continue;
                float d = FlatDistance(r.p[i], front);
                if (!(dot(rightOf(laneDir(r, i)), fwd) < 0.7f) && d < bestD) { bestD = d; best = i; }
            }
            return bestD < 20f ? best : -1;
        }
        // vom Haltepunkt gegen die Fahrtrichtung zurück, bis die Strecke lang genug ist
        private static List<Vec3> backFrom(Road r, int stop, float metres) {
            var pts = new List<Vec3> { r.p[stop] };
            var seen = new HashSet<int> { stop };
            int cur = stop; float len = 0;
            while (len < metres && r.prev[cur].Length > 0) {
                int pick = -1;
                foreach (int j in r.prev[cur]) {
                    if (!r.car[j] || seen.Contains(j)) continue;
                    if (pick < 0 || dot(laneDir(r, j), laneDir(r, cur)) > dot(laneDir(r, pick), laneDir(r, cur))) pick = j;
                }
                if (pick < 0) break;
                len += FlatDistance(r.p[pick], r.p[cur]);
                pts.Add(r.p[pick]); seen.Add(pick); cur = pick;
            }
            pts.Reverse();
            return pts;
        }
        // kürzester befahrbarer Weg vom Haltepunkt zum Ziel, danach noch bis zu 60 m geradeaus weiter
        private static List<Vec3> rideTo(Road r, int stop, int goal, out float stopLen) {
            stopLen = 0;
            var from = new Dictionary<int, int>();
            var dist = new Dictionary<int, float> { [stop] = 0f };
            var open = new SortedSet<(float, int)> { (0f, stop) };
            while (open.Count > 0) {
                var (d, i) = open.Min; open.Remove(open.Min);
                if (i == goal) break;
                foreach (int j in r.next[i]) {
                    if (!r.car[j]) continue;
                    float nd = d + FlatDistance(r.p[i], r.p[j]);
                    if (dist.TryGetValue(j, out float old) && old <= nd) continue;
                    // The set finds an entry by (distance, index), so the old entry must be
                    // removed with its old distance before the new one is added.
                    if (dist.ContainsKey(j)) open.Remove((old, j));
                    dist[j] = nd; from[j] = i; open.Add((nd, j));
                }
            }
            if (!dist.ContainsKey(goal)) return null;
            var chain = new List<int>();
            // Walks from back to stop, and stop has no from entry. When goal == stop the chain is
            // just [stop].
            for (int i = goal; ; i = from[i]) { chain.Add(i); if (i == stop) break; }
            chain.Reverse();
            var pts = new List<Vec3>();
            foreach (int i in chain) pts.Add(r.p[i]);
            stopLen = dist[goal];
            var used = new HashSet<int>(chain);
            int cur = goal; float extra = 0;
            // Extends past goal along the lane best aligned with the current one, never reusing a
            // point. It may overshoot 60 m by one segment.
            while (extra < 60f && r.next[cur].Length > 0) {
                int pick = -1;
                foreach (int j in r.next[cur]) {
                    if (!r.car[j] || used.Contains(j)) continue;
                    if (pick < 0 || dot(laneDir(r, j), laneDir(r, cur)) > dot(laneDir(r, pick), laneDir(r, cur))) pick = j;
                }
                if (pick < 0) break;
                extra += FlatDistance(r.p[pick], r.p[cur]);
                pts.Add(r.p[pick]); used.Add(pick); cur = pick;
            }
            return pts;
        }
        /// <summary>
        /// Goal candidates are car waypoints with a successor, sorted by distance to
        /// stPoint(0,0,-3). At most the 8 nearest are tried, and only those under 90 m. The
        /// first reachable one wins.
        /// </summary>
        private static Plan makePlan() {
            Road r = roads();
            if (r == null) { ld_log("police: no road network"); return null; }
            int stop = storeStop(r);
            if (stop < 0) { ld_log("police: no lane in front of the store"); return null; }
            if (stationRoot() == IntPtr.Zero) return null;
            Vec3 door = stPoint(0f, 0f, -3f);
            var goals = new List<(float, int)>();
            for (int i = 0; i < r.p.Length; i++) if (r.car[i] && r.next[i].Length > 0) goals.Add((FlatDistance(r.p[i], door), i));
            goals.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            for (int k = 0; k < goals.Count && k < 8 && goals[k].Item1 < 90f; k++) {
                List<Vec3> ride = rideTo(r, stop, goals[k].Item2, out float len);
                if (ride == null) continue;
                ld_log($"police: station stop {fixed0(goals[k].Item1)} m from its door, ride {fixed0(len)} m");
                return new Plan { approach = backFrom(r, stop, 70f), ride = ride, rideStop = len, jail = StationOrigin, jailFwd = StationForward };
            }
            ld_log("police: no way to the station");
            return null;
        }
        private static IntPtr cube(IntPtr parent, Vec3 lp, Vec3 ls, IntPtr matH, bool solid) {
            return primitive(3, parent, lp, ls, live(matH), solid);
        }
        // Gitter quer: Stäbe, oben und unten ein Riegel, dazu zwei Querstreben
        private static void barRow(IntPtr parent, float x0, float x1, float z, float h, bool wall) {
            // n intervals make n + 1 bars, including both ends. Example: 1.0 m gives round(8.33) =
            // 8, so 9 bars 0.125 apart. The bars are not solid, and only the invisible wall
            // blocks.
            int n = Math.Max(2, (int)MathF.Round((x1 - x0) / 0.12f));
            for (int i = 0; i <= n; i++) primitive(2, parent, MakeVec(x0 + (x1 - x0) * i / n, h / 2, z), MakeVec(0.03f, h / 2, 0.03f), live(g_matBars), false);
            cube(parent, MakeVec((x0 + x1) / 2, h - 0.05f, z), MakeVec(x1 - x0 + 0.06f, 0.1f, 0.07f), g_matBars, false);
            cube(parent, MakeVec((x0 + x1) / 2, 0.05f, z), MakeVec(x1 - x0 + 0.06f, 0.1f, 0.07f), g_matBars, false);
            foreach (float f in new[] { 0.36f, 0.68f }) cube(parent, MakeVec((x0 + x1) / 2, h * f, z), MakeVec(x1 - x0 + 0.04f, 0.06f, 0.075f), g_matBars, false);
            if (wall) invisibleWall(parent, MakeVec((x0 + x1) / 2, h / 2, z), MakeVec(x1 - x0, h, 0.08f));
        }
        // Gitter längs
        private static void barRowZ(IntPtr parent, float z0, float z1, float x, float h) {
            // Example: 2.1 m gives 15 intervals and 16 bars. This row always gets a wall.
            int n = Math.Max(2, (int)MathF.Round((z1 - z0) / 0.14f));
            for (int i = 0; i <= n; i++) primitive(2, parent, MakeVec(x, h / 2, z0 + (z1 - z0) * i / n), MakeVec(0.035f, h / 2, 0.035f), live(g_matBars), false);
            cube(parent, MakeVec(x, h - 0.04f, (z0 + z1) / 2), MakeVec(0.08f, 0.08f, z1 - z0 + 0.06f), g_matBars, false);
            cube(parent, MakeVec(x, h * 0.55f, (z0 + z1) / 2), MakeVec(0.06f, 0.05f, z1 - z0 + 0.06f), g_matBars, false);
            invisibleWall(parent, MakeVec(x, h / 2, (z0 + z1) / 2), MakeVec(0.08f, h, z1 - z0));
        }
        // Punkt auf dem Pfad nach s Metern, zwischen zwei Wegpunkten linear
        private static Vec3 pathAt(PoliceCar c, float s) {
            var p = c.path;
            if (s <= 0) return p[0];
            int n = p.Count;
            if (s >= c.at[n - 1]) return p[n - 1];
            int lo = 0, hi = n - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (c.at[mid] <= s) lo = mid; else hi = mid; }
            // The divisor floor keeps duplicate waypoints from dividing by zero.
            float t = (s - c.at[lo]) / Math.Max(0.0001f, c.at[hi] - c.at[lo]);
            return AddVec(p[lo], ScaleVec(SubtractVec(p[hi], p[lo]), t));
        }
        private static void dropCar(ref PoliceCar c) {
            // Safe on null. The ref clears the caller's field.
            if (c == null) return;
            dropHandle(ref c.root);
            c = null;
        }
        // der Blick des Spielers bleibt relativ zum Auto, höchstens kLookYaw Grad zur Seite
        private static void seatPlayer(PoliceCar c) {
            float yaw = playerYaw();
            if (!float.IsNaN(yaw) && !float.IsNaN(g_lookSet)) {
                // The turn since the last seat is wrapped into [-180,180]. Example: yaw 350, set
                // 10 gives d = 340, then -20. Only this delta moves the offset, because g_lookSet
                // is overwritten below. A NaN on either side skips the update.
                float d = yaw - g_lookSet;
                d -= 360f * MathF.Round(d / 360f);
                g_lookOff = Math.Clamp(g_lookOff + d, -kLookYaw, kLookYaw);
            }
            float want = c.yaw + g_lookOff;
            putPlayer(seatOf(c), want);
            g_lookSet = want;
        }
        private static Vec3 seatOf(PoliceCar c) {
            // The seat offset is in car space, rotated by yaw only, so pitch and roll of the car
            // are ignored.
            eulerRotation(MakeVec(0, c.yaw, 0), out Quat q);
            return AddVec(c.lastP, qrot(q, MakeVec(0.42f, -0.28f, 0.35f)));
        }
        // The player's heading in degrees about the up axis; NaN without a player.
        private static float playerYaw() {
            var r = LookupFirst("=FirstPersonController.get_transform", "get_eulerAngles");
            g_failed = false;
            return r == IntPtr.Zero ? float.NaN : Unbox<Vec3>(r).y;
        }
        // Sets the player down at a point, facing yaw degrees about the up axis.
        private static void putPlayer(Vec3 p, float yaw) {
            movePlayer(p);
            gameCall("=FirstPersonController.get_transform", "set_eulerAngles", FormattableString.Invariant($"0,{yaw:G6},0"));
            g_failed = false;
        }
        /// <summary>
        /// The engine's Quaternion.Euler in degrees: z first, then x, then y, all about fixed axes.
        /// </summary>
        private static void eulerRotation(Vec3 e, out Quat q) {
            const float half = MathF.PI / 360f;
            var qx = new Quat(MathF.Sin(e.x * half), 0, 0, MathF.Cos(e.x * half));
            var qy = new Quat(0, MathF.Sin(e.y * half), 0, MathF.Cos(e.y * half));
            var qz = new Quat(0, 0, MathF.Sin(e.z * half), MathF.Cos(e.z * half));
            q = QuatMultiply(QuatMultiply(qy, qx), qz);
        }
    }
}
