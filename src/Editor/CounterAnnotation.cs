using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Glimp.Editor;

public sealed class CounterAnnotation : Annotation
{
    public Point Center { get; set; }
    public int Number { get; set; } = 1;

    /// <summary>Scales with the size preset so the sequence numbers stay legible in a tutorial.</summary>
    public double Diameter => Size * 4.5 + 12;

    /// <summary>
    /// Size 2 gives a 21 px bubble; the white ring is 7% of that but never under 1.5, so 21 gets
    /// 1.5.
    /// </summary>
    public override UIElement CreateVisual(EditorContext context)
    {
        double diameter = Diameter;

        var bubble = new Grid { Width = diameter, Height = diameter, Effect = Shadow() };

        bubble.Children.Add(new Ellipse
        {
            Fill = BrushOf(Color),
            Stroke = Brushes.White,
            StrokeThickness = Math.Max(1.5, diameter * 0.07),
        });

        // Any Number of 10 or more takes the smaller face: at 21 px that is 8.8 rather than 10.9.
        var digits = new TextBlock
        {
            Text = Number.ToString(CultureInfo.InvariantCulture),
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.Bold,
            // Two digits need a smaller face or they crowd the edge of the bubble.
            FontSize = diameter * (Number >= 10 ? 0.42 : 0.52),
            Foreground = BrushOf(ContrastOf(Color)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            // Optical centring: digits sit a touch low even when mathematically centred.
            Margin = new Thickness(0, 0, 0, diameter * 0.04),
        };
        bubble.Children.Add(digits);

        // Center is the bubble's middle; shifting by the radius gives the canvas top-left,
        // matching Bounds.
        Canvas.SetLeft(bubble, Center.X - diameter / 2);
        Canvas.SetTop(bubble, Center.Y - diameter / 2);
        return bubble;
    }

    public override Rect Bounds
    {
        get
        {
            double d = Diameter;
            return new Rect(Center.X - d / 2, Center.Y - d / 2, d, d);
        }
    }

    public override void Move(Vector delta) => Center += delta;
}
