/*
 * Strips runs of consecutive 3D points that agree within 1E-10 on every axis, with the same logic
 * for Point3DCollection and List<Point3D> inputs. Each overload first scans for one near-equal
 * neighbour pair. If there is none, it hands back the caller's own instance, so a new collection
 * is built only when a point will be dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

internal class DuplicatePointFilter
{
    /// <summary>
    /// hasDuplicates is true exactly when a new collection is returned. Null or empty input returns
    /// the argument itself with false.
    /// </summary>
    public static Point3DCollection RemoveConsecutiveDuplicates(Point3DCollection points, out bool hasDuplicates)
    {
        if((points == null) || points.Count == 0)
        {
            hasDuplicates = false;
            return (points);
        }

        hasDuplicates = false;

        int count = points.Count;
        Point3D previous = points[0];

        for(int i = 1; i < count; i++)
        {
            Point3D current = points[i];

            // A pair counts as a duplicate only when all three coordinate differences are under
            // 1E-10. The scan stops at the first such pair.
            if((Math.Abs(previous.X - current.X) < 1E-10)
                && (Math.Abs(previous.Y - current.Y) < 1E-10)
                && (Math.Abs(previous.Z - current.Z) < 1E-10))
            {
                hasDuplicates = true;
                break;
            }

            previous = current;
        }

        if(!hasDuplicates)
            return points;

        // At least one point is dropped, so count - 1 is an upper bound on the result size.
        var result = new Point3DCollection(count - 1);

        previous = points[0];
        result.Add(previous);

        for(int j = 1; j < count; j++)
        {
            Point3D current = points[j];

            if((Math.Abs(previous.X - current.X) > 1E-10)
                || (Math.Abs(previous.Y - current.Y) > 1E-10)
                || (Math.Abs(previous.Z - current.Z) > 1E-10))
                result.Add(current);

            // previous advances even past dropped points, so each point is compared with its input
            // neighbour rather than the last kept point. For example, (0,0,0),(0,0,0),(1,0,0)
            // becomes (0,0,0),(1,0,0).
            previous = current;
        }

        return result;
    }

    /// <summary>
    /// Same two passes as the Point3DCollection overload, applied to a List&lt;Point3D&gt;.
    /// </summary>
    public static List<Point3D> RemoveConsecutiveDuplicates(List<Point3D> points, out bool hasDuplicates)
    {
        if(points == null || points.Count == 0)
        {
            hasDuplicates = false;
            return (points);
        }

        hasDuplicates = false;

        int count = points.Count;
        Point3D previous = points[0];

        for(int i = 1; i < count; i++)
        {
            Point3D current = points[i];

            if((Math.Abs(previous.X - current.X) < 1E-10)
                && (Math.Abs(previous.Y - current.Y) < 1E-10)
                && (Math.Abs(previous.Z - current.Z) < 1E-10))
            {
                hasDuplicates = true;
                break;
            }

            previous = current;
        }

        if(!hasDuplicates)
            return points;

        var result = new List<Point3D>(count - 1);

        previous = points[0];
        result.Add(previous);

        for(int j = 1; j < count; j++)
        {
            Point3D current = points[j];

            if((Math.Abs(previous.X - current.X) > 1E-10)
                || (Math.Abs(previous.Y - current.Y) > 1E-10)
                || (Math.Abs(previous.Z - current.Z) > 1E-10))
                result.Add(current);

            previous = current;
        }

        return result;
    }
}
