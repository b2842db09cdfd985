using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using Elvozo.Common;
using Elvozo.ObjFile;
using Elvozo.Utilities;
using Viewport3D = System.Windows.Controls.Viewport3D;

namespace Elvozo.Visuals;

/// <summary>
/// ObjModelVisual3D is a visual that shows the 3D model that is loaded from an .obj file.
/// </summary>
[DefaultProperty("Source")]
public class ObjModelVisual3D : BaseVisual3D, IUriContext
{
    #region UsedReaderObj - property
    /// <summary>
    /// UsedReaderObj is the ReaderObj instance that is used to read the .obj file and the external files (mtllib and texture files).
    /// 
    /// When UsedReaderObj is not set, a new ReaderObj instance is created when the model is loaded.
    /// 
    /// A derived class can assign its own ReaderObj instance to the UsedReaderObj property.
    /// </summary>
    public ReaderObj? UsedReaderObj { get; protected set; }
    #endregion

    #region Other private fields
    // True after the object was initialized
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isContentValid;

    // Cached model from the URI
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Model3D? _loadedModel3D;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _createModelOnUpdate;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Rect3D _loadedModelBounds;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string? _baseUriString;

    protected Transform3DGroup modelTransformGroup;
    protected TranslateTransform3D modelTranslate;
    protected ScaleTransform3D modelScale;
    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="ObjModelVisual3D"/> class.
    /// </summary>
    public ObjModelVisual3D() : this(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ObjModelVisual3D"/> class.
    /// </summary>
    /// <param name="name">Name for the object</param>
    public ObjModelVisual3D(string? name) : base(name)
    {
        modelTranslate = new TranslateTransform3D();
        modelScale     = new ScaleTransform3D();

        modelTransformGroup = new Transform3DGroup();
        modelTransformGroup.Children.Add(modelTranslate);
        modelTransformGroup.Children.Add(modelScale);

        _isContentValid    = false;
        _createModelOnUpdate = true;
    }
    #endregion

    #region Public dependency properties

    #region Source

    /// <summary>
    /// Identifies the Source dependency property
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register("Source", typeof(Uri), typeof (ObjModelVisual3D), 
                                    new FrameworkPropertyMetadata(null, OnSourcePropertyChanged));

    /// <summary>
    /// Gets or sets the path to the .obj file.
    /// </summary>
    /// <value>The source URI.</value>
    public Uri Source
    {
        get { return (Uri)GetValue(SourceProperty); }
        set { SetValue(SourceProperty, value); }
    }

    private static void OnSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thisObject = (ObjModelVisual3D)d;
        thisObject._createModelOnUpdate = true;
        thisObject.UpdateContentIfNotInitializing();
    }
    #endregion

    #region TexturesPath

    /// <summary>
    /// Identifies the TexturesPath dependency property
    /// </summary>
    public static readonly DependencyProperty TexturesPathProperty =
    DependencyProperty.Register(
                  "TexturesPath",
                  typeof(string),
                  typeof(ObjModelVisual3D),
                  new FrameworkPropertyMetadata(null, OnTexturesPathPropertyChanged)
                  );

    /// <summary>
    /// Gets or sets the path where the textures are stored.
    /// If this is not set or if it is a relative path, then it is specified relative to the .obj model file.
    /// </summary>
    /// <value>The textures path.</value>
    public string? TexturesPath
    {
        get { return (string)GetValue(TexturesPathProperty); }
        set { SetValue(TexturesPathProperty, value); }
    }

    private static void OnTexturesPathPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thisObject = (ObjModelVisual3D)d;

        if (!thisObject.isInitializing)
            thisObject.Reload();
    }
    #endregion


    #region Position

    /// <summary>
    /// Identifies the Position dependency property
    /// </summary>
    public static readonly DependencyProperty PositionProperty =
        DependencyProperty.Register("Position", typeof(Point3D), typeof(ObjModelVisual3D), 
                                    new PropertyMetadata(new Point3D(0, 0, 0), OnPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the position (translation) of the ModelVisual3D object.
    /// </summary>
    public Point3D Position
    {
        get { return (Point3D)GetValue(PositionProperty); }
        set { SetValue(PositionProperty, value); }
    }

    private static void OnPositionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thisObject = (ObjModelVisual3D)d;
        thisObject.RefreshTransforms();
    }
    #endregion

    #region PositionType

    /// <summary>
    /// Identifies the PositionType dependency property
    /// </summary>
    public static readonly DependencyProperty PositionTypeProperty =
        DependencyProperty.Register("PositionType", typeof(VisualPositionType), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(VisualPositionType.Center, OnPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the type of the position (translation) for the ModelVisual3D object.
    /// </summary>
    public VisualPositionType PositionType
    {
        get { return (VisualPositionType)GetValue(PositionTypeProperty); }
        set { SetValue(PositionTypeProperty, value); }
    }

    /// <summary>
    /// VisualPositionType enum defines where is the position (translation) for the actual loaded 3D model.
    /// 
    /// By default the position is specified in the Position property. This provides a new position for the center of the loaded object. 
    /// 
    /// If the Y value of the Position is less then 0 then the model will be placed below the 0 level.
    /// With setting the PositionType to BottomCenter we specify that the Position specifies just the X and Z values and that Y is 0.
    /// This creates a better look when we define the size of the object for the size that it would have when
    /// it would be placed directly on the floor.
    /// </summary>
    public enum VisualPositionType
    {
        /// <summary>
        /// Center
        /// </summary>
        Center,

        /// <summary>
        /// BottomCenter
        /// </summary>
        BottomCenter
    }
    #endregion

    #region SizeX, SizeY, SizeZ

    /// <summary>
    /// Identifies the SizeX dependency property
    /// </summary>
    public static readonly DependencyProperty SizeXProperty =
        DependencyProperty.Register("SizeX", typeof(double), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(-1d, OnPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the desired size (scale) of the resulting ModelVisual3D in the X direction.
    /// 
    /// If this property is 0 or more, then the actual size is scaled to fit this value.
    /// If this property is less than 0 (-1 by default), then the actual size is kept.
    /// </summary>
    public double SizeX
    {
        get { return (double)GetValue(SizeXProperty); }
        set { SetValue(SizeXProperty, value); }
    }


    /// <summary>
    /// Identifies the SizeY dependency property
    /// </summary>
    public static readonly DependencyProperty SizeYProperty =
        DependencyProperty.Register("SizeY", typeof(double), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(-1d, OnPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the desired size (scale) of the resulting ModelVisual3D in the Y direction.
    /// 
    /// If this property is 0 or more, then the actual size is scaled to fit this value.
    /// If this property is less than 0 (-1 by default), then the actual size is kept.
    /// </summary>
    public double SizeY
    {
        get { return (double)GetValue(SizeYProperty); }
        set { SetValue(SizeYProperty, value); }
    }


    /// <summary>
    /// Identifies the SizeZ dependency property
    /// </summary>
    public static readonly DependencyProperty SizeZProperty =
        DependencyProperty.Register("SizeZ", typeof(double), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(-1d, OnPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the desired size (scale) of the resulting ModelVisual3D in the Z direction.
    /// 
    /// If this property is 0 or more, then the actual size is scaled to fit this value.
    /// If this property is less than 0 (-1 by default), then the actual size is kept.
    /// </summary>
    public double SizeZ
    {
        get { return (double)GetValue(SizeZProperty); }
        set { SetValue(SizeZProperty, value); }
    }
    #endregion


    #region PreserveScaleAspectRatio

    /// <summary>
    /// Identifies the PreserveScaleAspectRatio dependency property
    /// </summary>
    public static readonly DependencyProperty PreserveScaleAspectRatioProperty =
        DependencyProperty.Register("PreserveScaleAspectRatio", typeof(bool), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(true, OnPositionPropertyChanged));

    /// <summary>
    /// Gets or sets the value that specifies if the SizeX, SizeY and SizeZ values should be used as a maximum values or as actual values.
    /// </summary>
    public bool PreserveScaleAspectRatio
    {
        get { return (bool)GetValue(PreserveScaleAspectRatioProperty); }
        set { SetValue(PreserveScaleAspectRatioProperty, value); }
    }
    #endregion


    #region DefaultMaterial

    /// <summary>
    /// Identifies the DefaultMaterial dependency property
    /// </summary>
    public static readonly DependencyProperty DefaultMaterialProperty =
        DependencyProperty.Register("DefaultMaterial", typeof(Material), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(new DiffuseMaterial(Brushes.Silver), OnDefaultMaterialPropertyChanged));

    /// <summary>
    /// Gets or sets the material that is used when a new object is created. It is only used when object does not specify a material.
    /// The DefaultMaterial is also used as a DiffuseMaterial value in any emmisive or specular materials that do not specify a diffuse material
    /// </summary>
    [TypeConverter(typeof(Elvozo.Common.MaterialTypeConverter))]
    public Material DefaultMaterial
    {
        get { return (Material)GetValue(DefaultMaterialProperty); }
        set { SetValue(DefaultMaterialProperty, value); }
    }

    private static void OnDefaultMaterialPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thisObject = (ObjModelVisual3D)d;

        // When the model is already loaded, replace the old front material with the new one
        if (thisObject._loadedModel3D != null)
        {
            var oldMaterial = (Material?)e.OldValue;
            var newMaterial = (Material?)e.NewValue;

           
            ModelUtils.ReplaceMaterial(thisObject._loadedModel3D, oldMaterial, newMaterial, isBackMaterial: false);
        }
    }
    #endregion

    #region DefaultBackMaterial

    /// <summary>
    /// Identifies the DefaultBackMaterial dependency property
    /// </summary>
    public static readonly DependencyProperty DefaultBackMaterialProperty =
        DependencyProperty.Register("DefaultBackMaterial", typeof(Material), typeof(ObjModelVisual3D),
                                    new PropertyMetadata(null, OnDefaultBackMaterialPropertyChanged));

    /// <summary>
    /// Gets or sets the material that is used as a material for the back side of the polygon
    /// </summary>
    [TypeConverter(typeof(Elvozo.Common.MaterialTypeConverter))]
    public Material DefaultBackMaterial
    {
        get { return (Material)GetValue(DefaultBackMaterialProperty); }
        set { SetValue(DefaultBackMaterialProperty, value); }
    }

    private static void OnDefaultBackMaterialPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var thisObject = (ObjModelVisual3D)d;

        // When the model is already loaded, replace the old back material with the new one
        if (thisObject._loadedModel3D != null)
        {
            var oldMaterial = (Material?)e.OldValue;
            var newMaterial = (Material?)e.NewValue;

            
            ModelUtils.ReplaceMaterial(thisObject._loadedModel3D, oldMaterial, newMaterial, isBackMaterial: true);
        }
    }
    #endregion

    #endregion

    #region IUriContext Members
    /// <summary>
    /// Gets or sets the <see cref="T:Uri"></see> for this object. 
    /// </summary>
    Uri IUriContext.BaseUri
    {
        get { return (Uri)GetValue(BaseUriHelper.BaseUriProperty); }
        set { SetValue(BaseUriHelper.BaseUriProperty, value); }
    }
    #endregion

    /// <summary>
    /// Reload the .obj file.
    /// </summary>
    public void Reload()
    {
        if (this.Source != null)
        {
            LoadModelInner(forceReload: true);
            CreateModel();
        }
        else
        {
            SetModel(null);
        }
    }

    /// <summary>
    /// CreateModel method creates the actaul WPF Model3D
    /// </summary>
    protected override void CreateModel()
    {
        if (this.Source != null)
        {
            LoadModelInner(forceReload: false);
            SetModelTransforms();
        }
        else
        {
            SetModel(null);
        }
    }

    private void SetModelTransforms()
    {
        if (!_isContentValid)
            return;

        if (_loadedModel3D != null)
        {
            _loadedModelBounds = _loadedModel3D.Bounds;
            
            RefreshTransforms();

            // Put the loaded model into a new Model3DGroup that holds the model transformations
            var newModel3DGroup = new Model3DGroup();
            newModel3DGroup.Children.Add(_loadedModel3D);
            newModel3DGroup.Transform = modelTransformGroup;

            SetModel(newModel3DGroup);
        }
        else
        {
            SetModel(null);
        }
    }


    /// <summary>
    /// LoadModelInner creates WPF 3D ModelVisual3D from the linked .obj file.
    /// </summary>
    /// <param name="forceReload">if set to true forces the reload</param>
    private void LoadModelInner(bool forceReload)
    {
        if (_createModelOnUpdate || forceReload) // load
        {
            if (UsedReaderObj == null)
                UsedReaderObj = new ReaderObj();

            Stream? fileStream = FileOpener.OpenStream(Source, this, false, out _baseUriString);
            if (fileStream != null)
            {
                using (fileStream)
                {
                    UsedReaderObj.ResolveResourceFunc = ResolveResource; // Get external files - .mtl and texture files (from TexturesPath when it is set, otherwise relative to the .obj file)

                    ObjFileData objFileData = UsedReaderObj.ReadStream(fileStream);

                    var wpfModelConverter = new ObjFileToWpfModel3DConverter();
                    wpfModelConverter.ResolveResourceFunc = ResolveResource; // Get texture files - possibly from another directory (specified with TexturesPath)

                    wpfModelConverter.DefaultMaterial     = this.DefaultMaterial;
                    wpfModelConverter.DefaultBackMaterial = this.DefaultBackMaterial;
                    wpfModelConverter.ParentModelVisual3D = this;

                    _loadedModel3D = wpfModelConverter.Convert(objFileData);

                    UsedReaderObj.NamedObjects = wpfModelConverter.NamedObjects; // Make the named objects available via UsedReaderObj
                }
            }
            else
            {
                _loadedModel3D = null;
            }
        }

        _isContentValid    = true;
        _createModelOnUpdate = false;
    }

    private Stream? ResolveResource(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return null;

        string? path = null;

        if (!string.IsNullOrEmpty(TexturesPath))
        {
            path = Path.Combine(TexturesPath, fileName);
        }
        else if (!string.IsNullOrEmpty(_baseUriString))
        {
            path = Path.Combine(_baseUriString, fileName);
        }
        else
        {
            path = fileName;
        }

        if (path == null)
            return null;

        string? innerBaseUriString;
        return FileOpener.OpenStream(new Uri(path, UriKind.RelativeOrAbsolute), this, false, out innerBaseUriString);
    }

    private void RefreshTransforms()
    {
        if (!_isContentValid)
            return;

        SetModelTranslate();
        SetModelScale();
    }

    protected virtual void SetModelTranslate()
    {
        // Calculate the new offset
        double offsetX, offsetY, offsetZ;

        Point3D centerPoint = GetCenterPoint(_loadedModelBounds);
        offsetX = Position.X - centerPoint.X;
        offsetZ = Position.Z - centerPoint.Z;

        if (this.PositionType == VisualPositionType.BottomCenter)
            offsetY = Position.Y - _loadedModelBounds.Y;
        else
            offsetY = Position.Y - centerPoint.Y;

        if (modelTranslate.OffsetX != offsetX)
            modelTranslate.OffsetX = offsetX;

        if (modelTranslate.OffsetY != offsetY)
            modelTranslate.OffsetY = offsetY;

        if (modelTranslate.OffsetZ != offsetZ)
            modelTranslate.OffsetZ = offsetZ;
    }

    /// <summary>
    /// SetModel is called whet a new Model3D object is loaded from the .obj file and can be set the actual Content
    /// </summary>
    /// <param name="model"></param>
    protected void SetModel(Model3D? model)
    {
        if (model != null)
        {
            Content = model;
        }
        else
        {
            Content = new GeometryModel3D();
        }
    }

    protected virtual void SetModelScale()
    {
        if (_loadedModelBounds.IsEmpty)
            return; // No model loaded (probably empty .obj file)

        double scaleX;
        double scaleY;
        double scaleZ;


        bool isScaleXSpecified = SizeX >= 0;
        bool isScaleYSpecified = SizeY >= 0;
        bool isScaleZSpecified = SizeZ >= 0;

        if (!isScaleXSpecified && !isScaleYSpecified && !isScaleZSpecified)
        {
            if (modelScale.ScaleX != 1)
                modelScale.ScaleX = 1;

            if (modelScale.ScaleY != 1)
                modelScale.ScaleY = 1;

            if (modelScale.ScaleZ != 1)
                modelScale.ScaleZ = 1;
        }
        else
        {
            double minScale = double.MaxValue;

            if (isScaleXSpecified)
            {
                scaleX = SizeX / _loadedModelBounds.SizeX;
                minScale = Math.Min(minScale, scaleX);
            }
            else
            {
                scaleX = -1;
            }
            
            if (isScaleYSpecified)
            {
                scaleY = SizeY / _loadedModelBounds.SizeY;
                minScale = Math.Min(minScale, scaleY);
            }
            else
            {
                scaleY = -1;
            }
            
            if (isScaleZSpecified)
            {
                scaleZ = SizeZ / _loadedModelBounds.SizeZ;
                minScale = Math.Min(minScale, scaleZ);
            }
            else
            {
                scaleZ = -1;
            }

            if (PreserveScaleAspectRatio)
            {
                scaleX = minScale;
                scaleY = minScale;
                scaleZ = minScale;
            }
            else
            {
                if (!isScaleXSpecified)
                    scaleX = 1;

                if (!isScaleYSpecified)
                    scaleY = 1;

                if (!isScaleZSpecified)
                    scaleZ = 1;
            }

            if (modelScale.ScaleX != scaleX)
                modelScale.ScaleX = scaleX;

            if (modelScale.ScaleY != scaleY)
                modelScale.ScaleY = scaleY;

            if (modelScale.ScaleZ != scaleZ)
                modelScale.ScaleZ = scaleZ;



            if (modelScale.CenterX != Position.X)
                modelScale.CenterX = Position.X;

            if (modelScale.CenterY != Position.Y)
                modelScale.CenterY = Position.Y;

            if (modelScale.CenterZ != Position.Z)
                modelScale.CenterZ = Position.Z;
        }
    }

    private Point3D GetCenterPoint(Rect3D objectBounds)
    {
        return new Point3D()
           {
               X = objectBounds.X + objectBounds.SizeX / 2,
               Y = objectBounds.Y + objectBounds.SizeY / 2,
               Z = objectBounds.Z + objectBounds.SizeZ / 2
           };
    }
}
