using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;
using System.Linq;
using Vector = System.Windows.Vector;
using Point = System.Windows.Point;
using Elvozo.Utilities;

namespace Elvozo.Visuals;

/// <summary>
/// BaseTextVisual3D defines TextVisual3D and TrueTypeTextVisual3D base class.
/// </summary>
public abstract class BaseTextVisual3D : BaseVisual3D
{
    #region Dependency Properties
    /// <summary>
    /// Defines the DependencyProperty for TextDirection.
    /// </summary>
    public static readonly DependencyProperty TextDirectionProperty = DependencyProperty.Register(StringResources.Lookup("", 63678),
        typeof(Vector3D),
        typeof(BaseTextVisual3D),
        new PropertyMetadata(Elvozo.Common.Constants.XAxis, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for UpDirection.
    /// </summary>
    public static readonly DependencyProperty UpDirectionProperty = DependencyProperty.Register(StringResources.Lookup("", 60307),
        typeof(Vector3D),
        typeof(BaseTextVisual3D),
        new PropertyMetadata(Elvozo.Common.Constants.UpVector, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for Text.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(StringResources.Lookup("", 61786),
        typeof(string),
        typeof(BaseTextVisual3D),
        new PropertyMetadata("", BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for FontSize.
    /// </summary>
    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(StringResources.Lookup("", 58296),
        typeof(double),
        typeof(BaseTextVisual3D),
        new PropertyMetadata(10.0, BaseVisual3D.OnPropertyChanged));

    /// <summary>
    /// Defines the DependencyProperty for LineThickness.
    /// </summary>
    public static readonly DependencyProperty LineThicknessProperty = DependencyProperty.Register(StringResources.Lookup("", 58266),
        typeof(double),
        typeof(BaseTextVisual3D),
        new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged),
        BaseVisual3D.ValidatePositiveDoublePropertyValue);

    /// <summary>
    /// Defines the DependencyProperty for TextColor.
    /// </summary>
    public static readonly DependencyProperty TextColorProperty = DependencyProperty.Register(StringResources.Lookup("", 60169),
        typeof(Color),
        typeof(BaseTextVisual3D),
        new PropertyMetadata(Colors.Black, OnColorPropertyChanged));

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets or sets the text direction.
    /// <para>
    /// Setting TextDirection to Constants.XAxis means that the text will be on the XY plane and the Up direction will be Vector3D(0, 1, 0).
    /// </para>
    /// </summary>
    public Vector3D TextDirection
    {
        get { return (Vector3D)GetValue(TextDirectionProperty); }
        set { SetValue(TextDirectionProperty, value); }
    }

    /// <summary>
    /// Gets or sets the vertical direction (up direction) of the text.
    /// </summary>
    public Vector3D UpDirection
    {
        get { return (Vector3D)GetValue(UpDirectionProperty); }
        set { SetValue(UpDirectionProperty, value); }
    }


    /// <summary>
    /// Gets or sets the text.
    /// </summary>
    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    /// <summary>
    /// Gets or sets the font size.
    /// </summary>
    public double FontSize
    {
        get { return (double)GetValue(FontSizeProperty); }
        set { SetValue(FontSizeProperty, value); }
    }

    /// <summary>
    /// Gets or sets the size of the text by defining the line thickness (used for model visual).
    /// </summary>
    public double LineThickness
    {
        get { return (double)GetValue(LineThicknessProperty); }
        set { SetValue(LineThicknessProperty, value); }
    }

    /// <summary>
    /// Gets or sets the color of the text.
    /// </summary>
    public Color TextColor
    {
        get { return (Color)GetValue(TextColorProperty); }
        set { SetValue(TextColorProperty, value); }
    }

    /// <summary>
    /// Called when Color is Changed.
    /// </summary>
    /// <param name="obj">The object on which the property value is changed.</param>
    /// <param name="args">The event data for the change.</param>
    protected static void OnColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var self = (BaseTextVisual3D)obj;

        var textColor = (Color)args.NewValue;

        var content = self.GetContent();
        var model3DGroup = content as Model3DGroup;
        var geometryModel3D = content as GeometryModel3D;

        var material3D = Line3DFactory.CreateLineMaterial(textColor);

        if (model3DGroup is not null)
        {
            // UI object is created out of multiple Line3D objects in a Model3DGroup
            // Try to change the color via GeometryModel3D.Material and also DXLineInfo if exists
            bool isFirst = true;
            foreach (var child in model3DGroup.Children)
            {
                geometryModel3D = child as GeometryModel3D;

                self.RefreshGeometryInfo(geometryModel3D, material3D, textColor, isFirst);

                isFirst = false;
            }
        }
        else if (geometryModel3D != null)
        {
            self.RefreshGeometryInfo(geometryModel3D, material3D, textColor, true);
        }
    }

    private void RefreshGeometryInfo(GeometryModel3D? geometryModel3D, Material material3D, Color textColor, bool changeDXLineInfoColor)
    {
        if (geometryModel3D == null)
            return;

        geometryModel3D.Material = material3D;

        if (changeDXLineInfoColor)
        {
            if (DxViewportHelper.IsDxEngineAvailable)
            {
                var line3DInfo = DxViewportHelper.GetLineInfo(geometryModel3D);

                if (line3DInfo != null)
                {
                    line3DInfo.LineColor = Line3DInfo.ColorToUint(textColor);
                    UpdateContentIfNotInitializing();
                }
            }
        }
    }
    #endregion



    #region Constructors
    /// <summary>
    /// BaseTextVisual3D constructor
    /// </summary>
    public BaseTextVisual3D()
    {
    }

    /// <summary>
    /// BaseTextVisual3D constructor that sets the Visual3D.
    /// </summary>
    /// <param name="name">visual name</param>
    public BaseTextVisual3D(string name) : base(name)
    {
    }
    #endregion


    #region Public Methods

    /// <summary>
    /// Orients the TextDirection and UpDirection according to the cameras current TextDirection and UpDirection.
    /// </summary>
    /// <param name="camera">Camera</param>
    public void AlignWithCamera(BaseCamera camera)
    {
        Vector3D cameraPlaneNormal, cameraWidthDirection, cameraHeightDirection;
        camera.GetCameraPlaneOrientation(out cameraPlaneNormal, out cameraWidthDirection, out cameraHeightDirection);

        BeginInit();

        TextDirection = cameraWidthDirection;
        UpDirection = cameraHeightDirection;

        EndInit();
    }

    /// <summary>
    /// Orients the TextDirection and UpDirection according to the cameras current TextDirection and UpDirection.
    /// </summary>
    /// <param name="wpfCamera">WPF ProjectionCamera</param>
    public void AlignWithCamera(ProjectionCamera wpfCamera)
    {
        Vector3D cameraPlaneNormal, cameraWidthDirection, cameraHeightDirection;
        BaseCamera.GetCameraPlaneOrientation(wpfCamera, out cameraPlaneNormal, out cameraWidthDirection, out cameraHeightDirection);

        BeginInit();

        TextDirection = cameraWidthDirection;
        UpDirection = cameraHeightDirection;

        EndInit();
    }

    #endregion
}
