using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using Glimp.UI;

namespace Glimp.Services;

/// <summary>
/// Shows the legal texts embedded as resources: the Glimp license (Dutch on a Dutch
/// Windows interface, English otherwise) and the third-party notices.
/// </summary>
internal static class LicenseFiles
{
    public static void ShowLicense(Window? owner)
    {
        // Only the two-letter UI language counts, so any Dutch region (nl-NL, nl-BE) gets the
        // Dutch text.
        var dutch = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl";
        Show(dutch ? "LICENTIE.txt" : "LICENSE.txt",
            dutch ? "Glimp-licentie" : "Glimp License", owner);
    }

    public static void ShowThirdPartyNotices(Window? owner) =>
        Show("THIRD-PARTY-NOTICES.txt", "Glimp: Third-party notices", owner);

    private static void Show(string name, string title, Window? owner)
    {
        try
        {
            // Resource names carry the "Glimp.Legal." prefix; a missing one throws here so it is
            // logged like any other failure.
            using var stream = typeof(LicenseFiles).Assembly.GetManifestResourceStream("Glimp.Legal." + name)
                               ?? throw new FileNotFoundException("Missing resource", name);
            using var reader = new StreamReader(stream);
            // Show, not ShowDialog: the text window doesn't block its owner.
            new LegalTextWindow(title, reader.ReadToEnd(), owner).Show();
        }
        catch (Exception ex)
        {
            Log.Error($"Could not show {name}", ex);
        }
    }
}
