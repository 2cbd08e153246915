using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Glimp.Editor;

/// <summary>
/// Every mark that is a drag from one point to another: the arrow and line run from
/// <see cref="Start"/> to <see cref="End"/>; the rectangle, ellipse, highlight and blur fill
/// the box between them. One class, because they differ only in how they are drawn and hit.
/// </summary>
public sealed class ShapeAnnotation : Annotation
{
    /// <summary>Throws for a tool that is not a drag-out shape, so a bad kind fails at creation.</summary>
    public ShapeAnnotation(EditorTool kind)
    {
        if (kind is not (EditorTool.Arrow or EditorTool.Line or EditorTool.Rectangle
            or EditorTool.Ellipse or EditorTool.Highlight or EditorTool.Blur))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a shape tool.");
        Kind = kind;
    }

    public EditorTool Kind { get; }
    public Point Start { get; set; }
    public Point End { get; set; }

    /// <summary>Stroke width in image pixels: Size 2 gives 4, Size 1 gives 2.5, Size 3 gives 5.5.</summary>
    public double Thickness => Size * 1.5 + 1;

    /// <summary>Edge of one blur block in image pixels: Size 2 gives 12, so a 120 px wide box is 10 blocks.</summary>
    public double BlockSize => Size * 4 + 4;

    /// <summary>
    /// Size 2 gives an 18 px head (three strokes plus 6), but never longer than the arrow itself,
    /// so a short arrow is all head rather than a head sticking out behind its tail.
    /// </summary>
    private double HeadLength => Math.Min(Thickness * 3 + 6, (End - Start).Length);

    /// <summary>Half the head's width as a share of its length: an 18 px head is 16 px wide.</summary>
    private const double HeadSpread = 0.45;

    private Rect Box => new(Start, End);

    public override UIElement CreateVisual(EditorContext context) => Kind switch
    {
        EditorTool.Arrow or EditorTool.Line => Segment(),
        EditorTool.Rectangle => Outline(new RectangleGeometry(Box)),
        EditorTool.Ellipse => Outline(new EllipseGeometry(Box)),
        EditorTool.Highlight => Marker(),
        _ => Pixelate(context.Image),
    };

    private Path Segment()
    {
        var geometry = new StreamGeometry();
        using (var draw = geometry.Open())
        {
            var shaftEnd = End;
            double head = HeadLength;
            if (Kind == EditorTool.Arrow && head > 0)
            {
                var along = End - Start;
                along.Normalize();
                var back = End - along * head;
                var side = new Vector(-along.Y, along.X) * head * HeadSpread;
                draw.BeginFigure(End, isFilled: true, isClosed: true);
                draw.LineTo(back + side, isStroked: true, isSmoothJoin: true);
                draw.LineTo(back - side, isStroked: true, isSmoothJoin: true);
                // The shaft stops under the head, so its round end can't poke out past the tip.
                shaftEnd = back;
            }
            draw.BeginFigure(Start, isFilled: false, isClosed: false);
            draw.LineTo(shaftEnd, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();

        var brush = BrushOf(Color);
        return new Path
        {
            Data = geometry,
            Stroke = brush,
            // Only the closed head figure is filled; the open shaft figure ignores the fill.
            Fill = brush,
            StrokeThickness = Thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Effect = Shadow(),
        };
    }

    private Path Outline(Geometry geometry) => new()
    {
        Data = geometry,
        Stroke = BrushOf(Color),
        StrokeThickness = Thickness,
        StrokeLineJoin = PenLineJoin.Round,
        Effect = Shadow(),
    };

    /// <summary>A marker box: alpha 0x66 (40%) tints the text under it and leaves it readable.</summary>
    private Path Marker() => new()
    {
        Data = new RectangleGeometry(Box),
        Fill = BrushOf(Color.FromArgb(0x66, Color.R, Color.G, Color.B)),
    };

    /// <summary>
    /// The picture under the box, shrunk to one pixel per block and stretched back without
    /// smoothing, which is what turns it into blocks.
    /// </summary>
    private UIElement Pixelate(BitmapSource image)
    {
        // Whole pixels inside the picture: a box from -5.5 to 40.2 on a 30 px wide picture covers 0..30.
        int left = Math.Clamp((int)Math.Floor(Box.Left), 0, image.PixelWidth);
        int top = Math.Clamp((int)Math.Floor(Box.Top), 0, image.PixelHeight);
        int right = Math.Clamp((int)Math.Ceiling(Box.Right), 0, image.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(Box.Bottom), 0, image.PixelHeight);
        int width = right - left, height = bottom - top;
        // A box entirely off the picture has nothing to blur.
        if (width < 1 || height < 1) return new Canvas();

        var under = new CroppedBitmap(image, new Int32Rect(left, top, width, height));
        int columns = Math.Max(1, (int)Math.Round(width / BlockSize));
        int rows = Math.Max(1, (int)Math.Round(height / BlockSize));
        var blocks = new TransformedBitmap(under, new ScaleTransform((double)columns / width, (double)rows / height));
        blocks.Freeze();

        var view = new Image { Source = blocks, Width = width, Height = height, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(view, BitmapScalingMode.NearestNeighbor);
        Canvas.SetLeft(view, left);
        Canvas.SetTop(view, top);
        return view;
    }

    public override Rect Bounds
    {
        get
        {
            var bounds = Box;
            // The stroke is centred on the path, so half of it lies outside; an arrow's head
            // reaches its half-width out from the shaft. Fills stay inside the box.
            double reach = Kind switch
            {
                EditorTool.Arrow => HeadLength * HeadSpread + Thickness / 2,
                EditorTool.Line or EditorTool.Rectangle or EditorTool.Ellipse => Thickness / 2,
                _ => 0,
            };
            bounds.Inflate(reach, reach);
            return bounds;
        }
    }

    /// <summary>
    /// Lines and outlines are hit near the stroke only, so a click inside a rectangle drawn
    /// around other marks still reaches them; filled boxes are hit anywhere inside.
    /// </summary>
    public override bool HitTest(Point p, double tolerance)
    {
        double reach = tolerance + Thickness / 2;
        switch (Kind)
        {
            case EditorTool.Arrow or EditorTool.Line:
                return DistanceToSegment(p, Start, End) <= reach;
            case EditorTool.Rectangle:
                var outer = Box;
                outer.Inflate(reach, reach);
                var inner = Box;
                // Shrinking past zero leaves an empty rect, which contains nothing: a thin
                // rectangle is hit all over.
                inner.Inflate(-reach, -reach);
                return outer.Contains(p) && !inner.Contains(p);
            case EditorTool.Ellipse:
                return InEllipse(p, reach) && !InEllipse(p, -reach);
            default:
                return base.HitTest(p, tolerance);
        }
    }

    /// <summary>Inside the ellipse of the box with both radii grown by <paramref name="grow"/>.</summary>
    private bool InEllipse(Point p, double grow)
    {
        var box = Box;
        double rx = box.Width / 2 + grow, ry = box.Height / 2 + grow;
        if (rx <= 0 || ry <= 0) return false;
        double dx = (p.X - (box.Left + box.Width / 2)) / rx;
        double dy = (p.Y - (box.Top + box.Height / 2)) / ry;
        return dx * dx + dy * dy <= 1;
    }

    public override void Move(Vector delta)
    {
        Start += delta;
        End += delta;
    }
}
