namespace Elvozo.Common.Utilities;

/// <summary>
/// LinesUpdaterMode enum defines when LinesUpdater will be called for the lines that are created in the LinesViewerBase class.
/// </summary>
public enum LinesUpdaterMode
{
    /// <summary>
    /// LinesUpdater is never called and lines created in LinesViewerBase will never be updated.
    /// </summary>
    Never,

    /// <summary>
    /// LinesUpdater is called on each rendering pass.
    /// </summary>
    Always
}
