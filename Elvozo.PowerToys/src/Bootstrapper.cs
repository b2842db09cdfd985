using System.Windows;

/// <summary>
/// Bootstrapper runs the start-up work of the library once per process when the first camera or visual is created (outside the designer): the license check.
/// </summary>
internal static class Bootstrapper
{
    public static void Initialize(DependencyObject firstObject)
    {
        LicenseChecker.Instance.CheckLicense(); // checks only once
    }
}
