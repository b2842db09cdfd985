/*
 * Describes the shapes that can be drawn at the ends of a line and sizes them to a given line
 * thickness. PredefinedCaps holds one unscaled template for each LineCap kind. Each template has
 * an outline in unit coordinates, a triangle index list over that outline, and the functions that
 * turn a line thickness into a size and a width. WithScale calls those functions and returns a
 * copy with Size and Width filled in. The templates themselves keep Size and Width at 0.
 */
using System;
using System.Windows;
using Elvozo.Common.Models;
using Elvozo.Utilities;

internal class CapGeometry
{
    /// <summary>
    /// Kind of cap this geometry draws; WithScale copies it unchanged.
    /// </summary>
    public readonly LineCap CapType;
    /// <summary>
    /// Maps line thickness to Size; when null, WithScale uses the thickness itself as the size.
    /// </summary>
    public readonly Func<double, double> SizeFunc;
    /// <summary>
    /// Maps (line thickness, computed size) to Width; when null, WithScale uses twice the size.
    /// </summary>
    public readonly Func<double, double, double> WidthFunc;
    public readonly bool IsReferencePointOnlyOffset;
    /// <summary>
    /// Outline vertices in unit space, with x from about 0 to 1 and y spanning the cap's sides;
    /// Triangles indexes into this array.
    /// </summary>
    public readonly Vector[] Outline;
    /// <summary>
    /// Flat list of vertex indices into Outline, read three at a time; each triple is one triangle.
    /// </summary>
    public readonly int[] Triangles;

    /// <summary>
    /// Set only through WithScale's object initializer; stays 0 on the PredefinedCaps templates.
    /// </summary>
    public double Size;
    public double Width;

    public CapGeometry(LineCap capType, Func<double, double> sizeFunc, Func<double, double, double> widthFunc, bool isReferencePointOnlyOffset, Vector[] outline, int[] triangles)
    {
        CapType = capType;
        SizeFunc = sizeFunc;
        WidthFunc = widthFunc;
        IsReferencePointOnlyOffset = isReferencePointOnlyOffset;
        Outline = outline;
        Triangles = triangles;
    }

    /// <summary>
    /// Thin lines get a fixed size and thick lines scale linearly. Thickness 1 gives 3, thickness 2
    /// gives 4, and thickness 4 gives 1.5 × 4 = 6.
    /// </summary>
    public static double GetCapSize(double lineThickness)
    {
        double thicknessFactor;
        if (lineThickness <= 1.5)
            thicknessFactor = 3.0;
        else if (lineThickness <= 2.66)
            thicknessFactor = 4.0;
        else
            thicknessFactor = 1.5 * lineThickness;

        return thicknessFactor;
    }

    public static double GetDiamondCapSize(double lineThickness)
    {
        // Multiply by square root of 2
        return GetCapSize(lineThickness) * 1.4142;
    }

    /// <summary>
    /// The thickness argument is ignored; the width is the size scaled by the shared
    /// CapsLengthMultiplier setting, so changing that setting changes every arrow cap created
    /// afterwards.
    /// </summary>
    public static double GetArrowWidth(double lineThickness, double size)
    {
        return size * LinesUpdater.Instance.CapsLengthMultiplier;
    }

    /// <summary>
    /// Example: size 4 gives width 8.
    /// </summary>
    public static double GetBoxWidth(double lineThickness, double size)
    {
        return size * 2;
    }

    /// <summary>
    /// Equals size × 5/3. For example, size 6 gives 12 × 5 / 6 = 10.
    /// </summary>
    public static double GetDiamondWidth(double lineThickness, double size)
    {
        return size * 2 * 5 / 6;
    }

    /// <summary>
    /// Returns a new instance that shares the template's Outline and Triangles arrays, because
    /// array references are copied. Changing those arrays on the result would change the template
    /// too. Example: ArrowAnchor at thickness 2 gives size 4 and width 4 × CapsLengthMultiplier.
    /// </summary>
    public static CapGeometry WithScale(CapGeometry baseInfo, double lineThickness)
    {
        double size;
        double width;

        if (baseInfo.SizeFunc != null)
            size = baseInfo.SizeFunc(lineThickness);
        else
            size = lineThickness;

        if (baseInfo.WidthFunc != null)
            width = baseInfo.WidthFunc(lineThickness, size);
        else
            width = size * 2;

        return new CapGeometry(baseInfo.CapType, baseInfo.SizeFunc, baseInfo.WidthFunc, baseInfo.IsReferencePointOnlyOffset, baseInfo.Outline, baseInfo.Triangles)
        {
            Size = size,
            Width = width
        };
    }

    /// <summary>
    /// Unscaled templates, one for each supported LineCap. Pass an entry to WithScale before
    /// reading Size or Width. Arrow kinds set IsReferencePointOnlyOffset to true; box, diamond and
    /// circle set it to false.
    /// </summary>
    public static readonly CapGeometry[] PredefinedCaps = new CapGeometry[]
    {
        new CapGeometry(LineCap.ArrowAnchor, GetCapSize, GetArrowWidth, true, new Vector[]
        {
            new Vector(0, -1),
            new Vector(1, 0),
            new Vector(0, 1)
        }, new int[] { 0, 2, 1 }),

        new CapGeometry(LineCap.WideArrowAnchor, GetCapSize, GetArrowWidth, true, new Vector[]
        {
            new Vector(0, -1.5),
            new Vector(1, 0),
            new Vector(0, 1.5)
        }, new int[] { 0, 2, 1 }),

        new CapGeometry(LineCap.WiderArrowAnchor, GetCapSize, GetArrowWidth, true, new Vector[]
        {
            new Vector( 0, -2),
            new Vector( 1,  0),
            new Vector( 0,  2)
        }, new int[] { 0, 2, 1 }),

        new CapGeometry(LineCap.StealthArrowAnchor, GetCapSize, GetArrowWidth, true, new Vector[]
        {
            new Vector(0, 0),
            new Vector(-0.3, -1),
            new Vector(1, 0),
            new Vector(-0.3, 1),
        }, new int[] { 0, 2, 1, 0, 3, 2 }),

        new CapGeometry(LineCap.ReverseArrowAnchor, GetCapSize, GetArrowWidth, true, new Vector[]
        {
            new Vector(0, -0.3333),
            new Vector(1, -1.5),
            new Vector(1,  1.5),
            new Vector(0,  0.3333)}, new int[] { 0, 3, 1, 1, 3, 2 }),

        new CapGeometry(LineCap.BoxAnchor, GetCapSize, GetBoxWidth, false, new Vector[]
        {
            new Vector(0, -1),
            new Vector(1, -1),
            new Vector(1,  1),
            new Vector(0,  1),
        }, new int[] { 0, 3, 1, 1, 3, 2 }),

        new CapGeometry(LineCap.DiamondAnchor, GetDiamondCapSize, GetDiamondWidth, false, new Vector[]
        {
             new Vector(-0.2, 0),
             new Vector(0.4, -1),
             new Vector(1, 0),
             new Vector(0.4, 1),
        }, new int[] { 0, 2, 1, 0, 3, 2 }),

        new CapGeometry(LineCap.CircleAnchor, GetCapSize, GetBoxWidth, false, new Vector[]
        {
            new Vector(1.0000, 6.12303176911189E-17),
            new Vector(0.960417356905869, -0.38268343236509),
            new Vector(0.847695526217005, -0.707106781186547),
            new Vector(0.678995384829847, -0.923879532511287),
            new Vector(0.48, -1),
            new Vector(0.281004615170153, -0.923879532511287),
            new Vector(0.112304473782995, -0.707106781186548),
            new Vector(-0.000417356905869026, -0.38268343236509),
            new Vector(-0.04, -1.83690953073357E-16),
            new Vector(-0.000417356905869082, 0.38268343236509),
            new Vector(0.112304473782996, 0.707106781186548),
            new Vector(0.281004615170154, 0.923879532511287),
            new Vector(0.480000000000001, 1),
            new Vector(0.678995384829848, 0.923879532511286),
            new Vector(0.847695526217006, 0.707106781186546),
            new Vector(0.96041735690587, 0.382683432365087)
        }, new int[] { 0, 1, 2,
            0, 2, 3,
            0, 3, 4,
            0, 4, 5,
            0, 5, 6,
            0, 6, 7,
            0, 7, 8,
            0, 8, 9,
            0, 9, 10,
            0, 10, 11,
            0, 11, 12,
            0, 12, 13,
            0, 13, 14,
            0, 14, 15
        }),
    };

}
