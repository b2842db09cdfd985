/*
 * Turns a polyline into a list of segment endpoint pairs for the capped line base class,
 * optionally adds a closing segment from the last point back to the first, and sets IsFlatLine.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;

internal sealed class LineMesh3D : CappedLineMesh
{
    public LineMesh3D(Point3DCollection points, double thickness, bool isClosed, LineCap startLineCap, LineCap endLineCap, Visual3D visual3D, Viewport3D viewport3D)
        : this(new List<Point3D>(points), thickness, isClosed, startLineCap, endLineCap, visual3D, viewport3D)
    {
    }
    
    public LineMesh3D(List<Point3D> points, double thickness, bool isClosed, LineCap startLineCap, LineCap endLineCap, Visual3D visual3D, Viewport3D viewport3D)
        : base(thickness, startLineCap, endLineCap, visual3D, viewport3D)
    {
        // For null input or fewer than two points, the constructor returns without setting
        // LinePoints or IsFlatLine.
        if (points is null || points.Count < 2)
            return;

        if (isClosed)
        {
            // When last point is at same position as first then we do not need to close the shape
            if (points[0] == points[points.Count - 1])
                isClosed = false;
        }

        // Each segment contributes its start and end, so closed A,B,C gives A,B, B,C, C,A:
        // (3-1)*2+2 = 6 points.
        var pointsCount = (points.Count - 1) * 2;
        if (isClosed)
            pointsCount += 2;

        LinePoints = new List<Point3D>(pointsCount);

        for (var i = 0; i < points.Count - 1; i++)
        {
            LinePoints.Add(points[i]);
            LinePoints.Add(points[i + 1]);
        }

        if (isClosed)
        {
            LinePoints.Add(points[points.Count - 1]);
            LinePoints.Add(points[0]);
        }

        IsFlatLine = true;
    }
}
