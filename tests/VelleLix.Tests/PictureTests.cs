// The HUD cards, joined since the first commit: their picture and their quiet polling.
using System.Drawing;
using System.IO;
using Xunit;

namespace VelleLix.Tests;

public class PictureTests
{
    [Fact]
    public void HudCards_ShowCleanlinessOnlyWhenKnown_WithItsBarColouredByTheShare()
    {
        using var two = picture(-1, 0);
        Assert.Equal((520, 316), (two.Width, two.Height));
        using var good = picture(80, 1);
        using var poor = picture(20, -1);
        Assert.Equal((520, 482), (good.Width, good.Height));
        // The bar's filled start, halfway down the cleanliness card: green from 60 %, red below 30 %.
        Assert.Equal(Color.FromArgb(0x22, 0xC5, 0x5E).ToArgb(), good.GetPixel(280, 276).ToArgb());
        Assert.Equal(Color.FromArgb(0xEF, 0x44, 0x44).ToArgb(), poor.GetPixel(280, 276).ToArgb());
    }

    [Fact]
    public void HudCards_PollTheGameWithoutALogLine()
    {
        Bridge.Load();
        long mark = Bridge.Mark();
        Bridge.Set("g_hudCardsNext", 0.0);
        Bridge.Call("hudCardsTick");
        // The game stand-in has no MoneyManager: the poll fails quietly, the same read elsewhere is logged.
        Assert.DoesNotContain("MoneyManager", Bridge.Since(mark));
        Bridge.Call("moneyNow", false);
        Assert.Contains("call MoneyManager.get_Money: MoneyManager not found", Bridge.Since(mark));
    }

    static byte[] Png(int clean, int trend) => (byte[])Bridge.Drawn("hudCardsPNG", "1.234,50 €", 3, "450 €", clean, trend);
    static Bitmap picture(int clean, int trend) => new Bitmap(new MemoryStream(Png(clean, trend)));
}
