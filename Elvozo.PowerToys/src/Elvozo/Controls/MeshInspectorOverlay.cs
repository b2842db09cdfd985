using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Elvozo.Cameras;
using Elvozo.Visuals;

namespace Elvozo.Controls;

/// <summary>
/// MeshInspectorOverlay can be used to show position and triangle indexes of a MeshGeometry3D.
/// <para>
/// The UI layer is built from new UIElements for each position/triangle index so this control is not intended to be used for large meshes.
/// </para>
/// </summary>
public class MeshInspectorOverlay : Canvas
{
    /// <summary>
    /// MeshGeometry3D Dependency Property
    /// </summary>
    public static readonly DependencyProperty MeshGeometry3DProperty =
        DependencyProperty.Register("MeshGeometry3D", typeof(MeshGeometry3D), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(null, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the MeshGeometry3D for which the position and/or triangle indexes will be shown.
    /// </summary>
    public MeshGeometry3D MeshGeometry3D
    {
        get => (MeshGeometry3D)GetValue(MeshGeometry3DProperty);
        set => SetValue(MeshGeometry3DProperty, value);
    }

    /// <summary>
    /// Transform Dependency Property
    /// </summary>
    public static readonly DependencyProperty TransformProperty =
        DependencyProperty.Register(nameof(Transform), typeof(Transform3D), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(null, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the Transform that will be applied to MeshGeometry3D positions before calculating their screen position.
    /// </summary>
    public Transform3D Transform
    {
        get => (Transform3D)GetValue(TransformProperty);
        set => SetValue(TransformProperty, value);
    }

    /// <summary>
    /// Camera Dependency Property
    /// </summary>
    public static readonly DependencyProperty CameraProperty =
        DependencyProperty.Register("Camera", typeof(BaseCamera), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(null, OnCameraChanged),
            IsCameraValid);

    static bool IsCameraValid(object value)
    {
        return (value == null || (value is BaseCamera));
    }

    static void OnCameraChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var meshInspectorOverlay = (MeshInspectorOverlay)d;
        meshInspectorOverlay.Update();

        var camera = (BaseCamera)e.NewValue;
        meshInspectorOverlay.UnregisterSceneNodeCameraChanged();

        if (camera != null && meshInspectorOverlay.AutoUpdateWhenCameraIsChanged)
            meshInspectorOverlay.RegisterSceneNodeCameraChanged(camera);
    }

    /// <summary>
    /// Gets or sets the Camera used to project 3D positions (and Transform if set) into 2D screen position
    /// </summary>
    /// <value>
    /// The camera.
    /// </value>
    public BaseCamera Camera
    {
        get => (BaseCamera)GetValue(CameraProperty);
        set => SetValue(CameraProperty, value);
    }


    /// <summary>
    /// FontFamily Dependency Property
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty =
        DependencyProperty.Register(nameof(FontFamily), typeof(FontFamily), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(new FontFamily("Segoe UI"), OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the FontFamily used to show position and triangle indexes.
    /// </summary>
    public FontFamily FontFamily
    {
        get => (FontFamily)GetValue(FontFamilyProperty);
        set => SetValue(FontFamilyProperty, value);
    }

    /// <summary>
    /// PositionsTextColor Dependency Property
    /// </summary>
    public static readonly DependencyProperty PositionsTextColorProperty =
        DependencyProperty.Register(nameof(PositionsTextColor), typeof(Color), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(Colors.Black, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the PositionsTextColor.
    /// </summary>
    public Color PositionsTextColor
    {
        get => (Color)GetValue(PositionsTextColorProperty);
        set => SetValue(PositionsTextColorProperty, value);
    }


    /// <summary>
    /// PositionsTextFontSize Dependency Property
    /// </summary>
    public static readonly DependencyProperty PositionsTextFontSizeProperty =
        DependencyProperty.Register(nameof(PositionsTextFontSize), typeof(double), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(9d, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the PositionsTextFontSize.
    /// </summary>
    public double PositionsTextFontSize
    {
        get => (double)GetValue(PositionsTextFontSizeProperty);
        set => SetValue(PositionsTextFontSizeProperty, value);
    }

    /// <summary>
    /// PositionsTextFontWeight Dependency Property
    /// </summary>
    public static readonly DependencyProperty PositionsTextFontWeightProperty =
        DependencyProperty.Register(nameof(PositionsTextFontWeight), typeof(FontWeight), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(FontWeights.Normal, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the FontWeight used to show position indexes.
    /// </summary>
    public FontWeight PositionsTextFontWeight
    {
        get => (FontWeight)GetValue(PositionsTextFontWeightProperty);
        set => SetValue(PositionsTextFontWeightProperty, value);
    }

    /// <summary>
    /// TriangleIndexesTextColor Dependency Property
    /// </summary>
    public static readonly DependencyProperty TriangleIndexesTextColorProperty =
        DependencyProperty.Register(nameof(TriangleIndexesTextColor), typeof(Color), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(Colors.Black, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the TriangleIndexesTextColor.
    /// </summary>
    public Color TriangleIndexesTextColor
    {
        get => (Color)GetValue(TriangleIndexesTextColorProperty);
        set => SetValue(TriangleIndexesTextColorProperty, value);
    }


    /// <summary>
    /// TriangleIndexesTextFontSize Dependency Property
    /// </summary>
    public static readonly DependencyProperty TriangleIndexesTextFontSizeProperty =
        DependencyProperty.Register(nameof(TriangleIndexesTextFontSize), typeof(double), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(9d, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the TriangleIndexesTextFontSize.
    /// </summary>
    public double TriangleIndexesTextFontSize
    {
        get => (double)GetValue(TriangleIndexesTextFontSizeProperty);
        set => SetValue(TriangleIndexesTextFontSizeProperty, value);
    }


    /// <summary>
    /// TriangleIndexesTextFontWeight Dependency Property
    /// </summary>
    public static readonly DependencyProperty TriangleIndexesTextFontWeightProperty =
        DependencyProperty.Register(nameof(TriangleIndexesTextFontWeight), typeof(FontWeight), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(FontWeights.Normal, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the FontWeight used to show triangle indexes.
    /// </summary>
    public FontWeight TriangleIndexesTextFontWeight
    {
        get => (FontWeight)GetValue(TriangleIndexesTextFontWeightProperty);
        set => SetValue(TriangleIndexesTextFontWeightProperty, value);
    }

    /// <summary>
    /// ShowPositionIndexes Dependency Property
    /// </summary>
    public static readonly DependencyProperty ShowPositionIndexesProperty =
        DependencyProperty.Register(nameof(ShowPositionIndexes), typeof(bool), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(true, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets if position indexes are shown.
    /// </summary>
    public bool ShowPositionIndexes
    {
        get => (bool)GetValue(ShowPositionIndexesProperty);
        set => SetValue(ShowPositionIndexesProperty, value);
    }


    /// <summary>
    /// ShowTriangleIndexes Dependency Property
    /// </summary>
    public static readonly DependencyProperty ShowTriangleIndexesProperty =
        DependencyProperty.Register(nameof(ShowTriangleIndexes), typeof(bool), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(true, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets if triangles indexes are shown.
    /// </summary>
    public bool ShowTriangleIndexes
    {
        get => (bool)GetValue(ShowTriangleIndexesProperty);
        set => SetValue(ShowTriangleIndexesProperty, value);
    }

    /// <summary>
    /// ShowTriangles Dependency Property
    /// </summary>
    public static readonly DependencyProperty ShowTrianglesProperty =
        DependencyProperty.Register(nameof(ShowTriangles), typeof(bool), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(true, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets if triangle positions are shown.
    /// </summary>
    public bool ShowTriangles
    {
        get => (bool)GetValue(ShowTrianglesProperty);
        set => SetValue(ShowTrianglesProperty, value);
    }

    /// <summary>
    /// ShowOnlyFrontFacingTriangles Dependency Property
    /// </summary>
    public static readonly DependencyProperty ShowOnlyFrontFacingTrianglesProperty =
        DependencyProperty.Register(nameof(ShowOnlyFrontFacingTriangles), typeof(bool), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(true, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets if only the front facing triangle indexes and lines are shown.
    /// </summary>
    public bool ShowOnlyFrontFacingTriangles
    {
        get => (bool)GetValue(ShowOnlyFrontFacingTrianglesProperty);
        set => SetValue(ShowOnlyFrontFacingTrianglesProperty, value);
    }


    /// <summary>
    /// TrianglesScaleFactor Dependency Property
    /// </summary>
    public static readonly DependencyProperty TrianglesScaleFactorProperty =
        DependencyProperty.Register(nameof(TrianglesScaleFactor), typeof(double), typeof(MeshInspectorOverlay),
            new FrameworkPropertyMetadata(0.9d, OnMeshGeometry3DChanged));

    /// <summary>
    /// Gets or sets the scale factor for displayed trianle lines.
    /// </summary>
    public double TrianglesScaleFactor
    {
        get => (double)GetValue(TrianglesScaleFactorProperty);
        set => SetValue(TrianglesScaleFactorProperty, value);
    }


    static void OnMeshGeometry3DChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var meshInspectorOverlay = (MeshInspectorOverlay)d;
        meshInspectorOverlay.Update();
    }

    /// <summary>
    /// Gets or sets the CombinePositionIndexes that will combine position indexes with same position.
    /// Default is WithSame2DScreenPosition.
    /// </summary>
    public CombinePositionIndexesTypes CombinePositionIndexes { get; set; }

    /// <summary>
    /// Gets or sets the index of first triangle that will be shown. Default is 0, so the first triangle in the MeshGeometry3D is shown.
    /// </summary>
    public int StartTriangleIndicesIndex { get; set; }

    /// <summary>
    /// Gets or sets the index of last triangle. 
    /// This value should be exclusive, so only triangles until this index are shown.
    /// <para>
    /// If set to -1 (default) than the last index is calculated from MeshGeometry3D.TriangleIndices.Count.
    /// </para>
    /// </summary>
    public int EndTriangleIndicesIndex { get; set; }

    /// <summary>
    /// Gets or sets a value that specifies if Update method is automatically called when the Camera is changed.
    /// Default value is true.
    /// </summary>
    /// <value>
    /// <c>true</c> if auto update is enabled; otherwise, <c>false</c>.
    /// </value>
    public bool AutoUpdateWhenCameraIsChanged
    {
        get { return _autoUpdateWhenCameraIsChanged; }

        set
        {
            _autoUpdateWhenCameraIsChanged = value;

            if (value)
                RegisterSceneNodeCameraChanged();
            else
                UnregisterSceneNodeCameraChanged();
        }
    }
    private bool _autoUpdateWhenCameraIsChanged;

    private BaseCamera _registeredCamera;


    /// <summary>
    /// MeshInspectorOverlay constructor
    /// </summary>
    public MeshInspectorOverlay()
    {
        StartTriangleIndicesIndex = 0;
        EndTriangleIndicesIndex = -1;

        AutoUpdateWhenCameraIsChanged = true;

        // By default combine position indexes that have same 2D screen position
        CombinePositionIndexes = CombinePositionIndexesTypes.WithSame2DScreenPosition;

        ClipToBounds = true;

        // Handle events
        Loaded += delegate(object sender, RoutedEventArgs e)
        {
            if (AutoUpdateWhenCameraIsChanged)
                RegisterSceneNodeCameraChanged();
        };

        IsVisibleChanged += delegate(object sender, DependencyPropertyChangedEventArgs e) { Update(); };
        SizeChanged += delegate(object sender, SizeChangedEventArgs e) { Update(); };
    }

    private void RegisterSceneNodeCameraChanged()
    {
        RegisterSceneNodeCameraChanged(Camera);
    }

    private void RegisterSceneNodeCameraChanged(BaseCamera camera)
    {
        if (camera == _registeredCamera)
            return;

        if (_registeredCamera != null)
            UnregisterSceneNodeCameraChanged();

        if (camera != null)
        {
            camera.CameraChanged += OnCameraChanged;
            _registeredCamera = camera;
        }
    }

    private void UnregisterSceneNodeCameraChanged()
    {
        if (_registeredCamera != null)
        {
            _registeredCamera.CameraChanged -= OnCameraChanged;
            _registeredCamera = null;
        }
    }

    private void OnCameraChanged(object sender, Common.Cameras.CameraChangedRoutedEventArgs e)
    {
        // When CameraChanged event is called this means that one of the Camera properties has changed
        Update();
    }

    /// <summary>
    /// Update method removes all Canvas children and creates new position/triangle index TextBlocks.
    /// Update is automatically called when MeshGeometry3D, Transform, Camera, ShowPositionIndexes or ShowTriangleIndexes are changed.
    /// </summary>
    public void Update()
    {
        Children.Clear();

        if (MeshGeometry3D == null || Camera == null || !IsVisible || DesignerProperties.GetIsInDesignMode(this))
            return;

        if (!ShowPositionIndexes && !ShowTriangleIndexes && !ShowTriangles)
            return;

        double width = ActualWidth;
        double height = ActualHeight;
        if (double.IsNaN(width) || width <= 0)
        {
            width = Width;
            if (double.IsNaN(width) || width <= 0)
                return;
        }
        if (double.IsNaN(height) || height <= 0)
        {
            height = Height;
            if (double.IsNaN(height) || height <= 0)
                return;
        }

        var camera = Camera;
        var worldToViewportMatrix = Matrix3D.Identity;

        if (!camera.GetWorldToViewportMatrix(ref worldToViewportMatrix, false))
            return;

        var cameraLookDirection = camera.LookDirection;


        var transform = Transform;

        // Check if transform is not Identity
        bool hasTransform = transform != null && !transform.Value.IsIdentity;

        var fontFamily = FontFamily;
        
        var positionsTextFontSize = PositionsTextFontSize;
        var positionsTextColor = PositionsTextColor;
        var positionsTextFontWeight = PositionsTextFontWeight;
        
        var triangleIndexesTextFontSize = TriangleIndexesTextFontSize;
        var triangleIndexesTextColor = TriangleIndexesTextColor;
        var triangleIndexesTextFontWeight = TriangleIndexesTextFontWeight;

        SolidColorBrush triangleTextsForegroundBrush;

        if (ShowTriangleIndexes || ShowTriangles)
        {
            triangleTextsForegroundBrush = new SolidColorBrush(triangleIndexesTextColor);
            triangleTextsForegroundBrush.Freeze();
        }
        else
        {
            triangleTextsForegroundBrush = null;
        }


        var triangleIndices = MeshGeometry3D.TriangleIndices;
        var positions = MeshGeometry3D.Positions;

        var centerScaleFactor = 1 - TrianglesScaleFactor;

        var startTriangleIndicesIndex = StartTriangleIndicesIndex < 0 ? 0 : StartTriangleIndicesIndex;
        var endTriangleIndicesIndex = (EndTriangleIndicesIndex < 0 || EndTriangleIndicesIndex > triangleIndices.Count ) ? triangleIndices.Count : EndTriangleIndicesIndex;

        // Just for sure encure to 0 % 3

        startTriangleIndicesIndex -= startTriangleIndicesIndex % 3;
        endTriangleIndicesIndex -= endTriangleIndicesIndex % 3;

        for (int i = startTriangleIndicesIndex; i < endTriangleIndicesIndex; i += 3)
        {
            var vertex1 = positions[triangleIndices[i]];
            var vertex2 = positions[triangleIndices[i + 1]];
            var vertex3 = positions[triangleIndices[i + 2]];

            if (hasTransform)
            {
                vertex1 = transform.Transform(vertex1);
                vertex2 = transform.Transform(vertex2);
                vertex3 = transform.Transform(vertex3);
            }

            // Check if only front triangles should be shown
            if (ShowOnlyFrontFacingTriangles)
            {
                var normalVector = Vector3D.CrossProduct(vertex2 - vertex1, vertex3 - vertex1);
                var lightingFactor = Vector3D.DotProduct(normalVector, cameraLookDirection);

                if (lightingFactor > 0)
                    continue;
            }

            if (ShowPositionIndexes)
            {
                for (int j = 0; j < 3; j++)
                {
                    int triangleIndex = triangleIndices[i + j];
                    var position = positions[triangleIndex];

                    if (hasTransform)
                        position = transform.Transform(position);


                    switch (CombinePositionIndexes)
                    {
                        case CombinePositionIndexesTypes.WithSame3DPosition:
                        {
                            _positionsIndexesWithSame3DPosition ??= new Dictionary<Point3DKey, List<int>>();
                            var position3DKey = new Point3DKey(position);

                            if (_positionsIndexesWithSame3DPosition.TryGetValue(position3DKey, out var indexList))
                            {
                                if (!indexList.Contains(triangleIndex))
                                    indexList.Add(triangleIndex);
                            }
                            else
                            {
                                indexList = new List<int>(1);
                                indexList.Add(triangleIndex);

                                _positionsIndexesWithSame3DPosition.Add(position3DKey, indexList);
                            }

                            break;
                        }

                        default:
                        {
                            var position4D = (Point4D)position * worldToViewportMatrix;
                            if (position4D.W <= 0)
                                continue;

                            var point2DInt = new ScreenPoint((int)(position4D.X / position4D.W), (int)(position4D.Y / position4D.W));

                            switch (CombinePositionIndexes)
                            {
                                case CombinePositionIndexesTypes.WithSame2DScreenPosition:
                                {
                                    _positionsIndexesWithSame2DScreenPosition ??= new Dictionary<ScreenPoint, List<int>>();

                                    if (_positionsIndexesWithSame2DScreenPosition.TryGetValue(point2DInt, out var indexList))
                                    {
                                        if (!indexList.Contains(triangleIndex))
                                            indexList.Add(triangleIndex);
                                    }
                                    else
                                    {
                                        indexList = new List<int>(1);
                                        indexList.Add(triangleIndex);

                                        _positionsIndexesWithSame2DScreenPosition.Add(point2DInt, indexList);
                                    }

                                    break;
                                }

                                default:
                                {
                                    _positionsIndexesNotCombined ??= new List<Tuple<ScreenPoint, int>>();
                                    _positionsIndexesNotCombined.Add(new Tuple<ScreenPoint, int>(point2DInt, triangleIndex));
                                    break;
                                }
                            }

                            break;
                        }
                    }
                }
            }


            if (ShowTriangleIndexes)
            {
                // Calculate 3D triangle center
                var triangleCenter3D = new Point3D((vertex1.X + vertex2.X + vertex3.X) / 3.0,
                    (vertex1.Y + vertex2.Y + vertex3.Y) / 3.0, (vertex1.Z + vertex2.Z + vertex3.Z) / 3.0);

                var centerPosition4D = (Point4D)triangleCenter3D * worldToViewportMatrix;
                    
                if (centerPosition4D.W <= 0)
                    continue;

                var centerPosition2D = new Point(centerPosition4D.X / centerPosition4D.W, centerPosition4D.Y / centerPosition4D.W);

                // Add the text only if inside
                if (centerPosition2D.X >= 0 && centerPosition2D.X <= width &&
                    centerPosition2D.Y >= 0 && centerPosition2D.Y <= height)
                {
                    var textBlock = new TextBlock()
                                    {
                                        FontFamily = fontFamily,
                                        FontSize = triangleIndexesTextFontSize,
                                        FontWeight = triangleIndexesTextFontWeight,
                                        Foreground = triangleTextsForegroundBrush,
                                        Text = (i / 3).ToString(), // Show "Triangle Index" that is counted from 0 to TriangleCount-1
                                        IsHitTestVisible = false
                                    };

                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    SetLeft(textBlock, centerPosition2D.X - textBlock.DesiredSize.Width * 0.5);
                    SetTop(textBlock, centerPosition2D.Y - textBlock.DesiredSize.Height * 0.5);

                    Children.Add(textBlock);
                }
            }


            if (ShowTriangles)
            {
                // Calculate 3D triangle center
                var triangleCenter3D = new Point3D((vertex1.X + vertex2.X + vertex3.X) / 3.0,
                    (vertex1.Y + vertex2.Y + vertex3.Y) / 3.0, (vertex1.Z + vertex2.Z + vertex3.Z) / 3.0);

                var centerPosition4D = (Point4D)triangleCenter3D * worldToViewportMatrix;

                if (centerPosition4D.W <= 0)
                    continue;

                var centerPosition2D = new Point(centerPosition4D.X / centerPosition4D.W, centerPosition4D.Y / centerPosition4D.W);

                // Skip if outside
                if ((centerPosition2D.X < 0 || centerPosition2D.X > width) &&
                    (centerPosition2D.Y < 0 || centerPosition2D.Y > height))
                    continue;

                if (Math.Abs(centerScaleFactor) > 0.0001)
                {
                    // Make triangle little bit smaller so lines are more visible
                    // Scale the triangle vertex positions towards the center
                    vertex1 = vertex1 + (triangleCenter3D - vertex1) * centerScaleFactor;
                    vertex2 = vertex2 + (triangleCenter3D - vertex2) * centerScaleFactor;
                    vertex3 = vertex3 + (triangleCenter3D - vertex3) * centerScaleFactor;
                }

                var p1 = vertex3 + 0.9 * (vertex1 - vertex3); // 0.9 - make arrow shorter (similar as in Blender)

                // We need to use 4D positions because we may clip the positions, and we can then have negative W position.
                // Negative W position will project position on the other side of 2D plane
                var vertex1_4D = (Point4D)vertex1 * worldToViewportMatrix;
                var vertex2_4D = (Point4D)vertex2 * worldToViewportMatrix;
                var vertex3_4D = (Point4D)vertex3 * worldToViewportMatrix;
                var arrowHeadEndPosition_4D = (Point4D)p1 * worldToViewportMatrix;

                if (vertex1_4D.W <= 0 || vertex2_4D.W <= 0 || vertex3_4D.W <= 0 || arrowHeadEndPosition_4D.W <= 0)
                    continue;

                var position1_2D = new Point(vertex1_4D.X / vertex1_4D.W, vertex1_4D.Y / vertex1_4D.W);
                var position2_2D = new Point(vertex2_4D.X / vertex2_4D.W, vertex2_4D.Y / vertex2_4D.W);
                var position3_2D = new Point(vertex3_4D.X / vertex3_4D.W, vertex3_4D.Y / vertex3_4D.W);
                var position4_2D = new Point(arrowHeadEndPosition_4D.X / arrowHeadEndPosition_4D.W, arrowHeadEndPosition_4D.Y / arrowHeadEndPosition_4D.W);

                var pointCollection = new PointCollection(7); // Reserve 7 - 4 lines + 3 points for dart
                pointCollection.Add(position1_2D);
                pointCollection.Add(position2_2D);
                pointCollection.Add(position3_2D);
                pointCollection.Add(position4_2D);

                GetDartPoints(pointCollection, triangleIndexesTextFontSize * 0.5);

                var polyLine = new Polyline()
                               {
                                   Points = pointCollection,
                                   StrokeThickness = 1,
                                   Stroke = triangleTextsForegroundBrush,
                                   IsHitTestVisible = false
                               };

                    Children.Add(polyLine);
            }
        }


        if (ShowPositionIndexes)
        {
            var foreground = new SolidColorBrush(positionsTextColor);
            foreground.Freeze();

            if (CombinePositionIndexes == CombinePositionIndexesTypes.WithSame2DScreenPosition && _positionsIndexesWithSame2DScreenPosition != null)
            {
                foreach (var keyValuePair in _positionsIndexesWithSame2DScreenPosition)
                {
                    var point2DInt = keyValuePair.Key;

                    // Skip if outside
                    if (point2DInt.X < 0 || point2DInt.X > width || point2DInt.Y < 0 || point2DInt.Y > height)
                        continue;


                    var textBlock = new TextBlock()
                                    {
                                        FontFamily = fontFamily,
                                        FontSize = positionsTextFontSize,
                                        FontWeight = positionsTextFontWeight,
                                        Foreground = foreground,
                                        Text = string.Join("\n", keyValuePair.Value), // Combine all indexes in case we have multiple similar positions
                                        IsHitTestVisible = false
                                    };

                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    SetLeft(textBlock, point2DInt.X - textBlock.DesiredSize.Width * 0.5);
                    SetTop(textBlock, point2DInt.Y - textBlock.DesiredSize.Height * 0.5);

                    Children.Add(textBlock);
                }
            }
            else if (CombinePositionIndexes == CombinePositionIndexesTypes.WithSame3DPosition && _positionsIndexesWithSame3DPosition != null)
            {
                foreach (var keyValuePair in _positionsIndexesWithSame3DPosition)
                {
                    var position3D = keyValuePair.Key;

                    var position3DScreen = new Point3D(position3D.HashX, position3D.HashY, position3D.HashZ);
                    var position2DScreen = camera.Point3DTo2D(position3DScreen);

                    // Skip if outside
                    if (position2DScreen.X < 0 || position2DScreen.X > width || position2DScreen.Y < 0 || position2DScreen.Y > height)
                        continue;

                    var textBlock = new TextBlock()
                                    {
                                        FontFamily = fontFamily,
                                        FontSize = positionsTextFontSize,
                                        FontWeight = positionsTextFontWeight,
                                        Foreground = foreground,
                                        Text = string.Join("\n", keyValuePair.Value), // Combine all indexes in case we have multiple similar positions
                                        IsHitTestVisible = false
                                    };

                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    SetLeft(textBlock, position2DScreen.X - textBlock.DesiredSize.Width * 0.5);
                    SetTop(textBlock, position2DScreen.Y - textBlock.DesiredSize.Height * 0.5);

                    Children.Add(textBlock);
                }
            }
            else if (CombinePositionIndexes == CombinePositionIndexesTypes.None && _positionsIndexesNotCombined != null)
            {
                for (int i = 0; i < _positionsIndexesNotCombined.Count; i++)
                {
                    var point2DInt = _positionsIndexesNotCombined[i].Item1;

                    // Skip if outside
                    if (point2DInt.X < 0 || point2DInt.X > width || point2DInt.Y < 0 || point2DInt.Y > height)
                        continue;

                    var textBlock = new TextBlock()
                                    {
                                        FontFamily = fontFamily,
                                        FontSize = positionsTextFontSize,
                                        FontWeight = positionsTextFontWeight,
                                        Foreground = foreground,
                                        Text = _positionsIndexesNotCombined[i].Item2.ToString(),
                                        IsHitTestVisible = false
                                    };

                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    SetLeft(textBlock, point2DInt.X - textBlock.DesiredSize.Width * 0.5);
                    SetTop(textBlock, point2DInt.Y - textBlock.DesiredSize.Height * 0.5);

                    Children.Add(textBlock);
                }
            }
        }


        // Reset the collected position indexes
        if (_positionsIndexesWithSame2DScreenPosition != null)
            _positionsIndexesWithSame2DScreenPosition.Clear();

        if (_positionsIndexesWithSame3DPosition != null)
            _positionsIndexesWithSame3DPosition.Clear();

        if (_positionsIndexesNotCombined != null)
            _positionsIndexesNotCombined.Clear();
    }

    private static void GetDartPoints(PointCollection pointCollection, double dartSize)
    {
        var pointB = pointCollection[pointCollection.Count - 2];
        var pointC = pointCollection[pointCollection.Count - 1];

        var direction = pointC - pointB;
        double length = direction.Length;

        // Make the dart smaller for short lines
        if (length < dartSize * 3)
            dartSize = 0.3 * length;

        direction /= length;

        var dartBase = pointC - dartSize * direction;
        double halfDartWidth = dartSize * 0.33;
        var perpendicular = new Vector(-direction.Y, direction.X);

        pointCollection.Add(dartBase - halfDartWidth * perpendicular);
        pointCollection.Add(dartBase + halfDartWidth * perpendicular);
        pointCollection.Add(pointC);
    }


    private Dictionary<ScreenPoint, List<int>> _positionsIndexesWithSame2DScreenPosition;
    private Dictionary<Point3DKey, List<int>> _positionsIndexesWithSame3DPosition;
    private List<Tuple<ScreenPoint, int>> _positionsIndexesNotCombined;


    struct ScreenPoint
    {
        public readonly int X;
        public readonly int Y;

        public static bool operator ==(ScreenPoint point1, ScreenPoint point2)
        {
            return (point1.X == point2.X) && (point1.Y == point2.Y);
        }

        public static bool operator !=(ScreenPoint point1, ScreenPoint point2)
        {
            return !(point1 == point2);
        }

        public static bool PointsEqual(ScreenPoint a, ScreenPoint b)
        {
            return (a.X.Equals(b.X)     &&
                    a.Y.Equals(b.Y));
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is ScreenPoint))
                return false;

            return PointsEqual(this, (ScreenPoint)obj);
        }

        public override int GetHashCode()
        {
            return X << 16 ^ Y;
        }

        public ScreenPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public ScreenPoint(Point point)
        {
            X = (int)point.X;
            Y = (int)point.Y;
        }
    }


    /// <summary>
    /// Specifies if position indices are combined to one grouped position indices with the same 2D or 3D position.
    /// </summary>
    public enum CombinePositionIndexesTypes
    {
        /// <summary>
        /// No combining. All position indices are shown.
        /// </summary>
        None,

        /// <summary>
        /// All position indices that have same 3D position are combined into one.
        /// </summary>
        WithSame3DPosition,

        /// <summary>
        /// All position indices that have same 2D screen position (after transforming 3D positions with the current Camera and Transform) are combined into one.
        /// </summary>
        WithSame2DScreenPosition,
    }
}
