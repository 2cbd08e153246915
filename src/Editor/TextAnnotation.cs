using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Glimp.Editor;

/// <summary>
/// Styling the brush alone cannot give this contrast on a busy screenshot, so the glyphs
/// also wear a soft shadow in the opposite colour.
/// </summary>
public sealed class TextAnnotation : Annotation
{
    private static readonly FontFamily Font = new("Segoe UI");

    public Point Position { get; set; }
    public string Text { get; set; } = string.Empty;

    public bool IsEditing { get; set; }

    /// <summary>
    /// Size 2 gives 13.2; the +4 keeps Size 0 from producing a zero-size face.
    /// </summary>
    public double FontSize => Size * 4.6 + 4;

    public override UIElement CreateVisual(EditorContext context)
    {
        // Blur grows with the face (13.2 gives 5.3), and ShadowDepth 0 centres the glow on the
        // glyphs instead of offsetting it.
        var label = new TextBlock
        {
            Text = Text,
            FontFamily = Font,
            FontWeight = FontWeights.SemiBold,
            FontSize = FontSize,
            Foreground = BrushOf(Color),
            // Contrast against anything behind it, which is nearly always a screenshot.
            Effect = new DropShadowEffect
            {
                Color = ContrastOf(Color),
                BlurRadius = FontSize * 0.25 + 2,
                ShadowDepth = 0,
                Opacity = 0.9,
            },
        };

        // Position is the label's top-left, the same corner Bounds starts from.
        Canvas.SetLeft(label, Position.X);
        Canvas.SetTop(label, Position.Y);
        return label;
    }

    public override Rect Bounds
    {
        get
        {
            // Measure with the same typeface it is drawn with, or the hit area and the
            // selection rectangle won't match what is on screen.
            var typeface = new Typeface(Font, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            // An empty label is measured as one space, so it still has a line-high box to click
            // and select.
            var measured = new FormattedText(
                string.IsNullOrEmpty(Text) ? " " : Text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                FontSize,
                Brushes.Black,
                1.0);

            // Trailing spaces being typed still widen the box.
            return new Rect(Position, new Size(measured.WidthIncludingTrailingWhitespace, measured.Height));
        }
    }

    public override void Move(Vector delta) => Position += delta;
}
