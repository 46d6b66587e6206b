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
            Vec3 a = tInv(reff, tPoint(t, new Vec3((float)b.x, (float)b.y, 0)));
            Vec3 c = tInv(reff, tPoint(t, new Vec3((float)(b.x + b.w), (float)(b.y + b.h), 0)));
            // Min and Abs keep w and h non-negative when the transform mirrors or turns an axis.
            return new LayoutRect { x = Math.Min(a.x, c.x), y = Math.Min(a.y, c.y), w = Math.Abs(c.x - a.x), h = Math.Abs(c.y - a.y) };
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
                    foreach (var s in gray) { yy -= 22 * 2; ldText(ctx, s, true, 32, unchecked((uint)0xA3A3A3FF), imgW / 2.0, yy + 8, 1, imgW - 88); }
                }
            });
        }
        private static Quat QuatMultiply(Quat a, Quat b) {
            return new Quat(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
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
        private static int pictureOf(int kind) {
            switch (kind) { case 1: return 1; case 0: return 0; default: return 2; }
        }
        private static void EmitPuff(Vec3 p, float size, float r, float g, float b, float a, double life, Vec3 v) { emit(0, p, v, size, life, r, g, b, a); }
        private static void partsReset() {
            foreach (var q in g_parts) partDone(q);
            g_parts.Clear(); Array.Clear(g_partCount, 0, g_partCount.Length);
        }
        static void onUpdate(IntPtr self, IntPtr method) {
            // The game's own update always runs first, even on throttled frames.
            g_orig(self, method);
            double now = GameBridge.now();
            // At most one tick per 4 ms. g_lastTick is set before the work, so a throwing tick
            // still counts.
            if (now - g_lastTick < 0.004) return;
            g_lastTick = now;
            try { if (!g_ready) becomeReady(); drain(); }
            catch (Exception e) { ld_log("tick: " + e.Message); }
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
                            back = code == 403 || code == 404 ? kFireMaxLife : Math.Min(back * 2, 60);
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
                                        // exceptions thrown inside the handler are swallowed here,
                                        // so the connection stays open.
                                        try { using (var doc = System.Text.Json.JsonDocument.Parse(data.ToString()))
                                              if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object) handleMessage(doc.RootElement); }
                                        catch { }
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
                        case "roads": if (argv2.Count == 0) logRoads("me", kLookDown); else logRoads(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : kLookDown); break;
                        case "furnitures": logFurnitures(); break;
                        case "scan": logScan(); break;
        case "replace": placeUpstairsDisplays(); break;
                        default:
                            // Every other verb needs an argument. An unknown verb with an argument
                            // logs fields.
                            if (argv2.Count == 0) break;
                            switch (cmd) {
                            case "list": logList(argv2[0]); break;
                            case "roads": logRoads(argv2[0], argv2.Count > 1 ? toFloat(argv2[1]) : kLookDown); break;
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
                        new { type, n, ev = string.Join(" ", argv), url = urlArg })))
                        enqueueAction(doc.RootElement.Clone()); // Clone: das Dokument wird sofort wieder entsorgt
                }
            }
        }

        private static unsafe int[] intArrayField(IntPtr obj, IntPtr klass, string name) {
            IntPtr a = fieldValue<IntPtr>(obj, klass, name, IntPtr.Zero);
            if (a == IntPtr.Zero) return Array.Empty<int>();
            // The values are copied straight away into a managed array. A null field gives an
            // empty array.
            int n = (int)arrayLength(a); int* p = (int*)arrayData(a);
            var r = new int[n]; for (int i = 0; i < n; i++) r[i] = p[i]; return r;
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
        // Haltepunkt vor dem Laden: befahrbarer Wegpunkt nahe am Eingang, dessen rechte Seite zum Laden zeigt
        private static int storeStop(Road r) {
            // Only car waypoints with a successor count. The nearest to front wins if its lane's
            // right vector has a dot with fwd of at least 0.7. The result is -1 unless that
            // waypoint is within 20 m.
            Vec3 door = storeAnchor(out Vec3 fwd);
            Vec3 front = MakeVec(door.x - fwd.x * kCarMax, door.y, door.z - fwd.z * kCarMax);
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
        /// stPoint(0,0,-3). At most the 8 nearest are tried, and only those under kHoseMax. The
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
            for (int k = 0; k < goals.Count && k < 8 && goals[k].Item1 < kHoseMax; k++) {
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
            for (int i = 0; i <= n; i++) primitive(2, parent, MakeVec(x0 + (x1 - x0) * i / n, h / 2, z), MakeVec(kGrowRate, h / 2, kGrowRate), live(g_matBars), false);
            cube(parent, MakeVec((x0 + x1) / 2, h - 0.05f, z), MakeVec(x1 - x0 + kSillLift, 0.1f, 0.07f), g_matBars, false);
            cube(parent, MakeVec((x0 + x1) / 2, 0.05f, z), MakeVec(x1 - x0 + kSillLift, 0.1f, 0.07f), g_matBars, false);
            foreach (float f in new[] { 0.36f, 0.68f }) cube(parent, MakeVec((x0 + x1) / 2, h * f, z), MakeVec(x1 - x0 + 0.04f, kSillLift, 0.075f), g_matBars, false);
            if (wall) invisibleWall(parent, MakeVec((x0 + x1) / 2, h / 2, z), MakeVec(x1 - x0, h, 0.08f));
        }
        // Gitter längs
        private static void barRowZ(IntPtr parent, float z0, float z1, float x, float h) {
            // Example: 2.1 m gives 15 intervals and 16 bars. This row always gets a wall.
            int n = Math.Max(2, (int)MathF.Round((z1 - z0) / 0.14f));
            for (int i = 0; i <= n; i++) primitive(2, parent, MakeVec(x, h / 2, z0 + (z1 - z0) * i / n), MakeVec(0.035f, h / 2, 0.035f), live(g_matBars), false);
            cube(parent, MakeVec(x, h - 0.04f, (z0 + z1) / 2), MakeVec(0.08f, 0.08f, z1 - z0 + kSillLift), g_matBars, false);
            cube(parent, MakeVec(x, h * 0.55f, (z0 + z1) / 2), MakeVec(kSillLift, 0.05f, z1 - z0 + kSillLift), g_matBars, false);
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
    }
}
