using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelleLix;

public static partial class GameBridge
{
    // A fire at a spot. With the maximum already burning, the existing fires
    // flare up instead of a new one starting.
    static void spawnFire(Vec3 at, float strength)
    {
        // Each flare adds 0.3 and is capped at 1. For example, 0.45 goes to 0.75, then to 1.
        if (g_fires.Count >= kMaxFires)
        {
            foreach (var old in g_fires)
                old.intensity = Math.Min(1f, old.intensity + 0.3f);
            return;
        }
        // The id joins a running serial with the low 20 bits of the tick count in hex. The serial
        // alone keeps ids unique within a run, and the id needs no JSON escaping.
        var f = new FireSpot { id = $"{++g_fireSerial}-{Environment.TickCount & 0xFFFFF:x}", pos = at, intensity = strength,
            born = now(), nextBurn = now() + 4.0 };
        g_fires.Add(f);
        ld_log($"fire {f.id} at ({fixed2(at.x)}, {fixed2(at.y)}, {fixed2(at.z)})");
        startFireTick();
    }
    static bool fireAction()
    {
        // Effects-only mode: nothing is lit.
        if (g_fxOnly) return true;
        originView(out var eye, out var fw);
        // A NaN eye means there is no view, and false reports that nothing was lit.
        if (float.IsNaN(eye.x)) return false;
        // Most starts try a free floor spot first; the rest go next to a
        // product display.
        if (Random.Shared.NextDouble() < 0.6)
        {
            bool viewKnown = storeFrame(out var vf);
            var viewFloor = viewKnown ? framePoint(vf, 4f, 0f, 0f) : eye;
            var checkouts = objectsOf("Checkout");
            // A Checkout object, when there is one, replaces the view base for the sight test
            // below.
            if (checkouts.Count > 0) viewFloor = posOf(checkouts[0]);
            g_failed = false;
            float fireFloorY = viewKnown ? vf.floorY : floorUnder(eye, eye.y);
            // After 60 failed tries, the fire falls through to the display placement below.
            for (int tries = 0; tries < 60; tries++)
            {
                float ang = (float)(Random.Shared.NextDouble() * Math.PI * 2);
                float dist = 2f + NextRandomFloat(Random.Shared) * 10f;
                // Without the store frame, the candidates lie on a ring around the eye, from 2 m
                // to 12 m out.
                var cand = viewKnown ? framePoint(vf, 0.8f + NextRandomFloat(Random.Shared) * 15f, (NextRandomFloat(Random.Shared) - 0.5f) * 20f, 1.6f)
                    : MakeVec(eye.x + MathF.Cos(ang) * dist, eye.y, eye.z + MathF.Sin(ang) * dist);
                // The ray goes 3 m down from the candidate, and a miss rejects the spot.
                if (!rayHit(cand, MakeVec(0, -1, 0), 3f, out var ground)) continue;
                // The floor found must be within 0.3 m of the reference floor, so spots on another
                // level are skipped.
                if (MathF.Abs(ground.y - fireFloorY) > 0.3f) continue;
                // Only floors with a ceiling within 5 m: inside the building.
                if (!rayHit(MakeVec(ground.x, ground.y + 0.2f, ground.z), MakeVec(0f, 1f, 0f), 5f, out _)) continue;
                if (FlatDistance(ground, eye) < 2f) continue; // standing on it
                // Nothing blocking between the view base and the floor spot.
                if (lineBlocked(MakeVec(viewFloor.x, ground.y + 2.4f, viewFloor.z), MakeVec(ground.x, ground.y + 2.4f, ground.z))) continue;
                // The box centred 1 m above the spot must overlap nothing.
                if (overlapCount(MakeVec(ground.x, ground.y + 1, ground.z), MakeVec(0.6f, 0.6f, 0.6f), new Quat(0, 0, 0, 1)) != 0) continue;
                {
                    // No fire boxed in where the blaze itself would stand.
                    var fc = MakeVec(ground.x, ground.y + 0.5f, ground.z);
                    if (overlapCount(fc, MakeVec(0.45f, 0.4f, 0.45f), new Quat(0, 0, 0, 1)) != 0) continue;
                    float toPlayer = FlatDistance(ground, eye);
                    // The spot must have no existing fire within 1.5 m on the flat.
                    if (!g_fires.Any(f => FlatDistance(f.pos, ground) < 1.5f))
                    {
                        g_failed = false;
                        spawnFire(MakeVec(ground.x, ground.y + 0.02f, ground.z), 0.45f);
                        ld_log($"fire: on the floor ({toPlayer:0.0} m from the player)");
                        return true;
                    }
                }
            }
            g_failed = false;
        }
        // Next to a product display near the player, away from other fires.
        var spots = displays().Select(x => x.p).Where(p => FlatDistance(p, eye) < 14f && MathF.Abs(p.y - eye.y) < 3f
            && !g_fires.Any(f => FlatDistance(f.pos, p) < 1.5f)).ToList();
        if (spots.Count > 0)
        {
            // In front of the player when anything is ahead, otherwise any.
            var ahead = spots.Where(p => (p.x - eye.x) * fw.x + (p.z - eye.z) * fw.z > 0.5f).ToList();
            var at = (ahead.Count > 0 ? ahead : spots)[rnd(ahead.Count > 0 ? ahead.Count : spots.Count)];
            var foot = MakeVec(at.x, floorUnder(MakeVec(at.x, eye.y, at.z), eye.y) + 0.02f, at.z);
            spawnFire(foot, 0.45f);
        }
        else
        {
            // With no display in range, the fire goes 2.5 m ahead of the player on the floor
            // below.
            var foot = MakeVec(eye.x + fw.x * 2.5f, floorUnder(MakeVec(eye.x + fw.x * 2.5f, eye.y, eye.z + fw.z * 2.5f), eye.y) + 0.02f,
                eye.z + fw.z * 2.5f);
            spawnFire(foot, 0.45f);
        }
        return true;
    }
    static void fireOut(FireSpot f, bool quiet)
    {
        // The visual is always removed. Quiet only skips the smoke.
        removeFireVisual(f);
        // A put-out fire leaves smoke rising from where it burned.
        if (quiet) return;
        var s = new Random();
        for (int j = 0; j < 10; j++)
        {
            // The 10 puffs start at random delays of up to 4 seconds, within ±0.4 m of the fire.
            double d = s.NextDouble() * 4;
            var at = MakeVec(f.pos.x + (float)(s.NextDouble() - .5) * .8f, f.pos.y + .1f,
                f.pos.z + (float)(s.NextDouble() - .5) * .8f);
            float sz = .35f + NextRandomFloat(s) * .45f;
            s.NextDouble();
            float life = 2.6f + NextRandomFloat(s) * 1.5f;
            // Each puff restarts the tick, so the smoke animates even if the tick stopped
            // meanwhile.
            after(d, () => { fxSmoke(at, false, sz, life); startFireTick(); });
        }
        startFireTick();
    }
    // A fire's own objects go: its root with the light, its sound and any
    // flame quads.
    static void removeFireVisual(FireSpot f)
    {
        foreach (var fl in f.flames) dropHandle(ref fl.gameObject);
        f.flames.Clear();
        dropHandle(ref f.snd);
        dropHandle(ref f.light);
        dropHandle(ref f.root);
        g_failed = false;
    }
    // Every product display with its position; the scan is reused for 20
    // seconds.
    static List<(long obj, Vec3 p)> displays()
    {
        // Positions can be up to 20 seconds old between rescans.
        if (now() - g_displaysAt < 20) return g_displays;
        g_displaysAt = now();
        g_displays = objectsOf("Display").Select(d => (obj: (long)instanceId(d), p: posOf(d))).ToList();
        g_failed = false;
        return g_displays;
    }
    // A product on a shelf near a point breaks: the nearest slot (on the flat) that holds one
    // gives it up, and it is destroyed. False when no stocked slot lies within the radius.
    static bool breakProductNear(Vec3 p, float radius)
    {
        var slotK = gameClass("DisplaySlot");
        IntPtr best = IntPtr.Zero; float bestD = radius;
        foreach (var s in objectsOf("DisplaySlot"))
        {
            var has = call(slotK, s, "get_HasProduct", 0, null);
            if (has == IntPtr.Zero || !Unbox<bool>(has)) continue;
            float d = FlatDistance(posOf(s), p);
            if (d < bestD) { bestD = d; best = s; }
        }
        var product = best != IntPtr.Zero ? call(slotK, best, "TakeProductFromDisplay", 0, null) : IntPtr.Zero;
        if (product != IntPtr.Zero) unityDestroy(call(ClassHandles.Component, product, "get_gameObject", 0, null));
        g_failed = false;
        return product != IntPtr.Zero;
    }
    // A point put down on the floor below it when there is one close under it.
    static Vec3 groundAt(Vec3 p)
    {
        // Near the player, the point is kept as it is.
        if (FlatDistance(p, g_playerAt) < 0.6f) return p; // the player stands on the walking plane right here
        // The ray starts 0.7 m above and reaches 0.9 m below. A hit is used only within 0.6 m of
        // the point's height, and is then lifted 3.5 cm.
        if (rayHit(MakeVec(p.x, p.y + 0.7f, p.z), MakeVec(0, -1, 0), 1.6f, out var g) && MathF.Abs(g.y - p.y) < 0.6f)
            return MakeVec(p.x, g.y + 0.035f, p.z);
        return p;
    }
    static Vec3 lifted(Vec3 p) => MakeVec(p.x, p.y + 0.3f, p.z);
    static Vec3 lerp(Vec3 a, Vec3 b, float k) => MakeVec(a.x + (b.x - a.x) * k, a.y + (b.y - a.y) * k, a.z + (b.z - a.z) * k);
    static Vec3 cross(Vec3 a, Vec3 b) => MakeVec(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    static float dot(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    // The hose's length along its points and on to the end.
    static float hoseLength(HoseState h, Vec3 end)
    {
        float L = 0;
        for (int i = 1; i < h.pts.Count; i++) L += VecLength(SubtractVec(h.pts[i], h.pts[i - 1]));
        // With no points, the length is 0 and end is ignored.
        if (h.pts.Count > 0) L += VecLength(SubtractVec(end, h.pts[^1]));
        return L;
    }
    // The hose keeps to the floor: outlet first; a point is dropped when the
    // one before it sees the player's feet, and the player's previous feet
    // become a corner when the last point no longer sees them.
    static void hoseFollow(Vec3 feet)
    {
        var h = g_hose;
        // The first call seeds the hose at the outlet, and the current feet become the previous
        // feet.
        if (h.pts.Count == 0) { h.pts.Add(g_hydrantOutlet); g_prevFeet = feet; }
        // Two seen points end the straight: the middle one cannot be a corner.
        while (h.pts.Count >= 2 && sees(h.pts[^2], feet)) h.pts.RemoveAt(h.pts.Count - 1);
        if (!sees(h.pts[^1], feet))
        {
            // A corner only ever goes where the player stood.
            if (FlatDistance(g_prevFeet, h.pts[^1]) > 0.05f && h.pts.Count < 60) h.pts.Add(g_prevFeet);
        }
        g_prevFeet = feet;
    }
    // Sight is checked at carrying height and just above the floor, from the
    // point to halfway towards the feet.
    static bool sees(Vec3 from, Vec3 feet)
    {
        var dir = MakeVec(from.x - feet.x, 0, from.z - feet.z);
        float d = VecLength(dir);
        // Within 0.6 m on the flat, the point always counts as seen and no ray is cast.
        if (d < 0.6f) return true;
        // mid lies 0.5 m from the feet towards the point, at the feet's height, because dir is
        // scaled to length 0.5. For example, a point 4 m away is checked up to a spot 3.5 m from
        // it.
        var mid = AddVec(feet, ScaleVec(dir, 0.5f / d));
        // Both sight lines must be clear: one 0.3 m above the floor, one 5 cm above it.
        if (lineBlocked(lifted(from), lifted(mid))) return false;
        return !lineBlocked(MakeVec(from.x, from.y + .05f, from.z), MakeVec(mid.x, mid.y + .05f, mid.z));
    }
    // The water from the nozzle with gravity, up to where it hits something.
    static List<Vec3> jetArc(Vec3 from, Vec3 dir, out Vec3 hit, out bool ok)
    {
        var pts = new List<Vec3> { from };
        // The aim is tipped up by 0.08 before normalizing, and the launch speed is 12.
        var v = ScaleVec(NormalizeVec(AddVec(dir, MakeVec(0f, 0.08f, 0f))), 12f);
        var p = from;
        hit = from; ok = false;
        for (int s = 0; s < 18; s++)
        {
            var q = AddVec(p, ScaleVec(v, 0.06f));
            // Each step lowers the vertical speed by 9.8 × 0.06 = 0.588.
            v = AddVec(v, MakeVec(0f, -9.8f * 0.06f, 0f));
            // The extra 2 cm lets a surface right at the end of a step still count as a hit.
            if (rayHit(p, NormalizeVec(SubtractVec(q, p)), VecLength(SubtractVec(q, p)) + 0.02f, out var hp))
            {
                // The hit point takes the place of the step's end, so the arc ends on the surface.
                pts.Add(hp); hit = hp; ok = true;
                return pts;
            }
            pts.Add(q); p = q;
        }
        // After 18 steps with no hit, ok stays false and hit is the last point of the arc.
        hit = p;
        return pts;
    }
    // Each fire the jet covers quiets down, and a product in front of it
    // soaks up: past the fill it breaks.
    static void applyWater(HoseState h, double dt)
    {
        if (!h.spray) return;
        // The arc starts 0.3 m out along the aim from the hand.
        var jet = jetArc(AddVec(h.hand, ScaleVec(NormalizeVec(h.dir), 0.3f)), h.dir, out var hit, out var ok);
        foreach (var f in g_fires)
        {
            // The reach grows with the fire. At intensity 0.45, r = 0.7 + 0.405 = 1.105 m.
            float r = 0.7f + 0.9f * f.intensity;
            // A landing counts when it is within r on the flat and less than 2.8 m above the fire.
            bool direct = ok && FlatDistance(hit, f.pos) < r && hit.y - f.pos.y < 2.8f;
            if (!direct)
                foreach (var p in jet)
                    if (FlatDistance(p, f.pos) < r * 0.8f && p.y - f.pos.y < 2.2f && p.y >= f.pos.y - 0.2f) { direct = true; break; }
            if (!direct) continue;
            // Intensity is clamped at 0 and never goes negative.
            f.intensity = Math.Max(0, f.intensity - kPutOutRate * (float)dt);
            f.sprayed = true;
            // The water hisses on the fire, spaced by nextHiss.
            if (now() >= f.nextHiss) { f.nextHiss = now() + 0.8; loadSounds(); soundAt(live(g_sndHiss), f.pos, 0.8f); }
            f.fullSince = -1;
        }
        // The display nearest to where the jet lands takes on water; a full
        // soak breaks a product there.
        if (ok)
        {
            // Only displays within 1.6 m on the flat and 3 m in height qualify. The nearest one
            // wins, and 0 means none did.
            long wetObj = 0; float wetD = 1.6f;
            var wetPos = default(Vec3);
            foreach (var (obj, p) in displays())
            {
                float dd = FlatDistance(p, hit);
                if (dd < wetD && MathF.Abs(p.y - hit.y) < 3f) { wetD = dd; wetObj = obj; wetPos = p; }
            }
            if (wetObj != 0)
            {
                // A display not yet in the map starts from 0 litres.
                g_wet.TryGetValue(wetObj, out float litres);
                // Water goes in at 9 litres a second of spray.
                litres += kFlowLps * (float)dt;
                // The litres keep building when no product breaks, until the cap below.
                if (litres >= kWetLitresPerItem && breakProductNear(wetPos, 1.2f))
                {
                    // Only one item's worth is used up per break, so any excess carries over.
                    litres -= kWetLitresPerItem;
                    ld_log("water: a soaked product broke");
                }
                g_wet[wetObj] = Math.Min(litres, 90f);
            }
        }
        // The charge builds up for every second of spray, whether or not the jet hits anything.
        g_chargeAcc += kFlowLps * dt; // roughly what the game charges per second
    }
    // ---- fires: shared through the room's custom properties -------------
    // The host's fire list stands in the room, so the other player sees it
    // and putting it out puts it out for both.
    const string kLdFire = "ldfire"; // the host's fire list, one entry per fire, JSON
    // ---- hose: the same kind of channel (property "ldhose") ------------
    static string FormatTwoDecimals(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture keeps the decimal point a '.', so the numbers stay valid JSON.
    /// </summary>
    static string vjson(Vec3 p) => $"[{FormatTwoDecimals(p.x)},{FormatTwoDecimals(p.y)},{FormatTwoDecimals(p.z)}]";
    /// <summary>
    /// Anything other than a three-element array reads as the default vector.
    /// </summary>
    static Vec3 vread(JsonElement a) => a.ValueKind == JsonValueKind.Array && a.GetArrayLength() == 3
        ? MakeVec(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle()) : default;
    static void publishFires()
    {
        var sb = new System.Text.StringBuilder("[");
        foreach (var f in g_fires)
            sb.Append(sb.Length > 1 ? "," : "")
              .Append($"{{\"id\":\"{f.id}\",\"p\":{vjson(f.pos)},\"i\":{FormatTwoDecimals(f.intensity)}}}");
        sb.Append(']');
        var json = sb.ToString();
        // An unchanged list is not sent again.
        if (json == g_firePubJson) return;
        g_firePubJson = json;
        coopSetJson(true, kLdFire, json);
        g_failed = false;
    }
    static void readFires()
    {
        var room = photonCall(photonK(), IntPtr.Zero, "get_CurrentRoom", 0, null, Array.Empty<IntPtr>());
        var json = coopGetString(room, kLdFire);
        g_failed = false;
        // With no property in the room, the local fires stay as they are.
        if (json == null) return;
        var seen = new HashSet<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                string id = JsonString(el, "id");
                // An entry without an id is skipped and not marked as seen, so a local fire with
                // that id would be removed.
                if (id == null) continue;
                seen.Add(id);
                // An entry's own intensity travels with it; entries without
                // the field count as put out.
                float intensity = el.TryGetProperty("i", out var ie) ? ie.GetSingle() : 0f;
                var f = g_fires.Find(x => x.id == id);
                // An entry with no "p" throws, and the catch ends the whole read.
                if (f == null) { f = new FireSpot { id = id, pos = vread(el.GetProperty("p")), intensity = intensity, born = now() };
                    g_fires.Add(f); startFireTick(); }
                else f.intensity = intensity; // the fresh entry wins - the fire was changed elsewhere
            }
        }
        catch { return; }
        // The loop runs backwards so RemoveAt does not skip the next fire. A fire missing from the
        // host's list goes out with smoke.
        for (int i = g_fires.Count - 1; i >= 0; i--)
            if (!seen.Contains(g_fires[i].id)) { fireOut(g_fires[i], false); g_fires.RemoveAt(i); }
    }
    static void publishHose()
    {
        var h = g_hose;
        string json = h.attached
            ? $"{{\"a\":true,\"s\":{(h.spray ? "true" : "false")},\"l\":{(h.dropped ? "true" : "false")},\"h\":{vjson(h.hand)},\"d\":{vjson(h.dir)},\"f\":{vjson(h.feet)},\"p\":[{string.Join(",", h.pts.Select(vjson))}]}}"
            : "{\"a\":false}";
        if (json == g_hosePubJson) return;
        g_hosePubJson = json;
        coopSetJson(false, "ldhose", json);
        g_failed = false;
    }
    // ---- the charge -------------------------------------------------
    // MoneyManager.MoneyTransition(-amount, NONE, true) charges the player
    // like a purchase. Money is checked before and after; when the game
    // stopped short, the money is set to the expected amount.
    static void waterCharge(double amount)
    {
        var before = moneyNow(out var had);
        // The amount goes in as a negative invariant-culture string, such as "-1.50".
        gameCall("MoneyManager", "MoneyTransition", "-" + amount.ToString("0.00", CultureInfo.InvariantCulture), "NONE", "true");
        g_failed = false;
        var after = moneyNow(out var has);
        // For example, if before is 100.00 and amount is 1.50, want is 98.50. If the game stopped
        // at 99.00, the money is set to 98.50.
        float want = before - (float)amount;
        // The fix-up only runs when the first read succeeded, and it allows a tolerance of 2
        // cents.
        if (had && MathF.Abs(after - want) > 0.02f)
        {
            gameCall("MoneyManager", "set_Money", want.ToString("0.00", CultureInfo.InvariantCulture));
            g_failed = false;
            ld_log($"water: the game stopped at {after:0.00}, money set to {want:0.00} (water debts)");
        }
    }
    // The player's money as MoneyManager holds it; ok is false when it could not be read.
    static float moneyNow(out bool ok)
    {
        var m = LookupFirst("MoneyManager", "get_Money");
        g_failed = false;
        ok = m != IntPtr.Zero;
        return ok ? Unbox<float>(m) : 0f;
    }
    static string money2(double v) => moneyText(v, true);
    // One timer: fireTickOn is true while a tick is scheduled.
    static void startFireTick()
    {
        if (g_fireTickOn) return;
        g_fireTickOn = true;
        after(0, fireTick);
    }
    // Runs the tick body and logs its average and worst time every five
    // seconds while anything fire-related is active.
    public static void fireTick()
    {
        long t0 = Stopwatch.GetTimestamp();
        fireTickBody();
        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        // Timing is only gathered while something fire-related is active.
        if (g_fires.Count > 0 || g_hose.attached || g_fxAN > 0 || g_fxSN > 0)
        {
            s_tickSum += ms; s_tickWorst = Math.Max(s_tickWorst, ms); s_tickN++;
            if (now() - s_tickSince > 5)
            {
                // Math.Max keeps the average defined when no tick was counted.
                ld_log($"fire tick: {s_tickSum / Math.Max(1, s_tickN):0.00} ms on average, {s_tickWorst:0.00} ms at most ({s_tickN} ticks; {g_fxAN} flame, {g_fxSN} smoke/water particles)");
                s_tickSum = s_tickWorst = 0; s_tickN = 0; s_tickSince = now();
            }
        }
    }
    // One frame of everything fire-related: the hydrant and the hose on their
    // keys, the water and what it hits, the fires growing, burning and
    // spreading, the particles, the knocked-over customers, the room
    // properties in co-op and the HUD. The next frame is asked for while
    // anything is left.
    static unsafe void fireTickBody()
    {
        double t = now();
        // The first frame counts as 16 ms; a stall counts as at most 0.1 s.
        double dt = g_fireLast > 0 ? Math.Clamp(t - g_fireLast, 0, 0.1) : 0.016;
        float fdt = (float)dt;
        g_fireLast = t;
        // Out of the store scene everything goes.
        if (!g_ready)
        {
            fireReset();
            dropHandle(ref g_hydrant);
            g_fireTickOn = false; g_fireLast = 0;
            return;
        }
        bool view = originView(out var eye, out var fw);
        if (view) g_camPos = eye;
        g_playerAt = playerPos();
        g_failed = false;
        var h = g_hose;

        // The hydrant stands in front of the store while fires burn or the hose is out. A failed
        // search is tried again after 5 s.
        if ((g_fires.Count > 0 || h.attached) && live(g_hydrant) == IntPtr.Zero && t >= g_hydrantNextTry)
        {
            g_hydrantNextTry = t + 5;
            if (hydrantSpot(out var at, out var hf))
            {
                var root = effectRoot("evronia-hydrant", at);
                if (root != IntPtr.Zero)
                {
                    g_hydrant = keep(root); g_hydrantPos = at; g_hydrantFwd = hf;
                    // Upright around its own axis, facing the street; the outlet points along
                    // g_hydrantOutDir in its own space.
                    turn(root, 0f, MathF.Atan2(hf.x, hf.z) * 180f / MathF.PI, 0f);
                    var tr = goTransform(root);
                    float w = g_hydrantSize.x, ht = g_hydrantSize.y;
                    var red = metalMaterial(new Color(0.72f, 0.07f, 0.05f, 1f), 0.4f, 0.55f, IntPtr.Zero);
                    // The model beside the DLL, read once, and its outlet; built from primitives
                    // without it.
                    if (!g_hydrantTried) { g_hydrantTried = true; g_hydrantModel = readGlb(hydrantModelPath()); }
                    if (g_hydrantModel != null && glbOutlet(g_hydrantModel, ht, out var tip, out _))
                    {
                        hydrantModel(tr, g_hydrantModel, ht, red);
                        invisibleWall(tr, MakeVec(0f, ht * 0.42f, 0f), MakeVec(w * 0.8f, ht * 0.84f, w * 0.8f));
                        g_hydrantOutDir = NormalizeVec(MakeVec(tip.x, 0f, tip.z));
                    }
                    else
                    {
                        primitive(2, tr, MakeVec(0f, 0.04f, 0f), MakeVec(w * 1.15f, 0.04f, w * 1.15f), red, false);
                        primitive(2, tr, MakeVec(0f, ht * 0.42f, 0f), MakeVec(w * 0.8f, ht * 0.42f, w * 0.8f), red, true);
                        primitive(0, tr, MakeVec(0f, ht * 0.84f, 0f), MakeVec(w * 0.86f, w * 0.6f, w * 0.86f), red, false);
                        primitive(2, tr, MakeVec(0f, ht * 0.97f, 0f), MakeVec(w * 0.25f, ht * 0.04f, w * 0.25f), red, false);
                        var stub = ScaleVec(g_hydrantOutDir, w * 0.45f);
                        turn(primitive(2, tr, MakeVec(stub.x, ht * 0.6f, stub.z), MakeVec(w * 0.36f, w * 0.2f, w * 0.36f), red, false), 90f, 0f, 0f);
                        tip = AddVec(ScaleVec(g_hydrantOutDir, w * 0.65f), MakeVec(0f, ht * 0.6f, 0f));
                    }
                    // A ring on the ground around it to find it by.
                    freeHandle(ref g_hydrantOutline, false);
                    g_hydrantOutline = keep(primitive(2, tr, MakeVec(0f, 0.01f, 0f), MakeVec(w * 2.4f, 0.004f, w * 2.4f), Glow(0.55f, 0.8f, 1f), false));
                    // The hose couples at the end of the outlet.
                    var od = AddVec(ScaleVec(hf, g_hydrantOutDir.z), ScaleVec(rightOf(hf), g_hydrantOutDir.x));
                    g_hydrantOutlet = AddVec(at, AddVec(ScaleVec(od, FlatDistance(tip, default)), MakeVec(0f, tip.y, 0f)));
                    ld_log("hydrant: set up");
                }
                g_failed = false;
            }
        }
        if (g_fires.Count == 0 && !h.attached && g_hydrant != IntPtr.Zero) { dropHandle(ref g_hydrant); g_hydrantNextTry = 0; }

        // Keys count only while the game's window has the focus (the key state is Windows'): F
        // takes the hose at the hydrant and hangs it back, R puts it down and picks it up again,
        // the left mouse button sprays.
        bool focus = false;
        if (OperatingSystem.IsWindows())
        {
            var win = GetForegroundWindow();
            focus = win != IntPtr.Zero && GetWindowThreadProcessId(win, out uint pid) != 0 && pid == (uint)Environment.ProcessId;
        }
        bool kF = focus && (GetAsyncKeyState(0x46) & 0x8000) != 0;
        bool kR = focus && (GetAsyncKeyState(0x52) & 0x8000) != 0;
        bool kM = focus && (GetAsyncKeyState(0x01) & 0x8000) != 0;
        bool nearHydrant = live(g_hydrant) != IntPtr.Zero && FlatDistance(g_playerAt, g_hydrantPos) < 2.2f;
        if (kF && !s_fWas && nearHydrant)
        {
            h.attached = !h.attached;
            h.spray = h.dropped = false;
            h.pts.Clear();
            if (!h.attached) dropHoseView(0);
            ld_log(h.attached ? "hose: taken" : "hose: back on the hydrant");
        }
        if (kR && !s_rWas && h.attached)
        {
            // Picking it up again needs the nozzle within 2 m.
            if (!h.dropped) h.dropped = true;
            else if (g_hoseViews.TryGetValue(0, out var hv) && FlatDistance(g_playerAt, hv.nozzleAt) < 2f) h.dropped = false;
        }
        s_fWas = kF; s_rWas = kR; s_mWas = kM;
        h.spray = h.attached && !h.dropped && kM;
        stopGameInput(h.attached && !h.dropped);
        showGo(live(g_hydrantOutline), nearHydrant && !h.attached);
        // The water loop at the nozzle while the hose sprays, eased in and out.
        g_waterVol = Math.Clamp(g_waterVol + (h.spray ? 4f : -4f) * fdt, 0f, 1f);
        if (g_waterVol > 0f)
        {
            loadSounds();
            if (live(g_waterGo) == IntPtr.Zero && live(g_sndWater) != IntPtr.Zero)
            {
                freeHandle(ref g_waterGo, false); freeHandle(ref g_waterSrc, false);
                g_waterGo = keep(newGameObject("evronia-water"));
                g_waterSrc = keep(soundOn(live(g_waterGo), live(g_sndWater), true, 0f));
            }
            if (live(g_waterGo) != IntPtr.Zero) place(live(g_waterGo), h.hand, new Quat(0f, 0f, 0f, 1f), MakeVec(1f, 1f, 1f));
            soundVolume(live(g_waterSrc), g_waterVol);
        }

        // The hose in hand follows the player; its water works on the fires.
        foreach (var f in g_fires) f.sprayed = false;
        if (h.attached)
        {
            if (!h.dropped)
            {
                h.feet = g_playerAt;
                // Held low on the right, pointing where the player looks.
                if (view)
                {
                    h.hand = AddVec(eye, AddVec(ScaleVec(fw, 0.45f), AddVec(ScaleVec(NormalizeVec(rightOf(fw)), 0.22f), MakeVec(0f, -0.38f, 0f))));
                    h.dir = fw;
                }
                hoseFollow(h.feet);
            }
            applyWater(h, dt);
        }
        // The host puts the fires out for everyone, so the other players' water works here too;
        // each player pays for their own.
        if (g_coopRoleNow == 1)
            foreach (var rh in g_remoteHoses.Values)
            {
                double own = g_chargeAcc;
                applyWater(rh, dt);
                g_chargeAcc = own;
            }
        // The water is paid once a second: litres at kPricePerLitre.
        if (t >= g_nextCharge)
        {
            g_nextCharge = t + 1;
            if (g_chargeAcc > 0)
            {
                double litres = g_chargeAcc;
                g_chargeAcc = 0;
                g_litres += litres; g_cost += litres * kPricePerLitre;
                waterCharge(litres * kPricePerLitre);
            }
        }

        // The fires: unsprayed ones grow, out or burnt out ones go with smoke. Only the host
        // changes the store: a fire burns a product near it every 4 s, and one at full strength
        // for 20 s starts another close by.
        bool host = g_coopRoleNow != 2;
        var lightK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Light");
        for (int i = g_fires.Count - 1; i >= 0; i--)
        {
            var f = g_fires[i];
            if (!f.sprayed) f.intensity = Math.Min(1f, f.intensity + kGrowRate * fdt);
            if (f.intensity < 1f) f.fullSince = -1;
            else if (f.fullSince < 0) f.fullSince = t;
            if (f.intensity <= 0f || t - f.born > kFireMaxLife)
            {
                ld_log(f.intensity <= 0f ? $"fire {f.id}: out" : $"fire {f.id}: burnt out");
                fireOut(f, false);
                g_fires.RemoveAt(i);
                continue;
            }
            if (host && f.intensity > 0.3f && t >= f.nextBurn)
            {
                f.nextBurn = t + 4;
                if (breakProductNear(f.pos, 0.8f + f.intensity)) ld_log($"fire {f.id}: a product burned");
                g_failed = false;
            }
            if (host && f.fullSince >= 0 && t - f.fullSince > 20)
            {
                f.fullSince = t;
                float a = frnd(0, 6.28f), d = frnd(1.2f, 2.2f);
                spawnFire(groundAt(MakeVec(f.pos.x + MathF.Cos(a) * d, f.pos.y, f.pos.z + MathF.Sin(a) * d)), 0.45f);
            }
            // The fire's root carries its light, which flickers with its strength.
            if (live(f.root) == IntPtr.Zero)
            {
                var root = effectRoot("evronia-fire-" + f.id, f.pos);
                if (root != IntPtr.Zero)
                {
                    f.root = keep(root);
                    pointLight(goTransform(root), MakeVec(0f, 0.7f, 0f), new Color(1f, 0.55f, 0.2f, 1f), 2f, 7f);
                    var lights = compsDeep(root, lightK);
                    if (lights.Count > 0) f.light = keep(lights[0]);
                    // Its crackle loops on the root.
                    loadSounds();
                    freeHandle(ref f.snd, false);
                    f.snd = keep(soundOn(root, live(g_sndFire), true, f.intensity));
                }
                g_failed = false;
            }
            soundVolume(live(f.snd), f.intensity);
            var light = live(f.light);
            if (light != IntPtr.Zero)
            {
                float li = f.intensity * (1.6f + 1.4f * fxNoise((float)t * 7f, i * 13.1f, 5));
                call(lightK, light, "set_intensity", 1, "System.Single", (IntPtr)(&li));
                g_failed = false;
            }
            fireParticles(f, dt);
        }
        if (g_coopRoleNow == 1 && (t >= g_fireNextPub || g_fires.Count == 0)) { g_fireNextPub = t + 0.5; publishFires(); }
        if (g_coopRoleNow != 0 && (t >= g_hoseNextPub || !h.attached)) { g_hoseNextPub = t + 0.1; publishHose(); }

        // Hoses, knocked-over customers, particles.
        if (h.attached) drawHose(0, h, t, dt);
        foreach (var rh in g_remoteHoses) drawHose(rh.Key, rh.Value, t, dt);
        if (g_knocks.Count > 0) tickKnocks();
        fxStep(g_fxA, ref g_fxAN, fdt);
        fxStep(g_fxS, ref g_fxSN, fdt);
        if (view)
        {
            fxDraw("evronia-fx-flames", true, ref g_fxAGo, ref g_fxAMesh, ref g_fxAMat, g_fxA, g_fxAN, fw);
            fxDraw("evronia-fx-smoke", false, ref g_fxSGo, ref g_fxSMesh, ref g_fxSMat, g_fxS, g_fxSN, fw);
        }
        // The pooled billboards move (drops fall), face the camera, grow and fade.
        for (int i = g_parts.Count - 1; i >= 0; i--)
        {
            var q = g_parts[i];
            double age = t - q.born;
            var go = live(q.gameObject);
            if (age >= q.life || go == IntPtr.Zero) { partDone(q); g_parts.RemoveAt(i); continue; }
            if (q.kind == kDrop) q.velocity.y -= 9.8f * fdt;
            q.position = AddVec(q.position, ScaleVec(q.velocity, fdt));
            float k = (float)(age / q.life), sz = q.size * (1f + k);
            place(go, q.position, lookRot(SubtractVec(q.position, g_camPos), MakeVec(0f, 1f, 0f)), MakeVec(sz, sz, sz));
            matColor(live(q.mat), new Color(q.red, q.green, q.blue, q.alpha * (1f - k)));
        }

        // The HUD: the fire, what the keys do here, and the water so far.
        string text = null;
        if (g_fires.Count > 0 || h.attached)
        {
            var lines = new List<string>();
            if (g_fires.Count > 0) lines.Add("🔥 " + Localize("Feuer im Laden!", "Fire in the store!"));
            if (!h.attached)
                lines.Add(live(g_hydrant) == IntPtr.Zero ? Localize("Der Hydrant wird aufgestellt …", "The hydrant is being set up …")
                    : nearHydrant ? "[F] " + Localize("Schlauch nehmen", "Take the hose")
                    : Localize("Der Schlauch hängt am Hydranten vor dem Laden.", "The hose hangs on the hydrant in front of the store."));
            else if (h.dropped) lines.Add("[R] " + Localize("Schlauch aufheben", "Pick up the hose"));
            else lines.Add("[" + Localize("Maus", "Mouse") + "] " + Localize("Spritzen", "Spray") + " · [R] " + Localize("Ablegen", "Put down")
                + (nearHydrant ? " · [F] " + Localize("Zurückhängen", "Hang back") : ""));
            if (g_litres > 0) lines.Add($"💧 {g_litres:0} L · {money2(g_cost)}");
            text = string.Join("\n", lines);
        }
        hudThrottled(t, text);

        if (g_fires.Count > 0 || h.attached || g_fxAN > 0 || g_fxSN > 0 || g_parts.Count > 0 || g_knocks.Count > 0 || g_remoteHoses.Count > 0)
        {
            after(0, fireTick);
            return;
        }
        // Nothing is left: the tick stops, and the HUD, the hydrant, the meshes and the views go.
        g_fireTickOn = false; g_fireLast = 0;
        g_litres = g_cost = 0;
        if (g_hudText != null) hud(null);
        dropHandle(ref g_hydrant);
        dropHandle(ref g_waterGo); freeHandle(ref g_waterSrc, false); g_waterVol = 0;
        dropHandle(ref g_fxAGo); dropHandle(ref g_fxAMesh);
        dropHandle(ref g_fxSGo); dropHandle(ref g_fxSMesh);
        foreach (var v in g_hoseViews.Keys.ToList()) dropHoseView(v);

        // Particles age and move by kind; a dead one takes the last one's place.
        static void fxStep(FxParticle[] a, ref int n, float d)
        {
            for (int i = 0; i < n; i++)
            {
                ref var p = ref a[i];
                p.life -= d;
                if (p.life <= 0) { a[i] = a[--n]; i--; continue; }
                // Drops fall, glowing embers arc down, sparks stay put, the rest slows as it rises.
                if (p.kind == FX_DROP) p.v.y -= 9.8f * d;
                else if (p.kind == FX_EMBER && p.spin != 0) p.v.y -= 1.5f * d;
                else if (p.kind != FX_GLOW) p.v = ScaleVec(p.v, 1f - Math.Min(1f, 0.8f * d));
                p.p = AddVec(p.p, ScaleVec(p.v, d));
                // Sizes ease from s0 towards s1: flames shrink, smoke and steam swell.
                p.s0 += (p.s1 - p.s0) * Math.Min(1f, (p.kind == FX_FLAME ? 2.2f : 0.7f) * d);
                p.rot += p.spin * d;
            }
        }
    }
    // One particle pool as camera-facing quads in one mesh: flames, sparks and
    // embers additive on the flame sheet (4 × 4 tiles, the last a round glow),
    // smoke, steam, drops and mist blended on the smoke sheet (2 × 2, the
    // second a soft round puff). Tiles count from the top row.
    static unsafe void fxDraw(string name, bool add, ref IntPtr go, ref IntPtr mesh, ref IntPtr mat, FxParticle[] ps, int n, Vec3 fw)
    {
        if (n == 0 && live(go) == IntPtr.Zero) return;
        if (live(mat) == IntPtr.Zero)
        {
            if (add && live(g_flameSheet) == IntPtr.Zero) g_flameSheet = keep(textureFromPNG(rawPixels(512, 512, DelegateCache.Instance.SampleFlameTexture)));
            if (!add && live(g_smokeSheet) == IntPtr.Zero) g_smokeSheet = keep(textureFromPNG(rawPixels(256, 256, DelegateCache.Instance.SampleSoftBlob)));
            var m0 = fxMaterial(add, live(add ? g_flameSheet : g_smokeSheet));
            if (m0 == IntPtr.Zero) return;
            mat = keep(m0);
        }
        if (!meshObject(name, live(mat), false, ref go, ref mesh)) return;
        var m = live(mesh);
        var meshK = s_meshK != IntPtr.Zero ? s_meshK : (s_meshK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Mesh"));
        call(meshK, m, "Clear", 0, null);
        g_failed = false;
        if (n == 0) return;
        if (s_v3K == IntPtr.Zero) s_v3K = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Vector3");
        if (s_v2K == IntPtr.Zero) s_v2K = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Vector2");
        if (s_colK == IntPtr.Zero) s_colK = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Color");
        if (s_intK == IntPtr.Zero) s_intK = klassOf("mscorlib.dll", "System", "Int32");
        IntPtr va = Il2CppNative.il2cpp_array_new(s_v3K, (nuint)(4 * n)), ua = Il2CppNative.il2cpp_array_new(s_v2K, (nuint)(4 * n));
        IntPtr ca = Il2CppNative.il2cpp_array_new(s_colK, (nuint)(4 * n)), ta = Il2CppNative.il2cpp_array_new(s_intK, (nuint)(6 * n));
        if (va == IntPtr.Zero || ua == IntPtr.Zero || ca == IntPtr.Zero || ta == IntPtr.Zero) return;
        var pv = (Vec3*)arrayData(va); var pu = (Vec2*)arrayData(ua); var pc = (Color*)arrayData(ca); var pt = (int*)arrayData(ta);
        Vec3 right = NormalizeVec(cross(MakeVec(0f, 1f, 0f), fw)), up = cross(fw, right);
        int per = add ? 4 : 2;
        float ts = 1f / per;
        for (int i = 0; i < n; i++)
        {
            var p = ps[i];
            float s = p.s0 * 0.5f, c = MathF.Cos(p.rot) * s, sn = MathF.Sin(p.rot) * s;
            Vec3 a = AddVec(ScaleVec(right, c), ScaleVec(up, sn)), b = AddVec(ScaleVec(right, -sn), ScaleVec(up, c));
            // A flame stands on its point; everything else is centred on it.
            Vec3 o = p.kind == FX_FLAME ? AddVec(p.p, ScaleVec(up, s * 0.8f)) : p.p;
            pv[4 * i] = SubtractVec(SubtractVec(o, a), b); pv[4 * i + 1] = SubtractVec(AddVec(o, a), b);
            pv[4 * i + 2] = AddVec(AddVec(o, a), b); pv[4 * i + 3] = AddVec(SubtractVec(o, a), b);
            // The last 0.35 s fade out; smoke, steam and mist fade over longer.
            float fade = Math.Min(1f, p.life / 0.35f);
            int tile; Color col;
            switch (p.kind)
            {
                case FX_FLAME: tile = (int)(p.seed * 15f); col = new Color(1f, 0.7f + 0.25f * p.seed, 0.45f, fade); break;
                case FX_GLOW: tile = 15; col = new Color(1f, 0.55f, 0.2f, 0.7f * fade); break;
                case FX_EMBER: tile = 15; col = p.spin > 0 ? new Color(1f, 0.5f, 0.15f, fade) : new Color(0.12f, 0.07f, 0.04f, 0.6f * fade); break;
                case FX_SMOKE: tile = p.seed < 0.34f ? 0 : p.seed < 0.67f ? 2 : 3; col = new Color(0.16f, 0.15f, 0.14f, 0.55f * Math.Min(1f, p.life / 1.2f)); break;
                case FX_STEAM: tile = 1; col = new Color(0.92f, 0.93f, 0.95f, 0.4f * Math.Min(1f, p.life / 0.8f)); break;
                case FX_DROP: tile = 1; col = new Color(0.8f, 0.88f, 1f, 0.8f * fade); break;
                case FX_MIST: default: tile = 1; col = new Color(0.9f, 0.95f, 1f, p.alpha * Math.Min(1f, p.life / 0.6f)); break;
            }
            float u0 = tile % per * ts, v0 = (per - 1 - tile / per) * ts;
            pu[4 * i] = new Vec2(u0, v0); pu[4 * i + 1] = new Vec2(u0 + ts, v0);
            pu[4 * i + 2] = new Vec2(u0 + ts, v0 + ts); pu[4 * i + 3] = new Vec2(u0, v0 + ts);
            for (int j = 0; j < 4; j++) pc[4 * i + j] = col;
            pt[6 * i] = 4 * i; pt[6 * i + 1] = 4 * i + 2; pt[6 * i + 2] = 4 * i + 1;
            pt[6 * i + 3] = 4 * i; pt[6 * i + 4] = 4 * i + 3; pt[6 * i + 5] = 4 * i + 2;
        }
        call(meshK, m, "set_vertices", 1, "UnityEngine.Vector3[]", va);
        call(meshK, m, "set_uv", 1, "UnityEngine.Vector2[]", ua);
        call(meshK, m, "set_colors", 1, "UnityEngine.Color[]", ca);
        call(meshK, m, "set_triangles", 1, "System.Int32[]", ta);
        call(meshK, m, "RecalculateBounds", 0, null);
        g_failed = false;
    }
    // A particle material on the sheet: additive or blended, tinted by the
    // vertex colours; Sprites/Default where the particle shaders are missing.
    static IntPtr fxMaterial(bool add, IntPtr tex)
    {
        var m = add ? shaderMaterial("Legacy Shaders/Particles/Additive", "Mobile/Particles/Additive", "Sprites/Default")
                    : shaderMaterial("Legacy Shaders/Particles/Alpha Blended", "Mobile/Particles/Alpha Blended", "Sprites/Default");
        if (m != IntPtr.Zero && tex != IntPtr.Zero) call(ClassHandles.Material, m, "set_mainTexture", 1, "UnityEngine.Texture", tex);
        g_failed = false;
        return m;
    }
    // A particle material's colour, for either shader it may have: the
    // particle shaders double their _TintColor, Sprites/Default takes _Color.
    static unsafe void matColor(IntPtr mat, Color c)
    {
        if (mat == IntPtr.Zero) return;
        var half = new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * 0.5f);
        call(ClassHandles.Material, mat, "SetColor", 2, "System.String,UnityEngine.Color", ToIl2CppString("_TintColor"), (IntPtr)(&half));
        call(ClassHandles.Material, mat, "SetColor", 2, "System.String,UnityEngine.Color", ToIl2CppString("_Color"), (IntPtr)(&c));
        g_failed = false;
    }
    // HUD text changes at most four times a second.
    static void hudThrottled(double t, string text)
    {
        if (text == g_hudText) return;
        // The first text always goes through at once, because g_hudText is still null.
        if (t < g_hudNext && g_hudText != null) return;
        g_hudNext = t + 0.25;
        hud(text);
    }
    // The fire and hose hint card at the bottom centre of the screen, on a
    // canvas of its own; null or empty takes it away.
    static void hud(string text)
    {
        g_hudText = text;
        if (string.IsNullOrEmpty(text))
        {
            // The card's texture goes with it; the root takes the rest.
            overlaySet(live(g_hudRaw), null);
            freeHandle(ref g_hudRaw, false); freeHandle(ref g_hudRoot, true);
            return;
        }
        var png = hintPNG(text, out int w, out int h);
        if (png == null) return;
        // The card is drawn at twice the size it is shown at, and sits 48 px
        // above the bottom of the 1080-high canvas.
        var size = new Vec2(w / 2f, h / 2f);
        screenCard(ref g_hudRoot, ref g_hudRaw, "evronia-hud", 32000, "card", size, new Vec2(0f, -540f + 48f + size.y / 2f), png);
    }
    // A picture on a screen canvas of its own, shown at size with its centre
    // at `at`; the canvas is made anew when it went with a scene change.
    // False when the canvas or the picture could not be made.
    static unsafe bool screenCard(ref nint rootH, ref nint rawH, string canvas, int order, string name, Vec2 size, Vec2 at, byte[] png)
    {
        var root = live(rootH);
        if (root == IntPtr.Zero)
        {
            // Gone with a scene change, or never made.
            freeHandle(ref rawH, false); freeHandle(ref rootH, true);
            root = screenCanvas(canvas, order);
            if (root == IntPtr.Zero) return false;
            rootH = keep(root);
        }
        var raw = overlayOn(goTransform(root), name, size);
        if (raw == IntPtr.Zero) return false;
        if (rawH == IntPtr.Zero) rawH = keep(raw);
        call(ClassHandles.RectTransform, transformOf(raw), "set_anchoredPosition", 1, "UnityEngine.Vector2", (IntPtr)(&at));
        overlaySet(raw, png);
        g_failed = false;
        return true;
    }
    static void sfxSafe(string name) { }
    // ---- fire visuals -------------------------------------------------
    // Clears every fire, particle, hose and HUD state.
    static void fireReset()
    {
        // When there is nothing to clear, the reset does nothing.
        if (g_fires.Count == 0 && g_parts.Count == 0 && g_fxAN == 0 && g_fxSN == 0 && !g_hose.attached
            && g_hoseViews.Count == 0 && g_hudText == null) return;
        foreach (var f in g_fires) removeFireVisual(f);
        g_fires.Clear(); partsReset(); fireFxReset();
        g_groundCells.Clear();
        g_doorCells.Clear();
        // The keys are copied first, so the loop still works if dropHoseView removes entries.
        foreach (var k in g_hoseViews.Keys.ToList()) dropHoseView(k);
        g_remoteHoses.Clear();
        g_hose.attached = g_hose.spray = g_hose.dropped = false; // held state from the last run
        g_hose.pts.Clear();
        stopGameInput(false);
        hud(null); g_hudText = null;
        g_wet.Clear();
    }
    // While the hose is held, the game's own interaction (its PlayerInteraction
    // behaviour) is switched off, so the hose's keys do not also pick up or use
    // things; false puts back the state it had.
    static unsafe void stopGameInput(bool stop)
    {
        if (stop == g_stoppedGame) return;
        var k = gameClass("PlayerInteraction");
        var pi = k == IntPtr.Zero ? IntPtr.Zero : instanceOf(k);
        g_failed = false;
        // Without the behaviour there is nothing to stop, and nothing to put back later.
        if (pi == IntPtr.Zero) { g_stoppedGame = false; return; }
        var behaviour = klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Behaviour");
        if (stop)
        {
            var was = call(behaviour, pi, "get_enabled", 0, null);
            g_stoppedWas = was != IntPtr.Zero && Unbox<bool>(was);
        }
        bool on = !stop && g_stoppedWas;
        call(behaviour, pi, "set_enabled", 1, "System.Boolean", (IntPtr)(&on));
        g_stoppedGame = stop;
        g_failed = false;
    }
    // ---- the fire, drawn -----------------------------------------------
    // Integer hash onto [0, 1].
    static float fxHash(int x, int y, int s)
    {
        unchecked
        {
            // Overflow wraps by design inside unchecked.
            int hv = x * 374761393 + y * 668265263 + s * 982451653;
            hv = (hv ^ (hv >>> 13)) * 1274126177;
            // The low 24 bits divided by 2^24 − 1 give a value from 0 to 1, both ends included.
            return (uint)((hv ^ (hv >>> 16)) & 0xFFFFFF) / 16777215f;
        }
    }
    // Smooth noise over a 2-D position; a position that is not a number
    // gives 0.5.
    static float fxNoise(float x, float y, int s)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y)) return .5f;
        // The wrap keeps the fraction precise at large coordinates. A negative value stays
        // negative, and the Floor below handles it.
        x %= 4096f; y %= 4096f;
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        // These are smoothstep weights, 3t² − 2t³. At t = 0.5 the weight is 0.5.
        float w = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
        float a = fxHash(x0, y0, s), b = fxHash(x0 + 1, y0, s), c = fxHash(x0, y0 + 1, s), d = fxHash(x0 + 1, y0 + 1, s);
        return a + (b - a) * w + (c - a) * v + (a - b - c + d) * w * v;
    }
    static float fxFbm(float x, float y, int s)
    {
        float sum = 0, amp = .5f;
        // Four octaves with amplitudes 0.5, 0.25, 0.125 and 0.0625 give a sum of at most 0.9375.
        for (int o = 0; o < 4; o++)
        {
            sum += amp * fxNoise(x, y, s + o * 17);
            x *= 2.03f; y *= 2.03f; amp *= .5f;
        }
        return sum;
    }
    static int fxNew(int kind)
    {
        // Kinds 0–2 use the additive pool and all others use the smoke pool. A full pool returns
        // -1 and the particle is dropped.
        bool add = kind <= FX_EMBER; // flame, spark, ember
        if (add ? g_fxAN >= kFxAddMax : g_fxSN >= kFxSmokeMax) return -1;
        int i = add ? g_fxAN++ : g_fxSN++;
        // A fresh struct clears every field left over from the slot's last use.
        var p = new FxParticle { kind = kind, seed = (float)s_fx.NextDouble() };
        if (add) g_fxA[i] = p; else g_fxS[i] = p;
        return i;
    }
    static float frnd(float a, float b) => a + (float)s_fx.NextDouble() * (b - a);
    // A puff of smoke or steam that grows and drifts up.
    static void fxSmoke(Vec3 p, bool steam, float size, float life)
    {
        int i = fxNew(steam ? FX_STEAM : FX_SMOKE);
        if (i < 0) return;
        ref var fx = ref g_fxS[i];
        fx.p = p; fx.v = MakeVec(frnd(-.12f, .12f), frnd(.35f, .7f), frnd(-.12f, .12f));
        // A puff grows from half its size towards 2.2 times its size.
        fx.life = life; fx.s0 = size * .5f; fx.s1 = size * 2.2f;
        fx.rot = frnd(0, 6.28f); fx.spin = frnd(-.4f, .4f);
    }
    // A water drop.
    static void fxDrop(Vec3 p, Vec3 v, float size, float life)
    {
        int i = fxNew(FX_DROP);
        if (i < 0) return;
        ref var fx = ref g_fxS[i];
        fx.p = p; fx.v = v; fx.life = life; fx.s0 = fx.s1 = size;
    }
    // A pale mist puff with its own alpha.
    static void fxMist(Vec3 p, Vec3 v, float size, float life, float alpha)
    {
        int i = fxNew(FX_MIST);
        if (i < 0) return;
        ref var fx = ref g_fxS[i];
        fx.p = p; fx.v = v; fx.life = life; fx.s0 = size * 0.6f; fx.s1 = size * 2f;
        fx.alpha = alpha; fx.rot = frnd(0, 6.28f); fx.spin = frnd(-0.8f, 0.8f);
    }
    static void fireParticles(FireSpot f, double dt)
    {
        float s = f.intensity; // 0..1, how much is left of the fire
        float r = 0.2f + 0.45f * s;
        // Flames and sparks stop at 0.12 and below, while embers continue until 0.
        if (s > 0.12f)
        {
            // For example, at s = 0.45 about 75 flames are made per second. The fraction carries
            // over to the next tick.
            f.flameAcc += dt * (30 + 100 * s);
            while (f.flameAcc >= 1)
            {
                f.flameAcc -= 1;
                int i = fxNew(FX_FLAME);
                // With the pool full, the rest of the accumulator waits for the next tick.
                if (i < 0) break;
                ref var fx = ref g_fxA[i];
                // The square root spreads the flames evenly over the disc's area.
                float ang = frnd(0, 6.28f), rad = r * MathF.Sqrt(frnd(0, 1));
                fx.p = MakeVec(f.pos.x + MathF.Cos(ang) * rad, f.pos.y + 0.02f, f.pos.z + MathF.Sin(ang) * rad);
                fx.v = MakeVec(frnd(-.12f, .12f), frnd(.6f, 1.4f) * (.6f + .5f * s), frnd(-.12f, .12f));
                fx.life = frnd(.5f, 1.1f) * (.7f + .4f * s);
                float sz = frnd(.2f, .5f) * (.7f + .7f * s);
                // A flame is 1.25× its size at the centre and 0.65× at the edge.
                fx.s0 = sz * (1.25f - .6f * rad / Math.Max(.01f, r)); // smaller towards the edge
                fx.s1 = fx.s0 * 0.35f; fx.rot = frnd(-.25f, .25f); fx.spin = frnd(-.6f, .6f);
            }
            f.sparkAcc += dt * (2.5 + 6 * s);
            while (f.sparkAcc >= 1)
            {
                f.sparkAcc -= 1;
                int i = fxNew(FX_GLOW);
                if (i < 0) break;
                ref var fx = ref g_fxA[i];
                fx.p = MakeVec(f.pos.x + frnd(-.15f, .15f), f.pos.y + .12f + .15f * s, f.pos.z + frnd(-.15f, .15f));
                fx.life = frnd(.5f, .8f); fx.s0 = .7f + 1.1f * s; fx.s1 = fx.s0 * 1.15f;
            }
        }
        f.emberAcc += dt * (3 + 16 * s);
        while (f.emberAcc >= 1)
        {
            f.emberAcc -= 1;
            int i = fxNew(FX_EMBER);
            if (i < 0) break;
            ref var fx = ref g_fxA[i];
            // At s = 0.45, about 68% of embers glow.
            bool glow = s_fx.NextDouble() < .5 + .4 * s; // an ember that lights, or a char spot on the ground
            fx.p = MakeVec(f.pos.x + frnd(-r, r), f.pos.y + (glow ? frnd(.1f, .5f) * (.4f + s) : .02f), f.pos.z + frnd(-r, r));
            fx.v = glow ? MakeVec(frnd(-.5f, .5f), frnd(.8f, 2.2f) * (.5f + s), frnd(-.5f, .5f)) : MakeVec(0, 0, 0);
            fx.life = glow ? frnd(.8f, 1.8f) : frnd(1.2f, 2.5f);
            fx.s0 = fx.s1 = glow ? frnd(.018f, .035f) : frnd(.03f, .06f); fx.spin = glow ? 1 : 0;
        }
        // For example, at s = 0.45 an unsprayed fire puffs every 0.37 s and a sprayed one every
        // 0.06 s.
        double gap = f.sprayed ? .06 : .55 - .4 * s; // a sprayed fire steams more often
        if (now() >= f.nextSmoke)
        {
            f.nextSmoke = now() + gap;
            fxSmoke(MakeVec(f.pos.x + frnd(-.3f, .3f), f.pos.y + (f.sprayed ? .2f : .5f + .8f * s), f.pos.z + frnd(-.3f, .3f)),
                f.sprayed, f.sprayed ? .45f + .3f * s : .35f + .5f * s, f.sprayed ? frnd(1.2f, 2f) : frnd(2f, 4f));
        }
    }
    static void fireFxReset()
    {
        knocksReset();
        g_fxAN = g_fxSN = 0;
        dropHandle(ref g_fxAGo); dropHandle(ref g_fxAMesh);
        dropHandle(ref g_fxSGo); dropHandle(ref g_fxSMesh);
        dropHandle(ref g_fxBGo); dropHandle(ref g_fxBMesh);
    }
    // Frees a handle and destroys what it held.
    static void dropHandle(ref nint h) => freeHandle(ref h, true);
    // One text drawn into an overlay that fits its own rectangle: a PNG of
    // the rect's size with the wrapped lines centred.
    static void textPicture(IntPtr tmp, string text, uint rgba, float sizeK)
    {
        if (tmp == IntPtr.Zero) return;
        var t = call(ClassHandles.Component, tmp, "get_transform", 0, null, Array.Empty<IntPtr>());
        g_failed = false;
        LayoutRect rect = rtRect(t);
        // A rect that is too small returns before hiding, so the game's own graphic stays visible.
        if (rect.w < 2 || rect.h < 2) return;
        hideGraphic(tmp);
        // The scale is at most 4 and keeps the width at or under 1024 px. For example, a 300-wide
        // rect gets S ≈ 3.41 and W = 1024.
        float S = Math.Min(4f, 1024f / Math.Max(1f, rect.w));
        float size = tmpSize(tmp) * sizeK;
        int W = (int)Math.Round(rect.w * S), H = (int)Math.Round(rect.h * S);
        var png = drawPNG(W, H, o =>
        {
            using var cg = new CanvasGraphics(o, H);
            double szp = size * S;
            var lines = ldWrap(text, true, szp, W);
            // Starting (n − 1) × 0.6 sizes from the middle, with 1.2 sizes between lines, centres
            // the block of lines.
            double y = H / 2.0 + (lines.Count - 1) * szp * 0.6 - szp * 0.36;
            foreach (var ln in lines)
            {
                ldText(cg, ln, true, szp, rgba, W / 2.0, y, 1, W);
                y -= szp * 1.2;
            }
        });
        overlaySet(overlayOn(t, "ld-txt", new Vec2(rect.w, rect.h)), png);
    }
    // A RectTransform's own rectangle, in its local space around the pivot.
    static LayoutRect rtRect(IntPtr t)
    {
        var r = call(ClassHandles.RectTransform, t, "get_rect", 0, null);
        g_failed = false;
        // The engine's Rect is x, y, width and height, laid out as LayoutRect.
        return r == IntPtr.Zero ? default : Unbox<LayoutRect>(r);
    }
    static float tmpSize(IntPtr tmp)
    {
        var r = call(ClassHandles.TMPText, tmp, "get_fontSize", 0, null);
        g_failed = false;
        return r == IntPtr.Zero ? 0f : Unbox<float>(r);
    }
    static IntPtr graphicClass() => s_graphicK != IntPtr.Zero ? s_graphicK : (s_graphicK = klassOf("UnityEngine.UI.dll", "UnityEngine.UI", "Graphic"));
    static IntPtr rawImageClass() => s_rawImageK != IntPtr.Zero ? s_rawImageK : (s_rawImageK = klassOf("UnityEngine.UI.dll", "UnityEngine.UI", "RawImage"));
    // A game graphic switched off; it keeps its text and colour, it only no
    // longer draws.
    static unsafe void hideGraphic(IntPtr g)
    {
        bool off = false;
        call(klassOf("UnityEngine.CoreModule.dll", "UnityEngine", "Behaviour"), g, "set_enabled", 1, "System.Boolean", (IntPtr)(&off));
        g_failed = false;
    }
    // Our picture over a UI rectangle: a RawImage child of t with the given
    // name, centred on t's rect and size wide, made once and reused after.
    static unsafe IntPtr overlayOn(IntPtr t, string name, Vec2 size)
    {
        if (t == IntPtr.Zero) return IntPtr.Zero;
        var child = call(ClassHandles.Transform, t, "Find", 1, "System.String", ToIl2CppString(name));
        g_failed = false;
        IntPtr raw;
        if (child != IntPtr.Zero) raw = call(ClassHandles.Component, child, "GetComponent", 1, "System.Type", typeOf(rawImageClass()));
        else
        {
            var go = newGameObject(name);
            if (go == IntPtr.Zero) return IntPtr.Zero;
            // The RawImage brings its RectTransform, so the transform is read after it.
            raw = addComponent(go, rawImageClass());
            child = goTransform(go);
            bool stay = false, hit = false;
            call(ClassHandles.Transform, child, "SetParent", 2, "UnityEngine.Transform,System.Boolean", t, (IntPtr)(&stay));
            // Clicks go through to the game's own UI.
            call(graphicClass(), raw, "set_raycastTarget", 1, "System.Boolean", (IntPtr)(&hit));
        }
        if (raw == IntPtr.Zero) { g_failed = false; return IntPtr.Zero; }
        call(ClassHandles.RectTransform, child, "set_sizeDelta", 1, "UnityEngine.Vector2", (IntPtr)(&size));
        g_failed = false;
        return raw;
    }
    // A PNG into an overlay; the texture it showed before is destroyed. A
    // null PNG only takes the old one away.
    static void overlaySet(IntPtr raw, byte[] png)
    {
        if (raw == IntPtr.Zero) return;
        var tex = png != null ? textureFromPNG(png) : IntPtr.Zero;
        if (png != null && tex == IntPtr.Zero) { g_failed = false; return; }
        var old = call(rawImageClass(), raw, "get_texture", 0, null);
        call(rawImageClass(), raw, "set_texture", 1, "UnityEngine.Texture", tex);
        if (old != IntPtr.Zero && old != tex) unityDestroy(old);
        g_failed = false;
    }
    // A screen-space canvas of our own over the game's UI, laid out on a
    // 1920 × 1080 reference and scaled to the screen's height.
    static unsafe IntPtr screenCanvas(string name, int order)
    {
        g_failed = false;
        var go = newGameObject(name);
        if (go == IntPtr.Zero) return IntPtr.Zero;
        var canvas = addComponent(go, ClassHandles.Canvas);
        int overlay = 0;
        call(ClassHandles.Canvas, canvas, "set_renderMode", 1, "UnityEngine.RenderMode", (IntPtr)(&overlay));
        call(ClassHandles.Canvas, canvas, "set_sortingOrder", 1, "System.Int32", (IntPtr)(&order));
        var scaler = addComponent(go, ClassHandles.CanvasScaler);
        int withScreen = 1; var reference = new Vec2(1920f, 1080f); float byHeight = 1f;
        call(ClassHandles.CanvasScaler, scaler, "set_uiScaleMode", 1, null, (IntPtr)(&withScreen));
        call(ClassHandles.CanvasScaler, scaler, "set_referenceResolution", 1, "UnityEngine.Vector2", (IntPtr)(&reference));
        call(ClassHandles.CanvasScaler, scaler, "set_matchWidthOrHeight", 1, "System.Single", (IntPtr)(&byHeight));
        g_failed = false;
        return go;
    }
    // ---- the HUD over the game's own ----------------------------------
    // The wheel's center label, redrawn as our own text when it changes.
    static void wheelCenterTick()
    {
        var lbl = live(g_wheelCenter);
        if (lbl == IntPtr.Zero) return;
        var go = call(ClassHandles.Component, lbl, "get_gameObject", 0, null, Array.Empty<IntPtr>()); g_failed = false;
        if (!goActive(go)) return;
        string s = tmpText(lbl);
        // The label is redrawn only when its text changes.
        if (s == g_wheelCenterText) return;
        g_wheelCenterText = s;
        textPicture(lbl, s, uint.MaxValue, 1f);
    }
    // Whether an object is shown: active itself and in all its parents.
    static bool goActive(IntPtr go)
    {
        var r = call(ClassHandles.GameObject, go, "get_activeInHierarchy", 0, null);
        g_failed = false;
        return r != IntPtr.Zero && Unbox<bool>(r);
    }
    static void hideDirtPanel()
    {
        foreach (var p in new[] { "Ingame Canvas/Ditiness BG", "Ingame Canvas/Dirtiness Indicator" })
        {
            var r = findRootUncached(p);
            // A missing panel is skipped.
            if (r == IntPtr.Zero) continue;
            foreach (var g in compsDeep(r, graphicClass())) hideGraphic(g);
        }
    }
    // The HUD cards at the top left: the money, counting toward a new amount,
    // the store's cleanliness with its trend and the hired staff with their
    // wages. Polled four times a second (quietly) and drawn again only when
    // what they show changes. Once the cleanliness shows, the game's own
    // dirtiness panel is hidden, again every 2 s.
    static void hudCardsTick()
    {
        double t = now();
        if (t < g_hudCardsNext) return;
        g_hudCardsNext = t + 0.25;
        g_quietCalls = true;
        float money; bool ok;
        int clean = -1;
        // Without the money there is no store to show.
        try { money = moneyNow(out ok); if (ok) { staffNow(); clean = cleanNow(t); } }
        finally { g_quietCalls = false; g_failed = false; }
        if (!ok) return;
        // The shown amount closes a third of the gap every 0.1 s and snaps
        // within half a unit.
        s_shownMoney = s_moneyAt <= 0 ? money : s_shownMoney + (money - s_shownMoney) * (float)Math.Min(1d, (t - s_moneyAt) * 3.3);
        if (MathF.Abs(money - s_shownMoney) < 0.5f) s_shownMoney = money;
        s_moneyAt = t;
        if (clean >= 0 && t >= g_hudHideNext) { g_hudHideNext = t + 2; hideDirtPanel(); }
        string cash = moneyText(s_shownMoney, true), wages = moneyText(g_staffCost, false);
        string key = $"{cash}|{g_staffCount}|{wages}|{clean}|{g_cleanTrend}|{uiLang()}";
        if (key == g_hudCardsKey && live(g_hudCardsRaw) != IntPtr.Zero) return;
        var png = hudCardsPNG(cash, g_staffCount, wages, clean, g_cleanTrend);
        if (png == null) return;
        // Drawn at twice the size they are shown at, 24 px in from the corner.
        var size = new Vec2(kHudCardW / 2f, hudCardsH(clean) / 2f);
        if (!screenCard(ref g_hudCardsRoot, ref g_hudCardsRaw, "evronia-hud-cards", 31990, "cards", size,
                        new Vec2(-960f + 24f + size.x / 2f, 540f - 24f - size.y / 2f), png)) return;
        g_hudCardsKey = key;
        // The first few pictures are logged.
        if (s_hudSaid < 3) { s_hudSaid++; ld_log("hud cards: " + key); }
    }
    const int kHudCardW = 520, kHudCardH = 150, kHudCardGap = 16;
    static int hudCardsH(int clean) => (clean >= 0 ? 3 : 2) * (kHudCardH + kHudCardGap) - kHudCardGap;
    // The cards, top down: money, cleanliness (when known, -1 is not) and
    // staff. The bar is green from 60 % up, amber from 30 %, red below.
    static byte[] hudCardsPNG(string cash, int staff, string wages, int clean, int trend)
    {
        int h = hudCardsH(clean);
        return drawPNG(kHudCardW, h, o =>
        {
            using var ctx = new CanvasGraphics(o, h);
            double y = h - kHudCardH;
            hudCard(ctx, 0, y, kHudCardW, kHudCardH, Localize("GELD", "MONEY"), new[] { (cash, 52d, 1d, 1d, 1d) });
            if (clean >= 0)
            {
                y -= kHudCardH + kHudCardGap;
                string arrow = trend > 0 ? "  ▲" : trend < 0 ? "  ▼" : "";
                hudCard(ctx, 0, y, kHudCardW, kHudCardH, Localize("SAUBERKEIT", "CLEANLINESS"),
                        new[] { (clean + " %", 44d, 1d, 1d, 1d), (arrow, 30d, trend > 0 ? 0.13 : 0.94, trend > 0 ? 0.77 : 0.27, trend > 0 ? 0.37 : 0.27) });
                if (clean >= 60) hudBar(ctx, 260, kHudCardW - 28, y + 40, clean / 100d);
                else hudBarC(ctx, 260, kHudCardW - 28, y + 40, clean / 100d, clean >= 30 ? 0xF59E0BFFu : 0xEF4444FFu);
            }
            y -= kHudCardH + kHudCardGap;
            hudCard(ctx, 0, y, kHudCardW, kHudCardH, Localize("PERSONAL", "STAFF"),
                    new[] { (staff.ToString(CultureInfo.InvariantCulture), 44d, 1d, 1d, 1d), ("   " + Localize("Löhne ", "wages ") + wages, 28d, 0.62, 0.64, 0.67) });
        });
    }
    // The store's cleanliness in percent from the game's dirtiness
    // indicator (its filled image shows the dirt), read once a second; -1
    // while there is none. The fill is looked for again every 5 s while
    // missing. g_cleanTrend is the sign of the last change.
    static int cleanNow(double t)
    {
        if (live(g_dirtFill) == IntPtr.Zero && t >= g_dirtFind)
        {
            g_dirtFind = t + 5;
            freeHandle(ref g_dirtFill, false);
            var panel = findRootUncached("Ingame Canvas/Dirtiness Indicator");
            // Image.Type.Filled is 3.
            foreach (var img in compsDeep(panel, ClassHandles.Image))
            {
                var type = call(ClassHandles.Image, img, "get_type", 0, null);
                if (type != IntPtr.Zero && Unbox<int>(type) == 3) { g_dirtFill = keep(img); break; }
            }
            g_failed = false;
            if (g_dirtFill == IntPtr.Zero && s_hudMissing.Add("dirt")) ld_log("hud cards: no dirtiness indicator");
        }
        var fill = live(g_dirtFill);
        if (fill == IntPtr.Zero) { g_cleanWas = -1; return -1; }
        if (t < g_cleanAt && g_cleanWas >= 0) return g_cleanWas;
        g_cleanAt = t + 1;
        var amount = call(ClassHandles.Image, fill, "get_fillAmount", 0, null);
        g_failed = false;
        if (amount == IntPtr.Zero) return g_cleanWas;
        int clean = (int)Math.Round((1f - Math.Clamp(Unbox<float>(amount), 0f, 1f)) * 100f);
        if (g_cleanWas >= 0 && clean != g_cleanWas) g_cleanTrend = Math.Sign(clean - g_cleanWas);
        g_cleanWas = clean;
        return clean;
    }
    // ---- glTF binary models ---------------------------------------------
    // Every mesh primitive of the default scene with its node transforms
    // applied, converted to Unity's left-handed space.
    static List<GlbPart> readGlb(string path)
    {
        try
        {
            byte[] bin = File.ReadAllBytes(path);
            // This checks the glTF binary magic. The 12-byte header is followed by the first
            // chunk's own 8-byte header.
            if (bin.Length < 20 || BitConverter.ToUInt32(bin, 0) != 0x46546C67) return null;
            int jl = BitConverter.ToInt32(bin, 12);
            if (BitConverter.ToUInt32(bin, 16) != 0x4E4F534A) return null; // "JSON"
            using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bin, 20, jl));
            // The BIN chunk's data starts after the JSON chunk and the BIN chunk's 8-byte header.
            int binStart = 20 + jl + 8;
            var j = doc.RootElement;
            var acc = j.GetProperty("accessors"); var views = j.GetProperty("bufferViews");
            var parts = new List<GlbPart>();
            var meshes = j.GetProperty("meshes");
            var nodes = j.GetProperty("nodes");
            // Without "scene", scene 0 is used.
            int scene = j.TryGetProperty("scene", out var se) ? se.GetInt32() : 0;
            var roots = j.GetProperty("scenes")[scene].GetProperty("nodes");
            // The identity matrix, in glTF's column-major order.
            var id = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            foreach (var n in roots.EnumerateArray()) Walk(n.GetInt32(), id);
            foreach (var pt in parts)
            {
                // Right-handed glTF -> left-handed Unity: mirror Z, flip winding.
                for (int i = 2; i < pt.pos.Length; i += 3) pt.pos[i] = -pt.pos[i];
                if (pt.nrm != null) for (int i = 2; i < pt.nrm.Length; i += 3) pt.nrm[i] = -pt.nrm[i];
                for (int t = 0; t + 2 < pt.idx.Length; t += 3) { (pt.idx[t + 1], pt.idx[t + 2]) = (pt.idx[t + 2], pt.idx[t + 1]); }
            }
            return parts;
            void Walk(int n, double[] pm)
            {
                var nd = nodes[n];
                double[] m = pm;
                // A node's matrix, when given, is used in place of its rotation, scale and
                // translation.
                if (nd.TryGetProperty("matrix", out var mx))
                    m = Mul16(pm, mx.EnumerateArray().Select(v => v.GetDouble()).ToArray());
                else
                {
                    if (nd.TryGetProperty("translation", out var t)) { var q = t.EnumerateArray().Select(v => v.GetDouble()).ToArray(); m = Mul16(m, new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, q[0], q[1], q[2], 1 }); }
                    if (nd.TryGetProperty("rotation", out var r)) { var q = r.EnumerateArray().Select(v => v.GetDouble()).ToArray(); m = Mul16(m, Quat(q[0], q[1], q[2], q[3])); }
                    if (nd.TryGetProperty("scale", out var s)) { var q = s.EnumerateArray().Select(v => v.GetDouble()).ToArray(); m = Mul16(m, Scale(q[0], q[1], q[2])); }
                }
                if (nd.TryGetProperty("mesh", out var mi))
                    foreach (var pe in meshes[mi.GetInt32()].GetProperty("primitives").EnumerateArray())
                    {
                        if (!pe.TryGetProperty("attributes", out var at) || !at.TryGetProperty("POSITION", out var pa)) continue;
                        var texc = at.TryGetProperty("TEXCOORD_0", out var ta) ? ta.GetInt32() : -1;
                        var entry = new GlbPart
                        {
                            pos = Read(pa.GetInt32(), 3, m),
                            nrm = at.TryGetProperty("NORMAL", out var na) && ReadOut(na.GetInt32(), 3, m, out var nv) != null ? nv : null,
                            idx = pe.TryGetProperty("indices", out var ii) ? ReadIdx(ii.GetInt32()) : Seq(pa.GetInt32()),
                            uv = texc >= 0 ? ReadOut(texc, 2, Ident(), out _) : null,
                            // Material name from the file's own materials list.
                            type = pe.TryGetProperty("material", out var mi2) && j.TryGetProperty("materials", out var ms)
                                && ms[mi2.GetInt32()].TryGetProperty("name", out var mn) ? (mn.GetString() ?? "").ToLowerInvariant() : ""
                        };
                        parts.Add(entry);
                    }
                if (nd.TryGetProperty("children", out var ch))
                    foreach (var c in ch.EnumerateArray()) Walk(c.GetInt32(), m);
            }
            double[] Mul16(double[] a, double[] b)
            {
                // This is the column-major 4×4 product a · b.
                var r = new double[16];
                for (int c = 0; c < 4; c++)
                    for (int rr = 0; rr < 4; rr++)
                        r[c * 4 + rr] = a[rr] * b[c * 4] + a[4 + rr] * b[c * 4 + 1] + a[8 + rr] * b[c * 4 + 2] + a[12 + rr] * b[c * 4 + 3];
                return r;
            }
            double[] Quat(double x, double y, double z, double w) => new double[] { 1 - 2 * y * y - 2 * z * z, 2 * x * y + 2 * z * w, 2 * x * z - 2 * y * w, 0, 2 * x * y - 2 * z * w, 1 - 2 * x * x - 2 * z * z, 2 * y * z + 2 * x * w, 0, 2 * x * z + 2 * y * w, 2 * y * z - 2 * x * w, 1 - 2 * x * x - 2 * y * y, 0, 0, 0, 0, 1 };
            double[] Scale(double x, double y, double z) => new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 };
            double[] Ident() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            float[] Read(int a, int comp, double[] m) { return ReadOut(a, comp, m, out _); }
            float[] ReadOut(int a, int comp, double[] m, out float[] o)
            {
                var av = acc[a]; var bv = views[av.GetProperty("bufferView").GetInt32()];
                // Without a byteStride, the floats are tightly packed.
                int n = av.GetProperty("count").GetInt32(), stride = bv.TryGetProperty("byteStride", out var sv) ? sv.GetInt32() : comp * 4;
                // The offset is the BIN start plus the view's offset plus the accessor's offset.
                int off = binStart + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (av.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
                float[] pos_ = new float[n * comp]; float[] nrm_ = comp == 3 ? new float[n * 3] : new float[0];
                for (int i = 0; i < n; i++)
                {
                    double x = BitConverter.ToSingle(bin, off + i * stride), y = BitConverter.ToSingle(bin, off + i * stride + 4), z = comp == 3 ? BitConverter.ToSingle(bin, off + i * stride + 8) : 0;
                    if (comp == 3)
                    {
                        pos_[i * 3] = (float)(m[0] * x + m[4] * y + m[8] * z + m[12]);
                        pos_[i * 3 + 1] = (float)(m[1] * x + m[5] * y + m[9] * z + m[13]);
                        pos_[i * 3 + 2] = (float)(m[2] * x + m[6] * y + m[10] * z + m[14]);
                        var nx = (float)(m[0] * x + m[4] * y + m[8] * z); var ny = (float)(m[1] * x + m[5] * y + m[9] * z); var nz = (float)(m[2] * x + m[6] * y + m[10] * z);
                        float nl = MathF.Sqrt(nx * nx + ny * ny + nz * nz); nrm_[i * 3] = nx / nl; nrm_[i * 3 + 1] = ny / nl; nrm_[i * 3 + 2] = nz / nl;
                    }
                    else { pos_[i * 2] = (float)x; pos_[i * 2 + 1] = (float)y; }
                }
                o = comp == 2 ? pos_ : nrm_;
                return pos_;
            }
            int[] Seq(int a) { int n = acc[a].GetProperty("count").GetInt32(); var r = new int[n]; for (int i = 0; i < n; i++) r[i] = i; return r; }
            int[] ReadIdx(int a)
            {
                var av = acc[a]; var bv = views[av.GetProperty("bufferView").GetInt32()];
                int n = av.GetProperty("count").GetInt32(), ct = av.GetProperty("componentType").GetInt32();
                int off = binStart + (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0) + (av.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
                // Types 5125, 5123 and 5121 are 4-, 2- and 1-byte unsigned values.
                int sz = ct == 5125 ? 4 : ct == 5123 ? 2 : 1, stride = bv.TryGetProperty("byteStride", out var sv) ? sv.GetInt32() : sz;
                var r = new int[n]; for (int i = 0; i < n; i++) r[i] = sz == 4 ? (int)BitConverter.ToUInt32(bin, off + i * stride) : sz == 2 ? BitConverter.ToUInt16(bin, off + i * stride) : bin[off + i * stride];
                return r;
            }
        }
        catch (Exception e) { ld_log($"glb {Path.GetFileName(path)}: {e.GetType().Name}: {e.Message}"); return null; }
    }
}
