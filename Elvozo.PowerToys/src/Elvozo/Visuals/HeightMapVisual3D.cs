using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Meshes;
using Elvozo.Models;
using Elvozo.Utilities;

namespace Elvozo.Visuals
{
    /// <summary>
    /// HeightMapVisual3D is producing Visual3D object that contains Model3D object with HeightMapMesh.
    /// </summary>
    public class HeightMapVisual3D : BaseModelVisual3D
    {
        #region CenterPosition

        /// <summary>
        /// CenterPosition is a dependency property that defines the center position of the produced HeightMap Mesh.
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty =
          DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(HeightMapVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnCenterPositionChanged));

        /// <summary>
        /// Gets or sets the center position.
        /// </summary>
        /// <value>The center position.</value>
        public Point3D CenterPosition
        {
            get => (Point3D)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }

        private static void OnCenterPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var heightMapVisual = (HeightMapVisual3D)d;
            heightMapVisual.UpdateTransform();
        }

        #endregion

        #region Size
        /// <summary>
        /// Size is a dependency property that defines the size of the produced HeightMap Mesh.
        /// 
        /// The HeightMapMesh is produced from Y = 0 position to Y = Height.
        /// </summary>
        public static readonly DependencyProperty SizeProperty =
          DependencyProperty.Register("Size", typeof(Size3D), typeof(HeightMapVisual3D), new PropertyMetadata(new Size3D(1.0, 1.0, 1.0), OnSizeChanged));

        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>The size.</value>
        public Size3D Size
        {
            get => (Size3D)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var heightMapVisual = (HeightMapVisual3D)d;
            heightMapVisual.UpdateTransform();
        }

        #endregion


        #region HeightData

        /// <summary>
        /// HeightData is a dependency property that defines the height data that will define the HeightMap Mesh.
        /// </summary>
        public static readonly DependencyProperty HeightDataProperty =
          DependencyProperty.Register("HeightData", typeof(double[,]), typeof(HeightMapVisual3D), new PropertyMetadata(null, OnHeightDataChanged));

        /// <summary>
        /// Gets or sets the height data.
        /// </summary>
        /// <value>The height data.</value>
        public double[,] HeightData
        {
            get => (double[,])GetValue(HeightDataProperty);
            set => SetValue(HeightDataProperty, value);
        }

        private static void OnHeightDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var heightMapVisual3D = (HeightMapVisual3D)d;

            var newValues = (double[,])e.NewValue;
            var oldValues = (double[,])e.OldValue;

            if (heightMapVisual3D._heightMapMesh3D != null && oldValues != null && newValues != null &&
                oldValues.GetUpperBound(0) == newValues.GetUpperBound(0) &&
                oldValues.GetUpperBound(1) == newValues.GetUpperBound(1))
            {
                // When the count of height points is the same, than we can just update the actual values and do not need to refresh the geometry
                heightMapVisual3D._heightMapMesh3D.UpdateHeight(newValues);

                // When wireframe is visible then we need to refresh it because its position changes
                if (heightMapVisual3D.IsWireframeShown && heightMapVisual3D._wireframeGeometry3D != null)
                {
                    var wireframeGeometry = heightMapVisual3D.CreateWireframeGeometry();

                    if (heightMapVisual3D.Content is Model3DGroup)
                    {
                        var model3DGroup = (Model3DGroup)heightMapVisual3D.Content;

                        // We first remove old wireframeGeometry
                        model3DGroup.Children.Remove(heightMapVisual3D._wireframeGeometry3D);

                        // and then add the new
                        model3DGroup.Children.Add(wireframeGeometry);


                        // And set the new wireframe geometry
                        heightMapVisual3D._wireframeGeometry3D = wireframeGeometry;
                    }
                    else if (heightMapVisual3D.Content == heightMapVisual3D._wireframeGeometry3D)
                    {
                        // wireframeGeometry is the only child
                        heightMapVisual3D.Content = wireframeGeometry;

                        // and update the wireframe
                        heightMapVisual3D._wireframeGeometry3D = wireframeGeometry;
                    }
                }
            }
            else
            {
                // When count of height is different
                // refresh everything
                heightMapVisual3D.RefreshGeometry();
            }

            heightMapVisual3D._isMinMaxDirty = true;
        }

        #endregion

        #region IsWireframeShown
        /// <summary>
        /// IsWireframeShown is a dependency property that defines if wireframe is shown or hidden.
        /// </summary>
        public static readonly DependencyProperty IsWireframeShownProperty =
          DependencyProperty.Register("IsWireframeShown", typeof(bool), typeof(HeightMapVisual3D), new PropertyMetadata(false, OnPropertyChanged));

        /// <summary>
        /// Gets or sets the is wireframe shown.
        /// </summary>
        /// <value>The is wireframe shown.</value>
        public bool IsWireframeShown
        {
            get => (bool)GetValue(IsWireframeShownProperty);
            set => SetValue(IsWireframeShownProperty, value);
        }
        #endregion

        #region WireframeThickness
        /// <summary>
        /// WireframeThickness is a dependency property that defines the Thickness of the line that are used for wireframe.
        /// </summary>
        public static readonly DependencyProperty WireframeThicknessProperty =
          DependencyProperty.Register("WireframeThickness", typeof(double), typeof(HeightMapVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidateWireframeThicknessPropertyValue);

        /// <summary>
        /// Gets or sets the wireframe thickness.
        /// </summary>
        /// <value>The wireframe thickness.</value>
        public double WireframeThickness
        {
            get => (double)GetValue(WireframeThicknessProperty);
            set => SetValue(WireframeThicknessProperty, value);
        }

        /// <summary>
        /// ValidateWireframeThicknessPropertyValue is used for validation of WireframeThickness property.
        /// It checks if the set value is a valid and not negative number
        /// </summary>
        /// <param name="value">Changed value.</param>
        /// <returns>True if the value is valid with the requested rules.</returns>
        protected static bool ValidateWireframeThicknessPropertyValue(object value)
        {
            var boxedValue = (double)value;
            return !double.IsNaN(boxedValue) && boxedValue >= 0;
        }

        #endregion

        #region WireframeColor
        /// <summary>
        /// WireframeColor is a dependency property that defines the color of the wireframe lines.
        /// </summary>
        public static readonly DependencyProperty WireframeColorProperty =
          DependencyProperty.Register("WireframeColor", typeof(Color), typeof(HeightMapVisual3D), new PropertyMetadata(Colors.Black, OnWireframeColorPropertyChanged));

        /// <summary>
        /// Gets or sets the color of the wireframe.
        /// </summary>
        /// <value>The color of the wireframe.</value>
        public Color WireframeColor
        {
            get => (Color)GetValue(WireframeColorProperty);
            set => SetValue(WireframeColorProperty, value);
        }

        /// <summary>
        /// Called when <see cref="WireframeColor"/> is changed.
        /// </summary>
        /// <param name="obj">Source object</param>
        /// <param name="args">Event arguments</param>
        protected static void OnWireframeColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var heightMapVisual3D = (HeightMapVisual3D)obj;

            if (heightMapVisual3D._wireframeGeometry3D != null)
                heightMapVisual3D._wireframeGeometry3D.Material = Line3DFactory.CreateWireframeMaterial((Color)args.NewValue);
        }

        #endregion

        #region IsSolidSurfaceShown
        /// <summary>
        /// IsSolidSurfaceShown is a dependency property that defines if solid surface is shown.
        /// </summary>
        public static readonly DependencyProperty IsSolidSurfaceShownProperty =
          DependencyProperty.Register("IsSolidSurfaceShown", typeof(bool), typeof(HeightMapVisual3D), new PropertyMetadata(true, OnPropertyChanged));

        /// <summary>
        /// Gets or sets a value indicating whether this instance is solid surface shown.
        /// </summary>
        /// <value><c>true</c> if this instance is solid surface shown; otherwise, <c>false</c>.</value>
        public bool IsSolidSurfaceShown
        {
            get => (bool)GetValue(IsSolidSurfaceShownProperty);
            set => SetValue(IsSolidSurfaceShownProperty, value);
        }
        #endregion

        #region UseHeightValuesAsTextureCoordinates
        /// <summary>
        /// UseHeightValuesAsTextureCoordinates is a dependency property that defines if the height value is used as a second
        /// texture coordinate (when set to true) or the texture coordinates are set based on the size of the produced Mesh
        /// (when set to false).
        /// 
        /// To use a color texture from a gradient, set the UseHeightValuesAsTextureCoordinates to true and set the
        /// Material to a texture of size 1xN - where N is the gradient colors count. This color texture can be generated
        /// with the <see cref="CreateHeightTextureFromGradient"/> method or with the <see cref="GetHeightTextureColor"/> method.
        /// Set the MinValue and MaxValue to the height values range from which the colors are taken.
        /// </summary>
        public static readonly DependencyProperty UseHeightValuesAsTextureCoordinatesProperty =
          DependencyProperty.Register("UseHeightValuesAsTextureCoordinates", typeof(bool), typeof(HeightMapVisual3D), new PropertyMetadata(false, OnPropertyChanged));

        /// <summary>
        /// Gets or sets a value indicating whether [use values as texture coordinates].
        /// 
        /// To use a color texture from a gradient, set the UseHeightValuesAsTextureCoordinates to true and set the
        /// Material to a texture of size 1xN - where N is the gradient colors count. This color texture can be generated
        /// with the <see cref="CreateHeightTextureFromGradient"/> method or with the <see cref="GetHeightTextureColor"/> method.
        /// Set the MinValue and MaxValue to the height values range from which the colors are taken.
        /// </summary>
        public bool UseHeightValuesAsTextureCoordinates
        {
            get => (bool)GetValue(UseHeightValuesAsTextureCoordinatesProperty);
            set => SetValue(UseHeightValuesAsTextureCoordinatesProperty, value);
        }
        #endregion

        private double _wireframeDistance;

        /// <summary>
        /// Gets or sets the wireframe distance from the surface in the units of the world.
        /// </summary>
        /// <value>The wireframe distance.</value>
        public double WireframeDistance
        {
            get => _wireframeDistance;
            set => _wireframeDistance = value;
        }

        private bool _isMinMaxDirty = true;
        private bool _isMinValueCustom;
        private bool _isMaxValueCustom;
        private double _minValue, _maxValue;

        /// <summary>
        /// Gets or sets the min height. By default this value is automatically set to the min value form the HeightData.
        /// But you can also set custom MinValue with this property.
        /// </summary>
        /// <value>The min value.</value>
        public double MinValue
        {
            get
            {
                if (_isMinMaxDirty)
                {
                    if (HeightData != null)
                    {
                        if (!_isMinValueCustom)
                        {
                            HeightMapMesh3D.GetDataMinAndMaxValue(HeightData, out double min, out double max);
                            _minValue = min;

                            if (!_isMaxValueCustom)
                                _maxValue = max;

                            _isMinMaxDirty = false;
                        }
                    }
                }

                return _minValue;
            }

            set
            {
                _minValue = value;
                _isMinValueCustom = true;
            }
        }

        /// <summary>
        /// Gets or sets the max height. By default this value is automatically set to the max value form the HeightData.
        /// But you can also set custom MaxValue with this property.
        /// </summary>
        /// <value>The max value.</value>
        public double MaxValue
        {
            get
            {
                if (_isMinMaxDirty)
                {
                    if (HeightData != null)
                    {
                        if (!_isMaxValueCustom)
                        {
                            HeightMapMesh3D.GetDataMinAndMaxValue(HeightData, out double min, out double max);
                            _maxValue = max;

                            if (!_isMinValueCustom)
                                _minValue = min;

                            _isMinMaxDirty = false;
                        }
                    }
                }

                return _maxValue;
            }

            set
            {
                _maxValue = value;
                _isMaxValueCustom = true;
            }
        }


        private int _gradientColorsCount;

        /// <summary>
        /// Initializes a new instance of the <see cref="HeightMapVisual3D"/> class.
        /// </summary>
        public HeightMapVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HeightMapVisual3D"/> class.
        /// </summary>
        /// <param name="name">The name of this Visual3D object.</param>
        public HeightMapVisual3D(string name)
            : base(name)
        {
            WireframeDistance = 0.001; // avoid z-fighting
            GradientColorsCount = 256;
        }


        /// <summary>
        /// Gets or sets the number of gradient colors that are created when CreateHeightTextureFromGradient or GetHeightTextureColor is called.
        /// The default value is 256.
        /// </summary>
        public int GradientColorsCount
        {
            get => _gradientColorsCount;
            set => _gradientColorsCount = value;
        }

        /// <summary>
        /// Generates and sets a Material from the given LinearGradientBrush.
        /// 
        /// This method also sets the UseHeightValuesAsTextureCoordinates to true.
        /// </summary>
        /// <param name="gradient">LinearGradientBrush</param>
        public void CreateHeightTextureFromGradient(LinearGradientBrush gradient)
        {
            // One-dimensional bitmap that contains height colors
            int gradientColorsCount = GradientColorsCount;

            _heightMapColors = HeightMapMesh3D.GetGradientColorsUIntArray(gradient, GradientColorsCount);


            ImageBrush gradientBrush;

            if (UseHeightValuesAsTextureCoordinates)
            {
                var wb = new WriteableBitmap(gradientColorsCount, 1, 96, 96, PixelFormats.Pbgra32, null);

                // Copy the colors to the bitmap   
                wb.Lock();
                var rect = new Int32Rect(0, 0, gradientColorsCount, 1);
                wb.WritePixels(rect, _heightMapColors, gradientColorsCount * 4, 0);
                wb.Unlock();

                gradientBrush = new ImageBrush(wb);
                gradientBrush.Viewport = new Rect(0d, 0d, 1d, 1d);
                gradientBrush.ViewportUnits = BrushMappingMode.Absolute;
                gradientBrush.TileMode = TileMode.FlipXY;
            }
            else
            {
                var heightTexture = HeightMapMesh3D.CreateHeightTexture(HeightData, MinValue, MaxValue, _heightMapColors);
                gradientBrush = new ImageBrush(heightTexture);
            }

            Material = new DiffuseMaterial(gradientBrush);
        }

        private uint[] _heightMapColors;

        /// <summary>
        /// Gets the color of the height map texture from GradientColorsCount predefined texture.
        /// </summary>
        /// <param name="oneValue">Height value</param>
        /// <returns>Color of the texture from GradientColorsCount predefined texture.</returns>
        /// <exception cref="Exception">Height texture should be created with the CreateHeightTextureFromGradient method before calling the GetHeightTextureColor method!</exception>
        public Color GetHeightTextureColor(double oneValue)
        {
            if (_heightMapColors == null || _heightMapColors.Length == 0)
                throw new Exception("Height texture should be created with the CreateHeightTextureFromGradient method before calling the GetHeightTextureColor method!");

            int index1, index2;
            double restValue;

            if (_heightMapColors.Length == 1)
            {
                index1 = index2 = 0;
                restValue = 0;
            }
            else
            {
                double normalizedValue = (oneValue - MinValue) / (MaxValue - MinValue);

                if (normalizedValue < 0 || double.IsNaN(normalizedValue)) // NaN when MinValue and MaxValue are equal and oneValue is that value
                    normalizedValue = 0;
                
                if (normalizedValue > 1)
                    normalizedValue = 1;

                restValue = normalizedValue * (_heightMapColors.Length - 1);

                index1 = (int)Math.Floor(restValue);
                index2 = (int)Math.Ceiling(restValue);
            }

            var color1Bytes = BitConverter.GetBytes(_heightMapColors[index1]);
            var color2Bytes = BitConverter.GetBytes(_heightMapColors[index2]);

            restValue = restValue - index1;

            var rest = 1.0 - restValue;


            // NOTES:
            // uint is in format: ARGB or ABGR (it is a bit confused in documentation - but ARGB is correct)
            // Because WriteableBitmap use default bgr32 pixel format than the [0] is B, [2] is R
            // see: https://learn.microsoft.com/en-us/dotnet/api/system.windows.media.imaging.writeablebitmap.-ctor?&page=1#system-windows-media-imaging-writeablebitmap-ctor(system-int32-system-int32-system-double-system-double-system-windows-media-pixelformat-system-windows-media-imaging-bitmappalette)

            // Also see: https://en.wikipedia.org/wiki/Endianness - UInt is in big endian format - but because BitConverter.GetBytes adepts the value to machine architecture (most are little-endian) the color1Bytes array is in little-endian format

            byte newR = (byte)(color1Bytes[2] * rest + color2Bytes[2] * restValue);
            byte newG = (byte)(color1Bytes[1] * rest + color2Bytes[1] * restValue);
            byte newB = (byte)(color1Bytes[0] * rest + color2Bytes[0] * restValue);

            return Color.FromRgb(newR, newG, newB);
        }

        /// <summary>
        /// RefreshGeometry is used from classes that inherit from ModelVisual3D3.
        /// It is called when one of the dependency property that has property changed handler set to OnGeometryPropertyChanged is changed.
        /// </summary>
        protected override void RefreshGeometry()
        {
            if (isInitializing) // defined in BaseVisual3D
                return;

            UpdateContent();

            UpdateTransform();
        }

        /// <summary>
        /// RefreshMaterial is called from Material and BackMaterial changed event handler - OnMaterialPropertyChanged.
        /// It is available to inherited classes to act on material changed but still without regenerating geometry.
        /// </summary>
        protected override void RefreshMaterial()
        {
            if (isInitializing || _solidGeometry3D == null)
                return;

            if (_solidGeometry3D.Material != Material)
                _solidGeometry3D.Material = Material;

            if (_solidGeometry3D.BackMaterial != BackMaterial)
                _solidGeometry3D.BackMaterial = BackMaterial;
        }

        /// <summary>
        /// Updates the mesh with the new data.
        /// </summary>
        public void UpdateContent()
        {
            _heightMapMesh3D = new HeightMapMesh3D(new Point3D(0, 0, 0), new Size3D(1, 1, 1), HeightData, UseHeightValuesAsTextureCoordinates);

            if (_isMinValueCustom || _isMaxValueCustom)
                _heightMapMesh3D.SetCustomMinMaxValues(MinValue, MaxValue);


            // Then create new geometries
            if (IsSolidSurfaceShown)
            {
                _solidGeometry3D = new GeometryModel3D(_heightMapMesh3D.Geometry, Material);

                if (BackMaterial != null)
                    _solidGeometry3D.BackMaterial = BackMaterial;
            }
            else
            {
                _solidGeometry3D = null;
            }

            if (IsWireframeShown)
            {
                _wireframeGeometry3D = CreateWireframeGeometry();
            }
            else
            {
                _wireframeGeometry3D = null;
            }


            if (IsSolidSurfaceShown && IsWireframeShown)
            {
                var model3DGroup = new Model3DGroup();
                model3DGroup.Children.Add(_solidGeometry3D);
                model3DGroup.Children.Add(_wireframeGeometry3D);

                Content = model3DGroup;
            }
            else if (IsSolidSurfaceShown)
            {
                Content = _solidGeometry3D;
            }
            else if (IsWireframeShown)
            {
                Content = _wireframeGeometry3D;
            }
            else
            {
                Content = null;
            }
        }

        private GeometryModel3D CreateWireframeGeometry()
        {
            var wireframe = Line3DFactory.CreateMultiLine3D(_heightMapMesh3D.GetWireframePositions(), WireframeThickness, WireframeColor, LineCap.Flat, LineCap.Flat, this);

            if (WireframeDistance != 0)
                wireframe.Transform = new TranslateTransform3D(0, WireframeDistance, 0);
            else
                wireframe.Transform = null;

            return wireframe;
        }

        /// <summary>
        /// CreateContourLinePositions method creates a new Point3DCollection object and fills it with position values for
        /// the line strips that represent contour lines.
        /// 
        /// The contourLineValues parameter accepts a collection of values from which the contour lines are calculated.
        /// If the contourLineValues is null, than the mehtod returns null.
        /// 
        /// The positions in the Point3DCollection are connected to contour lines as line-strips. When used for 3D line rendering
        /// separate the contour lines (line strips) from each other with Int32.MaxValue or -1 (uint).
        /// This value is handled as the restart index marker and the line building is restarted at the next vertex.
        /// </summary>
        /// <param name="yOffset">optional y offset in World coordinate system</param>
        /// <param name="contourLineValues">An array with contour line values</param>
        /// <returns>Returns a Point3DCollection object that contains position values for the line strips that represent contour lines.</returns>
        public Point3DCollection CreateContourLinePositions(double[] contourLineValues, double yOffset = 0)
        {
            if (contourLineValues == null)
                return null;

            var heightValues = GetPositionValues(); // Array of normalized height values
            if (heightValues == null)
                return null;

            var contourLines = new ContourLinesFactory(contourLineValues);

            var positions = contourLines.CreateContourLinePositions(_heightMapMesh3D.Geometry.Positions, _heightMapMesh3D.Geometry.TriangleIndices, heightValues); // Normalized values are used

            double centerPosX   = CenterPosition.X;
            double centerPosY   = CenterPosition.Y - yOffset;
            double centerPosZ   = CenterPosition.Z;
            double heightWidth  = Size.X;
            double heightHeight = Size.Y;
            double heightDepth  = Size.Z;

            for (var i = 0; i < positions.Count; i++)
            {
                Point3D oneP = positions[i];
                positions[i] = new Point3D(oneP.X * heightWidth - centerPosX, 
                    oneP.Y * heightHeight - centerPosY, 
                    oneP.Z * heightDepth - centerPosZ);
            }

            return positions;
        }

        /// <summary>
        /// This method is similar to ContourLinesUtils.CreateContourLinePositions but instead of filling one Point3DCollection with all the positions
        /// an array of Point3DCollection is returned contains positions of individual contour lines.
        /// </summary>
        /// <param name="yOffset">optional y offset in World coordinate system</param>
        /// <param name="contourLineValues">An array with contour line values</param>
        public Point3DCollection[] CreateMultiContourLinePositions(double[] contourLineValues, double yOffset = 0)
        {
            if (contourLineValues == null)
                return null;

            var heightValues = GetPositionValues(); // Array of normalized height values
            if (heightValues == null)
                return null;

            var contourLines = new ContourLinesFactory(contourLineValues);

            var positions = contourLines.CreateMultiContourLinePositions(_heightMapMesh3D.Geometry.Positions, _heightMapMesh3D.Geometry.TriangleIndices, heightValues); 

            double centerPosX = CenterPosition.X;
            double centerPosY = CenterPosition.Y - yOffset;
            double centerPosZ = CenterPosition.Z;

            double heightWidth  = Size.X;
            double heightHeight = Size.Y;
            double heightDepth  = Size.Z;

            for (var i = 0; i < positions.Length; i++)
            {
                Point3DCollection oneCollection = positions[i];

                for (var j = 0; j < oneCollection.Count; j++)
                {
                    Point3D oneP = oneCollection[j];
                    oneCollection[j] = new Point3D(oneP.X * heightWidth - centerPosX, 
                        oneP.Y * heightHeight - centerPosY, 
                        oneP.Z * heightDepth - centerPosZ);
                }
            }

            return positions;
        }



        /// <summary>
        /// This method returns a list of height values from the HeightData. When needed the values can also be transformed
        /// with the optional offset and scale parameters.
        /// </summary>
        /// <param name="offset">optional offset</param>
        /// <param name="scale">optional scale</param>
        /// <returns>A list with height values multiplied by scale and increased by offset.</returns>
        public List<double> GetPositionValues(double offset = 0, double scale = 1)
        {
            double[,] localHeightValues = HeightData;
        
            if (localHeightValues == null)
                return null;
        
            int heightValuesWidth  = localHeightValues.GetUpperBound(0) + 1;
            int heightValuesHeight = localHeightValues.GetUpperBound(1) + 1;
        
            var positions = new List<double>(heightValuesWidth * heightValuesHeight);
        
            for (int x = 0; x < heightValuesWidth; x++)
            {
                for (int z = 0; z < heightValuesHeight; z++)
                {
                    positions.Add(localHeightValues[x, z] * scale + offset);
                }
            }

            return positions;
        }


        private GeometryModel3D _wireframeGeometry3D;
        private GeometryModel3D _solidGeometry3D;
        private Transform3DGroup _actualT3D;
        private TranslateTransform3D _translateTransform;
        private ScaleTransform3D _scaleTransform;

        private HeightMapMesh3D _heightMapMesh3D;



        private void UpdateTransform()
        {
            if (CenterPosition.X == 0 && CenterPosition.Y == 0 && CenterPosition.Z == 0)
            {
                _translateTransform = null;
            }
            else
            {
                if (_translateTransform != null)
                {
                    _translateTransform.OffsetX = -CenterPosition.X;
                    _translateTransform.OffsetY = -CenterPosition.Y;
                    _translateTransform.OffsetZ = -CenterPosition.Z;
                }
                else
                {
                    _translateTransform = new TranslateTransform3D(-CenterPosition.X, -CenterPosition.Y, -CenterPosition.Z);
                }
            }

            if (Size.X == 0 && Size.Y == 0 && Size.Z == 0)
            {
                _scaleTransform = null;
            }
            else
            {
                if (_scaleTransform != null)
                {
                    _scaleTransform.ScaleX = Size.X;
                    _scaleTransform.ScaleY = Size.Y;
                    _scaleTransform.ScaleZ = Size.Z;
                }
                else
                {
                    _scaleTransform = new ScaleTransform3D(Size.X, Size.Y, Size.Z);
                }
            }

            if (_translateTransform != null && _scaleTransform != null)
            {
                _actualT3D = new Transform3DGroup();
                _actualT3D.Children.Add(_scaleTransform);
                _actualT3D.Children.Add(_translateTransform);

                Transform = _actualT3D;
            }
            else
            {
                _actualT3D = null;

                if (_translateTransform != null)
                {
                    Transform = _translateTransform;
                }
                else if (_scaleTransform != null)
                {
                    Transform = _scaleTransform;
                }
                else
                {
                    Transform = null;
                }
            }
        }
    }
}
