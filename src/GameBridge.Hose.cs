/*
 * Builds and draws a fire hose effect inside a Unity game through runtime calls, and also carries
 * sound loading and locale, text and HUD drawing helpers. Each frame drawHose takes one actor's
 * HoseView from g_hoseViews, makes sure the shared materials exist, and gets a centre line from
 * hosePath. hosePath caches the floor run (bendAt, LayHoseTo, groundY, doorLift, smoothFloor) and
 * then adds a rising curve to the hand, or a simulated rope once the nozzle is put down. buildHose
 * meshes that line as a tube only when its hash changes, then drawNozzle and drawWater place the
 * nozzle, jet, drops and splash rings. Probe results are memoised per 10 cm cell in g_groundCells
 * and g_doorCells, and g_failed is cleared after calls whose failure must not leak to later
 * callers such as meshObject, which reads it after its own setup.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelleLix;

public static partial class GameBridge
{
    // Node transform of a glTF node: its matrix, or translation * rotation * scale.
    static double[] nodeMatrix(JsonElement node) {
        // A matrix with exactly 16 entries is used as given, in glTF's column-major order; any
        // other length falls through to the translation, rotation and scale path.
        if (node.TryGetProperty("matrix", out JsonElement matrix) && matrix.GetArrayLength() == 16) {
            double[] m = new double[16];
            for (int i = 0; i < 16; i++) m[i] = matrix[i].GetDouble();
            return m;
        }
        // The defaults are neutral: no translation, the identity quaternion (w = 1) and unit
        // scale, so a node missing any of these properties leaves that part unchanged.
        double tx = 0, ty = 0, tz = 0, qx = 0, qy = 0, qz = 0, qw = 1, sx = 1, sy = 1, sz = 1;
        if (node.TryGetProperty("translation", out JsonElement t)) {
            tx = t[0].GetDouble(); ty = t[1].GetDouble(); tz = t[2].GetDouble();
        }
        if (node.TryGetProperty("rotation", out JsonElement r)) {
            qx = r[0].GetDouble(); qy = r[1].GetDouble(); qz = r[2].GetDouble(); qw = r[3].GetDouble();
        }
        if (node.TryGetProperty("scale", out JsonElement s)) {
            sx = s[0].GetDouble(); sy = s[1].GetDouble(); sz = s[2].GetDouble();
        }
        // These products are reused in the usual unit-quaternion-to-rotation formula, so the
        // quaternion is assumed to be normalised.
        double xx = qx * qx, yy = qy * qy, zz = qz * qz;
        double xy = qx * qy, xz = qx * qz, yz = qy * qz;
        double wx = qw * qx, wy = qw * qy, wz = qw * qz;
        // Column-major: each row of four below is one column, the three rotation columns are
        // multiplied by sx, sy and sz (rotation times scale), and the last column holds the
        // translation. With no rotation and scale 2, the first column is (2, 0, 0, 0).
        return new double[] {
            (1 - 2 * (yy + zz)) * sx, 2 * (xy + wz) * sx, 2 * (xz - wy) * sx, 0,
            2 * (xy - wz) * sy, (1 - 2 * (xx + zz)) * sy, 2 * (yz + wx) * sy, 0,
            2 * (xz + wy) * sz, 2 * (yz - wx) * sz, (1 - 2 * (xx + yy)) * sz, 0,
            tx, ty, tz, 1 };
    }

    // Column-major 4x4 product a * b.
    static double[] MultiplyMatrix(double[] a, double[] b) {
        // Element (row, col) lives at col * 4 + row, in the same layout nodeMatrix returns, so
        // world transforms come from multiplying parent by child.
        double[] r = new double[16];
        for (int col = 0; col < 4; col++) {
            for (int row = 0; row < 4; row++) {
                double sum = 0;
                // Row of a times column of b; for example r[1] (row 1, column 0) = a[1]*b[0] +
                // a[5]*b[1] + a[9]*b[2] + a[13]*b[3].
                for (int k = 0; k < 4; k++) sum += a[k * 4 + row] * b[col * 4 + k];
                r[col * 4 + row] = sum;
            }
        }
        return r;
    }

    /// <summary>
    /// Drops the vertical part and normalises, giving a level direction that bendAt and hosePath
    /// use to step along the floor.
    /// </summary>
    static Vec3 flatn(Vec3 a) {
        return NormalizeVec(MakeVec(a.x, 0f, a.z));
    }

    /// <summary>
    /// Builds an orthonormal frame whose z axis is forward, x is up × forward and y is forward × x,
    /// then turns that matrix into a quaternion. For forward (0,0,1) and up (0,1,0): right (1,0,0),
    /// u (0,1,0), trace 3, s = 4, giving the identity (0,0,0,1).
    /// </summary>
    static Quat lookRot(Vec3 forward, Vec3 up) {
        Vec3 f = NormalizeVec(forward);
        Vec3 right = cross(up, f);
        // When up is parallel to forward the cross product vanishes; world y is used instead, or
        // world x when forward is within about 26° of vertical (|f.y| >= 0.9).
        if (VecLength(right) < 1e-5f)
            right = cross(MathF.Abs(f.y) < 0.9f ? MakeVec(0f, 1f, 0f) : MakeVec(1f, 0f, 0f), f);
        right = NormalizeVec(right);
        Vec3 u = cross(f, right);
        float m00 = right.x, m01 = u.x, m02 = f.x;
        float m10 = right.y, m11 = u.y, m12 = f.y;
        float m20 = right.z, m21 = u.z, m22 = f.z;
        float trace = m00 + m11 + m22;
        // The branch picks the largest of the trace and the diagonal entries, so s stays well away
        // from zero and the divisions keep their precision.
        if (trace > 0f) {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            return new Quat((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
        }
        if (m00 > m11 && m00 > m22) {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            return new Quat(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
        }
        if (m11 > m22) {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            return new Quat((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
        }
        float q = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
        return new Quat((m02 + m20) / q, (m12 + m21) / q, 0.25f * q, (m10 - m01) / q);
    }

    // "LDRW" header, width, height, then RGBA bytes row by row.
    static byte[] rawPixels(int w, int h, Func<int, int, (float, float, float, float)> px) {
        // A 12-byte header plus 4 bytes per pixel; the size is worked out in long so w * h * 4
        // cannot wrap in int.
        byte[] data = new byte[12L + (long)w * h * 4L];
        data[0] = (byte)'L'; data[1] = (byte)'D'; data[2] = (byte)'R'; data[3] = (byte)'W';
        // Width and height are written as 32-bit ints in the machine's byte order, which
        // BitConverter uses.
        BitConverter.TryWriteBytes(new Span<byte>(data, 4, 4), w);
        BitConverter.TryWriteBytes(new Span<byte>(data, 8, 4), h);
        int o = 12;
        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                var (r, g, b, a) = px(x, y);
                // Each channel in 0..1 is scaled, clamped to 0..255 and truncated by the cast, so
                // 0.5 gives 127.
                data[o++] = (byte)Math.Clamp(r * 255f, 0f, 255f);
                data[o++] = (byte)Math.Clamp(g * 255f, 0f, 255f);
                data[o++] = (byte)Math.Clamp(b * 255f, 0f, 255f);
                data[o++] = (byte)Math.Clamp(a * 255f, 0f, 255f);
            }
        }
        return data;
    }

    /// <summary>
    /// Mixes cell coordinates and seed with multiplications that wrap in an unchecked context, then
    /// keeps the low 24 bits and divides by 2^24 − 1, giving a value from 0 to 1 inclusive.
    /// </summary>
    static float hash(int x, int y, int seed) {
        int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
        // The shifts go through uint so they are logical and the sign bit is not copied into the
        // mixed bits.
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        return (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
    }

    // Sets a float property of a material, such as "_Metallic".
    static unsafe void matFloat(nint m, string name, float v) {
        // The name goes as a runtime string and the float by address; the parameter list text
        // chooses the SetFloat overload taking a string and a float.
        call(ClassHandles.Material, m, "SetFloat", 2, "System.String,System.Single", ToIl2CppString(name), (IntPtr)(&v));
    }

    static nint metalMaterial(Color c, float metallic, float smooth, nint tex) {
        // Starts from litMaterial with the given colour and texture and only overrides the two
        // metal properties.
        nint m = litMaterial(c, tex, 1f);
        matFloat(m, "_Metallic", metallic);
        matFloat(m, "_Smoothness", smooth);
        return m;
    }

    static string hydrantModelPath() {
        // With no g_dir, Path.Combine with an empty first part gives the bare file name, looked up
        // from the current directory.
        return Path.Combine(g_dir ?? "", "fire_hydrant.glb");
    }

    // Finds the hydrant's side outlet in the model: the lip at the lowest x,
    // scaled so the whole model is `height` tall.
    static bool glbOutlet(List<GlbPart> parts, float height, out Vec3 tip, out float radius) {
        tip = default;
        radius = 0.044f;
        // The first pass finds the model's bounding box over every part; the i + 2 test skips a
        // trailing incomplete triple.
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        foreach (GlbPart part in parts) {
            for (int i = 0; i + 2 < part.pos.Length; i += 3) {
                minX = Math.Min(minX, part.pos[i]);
                maxX = Math.Max(maxX, part.pos[i]);
                minY = Math.Min(minY, part.pos[i + 1]);
                maxY = Math.Max(maxY, part.pos[i + 1]);
                minZ = Math.Min(minZ, part.pos[i + 2]);
                maxZ = Math.Max(maxZ, part.pos[i + 2]);
            }
        }
        // No vertices (min stays MaxValue, max stays MinValue) or a flat model leaves maxY <=
        // minY, and the outlet cannot be measured.
        if (maxY <= minY) return false;
        // Maps model units to the requested height; a model 0.8 tall placed at height 0.6 gets
        // scale 0.75.
        float scale = height / (maxY - minY);
        // The tip is given relative to the model's x/z centre and lowest point, the same origin
        // hydrantModel uses when it places the mesh.
        float cx = (minX + maxX) / 2f;
        float cz = (minZ + maxZ) / 2f;
        float lipMinY = float.MaxValue, lipMaxY = float.MinValue;
        float lipMinZ = float.MaxValue, lipMaxZ = float.MinValue;
        float ringMinZ = float.MaxValue, ringMaxZ = float.MinValue;
        foreach (GlbPart part in parts) {
            for (int i = 0; i + 2 < part.pos.Length; i += 3) {
                float dx = part.pos[i] - minX;
                // The lip is every vertex within 0.015 model units of the lowest x, the outlet's
                // face; these thresholds are in model units, before scaling.
                if (dx < 0.015f) {
                    lipMinY = Math.Min(lipMinY, part.pos[i + 1]);
                    lipMaxY = Math.Max(lipMaxY, part.pos[i + 1]);
                    lipMinZ = Math.Min(lipMinZ, part.pos[i + 2]);
                    lipMaxZ = Math.Max(lipMaxZ, part.pos[i + 2]);
                }
            }
        }
        // The ring is found in a second pass, against the lip's y centre from all its vertices.
        foreach (GlbPart part in parts) {
            for (int i = 0; i + 2 < part.pos.Length; i += 3) {
                float dx = part.pos[i] - minX;
                // Ring vertices sit 0.02 to 0.04 units in from the face and within 0.08 of the
                // lip's height centre; their z extent gives the outlet's diameter.
                if (dx > 0.02f && dx < 0.04f && MathF.Abs(part.pos[i + 1] - (lipMinY + lipMaxY) / 2f) < 0.08f) {
                    ringMinZ = Math.Min(ringMinZ, part.pos[i + 2]);
                    ringMaxZ = Math.Max(ringMaxZ, part.pos[i + 2]);
                }
            }
        }
        // With no lip vertices the outputs keep their defaults and the caller gets false.
        if (lipMinY > lipMaxY) return false;
        // The lip's height centre and z centre, shifted to the model origin and scaled, become the
        // tip in placed-model space.
        tip = MakeVec((minX - cx) * scale, ((lipMinY + lipMaxY) / 2f - minY) * scale, ((lipMinZ + lipMaxZ) / 2f - cz) * scale);
        // Half the ring's z width, scaled and clamped to 3–7 cm, or 4.4 cm with no ring vertices;
        // a ring 0.12 wide at scale 0.75 gives 0.045.
        radius = ringMaxZ > ringMinZ ? Math.Clamp((ringMaxZ - ringMinZ) / 2f * scale, 0.03f, 0.07f) : 0.044f;
        return true;
    }

    // A spot for the hydrant: on the sidewalk just before the curb in front
    // of the store, or else on open ground near it.
    static bool hydrantSpot(out Vec3 at, out Vec3 fwd) {
        at = default;
        fwd = default;
        // Without a store frame no spot can be found.
        if (!storeFrame(out StoreFrame frame)) return false;
        // Sideways offsets are tried in this order, alternating sides, and the first one that
        // yields a free spot wins.
        foreach (float side in new float[] { 4.5f, -4.5f, 6f, -6f, 3.5f, -3.5f, 7.5f, -7.5f, 9f, -9f }) {
            float prevY = float.NaN, curbAt = float.NaN, walkY = float.NaN;
            // Walks out from the store in 10 cm steps from 0.6 m to 16 m, casting down 8 m from 3
            // m above each frame point.
            for (float d = -0.6f; d > -16f; d -= 0.1f) {
                // A miss clears prevY, so a step down is only detected between two consecutive
                // hits.
                if (!rayHit(framePoint(in frame, d, side, 3f), MakeVec(0f, -1f, 0f), 8f, out Vec3 hit)) {
                    prevY = float.NaN;
                    continue;
                }
                // A curb is a drop of more than 6 cm but less than 50 cm, more than 1.2 m out;
                // curbAt is the previous, still-sidewalk sample. A sidewalk at y 0.15 over a road
                // at 0.0 drops 0.15 and qualifies.
                if (!float.IsNaN(prevY) && hit.y < prevY - 0.06f && prevY - hit.y < 0.5f && d < -1.2f) {
                    curbAt = d + 0.1f;
                    walkY = prevY;
                    break;
                }
                prevY = hit.y;
            }
            // The spot is 0.5 m back from the curb towards the store; it must lie within 4 cm of
            // the sidewalk height and have no collider in a 0.9 m box, rotated like the frame,
            // whose centre is 0.55 m up.
            if (!float.IsNaN(curbAt)
                && rayHit(framePoint(in frame, curbAt + 0.5f, side, 3f), MakeVec(0f, -1f, 0f), 8f, out Vec3 spot)
                && MathF.Abs(spot.y - walkY) <= 0.04f
                && overlapCount(MakeVec(spot.x, spot.y + 0.55f, spot.z), MakeVec(0.45f, 0.45f, 0.45f), frame.q) == 0) {
                at = spot;
                fwd = frame.f;
                ld_log($"hydrant: curb edge {-curbAt:0.0} m in front of the store, sidewalk at y {fixed2(walkY)}, side {side:0.0} m");
                return true;
            }
        }
        // The fallback grid tries each depth against every side; the ground must be within 1.5 m
        // of the store floor and the same box must be free.
        float[] depths = new float[] { -6f, -7.5f, -5f, -9f };
        float[] sides = new float[] { 8.5f, -8.5f, 10f, -10f, 11.5f, -11.5f, 7f, -7f };
        foreach (float d in depths) {
            foreach (float side in sides) {
                if (rayHit(framePoint(in frame, d, side, 4f), MakeVec(0f, -1f, 0f), 10f, out Vec3 ground)
                    && MathF.Abs(ground.y - frame.floorY) <= 1.5f
                    && overlapCount(MakeVec(ground.x, ground.y + 0.55f, ground.z), MakeVec(0.45f, 0.45f, 0.45f), frame.q) == 0) {
                    at = ground;
                    fwd = frame.f;
                    ld_log("hydrant: no curb found, on the ground");
                    return true;
                }
            }
        }
        return false;
    }

    // Ground height under p near nearY, memoised per 10 cm cell.
    static float groundY(Vec3 p, float nearY) {
        // Three 20-bit fields of floor(x·10), floor(z·10) and floor(nearY·10); the masks keep
        // negative cells, but cells 2^20 apart share a key.
        long key = ((long)MathF.Floor(p.x * 10f) & 0xFFFFFL)
                 | (((long)MathF.Floor(p.z * 10f) & 0xFFFFFL) << 20)
                 | (((long)MathF.Floor(nearY * 10f) & 0xFFFFFL) << 40);
        if (g_groundCells.TryGetValue(key, out float cached)) return cached;
        // The whole cache is dropped once it holds over 40000 cells, which caps its size at the
        // cost of re-probing.
        if (g_groundCells.Count > 40000) g_groundCells.Clear();
        // The ray starts 0.6 m above nearY and reaches 3 m down; a hit counts only if it is less
        // than 0.45 m above nearY. With nearY 0, a step at 0.3 is taken and a shelf at 0.5 is
        // ignored, leaving nearY.
        bool found = rayHit(MakeVec(p.x, nearY + 0.6f, p.z), MakeVec(0f, -1f, 0f), 3f, out Vec3 hit) && hit.y < nearY + 0.45f;
        // A missed or failed probe is normal here, so it is not left in g_failed for later
        // callers.
        g_failed = false;
        float y = found ? hit.y : nearY;
        g_groundCells[key] = y;
        return y;
    }

    // Extra lift where p stands in a doorway (a low ceiling with walls close
    // on both sides), memoised per 10 cm cell.
    static float doorLift(Vec3 p) {
        // The x cell fills the high 32 bits and the z cell the low 32; height is not part of the
        // key, so floors stacked above each other share one answer.
        long key = ((long)MathF.Floor(p.x * 10f) << 32) ^ (uint)(int)MathF.Floor(p.z * 10f);
        if (g_doorCells.TryGetValue(key, out float cached)) return cached;
        float lift = 0f;
        // Only a ceiling between 1.8 and 2.7 m above p counts as door height.
        if (rayHit(MakeVec(p.x, p.y + 0.15f, p.z), MakeVec(0f, 1f, 0f), 3f, out Vec3 ceiling)
            && ceiling.y - p.y > 1.8f && ceiling.y - p.y < 2.7f) {
            Vec3 probe = MakeVec(p.x, p.y + 1f, p.z);
            // Checks the x axis and then z, stopping as soon as one gives a lift.
            for (int axis = 0; axis < 2 && lift == 0f; axis++) {
                Vec3 dir = axis == 1 ? MakeVec(0f, 0f, 1f) : MakeVec(1f, 0f, 0f);
                // Walls must be hit in both directions within 2.4 m and lie less than 2.6 m apart,
                // a narrow opening such as a doorway.
                if (rayHit(probe, dir, 2.4f, out Vec3 near)
                    && rayHit(probe, ScaleVec(dir, -1f), 2.4f, out Vec3 far)
                    && VecLength(SubtractVec(near, far)) < 2.6f) {
                    lift = kSillLift;
                }
            }
        }
        g_failed = false;
        if (g_doorCells.Count > 20000) g_doorCells.Clear();
        g_doorCells[key] = lift;
        return lift;
    }

    static void pushHp(List<HosePoint> d, Vec3 p, float fl) {
        // Points past kHoseMaxPts are dropped without notice, so very long hoses end early.
        if (d.Count >= kHoseMaxPts) return;
        // A point within 1.5 cm of the previous one is skipped, which keeps near-zero segments out
        // of the tube.
        if (d.Count > 0 && VecLength(SubtractVec(p, d[d.Count - 1].p)) < 0.015f) return;
        d.Add(new HosePoint { p = p, flat = fl });
    }

    static void LayHoseTo(List<HosePoint> d, Vec3 b, float step) {
        // Continues from the last point already in d, so d must not be empty.
        Vec3 a = d[d.Count - 1].p;
        // Enough points that no step is longer than `step` in plan, and at least one; 1 m at 0.15
        // gives ceil(6.67) = 7.
        int n = Math.Max(1, (int)MathF.Ceiling(FlatDistance(a, b) / step));
        float y = a.y;
        for (int i = 1; i <= n; i++) {
            float t = (float)i / n;
            Vec3 q = MakeVec(a.x + (b.x - a.x) * t, 0f, a.z + (b.z - a.z) * t);
            // Each height is searched near the previous point's height rather than b.y, so the
            // hose follows the floor up small steps but does not jump onto high surfaces.
            y = groundY(q, y);
            // The sill lift is added after the ground search, so it does not feed into the next
            // point's search height.
            q.y = y + doorLift(MakeVec(q.x, y, q.z));
            pushHp(d, q, 1f);
        }
    }

    static bool hoseFree(Vec3 a, Vec3 b, float y) {
        bool blocked = lineBlocked(MakeVec(a.x, y + 0.07f, a.z), MakeVec(b.x, y + 0.07f, b.z));
        g_failed = false;
        return !blocked;
    }

    // Rounds the corner at p between a and b with a quadratic curve, shrinking
    // the cut until the curve is free of obstacles.
    static void bendAt(List<HosePoint> d, Vec3 a, Vec3 p, Vec3 b) {
        // The cut is at most 0.6 m and 45% of each leg, so two bends sharing a leg take at most
        // 90% of it and cannot overlap. Legs of 1 m and 3 m give min(0.6, 0.45, 1.35) = 0.45.
        float cut = Math.Min(0.6f, Math.Min(0.45f * FlatDistance(a, p), 0.45f * FlatDistance(b, p)));
        Vec3 toA = flatn(SubtractVec(a, p));
        Vec3 toB = flatn(SubtractVec(b, p));
        float y = d[d.Count - 1].p.y;
        bool free = false;
        // At most three tries, halving each time and stopping once the cut is 5 cm or less: 0.45,
        // 0.225, 0.1125.
        for (int tries = 0; tries < 3 && cut > 0.05f; tries++, cut *= 0.5f) {
            Vec3 s = AddVec(p, ScaleVec(toA, cut));
            Vec3 e = AddVec(p, ScaleVec(toB, cut));
            // (s + 2p + e) / 4 is the quadratic curve's midpoint with p as control; the curve is
            // checked as the two lines s–mid and mid–e.
            Vec3 mid = ScaleVec(AddVec(AddVec(s, e), ScaleVec(p, 2f)), 0.25f);
            // Assignment inside the test: free holds the result, and break skips the loop's cut *=
            // 0.5, so cut stays at the value that passed.
            if (free = hoseFree(s, mid, y) && hoseFree(mid, e, y)) break;
        }
        // If the corner is too tight to round, or no tried cut is free, the hose runs straight into p.
        if (!free) {
            LayHoseTo(d, p, 0.15f);
            return;
        }
        // The free cut sets where the curve leaves the incoming leg and where it joins the
        // outgoing one.
        Vec3 start = AddVec(p, ScaleVec(toA, cut));
        Vec3 end = AddVec(p, ScaleVec(toB, cut));
        LayHoseTo(d, start, 0.15f);
        // Eight samples of the curve from start through control p to end; LayHoseTo supplies the
        // heights, so the given zero y is ignored.
        for (int i = 1; i <= 8; i++) {
            float t = i / 8f;
            float u = 1f - t;
            LayHoseTo(d, MakeVec(u * u * start.x + 2f * u * t * p.x + t * t * end.x, 0f,
                                 u * u * start.z + 2f * u * t * p.z + t * t * end.z), 0.15f);
        }
    }

    // Evens out the floor heights of the hose from index `from` on, never
    // sinking below the floor, and rests it on the hose's flattened radius.
    static void smoothFloor(List<HosePoint> P, int from, Vec3 feet) {
        int n = P.Count;
        // Fewer than two points from `from` on leave the heights as they are.
        if (n - from < 2) return;
        float[] raw = new float[n];
        // peak[i] is the maximum over five neighbours (±2), so a one-sample dip between higher
        // samples is filled.
        float[] peak = new float[n];
        for (int i = from; i < n; i++) raw[i] = P[i].p.y;
        for (int i = from; i < n; i++) {
            float m = raw[i];
            for (int j = Math.Max(from, i - 2); j <= Math.Min(n - 1, i + 2); j++) m = Math.Max(m, raw[j]);
            peak[i] = m;
        }
        for (int i = from; i < n; i++) {
            float sum = 0f;
            int count = 0;
            // Then the mean of peak over seven neighbours (±3), with windows cut short at `from`
            // and at the end.
            for (int j = Math.Max(from, i - 3); j <= Math.Min(n - 1, i + 3); j++) {
                sum += peak[j];
                count++;
            }
            // The result never drops below the raw ground height at that point.
            float y = Math.Max(sum / count, raw[i]);
            // Within 1.2 m of the feet, and not more than 0.4 m below them, the hose is raised to
            // the feet's height so it lies on the player's floor.
            if (FlatDistance(P[i].p, feet) < 1.2f && feet.y - raw[i] < 0.4f) y = Math.Max(y, feet.y);
            HosePoint hp = P[i];
            // The centre is raised by the flattened vertical radius kHoseR · 0.78 plus 1 cm,
            // matching buildHose's ry for flat = 1, so the tube's bottom sits just above the
            // floor.
            hp.p.y = y + kHoseR * (1f - 0.22f) + 0.01f;
            P[i] = hp;
        }
    }

    static void buildHose(HoseView v, List<HosePoint> path) {
        // Either handle being gone means meshObject makes a new empty mesh, which must be filled
        // even if the path hash has not changed.
        bool fresh = live(v.tubeGo) == IntPtr.Zero || live(v.tubeMesh) == IntPtr.Zero;
        if (!meshObject("evronia-hose", live(g_hoseMat), true, ref v.tubeGo, ref v.tubeMesh)) return;
        // A 64-bit FNV-1a hash over coordinates rounded to millimetres, so moves under half a
        // millimetre do not rebuild the mesh.
        ulong pathHash = 1469598103934665603ul;
        foreach (HosePoint hp in path) {
            foreach (float c in new float[] { hp.p.x, hp.p.y, hp.p.z })
                pathHash = (pathHash ^ (uint)(int)MathF.Round(c * 1000f)) * 1099511628211ul;
        }
        // An unchanged path keeps the mesh as it is.
        if (!fresh && pathHash == v.pathHash) return;
        v.pathHash = pathHash;
        Vec3[] pts = new Vec3[path.Count];
        float[] fl = new float[path.Count];
        for (int j = 0; j < path.Count; j++) {
            pts[j] = path[j].p;
            fl[j] = path[j].flat;
        }
        // flat widens rx and narrows ry by 22%: floor points are 1.22 by 0.78 times kHoseR, points
        // with flat 0 stay round.
        tubeMesh(live(v.tubeMesh), pts, pts.Length, kHoseSides, 1f,
            new Func<int, float>(i => kHoseR * (1f + 0.22f * fl[i])),
            new Func<int, float>(i => kHoseR * (1f - 0.22f * fl[i])),
            null, new Color(1f, 1f, 1f, 1f));
    }

    // An object of our own that draws one mesh: MeshFilter, MeshRenderer with mat, and a fresh
    // dynamic Mesh, kept as two handles. Both are made again when either is gone; false when that
    // fails.
    static unsafe bool meshObject(string name, nint mat, bool shadows, ref nint goH, ref nint meshH) {
        // Both objects still alive means there is nothing to do.
        if (live(goH) != IntPtr.Zero && live(meshH) != IntPtr.Zero) return true;
        // Whichever one is left over is released before both are made again.
        dropHandle(ref goH);
        dropHandle(ref meshH);
        // s_meshK serves as the guard for all three lookups, which are made together.
        if (s_meshK == IntPtr.Zero) {
            s_meshK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Mesh");
            s_mfK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "MeshFilter");
            s_mrK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "MeshRenderer");
        }
        // Only this object's own calls may count as its failure.
        g_failed = false;
        nint go = newGameObject(name);
        if (go == IntPtr.Zero) return false;
        // A raw runtime allocation does not run the constructor, so .ctor is called on it
        // explicitly.
        nint mesh = Il2CppNative.il2cpp_object_new(s_meshK);
        call(s_meshK, mesh, ".ctor", 0, null);
        // Marked dynamic, since its vertices are written again as the scene moves.
        call(s_meshK, mesh, "MarkDynamic", 0, null);
        // The new MeshFilter is given this mesh; the renderer then draws it with mat.
        call(s_mfK, addComponent(go, s_mfK), "set_sharedMesh", 1, "UnityEngine.Mesh", mesh);
        nint mr = addComponent(go, s_mrK);
        call(ClassHandles.Renderer, mr, "set_sharedMaterial", 1, "UnityEngine.Material", mat);
        // ShadowCastingMode 0 is Off, 1 is On.
        int cast = shadows ? 1 : 0;
        call(ClassHandles.Renderer, mr, "set_shadowCastingMode", 1, "UnityEngine.Rendering.ShadowCastingMode", (IntPtr)(&cast));
        goH = keep(go);
        meshH = keep(mesh);
        // Any failure during setup drops both handles and returns false, so the next call starts
        // again from scratch.
        if (!g_failed) return true;
        dropHandle(ref goH);
        dropHandle(ref meshH);
        return false;
    }

    // A runtime array of the element class holding these values, as mesh properties take them.
    static unsafe nint il2Array<T>(nint klass, T[] data) where T : unmanaged {
        // Makes a runtime array of that length and then copies the bytes in raw, so T must have
        // the same byte layout as the element class (for example three floats for Vector3).
        nint arr = Il2CppNative.il2cpp_array_new(klass, (nuint)data.Length);
        long bytes = (long)data.Length * sizeof(T);
        fixed (T* src = data) Buffer.MemoryCopy(src, arrayData(arr), bytes, bytes);
        return arr;
    }

    // Fills a mesh with a tube through the first n points: an ellipse of `sides` faces at each
    // point, rx(i) across (level) and ry(i) up, v running uvPerMetre per metre of length; each
    // ring is tinted colorAt(i), or color without it.
    static unsafe void tubeMesh(nint mesh, Vec3[] pts, int n, int sides, float uvPerMetre,
                                Func<int, float> rx, Func<int, float> ry, Func<int, Color> colorAt, Color color) {
        if (mesh == IntPtr.Zero) return;
        // Cleared first, so triangles never point past a shorter vertex list.
        call(s_meshK, mesh, "Clear", 0, null);
        // With fewer than two points the mesh stays empty after Clear.
        if (n < 2) return;
        // s_v3K guards the four element-class lookups made together.
        if (s_v3K == IntPtr.Zero) {
            s_v3K = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
            s_v2K = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Vector2");
            s_colK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Color");
            s_intK = klassOf("mscorlib.dll", "System", "Int32");
        }
        // The seam's vertex stands twice, at u = 0 and u = 1.
        int ring = sides + 1;
        var vert = new Vec3[n * ring];
        var nrm = new Vec3[n * ring];
        var uv = new Vec2[n * ring];
        var col = new Color[n * ring];
        // Each span between rings has `sides` quads of two triangles, six indices each. With n =
        // 10 and sides = 8: rings of 9, 90 vertices and 9·8·6 = 432 indices.
        var tri = new int[(n - 1) * sides * 6];
        float v = 0f;
        for (int i = 0; i < n; i++) {
            // v grows with the 3D length walked, so the texture runs along the hose at uvPerMetre.
            if (i > 0) v += VecLength(SubtractVec(pts[i], pts[i - 1])) * uvPerMetre;
            // The tangent runs between the neighbours; side lies level across it, up completes the frame.
            Vec3 t = NormalizeVec(SubtractVec(pts[Math.Min(i + 1, n - 1)], pts[Math.Max(i - 1, 0)]));
            Vec3 side = cross(MakeVec(0f, 1f, 0f), t);
            // A vertical tangent makes the cross product vanish; world x is used as the side
            // instead.
            side = VecLength(side) < 1e-4f ? MakeVec(1f, 0f, 0f) : NormalizeVec(side);
            Vec3 up = cross(t, side);
            float a = rx(i), b = ry(i);
            Color c = colorAt != null ? colorAt(i) : color;
            for (int j = 0; j <= sides; j++) {
                // j = sides gives angle 2π, the same position as j = 0 but with u = 1, closing the
                // seam.
                float ang = j * 2f * MathF.PI / sides, cs = MathF.Cos(ang), sn = MathF.Sin(ang);
                int k = i * ring + j;
                vert[k] = AddVec(pts[i], AddVec(ScaleVec(side, cs * a), ScaleVec(up, sn * b)));
                // An ellipse's normal is (cos / a, sin / b), here scaled by a·b.
                nrm[k] = NormalizeVec(AddVec(ScaleVec(side, cs * b), ScaleVec(up, sn * a)));
                uv[k] = new Vec2((float)j / sides, v);
                col[k] = c;
            }
        }
        int q = 0;
        for (int i = 0; i < n - 1; i++) {
            for (int j = 0; j < sides; j++) {
                // Wound so the faces look outward.
                int p0 = i * ring + j, p1 = p0 + 1, p2 = p0 + ring, p3 = p2 + 1;
                tri[q++] = p0; tri[q++] = p1; tri[q++] = p2;
                tri[q++] = p1; tri[q++] = p3; tri[q++] = p2;
            }
        }
        // Vertices go in before triangles, so every index already points at an existing vertex
        // when the triangles are set.
        call(s_meshK, mesh, "set_vertices", 1, "UnityEngine.Vector3[]", il2Array(s_v3K, vert));
        call(s_meshK, mesh, "set_normals", 1, "UnityEngine.Vector3[]", il2Array(s_v3K, nrm));
        call(s_meshK, mesh, "set_uv", 1, "UnityEngine.Vector2[]", il2Array(s_v2K, uv));
        call(s_meshK, mesh, "set_colors", 1, "UnityEngine.Color[]", il2Array(s_colK, col));
        call(s_meshK, mesh, "set_triangles", 1, "System.Int32[]", il2Array(s_intK, tri));
    }

    // The hose, nozzle and water materials with their textures, made again whenever one is gone
    // (a new scene destroys them).
    static void ensureMats() {
        // All five materials alive means the textures they use are still in place too.
        if (live(g_hoseMat) != IntPtr.Zero && live(g_aluMat) != IntPtr.Zero && live(g_couplingMat) != IntPtr.Zero
            && live(g_rubberMat) != IntPtr.Zero && live(g_leverMat) != IntPtr.Zero) return;
        // Otherwise everything is dropped and rebuilt together, so no material is left pointing at
        // a released texture.
        dropHandle(ref g_hoseMat); dropHandle(ref g_aluMat); dropHandle(ref g_couplingMat); dropHandle(ref g_rubberMat);
        dropHandle(ref g_leverMat); dropHandle(ref g_hoseTex); dropHandle(ref g_hoseNrm); dropHandle(ref g_metalTex);
        dropHandle(ref g_jetTex); dropHandle(ref g_ringTex);
        // The weave's normal map comes packed as Unity keeps normals, x in alpha and y in green.
        g_hoseNrm = keep(textureFromPNG(rawPixels(128, 128, DelegateCache.Instance.SampleNormalMap)));
        g_hoseTex = keep(noiseTexture(0.72, 0.09, 0.07, 0.08, 17));
        g_metalTex = keep(brushedTexture(0.78, 0.79, 0.81));
        g_ringTex = keep(textureFromPNG(rawPixels(128, 128, DelegateCache.Instance.SampleSplashRing)));
        g_jetTex = keep(textureFromPNG(drawPNG(32, 32, DelegateCache.Instance.DrawGlowDot)));
        // A white lit material over the weave texture; the normal map goes in _BumpMap and the
        // _NORMALMAP keyword turns on the shader variant that samples it.
        nint hose = litMaterial(new Color(1f, 1f, 1f, 1f), live(g_hoseTex), 1f);
        call(ClassHandles.Material, hose, "SetTexture", 2, "System.String,UnityEngine.Texture", ToIl2CppString("_BumpMap"), live(g_hoseNrm));
        call(ClassHandles.Material, hose, "EnableKeyword", 1, "System.String", ToIl2CppString("_NORMALMAP"));
        matFloat(hose, "_Smoothness", 0.2f);
        g_hoseMat = keep(hose);
        // Aluminium and the gold-toned coupling share the brushed texture; rubber and lever are
        // plain colour with no texture.
        g_aluMat = keep(metalMaterial(new Color(0.80f, 0.81f, 0.83f, 1f), 0.9f, 0.6f, live(g_metalTex)));
        g_couplingMat = keep(metalMaterial(new Color(0.78f, 0.60f, 0.26f, 1f), 1f, 0.55f, live(g_metalTex)));
        g_rubberMat = keep(metalMaterial(new Color(0.07f, 0.07f, 0.07f, 1f), 0f, 0.25f, IntPtr.Zero));
        g_leverMat = keep(metalMaterial(new Color(0.72f, 0.08f, 0.06f, 1f), 0.3f, 0.5f, IntPtr.Zero));
        // A missing shader or texture leaves its handle zero and is tried again next time.
        g_failed = false;
    }

    // Ballistic water jet in fixed steps until it hits something or runs out of points.
    static int jetArcFine(Vec3 from, Vec3 dir, Vec3[] pts, out Vec3 hit, out bool ok) {
        int n = 0;
        // pts must hold at least one slot; the start point is always the first entry.
        pts[n++] = from;
        // The aim is tilted up by 0.08 before normalising and launched at 12 m/s.
        Vec3 vel = ScaleVec(NormalizeVec(AddVec(dir, MakeVec(0f, 0.08f, 0f))), 12f);
        Vec3 at = from;
        hit = from;
        ok = false;
        while (n < pts.Length) {
            // Each step covers 0.035 s with the current velocity; then gravity adds 9.8 · 0.035 =
            // 0.343 m/s downward.
            Vec3 next = AddVec(at, ScaleVec(vel, 0.035f));
            vel = AddVec(vel, MakeVec(0f, -0.343f, 0f));
            // The ray runs along the step with 2 cm extra, so a surface just past the step's end
            // is still found.
            if (rayHit(at, NormalizeVec(SubtractVec(next, at)), VecLength(SubtractVec(next, at)) + 0.02f, out Vec3 e)) {
                pts[n++] = e;
                hit = e;
                ok = true;
                break;
            }
            pts[n++] = next;
            at = next;
        }
        // Without a hit, the last point reached stands in as the end; n counts every point
        // written, from included.
        if (!ok) hit = at;
        g_failed = false;
        return n;
    }

    static float NextRandomFloat(Random r) {
        return (float)r.NextDouble();
    }

    static HoseView viewOf(int actor) {
        // A view is made on the first call for an actor and kept until dropHoseView.
        if (!g_hoseViews.TryGetValue(actor, out HoseView v))
            g_hoseViews[actor] = v = new HoseView();
        return v;
    }

    static void drawHose(int actor, HoseState h, double t, double dt0) {
        HoseView v = viewOf(actor);
        // The step comes from t since the last frame, clamped to 0..0.1 s; the first frame uses
        // 0.016.
        double dt = v.lastT > 0d ? Math.Clamp(t - v.lastT, 0d, 0.1) : 0.016;
        v.lastT = t;
        ensureMats();
        Vec3 dir = NormalizeVec(h.dir);
        v.dt = (float)dt;
        Vec3 tail;
        // The tail is the rope's pinned start once put down, else the feet when set (feet at
        // exactly the origin count as unset), else the ground found about 1.2 m below the hand.
        if (h.dropped && v.ropeOn) tail = v.ropeTail;
        else if (h.feet.x != 0f || h.feet.y != 0f || h.feet.z != 0f) tail = h.feet;
        else tail = MakeVec(h.hand.x, groundY(h.hand, h.hand.y - 1.2f), h.hand.z);
        buildHose(v, hosePath(v, h, tail));
        if (h.dropped && v.ropeOn) {
            // For actor 0 the state's hand and aim follow the lying nozzle, so later frames and
            // the water start from it.
            if (actor == 0) {
                h.hand = v.nozzleAt;
                h.dir = v.nozzleDir;
            }
            drawNozzle(v, v.nozzleAt, v.nozzleDir, true);
        } else {
            drawNozzle(v, h.hand, dir, false);
        }
        drawWater(v, h, g_camPos, t, dt);
        g_failed = false;
    }

    // The hose's centre line: out of the outlet and down along the floor
    // through the corners to the tail, then up to the hand; once put down, on
    // along a rope that settles to the floor instead. The floor part is laid
    // again only when the outlet, a corner or the tail moved.
    static List<HosePoint> hosePath(HoseView v, HoseState h, Vec3 tail) {
        // h.pts[0] is the outlet when given; the corners follow from index 1.
        Vec3 outlet = h.pts.Count > 0 ? h.pts[0] : g_hydrantOutlet;
        // The floor run is relaid when the corner count changes, the tail moves over 4 cm or the
        // outlet over 1 cm; corner positions are compared only by their count.
        if (v.cache == null || v.cacheN != h.pts.Count || VecLength(SubtractVec(v.cacheLast, tail)) > 0.04f
            || VecLength(SubtractVec(v.cacheHyd, outlet)) > 0.01f) {
            List<HosePoint> d = new List<HosePoint>();
            // Straight out of the coupling towards the first corner, then down and along.
            Vec3 first = h.pts.Count > 1 ? h.pts[1] : tail;
            pushHp(d, outlet, 0f);
            // A second point 15 cm out, level towards the first corner, so the hose leaves the
            // coupling straight; flat 0 keeps both round.
            pushHp(d, AddVec(outlet, ScaleVec(flatn(SubtractVec(first, outlet)), 0.15f)), 0f);
            // Each corner is rounded between its neighbours, with the tail standing in after the
            // last corner.
            for (int i = 1; i < h.pts.Count; i++)
                bendAt(d, h.pts[i - 1], h.pts[i], i + 1 < h.pts.Count ? h.pts[i + 1] : tail);
            LayHoseTo(d, tail, 0.15f);
            // Smoothing starts at index 2, so the two points at the coupling keep the outlet's
            // height.
            smoothFloor(d, 2, h.feet);
            v.cache = d;
            v.cacheN = h.pts.Count;
            v.cacheLast = tail;
            v.cacheHyd = outlet;
        }
        // A copy, so the rise or rope points added each frame never enter the cache.
        List<HosePoint> path = new List<HosePoint>(v.cache);
        if (!h.dropped) {
            v.ropeOn = false;
            // Up to the grip in a hanging curve that leaves the floor flat and comes into the
            // nozzle from behind.
            Vec3 a = path[path.Count - 1].p;
            Vec3 dir = NormalizeVec(h.dir);
            // The grip is 10 cm behind the hand; the control point is 0.5 m further back at the
            // floor end's height, so the curve leaves the floor level and meets the grip along the
            // aim.
            Vec3 grip = SubtractVec(h.hand, ScaleVec(dir, 0.1f));
            Vec3 c = MakeVec(grip.x - dir.x * 0.5f, a.y, grip.z - dir.z * 0.5f);
            v.riseN = v.rise.Length;
            // Samples run from 1/riseN up to exactly 1, so the last point is the grip itself.
            for (int i = 0; i < v.riseN; i++) {
                float s = (i + 1f) / v.riseN, u = 1f - s;
                v.rise[i] = AddVec(AddVec(ScaleVec(a, u * u), ScaleVec(c, 2f * u * s)), ScaleVec(grip, s * s));
                pushHp(path, v.rise[i], 0f);
            }
            return path;
        }
        // Put down, the last stretch is a rope from where the hose left the floor to the nozzle: it
        // falls onto the floor with its segments kept at length, and rests once it has lain still
        // for 60 frames.
        if (!v.ropeOn) {
            // Set up once when put down: pinned at the tail, the last point at the hand, evenly
            // spaced and with zero velocity (prev equals current).
            v.ropeOn = true;
            v.ropeCalm = 0;
            v.ropeN = v.rope.Length;
            v.ropeFrom = v.ropeTail = tail;
            // Each segment gets 30 cm of slack overall; a 1.7 m span over 21 points gives (1.7 +
            // 0.3) / 20 = 0.1 m.
            v.ropeSeg = (VecLength(SubtractVec(h.hand, tail)) + 0.3f) / (v.ropeN - 1);
            for (int i = 0; i < v.ropeN; i++) v.rope[i] = v.ropePrev[i] = lerp(tail, h.hand, i / (v.ropeN - 1f));
        }
        // After 60 calm frames the rope is frozen and simply redrawn.
        if (v.ropeCalm < 60) {
            float dt2 = v.dt * v.dt, moved = 0f;
            float[] floor = new float[v.ropeN];
            for (int i = 1; i < v.ropeN; i++) {
                // Verlet step: the motion since last frame, damped to 96%, plus gravity times dt².
                Vec3 vel = ScaleVec(SubtractVec(v.rope[i], v.ropePrev[i]), 0.96f);
                v.ropePrev[i] = v.rope[i];
                v.rope[i] = AddVec(AddVec(v.rope[i], vel), MakeVec(0f, -9.8f * dt2, 0f));
                // Floor heights are probed once per frame and kept through the relaxation passes;
                // kHoseR keeps the tube on top of the floor.
                floor[i] = groundY(v.rope[i], v.rope[i].y) + kHoseR;
            }
            // Eight passes of segment-length correction, each followed by the floor clamp.
            for (int it = 0; it < 8; it++) {
                // The first point is pinned; elsewhere both ends of a segment take half.
                v.rope[0] = v.ropeFrom;
                for (int i = 1; i < v.ropeN; i++) {
                    Vec3 dd = SubtractVec(v.rope[i], v.rope[i - 1]);
                    float l = VecLength(dd);
                    if (l < 1e-5f) continue;
                    // c is the part of the segment beyond its rest length; l = 0.12 with a 0.1
                    // rest length pulls the points 2 cm together.
                    Vec3 c = ScaleVec(dd, (l - v.ropeSeg) / l);
                    // Next to the pinned point, only the free end takes the whole correction.
                    if (i == 1) { v.rope[i] = SubtractVec(v.rope[i], c); continue; }
                    c = ScaleVec(c, 0.5f);
                    v.rope[i - 1] = AddVec(v.rope[i - 1], c);
                    v.rope[i] = SubtractVec(v.rope[i], c);
                }
                for (int i = 1; i < v.ropeN; i++) if (v.rope[i].y < floor[i]) v.rope[i].y = floor[i];
            }
            for (int i = 1; i < v.ropeN; i++) moved += VecLength(SubtractVec(v.rope[i], v.ropePrev[i]));
            // Total movement under 2 mm counts as a calm frame; anything more resets the count.
            v.ropeCalm = moved < 0.002f ? v.ropeCalm + 1 : 0;
        }
        // rope[0] stays at ropeFrom, so the tail, and with it the floor cache's key, stays put.
        v.ropeTail = v.rope[0];
        for (int i = 1; i < v.ropeN; i++) pushHp(path, v.rope[i], 0f);
        v.nozzleAt = v.rope[v.ropeN - 1];
        // The nozzle points along the rope's last segment, so the rope must hold at least two
        // points.
        v.nozzleDir = NormalizeVec(SubtractVec(v.rope[v.ropeN - 1], v.rope[v.ropeN - 2]));
        return path;
    }

    // The nozzle: coupling, grip with its lever, barrel and tip along dir,
    // made on first use. Put down, it shows a glow ring to find it by while
    // the player is near.
    static void drawNozzle(HoseView v, Vec3 at, Vec3 dir, bool lying) {
        nint root = live(v.nozzleRoot);
        // Built once and kept in the view; later frames only move it and toggle its ring.
        if (root == IntPtr.Zero) {
            root = newGameObject("evronia-nozzle");
            if (root == IntPtr.Zero) return;
            v.nozzleRoot = keep(root);
            nint t = goTransform(root);
            // The cylinders stand along y; each is turned onto the nozzle's z.
            nint[] made = {
                primitive(2, t, MakeVec(0f, 0f, -0.08f), MakeVec(0.055f, 0.02f, 0.055f), live(g_couplingMat), false),
                primitive(2, t, MakeVec(0f, 0f, 0f), MakeVec(0.05f, 0.07f, 0.05f), live(g_rubberMat), false),
                primitive(2, t, MakeVec(0f, 0f, 0.14f), MakeVec(0.04f, 0.08f, 0.04f), live(g_aluMat), false),
                primitive(2, t, MakeVec(0f, 0f, 0.25f), MakeVec(0.03f, 0.02f, 0.03f), live(g_couplingMat), false),
            };
            for (int i = 0; i < made.Length; i++) {
                turn(made[i], 90f, 0f, 0f);
                v.parts[i] = keep(made[i]);
            }
            // The lever takes the slot after the four cylinders, so v.parts needs room for five.
            v.parts[made.Length] = keep(primitive(3, t, MakeVec(0f, 0.045f, 0.02f), MakeVec(0.018f, 0.012f, 0.09f), live(g_leverMat), false));
            // A flat glow disc just under the nozzle, shown only while it lies on the ground.
            v.nozzleOl = keep(primitive(2, t, MakeVec(0f, -0.03f, 0.08f), MakeVec(0.36f, 0.004f, 0.36f), Glow(0.55f, 0.8f, 1f), false));
            g_failed = false;
        }
        // Placed every frame with local z along dir and world y as up.
        place(root, at, lookRot(dir, MakeVec(0f, 1f, 0f)), MakeVec(1f, 1f, 1f));
        // The ring appears only when lying and the player is within 2.5 m on the level.
        showGo(live(v.nozzleOl), lying && FlatDistance(g_playerAt, at) < 2.5f);
    }

    // The water: the jet from the nozzle as a core and a spray sleeve along
    // its arc, drops shed along it, splashes, mist and spreading rings where it
    // lands. Without spray the jet is hidden and the rings run out. The local
    // hose's jet also knocks customers over.
    static void drawWater(HoseView v, HoseState h, Vec3 cam, double t, double dt) {
        // Put down, the jet stops even while spray is held.
        bool on = h.spray && !h.dropped;
        Vec3[] arc = new Vec3[kJetPts];
        int n = 0;
        Vec3 hit = default;
        bool ok = false;
        if (on) {
            Vec3 dir = NormalizeVec(h.dir);
            // The jet starts 0.3 m ahead of the hand; its end and whether it hit are stored back
            // into the hose state.
            n = jetArcFine(AddVec(h.hand, ScaleVec(dir, 0.3f)), dir, arc, out hit, out ok);
            h.hit = hit;
            h.hitOk = ok;
            // Only the hose that is g_hose (same object) knocks customers over.
            if (h == g_hose) knockCheck(arc, n);
        }
        // k = 0 is the jet core, k = 1 the spray sleeve; a layer whose material cannot be made is
        // skipped this frame and tried again the next.
        for (int k = 0; k < 2; k++) {
            if (live(v.jetMat[k]) == IntPtr.Zero) {
                nint jm = fxMaterial(false, live(g_jetTex));
                if (jm == IntPtr.Zero) continue;
                matColor(jm, k == 0 ? new Color(0.75f, 0.88f, 1f, 0.85f) : new Color(0.9f, 0.95f, 1f, 0.3f));
                v.jetMat[k] = keep(jm);
            }
            if (!meshObject(k == 0 ? "evronia-jet" : "evronia-jet-spray", live(v.jetMat[k]), false, ref v.jetGo[k], ref v.jetMesh[k])) continue;
            showGo(live(v.jetGo[k]), on && n > 1);
            // Hidden layers are not re-meshed.
            if (!on || n < 2) continue;
            // The core widens from 1.2 to 3 cm along the arc, the spray around it from 2.5 to 9 cm.
            float r0 = k == 0 ? 0.012f : 0.025f, r1 = k == 0 ? 0.03f : 0.09f;
            int last = n - 1;
            // The radius grows linearly with the point index, r0 at the nozzle and r1 at the last
            // point.
            Func<int, float> rad = i => r0 + (r1 - r0) * i / last;
            tubeMesh(live(v.jetMesh[k]), arc, n, kJetSides, 1f, rad, rad, null, new Color(1f, 1f, 1f, 1f));
        }
        // Zeroing the counters keeps a burst of queued drops from appearing when spraying starts
        // again.
        if (!on) v.dropAcc = v.splashAcc = v.mistAcc = 0;
        // Drops, splashes and mist only within 40 m of the camera.
        else if (n > 1 && VecLength(SubtractVec(hit, cam)) < 40f) {
            // Fractional counters keep the rates steady whatever the frame rate: 60 drops a
            // second, so dt 0.016 adds 0.96.
            v.dropAcc += dt * 60;
            while (v.dropAcc >= 1) {
                v.dropAcc -= 1;
                // A random segment from 1 to n − 1; its length divided by the 0.035 s step is the
                // jet's speed there, scaled by 0.6 for the drop.
                int i = 1 + s_wr.Next(n - 1);
                Vec3 along = ScaleVec(SubtractVec(arc[i], arc[i - 1]), 0.6f / 0.035f);
                fxDrop(arc[i], AddVec(along, MakeVec(frnd(-.6f, .6f), frnd(-.3f, .5f), frnd(-.6f, .6f))), frnd(.015f, .03f), frnd(.3f, .7f));
            }
            if (ok) {
                // Splashes (40 a second) and mist (10 a second) only happen when the jet actually
                // struck a surface.
                v.splashAcc += dt * 40;
                while (v.splashAcc >= 1) {
                    v.splashAcc -= 1;
                    fxDrop(hit, MakeVec(frnd(-1.5f, 1.5f), frnd(1f, 2.6f), frnd(-1.5f, 1.5f)), frnd(.02f, .04f), frnd(.3f, .6f));
                }
                v.mistAcc += dt * 10;
                while (v.mistAcc >= 1) {
                    v.mistAcc -= 1;
                    fxMist(AddVec(hit, MakeVec(0f, 0.05f, 0f)), MakeVec(frnd(-.3f, .3f), frnd(.2f, .5f), frnd(-.3f, .3f)), frnd(.25f, .45f), frnd(.8f, 1.4f), .35f);
                }
                // A ring every 0.12 s, in a free slot or else the oldest one's.
                if (t >= v.nextRing) {
                    v.nextRing = t + 0.12;
                    int slot = 0;
                    // Takes the first empty slot; until one turns up, it tracks the slot with the
                    // earliest birth time.
                    for (int i = 0; i < kRingPool; i++) {
                        if (v.rings[i] == null) { slot = i; break; }
                        if (v.rings[i].born < v.rings[slot].born) slot = i;
                    }
                    // Ring sizes range from 0.35 to 0.6.
                    v.rings[slot] = new Ring { at = hit, born = t, size = 0.35f + 0.25f * (float)s_wr.NextDouble() };
                }
            }
        }
        // The rings spread and fade over 0.6 s, lying flat where the water hit.
        for (int i = 0; i < kRingPool; i++) {
            Ring r = v.rings[i];
            if (r == null) continue;
            var (rg, rm) = v.ringImg[i];
            // A ring's quad is made the first time it is needed, under the hose's tube object; if
            // that fails the ring is dropped.
            if (live(rg) == IntPtr.Zero) {
                freeHandle(ref rg, false); freeHandle(ref rm, true);
                nint parent = live(v.tubeGo), mat = fxMaterial(false, live(g_ringTex));
                nint quad = parent == IntPtr.Zero || mat == IntPtr.Zero ? IntPtr.Zero : primitive(5, goTransform(parent), r.at, MakeVec(1f, 1f, 1f), mat, false);
                g_failed = false;
                v.ringImg[i] = (keep(quad), keep(mat));
                if (quad == IntPtr.Zero) { v.rings[i] = null; continue; }
                (rg, rm) = v.ringImg[i];
            }
            float age = (float)(t - r.born);
            if (age > 0.6f) { showGo(live(rg), false); v.rings[i] = null; continue; }
            // Scale grows from 0.4 times size at birth to 1.72 times at 0.6 s.
            float sz = r.size * (0.4f + 2.2f * age);
            showGo(live(rg), true);
            // The quaternion turns 90° about x so the quad lies flat, 1 cm above the hit to sit
            // over the surface.
            place(live(rg), AddVec(r.at, MakeVec(0f, 0.01f, 0f)), new Quat(0.7071f, 0f, 0f, 0.7071f), MakeVec(sz, sz, 1f));
            // Alpha fades linearly from 0.7 to 0 over the ring's 0.6 s life.
            matColor(live(rm), new Color(0.85f, 0.93f, 1f, 0.7f * (1f - age / 0.6f)));
        }
    }

    // Everything a hose view made is destroyed, and the view forgotten.
    static void dropHoseView(int actor) {
        if (!g_hoseViews.TryGetValue(actor, out HoseView v)) return;
        // The view is removed first, so it is gone even though its handles are released
        // afterwards.
        g_hoseViews.Remove(actor);
        for (int i = 0; i < v.ringImg.Length; i++) {
            var (rg, rm) = v.ringImg[i];
            dropHandle(ref rg);
            dropHandle(ref rm);
            v.ringImg[i] = default;
            v.rings[i] = null;
        }
        for (int k = 0; k < 2; k++) {
            dropHandle(ref v.jetGo[k]);
            dropHandle(ref v.jetMesh[k]);
            dropHandle(ref v.jetMat[k]);
        }
        for (int i = 0; i < v.parts.Length; i++) dropHandle(ref v.parts[i]);
        dropHandle(ref v.nozzleOl);
        dropHandle(ref v.nozzleRoot);
        dropHandle(ref v.tipGo);
        dropHandle(ref v.tipMesh);
        dropHandle(ref v.tubeGo);
        dropHandle(ref v.tubeMesh);
        g_failed = false;
    }

    // An object shown or hidden; zero is left alone.
    static unsafe void showGo(nint go, bool on) {
        if (go == IntPtr.Zero) return;
        call(ClassHandles.GameObject, go, "SetActive", 1, "System.Boolean", (IntPtr)(&on));
        g_failed = false;
    }

    static nint behaviourClass() {
        return klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Behaviour");
    }

    // 16-bit PCM WAV to mono samples in -1..1; null when unreadable.
    static float[] wavSamples(string path, out int rate) {
        // This rate stays when the data chunk comes before any fmt chunk.
        rate = 22050;
        try {
            if (!File.Exists(path)) return null;
            byte[] a = File.ReadAllBytes(path);
            if (a.Length < 44 || a[0] != 'R' || a[1] != 'I' || a[8] != 'W') return null;
            int channels = 1;
            int bits = 16;
            // Chunks start after the 12-byte RIFF header, each being an id, a 32-bit size and a
            // body.
            int pos = 12;
            while (pos + 8 <= a.Length) {
                int size = BitConverter.ToInt32(a, pos + 4);
                if (a[pos] == 'f' && a[pos + 1] == 'm' && a[pos + 2] == 't') {
                    // Offsets from the chunk start: channels at +10, rate at +12, bits per sample
                    // at +22.
                    channels = BitConverter.ToInt16(a, pos + 10);
                    rate = BitConverter.ToInt32(a, pos + 12);
                    bits = BitConverter.ToInt16(a, pos + 22);
                } else if (a[pos] == 'd' && a[pos + 1] == 'a' && a[pos + 2] == 't' && a[pos + 3] == 'a') {
                    // Only 16-bit samples are read; the format tag is not checked.
                    if (bits != 16 || channels < 1) return null;
                    // Frames are limited to the bytes actually present; 1000 data bytes in stereo
                    // give 250 frames.
                    int frames = Math.Min(size, a.Length - pos - 8) / (2 * channels);
                    float[] samples = new float[frames];
                    for (int i = 0; i < frames; i++) {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++)
                            sum += BitConverter.ToInt16(a, pos + 8 + (i * channels + c) * 2) / 32768f;
                        samples[i] = sum / channels;
                    }
                    return samples;
                }
                // Chunk bodies are padded to an even length, so an odd size skips one more byte.
                pos += 8 + size + (size & 1);
            }
        } catch {
        }
        return null;
    }

    static nint audioSourceClass() {
        return klassOf("UnityEngine.AudioModule.dll", "UnityEngine", "AudioSource");
    }

    // A clip of the engine's own made from a WAV file; zero when the file is unreadable or the
    // game has no AudioClip.
    static unsafe nint clipOf(string path) {
        float[] s = wavSamples(path, out int rate);
        // AudioClip.Create takes name, sample count, channels, frequency and stream; the clip is
        // mono and not streamed.
        nint k = klassOf("UnityEngine.AudioModule.dll", "UnityEngine", "AudioClip"), clip = IntPtr.Zero;
        if (s != null && k != IntPtr.Zero) {
            int n = s.Length, mono = 1, at = 0;
            bool stream = false;
            clip = call(k, IntPtr.Zero, "Create", 5, "System.String,System.Int32,System.Int32,System.Int32,System.Boolean",
                ToIl2CppString(Path.GetFileNameWithoutExtension(path)), (IntPtr)(&n), (IntPtr)(&mono), (IntPtr)(&rate), (IntPtr)(&stream));
            // The samples are written from offset 0.
            if (clip != IntPtr.Zero) call(k, clip, "SetData", 2, "System.Single[],System.Int32", il2Array(klassOf("mscorlib.dll", "System", "Single"), s), (IntPtr)(&at));
        }
        g_failed = false;
        ld_log($"sound {Path.GetFileName(path)}: " + (s == null ? "unreadable" : clip == IntPtr.Zero ? $"{s.Length} samples, no clip" : "ready"));
        // Kept even when zero, so the caller's handle simply resolves to nothing.
        return keep(clip);
    }

    /// <summary>
    /// Set on the first call, so missing or unreadable files are not read again each time.
    /// </summary>
    static bool s_sndTried;
    // The fire, water and hiss clips, made once from the files beside the DLL.
    static void loadSounds() {
        if (s_sndTried) return;
        s_sndTried = true;
        g_sndFire = clipOf(Path.Combine(g_dir ?? "", s_sndNames[0]));
        g_sndWater = clipOf(Path.Combine(g_dir ?? "", s_sndNames[1]));
        g_sndHiss = clipOf(Path.Combine(g_dir ?? "", s_sndNames[2]));
    }

    // The object's sound source (added when it has none) plays the clip, looping or once, at a
    // volume, heard from where the object stands; gives the source, zero without a clip.
    static unsafe nint soundOn(nint go, nint clip, bool loop, float vol) {
        nint k = audioSourceClass(), src = IntPtr.Zero;
        if (go != IntPtr.Zero && clip != IntPtr.Zero) {
            // An existing AudioSource on the object is reused rather than adding another.
            src = componentOf(go, k);
            if (src == IntPtr.Zero) src = addComponent(go, k);
            float spatial = 1f;
            call(k, src, "set_clip", 1, "UnityEngine.AudioClip", clip);
            call(k, src, "set_loop", 1, "System.Boolean", (IntPtr)(&loop));
            // Spatial blend 1 makes the sound fully 3D, heard from the object's position.
            call(k, src, "set_spatialBlend", 1, "System.Single", (IntPtr)(&spatial));
            soundVolume(src, vol);
            call(k, src, "Play", 0, null);
        }
        g_failed = false;
        return src;
    }

    static unsafe void soundVolume(nint src, float vol) {
        if (src != IntPtr.Zero) call(audioSourceClass(), src, "set_volume", 1, "System.Single", (IntPtr)(&vol));
        g_failed = false;
    }

    // A clip played once at a point.
    static unsafe void soundAt(nint clip, Vec3 at, float vol) {
        // PlayClipAtPoint is static, so no instance is passed.
        if (clip != IntPtr.Zero)
            call(audioSourceClass(), IntPtr.Zero, "PlayClipAtPoint", 3, "UnityEngine.AudioClip,UnityEngine.Vector3,System.Single", clip, (IntPtr)(&at), (IntPtr)(&vol));
        g_failed = false;
    }

    // The scream clips: every WAV in screams/ beside the DLL in name order, those whose name starts
    // with f female, the others male; read once.
    static void loadScreams() {
        // A non-null list marks the load as done, even when the folder is missing.
        if (s_screamF != null) return;
        s_screamF = new List<nint>();
        s_screamM = new List<nint>();
        string dir = Path.Combine(g_dir ?? "", "screams");
        if (!Directory.Exists(dir)) return;
        // Ordinal name order gives the same index for the same files on every machine, which the
        // peer's pick index relies on.
        foreach (string f in Directory.GetFiles(dir, "*.wav").OrderBy(x => x, StringComparer.Ordinal)) {
            nint c = clipOf(f);
            // Clips that could not be made are left out of both lists.
            if (c != IntPtr.Zero) (char.ToLowerInvariant(Path.GetFileName(f)[0]) == 'f' ? s_screamF : s_screamM).Add(c);
        }
    }

    // A knocked-over figure screams where it fell: a clip of its gender, another than that gender's
    // last, at most one every 1.5 s, on one of the four scream voices that is free. A co-op replay
    // plays the peer's pick (g_screamForce) and nothing when the peer played none. g_screamPicked
    // is the clip played, -1 for none.
    static void scream(Vec3 at, bool female) {
        g_screamPicked = -1;
        loadScreams();
        List<nint> clips = female ? s_screamF : s_screamM;
        double t = now();
        // Nothing plays with no clips for the gender; in a replay, when the peer's pick is
        // negative; otherwise, within 1.5 s of the last scream.
        if (clips.Count == 0 || (g_coopReplay ? g_screamForce < 0 : t < g_screamNext)) return;
        int last = female ? s_lastF : s_lastM;
        // A replay uses the peer's index modulo the list length; otherwise the pick is random.
        int pick = g_coopReplay ? g_screamForce % clips.Count : (int)(NextRandomFloat(s_screamRnd) * clips.Count) % clips.Count;
        // A repeat of the gender's last clip moves on to the next one, when there are at least
        // two.
        if (!g_coopReplay && pick == last && clips.Count > 1) pick = (pick + 1) % clips.Count;
        // Uses the first voice that is idle or whose object is gone; with all four busy, nothing
        // plays.
        for (int i = 0; i < g_scream.Length; i++) {
            nint go = live(g_scream[i]);
            nint src = go == IntPtr.Zero ? IntPtr.Zero : componentOf(go, audioSourceClass());
            nint busy = src == IntPtr.Zero ? IntPtr.Zero : call(audioSourceClass(), src, "get_isPlaying", 0, null);
            g_failed = false;
            if (busy != IntPtr.Zero && Unbox<bool>(busy)) continue;
            if (go == IntPtr.Zero) {
                freeHandle(ref g_scream[i], false);
                go = newGameObject("evronia-scream");
                g_scream[i] = keep(go);
            }
            place(go, at, new Quat(0f, 0f, 0f, 1f), MakeVec(1f, 1f, 1f));
            // When nothing could play, g_screamPicked stays −1 and no cooldown is started.
            if (soundOn(go, live(clips[pick]), false, 1f) == IntPtr.Zero) return;
            if (female) s_lastF = pick; else s_lastM = pick;
            g_screamPicked = pick;
            g_screamNext = t + 1.5;
            return;
        }
    }

    static List<GlbPart> g_hydrantModel;
    // The hydrant from its model under t, one mesh object a part, centred in x and z, resting on
    // its lowest point and scaled to `height`, as glbOutlet measures it.
    static unsafe void hydrantModel(nint t, List<GlbPart> parts, float height, nint mat) {
        if (s_v3K == IntPtr.Zero) s_v3K = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
        if (s_intK == IntPtr.Zero) s_intK = klassOf("mscorlib.dll", "System", "Int32");
        // Every x, y or z coordinate across all parts; Min and Max throw when there are no
        // vertices.
        float[] Axis(int a) => parts.SelectMany(p => p.pos.Where((_, i) => i % 3 == a)).ToArray();
        float[] xs = Axis(0), ys = Axis(1), zs = Axis(2);
        float cx = (xs.Min() + xs.Max()) / 2f, y0 = ys.Min(), cz = (zs.Min() + zs.Max()) / 2f, scale = height / (ys.Max() - y0);
        bool stay = false;
        foreach (GlbPart p in parts) {
            // Fresh locals each time, so meshObject always makes a new object for every part.
            nint go = IntPtr.Zero, mesh = IntPtr.Zero;
            if (!meshObject("evronia-hydrant-part", mat, true, ref go, ref mesh)) continue;
            var v = new Vec3[p.pos.Length / 3];
            for (int i = 0; i < v.Length; i++) v[i] = MakeVec((p.pos[3 * i] - cx) * scale, (p.pos[3 * i + 1] - y0) * scale, (p.pos[3 * i + 2] - cz) * scale);
            // worldPositionStays false keeps the object's local placement relative to t.
            call(ClassHandles.Transform, goTransform(live(go)), "SetParent", 2, "UnityEngine.Transform,System.Boolean", t, (IntPtr)(&stay));
            call(s_meshK, live(mesh), "set_vertices", 1, "UnityEngine.Vector3[]", il2Array(s_v3K, v));
            call(s_meshK, live(mesh), "set_triangles", 1, "System.Int32[]", il2Array(s_intK, p.idx));
            // Normals and bounds are worked out from the triangles here.
            call(s_meshK, live(mesh), "RecalculateNormals", 0, null);
            call(s_meshK, live(mesh), "RecalculateBounds", 0, null);
            // Only the handles are released; the objects are not destroyed.
            freeHandle(ref go, false);
            freeHandle(ref mesh, false);
        }
        g_failed = false;
    }

    static string uiLang() {
        // Lower-cased so the comparisons below match any case; with no language set, English.
        if (!string.IsNullOrEmpty(g_lang)) return g_lang.ToLowerInvariant();
        return "en";
    }

    static bool langEuro(string l) {
        // Plain pt stays on dollars, in line with cultureOf mapping it to pt-BR; pt-pt matches the
        // list.
        if (l == "pt") return false;
        foreach (string c in new string[] { "de", "fr", "es", "it", "pt-pt", "nl", "fi", "lt" }) {
            // A listed code or any subtag of it, so de and de-at both count.
            if (l == c || l.StartsWith(c + "-")) return true;
        }
        return false;
    }

    static CultureInfo cultureOf(string l) {
        Dictionary<string, string> cultures = new Dictionary<string, string> {
            ["de"] = "de-DE", ["en"] = "en-US", ["tr"] = "tr-TR", ["fr"] = "fr-FR", ["es"] = "es-ES",
            ["it"] = "it-IT", ["pt"] = "pt-BR", ["pt-pt"] = "pt-PT", ["ru"] = "ru-RU", ["pl"] = "pl-PL",
            ["nl"] = "nl-NL", ["ja"] = "ja-JP", ["ko"] = "ko-KR", ["zh"] = "zh-CN", ["cs"] = "cs-CZ",
            ["da"] = "da-DK", ["fi"] = "fi-FI", ["hu"] = "hu-HU", ["lt"] = "lt-LT", ["ro"] = "ro-RO",
        };
        try {
            // Exact tag first, then its first two letters, then en-US; de-at finds nothing, then
            // de gives de-DE.
            string name = cultures.TryGetValue(l, out string full) ? full
                : cultures.TryGetValue(l.Length >= 2 ? l.Substring(0, 2) : "en", out string shortName) ? shortName
                : "en-US";
            return CultureInfo.GetCultureInfo(name);
        } catch {
            return CultureInfo.InvariantCulture;
        }
    }

    static string moneyText(double v, bool cents) {
        string lang = uiLang();
        // Cloned because GetCultureInfo returns a read-only culture whose format cannot be
        // changed.
        NumberFormatInfo nf = (NumberFormatInfo)cultureOf(lang).NumberFormat.Clone();
        bool euro = langEuro(lang);
        nf.CurrencySymbol = euro ? "€" : "$";
        if (!euro) {
            // Pattern 0 puts the symbol right before the number with no space.
            nf.CurrencyPositivePattern = 0;
        } else if (lang.StartsWith("de") || lang.StartsWith("fr") || lang.StartsWith("es") || lang.StartsWith("it")
                   || lang.StartsWith("fi") || lang.StartsWith("lt") || lang == "pt-pt") {
            // Pattern 3 puts it after the number, separated by a space; other euro languages keep
            // their culture's pattern.
            nf.CurrencyPositivePattern = 3;
        }
        nf.CurrencyDecimalDigits = cents ? 2 : 0;
        // The magnitude is formatted and a minus sign (U+2212) put in front: −1234.5 with cents in
        // de gives "−1.234,50 €".
        string s = Math.Abs(v).ToString("C", nf);
        return v < 0d ? "−" + s : s;
    }

    static string clockText(int h, int m) {
        string lang = uiLang();
        // Zero-padded 12-hour time: h = 0 gives 12 AM, 13:30 gives 01:30 PM.
        if (lang.StartsWith("en")) return $"{(h + 11) % 12 + 1:00}:{m:00} {(h < 12 ? "AM" : "PM")}";
        if (lang.StartsWith("de")) return $"{h:00}:{m:00} Uhr";
        return $"{h:00}:{m:00}";
    }

    // The ints of a List<int> or int[] field of a game class's object; empty when it cannot be read.
    static int[] listInts(string cls, string field) {
        IntPtr k = gameClass(cls), o = instanceOf(k);
        IntPtr list = fieldValue(o, k, field, IntPtr.Zero);
        // An unreadable field gives an empty array instead of null.
        if (list == IntPtr.Zero) return Array.Empty<int>();
        IntPtr lk = Il2CppNative.il2cpp_object_get_class(list);
        // A plain int array is read straight from the field.
        if (className(lk).EndsWith("[]")) return intArrayField(o, k, field);
        // A List<int> keeps its values in the first _size slots of its _items array.
        int[] items = intArrayField(list, lk, "_items");
        // The slice is a copy, clamped to the array's length in case _size reads larger.
        return items[..Math.Min(items.Length, fieldValue(list, lk, "_size", 0))];
    }

    // Head count and total wage of the hired staff, refreshed every 2 s.
    static void staffNow() {
        // Between refreshes the previous count and cost stay as they were.
        if (now() < g_staffNext) return;
        g_staffNext = now() + 2d;
        (string field, string role)[] kinds = {
            ("m_CashiersData", "Cashier"), ("m_RestockersData", "Restocker"),
            ("m_SecurityGuardsData", "SecurityGuard"), ("m_CustomerHelpersData", "CustomerHelper"),
            ("m_JanitorsData", "Janitor"), ("m_BakersData", "Baker"),
            ("m_IceCreamHelpersData", "IceCreamHelper"), ("m_CouriersData", "Courier"),
        };
        int count = 0;
        float cost = 0f;
        foreach (var (field, role) in kinds) {
            foreach (int id in listInts("EmployeeManager", field)) {
                count++;
                // A wage that cannot be read counts as 0, while the person is still counted.
                cost += getFloat(new string[] { "EmployeeManager", "Wage", role, id.ToString(), "0" }, 0f);
                g_failed = false;
            }
        }
        g_staffCount = count;
        g_staffCost = cost;
    }

    static void roundRect(CanvasGraphics ctx, double x, double y, double w, double h, double rr, int argb) {
        using (GraphicsPath path = new GraphicsPath()) {
            float fx = (float)x, fy = (float)y, fw = (float)w, fh = (float)h;
            // d is the corner diameter; the arcs run clockwise from the top-left, and the radius
            // is used as given.
            float d = (float)(2d * rr);
            path.AddArc(fx, fy, d, d, 180f, 90f);
            path.AddArc(fx + fw - d, fy, d, d, 270f, 90f);
            path.AddArc(fx + fw - d, fy + fh - d, d, d, 0f, 90f);
            path.AddArc(fx, fy + fh - d, d, d, 90f, 90f);
            path.CloseFigure();
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(argb)))
                ctx.g.FillPath(brush, path);
        }
    }

    static void hudBar(CanvasGraphics ctx, double x0, double x1, double cy, double frac) {
        // The colour is packed as RGBA; hudBarC reads the top three bytes.
        hudBarC(ctx, x0, x1, cy, frac, 0x22C55EFFu);
    }

    static void hudBarC(CanvasGraphics ctx, double x0, double x1, double cy, double frac, uint fill) {
        // Bars narrower than 24 px are not drawn at all.
        if (x1 - x0 < 24d) return;
        roundRect(ctx, x0, cy - 8d, x1 - x0, 16d, 8d, ColorToArgb(42 / 255d, 42 / 255d, 42 / 255d, 1d));
        double filled = (x1 - x0) * Math.Clamp(frac, 0d, 1d);
        // An empty fill is skipped; any other fill is at least 16 px wide so its rounded ends
        // still show. 200 px at 0.05 gives 10, drawn as 16.
        if (filled <= 0.5) return;
        roundRect(ctx, x0, cy - 8d, Math.Max(filled, 16d), 16d, 8d,
            ColorToArgb((fill >> 24 & 255u) / 255d, (fill >> 16 & 255u) / 255d, (fill >> 8 & 255u) / 255d, 1d));
    }

    static void hudCard(CanvasGraphics ctx, double x, double y, double w, double h, string label,
                        (string text, double size, double r, double g, double b)[] segs) {
        roundRect(ctx, x, y, w, h, 18d, ColorToArgb(0.04, 0.04, 0.04, 1d));
        cgText(ctx, label, 22d, 0.62, 0.64, 0.67, x + 28d, y + h - 42d, w - 56d, 0);
        double total = 0d;
        foreach (var seg in segs) total += textWidth(seg.text, kFont, true, seg.size);
        // One shared factor shrinks every segment so the row fits inside 28 px of padding each
        // side, and never enlarges it; a total of 400 in a 356 card gives 0.75.
        double fit = Math.Min(1d, (w - 56d) / Math.Max(1d, total));
        double cx = x + 28d;
        foreach (var seg in segs) {
            // Empty segments are skipped; they added nothing to the total anyway.
            if (string.IsNullOrEmpty(seg.text)) continue;
            cgText(ctx, seg.text, seg.size * fit, seg.r, seg.g, seg.b, cx, y + 22d, 9999d, 0);
            cx += textWidth(seg.text, kFont, true, seg.size * fit);
        }
    }

    static (float, float, float, float) rtCorners(nint t) {
        LayoutRect r = rtRect(t);
        Vec3 lo = tPoint(t, new Vec3(r.x, r.y, 0f));
        Vec3 hi = tPoint(t, new Vec3(r.x + r.w, r.y + r.h, 0f));
        // The rect's two corners go through tPoint, and only their x and y are kept.
        return (lo.x, lo.y, hi.x, hi.y);
    }

    static bool IsGerman() {
        return uiLang().StartsWith("de");
    }

    static string Localize(string de, string en) {
        return IsGerman() ? de : en;
    }

    static double ldWidth(string s, bool bold, double size) {
        return string.IsNullOrEmpty(s) ? 0d : textWidth(s, kFont, bold, size);
    }

    // align: 0 left, 1 centred, else right; shrinks to maxW when that is set.
    static void ldText(CanvasGraphics ctx, string s, bool bold, double size, uint rgba, double x, double y, int align, double maxW) {
        if (string.IsNullOrEmpty(s) || size < 1d) return;
        double w = ldWidth(s, bold, size);
        // A maxW of zero or less means no limit; otherwise the text only ever shrinks.
        double fit = maxW > 0d ? Math.Min(1d, maxW / Math.Max(w, 1d)) : 1d;
        double left;
        switch (align) {
            case 0: left = x; break;
            // Alignment uses the shrunk width, so centred and right-aligned text stays anchored at
            // x.
            case 1: left = x - w * fit / 2d; break;
            default: left = x - w * fit; break;
        }
        TextImg img = textImg(s, kFont, bold, size * fit, 2);
        if (img == null) return;
        // RGBA is rearranged to ARGB by moving the low byte to the top: 0xFF000080 becomes
        // 0x80FF0000.
        using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((int)((rgba & 255) << 24 | rgba >> 8))))
            paintText(ctx.g, new TextShape { img = img, posX = left, posY = y }, brush, 0d);
    }

    static List<string> ldWrap(string s, bool bold, double size, double maxW) {
        List<string> lines = new List<string>();
        // A null string gives no lines; every '\n' starts a new paragraph, and empty paragraphs
        // add no line.
        foreach (string para in (s ?? "").Split('\n')) {
            string line = "";
            foreach (string word in para.Split(' ')) {
                // Runs of spaces create empty words, which are skipped.
                if (word.Length == 0) continue;
                string tryLine = line.Length > 0 ? line + " " + word : word;
                // A word always goes on a line even when it alone is wider than maxW, so a long
                // word is never split.
                if (line.Length > 0 && ldWidth(tryLine, bold, size) > maxW) {
                    lines.Add(line);
                    line = word;
                } else {
                    line = tryLine;
                }
            }
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    static System.Drawing.Color rgbaColor(uint c) {
        // The same RGBA layout as ldText's colour, taken apart into separate channels.
        return System.Drawing.Color.FromArgb((int)(c & 255), (int)((c >> 24) & 255), (int)((c >> 16) & 255), (int)((c >> 8) & 255));
    }

    static GraphicsPath roundPath(double x, double y, double w, double h, double r) {
        GraphicsPath p = new GraphicsPath();
        float fx = (float)x, fy = (float)y, fw = (float)w, fh = (float)h;
        // The radius is clamped between 0.5 and half the shorter side; 40 by 20 with r 30 gives r
        // 10, d 20. The caller owns and disposes the returned path.
        float d = (float)(2 * Math.Max(0.5, Math.Min(r, Math.Min(w, h) / 2)));
        p.AddArc(fx, fy, d, d, 180, 90); p.AddArc(fx + fw - d, fy, d, d, 270, 90);
        p.AddArc(fx + fw - d, fy + fh - d, d, d, 0, 90); p.AddArc(fx, fy + fh - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }
}
