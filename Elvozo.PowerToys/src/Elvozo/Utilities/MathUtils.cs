using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// MathUtils holds the number and vector comparisons used by the 3D code (with a small tolerance for double rounding).
/// </summary>
public static class MathUtils
{
    // The same tolerance as WPF uses for its double comparisons: 10 times the machine epsilon.
    private const double Epsilon = 2.2204460492503131E-15;

    /// <summary>
    /// Returns true when the value is zero (within the tolerance).
    /// </summary>
    public static bool IsZero(double value)
    {
        return Math.Abs(value) < Epsilon;
    }

    /// <summary>
    /// Returns true when the value is zero (within the tolerance) or NaN.
    /// </summary>
    public static bool IsZeroOrNaN(double value)
    {
        return double.IsNaN(value) || IsZero(value);
    }

    /// <summary>
    /// Returns true when the value is zero (within the tolerance) or bigger.
    /// </summary>
    public static bool IsZeroOrBigger(double value)
    {
        return value > 0 || IsZero(value);
    }

    /// <summary>
    /// Returns true when the value is one (within the tolerance).
    /// </summary>
    public static bool IsOne(double value)
    {
        return IsSame(value, 1.0);
    }

    /// <summary>
    /// Returns true when the two values are the same (within a tolerance relative to their size).
    /// </summary>
    public static bool IsSame(double value1, double value2)
    {
        if (value1 == value2) // also equal infinities
            return true;

        double tolerance = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * Epsilon;
        double difference = value1 - value2;

        return -tolerance < difference && tolerance > difference;
    }

    /// <summary>
    /// Returns true when the two points are the same (within the tolerance).
    /// </summary>
    public static bool IsSame(Point point1, Point point2)
    {
        return IsSame(point1.X, point2.X) && IsSame(point1.Y, point2.Y);
    }

    /// <summary>
    /// Returns true when the two points are the same (within the tolerance).
    /// </summary>
    public static bool IsSame(Point3D point1, Point3D point2)
    {
        return IsSame(point1.X, point2.X) && IsSame(point1.Y, point2.Y) && IsSame(point1.Z, point2.Z);
    }

    /// <summary>
    /// Returns true when the two vectors are the same (within the tolerance).
    /// </summary>
    public static bool IsSame(Vector3D vector1, Vector3D vector2)
    {
        return IsSame(vector1.X, vector2.X) && IsSame(vector1.Y, vector2.Y) && IsSame(vector1.Z, vector2.Z);
    }

    /// <summary>
    /// Returns the difference angle1 - angle2 (in degrees) as the shortest signed angle, in the range (-180, 180].
    /// </summary>
    public static double GetSignedAngleDiff(double angle1, double angle2)
    {
        double difference = (angle1 - angle2) % 360.0;

        if (difference > 180.0)
            difference -= 360.0;
        else if (difference <= -180.0)
            difference += 360.0;

        return difference;
    }

    /// <summary>
    /// Gets two normalized vectors that are perpendicular to the direction and to each other.
    /// For a direction along the Y axis these are the X and Z axes; otherwise perpendicularVector1 lies in the horizontal (XZ) plane.
    /// </summary>
    public static void GetPerpendicularVectors(Vector3D direction, out Vector3D perpendicularVector1, out Vector3D perpendicularVector2)
    {
        var normalizedDirection = direction;
        normalizedDirection.Normalize();

        // use the Y axis as helper, except when the direction is (almost) parallel to it
        var helperVector = Math.Abs(Vector3D.DotProduct(normalizedDirection, new Vector3D(0, 1, 0))) > 0.999
            ? new Vector3D(0, 0, 1)
            : new Vector3D(0, 1, 0);

        perpendicularVector1 = Vector3D.CrossProduct(normalizedDirection, helperVector);
        perpendicularVector1.Normalize();

        perpendicularVector2 = Vector3D.CrossProduct(perpendicularVector1, normalizedDirection);
        perpendicularVector2.Normalize();
    }

    /// <summary>
    /// Returns true when the ray hits the plane (in the ray direction); intersectionPoint is set to the hit point.
    /// </summary>
    public static bool RayPlaneIntersection(Point3D rayOrigin, Vector3D rayDirection, Point3D pointOnPlane, Vector3D planeNormal, out Point3D intersectionPoint)
    {
        return Plane.RayPlaneIntersection(rayOrigin, rayDirection, pointOnPlane, planeNormal, out intersectionPoint);
    }
}
