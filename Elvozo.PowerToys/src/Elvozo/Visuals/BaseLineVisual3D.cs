using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;

namespace Elvozo.Visuals;

/// <summary>
/// Base class for 3D models that are displayed as lines
/// </summary>
public abstract class BaseLineVisual3D : BaseVisual3D
{
    /// <summary>
    /// Defines the DependencyProperty for DXLineInfo
    /// </summary>
    public static readonly DependencyProperty DXLineInfoProperty = DependencyProperty.Register(StringResources.Lookup("", 62736), typeof(object), typeof(BaseLineVisual3D));

    /// <summary>
    /// Defines the DependencyProperty for LineThickness
    /// </summary>
    public static readonly DependencyProperty LineThicknessProperty = DependencyProperty.Register(StringResources.Lookup("", 59335),
        typeof(double),
        typeof(BaseLineVisual3D),
        new PropertyMetadata(2.0, BaseVisual3D.OnPropertyChanged),
        ValidateLineThicknessPropertyValue);

    /// <summary>
    /// Defines the DependencyProperty for LineColor
    /// </summary>
    public static readonly DependencyProperty LineColorProperty = DependencyProperty.Register(StringResources.Lookup("", 57672),
        typeof(Color),
        typeof(BaseLineVisual3D),
        new PropertyMetadata(Colors.Black, OnColorPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for StartLineCap
    /// </summary>
    public static readonly DependencyProperty StartLineCapProperty = DependencyProperty.Register(StringResources.Lookup("", 60619),
        typeof(LineCap),
        typeof(BaseLineVisual3D),
        new PropertyMetadata(LineCap.Flat, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for EndLineCap
    /// </summary>
    public static readonly DependencyProperty EndLineCapCapProperty = DependencyProperty.Register(StringResources.Lookup("", 59521),
        typeof(LineCap),
        typeof(BaseLineVisual3D),
        new PropertyMetadata(LineCap.Flat, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Asks LinesUpdater to bring the line meshes up to date on the next rendering; called after the software generated line mesh is created.
    /// </summary>
    protected void OnGeometryChanged()
    {
        Elvozo.Utilities.LinesUpdater.Instance.Refresh(doUpdateNow: false);
    }

    /// <summary>
    /// Gets a value indicating whether the lines are shown with a mesh that is generated in software.
    /// </summary>
    public bool IsSoftwareGeneratedMesh { get; internal set; }

    #region Constructors
    /// <summary>
    /// BaseLineVisual3D constructor
    /// </summary>
    public BaseLineVisual3D()
    {
    }

    /// <summary>
    /// BaseLineVisual3D constructor
    /// </summary>
    /// <param name="name">visual name</param>
    public BaseLineVisual3D(string name) : base(name)
    {
    }
    #endregion


    #region Public Properties (LineThickness, LineColor)

    /// <summary>
    /// Gets or sets a LineThickness property.
    /// </summary>
    public double LineThickness
    {
        get { return (double)GetValue(LineThicknessProperty); }
        set { SetValue(LineThicknessProperty, value); }
    }

    /// <summary>
    /// Validates a LineThicknessProperty.
    /// </summary>
    /// <param name="value">Property value to validate.</param>
    /// <returns>True if the value is valid, false otherwise.</returns>
    protected static bool ValidateLineThicknessPropertyValue(object value)
    {
        return NumberValidator.IsFinite((double)value) && (double)value >= 0;
    }

    /// <summary>
    /// Gets or sets a LineColor property.
    /// </summary>
    public Color LineColor
    {
        get { return (Color)GetValue(LineColorProperty); }
        set { SetValue(LineColorProperty, value); }
    }

    /// <summary>
    /// Called when Color is Changed.
    /// </summary>
    /// <param name="obj">The object on which the property value is changed.</param>
    /// <param name="args">The event data for the change.</param>
    protected static void OnColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var self = (BaseLineVisual3D)obj;
        self.OnLineColorPropertyChanged(args);
    }

    /// <summary>
    /// Called when Color is Changed.
    /// </summary>
    /// <param name="args">The event data for the change.</param>
    protected virtual void OnLineColorPropertyChanged(DependencyPropertyChangedEventArgs args)
    {
        var oldContent = GetContent();
        if (oldContent == null)
            return;

        var lineColor = (Color)args.NewValue;

        var oldGeometryModel = oldContent as GeometryModel3D;
        if (oldGeometryModel != null)
        {
            // we can change the material directly
            if (this.IsSoftwareGeneratedMesh)
                oldGeometryModel.Material = CreateLineMaterial(lineColor);

            if (DxViewportHelper.IsDxEngineAvailable)
            {
                // if the line color is also defined in the line info, then change it there
                var line3DInfo = DxViewportHelper.GetLineInfo(oldGeometryModel);
                if (line3DInfo != null)
                {
                    line3DInfo.LineColor = Line3DInfo.ColorToUint(lineColor);
                    UpdateContentIfNotInitializing();
                }
            }

            return;
        }

        var oldModel3DGroup = oldContent as Model3DGroup;
        if (oldModel3DGroup != null)
        {
            Material? lineMaterial;

            if (this.IsSoftwareGeneratedMesh)
                lineMaterial = CreateLineMaterial(lineColor);
            else
                lineMaterial = null;

            // Look for all GeometryModel3D and change the color
            foreach (var child in oldModel3DGroup.Children)
            {
                oldGeometryModel = child as GeometryModel3D;
                if (oldGeometryModel != null)
                {
                    if (lineMaterial != null)
                        oldGeometryModel.Material = lineMaterial;

                    if (DxViewportHelper.IsDxEngineAvailable)
                    {
                        // if the line color is also defined in the line info, then change it there
                        var line3DInfo = DxViewportHelper.GetLineInfo(oldGeometryModel);
                        if (line3DInfo != null)
                        {
                            line3DInfo.LineColor = Line3DInfo.ColorToUint(lineColor);
                            UpdateContentIfNotInitializing();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Called when Content property changes (before OnContentChanged method is called)
    /// </summary>
    /// <param name="newIsVisibleValue">new IsVisible value</param>
    protected override void OnIsVisibleChanged(bool newIsVisibleValue)
    {
        if (newIsVisibleValue)
        {
            // If the saved content has empty bounds, then savedHiddenContent is removed
            // so that it does not prevent CreateModel from being called.
            if (savedHiddenContent != null)
            {
                if (savedHiddenContent.Bounds.IsEmpty)
                    savedHiddenContent = null;
            }
        }

        base.OnIsVisibleChanged(newIsVisibleValue);
    }

    /// <summary>
    /// Called when IsVisibleChanged is called (to actually create or hide the visual3D object)
    /// or when LineThickness or LineColor has changed.
    /// </summary>
    protected override void UpdateContentIfNotInitializing()
    {
        if (isInitializing)
            return;

        // Force to create new content (otherwise base.UpdateContentIfNotInitializing() returns if savedHiddenContent is not null)
        savedHiddenContent = null;

        if (IsActuallyVisible)
            CreateModel();
    }

    /// <summary>
    /// Overwrite this method to create a new line material.
    /// </summary>
    protected virtual Material CreateLineMaterial(Color lineColor)
    {
        return Line3DFactory.CreateLineMaterial(lineColor);
    }

    /// <summary>
    /// Internal helper method for refreshing the lines material.
    /// </summary>
    internal void ApplyLineMaterial()
    {
        var content = GetContent();
        if (content == null)
            return;

        Material material = CreateLineMaterial(this.LineColor);

        var geometryModel3D = content as GeometryModel3D;
        if (geometryModel3D != null)
        {
            geometryModel3D.Material = material;
        }
        else
        {
            var model3DGroup = content as Model3DGroup;
            if (model3DGroup != null)
            {
                foreach (var child3D in model3DGroup.Children)
                {
                    geometryModel3D = child3D as GeometryModel3D;
                    if (geometryModel3D != null)
                    {
                        geometryModel3D.Material = material;
                    }
                }
            }
        }
    }
    #endregion
}
