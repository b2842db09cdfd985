/*
 * Projects the 3D origin and a scaled 3D anchor point to screen space through a caller-supplied
 * matrix, then lays out WPF elements from those two points. An optional shape and text block are
 * centred on a label point pushed outward past the anchor, a leader line runs from the projected
 * origin toward that label, and an arrow polygon runs from origin to anchor. UpdatePosition must
 * run before GetArrowHead for each frame, because it sets TargetPoint, ScreenPoint and IsVisible
 * and marks the cached arrow points dirty. Colour and scale changes reach elements that are
 * already attached through the property setters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Shapes;

internal class AnchoredLabel
{
    public readonly Vector3D AnchorPoint3D;
    public readonly string Text;

    /// <summary>
    /// Multiplies each coordinate of AnchorPoint3D before projection; changing it through Scale
    /// forces the arrow points to be rebuilt.
    /// </summary>
    private double _scale;

    public Point ScreenPoint;
    public Point LabelPoint;
    public double ProjectionW;
    public bool IsVisible;
    public int Rank;

    /// <summary>
    /// A single polygon instance is returned by every GetArrowHead call, and its Points are rebuilt
    /// only while _isPolygonPointsDirty is set.
    /// </summary>
    private Polygon _lastPolygon;
    private bool _isPolygonPointsDirty;

    public Point TargetPoint;
    public double OriginW;

    private const double ArrowHeadSectionFactorFromTriangle = 0.3;
    private const double ArrowHeadLengthFactor = 3.73205081;


    /// <summary>
    /// True when the anchor's homogeneous W is smaller than the origin's, comparing the two values
    /// saved by the last UpdatePosition.
    /// </summary>
    public bool IsBehindCamera => ProjectionW < OriginW;


    private Color _color;
    private Brush _brush;
    private bool _showLabel;

    private TextBlock _textBlock;
    private Shape _shape;
    private Line _line;

    public double ArrowSize = 10.0;
    /// <summary>
    /// Multiplier on the target-to-anchor screen offset, so 1.3 places the label 30% farther out
    /// than the anchor.
    /// </summary>
    public double LabelDistanceFactor = 1.3;

    public Brush Brush { get => _brush; private set => _brush = value; }
    public Color LabelColor
    {
        get { return _color; }
        set
        {
            _color = value;
            // A new brush is created and pushed to the text, arrow polygon and leader line so all
            // three stay the same colour.
            Brush = new SolidColorBrush(_color);

            if (_textBlock != null)
                _textBlock.Foreground = Brush;

            if (_lastPolygon != null)
                _lastPolygon.Fill = Brush;

            if (LeaderLine != null)
                LeaderLine.Stroke = Brush;
        }
    }

    public double Scale
    {
        get { return _scale; }
        set
        {
            _scale = value;
            _isPolygonPointsDirty = true;
        }
    }

    public bool ShowLabel
    {
        get => _showLabel;
        private set => _showLabel = value;
    }

    public TextBlock LabelTextBlock
    {
        get => _textBlock;
        set
        {
            _textBlock = value;

            // Measuring against unbounded space fills DesiredSize, so UpdatePosition can centre
            // the text without waiting for a layout pass.
            if (value != null)
                value.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }
    }
    public Shape ShapeElement { get => _shape; set => _shape = value; }

    public Line LeaderLine { get => _line; set => _line = value; }

    public AnchoredLabel(Vector3D anchorPoint3D, string text, Color color, double scale, bool showLabel = true)
    {
        AnchorPoint3D = anchorPoint3D;
        Text          = text;
        ShowLabel     = showLabel;

        _color = color;
        _scale = scale;

        _brush = new SolidColorBrush(color);

        // The polygon is created up front with hit testing off, so GetArrowHead can always return
        // the same non-null instance.
        _lastPolygon = new Polygon
        {
            Fill = _brush,
            IsHitTestVisible = false
        };

        _isPolygonPointsDirty = true;
    }

    public bool UpdatePosition(ref Matrix3D transformationMatrix, bool forceTargetUpdate)
    {
        // get the screen position of the origin (target point)
        if (TargetPoint.X == 0 || forceTargetUpdate)
        {
            // The origin's screen position is cached: it is projected on the first call (a default
            // Point has X 0), whenever X is still 0, or when forceTargetUpdate is set.
            var tipPos = new Point4D(0, 0, 0, 1) * transformationMatrix;

            // A W of zero would divide by zero, so the previous target is kept.
            if (tipPos.W != 0)
            {
                TargetPoint = new Point(tipPos.X / tipPos.W, tipPos.Y / tipPos.W);
                OriginW     = tipPos.W;

                if (LeaderLine != null)
                {
                    LeaderLine.X1 = TargetPoint.X;
                    LeaderLine.Y1 = TargetPoint.Y;
                }
               
            }
        }

        // get the screen position of the anchor point
        var endPos = new Point4D(AnchorPoint3D.X * _scale, AnchorPoint3D.Y * _scale, AnchorPoint3D.Z * _scale, 1) * transformationMatrix;

        // When W is zero the anchor cannot be divided through, and IsVisible becomes false.
        if (endPos.W != 0)
        {
            ScreenPoint = new Point(endPos.X / endPos.W, endPos.Y / endPos.W);
            ProjectionW = endPos.W;

            _isPolygonPointsDirty = true;

            IsVisible = NumberValidator.IsValidNumber(ScreenPoint.X) && NumberValidator.IsValidNumber(ScreenPoint.Y);

            if (IsVisible)
            {
                // Example: target (100,50), anchor on screen (110,50) and factor 1.3 give a label
                // at (113,50).
                LabelPoint = new Point((ScreenPoint.X - TargetPoint.X) * LabelDistanceFactor + TargetPoint.X,
                                       (ScreenPoint.Y - TargetPoint.Y) * LabelDistanceFactor + TargetPoint.Y);
                UpdateLine();


                if (ShapeElement != null)
                {
                    Canvas.SetLeft(ShapeElement, LabelPoint.X - ShapeElement.Width * 0.5);
                    Canvas.SetTop(ShapeElement, LabelPoint.Y - ShapeElement.Height * 0.5);
                }

                if (_textBlock != null)
                {
                    // Remeasures when NumberValidator rejects the current DesiredSize; if it is
                    // still rejected, the text's top-left is placed at the label point instead.
                    if (!NumberValidator.IsValidSize(_textBlock.DesiredSize))
                    {
                        _textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    }


                    Point textPos;
                    if (NumberValidator.IsValidSize(_textBlock.DesiredSize))
                    {
                        textPos = new Point(LabelPoint.X - _textBlock.DesiredSize.Width / 2d,
                                            LabelPoint.Y - _textBlock.DesiredSize.Height / 2d);

                        // Text containing the looked-up resource string is shifted a further tenth
                        // of its width to the left.
                        if (Text.Contains(StringResources.Lookup("", 58832)))
                        {
                            textPos = new Point(textPos.X - _textBlock.DesiredSize.Width * 0.1, textPos.Y);
                        }
                    }
                    else // only use the label position
                    {
                        textPos = LabelPoint;

                    }

                    Canvas.SetLeft(_textBlock, textPos.X);
                    Canvas.SetTop(_textBlock, textPos.Y);
                }
            }
        }
        else
        {
            IsVisible = false;
        }

        return IsVisible;
    }

    private void UpdateLine()
    {
        if (LeaderLine != null)
        {
            Point endPos;
            if (ShapeElement == null)
            {
                endPos = LabelPoint;
            }
            else
            {
                var dir      = LabelPoint - TargetPoint;
                var lineDist = dir.Length;

                // A zero-length direction stays zero instead of being divided by zero.
                if (lineDist > 0)
                    dir /= lineDist;

                var shapeRadius = (ShapeElement.Width + ShapeElement.Height) / 4;
                if (lineDist > shapeRadius)
                {
                    lineDist -= shapeRadius;
                }
                else //do not show the line
                    lineDist = 0d;

                endPos = TargetPoint + dir * lineDist;
            }

            LeaderLine.X2 = endPos.X;
            LeaderLine.Y2 = endPos.Y;
        }
    }

    public Polygon GetArrowHead()
    {
        if (!IsVisible)
        {
            // Cleared points leave the polygon empty, and the dirty flag forces a rebuild once the
            // label is visible again.
            _lastPolygon.Points = null;
            _isPolygonPointsDirty = true;
        }
        else
        {
            if (_isPolygonPointsDirty)
            {
                // An arrowRadius of 2 gives a shaft half-width of 1, drawn from the target to the
                // anchor.
                _lastPolygon.Points = GetArrowHeadPoints(TargetPoint, ScreenPoint, 2);
                _isPolygonPointsDirty = false;
            }
        }

        return _lastPolygon;
    }

    /// <summary>
    /// Builds a seven-point outline: the tip, one wing, down one shaft edge to the start, back up
    /// the other edge, then the other wing. With arrowRadius 2 and length 10, the shaft half-width
    /// is 1, the head length is min(10*0.3, 2*3.732) = 3 and the wing half-width is 4.
    /// </summary>
    private static PointCollection GetArrowHeadPoints(Point startPos, Point endPos, double arrowRadius)
    {
        Vector startToEnd = endPos - startPos;
        Vector normDir    = startToEnd;
        normDir.Normalize();


        Vector perpDir    = new Vector(-normDir.Y, normDir.X);
        Vector r          = perpDir * arrowRadius * 0.5;


        double length     = startToEnd.Length;
        double maxHeadLen = arrowRadius * ArrowHeadLengthFactor;


        double len;
        if (length * ArrowHeadSectionFactorFromTriangle < maxHeadLen)
            len = length * ArrowHeadSectionFactorFromTriangle;
        else
            len = maxHeadLen;


        double minBound; //minium head size

        // The head's half-width steps up for small radii and then grows linearly with arrowRadius.
        if (arrowRadius <= 1.5)
        {
            minBound = 3d;
        }
        else if (arrowRadius <= 2.66d)
        {
            minBound = 4d;
        }
        else
        {
            minBound = 1.5 * arrowRadius;
        }


        Vector rr     = perpDir * minBound;

        var points    = new PointCollection(7);

        var arrowHeadEnd = endPos - normDir * len;

        points.Add(endPos);

        points.Add(arrowHeadEnd + rr);
        points.Add(arrowHeadEnd + r);
        points.Add(startPos + r);
        points.Add(startPos - r);
        points.Add(arrowHeadEnd - r);
        points.Add(arrowHeadEnd - rr);

        return points;
    }
}
