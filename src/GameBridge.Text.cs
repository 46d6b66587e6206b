/*
 * Turns strings into alpha-mask text images, decorates them with shadows and a moving rainbow, and
 * uses them to build the sheet of viewer name tags that customers spawned for viewers carry above
 * their heads; it also uploads the support log, converts pictures, bakes small textures and reads
 * JSON. Text runs textShape → textWidth and textImg → dwTextImg or gdiTextImg, and the resulting
 * TextImg is painted by paintText, softShadow and rainbowFill through tinted, dilate, blur and
 * placeUp. dwReady creates the DirectWrite, Direct2D and WIC factories once in DirectWriteState,
 * and the layout, drawing and picture-conversion paths all read them; GDI+ is the fallback
 * whenever DirectWrite is missing or a step fails. viewerTagPNG draws kTagFrames stacked frames,
 * and viewerTagsTick moves each tag and picks its frame every 0.05 s.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
namespace VelleLix;
public static partial class GameBridge
{
    /// <summary>
    /// Sends the tail of the bridge log, and the tail of the loader's LogOutput.log when one
    /// exists, as one plain-text POST on a background thread. Only one upload can run at a time,
    /// and the outcome is only written to the log, never returned.
    /// </summary>
    public static void sendSupportLog()
    {
        // The flag goes from 0 to 1 atomically, so a second call made while an upload is still
        // running returns at once and sends nothing.
        if (Interlocked.Exchange(ref g_logSending, 1) == 1)
        {
            return;
        }
        ld_log("support: sending the log");
        // The upload runs on its own thread because httpClient.Send blocks for up to the 30 s
        // timeout.
        new Thread(delegate ()
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                // One header line with the bridge version, the OS version and the local time with
                // its offset, so the support side can place the log.
                stringBuilder.Append($"evronia supermarket bridge {Version} (windows) · {Environment.OSVersion} · {DateTime.Now:yyyy-MM-ddTHH:mm:sszzz}\n");
                stringBuilder.Append("===== supermarket-bridge.log =====\n");
                // fileTail gets 1400000 as the size limit for the bridge log; the second log below
                // gets a smaller limit of 400000.
                stringBuilder.Append(fileTail(g_logPath, 1400000));
                string bepinexLog = null;
                try
                {
                    if (g_dir != null)
                    {
                        // The loader's log is looked for two folders above g_dir. A bad path only
                        // leaves bepinexLog null, and the second section is then skipped.
                        bepinexLog = Path.GetFullPath(Path.Combine(g_dir, "..", "..", "LogOutput.log"));
                    }
                }
                catch
                {
                }
                if (bepinexLog != null && File.Exists(bepinexLog))
                {
                    stringBuilder.Append("\n===== BepInEx LogOutput.log =====\n");
                    stringBuilder.Append(fileTail(bepinexLog, 400000));
                }
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(30.0);
                // The slug goes into the query escaped, and "steamsupermarket" is used when g_slug
                // is null.
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, g_url + "/api/games/external/log?game=" + Uri.EscapeDataString(g_slug ?? "steamsupermarket"))
                {
                    Content = new StringContent(stringBuilder.ToString(), Encoding.UTF8, "text/plain")
                };
                // TryAddWithoutValidation adds the header as it is, with no parsing, so an unusual
                // key does not throw here.
                httpRequestMessage.Headers.TryAddWithoutValidation("Authorization", "Bearer " + g_key);
                httpRequestMessage.Headers.TryAddWithoutValidation("User-Agent", "evronia-supermarket-bridge/" + Version + " (windows)");
                using (HttpResponseMessage httpResponseMessage = httpClient.Send(httpRequestMessage))
                {
                    // Any status code that comes back counts as "sent" here, error codes included;
                    // only an exception takes the other branch.
                    ld_log($"support: log sent (HTTP {(int)httpResponseMessage.StatusCode})");
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes to the log, not its message.
                ld_log("support: log not sent (" + ex.GetType().Name + ")");
            }
            finally
            {
                // The flag is cleared in finally, so a failed upload does not block the next
                // request.
                Interlocked.Exchange(ref g_logSending, 0);
            }
        })
        {
            // A background thread does not keep the process alive if the game exits during an
            // upload.
            IsBackground = true,
            Name = "evronia-log"
        }.Start();
    }

    /// <summary>
    /// Reads entry i of a COM object's vtable: the object's first word points to the table, and
    /// each slot is one pointer wide. On 64-bit, slot 2 sits 16 bytes into the table.
    /// </summary>
    private unsafe static void* VSlot(nint obj, int i)
    {
        return *(void**)((byte*)(*(void**)(void*)obj) + (nint)i * (nint)sizeof(void*));
    }

    /// <summary>
    /// Creates the three native factories at most once. The result is cached in DirectWriteState,
    /// so every later call just returns ok, and a failed setup is never tried again.
    /// </summary>
    private static bool dwReady()
    {
        if (GameBridge.DirectWriteState.tried)
        {
            return GameBridge.DirectWriteState.ok;
        }
        // tried is set before any factory call, so even an exception leaves the state marked as
        // tried and stops repeated attempts.
        GameBridge.DirectWriteState.tried = true;
        try
        {
            // The HRESULT is ignored: if COM is already set up on this thread in another mode the
            // call fails harmlessly, and the factory calls below still report their own errors.
            CoInitializeEx(IntPtr.Zero, 0);
            // A negative HRESULT means failure. An early return leaves ok false, but factories
            // already created stay stored in DirectWriteState.
            if (DWriteCreateFactory(0, ref IID_IDWriteFactory, out GameBridge.DirectWriteState.dwrite) < 0)
            {
                return false;
            }
            if (D2D1CreateFactory(0, ref IID_ID2D1Factory, IntPtr.Zero, out GameBridge.DirectWriteState.d2d) < 0)
            {
                return false;
            }
            // Context 1 asks for the WIC factory as an in-process server. readablePicture depends
            // on this object as well as the text code.
            if (CoCreateInstance(ref CLSID_WICImagingFactory, IntPtr.Zero, 1, ref IID_IWICImagingFactory, out GameBridge.DirectWriteState.wic) < 0)
            {
                return false;
            }
            GameBridge.DirectWriteState.ok = true;
        }
        catch (Exception ex)
        {
            ld_log($"text: DirectWrite unavailable ({ex.GetType().Name}: {ex.Message}), GDI+ letters");
        }
        // Runs after every failed setup, so an exception writes both this line and the one above.
        if (!GameBridge.DirectWriteState.ok)
        {
            ld_log("text: DirectWrite unavailable, GDI+ letters (fancy names may show squares)");
        }
        return GameBridge.DirectWriteState.ok;
    }

    /// <summary>
    /// IUnknown::Release, vtable entry 2. A zero pointer is skipped.
    /// </summary>
    private unsafe static void comRelease(nint obj)
    {
        if (obj != IntPtr.Zero)
        {
            ((delegate* unmanaged[Stdcall]<nint, uint>)VSlot(obj, 2))(obj);
        }
    }

    /// <summary>
    /// A DirectWrite layout of s on one unwrapped line, or zero. Sizes are DIPs, which are pixels
    /// at 96 dpi. The caller releases the layout.
    /// </summary>
    private unsafe static nint dwLayout(string s, string family, bool bold, float sizePx)
    {
        nint dw = GameBridge.DirectWriteState.dwrite;
        nint format = IntPtr.Zero;
        nint layout = IntPtr.Zero;
        fixed (char* fam = family, locale = "en-us")
        {
            // IDWriteFactory::CreateTextFormat (15): weight 700 or 400, normal style, normal
            // stretch (5), the system font collection.
            if (((delegate* unmanaged[Stdcall]<nint, char*, nint, int, int, int, float, char*, nint*, int>)VSlot(dw, 15))(dw, fam, IntPtr.Zero, bold ? 700 : 400, 0, 5, sizePx, locale, &format) < 0)
            {
                // Nothing has been created yet, so returning here needs no cleanup; format stays
                // zero when the call fails.
                return IntPtr.Zero;
            }
        }
        try
        {
            // IDWriteTextFormat::SetWordWrapping (5) to DWRITE_WORD_WRAPPING_NO_WRAP.
            ((delegate* unmanaged[Stdcall]<nint, int, int>)VSlot(format, 5))(format, 1);
            fixed (char* text = s)
            {
                // IDWriteFactory::CreateTextLayout (18) with a box far wider than any text.
                if (((delegate* unmanaged[Stdcall]<nint, char*, uint, nint, float, float, nint*, int>)VSlot(dw, 18))(dw, text, (uint)s.Length, format, 100000f, 100000f, &layout) < 0)
                {
                    return IntPtr.Zero;
                }
            }
            return layout;
        }
        finally
        {
            // The format is released whether or not the layout was created. comRelease skips the
            // zero pointer.
            comRelease(format);
        }
    }

    /// <summary>
    /// Width of s in pixels, without trailing spaces. DirectWrite measures when it is there, the
    /// same way dwTextImg lays the text out; otherwise GDI+ measures like gdiTextWidth, on this
    /// thread's own 1x1 surface in ToastGdi.
    /// </summary>
    private unsafe static double textWidth(string s, string family, bool bold, double sizePx)
    {
        // Null or empty text has zero width, and neither renderer is touched.
        if (string.IsNullOrEmpty(s))
        {
            return 0.0;
        }
        if (dwReady())
        {
            // The same call that dwTextImg uses, so the measured width and the rendered image's
            // advance come from the same layout.
            nint layout = dwLayout(s, family, bold, (float)sizePx);
            if (layout != IntPtr.Zero)
            {
                try
                {
                    // IDWriteTextLayout::GetMetrics (60). DWRITE_TEXT_METRICS starts left, top,
                    // width.
                    float* metrics = stackalloc float[9];
                    if (((delegate* unmanaged[Stdcall]<nint, float*, int>)VSlot(layout, 60))(layout, metrics) >= 0)
                    {
                        // Index 2 is the width without trailing whitespace, so "ab  " measures as
                        // "ab".
                        return metrics[2];
                    }
                }
                finally
                {
                    comRelease(layout);
                }
            }
        }
        // The measuring surface is created on first use and then reused by later calls; it only
        // needs to exist for MeasureString.
        if (ToastGdi.measure == null)
        {
            ToastGdi.measureBmp = new System.Drawing.Bitmap(1, 1);
            ToastGdi.measure = System.Drawing.Graphics.FromImage(ToastGdi.measureBmp);
        }
        // gdiFamily may swap in kFont when the family is missing; the finally below disposes
        // whatever family it returned.
        System.Drawing.FontFamily fontFamily = gdiFamily(family, bold, out System.Drawing.FontStyle st);
        try
        {
            using System.Drawing.Font font = new System.Drawing.Font(fontFamily, (float)sizePx, st, System.Drawing.GraphicsUnit.Pixel);
            using System.Drawing.StringFormat stringFormat = (System.Drawing.StringFormat)System.Drawing.StringFormat.GenericTypographic.Clone();
            // GenericTypographic leaves out the padding GDI+ adds by default, and NoClip stops the
            // glyph edges from being cut, so the width is close to the ink advance.
            stringFormat.FormatFlags |= System.Drawing.StringFormatFlags.LineLimit | System.Drawing.StringFormatFlags.NoClip;
            return ToastGdi.measure.MeasureString(s, font, System.Drawing.PointF.Empty, stringFormat).Width;
        }
        finally
        {
            fontFamily?.Dispose();
        }
    }

    /// <summary>
    /// The GDI+ measurement on a new 1x1 surface each time. gdiTextImg uses it, so the GDI+ image
    /// width and its advance agree with this figure.
    /// </summary>
    private static double gdiTextWidth(string s, string family, bool bold, double sizePx)
    {
        System.Drawing.FontFamily fontFamily = gdiFamily(family, bold, out System.Drawing.FontStyle st);
        try
        {
            using System.Drawing.Font font = new System.Drawing.Font(fontFamily, (float)sizePx, st, System.Drawing.GraphicsUnit.Pixel);
            using System.Drawing.StringFormat stringFormat = (System.Drawing.StringFormat)System.Drawing.StringFormat.GenericTypographic.Clone();
            stringFormat.FormatFlags |= System.Drawing.StringFormatFlags.LineLimit | System.Drawing.StringFormatFlags.NoClip;
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1, 1);
            using System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
            return graphics.MeasureString(s, font, System.Drawing.PointF.Empty, stringFormat).Width;
        }
        finally
        {
            fontFamily?.Dispose();
        }
    }

    /// <summary>
    /// Returns the requested family, or kFont when GDI+ rejects the name with ArgumentException;
    /// the caller disposes the result. st is Bold only when bold is asked for and the family has a
    /// bold face, but the kFont fallback is always Bold.
    /// </summary>
    private static System.Drawing.FontFamily gdiFamily(string family, bool bold, out System.Drawing.FontStyle st)
    {
        try
        {
            System.Drawing.FontFamily fontFamily = new System.Drawing.FontFamily(family);
            // A family with no bold face falls back to Regular, so creating the Font cannot fail
            // over the style.
            st = ((!bold || !fontFamily.IsStyleAvailable(System.Drawing.FontStyle.Bold)) ? System.Drawing.FontStyle.Regular : System.Drawing.FontStyle.Bold);
            return fontFamily;
        }
        catch (ArgumentException)
        {
            st = System.Drawing.FontStyle.Bold;
            return new System.Drawing.FontFamily(kFont);
        }
    }

    /// <summary>
    /// Renders s at sizePx with a pad of extra space around it. Returns null for empty text or a
    /// size under 1 px; otherwise DirectWrite is tried first and GDI+ after it.
    /// </summary>
    private static TextImg textImg(string s, string family, bool bold, double sizePx, int pad)
    {
        if (string.IsNullOrEmpty(s) || sizePx < 1.0)
        {
            return null;
        }
        if (dwReady())
        {
            try
            {
                // Errors from the native path are logged and then fall through to GDI+, so one bad
                // string never leaves the caller without an image.
                TextImg textImg = dwTextImg(s, family, bold, (float)sizePx, pad);
                if (textImg != null)
                {
                    return textImg;
                }
            }
            catch (Exception ex)
            {
                ld_log("text: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        return gdiTextImg(s, family, bold, sizePx, pad);
    }

    /// <summary>
    /// DirectWrite lays the text out and Direct2D draws it into a WIC bitmap (premultiplied BGRA),
    /// twice: once with a clear brush and colour fonts on, which leaves only the colour glyphs
    /// (emoji), and once in plain white, whose alpha is the mask. Margins match gdiTextImg.
    /// </summary>
    private unsafe static TextImg dwTextImg(string s, string family, bool bold, float sizePx, int pad)
    {
        // A null result from here makes textImg fall back to GDI+.
        nint layout = dwLayout(s, family, bold, sizePx);
        if (layout == IntPtr.Zero)
        {
            return null;
        }
        nint bitmap = IntPtr.Zero;
        nint target = IntPtr.Zero;
        nint brush = IntPtr.Zero;
        try
        {
            // IDWriteTextLayout::GetMetrics (60): left, top, width, width with trailing spaces,
            // height, ..., line count.
            float* metrics = stackalloc float[9];
            if (((delegate* unmanaged[Stdcall]<nint, float*, int>)VSlot(layout, 60))(layout, metrics) < 0)
            {
                return null;
            }
            // IDWriteTextLayout::GetLineMetrics (59). Each DWRITE_LINE_METRICS is 24 bytes with the
            // baseline, measured from the top of the line, at byte 16.
            uint lineCount = Math.Max(1u, ((uint*)metrics)[8]);
            // Room for every reported line, 24 bytes each, with at least one line so the buffer is
            // never empty.
            byte* lines = stackalloc byte[(int)(lineCount * 24)];
            uint got;
            if (((delegate* unmanaged[Stdcall]<nint, byte*, uint, uint*, int>)VSlot(layout, 59))(layout, lines, lineCount, &got) < 0)
            {
                return null;
            }
            // The image is the ink box plus a margin of pad + 2 on each side. With pad 24 and a
            // width of 100.3, the margin is 26 and imgW = 101 + 52 = 153.
            int margin = pad + 2;
            int imgW = (int)Math.Ceiling(metrics[2]) + 2 * margin;
            int imgH = (int)Math.Ceiling(metrics[4]) + 2 * margin;
            nint wic = GameBridge.DirectWriteState.wic;
            Guid pbgra = GUID_WICPixelFormat32bppPBGRA;
            // IWICImagingFactory::CreateBitmap (17), WICBitmapCacheOnLoad (2).
            if (((delegate* unmanaged[Stdcall]<nint, uint, uint, Guid*, int, nint*, int>)VSlot(wic, 17))(wic, (uint)imgW, (uint)imgH, &pbgra, 2, &bitmap) < 0)
            {
                return null;
            }
            // D2D1_RENDER_TARGET_PROPERTIES: default type, DXGI_FORMAT_B8G8R8A8_UNORM (87),
            // premultiplied alpha (1), 96 dpi both ways, default usage and feature level.
            int* props = stackalloc int[7] { 0, 87, 1, 0, 0, 0, 0 };
            ((float*)props)[3] = 96f;
            ((float*)props)[4] = 96f;
            nint d2d = GameBridge.DirectWriteState.d2d;
            // ID2D1Factory::CreateWicBitmapRenderTarget (13).
            if (((delegate* unmanaged[Stdcall]<nint, nint, int*, nint*, int>)VSlot(d2d, 13))(d2d, bitmap, props, &target) < 0)
            {
                return null;
            }
            // ID2D1RenderTarget::SetTextAntialiasMode (34) to grayscale, since ClearType needs an
            // opaque target.
            ((delegate* unmanaged[Stdcall]<nint, int, void>)VSlot(target, 34))(target, 2);
            Color clear = new Color(0f, 0f, 0f, 0f);
            // ID2D1RenderTarget::CreateSolidColorBrush (8), starting clear.
            if (((delegate* unmanaged[Stdcall]<nint, Color*, nint, nint*, int>)VSlot(target, 8))(target, &clear, IntPtr.Zero, &brush) < 0)
            {
                return null;
            }
            // The baseline is the margin plus the first line's baseline. The layout does not wrap,
            // so there is only one line.
            TextImg textImg = new TextImg
            {
                width = imgW,
                height = imgH,
                pad = margin,
                baseline = (float)margin + *(float*)(lines + 16),
                advance = metrics[2],
                mask = new byte[imgW * imgH]
            };
            // One BGRA buffer is reused for both passes; each pass clears the target before it
            // draws.
            byte[] pixels = new byte[imgW * imgH * 4];
            for (int pass = 0; pass < 2; pass++)
            {
                // The brush is clear on pass 0, so only colour glyphs leave pixels; it turns white
                // before pass 1.
                if (pass == 1)
                {
                    Color white = new Color(1f, 1f, 1f, 1f);
                    // ID2D1SolidColorBrush::SetColor (8).
                    ((delegate* unmanaged[Stdcall]<nint, Color*, void>)VSlot(brush, 8))(brush, &white);
                }
                // BeginDraw (48), Clear (47), DrawTextLayout (28) at the margin, with
                // D2D1_DRAW_TEXT_OPTIONS_ENABLE_COLOR_FONT (4) on the first pass only, EndDraw (49).
                ((delegate* unmanaged[Stdcall]<nint, void>)VSlot(target, 48))(target);
                ((delegate* unmanaged[Stdcall]<nint, Color*, void>)VSlot(target, 47))(target, &clear);
                ((delegate* unmanaged[Stdcall]<nint, Vec2, nint, nint, int, void>)VSlot(target, 28))(target, new Vec2(margin, margin), layout, brush, pass == 0 ? 4 : 0);
                if (((delegate* unmanaged[Stdcall]<nint, ulong*, ulong*, int>)VSlot(target, 49))(target, null, null) < 0)
                {
                    return null;
                }
                fixed (byte* px = pixels)
                {
                    // IWICBitmapSource::CopyPixels (7) of the whole bitmap.
                    if (((delegate* unmanaged[Stdcall]<nint, void*, uint, uint, byte*, int>)VSlot(bitmap, 7))(bitmap, null, (uint)(imgW * 4), (uint)pixels.Length, px) < 0)
                    {
                        return null;
                    }
                }
                // Only the alpha byte of each pixel is kept, as the mask: all glyphs, emoji
                // included, are drawn in white on this pass.
                if (pass == 1)
                {
                    for (int i = 0; i < textImg.mask.Length; i++)
                    {
                        textImg.mask[i] = pixels[i * 4 + 3];
                    }
                    continue;
                }
                // The colour pass becomes straight RGBA; a pass with nothing drawn leaves no emoji
                // layer.
                byte[] emoji = new byte[pixels.Length];
                bool any = false;
                // Fully transparent pixels stay zero. The others are divided back out of
                // premultiplied form and moved from BGRA to RGBA order.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    int a = pixels[i + 3];
                    if (a == 0)
                    {
                        continue;
                    }
                    any = true;
                    // Premultiplied red 64 at alpha 128 gives 64 × 255 / 128 = 127; Math.Min keeps
                    // rounding from going above 255.
                    emoji[i] = (byte)Math.Min(255, pixels[i + 2] * 255 / a);
                    emoji[i + 1] = (byte)Math.Min(255, pixels[i + 1] * 255 / a);
                    emoji[i + 2] = (byte)Math.Min(255, pixels[i] * 255 / a);
                    emoji[i + 3] = (byte)a;
                }
                // With no colour glyph in the text, emoji stays null and paintText skips the emoji
                // layer.
                textImg.emoji = any ? emoji : null;
            }
            return textImg;
        }
        finally
        {
            // Released in the reverse order of creation. Each one may still be zero after an early
            // return, and comRelease skips those.
            comRelease(brush);
            comRelease(target);
            comRelease(bitmap);
            comRelease(layout);
        }
    }

    /// <summary>
    /// The GDI+ version of dwTextImg with the same margin of pad + 2. The text becomes a white
    /// filled path whose alpha is the mask. No emoji layer is produced here, so colour glyphs only
    /// show through their outline.
    /// </summary>
    private unsafe static TextImg gdiTextImg(string s, string family, bool bold, double sizePx, int pad)
    {
        System.Drawing.FontFamily ff = gdiFamily(family, bold, out System.Drawing.FontStyle st);
        try
        {
            double textW = gdiTextWidth(s, family, bold, sizePx);
            // The font's cell ascent, scaled from font units to pixels. With an em of 2048 units,
            // an ascent of 1854 and 40 px text, that is 36.2 px.
            float ascent = (float)(sizePx * (double)ff.GetCellAscent(st) / (double)ff.GetEmHeight(st));
            float descent = (float)(sizePx * (double)ff.GetCellDescent(st) / (double)ff.GetEmHeight(st));
            int imgW = (int)Math.Ceiling(textW) + 2 * (pad + 2);
            // The height is ascent plus descent rounded up, plus the margin above and below.
            int imgH = (int)Math.Ceiling(ascent + descent) + 2 * (pad + 2);
            using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(imgW, imgH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                using (System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    using (System.Drawing.StringFormat stringFormat = (System.Drawing.StringFormat)System.Drawing.StringFormat.GenericTypographic.Clone())
                    {
                        stringFormat.FormatFlags = stringFormat.FormatFlags | System.Drawing.StringFormatFlags.LineLimit | System.Drawing.StringFormatFlags.NoClip;
                        graphics.Clear(System.Drawing.Color.Transparent);
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        // The path's origin is the top-left of the text box at the margin, so the
                        // baseline lies at margin + ascent, as recorded below.
                        graphicsPath.AddString(s, ff, (int)st, (float)sizePx, new System.Drawing.PointF(pad + 2, pad + 2), stringFormat);
                        graphics.FillPath(System.Drawing.Brushes.White, graphicsPath);
                    }
                }
            }
            TextImg textImg = new TextImg
            {
                width = imgW,
                height = imgH,
                pad = pad + 2,
                baseline = (float)(pad + 2) + ascent,
                advance = (float)textW,
                mask = new byte[imgW * imgH]
            };
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, imgW, imgH), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                for (int i = 0; i < imgH; i++)
                {
                    // Rows are reached through Stride, which may be wider than imgW × 4, and the
                    // alpha of each pixel is its fourth byte.
                    byte* ptr = (byte*)(bitmapData.Scan0 + (nint)((long)i * (long)bitmapData.Stride));
                    for (int j = 0; j < imgW; j++)
                    {
                        textImg.mask[i * imgW + j] = ptr[j * 4 + 3];
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
            return textImg;
        }
        finally
        {
            ff?.Dispose();
        }
    }

    /// <summary>
    /// A grayscale dilation: each output pixel takes the maximum of src over a rounded disc of
    /// radius r. Row maxima are computed once for each distinct horizontal reach, and each output
    /// row then merges the 2r + 1 rows above and below it.
    /// </summary>
    private static byte[] dilate(byte[] src, int W, int H, int r)
    {
        List<(int ox, int oy)> offsets = new List<(int, int)>();
        for (int i = -r; i <= r; i++)
        {
            for (int j = -r; j <= r; j++)
            {
                // The r*r + r limit rounds the disc outward. For r = 1 it keeps the whole 3×3
                // square; for r = 2 it drops the four corners but keeps offsets such as (2, 1).
                if (j * j + i * i <= r * r + r)
                {
                    offsets.Add((ox: j, oy: i));
                }
            }
        }
        // rowReach[dy + r] is the widest |ox| used on row offset dy. For r = 2 it is [1, 2, 2, 2,
        // 1].
        int[] rowReach = new int[2 * r + 1];
        foreach (var (ox, oy) in offsets)
        {
            rowReach[oy + r] = Math.Max(rowReach[oy + r], Math.Abs(ox));
        }
        // Only distinct reaches get a row-maximum buffer: for r = 2 that is 1 and 2, so two
        // buffers.
        HashSet<int> reaches = new HashSet<int>(rowReach);
        Dictionary<int, byte[]> rowMax = new Dictionary<int, byte[]>();
        foreach (int reach in reaches)
        {
            byte[] rowBuf = new byte[src.Length];
            for (int k = 0; k < H; k++)
            {
                int rowStart = k * W;
                for (int l = 0; l < W; l++)
                {
                    // The window is clamped at the image edges, so edge pixels take the maximum of
                    // a narrower span.
                    int lo = Math.Max(0, l - reach);
                    int hi = Math.Min(W - 1, l + reach);
                    byte best = 0;
                    for (int m = lo; m <= hi; m++)
                    {
                        if (src[rowStart + m] > best)
                        {
                            best = src[rowStart + m];
                        }
                    }
                    rowBuf[rowStart + l] = best;
                }
            }
            rowMax[reach] = rowBuf;
        }
        // Starts at zero and keeps the largest value seen, so rows above or below the image simply
        // add nothing.
        byte[] result = new byte[src.Length];
        for (int n = 0; n < H; n++)
        {
            for (int dy = -r; dy <= r; dy++)
            {
                int srcRow = n + dy;
                if (srcRow >= 0 && srcRow < H)
                {
                    byte[] source = rowMax[rowReach[dy + r]];
                    int dstStart = n * W;
                    int srcStart = srcRow * W;
                    for (int x = 0; x < W; x++)
                    {
                        if (source[srcStart + x] > result[dstStart + x])
                        {
                            result[dstStart + x] = source[srcStart + x];
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Three box-blur passes, each horizontal then vertical with a window of 2r + 1 and clamped
    /// edges, which gives close to a Gaussian. r ≤ 0 returns src itself, not a copy.
    /// </summary>
    private static byte[] blur(byte[] src, int W, int H, int r)
    {
        if (r <= 0)
        {
            return src;
        }
        // Works on a copy, so the caller's array is left unchanged when r > 0.
        byte[] cur = (byte[])src.Clone();
        byte[] tmp = new byte[src.Length];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < H; j++)
            {
                int rowStart = j * W;
                int sum = 0;
                for (int k = -r; k <= r; k++)
                {
                    // The first window is centred on column 0, and edge pixels are repeated where
                    // it runs past the border.
                    sum += cur[rowStart + Math.Clamp(k, 0, W - 1)];
                }
                for (int l = 0; l < W; l++)
                {
                    tmp[rowStart + l] = (byte)(sum / (2 * r + 1));
                    // Sliding sum: the pixel entering on the right is added and the one leaving on
                    // the left is subtracted. With r = 2 each output is the integer mean of 5
                    // pixels.
                    sum += cur[rowStart + Math.Min(W - 1, l + r + 1)] - cur[rowStart + Math.Max(0, l - r)];
                }
            }
            // The vertical half reads the horizontal result in tmp and writes back to cur, ready
            // for the next pass.
            for (int m = 0; m < W; m++)
            {
                int sum = 0;
                for (int n = -r; n <= r; n++)
                {
                    sum += tmp[Math.Clamp(n, 0, H - 1) * W + m];
                }
                for (int y = 0; y < H; y++)
                {
                    cur[y * W + m] = (byte)(sum / (2 * r + 1));
                    sum += tmp[Math.Min(H - 1, y + r + 1) * W + m] - tmp[Math.Max(0, y - r) * W + m];
                }
            }
        }
        return cur;
    }

    /// <summary>
    /// Fills a premultiplied bitmap with brush and scales every channel by the coverage mask. left
    /// moves the brush into canvas coordinates, so a gradient lines up with where the image is
    /// placed, not with the bitmap's own origin. The caller disposes the bitmap.
    /// </summary>
    private unsafe static System.Drawing.Bitmap tinted(byte[] cover, int W, int H, System.Drawing.Brush brush, double left)
    {
        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            // After shifting by -left, the rectangle drawn at left covers pixels 0..W, while the
            // brush is sampled at canvas x = left..left + W.
            graphics.TranslateTransform((float)(0.0 - left), 0f);
            graphics.FillRectangle(brush, (float)left, 0f, W, H);
        }
        System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, W, H), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            for (int i = 0; i < H; i++)
            {
                byte* ptr = (byte*)(bitmapData.Scan0 + (nint)((long)i * (long)bitmapData.Stride));
                for (int j = 0; j < W; j++)
                {
                    // Scaling all four premultiplied channels by the same cov/255 keeps the pixel
                    // valid: coverage 128 on opaque white gives about half-opaque white.
                    int cov = cover[i * W + j];
                    byte* px = (byte*)((nint)ptr + j * 4);
                    *px = (byte)(*px * cov / 255);
                    px[1] = (byte)(px[1] * cov / 255);
                    px[2] = (byte)(px[2] * cov / 255);
                    px[3] = (byte)(px[3] * cov / 255);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }
        return bitmap;
    }

    /// <summary>
    /// Places an image made from t on a canvas whose y axis points up: column t.pad lands on x and
    /// the baseline row lands on y. dx and dy move it, for example to offset a shadow.
    /// </summary>
    private static void placeUp(System.Drawing.Graphics g, System.Drawing.Image bm, TextImg t, double x, double y, double dx = 0.0, double dy = 0.0)
    {
        System.Drawing.Drawing2D.GraphicsState gstate = g.Save();
        g.TranslateTransform((float)(x - (double)t.pad + dx), (float)(y + (double)t.baseline + dy));
        // Flips the y axis, so image row 0 is drawn at the baseline offset and the rows after it
        // go downward on this canvas.
        g.ScaleTransform(1f, -1f);
        g.DrawImage(bm, 0, 0, t.width, t.height);
        g.Restore(gstate);
    }

    /// <summary>
    /// The emoji layer (straight RGBA) as a bitmap of the text image's size. GDI+ keeps 32bppArgb
    /// as B, G, R, A in memory. The caller owns and disposes the bitmap.
    /// </summary>
    private unsafe static System.Drawing.Bitmap emojiBitmap(TextImg t)
    {
        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(t.width, t.height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, t.width, t.height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (int i = 0; i < t.height; i++)
            {
                byte* ptr = (byte*)(bitmapData.Scan0 + (nint)((long)i * (long)bitmapData.Stride));
                for (int j = 0; j < t.width; j++)
                {
                    int k = (i * t.width + j) * 4;
                    ptr[j * 4] = t.emoji[k + 2];
                    ptr[j * 4 + 1] = t.emoji[k + 1];
                    ptr[j * 4 + 2] = t.emoji[k];
                    ptr[j * 4 + 3] = t.emoji[k + 3];
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }
        return bitmap;
    }

    /// <summary>
    /// The y-down form of placeUp: the top-left corner goes to (x − pad, y − baseline), so the
    /// baseline lands on y.
    /// </summary>
    private static void placeDown(System.Drawing.Graphics g, System.Drawing.Image bm, TextImg t, double x, double y)
    {
        g.DrawImage(bm, (float)(x - (double)t.pad), (float)(y - (double)t.baseline), t.width, t.height);
    }

    /// <summary>
    /// Paints s with brush b on its coverage mask, grown for boldness, and then draws the emoji
    /// layer on top in its own colours. Null or empty shapes draw nothing.
    /// </summary>
    private static void paintText(System.Drawing.Graphics g, TextShape s, System.Drawing.Brush b, double bold)
    {
        if (s != null && !s.Empty)
        {
            TextImg img = s.img;
            using System.Drawing.Bitmap bitmap = tinted(img.Grown((int)Math.Round(bold / 2.0)), img.width, img.height, b, s.posX - (double)img.pad);
            placeUp(g, bitmap, img, s.posX, s.posY);
            // Emoji are drawn untinted after the fill, so the brush never recolours them.
            if (img.emoji != null)
            {
                using System.Drawing.Bitmap image = emojiBitmap(img);
                placeUp(g, image, img, s.posX, s.posY);
            }
        }
    }

    /// <summary>
    /// A black shadow of s at the given alpha, offset by dx and dy. The mask is first widened by
    /// boldness and part of the blur radius, then blurred. Null or empty shapes draw nothing.
    /// </summary>
    private static void softShadow(System.Drawing.Graphics g, TextShape s, double bold, double dx, double dy, double blurR, double alpha)
    {
        if (s != null && !s.Empty)
        {
            TextImg img = s.img;
            byte[] cover = img.Coverage();
            // With bold 7 and blurR 9: 3.5 + 3.6 rounds to 7 px of growth, and the blur radius
            // below is round(4.5) = 4.
            int grow = (int)Math.Round(bold / 2.0 + blurR * 0.4);
            if (grow > 0)
            {
                cover = dilate(cover, img.width, img.height, grow);
            }
            cover = blur(cover, img.width, img.height, Math.Max(1, (int)Math.Round(blurR * 0.5)));
            using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.0, 0.0, 0.0, alpha)));
            using System.Drawing.Bitmap bm = tinted(cover, img.width, img.height, brush, 0.0);
            placeUp(g, bm, img, s.posX, s.posY, dx, dy);
        }
    }

    /// <summary>
    /// Paints s with a horizontal rainbow that repeats every period pixels. phase from 0 to 1
    /// slides the bands left by that fraction of one period.
    /// </summary>
    private static void rainbowFill(System.Drawing.Graphics g, TextShape s, double bold, double x0, double x1, double period, double phase)
    {
        // Period 480 and phase 0.25 start the gradient at x0 − 120; Tile wrap repeats it across
        // the whole text.
        float start = (float)(x0 - period * phase);
        using System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.PointF(start, 0f), new System.Drawing.PointF(start + (float)period, 0f), System.Drawing.Color.Red, System.Drawing.Color.Red);
        System.Drawing.Drawing2D.ColorBlend colorBlend = new System.Drawing.Drawing2D.ColorBlend(7);
        for (int i = 0; i < 7; i++)
        {
            colorBlend.Colors[i] = rainbow((double)i / 6.0);
            colorBlend.Positions[i] = (float)i / 6f;
        }
        linearGradientBrush.InterpolationColors = colorBlend;
        // Without Tile, text outside the first period would get only the end colours.
        linearGradientBrush.WrapMode = System.Drawing.Drawing2D.WrapMode.Tile;
        paintText(g, s, linearGradientBrush, bold);
    }

    /// <summary>
    /// Builds a TextShape for s at (x, y), shrinking the font when needed so the text fits maxW.
    /// Empty text gives an empty shape, not null.
    /// </summary>
    private static TextShape textShape(string s, string family, bool bold, double sizePx, double x, double y, double maxW, int pad = 24)
    {
        if (string.IsNullOrEmpty(s))
        {
            return new TextShape();
        }
        double width = textWidth(s, family, bold, sizePx);
        // Text is only ever shrunk. A width of 600 with maxW 440 scales an 80 px font to about
        // 58.7 px; the Max(width, 1) avoids dividing by zero.
        double scale = Math.Min(1.0, maxW / Math.Max(width, 1.0));
        return new TextShape
        {
            img = textImg(s, family, bold, sizePx * scale, pad),
            posX = x,
            posY = y
        };
    }

    /// <summary>
    /// True when s has a character outside three code-point ranges: below U+0250, U+0370–U+04FF,
    /// and U+2010–U+2027. Null or empty is false. The dwReady log message ties such names to glyphs
    /// that GDI+ may draw as squares.
    /// </summary>
    internal static bool fancyName(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c < '\u0250' || (c >= 'Ͱ' && c <= 'ӿ') || (c >= '‐' && c <= '‧'))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// True only when the data is longer than 8 bytes and begins with one of four fixed
    /// leading-byte signatures. Anything else goes to WIC conversion in readablePicture.
    /// </summary>
    private static bool gdiReadable(byte[] d)
    {
        if (d != null && d.Length > 8)
        {
            if (d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71)
            {
                if (d[0] != byte.MaxValue || d[1] != 216)
                {
                    if (d[0] != 71 || d[1] != 73 || d[2] != 70)
                    {
                        return d[0] == 66 && d[1] == 77;
                    }
                    return true;
                }
                return true;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns picture bytes in a form GDI+ can open. Data that is null or already matches a
    /// signature comes back unchanged; other data is re-encoded through WIC, and the original bytes
    /// are returned when WIC is unavailable or the conversion fails.
    /// </summary>
    internal static byte[] readablePicture(byte[] data)
    {
        if (data == null || gdiReadable(data))
        {
            return data;
        }
        try
        {
            // The WIC factory comes from the same setup as DirectWrite, so a failed dwReady also
            // rules out conversion.
            if (!dwReady())
            {
                return data;
            }
            return wicToPng(data) ?? data;
        }
        catch (Exception ex)
        {
            ld_log("picture convert: " + ex.GetType().Name + ": " + ex.Message);
        }
        return data;
    }

    /// <summary>
    /// WIC decodes the first frame of any format it knows (WebP, HEIF, ...), converts it to 32-bit
    /// BGRA, and GDI+ encodes that as PNG. Null when WIC cannot read the data.
    /// </summary>
    private unsafe static byte[] wicToPng(byte[] data)
    {
        nint wic = GameBridge.DirectWriteState.wic;
        nint stream = IntPtr.Zero;
        nint decoder = IntPtr.Zero;
        nint frame = IntPtr.Zero;
        nint converter = IntPtr.Zero;
        try
        {
            // The stream reads the pinned array in place, so it stays pinned until the pixels are
            // copied.
            fixed (byte* src = data)
            {
                // IWICImagingFactory::CreateStream (14), IWICStream::InitializeFromMemory (16).
                if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)VSlot(wic, 14))(wic, &stream) < 0)
                {
                    return null;
                }
                if (((delegate* unmanaged[Stdcall]<nint, byte*, uint, int>)VSlot(stream, 16))(stream, src, (uint)data.Length) < 0)
                {
                    return null;
                }
                // CreateDecoderFromStream (4) with no preferred vendor and metadata on demand (0),
                // then IWICBitmapDecoder::GetFrame (13) for frame 0.
                if (((delegate* unmanaged[Stdcall]<nint, nint, Guid*, int, nint*, int>)VSlot(wic, 4))(wic, stream, null, 0, &decoder) < 0)
                {
                    return null;
                }
                if (((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)VSlot(decoder, 13))(decoder, 0u, &frame) < 0)
                {
                    return null;
                }
                // CreateFormatConverter (10), IWICFormatConverter::Initialize (8): no dither, no
                // palette, custom palette type.
                if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)VSlot(wic, 10))(wic, &converter) < 0)
                {
                    return null;
                }
                Guid bgra = GUID_WICPixelFormat32bppBGRA;
                if (((delegate* unmanaged[Stdcall]<nint, nint, Guid*, int, nint, double, int, int>)VSlot(converter, 8))(converter, frame, &bgra, 0, IntPtr.Zero, 0.0, 0) < 0)
                {
                    return null;
                }
                // IWICBitmapSource::GetSize (3).
                uint w;
                uint h;
                // A frame with zero width or height gives null, and the caller keeps the original
                // bytes.
                if (((delegate* unmanaged[Stdcall]<nint, uint*, uint*, int>)VSlot(converter, 3))(converter, &w, &h) < 0 || w == 0 || h == 0)
                {
                    return null;
                }
                using System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap((int)w, (int)h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, (int)w, (int)h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // IWICBitmapSource::CopyPixels (7) straight into the GDI+ rows: BGRA is the
                    // byte order of 32bppArgb.
                    if (((delegate* unmanaged[Stdcall]<nint, void*, uint, uint, byte*, int>)VSlot(converter, 7))(converter, null, (uint)bitmapData.Stride, (uint)bitmapData.Stride * h, (byte*)bitmapData.Scan0) < 0)
                    {
                        return null;
                    }
                }
                finally
                {
                    bitmap.UnlockBits(bitmapData);
                }
                using MemoryStream memoryStream = new MemoryStream();
                // Encoding happens after UnlockBits, so the PNG holds the copied pixels.
                bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                return memoryStream.ToArray();
            }
        }
        finally
        {
            comRelease(converter);
            comRelease(frame);
            comRelease(decoder);
            comRelease(stream);
        }
    }

    /// <summary>
    /// True for names ending in "Warning Canvas" or "WarningScreen", and for an exact match with
    /// one of eight fixed canvas and menu names. The comparisons are case-sensitive.
    /// </summary>
    private static bool themeCanvasName(string n)
    {
        if (!n.EndsWith("Warning Canvas"))
        {
            if (!n.EndsWith("WarningScreen") && n != "Grid System Canvas" && n != "ObjectiveDisplay" && n != "Dynamic Prices Canvas" && n != "Saving Canvas" && n != "Save Error Canvas" && n != "Escape Menu" && n != "NewSettings Menu")
            {
                return n == "XboxSettingMenu";
            }
            return true;
        }
        return true;
    }

    /// <summary>
    /// Draws the viewer tag sheet: 600 px wide, 1500 px tall, with kTagFrames frames each 150 px
    /// high, stacked from the top. Every frame holds the same avatar disc and name, and only the
    /// rainbow phase differs.
    /// </summary>
    private static byte[] viewerTagPNG(string name, byte[] pic)
    {
        return drawPNG(600, 1500, delegate(object context)
        {
            using CanvasGraphics cG = new CanvasGraphics(context, 1500f);
            // The name box is its measured width plus 7 for the bold spread, capped at 440 (the
            // same cap toastPath fits the text to).
            double nameW = Math.Min(440.0, toastMeasure(name, 80.0) + 7.0);
            double gap = 18.0;
            // Centres the avatar, the gap and the name as one group. A 300 px name gives 120 + 18
            // + 300 = 438, so avatarX = 81 and textX = 219.
            double avatarX = (600.0 - (120.0 + gap + nameW)) / 2.0;
            double textX = avatarX + 120.0 + gap;
            double y = 51.00000000000001;
            using TextShape textShape = toastPath(name, 80.0, textX, y, 440.0);
            using System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath();
            graphicsPath.AddEllipse((float)avatarX, 15f, 120f, 120f);
            using System.Drawing.SolidBrush solidBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(ColorToArgb(0.03, 0.03, 0.04, 0.95)));
            // Frames are drawn in sheet order, and viewerTagsTick picks frame i by its 150 px
            // band.
            for (int i = 0; i < kTagFrames; i++)
            {
                System.Drawing.Drawing2D.GraphicsState gstate = cG.g.Save();
                // Moves the drawing down to frame i's band, and the clip keeps blurred shadows
                // from spilling into the next frame.
                cG.g.TranslateTransform(0f, (float)(i * 150));
                cG.g.SetClip(new System.Drawing.RectangleF(0f, 0f, 600f, 150f), System.Drawing.Drawing2D.CombineMode.Intersect);
                softShadow(cG.g, textShape, 7.0, 0.0, -3.0, 9.0, 0.85);
                softShadow(cG.g, graphicsPath, 0.0, 0.0, -3.0, 9.0, 0.85);
                paintText(cG.g, textShape, solidBrush, 7.0);
                cG.g.FillPath(solidBrush, graphicsPath);
                cgAvatar(cG, pic, name, avatarX, 15.0, 120.0, 120.0);
                // The phase i / kTagFrames moves the rainbow one step per frame, so the bands
                // appear to flow when the frames are played in order.
                rainbowFill(cG.g, textShape, 7.0, 0.0, 600.0, 480.0, (double)i / kTagFrames);
                cG.g.Restore(gstate);
            }
        });
    }

    /// <summary>
    /// Runs jobs one at a time, in the order they were added, on a single background thread that is
    /// started on first use.
    /// </summary>
    private static void onDrawThread(Action job)
    {
        lock (s_drawLock)
        {
            // The lock only guards creating the thread, so two first calls cannot start two
            // workers.
            if (s_drawThread == null)
            {
                s_drawThread = new Thread(delegate ()
                {
                    // GetConsumingEnumerable blocks while the queue is empty, so the worker waits
                    // for new jobs instead of ending.
                    foreach (Action item in s_drawJobs.GetConsumingEnumerable())
                    {
                        try
                        {
                            item();
                        }
                        catch (Exception ex)
                        {
                            // A failing job is logged and the loop carries on with the next one.
                            ld_log("draw: " + ex.Message);
                        }
                    }
                })
                {
                    IsBackground = true,
                    Name = "evronia-draw"
                };
                s_drawThread.Start();
            }
        }
        // Added outside the lock; the collection is thread-safe, and a job added before the worker
        // starts still waits in the queue.
        s_drawJobs.Add(job);
    }

    /// <summary>
    /// Queues the tag load for a customer on the draw thread. A zero customer queues nothing.
    /// </summary>
    private static void attachViewerTag(nint customer, string name, string avatar)
    {
        ViewerTagLoader loader = new ViewerTagLoader();
        if (!(customer == IntPtr.Zero))
        {
            // An unpinned GC handle keeps the customer reachable while the draw thread is working,
            // and later code reads it through this handle.
            loader.custH = Il2CppNative.il2cpp_gchandle_new(customer, false);
            loader.ViewerName = name ?? "";
            loader.AvatarUrl = avatar ?? "";
            onDrawThread(loader.LoadAndPostTag);
        }
    }

    /// <summary>
    /// Keeps each viewer's tag over its customer's head and turned to the camera, and steps its
    /// rainbow through the sheet's kTagFrames frames, ten a second. A tag whose customer (or
    /// itself) is gone is freed; the tick stops once no tag is left.
    /// </summary>
    private static unsafe void viewerTagsTick()
    {
        // Without a main camera the tags are still moved, just not turned.
        nint cam = call(ClassHandles.Camera, IntPtr.Zero, "get_main", 0, null);
        nint camRot = cam != IntPtr.Zero ? call(ClassHandles.Transform, transformOf(cam), "get_rotation", 0, null) : IntPtr.Zero;
        g_failed = false;
        // Walks backwards so RemoveAt does not skip the next tag.
        for (int i = g_viewerTags.Count - 1; i >= 0; i--)
        {
            ViewerTag tag = g_viewerTags[i];
            nint customer = live(tag.Customer);
            nint tagObj = live(tag.Tag);
            // Either object being gone frees the tag's texture and all three handles before it is
            // dropped from the list.
            if (customer == IntPtr.Zero || tagObj == IntPtr.Zero)
            {
                texPoolPut(ref tag.Tex);
                freeHandle(ref tag.Raw, false);
                freeHandle(ref tag.Customer, false);
                freeHandle(ref tag.Tag, true);
                g_viewerTags.RemoveAt(i);
                continue;
            }
            // The tag may be held as its object or as its transform.
            nint tr = Il2CppNative.il2cpp_object_get_class(tagObj) == ClassHandles.GameObject ? goTransform(tagObj) : transformOf(tagObj);
            Vec3 above = posOf(customer);
            // Each tag floats 2.25 units above the customer's position.
            above.y += 2.25f;
            call(ClassHandles.Transform, tr, "set_position", 1, "UnityEngine.Vector3", (IntPtr)(&above));
            if (camRot != IntPtr.Zero)
            {
                Quat q = Unbox<Quat>(camRot);
                call(ClassHandles.Transform, tr, "set_rotation", 1, "UnityEngine.Quaternion", (IntPtr)(&q));
            }
            // Frame 0 is the top 150 px of the sheet, and texture v runs upward from the bottom.
            int frame = (int)((now() - tag.Start) * 10.0) % kTagFrames;
            // With kTagFrames 10, frame 0 gives v from 0.9 to 1.0 (the top band of the sheet) and
            // frame 9 gives v from 0 to 0.1.
            Rect4 uv = new Rect4 { x = 0f, y = 1f - (frame + 1f) / kTagFrames, w = 1f, h = 1f / kTagFrames };
            nint raw = live(tag.Raw);
            if (raw != IntPtr.Zero)
            {
                call(rawImageClass(), raw, "set_uvRect", 1, "UnityEngine.Rect", (IntPtr)(&uv));
            }
            // Cleared after each tag so a failed call on one tag does not carry over to the next
            // or to the caller.
            g_failed = false;
        }
        if (g_viewerTags.Count == 0)
        {
            g_viewerTagTick = false;
            return;
        }
        // Polls every 0.05 s, though the frame only changes every 0.1 s.
        after(0.05, Callbacks.Instance.ViewerTagsTickIfReady);
    }

    /// <summary>
    /// One more customer through the game's CustomerManager; with a viewer name it wears that
    /// viewer's tag. A spawn that hands back no customer is found as the one not there before.
    /// </summary>
    private static void spawnViewerCustomer(string name, string avatar)
    {
        nint managerClass = gameClass("CustomerManager");
        nint manager = instanceOf(managerClass);
        if (manager == IntPtr.Zero)
        {
            return;
        }
        // A snapshot of the existing customers, so a spawn that returns nothing can still be told
        // apart from them.
        HashSet<nint> before = new HashSet<nint>(objectsOf("Customer"));
        nint customer = call(managerClass, manager, "SpawnCustomer", 0, null);
        // A failed SpawnCustomer call sets g_failed; the flag is cleared here and no tag is
        // attached.
        if (g_failed)
        {
            g_failed = false;
            ld_log("viewer customer: the game spawned none");
            return;
        }
        if (customer == IntPtr.Zero)
        {
            // Takes the first customer not in the snapshot. Find returns 0 when there is none, and
            // attachViewerTag then does nothing.
            customer = objectsOf("Customer").Find(c => !before.Contains(c));
        }
        // Customers for an empty name spawn without a tag.
        if (!string.IsNullOrEmpty(name))
        {
            attachViewerTag(customer, name, avatar);
        }
    }

    /// <summary>
    /// Queues n customer spawns, kSpawnGap apart, behind any already queued. Returns n, or 0 when
    /// there is no customer manager, when n ≤ 0, or when the queue is already more than 90 s ahead.
    /// </summary>
    private static int viewerCustomers(int n, string name, string avatar)
    {
        nint managerClass = gameClass("CustomerManager");
        if (managerClass == IntPtr.Zero || instanceOf(managerClass) == IntPtr.Zero || n <= 0)
        {
            return 0;
        }
        double t0 = now();
        // An idle queue restarts at now, so the first spawn of a new batch happens at once.
        g_nextSpawn = Math.Max(g_nextSpawn, t0);
        if (g_nextSpawn - t0 > 90.0)
        {
            return 0;
        }
        string nm = name ?? "";
        string av = avatar ?? "";
        for (int i = 0; i < n; i++)
        {
            double delay = g_nextSpawn - t0;
            // The spawns of one batch come at 0, kSpawnGap, 2 × kSpawnGap, … after the start of
            // the queue, and g_nextSpawn ends just past the last one.
            g_nextSpawn += kSpawnGap;
            if (delay < 0.01)
            {
                spawnViewerCustomer(nm, av);
                continue;
            }
            after(delay, delegate
            {
                spawnViewerCustomer(nm, av);
            });
        }
        ld_log($"viewer customers: {n} for {((!string.IsNullOrEmpty(name)) ? name : "-")}");
        // Counts every queued spawn, including delayed ones that have not happened yet.
        return n;
    }

    /// <summary>
    /// One customer tagged with g_actionName and n − 1 untagged ones: n = 5 gives 1 + 4. For n ≤ 1
    /// the second call returns 0, so even n = 0 gives one customer.
    /// </summary>
    private static int viewerRush(int n)
    {
        return viewerCustomers(1, g_actionName, g_actionAvatar) + viewerCustomers(n - 1, "", "");
    }

    /// <summary>
    /// Looks up the game class of that name under a fixed namespace prefix.
    /// </summary>
    private static nint wheelK(string name)
    {
        return gameClass("ShellanderGames.WeaponWheel." + name);
    }

    /// <summary>
    /// Returns the result of the first s_iconMap entry whose key occurs in the lower-cased text, so
    /// the map's order decides overlaps; null when no key matches.
    /// </summary>
    private static string wheelIconFor(string what)
    {
        string lower = (what ?? "").ToLowerInvariant();
        foreach (var (key, result) in s_iconMap)
        {
            if (lower.Contains(key))
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// While g_wheelAnimT0 ≥ 0 an animation counts as running; otherwise the result is just
    /// g_wheelOpen.
    /// </summary>
    private static bool wheelAnimating()
    {
        if (!(g_wheelAnimT0 >= 0.0))
        {
            return g_wheelOpen;
        }
        return true;
    }

    /// <summary>
    /// Records the graphic, with the alpha it should keep, in g_wheelKeep, and sets it to white at
    /// that alpha now. Zero is ignored.
    /// </summary>
    private static void wheelKeep(nint g, float alpha)
    {
        if (!(g == IntPtr.Zero))
        {
            g_wheelKeep.Add((keep(g), alpha));
            graphicColor(g, 1f, 1f, 1f, alpha);
        }
    }

    private static unsafe void graphicColor(nint g, float r, float gr, float b, float a)
    {
        // A UI graphic's colour, alpha included.
        var c = new Color(r, gr, b, a);
        call(graphicClass(), g, "set_color", 1, "UnityEngine.Color", (IntPtr)(&c));
        // Cleared so a failed setter does not show up as a failure in the caller's later checks.
        g_failed = false;
    }

    /// <summary>
    /// Coalesces rebuild requests: the first one schedules navUpdate 0.4 s later, and any request
    /// before then adds nothing.
    /// </summary>
    private static void navRebuildSoon()
    {
        if (!g_navRebuild)
        {
            g_navRebuild = true;
            after(0.4, delegate
            {
                // Cleared before navUpdate runs, so a change made during the rebuild can schedule
                // another one. Nothing is rebuilt while g_ready is false.
                g_navRebuild = false;
                if (g_ready)
                {
                    navUpdate();
                }
            });
        }
    }

    /// <summary>
    /// The walkable area is baked again after the store changed shape: each NavMeshSurface
    /// updates its existing data in the background, or builds it when it has none yet.
    /// </summary>
    private static void navUpdate()
    {
        nint k = gameClass("Unity.AI.Navigation.NavMeshSurface");
        int n = 0;
        foreach (nint surface in objectsOf("Unity.AI.Navigation.NavMeshSurface"))
        {
            // Reset for each surface so the count below includes only the surfaces whose own calls
            // succeeded.
            g_failed = false;
            nint data = call(k, surface, "get_navMeshData", 0, null);
            if (data != IntPtr.Zero)
            {
                call(k, surface, "UpdateNavMesh", 1, "UnityEngine.AI.NavMeshData", data);
            }
            else
            {
                call(k, surface, "BuildNavMesh", 0, null);
            }
            if (!g_failed)
            {
                n++;
            }
        }
        g_failed = false;
        ld_log($"nav: {n} surface(s) updated");
    }

    /// <summary>
    /// Casts a ray of up to 60 units from the parsed origin along the parsed direction and logs the
    /// hit point and its distance, or "no hit". A direction shorter than 0.0001 logs nothing.
    /// </summary>
    internal static void logRay(string from, string dir)
    {
        Vec3 origin = vecOf(from);
        Vec3 direction = vecOf(dir);
        float len = MathF.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
        if (!(len < 0.0001f))
        {
            // Normalised so the 60 is a distance in units along the ray.
            direction = new Vec3(direction.x / len, direction.y / len, direction.z / len);
            if (!rayHit(origin, direction, 60f, out var hit))
            {
                ld_log("ray: no hit");
                return;
            }
            ld_log(FormattableString.Invariant($"ray: hit at ({hit.x:F2}, {hit.y:F2}, {hit.z:F2}), {MathF.Sqrt((hit.x - origin.x) * (hit.x - origin.x) + (hit.y - origin.y) * (hit.y - origin.y) + (hit.z - origin.z) * (hit.z - origin.z)):F2} m"));
        }
    }

    /// <summary>
    /// A 256×256 texture of colour r, g, b with 2600 jittered specks and 14 faint darker blotches.
    /// The generator is seeded, so the same arguments always give the same pixels.
    /// </summary>
    private static nint noiseTexture(double r, double g, double b, double amount, int seed)
    {
        return textureFromPNG(drawPNG(256, 256, delegate(object context)
        {
            using CanvasGraphics cG = new CanvasGraphics(context, 256f);
            cG.SetFill(r, g, b, 1.0);
            cG.FillRect(0.0, 0.0, 256.0, 256.0);
            Drand48 rng = new Drand48(seed);
            for (int i = 0; i < 2600; i++)
            {
                // Each speck's shade moves by (next − 0.5) × 2 × amount and is clamped to 0–1 per
                // channel.
                double jitter = (rng.Next() - 0.5) * 2.0 * amount;
                double dotSize = 1.0 + rng.Next() * 3.0;
                cG.SetFill(Math.Min(1.0, Math.Max(0.0, r + jitter)), Math.Min(1.0, Math.Max(0.0, g + jitter)), Math.Min(1.0, Math.Max(0.0, b + jitter)), 0.7);
                double xc = rng.Next() * 256.0;
                double yc = rng.Next() * 256.0;
                cG.FillEllipse(xc, yc, dotSize, dotSize);
            }
            // Blotches are 80% of the base colour at alpha 0.08 and 0.7 as tall as they are wide.
            for (int j = 0; j < 14; j++)
            {
                double blotch = 20.0 + rng.Next() * 60.0;
                cG.SetFill(r * 0.8, g * 0.8, b * 0.8, 0.08);
                double xc2 = rng.Next() * 256.0;
                double yc2 = rng.Next() * 256.0;
                cG.FillEllipse(xc2, yc2, blotch, blotch * 0.7);
            }
        }));
    }

    /// <summary>
    /// An off-white 256×256 texture with 3000 faint specks from the fixed seed 13, crossed by a
    /// grid of darker 3 px bars.
    /// </summary>
    private static nint ceilingTexture()
    {
        return textureFromPNG(drawPNG(256, 256, delegate(object context)
        {
            using CanvasGraphics cG = new CanvasGraphics(context, 256f);
            cG.SetFill(0.93, 0.93, 0.91, 1.0);
            cG.FillRect(0.0, 0.0, 256.0, 256.0);
            Drand48 rng = new Drand48(13);
            for (int i = 0; i < 3000; i++)
            {
                double jitter = (rng.Next() - 0.5) * 0.05;
                cG.SetFill(0.93 + jitter, 0.93 + jitter, 0.91 + jitter, 0.8);
                double ellipseX = rng.Next() * 256.0;
                double ellipseY = rng.Next() * 256.0;
                cG.FillEllipse(ellipseX, ellipseY, 1.5, 1.5);
            }
            cG.SetFill(0.62, 0.62, 0.6, 1.0);
            // Bars start at 0, 64, 128 and 192, four each way; 256 is a multiple of 64, so the
            // grid continues across tile edges.
            for (int j = 0; j < 256; j += 64)
            {
                cG.FillRect(j, 0.0, 3.0, 256.0);
                cG.FillRect(0.0, j, 256.0, 3.0);
            }
        }));
    }

    /// <summary>
    /// A 256×64 texture of colour r, g, b with 90 near-horizontal streaks of varying shade and
    /// width and six short brighter scratches, all from the fixed seed 5.
    /// </summary>
    private static nint brushedTexture(double r, double g, double b)
    {
        return textureFromPNG(drawPNG(256, 64, delegate(object context)
        {
            using CanvasGraphics cG = new CanvasGraphics(context, 64f);
            cG.SetFill(r, g, b, 1.0);
            cG.FillRect(0.0, 0.0, 256.0, 64.0);
            Drand48 rng = new Drand48(5);
            for (int i = 0; i < 90; i++)
            {
                double lineY = rng.Next() * 64.0;
                double shade = 0.85 + rng.Next() * 0.3;
                cG.SetStroke(Math.Min(1.0, r * shade + 0.03), Math.Min(1.0, g * shade + 0.03), Math.Min(1.0, b * shade + 0.03), 0.5);
                cG.SetLineWidth(0.5 + rng.Next());
                // Each streak spans the full width, and its right end drifts by (next − 0.5) × 2
                // px from its left end.
                cG.StrokeLine(0.0, lineY, 256.0, lineY + (rng.Next() - 0.5) * 2.0);
            }
            for (int j = 0; j < 6; j++)
            {
                double sx = rng.Next() * 256.0;
                double sy = rng.Next() * 64.0;
                cG.SetStroke(Math.Min(1.0, r + 0.25), Math.Min(1.0, g + 0.25), Math.Min(1.0, b + 0.25), 0.4);
                cG.SetLineWidth(0.7);
                double x = sx + 10.0 + rng.Next() * 20.0;
                double y = sy + (rng.Next() - 0.5) * 8.0;
                cG.StrokeLine(sx, sy, x, y);
            }
        }));
    }

    /// <summary>
    /// Seconds since the fixed UTC epoch in the code, as a double, from the UTC clock, so time
    /// zones do not affect it.
    /// </summary>
    private static double wallNow()
    {
        return (DateTime.UtcNow - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }

    /// <summary>
    /// Reads a number from any JSON value. Parsed numbers, true (1) and numeric strings in
    /// invariant culture work; false, null, objects, arrays and unparsable strings give 0. "3.5"
    /// gives 3.5 and "abc" gives 0.
    /// </summary>
    private static double JsonNumber(JsonNode n)
    {
        if (!(n is JsonValue jsonValue))
        {
            return 0.0;
        }
        // Values that came from parsing hold a JsonElement and are handled by kind. Values built
        // from CLR objects fall through to the typed tries below.
        if (jsonValue.TryGetValue<JsonElement>(out var element))
        {
            double result;
            return element.ValueKind switch
            {
                JsonValueKind.Number => element.GetDouble(),
                JsonValueKind.True => 1.0,
                JsonValueKind.String => (!double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)) ? 0.0 : result,
                _ => 0.0,
            };
        }
        if (jsonValue.TryGetValue<double>(out var dbl))
        {
            return dbl;
        }
        if (jsonValue.TryGetValue<float>(out var flt))
        {
            return flt;
        }
        if (jsonValue.TryGetValue<int>(out var i32))
        {
            return i32;
        }
        if (jsonValue.TryGetValue<long>(out var i64))
        {
            return i64;
        }
        if (jsonValue.TryGetValue<bool>(out var flag))
        {
            return flag ? 1 : 0;
        }
        if (jsonValue.TryGetValue<string>(out var str))
        {
            return (!double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) ? 0.0 : parsed;
        }
        return 0.0;
    }

    /// <summary>
    /// Null when n is not an object or has no such key. A key present with a JSON null also gives
    /// null.
    /// </summary>
    private static JsonNode jnget(JsonNode n, string key)
    {
        if (n is not JsonObject jsonObject || !jsonObject.TryGetPropertyValue(key, out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Only string values come back; a number such as 5 gives null, not "5".
    /// </summary>
    private static string JsonString(JsonNode n)
    {
        if (n is not JsonValue jsonValue)
        {
            return null;
        }
        if (!jsonValue.TryGetValue<string>(out var value))
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// The board file path in a fixed subfolder of the roaming application-data folder. The folder
    /// is created if needed; a failure to create it is ignored and the path is still returned.
    /// </summary>
    private static string boardPath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evronia");
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch
        {
        }
        return Path.Combine(folder, "supermarket-board.json");
    }

    /// <summary>
    /// Null when the file is missing or unreadable, when the JSON is invalid, or when its root is
    /// not an object, for example an array.
    /// </summary>
    private static JsonObject readJsonObject(string path)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch
        {
            return null;
        }
    }
}
