/// <summary>
/// Library settings that follow the license state.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Gets whether the cameras mark their viewports (watermark adorner); true while no valid license is set.
    /// </summary>
    public static bool UseDebugArrows => !LicenseChecker.Instance.IsLicensed;
}
