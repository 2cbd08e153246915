/*
 * Checks QrService on pictures built here: white BGRA canvases with QR codes drawn by ZXing's
 * pixel writer, which Decode must read back as text, plus a table of texts that IsWebLink must
 * accept or refuse.
 */
using Glimp.Services;
using ZXing;
using ZXing.Common;

namespace Glimp.Tests;

public class QrServiceTests
{
    const int W = 400, H = 200;

    // A white BGRA canvas with a 150-px code at each of the given left edges, 25 px from the top.
    static byte[] Canvas(params (string Text, int Left)[] codes)
    {
        // Every byte 255 makes each pixel opaque white, so only the drawn codes are dark.
        var canvas = Enumerable.Repeat((byte)255, W * H * 4).ToArray();
        foreach (var (text, left) in codes)
        {
            var code = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions { Width = 150, Height = 150, Margin = 0 },
            }.Write(text);
            // Copies each of the code's rows to canvas row 25 + y from column left; at left 225 a
            // 150-px code ends at column 375, inside the 400-px width, and row 175 is the lowest,
            // inside the 200-px height.
            for (int y = 0; y < code.Height; y++)
                Buffer.BlockCopy(code.Pixels, y * code.Width * 4, canvas, ((25 + y) * W + left) * 4, code.Width * 4);
        }
        return canvas;
    }

    [Fact]
    public void Decode_GivesTheTextOfTheCode() =>
        Assert.Equal(["https://example.com/qr"], QrService.Decode(Canvas(("https://example.com/qr", 25)), W, H));

    [Fact]
    public void Decode_GivesEveryCode_AndNoneOnABlankPicture()
    {
        var texts = QrService.Decode(Canvas(("first code", 25), ("second code", 225)), W, H);
        // The texts are sorted so that the test does not depend on the order Decode finds the two
        // codes in.
        Assert.Equal(["first code", "second code"], texts.Order());
        Assert.Empty(QrService.Decode(Canvas(), W, H));
    }

    [Theory]
    [InlineData("https://example.com/a", true)]
    [InlineData("http://example.com", true)]
    [InlineData("ftp://example.com/file", false)]
    [InlineData("https://example.com/\nhttps://example.org/", false)]
    public void IsWebLink_AcceptsSingleLineHttpOnly(string text, bool expected) =>
        Assert.Equal(expected, QrService.IsWebLink(text, out _));
}
