/*
 * Builds a WPF MeshGeometry3D that draws 3D line segments as flat quads of constant screen
 * thickness, with optional cap shapes at their ends. LinePoints is read in pairs, each pair being
 * one segment. UpdateGeometry picks between two paths. When the existing mesh is unfrozen, already
 * has positions and both caps are flat, ConvertLinesToTubes recomputes the corners and they are
 * written into that mesh. Otherwise MakeLineGeometry sizes or reuses the collections and calls
 * MakeSegment for each pair, which delegates to MakeLineCapSegment or
 * ComputeScreenCoordinatesPositions. Every corner is found by projecting with ProjectionMatrix,
 * shifting X/Y by a W-scaled screen offset and mapping back with ReverseProjectionMatrix, so both
 * matrices must be set before an update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Utilities;

/// <summary>
/// Class that is used internally to create the mesh for lines with optional line caps.
/// </summary>
internal class CappedLineMesh : LineMeshBase
{
    /// <summary>
    /// Consumed as consecutive pairs (start, end); because loops stop at Count - 1, a trailing
    /// unpaired point is ignored, e.g. 5 points give segments 0-1 and 2-3.
    /// </summary>
    protected List<Point3D> LinePoints;
    /// <summary>
    /// When true, the start cap goes only on the first segment and the end cap only on the last,
    /// instead of on every segment.
    /// </summary>
    protected bool IsFlatLine;

    /// <summary>
    /// Copy of LinePoints, refreshed on each fast-path update (reallocated only when the count
    /// changes).
    /// </summary>
    Point3D[] _oldPoints;
    /// <summary>
    /// Reused buffer of four corner positions per drawn segment, filled by ConvertLinesToTubes for
    /// the cap-less fast path.
    /// </summary>
    List<Point3D> _meshPoints;

    /// <summary>
    /// Cap geometry already scaled by LineThickness, or null for a flat cap; MakeLineGeometry
    /// recomputes both fields before any segment is built.
    /// </summary>
    private CapGeometry _linePathStart;
    private CapGeometry _linePathEnd;

    /// <summary>
    /// Constructor
    /// </summary>
    public CappedLineMesh(double thickness, LineCap startLineCap, LineCap endLineCap, Visual3D visual3D, Viewport3D viewport3D)
        : this((List<Point3D>)null, thickness, startLineCap, endLineCap, visual3D, viewport3D)
    {
    }

    /// <summary>
    /// The points are copied into a new list, so later edits to the Point3DCollection are not seen
    /// by this mesh.
    /// </summary>
    public CappedLineMesh(Point3DCollection points, double thickness, LineCap startLineCap, LineCap endLineCap, Visual3D visual3D, Viewport3D viewport3D)
        : this((List<Point3D>)null, thickness, startLineCap, endLineCap, visual3D, viewport3D)
    {
        LinePoints = new List<Point3D>(points);
    }

    /// <summary>
    /// Unlike the Point3DCollection overload, this keeps the caller's list reference, so changes to
    /// that list show up on the next UpdateGeometry.
    /// </summary>
    public CappedLineMesh(List<Point3D> lineSegments, double thickness, LineCap startLineCap, LineCap endLineCap, Visual3D visual3D, Viewport3D viewport3D)
        : base(thickness, visual3D, viewport3D)
    {
        LinePoints = lineSegments;

        LineThickness = thickness;
        StartCap = startLineCap;
        EndCap = endLineCap;
    }

    /// <summary>
    /// Returns true only when MakeLineGeometry had to create a new MeshGeometry3D; the fast path
    /// keeps the current instance and returns false.
    /// </summary>
    internal override bool UpdateGeometry()
    {
        var mesh = this.Geometry;
        // A frozen mesh cannot be changed, so it is treated as absent; the fast path is then
        // skipped and MakeLineGeometry creates a fresh mesh.
        if (mesh != null && mesh.IsFrozen)
            mesh = null;

        var meshPoints = mesh?.Positions;
        // Fast path needs both caps flat, because cap outlines add vertices and triangles that
        // only MakeLineGeometry knows how to lay out.
        if (mesh != null && meshPoints != null && meshPoints.Count > 0 && StartCap == LineCap.Flat && EndCap == LineCap.Flat)
        {
            // Optimization: without line caps only the positions of the existing mesh need to be updated.
            ConvertLinesToTubes();

            var updated = false;
            // Equal counts mean the vertex layout is unchanged, so the backing array can be
            // overwritten without allocating a new collection.
            if (_meshPoints.Count == meshPoints.Count)
            {
                // we can just update the coordinates for points
                var positionsArray = CollectionArrayReader.GetInternalArray<Point3D>(mesh.Positions);
                // Writes straight into the collection's backing array, which is only possible when
                // that array is available and large enough.
                if (positionsArray != null && positionsArray.Length >= _meshPoints.Count)
                {
                    _meshPoints.CopyTo(positionsArray, 0);

                    // Set the first position again so that the change is noticed.
                    mesh.Positions[0] = _meshPoints[0];
                    updated = true;
                }
            }

            // Not updated before (or cannot be) - use other updating approach
            if (!updated)
            {
                // Counts differ, for example when a segment became zero-length or moved fully
                // behind the camera and produced no corners, so a new collection replaces the old
                // one.
                mesh.Positions = new Point3DCollection(_meshPoints);
            }

            // The same mesh instance is kept on this path, hence false.
            return false;
        }

        return this.MakeLineGeometry();
    }

    private void ConvertLinesToTubes()
    {
        // Snapshot of LinePoints, reallocated only when the point count changes.
        if (_oldPoints == null || _oldPoints.Length != this.LinePoints.Count)
        {
            _oldPoints = new Point3D[this.LinePoints.Count];
        }
        this.LinePoints.CopyTo(_oldPoints, 0);

        if (_meshPoints == null)
            _meshPoints = new List<Point3D>(LinePoints.Count * 2);
        else
            _meshPoints.Clear();

        // Steps over point pairs; each kept segment appends exactly four positions.
        for (var i = 0; i < _oldPoints.Length - 1; i += 2)
        {
            var p0 = _oldPoints[i];
            var p1 = _oldPoints[i + 1];

            // Zero-length segments add no vertices.
            if (p0 == p1)
                continue;


            var v0 = ((Point4D)p0) * ProjectionMatrix;
            var v1 = ((Point4D)p1) * ProjectionMatrix;

            // Both ends have negative W, meaning the whole segment is behind the camera, so it is
            // dropped.
            if (v0.W < 0.0 && v1.W < 0.0)
                continue;

            // W varies linearly along the segment, so -w0/(w1-w0) is where W crosses zero; the
            // 1.001 moves slightly past it into positive W. Example: w0 = -1, w1 = 3 gives 0.25 *
            // 1.001 = 0.25025 of the way toward p1.
            if (v0.W < 0)
            {
                var factor = -v0.W / (v1.W - v0.W) * 1.001;
                p0 = new Point3D(p0.X + (p1.X - p0.X) * factor, p0.Y + (p1.Y - p0.Y) * factor, p0.Z + (p1.Z - p0.Z) * factor);

                v0 = (Point4D)p0 * ProjectionMatrix;
            }

            if (v1.W < 0)
            {
                // Same crossing measured from the (possibly moved) p0; 0.999 stops just short of
                // it. Example: w0 = 2, w1 = -2 gives 0.5 * 0.999 = 0.4995.
                var factor = v0.W / (v0.W - v1.W) * 0.999;
                p1 = new Point3D(p0.X + (p1.X - p0.X) * factor, p0.Y + (p1.Y - p0.Y) * factor, p0.Z + (p1.Z - p0.Z) * factor);

                v1 = (Point4D)p1 * ProjectionMatrix;
            }

            var v0Other = v0;
            var v1Other = v1;
            // After the perspective divide by W, (y0 - y1, x1 - x0) is the screen direction
            // rotated 90 degrees. Example: screen points (0,0) and (10,0) give (0,10), length 10;
            // thickness 2 scales it by 2/(2*10) to (0,1), half the thickness on each side.
            var perpendicularDirection = new Vector((v0.Y / v0.W - v1.Y / v1.W), (v1.X / v1.W - v0.X / v0.W));
            var length = perpendicularDirection.Length;

            if (length != 0.0)
            {
                var thicknessScale = this.LineThickness / (2.0 * length);
                perpendicularDirection = new Vector(perpendicularDirection.X * thicknessScale, perpendicularDirection.Y * thicknessScale);
            }
            else
                perpendicularDirection = new Vector(0.0, 0.0);

            // Offsets are multiplied by W so that, after the later divide by W, the shift is the
            // same in screen units at any depth.
            var xOffset0 = perpendicularDirection.X * v0.W;
            var yOffset0 = perpendicularDirection.Y * v0.W;
            var xOffset1 = perpendicularDirection.X * v1.W;
            var yOffset1 = perpendicularDirection.Y * v1.W;
            v0.X += xOffset0;
            v0.Y += yOffset0;
            v0Other.X -= xOffset0;
            v0Other.Y -= yOffset0;
            v1.X += xOffset1;
            v1.Y += yOffset1;
            v1Other.X -= xOffset1;
            v1Other.Y -= yOffset1;
            // Map the offset clip-space corners back to world coordinates.
            v0 *= ReverseProjectionMatrix;
            v0Other *= ReverseProjectionMatrix;
            v1 *= ReverseProjectionMatrix;
            v1Other *= ReverseProjectionMatrix;
            // Order is start+, start-, end+, end-, the same order MakeSegment uses with its
            // triangle indices.
            this._meshPoints.Add(new Point3D(v0.X, v0.Y, v0.Z));
            this._meshPoints.Add(new Point3D(v0Other.X, v0Other.Y, v0Other.Z));
            this._meshPoints.Add(new Point3D(v1.X, v1.Y, v1.Z));
            this._meshPoints.Add(new Point3D(v1Other.X, v1Other.Y, v1Other.Z));
        }
    }

    /// <summary>
    /// Returns true when a new mesh had to be created because there was none or the current one was
    /// frozen.
    /// </summary>
    private bool MakeLineGeometry()
    {
        bool createNewMesh;
        var mesh = this.Geometry;
        if (mesh == null || mesh.IsFrozen)
        {
            mesh = new MeshGeometry3D();
            this.Geometry = mesh;
            createNewMesh = true;
        }
        else
        {
            createNewMesh = false;
        }

        // With nothing to draw, the mesh is emptied, and NeedsRebuild forces fresh collections
        // once data returns.
        if (LineThickness <= 0 || LinePoints == null || LinePoints.Count == 0)
        {
            mesh.Positions = null;
            mesh.TriangleIndices = null;

            HasLineData = false;
            NeedsRebuild = true;

            return createNewMesh;
        }

        // One path per point pair; step is the number of times each cap's vertices and indices are
        // reserved, pathsCount when every segment may carry caps and 2 when IsFlatLine.
        var pathsCount = LinePoints.Count / 2;
        var step = IsFlatLine ? 2 : pathsCount;

        var existingPositions = mesh.Positions;
        var existingTriangleIndices = mesh.TriangleIndices;

        #region comp. array sizes
        // Four corners and two triangles (six indices) per segment. Example: 3 segments plus a
        // start cap with a 3-point outline and 3 indices gives 12 + 9 = 21 positions and 18 + 9 =
        // 27 indices.
        var vertexSize = pathsCount * 4;
        var indicesSize = pathsCount * 6;

        // comp. arrow related sizes
        if (StartCap == LineCap.Flat)
            _linePathStart = null;
        else
        {
            // PredefinedCaps is indexed by the cap's numeric value minus one; flat caps are
            // excluded just above.
            var capGeometry = CapGeometry.PredefinedCaps[(int)StartCap - 1];
            _linePathStart = CapGeometry.WithScale(capGeometry, this.LineThickness);
            vertexSize += _linePathStart.Outline.Length * step;
            indicesSize += _linePathStart.Triangles.Length * step;
        }

        if (EndCap == LineCap.Flat)
            _linePathEnd = null;
        else
        {
            // The same cap type reuses the already scaled start geometry instead of scaling it
            // twice.
            if (EndCap == StartCap)
                // path just need to be scaled
                _linePathEnd = _linePathStart;
            else
            {
                var capGeometry = CapGeometry.PredefinedCaps[(int)EndCap - 1];
                _linePathEnd = CapGeometry.WithScale(capGeometry, this.LineThickness);
            }

            vertexSize += _linePathEnd.Outline.Length * step;
            indicesSize += _linePathEnd.Triangles.Length * step;
        }
        #endregion


        Point3DCollection positions;
        Int32Collection triangleIndices;
        bool setTriangleIndices;

        // If not done by previous state - create arrays
        if (NeedsRebuild || existingPositions == null || existingPositions.Count != vertexSize || (existingTriangleIndices != null && existingTriangleIndices.Count != indicesSize))
        {
            // Fresh collections are needed when a rebuild is pending or the reserved sizes no
            // longer match; segments are then appended and indices generated.
            positions = new Point3DCollection(vertexSize);
            triangleIndices = new Int32Collection(indicesSize);

            setTriangleIndices = true;
        }
        else if (existingPositions.Count > 0)
        {
            // Same layout: positions are overwritten in place by curPos, and a null
            // triangleIndices tells MakeSegment and MakeLineCapSegment not to append, so the
            // existing indices stay valid. The collection is detached while it is edited and
            // reattached at the end.
            positions = existingPositions;
            triangleIndices = null;

            mesh.Positions = null;
            mesh.Normals = null;

            setTriangleIndices = false;
        }
        else
        {
            // Reached only when the expected vertex count is zero, so the empty collections are
            // reused.
            positions = existingPositions;
            triangleIndices = mesh.TriangleIndices;

            mesh.Positions = null;
            mesh.TriangleIndices = null;

            setTriangleIndices = true;
        }

        LineCap actualStartLineCap;
        LineCap actualEndLineCap;

        // For IsFlatLine both caps start as flat and are enabled per segment inside the loop.
        if (IsFlatLine)
        {
            actualStartLineCap = LineCap.Flat;
            actualEndLineCap = LineCap.Flat;
        }
        else
        {
            actualStartLineCap = StartCap;
            actualEndLineCap = EndCap;
        }

        // check whether the transformation can be computed
        if (!ProjectionMatrix.IsIdentity &&
             ProjectionMatrix != Constants.ZeroMatrix &&
            !Constants.HasNaNValues(ProjectionMatrix))
        {
            // Segments are built only for a usable projection; for an identity, zero or NaN matrix
            // the positions are assigned unchanged.
            var curPos = 0;

            for (var index = 0; index < LinePoints.Count - 1; index += 2)
            {
                if (IsFlatLine)
                {
                    // Example with 6 points: index 0 gets the start cap, index 2 gets none, and
                    // index 4 (Count - 2) gets the end cap, since the end cap stays flat until
                    // that last pair.
                    if (index == 0)
                        actualStartLineCap = StartCap;
                    else
                        actualStartLineCap = LineCap.Flat;
                    if (index == LinePoints.Count - 2)
                        actualEndLineCap = EndCap;
                }

                var p = LinePoints[index];
                var p2 = LinePoints[index + 1];

                MakeSegment(p, p2, positions, triangleIndices, actualStartLineCap, actualEndLineCap, ref curPos);
            }
        }

        // Reattaching the collections after all edits makes the mesh pick up the changes.
        mesh.Positions = positions;
        if (setTriangleIndices)
            mesh.TriangleIndices = triangleIndices;

        NeedsRebuild = false;

        return createNewMesh;
    }

    /// <summary>
    /// Emits one segment at curPos: the four quad corners plus any cap outlines, either appended
    /// with indices or overwriting existing positions when triangleIndices is null.
    /// </summary>
    private void MakeSegment(Point3D a, Point3D b, Point3DCollection positions, Int32Collection triangleIndices, LineCap startLineCap, LineCap endLineCap, ref int curPos)
    {
        // This function uses "screen coordinates" for computations - it takes into account influence of ProjectionMatrix

        if (a == b)
            return;

        Vector offsetDirection;

        Point3D pos0, pos1, pos2, pos3;

        Point4D v0 = (Point4D)a * ProjectionMatrix;
        Point4D v1 = (Point4D)b * ProjectionMatrix;

        // A segment fully behind the camera still emits four corners, collapsed to the origin, so
        // the vertex count matches what MakeLineGeometry reserved.
        if (v0.W < 0.0 && v1.W < 0.0)
        {
            pos0 = default(Point3D);
            pos1 = default(Point3D);
            pos2 = default(Point3D);
            pos3 = default(Point3D);
        }
        else
        {
            // Here clipping uses the sign of projected Z: a start with Z below zero is moved 0.1%
            // past the crossing point, e.g. Z0 = -1, Z1 = 3 gives factor 0.25025.
            if (v0.Z < 0 && v1.Z > 0)
            {
                var factor = -v0.Z / (v1.Z - v0.Z) * 1.001;
                a = new Point3D(a.X + (b.X - a.X) * factor, a.Y + (b.Y - a.Y) * factor, a.Z + (b.Z - a.Z) * factor);

                v0 = (Point4D)a * ProjectionMatrix;
            }

            // Symmetric case for the end point, stopping 0.1% before the crossing.
            if (v1.Z < 0 && v0.Z > 0)
            {
                var factor = v0.Z / (v0.Z - v1.Z) * 0.999;
                b = new Point3D(a.X + (b.X - a.X) * factor, a.Y + (b.Y - a.Y) * factor, a.Z + (b.Z - a.Z) * factor);

                v1 = (Point4D)b * ProjectionMatrix;
            }


            var point0InScreenSpace = new Point(v0.X, v0.Y);
            var point1InScreenSpace = new Point(v1.X, v1.Y);
            // The perspective divide is skipped when W is zero, to avoid dividing by zero.
            if (v0.W != 0)
            {
                point0InScreenSpace.X /= v0.W;
                point0InScreenSpace.Y /= v0.W;
            }

            if (v1.W != 0)
            {
                point1InScreenSpace.X /= v1.W;
                point1InScreenSpace.Y /= v1.W;
            }

            // Screen direction rotated 90 degrees; it is scaled below to half the line thickness.
            offsetDirection = new Vector(point0InScreenSpace.Y - point1InScreenSpace.Y, point1InScreenSpace.X - point0InScreenSpace.X);

            var offsetDirectionLength = offsetDirection.Length;
            if (offsetDirectionLength != 0)
            {
                // Normalize and divide with half of thickness - this way offsetDirection is offset to get the corners of the line segment
                var normalizeScale = (LineThickness / (2 * offsetDirectionLength)); // used to normalize and divide by 2
                offsetDirection = new Vector(offsetDirection.X * normalizeScale, offsetDirection.Y * normalizeScale);
            }
            else
            {
                offsetDirection = new Vector(0, 0);
            }

            // Caps apply only when this segment's cap argument is not flat; the geometry itself
            // comes from the fields set in MakeLineGeometry.
            var linePathStart = startLineCap == LineCap.Flat ? null : _linePathStart;
            var linePathEnd = endLineCap == LineCap.Flat ? null : _linePathEnd;

            if (linePathStart != null || linePathEnd != null)
            {
                // Line cap specific

                var lineDirection = new Vector(point1InScreenSpace.X - point0InScreenSpace.X, point1InScreenSpace.Y - point0InScreenSpace.Y);
                // Screen length of the segment, used to turn each cap's width into a fraction of
                // the line direction.
                var length = lineDirection.Length;

                if (linePathStart != null)
                {
                    var capDirection = GetLineCapDirectionMultiplier(linePathStart, lineDirection, length);
                    // The start cap writes its outline and returns its base corners as pos0/pos1,
                    // so the quad begins where the cap ends.
                    MakeLineCapSegment(linePathStart, v0, capDirection, offsetDirection, positions, triangleIndices, reverseOrder: false, ref curPos, out pos0, out pos1);
                }
                else
                {
                    // Make a normal flat line cap
                    ComputeScreenCoordinatesPositions(a, offsetDirection, out pos0, out pos1);
                }

                if (linePathEnd != null)
                {
                    var capDirection = GetLineCapDirectionMultiplier(linePathEnd, lineDirection, length);
                    // reverseOrder points the end cap back along the line and flips its triangle
                    // winding.
                    MakeLineCapSegment(linePathEnd, v1, capDirection, offsetDirection, positions, triangleIndices, reverseOrder: true, ref curPos, out pos2, out pos3);
                }
                else
                {
                    // Make a normal flat line cap
                    ComputeScreenCoordinatesPositions(b, offsetDirection, out pos2, out pos3);
                }
            }
            else
            {
                // Normal line cap implementation

                if (triangleIndices == null && positions.Count >= (curPos + 3))
                {
                    // if we have vertexIndices and we do not have triangleIndices
                    //   we can update the vertices

                    // Update existing vertices
                    var v2 = v0;
                    var v3 = v0;

                    var v4 = v1;
                    var v5 = v1;

                    // Cap-less overwrite path: same corner math as
                    // ComputeScreenCoordinatesPositions, but it reuses the projections already
                    // computed for both ends.
                    var xOffset0 = offsetDirection.X * v0.W;
                    var yOffset0 = offsetDirection.Y * v0.W;

                    var xOffset1 = offsetDirection.X * v1.W;
                    var yOffset1 = offsetDirection.Y * v1.W;


                    v2.X = v2.X + xOffset0;
                    v2.Y = v2.Y + yOffset0;
                    v3.X = v3.X - xOffset0;
                    v3.Y = v3.Y - yOffset0;

                    v4.X = v4.X + xOffset1;
                    v4.Y = v4.Y + yOffset1;
                    v5.X = v5.X - xOffset1;
                    v5.Y = v5.Y - yOffset1;


                    v2 *= ReverseProjectionMatrix;
                    v3 *= ReverseProjectionMatrix;
                    v4 *= ReverseProjectionMatrix;
                    v5 *= ReverseProjectionMatrix;

                    // Corners go into the existing slots in the order start+, start-, end+, end-.
                    positions[curPos]     = new Point3D(v2.X, v2.Y, v2.Z);
                    positions[curPos + 1] = new Point3D(v3.X, v3.Y, v3.Z);
                    positions[curPos + 2] = new Point3D(v4.X, v4.Y, v4.Z);
                    positions[curPos + 3] = new Point3D(v5.X, v5.Y, v5.Z);

                    return;
                }

                ComputeScreenCoordinatesPositions(a, offsetDirection, out pos0, out pos1);
                ComputeScreenCoordinatesPositions(b, offsetDirection, out pos2, out pos3);
            }
        }



        // A null triangleIndices means the positions collection is being reused.
        if (triangleIndices == null)
        {
            // Appends when too few slots exist past curPos; otherwise the existing slots are
            // overwritten.
            if (positions.Count < (curPos + 3))
            {
                // If there is not enough positions, we need to add 4 new vertices

                positions.Add(pos0);
                positions.Add(pos1);
                positions.Add(pos2);
                positions.Add(pos3);
            }
            else
            {
                // If we already have 4 positions, just overwrite the old positions (this way we do not create new positions and the mesh does not need to be removed from the scene and added back again)

                positions[curPos] = pos0;
                positions[curPos + 1] = pos1;
                positions[curPos + 2] = pos2;
                positions[curPos + 3] = pos3;
            }
        }
        else
        {
            // If we have MeshGeometry3D with indices, we need to add indices.

            var lastPos = positions.Count;
            positions.Add(pos0);
            positions.Add(pos1);
            positions.Add(pos2);
            positions.Add(pos3);

            // Two triangles (0,2,1) and (1,2,3) cover the quad, using the corner order start+,
            // start-, end+, end-.
            triangleIndices.Add(lastPos); 
            triangleIndices.Add(lastPos + 2);
            triangleIndices.Add(lastPos + 1);
            triangleIndices.Add(lastPos + 1);
            triangleIndices.Add(lastPos + 2);
            triangleIndices.Add(lastPos + 3);
        }


        // Moves past this segment's four quad corners; cap outline slots were already skipped by
        // MakeLineCapSegment.
        curPos = curPos + 4;
    }

    /// <summary>
    /// Places a cap at a projected endpoint. It outputs the cap's two base corners and adds the cap
    /// outline positions, plus triangles when indices are built.
    /// </summary>
    private void MakeLineCapSegment(CapGeometry capGeometry, Point4D point, Vector capDirection, Vector offsetDirection, Point3DCollection positions, Int32Collection triangleIndices, bool reverseOrder, ref int curPos, out Point3D pos0, out Point3D pos1)
    {
        // 'capGeometry' contains the outline of the line cap and its triangle indices.
        // The cap is positioned at 'point' and oriented by 'capDirection' and 'offsetDirection'.

        var w = point.W;
        // The end cap is mirrored so that it extends toward the line's end instead of its start.
        if (reverseOrder)
            capDirection *= -1;

        // first point with offset

        var xCapDir = capDirection.X * w;
        var yCapDir = capDirection.Y * w;
        // Shifts the base point inward along the line by the cap width (W-scaled for screen
        // units), so the body quad stops where the cap begins.
        var capPoint = new Point4D(point.X + xCapDir, point.Y + yCapDir, point.Z, w);
        w = capPoint.W;


        // first point left and right
        var xOffsetDir = offsetDirection.X * w;
        var yOffsetDir = offsetDirection.Y * w;

        // Base corners of the cap, offset by half the thickness on either side of the shifted
        // point.
        var v1 = new Point4D(capPoint.X + xOffsetDir, capPoint.Y + yOffsetDir, capPoint.Z, w);
        var v2 = new Point4D(capPoint.X - xOffsetDir, capPoint.Y - yOffsetDir, capPoint.Z, w);


        v1 *= ReverseProjectionMatrix;
        v2 *= ReverseProjectionMatrix;

        pos0 = new Point3D(v1.X, v1.Y, v1.Z);
        pos1 = new Point3D(v2.X, v2.Y, v2.Z);

        // Cross-width now comes from capGeometry.Size, already scaled by LineThickness, not from
        // the half-thickness offset.
        offsetDirection.Normalize();

        var sizeOffset = offsetDirection * capGeometry.Size;

        xOffsetDir = sizeOffset.X * w;
        yOffsetDir = sizeOffset.Y * w;

        var positionsCount = positions.Count;

        foreach (Vector outlinePoint in capGeometry.Outline)
        {
            // Outline X runs back along capDirection toward the original endpoint; outline Y runs
            // across the line.
            var outlinePoint4D = new Point4D(capPoint.X - (outlinePoint.X * xCapDir) - (outlinePoint.Y * xOffsetDir), capPoint.Y - (outlinePoint.X * yCapDir) - (outlinePoint.Y * yOffsetDir), capPoint.Z, w);
            outlinePoint4D *= ReverseProjectionMatrix;

            var pos = new Point3D(outlinePoint4D.X, outlinePoint4D.Y, outlinePoint4D.Z);
            // When overwriting, curPos advances over each outline slot; when appending, the
            // indices below are offset by the count recorded before the outline was added.
            if (triangleIndices == null)
                positions[curPos++] = pos;
            else
                positions.Add(pos);
        }

        if (triangleIndices != null)
        {
            var capTriangleIndices = capGeometry.Triangles;

            if (reverseOrder)
            {
                // Swapping the second and third index reverses the winding, matching the mirrored
                // end cap.
                for (var i = 0; i < capTriangleIndices.Length; i += 3)
                {
                    triangleIndices.Add(positionsCount + capTriangleIndices[i]);
                    triangleIndices.Add(positionsCount + capTriangleIndices[i + 2]);
                    triangleIndices.Add(positionsCount + capTriangleIndices[i + 1]);
                }
            }
            else
            {
                for (var i = 0; i < capTriangleIndices.Length; i++)
                    triangleIndices.Add(positionsCount + capTriangleIndices[i]);
            }
        }
    }

    /// <summary>
    /// Scales the line direction so its screen length equals the cap width. Example: Width 6 on a
    /// 60-unit line gives 0.1, a 6-unit vector; for reference-point-only caps the multiplier is
    /// also capped at MaxLineArrowLength.
    /// </summary>
    private static Vector GetLineCapDirectionMultiplier(CapGeometry capGeometry, Vector actualOffsetDirection, double length)
    {
        // line cap may have shorter length to fit into the available space
        var arrowLengthMultiplier = capGeometry.Width / length;

        if (capGeometry.IsReferencePointOnlyOffset)
            arrowLengthMultiplier = Math.Min(arrowLengthMultiplier, LinesUpdater.Instance.MaxLineArrowLength);

        return actualOffsetDirection * arrowLengthMultiplier;
    }

    /// <summary>
    /// Flat end: both corners start from the same projection of p and are shifted by plus or minus
    /// the W-scaled offset before being mapped back to world space.
    /// </summary>
    void ComputeScreenCoordinatesPositions(Point3D p, Vector offsetDirection, out Point3D pos0, out Point3D pos1)
    {
        Point4D v0, v1;
        v1 = v0 = (Point4D)p * ProjectionMatrix;

        var xOffsetDir = offsetDirection.X * v0.W;
        var yOffsetDir = offsetDirection.Y * v0.W;

        v0.X += xOffsetDir;
        v0.Y += yOffsetDir;
        v0 *= ReverseProjectionMatrix;

        v1.X -= xOffsetDir;
        v1.Y -= yOffsetDir;
        v1 *= ReverseProjectionMatrix;

        pos0 = new Point3D(v0.X, v0.Y, v0.Z);
        pos1 = new Point3D(v1.X, v1.Y, v1.Z);
    }

}
