using Glimp.Services;

namespace Glimp.Tests;

public class AddonsTests
{
    [Fact]
    public void Normalize_KeepsAtMostFourKnownIdsOnce_AndGivesTheDefaultsOnlyForNoList()
    {
        // The ids are what settings files store, so they are spelled out here.
        Assert.Equal(["ocr", "clipboard", "color", "ruler"],
            Addons.Normalize(["ocr", "gone", "ocr", "clipboard", "color", "ruler", "keys"]));
        Assert.Equal(Addons.Defaults, Addons.Normalize(null));
        // Everything switched off stays off.
        Assert.Empty(Addons.Normalize([]));
    }
}
