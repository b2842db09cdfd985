/*
 * Builds a triangle mesh that draws one or more 3D polylines as strips of constant screen width,
 * with optional end caps. Each polyline is projected with ProjectionMatrix, offset sideways in 2D
 * screen space with miter or bevel joins, and the offset corners are mapped back to 3D through
 * ReverseProjectionMatrix at the original Z and W. UpdateGeometry drives the work: it picks the
 * scaled cap shapes, prepares the polylines once, sizes and fills meshPositions and
 * meshTriangleIndices, then writes them into the MeshGeometry3D, reusing its collections when
 * counts match. Two-point polylines go to CappedLineMesh; longer ones pass through AddLineCaps,
 * AddPolyline and AddSegment, which share the screen arrays and mesh lists as scratch state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Utilities;

internal class ArrowLineMesh : LineMeshBase
{
    public const double ScaleFactor = 2.0;

    /// <summary>
    /// Set by UpdateGeometry before any segment is built; AddSegment uses it as the screen-space
    /// offset from the centre line.
    /// </summary>
    private double halfLineThickness;
    /// <summary>
    /// Each scratch array has one padding entry at each end: index 0 holds a virtual point before
    /// the first real point, and index count+1 one after the last. The arrays grow only when too
    /// small and are reused across polylines.
    /// </summary>
    private Point4D[]? projectedPositions;
    private Point[]? screenPositions;
    private Vector[]? screenDirections;
    /// <summary>
    /// Collects the vertices of every polyline in one update; triangle indices refer to positions
    /// in this list.
    /// </summary>
    private List<Point3D>? meshPositions;
    private List<int>? meshTriangleIndices;
    /// <summary>
    /// Null for a flat cap; when both caps are equal the end field holds the same scaled instance
    /// as the start field.
    /// </summary>
    private CapGeometry? startCapShape;
    private CapGeometry? endCapShape;

    /// <summary>
    /// Raw input, read once by PreparePolylines and then set to null; PreparedPolylines holds the
    /// filtered and closed lists used for building.
    /// </summary>
    protected List<List<Point3D>>? SourcePolylines;
    protected List<List<Point3D>>? PreparedPolylines;

    /// <summary>
    /// When true, every polyline is closed by appending its first point, and caps are never drawn.
    /// </summary>
    protected bool IsClosed;

    /// <summary>
    /// Only read in AddLineCap, where a value above 1 lets a cap that is longer than its segment
    /// absorb further segments.
    /// </summary>
    public int ArrowsPerLine = 1;
    /// <summary>
    /// Multiple of the half thickness; a miter longer than this is replaced by a bevel at a
    /// segment's start or a plain perpendicular at its end.
    /// </summary>
    public double MiterLimit = 2.0;

    /// <summary>
    /// Leaves SourcePolylines null, so updates build no triangles until polyline data is assigned
    /// to SourcePolylines or PreparedPolylines.
    /// </summary>
    public ArrowLineMesh(double lineThickness, bool isClosed, LineCap startCap, LineCap endCap, Visual3D targetVisual, Viewport3D targetViewport)
        : this((List<List<Point3D>>?)null, lineThickness, isClosed, startCap, endCap, targetVisual, targetViewport)
    {
    }

    public ArrowLineMesh(Point3DCollection? positions, double lineThickness, bool isClosed, LineCap startCap, LineCap endCap, Visual3D targetVisual, Viewport3D targetViewport)
        : this((List<List<Point3D>>?)null, lineThickness, isClosed, startCap, endCap, targetVisual, targetViewport)
    {
        // A null collection yields an empty list, which PreparePolylines treats the same as no
        // input.
        SourcePolylines = new List<List<Point3D>>();

        if (positions != null)
            SourcePolylines.Add(new List<Point3D>(positions));
    }

    /// <summary>
    /// Each Point3DCollection is copied into its own list, so later edits to the collections do not
    /// reach the mesh.
    /// </summary>
    public ArrowLineMesh(List<Point3DCollection> polylines, double lineThickness, bool isClosed, LineCap startCap, LineCap endCap, Visual3D targetVisual, Viewport3D targetViewport)
        : this((List<List<Point3D>>?)null, lineThickness, isClosed, startCap, endCap, targetVisual, targetViewport)
    {
        var sourcePolylines = new List<List<Point3D>>(polylines.Count);

        foreach (var pointList in polylines)
        {
            sourcePolylines.Add(new List<Point3D>(pointList));
        }

        SourcePolylines = sourcePolylines;
    }

    /// <summary>
    /// Stores the list reference as given; its points are first read by PreparePolylines during the
    /// first UpdateGeometry.
    /// </summary>
    public ArrowLineMesh(List<List<Point3D>>? polylines, double lineThickness, bool isClosed, LineCap startCap, LineCap endCap, Visual3D targetVisual, Viewport3D targetViewport)
        : base(lineThickness, targetVisual, targetViewport)
    {
        SourcePolylines = polylines;
        StartCap = startCap;
        EndCap = endCap;
        IsClosed = isClosed;
    }

    /// <summary>
    /// Drops the scratch arrays and mesh lists so the next update reallocates them;
    /// PreparedPolylines and the cap shapes are kept.
    /// </summary>
    public override void OnGeometryChanged()
    {
        projectedPositions = null;
        screenPositions = null;
        screenDirections = null;
        meshPositions = null;
        meshTriangleIndices = null;
    }

    /// <summary>
    /// Runs at most once: it returns when prepared data already exists, and it nulls
    /// SourcePolylines at the end. Polylines with fewer than two points are dropped.
    /// </summary>
    private void PreparePolylines()
    {
        if (PreparedPolylines != null || SourcePolylines == null || SourcePolylines.Count == 0)
            return;

        PreparedPolylines = new List<List<Point3D>>(SourcePolylines.Count);
        foreach (var list in SourcePolylines)
        {
            if (list.Count >= 2)
            {
                var smoothPoints = DuplicatePointFilter.RemoveConsecutiveDuplicates(list, out var isSmooth);

                // For a closed line the first point is appended, so points A, B, C become A, B, C,
                // A and the last segment returns to the start; a list whose ends already match is
                // left as is.
                if (IsClosed && smoothPoints[0] != smoothPoints[smoothPoints.Count - 1])
                {
                    // When isSmooth is false, closing starts from a fresh copy of the original
                    // points rather than the filtered list.
                    if (!isSmooth)
                        smoothPoints = new List<Point3D>(list);

                    smoothPoints.Add(smoothPoints[0]);
                }

                PreparedPolylines.Add(smoothPoints);
            }
        }

        SourcePolylines = null;
    }

    /// <summary>
    /// Returns true only when a new MeshGeometry3D was created and assigned to Geometry; it returns
    /// false when the existing geometry was reused or when the projection is unusable.
    /// </summary>
    internal override bool UpdateGeometry()
    {
        // An identity, zero or NaN projection cannot map points to the screen, so the method
        // leaves the geometry untouched.
        if (ProjectionMatrix.IsIdentity || ProjectionMatrix == Constants.ZeroMatrix || Constants.HasNaNValues(ProjectionMatrix))
            return false;

        if (StartCap == LineCap.Flat)
            startCapShape = null;
        else
        {
            // The cap enum value minus one selects the predefined template, which is then scaled
            // by LineThickness.
            var startCapTemplate = CapGeometry.PredefinedCaps[(int)StartCap - 1];
            startCapShape = CapGeometry.WithScale(startCapTemplate, LineThickness);
        }

        if (EndCap == LineCap.Flat)
            endCapShape = null;
        else if (EndCap == StartCap)
            endCapShape = startCapShape;
        else
        {
            var endCapTemplate = CapGeometry.PredefinedCaps[(int)EndCap - 1];
            endCapShape = CapGeometry.WithScale(endCapTemplate, LineThickness);
        }

        // Stays true when LineThickness is zero or negative, because no mesh is built in that
        // case.
        NeedsRebuild = true;

        var positionsCount = 0;
        var indicesCount = 0;

        // With a non-positive thickness nothing is rebuilt, but any mesh lists left from an
        // earlier update are still written below.
        if (LineThickness > 0.0)
        {
            halfLineThickness = LineThickness * 0.5;

            if (PreparedPolylines == null || PreparedPolylines.Count == 0)
                PreparePolylines();

            if (PreparedPolylines != null)
            {
                // Gives capacity hints that act as upper bounds. For example, a 4-point open
                // polyline has 3 segments, giving 21 positions and 27 indices, plus the cap
                // outline and triangle counts.
                foreach (var polyline in PreparedPolylines)
                    CountRequiredSizes(polyline, ref positionsCount, ref indicesCount);

                // Clearing rather than reallocating keeps the list capacity from earlier updates.
                if (meshPositions == null)
                    meshPositions = new List<Point3D>(positionsCount);
                else
                    meshPositions.Clear();

                if (meshTriangleIndices == null)
                    meshTriangleIndices = new List<int>(indicesCount);
                else
                    meshTriangleIndices.Clear();

                foreach (var polyline in PreparedPolylines)
                {
                    if (polyline.Count >= 2)
                    {
                        // Exactly two points are handed to CappedLineMesh, which has its own
                        // handling for a single segment.
                        if (polyline.Count == 2)
                            AddTwoPointLine(polyline, meshPositions, meshTriangleIndices);
                        else
                            AddPolyline(polyline);
                    }
                }
            }

            NeedsRebuild = false;
        }

        var localGeometry3D = Geometry;
        bool created;

        // A frozen geometry cannot be edited, so a new mesh replaces it.
        if (localGeometry3D is null || localGeometry3D.IsFrozen)
        {
            localGeometry3D = new MeshGeometry3D();
            Geometry = localGeometry3D;
            created = true;
        }
        else created = false;

        if (meshPositions != null)
        {
            var count = meshPositions.Count;
            var positions = localGeometry3D.Positions;
            bool pass = false;

            // When the count is unchanged, the new points are copied straight into the
            // collection's backing array. The indexer write of element 0 then goes through the
            // collection's own setter, which the raw array copy bypasses.
            if (positions.Count == count && count > 0)
            {
                var positionsArray = CollectionArrayReader.GetInternalArray<Point3D>(positions);
                if (positionsArray != null && positionsArray.Length >= count)
                {
                    meshPositions.CopyTo(positionsArray, 0);
                    positions[0] = meshPositions[0];
                    pass = true;
                }
            }

            // Otherwise the collection is replaced, which also handles a count change or an
            // unreadable backing array.
            if (!pass)
                localGeometry3D.Positions = new Point3DCollection(meshPositions);
        }

        if (meshTriangleIndices != null)
        {
            var list = meshTriangleIndices;
            var count = meshTriangleIndices.Count;
            var pass = false;

            var indices = localGeometry3D.TriangleIndices;

            // Indices are compared element by element and copied only when they differ, so an
            // unchanged topology causes no write at all.
            if (indices.Count == count)
            {
                var indicesArray = CollectionArrayReader.GetInternalArray<int>(indices);
                if (indicesArray != null && indicesArray.Length >= count)
                {
                    var isSame = true;
                    for (var i = 0; i < count; i++)
                    {
                        if (indicesArray[i] != list[i])
                        {
                            isSame = false;
                            break;
                        }
                    }

                    if (!isSame)
                    {
                        meshTriangleIndices.CopyTo(indicesArray, 0);
                        indices[0] = meshTriangleIndices[0];
                    }

                    pass = true;
                }
            }

            if (!pass)
                localGeometry3D.TriangleIndices = new Int32Collection(meshTriangleIndices);
        }

        // Clears the base class's HasLineData after every pass, whether or not a mesh was built.
        HasLineData = false;
        return created;
    }

    /// <summary>
    /// Counts polylines with three or more points only. A line counts as closed when IsClosed is
    /// set or its first and last points are equal; caps are counted only for open lines.
    /// </summary>
    private void CountRequiredSizes(List<Point3D> polyline, ref int positionsCount, ref int indicesCount)
    {
        if (polyline == null || polyline.Count < 3)
            return;

        var count = polyline.Count;

        var isClosedLine = IsClosed || polyline[0] == polyline[polyline.Count - 1];
        // Seven positions and nine indices per segment cover the four quad corners with six
        // indices, plus a possible three-vertex bevel triangle.
        positionsCount += (count - 1) * 7;
        indicesCount += (count - 1) * 9;

        if (!isClosedLine)
        {
            if (startCapShape != null)
            {
                positionsCount += startCapShape.Outline.Length;
                indicesCount += startCapShape.Triangles.Length;
            }

            if (endCapShape != null)
            {
                positionsCount += endCapShape.Outline.Length;
                indicesCount += endCapShape.Triangles.Length;
            }
        }
    }

    /// <summary>
    /// Builds a temporary CappedLineMesh with the same matrices, then appends its vertices and
    /// shifts its indices by the existing vertex count. If 20 positions are already present, its
    /// index 0 becomes 20.
    /// </summary>
    private void AddTwoPointLine(List<Point3D> polyline, List<Point3D> positions, List<int> triangleIndices)
    {
        var lineSegment3DVisual = new CappedLineMesh(polyline, LineThickness, StartCap, EndCap, TargetVisual, TargetViewport)
        {
            ProjectionMatrix = ProjectionMatrix,
            ReverseProjectionMatrix = ReverseProjectionMatrix
        };

        lineSegment3DVisual.UpdateGeometry();
        var geometry = lineSegment3DVisual.Geometry;
        var count = positions.Count;

        foreach (var position in geometry.Positions)
            positions.Add(position);

        foreach (var index in geometry.TriangleIndices)
            triangleIndices.Add(index + count);
    }

    /// <summary>
    /// Caps are added first, on a copy, so the prepared list keeps its points while the strip's
    /// endpoints move to where the caps end.
    /// </summary>
    private void AddPolyline(List<Point3D> polyline)
    {
        if (polyline == null || polyline.Count < 3)
            return;

        bool isClosedLine = IsClosed || polyline[0] == polyline[polyline.Count - 1];

        if (!isClosedLine)
            if (StartCap != LineCap.Flat || EndCap != LineCap.Flat)
                polyline = AddLineCaps(polyline, meshPositions, meshTriangleIndices, true);

        var count = polyline.Count;
        // Cap handling can remove points, so the count is checked again.
        if (count < 2)
            return;

        var arraySize = count + 2;
        if (projectedPositions == null || projectedPositions.Length < arraySize)
            projectedPositions = new Point4D[arraySize];

        if (screenPositions == null || screenPositions.Length < arraySize)
            screenPositions = new Point[arraySize];

        if (screenDirections == null || screenDirections.Length < arraySize)
            screenDirections = new Vector[arraySize];

        Point3D p1, p2;

        // For a closed line the padding points are the second-to-last and second points, so the
        // joint at the shared first and last point is mitered like any inner corner.
        if (isClosedLine)
        {
            p1 = polyline[count - 2];
            p2 = polyline[1];
        }
        else
        {
            // For an open line the first segment is mirrored backward, so P0=(0,0,0) and
            // P1=(1,0,0) give (-1,0,0). The end joints then have straight continuations and square
            // ends.
            p1 = new Point3D(2.0 * polyline[0].X - polyline[1].X, 2.0 * polyline[0].Y - polyline[1].Y, 2.0 * polyline[0].Z - polyline[1].Z);
            p2 = new Point3D(2.0 * polyline[count - 1].X - polyline[count - 2].X, 2.0 * polyline[count - 1].Y - polyline[count - 2].Y, 2.0 * polyline[count - 1].Z - polyline[count - 2].Z);
        }

        // Dividing X and Y by W gives screen coordinates; the full Point4D is kept so AddSegment
        // can restore Z and W when projecting back.
        Point4D point4D = (Point4D)p1 * ProjectionMatrix;
        projectedPositions[0] = point4D;
        var point = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
        screenPositions[0] = point;

        for (var i = 0; i < count; i++)
        {
            point4D = (Point4D)polyline[i] * ProjectionMatrix;
            projectedPositions[i + 1] = point4D;

            var point2 = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);
            screenPositions[i + 1] = point2;

            // Entry i+1 holds the unit direction arriving at point i from the previous screen
            // point; entry 1 comes from the leading padding point.
            var vector = point2 - point;
            vector.Normalize();
            screenDirections[i + 1] = vector;
            point = point2;
        }

        // Entry 0 repeats the direction of entry 1, because no point lies before the padding
        // point.
        var vector2 = screenPositions[1] - screenPositions[0];
        vector2.Normalize();
        screenDirections[0] = vector2;

        point4D = (Point4D)p2 * ProjectionMatrix;
        projectedPositions[arraySize - 1] = point4D;
        screenPositions[arraySize - 1] = new Point(point4D.X / point4D.W, point4D.Y / point4D.W);

        // The last entry is the direction from the last real point to the trailing padding point.
        vector2 = screenPositions[arraySize - 1] - screenPositions[arraySize - 2];
        vector2.Normalize();
        screenDirections[arraySize - 1] = vector2;
        count += 2;

        // One segment is built for each pair of consecutive real points. With 4 real points, count
        // becomes 6 and j runs from 1 to 3, and the last call reads direction entry 5, the final
        // padding slot.
        for (var j = 1; j < count - 2; j++)
            AddSegment(j);
    }

    /// <summary>
    /// Builds one quad from screen point index to index+1. Each end's miter is the normalized sum
    /// of the neighbouring normals, with length halfLineThickness divided by the miter's dot
    /// product with this segment's normal. For a right-angle turn, normals (0,1) and (-1,0) give a
    /// dot product of 1/√2, so the miter is about 1.41 half widths, under the default limit of 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void AddSegment(int index)
    {
        var startPoint = screenPositions[index];
        var endPoint = screenPositions[index + 1];
        var previousDirection = screenDirections[index];
        var direction = screenDirections[index + 1];
        var nextDirection = screenDirections[index + 2];
        var previousNormal = new Vector(-previousDirection.Y, previousDirection.X);
        var normal = new Vector(-direction.Y, direction.X);
        var nextNormal = new Vector(-nextDirection.Y, nextDirection.X);
        var startMiter = previousNormal + normal;
        var length = startMiter.Length;

        // A full reversal makes the normals cancel; the previous normal is used so the division
        // below stays defined.
        if (length < 1E-06)
        {
            startMiter = previousNormal;
            length = startMiter.Length;
        }

        startMiter /= length;

        var endMiter = normal + nextNormal;
        length = endMiter.Length;

        if (length < 1E-06)
        {
            endMiter = normal;
            length = endMiter.Length;
        }

        endMiter /= length;

        var startMiterLength = halfLineThickness / (startMiter * normal);
        var endMiterLength = halfLineThickness / (endMiter * normal);
        var halfWidth = halfLineThickness;

        var startProjected = projectedPositions[index];
        var endProjected = projectedPositions[index + 1];

        // A start miter over the limit becomes a bevel. One triangle fills the wedge between the
        // previous and current normals on the side chosen by the sign test, and the quad then
        // starts with a plain perpendicular. An over-long end miter is only reset below, because
        // the next segment's start handles the same joint.
        if (startMiterLength > halfWidth * MiterLimit)
        {
            Point p, p2;

            if (previousDirection * normal > 0.0)
            {
                p = new Point(startPoint.X + previousNormal.X * halfWidth, startPoint.Y + previousNormal.Y * halfWidth);
                p2 = new Point(startPoint.X + normal.X * halfWidth, startPoint.Y + normal.Y * halfWidth);
            }
            else
            {
                p = new Point(startPoint.X - normal.X * halfWidth, startPoint.Y - normal.Y * halfWidth);
                p2 = new Point(startPoint.X - previousNormal.X * halfWidth, startPoint.Y - previousNormal.Y * halfWidth);
            }

            var bevelStartIndex = meshPositions.Count;
            meshTriangleIndices.Add(bevelStartIndex);
            meshTriangleIndices.Add(bevelStartIndex + 2);
            meshTriangleIndices.Add(bevelStartIndex + 1);

            // Multiplying the screen point by the stored W and reusing the stored Z before
            // applying the reverse matrix returns a 3D point at the original depth.
            var point4D = new Point4D(p2.X * startProjected.W, p2.Y * startProjected.W, startProjected.Z, startProjected.W) * ReverseProjectionMatrix;
            meshPositions.Add(new Point3D(point4D.X, point4D.Y, point4D.Z));

            point4D = new Point4D(p.X * startProjected.W, p.Y * startProjected.W, startProjected.Z, startProjected.W) * ReverseProjectionMatrix;
            meshPositions.Add(new Point3D(point4D.X, point4D.Y, point4D.Z));

            point4D = new Point4D(startPoint.X * startProjected.W, startPoint.Y * startProjected.W, startProjected.Z, startProjected.W) * ReverseProjectionMatrix;
            meshPositions.Add(new Point3D(point4D.X, point4D.Y, point4D.Z));

            startMiter = normal;
            startMiterLength = halfLineThickness;
        }

        if (endMiterLength > halfWidth * MiterLimit)
        {
            endMiter = normal;
            endMiterLength = halfLineThickness;
        }

        // Vertices are added in the order start+, start-, end+, end-, so triangles (0,3,1) and
        // (0,2,3) cover the quad.
        var startIndex = meshPositions.Count;
        meshTriangleIndices.Add(startIndex);
        meshTriangleIndices.Add(startIndex + 3);
        meshTriangleIndices.Add(startIndex + 1);

        meshTriangleIndices.Add(startIndex);
        meshTriangleIndices.Add(startIndex + 2);
        meshTriangleIndices.Add(startIndex + 3);

        var point4D2 = new Point4D((startPoint.X + startMiter.X * startMiterLength) * startProjected.W, (startPoint.Y + startMiter.Y * startMiterLength) * startProjected.W, startProjected.Z, startProjected.W) * ReverseProjectionMatrix;
        meshPositions.Add(new Point3D(point4D2.X, point4D2.Y, point4D2.Z));

        point4D2 = new Point4D((startPoint.X - startMiter.X * startMiterLength) * startProjected.W, (startPoint.Y - startMiter.Y * startMiterLength) * startProjected.W, startProjected.Z, startProjected.W) * ReverseProjectionMatrix;
        meshPositions.Add(new Point3D(point4D2.X, point4D2.Y, point4D2.Z));

        point4D2 = new Point4D((endPoint.X + endMiter.X * endMiterLength) * endProjected.W, (endPoint.Y + endMiter.Y * endMiterLength) * endProjected.W, endProjected.Z, endProjected.W) * ReverseProjectionMatrix;
        meshPositions.Add(new Point3D(point4D2.X, point4D2.Y, point4D2.Z));

        point4D2 = new Point4D((endPoint.X - endMiter.X * endMiterLength) * endProjected.W, (endPoint.Y - endMiter.Y * endMiterLength) * endProjected.W, endProjected.Z, endProjected.W) * ReverseProjectionMatrix;
        meshPositions.Add(new Point3D(point4D2.X, point4D2.Y, point4D2.Z));
    }

    private List<Point3D> AddLineCaps(List<Point3D> polyline, List<Point3D> positions, List<int> triangleIndices, bool copyList)
    {
        // With copyList true the caller's list is left unchanged, because the cap steps replace
        // and remove points.
        var list = copyList ? new List<Point3D>(polyline) : polyline;

        if (startCapShape != null)
        {
            var endPoint = list[0];
            var nextPoint = list[1];
            AddLineCap(startCapShape, endPoint, nextPoint, list, positions, triangleIndices, true);
        }

        if (endCapShape != null)
        {
            var endPoint = list[list.Count - 1];
            var nextPoint = list[list.Count - 2];
            AddLineCap(endCapShape, endPoint, nextPoint, list, positions, triangleIndices, false);
        }

        return list;
    }

    /// <summary>
    /// Places one cap at endPoint pointing away from nextPoint, then moves the polyline's end to
    /// the cap's inner end so the strip and the cap meet. The perpendicular is scaled to half
    /// LineThickness in screen units, and capRatio is the cap width divided by the first segment's
    /// screen length.
    /// </summary>
    private void AddLineCap(CapGeometry capGeometry, Point3D endPoint, Point3D nextPoint, List<Point3D> polyline, List<Point3D> positions, List<int> triangleIndices, bool isStart)
    {
        if (capGeometry == null)
            return;

        Point4D point4D = (Point4D)endPoint * ProjectionMatrix;
        Point4D point4D2 = (Point4D)nextPoint * ProjectionMatrix;

        var screenEndPoint = new Point(point4D.X, point4D.Y);
        var screenNextPoint = new Point(point4D2.X, point4D2.Y);

        // A zero W skips the perspective division rather than dividing by zero.
        if (point4D.W != 0.0)
        {
            screenEndPoint.X /= point4D.W;
            screenEndPoint.Y /= point4D.W;
        }

        if (point4D2.W != 0.0)
        {
            screenNextPoint.X /= point4D2.W;
            screenNextPoint.Y /= point4D2.W;
        }

        Vector perpendicular = new Vector(screenEndPoint.Y - screenNextPoint.Y, screenNextPoint.X - screenEndPoint.X);
        var perpendicularLength = perpendicular.Length;

        if (perpendicularLength != 0.0)
        {
            var scale = LineThickness / (2.0 * perpendicularLength);

            perpendicular = new Vector(perpendicular.X * scale, perpendicular.Y * scale);
        }
        else
        {
            perpendicular = new Vector(0.0, 0.0);
        }

        var direction = new Vector(screenNextPoint.X - screenEndPoint.X, screenNextPoint.Y - screenEndPoint.Y);
        var directionLength = direction.Length;

        var capRatio = capGeometry.Width / directionLength;
        int removedPointsCount;

        // For caps offset only at their reference point, when ArrowsPerLine is above 1 and the cap
        // is longer than half the first segment, the loop adds further screen segment lengths
        // until they pass the cap width, counting the points the cap covers.
        if (capGeometry.IsReferencePointOnlyOffset)
        {
            var coveredLength = 0.0;
            removedPointsCount = 0;

            if (capRatio > 0.5 && ArrowsPerLine > 1)
            {
                coveredLength = directionLength;
                var previousPoint = screenNextPoint;
                removedPointsCount += 1;
                var pointIndex = isStart ? 2 : polyline.Count - 3;

                while ((!isStart || pointIndex < polyline.Count - 1)
                    && (isStart || pointIndex > 0))
                {
                    var projectedPoint = polyline[pointIndex] * ProjectionMatrix;
                    var screenPoint = new Point(projectedPoint.X, projectedPoint.Y);
                    var segmentLength = new Vector(screenPoint.X - previousPoint.X, screenPoint.Y - previousPoint.Y).Length;

                    coveredLength += segmentLength;
                    if (coveredLength > capGeometry.Width)
                        break;

                    removedPointsCount++;
                    previousPoint = screenPoint;

                    if (isStart)
                        pointIndex++;
                    else
                        pointIndex--;
                }
            }
            else
                coveredLength = directionLength;

            // The direction becomes the unit direction times min(width / covered,
            // MaxLineArrowLength) times covered. For a width of 6 and a covered length of 20 the
            // ratio is 0.3, giving a 6-unit direction if the maximum allows it.
            capRatio = capGeometry.Width / coveredLength;
            capRatio = Math.Min(capRatio, LinesUpdater.Instance.MaxLineArrowLength);

            direction = direction / directionLength * capRatio * coveredLength;
        }
        else
        {
            // Other caps use the first segment only, scaled to exactly the cap width.
            direction = direction * capRatio;
            removedPointsCount = 0;
        }

        var positionIndex = positions.Count;
        AddCapGeometry(capGeometry, point4D, direction, perpendicular, positions, triangleIndices, false, ref positionIndex, out var capEndPoint);

        var index = isStart ? 0 : polyline.Count - 1;

        // With no covered points only the end point moves. Otherwise the covered points are
        // removed first, but only if more than two points would remain, and then the new end is
        // set.
        if (removedPointsCount == 0)
            polyline[index] = capEndPoint;
        else
        {
            if (polyline.Count > 2 + removedPointsCount)
            {
                if (isStart)
                {
                    polyline.RemoveRange(0, removedPointsCount);
                }
                else
                {
                    polyline.RemoveRange(polyline.Count - removedPointsCount - 1, removedPointsCount);
                    index = polyline.Count - 1;
                }
            }

            polyline[index] = capEndPoint;
        }
    }

    /// <summary>
    /// Works in clip space: the cap position is the projected point moved by direction times W, and
    /// left and right points offset by the perpendicular are projected back. Their midpoint becomes
    /// capEndPoint. Outline X runs backward along the direction; outline Y runs across, scaled by
    /// the cap's Size.
    /// </summary>
    private void AddCapGeometry(CapGeometry capGeometry, Point4D position, Vector direction, Vector perpendicular, List<Point3D> positions, List<int> triangleIndices, bool flip, ref int positionIndex, out Point3D capEndPoint)
    {
        var w = position.W;

        if (flip)
            direction *= -1.0;

        var directionX = direction.X * w;
        var directionY = direction.Y * w;
        var capPosition = new Point4D(position.X + directionX, position.Y + directionY, position.Z, w);
        w = capPosition.W;

        var offsetX = perpendicular.X * w;
        var offsetY = perpendicular.Y * w;
        var leftPoint = new Point4D(capPosition.X + offsetX, capPosition.Y + offsetY, capPosition.Z, w);
        var rightPoint = new Point4D(capPosition.X - offsetX, capPosition.Y - offsetY, capPosition.Z, w);

        leftPoint = leftPoint * ReverseProjectionMatrix;
        rightPoint = rightPoint * ReverseProjectionMatrix;

        var leftPoint3D = new Point3D(leftPoint.X, leftPoint.Y, leftPoint.Z);
        var rightPoint3D = new Point3D(rightPoint.X, rightPoint.Y, rightPoint.Z);

        capEndPoint = new Point3D((leftPoint3D.X + rightPoint3D.X) * 0.5, (leftPoint3D.Y + rightPoint3D.Y) * 0.5, (leftPoint3D.Z + rightPoint3D.Z) * 0.5);

        // Normalizing makes the outline's cross width depend on capGeometry.Size rather than on
        // the line thickness.
        perpendicular.Normalize();

        var sizeVector = perpendicular * capGeometry.Size;
        offsetX = sizeVector.X * w;
        offsetY = sizeVector.Y * w;

        var firstIndex = positions.Count;

        foreach (var outlinePoint in capGeometry.Outline)
        {
            var pt = new Point4D(capPosition.X - outlinePoint.X * directionX - outlinePoint.Y * offsetX, capPosition.Y - outlinePoint.X * directionY - outlinePoint.Y * offsetY, capPosition.Z, w);
            pt = pt * ReverseProjectionMatrix;
            var capPoint = new Point3D(pt.X, pt.Y, pt.Z);

            // With no index list, the vertices overwrite existing positions starting at
            // positionIndex; otherwise they are appended.
            if (triangleIndices == null)
            {
                positions[positionIndex] = capPoint;
                positionIndex++;
            }
            else
                positions.Add(capPoint);
        }

        if (triangleIndices != null)
        {
            var triangles = capGeometry.Triangles;

            if (!flip)
            {
                for (var j = 0; j < triangles.Length; j++)
                    triangleIndices.Add(firstIndex + triangles[j]);
            }
            else
            {
                // Flipping swaps the second and third index of each triangle, which reverses its
                // winding.
                for (var k = 0; k < triangles.Length; k += 3)
                {
                    triangleIndices.Add(firstIndex + triangles[k]);
                    triangleIndices.Add(firstIndex + triangles[k + 2]);
                    triangleIndices.Add(firstIndex + triangles[k + 1]);
                }
            }
        }
    }
}
