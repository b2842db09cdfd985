/*
 * Tracks one GeometryModel3D produced by a LineMeshBase owner, together with the Visual3D and
 * Viewport3D it belongs to, and holds the model, the visual and the viewport only through weak
 * references. The constructor resolves the visual and viewport from the owner's targets; when the
 * owner has no target visual, it searches the target viewport for the visual that holds the model.
 * IsValid reports whether those references still point to live objects, with IsActive keeping the
 * handle valid after the model is gone. Detach passes invalidation back to the owner.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using Elvozo.Visuals;

internal class ModelGeometryHandle
{
    // Avoid checking if Visual3D is of type BaseLineVisual3D by caching it in IsLineVisual
    public readonly bool IsLineVisual;

    public readonly LineMeshBase Owner;

    // Reference to Visual3D object
    private WeakReference? _visual3dWeakReference;

    // Reference to the Viewport3D
    private WeakReference? _viewport3DWeakReference;

    private bool _isDetached;

    public bool IsPending;

    private bool _isActive;

    private Transform3D? _transform;

    private WeakReference _geometryModel3DWeakReference;

    #region Constructors

    public ModelGeometryHandle(LineMeshBase owner, GeometryModel3D geometryModel3D)
    {
        if (owner == null)
            throw new ArgumentNullException(nameof(owner));

        if (geometryModel3D == null)
            throw new ArgumentNullException(nameof(geometryModel3D));

        Owner = owner;

        IsDetached = false;

        _geometryModel3DWeakReference = new WeakReference(geometryModel3D);
        // Captures the model's transform reference at construction; a later change to the model's
        // Transform property is not seen unless Transform is set again.
        Transform = geometryModel3D.Transform;

        if (owner.TargetVisual != null)
        {
            Visual = owner.TargetVisual;

            if (owner.TargetViewport != null)
            {
                Viewport = owner.TargetViewport;
            }
            else
            {
                // With no explicit target viewport, the viewport is found from the target visual.
                Viewport = ViewportHelpers.GetParentViewport(owner.TargetVisual);
            }

            if (owner.TargetVisual is BaseLineVisual3D)
            {
                IsLineVisual = true;
            }
            else
            {
                IsLineVisual = false;
            }
        }
        else
        {
            // Viewport is null here when the owner has no target viewport either.
            Viewport = owner.TargetViewport;
            Visual                     = ViewportHelpers.FindVisualForModel(owner.TargetViewport, geometryModel3D, true);

            IsLineVisual = false;
        }
    }

    #endregion

    #region IsValid

    /// <summary>
    /// A reference that was never set does not invalidate the handle; only a collected visual or
    /// viewport does. Otherwise the handle stays valid while the model is alive, or while IsActive
    /// is set, even after the model has been collected.
    /// </summary>
    public bool IsValid
    {
        get
        {
            if (_visual3dWeakReference is { IsAlive: false } ||
                _viewport3DWeakReference is { IsAlive: false })
                return false;

            return (_geometryModel3DWeakReference.IsAlive || IsActive);
        }
    }

    #endregion

    #region Public properties

    public Visual3D? Visual
    {
        get => WeakRefHelper.GetTarget<Visual3D>(_visual3dWeakReference);
        // Setting null clears the reference, which IsValid treats as no constraint rather than as
        // a dead object.
        set
        {
            if (value != null)
            {
                _visual3dWeakReference = new WeakReference(value);
            }
            else
            {
                _visual3dWeakReference = null;
            }
        }
    }
    public Viewport3D? Viewport
    {
        get => WeakRefHelper.GetTarget<Viewport3D>(_viewport3DWeakReference);
        set
        {
            if (value != null)
                _viewport3DWeakReference = new WeakReference(value);
            else
                _viewport3DWeakReference = null;
        }
    }

    public bool IsDetached
    {
        get => _isDetached;
        set => _isDetached = value;
    }

    public bool IsActive
    {
        get => _isActive;
        set => _isActive = value;
    }

    public Transform3D? Transform
    {
        get => _transform;
        set => _transform = value;
    }

    public GeometryModel3D? GeometryModel
    {
        get => WeakRefHelper.GetTarget<GeometryModel3D>(_geometryModel3DWeakReference);
    }
    #endregion

    /// <summary>
    /// Only asks the owner to invalidate; IsDetached is not changed here.
    /// </summary>
    public void Detach()
    {
        Owner.Invalidate();
    }

    /// <summary>
    /// Replaces the tracked model, while Transform keeps the value taken from the earlier model.
    /// </summary>
    internal void SetGeometryModel(GeometryModel3D geometryModel3D)
    {
        _geometryModel3DWeakReference = new WeakReference(geometryModel3D);
    }
}
