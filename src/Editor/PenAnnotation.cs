/*
 * Keeps a freehand stroke as an ordered list of points. It draws them as one round-capped
 * polyline, or as a filled dot when there is a single point, and tests hits by distance to each
 * segment between neighbouring points. Bounds, Move and Clone all work on that same list.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Glimp.Editor;

public sealed class PenAnnotation : Annotation
{
    public List<Point> Points { get; set; } = [];

    public override UIElement CreateVisual(EditorContext context)
    {
        var stroke = BrushOf(Color);

        // A bare press-release is a dot, so give it one rather than invisible geometry.
        if (Points.Count == 1)
        {
            return new Path
            {
                Data = new EllipseGeometry(Points[0], Size / 2, Size / 2),
                Fill = stroke,
            };
        }

        var geometry = new StreamGeometry();
        using (var geo = geometry.Open())
        {
            geo.BeginFigure(Points[0], isFilled: false, isClosed: false);
            // Every point after the first extends the one open figure, so N points give N-1
            // segments.
            geo.PolyLineTo([.. Points.Skip(1)], isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();

        return new Path
        {
            Data = geometry,
            Stroke = stroke,
            StrokeThickness = Size,
            // Rounded caps and joins are what stop a fast drag looking knobbly.
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Effect = Shadow(),
        };
    }

    public override bool HitTest(Point p, double tolerance)
    {
        // With zero points neither branch matches and the loop below never runs, so the result is
        // false.
        if (Points.Count == 1) return (p - Points[0]).Length <= tolerance + Size;

        for (int i = 1; i < Points.Count; i++)
        {
            // The reach is tolerance plus the stroke width; with Size 4 and tolerance 3, a point 7
            // away still hits.
            if (DistanceToSegment(p, Points[i - 1], Points[i]) <= tolerance + Size)
                return true;
        }
        return false;
    }

    public override Rect Bounds
    {
        get
        {
            if (Points.Count == 0) return Rect.Empty;
            double minX = Points.Min(p => p.X), minY = Points.Min(p => p.Y);
            double maxX = Points.Max(p => p.X), maxY = Points.Max(p => p.Y);
            // Padded by the stroke width so a thick line stays inside the box.
            var bounds = new Rect(new Point(minX, minY), new Point(maxX, maxY));
            // Inflate pads each side by Size, so points spanning 10 wide with Size 4 give a box 18
            // wide.
            bounds.Inflate(Size, Size);
            return bounds;
        }
    }

    public override void Move(Vector delta)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] += delta;
    }

    public override Annotation Clone()
    {
        var clone = (PenAnnotation)MemberwiseClone();
        // MemberwiseClone shares the list, so without this copy, moving the clone would also move
        // the original.
        clone.Points = [.. Points];
        return clone;
    }
}
