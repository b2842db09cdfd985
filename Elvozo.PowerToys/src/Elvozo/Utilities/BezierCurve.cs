using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// BezierCurve class can produce Point3DCollection of points on a bezier curve that go through provided control points.
    /// Created Point3DCollection that is returned from CreateBezierCurve can be used as an input for the PositionsArray in the PolyLineVisual3D class.
    /// </summary>
    public class BezierCurve
    {
        /// <summary>
        /// DEFAULT_CURVE_SCALE that is used when calling the CreateFromCurvePositions function without providing a specific curveScale value
        /// </summary>
        public const double DEFAULT_CURVE_SCALE = 0.25;
        private IList<Point3D> _controlPoints;

        /// <summary>
        /// List of Point3D that define the bezier curve.
        /// Note that the number of positions must be 3 * number_of_segments + 1.
        /// </summary>
        public IList<Point3D> ControlPoints
        {
            get { return _controlPoints; }
            private set { _controlPoints = value; }
        }

        /// <summary>
        /// BezierCurve constructor that initializes the ControlPoints - see the details for ControlPoints.
        /// </summary>
        /// <param name="controlPoints">IList of Point3D that will be used in the bezier function</param>
        public BezierCurve(IList<Point3D> controlPoints)
        {
            if (controlPoints == null)
                throw new ArgumentNullException("controlPoints");

            if (controlPoints.Count < 4)
                throw new ArgumentNullException("controlPoints");

            ControlPoints = controlPoints;
        }
        
        /// <summary>
        /// CreateBezierCurve function creates Point3DCollection of positions on bezier curve through defined control points.
        /// Bezier curve is defined by 4 control points (first and last are points through which the curve passes, other two control how the line is drawn.
        /// Multiple curves are linked together so the last position of the previous curve is the first postion on the new curve. 
        /// If number of control points is not 3 * number_of_segments + 1 then not all points are used.
        /// Usually each new 4th position is on the curve.
        /// Created Point3DCollection can be used in PolyLineVisual3D class.
        /// </summary>
        /// <param name="positionsPerSegment">
        /// indecates how many positions will be created per one individual segment (one bezier curve of 4 control points).
        /// Greater value will produce smoother curve, but will create a larger number of positions in the collection.
        /// </param>
        /// <returns>
        /// new Point3D collection where consecutive positions are positions on the curve.
        /// </returns>
        /// <example>
        /// <code title="PolyLineVisual3D with three segments" lang="cs"><![CDATA[
        /// Point3DCollection linePositions = new Point3DCollection();
        /// Color lineColor = Colors.Black;
        /// 
        /// linePositions.Add(new Point3D(1, 0, 0));
        /// linePositions.Add(new Point3D(2, 0, 0));
        /// linePositions.Add(new Point3D(5, 0, -5));
        /// linePositions.Add(new Point3D(6, 0, -5));
        /// linePositions.Add(new Point3D(7, 0, -5));
        /// linePositions.Add(new Point3D(8, 0, -0));
        /// linePositions.Add(new Point3D(9, 0, 0));
        /// linePositions.Add(new Point3D(12, 0, 0));
        /// linePositions.Add(new Point3D(15, 0, -12));
        /// linePositions.Add(new Point3D(18, 0, 0));
        /// linePositions.Add(new Point3D(21, 0, 0));
        /// linePositions.Add(new Point3D(24, 0, -1));
        /// linePositions.Add(new Point3D(26, 0, -4));
        /// linePositions.Add(new Point3D(28, 0, 0));
        /// linePositions.Add(new Point3D(32, 0, 0));
        /// linePositions.Add(new Point3D(40, 0, -10));
        /// linePositions.Add(new Point3D(45, 0, 0));
        /// Point3DCollection bezierPositions = BezierCurve.CreateBezierCurve(linePositions, 20);
        /// PolyLineVisual3D polyline = new PolyLineVisual3D();
        /// polyline.Positions = bezierPositions;
        /// polyline.Color = lineColor;
        /// polyline.Thickness = 2;
        /// polyline.IsClosed = false;
        /// _Viewport.Children.Add(polyline);
        /// ]]></code>
        /// <code title="PolyLineVisual3D with one segments" lang="cs"><![CDATA[
        /// void CreatePolyLine()
        /// {
        ///     Point3DCollection linePositions = new Point3DCollection();
        ///    Color lineColor = Colors.Black;
        /// 
        ///     linePositions.Add(new Point3D(1, 0, 0));
        ///     linePositions.Add(new Point3D(2, 0, 0));
        ///     linePositions.Add(new Point3D(5, 0, -5));
        ///     linePositions.Add(new Point3D(6, 0, -5));
        ///
        ///     Point3DCollection bezierPositions = BezierCurve.CreateBezierCurve(linePositions, 20);
        ///     PolyLineVisual3D polyline = new PolyLineVisual3D();
        ///     polyline.Positions = bezierPositions;
        ///     polyline.Color = lineColor;
        ///     polyline.Thickness = 1;
        ///     polyline.IsClosed = false;
        ///     TheViewport3D.Children.Add(polyline);
        /// }
        /// ]]></code>
        /// </example>
        public Point3DCollection CreateBezierCurve(int positionsPerSegment)
        {
            var bezierPoints = new Point3DCollection();

            for (int i = 0; i < ControlPoints.Count - 3; i += 3)
            {
                Point3D pt1 = ControlPoints[i];
                Point3D pt2 = ControlPoints[i + 1];
                Point3D pt3 = ControlPoints[i + 2];
                Point3D pt4 = ControlPoints[i + 3];

                if (i == 0)
                    bezierPoints.Add(CalculateBezierPosition(0, pt1, pt2, pt3, pt4));

                for (int j = 1; j <= positionsPerSegment; j++)
                {
                    double u = (double)j / (double)positionsPerSegment; // scale from 0 to 1

                    bezierPoints.Add(CalculateBezierPosition(u, pt1, pt2, pt3, pt4));
                }
            }

            return bezierPoints;
        }
        
        /// <summary>
        /// GetPositionOnCurve function returns a point on the bezier curve.
        /// </summary>
        /// <param name="t">t can have value from 0 to 1. 0 represent the first pointing on the bezier curve, 1 represents the last position</param>
        /// <returns>
        /// position on a curve that is defined by the ControlPoints. 
        /// When t = 0 position of the first control position will be returned, when t = 1 position of the last control position will be returned.
        /// </returns>
        public Point3D GetPositionOnCurve(double t)
        {
            if (t < 0)
                return ControlPoints[0];

            if (t > 0.9999)
                return ControlPoints[ControlPoints.Count - 1];


            // Note that the number of positions is 3 * number_of_segments + 1
            double positionIndex = (ControlPoints.Count - 1) / 3 * t;
            int indexLow = Convert.ToInt32(Math.Truncate(positionIndex)) * 3;
            
            Point3D pt1 = ControlPoints[indexLow];
            Point3D pt2 = ControlPoints[indexLow + 1];
            Point3D pt3 = ControlPoints[indexLow + 2];
            Point3D pt4 = ControlPoints[indexLow + 3];

            t = positionIndex - Math.Truncate(positionIndex);
            
            return CalculateBezierPosition(t, pt1, pt2, pt3, pt4);
        }


        /// <summary>
        /// Static CreateFromCurvePositions function creates a new BezierCurve object from provided curvePositions list where this positions are used to create
        /// positions that will smoothly go from one to another position. 
        /// It calls the CreateFromCurvePositions(IList&lt;Point3D&gt; curvePositions, double curveScale) with curveScale set to DEFAULT_CURVE_SCALE value that is set to 0.25.
        /// </summary>
        /// <param name="curvePositions">IList of Point3D through which the curve should smoothly go</param>
        /// <returns>New BezierCurve</returns>
        /// <exception cref="ArgumentNullException">Thrown when the curvePositions is null or has less then 2 items.</exception>
        public static BezierCurve CreateFromCurvePositions(IList<Point3D> curvePositions)
        {
            return CreateFromCurvePositions(curvePositions, curveScale: DEFAULT_CURVE_SCALE);
        }

        /// <summary>
        /// Static CreateFromCurvePositions function creates a new BezierCurve object from provided positions that will go through the provided curvePositions list.
        /// </summary>
        /// <param name="curvePositions">IList of Point3D through which the curve should smoothly go</param>
        /// <param name="curveScale">double value between 0 and 1 that is used to define how sharp the turns will be. Smaller value will produce sharper turns. Greater number (and up to 1) will produce smoother turns.</param>
        /// <returns>New BezierCurve</returns>
        /// <exception cref="ArgumentNullException">Thrown when the curvePositions is null or has less then 2 items.</exception>
        public static BezierCurve CreateFromCurvePositions(IList<Point3D> curvePositions, double curveScale)
        {
            if (curvePositions == null)
                throw new ArgumentNullException("curvePositions");

            if (curvePositions.Count < 2)
                throw new ArgumentNullException("curvePositions");

            List<Point3D> controlPoints = CreateControlPointsFromCurvePositions(curvePositions, curveScale);
            return new BezierCurve(controlPoints);
        }


        #region (Static) CreateBezierCurve
        /// <summary>
        /// Static CreateBezierCurve function creates Point3DCollection of points on bezier curve through defined control points.
        /// Control points need to be organized by definition,
        /// for two segments the number of points should be 7, where first, fourth and seventh are the points where the curve is passing through the surface.
        /// For one segment scenario control points should be organized in following order: 
        /// 1. point - start of the curve, 2. third position - this defines the skewed start of the curve, 
        /// 3. second position - this defines the skewed end of the curve, 4. stop of the curve)
        /// </summary>
        /// <param name="controlPoints">
        /// where consecutive values are positions on the bezier curve. 
        /// controlPoints need to be organized by definition.
        /// </param>
        /// <param name="positionsPerSegment">
        /// indecates how many positions will be created per one individual bezier segment.
        /// </param>
        /// <returns>
        /// new Point3D collection where consecutive positions are positions on the curve.
        /// </returns>
        /// <example>
        /// <code title="PolyLineVisual3D with one segments" lang="cs"><![CDATA[
        /// Point3DCollection pointsCollection = new Point3DCollection();
        /// 
        /// pointsCollection.Add(new Point3D(0, 1.0, 0));
        /// pointsCollection.Add(new Point3D(0, 3.0, 0));
        /// pointsCollection.Add(new Point3D(0, 7.3, 0));
        /// pointsCollection.Add(new Point3D(0, 8.3, 0));
        /// pointsCollection.Add(new Point3D(0, 9.3, 0));
        /// pointsCollection.Add(new Point3D(0, 10.0, 0));
        /// 
        /// Point3DCollection bezierCurvePositions = BezierCurve.CreateBezierCurve(pointsCollection, 20);
        /// PolyLineVisual3D polyline = new PolyLineVisual3D();
        /// polyline.Positions = bezierCurvePositions;
        /// polyline.Color = Colors.Green;
        /// polyline.Thickness = 2;
        /// _Viewport.Children.Add(polyline);
        /// ]]></code>
        /// </example>
        public static Point3DCollection CreateBezierCurve(IList<Point3D> controlPoints, int positionsPerSegment)
        {
            var bezierCurve = new BezierCurve(controlPoints);
            return bezierCurve.CreateBezierCurve(positionsPerSegment);
        }
        #endregion

        #region (Static) CreateBezierCurveThroughPoints


        /// <summary>
        /// Static CreateBezierCurveThroughPoints function can create Point3DCollection of points on bezier curve where all the provided curvePositions are going through the curve.
        /// It first calls the CreateControlPointsFromCurvePositions function to create ControlPoints and then returns points created from the CreateBezierCurve function.
        /// </summary>
        /// <param name="curvePositions">
        /// where consecutive values should be positions that the curve should go through.
        /// The number of points in the curvePositions can be differenent then number of points that are returned from the CreateBezierCurve function.
        /// </param>
        /// <param name="positionsPerSegment">
        /// indecates how many positions will be created per one individual bezier segment.
        /// </param>
        /// <returns>
        /// new Point3D collection where consecutive positions are positions on the curve.
        /// curvePositions are also in the returned collection, but not at the same index.
        /// </returns>
        /// <example>
        /// <code title="BezierCurve with one segment" lang="cs"><![CDATA[
        /// Point3DCollection sectionPositions = new Point3DCollection();
        /// 
        /// sectionPositions.Add(new Point3D(0, 1.0, 0));
        /// sectionPositions.Add(new Point3D(0, 3.0, 0));
        /// sectionPositions.Add(new Point3D(0, 7.3, 0));
        /// sectionPositions.Add(new Point3D(0, 10.0, 0));
        /// 
        /// Point3DCollection bezierCurvePositions = BezierCurve.CreateBezierCurveThroughPoints(sectionPositions, 20);
        /// PolyLineVisual3D polyline = new PolyLineVisual3D();
        /// polyline.Positions = bezierCurvePositions;
        /// polyline.Color = Colors.Green;
        /// polyline.Thickness = 2;
        /// TheViewport3D.Children.Add(polyline);
        /// ]]></code>
        /// </example>
        public static Point3DCollection CreateBezierCurveThroughPoints(IList<Point3D> curvePositions, int positionsPerSegment)
        {
            return CreateFromCurvePositions(curvePositions).CreateBezierCurve(positionsPerSegment);
        }

        /// <summary>
        /// Static CreateBezierCurveThroughPoints function can create Point3DCollection of points on bezier curve where all the provided curvePositions are going through the curve.
        /// It first calls the CreateControlPointsFromCurvePositions function to create ControlPoints and then returns points created from the CreateBezierCurve function.
        /// </summary>
        /// <param name="curvePositions">
        /// where consecutive values should be positions that the curve should go through.
        /// The number of points in the curvePositions can be differenent then number of points that are returned from the CreateBezierCurve function.
        /// </param>
        /// <param name="curveScale">
        /// custom curvescale value can be set to 0.4 (40%) for smother curve around the provided points.
        /// </param>
        /// <param name="positionsPerSegment">
        /// indecates how many positions will be created per one individual bezier segment.
        /// </param>
        /// <returns>
        /// new Point3D collection where consecutive positions are positions on the curve.
        /// curvePositions are also in the returned collection, but not at the same index.
        /// </returns>
        /// <example>
        /// <code title="BezierCurve with one segment" lang="cs"><![CDATA[
        /// var sectionPositions = new Point3DCollection();
        /// 
        /// sectionPositions.Add(new Point3D(0, 1.0, 0));
        /// sectionPositions.Add(new Point3D(0, 3.0, 0));
        /// sectionPositions.Add(new Point3D(0, 7.3, 0));
        /// sectionPositions.Add(new Point3D(0, 10.0, 0));
        /// 
        /// var bezierCurvePositions = BezierCurve.CreateBezierCurveThroughPoints(sectionPositions, 0.4, 20);
        /// PolyLineVisual3D polyline = new PolyLineVisual3D();
        /// polyline.Positions = bezierCurvePositions;
        /// polyline.Color = Colors.Green;
        /// polyline.Thickness = 2;
        /// _Viewport.Children.Add(polyline);
        /// ]]></code>
        /// </example>
        public static Point3DCollection CreateBezierCurveThroughPoints(IList<Point3D> curvePositions, double curveScale, int positionsPerSegment)
        {
            return CreateFromCurvePositions(curvePositions, curveScale).CreateBezierCurve(positionsPerSegment);
        }

        #endregion


        #region CreateControlPointsFromCurvePositions
        /// <summary>
        /// CreateControlPointsFromCurvePositions function is used to create CurvePointsCollection from curvePositions.
        /// </summary>
        /// <param name="curvePositions">
        /// where consecutive values should be positions that the curve should go through.
        /// </param>
        /// <returns>
        /// new Point3D collection that gets organized for the purpose of bezier calculation
        /// </returns>
        /// <remarks>
        /// CurvePositions are at first, fourth and seventh position in the output collection.
        /// </remarks>
        static List<Point3D> CreateControlPointsFromCurvePositions(IList<Point3D> curvePositions, double curveScale)
        {
            var curvePointsCollection = new List<Point3D>();

            for (int i = 0; i < curvePositions.Count; i++)
            {
                if (i == 0)
                {
                    Point3D curvePointA = curvePositions[i];
                    Vector3D direction = curvePositions[i + 1] - curvePointA;

                    Point3D controlPoint1 = curvePointA + curveScale * direction;

                    curvePointsCollection.Add(curvePointA);
                    curvePointsCollection.Add(controlPoint1);
                }
                else if (i == curvePositions.Count - 1)
                {
                    Point3D curvePointB = curvePositions[i - 1];
                    Point3D curvePointC = curvePositions[i];

                    Vector3D direction = curvePointC - curvePointB;

                    Point3D controlPoint2 = curvePointC - curveScale * direction;

                    curvePointsCollection.Add(controlPoint2);
                    curvePointsCollection.Add(curvePointC);
                }
                else // segment between start and end
                {
                    Point3D curvePointA = curvePositions[i - 1];
                    Point3D curvePointB = curvePositions[i];
                    Point3D curvePointC = curvePositions[i + 1];

                    Vector3D direction = curvePointC - curvePointA;
                    direction.Normalize();

                    Point3D controlPoint1 = curvePointB - curveScale * direction * (curvePointB - curvePointA).Length;
                    Point3D controlPoint2 = curvePointB + curveScale * direction * (curvePointC - curvePointB).Length;

                    curvePointsCollection.Add(controlPoint1);
                    curvePointsCollection.Add(curvePointB);
                    curvePointsCollection.Add(controlPoint2);
                }

            }

            return curvePointsCollection;
        }
        #endregion

        /// <summary>
        /// Internal function that creates points for one bezier segment (one curve).
        /// </summary>
        /// <param name="segmentIndex">int indicating which curve we want to get</param>
        /// <returns>List of Point3D</returns>
        List<Point3D> InternalCreateBezierCurve(int segmentIndex)
        {
            var positions = new List<Point3D>();
            
            Point3D startPosition = CalculateBezierPosition(segmentIndex, 0f);
            Point3D endPosition = CalculateBezierPosition(segmentIndex, 1f);


            positions.Add(startPosition);
            positions.Add(endPosition);
            
            InternalCreateBezierCurve(segmentIndex, 0f, 1f, positions, insertIndex: 1);
            
            return positions;
        }

        const float FLATNESS_EPSILON = 0.01f;
        const float FLATNESS_TEST_ANGLE = -0.99f;  // cos(angle difference)
        
        int InternalCreateBezierCurve(int segmentIndex, float u1, float u2, List<Point3D> list, int insertIndex)
        {
            // Calculate positions at u1 and u2
            Point3D posU1 = CalculateBezierPosition(segmentIndex, u1);
            Point3D posU2 = CalculateBezierPosition(segmentIndex, u2);

            // Check for approximate equality
            if ((posU1 - posU2).LengthSquared < FLATNESS_EPSILON)
                return 0;

            // Determine midpoint
            float um = (u1 + u2)/ 2f;
            Point3D pm = CalculateBezierPosition(segmentIndex, um);

            Vector3D v1 = posU1 - pm;
            v1.Normalize();

            Vector3D v2 = posU2 - pm;
            v2.Normalize();

            if ((Vector3D.DotProduct(v1, v2) > FLATNESS_TEST_ANGLE) || Math.Abs(um - 0.5) < 0.0001)
            {
                int count = 0;

                count += InternalCreateBezierCurve(segmentIndex, u1, um, list, insertIndex); 
                
                list.Insert(insertIndex + count, pm); 
                count++;

                count += InternalCreateBezierCurve(segmentIndex, um, u2, list, insertIndex + count);

                return count;
            }

            return 0;
        }


        #region Private functions for calculation bezier points
        /// <summary>
        /// CalculateBezierPosition(int, float)
        /// </summary>
        Point3D CalculateBezierPosition(int segmentIndex, float u)
        {
            int index = segmentIndex * 3;

            Point3D p0 = ControlPoints[index];
            Point3D p1 = ControlPoints[index + 1];
            Point3D p2 = ControlPoints[index + 2];
            Point3D p3 = ControlPoints[index + 3];

            return CalculateBezierPosition((double)u, p0, p1, p2, p3);
        }

        /// <summary>
        /// CalculateBezierPosition(double, Point3D, Point3D, Point3D, Point3D)
        /// </summary>
        Point3D CalculateBezierPosition(double u, Point3D p0, Point3D p1, Point3D p2, Point3D p3)
        {
            double invT = 1 - u;

            double tt = u * u;
            double invTT = invT * invT;
            double invTTT = invTT * invT;

            double ttImvT3 = 3 * invTT * u;
            double invTttT3 = 3 * invT * tt;

            double ttt = tt * u;
            
            return new Point3D(
                p0.X * invTTT + ttImvT3 * p1.X + invTttT3 * p2.X + ttt * p3.X,
                p0.Y * invTTT + ttImvT3 * p1.Y + invTttT3 * p2.Y + ttt * p3.Y,
                p0.Z * invTTT + ttImvT3 * p1.Z + invTttT3 * p2.Z + ttt * p3.Z);
        }

        #endregion
    }
}
