/*
 * Appends segmentCount + 1 points of an elliptical arc around center to resultPositions. Angles
 * are in degrees and start at upVector (scaled by radiusX), turning toward upVector × arcDirection
 * (scaled by radiusY). Equal start and end angles add no points.
 */
using System;
using System.Windows.Media.Media3D;

class ArcPointGenerator
{
    public static void AppendArcPoints(Point3D center, Vector3D arcDirection, Vector3D upVector, double radiusX, double radiusY, double arcFromAngle, double arcToAngle, int segmentCount, Point3DCollection resultPositions)
    {
        if (arcFromAngle == arcToAngle)
            return;


        arcDirection.Normalize();
        upVector.Normalize();
        var sideVector = Vector3D.CrossProduct(upVector, arcDirection);


        var angle = (arcToAngle - arcFromAngle) * Math.PI / 180.0 / segmentCount;
        var angle2 = arcFromAngle * Math.PI / 180.0;

        for (int i = 0; i <= segmentCount; i++)
        {
            Point3D p1 = center;

            p1 += Math.Sin(angle2) * radiusY * sideVector;
            p1 += Math.Cos(angle2) * radiusX * upVector;

            resultPositions.Add(p1);

            // Sets the last point to exactly arcToAngle, so rounding in the summed steps cannot
            // leave the arc end short.
            if (i == segmentCount - 1)
                angle2 = arcToAngle * Math.PI / 180.0;
            else
                angle2 += angle;
        }

    }
}
