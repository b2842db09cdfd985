/*
 * Static helpers for WPF point lists: reversing a PointCollection in place or into a new one,
 * finding the Y range of one or several collections, mirroring points vertically, and testing
 * points against segments and triangles. FlipY and FlipYCopy first get the range from GetYRange
 * and then pass its minimum and maximum to the WithRange methods, so every collection of an array
 * is mirrored about one shared axis and keeps its position relative to the others. The FlipY
 * methods overwrite the points of the given collections, while the Copy methods leave them
 * unchanged and return new collections.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Elvozo.Utilities;

internal class PointGeometry
{
    public static void ReversePoints(PointCollection points)
    {
        int length = points.Count;
        // Swaps from both ends toward the middle; with an odd count the middle point stays in
        // place, and empty or one-point collections are left as they are.
        for (int i = 0, j = length - 1; i < j; i++, j--)
        {
            var temp = points[i];
            points[i] = points[j];
            points[j] = temp;
        }
    }

    public static PointCollection CopyReversed(PointCollection points)
    {
        int length = points.Count;
        var retPoints = new PointCollection(length);

        for (int i = length - 1; i >= 0; i--)
        {
            retPoints.Add(points[i]);
        }

        return retPoints;
    }

    public static void GetYRange(PointCollection points, out double minValue, out double maxValue)
    {
        int ptCount = points.Count;

        // An empty collection gives 0 for both the minimum and the maximum.
        double tmpValue = ptCount > 0 ? points[0].Y : 0;

        minValue = tmpValue;
        maxValue = tmpValue;

        for (int j = 1; j < ptCount; j++)
        {
            tmpValue = points[j].Y;
            minValue = (tmpValue < minValue) ? tmpValue : minValue;
            maxValue = (tmpValue > maxValue) ? tmpValue : maxValue;
        }
    }

    public static void GetYRange(PointCollection[] pointsArray, out double minValue, out double maxValue)
    {
        int pointListsCount = pointsArray.Length;

        // Starting at the extremes lets the first Y value replace both; when every collection is
        // null or empty, the results stay at double.MaxValue and double.MinValue.
        minValue = double.MaxValue;
        maxValue = double.MinValue;

        for (int i = 0; i < pointListsCount; i++)
        {
            PointCollection points = pointsArray[i];
            if (points == null)
                continue;

            int pointsCount = points.Count;

            for (int j = 0; j < pointsCount; j++)
            {
                double tmpValue = points[j].Y;
                minValue = (tmpValue < minValue) ? tmpValue : minValue;
                maxValue = (tmpValue > maxValue) ? tmpValue : maxValue;
            }
        }
    }

    public static void FlipY(PointCollection points)
    {
        if (points == null)
            return;

        GetYRange(points, out double minValue, out double maxValue);

        FlipYWithRange(points, minValue, maxValue);
    }

    public static void FlipY(PointCollection[] pointsArray)
    {
        if (pointsArray == null)
            return;

        GetYRange(pointsArray, out double minValue, out double maxValue);

        int pointsArrayLength = pointsArray.Length;
        for (int i = 0; i < pointsArrayLength; i++)
        {
            PointCollection points = pointsArray[i];
            if (points != null)
                FlipYWithRange(points, minValue, maxValue);
        }
    }

    public static void FlipYWithRange(PointCollection points, double minValue, double maxValue)
    {
        if (points == null)
            return;

        int ptCount = points.Count;

        // Mirroring maps y to minValue + maxValue - y, which swaps the ends of the range; with
        // minValue 2 and maxValue 10, y 3 becomes 9 and y 10 becomes 2.
        double totalValue = minValue + maxValue;

        for (int i = 0; i < ptCount; i++)
        {
            points[i] = new Point(points[i].X, totalValue - points[i].Y);
        }
    }

    public static PointCollection FlipYCopy(PointCollection points)
    {
        if (points == null)
            return null;

        GetYRange(points, out double minValue, out double maxValue);

        return FlipYCopyWithRange(points, minValue, maxValue); 
    }

    public static PointCollection[] FlipYCopy(PointCollection[] pointsArray)
    {
        if (pointsArray == null)
            return null;

        GetYRange(pointsArray, out double minValue, out double maxValue);

        int pointsArrayLength = pointsArray.Length;

        var flippedYPointsArray = new PointCollection[pointsArrayLength];

        for (int i = 0; i < pointsArrayLength; i++)
        {
            PointCollection points = pointsArray[i];
            // Null entries stay null in the returned array, so indexes still match the input.
            if (points != null)
                flippedYPointsArray[i] = FlipYCopyWithRange(points, minValue, maxValue);
        }

        return flippedYPointsArray;
    }

    public static PointCollection FlipYCopyWithRange(PointCollection points, double minValue, double maxValue)
    {
        if (points == null)
            return null;

        int ptCount = points.Count;

        double totalValue = minValue + maxValue;

        var flippedYPoints = new PointCollection(ptCount);

        for (int i = 0; i < ptCount; i++)
        {
            flippedYPoints.Add(new Point(points[i].X, totalValue - points[i].Y));
        }

        return flippedYPoints;
    }
    #region PointInsideOfPolygon

    public static bool IsPointOnSegment(Point p, Point a, Point b)
    {
        // A zero cross product means p lies on the line through a and b; the bounding box check
        // then limits it to the part between a and b, endpoints included.
        if (MathUtils.IsZero(Vector.CrossProduct(b - a, p - a)) &&
            Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) &&
            Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y))
        {
            return true;
        }

        return false;
    }

    public static double GetOrientation(Point p, Point a, Point b)
    {
        // Zero when p is on the line through a and b; the sign tells the side, e.g. a (0,0), b
        // (1,0), p (0,1) gives 1.
        return Vector.CrossProduct(b - a, p - a);
    }

    public static bool IsInBoundingBox(Point p, Point a, Point b)
    {
        if (Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) &&
            Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y))
        {
            return true;
        }

        return false;
    }

    public static bool IsPointInTriangleStrict(ref Point pt, ref Point p1, ref Point p2, ref Point p3)
    {
        // Each edge orientation must exceed 1e-07, so points on an edge fail, and only corners
        // whose order gives positive cross products can pass.
        return IsPointInTriangle(ref pt, ref p1, ref p2, ref p3) &&
               GetOrientation(pt, p1, p2) > 1e-07 &&
               GetOrientation(pt, p2, p3) > 1e-07 &&
               GetOrientation(pt, p3, p1) > 1e-07;
    }

    public static bool IsPointInTriangle(ref Point pt, ref Point p1, ref Point p2, ref Point p3)
    {
        // compute vectors        
        var v0 = p3 - p1;
        var v1 = p2 - p1;
        var v2 = pt - p1;

        // compute dot products
        var dot00 = v0 * v0;
        var dot01 = v0 * v1;
        var dot02 = v0 * v2;
        var dot11 = v1 * v1;
        var dot12 = v1 * v2;

        // compute barycentric coordinates
        var invDenom = 1 / (dot00 * dot11 - dot01 * dot01);
        // Inside means u >= 0, v >= 0 and u + v <= 1, with small tolerances; for p1 (0,0), p2
        // (2,0), p3 (0,2) and pt (1,1): invDenom 1/16, u 0.5, v 0.5, so the point on edge p2-p3
        // counts as inside.
        var u = (dot11 * dot02 - dot01 * dot12) * invDenom;
        var v = (dot00 * dot12 - dot01 * dot02) * invDenom;

        // check if point is in triangle
        return (u > -1e-08) && (v > -1e-08) && (u + v < 1.00000000001);
    }

    public static bool IsCollinear(ref Point p1, ref Point p2, ref Point p3)
    {
        // The expression is twice the signed area of the triangle, zero when the points lie on one
        // line.
        return MathUtils.IsZero(p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y));
    }
    #endregion
}
