/*
 * Keeps a saved two-sided ranking of gift senders ("help" and "nerv"), draws it as a board
 * picture, and shows animated toast banners stacked at the top left of the screen. boardCount
 * updates the JSON tree, saves it and calls boardChanged, which merges bursts of changes into one
 * delayed boardRefresh; boardRefresh ranks the top five per side, gathers cached avatars and hands
 * the drawing to the draw thread. boardPicture downloads avatar pictures in the background into
 * g_boardPics, which both the board and the toasts read. showBanner renders the toast pixels on
 * the draw thread, posts back to showBannerDrawn to build the canvas objects, and toastTick then
 * animates every toast each frame until none remain. Texts are German strings, translated through
 * a JSON file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace VelleLix;

public static partial class GameBridge
{
    // ---------------- file I/O -----------------------------------------

    private static void writeJsonObject(string path, JsonObject o)
    {
        try
        {
            // Writing to a side file and then moving it over the target with overwrite means the
            // target never holds a half-written file; any I/O error is only logged, so callers
            // cannot tell that a save failed.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString());
            File.Move(tmp, path, true);
        }
        catch (Exception e) { ld_log("save " + Path.GetFileName(path) + ": " + e.Message); }
    }

    // ---------------- ranking and rendering helpers -------------------

    private static JsonObject boardData()
    {
        // Loaded once and cached, so every later edit goes into this one in-memory tree, and
        // boardSave writes that tree out.
        if (g_board != null) return g_board;
        // When readJsonObject gives null, the board starts empty.
        g_board = readJsonObject(boardPath()) ?? new JsonObject();
        // Guarantees both sides are objects, replacing any other value, so boardTop and boardCount
        // can cast board[side] without checking.
        foreach (var side in new[] { "help", "nerv" })
            if (!(jnget(g_board, side) is JsonObject)) g_board[side] = new JsonObject();
        // A "spot" key in the loaded data is dropped, so the next save does not write it back.
        g_board.Remove("spot");
        return g_board;
    }

    private static void boardSave() => writeJsonObject(boardPath(), boardData());

    /// <summary>
    /// Returns up to n rows (name, count, avatar URL) for one side, highest count first.
    /// </summary>
    private static List<(string name, double score, string pic)> boardTop(string side, int n)
    {
        // As coop role 2, the host's shared list is used in the order it came, and the local board
        // is not read at all.
        if (g_coopRoleNow == 2 && g_boardShared != null && g_boardShared.TryGetValue(side, out var shared))
            return shared.Take(n).ToList();
        var bucket = (JsonObject)boardData()[side];
        var names = bucket.Select(p => p.Key).ToList();
        // Higher "n" ranks first; on equal counts the larger "t" (the more recent update) wins.
        // For example, a with n=5, t=100 and b with n=5, t=200 sort as b, a.
        names.Sort((a, b) =>
        {
            double na = JsonNumber(jnget(bucket[a], "n")), nb = JsonNumber(jnget(bucket[b], "n"));
            if (na != nb) return na > nb ? -1 : 1;
            return JsonNumber(jnget(bucket[b], "t")).CompareTo(JsonNumber(jnget(bucket[a], "t")));
        });
        var top = new List<(string, double, string)>();
        foreach (var name in names)
        {
            if (top.Count >= n) break;
            // A missing avatar becomes "", so callers only need to test for null or empty.
            top.Add((name, JsonNumber(jnget(bucket[name], "n")), JsonString(jnget(bucket[name], "avatar")) ?? ""));
        }
        return top;
    }

    /// <summary>
    /// Draws one line of kFont bold text whose left edge sits at x (align 0), whose centre sits at
    /// x (align 1), or whose right edge sits at x (any other align).
    /// </summary>
    private static void cgText(CanvasGraphics ctx, string s, double size, double r, double g, double b, double x, double y, double maxW, int align)
    {
        if (string.IsNullOrEmpty(s)) return;
        var tw = textWidth(s, kFont, true, size);
        // Text is only ever shrunk, never enlarged, to fit maxW; the floor of 1 keeps a zero width
        // from dividing by zero. For example, tw=400 and maxW=200 give k=.5, so a centred line
        // starts at x-100.
        var k = Math.Min(1, maxW / Math.Max(tw, 1));
        var left = align switch { 0 => x, 1 => x - tw * k / 2, _ => x - tw * k };
        // The shape is built at size*k, so the drawn width matches the tw*k that was used for
        // alignment.
        var shape = textImg(s, kFont, true, size * k, 2);
        if (shape == null) return;
        using var brush = new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(r, g, b, 1)));
        paintText(ctx.g, new TextShape { img = shape, posX = left, posY = y }, brush, 0);
    }

    private static void cgAvatar(CanvasGraphics ctx, byte[] pic, string name, double x, double y, double w, double h)
    {
        var g = ctx.g; Image img = null; MemoryStream ms = null;
        // Bytes that fail to decode leave img null, and the initial-letter fallback is drawn
        // instead. The stream stays open until the end because an image loaded from a stream needs
        // that stream for as long as it lives.
        try { if (pic != null && pic.Length > 0) { ms = new MemoryStream(pic); img = Image.FromStream(ms); } }
        catch { img = null; }
        var state = g.Save();
        // The ellipse clip is intersected with any existing clip and undone by the Restore at the
        // end.
        using (var path = new GraphicsPath()) { path.AddEllipse((float)x, (float)y, (float)w, (float)h); g.SetClip(path, CombineMode.Intersect); }
        if (img != null)
        {
            var pp = g.Save();
            // This canvas's y axis runs upward (the title strip sits at y 836–960), so the image
            // is drawn mirrored from its bottom edge to appear upright.
            g.TranslateTransform((float)x, (float)(y + h)); g.ScaleTransform(1, -1);
            g.DrawImage(img, 0, 0, (float)w, (float)h);
            g.Restore(pp);
        }
        else
        {
            // With no usable picture (null, empty marker or a decoding failure), a grey disc
            // carries the name's first letter.
            ctx.SetFill(.25, .26, .29, 1); ctx.FillRect(x, y, w, h);
            // Takes the first text element rather than the first char, so a surrogate pair or a
            // combined letter is not cut in half; a null or empty name shows "?".
            var ch = !string.IsNullOrEmpty(name) ? new StringInfo(name).SubstringByTextElements(0, 1).ToUpperInvariant() : "?";
            cgText(ctx, ch, h * .5, .9, .9, .92, x + w / 2, y + h * .31, w, 1);
        }
        // The clip is undone, and then the image is disposed before its stream.
        g.Restore(state); img?.Dispose(); ms?.Dispose();
    }

    /// <summary>
    /// Draws the board at once, using only the pictures that are already cached.
    /// </summary>
    private static byte[] boardPNG()
    {
        var help = boardTop("help", 5);
        var nerv = boardTop("nerv", 5);
        return boardPNGFrom(help, nerv, boardPicsFor(help, nerv));
    }

    /// <summary>
    /// Requests each row's avatar, which may start a download, and collects what the cache already
    /// holds. A pending or failed URL maps to an empty array, which cgAvatar treats as no picture.
    /// </summary>
    private static Dictionary<string, byte[]> boardPicsFor(List<(string, double, string)> help, List<(string, double, string)> nerv)
    {
        var pics = new Dictionary<string, byte[]>();
        foreach (var entry in help.Concat(nerv))
        {
            boardPicture(entry.Item3);
            if (g_boardPics != null && !string.IsNullOrEmpty(entry.Item3)
                && g_boardPics.TryGetValue(entry.Item3, out var pb)) pics[entry.Item3] = pb;
        }
        return pics;
    }

    private static byte[] boardPNGFrom(List<(string, double, string)> help,
                                       List<(string, double, string)> nerv,
                                       Dictionary<string, byte[]> pics)
    {
        return drawPNG(1280, 960, o =>
        {
            // The CanvasGraphics is given the 960 px height.
            using var ctx = new CanvasGraphics(o, 960);
            // Store HUD: near-neutral charcoal with restrained green and red lights.
            ctx.SetFill(.07, .08, .085, 1); ctx.FillRect(0, 0, 1280, 960);
            // A fixed seed makes the speckled background come out the same on every redraw.
            var rnd = new Drand48(3);
            // 9000 dots of 1 to 3.5 px, up to .06 lighter than the background.
            for (var i = 0; i < 9000; i++)
            {
                double v = rnd.Next() * .06, r2 = 1 + rnd.Next() * 2.5;
                ctx.SetFill(.07 + v, .08 + v, .085 + v, .8);
                double x1 = rnd.Next() * 1280, y1 = rnd.Next() * 960;
                ctx.FillEllipse(x1, y1, r2, r2);
            }
            // 26 faint flat ellipses, 120–440 px wide and .35 as tall, offset so that some run off
            // the edges.
            for (var i = 0; i < 26; i++)
            {
                double r = 120 + rnd.Next() * 320;
                ctx.SetFill(.8, .82, .85, .025);
                double x2 = rnd.Next() * 1280 - 100, y2 = rnd.Next() * 960 - 50;
                ctx.FillEllipse(x2, y2, r, r * .35); // soft glow
            }
            // Dark title strip with a green rule beneath it.
            ctx.SetFill(.02, .025, .03, .92); ctx.FillRect(0, 836, 1280, 124);
            ctx.SetFill(.2, .85, .45, 1); ctx.FillRect(0, 830, 1280, 6);
            cgText(ctx, Localize("Wer hilft, wer nervt?"), 68, 1, 1, 1, 640, 870, 1180, 1);
            // Each tuple holds the heading, the rows, the left x and the heading colour. Two 580
            // px columns at x 40 and 660 leave 40 px at both edges and between them.
            var cols = new[] { (Localize("TOP HELFER"), help, 40.0, .20, .85, .45), (Localize("TOP NERVER"), nerv, 660.0, .96, .30, .32) };
            for (var side = 0; side < 2; side++)
            {
                var (head, rows, x, hr, hg, hb) = cols[side];
                const double colW = 580;
                ctx.SetFill(0, 0, 0, .32); ctx.FillRect(x, 84, colW, 720);
                ctx.SetFill(hr, hg, hb, 1); ctx.FillRect(x, 724, colW, 80);
                // Keep the heading centered within its color bar.
                cgText(ctx, head, 50, .04, .04, .05, x + colW / 2, 745, colW - 40, 1);
                // A side with no entries gets a two-line placeholder instead of rows.
                if (rows.Count == 0)
                {
                    cgText(ctx, side != 0 ? Localize("Noch keiner genervt") : Localize("Noch keiner geholfen"), 36, .55, .56, .60,
                           x + colW / 2, 450, colW - 60, 1);
                    cgText(ctx, Localize("Schick ein Geschenk im Live!"), 30, .45, .46, .50, x + colW / 2, 395, colW - 60, 1);
                }
                for (var i = 0; i < rows.Count; i++)
                {
                    var (nm, n, avatar) = rows[i];
                    // Row 0 sits at y 600 and each further row 124 lower, so row 4 (y 104, stripe
                    // from 98) stays above the column's bottom at 84.
                    var ty = 600 - i * 124;
                    if (i % 2 == 0) { ctx.SetFill(1, 1, 1, .05); ctx.FillRect(x, ty - 6, colW, 116); }
                    // The rank number is drawn in the side's colour for first place and in grey
                    // for the other places.
                    cgText(ctx, (i + 1).ToString(CultureInfo.InvariantCulture), 46, i == 0 ? hr : .80, i == 0 ? hg : .80, i == 0 ? hb : .82,
                           x + 40, ty + 36, 60, 1);
                    // A row without an avatar, or whose picture is not cached, passes null and
                    // gets the initial letter.
                    byte[] pic = null; if (!string.IsNullOrEmpty(avatar)) pics.TryGetValue(avatar, out pic);
                    cgAvatar(ctx, pic, nm, x + 80, ty + 6, 92, 92);
                    cgText(ctx, nm, 42, .96, .96, .97, x + 190, ty + 36, 270, 0);
                    // The count is right-aligned 24 px inside the column and squeezed into 110 px.
                    cgText(ctx, fmt(n), 44, hr, hg, hb, x + colW - 24, ty + 36, 110, 2);
                }
            }
            cgText(ctx, Localize("Geschenke im TikTok-Live lösen Aktionen im Laden aus") + "  ·  giftshop.example",
                   30, .60, .61, .65, 640, 30, 1200, 1);
        });
    }

    private static void boardChanged()
    {
        // While a refresh is pending, further changes add nothing; they are picked up by that one
        // refresh.
        if (g_boardDirty) return;
        g_boardDirty = true;
        // After the delay, the refresh runs only if g_ready is set at that moment.
        after(1, () => { if (g_ready) boardRefresh(); });
    }

    // Redraws the board from the current ranking: the picture is drawn on the draw thread and
    // put up by boardRefreshDrawn. As host, the ranking also goes out to the other players.
    private static void boardRefresh()
    {
        // Cleared first, so a change from here on schedules the next refresh.
        g_boardDirty = false;
        // The ranking is published first, so other players get it in the same pass.
        coopPublishBoard();
        // The ranking and pictures are gathered on this thread; only the drawing goes to the draw
        // thread, through the job object.
        var job = new BoardRefresh { help = boardTop("help", 5), nerv = boardTop("nerv", 5) };
        job.pics = boardPicsFor(job.help, job.nerv);
        onDrawThread(job.RefreshBoard);
    }

    private static void boardPicture(string url)
    {
        // Only https URLs are fetched; anything else, including null, is ignored.
        if (url == null || !url.StartsWith("https://")) return;
        g_boardPics ??= new Dictionary<string, byte[]>();
        // One download per URL; once the cache holds more than 200 entries, no new URLs are added.
        if (g_boardPics.ContainsKey(url) || g_boardPics.Count > 200) return;
        // The empty marker is set before the task starts, so a second call for the same URL does
        // not start another download.
        g_boardPics[url] = Array.Empty<byte>();
        Task.Run(() =>
        {
            byte[] data = null;
            try { data = downloadPicture(url, out _); }
            catch { data = null; }
            // On failure keep the empty marker so the initials fallback never
            // triggers a repeated download loop.
            if (data == null || data.Length == 0 || data.Length > kMaxPicture) return;
            // The result is handed back through post, so g_boardPics is written from the posting
            // thread rather than the download task. Oversized or empty results are dropped.
            post(() => { g_boardPics[url] = data; boardChanged(); });
        });
    }

    // ---------------- texts and toast ----------------------------------

    private static Dictionary<string, JsonElement> actionTexts()
    {
        // The JSON rarely changes; re-reading it at most every ten seconds
        // keeps the render thread lean.
        if (now() - s_actionTextsAt < 10 && s_actionTexts != null) return s_actionTexts;
        // The time stamp is set before reading, so a failed read is also retried only after ten
        // seconds.
        s_actionTextsAt = now();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(g_dir ?? "", "supermarket-actions.json")));
            var map = new Dictionary<string, JsonElement>();
            // Only the "texts" object is read. Each value is cloned because the parsed document is
            // disposed at the end of the using.
            if (doc.RootElement.TryGetProperty("texts", out var texts) && texts.ValueKind == JsonValueKind.Object)
                foreach (var p in texts.EnumerateObject()) map[p.Name] = p.Value.Clone();
            s_actionTexts = map;
        }
        catch (Exception e)
        {
            ld_log("texts: " + e.Message);
            // On failure the previous map is kept, or an empty one is used when there is none yet.
            s_actionTexts ??= new Dictionary<string, JsonElement>();
        }
        return s_actionTexts;
    }

    // German strings are the source of truth. Other languages are looked up in
    // supermarket-actions.json by their two-letter code (Chinese as "zh",
    // pt-PT as a whole), falling back to English, then to German.
    private static string Localize(string de)
    {
        if (string.IsNullOrEmpty(de)) return de;
        // For example, "pt-BR" looks up "pt", "zh-Hans" looks up "zh" and "pt-PT" looks up
        // "pt-pt"; an empty or one-letter code looks up "en".
        var code = (g_lang ?? "").ToLowerInvariant();
        if (code.StartsWith("de", StringComparison.Ordinal)) return de;
        // Strings without an entry, or whose entry is not an object, stay German.
        if (!actionTexts().TryGetValue(de, out var entry) || entry.ValueKind != JsonValueKind.Object) return de;
        string key = code.StartsWith("zh", StringComparison.Ordinal) ? "zh"
            : code == "pt-pt" ? "pt-pt"
            : code.Length >= 2 ? code[..2] : "en";
        var v = JsonString(entry, key);
        if (string.IsNullOrEmpty(v)) v = JsonString(entry, "en");
        return string.IsNullOrEmpty(v) ? de : v;
    }

    // The language the game's own localisation has selected, as its locale code ("de", "pt-BR",
    // "zh-Hans"); null when there is none to read.
    private static string gameLanguage()
    {
        // The two class lookups happen once; if either fails, this method returns null from then
        // on.
        if (!s_localizationTried)
        {
            s_localizationTried = true;
            s_localizationK = klassOf("Unity.Localization.dll", "UnityEngine.Localization.Settings", "LocalizationSettings");
            s_localeK = klassOf("Unity.Localization.dll", "UnityEngine.Localization", "Locale");
        }
        if (s_localizationK == IntPtr.Zero || s_localeK == IntPtr.Zero) return null;
        var locale = call(s_localizationK, IntPtr.Zero, "get_SelectedLocale", 0, null);
        // The boxed LocaleIdentifier starts with its code string.
        var id = locale == IntPtr.Zero ? IntPtr.Zero : call(s_localeK, locale, "get_Identifier", 0, null);
        g_failed = false;
        // The first pointer-sized field of the boxed identifier is read as the code string.
        var code = id == IntPtr.Zero ? IntPtr.Zero : Unbox<nint>(id);
        return code == IntPtr.Zero ? null : il2str(code);
    }

    private static void followGameLanguage()
    {
        var lang = gameLanguage();
        // Nothing happens when no language can be read or when it has not changed.
        if (string.IsNullOrEmpty(lang) || lang == g_lang) return;
        ld_log("game language: " + lang);
        // The board is redrawn because its texts are localized.
        g_lang = lang; boardChanged();
    }

    private static FontFamily toastFont(out FontStyle style)
    {
        // The font is chosen once and cached in ToastGdi. The rounded family is tried in regular
        // style, then kFont in bold, then the generic sans serif in bold; creating a family for a
        // font that is not installed throws ArgumentException.
        if (ToastGdi.family == null)
        {
            try
            {
                var rounded = new FontFamily("Arial Rounded MT Bold");
                if (rounded.IsStyleAvailable(FontStyle.Regular)) { ToastGdi.family = rounded; ToastGdi.style = FontStyle.Regular; }
                else rounded.Dispose();
            }
            catch (ArgumentException) { }
            if (ToastGdi.family == null)
            {
                try { ToastGdi.family = new FontFamily(kFont); ToastGdi.style = FontStyle.Bold; }
                catch (ArgumentException) { ToastGdi.family = FontFamily.GenericSansSerif; ToastGdi.style = FontStyle.Bold; }
            }
        }
        style = ToastGdi.style;
        return ToastGdi.family;
    }

    private static StringFormat toastFormat()
    {
        // A clone is used so that the shared GenericTypographic instance is not modified.
        var f = (StringFormat)StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
        return f;
    }

    private static (string name, bool bold) toastFace()
    {
        var fam = toastFont(out var style);
        // Any style other than Regular counts as bold.
        return style != FontStyle.Regular ? (fam.Name, true) : (fam.Name, false);
    }

    private static double toastMeasure(string s, double size)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        var (face, bold) = toastFace();
        return textWidth(s, face, bold, size);
    }

    private static TextShape toastPath(string s, double size, double x, double y, double maxW)
    {
        var (face, bold) = toastFace();
        return textShape(s, face, bold, size, x, y, maxW, 24);
    }

    private static void toastLine(CanvasGraphics ctx, string s, double size, double x, double y, double maxW, double bold)
    {
        using var shape = toastPath(s, size, x, y, maxW);
        if (shape.Empty) return;
        // With bold at zero or below, the shape is filled with the current fill brush. Otherwise
        // it is painted with a brush in the stroke colour, and bold is passed to paintText.
        if (bold <= 0) { paintText(ctx.g, shape, ctx.FillBrush, 0); return; }
        using var brush = new SolidBrush(ctx.StrokeColor);
        paintText(ctx.g, shape, brush, bold);
    }

    // Soft shadow: the path is filled and stroked five times in translucent
    // black with ever wider pens, offset by (dx, dy).
    private static void softShadow(Graphics g, GraphicsPath p, double bold, double dx, double dy, double blur, double alpha)
    {
        // An empty path draws nothing.
        if (p.PointCount == 0) return;
        const double gamma = 1.0 / 5;
        // Each layer gets an alpha chosen so that five layers stacked on one pixel add up to
        // alpha: 1-(1-layer)^5 = alpha. For example, alpha .85 gives about .316 per layer.
        double layer = 1 - Math.Pow(1 - alpha, gamma);
        var state = g.Save();
        g.TranslateTransform((float)dx, (float)dy);
        using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0, 0, 0, layer))))
        {
            // Pens shrink from widest to narrowest; with blur 10 and bold 0 the widths are 16,
            // 12.8, 9.6, 6.4 and 3.2.
            for (var i = 5; i >= 1; i--)
            {
                g.FillPath(brush, p);
                using var pen = new Pen(brush.Color, (float)(bold + blur * 1.6 * i / 5))
                { LineJoin = LineJoin.Round };
                g.DrawPath(pen, p);
            }
        }
        g.Restore(state);
    }

    private static System.Drawing.Color rainbow(double h)
    {
        // Maps each channel from 0..1 onto .18..1, so no channel goes fully dark.
        static double soft(double v) => 0.18 + 0.82 * Math.Max(0, Math.Min(1, v));
        // h wraps into [0,1); the three piecewise-linear ramps give a hue wheel. For example, h=0
        // gives r=2→1, g=0→.18 and b=-2→.18, a soft red.
        h -= Math.Floor(h);
        var r = Math.Abs(h * 6 - 3) - 1;
        var gg = 2 - Math.Abs(h * 6 - 2);
        var b = 2 - Math.Abs(h * 6 - 4);
        return System.Drawing.Color.FromArgb(ColorToArgb(soft(r), soft(gg), soft(b), 1));
    }

    private static byte[] toastTextPNG(string title, string name)
    {
        const int W = 930, H = 156;
        // With a name, the name is the large line (at 50% of the height) and the title the small
        // one (at 14%); without a name, the title alone is large, at 33%.
        var big = !string.IsNullOrEmpty(name) ? name : title;
        var small = !string.IsNullOrEmpty(name) ? title : null;
        const double bigSize = 66, smallSize = 45;
        var bigY = !string.IsNullOrEmpty(small) ? H * .50 : H * .33;
        var smallY = H * .14;
        var x = 8.0;
        var maxW = W - 24;
        // The picture is kToastFrames bands of height H stacked vertically; showBannerDrawn shows
        // one band at a time.
        return drawPNG(W, H * kToastFrames, o =>
        {
            using var ctx = new CanvasGraphics(o, H * kToastFrames);
            using var bigShape = toastPath(big, bigSize, x, bigY, maxW);
            using var smallShape = toastPath(small, smallSize, x, smallY, maxW);
            using var brush = new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(.03, .03, .04, .95)));
            for (var i = 0; i < kToastFrames; i++)
            {
                var state = ctx.g.Save();
                // Each band is shifted into its own strip and clipped to it, so shadows do not
                // bleed into the next band.
                ctx.g.TranslateTransform(0, i * H);
                ctx.g.SetClip(new RectangleF(0, 0, W, H), CombineMode.Intersect);
                // Ten rows of the same shadowed text, each with the rainbow hue
                // shifted by a tenth.
                softShadow(ctx.g, bigShape, 0, 0, -3, 10, .85);
                softShadow(ctx.g, smallShape, 0, 0, -3, 10, .85);
                // A dark fill goes under the rainbow fill, so the text keeps a dark edge.
                paintText(ctx.g, bigShape, brush, 0);
                paintText(ctx.g, smallShape, brush, 0);
                rainbowFill(ctx.g, bigShape, 0, 0, W, W * .70, i / 10.0);
                rainbowFill(ctx.g, smallShape, 0, 0, W, W * .70, i / 10.0);
                ctx.g.Restore(state);
            }
        });
    }

    private static float toastTextWidth(string title, string name)
    {
        var box = new ToastItem { name = name, title = title };
        // When measuring fails, the full text width kToastTextW is used, so the toast shows its
        // whole text picture.
        try { return MeasureToastWidth(ref box); }
        catch (Exception e)
        {
            ld_log("toast width: " + e.GetType().Name + ": " + e.Message);
            return kToastTextW;
        }
    }

    private static byte[] toastAvatarPNG(byte[] pic, string name)
    {
        const int D = 156;
        return drawPNG(D, D, o =>
        {
            using var ctx = new CanvasGraphics(o, D);
            using var path = new GraphicsPath();
            // A 136 px circle inset 10 px on every side leaves room for the shadow.
            path.AddEllipse(10, 10, D - 20, D - 20);
            softShadow(ctx.g, path, 0, 0, -2, 8, .30);
            ctx.SetFill(0, 0, 0, .50);
            ctx.FillEllipse(10, 10, D - 20, D - 20);
            cgAvatar(ctx, pic, name, 10, 10, D - 20, D - 20);
        });
    }

    // Hands a texture's handle to the pool for its size, where textureFromPNG takes it for the
    // next picture of that size, and clears it; past four of one size the texture is destroyed.
    private static void texPoolPut(ref nint h)
    {
        var tex = live(h);
        // A dead handle is only released (false); its texture size cannot be read.
        if (tex == IntPtr.Zero) { freeHandle(ref h, false); return; }
        var k = texture2DClass();
        var w = call(k, tex, "get_width", 0, null); var hh = call(k, tex, "get_height", 0, null);
        g_failed = false;
        // If the size cannot be read, the texture is destroyed rather than pooled.
        if (w == IntPtr.Zero || hh == IntPtr.Zero) { freeHandle(ref h, true); return; }
        var key = (Unbox<int>(w), Unbox<int>(hh));
        if (!g_texPool.TryGetValue(key, out var pool)) g_texPool[key] = pool = new List<nint>();
        // Each size keeps at most four spare textures.
        if (pool.Count >= 4) { freeHandle(ref h, true); return; }
        pool.Add(h);
        // Cleared, so the caller's later free of this handle does nothing to the pooled texture.
        h = IntPtr.Zero;
    }

    private static void toastFree(Toast t)
    {
        // The two textures go to the pool first, before their holders are released.
        texPoolPut(ref t.avTex); texPoolPut(ref t.txTex);
        freeHandle(ref t.avatarImage, false); freeHandle(ref t.textImage, false); freeHandle(ref t.gameObject, true);
        g_failed = false;
    }

    private static System.Drawing.Drawing2D.GraphicsPath logoPath(float[] c, double sc, double ox, double oy)
    {
        // Scales a stored point by sc and mirrors it vertically about 244.52, then offsets it by
        // (ox, oy).
        PointF M(int i) => new PointF((float)(ox + c[i] * sc), (float)(oy + (244.52 - c[i + 1]) * sc));
        var p = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding);
        var cur = default(PointF); int k = 0;
        while (k < c.Length)
        {
            // Each command is an opcode followed by its points. 0 starts a figure at one point, 1
            // adds a line to one point, and 2 adds a cubic Bézier using two control points and an
            // end point (six numbers). Any other opcode closes the figure and takes no points.
            var op = (int)c[k++];
            if (op == 0) { p.StartFigure(); cur = M(k); k += 2; }
            else if (op == 1) { var a = M(k); p.AddLine(cur, a); cur = a; k += 2; }
            else if (op == 2) { var e = M(k + 4); p.AddBezier(cur, M(k), M(k + 2), e); cur = e; k += 6; }
            else p.CloseFigure();
        }
        return p;
    }

    private static byte[] logoPNG()
    {
        return drawPNG(396, 112, o =>
        {
            using var ctx = new CanvasGraphics(o, 112);
            // sc maps 244.52 units onto 84 px of the 112 px height, and ox and oy set the margins.
            const double sc = 84.0 / 244.52, ox = 10, oy = 14;
            using var mark = logoPath(kEvroniaMark, sc, ox, oy);
            using var word = logoPath(kEvroniaWord, sc, ox, oy);
            // Shadows go under both shapes before either is filled.
            softShadow(ctx.g, mark, 0, 0, -2, 6, .70);
            softShadow(ctx.g, word, 0, 0, -2, 6, .70);
            using var brush = new SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(.133, .773, .373, 1)));
            ctx.g.FillPath(brush, mark);
            ctx.SetFill(1, 1, 1, 1);
            ctx.g.FillPath(ctx.FillBrush, word);
        });
    }

    public static void showBanner(string title, string line, float seconds)
    {
        title ??= ""; line ??= "";
        // Only an https avatar URL is used; any other value, or none, gives "".
        var url = g_actionAvatar != null && g_actionAvatar.StartsWith("https://", StringComparison.Ordinal) ? g_actionAvatar : "";
        if (url.Length > 0) boardPicture(url);
        // Right after boardPicture, a new URL holds the empty marker, so pic may be empty.
        // showBannerDrawn then keeps the URL so the avatar can be redrawn later.
        byte[] pic = null; if (url.Length > 0) g_boardPics?.TryGetValue(url, out pic);
        // Render toast pixels on the draw thread; no Texture2D is created here.
        onDrawThread(() =>
        {
            // The avatar's initial comes from the line when it is present, otherwise from the
            // title.
            var avPNG = toastAvatarPNG(pic, line.Length > 0 ? line : title);
            var txPNG = toastTextPNG(title, line);
            var textW = toastTextWidth(title, line);
            post(() =>
            {
                // Objects are created back on the posting thread, and only if the bridge is still
                // ready.
                if (g_ready) showBannerDrawn(title, line, seconds, url, pic, avPNG, txPNG, textW);
            });
        });
    }

    // The toast on a canvas of its own at the top left: the round avatar, and the text as its child
    // beside it, so the two move and scale as one. Toasts stack downward; from the fifth on, the
    // oldest makes room.
    private static unsafe void showBannerDrawn(string title, string line, float seconds, string url, byte[] pic,
                                               byte[] avPNG, byte[] txPNG, float textW)
    {
        // Nothing is shown if either picture failed to render.
        if (avPNG == null || txPNG == null) return;
        var root = screenCanvas("evronia-toast", 32100);
        if (root == IntPtr.Zero) return;
        // Toasts outlive a scene change; the bankruptcy flood clears them itself.
        call(ClassHandles.Object, IntPtr.Zero, "DontDestroyOnLoad", 1, "UnityEngine.Object", root);
        // A toast starts small (scale .6) and off screen; toastTick's springs and slide bring it
        // in.
        var t = new Toast
        {
            gameObject = keep(root), born = now(), life = seconds, scale = .6f, posX = kToastOut,
            name = line.Length > 0 ? line : title,
            // Without the picture yet, toastTick watches for its download.
            url = pic == null || pic.Length == 0 ? url ?? "" : ""
        };
        var av = overlayOn(goTransform(root), "avatar", new Vec2(kToastH, kToastH));
        var tx = av == IntPtr.Zero ? IntPtr.Zero : overlayOn(transformOf(av), "text", new Vec2(textW, kToastH));
        var avTex = textureFromPNG(avPNG); t.avTex = keep(avTex);
        var txTex = textureFromPNG(txPNG); t.txTex = keep(txTex);
        // If any part failed, everything made so far is released.
        if (tx == IntPtr.Zero || avTex == IntPtr.Zero || txTex == IntPtr.Zero) { toastFree(t); return; }
        t.avatarImage = keep(av); t.textImage = keep(tx);
        call(rawImageClass(), av, "set_texture", 1, "UnityEngine.Texture", avTex);
        call(rawImageClass(), tx, "set_texture", 1, "UnityEngine.Texture", txTex);
        // The text picture is 930 px (620 here) wide; only textW of it shows, one of its ten frames at a time.
        var uv = new Rect4 { x = 0, y = 0, w = textW / kToastTextW, h = 1f / kToastFrames };
        call(rawImageClass(), tx, "set_uvRect", 1, "UnityEngine.Rect", (IntPtr)(&uv));
        // The text is the avatar's child, so its centre is placed half the avatar plus half the
        // text width to the right of the avatar's centre.
        var at = new Vec2(kToastH / 2 + textW / 2, 0);
        call(ClassHandles.RectTransform, transformOf(tx), "set_anchoredPosition", 1, "UnityEngine.Vector2", (IntPtr)(&at));
        // The avatar is anchored at the canvas's top-left corner, so positions are measured from
        // there and y goes negative downward.
        var corner = new Vec2(0, 1);
        call(ClassHandles.RectTransform, transformOf(av), "set_anchorMin", 1, "UnityEngine.Vector2", (IntPtr)(&corner));
        call(ClassHandles.RectTransform, transformOf(av), "set_anchorMax", 1, "UnityEngine.Vector2", (IntPtr)(&corner));
        g_failed = false;
        // With four toasts already staying, the oldest one starts leaving. The new toast takes
        // slot min(count, 3), and the next tick renumbers the staying toasts 0 to 3 in list order.
        var staying = g_toasts.Where(o => !o.leaving).ToList();
        if (staying.Count >= 4) { staying[0].leaving = true; staying[0].leftAt = now(); }
        t.slot = Math.Min(staying.Count, 3);
        t.posY = toastSlotY(t.slot);
        g_toasts.Add(t);
        // The tick loop is started only when it is not already running.
        if (!g_toastTicking) { g_toastTicking = true; toastTick(); }
    }

    // Off screen to the left, past the widest toast.
    const float kToastOut = -(kToastH + kToastTextW + 40);

    // The centre height of the avatar in a slot, from the top edge down.
    private static float toastSlotY(int slot) => -(24 + kToastH / 2 + slot * (kToastH + kToastGap));

    // Every frame while toasts are up: the text cycles its frames ten times a second; each toast slides
    // in from the left, springs to its slot and to full size, slides back out when its time is up and is
    // freed once out of sight.
    private static unsafe void toastTick()
    {
        // Uses a fixed step of .016 s for both the physics and the rescheduling, whatever the real
        // frame time.
        const float dt = .016f;
        var t0 = now();
        int slot = 0;
        for (var i = 0; i < g_toasts.Count; i++)
        {
            var t = g_toasts[i];
            var av = live(t.avatarImage);
            var tx = live(t.textImage);
            // Once a toast's life is over, it starts leaving, and its leaving start is stamped.
            if (!t.leaving && t0 - t.born >= t.life) { t.leaving = true; t.leftAt = t0; }
            // A toast is removed when its objects are gone or .4 s after it began leaving. The
            // decrement of i keeps the loop from skipping the next entry.
            if (av == IntPtr.Zero || tx == IntPtr.Zero || t.leaving && t0 - t.leftAt >= .4)
            {
                toastFree(t); g_toasts.RemoveAt(i--); continue;
            }
            // Staying toasts are renumbered in list order, so a removed toast's gap closes.
            // Leaving toasts keep their old slot.
            if (!t.leaving) t.slot = slot++;
            // Stiff, lightly damped springs: a short overshoot, settled within half a second.
            t.velocityY += ((toastSlotY(t.slot) - t.posY) * 180f - t.velocityY * 24f) * dt; t.posY += t.velocityY * dt;
            t.velocityScale += ((1f - t.scale) * 260f - t.velocityScale * 16f) * dt; t.scale += t.velocityScale * dt;
            // In over .35 s easing out, out over .4 s easing in.
            var k = t.leaving ? (float)Math.Min(1, (t0 - t.leftAt) / .4) : 1f - (float)Math.Min(1, (t0 - t.born) / .35);
            // k² eases the slide. For example, halfway through entering k=.5, so the toast is
            // still a quarter of the way toward kToastOut; k=0 rests at x 24.
            t.posX = 24 + (kToastOut - 24) * k * k;
            var at = new Vec2(t.posX + kToastH / 2, t.posY);
            var s = new Vec3(t.scale, t.scale, 1);
            var avT = transformOf(av);
            call(ClassHandles.RectTransform, avT, "set_anchoredPosition", 1, "UnityEngine.Vector2", (IntPtr)(&at));
            call(ClassHandles.Transform, avT, "set_localScale", 1, "UnityEngine.Vector3", (IntPtr)(&s));
            var r = call(rawImageClass(), tx, "get_uvRect", 0, null);
            if (r != IntPtr.Zero)
            {
                var uv = Unbox<Rect4>(r);
                // The band index is the elapsed tenths of a second modulo the frame count. For
                // example, 2.37 s gives 23, which with ten frames is band 3 (v=.3).
                uv.y = (int)((t0 - t.born) * 10) % kToastFrames / (float)kToastFrames;
                call(rawImageClass(), tx, "set_uvRect", 1, "UnityEngine.Rect", (IntPtr)(&uv));
            }
            g_failed = false;
            // The picture arrived after the toast was drawn: the avatar is drawn again with it.
            if (t.url.Length > 0 && g_boardPics != null && g_boardPics.TryGetValue(t.url, out var pic) && pic.Length > 0)
            {
                // The URL is cleared first, so the avatar is redrawn only once.
                t.url = "";
                onDrawThread(new ToastAvatarLoader { Picture = pic, ViewerName = t.name, toast = t }.LoadAndPostAvatar);
            }
        }
        // The loop ends when no toasts remain; showBannerDrawn restarts it.
        if (g_toasts.Count == 0) { g_toastTicking = false; return; }
        after(dt, toastTick);
    }

    // ---------------- ranking board ------------------------------------

    private static void boardCount(string sign, string name, string avatar, int count)
    {
        if (g_coopRoleNow == 2) return; // as a peer, leave the host's board untouched
        // "pos" counts for help and "neg" for nerv; any other sign, or an empty name, is ignored.
        var side = sign == "pos" ? "help" : sign == "neg" ? "nerv" : null;
        if (side == null || string.IsNullOrEmpty(name)) return;
        var board = boardData();
        var t = wallNow();
        // Drop a board not updated for six hours.
        if (t - JsonNumber(jnget(board, "updated")) > 21600) { board["help"] = new JsonObject(); board["nerv"] = new JsonObject(); }
        board["updated"] = t;
        var bucket = (JsonObject)board[side];
        JsonObject entry = jnget(bucket, name) as JsonObject;
        if (entry == null) { entry = new JsonObject(); bucket[name] = entry; }
        // Adds at least one, so a count of zero or less still counts once.
        entry["n"] = (int)JsonNumber(jnget(entry, "n")) + Math.Max(1, count);
        entry["t"] = t;
        // An empty avatar keeps the one already stored.
        if (!string.IsNullOrEmpty(avatar)) entry["avatar"] = avatar;
        // Above 300 names, keep only the top 200.
        if (bucket.Count > 300)
        {
            // The role check above means boardTop reads the local board here, not the shared one.
            var keep = new HashSet<string>(boardTop(side, 200).Select(x => x.Item1));
            foreach (var key in bucket.Select(p => p.Key).ToList()) if (!keep.Contains(key)) bucket.Remove(key);
        }
        // Every count is saved at once and then schedules a merged redraw.
        boardSave();
        boardChanged();
    }

    // Searches the store frame for a free spot on solid floor; the stand is then
    // moved toward the nearest wall ahead, stopping 0.24 m before it.
    private static bool boardSpot(out Vec3 at, out Vec3 fwd)
    {
        at = default; fwd = default;
        // Candidates are a grid in the store frame: three depths by eight lateral offsets, tried
        // in the listed order, with the first that passes winning.
        if (!storeFrame(out var f)) return false;
        var rs = new[] { -1.5f, -2.2f, -3.0f };
        var cs = new[] { -4.5f, -5.5f, -3.5f, -6.5f, -7.5f, 5.5f, 6.5f, 7.5f };
        // Pass 0 also requires no ceiling within 8 m above the spot; pass 1 drops that test.
        for (var mode = 0; mode < 2; mode++)
            for (var ri = 0; ri < rs.Length; ri++)
                for (var ci = 0; ci < cs.Length; ci++)
                {
                    // A ray cast down from 4 up in the frame finds the surface below the
                    // candidate.
                    if (!rayHit(framePoint(f, rs[ri], cs[ci], 4), new Vec3(0, -1, 0), 10f, out var hit)) continue;
                    if (Math.Abs(hit.y - f.floorY) > 1.5f) continue;                            // solid floor only, never a shelf
                    if (mode == 0 && rayHit(new Vec3(hit.x, hit.y + 0.4f, hit.z), new Vec3(0, 1, 0), 8, out _))
                        continue;                                                               // overhanging ceiling
                    // Move the stand up to 0.24 m before the nearest wall ahead.
                    var gapBest = 99f;
                    // Nine rays (heights .9, 1.9 and 2.9 by side offsets -1.2, 0 and 1.2) probe 4
                    // m forward. The 1.21 bound keeps 1.2 inside the loop despite float rounding.
                    for (var hh = 0.9f; hh <= 2.95f; hh += 1f)
                        for (var side = -1.2f; side <= 1.21f; side += 1.2f)
                        {
                            var o = new Vec3(hit.x + f.r.x * side, hit.y + hh, hit.z + f.r.z * side);
                            if (rayHit(o, f.f, 4, out var wh))
                                gapBest = Math.Min(gapBest, (wh.x - o.x) * f.f.x + (wh.z - o.z) * f.f.z);
                        }
                    // When any wall lies within 4 m, the spot moves forward along f so that 0.24 m
                    // remains; otherwise it stays put.
                    if (gapBest < 4) hit = new Vec3(hit.x + f.f.x * (gapBest - 0.24f), hit.y, hit.z + f.f.z * (gapBest - 0.24f));
                    // A box around the stand's body, set 0.1 m back, must overlap nothing, or the
                    // candidate is skipped.
                    if (overlapCount(new Vec3(hit.x - f.f.x * .1f, hit.y + 1.75f, hit.z - f.f.z * .1f), new Vec3(1.5f, 1.35f, .12f), f.q) != 0)
                        continue;
                    at = hit; fwd = f.f;
                    return true;
                }
        return false;
    }

    private static bool boardReset()
    {
        var b = boardData();
        // Resets both sides and the update stamp, then saves and redraws at once instead of
        // through the merged refresh.
        b["help"] = new JsonObject(); b["nerv"] = new JsonObject(); b["updated"] = wallNow();
        boardSave(); boardRefresh(); return true;
    }
}
