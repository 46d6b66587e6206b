using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleLix {
public static partial class GameBridge {
  /// <summary>
  /// Cuts hole out of r and returns up to four pieces, so outv needs room for four. The two U
  /// strips take r's full V span. The two V strips are only as wide as the overlap in U, so no
  /// pieces overlap. Slivers thinner than 0.01 are dropped. Example: r U0..10 V0..10 minus hole
  /// U4..6 V4..6 gives U0..4, U6..10, then U4..6 V0..4 and U4..6 V6..10.
  /// </summary>
  static int frMinus(FRect r, FRect hole, FRect[] outv) {
    if (!frIntersects(r, hole)) { outv[0] = r; return 1; }
    var h = new FRect(MathF.Max(r.U0, hole.U0), MathF.Min(r.U1, hole.U1),
                      MathF.Max(r.V0, hole.V0), MathF.Min(r.V1, hole.V1));
    int n = 0;
    if (h.U0 > r.U0 + 0.01f) outv[n++] = new FRect(r.U0, h.U0, r.V0, r.V1);
    if (h.U1 < r.U1 - 0.01f) outv[n++] = new FRect(h.U1, r.U1, r.V0, r.V1);
    if (h.V0 > r.V0 + 0.01f) outv[n++] = new FRect(h.U0, h.U1, r.V0, h.V0);
    if (h.V1 < r.V1 - 0.01f) outv[n++] = new FRect(h.U0, h.U1, h.V1, r.V1);
    return n;
  }

  /// <summary>
  /// b holds a centre (b[0..2]) and half extents in x (b[3]) and z (b[5]). Each frame axis takes
  /// the absolute components of the half extents, which gives the extent of the rotated box and
  /// assumes flat axes. Example: Forward (0,0,1) gives hu = b[5].
  /// </summary>
  static FRect frOfBounds(in StoreFrame s, float[] b) {
    frameCoords(in s, new Vec3(b[0], b[1], b[2]), out float au, out float av);
    float hu = MathF.Abs(s.Forward.x) * b[3] + MathF.Abs(s.Forward.z) * b[5];
    float hv = MathF.Abs(s.Right.x) * b[3] + MathF.Abs(s.Right.z) * b[5];
    return new FRect(au - hu, au + hu, av - hv, av + hv);
  }

  static IntPtr fBox(IntPtr rt, FRect r, float y0, float y1, IntPtr mat, bool solid) {
    // Cleared first so the call's own failure state is not mixed with an earlier one.
    g_failed = false;
    // V maps to world x and U to world z, the same swap as in the rail's invisible wall.
    Vec3 c = new Vec3((r.V0 + r.V1) * 0.5f, (y0 + y1) * 0.5f, (r.U0 + r.U1) * 0.5f);
    Vec3 sz = new Vec3(r.V1 - r.V0, y1 - y0, r.U1 - r.U0);
    return primitive(3, rt, c, sz, mat, solid);
  }

  static FRect wRect(WallFrame w, float p0, float p1, float q0, float q1) {
    float[] ps = { p0, p1 }, qs = { q0, q1 };
    FRect r = new FRect(1e9f, -1e9f, 1e9f, -1e9f);
    for (int a = 0; a < 2; ++a) for (int b = 0; b < 2; ++b) {
      float u = w.CountU != 0 ? w.face * w.CountU * w.CountU + w.CountU * ps[a] : w.TileU * qs[b];
      float v = w.CountV != 0 ? w.face * w.CountV * w.CountV + w.CountV * ps[a] : w.TileV * qs[b];
      r.U0 = MathF.Min(r.U0, u); r.U1 = MathF.Max(r.U1, u);
      r.V0 = MathF.Min(r.V0, v); r.V1 = MathF.Max(r.V1, v);
    }
    return r;
  }

  // Subtract a list of rects: the pieces of r that no hole covers.
  static int frMinusAll(FRect r, FRect[] holes, int nh, FRect[] outv, int max) {
    // Every round keeps at most 16 pieces and drops any beyond that, so many holes on one rect can
    // lose area. With nh 0 the result is r itself.
    FRect[] cur = new FRect[16], next = new FRect[16];
    FRect[] tmp = new FRect[4];
    int nc = 1; cur[0] = r;
    for (int h = 0; h < nh; ++h) {
      int n = 0;
      for (int i = 0; i < nc; ++i) {
        int k = frMinus(cur[i], holes[h], tmp);
        for (int j = 0; j < k && n < 16; ++j) next[n++] = tmp[j];
      }
      Array.Copy(next, cur, n); nc = n;
    }
    // max bounds how many pieces outv receives; the count returned is the clamped one.
    nc = Math.Min(nc, max);
    Array.Copy(cur, outv, nc);
    return nc;
  }

  static bool frHitsAny(FRect r, FRect[] holes, int nh) {
    for (int h = 0; h < nh; ++h) if (frIntersects(r, holes[h])) return true;
    return false;
  }

  // A steel rail: a top bar over the whole edge, an invisible wall of the rail's
  // height, and posts along the edge; the end posts only where asked for.
  static void railEdgeEx(IntPtr rt, FRect r, float T, IntPtr steel, bool postStart, bool postEnd) {
    float height = 1.0f, bar = 0.05f;
    fBox(rt, r, T + height - bar, T + height, steel, false);
    invisibleWall(rt, new Vec3((r.V0 + r.V1) * 0.5f, T + height * 0.5f, (r.U0 + r.U1) * 0.5f),
                  new Vec3(r.V1 - r.V0, height, r.U1 - r.U0));
    // Posts run along the longer side of the rect.
    bool u = r.U1 - r.U0 > r.V1 - r.V0;
    float len = u ? r.U1 - r.U0 : r.V1 - r.V0;
    // About one post gap per unit of length, and at least one. step subtracts the bar so the last
    // post ends flush with the edge. Example: len 2.5 gives n 3 and step about 0.817, so posts
    // start at 0, 0.817, 1.633 and 2.45, the last one ending at 2.5.
    float n = MathF.Max(1f, MathF.Ceiling(len / 1.0f));
    float step = (len - bar) / n;
    for (int i = 0; i <= n; ++i) {
      // Skipped end posts let edges that meet share a single corner post.
      if (i == 0 && !postStart) continue;
      if (i == n && !postEnd) continue;
      float off = i * step;
      FRect b = u ? new FRect(r.U0 + off, r.U0 + off + bar, r.V0, r.V1)
                  : new FRect(r.U0, r.U1, r.V0 + off, r.V0 + off + bar);
      fBox(rt, b, T, T + height - bar, steel, false);
    }
  }

  static void paintWallsRegister() {
    // Walls are collected before their saved paint is loaded onto them.
    gameCall("__Project__.Scripts.Managers.PaintManager", "SetAllPaintableWalls");
    gameCall("__Project__.Scripts.Managers.PaintManager", "LoadWallPaintData");
    g_failed = false;
  }

  static void closeMessagesFor(double seconds) {
    every(1.0, seconds, closeMessagesTick);
  }

  // ---- walk up to the top floor -------------------------------------------------

  static int placeUpstairsDisplays() {
    var room = jnget(floorData(), "room") as System.Text.Json.Nodes.JsonObject;
    if (room == null || !storeFrame(out StoreFrame s)) return 0;
    // Anything no lower than half a unit below the room floor counts as upstairs.
    float floorY = s.floorY + (float)JsonNumber(jnget(room, "T")) - 0.5f;
    IntPtr T = gameClass("Display"); int n = 0;
    foreach (IntPtr d in objectsOf("Display")) {
      g_failed = false;
      if (posOf(d).y < floorY) continue;
      call(T, d, "Place", 0, null, null);
      g_failed = false; ++n;
    }
    ld_log($"floor: {n} display(s) upstairs placed again");
    return n;
  }

  // The room upstairs gets up to two pairs of shelves, back to back across its
  // middle, of randomly picked display kinds. Once they have settled they are
  // restocked and placed again a few times.
  static int furnishUpstairs() {
    var room = jnget(floorData(), "room") as System.Text.Json.Nodes.JsonObject;
    var sizes = displaySizes();
    if (room == null || sizes.Count == 0 || !storeFrame(out StoreFrame s)) return 0;
    FRect r = new FRect((float)JsonNumber(jnget(room, "u0")), (float)JsonNumber(jnget(room, "u1")),
                        (float)JsonNumber(jnget(room, "v0")), (float)JsonNumber(jnget(room, "v1")));
    float T = (float)JsonNumber(jnget(room, "T"));
    var kinds = shuffled(sizes.Keys);
    float cv = (r.V0 + r.V1) * 0.5f;
    // Keeps 1.8 clear at the start and 1.6 at the end, with 0.10 between pairs. If there are fewer
    // kinds than pairs, the kinds repeat.
    int placed = 0; float u = r.U0 + 1.8f;
    for (int i = 0; i < 2; ++i) {
      int type = kinds[i % kinds.Count];
      // Each size entry is width, depth, then two offsets handed on to spawnDisplay.
      float w = sizes[type][0], d = sizes[type][1], offv = sizes[type][2], offu = sizes[type][3];
      if (u + w > r.U1 - 1.6f) break;
      Vec3 faceA = new Vec3(-s.Right.x, 0, -s.Right.z);   // shelves along the room, faces opposite ways
      Vec3 faceB = s.Right;
      Vec3 pa = framePoint(in s, u + w * 0.5f, cv - d * 0.5f, T);
      Vec3 pb = framePoint(in s, u + w * 0.5f, cv + d * 0.5f, T);
      if (spawnDisplay(type, pa, faceA, offv, offu) == IntPtr.Zero) break;
      spawnDisplay(type, pb, faceB, offv, offu);
      ++placed; u += w + 0.10f;
    }
    ld_log($"floor: {placed} pair(s) of shelves upstairs");
    if (placed > 0) settlePendingDisplays(() => {
      restockInRounds();
      closeMessagesFor(10);
      // Places them again at 3, 6, 9 and 12 seconds, only while g_ready holds.
      for (double later = 3.0; later <= 12.0; later += 3.0)
        after(later, () => { if (g_ready) placeUpstairsDisplays(); });
    });
    closeMessagesFor(4);
    return placed;
  }

  /// <summary>
  /// A missing label or a JSON null both give the fallback.
  /// </summary>
  static string fieldLabel(JsonElement f, string fallback) {
    JsonElement lab;
    return f.TryGetProperty("label", out lab) && lab.ValueKind != JsonValueKind.Null ? jtext(lab) : fallback;
  }

  // Radial gradient over a disc: cols[0] sits on the centre and the last colour on
  // the rim, at the given stop positions.
  static void radialGradient(CanvasContext ctx, double cx, double cy, double r, Color[] cols, float[] locs) {
    using (GraphicsPath gp = new GraphicsPath()) {
      gp.AddEllipse((float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r));
      PathGradientBrush br = new PathGradientBrush(gp);
      br.CenterPoint = new PointF((float)cx, (float)cy);
      using (br) {
        int n = cols.Length;
        ColorBlend cb = new ColorBlend(n);
        for (int i = 0; i < n; ++i) {
          // In a ColorBlend for a PathGradientBrush, position 0 is the rim and 1 the centre, so
          // colours and stops are reversed. Example: locs {0, 0.55, 1} become positions {0, 0.45,
          // 1}, with the last colour first. cols and locs need equal length, and locs must run
          // from 0 to 1.
          cb.Colors[i] = cols[n - 1 - i];
          cb.Positions[i] = 1.0f - locs[n - 1 - i];
        }
        br.InterpolationColors = cb;
        ctx.Graphics.FillPath(br, gp);
      }
    }
  }

  // ---- wheel of fortune ------------------------------------------------------------------------

  // Renders the wheel of fortune image: coloured wedges with faint sparkles, gold
  // dividers, rim and hub, and each field's label written along its wedge.
  static byte[] wheelPNG(List<JsonElement> fields) {
    int n = fields.Count;
    return drawPNG(1024, 1024, o => {
      using (CanvasContext ctx = new CanvasContext(o, 1024)) {
      double szD = 1024, Ccx = szD / 2, Ccy = szD / 2, R = szD / 2.0;
      ctx.SetFill(0.36, 0.22, 0.12, 1.0);   // dark wood background
      ctx.FillRect(0, 0, szD, szD);
      double seg = (Math.PI * 2) / n;

      // 1) The wedges: each is clipped to its slice and filled with a three-stop radial
      //    gradient from a darker centre to a lighter rim.
      for (int i = 0; i < n; ++i) {
        // The context is y-up, so pi/2 is the top. As i grows the angle falls, so wedges follow
        // clockwise from the top.
        double a0 = Math.PI / 2 - i * seg, a1 = a0 - seg;
        double p = kWheelPal[i % 8, 0], c2 = kWheelPal[i % 8, 1], c3 = kWheelPal[i % 8, 2];
        // The centre plus 65 arc points, s = 0..64.
        PointF[] poly = new PointF[66];
        poly[0] = new PointF((float)Ccx, (float)Ccy);
        for (int s = 0; s <= 64; ++s) {
          double a = a0 + (a1 - a0) * s / 64.0;
          poly[s + 1] = new PointF((float)(Ccx + (R - 26) * Math.Cos(a)),
                                   (float)(Ccy + (R - 26) * Math.Sin(a)));
        }
        GraphicsState clipSave = ctx.Graphics.Save();
        using (GraphicsPath gp = new GraphicsPath()) { gp.AddPolygon(poly); ctx.Graphics.SetClip(gp, CombineMode.Intersect); }
        // Darker centre at 0.62 times the colour, then the base colour, then a rim brightened by
        // 1.12 and 0.05 and capped at 1.
        Color[] wedge = {
          Color.FromArgb(ArgbFromComponents(p * 0.62, c2 * 0.62, c3 * 0.62, 1.0)),
          Color.FromArgb(ArgbFromComponents(p, c2, c3, 1.0)),
          Color.FromArgb(ArgbFromComponents(Math.Min(1, p * 1.12 + 0.05), Math.Min(1, c2 * 1.12 + 0.05),
                                Math.Min(1, c3 * 1.12 + 0.05), 1.0))};
        radialGradient(ctx, Ccx, Ccy, (R - 26), wedge, new float[] { 0, 0.55f, 1 });
        // 3) 900 faint sparkles per wedge, seeded per wedge
        Drand48 r48 = new Drand48(LiquidSeed + i);
        for (int s = 0; s < 900; ++s) {
          // Sparkles stay between radius 120 and R - 30, so they spare the hub and the rim.
          double rr = 120 + r48.Next() * (R - 150), aa = a1 + r48.Next() * seg;
          double bright = r48.Next() < 0.5 ? 0.0 : 1.0;
          ctx.SetFill(bright, bright, bright, 0.035);
          ctx.FillEllipse(Ccx + rr * Math.Cos(aa), Ccy + rr * Math.Sin(aa), 3, 3);
        }
        // Undoes the wedge clip before the next wedge is clipped.
        ctx.Graphics.Restore(clipSave);
      }

      // 2) One soft highlight on the disc's upper-left, clipped to the disc so it ends at the
      //    rim instead of running past it.
      {
        GraphicsState clipSave = ctx.Graphics.Save();
        using (GraphicsPath gp = new GraphicsPath()) { gp.AddEllipse(26, 26, (float)(2 * R - 52), (float)(2 * R - 52)); ctx.Graphics.SetClip(gp, CombineMode.Intersect); }
        // In y-up coordinates a centre raised by 260 and moved left by 220 lies upper-left. The
        // glow fades to full transparency at its edge.
        radialGradient(ctx, Ccx - 220, Ccy + 260, 620,
          new Color[] { Color.FromArgb(ArgbFromComponents(1.0, 0.97, 0.9, 0.22)), Color.FromArgb(ArgbFromComponents(1.0, 0.97, 0.9, 0)) },
          new float[] { 0, 1 });
        ctx.Graphics.Restore(clipSave);
      }

      // 4) Dividers: three strokes each, from wide and dark to thin and light
      double[] divW = { 16, 10, 3 };
      double[,] divC = { { 0.35, 0.22, 0.08, 1.0 }, { 0.88, 0.70, 0.34, 1.0 }, { 1.0, 0.93, 0.70, 1.0 } };
      for (int i = 0; i < n; ++i) {
        double a = Math.PI / 2 - i * seg;
        double ex = Ccx + (R - 26) * Math.Cos(a), ey = Ccy + (R - 26) * Math.Sin(a);
        for (int L = 0; L < 3; ++L) {
          ctx.SetStroke(divC[L, 0], divC[L, 1], divC[L, 2], 1.0);
          ctx.SetLineWidth(divW[L]); ctx.StrokeLine(Ccx, Ccy, ex, ey);
        }
      }

      // 5) Two gold rings, the rim and the hub: each a dark outline, a gold band and a
      //    thin light line
      double[] ringR = { R - 26, 118 }; double[] ringW = { 22, 16 };
      for (int L = 0; L < 2; ++L) {
        double rr = ringR[L]; double rx = Ccx - rr, ry = Ccy - rr; double wd = 2 * rr;
        ctx.SetStroke(0.35, 0.22, 0.08, 1.0); ctx.SetLineWidth(ringW[L] + 6);
        ctx.StrokeEllipse(rx, ry, wd, wd);
        ctx.SetStroke(0.88, 0.70, 0.34, 1.0); ctx.SetLineWidth(ringW[L]);
        ctx.StrokeEllipse(rx, ry, wd, wd);
        // The light line sits a quarter of the band width outside the ring's centre line.
        double hw = ringW[L] * 0.25;
        ctx.SetStroke(1.0, 0.93, 0.70, 0.8); ctx.SetLineWidth(3);
        ctx.StrokeEllipse(rx - hw, ry - hw, wd + 2 * hw, wd + 2 * hw);
      }

      // 6) Small dark gold discs sitting on the rim at each divider line.
      for (int i = 0; i < n; ++i) {
        double a = Math.PI / 2 - i * seg;
        double ex = Ccx + (R - 26) * Math.Cos(a), ey = Ccy + (R - 26) * Math.Sin(a);
        // Drawn after the rings so the discs cover the rim where the dividers meet it.
        ctx.SetFill(0.35, 0.22, 0.08, 1.0); ctx.FillEllipse(ex - 17, ey - 17, 34, 34);  // radius 17
        ctx.SetFill(1.0, 0.88, 0.55, 1.0); ctx.FillEllipse(ex - 12, ey - 12, 24, 24);  // radius 12
      }

      // 7) The field labels along each wedge's centre line: a dark outlined pass, then
      //    the light text on top.
      for (int i = 0; i < n; ++i) {
        double mid = Math.PI / 2 - i * seg - seg / 2;
        GraphicsState rot = ctx.Graphics.Save();
        ctx.Graphics.TranslateTransform((float)Ccx, (float)Ccy);
        // Turns the frame so the label runs along the wedge's centre angle.
        ctx.Graphics.RotateTransform((float)(mid * 180 / Math.PI));
        string lab = Localize(fieldLabel(fields[i], "?")) ?? "?";     // labels are translated
        ctx.SetFill(0.22, 0.12, 0.06, 0.9); ctx.SetStroke(0.22, 0.12, 0.06, 0.9);
        // The last argument is the outline width: 12 for the dark pass, then 0 for the plain text
        // on top.
        toastLine(ctx, lab, 58, 160, -20, R - 230, 12);
        ctx.SetFill(1.0, 0.98, 0.93, 1.0); toastLine(ctx, lab, 58, 160, -20, R - 230, 0);
        ctx.Graphics.Restore(rot);
      }
    }
    });
  }

  internal static double WobbleValue(double x) {
    // Stays within 330 ± 23, so 307 to 353.
    return 330 + 14 * Math.Sin(x * 0.021) + 9 * Math.Sin(x * 0.057 + kSpawnGap);
  }

  internal static PointF ToPointF(double px, double py) {
    return new PointF((float)px, (float)py);
  }

  // 48-bit linear congruential step, result in [0, 1).
  static double NextRandom(ref RawBlock block) {
    block.Value = (25214903917UL * block.Value + 11UL) & 0xFFFFFFFFFFFFUL;
    // Divides by 2^48, so the result is in [0, 1).
    return block.Value / 281474976710656.0;
  }

  // Width of a name/title label: the wider of its two lines, capped, plus padding.
  [MethodImpl(MethodImplOptions.NoInlining)]
  static float MeasureLabelWidth(ref TitledName t) {
    bool hasName = !string.IsNullOrEmpty(t.name);
    // With no name, the title moves to the top line and takes its larger size.
    string top = hasName ? t.name : t.title;
    string bottom = hasName ? t.title : null;
    double cap = 906, widest = 0;
    for (int line = 0; line < 2; ++line) {
      string text = line == 0 ? top : bottom;
      if (string.IsNullOrEmpty(text)) continue;
      double px = (line == 0 ? 44 : 30) * kToastPx;
      // Each line is capped at 906 before the wider one is chosen. Example: 600 wide gives (600 +
      // 8) / 1.5 ≈ 405.3.
      widest = Math.Max(widest, Math.Min(cap, toastMeasure(text, px)));
    }
    return (float)((widest + 8) / 1.5);
  }

  sealed class AnomalyBody {
    public IntPtr Handle;
    public Vec3 start;
    public float rise;
    public float phase;
    public bool gravity;
  }

  sealed class BlackHoleBody {
    public IntPtr GameObject2;
    public IntPtr Body;
    public Vec3 StartPos;
    public bool product;
    public double startAt;
    public bool started;
    public int pid;
    public double eatAt = -1;
  }

  sealed class BkPiece {
    public IntPtr transform;
    public IntPtr raw;
    public bool hidden;
  }

  sealed class StoreScan {
    public StoreFrame Frame;
    public int reached;
    public readonly byte[,] cell = new byte[80, 160];
  }

  sealed class ViewerTag {
    public IntPtr Tag;
    public IntPtr Customer;
    public double Start;
    public IntPtr Raw;
    public IntPtr Texture;
  }

  // drand48-style generator: 48-bit state seeded from a 32-bit value.
  sealed class Drand48 {
    ulong x;
    public Drand48(int seed) {
      // The seed fills the top 32 bits and the low 16 are fixed at 0x330E, the drand48 seeding
      // rule, so equal seeds repeat their sequence.
      x = ((ulong)(uint)seed << 16) | 0x330EUL;
    }
    public double Next() {
      x = (25214903917UL * x + 11UL) & 0xFFFFFFFFFFFFUL;
      return x / 281474976710656.0;
    }
  }

}
}
