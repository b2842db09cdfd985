using System;
using System.Runtime.CompilerServices;
using SharpDX;

/// <summary>
/// Equality wrapper for a Vector3 with an IEquatable implementation
/// which works by clearing the lowest 4 bits of the 32 bit float components
/// and comparing the resulting values; the hash code is the XOR of the 3 values.
/// </summary>
internal struct GridPoint : IEquatable<GridPoint>
{
    /// <summary>
    /// Clearing the low 4 bits groups 16 neighboring float bit patterns. 0x3F800000 (1.0f) and
    /// 0x3F800005 compare equal, but the adjacent 0x3F80000F and 0x3F800010 do not. 0.0f and -0.0f
    /// also differ.
    /// </summary>
    private const uint ClearLowBitsMask = 0xfffffff0U;

    private readonly uint _x;
    private readonly uint _y;
    private readonly uint _z;
    private readonly int _hashCode;

    public float X
    {
        // Returns the truncated value, not the component passed to the constructor.
        get { return BitConverter.ToSingle(BitConverter.GetBytes(_x), 0); }
    }

    public float Y
    {
        get { return BitConverter.ToSingle(BitConverter.GetBytes(_y), 0); }
    }

    public float Z
    {
        get { return BitConverter.ToSingle(BitConverter.GetBytes(_z), 0); }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public GridPoint(Vector3 v)
    {
        var x = v.X;
        _x = *(uint*)&x & ClearLowBitsMask;
        var y = v.Y;
        _y = *(uint*)&y & ClearLowBitsMask;
        var z = v.Z;
        _z = *(uint*)&z & ClearLowBitsMask;

        // With XOR, permuted points such as (1, 2, 3) and (3, 2, 1) share a hash; Equals still
        // compares each component.
        _hashCode = (int)(_x ^ _y ^ _z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(GridPoint other)
    {
        return 
            (_hashCode == other._hashCode) && 
            (_x == other._x) && 
            (_y == other._y) && 
            (_z == other._z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool Equals(object obj)
    {
        return obj is GridPoint && Equals((GridPoint)obj);
    }

    public override int GetHashCode()
    {
        return _hashCode;
    }
}
