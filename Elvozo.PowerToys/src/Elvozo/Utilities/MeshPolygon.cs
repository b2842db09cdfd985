using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    public struct MeshEdge
    {
        /// <summary>
        /// StartPositionIndex is index of Positions collection that points to the position with x, y, z
        /// </summary>
        public int StartPositionIndex;

        /// <summary>
        /// EndPositionIndex is index of Positions collection that points to the position with x, y, z
        /// </summary>
        public int EndPositionIndex;

        public int OriginalPolygonIndex;    // index of the original polygon that contains this edge (this is the polygon that creates the edge)
        public int NeighboringPolygonIndex; // index of the polygon that is a neighbor to the OriginalPolygonIndex polygon. This is the polygon on "the other side of this edge"
        public bool IsNeighboringPolygonEdgeFlipped;    // when creating list of edges - the NeighboringPolygonIndex polygon might be added reversed (to create uniformed edges). This boolean tells if the NeighboringPolygonIndex edge is flipped

        public List<Tuple<int, int>> PartialEdgePolygonIndexes;
        public float CoveredByPartialEdgesPercent;

        public int ParentEdgeIndex; // Index of parent edge - this is used when inset edge is generated - then we store the index of the original edge


        public MeshEdge(int startPositionIndex, int endPositionIndex)
        {
            this = default(MeshEdge);

            StartPositionIndex = startPositionIndex;
            EndPositionIndex = endPositionIndex;

            OriginalPolygonIndex = -1;
            NeighboringPolygonIndex = -1;

            PartialEdgePolygonIndexes = null;

            ParentEdgeIndex = -1;
        }

        public override string ToString()
        {
            return string.Format("{0} - {1}", StartPositionIndex, EndPositionIndex);
        }
    }

    public struct MeshPolygon
    {
        /// <summary>
        /// EdgeIndexes (counter clock wize) is a collection of indeces of Edges collection.
        /// EdgeIndexes can also be negative value - in this case the value points to an edge
        /// in the opposite direction (that is reversed StartPositionIndex and EndPositionIndex)
        /// </summary>
        public List<int> EdgeIndexes;

        /// <summary>
        /// IsEdgeFlipped tells if edge in EdgeIndexes collection is flipped (has oposite direction of start and end positions)
        /// This collection is used for faster computation - we could also use the negative indexes as an indicator.
        /// </summary>
        public List<bool> IsEdgeFlipped;

        public Vector3D Normal;

        public override string ToString()
        {
            return string.Format("Normal: {0}", Normal);
        }
    }
}
