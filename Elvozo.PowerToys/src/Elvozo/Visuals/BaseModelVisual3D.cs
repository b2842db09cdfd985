using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Utilities;

namespace Elvozo.Visuals;

/// <summary>
/// Base class for 3D models that have one MeshGeometry3D.
/// This class provides the possibility to subtract one mesh from another one (using Geometry property).
/// </summary>
public abstract class BaseModelVisual3D : BaseVisual3D
{
    /// <summary>
    /// Defines the DependencyProperty for the Material property.
    /// </summary>
    public static readonly DependencyProperty MaterialProperty = DependencyProperty.Register(StringResources.Lookup("", 58700),
        typeof(Material),
        typeof(BaseModelVisual3D),
        new PropertyMetadata(OnMaterialPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for Geometry property.
    /// </summary>
    private static readonly DependencyPropertyKey GeometryProperty = DependencyProperty.RegisterReadOnly(StringResources.Lookup("", 58190),
        typeof(MeshGeometry3D),
        typeof(BaseModelVisual3D),
        new PropertyMetadata((PropertyChangedCallback?)null));

    /// <summary>
    /// Defines the DependencyProperty for the BackMaterial property.
    /// </summary>
    public static readonly DependencyProperty BackMaterialProperty = DependencyProperty.Register(StringResources.Lookup("", 62775),
        typeof(Material),
        typeof(BaseModelVisual3D),
        new PropertyMetadata(OnMaterialPropertyChanged));

    /// <summary>
    /// Occurs when the geometry mesh changes.
    /// </summary>
    public event EventHandler? GeometryChanged;

    private static bool? wasInitialized;

    #region Constructors
    /// <summary>
    /// BaseModelVisual3D constructor
    /// </summary>
    public BaseModelVisual3D() : this(null)
    {
    }

    /// <summary>
    /// BaseModelVisual3D constructor
    /// </summary>
    /// <param name="name">visual name</param>
    public BaseModelVisual3D(string name) : base(name)
    {
        var geometryModel = new GeometryModel3D(); // Create new GeometryModel3D that will hold the Mesh
        Content = geometryModel;

        if (wasInitialized == null)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Bootstrapper.Initialize(this);
            }

            wasInitialized = true;
        }
    }
    #endregion


    #region Public methods
    /// <summary>
    /// Raises the GeometryChanged event
    /// </summary>
    protected void OnGeometryChanged()
    {
        GeometryChanged?.Invoke(this, null);
    }
    #endregion


    #region Public Properties (Material, BackMaterial, Geometry)

    /// <summary>
    /// Gets or sets a Material property.
    /// </summary>
    [TypeConverter(typeof(Elvozo.Common.MaterialTypeConverter))]
    public Material Material
    {
        get { return (Material)GetValue(MaterialProperty); }
        set { SetValue(MaterialProperty, value); }
    }

    private static void OnMaterialPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var visual3D = d as BaseModelVisual3D;
        if (visual3D != null)
            visual3D.RefreshMaterial();
    }

    /// <summary>
    /// Gets or sets a BackMaterial property.
    /// </summary>
    [TypeConverter(typeof(Elvozo.Common.MaterialTypeConverter))]
    public Material BackMaterial
    {
        get { return (Material)GetValue(BackMaterialProperty); }
        set { SetValue(BackMaterialProperty, value); }
    }

    /// <summary>
    /// Gets a Geometry property.
    /// </summary>
    public MeshGeometry3D Geometry
    {
        get { return (MeshGeometry3D)GetValue(BaseModelVisual3D.GeometryProperty.DependencyProperty); }
    }
    #endregion


    #region Public methods for boolean operations

    /// <summary>
    /// Subtracts the specified mesh from this model.
    /// </summary>
    /// <param name="meshGeometry3D">The mesh to be subtracted</param>
    public void Subtract(MeshGeometry3D meshGeometry3D)
    {
        MeshBooleanOperations.Subtract(this, meshGeometry3D, null, true, true);
    }

    #endregion


    #region CreateContent, RefreshMaterial)
    /// <summary>
    /// Called when Content property needs to be updated or created.
    /// </summary>
    protected override void UpdateContentIfNotInitializing()
    {
        if (isInitializing)
            return;

        if (IsVisible)
        {
            CreateModel();
        }
        else
        {
            // Free savedHiddenContent object for better memory use
            savedHiddenContent = null;
        }
    }

    /// <summary>
    /// Called when the visual should actually create or update the 3D mesh and set it to Content property.
    /// </summary>
    protected override void CreateModel()
    {
        RefreshGeometry();
        RefreshMaterial();
    }

    /// <summary>
    /// Method that needs to be overwritten in derived classes - here the Geometry property needs to be updated with new visual values.
    /// </summary>
    protected abstract void RefreshGeometry();

    /// <summary>
    /// Set's the specified geometry to Geometry property. If the model is visible,
    /// the new geometry is immediately set to underlying GeometryModel3D
    /// </summary>
    /// <param name="geometry">new geometry</param>
    protected void SetGeometry(MeshGeometry3D geometry)
    {
        SetValue(BaseModelVisual3D.GeometryProperty, geometry);

        var geometryModel3D = GetContent() as GeometryModel3D;

        if (geometryModel3D != null)
        {
            geometryModel3D.Geometry = geometry;
            OnGeometryChanged();
        }
        else
        {
            // Check if this visual is actually visible (and not hidden as savedContent)
            if (IsActuallyVisible)
            {
                geometryModel3D = new GeometryModel3D();
                geometryModel3D.Geometry = geometry;

                RefreshMaterial(); // This will be applied while calling the SetContent method

                SetContent(geometryModel3D);
                OnGeometryChanged();
            }
        }
    }

    /// <summary>
    /// Returns the MeshGeometry3D of the current GeometryModel3D
    /// </summary>
    protected MeshGeometry3D? GetGeometry()
    {
        var geometryModel3D = GetContent() as GeometryModel3D;
        if (geometryModel3D != null)
            return geometryModel3D.Geometry as MeshGeometry3D;

        return null;
    }

    /// <summary>
    /// Sets the Transform to the inner GeometryModel3D
    /// </summary>
    /// <param name="transform"></param>
    protected void SetInnerTransform(Transform3D transform)
    {
        var geometryModel3D = GetContent() as GeometryModel3D;
        if (geometryModel3D != null)
            geometryModel3D.Transform = transform;
    }

    /// <summary>
    /// Sets the Material and BackMaterial to the inner GeometryModel3D.
    /// It is called from CreateModel and when Material or BackMaterial changes.
    /// </summary>
    protected virtual void RefreshMaterial()
    {
        if (isInitializing)
            return;

        var geometryModel3D = GetContent() as GeometryModel3D;
        if (geometryModel3D != null)
        {
            Material? actualMaterial = Material;
            Material? actualBackMaterial = BackMaterial;

            // Try to avoid: System.InvalidOperationException: 'Cannot write to a frozen object'
            try
            {
                if (!ReferenceEquals(geometryModel3D.Material, actualMaterial))
                    geometryModel3D.Material = actualMaterial;

                if (!ReferenceEquals(geometryModel3D.BackMaterial, actualBackMaterial))
                    geometryModel3D.BackMaterial = actualBackMaterial;
            }
            catch (InvalidOperationException ex)
            {
                if (geometryModel3D.IsFrozen)
                {
                    throw new InvalidOperationException("When material is Freezed then it cannot be changed, one must call BeginInit and EndInit", ex);
                }
                else
                {
                    throw;
                }
            }
        }
    }
    #endregion
}
