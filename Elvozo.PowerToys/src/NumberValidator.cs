/*
 * Static checks on doubles, WPF Size and Size3D values. Finite means neither NaN nor infinity, and
 * the positive and non-negative tests add the finite check. For the composite types the test is
 * applied to each component. The IsValid-style members only forward to one of these tests.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

static class NumberValidator
{
    public static bool IsFinite(double val)
    {
        return (!Double.IsNaN(val) && !Double.IsInfinity(val));
    }

    public static bool IsPositive(double val)
    {
        return (!Double.IsNaN(val) && !Double.IsInfinity(val) && val > 0);
    }

    public static bool IsNonNegative(double val)
    {
        return (!Double.IsNaN(val) && !Double.IsInfinity(val) && val >= 0);
    }


    public static bool IsPositive(Size3D val)
    {
        return (IsPositive(val.X) && IsPositive(val.Y) && IsPositive(val.Z));
    }

    public static bool IsNonNegative(Size3D val)
    {
        return (IsNonNegative(val.X) && IsNonNegative(val.Y) && IsNonNegative(val.Z));
    }

    public static bool IsFinitePoint(Point3D val)
    {
        return (IsFinite(val.X) && IsFinite(val.Y) && IsFinite(val.Z));
    }

    public static bool IsPositive(System.Windows.Size size)
    {
        return (IsPositive(size.Width) && IsPositive(size.Height));
    }

    /// <summary>
    /// Unlike IsFinite, infinities pass here and only NaN fails.
    /// </summary>
    public static bool IsNumber(double val)
    {
        return !Double.IsNaN(val);
    }

    public static bool IsValid(double val) => IsFinite(val);

    public static bool IsValidDouble(double val) => IsFinite(val);

    public static bool IsValidNumber(double val) => IsFinite(val);

    public static bool IsValid(System.Windows.Size size) => IsPositive(size);

    public static bool IsValidSize(System.Windows.Size size) => IsPositive(size);

    /// <summary>
    /// IsValid(Size3D) accepts zero components, while IsValidSize3D needs every component above
    /// zero. IsValid(Size) needs both width and height positive.
    /// </summary>
    public static bool IsValid(Size3D size) => IsNonNegative(size);

    public static bool IsValidSize3D(Size3D size) => IsPositive(size);

    public static bool IsValidNonNegativeSize3D(Size3D size) => IsNonNegative(size);
}
