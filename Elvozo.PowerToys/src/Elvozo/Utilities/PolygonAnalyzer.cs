using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Elvozo.Common.Utilities;
using Elvozo.Utilities;

#pragma warning disable 1591

namespace Elvozo.Utilities
{
    /// <summary>
    /// <see cref="PolygonAnalyzer"/> is used to check and optimize polygon points.
    /// </summary>
    /// <remarks>
    /// This class is used internally in PolygonXY method.
    /// It is public be can also be used by developers to check the original
    /// polygonal path points.
    /// </remarks>
    public partial class PolygonAnalyzer
    {
        private int _pointsCount;
        private IList<Point> _originalPoints;

        private bool _isClosed;
        private bool _isClockwise;

        private bool _isPolygonConvex;
        private double _polygonArea;

        private PolygonVertex _firstVertex;

        private bool _isYAxisUp;

        private Rect _boundingBox;
        private bool _isBoundingBoxDirty;

        private LinkedList<PolygonVertex> _earVertices;


        /// <summary>
        /// Gets the number of points that are present in closed polygon.
        /// </summary>
        /// <remarks>
        /// This may differ from original polygon.
        /// </remarks>
        public int PointsCount
        {
            get { return _pointsCount; }
            private set { _pointsCount = value; }
        }


        /// <summary>
        /// Gets the points used to create this <see cref="PolygonAnalyzer"/>.
        /// </summary>
        public IList<Point> OriginalPoints
        {
            get { return _originalPoints; }
            private set { _originalPoints = value; }
        }



        /// <summary>
        /// Gets a value that indicates whether first point is the same as the last point.
        /// </summary>
        public bool IsClosed
        {
            get { return _isClosed; }
            private set { _isClosed = value; }
        }

        /// <summary>
        /// Gets a value that indicates whether the polygonal path is
        /// described in a clockwise manner.
        /// </summary>
        public bool IsClockwise
        {
            get { return _isClockwise; }
            private set { _isClockwise = value; }
        }

        /// <summary>
        /// Gets a that indicates whether internal angles are convex or concave.
        /// </summary>
        public bool IsPolygonConvex
        {
            get { return _isPolygonConvex; }
            private set { _isPolygonConvex = value; }
        }

        /// <summary>
        /// Gets the area of the polygon
        /// </summary>
        public double PolygonArea
        {
            get { return _polygonArea; }
            private set { _polygonArea = value; }
        }

        /// <summary>
        /// Gets the first vertex.
        /// </summary>
        public PolygonVertex FirstVertex
        {
            get { return _firstVertex; }
            private set { _firstVertex = value; }
        }

        /// <summary>
        /// Gets or sets the value that indicates whether Y axis increases
        /// towards the top of the screen (<c>true</c>) or towards the bottom (<c>false</c>).
        /// </summary>
        /// <remarks>
        /// <para>
        /// This option only affects the result of some methods. Namely, <c>IsClockwise</c> property
        /// and <c>ClockwisePoints</c> method are affected.
        /// </para>
        /// <para>
        /// In XAML, y increases towards the bottom of the screen, so developers generally do not
        /// have to worry about this. However, this may be important in more custom solutions.
        /// </para>
        /// </remarks>
        public bool IsYAxisUp
        {
            get { return _isYAxisUp; }
            set
            {
                if (_isYAxisUp == value)
                    return;

                _isYAxisUp = value;
                IsClockwise = !IsClockwise; // To clockwise is XOR _isYAxisUp
            }
        }

        /// <summary>
        /// Gets the bounding box of the polygonal path.
        /// </summary>
        public Rect BoundingBox
        {
            get
            {
                if (_isBoundingBoxDirty)
                    UpdateBoundingBox(false);

                return _boundingBox;
            }
        }

        /// <summary>
        /// Initializes a new instance of <see cref="PolygonAnalyzer"/> class.
        /// </summary>
        /// <param name="points">List of two-dimensional points that describes polygonal path.</param>
        /// <param name="isYAxisUp">Determines whether Y axis increases towards top as opposed to increasing towards bottom.</param>
        /// <remarks>
        /// This constructor simply analyzes original path points.
        /// This is mostly used in testing environment, or by developers that are unable to
        /// rely on near-duplicate points removal done in the other constructor,
        /// so there are no guarantees about polygon vertex count bounds.
        /// </remarks>
        public PolygonAnalyzer(IList<Point> points, bool isYAxisUp = true) : this(points, false, isYAxisUp)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="PolygonAnalyzer"/> class.
        /// </summary>
        /// <param name="points">List of two-dimensional points that describes polygonal path.</param>
        /// <param name="optimizePositions">Determines whether points should be optimised or not.</param>
        /// <param name="isYAxisUp">Determines whether Y axis increases towards top as opposed to increasing towards bottom.</param>
        /// 
        /// <exception cref="ArgumentNullException"> - Thrown when the <c>points</c> parameter is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException"> - Thrown when <c>points.Count</c> is less than 3.</exception>
        /// 
        /// <remarks>
        /// See Analyze and OptimizeVertices for more information about points optimization.
        /// </remarks>
        public PolygonAnalyzer(IList<Point> points, bool optimizePositions, bool isYAxisUp)
        {
            if (points == null)
                throw new ArgumentNullException("points");

            if (points.Count < 3)
                throw new ArgumentOutOfRangeException("points", "Points must have at least 3 items.");

            OriginalPoints = points;
            IsClosed = MathUtils.IsSame(points[0], points[points.Count - 1]);
            PointsCount = points.Count;

            if (IsClosed)
                PointsCount--;

            IsYAxisUp = isYAxisUp;

            GeneratePolygon(points);

            _earVertices = new LinkedList<PolygonVertex>();

            if (optimizePositions)
                OptimizeVertices();

            Analyze();
        }

        /// <summary>
        /// Initializes a new instance of <see cref="PolygonAnalyzer"/> class.
        /// </summary>
        /// <param name="points">List of all points used by polygon indices array.</param>
        /// <param name="polygonIndices">List of indices of polygon points - positions in the <c>points</c> List.</param>
        /// <param name="isYAxisUp">Determines whether Y axis increases towards top as opposed to increasing towards bottom.</param>
        /// <remarks>
        /// Internally, only the array of points is used, but a new array is created with only these points
        /// that are defined by the array of polygon indices.
        /// 
        /// According to that, the preprocessing should be done before using this constructor, like
        /// removing unecessary polygon points by some algorithm.
        /// 
        /// Note that polygon indices in the <c>points</c> and <c>polygonIndices</c> array are independent.
        /// For example, the points array could contain:
        /// 
        /// (0, 0), (2, 0), (2, 2), (0, 2), (1, 0), (1, 2)
        /// 
        /// and the polygonal indices array could be defined like this:
        /// 
        /// 0, 1, 2, 3, 2, 4, 5, 4
        /// 
        /// </remarks>
        public PolygonAnalyzer(IList<Point> points, IList<int> polygonIndices, bool isYAxisUp = true)
        {
            if (points == null)
                throw new ArgumentNullException("points");

            if (polygonIndices == null)
                throw new ArgumentNullException("polygonIndices");

            if (points.Count < 3)
                throw new ArgumentOutOfRangeException("points", "Points must have at least 3 items.");

            if (polygonIndices.Count < 3)
                throw new ArgumentOutOfRangeException("polygonIndices", "PolygonIndices must have at least 3 items.");

            var originalPoints = new List<Point>(polygonIndices.Count);
            for (int i = 0; i < polygonIndices.Count; i++)
                originalPoints.Add(points[polygonIndices[i]]);

            OriginalPoints = originalPoints;
            IsClosed = points[polygonIndices[0]] == points[polygonIndices[polygonIndices.Count - 1]];
            PointsCount = polygonIndices.Count;

            if (IsClosed)
                PointsCount--;

            IsYAxisUp = isYAxisUp;

            GeneratePolygon(points, polygonIndices);

            _earVertices = new LinkedList<PolygonVertex>();

            Analyze();
        }

        /// <summary>
        /// Creates new <see cref="PolygonAnalyzer"/> class with reversed points
        /// than this <see cref="PolygonAnalyzer"/>.
        /// </summary>
        /// <returns>A new <see cref="PolygonAnalyzer"/> object with reversed points.</returns>
        public PolygonAnalyzer CreateReversedPolygonAnalyzer()
        {
            var reversedPoints = new Point[PointsCount];

            int reversedIndex = PointsCount - 1;
            int max = PointsCount;
            PolygonVertex current = FirstVertex;

            for (int i = 0; i < max; i++)
            {
                reversedPoints[reversedIndex] = current.Point;
                current.OriginalPointIndex = reversedIndex;
                reversedIndex--;
                current = current.Next;
            }

            return new PolygonAnalyzer(reversedPoints, IsYAxisUp);
        }

        /// <summary>
        /// Returns a value indicating whether the specified point
        /// is contained within the Polygon represented by this
        /// <see cref="PolygonAnalyzer"/> class.
        /// </summary>
        /// <param name="point">Two-dimensional point to test.</param>
        /// <returns></returns>
        public bool IsPointInsidePolygon(Point point)
        {
            if (!BoundingBox.Contains(point))
                return false;

            double pointX = point.X;
            double pointY = point.Y;

            int intersections = 0;

            int pointsCount = PointsCount;
            PolygonVertex currentVertex = FirstVertex;

            for (int i = 0; i < pointsCount; i++)
            {
                var pointA = currentVertex.Point;
                var pointB = currentVertex.Next.Point;

                if (pointX > pointA.X && pointX > pointB.X)
                {
                    currentVertex = currentVertex.Next;
                    continue;
                }

                double lowerYValue = Math.Min(pointA.Y, pointB.Y);
                double higherYValue = Math.Max(pointA.Y, pointB.Y);

                // An edge holds its lower end but not its upper end, so a vertex at pointY is counted once and a horizontal edge never
                if (pointY < lowerYValue || pointY >= higherYValue)
                {
                    currentVertex = currentVertex.Next;
                    continue;
                }

                double deltaY = pointB.Y - pointA.Y;
                double xi = (pointY - pointA.Y) / deltaY;

                if (!(pointA.X + xi * (pointB.X - pointA.X) - pointX < 0))
                    intersections++;

                currentVertex = currentVertex.Next;
            }

            return (intersections % 2 == 1);
        }

        /// <summary>
        /// Enumerates through analysed vertices.
        /// </summary>
        /// <returns>An <c>IEnumerator</c> for this instance.</returns>
        public IEnumerable<PolygonVertex> GetEnumerator()
        {
            PolygonVertex currentVertex = FirstVertex;

            if (currentVertex == null)
                yield break;

            for (int i = 0; i < PointsCount; i++)
            {
                yield return currentVertex;
                currentVertex = currentVertex.Next;
            }
        }

        internal void AddBridge(PolygonVertex upperVertex, PolygonVertex lowerVertex)
        {
            // Count the number of vertices that should be added
            int vertexCountToAdd = 1;
            PolygonVertex count = lowerVertex;

            while (count != null && count.Next != lowerVertex)
            {
                count = count.Next;
                vertexCountToAdd++;
            }

            PolygonVertex upperNextVertex = upperVertex.Next;
            PolygonVertex lowerPreviousVertex = lowerVertex.Previous;

            upperVertex.Next = lowerVertex;
            lowerVertex.Previous = upperVertex;

            var vert = new PolygonVertex(lowerVertex.Point, -1);
            vert.IsSteiner = true;

            if (PointGeometry.IsPointOnSegment(lowerVertex.Point, upperVertex.Point, upperNextVertex.Point))
            {
                PointsCount += vertexCountToAdd + 1;

                vert.Previous = lowerPreviousVertex;
                vert.Previous.Next = vert;
                vert.Next = upperNextVertex;
                vert.Next.Previous = vert;
            }
            else
            {
                PointsCount += vertexCountToAdd + 2;
                // An extra vertex has to be inserted

                var extra = new PolygonVertex(upperVertex.Point, -1);
                extra.IsSteiner = true;

                vert.Previous = lowerPreviousVertex;
                vert.Previous.Next = vert;
                vert.Next = extra;
                extra.Previous = vert;
                extra.Next = upperNextVertex;
                upperNextVertex.Previous = extra;
            }

            int index = 0;
            var points = new List<Point>(PointsCount);
            int count2 = PointsCount;
            PolygonVertex cur2 = FirstVertex;

            for (int i = 0; i < count2; i++)
            {
                cur2.Index = index;
                cur2.OriginalPointIndex = index;
                points.Add(cur2.Point);
                index++;
                cur2 = cur2.Next;
            }

            OriginalPoints = points;
            _isBoundingBoxDirty = true;
        }

        private void GeneratePolygon(IList<Point> points)
        {
            FirstVertex = new PolygonVertex(points[0], 0);
            PolygonVertex prev = FirstVertex;

            for (int i = 1; i < PointsCount; i++)
            {
                var cur = new PolygonVertex(points[i], i);
                prev.Next = cur;
                cur.Previous = prev;
                prev = cur;
            }

            FirstVertex.Previous = prev;
            prev.Next = FirstVertex;
        }

        private void GeneratePolygon(IList<Point> points, IList<int> polygonIndices)
        {
            int polygonPointsCount = PointsCount; // without the last index of a closed polygon, that repeats the first point

            FirstVertex = new PolygonVertex(points[polygonIndices[0]], 0);
            PolygonVertex prev = FirstVertex;

            for (int i = 1; i < polygonPointsCount; i++)
            {
                var cur = new PolygonVertex(points[polygonIndices[i]], i);
                prev.Next = cur;
                cur.Previous = prev;
                prev = cur;
            }

            FirstVertex.Previous = prev;
            prev.Next = FirstVertex;
        }

        internal PolygonVertex DequeueEar()
        {
            if (_earVertices.Count == 0)
                return null;

            var vertex = _earVertices.First.Value;
            vertex.IsEar = false;
            _earVertices.RemoveFirst();
            return vertex;
        }

        internal void PushEar(PolygonVertex vertex)
        {
            vertex.IsEar = true;
            _earVertices.AddFirst(vertex);
        }

        internal void RemoveEar(PolygonVertex vertex)
        {
            vertex.IsEar = false;
            _earVertices.Remove(vertex);
        }

        /// <summary>
        /// Analyzes the internal polygon representation.
        /// </summary>
        public void Analyze()
        {
            double polygonArea = 0.0;
            IsPolygonConvex = true;

            PolygonVertex startVertex = FirstVertex;
            Point firstPoint = startVertex.Point;
            Vector previousVector = firstPoint - startVertex.Previous.Point;

            Point pointB;

            double xMin = double.MaxValue;
            double yMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMax = double.MinValue;

            for (int i = 0; i < PointsCount; i++)
            {
                var currentVertex = startVertex.Next;
                pointB = currentVertex.Point;

                polygonArea += firstPoint.X * pointB.Y - pointB.X * firstPoint.Y;

                // Angle analysis
                var nextVector = pointB - firstPoint;
                double sign = Vector.CrossProduct(previousVector, nextVector);
                startVertex.IsConvex = MathUtils.IsZeroOrBigger(sign);

                previousVector = nextVector;
                startVertex = currentVertex;
                firstPoint = pointB;

                double px = firstPoint.X;
                double py = firstPoint.Y;

                xMin = px < xMin ? px : xMin;
                yMin = py < yMin ? py : yMin;

                xMax = px > xMax ? px : xMax;
                yMax = py > yMax ? py : yMax;
            }

            _boundingBox = new Rect(new Point(xMin, yMin), new Point(xMax, yMax));
            _isBoundingBoxDirty = false;

            PolygonArea = polygonArea / 2.0;

            IsClockwise = IsYAxisUp ? PolygonArea < 0 : PolygonArea > 0;


            if (IsClockwise == IsYAxisUp)
            {   // Invert since angles are assumed to be counter-clockwise
                PolygonVertex current = FirstVertex;

                for (int i = 0; i < PointsCount; i++)
                {
                    current.IsConvex = !current.IsConvex;
                    current = current.Next;
                }
            }

            _earVertices.Clear();
            startVertex = FirstVertex;

            do
            {
                bool isEar = IsEarVertex(startVertex);
                startVertex.IsEar = isEar;

                if (isEar)
                    _earVertices.AddLast(startVertex);

                startVertex = startVertex.Next;
            } while (startVertex != FirstVertex);

            UpdatePolygonConvexity(); // Is there any un-convex angle left?
        }

        /// <summary>
        /// Optimizes the positions of vertices.
        /// </summary>
        /// <remarks>
        /// What this method actually does is removes duplicate points
        /// found in the polygon.
        /// 
        /// Apart from removing duplicate points, this method also removes
        /// unnecessary points, but only when it's safe to do so. Here are
        /// some examples of omitted points:
        /// 
        /// 1. Each item that has the same X and Y parameter as the one
        /// that came before it.
        /// 
        /// <code language="C#">
        /// points.Add(new Point(4, 5));
        /// points.Add(new Point(4, 5)); // This gets removed
        /// points.Add(new Point(1, 2));
        /// </code>
        /// 
        /// 2. Each item that lies on the line defined by previous and
        /// next points.
        /// <code language="C#">
        /// points.Add(new Point(0, 0));
        /// points.Add(new Point(5, 5)); // This gets removed
        /// points.Add(new Point(10, 10));
        /// </code>
        /// 
        /// Since vertices are stored in a circular doubly-linked list,
        /// when first and last vertex are optimized, the previous and
        /// next linkings are adjusted too.
        /// 
        /// Also, note that users of this library should perform
        /// this optimization on their own in a more efficient manner,
        /// by pre-optimizing the points they pass in the constructor.
        /// </remarks>
        public void OptimizeVertices()
        {
            PolygonVertex firstVertex = FirstVertex;

            while (firstVertex.Next != FirstVertex)
            {
                if (firstVertex.IsSteiner)
                {   // Move to next vertex - Steiner ones aren't removible
                    firstVertex = firstVertex.Next;
                    continue;
                }
                PolygonVertex firstNextVertex = firstVertex.Next;
                var point1 = firstVertex.Point;
                var point2 = firstNextVertex.Point;

                if (MathUtils.IsSame(point1, point2)) // (2, 2), (2, 2) => [(2, 2) removal]
                {   // No need to check for null values
                    // Clear current vertex references
                    RemoveVertex(firstVertex);
                }
                else
                { // Two adjacent points aren't the same
                  // No need to check for null values
                    var point3 = firstNextVertex.Next.Point;
                    if (PointGeometry.IsPointOnSegment(point2, point1, point3))
                    {   // (2, 2), (3, 3), (4, 4) => (2, 2), (4, 4)  
                        firstNextVertex = firstNextVertex.Next;
                        RemoveVertex(firstVertex.Next);
                    }
                }
                firstVertex = firstNextVertex;
            }
        }

        /// <summary>
        /// Removes a quasi-vertex (a vertex which represents an extra turning point along the border of a polygon - no actual "sharp angle" is created) from the polygon analysis, and recalculates convexity.
        /// Note that the points of the polygon are not explicitly removed, so if necessary, you have to pop out the
        /// vertex on your own.
        /// </summary>
        /// <param name="vertexToRemove">The vertex to remove.</param>
        public void RemoveVertex(PolygonVertex vertexToRemove)
        {
            // Get prev and next vertices - they always have valid references
            PolygonVertex prevVertex = vertexToRemove.Previous;
            PolygonVertex nextVertex = vertexToRemove.Next;

            // Adjust referencing
            prevVertex.Next = nextVertex;
            nextVertex.Previous = prevVertex;

            // Adjust other things
            PointsCount--;

            if (vertexToRemove == FirstVertex)
                FirstVertex = FirstVertex.Next;

            vertexToRemove.Next = null;
            vertexToRemove.Previous = null;

            // Convexity checking
            if (prevVertex.IsConvex == false)
            {   // Removing a non-convex vertex can turn a neighbouring vertex to a convex one
                Vector prevVector = prevVertex.Point - prevVertex.Previous.Point;
                Vector nextVector = nextVertex.Point - prevVertex.Point;
                bool isPrevConvex = MathUtils.IsZeroOrBigger(Vector.CrossProduct(prevVector, nextVector));
                if (IsClockwise == IsYAxisUp)
                    isPrevConvex = !isPrevConvex;
                prevVertex.IsConvex = isPrevConvex;
            }

            if (prevVertex.IsConvex)
            {   // Once it turns to a convex, several additional changes can be detected
                bool isPrevEar = IsEarVertex(prevVertex);
                if (!prevVertex.IsEar & isPrevEar)
                {
                    PushEar(prevVertex);
                }
                else if (prevVertex.IsEar && !isPrevEar)
                {
                    RemoveEar(prevVertex);
                }
            }

            // Same for the other one
            if (nextVertex.IsConvex == false)
            {
                Vector nextVector = nextVertex.Next.Point - nextVertex.Point; // c - b
                Vector prevVector = nextVertex.Point - prevVertex.Point; // b - a
                bool isNextConvex = MathUtils.IsZeroOrBigger(Vector.CrossProduct(prevVector, nextVector));
                if (IsClockwise == IsYAxisUp)
                    isNextConvex = !isNextConvex;
                nextVertex.IsConvex = isNextConvex;
            }

            if (nextVertex.IsConvex)
            {
                bool isNextEar = IsEarVertex(nextVertex);
                if (!nextVertex.IsEar & isNextEar)
                {
                    PushEar(nextVertex);
                }
                else if (nextVertex.IsEar && !isNextEar)
                {
                    RemoveEar(nextVertex);
                }
            }

            if (vertexToRemove.IsEar)
                RemoveEar(vertexToRemove);

            UpdatePolygonConvexity();

            _isBoundingBoxDirty = true;
        }

        private void UpdatePolygonConvexity()
        {
            IsPolygonConvex = true;
            PolygonVertex first = FirstVertex;

            for (int i = 0; i < PointsCount; i++)
            {
                if (first.IsConvex == false)
                {
                    IsPolygonConvex = false;
                    break;
                }
                first = first.Next;
            }
        }

        internal bool IsEarVertex(PolygonVertex vertex)
        {
            if (vertex.IsConvex == false)
                return false;

            PolygonVertex prevVertex = vertex.Previous;
            var a = prevVertex.Point;
            var b = vertex.Point;
            var c = vertex.Next.Point;

            if (PointGeometry.IsCollinear(ref a, ref b, ref c))
                return false;

            /* In order to check if the convex vertex is an ear or not,
             * we need to check if the other polygon vertices lie outside
             * of the triangle created by the vertex and its neighbours.
             * We can use the barycentric coordinate system to check for 
             * that.
             * 
             * 
             * 
             *           (x1,y1)
             *             [a]
             *            /   \
             *           /     \
             *          /   P   \
             *         /         \
             *        /           \
             *       [b]---------[c]
             *   (x2, y2)       (x3, y3)
             * 
             * 
             * [P] - the point we're testing
             * [a, b, c] - vectors: current vertex, starting vertex, ending vertex
             * 
             * https://en.wikipedia.org/wiki/Barycentric_coordinate_system
             * https://en.wikipedia.org/wiki/Barycentric_coordinate_system#/media/File:Schwerpunktskoordinaten.svg
             * 
             */

            Vector ac = c - a;
            Vector ab = b - a;

            double dot00 = ac * ac;
            double dot01 = ac * ab;
            double dot11 = ab * ab;
            double invDenominator = 1d / (dot00 * dot11 - dot01 * dot01);

            PolygonVertex currentVertex = vertex.Next.Next; //we skip the next vertex; it can't be a reflex vertex

            int index = 0;
            bool areTrianglesIntersecting = false;

            while (index < PointsCount - 3)
            {
                if (currentVertex == prevVertex)
                    break;

                if (currentVertex.IsConvex == false)
                {   // Perform basic barycentric coordinate checking for the current point
                    var p = currentVertex.Point;

                    Vector ap = p - a;
                    double dot02 = ac * ap;
                    double dot12 = ab * ap;

                    double u = (dot11 * dot02 - dot01 * dot12) * invDenominator;
                    double v = (dot00 * dot12 - dot01 * dot02) * invDenominator;

                    // The point is inside the triangle when (u >= 0) && (v >= 0) && (u + v < 1)
                    if (u > -1e-8 && v > -1e-8 && u + v < 1.00000000001)
                    {
                        areTrianglesIntersecting = true;
                        break; // No more checks are required
                    }
                }

                index++;
                currentVertex = currentVertex.Next;
            }

            return areTrianglesIntersecting == false;
        }

        internal void UpdateBoundingBox(bool useOriginalPoints)
        {
            double xMin = double.MaxValue;
            double yMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMax = double.MinValue;

            if (useOriginalPoints)
            {
                for (int i = 0; i < OriginalPoints.Count; i++)
                {
                    Point p = OriginalPoints[i];

                    double px = p.X;
                    double py = p.Y;

                    xMin = px < xMin ? px : xMin;
                    yMin = py < yMin ? py : yMin;

                    xMax = px > xMax ? px : xMax;
                    yMax = py > yMax ? py : yMax;
                }

            }
            else
            {
                int max = PointsCount;
                PolygonVertex current = FirstVertex;

                for (int i = 0; i < max; i++)
                {
                    Point p = current.Point;

                    double px = p.X;
                    double py = p.Y;

                    xMin = px < xMin ? px : xMin;
                    yMin = py < yMin ? py : yMin;

                    xMax = px > xMax ? px : xMax;
                    yMax = py > yMax ? py : yMax;
                    current = current.Next;
                }
            }

            _boundingBox = new Rect(new Point(xMin, yMin), new Point(xMax, yMax));
            _isBoundingBoxDirty = false;
        }

        /// <summary>
        /// Returns a string containing information about all vertices.
        /// </summary>
        /// <returns>A string that describes polygon internals.</returns>
        public string GetDumpString()
        {
            StringBuilder sb = new StringBuilder();

            int max = PointsCount;
            PolygonVertex current = FirstVertex;

            for (int i = 0; i < max; i++)
            {
                sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\r\n",
                    current.Index, current.Point.X, current.Point.Y,
                    current.IsConvex, current.IsEar, current.Previous.Index, current.Next.Index);
                current = current.Next;
            }

            return sb.ToString();
        }

        /// <summary>
        /// This method passes the string that contains polygonal internals
        /// to <see cref="Dumper.WriteDebug(string)"/> method.
        /// </summary>
        /// <seealso cref="Dumper.WriteDebug(string)"/>
        public void Dump()
        {
            Dumper.WriteDebug(this.GetDumpString());
        }

        [Conditional("CHECK_INTEGRITY")]
        private void AssertIntegrity()
        {
            int count = 0;
            PolygonVertex current = FirstVertex;

            while (current.Next != FirstVertex)
            {
                current = current.Next;
                count++;
            }

            count++;
        }
    }
}
