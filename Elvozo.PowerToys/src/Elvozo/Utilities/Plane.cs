using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

public class Plane
{
    private List<Point3D> _slicePolygonScanClippedPoints;
    private List<int> _slicePolygonScanClippedIndices;
    private List<Point> _slicePolygonScanClippedTextureCoordinates;

    private List<Point3D> _slicePolygonScanBackClippedPoints;
    private List<int> _slicePolygonScanBackClippedIndices;
    private List<Point> _slicePolygonScanBackClippedTextureCoordinates;

    public double CoefficientA
    {
        get => _a;
        set => _a = value;
    }

    public double CoefficientB
    {
        get => _b;
        set => _b = value;
    }

    public double CoefficientC
    {
        get => _c;
        set => _c = value;
    }

    public double Offset
    {
        get => _d;
        set => _d = value;
    }

    public Vector3D Normal => new Vector3D(_a, _b, _c);

    public double CoplanarEpsilon = 1e-08;

    private double _a;
    private double _b;
    private double _c;
    private double _d;

    public Plane(double a, double b, double c, double d)
    {
        _a = a;        
        _b = b;
        _c = c;
        _d = d;
    }

    public Plane(Point3D positionOnPlane, Vector3D normal)
    {
        _a = normal.X;
        _b = normal.Y;
        _c = normal.Z;
        _d = -(normal.X * positionOnPlane.X + normal.Y * positionOnPlane.Y + normal.Z * positionOnPlane.Z);
    }

    public Plane(Vector3D normal, double d)
    {
        _a = normal.X;
        _b = normal.Y;
        _c = normal.Z;
        _d = d;
    }
    
    public Plane(Point3D p1, Point3D p2, Point3D p3)
    {
        var v = p2 - p1;
        var u = p3 - p1;

        var n = Vector3D.CrossProduct(v, u);
        double length = n.Length;

        if (MathUtils.IsZero(length))
            throw new ArgumentException("The points appear to be collinear.");

        n /= length;

        _a = n.X;
        _b = n.Y;
        _c = n.Z;
        _d = -(n.X * p1.X + n.Y * p1.Y + n.Z * p1.Z);
    }

    // Similar to constructor, but it returns null instead of throwing on ArgumentException
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public static Plane? TryCreatePlane(Point3D p1, Point3D p2, Point3D p3)
    {
        var v = p2 - p1;
        var u = p3 - p1;

        var n = Vector3D.CrossProduct(v, u);
        double length = n.Length;

        if (MathUtils.IsZero(length))
            return null; // Plane cannot be created becauses three points are on the same line

        n /= length;

        var d = -(n.X * p1.X + n.Y * p1.Y + n.Z * p1.Z);

        return new Plane(n.X, n.Y, n.Z, d);
    }

    public Plane Clone()
    {
        return new Plane(_a, _b, _c, _d);
    }

    public void Normalize()
    {
        double length = Math.Sqrt(_a * _a + _b * _b + _c * _c);

        _a /= length;
        _b /= length;
        _c /= length;
        _d /= length;
    }

    public void Flip()
    {
        _a = -_a;
        _b = -_b;
        _c = -_c;
        _d = -_d;
    }

    /// <summary>
    /// Get Point3D that is on the Plane
    /// </summary>
    /// <returns>Point3D</returns>
    public Point3D GetPointOnPlane()
    {
        double x = -_d / (_a * _a + _b * _b + _c * _c);
        return new Point3D(_a * x, _b * x, _c * x);
    }

    /// <summary>
    /// Returns the point on the Plane, where the ray hits the plane.
    /// </summary>
    /// <param name="rayOrigin"></param>
    /// <param name="rayDirection"></param>
    /// <param name="pointOnPlane"></param>
    /// <param name="planeNormal"></param>
    /// <param name="intersectionPoint">point where ray hits the plane</param>
    /// <returns></returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public static bool RayPlaneIntersection(Point3D rayOrigin, Vector3D rayDirection, Point3D pointOnPlane,
        Vector3D planeNormal, out Point3D intersectionPoint)
    {
        intersectionPoint = default;

        // Assuming vectors are all normalized
        var denominator = Vector3D.DotProduct(planeNormal, rayDirection);
        if (Math.Abs(denominator) > 0.00001)
        {
            var t = Vector3D.DotProduct(pointOnPlane - rayOrigin, planeNormal) / denominator;

            if (t >= 0)
            {
                intersectionPoint = rayOrigin + t * rayDirection;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the point on the Plane, where the ray hits the plane.
    /// Note that if the rayOrigin is in front of the plane, but the ray goes in a direction away from the plane,
    /// the function will still return the point on the plane (the point where plane is cut to the current ray direction.
    /// </summary>
    /// <param name="rayOrigin"></param>
    /// <param name="rayDirection"></param>
    /// <param name="intersectionPoint">point where ray hits the plane</param>
    /// <returns></returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public bool RayPlaneIntersection(Point3D rayOrigin, Vector3D rayDirection, out Point3D intersectionPoint)
    {
        Vector3D normal = this.Normal;

        rayDirection.Normalize();

        double dotProduct = Vector3D.DotProduct(rayDirection, normal);
        if (MathUtils.IsZero(dotProduct))
        {
            intersectionPoint = new Point3D(double.NaN, double.NaN, double.NaN);
            return false;
        }

        double t = (-_d - (rayOrigin.X * normal.X + rayOrigin.Y * normal.Y + rayOrigin.Z * normal.Z)) / dotProduct;

        intersectionPoint = rayOrigin + rayDirection * t;
        return true;
    }

    /// <summary>
    /// Returns the point on the Plane, where the ray hits the plane.
    /// Note that if the rayOrigin is in front of the plane, but the ray goes in a direction away from the plane,
    /// the function will still return the point on the plane (the point where plane is cut to the current ray direction.
    /// </summary>
    /// <param name="rayOrigin"></param>
    /// <param name="rayDirection"></param>
    public Point3D RayPlaneIntersection(Point3D rayOrigin, Vector3D rayDirection)
    {
        Vector3D normal = this.Normal;

        rayDirection.Normalize();

        double t = (-_d - Vector3D.DotProduct(new Vector3D(rayOrigin.X, rayOrigin.Y, rayOrigin.Z), normal)) /
                   Vector3D.DotProduct(rayDirection, normal);

        return rayOrigin + rayDirection * t;
    }

    /// <summary>
    /// Find the point where three planes intersect
    /// </summary>
    /// <param name="plane1"></param>
    /// <param name="plane2"></param>
    /// <param name="plane3"></param>
    /// <returns></returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public static Point3D ThreePlanesIntersection(Plane plane1, Plane plane2, Plane plane3)
    {
        var n1 = plane1.Normal;
        var n2 = plane2.Normal;
        var n3 = plane3.Normal;

        var point = (plane1.Offset * Vector3D.CrossProduct(n3, n2) + plane2.Offset * Vector3D.CrossProduct(n1, n3) +
                     plane3.Offset * Vector3D.CrossProduct(n2, n1)) /
                    Vector3D.DotProduct(Vector3D.CrossProduct(n1, n2), n3);

        return new Point3D(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Returns the point where this plane intersects plane2 and plane3
    /// </summary>
    /// <param name="plane2"></param>
    /// <param name="plane3"></param>
    /// <returns></returns>
    public Point3D ThreePlanesIntersection(Plane plane2, Plane plane3)
    {
        return ThreePlanesIntersection(this, plane2, plane3);
    }

    /// <summary>
    /// Returns the distance from the Plane to the given location
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public double GetDistance(Point3D position)
    {
        return (_a * position.X + _b * position.Y + _c * position.Z + _d);
    }

    /// <summary>
    /// Returns the point on the plane that is closest to the given position
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public Point3D GetClosestPointOnPlane(Point3D position)
    {
        var distaceToPlane = GetDistance(position);
        return position - distaceToPlane / this.Normal.LengthSquared * this.Normal;
    }

    /// <summary>
    /// Transform the plane with the given Transform3D
    /// </summary>
    /// <param name="transform"></param>
    public void Transform(Transform3D transform)
    {
        if (transform == null || transform.Value.IsIdentity)
            return;

        var planePoint = GetPointOnPlane();
        var newPlanePoint = transform.Transform(planePoint);


        // create normal plane tranformation - just remove any translation part
        var finalTransformMatrix3D = transform.Value;
        finalTransformMatrix3D.Invert();

        finalTransformMatrix3D = new Matrix3D(
            // Row1
            finalTransformMatrix3D.M11,
            finalTransformMatrix3D.M21,
            finalTransformMatrix3D.M31,
            0,

            // Row 2
            finalTransformMatrix3D.M12,
            finalTransformMatrix3D.M22,
            finalTransformMatrix3D.M32,
            0,

            // Row 3
            finalTransformMatrix3D.M13,
            finalTransformMatrix3D.M23,
            finalTransformMatrix3D.M33,
            0,

            // Row 4
            finalTransformMatrix3D.M14,
            finalTransformMatrix3D.M24,
            finalTransformMatrix3D.M34,
            finalTransformMatrix3D.M44);


        var newPlaneNormal = new Point4D(_a, _b, _c, 0) * finalTransformMatrix3D;

        _a = newPlaneNormal.X;
        _b = newPlaneNormal.Y;
        _c = newPlaneNormal.Z;
        _d = -(newPlanePoint.X * _a + newPlanePoint.Y * _b + newPlanePoint.Z * _c);
    }

    private void TransformNormal(Transform3D transform)
    {
        if (transform == null || transform.Value.IsIdentity)
            return;

        // create normal plane tranformation - just remove any translation part
        var finalTransformMatrix3D = transform.Value;
        finalTransformMatrix3D.Invert();

        var planePoint = this.GetPointOnPlane();
        var newPlanePoint = new Point4D(planePoint.X, planePoint.Y, planePoint.Z, 1) * finalTransformMatrix3D;

        finalTransformMatrix3D = transform.Value;
        finalTransformMatrix3D = new Matrix3D(
            // Row1
            finalTransformMatrix3D.M11,
            finalTransformMatrix3D.M21,
            finalTransformMatrix3D.M31,
            0,

            // Row 2
            finalTransformMatrix3D.M12,
            finalTransformMatrix3D.M22,
            finalTransformMatrix3D.M32,
            0,

            // Row 3
            finalTransformMatrix3D.M13,
            finalTransformMatrix3D.M23,
            finalTransformMatrix3D.M33,
            0,

            // Row 4
            finalTransformMatrix3D.M14,
            finalTransformMatrix3D.M24,
            finalTransformMatrix3D.M34,
            finalTransformMatrix3D.M44);


        var newPlaneNormal = new Point4D(_a, _b, _c, 0) * finalTransformMatrix3D;

        _a = newPlaneNormal.X;
        _b = newPlaneNormal.Y;
        _c = newPlaneNormal.Z;
        _d = -(newPlanePoint.X * _a + newPlanePoint.Y * _b + newPlanePoint.Z * _c);
    }

    /// <summary>
    /// Project 3DPoint to Plane with the given planeWidthVector that defines the X coordinate on the plane
    /// Y coordinate is CrossProduct(planeWidthVector, Plane.Normal).
    /// </summary>
    /// <param name="point3D"></param>
    /// <param name="planeWidthVector"></param>
    /// <returns></returns>
    public Point Project3DPointToPlane(Point3D point3D, Vector3D planeWidthVector)
    {
        var n = this.Normal;
        n.Normalize();

        planeWidthVector.Normalize();

        var planeHeightVector = Vector3D.CrossProduct(planeWidthVector, n);

        var point3DVector = new Vector3D(point3D.X, point3D.Y, point3D.Z);

        double x = Vector3D.DotProduct(point3DVector, planeWidthVector);
        double y = Vector3D.DotProduct(point3DVector, planeHeightVector);

        return new Point(x, y);
    }

    /// <summary>
    /// Project 3DPoints to Plane with the given planeWidthVector that defines the X coordinate on the plane
    /// Y coordinate is CrossProduct(planeWidthVector, Plane.Normal).
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="planeWidthVector"></param>
    /// <param name="bounds"></param>
    /// <returns></returns>
    public List<Point> Project3DPointsToPlane(IList<Point3D> positions, Vector3D planeWidthVector, out Rect bounds)
    {
        var n = this.Normal;
        n.Normalize();

        planeWidthVector.Normalize();

        var planeHeightVector = Vector3D.CrossProduct(planeWidthVector, n);
        int n1 = positions.Count;
        var pointsOnPlane = new List<Point>(n1);

        double minX = 0, maxX = 0, minY = 0, maxY = 0;
        for (var i = 0; i < n1; i++)
        {
            var point3D = positions[i];

            var point3DVector = new Vector3D(point3D.X, point3D.Y, point3D.Z);

            var x = Vector3D.DotProduct(point3DVector, planeWidthVector);
            var y = Vector3D.DotProduct(point3DVector, planeHeightVector);

            if (i == 0)
                minX = maxX = x;
            else
            {
                if (x < minX)
                    minX = x;
                else if (x > maxX)
                    maxX = x;
            }

            if (i == 0)
                minY = maxY = y;
            else
            {
                if (y < minY)
                    minY = y;
                else if (y > maxY)
                    maxY = y;
            }

            pointsOnPlane.Add(new Point(x, y));
        }

        bounds = new Rect(new Point(minX, minY), new Point(maxX, maxY));

        return pointsOnPlane;
    }

    /// <summary>
    /// GetDirectionalLightShadowMatrix creates a transformation matrix that projects 3D positions from a plane to a directional light.
    /// </summary>
    /// <param name="lightDirection"></param>
    /// <returns></returns>
    public Matrix3D GetDirectionalLightShadowMatrix(Vector3D lightDirection)
    {
        return GetShadowMatrix(lightDirection, this.Normal, _d, isDirectionalLight: true);
    }

    /// <summary>
    /// This method projects a plane shadow of the shadow caster to a plane.
    /// </summary>
    /// <param name="lightPosition"></param>
    /// <returns></returns>
    public Matrix3D GetPointLightShadowMatrix(Point3D lightPosition)
    {
        return GetShadowMatrix(new Vector3D(lightPosition.X, lightPosition.Y, lightPosition.Z), this.Normal, _d, isDirectionalLight: false);
    }

    private static Matrix3D GetShadowMatrix(Vector3D lightVector, Vector3D normal, double d, bool isDirectionalLight)
    {
        double w = isDirectionalLight ? 0 : 1;

        double dot = normal.X * lightVector.X + normal.Y * lightVector.Y + normal.Z * lightVector.Z + d * w;

        var minusNormal = -normal;


        var m11 = minusNormal.X * lightVector.X + dot;
        var m12 = minusNormal.X * lightVector.Y;
        var m13 = minusNormal.X * lightVector.Z;
        var m14 = minusNormal.X * w;

        var m21 = minusNormal.Y * lightVector.X;
        var m22 = minusNormal.Y * lightVector.Y + dot;
        var m23 = minusNormal.Y * lightVector.Z;
        var m24 = minusNormal.Y * w;

        var m31 = minusNormal.Z * lightVector.X;
        var m32 = minusNormal.Z * lightVector.Y;
        var m33 = minusNormal.Z * lightVector.Z + dot;
        var m34 = minusNormal.Z * w;

        var m41 = -d * lightVector.X;
        var m42 = -d * lightVector.Y;
        var m43 = -d * lightVector.Z;
        var m44 = -d * w + dot;

        return new Matrix3D(m11, m12, m13, m14,
            m21, m22, m23, m24,
            m31, m32, m33, m34,
            m41, m42, m43, m44);
    }

    #region GetIntersectionType methods

    /// <summary>
    /// This enumeration defines possible intersection types between a plane and geometry. .
    /// It can have the following values:
    /// Coplanar, Front, Back and Spanning
    /// Note that instead of Clipped the Back is used to be more appropriate for double-sided geometry.
    /// </summary>
    [Flags]
    public enum PlaneIntersectionType
    {
        Coplanar = 0,
        Front = 1,
        Back = 2,
        Spanning = Front | Back
    }

    /// <summary>
    /// Get IntersectionType for the Point3D based on the CoplanarEpsilon
    /// </summary>
    /// <param name="position"></param>
    /// <returns></returns>
    public PlaneIntersectionType GetIntersectionType(Point3D position)
    {
        var dist = GetDistance(position);

        if (dist > CoplanarEpsilon)
            return PlaneIntersectionType.Front;

        if (dist < -CoplanarEpsilon)
            return PlaneIntersectionType.Back;

        return PlaneIntersectionType.Coplanar;
    }

    /// <summary>
    /// GetIntersectionType returns PlaneIntersectionType that specifies the intersection type of the given positions with the plane.
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="transform"></param>
    /// <returns></returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public PlaneIntersectionType GetIntersectionType(List<Point3D> positions, Transform3D transform = null)
    {
        var epsilon = this.CoplanarEpsilon;
        var minusEpsilon = -epsilon;

        var planeIntersectionType = PlaneIntersectionType.Coplanar;

        int n = positions.Count;

        if (transform == null || transform.Value.IsIdentity)
        {
            for (var i = 0; i < n; i++)
            {
                var position = positions[i];

                double distance = this.GetDistance(position);

                if (distance > epsilon)
                    planeIntersectionType |= PlaneIntersectionType.Front;

                if (distance < minusEpsilon)
                    planeIntersectionType |= PlaneIntersectionType.Back;
            }
        }
        else
        {
            for (var i = 0; i < n; i++)
            {
                var position = positions[i];

                // Transform position based on the transform parameter - do not use TransformPositions because we would have to copy all positions
                position = transform.Transform(position);

                double distance = this.GetDistance(position);

                if (distance > epsilon)
                    planeIntersectionType |= PlaneIntersectionType.Front;

                if (distance < minusEpsilon)
                    planeIntersectionType |= PlaneIntersectionType.Back;
            }
        }

        return planeIntersectionType;
    }

    /// <summary>
    /// GetIntersectionType returns PlaneIntersectionType that specifies the intersection type of the given positions with the plane.
    /// </summary>
    /// <param name="positions"></param>
    /// <param name="transform"></param>
    /// <returns></returns>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public PlaneIntersectionType GetIntersectionType(Point3DCollection positions, Transform3D transform = null)
    {
        var epsilon = this.CoplanarEpsilon;
        var minusEpsilon = -epsilon;

        var planeIntersectionType = PlaneIntersectionType.Coplanar;

        int n = positions.Count;

        if (transform == null || transform.Value.IsIdentity)
        {
            for (var i = 0; i < n; i++)
            {
                var position = positions[i];

                double distance = this.GetDistance(position);

                if (distance > epsilon)
                    planeIntersectionType |= PlaneIntersectionType.Front;

                if (distance < minusEpsilon)
                    planeIntersectionType |= PlaneIntersectionType.Back;
            }
        }
        else
        {
            for (var i = 0; i < n; i++)
            {
                var position = positions[i];

                // Transform position based on the transform parameter - do not use TransformPositions because we would have to copy all positions
                position = transform.Transform(position);

                double distance = this.GetDistance(position);

                if (distance > epsilon)
                    planeIntersectionType |= PlaneIntersectionType.Front;

                if (distance < minusEpsilon)
                    planeIntersectionType |= PlaneIntersectionType.Back;
            }
        }

        return planeIntersectionType;
    }

    /// <summary>
    /// GetIntersectionType returns PlaneIntersectionType that specifies the intersection type of the given bounding box with the plane.
    /// </summary>
    /// <param name="bounds"></param>
    /// <returns></returns>
    public PlaneIntersectionType GetIntersectionType(Rect3D bounds)
    {
        var planeIntersectionType = PlaneIntersectionType.Coplanar;

        double alfadd;
        double alfaZero;

        if (_a > 0)
        {
            alfaZero = _a * bounds.X;
            alfadd = _a * (bounds.X + bounds.SizeX);
        }
        else
        {
            alfaZero = _a * (bounds.X + bounds.SizeX);
            alfadd = _a * bounds.X;
        }


        if (_b > 0)
        {
            alfaZero += _b * bounds.Y;
            alfadd += _b * (bounds.Y + bounds.SizeY);
        }
        else
        {
            alfaZero += _b * (bounds.Y + bounds.SizeY);
            alfadd += _b * bounds.Y;
        }

        if (_c > 0)
        {
            alfaZero += _c * bounds.Z;
            alfadd += _c * (bounds.Z + bounds.SizeZ);
        }
        else
        {
            alfaZero += _c * (bounds.Z + bounds.SizeZ);
            alfadd += _c * bounds.Z;
        }

        if (alfaZero >= -_d)
            planeIntersectionType = PlaneIntersectionType.Front;
        else if (alfadd <= -_d)
            planeIntersectionType = PlaneIntersectionType.Back;
        else
            planeIntersectionType = PlaneIntersectionType.Spanning;

        return planeIntersectionType;
    }

    /// <summary>
    /// GetIntersectionType returns PlaneIntersectionType that specifies the intersection type of the given bounding box with the plane.
    /// </summary>
    /// <param name="bounds"></param>
    /// <param name="transform"></param>
    /// <returns></returns>
    public PlaneIntersectionType GetIntersectionType(Rect3D bounds, Transform3D transform)
    {
        PlaneIntersectionType planeIntersectionType;

        if (transform == null || transform.Value.IsIdentity)
            return GetIntersectionType(new Point3D(bounds.X, bounds.Y, bounds.Z)) |
                   GetIntersectionType(new Point3D(bounds.X + bounds.SizeX, bounds.Y, bounds.Z)) |
                   GetIntersectionType(new Point3D(bounds.X, bounds.Y + bounds.SizeY, bounds.Z)) |
                   GetIntersectionType(new Point3D(bounds.X + bounds.SizeX, bounds.Y + bounds.SizeY, bounds.Z)) |
                   GetIntersectionType(new Point3D(bounds.X, bounds.Y, bounds.Z + bounds.SizeZ)) |
                   GetIntersectionType(new Point3D(bounds.X + bounds.SizeX, bounds.Y, bounds.Z + bounds.SizeZ)) |
                   GetIntersectionType(new Point3D(bounds.X, bounds.Y + bounds.SizeY, bounds.Z + bounds.SizeZ)) |
                   GetIntersectionType(new Point3D(bounds.X + bounds.SizeX, bounds.Y + bounds.SizeY, bounds.Z + bounds.SizeZ));
        else
        {
            var testPosition = transform.Transform(new Point3D(bounds.X, bounds.Y, bounds.Z));
            planeIntersectionType = GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X + bounds.SizeX, bounds.Y, bounds.Z));
            planeIntersectionType |= GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X, bounds.Y + bounds.SizeY, bounds.Z));
            planeIntersectionType |= GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X + bounds.SizeX, bounds.Y + bounds.SizeY, bounds.Z));
            planeIntersectionType |= GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X, bounds.Y, bounds.Z + bounds.SizeZ));
            planeIntersectionType |= GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X + bounds.SizeX, bounds.Y, bounds.Z + bounds.SizeZ));
            planeIntersectionType |= GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X, bounds.Y + bounds.SizeY, bounds.Z + bounds.SizeZ));
            planeIntersectionType |= GetIntersectionType(testPosition);

            testPosition = transform.Transform(new Point3D(bounds.X + bounds.SizeX,
                bounds.Y + bounds.SizeY,
                bounds.Z + bounds.SizeZ));
            planeIntersectionType |= GetIntersectionType(testPosition);

            return planeIntersectionType;
        }
    }

    /// <summary>
    /// GetIntersectionType returns PlaneIntersectionType that specifies the intersection type of the given bounding sphere with the plane.
    /// </summary>
    /// <param name="sphereCenter"></param>
    /// <param name="sphereRadius"></param>
    /// <returns></returns>
    public PlaneIntersectionType GetIntersectionType(Point3D sphereCenter, double sphereRadius)
    {
        PlaneIntersectionType planeIntersectionType;
        var normal = this.Normal;

        double alfa = normal.X * sphereCenter.X + normal.Y * sphereCenter.Y + normal.Z * sphereCenter.Z + _d;

        if (alfa >= sphereRadius)
            planeIntersectionType = PlaneIntersectionType.Front;
        else if (alfa <= -sphereRadius)
            planeIntersectionType = PlaneIntersectionType.Back;
        else
            planeIntersectionType = PlaneIntersectionType.Spanning;

        return planeIntersectionType;
    }

    #endregion

    #region SliceTriangle, SlicePolygon

    /// <summary>
    /// Slice triangle defiend with three Point3Ds and returns front and back triangled.
    /// IMPORTANT: You need to provide the frontPositions and backPositions - the newly clipped positions will be added to the end of currently existing ones.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="p3"></param>
    /// <param name="frontPositions"></param>
    /// <param name="backPositions"></param>
    /// <param name="triangulate"></param>
    public void SliceTriangle(Point3D p1, Point3D p2, Point3D p3,
        List<Point3D> frontPositions, List<Point3D> backPositions, bool triangulate = false)
    {
        if (frontPositions == null) throw new ArgumentNullException(nameof(frontPositions));
        if (backPositions == null) throw new ArgumentNullException(nameof(backPositions));


        var polygon = new List<Point3D>();
        polygon.Add(p1);
        polygon.Add(p2);
        polygon.Add(p3);

        int frontPositionsCount = frontPositions.Count;
        int backPositionsCount = backPositions.Count;

        SlicePolygon(polygon, frontPositions, backPositions);

        if (triangulate)
        {
            if (frontPositions.Count - frontPositionsCount > 3)
            {
                var triangulatedFrontPositions =
                    TringulatePolygonPositions(frontPositions, frontPositionsCount);

                frontPositions.Clear();
                frontPositions.AddRange(triangulatedFrontPositions);
            }

            if (backPositions.Count - backPositionsCount > 3)
            {
                var triangulatedBackPositions =
                    TringulatePolygonPositions(backPositions, backPositionsCount);

                backPositions.Clear();
                backPositions.AddRange(triangulatedBackPositions);
            }
        }
    }

    /// <summary>
    /// SlicePolygon clips positions on a polygon defined with polygonPositions list of Cartesian coordinates of the positions to the given polygon.
    /// The first position in the list should not be repeated as the last position in the list.
    /// The newly clipped positions will be appended to the frontPositions and/or backPositions.
    /// </summary>
    /// <param name="polygonPositions">List that defines polygon</param>
    /// <param name="frontPositions">List - newly cliped positions that are in 'plane front' will be appended to this list</param>
    /// <param name="backPositions">List - newly cliped positions that are in 'plane back' will be appended to this list</param>
    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public void SlicePolygon(List<Point3D> polygonPositions, List<Point3D> frontPositions, List<Point3D> backPositions)
    {
        if (polygonPositions == null) throw new ArgumentNullException(nameof(polygonPositions));
        if (frontPositions == null && backPositions == null) throw new ArgumentException("One or both of the frontPositions and backPositions objects must be set.");

        var planeIntersectionType = PlaneIntersectionType.Coplanar;
        var intersectionTypesList = new List<PlaneIntersectionType>(3);

        var planeNormal = this.Normal;
        var epsilon = this.CoplanarEpsilon;

        var n = polygonPositions.Count;
        for (var i = 0; i < n; i++)
        {
            var position = polygonPositions[i];

            var distance = Plane.GetDotProduct(planeNormal, position) + this.Offset;

            var intersectionType = distance < -epsilon ? PlaneIntersectionType.Back : (distance > epsilon ? PlaneIntersectionType.Front : PlaneIntersectionType.Coplanar);

            planeIntersectionType |= intersectionType;
            intersectionTypesList.Add(intersectionType);
        }

        if (planeIntersectionType == PlaneIntersectionType.Spanning)
        {
            for (var i = 0; i < n; i++)
            {
                var index2 = (i + 1) % n;

                var planeIntersection1 = intersectionTypesList[i];
                var planeIntersection2 = intersectionTypesList[index2];

                var point1 = polygonPositions[i];
                var point2 = polygonPositions[index2];

                // Front/Back positions are frontPositions/backPositions are tracked seperately based on the collected intersection types
                if (planeIntersection1 != PlaneIntersectionType.Back && frontPositions != null)
                    frontPositions.Add(point1);

                if (planeIntersection1 != PlaneIntersectionType.Front && backPositions != null)
                    backPositions.Add(point1);

                if (((planeIntersection1 | planeIntersection2) == PlaneIntersectionType.Spanning
                         && this.RayPlaneIntersection(point1, point2 - point1, out var intersectionPoint)))
                {
                    if (frontPositions != null)
                        frontPositions.Add(intersectionPoint);

                    if (backPositions != null)
                        backPositions.Add(intersectionPoint);
                }
            }
        }
        else
        {
            List<Point3D> intersectedPositions;

            if (planeIntersectionType == PlaneIntersectionType.Front)
            {
                intersectedPositions = frontPositions;
            }
            else if (planeIntersectionType == PlaneIntersectionType.Back)
            {
                intersectedPositions = backPositions;
            }
            else
            {
                if (Vector3D.DotProduct(planeNormal, planeNormal) > 0) // If plane normal is not a zero vector
                    intersectedPositions = frontPositions;
                else
                    intersectedPositions = backPositions;
            }

            intersectedPositions?.AddRange(polygonPositions);
        }
    }

    #endregion

    #region SliceModelVisual3D, SliceModelVisual3DGroup, SliceGeometryModel3D, SliceMeshGeometry3D

    /// <summary>
    /// SliceModelVisual3D creates and returns new ModelVisual3D visual that has all geometry in front position of the plane.
    /// parentTransform can be used (optionally) to transform the modelVisual3D positions before the slicing.
    /// </summary>
    /// <param name="modelVisual3D"></param>
    /// <param name="parentTransform"></param>
    /// <returns></returns>
    public ModelVisual3D SliceModelVisual3D(ModelVisual3D modelVisual3D, Transform3D parentTransform = null)
    {
        SliceModelVisual3D(modelVisual3D, parentTransform, false, out ModelVisual3D frontModelVisual3D, out ModelVisual3D _);
        return frontModelVisual3D;
    }

    /// <summary>
    /// SliceModelVisual3D receives a modelVisual3D and returns two new ModelVisual3D visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// </summary>
    /// <param name="modelVisual3D"></param>
    /// <param name="frontModelVisual3D"></param>
    /// <param name="backModelVisual3D"></param>
    public void SliceModelVisual3D(ModelVisual3D modelVisual3D,
        out ModelVisual3D frontModelVisual3D,
        out ModelVisual3D backModelVisual3D)
    {
        SliceModelVisual3D(modelVisual3D, null, true, out frontModelVisual3D, out backModelVisual3D);
    }

    /// <summary>
    /// SliceModelVisual3D receives a modelVisual3D and returns two new ModelVisual3D visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// parentTransform is a transformation that was applied to the modelVisual3D before the slicing.
    /// </summary>
    /// <param name="modelVisual3D"></param>
    /// <param name="parentTransform"></param>
    /// <param name="frontModelVisual3D"></param>
    /// <param name="backModelVisual3D"></param>
    public void SliceModelVisual3D(ModelVisual3D modelVisual3D, Transform3D parentTransform,
        out ModelVisual3D frontModelVisual3D,
        out ModelVisual3D backModelVisual3D)
    {
        SliceModelVisual3D(modelVisual3D, parentTransform, true, out frontModelVisual3D, out backModelVisual3D);
    }


    /// <summary>
    /// SliceModel3D creates and returns new Model3D that has all geometry in front position of the plane.
    /// parentTransform can be used (optionally) to transform the model3D positions before the slicing.
    /// </summary>
    /// <param name="model3D"></param>
    /// <param name="parentTransform"></param>
    /// <returns></returns>
    public Model3D SliceModel3D(Model3D model3D, Transform3D parentTransform = null)
    {
        SliceModel3D(model3D, parentTransform, false, out Model3D frontModel3D, out Model3D _);
        return frontModel3D;
    }

    /// <summary>
    /// Slice a single model3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// </summary>
    /// <param name="model3D"></param>
    /// <param name="frontModel3D"></param>
    /// <param name="backModel3D"></param>
    public void SliceModel3D(Model3D model3D,
        out Model3D frontModel3D,
        out Model3D backModel3D)
    {
        SliceModel3D(model3D, null, true, out frontModel3D, out backModel3D);
    }

    /// <summary>
    /// SliceModel3D slices a single model3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// parentTransform is a transformation that was applied to the model3D before the slicing.
    /// </summary>
    /// <param name="model3D"></param>
    /// <param name="parentTransform"></param>
    /// <param name="frontModel3D"></param>
    /// <param name="backModel3D"></param>
    public void SliceModel3D(Model3D model3D, Transform3D parentTransform,
        out Model3D frontModel3D,
        out Model3D backModel3D)
    {
        SliceModel3D(model3D, parentTransform, true, out frontModel3D, out backModel3D);
    }


    /// <summary>
    /// SliceModel3DGroup creates and returns new Model3DGroup that has all geometry in front position of the plane.
    /// parentTransform can be used (optionally) to transform the model3DGroup positions before the slicing.
    /// </summary>
    /// <param name="model3DGroup"></param>
    /// <param name="parentTransform"></param>
    /// <returns></returns>
    public Model3DGroup SliceModel3DGroup(Model3DGroup model3DGroup, Transform3D parentTransform = null)
    {
        SliceModel3DGroup(model3DGroup, parentTransform, false, out Model3DGroup frontModel3DGroup, out Model3DGroup _);
        return frontModel3DGroup;
    }

    /// <summary>
    /// SliceModel3DGroup slices a single model3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// </summary>
    /// <param name="model3DGroup"></param>
    /// <param name="frontModel3DGroup"></param>
    /// <param name="backModel3DGroup"></param>
    public void SliceModel3DGroup(Model3DGroup model3DGroup,
        out Model3DGroup frontModel3DGroup,
        out Model3DGroup backModel3DGroup)
    {
        SliceModel3DGroup(model3DGroup, null, true, out frontModel3DGroup, out backModel3DGroup);
    }

    /// <summary>
    /// SliceModel3DGroup slices a single model3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// parentTransform is a transformation that was applied to the model3DGroup before the slicing.
    /// </summary>
    /// <param name="model3DGroup"></param>
    /// <param name="parentTransform"></param>
    /// <param name="frontModel3DGroup"></param>
    /// <param name="backModel3DGroup"></param>
    public void SliceModel3DGroup(Model3DGroup model3DGroup, Transform3D parentTransform,
        out Model3DGroup frontModel3DGroup,
        out Model3DGroup backModel3DGroup)
    {
        SliceModel3DGroup(model3DGroup, parentTransform, true, out frontModel3DGroup, out backModel3DGroup);
    }


    /// <summary>
    /// SliceGeometryModel3D creates and returns new GeometryModel3D that has all geometry in front position of the plane.
    /// parentTransform can be used (optionally) to transform the geometryModel3D positions before the slicing.
    /// </summary>
    /// <param name="geometryModel3D"></param>
    /// <param name="parentTransform"></param>
    /// <returns></returns>
    public GeometryModel3D SliceGeometryModel3D(GeometryModel3D geometryModel3D, Transform3D parentTransform = null)
    {
        SliceGeometryModel3D(geometryModel3D, parentTransform, false, out GeometryModel3D frontGeometryModel3D, out GeometryModel3D _);
        return frontGeometryModel3D;
    }

    /// <summary>
    /// SliceGeometryModel3D slices a single geometryModel3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// </summary>
    /// <param name="geometryModel3D"></param>
    /// <param name="frontGeometryModel3D"></param>
    /// <param name="backGeometryModel3D"></param>
    public void SliceGeometryModel3D(GeometryModel3D geometryModel3D,
        out GeometryModel3D frontGeometryModel3D,
        out  GeometryModel3D backGeometryModel3D)
    {
        SliceGeometryModel3D(geometryModel3D, null, true, out frontGeometryModel3D, out backGeometryModel3D);
    }

    /// <summary>
    /// SliceGeometryModel3D slices a single geometryModel3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// parentTransform is a transformation that was applied to the geometryModel3D before the slicing.
    /// </summary>
    /// <param name="geometryModel3D"></param>
    /// <param name="parentTransform"></param>
    /// <param name="frontGeometryModel3D"></param>
    /// <param name="backGeometryModel3D"></param>
    public void SliceGeometryModel3D(GeometryModel3D geometryModel3D, Transform3D parentTransform,
        out GeometryModel3D frontGeometryModel3D,
        out GeometryModel3D backGeometryModel3D)
    {
        SliceGeometryModel3D(geometryModel3D, parentTransform, true, out frontGeometryModel3D, out backGeometryModel3D);
    }


    /// <summary>
    /// SliceMeshGeometry3D creates and returns new MeshGeometry3D that has all geometry in front position of the plane.
    /// parentTransform can be used (optionally) to transform the meshGeometry3D positions before the slicing.
    /// </summary>
    /// <param name="meshGeometry3D"></param>
    /// <param name="transform"></param>
    /// <returns></returns>
    public MeshGeometry3D SliceMeshGeometry3D(MeshGeometry3D meshGeometry3D, Transform3D transform = null)
    {
        SliceMeshGeometry3D(meshGeometry3D, transform, false, out MeshGeometry3D frontMeshGeometry3D, out MeshGeometry3D _);
        return frontMeshGeometry3D;
    }

    /// <summary>
    /// SliceMeshGeometry3D slices a single meshGeometry3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// </summary>
    /// <param name="meshGeometry3D"></param>
    /// <param name="frontMeshGeometry3D"></param>
    /// <param name="backMeshGeometry3D"></param>
    public void SliceMeshGeometry3D(MeshGeometry3D meshGeometry3D,
        out MeshGeometry3D frontMeshGeometry3D,
        out MeshGeometry3D backMeshGeometry3D)
    {
        SliceMeshGeometry3D(meshGeometry3D, null, true, out frontMeshGeometry3D, out backMeshGeometry3D);
    }

    /// <summary>
    /// SliceMeshGeometry3D slices a single meshGeometry3D visual and returns two new visuals.
    /// First visual contains all geometry in front position of the plane and the second contains all geometry in back position of the plane.
    /// parentTransform is a transformation that was applied to the meshGeometry3D before the slicing.
    /// </summary>
    /// <param name="meshGeometry3D"></param>
    /// <param name="transform"></param>
    /// <param name="frontMeshGeometry3D"></param>
    /// <param name="backMeshGeometry3D"></param>
    public void SliceMeshGeometry3D(MeshGeometry3D meshGeometry3D, Transform3D transform,
        out MeshGeometry3D frontMeshGeometry3D,
        out MeshGeometry3D backMeshGeometry3D)
    {
        SliceMeshGeometry3D(meshGeometry3D, transform, true, out frontMeshGeometry3D, out backMeshGeometry3D);
    }

    #endregion


    #region SliceModelVisual3D private methods

    private void SliceModelVisual3D(ModelVisual3D modelVisual3D,
        Transform3D parentTransform,
        bool createBackModelVisual3D,
        out ModelVisual3D frontModelVisual3D,
        out ModelVisual3D backModelVisual3D)
    {
        if (modelVisual3D == null) throw new ArgumentNullException(nameof(modelVisual3D));

        //
        // modelVisual3D.Children are added below - before adding modelVisual3D.Children,
        // modelVisual3D.Content is tested so that vistuals are added in the same order as in the source visual
        //

        var modelVisual3DTransform = modelVisual3D.Transform;
        frontModelVisual3D = new ModelVisual3D();

        if (modelVisual3DTransform != null)
            frontModelVisual3D.Transform = modelVisual3DTransform;

        if (createBackModelVisual3D)
        {
            backModelVisual3D = new ModelVisual3D();

            if (modelVisual3DTransform != null)
                backModelVisual3D.Transform = modelVisual3DTransform;
        }
        else
            backModelVisual3D = null;


        // We may ignore the parentTransform if modelVisual3D has an identity Transform

        Transform3D nextParentTransform = parentTransform;

        if (modelVisual3DTransform != null)
        {
            if (!modelVisual3DTransform.Value.IsIdentity)
            {
                if (nextParentTransform == null || nextParentTransform.Value.IsIdentity)
                    nextParentTransform = modelVisual3DTransform;
                else
                    nextParentTransform = new MatrixTransform3D(modelVisual3DTransform.Value * nextParentTransform.Value);
            }
        }

        var content = modelVisual3D.Content;
        if (content != null)
        {
            SliceModel3D(content, nextParentTransform,
                createBackModelVisual3D,
                out Model3D newModel3D, out Model3D newModel3DBack);

            if (newModel3D != null)
                frontModelVisual3D.Content = newModel3D;

            if (backModelVisual3D != null && newModel3DBack != null)
                backModelVisual3D.Content = newModel3DBack;
        }


        foreach (var child in modelVisual3D.Children)
        {
            var childModelVisual3D = child as ModelVisual3D;

            if (childModelVisual3D != null)
            {
                SliceModelVisual3D(childModelVisual3D, nextParentTransform,
                    createBackModelVisual3D,
                    out ModelVisual3D newModelVisual3D, out ModelVisual3D newModelVisual3DBack);

                if (newModelVisual3D != null)
                    frontModelVisual3D.Children.Add(newModelVisual3D);

                if (backModelVisual3D != null && newModelVisual3DBack != null)
                    backModelVisual3D.Children.Add(newModelVisual3DBack);
            }
        }


        if (frontModelVisual3D.Content == null && frontModelVisual3D.Children.Count == 0)
            frontModelVisual3D = null;

        if (backModelVisual3D != null && backModelVisual3D.Content == null && backModelVisual3D.Children.Count == 0)
            backModelVisual3D = null;
    }

    private void SliceModel3D(Model3D model3D, Transform3D parentTransform, bool createBackSide, out Model3D frontModel3D, out Model3D backModel3D)
    {
        if (model3D == null) throw new ArgumentNullException(nameof(model3D));

        switch (model3D)
        {
            case GeometryModel3D geometryModel3D:
                SliceGeometryModel3D(geometryModel3D, parentTransform, createBackSide, out GeometryModel3D newGeometryModel3D, out GeometryModel3D newGeometryModel3DBack);

                frontModel3D = newGeometryModel3D;
                backModel3D = newGeometryModel3DBack;
                break;

            case Model3DGroup model3DGroup:
                SliceModel3DGroup(model3DGroup, parentTransform, createBackSide, out var newModel3DGroup, out var newModel3DGroupBack);

                frontModel3D = newModel3DGroup;
                backModel3D = newModel3DGroupBack;
                break;

            default:
                frontModel3D = null;
                backModel3D = null;
                break;
        }
    }

    private void SliceModel3DGroup(Model3DGroup model3DGroup,
        Transform3D parentTransform,
        bool createBackModel3DGroup,
        out Model3DGroup frontModel3DGroup,
        out Model3DGroup backModel3DGroup)
    {
        if (model3DGroup == null) throw new ArgumentNullException(nameof(model3DGroup));

        var model3DGroupTransform = model3DGroup.Transform;
        frontModel3DGroup = new Model3DGroup();
        frontModel3DGroup.Transform = model3DGroupTransform;

        if (createBackModel3DGroup)
        {
            backModel3DGroup = new Model3DGroup();
            backModel3DGroup.Transform = model3DGroupTransform;
        }
        else
            backModel3DGroup = null;


        // We may ignore the parentTransform if model3DGroup has an identity Transform

        Transform3D nextParentTransform = parentTransform;

        if (model3DGroupTransform != null)
        {
            if (!model3DGroupTransform.Value.IsIdentity)
            {
                if (nextParentTransform == null || nextParentTransform.Value.IsIdentity)
                    nextParentTransform = model3DGroupTransform;
                else
                    nextParentTransform = new MatrixTransform3D(model3DGroupTransform.Value * nextParentTransform.Value);
            }
        }


        foreach (var child in model3DGroup.Children)
        {
            SliceModel3D(child, nextParentTransform, createBackModel3DGroup, out Model3D newModel3D, out Model3D newModel3DBack);

            if (newModel3D != null)
                frontModel3DGroup.Children.Add(newModel3D);

            if (createBackModel3DGroup && newModel3DBack != null)
                backModel3DGroup.Children.Add(newModel3DBack);
        }


        if (frontModel3DGroup.Children.Count == 0)
            frontModel3DGroup = null;

        if (backModel3DGroup != null && backModel3DGroup.Children.Count == 0)
            backModel3DGroup = null;
    }

    private void SliceGeometryModel3D(GeometryModel3D geometryModel3D,
        Transform3D parentTransform,
        bool createBackGeometryModel3D,
        out GeometryModel3D frontGeometryModel3D,
        out GeometryModel3D backGeometryModel3D)
    {
        if (geometryModel3D == null) throw new ArgumentNullException(nameof(geometryModel3D));

        var meshGeometry3D = geometryModel3D.Geometry as MeshGeometry3D;

        if (meshGeometry3D == null)
        {
            frontGeometryModel3D = null;
            backGeometryModel3D = null;
            return;
        }

        Transform3D nextParentTransform = parentTransform;
        var geometryModelTransform = geometryModel3D.Transform;

        if (geometryModelTransform != null)
        {
            if (!geometryModelTransform.Value.IsIdentity)
            {
                if (nextParentTransform == null || nextParentTransform.Value.IsIdentity)
                    nextParentTransform = geometryModelTransform;
                else
                    nextParentTransform = new MatrixTransform3D(geometryModelTransform.Value * nextParentTransform.Value);
            }
        }


        SliceMeshGeometry3D(meshGeometry3D, nextParentTransform, createBackGeometryModel3D, out MeshGeometry3D newMeshGeometry3D, out MeshGeometry3D newMeshGeometry3DBack);

        if (newMeshGeometry3D != null)
        {
            frontGeometryModel3D = new GeometryModel3D(newMeshGeometry3D, geometryModel3D.Material);

            if (geometryModel3D.BackMaterial != null)
                frontGeometryModel3D.BackMaterial = geometryModel3D.BackMaterial;

            if (geometryModelTransform != null)
                frontGeometryModel3D.Transform = geometryModelTransform;
        }
        else
            frontGeometryModel3D = null;

        if (newMeshGeometry3DBack != null && createBackGeometryModel3D)
        {
            backGeometryModel3D = new GeometryModel3D(newMeshGeometry3DBack, geometryModel3D.Material);

            if (geometryModel3D.BackMaterial != null)
                backGeometryModel3D.BackMaterial = geometryModel3D.BackMaterial;

            if (geometryModelTransform != null)
                backGeometryModel3D.Transform = geometryModelTransform;
        }
        else
            backGeometryModel3D = null;
    }

    private void SliceMeshGeometry3D(MeshGeometry3D meshGeometry3D,
        Transform3D transform,
        bool createBackMeshGeometry3D,
        out MeshGeometry3D frontMeshGeometry3D,
        out MeshGeometry3D backMeshGeometry3D)
    {
        if (meshGeometry3D == null) throw new ArgumentNullException(nameof(meshGeometry3D));

        var positions = meshGeometry3D.Positions;
        var positionsCount = positions.Count;

        var triangleIndices = meshGeometry3D.TriangleIndices;
        var triangleIndicesCount = triangleIndices.Count;

        // TriangleIndices.Count should always be triples of 3 treangles
        // If last triangle is not fully defined (with less then 3 last indices) then fix the count
        triangleIndicesCount -= triangleIndicesCount % 3; // If triangleIndicesCount is not multiple of 3, then


        var minusEpsilon = -this.CoplanarEpsilon;


        Plane plane;

        if (transform != null && !transform.Value.IsIdentity)
        {
            plane = Clone();
            plane.TransformNormal(transform);
        }
        else
            plane = this;


        var planeNormal = plane.Normal;

        var localPositionIndicesMap = new int[positionsCount]; // One based index in front (positive) or back (negative) points lists

        var planePositionsCount = 0;
        var planeNegativePositionsCount = 0;

        var intersectionType = PlaneIntersectionType.Coplanar;

        for (var i = 0; i < positionsCount; i++)
        {
            var position = positions[i];

            var distance = Plane.GetDotProduct(planeNormal, position) + plane.Offset;

            int indexInLists;

            if (distance < minusEpsilon)
            {
                planeNegativePositionsCount++;
                indexInLists = -planeNegativePositionsCount;
                intersectionType |= PlaneIntersectionType.Back;
            }
            else
            {
                planePositionsCount++;
                indexInLists = planePositionsCount;
                intersectionType |= PlaneIntersectionType.Front;
            }

            localPositionIndicesMap[i] = indexInLists;
        }


        if (intersectionType == PlaneIntersectionType.Front || intersectionType == PlaneIntersectionType.Coplanar)
        {
            frontMeshGeometry3D = meshGeometry3D;
            backMeshGeometry3D = null;
            return;
        }

        if (intersectionType == PlaneIntersectionType.Back)
        {
            frontMeshGeometry3D = null;

            if (createBackMeshGeometry3D)
                backMeshGeometry3D = meshGeometry3D;
            else
                backMeshGeometry3D = null;

            return;
        }


        //
        // Spanning
        //

        if (_slicePolygonScanClippedPoints == null)
        {
            _slicePolygonScanClippedPoints = new List<Point3D>(positions.Count);
            _slicePolygonScanClippedIndices = new List<int>(triangleIndicesCount);

            _slicePolygonScanBackClippedPoints = new List<Point3D>(positions.Count);
            _slicePolygonScanBackClippedIndices = new List<int>(triangleIndicesCount);
        }

        var frontPositions = _slicePolygonScanClippedPoints;
        var frontTriangleIndices = _slicePolygonScanClippedIndices;

        var backPositions = _slicePolygonScanBackClippedPoints;
        var backTriangleIndices = _slicePolygonScanBackClippedIndices;


        var textureCoordinates = meshGeometry3D.TextureCoordinates;
        var hasTextureCoorinatesToCopy = textureCoordinates != null && textureCoordinates.Count > 0;


        if (hasTextureCoorinatesToCopy)
        {
            if (_slicePolygonScanClippedTextureCoordinates == null)
            {
                _slicePolygonScanClippedTextureCoordinates = new List<Point>(positions.Count);
                _slicePolygonScanBackClippedTextureCoordinates = new List<Point>(positions.Count);
            }
        }


        var frontTextureCoords = _slicePolygonScanClippedTextureCoordinates;
        var backTextureCoords = _slicePolygonScanBackClippedTextureCoordinates;


        for (var i = 0; i < positionsCount; i++)
        {
            var position = positions[i];
            var indexInLists = localPositionIndicesMap[i];

            if (indexInLists > 0)
                frontPositions.Add(position);
            else
                backPositions.Add(position);


            if (hasTextureCoorinatesToCopy)
            {
                Point t = i < textureCoordinates.Count ? textureCoordinates[i] : new Point(); // a position without texture coordinates gets (0, 0)

                if (indexInLists > 0)
                    frontTextureCoords.Add(t);
                else
                    backTextureCoords.Add(t);
            }
        }


        //
        // Create triangle indices
        //


        var polygonIndices = new int[3];


        for (var i = 0; i < triangleIndicesCount; i += 3)
        {
            var index1 = triangleIndices[i];
            var index2 = triangleIndices[i + 1];
            var index3 = triangleIndices[i + 2];

            var local1 = localPositionIndicesMap[index1];
            var local2 = localPositionIndicesMap[index2];
            var local3 = localPositionIndicesMap[index3];

            if (local1 > 0 && local2 > 0 && local3 > 0)
            {
                // all local3 values are bigger then zero - all positions are in front of the plane
                frontTriangleIndices.Add(local1 - 1); // -1 because local indices are one based, while triangle indices are zero based
                frontTriangleIndices.Add(local2 - 1);
                frontTriangleIndices.Add(local3 - 1);
                continue;
            }

            if (local1 < 0 && local2 < 0 && local3 < 0)
            {
                // all local3 values are less then zero - all positions are behind the plane
                backTriangleIndices.Add(-local1 - 1); // -1 because local indices are one based, while triangle indices are zero based
                backTriangleIndices.Add(-local2 - 1);
                backTriangleIndices.Add(-local3 - 1);
                continue;
            }


            //
            // Check if intersections need to be added
            //


            polygonIndices[0] = local1;
            polygonIndices[1] = local2;
            polygonIndices[2] = local3;

            var newFrontPositionsCount = 0;
            var newBackPositionsCount = 0;

            for (var j = 0; j < 3; j++)
            {
                var index2_2 = (j + 1) % 3;

                var localPointIndex1 = polygonIndices[j];
                var localPointIndex2 = polygonIndices[index2_2];


                if (localPointIndex1 > 0)
                {
                    if (newFrontPositionsCount == 3)
                    {
                        // If we already added 3 new positions, then we need to add 2 duplicate positions to make triangle list from polygon
                        var lastFrontIndex = frontTriangleIndices.Count;

                        frontTriangleIndices.Add(frontTriangleIndices[lastFrontIndex - 3]);
                        frontTriangleIndices.Add(frontTriangleIndices[lastFrontIndex - 1]);
                    }

                    frontTriangleIndices.Add(localPointIndex1 - 1);
                    newFrontPositionsCount++;
                }
                else
                {
                    if (newBackPositionsCount == 3)
                    {
                        // If we already added 3 new positions, then we need to add 2 duplicate positions to make triangle list from polygon
                        var lastBackIndex = backTriangleIndices.Count;

                        backTriangleIndices.Add(backTriangleIndices[lastBackIndex - 3]);
                        backTriangleIndices.Add(backTriangleIndices[lastBackIndex - 1]);
                    }

                    backTriangleIndices.Add(-localPointIndex1 - 1);
                    newBackPositionsCount++;
                }


                if (Math.Sign(localPointIndex1) == Math.Sign(localPointIndex2)) // Do not intersect - both points are in front or in back
                    continue;

                //
                // Add poligon segment / polygon edge intersection
                //

                Point3D originPosition;

                if (localPointIndex1 > 0)
                    originPosition = frontPositions[localPointIndex1 - 1];
                else
                    originPosition = backPositions[-localPointIndex1 - 1];

                Point3D endPosition;

                if (localPointIndex2 > 0)
                    endPosition = frontPositions[localPointIndex2 - 1];
                else
                    endPosition = backPositions[-localPointIndex2 - 1];

                var direction = endPosition - originPosition;
                var segmentLength = direction.Length;
                direction /= segmentLength;

                double distance = (-plane.Offset - Vector3D.DotProduct(new Vector3D(originPosition.X, originPosition.Y, originPosition.Z), planeNormal)) / Vector3D.DotProduct(direction, planeNormal);


                var intersectionPoint = originPosition + direction * distance;

                frontPositions.Add(intersectionPoint);

                if (newFrontPositionsCount == 3)
                {
                    // If we already added 3 new positions, then we need to add 2 duplicate positions to make triangle list from polygon
                    var lastFrontIndex = frontTriangleIndices.Count;

                    frontTriangleIndices.Add(frontTriangleIndices[lastFrontIndex - 3]);
                    frontTriangleIndices.Add(frontTriangleIndices[lastFrontIndex - 1]);
                }

                frontTriangleIndices.Add(frontPositions.Count - 1);
                newFrontPositionsCount++;


                backPositions.Add(intersectionPoint);
                if (newBackPositionsCount == 3)
                {
                    // If we already added 3 new positions, then we need to add 2 duplicate positions to make triangle list from polygon
                    var lastBackIndex = backTriangleIndices.Count;

                    backTriangleIndices.Add(backTriangleIndices[lastBackIndex - 3]);
                    backTriangleIndices.Add(backTriangleIndices[lastBackIndex - 1]);
                }

                backTriangleIndices.Add(backPositions.Count - 1);
                newBackPositionsCount++;


                if (hasTextureCoorinatesToCopy)
                {
                    var textureCoordinates1 = (localPointIndex1 > 0) ? frontTextureCoords[localPointIndex1 - 1] : backTextureCoords[-localPointIndex1 - 1];
                    var textureCoordinates2 = (localPointIndex2 > 0) ? frontTextureCoords[localPointIndex2 - 1] : backTextureCoords[-localPointIndex2 - 1];

                    var textureInterSection = (textureCoordinates1 + (textureCoordinates2 - textureCoordinates1) * (distance / segmentLength));

                    frontTextureCoords.Add(textureInterSection);
                    backTextureCoords.Add(textureInterSection);
                }
            }
        }



        frontMeshGeometry3D = new MeshGeometry3D();
        frontMeshGeometry3D.Positions = new Point3DCollection(frontPositions);
        frontMeshGeometry3D.TriangleIndices = new Int32Collection(frontTriangleIndices);

        if (hasTextureCoorinatesToCopy)
            frontMeshGeometry3D.TextureCoordinates = new PointCollection(frontTextureCoords!);


        if (createBackMeshGeometry3D)
        {
            backMeshGeometry3D = new MeshGeometry3D();
            backMeshGeometry3D.Positions = new Point3DCollection(backPositions);
            backMeshGeometry3D.TriangleIndices = new Int32Collection(backTriangleIndices);

            if (hasTextureCoorinatesToCopy)
                backMeshGeometry3D.TextureCoordinates = new PointCollection(backTextureCoords!);
        }
        else
            backMeshGeometry3D = null;



        // Clear the lists so that they can be used by the next slice
        _slicePolygonScanClippedPoints.Clear();
        _slicePolygonScanClippedIndices.Clear();

        _slicePolygonScanBackClippedPoints.Clear();
        _slicePolygonScanBackClippedIndices.Clear();

        if (hasTextureCoorinatesToCopy)
        {
            _slicePolygonScanClippedTextureCoordinates.Clear();
            _slicePolygonScanBackClippedTextureCoordinates.Clear();
        }
    }

    #endregion


    #region Private utils

    // Itemized dot product to avoid function call
    private static double GetDotProduct(Vector3D vector, Point3D position)
    {
        return vector.X * position.X + vector.Y * position.Y + vector.Z * position.Z;
    }

    private static List<Point3D> TringulatePolygonPositions(List<Point3D> polygonPoints, int polygonStart)
    {
        int n = polygonPoints.Count - polygonStart;

        var triangulatedPoints = new List<Point3D>(polygonStart + n * 3 / 2);


        if (polygonStart > 0)
        {
            // Add positions for all other "triangles" / "polygons"
            for (int i = 0; i < polygonStart; i++)
                triangulatedPoints.Add(polygonPoints[i]);
        }


        // Add the first position of new polygon
        var polygon0Position = polygonPoints[polygonStart];

        // Triangulate
        var n2 = polygonPoints.Count - 1;

        for (int i = polygonStart + 1; i < n2; i++)
        {
            triangulatedPoints.Add(polygon0Position);
            triangulatedPoints.Add(polygonPoints[i]);
            triangulatedPoints.Add(polygonPoints[i + 1]);
        }

        return triangulatedPoints;
    }

    #endregion

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "[{0} {1} {2} {3}]", CoefficientA, CoefficientB, CoefficientC, Offset);
    }
}
