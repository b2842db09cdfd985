using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Meshes;

/// <summary>
/// Base class for the internal line meshes.
/// It has common Geometry and thickness properties
/// </summary>
internal abstract class LineMeshBase : IMesh3D
{
    /// <summary>
    /// The visual and viewport are held through weak references, so the mesh does not keep them
    /// alive; the getters may return null after collection.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    WeakReference? weakVisual3D;

    /// <summary>
    /// Surrounding Visual3D object for the current model
    /// </summary>
    public Visual3D? TargetVisual
    {
        get
        {
            return WeakRefHelper.GetTarget<Visual3D>(this.weakVisual3D);
        }
        protected set
        {
            if (value != null)
                this.weakVisual3D = new WeakReference(value);
            else
                this.weakVisual3D = null;
        }
    }

    public LineCap StartCap;
    public LineCap EndCap;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    WeakReference? weakViewport3D;

    /// <summary>
    /// Viewport that is used to get the camera
    /// </summary>
    public Viewport3D? TargetViewport
    {
        get
        {
            return WeakRefHelper.GetTarget<Viewport3D>(this.weakViewport3D);
        }
        protected internal set
        {
            if (value != null)
                this.weakViewport3D = new WeakReference(value);
            else
                this.weakViewport3D = null;
        }
    }

    protected double LineThickness;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal Matrix3D ProjectionMatrix;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal Matrix3D ReverseProjectionMatrix;

    /// <summary>
    /// Set to false when there is nothing to draw; NeedsRebuild forces new position and index
    /// collections on the next MakeLineGeometry.
    /// </summary>
    protected bool HasLineData;
    protected bool NeedsRebuild;
    private bool _isCreated;
    private MeshGeometry3D? _geometry;

    public bool IsCreated
    {
        get { return _isCreated; }
        private set { _isCreated = value; }
    }

    public MeshGeometry3D? Geometry
    {
        get { return _geometry; }
        protected set { _geometry = value; }
    }

    /// <summary>
    /// Default thickness is 2, in the same screen units the offsets use.
    /// </summary>
    public LineMeshBase(Visual3D visual3D, Viewport3D viewport3D)
        : this(2, visual3D, viewport3D)
    {
    }

    public LineMeshBase(double thickness, Visual3D visual3D, Viewport3D viewport3D)
    {
        LineThickness = thickness;

        this.TargetVisual = visual3D;
        this.TargetViewport = viewport3D;

        HasLineData = true;
        NeedsRebuild = true;
    }

    public virtual void OnGeometryChanged()
    {
    }

    /// <summary>
    /// Updating geometry. It returns true if new geometry is created.
    /// </summary>
    /// <returns></returns>
    internal abstract bool UpdateGeometry();

    /// <summary>
    /// Returns transformation from WPF 3D to WPF 2D coordinates
    /// (project 3D coordinates to 2D plane).
    /// </summary>
    internal Matrix3D GetTransformMatrix()
    {
        // The viewport is preferred; the visual is used only when the viewport has been collected
        // or was never set.
        if (this.TargetViewport != null)
            return CameraMatrices.GetWorldToScreenMatrix(this.TargetViewport);

        return CameraMatrices.GetWorldToScreenMatrix(this.TargetVisual);
    }

    /// <summary>
    /// Sets NeedsRebuild to true and removes the geometry.
    /// </summary>
    internal void Invalidate()
    {
        NeedsRebuild = true;
        // Clearing the geometry makes the next update allocate a new mesh, which reports that new
        // geometry was created.
        Geometry = null;
    }

    /// <summary>
    /// Sets NeedsRebuild to true and sets the geometry to a new instance of MeshGeometry3D.
    /// </summary>
    internal void ResetGeometry()
    {
        NeedsRebuild = true;
        // A new empty mesh is not frozen, so the next update fills it in place and reports that no
        // new geometry was created.
        Geometry = new MeshGeometry3D();
    }
}
