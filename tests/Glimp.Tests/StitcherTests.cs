using Glimp.Capture;

namespace Glimp.Tests;

public class StitcherTests
{
    const int W = 300, H = 200, Row = W * 4;
    // The page that is scrolled, and a picture that holds the still header and footer.
    static readonly byte[] Page = Noise(W, 2000, 1), Still = Noise(W, H, 2);

    static byte[] Noise(int w, int h, int seed)
    {
        var pixels = new byte[w * h * 4];
        new Random(seed).NextBytes(pixels);
        return pixels;
    }

    // The area shows the page from line `offset` down, between `header` still lines at the top
    // and `footer` still lines at the bottom.
    static byte[] View(int offset, int header = 0, int footer = 0)
    {
        var frame = (byte[])Still.Clone();
        Buffer.BlockCopy(Page, offset * Row, frame, header * Row, (H - header - footer) * Row);
        return frame;
    }

    [Fact]
    public void Add_JoinsFramesScrolledDown()
    {
        var stitcher = new Stitcher(W, H, 1.0);

        Assert.Equal(StitchResult.Added, stitcher.Add(View(0)));
        Assert.Equal(H, stitcher.TotalHeight);
        Assert.Equal(StitchResult.Added, stitcher.Add(View(40)));
        Assert.Equal((240, 40), (stitcher.TotalHeight, stitcher.LastShift));
        Assert.Equal(StitchResult.Added, stitcher.Add(View(100)));
        Assert.Equal((300, 60), (stitcher.TotalHeight, stitcher.LastShift));
    }

    [Fact]
    public void Add_CountsOnlyTheScrolledLines_BetweenAStillHeaderAndFooter()
    {
        // Still parts this tall line up only when they are left out of the matching.
        var stitcher = new Stitcher(W, H, 1.0);

        stitcher.Add(View(0, 60, 60));
        Assert.Equal(StitchResult.Added, stitcher.Add(View(40, 60, 60)));
        Assert.Equal((240, 40), (stitcher.TotalHeight, stitcher.LastShift));
        Assert.Equal(StitchResult.Added, stitcher.Add(View(70, 60, 60)));
        Assert.Equal((270, 30), (stitcher.TotalHeight, stitcher.LastShift));
    }

    [Fact]
    public void Add_RejectsFramesThatDidNotScroll_AndKeepsMatchingTheLastAddedOne()
    {
        var stitcher = new Stitcher(W, H, 1.0);
        stitcher.Add(View(0));

        Assert.Equal(StitchResult.NoChange, stitcher.Add(View(0)));
        // A moving scroll bar: only the strip at the right edge changes.
        var bar = View(0);
        for (int y = 0; y < H; y++) bar[y * Row + (W - 5) * 4] ^= 0xFF;
        Assert.Equal(StitchResult.NoChange, stitcher.Add(bar));
        // A blinking caret: two changed lines are no scroll.
        var caret = View(0);
        caret[50 * Row + 40] ^= 0xFF;
        caret[51 * Row + 40] ^= 0xFF;
        Assert.Equal(StitchResult.NoChange, stitcher.Add(caret));
        Assert.Equal(StitchResult.NoMatch, stitcher.Add(Noise(W, H, 3)));
        // A popup over the lower part: the frame lines up with too little of the last one.
        var popup = View(40);
        Buffer.BlockCopy(Still, 0, popup, 80 * Row, 120 * Row);
        Assert.Equal(StitchResult.NoMatch, stitcher.Add(popup));

        Assert.Equal(StitchResult.Added, stitcher.Add(View(40)));
        Assert.Equal(240, stitcher.TotalHeight);
    }
}
