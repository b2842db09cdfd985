/*
 * Stores one edge between two indexed vertices as float endpoints plus a normal, and derives its
 * length and unit direction on demand. Either constructor fills only endpoints, indices and
 * normal; Length, Direction and PackedDirection keep their defaults until ComputeDirection is
 * called.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;

/// <summary>
/// Edge between two points with its direction, length and normal
/// </summary>
internal class Edge
{
    public Vector3 Start;
    public Vector3 End;
    public PackedNormal PackedDirection;
    public int FromIndex;
    public int ToIndex;

    public double Weight;
    public Vector3 Normal;
    public Vector3 Direction;

    public float Length;

    public Edge()
    {
    }

    /// <summary>
    /// Narrows each double coordinate of the WPF types to float.
    /// </summary>
    public Edge(int fromIndex, int toIndex, Point3D start, Point3D end, Vector3D normal)
    {
        FromIndex = fromIndex;
        ToIndex = toIndex;

        Start = new Vector3((float)start.X, (float)start.Y, (float)start.Z);
        End = new Vector3((float)end.X, (float)end.Y, (float)end.Z);

        Normal = new Vector3((float)normal.X, (float)normal.Y, (float)normal.Z);
    }

    public Edge(int fromIndex, int toIndex, Vector3 start, Vector3 end, Vector3 normal)
    {
        FromIndex = fromIndex;
        ToIndex = toIndex;

        Start = start;
        End = end;

        Normal = normal;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public void ComputeDirection()
    {
        // The difference is Start minus End, so Direction points from End toward Start; for Start
        // (3,4,0) and End (0,0,0), Length is 5 and Direction is (0.6,0.8,0).
        var px = this.Start.X - this.End.X;
        var py = this.Start.Y - this.End.Y;
        var pz = this.Start.Z - this.End.Z;

        var length = MathF.Sqrt(px * px + py * py + pz * pz);
        // When Start equals End, length is zero, lenInv becomes infinity and each component
        // becomes NaN.
        var lenInv = 1.0f / length;

        px *= lenInv;
        py *= lenInv;
        pz *= lenInv;

        Length = length;
        Direction = new Vector3(px, py, pz);
        PackedDirection = new(px, py, pz);
    }

    public override string ToString()
    {
        return string.Format(StringResources.Lookup("", 61145), FromIndex, ToIndex);
    }
}
