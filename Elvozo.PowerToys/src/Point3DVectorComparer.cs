using System;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;

/// <summary>
/// Supports fast dictionary lookups of Point3D values.
/// The last 4 bits of each float value are ignored, so nearly equal positions get the same key.
/// </summary>
internal readonly struct Point3DKey : IEquatable<Point3DKey>
{
    private const uint FLOAT_MASK = 0xFFFFFFF0;     // We ignore last 4 bits of the float value

    private readonly uint _fvalueX;

    private readonly uint _fvalueY;

    private readonly uint _fvalueZ;

    private readonly int _hashCode;

    public float HashX => BitConverter.ToSingle(BitConverter.GetBytes(_fvalueX), 0);
    public float HashY => BitConverter.ToSingle(BitConverter.GetBytes(_fvalueY), 0);
    public float HashZ => BitConverter.ToSingle(BitConverter.GetBytes(_fvalueZ), 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public Point3DKey(Point3D p)
    {
        float fvalue = (float)p.X;
        _fvalueX = (uint)(fvalue.GetHashCode() & FLOAT_MASK);   // We ignore last 4 bits of the float value

        fvalue = (float)p.Y;
        _fvalueY = (uint)(fvalue.GetHashCode() & FLOAT_MASK);

        fvalue = (float)p.Z;
        _fvalueZ = (uint)(fvalue.GetHashCode() & FLOAT_MASK);

        _hashCode = (int)(_fvalueX ^ _fvalueY ^ _fvalueZ);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public Point3DKey(float x, float y, float z)
    {
        _fvalueX = (uint)(x.GetHashCode() & FLOAT_MASK);   // We ignore last 4 bits of the float value

        _fvalueY = (uint)(y.GetHashCode() & FLOAT_MASK);
        _fvalueZ = (uint)(z.GetHashCode() & FLOAT_MASK);

        _hashCode = (int)(_fvalueX ^ _fvalueY ^ _fvalueZ);
    }

    /// <summary>
    /// Gets a value that indicates whether the <see cref="Point3DKey"/> is equal to a current <see cref="Point3DKey"/> object.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public bool Equals(Point3DKey other)
    {
        if (other._hashCode != _hashCode || other._fvalueX != _fvalueX || other._fvalueY != _fvalueY || other._fvalueZ != _fvalueZ)
            return false;

        return true;
    }

    /// <summary>
    /// Checks whether the provided object is equal to the current <see cref="Point3DKey"/> object.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override bool Equals(object obj)
    {
        return obj is Point3DKey && this.Equals((Point3DKey)obj);
    }

    /// <summary>
    /// Gets the hash code of the <see cref="Point3DKey"/>.
    /// </summary>
    /// <returns>Hash code of the <see cref="Point3DKey"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override int GetHashCode()
    {
        return this._hashCode;
    }

    public override string ToString()
    {
        return string.Format(StringResources.Lookup("", 59360), HashX, HashY, HashZ);
    }
}


/// <summary>
/// Stores a normalized direction in a single Int32 by packing each component into 10 bits.
/// A direction and its opposite direction get the same packed value.
/// </summary>
internal readonly struct PackedNormal : IEquatable<PackedNormal>
{
    private const int RANGE = 1024;
    private const int SIGN_OFFSET = 512;
    public const int Scale = 256;
    private const int MASK = 0b1111111111;
    private const int MASK_Y = MASK << BIT_MOVE_10;
    private const int MASK_Z = MASK << BIT_MOVE_20;
    private const int BIT_MOVE_10 = 10;
    private const int BIT_MOVE_20 = 20;

    public readonly int packed;
    private readonly int _hashCode;

    public float X => ((float)((packed & MASK) - SIGN_OFFSET)) / 511f;
    public float Y => ((float)(((packed & MASK_Y) >> BIT_MOVE_10) - SIGN_OFFSET)) / 511f;
    public float Z => ((float)(((packed & MASK_Z) >> BIT_MOVE_20) - SIGN_OFFSET)) / 511f;

    public PackedNormal(Vector3D vector) : this((float)vector.X, (float)vector.Y, (float)vector.Z)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public PackedNormal(float x, float y, float z)
    {
        int packedValueX = (int)MathF.Round(x * 511f);
        int packedValueY = (int)MathF.Round(y * 511f);
        int packedValueZ = (int)MathF.Round(z * 511f);

        int packedValue = packedValueX + (packedValueY << BIT_MOVE_10) + (packedValueZ << BIT_MOVE_20);

        if ((-packedValueX + (-packedValueY << BIT_MOVE_10) + (-packedValueZ << BIT_MOVE_20)) > packedValue)
        {
            packedValueX *= -1;
            packedValueY *= -1;
            packedValueZ *= -1;
        }

        packedValueX += SIGN_OFFSET;
        packedValueY += SIGN_OFFSET;
        packedValueZ += SIGN_OFFSET;

        packed = packedValueX + (packedValueY << BIT_MOVE_10) + (packedValueZ << BIT_MOVE_20);

        _hashCode = (packedValueX ^ packedValueY ^ packedValueZ) / 4;

    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public bool Equals(PackedNormal other)
    {
        return packed == other.packed;
    }

    /// <summary>
    /// Checks whether the provided object is equal to the current <see cref="PackedNormal"/> object.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override bool Equals(object obj)
    {
        return obj is PackedNormal && this.Equals((PackedNormal)obj);
    }

    /// <summary>
    /// Gets the hash code of the <see cref="PackedNormal"/>.
    /// </summary>
    /// <returns>Hash code of the <see cref="PackedNormal"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override int GetHashCode()
    {
        return _hashCode;
    }


    public override string ToString()
    {
        return string.Format(StringResources.Lookup("", 59598), X, Y, Z);
    }
}
