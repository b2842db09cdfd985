/*
 * Draws a camera-target reticle over the adorned element, centred at Position. It has a main
 * circle, a translucent ring just inside it, four tick lines pointing outward along the axes and
 * four short arcs between the ticks. Position is a dependency property registered with
 * AffectsRender, so setting it runs OnRender again. The plain radius, thickness and brush
 * properties do not trigger a redraw and only take effect on the next render.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Elvozo.Common;

public class CameraTargetPositionAdorner : Adorner
{
    public double Radius { get; set; }
    public double InnerRadius { get; set; }
    public double MainCircleThickness { get; set; }
    public double OuterCircleThickness { get; set; }
    public double LinesLength { get; set; }

    public Brush MainBrush { get; set; }
    public Brush InnerBrush { get; set; }

    public static readonly DependencyProperty PositionProperty =
        DependencyProperty.Register("Position",
            typeof(Point),
            typeof(CameraTargetPositionAdorner),
            new FrameworkPropertyMetadata(new Point(0, 0), FrameworkPropertyMetadataOptions.AffectsRender));

    public Point Position
    {
        get { return (System.Windows.Point)GetValue(PositionProperty); }
        set { SetValue(PositionProperty, value); }
    }


    public CameraTargetPositionAdorner(UIElement adornedElement)
        : base(adornedElement)
    {
        Radius = 15;
        InnerRadius = 11;
        MainCircleThickness = 2;
        OuterCircleThickness = 0.4;
        LinesLength = 10;
        MainBrush = Brushes.White;
        InnerBrush = new SolidColorBrush(Color.FromArgb(128, 128, 128, 128));

        // Ignores hit testing, so mouse input passes through to the adorned element.
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The ring is drawn as one stroke centred between the two radii: Radius 15 and InnerRadius
        // 11 give thickness 4 at radius 13, covering 11 to 15.
        double annulusThickness = Math.Abs(Radius - InnerRadius);
        double annulusRadius = InnerRadius + annulusThickness / 2;

        var pen = new Pen(MainBrush, MainCircleThickness);
        var iPen = new Pen(MainBrush, OuterCircleThickness);
        var annPen = new Pen(InnerBrush, annulusThickness);


        Point pos = Position;


        drawingContext.DrawEllipse(null, pen, pos, Radius, Radius);

        drawingContext.DrawEllipse(null, annPen, pos, annulusRadius, annulusRadius);

        // Each tick starts on the main circle and extends LinesLength outward, so with the
        // defaults it runs from 15 to 25 pixels from the centre.
        drawingContext.DrawLine(iPen, new Point(pos.X, pos.Y - Radius), new Point(pos.X, pos.Y - Radius - LinesLength));
        drawingContext.DrawLine(iPen, new Point(pos.X, pos.Y + Radius), new Point(pos.X, pos.Y + Radius + LinesLength));
        drawingContext.DrawLine(iPen, new Point(pos.X - Radius, pos.Y), new Point(pos.X - Radius - LinesLength, pos.Y));
        drawingContext.DrawLine(iPen, new Point(pos.X + Radius, pos.Y), new Point(pos.X + Radius + LinesLength, pos.Y));

        // Each arc has radius Radius plus half a tick and runs between points near the tick
        // midpoints in one quadrant, for example from (5,-20) to (20,-5) relative to the centre
        // with the defaults. The sweep direction alternates between quadrants so that every arc
        // curves around the centre.
        double half = LinesLength / 2;
        double rad = Radius + half;

        drawCenterPart(drawingContext, iPen, new Point(pos.X + half, pos.Y - rad), new Point(pos.X + rad, pos.Y - half), SweepDirection.Clockwise, rad);
        drawCenterPart(drawingContext, iPen, new Point(pos.X + half, pos.Y + rad), new Point(pos.X + rad, pos.Y + half), SweepDirection.Counterclockwise, rad);
        drawCenterPart(drawingContext, iPen, new Point(pos.X - half, pos.Y - rad), new Point(pos.X - rad, pos.Y - half), SweepDirection.Counterclockwise, rad);
        drawCenterPart(drawingContext, iPen, new Point(pos.X - half, pos.Y + rad), new Point(pos.X - rad, pos.Y + half), SweepDirection.Clockwise, rad);
    }

    private static void drawCenterPart(DrawingContext drawingContext, Pen iPen, Point startPos, Point endPos, SweepDirection sweepDirection, double rad)
    {
        var geometry = new PathGeometry();
        var pathFigure = new PathFigure();

        geometry.Figures.Add(pathFigure);

        pathFigure.StartPoint = startPos;

        // The small-arc flag is false and the segment is stroked; the arc gets no fill because
        // DrawGeometry receives a null brush.
        pathFigure.Segments.Add(new ArcSegment(endPos, new Size(rad, rad), 0, false, sweepDirection, true));

        drawingContext.DrawGeometry(null, iPen, geometry);
    }
}
