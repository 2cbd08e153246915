using System.Buffers;
using Glimp.Recording;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Glimp.Tests;

public class GifEncoderTests
{
    // A picture is a function of (x, y) giving 0xAARRGGBB; each colour sits alone in its
    // 5-bit-per-channel cell, so quantizing keeps it exact.
    static uint Quadrants(int x, int y) =>
        x < 32 ? (y < 24 ? 0xFFC81E46 : 0xFF1EC846) : (y < 24 ? 0xFF461EC8 : 0xFF808080);
    static uint WithBox(int x, int y) => x is >= 10 and < 20 && y is >= 5 and < 15 ? 0xFFFFD700 : Quadrants(x, y);
    static uint WithTwoBoxes(int x, int y) => x is >= 40 and < 60 && y is >= 30 and < 44 ? 0xFF102030 : WithBox(x, y);

    static async Task<Image<Rgba32>> Encode(int w, int h, int durationMs, params (int Ms, Func<int, int, uint> Argb)[] frames)
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var gif = new GifEncoder(path, w, h))
            {
                foreach (var (ms, argb) in frames)
                {
                    // The encoder returns the pixels to the shared pool.
                    var pixels = ArrayPool<byte>.Shared.Rent(w * h * 4);
                    for (int i = 0; i < w * h; i++)
                        BitConverter.TryWriteBytes(pixels.AsSpan(i * 4), argb(i % w, i / w));
                    Assert.True(gif.TryAdd(new Frame { Pixels = pixels, Time = TimeSpan.FromMilliseconds(ms) }));
                }
                await gif.FinishAsync(TimeSpan.FromMilliseconds(durationMs));
            }
            return Image.Load<Rgba32>(path);
        }
        finally { File.Delete(path); }
    }

    static void AssertColours(Func<int, int, uint> argb, ImageFrame<Rgba32> frame)
    {
        var expected = new uint[frame.Width * frame.Height];
        var actual = new uint[expected.Length];
        for (int i = 0; i < expected.Length; i++)
        {
            var p = frame[i % frame.Width, i / frame.Width];
            expected[i] = argb(i % frame.Width, i / frame.Width) & 0xFFFFFF;
            actual[i] = (uint)(p.R << 16 | p.G << 8 | p.B);
        }
        Assert.Equal(expected, actual);
    }

    static int[] Delays(Image image) =>
        image.Frames.Select(f => f.Metadata.GetGifMetadata().FrameDelay).ToArray();

    [Fact]
    public async Task Frames_DecodeToTheirColours_WithDelaysFromTheirTimes()
    {
        // The later frames change only a box, so they are written as sub-rectangles over the
        // earlier ones.
        using var image = await Encode(64, 48, 400, (0, Quadrants), (100, WithBox), (250, WithTwoBoxes));

        Assert.Equal(3, image.Frames.Count);
        AssertColours(Quadrants, image.Frames[0]);
        AssertColours(WithBox, image.Frames[1]);
        AssertColours(WithTwoBoxes, image.Frames[2]);
        Assert.Equal([10, 15, 15], Delays(image));
    }

    [Fact]
    public async Task RepeatedFrame_OnlyLengthensTheDelay_AndTheLastFrameLastsAFramePeriod()
    {
        // The repeat differs only in alpha, which the comparison ignores. The clip ends when the
        // last frame starts, yet that frame still gets 10 cs.
        using var image = await Encode(64, 48, 200,
            (0, Quadrants), (100, (x, y) => Quadrants(x, y) & 0xFFFFFF), (200, WithBox));

        Assert.Equal(2, image.Frames.Count);
        AssertColours(WithBox, image.Frames[1]);
        Assert.Equal([20, 10], Delays(image));
    }

    [Fact]
    public async Task FrameFillingTheLzwTable_StillDecodes()
    {
        // 16384 pixels of 256 colours in random order make far more than 4096 codes, so the
        // dictionary fills and restarts several times.
        var random = new Random(7);
        var noise = Enumerable.Range(0, 128 * 128).Select(_ => random.Next(256))
            .Select(i => 0xFF000000 | (uint)((i & 7) << 21 | (i >> 3 & 7) << 13 | (i >> 6) << 6)).ToArray();
        uint Noise(int x, int y) => noise[y * 128 + x];

        using var image = await Encode(128, 128, 100, (0, Noise));

        AssertColours(Noise, image.Frames[0]);
    }
}
