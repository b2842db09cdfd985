using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Visuals;

namespace Elvozo.Utilities;

/// <summary>
/// LinesUpdater keeps the meshes of the 3D lines facing the camera: the line meshes (with their GeometryModel3D) are registered here
/// and on each rendering their geometry is created again when the camera (world to screen matrix) of their Viewport3D has changed or when Refresh was called.
/// </summary>
internal sealed class LinesUpdater : ICompositionRenderingSubscriber
{
    public static readonly LinesUpdater Instance = new LinesUpdater();

    private sealed class RegisteredLineMesh
    {
        public LineMeshBase LineMesh;
        public WeakReference GeometryModel3DReference;
        public Matrix3D LastTransformMatrix;
    }

    private readonly List<RegisteredLineMesh> _registeredLineMeshes = new List<RegisteredLineMesh>();
    private bool _isRefreshRequested;

    /// <summary>
    /// Gets or sets the largest part of the line length (0..1) that an arrow head can cover; longer arrow heads are shortened.
    /// </summary>
    public double MaxLineArrowLength { get; set; }

    /// <summary>
    /// Gets or sets the multiplier of the arrow cap length (relative to the cap size).
    /// </summary>
    public double CapsLengthMultiplier { get; set; }

    private LinesUpdater()
    {
        MaxLineArrowLength = 0.333;
        CapsLengthMultiplier = 2;
    }

    /// <summary>
    /// Registers the line mesh; its geometry is updated and set to the geometryModel3D when the camera changes.
    /// </summary>
    public void RegisterMeshForLineMeshUpdate(LineMeshBase lineMesh, GeometryModel3D geometryModel3D)
    {
        if (lineMesh == null || geometryModel3D == null)
            return;

        _registeredLineMeshes.Add(new RegisteredLineMesh
        {
            LineMesh = lineMesh,
            GeometryModel3DReference = new WeakReference(geometryModel3D),
            LastTransformMatrix = Constants.ZeroMatrix
        });

        if (lineMesh.TargetVisual is BaseLineVisual3D baseLineVisual3D)
            baseLineVisual3D.IsSoftwareGeneratedMesh = true;

        UpdateLineMesh(_registeredLineMeshes[_registeredLineMeshes.Count - 1], forceUpdate: true);

        CompositionRenderingHelper.Instance.Subscribe(this);
    }

    /// <summary>
    /// Updates all registered lines: now when doUpdateNow is true, otherwise on the next rendering.
    /// </summary>
    public void Refresh(bool doUpdateNow)
    {
        if (doUpdateNow)
            UpdateAll(forceUpdate: true);
        else
            _isRefreshRequested = true;
    }

    void ICompositionRenderingSubscriber.OnRendering(EventArgs e)
    {
        bool forceUpdate = _isRefreshRequested;
        _isRefreshRequested = false;

        UpdateAll(forceUpdate);

        if (_registeredLineMeshes.Count == 0)
            CompositionRenderingHelper.Instance.Unsubscribe(this);
    }

    private void UpdateAll(bool forceUpdate)
    {
        for (int i = _registeredLineMeshes.Count - 1; i >= 0; i--)
        {
            var registeredLineMesh = _registeredLineMeshes[i];

            // lines whose model or both visual and viewport no longer exist are removed
            if (!registeredLineMesh.GeometryModel3DReference.IsAlive || (registeredLineMesh.LineMesh.TargetVisual == null && registeredLineMesh.LineMesh.TargetViewport == null))
            {
                _registeredLineMeshes.RemoveAt(i);
                continue;
            }

            UpdateLineMesh(registeredLineMesh, forceUpdate);
        }
    }

    private static void UpdateLineMesh(RegisteredLineMesh registeredLineMesh, bool forceUpdate)
    {
        var lineMesh = registeredLineMesh.LineMesh;
        var geometryModel3D = registeredLineMesh.GeometryModel3DReference.Target as GeometryModel3D;
        if (geometryModel3D == null)
            return;

        var transformMatrix = lineMesh.GetTransformMatrix();
        if (transformMatrix == Constants.ZeroMatrix || Constants.HasNaNValues(transformMatrix))
            return; // the line is not (yet) shown in a Viewport3D

        if (!forceUpdate && transformMatrix == registeredLineMesh.LastTransformMatrix)
            return;

        registeredLineMesh.LastTransformMatrix = transformMatrix;

        var reverseMatrix = transformMatrix;
        if (!reverseMatrix.HasInverse)
            return;

        reverseMatrix.Invert();

        lineMesh.ProjectionMatrix = transformMatrix;
        lineMesh.ReverseProjectionMatrix = reverseMatrix;

        lineMesh.UpdateGeometry();

        if (!ReferenceEquals(geometryModel3D.Geometry, lineMesh.Geometry))
            geometryModel3D.Geometry = lineMesh.Geometry;
    }
}
