using Glimp.Recording;

namespace Glimp.Tests;

public class Mp4EncoderTests
{
    // H.264 needs even sides; odd ones are rounded down.
    [Theory]
    [InlineData(1001, 601, 1000, 600)]
    [InlineData(1280, 720, 1280, 720)]
    public void OutputSize_RoundsEachSideDownToEven(int width, int height, int expectedWidth, int expectedHeight) =>
        Assert.Equal((expectedWidth, expectedHeight), Mp4Encoder.OutputSize(width, height));
}
