/// <summary>
/// Texts of the argument exceptions thrown by the meshes (parameter names and messages).
/// </summary>
internal static class StringRes
{
    public const string segments = "segments";
    public const string bottomOuterRadius = "bottomOuterRadius";
    public const string bottomInnerRadius = "bottomInnerRadius";
    public const string topOuterRadius = "topOuterRadius";
    public const string topInnerRadius = "topInnerRadius";

    public const string SegmentsMustBeLargerThan2 = "Segments must be larger than 2";
    public const string RadiusMustBeNonnegative = "Radius must be non-negative";

    public const string SphereMesh3D_SegmentsMin = "SphereMesh3D: segments must be at least 3";
    public const string SphereMesh3D_RadiusMustNotBe0 = "SphereMesh3D: radius must be bigger than 0";
}
