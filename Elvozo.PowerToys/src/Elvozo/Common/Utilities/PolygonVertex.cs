/*
 * Node of a doubly linked polygon ring holding a 2D point, convexity, ear and Steiner flags, a
 * working index and the index of its source point.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Elvozo.Common.Utilities;

public class PolygonVertex
{
    public PolygonVertex? Previous;
    public PolygonVertex? Next;
    public Point Point;
    public bool IsConvex;

    public bool IsEar;
    public bool IsSteiner;

    public int Index;
    public int OriginalPointIndex;

    /// <summary>
    /// A new vertex is unlinked and assumed convex; OriginalPointIndex starts equal to Index so it
    /// can keep the source position if Index is later changed.
    /// </summary>
    public PolygonVertex(Point point, int index)
    {
        Previous = null;
        Next = null;

        Point = point;
        IsConvex = true;
        IsEar = false;
            
        Index = index;
        OriginalPointIndex = index;
    }
        
    
    
    protected bool Equals(PolygonVertex other)
    {
        // Next is compared by reference, so two vertices are equal only when they have the same
        // position and the same following node object.
        return Point.Equals(other.Point) && Next == other.Next;
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((PolygonVertex)obj);
    }

    public override int GetHashCode()
    {
        // Consistent with Equals, because equal vertices share the same Next; an unlinked vertex
        // adds 0 for its neighbour part.
        return ((Next != null ? Next.Point.GetHashCode() : 0) * 397) ^ Point.GetHashCode();
    }

    public override string ToString()
    {
        return $"Index={Index}; P={Point}; IsConvex={IsConvex}; IsEar={IsEar}";
    }
}
