using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Glimp.Editor;

/// <summary>
/// The state behind the beautify control. The panel only presents it; every number that
/// decides what ends up on the clipboard lives here, so a setting and the code that applies
/// it can't drift apart.
/// </summary>
public sealed class BeautifyStyle
{
    /// <summary>No backdrop at all - the image is copied with a transparent margin.</summary>
    public const string Transparent = "Transparent";

    /// <summary>Every backdrop the user can pick, swatch for swatch.</summary>
    public static readonly IReadOnlyDictionary<string, (Color From, Color To)> Backgrounds =
        new Dictionary<string, (Color, Color)>
        {
            // These keys are the names saved in settings; renaming one needs an OldNames entry, or
            // Normalize resets it to Cobalt.
            ["Cobalt"] = (Color.FromRgb(61, 91, 245), Color.FromRgb(89, 194, 230)),
            ["Ember"] = (Color.FromRgb(255, 138, 61), Color.FromRgb(255, 75, 110)),
            ["Moss"] = (Color.FromRgb(47, 181, 126), Color.FromRgb(31, 127, 181)),
            ["Night"] = (Color.FromRgb(43, 47, 58), Color.FromRgb(14, 16, 22)),
            ["Paper"] = (Color.FromRgb(244, 246, 250), Color.FromRgb(227, 231, 238)),
            ["Glint"] = (Color.FromRgb(255, 214, 107), Color.FromRgb(255, 178, 31)),
        };

    /// <summary>Previous release names that must not silently fall back to the default.</summary>
    private static readonly IReadOnlyDictionary<string, string> OldNames =
        new Dictionary<string, string>
        {
            ["Glimp"] = "Cobalt",
            ["Sunset"] = "Ember",
            ["Candy"] = "Ember",
            ["Mint"] = "Moss",
        };

    public string Background { get; set; } = "Cobalt";
    public int Padding { get; set; } = 2;
    public int Corners { get; set; } = 2;
    public int Shadow { get; set; } = 1;
    public string Ratio { get; set; } = "Auto";

    /// <summary>Gives every new capture this backdrop when it is taken, not just this one.</summary>
    public bool ApplyToEveryCapture { get; set; }

    public BeautifyStyle Clone() => (BeautifyStyle)MemberwiseClone();

    /// <summary>Repairs settings written by an older build or edited by hand.</summary>
    public void Normalize()
    {
        // Renames run before the validity check, otherwise an old name would be reset to Cobalt
        // instead of mapped.
        if (OldNames.TryGetValue(Background, out var renamed)) Background = renamed;
        if (Background != Transparent && !Backgrounds.ContainsKey(Background)) Background = "Cobalt";
        // These ranges match the cases Layout and CreateShadow handle.
        Padding = Math.Clamp(Padding, 0, 3);
        Corners = Math.Clamp(Corners, 0, 3);
        Shadow = Math.Clamp(Shadow, 0, 2);
        if (Ratio is not ("Auto" or "16:9" or "4:3" or "1:1")) Ratio = "Auto";
    }

    /// <summary>Exactly where the capture goes and how big the result is, for these settings.</summary>
    public Placement Layout(int imageWidth, int imageHeight, double uiScale)
    {
        // Padding scales with the longer side: 1000x600 at Padding 2 gives an 80 px frame and a
        // 1160x760 canvas.
        double basis = Math.Max(imageWidth, imageHeight);
        double frame = Padding switch
        {
            1 => basis * 0.04,
            2 => basis * 0.08,
            3 => basis * 0.14,
            _ => 0,
        };

        // A "small" border that is thinner than the shadow's own feathering disappears
        // behind the very glow it was casting, so it keeps a usable minimum.
        if (Padding > 0) frame = Math.Max(frame, 16 * uiScale);
        // Rounded so the canvas is whole pixels and the later int casts lose nothing.
        frame = Math.Round(frame);
        double width = imageWidth + frame * 2;
        double height = imageHeight + frame * 2;

        // A fixed ratio can't be met by padding alone without distorting the capture,
        // so we widen/heighten the canvas instead and let the backdrop fill the space.
        double? targetRatio = Ratio switch
        {
            "16:9" => 16.0 / 9.0,
            "4:3" => 4.0 / 3.0,
            "1:1" => 1,
            _ => null,
        };
        if (targetRatio is { } wanted)
        {
            // A canvas that is too narrow is widened, otherwise it is heightened, so it only
            // grows: 1160x760 at 16:9 becomes 1351x760, with the image at (176, 80).
            if (width / height < wanted) width = Math.Round(height * wanted);
            else height = Math.Round(width / wanted);
        }

        int radius = Corners switch
        {
            1 => 6,
            2 => 12,
            3 => 22,
            _ => 0,
        };

        // Corner radius is capped at half the shorter side, so a 20x10 capture gets at most 5.
        return new Placement(
            (int)width,
            (int)height,
            new Rect(
                Math.Round((width - imageWidth) / 2),
                Math.Round((height - imageHeight) / 2),
                imageWidth,
                imageHeight),
            Math.Min(radius * uiScale, Math.Min(imageWidth, imageHeight) / 2.0));
    }

    public Brush? CreateBackgroundBrush() => CreateBackgroundBrush(Background);

    public static Brush? CreateBackgroundBrush(string name)
    {
        // Any name outside the table, Transparent included, yields null, which leaves the Grid
        // background transparent.
        if (!Backgrounds.TryGetValue(name, out var gradient)) return null;

        var brush = new LinearGradientBrush(gradient.From, gradient.To,
            new Point(0, 0), new Point(1, 1));
        brush.Freeze();
        return brush;
    }

    public Effect? CreateShadow(int imageWidth, int imageHeight, double uiScale)
    {
        if (Shadow == 0) return null;

        // The shadow grows with the capture so a larger PNG doesn't get a pinprick shadow.
        double scale = Math.Max(uiScale, Math.Max(imageWidth, imageHeight) / 1400.0);
        // Anything but 1 takes the heavy shadow; after Normalize that is only 2.
        var effect = Shadow != 1
            ? new DropShadowEffect { BlurRadius = 50 * scale, ShadowDepth = 12 * scale, Opacity = 0.55 }
            : new DropShadowEffect { BlurRadius = 28 * scale, ShadowDepth = 5 * scale, Opacity = 0.35 };
        effect.Direction = 270;
        effect.Color = Colors.Black;
        effect.RenderingBias = RenderingBias.Quality;
        effect.Freeze();
        return effect;
    }

    /// <summary>
    /// Derived from Background, so not saved; true for any unknown name, not just Transparent.
    /// </summary>
    [JsonIgnore]
    public bool IsTransparent => !Backgrounds.ContainsKey(Background);

    /// <summary>
    /// Renders the composition off-screen at 1:1.
    /// <paramref name="uiScale"/> lets the beautified output read at roughly the same proportion as the
    /// editor showed it on a HiDPI display.
    /// </summary>
    public BitmapSource Compose(BitmapSource image, double uiScale)
    {
        int width = image.PixelWidth;
        int height = image.PixelHeight;
        var layout = Layout(width, height, uiScale);

        var root = new Grid
        {
            Width = layout.Width,
            Height = layout.Height,
            Background = CreateBackgroundBrush(),
            SnapsToDevicePixels = true,
        };

        // The shadow is cast by a card the same shape as the image, drawn first and beneath
        // it, so the glow gathers around the capture instead of spilling past the rounded
        // corners the way a shadow on the card itself would.
        var dropShadow = CreateShadow(width, height, uiScale);
        if (dropShadow is not null)
        {
            // Same position and radius as the image card, so the two coincide exactly.
            root.Children.Add(new Border
            {
                Width = width,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(layout.Image.X, layout.Image.Y, 0, 0),
                CornerRadius = new CornerRadius(layout.CornerRadius),
                Background = Brushes.Black,
                Effect = dropShadow,
            });
        }

        // Fill stretches the capture to its pixel size in DIPs, so the bitmap's own DPI doesn't
        // change its drawn size.
        var frozen = new ImageBrush(image) { Stretch = Stretch.Fill };
        frozen.Freeze();

        root.Children.Add(new Border
        {
            Width = width,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(layout.Image.X, layout.Image.Y, 0, 0),
            CornerRadius = new CornerRadius(layout.CornerRadius),
            Background = frozen,
        });

        var canvasSize = new Size(layout.Width, layout.Height);
        // An element outside any window gets no layout pass, so it is measured and arranged by
        // hand or it renders at zero size.
        root.Measure(canvasSize);
        root.Arrange(new Rect(canvasSize));
        root.UpdateLayout();

        // At 96 DPI one layout unit is one pixel, which is what makes the render 1:1.
        var target = new RenderTargetBitmap(layout.Width, layout.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(root);
        target.Freeze();
        return target;
    }

    /// <summary>
    /// Everything the composer decides before it draws a pixel - where the capture lands,
    /// how large the canvas ends up, and what the card is rounded to.
    /// </summary>
    /// <remarks>
    /// Kept separate from <see cref="Compose"/> (which needs a UI thread to render) so the
    /// sizing rule can be checked without one.
    /// </remarks>
    public readonly record struct Placement(int Width, int Height, Rect Image, double CornerRadius);
}
