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

    [Fact]
    public void Load_OfABrokenFile_GivesTheDefaultAddons_AndLeavesTheFileAsItIs()
    {
        // On Linux %APPDATA% is XDG_CONFIG_HOME, so the settings folder is a temporary one here.
        var config = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            Assert.StartsWith(config, AppSettings.Dir);
            Directory.CreateDirectory(AppSettings.Dir);
            File.WriteAllText(AppSettings.FilePath, "{ broken");

            var settings = AppSettings.Load(out var error);

            Assert.NotNull(error);
            Assert.Equal(Addons.Defaults, settings.EnabledAddons);
            Assert.Equal("{ broken", File.ReadAllText(AppSettings.FilePath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(config, recursive: true);
        }
    }
}
