/*
 * Builds WPF MeshGeometry3D triangle meshes from a 2D outline in one of two ways: by pushing the
 * outline along one straight vector (CreateExtrudedGeometry) or by sweeping it through a list of
 * 3D path points (CreatePathExtrusion). Both place each outline point (x, y) in 3D as x times a
 * side axis plus y times the normal vector. Between consecutive rings of points they emit side
 * quads, each made of two triangles, and they can add cap faces whose triangles come from the
 * outline index list through CreateFaceIndices. Side vertices are either duplicated per quad for
 * flat shading or shared between neighbouring quads for smooth shading. The path sweep keeps a
 * moving frame in instance fields that GetMeshPlanePoints reads and overwrites, so it must be
 * called once per path point in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Meshes;
using Elvozo.Utilities;


/// <summary>
/// ExtrudeGeometryBuilder creates MeshGeometry3D objects by extruding a 2D outline along a vector or along a 3D path.
/// </summary>
internal class ExtrudeGeometryBuilder
{
    /// <summary>
    /// Outline points in 2D; X is mapped onto the side axis and Y onto the normal direction when
    /// placed in 3D.
    /// </summary>
    private readonly IList<System.Windows.Point> _outlinePath;
    /// <summary>
    /// Triangle list of indices into _outlinePath that is used for cap faces; the constructor fills
    /// it with 0..Count-1 when none is given.
    /// </summary>
    private readonly IList<int> _outlineIndices;
    /// <summary>
    /// Unit-length after construction; used as the outline's Y direction in both extrusion methods.
    /// </summary>
    private readonly Vector3D _normalVector;

    /// <summary>
    /// When true, side quads share vertices with their neighbours instead of getting four positions
    /// each.
    /// </summary>
    private readonly bool _useSmoothedNormals;
    /// <summary>
    /// Constructor choice; CreateExtrudedGeometry copies it back into _reverseNormals on every call
    /// because StartNormal can toggle the working copy.
    /// </summary>
    private readonly bool _initialReverseNormals;
    private bool _reverseNormals;
    /// <summary>
    /// Sweep options and path copied in by CreatePathExtrusion so GetMeshPlanePoints can read them;
    /// _isClosedPath makes the end rings look across to the opposite end of the path.
    /// </summary>
    private bool _isClosedPath;
    private bool _adjustCornerScale;
    private bool _preserveNormalDirection;

    /// <summary>
    /// Direction of the path at the previous ring, compared with the current one to decide whether
    /// the scaled axes may be sign-corrected.
    /// </summary>
    private Vector3D _prevDirection;
    private IList<Point3D> _linePath;

    /// <summary>
    /// Frame of the previous ring: _xAxis and _yAxis are the segment-aligned axes, and the scaled
    /// ones are their bisectors that actually place the outline points.
    /// </summary>
    private Vector3D _xAxis;
    private Vector3D _yAxis;
    private Vector3D _scaledXAxis;
    private Vector3D _scaledYAxis;

    private PointCollection[] _holes;
    private Vector3D? _startNormal;

    /// <summary>
    /// Gets or sets additional outlines that are extruded instead of the main outline (for example holes).
    /// </summary>
    /// <remarks>
    /// When an empty array is set, the value is stored as null.
    /// </remarks>
    public PointCollection[] Holes
    {
        get { return _holes; }
        set 
        { 
            // Storing null for an empty array lets every later check use "_holes != null" to mean
            // at least one extra outline exists.
            if ((value != null) && (value.Length == 0))
                _holes = null;
            else
                _holes = value; 
        }
    }


    /// <summary>
    /// Gets or sets the direction vector that defines the X-axis direction of the outline points at the start of the mesh. 
    /// </summary>
    public Vector3D? StartNormal
    {
        get { return _startNormal; }
        set { _startNormal = value; }
    }


    /// <summary>
    /// Initializes a new ExtrudeGeometryBuilder class.
    /// </summary>
    /// <param name="outlinePath">list of 2D points that define the outline</param>
    /// <param name="outlineIndices">list of outlinePath indices that will be used for the start and end capping. If the list is null or empty then this indices list is built automatically from all outlinePath indices.</param>
    /// <param name="normalVector">normal vector</param>
    /// <param name="useSmoothedNormals">set to true to build mesh so that the side positions are shared between neighbouring faces</param>
    /// <param name="reverseNormals">set to true to revert mesh normal vectors</param>
    public ExtrudeGeometryBuilder(IList<System.Windows.Point> outlinePath, IList<int> outlineIndices, Vector3D normalVector, bool useSmoothedNormals = false, bool reverseNormals = false)
    {
        // Capping and side generation assume a polygon, so fewer than three points is rejected.
        if (outlinePath == null) throw new ArgumentNullException("outlinePath");
        if (outlinePath.Count < 3) throw new ArgumentException("outlinePath must contain at least 3 points", "outlinePath");

        _outlinePath = outlinePath;
        _useSmoothedNormals = useSmoothedNormals;
        _reverseNormals = reverseNormals;
        _initialReverseNormals = reverseNormals;

        // Vector3D is a value type, so this normalizes the parameter copy, e.g. (0,2,0) becomes
        // (0,1,0) before it is stored.
        normalVector.Normalize();    // normalVector is used as a direction - it must be normalized
        _normalVector = normalVector;


        // With a 5-point outline and no indices this produces {0,1,2,3,4}.
        if (outlineIndices == null || outlineIndices.Count == 0)
        {
            _outlineIndices = new int[_outlinePath.Count];
            for (int i = 0; i < _outlinePath.Count; i++)
            {
                _outlineIndices[i] = i;
            }
        }
        else
        {
            _outlineIndices = outlineIndices;
        }
    }


    /// <summary>
    /// Calculates and returns the mesh that is created by extruding the outline along the extrudeVector.
    /// </summary>
    /// <param name="offset">offset of the start of the mesh</param>
    /// <param name="extrudeVector">vector that defines the direction and length of the extrusion</param>
    /// <param name="textureCoordinatesGenerationType">Type of TextureCoordinates generation. Default is Cylindrical.</param>
    /// <param name="addStartFace">true to add face to the start of the mesh</param>
    /// <param name="addEndFace">true to add face to the end of the mesh</param>
    /// <returns>MeshGeometry3D</returns>
    public MeshGeometry3D CreateExtrudedGeometry(Vector3D offset,
                                                 Vector3D extrudeVector,
                                                 ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                 bool addStartFace = true,
                                                 bool addEndFace = true)
    {
        var mesh = new MeshGeometry3D();

        Int32Collection triangleIndices;
        Point3DCollection positions;
        var normalsCount = _outlinePath.Count;

        // Any generation type with a numeric value above zero makes the smoothed side walls append
        // an extra seam vertex per ring.
        var addTextureCoordinates = textureCoordinatesGenerationType > 0;

        int extraCoordinates = 0;

        Vector3D normalVec;

        // These sizes are only initial capacities; the collections still grow if more items are
        // added.
        if (_useSmoothedNormals)
        {
            var facesPointsCount = 2 + (addStartFace ? 1 : 0) + (addEndFace ? 1 : 0);
            triangleIndices = new Int32Collection(_outlineIndices.Count * facesPointsCount);
            positions = new Point3DCollection(normalsCount * facesPointsCount);
        }
        else
        {
            // Flat sides need four positions per outline edge, so the estimate reserves more per
            // point than the smoothed case.
            var facesPointsCount = 2 + (addStartFace ? 2 : 0) + (addEndFace ? 2 : 0);

            if (_holes != null)
            {
                for (int i = 0; i < _holes.Length; i++)
                    extraCoordinates += _holes[i].Count;

                facesPointsCount -= 2;
                triangleIndices = new Int32Collection(_outlineIndices.Count * facesPointsCount + (extraCoordinates + 1) * 2);
                positions = new Point3DCollection(normalsCount * facesPointsCount + extraCoordinates * 2);
            }
            else
            {
                triangleIndices = new Int32Collection(_outlineIndices.Count * facesPointsCount);
                positions = new Point3DCollection(normalsCount * facesPointsCount);
            }
        }

        // Restores the constructor choice because a previous call may have flipped it through
        // StartNormal.
        _reverseNormals = _initialReverseNormals;

        // When StartNormal points against normal × extrude, the winding is flipped so faces still
        // point outward for the mirrored side axis.
        if (_startNormal != null)
        {
            normalVec = _startNormal.Value;
            var crossProd = Vector3D.CrossProduct(_normalVector, extrudeVector);

            if (Vector3D.DotProduct(normalVec, crossProd) < 0)
                _reverseNormals = !_reverseNormals;
        }
        else
        {
            // Side axis is perpendicular to both the normal and the extrusion, e.g. normal (0,1,0)
            // and extrude (0,0,1) give (1,0,0).
            normalVec = Vector3D.CrossProduct(_normalVector, extrudeVector);

            // A near-zero cross product is rechecked with unit vectors so that a short extrude
            // vector alone does not trigger the parallel-vector exception.
            if (normalVec.LengthSquared < 0.00001)
            {
                Vector3D extrudeDirection = extrudeVector;
                Vector3D normalDirection = _normalVector;

                extrudeDirection.Normalize();
                normalDirection.Normalize();

                if (Vector3D.CrossProduct(extrudeDirection, normalDirection).LengthSquared < 0.00001)
                    throw new Exception("OutlinedExtrudeMesh: offset vector is parallel to NormalVector, please provide a different NormalVector that is not parallel to the offset vector");
            }
        }

        // The side axis must be unit length so outline X values keep their scale.
        normalVec.Normalize();

        var offsetX = offset.X;
        var offsetY = offset.Y;
        var offsetZ = offset.Z;

        // Outline point (2,3) with side axis (1,0,0), normal (0,1,0) and zero offset becomes
        // (2,3,0).
        var points = new Point3D[_outlinePath.Count];
        for (var i = 0; i < _outlinePath.Count; i++)
        {
            var x = _outlinePath[i].X;
            var y = _outlinePath[i].Y;

            points[i] = new Point3D(((x * normalVec.X) + (y * _normalVector.X)) + offsetX,
                                    ((x * normalVec.Y) + (y * _normalVector.Y)) + offsetY,
                                    ((x * normalVec.Z) + (y * _normalVector.Z)) + offsetZ);
        }

        Point3D[][] holePoints;

        // Extra outlines are placed with exactly the same axes and offset as the main outline.
        if (_holes != null)
        {
            holePoints = new Point3D[_holes.Length][];
            for (int j = 0; j < _holes.Length; j++)
            {
                PointCollection holeOutline = _holes[j];
                int pointsCount = holeOutline.Count;
                var point3ds = new Point3D[pointsCount];
                holePoints[j] = point3ds;
                for (int i = 0; i < pointsCount; i++)
                {
                    var x = holeOutline[i].X;
                    var y = holeOutline[i].Y;

                    point3ds[i] = new Point3D(((x * normalVec.X) + (y * _normalVector.X)) + offsetX,
                                    ((x * normalVec.Y) + (y * _normalVector.Y)) + offsetY,
                                    ((x * normalVec.Z) + (y * _normalVector.Z)) + offsetZ);
                }
            }
        }
        else
        {
            holePoints = null;
        }
        

        // Start face positions are added first, so its indices start at 0 and need no offset.
        if (addStartFace)
        {
            for (var i = 0; i < normalsCount; i++)
                positions.Add(points[i]);

            CreateFaceIndices(triangleIndices, _outlineIndices, 0, _reverseNormals);
        }

        // When extra outlines exist they replace the main outline on the side walls, each getting
        // its own ring of positions.
        if (_useSmoothedNormals)
        {
            if (holePoints != null)
            {
                for (int j = 0; j < holePoints.Length; j++)
                {
                    CreateSmoothedFaceNormalPositions(holePoints[j], extrudeVector, triangleIndices, positions, addTextureCoordinates);
                }
            }
            else
            {
                CreateSmoothedFaceNormalPositions(points, extrudeVector, triangleIndices, positions, addTextureCoordinates);
            }
        }
        else if (holePoints != null)
        {
            for (int j = 0; j < holePoints.Length; j++)
            {
                CreateFlatFaceNormalPositions(holePoints[j], extrudeVector, triangleIndices, positions);
            }
        }
        else
        {
            CreateFlatFaceNormalPositions(points, extrudeVector, triangleIndices, positions);
        }

        if (addEndFace)
        {
            // Indices are offset past everything already added, e.g. 4 start positions plus 16
            // flat side positions put the end face at 20..23.
            var baseIndex = positions.Count;

            for (var i = 0; i < normalsCount; i++)
                positions.Add(points[i] + extrudeVector);

            // Opposite winding to the start face because the end face looks the other way along
            // the extrusion.
            CreateFaceIndices(triangleIndices, _outlineIndices, baseIndex, !_reverseNormals);
        }

        mesh.TriangleIndices = triangleIndices;
        mesh.Positions = positions;

        // Runs after Positions and TriangleIndices are assigned, so the generator receives the
        // complete mesh.
        if (textureCoordinatesGenerationType == ExtrudeTextureCoordinatesGenerationType.Cylindrical)
        {
            var textureCoordinates = MeshUtils.GenerateCylindricalTextureCoordinates(mesh, extrudeVector, _normalVector);
            mesh.TextureCoordinates = textureCoordinates;
        }

        return mesh;
    }

    /// <summary>
    /// Each outline edge gets its own four positions (start, next, and both moved by offset), so no
    /// vertex is shared between neighbouring quads; a 4-point outline yields 16 positions and 24
    /// indices.
    /// </summary>
    private void CreateFlatFaceNormalPositions(Point3D[] points, Vector3D offset, Int32Collection triangleIndices, Point3DCollection positions)
    {
        var baseIndex = positions.Count;
        var normalsCount = points.Length;
        for (var i = 0; i < normalsCount; i++)
        {
            // Last edge wraps from the final point back to point 0 to close the wall.
            var endIndex = (i < normalsCount - 1) ? i + 1 : 0;

            positions.Add(points[i]);
            positions.Add(points[endIndex]);
            positions.Add(points[i] + offset);
            positions.Add(points[endIndex] + offset);

            // Quad corners are 0=p[i], 1=p[i+1], 2=p[i]+offset, 3=p[i+1]+offset; the two branches
            // list the same two triangles with opposite winding.
            if (_reverseNormals)
            {
                triangleIndices.Add(baseIndex);
                triangleIndices.Add(baseIndex + 3);
                triangleIndices.Add(baseIndex + 2);
                triangleIndices.Add(baseIndex);
                triangleIndices.Add(baseIndex + 1);
                triangleIndices.Add(baseIndex + 3);
            }
            else
            {
                triangleIndices.Add(baseIndex);
                triangleIndices.Add(baseIndex + 2);
                triangleIndices.Add(baseIndex + 3);
                triangleIndices.Add(baseIndex);
                triangleIndices.Add(baseIndex + 3);
                triangleIndices.Add(baseIndex + 1);
            }

            baseIndex += 4;
        }
    }


    /// <summary>
    /// Adds one bottom ring and one top ring, each point added once, and connects ring index k to
    /// k+1 so neighbouring quads share vertices.
    /// </summary>
    private void CreateSmoothedFaceNormalPositions(Point3D[] points, Vector3D offset, Int32Collection triangleIndices, Point3DCollection positions, bool addTextureCoordinates)
    {
        var normalsCount = points.Length;
        var positionsCount = positions.Count;

        for (var i = 0; i < normalsCount; i++)
            positions.Add(points[i]);

        // Duplicates point 0 at the end of each ring so the wrap-around quad can use separate
        // vertices at the texture seam.
        if (addTextureCoordinates)
            positions.Add(points[0]);

        for (var i = 0; i < normalsCount; i++)
            positions.Add(points[i] + offset);

        if (addTextureCoordinates)
            positions.Add(points[0] + offset);


        var firstAIndex = positionsCount;
        var firstBIndex = firstAIndex + normalsCount;

        var aIndex = firstAIndex;
        var bIndex = firstBIndex;

        // With the bottom duplicate present, the top ring begins one slot later.
        if (addTextureCoordinates)
        {
            firstBIndex++;
            bIndex++;
        }

        // Stops one short of the outline count; the wrap-around quad is added after the loop.
        for (var i = 0; i < normalsCount - 1; i++)
        {
            if (_reverseNormals)
            {
                triangleIndices.Add(aIndex);
                triangleIndices.Add(bIndex + 1);
                triangleIndices.Add(bIndex);

                triangleIndices.Add(aIndex);
                triangleIndices.Add(aIndex + 1);
                triangleIndices.Add(bIndex + 1);
            }
            else
            {
                triangleIndices.Add(aIndex);
                triangleIndices.Add(bIndex);
                triangleIndices.Add(bIndex + 1);

                triangleIndices.Add(aIndex);
                triangleIndices.Add(bIndex + 1);
                triangleIndices.Add(aIndex + 1);
            }

            aIndex++;
            bIndex++;
        }


        // Moves the "first" indices onto the duplicated seam vertices; for n points they become
        // positionsCount+n and positionsCount+2n+1.
        if (addTextureCoordinates)
        {
            firstAIndex += normalsCount;
            firstBIndex += normalsCount;
        }


        // Closing quad joins the last outline point to point 0 (or its duplicate), using the same
        // winding as the loop.
        if (_reverseNormals)
        {
            triangleIndices.Add(aIndex);
            triangleIndices.Add(firstBIndex);
            triangleIndices.Add(bIndex);

            triangleIndices.Add(aIndex);
            triangleIndices.Add(firstAIndex);
            triangleIndices.Add(firstBIndex);
        }
        else
        {
            triangleIndices.Add(aIndex);
            triangleIndices.Add(bIndex);
            triangleIndices.Add(firstBIndex);

            triangleIndices.Add(aIndex);
            triangleIndices.Add(firstBIndex);
            triangleIndices.Add(firstAIndex);
        }
    }


    /// <summary>
    /// Calculates and returns the mesh where the outline is swept along the specified 3D path.
    /// </summary>
    /// <param name="pathPoints">list of 3D points that define the path of the mesh (at least 2 points)</param>
    /// <param name="addStartAndEndFaces">true to add faces to the start and the end of the mesh</param>
    /// <param name="adjustCornerScale">true to scale the outline at the path corners so that the mesh thickness is preserved</param>
    /// <param name="preserveNormalDirection">true to keep the normal vector as the Y axis of the outline along the whole path</param>
    /// <returns>MeshGeometry3D</returns>
    public MeshGeometry3D CreatePathExtrusion(IList<Point3D> pathPoints, bool addStartAndEndFaces, bool adjustCornerScale, bool preserveNormalDirection)
    {
        // A direction needs two points, so shorter paths are rejected.
        if (pathPoints == null) throw new ArgumentNullException("pathPoints");
        if (pathPoints.Count < 2) throw new ArgumentException("pathPoints must contain at least 2 points", "pathPoints");

        if (addStartAndEndFaces && (_outlineIndices == null || _outlineIndices.Count == 0))
            throw new ArgumentException("Start and end faces cannot be added because outline indices are not defined");

        // These fields are read by GetMeshPlanePoints, so they must be set before its first call.
        _adjustCornerScale = adjustCornerScale;
        _preserveNormalDirection = preserveNormalDirection;
        _linePath = pathPoints;

        var mesh = new MeshGeometry3D();

        var vertexCount = _outlinePath.Count;
        var pointsCount = pathPoints.Count;

        var reverseNormals = _initialReverseNormals;
        var useSmoothedNormals = _useSmoothedNormals;

        // Smoothed mode stores one ring per path point; flat mode stores four positions per edge
        // per segment.
        int positionsCapacity;
        if (useSmoothedNormals)
            positionsCapacity = pointsCount * vertexCount;
        else
            positionsCapacity = (pointsCount - 1) * vertexCount * 4;

        int indicesCapacity = (pointsCount - 1) * vertexCount * 6;

        if (addStartAndEndFaces)
        {
            positionsCapacity += 2 * vertexCount;
            indicesCapacity += 2 * _outlineIndices.Count;
        }

        var positions = new Point3DCollection(positionsCapacity);
        var triangleIndices = new Int32Collection(indicesCapacity);

        // Initial frame: Y is the normal, X is perpendicular to the first segment and the normal.
        Vector3D startDirection = pathPoints[1] - pathPoints[0];
        startDirection.Normalize();

        _yAxis = _normalVector;
        _yAxis.Normalize();

        _xAxis = Vector3D.CrossProduct(startDirection, _yAxis);
        _xAxis.Normalize();

        _prevDirection = startDirection;
        _isClosedPath = false;

        // Scaled axes start equal to the plain axes so the first sign comparison has a reference.
        _scaledXAxis = _xAxis;
        _scaledYAxis = _yAxis;

        // Ring for path point 0; each loop iteration builds the next ring and joins it to this
        // one.
        var prevPoints = GetMeshPlanePoints(0);

        for (int pointIndex = 1; pointIndex < pointsCount; pointIndex++)
        {
            var points = GetMeshPlanePoints(pointIndex);

            // Cap positions go in before any side positions so CreateFaceIndices can use offset 0.
            if (addStartAndEndFaces && pointIndex == 1)   // Generate the Start Cap 
            {
                for (var i = 0; i < vertexCount; i++)
                    positions.Add(prevPoints[i]);

                CreateFaceIndices(triangleIndices, _outlineIndices, 0, reverseNormals);
            }

            if (useSmoothedNormals)
            {
                // The first ring is stored only once; later segments reuse the previous segment's
                // top ring as their bottom.
                if (pointIndex == 1)
                {
                    for (var i = 0; i < vertexCount; i++)
                        positions.Add(prevPoints[i]);
                }

                for (var i = 0; i < vertexCount; i++)
                    positions.Add(points[i]);

                // Rings are laid out consecutively, e.g. with 4 outline points and caps, segment 1
                // uses rings starting at 4 and 8, segment 2 at 8 and 12.
                var firstAIndex = (pointIndex - 1) * vertexCount;
                if (addStartAndEndFaces)
                    firstAIndex += vertexCount;

                var firstBIndex = firstAIndex + vertexCount;

                var aIndex = firstAIndex;
                var bIndex = firstBIndex;

                if (reverseNormals)
                {
                    for (var i = 1; i < vertexCount; i++)
                    {
                        triangleIndices.Add(aIndex);
                        triangleIndices.Add(aIndex + 1);
                        triangleIndices.Add(bIndex);

                        triangleIndices.Add(aIndex + 1);
                        triangleIndices.Add(bIndex + 1);
                        triangleIndices.Add(bIndex);

                        aIndex++;
                        bIndex++;
                    }

                    // Closing quad joins the last outline point back to point 0 of both rings.
                    triangleIndices.Add(aIndex);
                    triangleIndices.Add(firstAIndex);
                    triangleIndices.Add(bIndex);

                    triangleIndices.Add(bIndex);
                    triangleIndices.Add(firstAIndex);
                    triangleIndices.Add(firstBIndex);
                }
                else
                {
                    for (var i = 1; i < vertexCount; i++)
                    {
                        triangleIndices.Add(aIndex);
                        triangleIndices.Add(bIndex);
                        triangleIndices.Add(aIndex + 1);

                        triangleIndices.Add(aIndex + 1);
                        triangleIndices.Add(bIndex);
                        triangleIndices.Add(bIndex + 1);

                        aIndex++;
                        bIndex++;
                    }

                    triangleIndices.Add(aIndex);
                    triangleIndices.Add(bIndex);
                    triangleIndices.Add(firstAIndex);

                    triangleIndices.Add(bIndex);
                    triangleIndices.Add(firstBIndex);
                    triangleIndices.Add(firstAIndex);
                }
            }
            else
            {
                // Flat mode repeats the four-positions-per-edge layout of
                // CreateFlatFaceNormalPositions between the two path rings.
                var baseIndex = positions.Count;

                for (var i = 0; i < vertexCount; i++)
                {
                    var endIndex = (i < vertexCount - 1) ? i + 1 : 0;

                    positions.Add(prevPoints[i]);
                    positions.Add(prevPoints[endIndex]);
                    positions.Add(points[i]);
                    positions.Add(points[endIndex]);

                    if (reverseNormals)
                    {
                        triangleIndices.Add(baseIndex);
                        triangleIndices.Add(baseIndex + 3);
                        triangleIndices.Add(baseIndex + 2);
                        triangleIndices.Add(baseIndex);
                        triangleIndices.Add(baseIndex + 1);
                        triangleIndices.Add(baseIndex + 3);
                    }
                    else
                    {
                        triangleIndices.Add(baseIndex);
                        triangleIndices.Add(baseIndex + 2);
                        triangleIndices.Add(baseIndex + 3);
                        triangleIndices.Add(baseIndex);
                        triangleIndices.Add(baseIndex + 3);
                        triangleIndices.Add(baseIndex + 1);
                    }

                    baseIndex += 4;
                }
            }

            // End cap gets its own copy of the last ring, with the winding reversed relative to
            // the start cap.
            if (addStartAndEndFaces && (pointIndex == pointsCount - 1))   // Generate End Cap 
            {
                var baseIndex = positions.Count;

                for (var i = 0; i < vertexCount; i++)
                    positions.Add(points[i]);

                CreateFaceIndices(triangleIndices, _outlineIndices, baseIndex, !reverseNormals);
            }

            // The current ring becomes the bottom of the next segment.
            prevPoints = points;
        }


        mesh.TriangleIndices = triangleIndices;
        mesh.Positions = positions;

        return mesh;
    }


    /// <summary>
    /// Builds the outline ring for one path point from the previous and next path points, then
    /// stores the new frame for the following call.
    /// </summary>
    private Point3D[] GetMeshPlanePoints(int pointIndex)
    {
        Vector3D direction;
        var vertexCount = _outlinePath.Count;
        var pathPointsCount = _linePath.Count;

        Point3D point1;
        Point3D pointA = _linePath[pointIndex];
        Point3D point2;

        // At the last point of an open path the next point is mirrored, e.g. previous (0,0,0) and
        // current (0,0,5) give (0,0,10).
        if (pointIndex == pathPointsCount - 1 && pointIndex > 0)
        {
            point1 = _linePath[pointIndex - 1];

            if (_isClosedPath)
                point2 = _linePath[0];
            else
                point2 = pointA + (pointA - point1);
        }
        else
        {
            point2 = _linePath[pointIndex + 1];

            // At the first point of an open path the previous point is mirrored so both segments
            // share the first segment's direction.
            if (pointIndex == 0)
            {
                if (_isClosedPath)
                    point1 = _linePath[pathPointsCount - 1];
                else
                    point1 = pointA - (point2 - pointA);
            }
            else
                point1 = _linePath[pointIndex - 1];
        }

        Vector3D prevSegment = pointA - point1;
        prevSegment.Normalize();

        Vector3D nextSegment = point2 - pointA;
        nextSegment.Normalize();

        // Averaging the two unit segments gives the bisecting direction through the corner.
        direction = (prevSegment + nextSegment) * 0.5;
        direction.Normalize();

        Vector3D xAxis;
        Vector3D yAxis;
        Vector3D scaledXAxis;
        Vector3D scaledYAxis;

        // Keeps Y fixed to the normal; if the next segment is within about 18 degrees of it, the
        // previous X is reused because the cross product would be nearly zero.
        if (_preserveNormalDirection)
        {
            yAxis = _normalVector;

            double dotNormal = Vector3D.DotProduct(nextSegment, yAxis);
            if (dotNormal > 0.95 || dotNormal < -0.95)
            {
                xAxis = _xAxis;
            }
            else
            {
                xAxis = Vector3D.CrossProduct(nextSegment, yAxis);
                xAxis.Normalize();
            }
        }
        else
        {
            // The previous axis that is less aligned with the next segment seeds the cross
            // products, which keeps them away from zero length and carries the frame along without
            // sudden twists.
            var dotX = Vector3D.DotProduct(nextSegment, _xAxis);
            var dotY = Vector3D.DotProduct(nextSegment, _yAxis);

            if (Math.Abs(dotX) < Math.Abs(dotY))
            {
                yAxis = Vector3D.CrossProduct(_xAxis, nextSegment);
                xAxis = Vector3D.CrossProduct(nextSegment, yAxis);
            }
            else
            {
                xAxis = Vector3D.CrossProduct(nextSegment, _yAxis);
                yAxis = Vector3D.CrossProduct(xAxis, nextSegment);
            }

            xAxis.Normalize();
            yAxis.Normalize();
        }

        // Averaging old and new axes tilts the ring into the plane that bisects the corner.
        scaledXAxis = _xAxis + xAxis;
        scaledXAxis.Normalize();

        scaledYAxis = _yAxis + yAxis;
        scaledYAxis.Normalize();

        // While the path keeps moving forward, the scaled axes are flipped when needed so they
        // point the same way as the previous ring and do not invert the outline.
        if (Vector3D.DotProduct(_prevDirection, direction) > 0)
        {
            if (Vector3D.DotProduct(scaledYAxis, _scaledYAxis) < 0)
                scaledYAxis *= -1;

            if (Vector3D.DotProduct(scaledXAxis, _scaledXAxis) < 0)
                scaledXAxis *= -1;
        }

        if (_adjustCornerScale)
        {
            // Stretching X by 1/cos(half the corner angle) keeps wall thickness at corners, e.g. a
            // 90° turn gives cos 45° ≈ 0.707 and a stretch of about 1.41.
            double scale = Math.Cos(GetProjectedAngle(_xAxis, xAxis, _yAxis) * 0.5);
            // The 0.25 floor limits the stretch to 4x, which applies to turns sharper than about
            // 151°.
            if (scale < 0.25)
                scale = 0.25;

            scaledXAxis /= scale;

            if (!_preserveNormalDirection)
            {
                // Measuring against both yAxis and -yAxis ignores a sign flip of the new Y axis,
                // so only the real tilt is scaled.
                double angle1 = Math.Abs(GetProjectedAngle(_yAxis, yAxis, _xAxis));
                double angle2 = Math.Abs(GetProjectedAngle(_yAxis, -yAxis, _xAxis));

                scale = Math.Cos(Math.Min(angle1, angle2) * 0.5);
                if (scale < 0.25)
                    scale = 0.25;

                scaledYAxis /= scale;
            }
        }

        // Stored for the next call, which compares its new frame against these.
        _xAxis = xAxis;
        _yAxis = yAxis;
        _scaledXAxis = scaledXAxis;
        _scaledYAxis = scaledYAxis;
        _prevDirection = direction;

        var points = new Point3D[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            var x = _outlinePath[i].X;
            var y = _outlinePath[i].Y;

            // Uses the possibly stretched axes, so the corner scale affects only these points.
            points[i] = new Point3D((x * _scaledXAxis.X) + (y * _scaledYAxis.X) + pointA.X,
                                    (x * _scaledXAxis.Y) + (y * _scaledYAxis.Y) + pointA.Y,
                                    (x * _scaledXAxis.Z) + (y * _scaledYAxis.Z) + pointA.Z);
        }

        // Stored scaled axes are brought back to unit length; the stretch applies to this ring
        // only.
        if (_adjustCornerScale)
        {
            _scaledXAxis.Normalize();
            _scaledYAxis.Normalize();
        }

        return points;
    }


    /// <summary>
    /// Removes the component along axis from both vectors and returns the angle between what
    /// remains, in radians.
    /// </summary>
    private static double GetProjectedAngle(Vector3D vector1, Vector3D vector2, Vector3D axis)
    {
        Vector3D projected1 = vector1 - axis * Vector3D.DotProduct(vector1, axis);
        projected1.Normalize();

        Vector3D projected2 = vector2 - axis * Vector3D.DotProduct(vector2, axis);
        projected2.Normalize();

        double dotProduct = Vector3D.DotProduct(projected1, projected2);

        // Any result at or beyond ±1 returns 0, including exactly opposite vectors, which also
        // keeps Acos from receiving a value rounded out of its domain.
        if (dotProduct >= 1 || dotProduct <= -1)
            return 0;

        return Math.Acos(dotProduct);
    }


    /// <summary>
    /// Helper method that creates triangle indices for the specified outlineIndices.
    /// </summary>
    /// <param name="triangleIndices">Int32Collection that will be updated with new Int32 indices</param>
    /// <param name="outlineIndices">the collection of outline path indices that will be used for the face indices</param>
    /// <param name="offset">indices offset (so that we can reuse outlineIndices collection directly without needing to adjust indices for the offset</param>
    /// <param name="reverseFacesNormals">set to true to invert mesh normal</param>
    private static void CreateFaceIndices(Int32Collection triangleIndices, IList<int> outlineIndices, int offset, bool reverseFacesNormals)
    {
        // Reversed mode reads the indices in groups of three and swaps the last two of each
        // triangle; the other mode copies them in order, each shifted by offset.
        if (reverseFacesNormals)
        {
            for (var i = 0; i < outlineIndices.Count; i += 3)
            {
                triangleIndices.Add(outlineIndices[i] + offset);
                triangleIndices.Add(outlineIndices[i + 2] + offset);
                triangleIndices.Add(outlineIndices[i + 1] + offset);
            }
        }
        else
        {
            for (int i = 0; i < outlineIndices.Count; i++)
            {
                triangleIndices.Add(outlineIndices[i] + offset);
            }
        }
    }
}
