using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Elvozo.Cameras;
using Elvozo.Common;
using Elvozo.Meshes;
using Elvozo.Utilities;

namespace Elvozo.Visuals;

public class TextBlockVisual3D : BaseVisual3D, IDisposable
{
    protected TextBlock? textBlock;
    protected Border? textBorder;
    protected VisualBrush? textVisualBrush, backTextVisualBrush;
    protected Material? frontMaterial, backMaterial;

    protected GeometryModel3D? textGeometryModel3D;

    private bool _isDisposed;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isAutoResizeUsed;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Size _currentSize;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isMaterialCreated;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private RenderTargetBitmap? textBitmap;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private RenderTargetBitmap? textBackBitmap;

    private ImageBrush? imageBrush;
    private ImageBrush? backImageBrush;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Rectangle? textRectangle;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isInsideDxViewport;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isRenderBitmapSizeUpdated;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private MatrixTransform3D? _matrixTransform3D;

    /// <summary>
    /// Indicates if Dispose method was already called. If true all public methods do nothing.
    /// </summary>
    public bool IsDisposed
    {
        get { return _isDisposed; }
        private set { _isDisposed = value; }
    }


    /// <summary>
    /// Front Material created from the current TextBlock or Text (generated with TextBlock rendered in RenderTargetBitmap)
    /// Only for the front text.
    /// </summary>
    /// <remarks>
    /// Use the RenderBitmapSize to set the size of the image that is used for this material.
    /// </remarks>
    public Material? Material
    {
        get { return frontMaterial; }
    }

    /// <summary>
    /// Back Material created from the current TextBlock or Text (generated with TextBlock rendered in RenderTargetBitmap)
    /// Only for the back text. It is the same as Material when the back text is not flipped and null when IsTwoSidedText is false.
    /// </summary>
    /// <remarks>
    /// Use the RenderBitmapSize to set the size of the image that is used for this material.
    /// </remarks>
    public Material? BackMaterial
    {
        get { return backMaterial; }
    }

    public static Size DefaultDXEngineRenderBitmapSize = new Size(512, 256);

    /// <summary>
    /// Gets or sets the Text that will be displayed
    /// </summary>
    public string? Text
    {
        get { return (string?)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public static readonly DependencyProperty TextProperty = TextBlock.TextProperty.AddOwner(typeof(TextBlockVisual3D), new PropertyMetadata("", OnTextBlockPropertyChanged));

    public double FontSize
    {
        get { return (double)GetValue(FontSizeProperty); }
        set { SetValue(FontSizeProperty, value); }
    }

    public static readonly DependencyProperty FontSizeProperty = TextBlock.FontSizeProperty.AddOwner(typeof(TextBlockVisual3D), new FrameworkPropertyMetadata(SystemFonts.MessageFontSize, OnTextBlockPropertyChanged));

    public FontWeight FontWeight
    {
        get { return (FontWeight)GetValue(FontWeightProperty); }
        set { SetValue(FontWeightProperty, value); }
    }

    public static readonly DependencyProperty FontWeightProperty = TextBlock.FontWeightProperty.AddOwner(typeof(TextBlockVisual3D), new FrameworkPropertyMetadata(SystemFonts.MessageFontWeight, OnTextBlockPropertyChanged));

    public FontFamily FontFamily
    {
        get { return (FontFamily)GetValue(FontFamilyProperty); }
        set { SetValue(FontFamilyProperty, value); }
    }

    public static readonly DependencyProperty FontFamilyProperty = TextBlock.FontFamilyProperty.AddOwner(typeof(TextBlockVisual3D), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, OnTextBlockPropertyChanged));

    public Brush Foreground
    {
        get { return (Brush)GetValue(ForegroundProperty); }
        set { SetValue(ForegroundProperty, value); }
    }

    public static readonly DependencyProperty ForegroundProperty = TextBlock.ForegroundProperty.AddOwner(typeof(TextBlockVisual3D), new FrameworkPropertyMetadata(Brushes.Black, OnTextBlockPropertyChanged));

    public TextTrimming TextTrimming
    {
        get { return (TextTrimming)GetValue(TextTrimmingProperty); }
        set { SetValue(TextTrimmingProperty, value); }
    }

    public static readonly DependencyProperty TextTrimmingProperty = TextBlock.TextTrimmingProperty.AddOwner(typeof(TextBlockVisual3D), new PropertyMetadata(TextTrimming.None, OnTextBlockPropertyChanged));

    public TextWrapping TextWrapping
    {
        get { return (TextWrapping)GetValue(TextWrappingProperty); }
        set { SetValue(TextWrappingProperty, value); }
    }

    public static readonly DependencyProperty TextWrappingProperty = TextBlock.TextWrappingProperty.AddOwner(typeof(TextBlockVisual3D), new PropertyMetadata(TextWrapping.NoWrap, OnTextBlockPropertyChanged));

    public Size BorderSize
    {
        get { return (Size)GetValue(BorderSizeProperty); }
        set { SetValue(BorderSizeProperty, value); }
    }

    public static readonly DependencyProperty BorderSizeProperty = DependencyProperty.Register("BorderSize", typeof(Size), typeof(TextBlockVisual3D), new PropertyMetadata(Size.Empty, OnBorderPropertyChanged));

    public Thickness TextPadding
    {
        get { return (Thickness)GetValue(TextPaddingProperty); }
        set { SetValue(TextPaddingProperty, value); }
    }

    public static readonly DependencyProperty TextPaddingProperty = DependencyProperty.Register("TextPadding", typeof(Thickness), typeof(TextBlockVisual3D), new PropertyMetadata(new Thickness(), OnBorderPropertyChanged));

    public HorizontalAlignment TextHorizontalAlignment
    {
        get { return (HorizontalAlignment)GetValue(TextHorizontalAlignmentProperty); }
        set { SetValue(TextHorizontalAlignmentProperty, value); }
    }

    public static readonly DependencyProperty TextHorizontalAlignmentProperty = DependencyProperty.Register("TextHorizontalAlignment", typeof(HorizontalAlignment), typeof(TextBlockVisual3D), new PropertyMetadata(HorizontalAlignment.Left, OnTextBlockPropertyChanged));

    public TextAlignment TextAlignment
    {
        get { return (TextAlignment)GetValue(TextAlignmentProperty); }
        set { SetValue(TextAlignmentProperty, value); }
    }

    public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TextBlockVisual3D), new PropertyMetadata(TextAlignment.Left, OnTextBlockPropertyChanged));

    public VerticalAlignment TextVerticalAlignment
    {
        get { return (VerticalAlignment)GetValue(TextVerticalAlignmentProperty); }
        set { SetValue(TextVerticalAlignmentProperty, value); }
    }

    public static readonly DependencyProperty TextVerticalAlignmentProperty = DependencyProperty.Register("TextVerticalAlignment", typeof(VerticalAlignment), typeof(TextBlockVisual3D), new PropertyMetadata(VerticalAlignment.Center, OnTextBlockPropertyChanged));

    public Thickness BorderThickness
    {
        get { return (Thickness)GetValue(BorderThicknessProperty); }
        set { SetValue(BorderThicknessProperty, value); }
    }

    public static readonly DependencyProperty BorderThicknessProperty = Border.BorderThicknessProperty.AddOwner(typeof(TextBlockVisual3D), new PropertyMetadata(new Thickness(),  OnBorderPropertyChanged));

    public Brush? BorderBrush
    {
        get { return (Brush?)GetValue(BorderBrushProperty); }
        set { SetValue(BorderBrushProperty, value); }
    }

    public static readonly DependencyProperty BorderBrushProperty = Border.BorderBrushProperty.AddOwner(typeof(TextBlockVisual3D),new FrameworkPropertyMetadata((Brush?)null, OnBorderPropertyChanged));

    public Brush? Background
    {
        get { return (Brush?)GetValue(BackgroundProperty); }
        set { SetValue(BackgroundProperty, value); }
    }

    public static readonly DependencyProperty BackgroundProperty = Border.BackgroundProperty.AddOwner(typeof(TextBlockVisual3D),new FrameworkPropertyMetadata((Brush?)null, OnBorderPropertyChanged));

    /// <summary>
    /// Position of 0,0,0 point on the text
    /// </summary>
    /// <remarks>
    /// Use PositionType to specify whether the position is given for corners or center of the text
    /// </remarks>
    public Point3D Position
    {
        get { return (Point3D)GetValue(PositionProperty); }
        set { SetValue(PositionProperty, value); }
    }

    /// <summary>
    /// Position of 0,0,0 point on the text (TopLeft or Center etc.)
    /// </summary>
    /// <remarks>
    /// Use PositionType to specify whether the position is given for corners or center of the text
    /// </remarks>
    public PositionTypes PositionType
    {
        get { return (PositionTypes)GetValue(PositionTypeProperty); }
        set { SetValue(PositionTypeProperty, value); }
    }

    public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(Point3D), typeof(TextBlockVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPlaneMeshPropertyChanged));
    public static readonly DependencyProperty PositionTypeProperty = DependencyProperty.Register("PositionType", typeof(PositionTypes), typeof(TextBlockVisual3D), new PropertyMetadata(PositionTypes.TopLeft, OnPlaneMeshPropertyChanged));

    /// <summary>
    /// Text size is measured in user coordinates and is used independently of TextDirection and UpDirection.
    /// Specifying a size with NaN width or height will cause the plane to become auto-sized. The the size is empty than the text block is auto-sized.
    /// </summary>
    public Size Size
    {
        get { return (Size)GetValue(SizeProperty); }
        set { SetValue(SizeProperty, value); }
    }

    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Size), typeof(TextBlockVisual3D), new PropertyMetadata(Size.Empty, OnPlaneMeshPropertyChanged));

    /// <summary>
    /// TextDirection defines the direction that the date text plane 0,0 will be directed to.
    /// TextDirection defines the X direction of the plane that represents the date text direction
    /// </summary>
    public Vector3D TextDirection
    {
        get { return (Vector3D)GetValue(TextDirectionProperty); }
        set { SetValue(TextDirectionProperty, value); }
    }

    /// <summary>
    /// UpDirection defines the Y direction of the plane that represents the date text
    /// </summary>
    public Vector3D UpDirection
    {
        get { return (Vector3D)GetValue(UpDirectionProperty); }
        set { SetValue(UpDirectionProperty, value); }
    }

    public static readonly DependencyProperty TextDirectionProperty = DependencyProperty.Register("TextDirection", typeof(Vector3D), typeof(TextBlockVisual3D), new PropertyMetadata(Constants.XAxis, OnPlaneMeshPropertyChanged));
    public static readonly DependencyProperty UpDirectionProperty = DependencyProperty.Register("UpDirection", typeof(Vector3D), typeof(TextBlockVisual3D), new PropertyMetadata(Constants.UpVector, OnPlaneMeshPropertyChanged));
    public static readonly DependencyProperty IsTwoSidedTextProperty = DependencyProperty.Register("IsTwoSidedText", typeof(bool), typeof(TextBlockVisual3D), new PropertyMetadata(true, OnIsTwoSidedTextPropertyChanged));

    /// <summary>
    /// Gets or sets whether the Text is showed from both side. Default is true
    /// When false, the text will be shown only from the front side.
    /// </summary>
    public bool IsTwoSidedText
    {
        get { return (bool)GetValue(IsTwoSidedTextProperty); }
        set { SetValue(IsTwoSidedTextProperty, value); }
    }

    private static void OnIsTwoSidedTextPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var textBlockVisual3D = (TextBlockVisual3D)obj;

        if (textBlockVisual3D.isInitializing)
            return;

        var newIsTwoSidedText = (bool)args.NewValue;

        textBlockVisual3D.UpdateBackTextVisualBrush(newIsTwoSidedText, textBlockVisual3D.IsBackSidedTextFlipped);
    }

    /// <summary>
    /// Gets or sets whether the Text that is shown from the backside is flipped.
    /// </summary>
    public bool IsBackSidedTextFlipped
    {
        get { return (bool)GetValue(IsBackSidedTextFlippedProperty); }
        set { SetValue(IsBackSidedTextFlippedProperty, value); }
    }

    public static readonly DependencyProperty IsBackSidedTextFlippedProperty = DependencyProperty.Register("IsBackSidedTextFlipped", typeof(bool), typeof(TextBlockVisual3D), new PropertyMetadata(false, OnIsBackSidedTextFlippedPropertyChanged));

    private static void OnIsBackSidedTextFlippedPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var textBlockVisual3D = (TextBlockVisual3D)obj;

        if (textBlockVisual3D.isInitializing)
            return;

        var newIsBackSidedTextFlipped = (bool)args.NewValue;

        textBlockVisual3D.UpdateBackTextVisualBrush(textBlockVisual3D.IsTwoSidedText, newIsBackSidedTextFlipped);
    }

    /// <summary>
    /// Gets or sets the size of the bitmap that is rendered from the TextBlock and is than used with DiffuseMaterial that is used to show the text.
    /// If the size is empty or its width or height is zero or NaN, then no bitmap is rendered and the VisualBrush with the TextBlock is used for the material.
    /// When this visual is added to a Viewport3D that is rendered with DXEngine and the size is empty, then it is set to DefaultDXEngineRenderBitmapSize.
    /// </summary>
    /// <remarks>
    /// Higher dimensions produce better picture but it also consume ore memory and processor time for creating and updating the image.
    /// If the image is too large, it can produce WriteableBitmap Access Violation errors.
    /// </remarks>
    public Size RenderBitmapSize
    {
        get { return (Size)GetValue(RenderBitmapSizeProperty); }
        set { SetValue(RenderBitmapSizeProperty, value); }
    }
    
    public static readonly DependencyProperty RenderBitmapSizeProperty = DependencyProperty.Register("RenderBitmapSize", typeof(Size), typeof(TextBlockVisual3D), new PropertyMetadata(Size.Empty, OnRenderBitmapSizePropertyChanged));

    protected static void OnRenderBitmapSizePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var textBlockVisual3D = (TextBlockVisual3D)obj;

        if (textBlockVisual3D.isInitializing)
            return;

        textBlockVisual3D.UpdateDisplayingBitmap();
    }

    /// <summary>
    /// Returns the InlineCollection of the TextBlock that is used for displaying Text.
    /// </summary>
    /// <remarks>
    /// When the content of the TextBlock is changed, call the Refresh() method.
    /// </remarks>
    public InlineCollection? Inlines
    {
        get
        {
            if (textBlock == null)
                return null;

            return textBlock.Inlines;
        }
    }

    /// <summary>
    /// When true, the shared PlaneMesh3D.StandardPlaneMeshGeometry3D geometry is used and a MatrixTransform3D positions, sizes and orients the text plane.
    /// When false, a new plane mesh is created each time the UpdatePlaneMesh method is called.
    /// Default value is true.
    /// </summary>
    public bool UseMatrixTransform3D
    {
        get { return _useMatrixTransform3D; }
        set
        {
            if (_useMatrixTransform3D == value)
                return;

            if (!value)
            {
                // Restore original mesh
                if (textGeometryModel3D != null)
                    textGeometryModel3D.Transform = null;

                _matrixTransform3D = null;
            }

            _useMatrixTransform3D = value;

            UpdatePlaneMesh();
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _useMatrixTransform3D = true;

    public TextBlockVisual3D()
        : this(null)
    {
    }

    public TextBlockVisual3D(string? name) : base(name)
    {
        textBlock = new TextBlock();
        textBorder = new Border();
        textBorder.Child = textBlock;

        textVisualBrush = new VisualBrush() { Visual = textBorder };

        frontMaterial = new DiffuseMaterial(textVisualBrush);
        backMaterial = frontMaterial;

        textGeometryModel3D = new GeometryModel3D();
        textGeometryModel3D.Material = frontMaterial;
        textGeometryModel3D.BackMaterial = backMaterial;

        Content = textGeometryModel3D;

        IsDisposed = false;
    }


    /// <summary>
    /// The AlignWithCamera is a helper method that sets the TextDirection and UpDirection so
    /// that the text plane is aligned together with the camera.
    /// </summary>
    /// <param name="camera"></param>
    /// <remarks>
    /// After this method is called, directions of the text plane are no longer updated automatically - we need to align text with camera again to update TextDirection and UpDirection.
    /// </remarks>
    public void AlignWithCamera(BaseCamera camera)
    {
        camera.GetCameraPlaneOrientation(out _, out Vector3D textDirection, out Vector3D upDirection);

        TextDirection = textDirection;
        UpDirection = upDirection;
    }

    /// <summary>
    /// The AlignWithCamera is a helper method that sets the TextDirection and UpDirection so
    /// that the text plane is aligned together with the camera.
    /// </summary>
    /// <param name="wpfCamera"></param>
    /// <remarks>
    /// After this method is called, directions of the text plane are no longer updated automatically - we need to align text with camera again to update TextDirection and UpDirection.
    /// </remarks>
    public void AlignWithCamera(ProjectionCamera wpfCamera)
    {
        BaseCamera.GetCameraPlaneOrientation(wpfCamera, out _, out Vector3D textDirection, out Vector3D upDirection);

        TextDirection = textDirection;
        UpDirection = upDirection;
    }

    /// <summary>
    /// Explicitly refresh the Model3D of this object by recalculating text and plane positions.
    /// </summary>
    public void Refresh()
    {
        CreateModel();
    }


    /// <summary>
    /// This method is called when some properties of the text block are changed.
    /// </summary>
    protected virtual void UpdateTextBlock()
    {
        if (isInitializing)
            return;

        if (textBlock == null)
            return;

        // When textBlock.Inlines has more then 1 inline or one inline with Bold, Italic, etc. styles, then we cannot set the Text directly
        if (textBlock.Inlines.Count <= 1)
            textBlock.Text = Text;

        textBlock.FontSize = FontSize;
        textBlock.FontWeight = FontWeight;
        textBlock.FontFamily = FontFamily;
        textBlock.Foreground = Foreground;
        textBlock.TextTrimming = TextTrimming;
        textBlock.TextWrapping = TextWrapping;
        textBlock.HorizontalAlignment = TextHorizontalAlignment;
        textBlock.VerticalAlignment = TextVerticalAlignment;
        textBlock.TextAlignment = TextAlignment;
    }

    /// <summary>
    /// This method is called when the properties of the TextBlockVisual3D object that are used to create a border around the text are changed.
    /// </summary>
    protected virtual void UpdateBorder()
    {
        if (isInitializing)
            return;

        if (textBorder == null)
            return;

        // Update BorderSize and return resized size of the textBorder
        UpdateBorderSize(updateBorder: true);

        var borderBrush = BorderBrush;
        var borderThickness = BorderThickness;
        var borderBackground = Background;

        if (borderBrush == null)
            borderThickness = new Thickness(0, 0, 0, 0);
            
        // When BorderSize is specified and there is not Background or border, then we must set color to transparent!
        // Otherwise the RenderTargetBitmap that renders textBorder will not size to the set size if Background is not specified.
        if (!IsNaNZeroOrEmpty(BorderSize))
        {
            if (borderBackground == null)
            {
                if (borderBrush == null || !IsAnyBorderThickness(borderThickness))
                    borderBackground = Brushes.Transparent;
            }
        }

        textBorder.Padding = TextPadding;
        textBorder.BorderBrush = borderBrush;
        textBorder.BorderThickness = borderThickness;
        textBorder.Background = borderBackground;
    }

    /// <summary>
    /// This method is called when some properties of the text are changed (position, width, ..)
    /// </summary>
    protected virtual void UpdatePlaneMesh()
    {
        if (isInitializing)
            return;

        // We can only update the size of the geometry when it belongs to the called visual3d
        var visual3DWithGeometry = (IsVisible ? textGeometryModel3D : savedHiddenContent as GeometryModel3D);
        if (visual3DWithGeometry == null)
            return;

        // When TextDirection or UpDirection were changed and size was empty, update Size (to auto-size box)
        UpdateSize(updateMesh: false);

        Vector3D upDirection = UpDirection;
        upDirection.Normalize();

        Vector3D textDirection = TextDirection;
        textDirection.Normalize();

        PositionTypes positionType = PositionType;

        // Calculate the normal of the plane
        var normal = Vector3D.CrossProduct(textDirection, upDirection);

        Point3D planePosition;
        if (positionType == PositionTypes.Center)
            planePosition = Position;
        else
            planePosition = CameraMatrices.ApplyPositionType(Position, positionType, textDirection, upDirection, _currentSize);

        if (UseMatrixTransform3D)
        {
            if (_matrixTransform3D == null)
            {
                // We will reuse the same mesh (and save additional memory)
                visual3DWithGeometry.Geometry = PlaneMesh3D.StandardPlaneMeshGeometry3D;

                _matrixTransform3D = new MatrixTransform3D();
                visual3DWithGeometry.Transform = _matrixTransform3D;
            }

            double width  = _currentSize.Width;
            double height = _currentSize.Height;

            _matrixTransform3D.Matrix = new Matrix3D(
                textDirection.X * width, textDirection.Y * width, textDirection.Z * width, 0,
                upDirection.X * height, upDirection.Y * height, upDirection.Z * height, 0,
                normal.X, normal.Y, normal.Z, 0,
                planePosition.X, planePosition.Y, planePosition.Z, 1);
        }
        else
        {
            // Create the plane from 4 vertices
            var planeMesh = new PlaneMesh3D(planePosition, normal, upDirection, _currentSize, 1, 1);

            visual3DWithGeometry.Geometry = planeMesh.Geometry;
        }
    }

    protected override void CreateModel()
    {
        if (textGeometryModel3D == null)
        {
            SetContent(null);
            return;
        }

        if (!_isRenderBitmapSizeUpdated)
            CheckForDxEngineRenderBitmapSizeUpdate();

        if (textVisualBrush != null)
            textVisualBrush.Visual = null;

        if (backTextVisualBrush != null)
            backTextVisualBrush.Visual = null;

        UpdateTextBlock();
        UpdateBorder();
        UpdatePlaneMesh();

        UpdateBackTextVisualBrush(IsTwoSidedText, IsBackSidedTextFlipped);
        
        if (textVisualBrush != null)
            textVisualBrush.Visual = textBorder;  // Load the updated border to the textVisualBrush

        if (backTextVisualBrush != null)
            backTextVisualBrush.Visual = textBorder; // Load the updated border to the backTextVisualBrush

        UpdateDisplayingBitmap();

        if (GetContent() != textGeometryModel3D)
            SetContent(textGeometryModel3D);
    }


    private void UpdateBackTextVisualBrush(bool newIsTwoSidedText, bool newIsBackSidedTextFlipped)
    {
        if (textGeometryModel3D == null)
            return;

        if (!newIsTwoSidedText) // when IsTwoSidedText is false, then the back side does not show the text and we do not need back material.
        {
            backTextVisualBrush = null; // Set to null so that we do not need additional hBitmap to be created which can save memory.
        }
        else if (newIsBackSidedTextFlipped)
        {
            if (backTextVisualBrush == null)
                backTextVisualBrush = new VisualBrush() { Visual = textBorder, RelativeTransform = new MatrixTransform(-1, 0, 0, 1, 1, 0) };
        }
        else
        {
            backTextVisualBrush = null; // Set to null so that we do not need additional hBitmap to be created which can save memory.
        }

        UpdateDisplayingBitmap();
    }

    private void UpdateDisplayingBitmap()
    {
        if (textGeometryModel3D == null)
            return;

        // First check if Width and Height of RenderBitmapSize are set to something that is NOT empty
        var renderBitmapSize = RenderBitmapSize;

        // When RenderBitmapSize is empty, the VisualBrush is used directly for the material and no bitmap is rendered.
        if (renderBitmapSize.IsEmpty || MathUtils.IsZero(renderBitmapSize.Width) || double.IsNaN(renderBitmapSize.Width) || MathUtils.IsZero(renderBitmapSize.Height) || double.IsNaN(renderBitmapSize.Height))
        {
            // Empty size
            RemoveBitmaps();

            textRectangle = null;

            if (textVisualBrush != null)
            {
                var diffuseMaterial = frontMaterial as DiffuseMaterial;
                if (diffuseMaterial != null)
                {
                    if (diffuseMaterial.Brush != textVisualBrush)
                        diffuseMaterial.Brush = textVisualBrush;
                }
                else
                {
                    frontMaterial = new DiffuseMaterial(textVisualBrush);
                }
            }
            else
            {
                frontMaterial = null;
            }

            if (backTextVisualBrush != null)
            {
                var diffuseMaterial = backMaterial as DiffuseMaterial;
                if (backMaterial != frontMaterial && diffuseMaterial != null)
                {
                    if (diffuseMaterial.Brush != backTextVisualBrush)
                        diffuseMaterial.Brush = backTextVisualBrush;
                }
                else
                {
                    backMaterial = new DiffuseMaterial(backTextVisualBrush);
                }
            }
            else if (IsTwoSidedText)
            {
                backMaterial = frontMaterial;
            }
            else
            {
                backMaterial = null;
            }

            _isMaterialCreated = false;
        }
        else
        {
            // Now, when we know the size, we can check if a new Bitmap must be created and drawn
            UpdateImages(renderBitmapSize);

            // Create materials
            CreateImageMaterials();
        }

        UpdateGeometryMaterials();
    }

    private void UpdateGeometryMaterials()
    {
        if (frontMaterial != textGeometryModel3D.Material)
            textGeometryModel3D.Material = frontMaterial;

        if (backMaterial != textGeometryModel3D.BackMaterial)
            textGeometryModel3D.BackMaterial = backMaterial;
    }

    private void CreateImageMaterials()
    {
        imageBrush = new ImageBrush(textBitmap);

        var diffuseMaterial = frontMaterial as DiffuseMaterial;
        if (diffuseMaterial != null)
        {
            diffuseMaterial.Brush = imageBrush;
        }
        else
        {
            frontMaterial = new DiffuseMaterial(imageBrush);
        }

        if (textBackBitmap != null)
        {
            backImageBrush = new ImageBrush(textBackBitmap);

            diffuseMaterial = backMaterial as DiffuseMaterial;
            if (backMaterial != frontMaterial && diffuseMaterial != null)
            {
                diffuseMaterial.Brush = backImageBrush;
            }
            else
            {
                backMaterial = new DiffuseMaterial(backImageBrush);
            }
        }
        else if (IsTwoSidedText)
        {
            backMaterial = frontMaterial;
        }
        else
        {
            backMaterial = null;
        }

        _isMaterialCreated = true;
    }


    // Returns true when a new bitmap was created
    private bool UpdateImages(Size bitmapSize)
    {
        if (textBorder == null)
            return false;

        double width  = bitmapSize.Width;
        double height = bitmapSize.Height;

        bool needsUpdate = false;

        if (textBitmap == null || !MathUtils.IsSame(textBitmap.Width, width) || !MathUtils.IsSame(textBitmap.Height, height))
        {
            // Create a new RenderTargetBitmap
            textBitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            
            needsUpdate = true;
        }
        else
        {
            // Clear old image
            textBitmap.Clear();
        }

        // Now we check if we need a border:
        var borderThickness = BorderThickness;

        if (string.IsNullOrEmpty(Text) && Inlines!.Count == 0 && Background == null)
        {
            if (BorderBrush == null || (borderThickness.Left == 0 && borderThickness.Right == 0 && borderThickness.Top == 0 && borderThickness.Bottom == 0))
                return needsUpdate;
        }

        textBorder.UpdateLayout();
        
        if (textRectangle == null)
            textRectangle = new Rectangle();

        // Update size
        textRectangle.Width  = width;
        textRectangle.Height = height;
        textRectangle.Fill   = textVisualBrush; // Set the VisualBrush as a Fill property of the Rectangle

        textRectangle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); // This is required so that the textBorder is properly drawn
        textRectangle.Arrange(new Rect(0, 0, width, height));
            
        // Render borderInfo into the bitmap
        textBitmap.Render(textRectangle);

        // BACK IMAGE
        if (backTextVisualBrush != null)
        {
            // Update VisualBrush to render the same text but for the back side
            textRectangle.Fill = backTextVisualBrush;
            textRectangle.Arrange(new Rect(0, 0, width, height));

            if (textBackBitmap == null || !MathUtils.IsSame(textBackBitmap.Width, width) || !MathUtils.IsSame(textBackBitmap.Height, height))
            {
                // Create a new RenderTargetBitmap
                textBackBitmap = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
                
                needsUpdate = true;
            }
            else
            {
                // Clear old image
                textBackBitmap.Clear();
            }

            // Render borderInfo to back bitmap
            textBackBitmap.Render(textRectangle);


            textRectangle.Fill = null; 
        }
        else
        {
            textBackBitmap = null;
        }

        return needsUpdate;
    }
        

    // Updates the size of the text plane; when Size is not valid, it is calculated from the border size
    private void UpdateSize(bool updateMesh)
    {
        Size userSize = Size;

        if (IsNaNZeroOrEmpty(userSize))
        {
            // Empty size
            Size calculatedSize = UpdateBorderSize(updateBorder: false);

            if (calculatedSize.IsEmpty)
                calculatedSize = new Size(1, 1);

            if (userSize.IsEmpty)
            {
                userSize = calculatedSize;
            }
            else if (MathUtils.IsZero(userSize.Width) || double.IsNaN(userSize.Width))
            {
                userSize = new Size(userSize.Height * calculatedSize.Width / calculatedSize.Height, userSize.Height);
            }
            else
            {
                userSize = new Size(userSize.Width, calculatedSize.Height * userSize.Width / calculatedSize.Width);
            }

            _isAutoResizeUsed = true;
        }
        else
        {
            // Size is not empty
            _isAutoResizeUsed = false;
        }

        if (updateMesh && (!MathUtils.IsSame(_currentSize.Width, userSize.Width) || !MathUtils.IsSame(_currentSize.Height, userSize.Height)))
        {
            _currentSize = userSize;
            UpdatePlaneMesh();
        }
        else
        {
            _currentSize = userSize;
        }
    }

    private bool IsNaNZeroOrEmpty(Size size)
    {
        if (!size.IsEmpty && !MathUtils.IsZero(size.Width) && !double.IsNaN(size.Width) && !MathUtils.IsZero(size.Height) && !double.IsNaN(size.Height))
            return false;

        return true;
    }

    private bool IsAnyBorderThickness(Thickness borderThickness)
    {
        if (borderThickness.Left > 0 || borderThickness.Right > 0 || borderThickness.Top > 0 || borderThickness.Bottom > 0)
            return true;

        return false;
    }

    // Update textBorder width & height
    // Returns total size of the border box in 3D coordinates
    private Size UpdateBorderSize(bool updateBorder)
    {
        var size = BorderSize;
        
        var width  = size.Width;
        var height = size.Height;

        if (IsNaNZeroOrEmpty(size))
        {
            // BorderSize is empty, calculate new size from measured text size
            if (textBorder != null && textBlock != null)
            {
                // Check for this.Text or Inlines because we also if Bold or Italic text parts are defined
                if (!string.IsNullOrEmpty(textBlock.Text) || textBlock.Inlines.Count > 0)
                {
                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    var textSize = textBlock.DesiredSize;

                    var borderThickness = BorderBrush != null ? BorderThickness : new Thickness();

                    var textPadding = TextPadding;
                
                    var boxWidth = textSize.Width + borderThickness.Left + borderThickness.Right + textPadding.Left + textPadding.Right;
                    var boxHeight = textSize.Height + borderThickness.Top + borderThickness.Bottom + textPadding.Top + textPadding.Bottom;

                    if (MathUtils.IsZero(width) || double.IsNaN(width) || double.IsInfinity(width))
                        width = boxWidth;

                    if (MathUtils.IsZero(height) || double.IsNaN(height) || double.IsInfinity(height))
                        height = boxHeight;

                    size = new Size(width, height);
                }
                else
                {
                    size = Size.Empty;
                }
            }
            else
            {
                size = Size.Empty;
            }
        }

        if (textBorder != null && updateBorder)
        {
            // Change only when BorderSize is not empty - otherwise the TextBlock in the Border will auto-size
            if (size.IsEmpty)
            {
                textBorder.ClearValue(FrameworkElement.WidthProperty);
                textBorder.ClearValue(FrameworkElement.HeightProperty);
            }
            else
            {
                textBorder.Width  = size.Width;
                textBorder.Height = size.Height;
            }
        }
        
        return size;
    }



    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        if (_isRenderBitmapSizeUpdated)
            return;

        CheckForDxEngineRenderBitmapSizeUpdate();

        base.OnVisualParentChanged(oldParent);
    }

    private void CheckForDxEngineRenderBitmapSizeUpdate()
    {
        // When this visual is shown in a Viewport3D that is rendered with DXEngine,
        // the text is rendered into a bitmap with DefaultDXEngineRenderBitmapSize (when RenderBitmapSize is not set).
        // We cannot do this on constructor, because RenderBitmapSize must be empty for rendering inside WPF.
        var viewport3D = ViewportHelpers.GetParentViewport(this);

        if (viewport3D != null)
        {
            _isInsideDxViewport = DxViewportHelper.HasDxViewport(viewport3D);

            if (_isInsideDxViewport)
            {
                if (RenderBitmapSize.IsEmpty)
                {
                    // Prevent running this check again while RenderBitmapSize is being set
                    _isRenderBitmapSizeUpdated = true;
                    RenderBitmapSize = DefaultDXEngineRenderBitmapSize;
                    _isRenderBitmapSizeUpdated = false;
                }
            }
        }
    }

    /// <summary>
    /// Method that is called then any of the properties that define the text plane are changed.
    /// This method calls the UpdatePlaneMesh method that updates the geometryModel of this TextBlockVisual3D.
    /// </summary>
    /// <param name="obj">DependencyObject that is a TextBlockVisual3D</param>
    /// <param name="args"> </param>
    protected static void OnPlaneMeshPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var textBlockVisual3D = (TextBlockVisual3D)obj;

        if (textBlockVisual3D.isInitializing)
            return;

        textBlockVisual3D.UpdatePlaneMesh();
    }


    
    /// <summary>
    /// Method that is called when any of the properties that define text block bitmap are changed.
    /// This will update the TextBlock and, when a bitmap is used, the rendered bitmap and materials.
    /// </summary>
    /// <param name="obj">DependencyObject that is a TextBlockVisual3D</param>
    /// <param name="args"> </param>
    protected static void OnTextBlockPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var textBlockVisual3D = (TextBlockVisual3D)obj;

        if (textBlockVisual3D.isInitializing)
            return;

        textBlockVisual3D.UpdateTextBlock();

        // When Text is changed the Size must be changed
        textBlockVisual3D.UpdateBorderSize(true);

        if (textBlockVisual3D._isAutoResizeUsed)
            textBlockVisual3D.UpdateSize(true);

        if (textBlockVisual3D._isMaterialCreated)
        {
            Size bitmapSize = textBlockVisual3D.RenderBitmapSize;

            if (textBlockVisual3D.UpdateImages(bitmapSize))
            {
                textBlockVisual3D.CreateImageMaterials();  // Create new materials (that belong to new bitmap)
                textBlockVisual3D.UpdateGeometryMaterials();
            }
        }
    }


    /// <summary>
    /// Method that is called when any of the properties that define the border around the text are changed.
    /// This will update the border and, when a bitmap is used, the rendered bitmap and materials.
    /// </summary>
    /// <param name="obj">DependencyObject that is a TextBlockVisual3D</param>
    /// <param name="args"> </param>
    protected static void OnBorderPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var textBlockVisual3D = (TextBlockVisual3D)obj;

        if (textBlockVisual3D.isInitializing)
            return;

        textBlockVisual3D.UpdateBorder();

        if (textBlockVisual3D._isAutoResizeUsed)
            textBlockVisual3D.UpdateSize(true);

        if (textBlockVisual3D._isMaterialCreated)
        {
            Size bitmapSize = textBlockVisual3D.RenderBitmapSize;

            if (textBlockVisual3D.UpdateImages(bitmapSize))
            {
                textBlockVisual3D.CreateImageMaterials();  // Create new materials (that belong to new bitmap)
                textBlockVisual3D.UpdateGeometryMaterials();
            }
        }
    }

    private void RemoveBitmaps()
    {
        try
        {
            if (textBitmap != null)
            {
                textBitmap.Clear();
                textBitmap = null;
            }

            if (textBackBitmap != null)
            {
                textBackBitmap.Clear();
                textBackBitmap = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The Dispose removes the rendered bitmaps and the references to the brushes, materials and the 3D model.
    /// </summary>
    public void Dispose()
    {
        RemoveBitmaps();

        if (textGeometryModel3D != null)
        {
            textGeometryModel3D.Material = null;
            textGeometryModel3D.BackMaterial = null;
        }

        imageBrush = null;
        backImageBrush = null;
        textVisualBrush = null;
        backTextVisualBrush = null;

        frontMaterial = null;
        backMaterial = null;

        textGeometryModel3D = null;

        IsDisposed = true;
    }
}
