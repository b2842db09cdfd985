using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Utilities;
using Rect = System.Windows.Rect;
using PolygonVertex = Elvozo.Common.Utilities.PolygonVertex;

namespace Elvozo.Utilities;

/// <summary>
/// Triangulator can be used to create indices of positions.
/// It analyzes the points and tries to create triangles to cover the whole polygon area.
/// </summary>
public class Triangulator
{
    private PolygonAnalyzer? _polygonAnalyzer;
    private bool _needsNewPolygonVerticesAnalysis;
    private IList<Point>? _points;
    private IList<int>? _polygonIndices;
    private List<PolygonGroup>? _renderPolygons;

    /// <summary>
    /// Gets a value that indicates whether the polygon is closed.
    /// </summary>
    public bool IsClosed
    {
        get
        {
            EnsureAnalyzer("IsClosed");
            return _polygonAnalyzer.IsClosed;
        }
    }

    /// <summary>
    /// Gets a value that indicates whether the polygon's vertices are ordered clockwise or counter-clockwise.
    /// </summary>
    public bool IsClockwise
    {
        get
        {
            EnsureAnalyzer("IsClockwise");
            return _polygonAnalyzer.IsClockwise;
        }
    }

    /// <summary>
    /// Gets a value that indicates whether the polygon is convex.
    /// </summary>
    public bool IsPolygonConvex
    {
        get
        {
            EnsureAnalyzer("IsPolygonConvex");
            return _polygonAnalyzer.IsPolygonConvex;
        }
    }

    /// <summary>
    /// Gets the polygon area.
    /// This is a signed value if the polygon is closed - because of that it can be used to determine whether the polygon is counter-clockwise (&lt; 0) or clockwise (&gt; 0).
    /// </summary>
    public double PolygonArea
    {
        get
        {
            EnsureAnalyzer("PolygonArea");
            return _polygonAnalyzer.PolygonArea;
        }
    }

    /// <summary>
    /// Returns the collection of points passed when initializing this Triangulator object
    /// </summary>
    /// <returns></returns>
    public IList<Point> GetPositions()
    {
        return _points;
    }

    /// <summary>
    /// Gets a value that indicates whether y-Axis is pointed up (positive direction up) or down.
    /// This is specified in constructor and depends on the target coordinate system where the points will be used.
    /// Default is true.
    /// </summary>
    public bool IsYAxisUp { get; private set; }

    /// <summary>
    /// Gets a value that indicates whether the polygon points are in reverse order then where the original polygon points defined.
    /// </summary>
    public bool IsPolygonPositionsOrderReversed { get; private set; }


    /// <summary>
    /// Initializes an instance of <see cref="Triangulator"/> class
    /// </summary>
    /// <param name="points">The points defining the polygon to triangulate</param>
    public Triangulator(IList<Point> points) : this(points, isYAxisUp: true) {}

    /// <summary>
    /// Initializes an instance of <see cref="Triangulator"/> class
    /// </summary>
    /// <param name="points">The points defining the polygon to triangulate</param>
    /// <param name="isYAxisUp">Sets a value that indicates whether y-Axis is pointed up (positive direction up) or down.
    /// this depends on the target coordinate system where the points will be used.
    /// Default is true.</param>
    public Triangulator(IList<Point> points, bool isYAxisUp)
    {
        _points = points;
        _polygonAnalyzer = new PolygonAnalyzer(points, isYAxisUp);

        _needsNewPolygonVerticesAnalysis = false;
        IsYAxisUp = isYAxisUp;
    }


    /// <summary>
    /// Initializes an instance of <see cref="Triangulator"/> class
    /// </summary>
    /// <param name="points">The points defining the polygon to triangulate</param>
    /// <param name="polygonIndices">definition of polygon to triangulate - the polygons vertices are specified as polygonIndices to the points array. All polygons must share the same positions array.</param>
    /// <param name="isYAxisUp">Sets a value that indicates whether y-Axis is pointed up (positive direction up) or down.
    /// this depends on the target coordinate system where the points will be used.
    /// Default is true.</param>
    public Triangulator(IList<Point> points, IList<int> polygonIndices, bool isYAxisUp = true)
    {
        _points = points;
        _polygonIndices = polygonIndices;
        _polygonAnalyzer = new PolygonAnalyzer(points, polygonIndices, isYAxisUp);

        _needsNewPolygonVerticesAnalysis = false;
        IsYAxisUp = isYAxisUp;
    }


    /// <summary>
    /// Initializes an instance of <see cref="Triangulator"/> class
    /// </summary>
    /// <param name="polygons">The points defining the polygons to triangulate</param>
    /// <param name="isYAxisUp">Sets a value that indicates whether y-Axis is pointed up (positive direction up) or down.
    /// this depends on the target coordinate system where the points will be used.
    /// Default is true.</param>
    public Triangulator(IList<Point>[] polygons, bool isYAxisUp = true)
    {
        IsYAxisUp = isYAxisUp;

        var polygonAnalyzers = new List<PolygonAnalyzer>(polygons.Length);

        var maxPolygonArea = double.MinValue;

        bool isMaxAreaPolygonClockwise = false;
        var clockwisePolygonsCount = 0;
        var ccwisePolygonsCount    = 0;

        for (int i = 0; i < polygons.Length; i++)
        {
            IList<Point>? polygon = polygons[i];
            if (polygon == null)
                continue;

            var polygonAnalyzer = new PolygonAnalyzer(polygon, optimizePositions: true, isYAxisUp);
            polygonAnalyzers.Add(polygonAnalyzer);

            var currentPolygonArea = Math.Abs(polygonAnalyzer.PolygonArea);
            if (currentPolygonArea > maxPolygonArea)
            {
                maxPolygonArea = currentPolygonArea;
                isMaxAreaPolygonClockwise = polygonAnalyzer.IsClockwise;
            }
            
            if (polygonAnalyzer.IsClockwise)
                clockwisePolygonsCount++;
            else
                ccwisePolygonsCount++;
        }

        // If isMaxAreaPolygonClockwise is true, the polygon indices are already wound correctly
        // If isMaxAreaPolygonClockwise is false, then we need to wind polygons indices clockwise
        if (!isMaxAreaPolygonClockwise)
        {
            // The polygon indices are defined counter-clockwise
            for (var i = 0; i < polygonAnalyzers.Count; i++)
                polygonAnalyzers[i] = polygonAnalyzers[i].CreateReversedPolygonAnalyzer();

            // Reverse the count so we can later detect clockwise polygons as external polygons
            clockwisePolygonsCount = ccwisePolygonsCount;

            IsPolygonPositionsOrderReversed = true;
        }


        int outerPolygonsCount = clockwisePolygonsCount;
        _renderPolygons = new List<PolygonGroup>(outerPolygonsCount);


        // Add external polygons
        for (var i = 0; i < polygonAnalyzers.Count; i++)
        {
            PolygonAnalyzer polygonAnalyzer = polygonAnalyzers[i];

            if (polygonAnalyzer.IsClockwise)
            {
                var polygonGroup = new PolygonGroup()
                {
                    bounds = polygonAnalyzer.BoundingBox,
                    outline = polygonAnalyzer,
                    holes = new List<PolygonAnalyzer>()
                };

                _renderPolygons.Add(polygonGroup);
            }
        }

        
        // Sort all counter-clockwise polygons into external polygons
        var containingPolygonIndices = new List<int>();

        for (int i = 0; i < polygonAnalyzers.Count; i++)
        {
            PolygonAnalyzer polygonAnalyzer = polygonAnalyzers[i];

            if (!polygonAnalyzer.IsClockwise) // If is counter-clockwise
            {
                Rect polygonRect = polygonAnalyzer.BoundingBox;

                for (var j = 0; j < _renderPolygons.Count; j++)
                {
                    if (polygonRect.IntersectsWith(_renderPolygons[j].bounds))
                        containingPolygonIndices.Add(j);
                }

                if (containingPolygonIndices.Count == 1)
                {
                    int outerPolygonIndex = containingPolygonIndices[0];
                    _renderPolygons[outerPolygonIndex].holes.Add(polygonAnalyzer);
                }
                else if (containingPolygonIndices.Count > 1)
                {
                    // This can happen when a polygon hole is located closed to the external polygon border
                    // With one test point we are not sure to detect which is the correct external polygon

                    PolygonAnalyzer? ccwisePolygonTestSegmentAnalyzer = polygonAnalyzer;
                    Point testPoint = ccwisePolygonTestSegmentAnalyzer.FirstVertex.Point;
                    var isPointInside = false;

                    foreach (int index in containingPolygonIndices)
                    {
                        isPointInside = _renderPolygons[index].outline.IsPointInsidePolygon(testPoint);

                        if (isPointInside)
                        {
                            _renderPolygons[index].holes.Add(polygonAnalyzer);
                            break;
                        }
                    }

                    if (!isPointInside)
                        containingPolygonIndices.Clear();
                }
                
                if (containingPolygonIndices.Count == 0)
                {
                    // We have a polygon (probably a hole) that is not contained within any external polygon
                    // Add it as external polygon - and add all possible polygon holes to it
                    PolygonAnalyzer reversedPolygonAnalyzer = polygonAnalyzer.CreateReversedPolygonAnalyzer();

                    var polygonGroup = new PolygonGroup()
                    {
                        bounds = reversedPolygonAnalyzer.BoundingBox,
                        outline = reversedPolygonAnalyzer,
                        holes = new List<PolygonAnalyzer>()
                    };

                    _renderPolygons.Add(polygonGroup);
                }

                containingPolygonIndices.Clear();
            }
        }
    }


    /// <summary>
    /// Triangulate method can be used to get indices for triangles.
    /// </summary>
    /// <param name="points">The points defining the polygon to triangulate</param>
    /// <returns>Returns array of indices of points to be used for defining triangles.</returns>
    public static List<int> Triangulate(IList<Point> points)
    {
        var triangulator = new Triangulator(points);
        return triangulator.CreateTriangleIndices();
    }


    /// <summary>
    /// Triangulate method can be used to get indices for triangles.
    /// </summary>
    /// <param name="polygons">The points defining the polygons to triangulate</param>
    public static void Triangulate(IList<Point>[] polygons, out PointCollection positions, out List<int> triangleIndices)
    {
        var triangulator = new Triangulator(polygons, isYAxisUp: true);
        triangulator.Triangulate(out positions, out triangleIndices);
    }


    /// <summary>
    /// Triangulate method can be used to get indices for triangles.
    /// </summary>
    public void Triangulate(out PointCollection positions, out List<int> triangleIndices)
    {
        if (_renderPolygons == null)
        {
            triangleIndices = CreateTriangleIndices();

            positions = new PointCollection(_points);
            return;
        }


        int i;
        var totalPositionsCount = 0;
        var totalTrianglesCount = 0;

        for (i = 0; i < _renderPolygons.Count; i++)
        {
            var currentPositionsCount = _renderPolygons[i].outline.PointsCount;
            if (_renderPolygons[i].holes != null)
            {
                for (int j = 0; j < _renderPolygons[i].holes.Count; j++)
                {
                    var cwPolygonAnalyzer = _renderPolygons[i].holes[j];
                    if (cwPolygonAnalyzer != null)
                        currentPositionsCount += cwPolygonAnalyzer.PointsCount + 2; // + 2 are duplicated points
                }
            }

            totalPositionsCount += currentPositionsCount;
            totalTrianglesCount += currentPositionsCount - 2;
        }

        positions       = new PointCollection(totalPositionsCount);
        triangleIndices = new List<int>(totalTrianglesCount * 3);

        var unprocessedPolygonAnalyzers = new List<PolygonAnalyzer>();

        double rectTopMinusBootomForYTransform;

        if (IsYAxisUp)
        {
            rectTopMinusBootomForYTransform = 0;
        }
        else
        {
            // Combine all outer rectangles into one and use top and bottom to get Y transformation
            var minTop = _renderPolygons[0].outline.BoundingBox.Top;
            var maxBottom = _renderPolygons[0].outline.BoundingBox.Bottom;

            for (int j = 1; j < _renderPolygons.Count; j++)
            {
                minTop = Math.Min(minTop, _renderPolygons[j].outline.BoundingBox.Top);
                maxBottom = Math.Max(maxBottom, _renderPolygons[j].outline.BoundingBox.Bottom);
            }

            rectTopMinusBootomForYTransform = minTop + maxBottom;
        }


        for (i = 0; i < _renderPolygons.Count; i++)
        {
            PolygonAnalyzer polygon = _renderPolygons[i].outline;

            if (_renderPolygons[i].holes.Count > 0)
            {
                AddHolesToAnalyzer(polygon, _renderPolygons[i].holes, unprocessedPolygonAnalyzers);
                polygon.Analyze();
            }

            int positionIndicesOffset = positions.Count;


            if (polygon.IsPolygonConvex)
                AddTriangles(polygon.FirstVertex, polygon, triangleIndices, positionIndicesOffset, polygon.IsClockwise);
            else
                AddTriangles(polygon, triangleIndices, positionIndicesOffset, polygon.IsClockwise);


            IList<Point> originalPoints = polygon.OriginalPoints;

            if (IsYAxisUp)
            {
                foreach (Point point in originalPoints)
                    positions.Add(point);
            }
            else
            {
                foreach (Point point in originalPoints)
                    positions.Add(new Point(point.X, rectTopMinusBootomForYTransform - point.Y));
            }

            if (unprocessedPolygonAnalyzers.Count > 0)
            {
                foreach (PolygonAnalyzer unprocessedPolygonAnalyzer in unprocessedPolygonAnalyzers)
                {
                    var polygonGroup = new PolygonGroup()
                    {
                        bounds = unprocessedPolygonAnalyzer.BoundingBox,
                        outline = unprocessedPolygonAnalyzer,
                        holes = new List<PolygonAnalyzer>()
                    };

                    // Add the new polygon to the list of pending polygons
                    _renderPolygons.Add(polygonGroup);
                }

                unprocessedPolygonAnalyzers.Clear();
            }
        }
    }


    /// <summary>
    /// This method can be used to add a hole to the polygon (exclude a part of polygon that is inside another enclosed polygon).
    /// </summary>
    /// <param name="points">hole points</param>
    /// <exception cref="InvalidOperationException">The exception is throw if this Triangulator object was initialized with the polygon indices</exception>
    public bool AddHole(PointCollection points)
    {
        if (_polygonIndices != null)
            throw new InvalidOperationException("The AddHole method cannot be called if Triangulator object was initialized with the polygon indices (points is null)");

        EnsureNewPolygonVerticesAnalysis();


        var polygonAnalyzer = new PolygonAnalyzer(points, isYAxisUp: IsYAxisUp);
        var isHoleSameOrderAsPolygon = polygonAnalyzer.IsClockwise == _polygonAnalyzer.IsClockwise;

        if (isHoleSameOrderAsPolygon) // If the hole points are in the same direction as the original polygon
        {
            // We need to reverse the hole coordindates to create a hole
            polygonAnalyzer = new PolygonAnalyzer(PointGeometry.CopyReversed(points), isYAxisUp: IsYAxisUp);
        }

        if (_renderPolygons == null)
        {
            // Add the original polygon
            _renderPolygons = new List<PolygonGroup>();

            var polygonGroup = new PolygonGroup()
            {
                bounds = _polygonAnalyzer.BoundingBox,
                outline = _polygonAnalyzer,
                holes = new List<PolygonAnalyzer>()
            };

            _renderPolygons.Add(polygonGroup);
        }

        // Add the polygon hole
        _renderPolygons[0].holes.Add(polygonAnalyzer);

        return !isHoleSameOrderAsPolygon;
    }


    /// <summary>
    /// This method can be used to create an list of indices that represent the triangles that cover this polygon.
    /// </summary>
    /// <returns>List of indices of points that define the triangles.</returns>
    /// <exception cref="InvalidOperationException">The exception is throw if this Triangulator object was initialized with multiple polygons (the polygons parameter was specified in constructor or the AddHole method was used).</exception>
    public List<int> CreateTriangleIndices()
    {
        if (_renderPolygons != null && _renderPolygons.Count > 0)
            throw new InvalidOperationException("The CreateTriangleIndices cannot be called if Triangulator object was initialized with polygons parameter or if the AddHole method was used. Use the Triangulate method instead.");


        EnsureNewPolygonVerticesAnalysis();

        var triangleIndices = new List<int>((_polygonAnalyzer.PointsCount - 2) * 3);

        if (_polygonAnalyzer.IsPolygonConvex)
            AddTriangles(_polygonAnalyzer.FirstVertex, _polygonAnalyzer, triangleIndices, 0, clockwise: !IsYAxisUp);
        else
            AddTriangles(_polygonAnalyzer, triangleIndices, 0, clockwise: !IsYAxisUp);


        _needsNewPolygonVerticesAnalysis = true;   // this will be used to re-analyze the original polygon when CreateTriangleIndices or Triangulate is called again

        return triangleIndices;
    }

    #region AddHolesToAnalyzer
    private void AddHolesToAnalyzer(PolygonAnalyzer clockwisePolygonAnalyzer, List<PolygonAnalyzer> counterClockwisePolygonAnalyzers, List<PolygonAnalyzer>? addedToPolygonPolygonAnalyzers)
    {
        var polygonPolygonAnalyzers = new List<PolygonAnalyzer>(counterClockwisePolygonAnalyzers.Count + 1);

        polygonPolygonAnalyzers.Add(clockwisePolygonAnalyzer);
        polygonPolygonAnalyzers.AddRange(counterClockwisePolygonAnalyzers);

        for (var i = 0; i < counterClockwisePolygonAnalyzers.Count; i++)
        {
            var ccPolygonAnalyzer = counterClockwisePolygonAnalyzers[i];

            if (ccPolygonAnalyzer == null)
                return;

            int polygonIndex = i + 1; // index of the hole in polygonPolygonAnalyzers

            PolygonVertex? firstVertex = GetMostRightVertex(ccPolygonAnalyzer);

            PolygonVertex? connectedVertex;

            if (!CanConnectTo(firstVertex, polygonPolygonAnalyzers, polygonIndex, out int indexOfPolygonToAdd, out PolygonVertex? firstVertexToAdd, out Point intersectionPoint, out bool isIntersectionPointSameAsFirstVertexToAdd))
            {
                if (addedToPolygonPolygonAnalyzers != null)
                    addedToPolygonPolygonAnalyzers.Add(counterClockwisePolygonAnalyzers[i]);
            }
            else
            {
                if (isIntersectionPointSameAsFirstVertexToAdd)
                {
                    connectedVertex = firstVertexToAdd;
                }
                else
                {
                    var checkPolygonVertices = new List<Tuple<int, PolygonVertex>>();

                    var pp0 = firstVertex.Point;
                    var pp1 = firstVertexToAdd.Point;
                    var pm  = intersectionPoint;

                    for (var pi = 0; pi < polygonPolygonAnalyzers.Count; pi++)
                    {
                        PolygonAnalyzer? pa = polygonPolygonAnalyzers[pi];

                        if (pa == null)
                            continue;

                        foreach (PolygonVertex pv in pa.GetEnumerator())
                        {
                            Point p0 = pv.Point;

                            if (MathUtils.IsSame(p0, pp0))
                                continue;

                            if (MathUtils.IsSame(p0, pp1))
                                continue;

                            if (PointGeometry.IsPointInTriangle(ref p0, ref pp0, ref pp1, ref pm))
                                checkPolygonVertices.Add(new Tuple<int, PolygonVertex>(pi, pv));
                        }
                    }

                    // If we did not find connected vertex, use the firstVertexToAdd
                    if (checkPolygonVertices.Count == 0)
                    {
                        connectedVertex = firstVertexToAdd;
                    }
                    else
                    {
                        // Find the vertex that is nearset to firstVertex
                        double nearestDistance = double.MaxValue;
                        var nearestPolygonVertextIndex = -1;

                        for (var j = 0; j < checkPolygonVertices.Count; j++)
                        {
                            double distance = (checkPolygonVertices[j].Item2.Point - pp0).LengthSquared;

                            if (distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                nearestPolygonVertextIndex = j;
                            }
                        }

                        connectedVertex = checkPolygonVertices[nearestPolygonVertextIndex].Item2;
                        indexOfPolygonToAdd = checkPolygonVertices[nearestPolygonVertextIndex].Item1;
                    }
                }


                polygonPolygonAnalyzers[indexOfPolygonToAdd].AddBridge(connectedVertex, firstVertex);
            }

            // We need to reset both analyzses
            counterClockwisePolygonAnalyzers[i] = null;
            polygonPolygonAnalyzers[polygonIndex] = null;
        }
    }

    private bool CanConnectTo(PolygonVertex firstVertex, List<PolygonAnalyzer> polygonPolygonAnalyzers, int polygonToExclude, out int indexOfPolygonToAdd, out PolygonVertex? firstVertexToAdd, out Point intersectionPoint, out bool isIntersectionPointSameAsFirstVertexToAdd)
    {
        Point startPoint = firstVertex.Point;

        double startPointX = startPoint.X;
        double startPointY = startPoint.Y;

        double nearestEdgePointX = double.MaxValue;

        firstVertexToAdd= null;
        indexOfPolygonToAdd = -1;
        intersectionPoint = startPoint;
        isIntersectionPointSameAsFirstVertexToAdd = false;


        // We search for the nearest edge to the right of the startPoint
        // The edge we are looking for does not need to contain startPoint.Y because of that we test for:
        // ab.Y <= p.Y <= bc.Y  or bc.Y <= p.Y <= ab.Y
        for (var i = 0; i < polygonPolygonAnalyzers.Count; i++)
        {
            if (i == polygonToExclude)
                continue;


            PolygonAnalyzer polygonAnalyzer = polygonPolygonAnalyzers[i];

            if (polygonAnalyzer == null)
                continue;


            foreach (PolygonVertex vertex in polygonAnalyzer.GetEnumerator())
            {
                Point ab = vertex.Point;
                Point bc = vertex.Next.Point;

                // If both points are to the left of start point, then continue
                if (startPointX > ab.X && startPointX > bc.X)
                    continue;

                
                double minY = Math.Min(ab.Y, bc.Y);
                double maxY = Math.Max(ab.Y, bc.Y);

                // If segment is below or above startPoint, or is horizontal (its end points are found on the adjacent segments), then continue
                if (startPointY < minY || startPointY > maxY || minY == maxY)
                    continue;

                
                // Find intersection of the horizontal line with the current edge
                // 1) Get the range from 0 to 1 that defines how the startPoint.Y lies between ab and c points
                double deltaHorY = bc.Y - ab.Y;
                double t = (startPointY - ab.Y) / deltaHorY;  // this is 0 for ab point and 1 for bc point

                double intersectionPointX = ab.X + t * (bc.X - ab.X);

                // Find the closest intersection to the right from the start point
                var deltaX = intersectionPointX - startPointX;

                if (deltaX < 0 || deltaX >= nearestEdgePointX)
                    continue;

                // We found new intersection that is nearer than the previous
                nearestEdgePointX   = deltaX;

                indexOfPolygonToAdd = i;

                isIntersectionPointSameAsFirstVertexToAdd = false;

                if (MathUtils.IsZero(t))
                {
                    firstVertexToAdd = vertex;
                    isIntersectionPointSameAsFirstVertexToAdd = true;
                }
                else if (MathUtils.IsOne(t))
                {
                    firstVertexToAdd = vertex.Next;
                    isIntersectionPointSameAsFirstVertexToAdd = true;
                }
                else
                {
                    // t is never 1 here
                    firstVertexToAdd = bc.X > ab.X ? vertex.Next : vertex; // we want to get the nearest vertex
                    isIntersectionPointSameAsFirstVertexToAdd = false;
                }

                intersectionPoint = new Point(intersectionPointX, startPointY);
            }
        }

        // If nearestEdgePointX is still double.MaxValue, then we did no find intersection
        return nearestEdgePointX < double.MaxValue;
    }

    private PolygonVertex? GetMostRightVertex(PolygonAnalyzer polygonAnalyzer)
    {
        var rightMostPoint = double.MinValue;
        PolygonVertex? rightMostVertex = null;

        foreach (PolygonVertex vertex in polygonAnalyzer.GetEnumerator())
        {
            if (vertex.Point.X > rightMostPoint)
            {
                rightMostPoint  = vertex.Point.X;
                rightMostVertex = vertex;
            }
        }

        if (rightMostVertex == null)
            rightMostVertex = polygonAnalyzer.FirstVertex;

        return rightMostVertex;
    }
    #endregion
    
    #region Helper methods

    private void EnsureAnalyzer(string propertyName)
    {
        if (_polygonAnalyzer == null)
            throw new InvalidOperationException(propertyName + " infromation is not available on uninitialized TriangulationAnalyzer object.");
    }


    private void EnsureNewPolygonVerticesAnalysis()
    {
        if (_needsNewPolygonVerticesAnalysis)
        {
            if (_polygonIndices != null)
                _polygonAnalyzer = new PolygonAnalyzer(_points, _polygonIndices, IsYAxisUp);
            else
                _polygonAnalyzer = new PolygonAnalyzer(_points, IsYAxisUp);

            _needsNewPolygonVerticesAnalysis = false;
        }
    }
    #endregion


    private static void AddTriangles(PolygonAnalyzer analyzer, List<int> triangleIndices, int positionIndicesOffset, bool clockwise)
    {
        // Continue to find the convex vertices until analyzer.PointsCount == 3 (the current triangle) 

        PolygonVertex triangleStartPolygonVertex = analyzer.FirstVertex;

        while (analyzer.PointsCount > 3 && !analyzer.IsPolygonConvex)
        {
            var convexPolygonVertex = analyzer.DequeueEar();
            if (convexPolygonVertex == null)
            {
                // re-analyze the vertices
                analyzer.OptimizeVertices();
                analyzer.Analyze();

                convexPolygonVertex = analyzer.DequeueEar();

                if (convexPolygonVertex == null)
                {
                    // we try creating triangles with remaining analayzer (may not contain all vertices)
                    triangleStartPolygonVertex = analyzer.FirstVertex;
                    break;
                }
            }

            int p0 = convexPolygonVertex.Previous.OriginalPointIndex + positionIndicesOffset;
            int p1 = convexPolygonVertex.OriginalPointIndex + positionIndicesOffset;
            int p2 = convexPolygonVertex.Next.OriginalPointIndex + positionIndicesOffset;

            if (clockwise)
            {
                (p1, p2) = (p2, p1);
            }

            triangleIndices.Add(p0);
            triangleIndices.Add(p1); 
            triangleIndices.Add(p2); 

            triangleStartPolygonVertex = convexPolygonVertex.Previous;
            analyzer.RemoveVertex(convexPolygonVertex);
        }

        AddTriangles(triangleStartPolygonVertex, analyzer, triangleIndices, positionIndicesOffset, clockwise);
    }

    private static void AddTriangles(PolygonVertex firstVertex, PolygonAnalyzer analyzer, List<int> triangleIndices, int positionIndicesOffset, bool clockwise)
    {
        var index0 = firstVertex.OriginalPointIndex;
        firstVertex = firstVertex.Next;

        if (clockwise)
        {
            for (var i = 0; i < analyzer.PointsCount - 2; i++)
            {
                triangleIndices.Add(index0 + positionIndicesOffset);
                triangleIndices.Add(firstVertex.Next.OriginalPointIndex + positionIndicesOffset);
                triangleIndices.Add(firstVertex.OriginalPointIndex + positionIndicesOffset);

                firstVertex = firstVertex.Next;
            }
        }
        else
        {
            for (var i = 0; i < analyzer.PointsCount - 2; i++)
            {
                triangleIndices.Add(index0                                 + positionIndicesOffset);
                triangleIndices.Add(firstVertex.OriginalPointIndex         + positionIndicesOffset);
                triangleIndices.Add(firstVertex.Next.OriginalPointIndex    + positionIndicesOffset);

                firstVertex = firstVertex.Next;
            }
        }
    }

    #region Project3DPositionTo2D
    public static List<Point> Project3DPositionTo2D(IList<Point3D> positions)
    {
        if (positions == null || positions.Count < 3)
            throw new ArgumentException("positions cannot be null or has less then 3 items");

        Point3D p0 = positions[0];
        Point3D p1 = positions[1];
        Point3D p2 = positions[2];

        var xAxis = p0 - p1;
        var zAxis = p2 - p1;

        var planeNormal = Vector3D.CrossProduct(xAxis, zAxis);
        planeNormal = new Vector3D(Math.Abs(planeNormal.X), Math.Abs(planeNormal.Y), Math.Abs(planeNormal.Z)); // the plane is chosen by the largest absolute component of the normal


        int positionsCount = positions.Count;
        var optimalyRotatedPositions = new List<Point>(positionsCount);

        // Simple optimization - use only Y and Z if the plane normal is pointing in X axis direction
        if (planeNormal.X > planeNormal.Y && planeNormal.X > planeNormal.Z)
        {
            for (var i = 0; i < positionsCount; i++)
                optimalyRotatedPositions.Add(new Point(positions[i].Y, positions[i].Z));
        }
        // use only X and Z if the plane normal is pointing in Y direction
        else if (planeNormal.Y > planeNormal.Z)
        {
            for (var i = 0; i < positionsCount; i++)
                optimalyRotatedPositions.Add(new Point(positions[i].X, positions[i].Z));
        }
        // use only X and Y
        else
        {
            for (var i = 0; i < positionsCount; i++)
                optimalyRotatedPositions.Add(new Point(positions[i].X, positions[i].Y));
        }

        return optimalyRotatedPositions;
    }

    public static List<Point> Project3DPositionTo2D(IList<Point3D> positions, IList<int> polygonIndices)
    {
        if (positions == null || positions.Count < 3)
            throw new ArgumentException("positions cannot be null or has less then 3 items");

        if (polygonIndices == null || polygonIndices.Count < 3)
            throw new ArgumentException("polygonIndices cannot be null or has less then 3 items");


        Point3D pos0 = positions[polygonIndices[0]];
        Point3D pos1 = positions[polygonIndices[1]];
        Point3D pos2 = positions[polygonIndices[2]];

        var xAxis = pos0 - pos1;
        var zAxis = pos2 - pos1;

        var planeNormal = Vector3D.CrossProduct(xAxis, zAxis);
        planeNormal = new Vector3D(Math.Abs(planeNormal.X), Math.Abs(planeNormal.Y), Math.Abs(planeNormal.Z)); // the plane is chosen by the largest absolute component of the normal


        int indicesCount = polygonIndices.Count;
        var optimalyRotatedPositions = new List<Point>(indicesCount);

        // Simple optimization - use only Y and Z if the plane normal is pointing in X axis direction
        if (planeNormal.X > planeNormal.Y && planeNormal.X > planeNormal.Z)
        {
            for (var i = 0; i < indicesCount; i++)
            {
                Point3D p = positions[polygonIndices[i]];
                optimalyRotatedPositions.Add(new Point(p.Y, p.Z));
            }
        }
        // use only X and Z if the plane normal is pointing in Y direction
        else if (planeNormal.Y > planeNormal.Z)
        {
            for (var i = 0; i < indicesCount; i++)
            {
                Point3D p = positions[polygonIndices[i]];
                optimalyRotatedPositions.Add(new Point(p.X, p.Z));
            }
        }
        // use only X and Y
        else
        {
            for (var i = 0; i < indicesCount; i++)
            {
                Point3D p = positions[polygonIndices[i]];
                optimalyRotatedPositions.Add(new Point(p.X, p.Y));
            }
        }

        return optimalyRotatedPositions;
    }
    #endregion

    #region PolygonGroup struct
    private struct PolygonGroup
    {
        public Rect             bounds;
        public PolygonAnalyzer? outline;
        public List<PolygonAnalyzer> holes;
    }
    #endregion
}
