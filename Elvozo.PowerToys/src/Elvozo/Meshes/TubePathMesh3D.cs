using System;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Utilities;
using System.Diagnostics;
using System.Windows.Media;

namespace Elvozo.Meshes
{
    /// <summary>
    /// TubePathMesh3D generates the tube along path.
    /// </summary>
    public class TubePathMesh3D : IMesh3D
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Point3DCollection _pathPositions;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double _radius;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isTubeClosed;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isPathClosed;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _generateTextureCoordinates;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PointCollection _pathPositionTextureCoordinates;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _segments;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MeshGeometry3D _geometry;

        /// <summary>
        /// Returns generated MeshGeometry3D.
        /// </summary>
        public MeshGeometry3D Geometry
        {
            get
            {
                if (_geometry == null)
                    CreateGeometry();

                return _geometry;
            }
        }

        /// <summary>
        /// TubePathMesh3D constructor
        /// </summary>
        /// <param name="pathPositions">Specifies the points of the tube's path</param>
        /// <param name="radius">Specifies the radius of the tube</param>
        /// <param name="isTubeClosed">true to close the tube (to create solid object)</param>
        /// <param name="isPathClosed">true to close the path to specify rings or wheels</param>
        /// <param name="generateTextureCoordinates">true to generate texture coordinates.</param>
        /// <param name="segments">Specifies the number of polygons around the tube</param>
        public TubePathMesh3D(Point3DCollection pathPositions, double radius, bool isTubeClosed, bool isPathClosed, bool generateTextureCoordinates, int segments)
        {
            if (segments < 3)
                throw new ArgumentException("The TubePathMesh3D requires that there are at least 3 segments", nameof(segments));

            if (pathPositions == null || pathPositions.Count <= 0)
                throw new ArgumentException("The TubePathMesh3D requires at least 2 pathPositions", nameof(pathPositions));

            if (pathPositions.Count < 2)
                throw new ArgumentException("The TubePathMesh3D requires at least 2 path points", nameof(pathPositions));

            if (radius < 0)
                throw new ArgumentException("The tube radius cannot be negative", nameof(radius));


            _pathPositions = pathPositions;
            _radius = radius;
            _isTubeClosed = isTubeClosed;
            _isPathClosed = isPathClosed;

            _generateTextureCoordinates = generateTextureCoordinates;
            _segments = segments;
        }

        /// <summary>
        /// TubePathMesh3D constructor that enables specifying TextureCoordinates for pathPositions
        /// </summary>
        /// <param name="pathPositions">Specifies the points of the tube's path</param>
        /// <param name="pathPositionTextureCoordinates">Specifies the texture coordinates for the points for the tube's path</param>
        /// <param name="radius">Specifies the radius of the tube</param>
        /// <param name="isTubeClosed">true to close the tube (to create solid object)</param>
        /// <param name="isPathClosed">true to close the path to specify rings or wheels</param>
        /// <param name="segments">Specifies the number of polygons around the tube</param>
        public TubePathMesh3D(Point3DCollection pathPositions, PointCollection pathPositionTextureCoordinates, double radius, bool isTubeClosed, bool isPathClosed, int segments)
            : this(pathPositions, radius, isTubeClosed, isPathClosed, true, segments)
        {
            if (pathPositionTextureCoordinates == null || pathPositionTextureCoordinates.Count == 0)
                throw new ArgumentException("The pathPositionTextureCoordinates cannot be null or empty", nameof(pathPositionTextureCoordinates));

            if (pathPositionTextureCoordinates.Count < pathPositions.Count)
            {
                pathPositionTextureCoordinates = new PointCollection(pathPositionTextureCoordinates);

                var countDiff = pathPositions.Count - pathPositionTextureCoordinates.Count;
                var lastItem = pathPositionTextureCoordinates[pathPositionTextureCoordinates.Count - 1];

                for (int i = 0; i < countDiff; i++)
                {
                    pathPositionTextureCoordinates.Add(lastItem);
                }
            }

            _pathPositionTextureCoordinates = pathPositionTextureCoordinates;
        }

        private void CreateGeometry()
        {
            var pathCount = _pathPositions.Count;
            var traingulatedCircleLength = _segments;

            var positionsCount = traingulatedCircleLength * pathCount;
            if (_isPathClosed)
                positionsCount += traingulatedCircleLength;

            var allPositions          = new Point3DCollection(positionsCount);
            var allTriangleIndices    = new Int32Collection((pathCount - (_isPathClosed ? 0 : 1)) * _segments * 2 * 3 + (_isTubeClosed ? (_segments - 2) * 2 * 3 : 0));
            var normals               = new Vector3DCollection(allPositions.Count);
            PointCollection textureCoordinates;

            if (_generateTextureCoordinates)
                textureCoordinates = new PointCollection(positionsCount);
            else
                textureCoordinates = null;

            Point3DCollection usedPathPositions;
            if (_isPathClosed)
            {
                usedPathPositions = new Point3DCollection(_pathPositions);

                // When we use closed path, we must add the first position to the end as well - this will close the path
                usedPathPositions.Add(_pathPositions[0]);
                pathCount++;
            }
            else
            {
                usedPathPositions = _pathPositions;
            }

            double[] usedCosAngles, usedSinAngles;
            SinCosCache.GetSinCosTable(traingulatedCircleLength, out usedCosAngles, out usedSinAngles);

            Point3D lastPathPoint  = usedPathPositions[0];
            Point3D thisPathPoint  = usedPathPositions[1];
            Vector3D lastPathDir   = default(Vector3D);
            Vector3D thisPathDir   = thisPathPoint - lastPathPoint;
            thisPathDir.Normalize();

            var usedDrawingCircleRadius = _radius;

            Vector3D pathRightVector, pathUpVector;
            MathUtils.GetPerpendicularVectors(thisPathDir, out pathRightVector, out pathUpVector);

            // Make algorithm:
            // 1. compute path direction as a vector from thisPathPoint to next path point. The path dir is (thisPathDir + lastPathDir) / 2
            //    For the last item we use the direction from the previous point (or the average with the first direction when the path is closed)
            //    For the first item we compute dir from first point to second point (or the average with the last direction when the path is closed)
            // 2. compute "circle plane" - the plane perpendicular to the path direction
            // 3. Compute the right and up vectors of the circle plane (using cross products or MathUtils.GetPerpendicularVectors)
            // 4. Compute the points for the circle: EndPoint = Position + (usedCosAngles[i] * RightDir * _radius) - (usedSinAngles[i] * upDir * _radius)   (where radius is the radius of the tube)


            for (int pathIndex = 0; pathIndex < pathCount; pathIndex++)
            {
                Vector3D circlePlaneDirection;
                if (pathIndex == 0)
                {
                    if (_isPathClosed) // When path is closed, we take average of vector between last and first point to compute startPathDir
                    {
                        var secondToLastPathDir = usedPathPositions[pathCount - 1] - usedPathPositions[pathCount - 2];
                        secondToLastPathDir.Normalize();

                        circlePlaneDirection = ((thisPathDir + secondToLastPathDir) * 0.5);
                    }
                    else
                    {
                        circlePlaneDirection = thisPathDir;
                    }
                }
                else if (pathIndex == pathCount - 1)
                {
                    if (_isPathClosed) // When path is closed, we take average of vector between last and first point to compute startPathDir
                    {
                        var firstPathDir = usedPathPositions[1] - usedPathPositions[0];
                        firstPathDir.Normalize();

                        circlePlaneDirection = ((lastPathDir + firstPathDir) * 0.5);
                    }
                    else // When the path is not closed we just take the direction from last point
                    {
                        circlePlaneDirection = lastPathDir;
                    }
                }
                else
                {
                    thisPathPoint = usedPathPositions[pathIndex + 1];
                    thisPathDir = thisPathPoint - lastPathPoint;
                    thisPathDir.Normalize();

                    circlePlaneDirection = ((lastPathDir + thisPathDir) * 0.5);
                }


                // Compute the normal to the path dir
                pathRightVector = Vector3D.CrossProduct(pathUpVector, circlePlaneDirection);
                if (pathRightVector.LengthSquared > 0.000001) // VERY IMPORTANT: when pathRightDir is almost 0 - we need to choose different up or forward vector (we need the check for next position)
                {
                    pathUpVector = Vector3D.CrossProduct(circlePlaneDirection, pathRightVector);
                }
                else if (pathRightVector.LengthSquared <= 0.000001)
                {
                    MathUtils.GetPerpendicularVectors(circlePlaneDirection, out pathRightVector, out pathUpVector);
                }

                pathRightVector.Normalize();
                pathUpVector.Normalize();

                for (int segmentIndex = 0; segmentIndex < _segments; segmentIndex++)
                {
                    double xCos = usedCosAngles[segmentIndex],
                        ySin = usedSinAngles[segmentIndex];

                    // In the first step compute the RightDir part
                    var xPart = xCos * pathRightVector.X - (ySin * pathUpVector.X);
                    var yPart = xCos * pathRightVector.Y - (ySin * pathUpVector.Y);
                    var zPart = xCos * pathRightVector.Z - (ySin * pathUpVector.Z);

                    // Then multiply by tube's cross section _radius
                    xPart *= usedDrawingCircleRadius;
                    yPart *= usedDrawingCircleRadius;
                    zPart *= usedDrawingCircleRadius;

                    var endPoint = new Point3D(lastPathPoint.X + xPart, lastPathPoint.Y + yPart, lastPathPoint.Z + zPart);

                    allPositions.Add(endPoint);
                    
                    // The normal is the normalized offset from the path point to the position on the circle
                    var normal = new Vector3D(xPart, yPart, zPart);
                    normal.Normalize();
                    normals.Add(normal);

                    if (textureCoordinates != null)
                    {
                        // try to copy the pathPositionTextureCoordinates to textureCoordinates (the ring that closes the path is at the first position)
                        if (_pathPositionTextureCoordinates != null)
                        {
                            textureCoordinates.Add(_pathPositionTextureCoordinates[pathIndex % _pathPositions.Count]);
                        }
                        else
                        {
                            // textureCoordinates are computed uniformly
                            textureCoordinates.Add(new System.Windows.Point(((double)segmentIndex / _segments), ((double)pathIndex / (pathCount - 1))));
                        }
                    }
                }

                if (textureCoordinates != null)
                {
                    // when we wrap around repeated textures - we need to add TextureCoordinates that are not in the calculated position
                    allPositions.Add(allPositions[allPositions.Count - _segments]);
                    normals.Add(normals[allPositions.Count - _segments - 1]);

                    if (_pathPositionTextureCoordinates != null)
                        textureCoordinates.Add(_pathPositionTextureCoordinates[pathIndex % _pathPositions.Count]);
                    else
                        textureCoordinates.Add(new System.Windows.Point(1, ((double)pathIndex / (pathCount - 1))));
                }

                lastPathPoint = thisPathPoint; // reset last path point - this way we don't need to do thisPathPoint = usedPathPositions[pathIndex + 1]; in the next loop over path points
                lastPathDir = thisPathDir; // persist the path direction for the next path point
            }

            if (_isTubeClosed)
            {
                var top = 0;
                for (int j = 1; j < _segments - 1; j++)
                {
                    allTriangleIndices.Add(top);
                    allTriangleIndices.Add(j + 1);
                    allTriangleIndices.Add(j);
                }
            }

            var triangleIndexStart  = 0;
            var triangleIndexStart2 = _segments;

            if (textureCoordinates != null)
            {
                triangleIndexStart2++; // we have an extra vertex because of repeated texturing on the side

                for (int j = 0; j < pathCount - 1; j++)
                {
                    var start = triangleIndexStart;
                    var start2 = triangleIndexStart2;

                    for (int i = 1; i < _segments; i++)
                    {
                        allTriangleIndices.Add(start);
                        allTriangleIndices.Add(start + 1);
                        allTriangleIndices.Add(start2);

                        allTriangleIndices.Add(start + 1);
                        allTriangleIndices.Add(start2 + 1);
                        allTriangleIndices.Add(start2);

                        start++;
                        start2++;
                    }

                    // We need to add two more triangles because the repeated texture coordinates on the side
                    // because the last triangle has one vertex that is one more step in the texture coordinates
                    allTriangleIndices.Add(start);
                    allTriangleIndices.Add(triangleIndexStart2 - 1);
                    allTriangleIndices.Add(start2);

                    allTriangleIndices.Add(start2);
                    allTriangleIndices.Add(triangleIndexStart2 - 1);
                    allTriangleIndices.Add(triangleIndexStart2 + _segments);


                    triangleIndexStart += (_segments + 1);
                    triangleIndexStart2 += (_segments + 1);
                }
            }
            else
            {
                for (int j = 0; j < pathCount - 1; j++)
                {
                    var start = triangleIndexStart;
                    var start2 = triangleIndexStart2;
                    for (int i = 1; i < _segments; i++)
                    {
                        allTriangleIndices.Add(start);
                        allTriangleIndices.Add(start + 1);
                        allTriangleIndices.Add(start2);

                        allTriangleIndices.Add(start + 1);
                        allTriangleIndices.Add(start2 + 1);
                        allTriangleIndices.Add(start2);

                        start++;
                        start2++;
                    }

                    allTriangleIndices.Add(start);
                    allTriangleIndices.Add(triangleIndexStart);
                    allTriangleIndices.Add(start2);

                    allTriangleIndices.Add(start2);
                    allTriangleIndices.Add(triangleIndexStart);
                    allTriangleIndices.Add(triangleIndexStart2);


                    triangleIndexStart += _segments;
                    triangleIndexStart2 += _segments;
                }
            }

            if (_isTubeClosed)
            {
                var positionsStart = allPositions.Count - _segments;
                for (int i = 1; i < _segments - 1; i++)
                {
                    allTriangleIndices.Add(positionsStart);
                    allTriangleIndices.Add(positionsStart + i);
                    allTriangleIndices.Add(positionsStart + i + 1);
                }
            }

            _geometry = new MeshGeometry3D();
            _geometry.Positions = allPositions;
            _geometry.TriangleIndices = allTriangleIndices;
            _geometry.Normals = normals;

            if (textureCoordinates != null)
                _geometry.TextureCoordinates = textureCoordinates;
        }
    }
}
