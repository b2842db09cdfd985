/*
 * Describes the line cap shapes. Each preset pairs a LineCap value with a function that turns line
 * thickness into a relative size, a function that turns thickness and relative size into a cap
 * length, an arrow flag, and an outline in unit coordinates. ComputeSize runs the two functions in
 * order, because the length function takes the relative size as its input.
 */
using System;
using Elvozo.Common.Models;
using Elvozo.DirectX.Materials;
using SharpDX;

internal class LineCapShape
{
    public readonly LineCap Cap;

    // Function that calculates the relative size of the line cap - depending on the line thickness.
    public readonly Func<float, float> RelativeSizeFunc; // relative length or width

    // Function that calculates the Length of the cap from the RelativeSize and the line thickness
    public readonly Func<float, float, float> CapLengthFunc;

    public readonly bool IsArrowStyle; // True for arrows; false for Box, Diamond and Circle.
    /// <summary>
    /// The points are in unit coordinates and are used as given. The array is shared by reference,
    /// not copied, so changing it changes the preset for every user.
    /// </summary>
    public readonly Vector2[] OutlinePoints; // array of Vector2 that represents the "shape" of the cap

    public LineCapShape(LineCap lineCap, Func<float, float> relativeSizeFunc, Func<float, float, float> lengthFunction, bool isArrowStyle, Vector2[] unitVertices)
    {
        Cap = lineCap;
        RelativeSizeFunc = relativeSizeFunc;
        CapLengthFunc = lengthFunction;
        IsArrowStyle = isArrowStyle;
        OutlinePoints = unitVertices;
    }

    /// <summary>
    /// A null RelativeSizeFunc falls back to the thickness itself, and a null CapLengthFunc falls
    /// back to twice the relative size. For example, BoxAnchor at thickness 4 gives a relative size
    /// of 6 (from ArrowLength) and a length of 12 (from ScaleByTwo).
    /// </summary>
    public void ComputeSize(float lineThickness, out float relativeSize, out float capLength)
    {
        if (RelativeSizeFunc != null)
            relativeSize = RelativeSizeFunc(lineThickness);
        else
            relativeSize = lineThickness;

        if (CapLengthFunc != null)
            capLength = CapLengthFunc(lineThickness, relativeSize);
        else
            capLength = relativeSize * 2;
    }

    /// <summary>
    /// Thin lines get fixed minimum sizes so their caps stay visible. Thickness 1 gives 3,
    /// thickness 2 gives 4, and thickness 4 gives 6. The step is not smooth at 1.5: thickness 1.51
    /// jumps to 4. Above 2.66 the result grows linearly, so 2.67 gives 4.005.
    /// </summary>
    public static float ArrowLength(float lineThickness)
    {
        if (lineThickness <= 1.5)
            return 3;

        if (lineThickness <= 2.66)
            return 4;

        return 1.5f * lineThickness;
    }

    public static float DiagonalLength(float lineThickness)
    {
        // Scales the arrow size by 1.4142, so thickness 4 gives 6 × 1.4142 = 8.4852.
        return ArrowLength(lineThickness) * 1.4142f;
    }

    /// <summary>
    /// lineThickness is unused; the parameter only exists so the method matches the CapLengthFunc
    /// signature.
    /// </summary>
    public static float ScaleByTwo(float lineThickness, float relativeSize)
    {
        return relativeSize * 2;
    }

    public static float ScaleByArrowCotangent(float lineThickness, float relativeSize)
    {
        // The cap length depends on the cotangent value kept by LineMaterial, so changing that
        // value changes the length of every arrow preset.
        return relativeSize * LineMaterial.arrowCotangent;
    }

    public static float DiamondWidth(float lineThickness, float relativeSize)
    {
        // The same as relativeSize × 5/3. With the diamond relative size 8.4852 from thickness 4,
        // this gives about 14.142.
        return relativeSize * 2 * 5f / 6f;
    }

    /// <summary>
    /// Holds one entry per listed cap, pairing each cap with its size functions and outline.
    /// Nothing in this class looks entries up by Cap, so any caller that indexes by position
    /// depends on this order.
    /// </summary>
    public static readonly LineCapShape[] Presets = new[]
       {
           new LineCapShape(LineCap.ArrowAnchor,          ArrowLength,    ScaleByArrowCotangent, true,  new [] { new Vector2(1, 0),  new Vector2(0f, -1), new Vector2(0f, 1) }),
           new LineCapShape(LineCap.WideArrowAnchor,      ArrowLength,    ScaleByArrowCotangent, true,  new [] { new Vector2(1, 0),  new Vector2(0f, -1.5f), new Vector2(0f, 1.5f) }),
           new LineCapShape(LineCap.WiderArrowAnchor,     ArrowLength,    ScaleByArrowCotangent, true,  new [] { new Vector2(1, 0),  new Vector2(0f, -2f), new Vector2(0f, 2f) }),
           new LineCapShape(LineCap.StealthArrowAnchor,   ArrowLength,    ScaleByArrowCotangent, true,  new [] { new Vector2(-0.3f, -1),  new Vector2(0f, 0), new Vector2(1, 0), new Vector2(-0.3f, 1) }),
           new LineCapShape(LineCap.ReverseArrowAnchor,   ArrowLength,    ScaleByArrowCotangent, true,  new [] { new Vector2(1, -1.5f),  new Vector2(0f, -0.3333f), new Vector2(1, 1.5f), new Vector2(0f, 0.3333f) }),
           new LineCapShape(LineCap.BoxAnchor,            ArrowLength,    ScaleByTwo,           false,  new [] { new Vector2(1, -1), new Vector2(0, -1), new Vector2(1, 1), new Vector2(0, 1) }),
           new LineCapShape(LineCap.DiamondAnchor,        DiagonalLength, DiamondWidth,         false,  new [] { new Vector2(0.4f, -1),  new Vector2(-0.2f, 0), new Vector2(1, 0),  new Vector2(0.4f, 1) }),
           new LineCapShape(LineCap.CircleAnchor,         ArrowLength,    ScaleByTwo,           false,  new [] { new Vector2(1, 6.123032e-17f), new Vector2(0.96041733f, -0.38268343f), new Vector2(0.8476955f, -0.70710677f), new Vector2(0.67899543f, -0.92387956f),
                                                                                                                 new Vector2(0.48f, -1), new Vector2(0.28100461f, -0.92387956f), new Vector2(0.11230447f, -0.70710677f), new Vector2(-0.00041735689f, -0.38268343f),
                                                                                                                 new Vector2(-0.04f, -1.8369095e-16f), new Vector2(-0.00041735689f, 0.38268343f), new Vector2(0.11230447f, 0.70710677f), new Vector2(0.28100461f, 0.92387956f),
                                                                                                                 new Vector2(0.48f, 1), new Vector2(0.67899543f, 0.92387956f), new Vector2(0.8476955f, 0.70710677f), new Vector2(0.96041733f, 0.38268343f) }),
       };
}
