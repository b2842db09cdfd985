using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Elvozo.Meshes;

/// <summary>
/// Represents a 3D mesh with a grid and height data.
/// </summary>
public class HeightMapMesh3D : IMesh3D
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Point3D _centerPosition;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Size3D _size;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double[,] _heightData;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly bool _useHeightValuesAsTextureCoordinates;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _dataWidth;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _dataDepth;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private MeshGeometry3D _geometry;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isDefaultGeometry;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _customMinValue;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _customMaxValue;

    /// <summary>
    /// Gets the mesh geometry of this object.
    /// </summary>
    /// <value>The mesh geometry.</value>
    public MeshGeometry3D Geometry
    {
        get
        {
            if (_geometry == null)
                CreateHeightMap();

            return _geometry;
        }
    }

    /// <summary>
    /// Initializes a new instance of the HeightMapMesh3D class.
    /// </summary>
    /// <param name="centerPosition">Position of the mesh in 3D world - this position is on the center in x and z dimension and on the bottom of the mesh.</param>
    /// <param name="size">Size of the mesh in 3D world. Size.Depth is used only for correct BoundingBox calculation.</param>
    /// <param name="heightData">Two dimensional array with height map data.</param>
    /// <param name="useHeightValuesAsTextureCoordinates">If set to true the height values are normalized to 0 and 1 and are used as texture coordinates.</param>
    public HeightMapMesh3D(Point3D centerPosition, Size3D size, double[,] heightData, bool useHeightValuesAsTextureCoordinates = false)
    {
        _centerPosition = centerPosition;
        _size = size;
        _heightData = heightData;
        _useHeightValuesAsTextureCoordinates = useHeightValuesAsTextureCoordinates;
        _customMinValue = double.NaN;
        _customMaxValue = double.NaN;
    }


    /// <summary>
    /// Sets the values that are used instead of the data minimum and maximum when height values are normalized to texture coordinates
    /// (used only when useHeightValuesAsTextureCoordinates is true). A NaN value means that the data minimum or maximum is used.
    /// </summary>
    /// <param name="minValue">The height value that is treated as the lowest value</param>
    /// <param name="maxValue">The height value that is treated as the highest value</param>
    public void SetCustomMinMaxValues(double minValue, double maxValue)
    {
        _customMinValue = minValue;
        _customMaxValue = maxValue;
    }

    /// <summary>
    /// Replaces the height data values - keeping the same mesh resolution. The dimensions of the new data must be the same as the dimensions of the existing data.
    /// </summary>
    /// <param name="newHeightData">Two dimensional array with new height map data.</param>
    /// <exception cref="ArgumentException">The dimensions of the newGridData array must be the same as dimensions of the existing GridData array.</exception>
    public void UpdateHeight(double[,] newHeightData)
    {
        _heightData = newHeightData;

        if (_geometry == null || _isDefaultGeometry) // Geometry not yet created or we need a new heightmap
        {
            CreateHeightMap();
        }
        else
        {
            var dataWidth  = _dataWidth;
            var dataDepth  = _dataDepth;

            if (dataWidth != newHeightData.GetUpperBound(0) + 1 || dataDepth != newHeightData.GetUpperBound(1) + 1)
                throw new ArgumentException("The dimensions of the newGridData array must be the same as dimensions of the existing GridData array.");

            var positions = new Point3DCollection(dataWidth * dataDepth);

            // Prepare values for faster calculation
            var gridCellSizeX  = _size.X / (dataWidth - 1);
            var gridCellSizeZ  = _size.Z / (dataDepth - 1);
            var minX           = _centerPosition.X - _size.X / 2;
            var sizeY          = _size.Y;
            var centerY        = _centerPosition.Y;

            var x = minX;

            for (var i = 0; i < dataWidth; i++)
            {
                var z = _centerPosition.Z - _size.Z / 2;

                for (var j = 0; j < dataDepth; j++)
                {
                    positions.Add(new Point3D(x, (newHeightData[i, j] * sizeY) + centerY, z));
                    z += gridCellSizeZ;
                }

                x += gridCellSizeX;
            }

            _geometry.Positions = positions;

            if (_useHeightValuesAsTextureCoordinates) // texture coordinates are normalized heights: take them from a mesh of the new data, keep this MeshGeometry3D
            {
                var geometry = _geometry;
                CreateHeightMap();
                geometry.TextureCoordinates = _geometry.TextureCoordinates;
                _geometry = geometry;
            }
        }
    }

    /// <summary>
    /// Returns a list of points that can be used to create a wireframe for this geometry.
    /// Every two points in the returned list represent one line in the wireframe.
    /// </summary>
    /// <returns>List of Point3D - every two points represent one line of the wireframe of the provided geometry</returns>
    public System.Collections.Generic.List<Point3D> GetWireframePositions()
    {
        if (_geometry == null)
            CreateHeightMap();

        var geometryPositions = _geometry?.Positions;

        if (_geometry == null || geometryPositions == null || geometryPositions.Count == 0)
            return null;

        int dataWidth;
        int dataDepth;

        dataWidth = _dataWidth;
        dataDepth = _dataDepth;


        var wireframePositions = new System.Collections.Generic.List<Point3D>((dataWidth - 1) * dataDepth * 2 + (dataDepth - 1) * dataWidth * 2);

        int i;
        for (var x = 0; x < dataWidth; x++)
        {
            i = x * dataDepth;

            wireframePositions.Add(geometryPositions[i]);

            for (var z = 1; z < dataDepth - 1; z++) // Skip first and last item that are added below
            {
                i++;

                wireframePositions.Add(geometryPositions[i]);
                wireframePositions.Add(geometryPositions[i]);
            }

            wireframePositions.Add(geometryPositions[i + 1]);
        }

        for (var z = 0; z < dataDepth; z++)
        {
            i = z;

            wireframePositions.Add(geometryPositions[i]);

            for (var x = 1; x < dataWidth - 1; x++) // Skip first and last item that are added below
            {
                i += dataDepth;

                wireframePositions.Add(geometryPositions[i]);
                wireframePositions.Add(geometryPositions[i]);
            }

            wireframePositions.Add(geometryPositions[i + dataDepth]);
        }

        return wireframePositions;
    }


    private void CreateHeightMap()
    {
        if (_heightData == null)
        {
            if (!_isDefaultGeometry)
            {
                _geometry = new PlaneMesh3D(_centerPosition, Elvozo.Common.Constants.UpVector, new Vector3D(0, 0, -1), new Size(_size.X, _size.Z), 1, 1).Geometry;
                _isDefaultGeometry = true;
            }

            return;
        }

        var dataWidth = _heightData.GetUpperBound(0) + 1;
        var dataDepth = _heightData.GetUpperBound(1) + 1;

        _dataWidth = dataWidth;
        _dataDepth = dataDepth;

        // Prepare values for faster calculation
        var gridCellSizeX = _size.X / (dataWidth - 1);
        var gridCellSizeZ = _size.Z / (dataDepth - 1);

        var positions = new Point3DCollection(dataWidth * dataDepth);
        var texCoords = new PointCollection(dataWidth * dataDepth);
        var triangleIndices = new Int32Collection((dataWidth - 1) * (dataDepth - 1) * 2 * 3); // 2*3 for two triangles for each quad

        var minX = _centerPosition.X - _size.X / 2;
        var sizeY = _size.Y;
        var centerY = _centerPosition.Y;

        var x = minX;

        for (var i = 0; i < dataWidth; i++)
        {
            var z = _centerPosition.Z - _size.Z / 2;

            for (var j = 0; j < dataDepth; j++)
            {
                var height = _heightData[i, j];

                positions.Add(new Point3D(x, (height * sizeY) + centerY, z));

                z += gridCellSizeZ;
            }

            x += gridCellSizeX;
        }

        if (_useHeightValuesAsTextureCoordinates)
        {
            // First write height values to texCoords array
            double minHeightValue, maxHeightValue;

            if (double.IsNaN(_customMinValue) || double.IsNaN(_customMaxValue))
            {
                GetDataMinAndMaxValue(_heightData, out var minValue, out var maxValue);

                minHeightValue = double.IsNaN(_customMinValue) ? minValue : _customMinValue;
                maxHeightValue = double.IsNaN(_customMaxValue) ? maxValue : _customMaxValue;
            }
            else
            {
                minHeightValue = _customMinValue;
                maxHeightValue = _customMaxValue;
            }

            var oneOverRange = 1 / (maxHeightValue - minHeightValue);

            for (var i = 0; i < dataWidth; i++)
            {
                for (var j = 0; j < dataDepth; j++)
                {
                    var normalizedHeightValue = (_heightData[i, j] - minHeightValue) * oneOverRange;

                    texCoords.Add(new Point(double.IsNaN(normalizedHeightValue) ? 0 : normalizedHeightValue, 0.5)); // NaN when all heights are equal
                }
            }
        }
        else
        {
            // Standard grid texture mapping
            var dataWidthMinus  = dataWidth - 1;
            var dataDepthMinus = dataDepth - 1;

            for (var i = 0; i < dataWidth; i++)
            {
                var normalizedI = i / (double)dataWidthMinus;

                for (var j = 0; j < dataDepth; j++)
                {
                    var normalizedJ = j / (double)dataDepthMinus;

                    texCoords.Add(new Point(normalizedI, normalizedJ));
                }
            }
        }

        // Add triangles
        for (var i = 0; i < dataWidth - 1; i++)
        {
            var ii  = i * dataDepth;
            var ip1 = (i + 1) * dataDepth; // Next i index

            for (var j = 0; j < dataDepth - 1; j++)
            {
                var jp1 = j + 1;

                // Add 2 triangles - each with 3 indexes -> add 6 indexes (Y+ up faces)
                if ((i + j) % 2 == 1)
                {
                    triangleIndices.Add(j + ii);
                    triangleIndices.Add(jp1 + ii);
                    triangleIndices.Add(j + ip1);

                    triangleIndices.Add(j + ip1);
                    triangleIndices.Add(jp1 + ii);
                    triangleIndices.Add(jp1 + ip1);
                }
                else
                {
                    triangleIndices.Add(j + ii);
                    triangleIndices.Add(jp1 + ii);
                    triangleIndices.Add(jp1 + ip1);

                    triangleIndices.Add(j + ii);
                    triangleIndices.Add(jp1 + ip1);
                    triangleIndices.Add(j + ip1);
                }
            }
        }

        _geometry = new MeshGeometry3D();
        _geometry.Positions = positions;
        _geometry.TextureCoordinates = texCoords;
        _geometry.TriangleIndices = triangleIndices;

        _isDefaultGeometry = false;
    }

    /// <summary>
    /// Creates a HeightTexture for the provided data and using the provided gradient.
    /// </summary>
    /// <param name="data">height data array</param>
    /// <param name="gradient">gradient that is used for color values.
    /// The gradient.StartPoint specified the start of the gradient (values in the data that are closest to the minValue) and
    /// gradient.EndPoin specifies the end of the gradient (values closest to the maxValue).
    /// </param>
    /// <returns>WriteableBitmap that has the dimensions as the provided data width and depth</returns>
    /// <exception cref="ArgumentNullException">The gradient parameter cannot be an null reference (Nothing in Visual Basic)</exception>
    /// <exception cref="ArgumentException">The data array must be initialized - it cannot be empty.</exception>
    public static WriteableBitmap CreateHeightTexture(double[,] data, LinearGradientBrush gradient)
    {
        GetDataMinAndMaxValue(data, out var minValue, out var maxValue);

        return CreateHeightTexture(data, minValue, maxValue, gradient);
    }


    /// <summary>
    /// Creates a HeightTexture for the provided data and using the provided gradient.
    /// </summary>
    /// <param name="data">height data array</param>
    /// <param name="minValue">data minimum (values below it will be clamped to this value)</param>
    /// <param name="maxValue">data maximum (values above it will be clamped to this value)</param>
    /// <param name="gradient">gradient that is used for color values.
    /// The gradient.StartPoint specified the start of the gradient (values in the data that are closest to the minValue) and
    /// gradient.EndPoin specifies the end of the gradient (values closest to the maxValue).
    /// </param>
    /// <returns>WriteableBitmap that has the dimensions as the provided data width and depth</returns>
    /// <exception cref="ArgumentNullException">The gradient parameter cannot be an null reference (Nothing in Visual Basic)</exception>
    /// <exception cref="ArgumentException">The data array must be initialized - it cannot be empty.</exception>
    public static WriteableBitmap CreateHeightTexture(double[,] data, double minValue, double maxValue, LinearGradientBrush gradient)
    {
        if (data == null || data.Length == 0)
            throw new ArgumentException("The data array must be initialized - it cannot be empty.", nameof(data));

        if (gradient == null)
            throw new ArgumentNullException(nameof(gradient), "The gradient parameter cannot be an null reference (Nothing in Visual Basic)");

        var gradientColorsUIntArray = GetGradientColorsUIntArray(gradient, 128);

        return CreateHeightTexture(data, minValue, maxValue, gradientColorsUIntArray);
    }

    /// <summary>
    /// Creates a HeightTexture for the provided data and using the provided gradient.
    /// </summary>
    /// <param name="data">height data array</param>
    /// <param name="gradientColorsArray">An array of colors (Int32) that represents a gradient. The value in an array
    /// starting with the value that is closest to the minValue. If you need texture also flipped on Y axis, then use
    /// HeightMapMesh3D.GetGradientColorsUIntArray(LinearGradientBrush gradient, byteArrayCount) to create gradientColorsArray and
    /// simply reverse the order in the array.
    /// </param>
    /// <returns>WriteableBitmap that has the dimensions as the provided data width and depth</returns>
    public static WriteableBitmap CreateHeightTexture(double[,] data, uint[] gradientColorsArray)
    {
        GetDataMinAndMaxValue(data, out var minValue, out var maxValue);

        return CreateHeightTexture(data, minValue, maxValue, gradientColorsArray);
    }

    /// <summary>
    /// Creates a HeightTexture for the provided data and using the provided gradient.
    /// </summary>
    /// <param name="data">height data array</param>
    /// <param name="minValue">data minimum (values below it will be clamped to this value)</param>
    /// <param name="maxValue">data maximum (values above it will be clamped to this value)</param>
    /// <param name="gradientColorsArray">An array of colors (Int32) that represents a gradient. The value in an array
    /// starting with the value that is closest to the minValue. If you need texture also flipped on Y axis, then use
    /// HeightMapMesh3D.GetGradientColorsUIntArray(LinearGradientBrush gradient, byteArrayCount) to create gradientColorsArray and
    /// simply reverse the order in the array.
    /// </param>
    /// <returns>WriteableBitmap that has the dimensions as the provided data width and depth</returns>
    public static WriteableBitmap CreateHeightTexture(double[,] data, double minValue, double maxValue, uint[] gradientColorsArray)
    {
        var dataWidth = data.GetUpperBound(0) + 1;
        var dataDepth = data.GetUpperBound(1) + 1;

        var area = new Int32Rect(0, 0, dataWidth, dataDepth);

        var lastNumber                   = gradientColorsArray.Length - 1;
        var gradientColorsArrayLengthM1 = gradientColorsArray.Length - 1d;

        var bitmap = new WriteableBitmap(dataWidth, dataDepth, 96d, 96d, PixelFormats.Pbgra32, null);

        bitmap.Lock();

        var pixels = new uint[dataWidth * dataDepth];

        var oneOverRange = 1 / (maxValue - minValue);

        var pixelIndex = 0;

        for (var y = 0; y < dataDepth; y++)
        {
            for (var x = 0; x < dataWidth; x++)
            {
                var normalizedHeightValue = (int)System.Math.Round((data[x, y] - minValue) * oneOverRange * gradientColorsArrayLengthM1);

                if (normalizedHeightValue < 0)
                    normalizedHeightValue = 0;
                else if (normalizedHeightValue > lastNumber)
                    normalizedHeightValue = lastNumber;

                pixels[pixelIndex] = gradientColorsArray[normalizedHeightValue];

                pixelIndex++;
            }
        }

        bitmap.WritePixels(area, pixels, dataWidth * 4, 0);

        bitmap.Unlock();

        return bitmap;
    }


    /// <summary>
    /// Call this method to get a Color array from a gradient
    /// </summary>
    /// <param name="gradient">gradient</param>
    /// <param name="arrayCount">number of values to returned in the array</param>
    public static System.Windows.Media.Color[] GetGradientColorsArray(LinearGradientBrush gradient, int arrayCount)
    {
        var gradientColorArray = GetGradientColorsUIntArray(gradient, arrayCount);

        var colorValues = new System.Windows.Media.Color[arrayCount];

        for (var i = 0; i < arrayCount; i++)
        {
            var uIntColor = gradientColorArray[i];

            var color = System.Windows.Media.Color.FromArgb((byte)((uIntColor & 0xff000000L) >> 24),
                (byte)((uIntColor & 0xff0000L) >> 16),
                (byte)((uIntColor & 0xff00L) >> 8),
                (byte)(uIntColor & 0xffL));

            colorValues[i] = color;
        }

        return colorValues;
    }

    /// <summary>
    /// Call this method to get a Int32 array from a gradient
    /// </summary>
    /// <param name="gradient">gradient</param>
    /// <param name="arrayCount">number of values to returned in the array</param>
    public static uint[] GetGradientColorsUIntArray(LinearGradientBrush gradient, int arrayCount)
    {
        var uIntGradientArray = new uint[arrayCount];

        var gradientColor = gradient.Clone();

        gradientColor.StartPoint = new Point(0, 0);
        gradientColor.EndPoint   = new Point(1, 0);


        var tempRectangle = new System.Windows.Shapes.Rectangle
        {
            Width = arrayCount,
            Height = 1,
            Fill = gradientColor
        };

        tempRectangle.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        tempRectangle.Arrange(new Rect(new Point(0, 0), tempRectangle.DesiredSize));

        var bitmap = new RenderTargetBitmap(arrayCount, 1, 96d, 96d, PixelFormats.Pbgra32);

        bitmap.Render(tempRectangle);

        bitmap.CopyPixels(uIntGradientArray, arrayCount * 4, 0);

        return uIntGradientArray;

    }

    /// <summary>
    /// Call this method to create a texture from the provided gradient that can be used to color the terrain based on height values.
    /// If you need texture also flipped on Y axis, then use
    /// HeightMapMesh3D.GetGradientColorsUIntArray(LinearGradientBrush gradient, byteArrayCount) to create gradientColorsArray and
    /// simply reverse the order in the array.
    /// </summary>
    /// <param name="gradient">gradient</param>
    /// <param name="textureWidth">width of the created texture</param>
    public static WriteableBitmap CreateGradientTexture(LinearGradientBrush gradient, int textureWidth)
    {
        var gradientColorArray = GetGradientColorsUIntArray(gradient, textureWidth);

        var bitmap = new WriteableBitmap(textureWidth, 1, 96d, 96d, PixelFormats.Pbgra32, null);

        bitmap.Lock();

        var area = new Int32Rect(0, 0, textureWidth, 1);

        bitmap.WritePixels(area, gradientColorArray, textureWidth * 4, 0);

        bitmap.Unlock();

        return bitmap;
    }

    /// <summary>
    /// GetDataMinAndMaxValue method returns the minimum and maximum value in the heightMap.
    /// </summary>
    /// <param name="data">Two dimensional array with height map data.</param>
    /// <param name="minValue">Returns the minimum value in the height map data</param>
    /// <param name="maxValue">Returns the maximum value in the height map data</param>
    public static void GetDataMinAndMaxValue(double[,] data, out double minValue, out double maxValue)
    {
        var dataWidth  = data.GetUpperBound(0) + 1;
        var dataDepth = data.GetUpperBound(1) + 1;

        minValue = double.MaxValue;
        maxValue = double.MinValue;

        double v;

        for (var z = 0; z < dataDepth; z++)
        {
            for (var x = 0; x < dataWidth; x++)
            {
                v = data[x, z];

                if (v > maxValue)
                    maxValue = v;

                if (v < minValue)
                    minValue = v;
            }
        }
    }
}
