namespace Elvozo.Common.Cameras;

/// <summary>
/// Defines when there will be shown a light defined in CameraBase
/// </summary>
public enum ShowCameraLightType
{
    /// <summary>
    /// DefaultLightsVisual3D is never shown
    /// </summary>
    Never,

    /// <summary>
    /// DefaultLightsVisual3D is shown only if there is no other light defined in the 3D scene
    /// </summary>
    Auto,

    /// <summary>
    /// Light defined in CameraBase is always shown in the 3D scene
    /// </summary>
    Always
}
