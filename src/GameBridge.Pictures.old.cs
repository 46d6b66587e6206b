using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace VelleLix
{
    public static partial class GameBridge
    {
        // ---- drawing helpers ----------------------------------------------------------------------

        /// <summary>Round avatar: the picture clipped to a circle, or the name's first letter on a grey disc
        ///  when there is no usable picture.</summary>
        static void cgAvatar(CanvasContext ctx, byte[] pic, string name, double x, double y, double w, double h)
        {
            var g = ctx.Graphics;
            Image img = null; MemoryStream ms = null;
            // An undecodable picture falls back to the initial disc.
            try { if (pic != null && pic.Length > 0) { ms = new MemoryStream(pic); img = Image.FromStream(ms); } }
            catch { img = null; }
            // The saved state lets Restore remove the circular clip for later drawing.
            var saved = g.Save();
            using (var clip = new System.Drawing.Drawing2D.GraphicsPath())
            {
                clip.AddEllipse((float)x, (float)y, (float)w, (float)h);
                g.SetClip(clip, System.Drawing.Drawing2D.CombineMode.Intersect);
            }
            if (img != null)
            {
                // the canvas has y pointing up; flip so the picture stands upright
                var imgSaved = g.Save();
                g.TranslateTransform((float)x, (float)(y + h));
                g.ScaleTransform(1f, -1f);
                g.DrawImage(img, 0f, 0f, (float)w, (float)h);
                g.Restore(imgSaved);
            }
            else
            {
                ctx.SetFill(0.25, 0.26, 0.29, 1d);
                ctx.FillRect(x, y, w, h);
                var initial = string.IsNullOrEmpty(name) ? "?" :
                    System.Globalization.StringInfo.GetNextTextElement(name).ToUpperInvariant();
                cgText(ctx, initial, h * 0.5, 0.9, 0.9, 0.92, x + w / 2d, y + h * 0.31, w, 1);
            }
            g.Restore(saved);
            // The image is disposed before its stream, because Image.FromStream needs the stream
            // open for the image's whole life.
            img?.Dispose();
            ms?.Dispose();
        }

        /// <summary>Wall board image with the top five of each column.</summary>
        static byte[] boardPNG()
        {
            var help = boardTop("help", 5);
            var nerv = boardTop("nerv", 5);
            return boardPNGFrom(help, nerv, boardPicsFor(help, nerv));
        }

        /// <summary>Board portraits needed for the drawing below, taken from the cache; fresh ones arrive
        /// in the background and the next redraw picks them up.</summary>
        static Dictionary<string, byte[]> boardPicsFor(List<(string Viewer, double Diamonds, string Avatar)> help,
                                                       List<(string Viewer, double Diamonds, string Avatar)> nerv)
        {
            var pics = new Dictionary<string, byte[]>();
            foreach (var row in help.Concat(nerv))
            {
                boardPicture(row.Avatar);
                // Placeholders are copied too, as empty arrays, and those draw as initials.
                if (g_boardPics != null && !string.IsNullOrEmpty(row.Avatar) &&
                    g_boardPics.TryGetValue(row.Avatar, out var pic))
                    pics[row.Avatar] = pic;
            }
            return pics;
        }

        /// <summary>Board card drawn straight into PNG bytes: a dark speckled background, a header strip,
        /// two columns of ranked rows with portraits and counts, and a footnote line at the bottom.</summary>
        static byte[] boardPNGFrom(List<(string Viewer, double Diamonds, string Avatar)> help,
                                   List<(string Viewer, double Diamonds, string Avatar)> nerv,
                                   Dictionary<string, byte[]> pics)
        {
            const int W = 1280, H = 960;
            return drawPNG(W, H, o =>
            {
                using var cg = new CanvasContext(o, H);
                cg.SetFill(0.07, 0.08, 0.085, 1d); cg.FillRect(0, 0, W, H);

                // scattered luminance specks first
                var speckRng = new Drand48(3);
                for (int pass = 0; pass < 9000; pass++)
                {
                    var v = speckRng.Next() * 0.06;
                    var rad = 1d + speckRng.Next() * 2.5;
                    cg.SetFill(0.07 + v, 0.08 + v, 0.085 + v, 0.8);
                    cg.FillEllipse(speckRng.Next() * W, speckRng.Next() * H, rad, rad);
                }
                // then a handful of soft translucent ovals over the specks
                for (int pass = 0; pass < 26; pass++)
                {
                    var rw = 120d + speckRng.Next() * 320;
                    cg.SetFill(0.80, 0.82, 0.85, 0.025);
                    cg.FillEllipse(speckRng.Next() * W - 100, speckRng.Next() * H - 50, rw, rw * 0.35);
                }
                // header strip and a green line under it
                cg.SetFill(0.02, 0.025, 0.03, 0.92); cg.FillRect(0, H - 124, W, 124);
                cg.SetFill(0.20, 0.85, 0.45, 1); cg.FillRect(0, H - 130, W, 6);
                cgText(cg, Localize("Wer hilft, wer nervt?"), 68, 1, 1, 1, W / 2d, H - 90, W - 100, 1);

                var cols = new[] { (title: Localize("TOP HELFER"),   rows: help, x: 40.0,  r: 0.20, g: 0.85, b: 0.45),
                                   (title: Localize("TOP NERVER"),  rows: nerv, x: 660.0, r: 0.96, g: 0.30, b: 0.32) };
                for (int ci = 0; ci < 2; ci++)
                {
                    double x = cols[ci].x, colWidth = 580;
                    // translucent panel behind the column
                    cg.SetFill(0, 0, 0, 0.32); cg.FillRect(x, H - 876, colWidth, 720);
                    // column title bar
                    cg.SetFill(cols[ci].r, cols[ci].g, cols[ci].b, 1); cg.FillRect(x, H - 236, colWidth, 80);
                    cgText(cg, cols[ci].title, 50, 0.04, 0.04, 0.05, x + colWidth / 2, H - 215, colWidth - 40, 1);

                    if (cols[ci].rows.Count == 0)
                    {
                        cgText(cg, ci == 0 ? Localize("Noch keiner geholfen") : Localize("Noch keiner genervt"),
                            36, 0.55, 0.56, 0.6, x + colWidth / 2, H - 510, colWidth - 60, 1);
                        cgText(cg, Localize("Schick ein Geschenk im Live!"),
                            30, 0.45, 0.46, 0.5, x + colWidth / 2, H - 565, colWidth - 60, 1);
                    }
                    else for (int i = 0; i < cols[ci].rows.Count; i++)
                    {
                        var row = cols[ci].rows[i];
                        // Rows are 124 px apart. Row 0 is at 600 and row 4 at 104, just above the
                        // footnote.
                        double ry = H - 360 - i * 124;
                        if (i % 2 == 0)
                        {
                            cg.SetFill(1, 1, 1, 0.05); cg.FillRect(x, ry - 6, colWidth, 116);
                        }
                        cgText(cg, (i + 1).ToString(CultureInfo.InvariantCulture), 46,
                            i == 0 ? cols[ci].r : 0.80, i == 0 ? cols[ci].g : 0.80, i == 0 ? cols[ci].b : 0.82,
                            x + 40, ry + 36, 60, 1);
                        byte[] pic = null;
                        // A row without a cached picture gets the initial disc.
                        if (!string.IsNullOrEmpty(row.Avatar)) pics.TryGetValue(row.Avatar, out pic);
                        cgAvatar(cg, pic, row.Viewer, x + 80, ry + 6, 92, 92);
                        cgText(cg, row.Viewer, 42, 0.96, 0.96, 0.97, x + 190, ry + 36, colWidth - 310, 0);
                        cgText(cg, FormatNumber(row.Diamonds), 44, cols[ci].r, cols[ci].g, cols[ci].b,
                            x + colWidth - 24, ry + 36, 110, 2);
                    }
                }

                cgText(cg, Localize("Geschenke im TikTok-Live lösen Aktionen im Laden aus") + "  ·  evronia.de",
                    30, 0.6, 0.61, 0.65, W / 2d, 30, W - 40, 1);
            });
        }

        /// <summary>Schedules one redraw a second later; repeated changes before it runs produce only
        /// that one pass.</summary>
        static void boardChanged()
        {
            // Requests made while the flag is set are dropped. That leaves one redraw per window
            // until the flag is cleared again.
            if (g_boardDirty) return;
            g_boardDirty = true;
            // The redraw is skipped if the bridge is no longer ready when the timer fires.
            after(1.0, () => { if (g_ready) boardRefresh(); });
        }

        /// <summary>Fetches one portrait by its URL in the background and caches it. Already known URLs are
        /// skipped, as is anything once the cache holds over 200 entries.</summary>
        static void boardPicture(string url)
        {
            if (url == null || !url.StartsWith("https://")) return;
            if (g_boardPics == null) g_boardPics = new Dictionary<string, byte[]>();
            // The check runs before the insert, so the cache can reach 201 entries: at 200 one
            // more URL is still accepted.
            if (g_boardPics.ContainsKey(url) || g_boardPics.Count > 200) return;
            // The empty array marks the URL as pending, so later calls skip it and no second
            // download starts. Until a picture arrives, readers get an empty array and cgAvatar
            // draws the initial instead.
            g_boardPics[url] = System.Array.Empty<byte>();
            Task.Run(() =>
            {
                byte[] pic;
                try { pic = downloadPicture(url, out _); }
                catch { pic = null; }
                // A failed, empty or oversized download returns early and leaves the empty
                // placeholder in place, so that URL is never tried again.
                if (pic == null || pic.Length == 0 || pic.Length > kMaxPicture) return;
                // The cache write and the redraw request are posted back rather than done on the
                // worker, so the dictionary is only changed from the posting side.
                post(() => { g_boardPics[url] = pic; boardChanged(); });
            });
        }

        /// <summary>The action catalog's "texts" translation table, re-read at most every 10 seconds;
        ///  anything without a table, translation or usable language value stays German.</summary>
        static Dictionary<string, JsonElement> actionTexts()
        {
            // A failed read also sets the timestamp, so a broken file is retried at most every 10
            // seconds.
            if (now() - s_actionTextsAt < 10d && s_actionTexts != null) return s_actionTexts;
            s_actionTextsAt = now();
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(g_dir ?? "",
                    "supermarket-actions.json")));
                var dict = new Dictionary<string, JsonElement>();
                if (doc.RootElement.TryGetProperty("texts", out var root) &&
                    root.ValueKind == JsonValueKind.Object)
                    foreach (var p in root.EnumerateObject()) dict[p.Name] = p.Value.Clone();
                s_actionTexts = dict;
            }
            catch (Exception e) { ld_log("texts: " + e.Message);
                // On failure an earlier table stays in use. Only the first failure installs an
                // empty one.
                if (s_actionTexts == null) s_actionTexts = new Dictionary<string, JsonElement>(); }
            return s_actionTexts;
        }
        static string Localize(string de)
        {
            if (string.IsNullOrEmpty(de)) return de;
            var full = (g_lang ?? "").ToLowerInvariant();
            // German is the source language, so it needs no lookup.
            if (full.StartsWith("de", StringComparison.Ordinal)) return de;
            if (!actionTexts().TryGetValue(de, out var tr) || tr.ValueKind != JsonValueKind.Object) return de;
            // Every zh variant maps to "zh" and pt-pt stays whole; other languages use two
            // letters, so "fr-ca" becomes "fr". A code shorter than two letters uses English.
            var lang = full.StartsWith("zh", StringComparison.Ordinal) ? "zh"
                : full == "pt-pt" ? "pt-pt" : full.Length >= 2 ? full.Substring(0, 2) : "en";
            var s = jstr(tr, lang);
            if (string.IsNullOrEmpty(s)) s = jstr(tr, "en");
            return string.IsNullOrEmpty(s) ? de : s;
        }

        /// <summary>Follows the player's game language; the board is redrawn once per change.</summary>
        static void followGameLanguage()
        {
            var lang = gameLanguage();
            if (string.IsNullOrEmpty(lang) || lang == g_lang) return;
            ld_log("game language: " + lang);
            g_lang = lang;
            boardChanged();
        }

        /// <summary>GDI+ toast font: Arial Rounded MT Bold when installed, else Arial Bold, else a
        ///  generic sans-serif bold.</summary>
        static FontFamily toastFont(out FontStyle style)
        {
            if (ToastGdi.family == null)
            {
                try
                {
                    var fam = new FontFamily("Arial Rounded MT Bold");
                    // The rounded face is already heavy, so it is used at Regular; Arial falls
                    // back to Bold.
                    if (fam.IsStyleAvailable(FontStyle.Regular)) { ToastGdi.family = fam; ToastGdi.style = FontStyle.Regular; }
                    else fam.Dispose();
                }
                catch (ArgumentException) { }
                if (ToastGdi.family == null)
                {
                    try { ToastGdi.family = new FontFamily("Arial"); ToastGdi.style = FontStyle.Bold; }
                    catch (ArgumentException) { ToastGdi.family = FontFamily.GenericSansSerif; ToastGdi.style = FontStyle.Bold; }
                }
            }
            style = ToastGdi.style;
            return ToastGdi.family;
        }
        static StringFormat toastFormat()
        {
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            // NoWrap and NoClip keep a toast string on one unclipped line, for both measuring and
            // outlines.
            format.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
            return format;
        }

        /// <summary>Width of a string in the toast font at pixel size `size`.</summary>
        static double toastMeasure(string s, double size)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            var fam = toastFont(out var style);
            if (ToastGdi.measure == null)
            {
                // The 1x1 bitmap exists only to provide a Graphics for measuring, and it is kept
                // for reuse.
                ToastGdi.measureBmp = new System.Drawing.Bitmap(1, 1);
                ToastGdi.measure = System.Drawing.Graphics.FromImage(ToastGdi.measureBmp);
            }
            using var font = new Font(fam, (float)size, style, GraphicsUnit.Pixel);
            using var format = toastFormat();
            var box = ToastGdi.measure.MeasureString(s, font, System.Drawing.PointF.Empty, format);
            return box.Width;
        }

        /// <summary>Outline path of a toast string: left edge at `x`, baseline at `y`, shrunk to at most
        ///  `maxW` wide, flipped for the y-up canvas.</summary>
        static System.Drawing.Drawing2D.GraphicsPath toastPath(string s, double size, double x, double y, double maxW)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            if (string.IsNullOrEmpty(s)) return path;
            var fam = toastFont(out var style);
            var width = toastMeasure(s, size);
            // The scale only shrinks, never enlarges. Max(width, 1) avoids dividing by zero for
            // text that measures zero wide.
            var scale = Math.Min(1.0, maxW / Math.Max(width, 1));
            // The glyphs are laid out with the baseline at y = 0. Shifting up by the ascent gives
            // that, because AddString places the top of the cell at the origin.
            var ascent = (float)(size * fam.GetCellAscent(style) / fam.GetEmHeight(style));
            using (var format = toastFormat())
                path.AddString(s, fam, (int)style, (float)size, new System.Drawing.PointF(0, -ascent), format);
            // The negative y scale mirrors the path for the y-up canvas. The offsets then move the
            // baseline to (x, y) and the left edge to x.
            using (var xform = new System.Drawing.Drawing2D.Matrix((float)scale, 0f, 0f, (float)-scale, (float)x, (float)y))
                path.Transform(xform);
            return path;
        }

        /// <summary>Fills a text path and, for bold > 0, strokes it with the same brush at that width.</summary>
        static void paintText(System.Drawing.Graphics g, System.Drawing.Drawing2D.GraphicsPath p, Brush b, double bold)
        {
            if (p.PointCount == 0) return;
            g.FillPath(b, p);
            if (bold <= 0) return;
            using var pen = new Pen(b, (float)bold) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            g.DrawPath(pen, p);
        }

        /// <summary>One toast string in the canvas' fill, stroked in its stroke color for bold > 0.</summary>
        static void toastLine(CanvasContext ctx, string s, double size, double x, double y, double maxW, double bold)
        {
            using var path = toastPath(s, size, x, y, maxW);
            if (path.PointCount == 0) return;
            ctx.Graphics.FillPath(ctx.FillBrush, path);
            if (bold <= 0) return;
            using var pen = new Pen(ctx.StrokeColor, (float)bold) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            ctx.Graphics.DrawPath(pen, path);
        }

        /// <summary>A soft drop shadow: the path filled and stroked five times at growing widths, offset by
        ///  (dx, dy), each pass with an alpha that adds up to `alpha`.</summary>
        static void softShadow(System.Drawing.Graphics g, System.Drawing.Drawing2D.GraphicsPath p,
                               double bold, double dx, double dy, double blur, double alpha)
        {
            if (p.PointCount == 0) return;
            // Five passes of alpha p cover like 1-(1-p)^5, so p = 1-(1-alpha)^0.2 makes them add
            // up to alpha. For alpha 0.85: 0.15^0.2 ≈ 0.684, so p ≈ 0.316.
            var perPass = 1d - Math.Pow(1d - alpha, 0.2);
            var saved = g.Save();
            g.TranslateTransform((float)dx, (float)dy);
            using var shade = new SolidBrush(Color.FromArgb(ArgbFromComponents(0, 0, 0, perPass)));
            for (int j = 5; j >= 1; j--)   // outermost rim first so inner passes land on top
            {
                g.FillPath(shade, p);
                // Pen width grows with j. For bold 0 and blur 10 the widths are 16, 12.8, 9.6, 6.4
                // and 3.2.
                using var pen = new Pen(shade.Color, (float)(bold + blur * 1.6 * j / 5));
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                g.DrawPath(pen, p);
            }
            g.Restore(saved);
        }

        /// <summary>Rainbow at soft saturation for hue `h` in 0..1; no channel drops below 0.18.</summary>
        static Color rainbow(double h)
        {
            double soft(double v) => 0.18 + 0.82 * Math.Max(0d, Math.Min(1d, v));
            // Only the fractional part of the hue is used, so 1.25 and 0.25 give the same color
            // and any value wraps into 0..1.
            h -= Math.Floor(h);
            // These are triangle waves over the hue. At h = 0, r = 2 and g, b ≤ 0; after clamping
            // and softening that is (1, 0.18, 0.18).
            var r = Math.Abs(h * 6d - 3d) - 1d;
            var g = 2d - Math.Abs(h * 6d - 2d);
            var b = 2d - Math.Abs(h * 6d - 4d);
            return Color.FromArgb(ArgbFromComponents(soft(r), soft(g), soft(b), 1d));
        }

        /// <summary>Fills a text path with a horizontal, tiled rainbow gradient of one `period`, shifted by
        ///  `phase` periods.</summary>
        static void rainbowFill(System.Drawing.Graphics g, System.Drawing.Drawing2D.GraphicsPath p,
                                double bold, double x0, double x1, double period, double phase)
        {
            // The phase moves the gradient start left by that share of a period. With period 651
            // (W*0.7) and phase 0.3, ox = -195.3.
            var ox = (float)(x0 - period * phase);
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new System.Drawing.PointF(ox, 0f), new System.Drawing.PointF(ox + (float)period, 0f),
                Color.Red, Color.Red);
            var blend = new System.Drawing.Drawing2D.ColorBlend(7);
            // Seven stops spread over 0..1. The last hue, 1, wraps to the same color as the first,
            // so tiled periods join without a seam.
            for (int c = 0; c < 7; c++) { blend.Colors[c] = rainbow(c / 6.0); blend.Positions[c] = c / 6f; }
            brush.InterpolationColors = blend;
            // Tile repeats the one-period gradient across text wider than a period.
            brush.WrapMode = System.Drawing.Drawing2D.WrapMode.Tile;
            paintText(g, p, brush, bold);
        }

        /// <summary>Toast text as ten stacked slices of 930x156 px: the name large with the title below, or
        ///  the title alone, each slice with the rainbow shifted a further tenth of a period.</summary>
        static byte[] toastTextPNG(string title, string name)
        {
            const int W = 930, H = 156;
            var big = string.IsNullOrEmpty(name) ? title : name;
            var small = string.IsNullOrEmpty(name) ? null : title;
            double bigSize = 66, smallSize = 45;
            // The big line sits higher when alone. That gives 51.48 px from the slice bottom
            // alone, or 78 px above the title at 21.84 px.
            var bigY = string.IsNullOrEmpty(small) ? H * 0.33 : H * 0.5;
            var smallY = H * 0.14;
            double x = 8, maxW = W - 24;
            return drawPNG(W, H * 10, o =>
            {
                using var cg = new CanvasContext(o, H * 10);
                using var bigPath = toastPath(big, bigSize, x, bigY, maxW);
                using var smallPath = toastPath(small, smallSize, x, smallY, maxW);
                using var dark = new SolidBrush(Color.FromArgb(ArgbFromComponents(0.03, 0.03, 0.04, 0.95)));
                for (int slice = 0; slice < 10; slice++)
                {
                    var saved = cg.Graphics.Save();
                    // Slice n is drawn n*156 px up, and its rainbow is shifted by n/10 of a
                    // period.
                    cg.Graphics.TranslateTransform(0f, slice * H);
                    // The clip keeps each slice's shadow strokes from bleeding into the
                    // neighboring slice.
                    cg.Graphics.SetClip(new RectangleF(0f, 0f, W, H), System.Drawing.Drawing2D.CombineMode.Intersect);
                    softShadow(cg.Graphics, bigPath, 0, 0, -3, 10, 0.85);
                    softShadow(cg.Graphics, smallPath, 0, 0, -3, 10, 0.85);
                    // The dark fill goes under the rainbow so the semi-transparent gradient edges
                    // rest on a solid base.
                    paintText(cg.Graphics, bigPath, dark, 0);
                    paintText(cg.Graphics, smallPath, dark, 0);
                    rainbowFill(cg.Graphics, bigPath, 0, 0, W, W * 0.7, slice / 10d);
                    rainbowFill(cg.Graphics, smallPath, 0, 0, W, W * 0.7, slice / 10d);
                    cg.Graphics.Restore(saved);
                }
            });
        }

        /// <summary>Width of the toast text, or the default width when measuring fails.</summary>
        static float toastTextWidth(string title, string name)
        {
            var label = new TitledName { name = name, title = title };
            // If measuring throws, the banner still shows, using the fixed default width.
            try { return MeasureLabelWidth(ref label); }
            catch (Exception ex) { ld_log("toast width: " + ex.GetType().Name + ": " + ex.Message); return kToastTextW; }
        }

        /// <summary>Toast avatar: a round picture on a dark disc with a soft shadow, 156 px square.</summary>
        static byte[] toastAvatarPNG(byte[] pic, string name)
        {
            const int D = 156;
            return drawPNG(D, D, o =>
            {
                using var cg = new CanvasContext(o, D);
                using var disc = new System.Drawing.Drawing2D.GraphicsPath();
                disc.AddEllipse(10, 10, D - 20, D - 20);
                softShadow(cg.Graphics, disc, 0, 0, -2, 8, 0.3);
                cg.SetFill(0, 0, 0, 0.5);
                cg.FillEllipse(10, 10, D - 20, D - 20);
                cgAvatar(cg, pic, name, 10, 10, D - 20, D - 20);
            });
        }
        /// <summary>Release one toast's textures and objects.</summary>
        static void toastFree(Toast t)
        {
            texPoolPut(ref t.AvatarTexture);
            texPoolPut(ref t.TextTexture);
            freeHandle(ref t.AvatarObject, false);
            freeHandle(ref t.TextObject, false);
            freeHandle(ref t.Root, true);
            g_failed = false;
        }

        /// <summary>Logo outline from a command table: 0 move, 1 line, 2 cubic bezier, anything else
        ///  closes the figure. Y points down in the table and is flipped here.</summary>
        static System.Drawing.Drawing2D.GraphicsPath logoPath(float[] c, double sc, double ox, double oy)
        {
            // Y is mirrored against a fixed value so the table's downward y reads upward on the
            // canvas, then scaled and offset.
            System.Drawing.PointF M(int i) => new((float)(ox + c[i] * sc), (float)(oy + (244.52 - c[i + 1]) * sc));
            var gp = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding);
            var cur = default(System.Drawing.PointF);
            for (int i = 0; i < c.Length;)
                switch ((int)c[i++])
                {
                    case 0: gp.StartFigure(); cur = M(i); i += 2; break;
                    case 1: { var q = M(i); gp.AddLine(cur, q); cur = q; i += 2; break; }
                    // The two control points come first, then the end point at i+4, which becomes
                    // the new current point.
                    case 2: { var q = M(i + 4); gp.AddBezier(cur, M(i), M(i + 2), q); cur = q; i += 6; break; }
                    // A close reads only its opcode, so i has already moved past it.
                    default: gp.CloseFigure(); break;
                }
            return gp;
        }
        static byte[] logoPNG()
        {
            return drawPNG(396, 112, o =>
            {
                using var cg = new CanvasContext(o, 112f);
                const double sc = 0.34353018158023885, ox = 10, oy = 14;
                using var mark = logoPath(kEvroniaMark, sc, ox, oy);
                using var word = logoPath(kEvroniaWord, sc, ox, oy);
                softShadow(cg.Graphics, mark, 0, 0, -2, 6, 0.7);
                softShadow(cg.Graphics, word, 0, 0, -2, 6, 0.7);
                using var hard = new SolidBrush(Color.FromArgb(ArgbFromComponents(0.133, 0.773, 0.373, 1)));
                cg.Graphics.FillPath(hard, mark);
                cg.SetFill(1, 1, 1, 1);
                cg.Graphics.FillPath(cg.FillBrush, word);
            });
        }

        /// <summary>Shows a toast banner: the avatar and text images are drawn on the drawing thread, then
        ///  handed back to the main thread.</summary>
        public static void showBanner(string title, string line, float seconds)
        {
            if (title == null) title = "";
            if (line == null) line = "";
            var url = g_actionAvatar != null && g_actionAvatar.StartsWith("https://", StringComparison.Ordinal)
                ? g_actionAvatar : "";
            // This only starts the download. A first banner for a new URL gets no picture and
            // shows the initial.
            if (url.Length > 0) boardPicture(url);
            byte[] pic = null;
            if (url.Length > 0) g_boardPics?.TryGetValue(url, out pic);
            onDrawThread(() =>
            {
                // The initial comes from the name line, or from the title when there is no name.
                var avPNG = toastAvatarPNG(pic, line.Length > 0 ? line : title);
                var txPNG = toastTextPNG(title, line);
                var textW = toastTextWidth(title, line);
                // A banner finished after the bridge stopped being ready is dropped.
                post(() => { if (g_ready) showBannerDrawn(title, line, seconds, url, pic, avPNG, txPNG, textW); });
            });
        }

        // ---- wall board: who helps / who nervs ----------------------------------------------------

        /// <summary>Counts one report for a wall-board column; the columns are cleared after six hours
        ///  without an update and trimmed to the top 200 once they pass 300 names.</summary>
        static void boardCount(string sign, string name, string avatar, int count)
        {
            if (g_coopRoleNow == 2) return;
            var col = sign == "pos" ? "help" : sign == "neg" ? "nerv" : null;
            if (col == null || string.IsNullOrEmpty(name)) return;
            var d = boardData();
            var now = wallNow();
            // After 21600 s (six hours) without a report, both columns start empty again.
            if (now - JsonNumber(jnget(d, "updated")) > 21600) { d["help"] = new JsonObject(); d["nerv"] = new JsonObject(); }
            d["updated"] = now;
            var people = (JsonObject)d[col];
            var cur = jnget(people, name) as JsonObject;
            if (cur == null) { cur = new JsonObject(); people[name] = cur; }
            // A count of zero or less still adds one.
            cur["n"] = (int)JsonNumber(jnget(cur, "n")) + Math.Max(1, count);
            cur["t"] = now;
            if (!string.IsNullOrEmpty(avatar)) cur["avatar"] = avatar;
            // Trimming happens only past 300 names and cuts down to 200, so the ranking is not
            // re-sorted on every report.
            if (people.Count > 300)
            {
                var keep = new HashSet<string>(boardTop(col, 200).Select(r => r.Item1));
                foreach (var k in people.Select(p => p.Key).ToList()) if (!keep.Contains(k)) people.Remove(k);
            }
            boardSave();
            boardChanged();
        }

        /// <summary>Searches a grid of spots in front of the store for the board: floor found by a downward
        ///  ray near the store's floor height, on the first pass nothing overhead, pushed toward a wall
        ///  found ahead, and the board's volume free of colliders.</summary>
        static bool boardSpot(out Vec3 at, out Vec3 fwd)
        {
            at = fwd = default;
            if (!storeFrame(out var f)) return false;
            float[] rows = { -1.5f, -2.2f, -3f };
            float[] cols = { -4.5f, -5.5f, -3.5f, -6.5f, -7.5f, 5.5f, 6.5f, 7.5f };
            // The second pass drops the nothing-overhead rule and is used only when no open-sky
            // spot passes.
            for (int pass = 0; pass < 2; pass++)
                for (int ri = 0; ri < rows.Length; ri++)
                    for (int ci = 0; ci < cols.Length; ci++)
                    {
                        if (!rayHit(framePoint(f, rows[ri], cols[ci], 4), new Vec3(0, -1, 0),
                                    kToastGap, out var h))
                            continue;
                        // The hit must lie within kToastPx of the store floor height, which
                        // rejects shelves and roofs below the probe.
                        if (MathF.Abs(h.y - f.floorY) > kToastPx) continue;
                        // first pass: only spots with nothing overhead
                        if (pass == 0 && rayHit(new Vec3(h.x, h.y + 0.4f, h.z), new Vec3(0, 1, 0), 8, out _))
                            continue;
                        // nearest wall ahead, probed at three heights and three side offsets
                        float extra = 99;
                        // The probes run at heights 0.9, 1.9 and 2.9 and at sides -1.2, 0 and 1.2.
                        // The 1.21 bound keeps float drift from losing the last side.
                        for (float u = 0.9f; u <= 2.95f; u += 1f)
                            for (float side = -1.2f; side <= 1.21f; side += 1.2f)
                            {
                                var o = new Vec3(h.x + f.Right.x * side, h.y + u, h.z + f.Right.z * side);
                                if (rayHit(o, f.Forward, 4, out var t))
                                    extra = MathF.Min(extra, (t.x - o.x) * f.Forward.x + (t.z - o.z) * f.Forward.z);
                            }
                        // If no probe hits, extra stays 99 and the spot is not moved.
                        if (extra < 4)
                        {
                            // The board stops 0.24 short of the wall.
                            var v = extra - 0.24f;
                            h = new Vec3(h.x + f.Forward.x * v, h.y, h.z + f.Forward.z * v);
                        }
                        // the board's volume must be free of colliders
                        var mapDim = new Vec3(kToastPx, 1.35f, 0.12f);
                        // The checked box is centred 1.75 above the floor and 0.10 behind the
                        // spot.
                        var mapPos = new Vec3(h.x - f.Forward.x * 0.10f, h.y + 1.75f, h.z - f.Forward.z * 0.10f);
                        if (overlapCount(mapPos, mapDim, f.Rotation) == 0)
                        { at = h; fwd = f.Forward; return true; }
                    }
            return false;
        }

        static bool boardReset()
        {
            var d = boardData();
            d["help"] = new JsonObject(); d["nerv"] = new JsonObject();
            d["updated"] = wallNow();
            boardSave();
            boardRefresh();
            return true;
        }

        /// <summary>
        /// The floor file sits next to the board file.
        /// </summary>
        static string floorPath() => Path.Combine(Path.GetDirectoryName(boardPath()), "supermarket-floor.json");

        static JsonObject floorData()
        {
            return g_floor ?? (g_floor = readJsonObject(floorPath()) ?? new JsonObject());
        }
        static void floorSave() => writeJsonObject(floorPath(), floorData());

        /// <summary>
        /// Strict comparisons mean rectangles that only touch at an edge do not count as
        /// intersecting.
        /// </summary>
        static bool frIntersects(FRect a, FRect b) => a.U0 < b.U1 && b.U0 < a.U1 && a.V0 < b.V1 && b.V0 < a.V1;
    }
}
