/*
 * Builds a WPF MeshGeometry3D for a tube whose bottom and top can have different inner and outer
 * radii, optionally cut to an arc between a start and an end angle. The constructors check and
 * store the parameters, and nothing is generated until Geometry is first read. That first read
 * picks one of three builders: a flat ring when height is zero or negative, a solid cylinder
 * handed to LatheMesh3D when both inner radii are zero, and otherwise the full tube. The result is
 * cached in m_geometry, and only a change of CreatePolygonIndices clears it. Each builder sweeps
 * the circle using two vectors perpendicular to the height direction and, when enabled, also sets
 * polygon indices that outline the shape.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;
using Elvozo.Common;
using System.Windows;

namespace Elvozo.Meshes
{
    /// <summary>
    /// Class that creates a 3D tube (with ring bottom and top) mesh. TubeMesh3D implements the IMesh3D interface.
    /// <para>
    /// The tube can also be created with start and end angle - see the constructor parameters.
    /// </para>
    /// </summary>
    public class TubeMesh3D : IMesh3D
    {
        #region Private fields

        /// <summary>
        /// Center of the bottom cap; the top cap's center is found by moving m_height along the
        /// normalized height direction.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Point3D m_bottomCenterPosition;
        /// <summary>
        /// Stored as given and not required to be unit length; each builder normalizes a local
        /// copy, which leaves this field unchanged because Vector3D is a struct.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Vector3D m_heightDirection;

        /// <summary>
        /// The constructor has already swapped each inner/outer pair where needed, so inner is
        /// never larger than outer at the same end.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_topInnerRadius;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_topOuterRadius;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_bottomOuterRadius;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_bottomInnerRadius;
        /// <summary>
        /// Not validated: zero or any negative value makes Geometry build a flat ring instead of a
        /// tube.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_height;

        /// <summary>
        /// At least 3, enforced by the constructor; it is the number of vertex columns around the
        /// circle, not the number of quads, for partial arcs.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int m_segments;

        /// <summary>
        /// Lazily built mesh; null means it must be regenerated on the next read of Geometry.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private MeshGeometry3D m_geometry;

        /// <summary>
        /// Tri-state override: null falls back to MeshUtils.CreatePolygonIndicesByDefault, while
        /// true or false wins over that default.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool? m_createPolygonIndices;

        /// <summary>
        /// Angles in degrees; only exactly 0 and 360 together count as a full tube, so -180..180 or
        /// 0..720 is built as an open arc with separate first and last columns.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_startAngle;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double m_endAngle;

        #endregion

        /// <summary>
        /// When not null, it overrides the <see cref="Elvozo.Utilities.MeshUtils.CreatePolygonIndicesByDefault">MeshUtils.CreatePolygonIndicesByDefault</see>.
        /// <para>
        /// Setting this to true will set the PolygonIndices of the created MeshGeometry3D mesh.
        /// </para>
        /// </summary>
        public bool? CreatePolygonIndices
        {
            get { return m_createPolygonIndices; }
            set
            {
                // Setting the same value again returns early, so an already built mesh stays
                // cached.
                if (m_createPolygonIndices == value)
                    return;

                m_createPolygonIndices = value;
                // Dropping the cached mesh makes the next Geometry read rebuild it with the new
                // polygon index setting; no other member clears this cache.
                m_geometry = null;
            }
        }

        /// <summary>
        /// Property that returns the Tube mesh object.
        /// <para>
        /// Once this property is accessed, the generator will actually generate the mesh and return it.
        /// The generator will not generate the mesh if the Geometry property is not used. So you can prepare several
        /// generators with different parameters and only use them once you need them.
        /// </para>
        /// </summary>
        public MeshGeometry3D Geometry
        {
            get
            {
                // The builder choice is made only when the mesh is built; a zero height wins over
                // zero inner radii, so a zero-height shape with no hole is still built by the ring
                // path.
                if (m_geometry == null)
                {
                    // Special cases: 
                    // 1. m_height is 0 means creating a ring
                    if (m_height <= 0)
                        CreateRingGeometry();
                    // 2. inner radius is 0 means creating a cylinder
                    else if (MathUtils.IsZero(m_bottomInnerRadius) && MathUtils.IsZero(m_topInnerRadius))
                        CreateCylinderGeometry();
                    else
                        CreateTubeGeometry();
                }

                // Later reads return the same MeshGeometry3D instance until CreatePolygonIndices
                // changes.
                return m_geometry;
            }
        }




        /// <summary>
        /// TubeMesh3D constructor
        /// </summary>
        /// <param name="bottomCenterPosition">Bottom center position</param>
        /// <param name="outerRadius">Outer radius (the same for top and bottom)</param>
        /// <param name="innerRadius">Inner radius (the same for top and bottom)</param>
        /// <param name="height">Height</param>
        /// <param name="segments">Number of segments</param>
        public TubeMesh3D(Point3D bottomCenterPosition, double outerRadius, double innerRadius, double height, int segments)
            : this(bottomCenterPosition, Constants.UpVector, outerRadius, innerRadius, outerRadius, innerRadius, height, segments, 0, 360)
        {
        }


        /// <summary>
        /// TubeMesh3D constructor
        /// </summary>
        /// <param name="bottomCenterPosition">Bottom center position</param>
        /// <param name="heightDirection">heightDirection</param>
        /// <param name="outerRadius">Outer radius (the same for top and bottom)</param>
        /// <param name="innerRadius">Inner radius (the same for top and bottom)</param>
        /// <param name="height">Height</param>
        /// <param name="segments">Number of segments</param>
        public TubeMesh3D(Point3D bottomCenterPosition, Vector3D heightDirection, double outerRadius, double innerRadius, double height, int segments)
            : this(bottomCenterPosition, heightDirection, outerRadius, innerRadius, outerRadius, innerRadius, height, segments, 0, 360)
        {
        }

        /// <summary>
        /// TubeMesh3D constructor
        /// </summary>
        /// <param name="bottomCenterPosition">Bottom center position</param>
        /// <param name="heightDirection">heightDirection</param>
        /// <param name="bottomOuterRadius">Bottom outer radius</param>
        /// <param name="bottomInnerRadius">Bottom inner radius</param>
        /// <param name="topOuterRadius">Top outer radius</param>
        /// <param name="topInnerRadius">Top inner radius</param>
        /// <param name="height">Height</param>
        /// <param name="segments">Number of segments</param>
        /// <param name="startAngle">Start angle in degrees</param>
        /// <param name="endAngle">End angle in degrees</param>
        public TubeMesh3D(Point3D bottomCenterPosition, Vector3D heightDirection, 
                          double bottomOuterRadius, double bottomInnerRadius, 
                          double topOuterRadius, double topInnerRadius, 
                          double height, int segments, double startAngle = 0, double endAngle = 360)
        {
            // Fewer than 3 columns could not enclose any area; the partial-arc angle step also
            // divides by segments - 1.
            if (segments < 3)
                throw new ArgumentException(StringRes.SegmentsMustBeLargerThan2, StringRes.segments);

            if (bottomOuterRadius < 0)
                throw new ArgumentException(StringRes.RadiusMustBeNonnegative, StringRes.bottomOuterRadius);
            if (bottomInnerRadius < 0)
                throw new ArgumentException(StringRes.RadiusMustBeNonnegative, StringRes.bottomInnerRadius);

            if (topOuterRadius < 0)
                throw new ArgumentException(StringRes.RadiusMustBeNonnegative, StringRes.topOuterRadius);
            if (topInnerRadius < 0)
                throw new ArgumentException(StringRes.RadiusMustBeNonnegative, StringRes.topInnerRadius);

            // An inverted pair is silently swapped instead of rejected, for example inner 5 and
            // outer 2 become inner 2 and outer 5.
            if (bottomInnerRadius > bottomOuterRadius)
            {
                double temp = bottomInnerRadius;
                bottomInnerRadius = bottomOuterRadius;
                bottomOuterRadius = temp;
            }
            if (topInnerRadius > topOuterRadius)
            {
                double temp = topInnerRadius;
                topInnerRadius = topOuterRadius;
                topOuterRadius = temp;
            }

            // Height, height direction and angles are stored without checks; their edge cases are
            // handled, or not, inside the builders.
            m_bottomCenterPosition = bottomCenterPosition;
            m_heightDirection = heightDirection;

            m_bottomOuterRadius = bottomOuterRadius;
            m_bottomInnerRadius = bottomInnerRadius;

            m_topOuterRadius = topOuterRadius;
            m_topInnerRadius = topInnerRadius;

            m_height = height;
            m_segments = segments;

            m_startAngle = startAngle;
            m_endAngle = endAngle;
        }


        /// <summary>
        /// Internal method that creates the tube geometry where outer and inner radius are different.
        /// </summary>
        private void CreateTubeGeometry()
        {
            // Vertex layout: 4 cap vertices per column (bottom inner, bottom outer, top inner, top
            // outer), then 4 side copies per column, then 4 seam copies of the first side column.
            m_geometry = new MeshGeometry3D();

            Int32Collection triangleIndices;
            
            Point3DCollection positions = m_geometry.Positions;
            triangleIndices = m_geometry.TriangleIndices;
            Vector3DCollection normals = m_geometry.Normals;
            PointCollection textureCoordinates = m_geometry.TextureCoordinates;
            double u;

            int segments = m_segments;

            // Exact floating-point comparison: only the default 0..360 range uses the shared table
            // and the closing triangles back to column 0.
            bool fullTube = (m_startAngle == 0 && m_endAngle == 360);

            double[] sinCache, cosCache;


            // In the full case the closing triangles below join the last column to column 0, so
            // the table's columns do not repeat the start angle at the end.
            if(fullTube)
                SinCosCache.GetSinCosTable(segments, out sinCache, out cosCache);
            else
            {
                var startAngleRad = (m_startAngle * System.Math.PI / 180);
                // Spreads the columns over the arc including both ends, for example start 0, end
                // 90 and 4 segments give a 30-degree step and columns at 0, 30, 60 and 90 degrees.
                var angleStep = (m_endAngle - m_startAngle) * System.Math.PI / (180 * (segments - 1));
                sinCache = new double[segments];
                cosCache = new double[segments];

                for (int i = 0; i < segments; i++)
                {
                    sinCache[i] = System.Math.Sin(startAngleRad);
                    cosCache[i] = System.Math.Cos(startAngleRad);
                    startAngleRad += angleStep;
                }
            }
        

            // Shrinks the cap texture circle for the inner edge using the average inner-to-outer
            // ratio of both ends, for example inner 1 and outer 2 at both ends give 0.5.
            double radiusRatio = (m_topInnerRadius + m_bottomInnerRadius) / (m_topOuterRadius + m_bottomOuterRadius);

            Vector3D normalizedHeightDirection = m_heightDirection;
            normalizedHeightDirection.Normalize();

            // Bottom cap normals point opposite to the height direction and top cap normals point
            // along it, so each cap faces outward.
            Vector3D reversedNormalizedHeightDirection = new Vector3D(-normalizedHeightDirection.X, -normalizedHeightDirection.Y, -normalizedHeightDirection.Z);

            Vector3D perpendicularVector1, perpendicularVector2;
            MathUtils.GetPerpendicularVectors(normalizedHeightDirection, out perpendicularVector1, out perpendicularVector2);

            double v1X = perpendicularVector1.X;
            double v1Y = perpendicularVector1.Y;
            double v1Z = perpendicularVector1.Z;

            // Using the negated second perpendicular sets the direction at angle 0 to
            // -perpendicularVector2, and the sine term moves it toward perpendicularVector1.
            double v2X = -perpendicularVector2.X;
            double v2Y = -perpendicularVector2.Y;
            double v2Z = -perpendicularVector2.Z;

            double posX = m_bottomCenterPosition.X;
            double posY = m_bottomCenterPosition.Y;
            double posZ = m_bottomCenterPosition.Z;

            // Top center equals bottom center plus height times the unit height direction, so the
            // stored direction's length does not scale the tube.
            double topPosX = m_bottomCenterPosition.X + normalizedHeightDirection.X * m_height;
            double topPosY = m_bottomCenterPosition.Y + normalizedHeightDirection.Y * m_height;
            double topPosZ = m_bottomCenterPosition.Z + normalizedHeightDirection.Z * m_height;

            int vertCount = 0;

            for (var i = 0; i < segments; i++)
            {
                // positions
                double sin = sinCache[i];
                double cos = cosCache[i];

                double sinDirV1X = sin * v1X;
                double sinDirV1Y = sin * v1Y;
                double sinDirV1Z = sin * v1Z;

                double cosDirV2X = cos * v2X;
                double cosDirV2Y = cos * v2Y;
                double cosDirV2Z = cos * v2Z;

                // Radial unit direction for this column, which is scaled by each of the four radii
                // to place the cap vertices.
                double dirX = sinDirV1X + cosDirV2X;
                double dirY = sinDirV1Y + cosDirV2Y;
                double dirZ = sinDirV1Z + cosDirV2Z;

                // Order matters: indices below address these as column base +0 bottom inner, +1
                // bottom outer, +2 top inner and +3 top outer.
                positions.Add(new Point3D(posX + dirX * m_bottomInnerRadius, posY + dirY * m_bottomInnerRadius, posZ + dirZ * m_bottomInnerRadius));
                positions.Add(new Point3D(posX + dirX * m_bottomOuterRadius, posY + dirY * m_bottomOuterRadius, posZ + dirZ * m_bottomOuterRadius));
                positions.Add(new Point3D(topPosX + dirX * m_topInnerRadius, topPosY + dirY * m_topInnerRadius, topPosZ + dirZ * m_topInnerRadius));
                positions.Add(new Point3D(topPosX + dirX * m_topOuterRadius, topPosY + dirY * m_topOuterRadius, topPosZ + dirZ * m_topOuterRadius));

                normals.Add(reversedNormalizedHeightDirection);
                normals.Add(reversedNormalizedHeightDirection);
                normals.Add(normalizedHeightDirection);
                normals.Add(normalizedHeightDirection);

                // Maps the outer edge onto the unit texture square, for example sin 1 and cos 0
                // give (1, 0.5); the inner edge uses the scaled values, giving (0.75, 0.5) at
                // ratio 0.5.
                var u1d = (sin + 1) / 2;
                var v1d = (cos + 1) / 2;

                var u2d = (sin * radiusRatio + 1) / 2;
                var v2d = (cos * radiusRatio + 1) / 2;

                // Caps map fills 0 - 1 space in both x and y.
                textureCoordinates.Add(new Point(u2d, v2d));
                textureCoordinates.Add(new Point(u1d, v1d));
                textureCoordinates.Add(new Point(u2d, v2d));
                textureCoordinates.Add(new Point(u1d, v1d));

                // Each column except the last joins the next one, 4 vertices further on: triangles
                // over +2, +3, +7, +6 fill the top cap and triangles over +1, +0, +4, +5 fill the
                // bottom cap.
                if (i < segments - 1)
                {
                    // indices for inside
                    triangleIndices.Add(vertCount + 2);
                    triangleIndices.Add(vertCount + 3);
                    triangleIndices.Add(vertCount + 7);

                    triangleIndices.Add(vertCount + 6);
                    triangleIndices.Add(vertCount + 2);
                    triangleIndices.Add(vertCount + 7);


                    // indices for outside
                    triangleIndices.Add(vertCount + 1);
                    triangleIndices.Add(vertCount + 0);
                    triangleIndices.Add(vertCount + 4);

                    triangleIndices.Add(vertCount + 1);
                    triangleIndices.Add(vertCount + 4);
                    triangleIndices.Add(vertCount + 5);

                    // Only advanced inside the branch, so after the loop vertCount is 4 *
                    // (segments - 1), the base of the last column.
                    vertCount += 4;
                }
            }

            // Closes both caps by joining the last column to column 0 with the same winding as the
            // loop; an open arc has no triangles across its cut ends.
            if (fullTube)
            {
                // indices for inside
                triangleIndices.Add(vertCount + 2);
                triangleIndices.Add(vertCount + 3);
                triangleIndices.Add(3);

                triangleIndices.Add(2);
                triangleIndices.Add(vertCount + 2);
                triangleIndices.Add(3);

                // indices for outside
                triangleIndices.Add(vertCount + 1);
                triangleIndices.Add(vertCount + 0);
                triangleIndices.Add(0);

                triangleIndices.Add(vertCount + 1);
                triangleIndices.Add(0);
                triangleIndices.Add(1);
            }

            // Equals 4 * segments, the first index of the side copies; cap and side vertices share
            // positions but need different normals and texture coordinates.
            int coveringStartIndex = positions.Count;

            int segmentIndex = 0;
            int capSegments;
            // A full tube maps segments column steps plus a seam onto u 0..1, while an arc maps
            // segments - 1 steps, so its last column already lands on u = 1.
            if(fullTube)
                capSegments = segments;
            else
                capSegments = segments - 1;

            double segmentsMultiplier = 1d / capSegments;

            // copy the positions for the sides of the tube (they use different normals and texture coordinates)
            for (var n = 0; n < coveringStartIndex; n += 4)
            {
                // Copies the 4 cap positions of one column; n runs in steps of 4 over the cap
                // vertices, giving one side column per cap column.
                positions.Add(positions[n]);
                positions.Add(positions[n + 1]);
                positions.Add(positions[n + 2]);
                positions.Add(positions[n + 3]);

                // Horizontal texture coordinate grows with the column, for example 4 segments of a
                // full tube give u 0, 0.25, 0.5 and 0.75, and the seam adds 1.
                u = segmentIndex * segmentsMultiplier;
                textureCoordinates.Add(new Point(u, 1));
                textureCoordinates.Add(new Point(u, 1));
                textureCoordinates.Add(new Point(u, 0));
                textureCoordinates.Add(new Point(u, 0));

                segmentIndex++;
            }


            // add normals for the side positions
            for (var n = 0; n < segments; n += 1)
            {
                // Side normals are appended in the same column order as the copies above, so side
                // vertex k gets normal entry k.
                double sin = sinCache[n];
                double cos = cosCache[n];

                double sinDirV1X = sin * v1X;
                double sinDirV1Y = sin * v1Y;
                double sinDirV1Z = sin * v1Z;

                double cosDirV2X = cos * v2X;
                double cosDirV2Y = cos * v2Y;
                double cosDirV2Z = cos * v2Z;

                double dirX = sinDirV1X + cosDirV2X;
                double dirY = sinDirV1Y + cosDirV2Y;
                double dirZ = sinDirV1Z + cosDirV2Z;

                // Normals are purely radial and do not tilt when top and bottom radii differ.
                Vector3D cosPar = new Vector3D(dirX, dirY, dirZ);
                cosPar.Normalize();

                // Inner vertices get the normal pointing toward the axis and outer vertices the
                // one pointing away, so the inner wall shades as seen from inside the hole.
                normals.Add(-cosPar);
                normals.Add(cosPar);
                normals.Add(-cosPar);
                normals.Add(cosPar);
            }

            
            // add the first side segment again (to adjust the texture mapping)
            positions.Add(positions[coveringStartIndex]);
            positions.Add(positions[coveringStartIndex + 1]);
            positions.Add(positions[coveringStartIndex + 2]);
            positions.Add(positions[coveringStartIndex + 3]);

            normals.Add(normals[coveringStartIndex]);
            normals.Add(normals[coveringStartIndex + 1]);
            normals.Add(normals[coveringStartIndex + 2]);
            normals.Add(normals[coveringStartIndex + 3]);

            // The seam column repeats the first side column's positions and normals but with u =
            // 1, so the last quad of a full tube does not wrap the texture back from near 1 to 0.
            textureCoordinates.Add(new Point(1, 1));
            textureCoordinates.Add(new Point(1, 1));
            textureCoordinates.Add(new Point(1, 0));
            textureCoordinates.Add(new Point(1, 0));


            // Base index of the last side column; the loops below build one quad between each
            // column and the next, segments - 1 quads in all.
            int lastIndex = (segments - 1) * 4 + coveringStartIndex;
            for (var i = coveringStartIndex; i < lastIndex; i += 4)
            {
                // Outer wall quad from bottom outer (+1, +5) to top outer (+3, +7) of this column
                // and the next.
                triangleIndices.Add(i + 1);
                triangleIndices.Add(i + 5);
                triangleIndices.Add(i + 3);

                triangleIndices.Add(i + 5);
                triangleIndices.Add(i + 7);
                triangleIndices.Add(i + 3);
            }

            // For a full tube the last side column is joined to the seam copies at lastIndex +
            // 4..7 instead of back to coveringStartIndex, keeping u continuous.
            if (fullTube)
            {
                // last segment
                triangleIndices.Add(lastIndex + 1);
                triangleIndices.Add(lastIndex + 5);
                triangleIndices.Add(lastIndex + 3);

                triangleIndices.Add(lastIndex + 5);
                triangleIndices.Add(lastIndex + 7);
                triangleIndices.Add(lastIndex + 3);
            }


            // Inner wall quad from bottom inner (+0, +4) to top inner (+2, +6), wound the other
            // way from the outer wall so its front faces the axis.
            for (var i = coveringStartIndex; i < lastIndex; i += 4)
            {
                triangleIndices.Add(i + 4);
                triangleIndices.Add(i);
                triangleIndices.Add(i + 2);

                triangleIndices.Add(i + 6);
                triangleIndices.Add(i + 4);
                triangleIndices.Add(i + 2);
            }

            if (fullTube)
            {
                // last segment
                triangleIndices.Add(lastIndex + 4);
                triangleIndices.Add(lastIndex);
                triangleIndices.Add(lastIndex + 2);

                triangleIndices.Add(lastIndex + 6);
                triangleIndices.Add(lastIndex + 4);
                triangleIndices.Add(lastIndex + 2);
            }

            // The per-instance override wins; otherwise the library-wide default decides whether
            // outlines are stored.
            var createPolygonIndices = (m_createPolygonIndices.HasValue) ? m_createPolygonIndices.Value : MeshUtils.CreatePolygonIndicesByDefault;
            if (createPolygonIndices)
            {
                // Capacity is only an initial size; a full tube fills exactly 4 rings of segments
                // + 1 indices.
                var polygonIndices = new Int32Collection((segments + 1) * 4);
                  
                // Full tube: four closed rings over the cap vertices, j = 0 bottom inner, 1 bottom
                // outer, 2 top inner, 3 top outer, each stepping 4 and ending on its start.
                if (fullTube)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        int idx = j;
                        for (int i = 0; i < segments; i++)
                        {
                            polygonIndices.Add(idx);

                            // vertical
                            idx += 4;
                        }

                        // back to first
                        polygonIndices.Add(j);
                    }
                }
                else
                {
                    // start polygon
                    int idx = 0;
    
                    // add 2 times: one time for bottom, one time for top
                    for (int j = 0; j < 2; j++)
                    {
                        // Open arc: each cap outline runs along the inner arc, across the end,
                        // back along the outer arc, then closes on its start.
                        int jj = idx;
                        for (int i = 0; i < segments; i++)
                        {
                            polygonIndices.Add(jj);

                            // vertical
                            jj += 4;
                        }

                        // After the forward walk jj sits one column past the end, so -3 moves it
                        // to the outer vertex of the last column, for example 3 segments: 12 - 3 =
                        // 9, giving bottom outline 0, 4, 8, 9, 5, 1, 0.
                        jj -= 3;

                        for (int i = 0; i < segments; i++)
                        {
                            polygonIndices.Add(jj);

                            // vertical
                            jj -= 4;
                        }

                        // back to first
                        polygonIndices.Add(idx);

                        // for the second polygon start with the top inner position
                        idx = 2;
                    }
                }

                // Polygon indices are attached through the Extensions helper, not as a built-in
                // MeshGeometry3D property.
                Extensions.SetPolygonIndices(m_geometry, polygonIndices);
            }
        }

        /// <summary>
        /// Create geometry for a ring (tube with height = 0)
        /// </summary>
        private void CreateRingGeometry()
        {
            // Flat annulus at the bottom center: 2 vertices per column (inner at +0, outer at +1),
            // all facing along the height direction.
            m_geometry = new MeshGeometry3D();

            Int32Collection triangleIndices;
    
            Point3DCollection positions = m_geometry.Positions;
            triangleIndices = m_geometry.TriangleIndices;
            Vector3DCollection normals = m_geometry.Normals;
            PointCollection textureCoordinates = m_geometry.TextureCoordinates;

            int segments = m_segments;

            // Same full-versus-arc rule and angle step as the tube builder, for example start 0,
            // end 180 and 3 segments place columns at 0, 90 and 180 degrees.
            bool fullTube = (m_startAngle == 0 && m_endAngle == 360);

            double[] sinCache, cosCache;
            if (fullTube)
                SinCosCache.GetSinCosTable(segments, out sinCache, out cosCache);
            else
            {
                var startAngleRad = (m_startAngle * System.Math.PI / 180);
                var angleStep = (m_endAngle - m_startAngle) * System.Math.PI / (180 * (segments - 1));
                sinCache = new double[segments];
                cosCache = new double[segments];

                for (int i = 0; i < segments; i++)
                {
                    sinCache[i] = System.Math.Sin(startAngleRad);
                    cosCache[i] = System.Math.Cos(startAngleRad);
                    startAngleRad += angleStep;
                }
            }

            Vector3D normalizedHeightDirection = m_heightDirection;
            normalizedHeightDirection.Normalize();

            Vector3D perpendicularVector1, perpendicularVector2;
            MathUtils.GetPerpendicularVectors(normalizedHeightDirection, out perpendicularVector1, out perpendicularVector2);

            double v1X = perpendicularVector1.X;
            double v1Y = perpendicularVector1.Y;
            double v1Z = perpendicularVector1.Z;

            double v2X = -perpendicularVector2.X;
            double v2Y = -perpendicularVector2.Y;
            double v2Z = -perpendicularVector2.Z;

            double posX = m_bottomCenterPosition.X;
            double posY = m_bottomCenterPosition.Y;
            double posZ = m_bottomCenterPosition.Z;


            // A ring has one face, so it spans from the smaller inner radius to the larger outer
            // radius of the two ends, for example inner radii 1 and 2 with outer radii 3 and 4
            // give 1 to 4.
            double minRadius = System.Math.Min(m_topInnerRadius, m_bottomInnerRadius);
            double maxRadius = System.Math.Max(m_topOuterRadius, m_bottomOuterRadius);
    
            // Inner texture circle scale, for example radii 1 and 4 give 0.25, so the inner edge
            // maps to a circle of radius 0.125 around the texture center.
            var radiusRatio = minRadius / maxRadius;

            int vertCount = 0;

            for (var i = 0; i < segments; i++)
            {
                // positions
                double sin = sinCache[i];
                double cos = cosCache[i];

                double sinDirV1X = sin * v1X;
                double sinDirV1Y = sin * v1Y;
                double sinDirV1Z = sin * v1Z;

                double cosDirV2X = cos * v2X;
                double cosDirV2Y = cos * v2Y;
                double cosDirV2Z = cos * v2Z;

                double dirX = sinDirV1X + cosDirV2X;
                double dirY = sinDirV1Y + cosDirV2Y;
                double dirZ = sinDirV1Z + cosDirV2Z;

                // Inner vertex first, then outer; the triangle indices and polygon walk below rely
                // on this 2-per-column order.
                positions.Add(new Point3D(posX + dirX * minRadius, posY + dirY * minRadius, posZ + dirZ * minRadius));
                positions.Add(new Point3D(posX + dirX * maxRadius, posY + dirY * maxRadius, posZ + dirZ * maxRadius));


                // Only one side is modelled; the normal follows the height direction even though
                // the ring has no thickness.
                normals.Add(normalizedHeightDirection);
                normals.Add(normalizedHeightDirection);


                var u1d = (sin + 1) / 2;
                var v1d = (cos + 1) / 2;
                
                var u2d = (sin * radiusRatio + 1) / 2;
                var v2d = (cos * radiusRatio + 1) / 2;

                textureCoordinates.Add(new Point(u2d, v2d));
                textureCoordinates.Add(new Point(u1d, v1d));

                // Joins this column (+0, +1) to the next (+2, +3) with two triangles; vertCount
                // ends at the base of the last column.
                if (i < segments - 1)
                {
                    // indices
                    triangleIndices.Add(vertCount + 0);
                    triangleIndices.Add(vertCount + 1);
                    triangleIndices.Add(vertCount + 2);

                    triangleIndices.Add(vertCount + 2);
                    triangleIndices.Add(vertCount + 1);
                    triangleIndices.Add(vertCount + 3);

                   
                    vertCount += 2;
                }
            }

            // Full ring only: the last column is joined back to vertices 0 and 1, since the ring
            // has no seam copy.
            if (fullTube)
            {
                // last segment
                triangleIndices.Add(vertCount);
                triangleIndices.Add(vertCount + 1);
                triangleIndices.Add(0);

                triangleIndices.Add(0);
                triangleIndices.Add(vertCount + 1);
                triangleIndices.Add(1);
            }

            // Same override-or-default rule as the tube builder.
            var createPolygonIndices = (m_createPolygonIndices.HasValue) ? m_createPolygonIndices.Value : MeshUtils.CreatePolygonIndicesByDefault;
            if (createPolygonIndices)
            {
                // we have 2 polygons - each has segments + 1 points (starts and ends 2 times with the same point)
                Int32Collection polygonIndices = new Int32Collection((segments + 1) * 2);

                
                // i = 0 walks the inner vertices and i = 1 the outer ones, stepping 2; each walk
                // closes on its start, even for an open arc.
                for (int i = 0; i < 2; i++)
                {
                    // start with position i
                    int idx = i;

                    for (int j = 0; j < segments; j++)
                    {
                        polygonIndices.Add(idx);

                        // vertical
                        idx += 2;
                    }

                    // back to first
                    polygonIndices.Add(i);
                }

                // Each outline has segments + 1 entries, filling the collection's initial capacity
                // exactly.
                Extensions.SetPolygonIndices(m_geometry, polygonIndices);
            }
        }

        /// <summary>
        /// Create geometry for a cylinder (tube without inner radius)
        /// </summary>
        private void CreateCylinderGeometry()
        {
            // Normalized so that the top point lies exactly m_height away from the bottom center,
            // whatever the stored direction's length.
            Vector3D direction = m_heightDirection;
            direction.Normalize();
            // Axis end point passed to the lathe as its top.
            var point2 = m_bottomCenterPosition + direction * m_height;

            // Two sections give a straight or conical side from the bottom outer radius to the top
            // outer radius; inner radii are zero on this path and ignored.
            var lathe = new LatheSection[2];
            lathe[0] = new LatheSection(0, m_bottomOuterRadius, true);
            lathe[1] = new LatheSection(1, m_topOuterRadius, true);

            // Segments and the start and end angles are passed on unchanged, so the lathe applies
            // the arc setting to the cylinder.
            var latheMesh = new LatheMesh3D(m_bottomCenterPosition, point2, lathe, m_segments, true, true, true, m_startAngle, m_endAngle, true);
            // Forwards the override as is, including null, so the lathe mesh follows the same
            // polygon index setting.
            latheMesh.CreatePolygonIndices = CreatePolygonIndices;

            // The lathe's mesh becomes this generator's cached geometry, and the lathe object
            // itself is not kept.
            m_geometry = latheMesh.Geometry;
        }
    }
}
