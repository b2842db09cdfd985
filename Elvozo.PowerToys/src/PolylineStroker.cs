/*
 * Turns a 2D polyline into a filled stroke mesh of a given thickness, and merges polylines that
 * share endpoints. TriangulateStroke removes consecutive duplicates and offsets each segment by
 * half the thickness along its perpendicular. At each joint it uses TryIntersectSegments on
 * neighbouring offset edges, clipping the side where they cross and filling the other side with
 * one extra triangle. JoinPolylines repeatedly calls TryJoinFirstPair, which stitches collections
 * together with AppendPoints and ReverseRange and changes both the list and the collections in it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

internal static class PolylineStroker
{
    /// <summary>
    /// Outputs vertices plus index triples in which each segment is a quad of two triangles over
    /// its left and right offset points. With allowClosed, a polyline whose first and last points
    /// are equal is joined back onto its own start instead of getting open ends. Fewer than two
    /// distinct points yields empty outputs.
    /// </summary>
    public static void TriangulateStroke(PointCollection points, double thickness, bool allowClosed, out PointCollection positions, out Int32Collection triangleIndices)
    {
        if((points == null) || points.Count < 2)
        {
            positions = new PointCollection();
            triangleIndices = new Int32Collection();
            return;
        }

        // Equal consecutive points would form a zero-length segment with no direction for its
        // perpendicular, so they are removed first. The count can drop below two here.
        points = RemoveConsecutiveDuplicates(points);

        if(points.Count < 2)
        {
            positions = new PointCollection();
            triangleIndices = new Int32Collection();
            return;
        }

        int segmentIndex = 0;
        int vertexIndex = 0;
        positions = new PointCollection();
        triangleIndices = new Int32Collection();
        if(points.Count == 2)
        {
            Point start = points[0];
            Point end = points[1];
            // (-dy, dx) is the segment direction turned a quarter turn, then scaled to half the
            // thickness, so the quad spans the full thickness across the segment. Every later
            // segment uses the same construction.
            var offset = new Vector(start.Y - end.Y, end.X - start.X);
            offset.Normalize();
            offset *= thickness / 2.0;
            Point startLeft = start + offset;
            Point startRight = start - offset;
            Point endLeft = end + offset;
            Point endRight = end - offset;

            positions.Add(startLeft);
            positions.Add(startRight);
            positions.Add(endLeft);
            positions.Add(endRight);

            triangleIndices.Add(0);
            triangleIndices.Add(2);
            triangleIndices.Add(1);

            triangleIndices.Add(1);
            triangleIndices.Add(2);
            triangleIndices.Add(3);
            return;
        }

        bool isClosedLoop;
        // When nothing was removed points is still the caller's instance, so it is copied before
        // anything is appended.
        if(allowClosed && points[0] == points[points.Count - 1])
        {
            points = new PointCollection(points);
            // Repeating the second point makes the loop also build the joint at the start point.
            // For example, square A,B,C,D,A becomes A,B,C,D,A,B.
            points.Add(points[1]);
            isClosedLoop = true;
        }
        else
            isClosedLoop = false;

        Point p0 = points[segmentIndex];
        Point p1 = points[segmentIndex + 1];
        Point p2 = points[segmentIndex + 2];
        var offset1 = new Vector(p0.Y - p1.Y, p1.X - p0.X);
        offset1.Normalize();
        offset1 *= thickness / 2.0;
        var offset2 = new Vector(p1.Y - p2.Y, p2.X - p1.X);
        offset2.Normalize();
        offset2 *= thickness / 2.0;
        Point seg1StartLeft = p0 + offset1;
        Point seg1StartRight = p0 - offset1;
        Point seg1EndLeft = p1 + offset1;
        Point seg1EndRight = p1 - offset1;
        Point seg2StartLeft = p1 + offset2;
        Point seg2StartRight = p1 - offset2;
        Point seg2EndLeft = p2 + offset2;
        Point seg2EndRight = p2 - offset2;
        // When the left offset edges cross as finite segments, the crossing replaces both edges'
        // shared corner. The right side is tried only if the left misses. Parallel or non-crossing
        // edges leave both corners unchanged.
        bool hasIntersection = TryIntersectSegments(seg1StartLeft, seg1EndLeft, seg2StartLeft, seg2EndLeft, false, out Point leftIntersection);
        bool intersectionOnRight;
        if(hasIntersection)
        {
            seg1EndLeft = leftIntersection;
            seg2StartLeft = leftIntersection;
            intersectionOnRight = false;
        }
        else
        {
            hasIntersection = TryIntersectSegments(seg1StartRight, seg1EndRight, seg2StartRight, seg2EndRight, false, out Point rightIntersection);
            if(hasIntersection)
            {
                seg1EndRight = rightIntersection;
                seg2StartRight = rightIntersection;
                intersectionOnRight = true;
            }
            else
                intersectionOnRight = false;
        }

        positions.Add(seg1StartLeft);
        positions.Add(seg1StartRight);
        positions.Add(seg1EndLeft);
        positions.Add(seg1EndRight);

        triangleIndices.Add(vertexIndex);
        triangleIndices.Add(vertexIndex + 2);
        triangleIndices.Add(vertexIndex + 1);

        triangleIndices.Add(vertexIndex + 1);
        triangleIndices.Add(vertexIndex + 2);
        triangleIndices.Add(vertexIndex + 3);

        // prevIndexA and prevIndexB are the left and right vertex indices where the next segment's
        // quad begins.
        int prevIndexA;
        int prevIndexB;
        if(hasIntersection)
        {
            if(intersectionOnRight)
            {
                // For a crossing on the right, index 3 is the clipped corner and index 4 is the
                // next segment's left start. Triangle 2,4,3 fills the gap between the two left
                // edges.
                positions.Add(seg2StartLeft);
                prevIndexA = 4;
                prevIndexB = 3;
            }
            else
            {
                // For a crossing on the left, index 2 is the clipped corner and index 4 is the
                // next segment's right start. Triangle 2,4,3 joins them with seg1EndRight.
                positions.Add(seg2StartRight);
                prevIndexA = 2;
                prevIndexB = 4;
            }

            triangleIndices.Add(vertexIndex + 2);
            triangleIndices.Add(vertexIndex + 4);
            triangleIndices.Add(vertexIndex + 3);

            vertexIndex += 5;
        }
        else
        {
            prevIndexA = 2;
            prevIndexB = 3;
            vertexIndex += 4;
        }

        // Each pass builds one more joint, at the new p1. For four open points it runs once,
        // leaving the last segment for the end cap below.
        while(segmentIndex + 3 < points.Count)
        {
            segmentIndex++;

            // Starts from seg2 as already clipped by the previous joint, so adjustments from both
            // of its joints are kept.
            seg1StartLeft = seg2StartLeft;
            seg1StartRight = seg2StartRight;
            seg1EndLeft = seg2EndLeft;
            seg1EndRight = seg2EndRight;

            p0 = p1;
            p1 = p2;
            p2 = points[segmentIndex + 2];
            var nextOffset = new Vector(p1.Y - p2.Y, p2.X - p1.X);
            nextOffset.Normalize();
            nextOffset *= thickness / 2.0;
            seg2StartLeft = p1 + nextOffset;
            seg2StartRight = p1 - nextOffset;
            seg2EndLeft = p2 + nextOffset;
            seg2EndRight = p2 - nextOffset;

            bool hasJointIntersection = TryIntersectSegments(seg1StartLeft, seg1EndLeft, seg2StartLeft, seg2EndLeft, false, out Point leftJoint);
            bool jointOnRight;
            if(hasJointIntersection)
            {
                seg1EndLeft = leftJoint;
                seg2StartLeft = leftJoint;
                jointOnRight = false;
            }
            else
            {
                hasJointIntersection = TryIntersectSegments(seg1StartRight, seg1EndRight, seg2StartRight, seg2EndRight, false, out Point rightJoint);
                if(hasJointIntersection)
                {
                    seg1EndRight = rightJoint;
                    seg2StartRight = rightJoint;
                    jointOnRight = true;
                }
                else
                    jointOnRight = false;
            }

            positions.Add(seg1EndLeft);
            positions.Add(seg1EndRight);

            // Quad from the previous start pair (prevIndexA, prevIndexB) to this segment's end
            // pair at vertexIndex and vertexIndex + 1.
            triangleIndices.Add(vertexIndex);
            triangleIndices.Add(vertexIndex + 1);
            triangleIndices.Add(prevIndexB);

            triangleIndices.Add(prevIndexB);
            triangleIndices.Add(prevIndexA);
            triangleIndices.Add(vertexIndex);

            if(hasJointIntersection)
            {
                if(jointOnRight)
                {
                    positions.Add(seg2StartLeft);
                    prevIndexA = vertexIndex + 2;
                    prevIndexB = vertexIndex + 1;
                }
                else
                {
                    positions.Add(seg2StartRight);
                    prevIndexA = vertexIndex;
                    prevIndexB = vertexIndex + 2;
                }

                triangleIndices.Add(vertexIndex);
                triangleIndices.Add(vertexIndex + 2);
                triangleIndices.Add(vertexIndex + 1);

                vertexIndex += 3;
            }
            else
            {
                prevIndexA = vertexIndex;
                prevIndexB = vertexIndex + 1;
                vertexIndex += 2;
            }
        }

        if(isClosedLoop)
        {
            // In a closed loop the last seg2 is the first segment again, such as A to B in the
            // square. Its joint-adjusted start pair therefore replaces vertices 0 and 1, closing
            // the ring without an end cap.
            positions[0] = positions[prevIndexA];
            positions[1] = positions[prevIndexB];
            return;
        }

        // Open end: the last segment's quad runs to its unclipped far end.
        positions.Add(seg2EndLeft);
        positions.Add(seg2EndRight);

        triangleIndices.Add(vertexIndex);
        triangleIndices.Add(vertexIndex + 1);
        triangleIndices.Add(prevIndexB);

        triangleIndices.Add(prevIndexB);
        triangleIndices.Add(prevIndexA);
        triangleIndices.Add(vertexIndex);
    }

    /// <summary>
    /// Uses exact Point equality and returns the same instance when no neighbours match. Otherwise
    /// it keeps the last point of each equal run, so A,A,B gives A,B.
    /// </summary>
    public static PointCollection RemoveConsecutiveDuplicates(PointCollection points)
    {
        bool hasDuplicates = false;

        for(int i = 0; i < points.Count - 1; i++)
        {
            if(points[i] == points[i + 1])
            {
                hasDuplicates = true;
                break;
            }
        }

        if(!hasDuplicates)
            return points;

        var result = new PointCollection();
        for(int j = 0; j < points.Count - 1; j++)
        {
            if(points[j] != points[j + 1])
                result.Add(points[j]);
        }

        result.Add(points[^1]);
        return result;
    }

    /// <summary>
    /// Solves both lines parametrically, with t1 running along p1-p2 and t2 along p3-p4. For
    /// example, p1 (0,0), p2 (2,0), p3 (1,-1), p4 (1,1) give denominator 4, t1 = t2 = 0.5 and
    /// intersection (1,0). Parallel or degenerate input gives a zero denominator and false.
    /// </summary>
    public static bool TryIntersectSegments(Point p1, Point p2, Point p3, Point p4, bool infiniteLines, out Point intersection)
    {
        intersection = default;
        bool result;
        double denominator = (p4.Y - p3.Y) * (p2.X - p1.X) - (p4.X - p3.X) * (p2.Y - p1.Y);
        if(denominator == 0.0)
            return false;

        var t1 = ((p4.X - p3.X) * (p1.Y - p3.Y) - (p4.Y - p3.Y) * (p1.X - p3.X)) / denominator;
        intersection.X = p1.X + t1 * (p2.X - p1.X);
        intersection.Y = p1.Y + t1 * (p2.Y - p1.Y);
        // For finite segments both parameters must lie in [0,1], endpoints included. intersection
        // still holds the line crossing when this returns false.
        if(!infiniteLines)
        {
            double t2 = ((p2.X - p1.X) * (p1.Y - p3.Y) - (p2.Y - p1.Y) * (p1.X - p3.X)) / denominator;
            if(t1 < 0.0 || t1 > 1.0 || t2 < 0.0 || t2 > 1.0)
                result = false;
            else
                result = true;
        }
        else
            result = true;

        return result;
    }

    /// <summary>
    /// Merges in place until no two polylines with at least two points share an endpoint.
    /// </summary>
    public static void JoinPolylines(List<PointCollection> polylines)
    {
        if(polylines == null || polylines.Count < 2)
            return;

        bool joined;
        do
        {
            joined = TryJoinFirstPair(polylines);
        } while(joined);
    }

    /// <summary>
    /// Performs at most one join and then returns, because RemoveAt shifts the indices both loops
    /// rely on. The caller then rescans from the start.
    /// </summary>
    private static bool TryJoinFirstPair(List<PointCollection> polylines)
    {
        for(int i = 0; i < polylines.Count; i++)
        {
            PointCollection current = polylines[i];
            if(current.Count < 2)
                continue;

            Point firstPoint = current[0];
            Point lastPoint = current[current.Count - 1];

            for(int j = 0; j < polylines.Count; j++)
            {
                PointCollection other = polylines[j];
                if(i == j || other.Count < 2)
                    continue;

                if(other[0] == lastPoint)
                {
                    AppendPoints(current, other);
                    polylines.RemoveAt(j);
                    return true;
                }

                if(firstPoint == other[other.Count - 1])
                {
                    AppendPoints(other, current);
                    polylines.RemoveAt(i);
                    return true;
                }

                if(firstPoint == other[0])
                {
                    // For current [B,A] and other [B,C], current reversed without its first point
                    // is [A]. Appending other gives [A,B,C], with B once.
                    PointCollection reversed = ReverseRange(current, skipFirst: true, skipLast: false);
                    AppendPoints(reversed, other);
                    polylines[i] = reversed;
                    polylines.RemoveAt(j);
                    return true;
                }

                if(lastPoint == other[other.Count - 1])
                {
                    // For current [A,B] and other [C,B], other reversed without its last point is
                    // [C], giving [A,B,C].
                    PointCollection reversedOther = ReverseRange(other, skipFirst: false, skipLast: true);
                    AppendPoints(current, reversedOther);
                    polylines.RemoveAt(j);
                    return true;
                }
            }
        }

        return false;
    }

    public static void AppendPoints(PointCollection target, PointCollection source)
    {
        foreach(Point point in source)
        {
            target.Add(point);
        }
    }

    /// <summary>
    /// Copies the points in reverse order into a new collection, optionally leaving out the first
    /// or last input point. The input is not changed.
    /// </summary>
    public static PointCollection ReverseRange(PointCollection points, bool skipFirst, bool skipLast)
    {
        int startIndex = (skipFirst ? 1 : 0);
        int endIndex = (skipLast ? (points.Count - 2) : (points.Count - 1));
        var result = new PointCollection(endIndex - startIndex + 1);
        for(int i = endIndex; i >= startIndex; i--)
        {
            result.Add(points[i]);
        }

        return result;
    }
}
