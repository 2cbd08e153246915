using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Glimp.Editor;

/// <summary>
/// One mark drawn on a picture in the editor. Annotations are plain data in image pixels; the
/// editor asks each for a fresh visual after every change, so undo can keep copies
/// (<see cref="Clone"/>) instead of recording edits.
/// </summary>
public abstract class Annotation
{
    public Color Color { get; set; } = Colors.Red;

    /// <summary>The size preset the user picked; 2 is the middle one the sizes count from.</summary>
    public double Size { get; set; } = 2;

    public abstract UIElement CreateVisual(EditorContext context);

    public abstract Rect Bounds { get; }

    public abstract void Move(Vector delta);

    /// <summary>By default a click inside the bounds, grown by the tolerance, hits.</summary>
    public virtual bool HitTest(Point p, double tolerance)
    {
        var area = Bounds;
        if (area.IsEmpty) return false;
        area.Inflate(tolerance, tolerance);
        return area.Contains(p);
    }

    /// <summary>A shallow copy; annotations that hold a list override this to copy it too.</summary>
    public virtual Annotation Clone() => (Annotation)MemberwiseClone();

    /// <summary>Frozen, so one brush can be shared by every visual made from it.</summary>
    protected static Brush BrushOf(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Black or white, whichever stands out against the colour, by perceived brightness
    /// (Rec. 601 weights): red 255,0,0 gives 76, so white.
    /// </summary>
    protected static Color ContrastOf(Color color) =>
        0.299 * color.R + 0.587 * color.G + 0.114 * color.B > 150 ? Colors.Black : Colors.White;

    /// <summary>The soft drop shadow that lifts a mark off a busy screenshot.</summary>
    protected static Effect Shadow() => new DropShadowEffect
    {
        Color = Colors.Black,
        BlurRadius = 6,
        ShadowDepth = 1.5,
        Opacity = 0.45,
    };

    /// <summary>The distance from p to the nearest point of the segment from a to b.</summary>
    protected static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        double lengthSquared = ab.LengthSquared;
        // A zero-length segment is a point.
        if (lengthSquared == 0) return (p - a).Length;
        double t = Math.Clamp(Vector.Multiply(p - a, ab) / lengthSquared, 0, 1);
        return (p - (a + t * ab)).Length;
    }
}
