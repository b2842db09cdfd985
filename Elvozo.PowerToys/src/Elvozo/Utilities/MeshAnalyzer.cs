/*
 * Turns a WPF MeshGeometry3D made of triangles into an indexed edge graph and derives edge-line
 * position pairs from it. Analyze first merges positions whose Point3DKey values are equal. It
 * then records each undirected triangle edge once, with the polygon that created it and any second
 * polygon sharing it, and computes one unit normal per triangle.
 * AnalyzeCoveredByPartialEdgesPercent then links border edges (edges with no neighboring polygon)
 * that lie along longer collinear border edges, and it writes into the same Edges list.
 * CreateEdgeLines reads the shared Positions, Edges and Polygons lists and emits index pairs for
 * shared edges whose faces bend more than a given angle, for uncovered border edges, and for bent
 * pieces of covered border edges, while GetDumpString and Dump render that state as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// Analyze refills the result lists in place, so a list taken from Positions, Edges or Polygons
/// before a later Analyze call is cleared and refilled rather than replaced.
/// </summary>
public class MeshAnalyzer
{
    /// <summary>
    /// Source mesh; it is only read here, never modified.
    /// </summary>
    private MeshGeometry3D _mesh;
    /// <summary>
    /// Maps each index into Positions back to the index in the source mesh Positions where that
    /// position was first met; AddEdgePosition and GetDumpString read it, so it is only filled
    /// after Analyze.
    /// </summary>
    private List<int> _originalPositionIndexes;

    /// <summary>
    /// Merged positions in first-use order along TriangleIndices; a source position that no
    /// triangle index references is not included.
    /// </summary>
    private List<Point3D> _positions;
    public List<Point3D> Positions { get { return _positions; } private set { _positions = value; } }

    /// <summary>
    /// After Analyze, holds one entry per distinct undirected triangle edge, addressed by the edge
    /// indexes stored in each polygon; AnalyzeCoveredByPartialEdgesPercent can append further edges
    /// after those.
    /// </summary>
    private List<MeshEdge> _edges;
    public List<MeshEdge> Edges { get { return _edges; } private set { _edges = value; } }

    /// <summary>
    /// One entry per triangle, in triangle order, so polygon index k covers triangle indices 3k to
    /// 3k+2.
    /// </summary>
    private List<MeshPolygon> _polygons;
    public List<MeshPolygon> Polygons { get { return _polygons; } private set { _polygons = value; } }

    /// <summary>
    /// Only stores the mesh; nothing is computed until Analyze or CreateEdgeLines is called.
    /// </summary>
    public MeshAnalyzer(MeshGeometry3D mesh)
    {
        if (mesh == null)
            throw new ArgumentNullException("mesh");

        _mesh = mesh;
    }

    /// <summary>
    /// Rebuilds Positions, Edges and Polygons from the current mesh contents. Each triangle's edges
    /// are visited as corner 0 to 1, 1 to 2 and 2 to 0 using merged position indexes, so triangles
    /// that meet only through duplicated positions still find the same edge.
    /// </summary>
    public void Analyze()
    {
        var sourcePositions = _mesh.Positions;
        int positionsCount = sourcePositions.Count;

        var triangleIndices = _mesh.TriangleIndices;

        // We expect that we will have a Euler–Poincaré characteristic equal to 2
        int estimatedEdgesCount = (int)(triangleIndices.Count * 0.5);               // in ideal case "edges = 3 * polygonCount / 2"
        // Capacities are only hints: a closed triangle mesh has edges equal to 3/2 of its triangle
        // count, e.g. 12 triangles have 36 indices and 36 * 0.5 gives 18 edges; half the source
        // positions is a guess for how many remain after merging.
        int estimatedPositionsCount = (int)(positionsCount * 0.5);

        if (Edges == null)
            Edges = new List<MeshEdge>(estimatedEdgesCount);
        else
            Edges.Clear();

        if (Polygons == null)
            Polygons = new List<MeshPolygon>(triangleIndices.Count / 3);
        else
            Polygons.Clear();

        if (Positions == null)
            Positions = new List<Point3D>(estimatedPositionsCount);
        else
            Positions.Clear();

        // Entry i will hold the merged index of TriangleIndices[i].
        var newPositionIndexes = new int[triangleIndices.Count];

        // Filled in step with Positions, so both lists share the same indexing.
        _originalPositionIndexes = new List<int>(estimatedPositionsCount); // to remember old position indexes
        var existingPositionsDictionary = new Dictionary<Point3DKey, int>(estimatedPositionsCount);

        // Must run before the edge loop because edges are keyed by merged indexes, not by source
        // indexes.
        CreateNewFaceIndexes(_mesh, Positions, newPositionIndexes, _originalPositionIndexes, existingPositionsDictionary);

        // Maps an order-independent key of an edge's two merged indexes to its index in Edges.
        var existingEdgesDictionary = new Dictionary<long, int>(estimatedEdgesCount);

        // One or two trailing indexes that do not form a full triangle are dropped by the integer
        // division.
        int workedPolygonsCount = newPositionIndexes.Length / 3; // we expect that there are always only triangles
        for (int polygonIndex = 0; polygonIndex < workedPolygonsCount; polygonIndex++)
        {
            var polygon = new MeshPolygon();
            polygon.EdgeIndexes = new List<int>(3);
            polygon.IsEdgeFlipped = new List<bool>(3);

            for (int startVertexIndex = 0; startVertexIndex < 3; startVertexIndex++)
            {
                int index1 = polygonIndex * 3;  // we expect that there are always only triangles (number of positions per polygon == 3)
                int pos1Index = index1 + startVertexIndex;

                // The third edge wraps from the last corner back to the first, e.g. triangle 4
                // uses entries 12 to 13, 13 to 14 and 14 to 12 of newPositionIndexes.
                int endVertexIndex = (startVertexIndex == 2) ? index1 : index1 + startVertexIndex + 1;

                int startPositionIndex = newPositionIndexes[pos1Index];
                int endPositionIndex = newPositionIndexes[endVertexIndex];

                // The larger index goes in the high 32 bits and the smaller in the low bits, so A
                // to B and B to A give the same key; e.g. indexes 5 and 3 give 5 * 2^32 + 3 either
                // way. Merged indexes are never negative, so the low part cannot disturb the high
                // part.
                long key;
                if (startPositionIndex > endPositionIndex)
                    key = (((long)startPositionIndex) << 32) + endPositionIndex;
                else
                    key = (((long)endPositionIndex) << 32) + startPositionIndex;

                int edgeIndex;
                bool isFlipped;
                // The first triangle to use an edge owns it, and the edge keeps that triangle's
                // direction, so its flipped flag is false.
                if (!existingEdgesDictionary.TryGetValue(key, out edgeIndex))
                {
                    var edge = new MeshEdge(startPositionIndex, endPositionIndex);
                    edge.OriginalPolygonIndex = polygonIndex;
                    Edges.Add(edge);
                    edgeIndex = _edges.Count - 1;

                    existingEdgesDictionary.Add(key, edgeIndex);

                    isFlipped = false;
                }
                else
                {
                    var edge = Edges[edgeIndex];
                    // A later triangle that walks the stored edge in the opposite direction is
                    // marked flipped; e.g. an edge stored as 3 to 7 and met again as 7 to 3 gives
                    // true, while meeting it as 3 to 7 gives false.
                    isFlipped = edge.StartPositionIndex == endPositionIndex;

                    edge.NeighboringPolygonIndex = polygonIndex;
                    edge.IsNeighboringPolygonEdgeFlipped = isFlipped;

                    Edges[edgeIndex] = edge; // Edge is struct and we need to set back the modified edge
                }

                polygon.EdgeIndexes.Add(edgeIndex);
                polygon.IsEdgeFlipped.Add(isFlipped);
            }


            // Calculate polygon normal
            int triangleIndex1 = polygonIndex * 3;
            int triangleIndex2 = triangleIndex1 + 1;
            int triangleIndex3 = triangleIndex1 + 2;

            // The normal is taken from the source positions through the unmerged triangle indices.
            int pointIndex1 = triangleIndices[triangleIndex1];
            int pointIndex2 = triangleIndices[triangleIndex2];
            int pointIndex3 = triangleIndices[triangleIndex3];

            Point3D p1 = sourcePositions[pointIndex1];
            Point3D p2 = sourcePositions[pointIndex2];
            Point3D p3 = sourcePositions[pointIndex3];

            var e1 = p2 - p1;
            var e2 = p3 - p1;

            // The cross product of the two edges leaving corner 1 follows the right-hand rule, so
            // the normal's side depends on the winding order; e.g. corners (0,0,0), (1,0,0),
            // (0,1,0) give (0,0,1).
            Vector3D normalVector = Vector3D.CrossProduct(e1, e2);
            normalVector.Normalize();

            polygon.Normal = normalVector;

            Polygons.Add(polygon);
        }
    }

    /// <summary>
    /// The method is marked as obsolete. Please use EdgeLinesFactory to generate edge lines because it uses a much faster algorithm to generate edge lines.
    /// The method will not be removed in any future version and can be used when the new EdgeLinesFactory does not work correctly.
    /// </summary>
    [Obsolete("This method is obsolete. Please use EdgeLinesFactory to generate edge lines because it uses a much faster algorithm to generate edge lines. This method will not be removed in any future version and can be used when the new EdgeLinesFactory does not work correctly.")]
    public List<int> CreateEdgeLines(double edgeStartAngleInDegrees, bool useNewPositions = true)
    {
        // Forwards to CreateEdgeLinesInternal; the result holds two indexes per line segment, into
        // Positions when useNewPositions is true and into the mesh Positions otherwise.
        return CreateEdgeLinesInternal(edgeStartAngleInDegrees, useNewPositions: useNewPositions, analyzeCoveredByPartialEdgesPercent: false);
    }

    /// <summary>
    /// Walks every edge once and handles it as one of three cases: an edge shared by two polygons,
    /// a border edge with no partial edges, or a border edge that has partial edges lying along it.
    /// </summary>
    private List<int> CreateEdgeLinesInternal(double edgeStartAngleInDegrees, bool useNewPositions = true, bool analyzeCoveredByPartialEdgesPercent = false)
    {
        // Angles up to and including 90 degrees are accepted; negative angles are not rejected
        // here.
        if (edgeStartAngleInDegrees > 90)
            throw new ArgumentOutOfRangeException("edgeStartAngleInDegrees", "Edge angle is bigger than 90 degrees! Is this an error?");

        // Degrees to radians, e.g. 30 degrees gives about 0.5236.
        double edgeStartAngle = edgeStartAngleInDegrees * Math.PI / 180;

        // The analysis runs here only while Polygons is still null; after a direct Analyze call
        // Polygons exists, and the border-coverage pass is not started from this method.
        if (Polygons == null)
        {
            Analyze();
            AnalyzeCoveredByPartialEdgesPercent();
        }

        var linePositions = new List<int>();

        var edges = Edges;
        int edgesCount = edges.Count;
        for (int edgesIndex = 0; edgesIndex < edgesCount; edgesIndex++)
        {
            var edge = edges[edgesIndex];

            int startPositionIndex = edge.StartPositionIndex;
            int endPositionIndex = edge.EndPositionIndex;

            // The normal of the polygon that created the edge is the reference for every angle
            // computed below.
            var originalPolygonNormal = Polygons[edge.OriginalPolygonIndex].Normal;
            // -1 marks an edge that Analyze found in only one polygon.
            if (edge.NeighboringPolygonIndex != -1)
            {
                // This is the standard way to analyze edges of a polygons when they share an edge line

                var neighboringPolygonNormal = Polygons[edge.NeighboringPolygonIndex].Normal;

                // Calculate the angle between the two polygons
                double angle = Math.Acos(Vector3D.DotProduct(originalPolygonNormal, neighboringPolygonNormal));

                // Both normals have unit length, so the dot product is the cosine of the bend
                // angle; coplanar faces give an angle of 0, and rounding that pushes the dot
                // product just past 1 makes Math.Acos return NaN, which fails this test and adds
                // no line.
                if (angle > edgeStartAngle)
                {
                    // The actual angle between the two shared polygons is bigger than limit angle
                    // --> we have an edge line

                    if (edge.IsNeighboringPolygonEdgeFlipped)
                    {
                        // when the endPositionIndex of the edge is the same as the startPositionIndex of the neighboringPolygonEdge, then flip the order of the positions
                        int temp = startPositionIndex;
                        startPositionIndex = endPositionIndex;
                        endPositionIndex = temp;
                    }

                    // Pairs are appended in order, so each two consecutive entries of the result
                    // describe one segment.
                    AddEdgePosition(startPositionIndex, endPositionIndex, linePositions, useNewPositions: useNewPositions);
                }
            }
            else if (edge.PartialEdgePolygonIndexes == null)
            {
                // An edge with a parent lies along a longer border edge; it is skipped here
                // because it can only be emitted through that longer edge's partial list.
                if (edge.ParentEdgeIndex == -1)
                {
                    // This edge is not covered by any other edge --> add it to line positions
                    AddEdgePosition(startPositionIndex, endPositionIndex, linePositions, useNewPositions: useNewPositions);
                }
            }
            else
            {
                // This edge is covered by one (or more) edges

                // For edges that are coveredByPartialEdges (are part of parent Edges)
                // we need to go through each of the partial polygon and generate edge lines when needed

                foreach (var polygonIndexTuple in edge.PartialEdgePolygonIndexes)
                {
                    // Item2 is the polygon that owns the partial edge; its normal is compared with
                    // the normal of the polygon owning the longer edge.
                    int sourcePolygonIndex = polygonIndexTuple.Item2;

                    var neighboringPolygonNormal = Polygons[sourcePolygonIndex].Normal;

                    // Calculate the angle between the two polygons
                    double angle = Math.Acos(Vector3D.DotProduct(originalPolygonNormal, neighboringPolygonNormal));

                    if (angle > edgeStartAngle)
                    {
                        // The actual angle between the two shared polygons is bigger than limit angle
                        // --> we have an edge line

                        int sourceEdgeIndex = polygonIndexTuple.Item1;
                        // The emitted segment is the partial edge, not the longer edge, so only
                        // the bent stretch produces a line.
                        int partialEdgeStartPositionIndex = Edges[sourceEdgeIndex].StartPositionIndex;
                        int partialEdgeEndPositionIndex = Edges[sourceEdgeIndex].EndPositionIndex;

                        AddEdgePosition(partialEdgeStartPositionIndex, partialEdgeEndPositionIndex, linePositions, useNewPositions: useNewPositions);
                    }
                }
            }
        }

        // Empty when no edge qualifies; a new list is created on each call.
        return linePositions;
    }

    /// <summary>
    /// Appends one segment as two indexes.
    /// </summary>
    private void AddEdgePosition(int startPositionIndex, int endPositionIndex, List<int> linePositions, bool useNewPositions)
    {
        // Without merged indexes, each index is mapped back to the first source index where its
        // merged position was seen.
        if (!useNewPositions)
        {
            // Return the original position indexes (instead of the new indexes)
            startPositionIndex = _originalPositionIndexes[startPositionIndex];
            endPositionIndex = _originalPositionIndexes[endPositionIndex];
        }

        linePositions.Add(startPositionIndex);
        linePositions.Add(endPositionIndex);
    }

    /// <summary>
    /// Links border edges that lie along other collinear border edges. The first pass links shorter
    /// edges that share an endpoint index with a longer edge, and the repeated pass then handles
    /// edges covered by several pieces or overlapping only in part. A link sets ParentEdgeIndex on
    /// the piece, adds an (edge index, polygon index) tuple to the covering edge's
    /// PartialEdgePolygonIndexes and adds a length ratio to its CoveredByPartialEdgesPercent, a
    /// fraction where 1 means fully covered.
    /// </summary>
    private void AnalyzeCoveredByPartialEdgesPercent()
    {
        // Calculates CoveredByPartialEdgesPercent for border edges (edges without a neighboring polygon)
        // that are fully or partially covered by other collinear border edges.

        var edges = Edges;
        var positions = Positions;

        var borderEdgeIndexes = new List<int>();
        int borderEdgesCount, remainingLoneEdgesCount, remainingPartialEdgesCount;

        // Only border edges are compared, in pairs, so the work grows with the square of their
        // count.
        for (int i = 0; i < edges.Count; i++)
        {
            if (edges[i].NeighboringPolygonIndex == -1)
                borderEdgeIndexes.Add(i);
        }

        borderEdgesCount = borderEdgeIndexes.Count;

        Vector3D tempVector;

        // First pass: find shorter edges that share a position with a longer collinear edge and lie completely on it
        for (int i1 = 0; i1 < borderEdgesCount; i1++)
        {
            // Edge1 is the candidate long edge, and every other border edge is tested as a piece
            // of it.
            int borderEdge1Index = borderEdgeIndexes[i1];
            MeshEdge mEdge1 = edges[borderEdge1Index];

            int edgeStartIndex = mEdge1.StartPositionIndex;
            int edgeEndIndex = mEdge1.EndPositionIndex;

            Point3D edgeStartPosition = positions[edgeStartIndex];
            Point3D edgeEndPosition = positions[edgeEndIndex];

            Vector3D edge1Vector = edgeEndPosition - edgeStartPosition;
            double edgeLengthSquared = edge1Vector.LengthSquared;
            edge1Vector.Normalize();

            // Computed on the first match only, so the square root is taken just for edges that
            // gain a piece.
            float edgeLength = 0f;

            for (int i2 = 0; i2 < borderEdgeIndexes.Count; i2++)
            {
                if (i1 == i2)
                    continue;

                int borderEdge2Index = borderEdgeIndexes[i2];
                MeshEdge mEdge2 = edges[borderEdge2Index];

                // An edge that already has a parent is not linked to a second long edge.
                if (mEdge2.ParentEdgeIndex != -1)
                    continue; // already covered by another edge

                int innerEdgeStartIndex = mEdge2.StartPositionIndex;
                int innerEdgeEndIndex = mEdge2.EndPositionIndex;

                int sharedPointIndex = -1;
                int otherPointIndex = -1;

                // The four checks cover both directions in which either edge may be stored,
                // yielding the shared index and the inner edge's far endpoint.
                if (innerEdgeStartIndex == edgeStartIndex)
                {
                    sharedPointIndex = edgeStartIndex;
                    otherPointIndex = innerEdgeEndIndex;
                }
                else if (innerEdgeStartIndex == edgeEndIndex)
                {
                    sharedPointIndex = edgeEndIndex;
                    otherPointIndex = innerEdgeEndIndex;
                }
                else if (innerEdgeEndIndex == edgeStartIndex)
                {
                    sharedPointIndex = edgeStartIndex;
                    otherPointIndex = innerEdgeStartIndex;
                }
                else if (innerEdgeEndIndex == edgeEndIndex)
                {
                    sharedPointIndex = edgeEndIndex;
                    otherPointIndex = innerEdgeStartIndex;
                }

                if (sharedPointIndex == -1)
                    continue; // edges do not share a position

                Point3D otherPosition = positions[otherPointIndex];

                // The far endpoint is measured from edge1's start, so when the shared point is
                // edge1's end the test still asks whether that point lies on edge1's line.
                Vector3D innerVector = otherPosition - edgeStartPosition;
                innerVector.Normalize();

                Vector3D crossProduct = Vector3D.CrossProduct(edge1Vector, innerVector);
                if (!MathUtils.IsZero(crossProduct.LengthSquared))
                    continue; // not collinear

                // The distance from the shared point to the far point is the inner edge's length.
                tempVector = positions[sharedPointIndex] - otherPosition;
                double innerEdgeLengthSquared = tempVector.LengthSquared;

                Point3D innerEdgeStartPosition = positions[mEdge2.StartPositionIndex];
                Point3D innerEdgeEndPosition = positions[mEdge2.EndPositionIndex];

                // IsPositionOnEdge only compares distances, but the collinearity test above makes
                // it a segment test; edge1 must also be strictly longer, so two equal edges never
                // cover each other.
                if (edgeLengthSquared > innerEdgeLengthSquared &&
                    IsPositionOnEdge(innerEdgeStartPosition, edgeStartPosition, edgeEndPosition, edgeLengthSquared) &&
                    IsPositionOnEdge(innerEdgeEndPosition, edgeStartPosition, edgeEndPosition, edgeLengthSquared))
                {
                    if (edgeLength == 0f)
                        edgeLength = (float)Math.Sqrt(edgeLengthSquared);

                    tempVector = innerEdgeEndPosition - innerEdgeStartPosition;
                    float innerEdgeLength = (float)tempVector.Length;

                    if (mEdge1.PartialEdgePolygonIndexes == null)
                        mEdge1.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                    // The list is a reference type and is changed directly, but the list field and
                    // the percent live in the struct copy mEdge1, which is why it is written back.
                    mEdge1.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(borderEdge2Index, mEdge2.OriginalPolygonIndex));
                    // e.g. a 10-unit edge with pieces of 4 and 6 reaches 0.4 + 0.6 = 1.0, give or
                    // take float rounding.
                    mEdge1.CoveredByPartialEdgesPercent += innerEdgeLength / edgeLength;
                    edges[borderEdge1Index] = mEdge1;

                    // Marking the piece stops it from being linked again and keeps CreateEdgeLines
                    // from emitting it as a lone edge.
                    mEdge2.ParentEdgeIndex = borderEdge1Index;
                    edges[borderEdge2Index] = mEdge2;
                }
            }
        }

        // Lone edges are border edges without a parent, including edges that have pieces of their
        // own; partial edges have coverage above 0 but below 0.999, so a float sum landing just
        // under 1 still counts as full.
        remainingLoneEdgesCount = 0;
        remainingPartialEdgesCount = 0;

        for (int i = 0; i < borderEdgesCount; i++)
        {
            MeshEdge edge = edges[borderEdgeIndexes[i]];

            if (edge.NeighboringPolygonIndex == -1 && edge.ParentEdgeIndex == -1)
                remainingLoneEdgesCount++;

            float coveredPercent = edge.CoveredByPartialEdgesPercent;
            if (coveredPercent > 0f && coveredPercent < 0.999)
                remainingPartialEdgesCount++;
        }

        // Iterate again to handle edges that are covered by multiple edges
        if (remainingLoneEdgesCount > 0 || remainingPartialEdgesCount > 0)
        {
            // Repeats full passes while a counter drops; neither counter ever increases, and each
            // repeat needs a drop in one that stays positive, so the loop ends.
            while (true)
            {
                int previousRemainingLoneEdgesCount = remainingLoneEdgesCount;
                int previousRemainingPartialEdgesCount = remainingPartialEdgesCount;

                for (int i1 = 0; i1 < borderEdgesCount; i1++)
                {
                    int borderEdge1Index = borderEdgeIndexes[i1];
                    MeshEdge mEdge1 = edges[borderEdge1Index];

                    // Edges already placed in a longer edge, and edges already counted as full,
                    // are not used as candidate pieces.
                    if (mEdge1.ParentEdgeIndex != -1)
                        continue;  // edges covered by other edges have Parent edge - skip
                    if (mEdge1.CoveredByPartialEdgesPercent > 0.999)
                        continue;  // edges fully covered by partial edges

                    int edgeStartIndex = mEdge1.StartPositionIndex;
                    int edgeEndIndex = mEdge1.EndPositionIndex;

                    Point3D edgeStartPosition = positions[edgeStartIndex];
                    Point3D edgeEndPosition = positions[edgeEndIndex];

                    Vector3D edge1Vector = edgeEndPosition - edgeStartPosition;
                    edge1Vector.Normalize();

                    // Here edge2 is the candidate container and edge1 the candidate piece.
                    for (int i2 = 0; i2 < borderEdgesCount; i2++)
                    {
                        if (i2 == i1)
                            continue;

                        bool isProcessed = false;

                        int borderEdge2Index = borderEdgeIndexes[i2];
                        MeshEdge mEdge2 = edges[borderEdge2Index];

                        int innerEdgeStartIndex = mEdge2.StartPositionIndex;
                        int innerEdgeEndIndex = mEdge2.EndPositionIndex;

                        Point3D innerEdgeStartPosition = positions[innerEdgeStartIndex];
                        Point3D innerEdgeEndPosition = positions[innerEdgeEndIndex];

                        Vector3D innerVector = innerEdgeEndPosition - innerEdgeStartPosition;
                        innerVector.Normalize();

                        // Compares only the two edge directions; a cross product that
                        // MathUtils.IsZero accepts means they are parallel or opposite.
                        if (MathUtils.IsZero(Vector3D.CrossProduct(edge1Vector, innerVector).LengthSquared))
                        {
                            tempVector = innerEdgeEndPosition - innerEdgeStartPosition;
                            double innerEdgeLengthSquared = tempVector.LengthSquared;

                            // First case: edge1 shares an endpoint index with edge2 itself.
                            if (edgeStartIndex == innerEdgeStartIndex || edgeStartIndex == innerEdgeEndIndex ||
                                edgeEndIndex == innerEdgeStartIndex || edgeEndIndex == innerEdgeEndIndex)
                            {
                                // Both ends of edge1 within edge2 make edge1 a piece of edge2,
                                // whose coverage grows by length1/length2, e.g. 3/10 = 0.3.
                                bool isStartOnEdge = IsPositionOnEdge(edgeStartPosition, innerEdgeStartPosition, innerEdgeEndPosition, innerEdgeLengthSquared);
                                bool isEndOnEdge = IsPositionOnEdge(edgeEndPosition, innerEdgeStartPosition, innerEdgeEndPosition, innerEdgeLengthSquared);

                                if (isStartOnEdge && isEndOnEdge)
                                {
                                    // The whole edge lies on the inner edge
                                    tempVector = edgeEndPosition - edgeStartPosition;
                                    float coveredPercent = (float)tempVector.Length / (float)Math.Sqrt(innerEdgeLengthSquared);

                                    if (mEdge2.PartialEdgePolygonIndexes == null)
                                        mEdge2.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                    mEdge2.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(borderEdge1Index, mEdge1.OriginalPolygonIndex));
                                    mEdge2.CoveredByPartialEdgesPercent += coveredPercent;
                                    edges[borderEdge2Index] = mEdge2;

                                    // Once a parent index is set, edge1 is skipped as a candidate
                                    // in later iterations of the outer loop.
                                    mEdge1.ParentEdgeIndex = borderEdge1Index;
                                    edges[borderEdge1Index] = mEdge1;

                                    // edge2 leaving the partially covered range lowers that
                                    // counter.
                                    if (mEdge2.CoveredByPartialEdgesPercent > 0.999)
                                        remainingPartialEdgesCount--;

                                    remainingLoneEdgesCount--;
                                    isProcessed = true;
                                }
                            }

                            // Second case: edge1 shares no endpoint with edge2 itself but may
                            // touch one of edge2's existing pieces.
                            if (!isProcessed)
                            {
                                var partialEdgePolygonIndexes = mEdge2.PartialEdgePolygonIndexes;
                                // Only edges that already have pieces and are not yet counted as
                                // full are extended.
                                if (partialEdgePolygonIndexes != null && mEdge2.CoveredByPartialEdgesPercent < 0.999)
                                {
                                    for (int i3 = 0; i3 < partialEdgePolygonIndexes.Count; i3++)
                                    {
                                        int partialEdgeIndex = partialEdgePolygonIndexes[i3].Item1;
                                        int partialEdgeStartIndex = edges[partialEdgeIndex].StartPositionIndex;
                                        int partialEdgeEndIndex = edges[partialEdgeIndex].EndPositionIndex;

                                        // edge1 must share an endpoint index with this piece to be
                                        // joined next to it.
                                        if (edgeStartIndex != partialEdgeStartIndex && edgeStartIndex != partialEdgeEndIndex &&
                                            edgeEndIndex != partialEdgeStartIndex && edgeEndIndex != partialEdgeEndIndex)
                                        {
                                            continue; // edge does not touch this partial edge
                                        }

                                        // Same containment test against edge2 as in the first
                                        // case.
                                        bool isStartOnEdge = IsPositionOnEdge(edgeStartPosition, innerEdgeStartPosition, innerEdgeEndPosition, innerEdgeLengthSquared);
                                        bool isEndOnEdge = IsPositionOnEdge(edgeEndPosition, innerEdgeStartPosition, innerEdgeEndPosition, innerEdgeLengthSquared);

                                        if (isStartOnEdge && isEndOnEdge)
                                        {
                                            tempVector = edgeEndPosition - edgeStartPosition;
                                            float coveredPercent = (float)tempVector.Length / (float)Math.Sqrt(innerEdgeLengthSquared);

                                            if (mEdge2.PartialEdgePolygonIndexes == null)
                                                mEdge2.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                            mEdge2.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(borderEdge1Index, mEdge1.OriginalPolygonIndex));
                                            mEdge2.CoveredByPartialEdgesPercent += coveredPercent;
                                            edges[borderEdge2Index] = mEdge2;

                                            mEdge1.ParentEdgeIndex = borderEdge1Index;
                                            edges[borderEdge1Index] = mEdge1;

                                            if (mEdge2.CoveredByPartialEdgesPercent > 0.999)
                                                remainingPartialEdgesCount--;

                                            remainingLoneEdgesCount--;
                                            break;
                                        }

                                        if (isStartOnEdge || isEndOnEdge)
                                        {
                                            // Only one end of the edge lies on the inner edge --> add a partial edge for the part that is left over
                                            Point3D testedPosition = isStartOnEdge ? innerEdgeEndPosition : innerEdgeStartPosition;
                                            // When only one end of edge1 lies on edge2 the two
                                            // overlap in part; testedPosition and leftOverPosition
                                            // are edge2's endpoints, chosen by which end of edge1
                                            // fell on edge2.
                                            Point3D leftOverPosition = isStartOnEdge ? innerEdgeStartPosition : innerEdgeEndPosition;

                                            tempVector = edgeEndPosition - edgeStartPosition;
                                            double edgeLengthSquared = tempVector.LengthSquared;

                                            // Chooses which endpoint index of edge2 starts the new
                                            // edge, depending on whether testedPosition lies
                                            // within edge1.
                                            int newEdgeStartIndex = IsPositionOnEdge(testedPosition, edgeStartPosition, edgeEndPosition, edgeLengthSquared)
                                                                        ? innerEdgeStartIndex
                                                                        : innerEdgeEndIndex;

                                            // The new edge runs to edge1's end, takes edge2's
                                            // polygon and is marked as a piece; it is appended to
                                            // Edges but not to borderEdgeIndexes, so no later pass
                                            // scans it.
                                            var newEdge = new MeshEdge(newEdgeStartIndex, edgeEndIndex);
                                            newEdge.OriginalPolygonIndex = mEdge2.OriginalPolygonIndex;
                                            int newEdgeIndex = edges.Count;
                                            newEdge.ParentEdgeIndex = borderEdge1Index;
                                            edges.Add(newEdge);

                                            // The left-over length is the distance from edge1's
                                            // end to leftOverPosition.
                                            tempVector = leftOverPosition - edgeEndPosition;
                                            float leftOverEdgeLength = (float)tempVector.Length;

                                            int longEdgeIndex = borderEdge2Index;
                                            MeshEdge longEdge = mEdge2;
                                            double longEdgeLengthSquared = innerEdgeLengthSquared;

                                            // The longer of the two edges receives the new piece;
                                            // when edge1 is longer, edge2 first gains the
                                            // left-over ratio itself.
                                            if (edgeLengthSquared > innerEdgeLengthSquared) // need to switch
                                            {
                                                mEdge2.CoveredByPartialEdgesPercent += leftOverEdgeLength / (float)Math.Sqrt(innerEdgeLengthSquared);
                                                edges[borderEdge2Index] = mEdge2;

                                                longEdgeIndex = borderEdge1Index;
                                                longEdge = mEdge1;
                                                longEdgeLengthSquared = edgeLengthSquared;
                                            }

                                            if (longEdge.PartialEdgePolygonIndexes == null)
                                                longEdge.PartialEdgePolygonIndexes = new List<Tuple<int, int>>();

                                            longEdge.PartialEdgePolygonIndexes.Add(new Tuple<int, int>(newEdgeIndex, newEdge.OriginalPolygonIndex));
                                            longEdge.CoveredByPartialEdgesPercent += leftOverEdgeLength / (float)Math.Sqrt(longEdgeLengthSquared);
                                            edges[longEdgeIndex] = longEdge;

                                            // The same full-coverage threshold as above lowers the
                                            // partial counter.
                                            if (longEdge.CoveredByPartialEdgesPercent > 0.999)
                                                remainingPartialEdgesCount--;

                                            remainingLoneEdgesCount--;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Once no lone edges remain, the scan for the current edge1 stops, but the
                        // outer loop still moves on to the next edge1.
                        if (remainingLoneEdgesCount == 0)
                            break;
                    }
                }

                // Another pass runs while lone edges remain and the last pass reduced their count.
                if ((remainingLoneEdgesCount > 0) && (remainingLoneEdgesCount < previousRemainingLoneEdgesCount))
                    continue;

                // Otherwise another pass runs only if partial edges remain and the last pass
                // reduced their count.
                if ((remainingPartialEdgesCount <= 0) || (remainingPartialEdgesCount >= previousRemainingPartialEdgesCount))
                    break;
            }
        }
    }

    /// <summary>
    /// Returns true when position is no farther than the edge length from both endpoints. For a
    /// point on the edge's line this means it lies on the segment: on an edge from 0 to 10, a point
    /// at 4 gives squared distances 16 and 36, both within 100, while a point at 12 gives 144 from
    /// the start and fails. Squared lengths are compared, so no square root is taken.
    /// </summary>
    private static bool IsPositionOnEdge(Point3D position, Point3D edgeStartPosition, Point3D edgeEndPosition, double edgeLengthSquared)
    {
        Vector3D vector = position - edgeStartPosition;
        if (vector.LengthSquared <= edgeLengthSquared)
        {
            vector = position - edgeEndPosition;
            return vector.LengthSquared <= edgeLengthSquared;
        }

        return false;
    }

    /// <summary>
    /// Fills newPositions, newIndexPositions and originalPositionIndexes together. Each triangle
    /// index is looked up by the Point3DKey of its position; the first time a key is seen it gets
    /// the next merged index, and its source index and position are recorded. E.g. positions A, B,
    /// C where C's key equals A's, with indices 0, 1, 2, give merged indexes 0, 1, 0, newPositions
    /// A, B and original indexes 0, 1.
    /// </summary>
    private static void CreateNewFaceIndexes(MeshGeometry3D mesh, List<Point3D> newPositions, int[] newIndexPositions, List<int> originalPositionIndexes, Dictionary<Point3DKey, int> existingPositionsDictionary)
    {
        Point3DCollection positions = mesh.Positions;
        int positionsCount = positions.Count;

        // One key per source position is built up front, so a position referenced by many
        // triangles is converted once.
        var meshAnalyzerPos = new Point3DKey[positionsCount];
        for (int i = 0; i < positionsCount; i++)
        {
            meshAnalyzerPos[i] = new Point3DKey(positions[i]);
        }


        // Go through all triangles, remove duplicate positions and create new triangles
        Int32Collection trianglesIndices = mesh.TriangleIndices;
        int trianglesIndicesCount = trianglesIndices.Count;

        int newPositionsIndex = 0;

        // Walking triangle indices rather than positions leaves out unreferenced positions and
        // numbers merged positions in first-use order.
        for (int i = 0; i < trianglesIndicesCount; i++)
        {
            int oldPositionIndex = trianglesIndices[i];

            var meshPosition = meshAnalyzerPos[oldPositionIndex];

            int newPositionIndex;
            // A repeated key reuses the merged index handed out at its first use.
            if (!existingPositionsDictionary.TryGetValue(meshPosition, out newPositionIndex))
            {
                newPositionIndex = newPositionsIndex;

                existingPositionsDictionary.Add(meshPosition, newPositionsIndex);
                originalPositionIndexes.Add(oldPositionIndex);
                newPositions.Add(positions[oldPositionIndex]);

                newPositionsIndex++;
            }

            newIndexPositions[i] = newPositionIndex;
        }
    }

    /// <summary>
    /// Builds a multi-line text report of the analysis lists; each section prints its "No ..." line
    /// when its list is null, as before the first Analyze.
    /// </summary>
    public string GetDumpString(bool dumpPositions = true, bool dumpPolygons = true, bool dumpEdges = true, bool dumpEdgePosition = true)
    {
        var sb = new StringBuilder();

        if (dumpPositions)
        {
            if (Positions == null)
            {
                sb.AppendLine("No positions!");
            }
            else
            {
                sb.AppendLine("Positions: ");
                for (var i = 0; i < Positions.Count; i++)
                {
                    // Index i refers to the same merged position in Positions and in
                    // _originalPositionIndexes.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "  Position index {0}   (can be mapped from)  {1}    {2}\n", i, _originalPositionIndexes[i], Positions[i]);
                }
                sb.AppendLine();
            }
        }

        if (dumpPolygons)
        {
            if (Polygons == null)
            {
                sb.AppendLine("No polygons!");
            }
            else
            {
                sb.AppendLine("Polygons: ");
                for (var i = 0; i < Polygons.Count; i++)
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "  Polygon index {0}   Normal {1}\n", i, Polygons[i].Normal);

                    for (var j = 0; j < Polygons[i].EdgeIndexes.Count; j++)
                    {
                        int edgeIndex = Polygons[i].EdgeIndexes[j];

                        // The flipped column prints "Yes" or stays empty.
                        sb.AppendFormat("      Edge index {0}    Position index {1} -> {2}      Flipped {3}\n", edgeIndex, Edges[edgeIndex].StartPositionIndex, Edges[edgeIndex].EndPositionIndex, Polygons[i].IsEdgeFlipped[j] ? "Yes" : "");
                    }
                    sb.AppendLine();
                }

                sb.AppendLine();
            }
        }

        if (dumpEdges)
        {
            if (Edges == null)
            {
                sb.AppendLine("No edges!");
            }
            else
            {
                sb.AppendLine("Edges: ");
                for (var i = 0; i < Edges.Count; i++)
                {
                    var edge = Edges[i];

                    string edgePositions;
                    // Coordinates are added only when requested and when Positions exists.
                    if (dumpEdgePosition && Positions != null)
                        edgePositions = string.Format(CultureInfo.InvariantCulture, "     {0} -> {1}", Positions[edge.StartPositionIndex], Positions[edge.EndPositionIndex]);
                    else
                        edgePositions = "";

                    sb.AppendFormat(CultureInfo.InvariantCulture, "  Edge index {0}    Position index {1} -> {2}    {3}          from original polygon index {4}", i, edge.StartPositionIndex, edge.EndPositionIndex, edgePositions, edge.OriginalPolygonIndex);

                    if (edge.NeighboringPolygonIndex != -1)
                    {
                        sb.AppendFormat("          Neighboring polygon index {0}", edge.NeighboringPolygonIndex);

                        if (edge.IsNeighboringPolygonEdgeFlipped)
                            sb.Append("      Flipped");

                        sb.Append("\n");
                    }

                    // Coverage is printed as a percentage, e.g. 0.4 becomes 40.
                    if (edge.PartialEdgePolygonIndexes != null)
                    {
                        sb.AppendFormat("            Covered by partial edges {0}%\n", (edge.CoveredByPartialEdgesPercent * 100f));
                        for (var j = 0; j < edge.PartialEdgePolygonIndexes.Count; j++)
                        {
                            var m = edge.PartialEdgePolygonIndexes[j];
                            if (j > 0)
                                sb.Append(", ");

                            var partEdgeIndex = m.Item1;
                            var originalPolygonIndex = m.Item2;
                            sb.AppendFormat("Edge index {0} from original polygonIndex {1}", partEdgeIndex, originalPolygonIndex);
                        }
                        sb.AppendFormat("\n            Covered by partial edges {0}%\n", (edge.CoveredByPartialEdgesPercent * 100f));
                    }

                    // Set for edges that were linked as a piece of a longer border edge.
                    if (edge.ParentEdgeIndex != -1)
                        sb.AppendFormat("            But is a partial edge part of Edge index {0}\n", edge.ParentEdgeIndex);

                    sb.AppendLine();
                }

                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Builds the report with dumpEdgePosition at its default of true and passes it to
    /// Dumper.WriteDebug.
    /// </summary>
    public void Dump(bool dumpPositions = true, bool dumpPolygons = true, bool dumpEdges = true)
    {
        string dumpString = GetDumpString(dumpPositions, dumpPolygons, dumpEdges);
        Dumper.WriteDebug(dumpString);
    }
}
