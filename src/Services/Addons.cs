using System.Windows;

namespace Glimp.Services;

/// <summary>One optional power feature, as shown in the Addons box.</summary>
/// <param name="Id">The stable name stored in settings.</param>
/// <param name="Glyph">A Fluent icon from the WPF control icon font.</param>
/// <param name="Shortcut">Name of the <c>AppSettings</c> binding property, shown by the UI.</param>
public sealed record AddonInfo(string Id, string Name, string Description, string Glyph,
    string? Shortcut);

/// <summary>
/// The Addons box: optional features, with the number that are switched on
/// limited to four.
/// </summary>
public static class Addons
{
    /// <summary>
    /// Enforced when switching on in Set and when Normalize cleans a stored list.
    /// </summary>
    public const int MaxActive = 4;

    /// <summary>
    /// These ids are what settings store. Renaming one makes Normalize drop it from saved lists and
    /// ActiveCount ignore it.
    /// </summary>
    public const string Clipboard = "clipboard";
    public const string TextFromScreen = "ocr";
    public const string ColorPicker = "color";
    public const string Ruler = "ruler";
    public const string ClicksAndKeys = "keys";
    public const string CleanDesktop = "desktop";
    public const string QrCode = "qr";

    /// <summary>What the box offers, in display order.</summary>
    public static readonly IReadOnlyList<AddonInfo> All =
    [
        new(Clipboard, "Clipboard history",
            "Everything you copy, ready to paste again. Encrypted on this PC; passwords are never kept.",
            "\uE77F", nameof(AppSettings.HotkeyClipboardHistory)),
        new(TextFromScreen, "Text from screen",
            "Drag over any text, even in a picture or video, and it is recognized offline and copied.",
            "\uE8D2", nameof(AppSettings.HotkeyCaptureText)),
        new(ColorPicker, "Color picker",
            "Pick any color on your screen with a magnifier. Click copies #hex, Shift+click copies rgb().",
            "\uE790", nameof(AppSettings.HotkeyColorPicker)),
        new(Ruler, "Screen ruler",
            "Measure anything in pixels: it finds the edges around the mouse, or drag to measure a box.",
            "\uED5E", nameof(AppSettings.HotkeyRuler)),
        new(ClicksAndKeys, "Clicks & keys in recordings",
            "Shows your clicks and the shortcuts you press in screen recordings. Normal typing is never shown.",
            "\uE765", null),
        new(CleanDesktop, "Clean desktop",
            "Hides the icons on your desktop while you capture or record, so screenshots look tidy.",
            "\uE7F4", null),
        new(QrCode, "QR code reader",
            "Drag over a QR code on your screen and its text or link is copied. Glimp never opens a link by itself.",
            "\uED14", nameof(AppSettings.HotkeyReadQr)),
    ];

    /// <summary>The add-ons switched on for a fresh install.</summary>
    public static readonly string[] Defaults = [Clipboard, TextFromScreen];

    /// <summary>
    /// Raised after the set of enabled add-ons changes, so the capture menu
    /// can rebuild itself.
    /// </summary>
    public static event Action? Changed;

    /// <summary>True when this add-on is switched on.</summary>
    public static bool IsOn(string id) => App.Settings.EnabledAddons?.Contains(id) ?? false;

    /// <summary>How many are switched on (unknown ids do not count).</summary>
    public static int ActiveCount
    {
        get
        {
            var list = App.Settings.EnabledAddons;
            // Ids no longer in All do not take up a slot. A stored ["ocr", "gone"] counts as 1.
            return list == null ? 0 : list.Count(id => All.Any(a => a.Id == id));
        }
    }

    /// <summary>
    /// Switches an add-on on or off. Returns false when switching it on would
    /// go past the four-add-on limit; the set is left unchanged then. Saving
    /// and applying the settings happens here.
    /// </summary>
    public static bool Set(string id, bool on)
    {
        var s = App.Settings;
        // A missing list is created and kept on the settings object, so later adds land in
        // settings.
        var list = s.EnabledAddons ??= [];
        // If it is already in the requested state, including switching off an id that is not
        // there, this reports success without saving or raising Changed.
        if (on == list.Contains(id))
        {
            return true; // nothing to change
        }
        // Only switching on is limited. Switching off always succeeds.
        if (on && ActiveCount >= MaxActive)
        {
            return false;
        }
        if (on)
        {
            list.Add(id);
        }
        else
        {
            list.Remove(id);
        }
        // Save first, then apply, then notify, so Changed handlers see settings that are both
        // stored and in effect.
        s.Save();
        ((App)Application.Current).ApplySettings();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Brings a persisted list into shape: known ids only, no duplicates, at
    /// most four, and the defaults when the stored list is missing entirely.
    /// </summary>
    public static List<string> Normalize(IEnumerable<string>? ids) =>
        (ids ?? Defaults).Where(id => All.Any(a => a.Id == id))
                         .Distinct()
                         .Take(MaxActive)
                         .ToList();
}
