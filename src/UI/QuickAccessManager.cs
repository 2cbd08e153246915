using System.Windows;

namespace Glimp.UI;

/// <summary>CleanShot/Shottr Quick Access: a vertical stack of floating cards at the lower-left of
/// the display a capture was taken on, newest at the bottom. Several can be open at once; the cards
/// are movable and closable individually, and — by design — never appear in a screenshot
/// (<see cref="QuickAccessWindow"/> sets WDA_EXCLUDEFROMCAPTURE).</summary>
public static class QuickAccessManager
{
    private const int MaxCards = 5; // stack capped, the oldest card closes
    private const double GapDip = 2;

    /// <summary>
    /// Oldest first, so the newest card is the last item.
    /// </summary>
    private static readonly List<QuickAccessWindow> Cards = new();
    private static readonly List<QuickAccessWindow> HiddenForCapture = new();

    public static void Show(Services.CaptureItem item)
    {
        var card = new QuickAccessWindow(item);
        Cards.Add(card);
        // Every way a card closes, by the user or by the cap below, ends here and repacks the
        // rest.
        card.Closed += (_, _) =>
        {
            Cards.Remove(card);
            HiddenForCapture.Remove(card); // don't resurrect a card the user closed mid-capture
            Reflow();
        };
        card.Show();

        // A sixth card closes the oldest one, leaving five.
        while (Cards.Count > MaxCards)
        {
            var oldest = Cards[0];
            Cards.RemoveAt(0);   // pull it out immediately; the Closed handler then finds it gone
            oldest.Close();
        }
        Reflow();
    }

    /// <summary>
    /// Every area tool (capture, recording, scrolling, OCR) brackets its selection overlay with
    /// this pair, so the floating cards are out of frame even on setups where
    /// WDA_EXCLUDEFROMCAPTURE doesn't take effect. It also stops cards being misread as targets.
    /// </summary>
    public static async Task HideForCaptureAsync()
    {
        // Not reset: a second hide before the restore finds the first run's cards already hidden,
        // and they must stay listed so that the restore brings them back. Other cards not visible
        // now are not recorded, so the restore leaves them hidden.
        foreach (var card in Cards)
        {
            if (!card.IsVisible) continue;
            card.Hide();
            HiddenForCapture.Add(card);
        }
        // With nothing hidden, the overlay opens without the 120 ms wait.
        if (HiddenForCapture.Count > 0)
        {
            // Give the hidden cards time to leave the screen before the overlay opens.
            await Task.Delay(120);
        }
    }

    /// <summary>Brings back whatever <see cref="HideForCaptureAsync"/> hid.</summary>
    public static void RestoreAfterCapture()
    {
        foreach (var card in HiddenForCapture.ToList())
            if (Cards.Contains(card)) // may have been closed while hidden
                card.Show();
        // Cleared so that a second restore shows nothing more.
        HiddenForCapture.Clear();
    }

    /// <summary>Re-pack every card upward from each display's bottom-left edge. The newest capture
    /// sits at the bottom, closest to the hand doing the drag; older ones scroll up the stack.</summary>
    public static void Reflow()
    {
        // Each display's cards stack on their own work area. GroupBy keeps the list's order within
        // each group.
        foreach (var group in Cards.GroupBy(c => c.Item.WorkArea))
        {
            var work = group.Key;
            // The device-pixel scale is sampled at the work area's centre.
            double scale = Native.WindowHelper.GetScaleAt(new System.Drawing.Point(
                work.Left + work.Width / 2, work.Top + work.Height / 2));

            int bottom = work.Bottom;
            var cards = group.ToList();
            for (int i = cards.Count - 1; i >= 0; i--) // walk newest → oldest, building upward
            {
                var card = cards[i];
                // Card sizes are in DIP, while Place takes device pixels.
                int w = Px(card.Width, scale), h = Px(card.Height, scale);
                int top = bottom - h;
                Native.WindowHelper.Place(card, new System.Drawing.Rectangle(work.Left, top, w, h), true);
                // The next card's bottom sits 12 DIP below this card's top, so neighbouring
                // windows overlap by 12 DIP.
                bottom = top + Px(12, scale);
            }
        }
    }

    /// <summary>
    /// E.g. 12 DIP at scale 1.5 gives 18 px.
    /// </summary>
    private static int Px(double dip, double scale) => (int)Math.Round(dip * scale);
}
