using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Meshes
{
    /// <summary>
    /// TorusKnotMesh3D is an IMesh3D object that can generate TorusKnot mesh as defined here: https://en.wikipedia.org/wiki/Torus_knot
    /// <para>
    /// To use TorusKnotMesh3D you need to swap the Y and Z axes by setting the Transform property:
    /// <code>
    /// var transform = new Transform3DGroup();
    /// transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -90)));
    /// torusKnot3D.Transform = transform;
    /// </code>
    /// </para>
    /// </summary>
    public class TorusKnotMesh3D : IMesh3D
    {
        private readonly Point3D _centerPosition;

        private readonly int P;
        private readonly int Q;
        private readonly double R1;
        private readonly double R2;
        private readonly double R3;

        private readonly int _uSegments;
        private readonly int _vSegments;

        private readonly bool _calculateNormals;

        private MeshGeometry3D _meshGeometry;

        /// <summary>
        /// Geometry (of type  MeshGeometry3D) that defines the 3D mesh.
        /// </summary>
        public MeshGeometry3D Geometry
        {
            get
            {
                if (_meshGeometry == null)
                    CreateTorre();

                return _meshGeometry;
            }
        }




        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="centerPosition">Position of the center of generated mesh.</param>
        /// <param name="p">Number of patterns in Circ1.</param>
        /// <param name="q">Number of intertwines.</param>
        /// <param name="r1">R1 of patterns at Circ2</param>
        /// <param name="r2">Radius of the knot's winding around Circ1 (Circ2).</param>
        /// <param name="r3">Radius of the tube around the knot curve.</param>
        /// <param name="uSegments">Number of edges along U direction (Q axis).</param>
        /// <param name="vSegments">Number of edges along V direction idem P.</param>
        /// <param name="calculateNormals">Indicates normals must be auto calculated or later (using the MeshUtils.CalculateNormals method).</param>
        public TorusKnotMesh3D(Point3D centerPosition, int p, int q, double r1, double r2, double r3, int uSegments, int vSegments, bool calculateNormals = true)
        {
            _centerPosition = centerPosition;

            P = p;
            Q = q;
            R1 = r1;
            R2 = r2;
            R3 = r3;

            _uSegments = uSegments;
            _vSegments = vSegments;

            _calculateNormals = calculateNormals;
        }

        private void CreateTorre()
        {
            var realPos = _centerPosition.ToVector3D();

            int uSegments = _uSegments;
            int vSegments = _vSegments;
            double r1 = R1;
            double r2 = R2;
            double r3 = R3;
            int p = P;
            int q = Q;

            var points = new List<Point3D>(uSegments * vSegments);

            for (int j = 0; j < uSegments; j++)
            { // follow Q axis
                double a = ((double)j / (double)uSegments) * 2.0 * Math.PI; // this is used to calculate central point
                var mPt = GetPoint(a, p, q, r1, r2);

                // this second point is used to calculate V transformation matrix
                a = ((double)(j + 1)) * 2.0 * Math.PI / (uSegments); // 2 PI is about a full turn - (j+1) is a decimal to jump to next point
                var mPt2 = GetPoint(a, p, q, r1, r2);

                // also, for curvature control, we calculate a bit-ahead center poin (just as a way to identify curvature direction for transformation matrix)
                var mPtCrv = GetPoint(a, p, q, r1, 0.0d);

                var aux = mPt2 - mPt;         // Vector for T-xform matrix

                var aux2 = mPt - mPtCrv;      // Vector for So-called "following the curvature" T xform matrix
                aux2.Normalize();             // We Normalize it, because acts as an independent reference of position z in a V xform matrix

                var aux3 = Vector3D.CrossProduct(aux, aux2);
                aux3.Normalize();             // acts as an independent reference of position y in a V xform matrix

                aux = Vector3D.CrossProduct(aux2, aux3);
                aux.Normalize();              // acts as an independent reference of position x in a V xform matrix

                for (int i = 0; i < vSegments; i++)
                { // follow P axis, rotating 360 over Circ1
                    var b = ((double)i / (double)vSegments) * 2d * Math.PI; // here we count using P
                    var x = Math.Sin(b) * r3;  // Note order of arguments: here the radius is r3 (the radius of the tube)
                    var y = Math.Cos(b) * r3;  // this is because sin and cos are reversed. b will always point to same VERTICAL plate, aiming outwards

                    // following is our point x multiplied by V transformation (built right above) - x represents reference to a plate AROUND our circumference
                    var pt2 = (aux3 * x) + (aux2 * y) + mPt;
                    // don't forget we also add it to the original calculated point as reference (pta)

                    points.Add(pt2 + realPos);
                }
            }

            var indices = new List<int>(uSegments * vSegments * 6);

            // now we calculate the Mesh
            for (int i = 0; i < uSegments; ++i)
            {
                // this represents the segment of circumference r1.
                int i1 = 0;
                int i2 = 0;

                for (int j = 0; j < vSegments - 1; j++)
                { // then we rotate around circumference r2 (so to say)
                    i1 = i * vSegments + j;
                    i2 = ((i + 1) % uSegments) * vSegments + j;  // in this case, the inner position is important to observe that, not
                                                                 // only we have to go straight to plate "sequence" [j+(i+1) mod uSegments], but we must access the right plate
                                                                 // in Z direction as well.

                    indices.Add(i1); //Plane 1;
                    indices.Add(i1 + 1);
                    indices.Add(i2);
                    indices.Add(i2);
                    indices.Add(i1 + 1);
                    indices.Add(i2 + 1);
                }

                indices.Add(i1 - vSegments + 2); //Plane 2
                indices.Add(i2 + 1);
                indices.Add(i1 + 1);
                indices.Add(i1 - vSegments + 2);
                indices.Add(i2 - vSegments + 2);
                indices.Add(i2 + 1);
            }

            _meshGeometry = new MeshGeometry3D()
            {
                Positions = new Point3DCollection(points),
                TriangleIndices = new Int32Collection(indices)
            };

            if (_calculateNormals)
                _meshGeometry.Normals = MeshUtils.CalculateNormals(_meshGeometry);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Point3D GetPoint(double a, double b, double c, double d, double e)
        {
            // note about following parameteres

            // (center) point from Torus Knot can be obtained as of:
            // (d + e cos (b * a)) cos (c * a), (d + e cos (b * a)) sin (c * a), -e sin (b * a)

            // a                - represents our rotation position on the knot
            // b = p            - number of times we turn around the Circ1 to return to the position we began
            // c = q            - number of times we turn around the Circ2 to return to the position we began
            // d = r1           - radius of circle Circ1
            // e = r2           - radius of circunvolution (Circ2)

            // {x= (r1 + r2*cos b) cos c                Point x      <-- relative to d position
            // {y= (r1 + r2*cos b) sin c                Point y      <-- relative to d position
            // {z= -r2*sin b                            Point z      <-- relative to e position

            return new Point3D(
             (d + e * Math.Cos(b * a)) * Math.Cos(c * a),
             (d + e * Math.Cos(b * a)) * Math.Sin(c * a),
             e * -Math.Sin(b * a)
             );
        }
    }
}
