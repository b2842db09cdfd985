using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Meshes;
using Elvozo.Utilities;
using Elvozo.Visuals;

namespace Elvozo.Models;

/// <summary>
/// Line3DFactory creates the models of 3D lines: meshes that are kept facing the camera (registered with LinesUpdater)
/// and, when the DirectX engine is used (WriteLineInfoTag), the line data that the engine renders as screen space lines.
/// Positions of separate lines are given in pairs (start and end of each line); positions of a polyline are given one after another.
/// </summary>
public static class Line3DFactory
{
    /// <summary>
    /// When true, the line data for the DirectX engine is written to the Tag of the line models (set by the engine's DXView).
    /// </summary>
    public static bool WriteLineInfoTag;

    private const double DefaultMiterLimit = 2.0;

    #region Line models

    /// <summary>
    /// Creates the model of one line.
    /// </summary>
    public static Model3D CreateLine3D(Point3D startPosition, Point3D endPosition, double thickness, Color color, LineCap startLineCap, LineCap endLineCap, Visual3D parentVisual)
    {
        return GetLineModel(startPosition, endPosition, thickness, color, startLineCap, endLineCap, false, parentVisual, null);
    }

    /// <summary>
    /// Creates the model of one line (parentViewport3D is used when the parentVisual is not yet in a Viewport3D).
    /// </summary>
    public static Model3D GetLineModel(Point3D startPosition, Point3D endPosition, double thickness, Color color, LineCap startLineCap, LineCap endLineCap,
                                       bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateLineModel(new List<Point3D> { startPosition, endPosition }, isPolyLine: false, isClosed: false, thickness, color, startLineCap, endLineCap, DefaultMiterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of a polyline.
    /// </summary>
    public static Model3D CreatePolyLine3D(Point3DCollection positions, double thickness, Color color, bool isClosed, LineCap startLineCap, LineCap endLineCap, Visual3D parentVisual)
    {
        return CreateLineModel(positions, isPolyLine: true, isClosed, thickness, color, startLineCap, endLineCap, DefaultMiterLimit, parentVisual, null);
    }

    /// <summary>
    /// Creates the model of separate lines (positions in pairs).
    /// </summary>
    public static GeometryModel3D CreateMultiLine3D(IList<Point3D> positions, double thickness, Color color, LineCap startLineCap, LineCap endLineCap, Visual3D parentVisual)
    {
        return CreateLineModel(positions, isPolyLine: false, isClosed: false, thickness, color, startLineCap, endLineCap, DefaultMiterLimit, parentVisual, null);
    }

    /// <summary>
    /// Creates the model of separate lines (positions in pairs).
    /// </summary>
    public static GeometryModel3D CreateMultiLine3D(IList<Point3D> positions, double thickness, Color color, LineCap startLineCap, LineCap endLineCap,
                                            bool isLineClosed, object lineSegmentInfoUri, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateLineModel(positions, isPolyLine: false, isLineClosed, thickness, color, startLineCap, endLineCap, DefaultMiterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of separate lines (positions in pairs).
    /// </summary>
    public static Model3D Create3DLineModel(IList<Point3D> positions, double thickness, Color color, LineCap startLineCap, LineCap endLineCap,
                                            bool isLineClosed, object lineSegmentInfoUri, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateMultiLine3D(positions, thickness, color, startLineCap, endLineCap, isLineClosed, lineSegmentInfoUri, alwaysCreateLine3D, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of separate lines (positions in pairs).
    /// </summary>
    public static Model3D CreateLines3D(IList<Point3D> positions, double thickness, Color color, LineCap startLineCap, LineCap endLineCap,
                                        bool isLineClosed, object lineSegmentInfoUri, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateMultiLine3D(positions, thickness, color, startLineCap, endLineCap, isLineClosed, lineSegmentInfoUri, alwaysCreateLine3D, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of polylines (each collection is one polyline; the polylines are joined with the miter joint up to miterLimit).
    /// </summary>
    public static Model3D CreateLines3D(IList<Point3DCollection> polylines, double thickness, Color color, LineCap startLineCap, LineCap endLineCap,
                                        int joinType, double miterLimit, bool isLineClosed, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        var polylinesList = polylines.Where(p => p != null && p.Count > 1).Select(p => new List<Point3D>(p)).ToList();

        return CreatePolyLinesModel(polylinesList, isLineClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the GeometryModel3D of separate lines (positions in pairs).
    /// </summary>
    public static GeometryModel3D CreateLinesMeshGeometry(IList<Point3D> positions, double thickness, Color color, LineCap startLineCap, LineCap endLineCap,
                                                          bool isLineClosed, object lineSegmentInfoUri, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateLineModel(positions, isPolyLine: false, isLineClosed, thickness, color, startLineCap, endLineCap, DefaultMiterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of a polyline (isPolyLine true) or of separate lines (positions in pairs).
    /// </summary>
    public static Model3D CreateLineMesh(IList<Point3D> positions, double thickness, Color color, bool isPolyLine, bool isClosed, LineCap startLineCap, LineCap endLineCap,
                                         int joinType, double miterLimit, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateLineModel(positions, isPolyLine, isClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of a polyline (isPolyLine true) or of separate lines (positions in pairs).
    /// </summary>
    public static GeometryModel3D CreateLines(IList<Point3D> positions, double thickness, Color color, bool isPolyLine, bool isClosed, LineCap startLineCap, LineCap endLineCap,
                                              int joinType, double miterLimit, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        return CreateLineModel(positions, isPolyLine, isClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of an arc polyline from the arc positions.
    /// </summary>
    public static Model3D GetArcModel(IList<Point3D> arcPositions, double startAngle, double endAngle, int segments, double thickness, Color color,
                                      LineCap startLineCap, LineCap endLineCap, double miterLimit, bool alwaysCreateLine3D, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        // the arc is closed when it goes around the whole circle
        bool isClosed = Math.Abs(endAngle - startAngle) >= 360;

        return CreateLineModel(arcPositions, isPolyLine: true, isClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual, parentViewport3D);
    }

    /// <summary>
    /// Creates the model of the 3 axes (X, Y and Z lines with arrows) with the specified colors.
    /// </summary>
    public static Model3D CreateColoredAxis3D(double length, double thickness, Color xAxisColor, Color yAxisColor, Color zAxisColor, Visual3D parentVisual)
    {
        var origin = new Point3D(0, 0, 0);

        var axisModel = new Model3DGroup();
        axisModel.Children.Add(GetLineModel(origin, new Point3D(length, 0, 0), thickness, xAxisColor, LineCap.Flat, LineCap.ArrowAnchor, false, parentVisual, null));
        axisModel.Children.Add(GetLineModel(origin, new Point3D(0, length, 0), thickness, yAxisColor, LineCap.Flat, LineCap.ArrowAnchor, false, parentVisual, null));
        axisModel.Children.Add(GetLineModel(origin, new Point3D(0, 0, length), thickness, zAxisColor, LineCap.Flat, LineCap.ArrowAnchor, false, parentVisual, null));

        return axisModel;
    }

    /// <summary>
    /// Creates the model of the lines (positions in pairs) as 3D arrows (cylinders with cone heads); the thickness is the diameter of the lines.
    /// The arrow head is added at the line ends with an arrow cap.
    /// </summary>
    public static Model3D CreateCylinderArrowsModel(IList<Point3D> lines, double thickness, Color color, LineCap startCap, LineCap endCap)
    {
        var material = CreateLineMaterial(color);
        var arrowsModel = new Model3DGroup();

        double radius = thickness / 2;
        double arrowRadius = thickness * 2;
        const int segments = 12;

        for (int i = 0; i + 1 < lines.Count; i += 2)
        {
            var startPosition = lines[i];
            var endPosition = lines[i + 1];

            MeshGeometry3D mesh;
            if (endCap != LineCap.Flat)
            {
                mesh = new ArrowMesh3D(startPosition, endPosition, radius, arrowRadius, 45, segments, false).Geometry;
            }
            else if (startCap != LineCap.Flat)
            {
                mesh = new ArrowMesh3D(endPosition, startPosition, radius, arrowRadius, 45, segments, false).Geometry;
            }
            else
            {
                var tubeMesh = new TubeLineMesh3D(startPosition, endPosition, radius, segments, false);
                mesh = tubeMesh.Geometry;
            }

            arrowsModel.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
        }

        return arrowsModel;
    }

    /// <summary>
    /// Creates the closed rectangle lines (lineCountZ lines) of a rectangle whose top left corner is at the specified position.
    /// </summary>
    public static GeometryModel3D CreateClosedBoxLines(Point3D topLeftPosition, Size size, Vector3D widthDirection, Vector3D heightDirection, double thickness, Color color,
                                                       int lineCountZ, bool isScreenSpaceLine, BaseVisual3D parentVisual3D, object baseLine3D)
    {
        widthDirection.Normalize();
        heightDirection.Normalize();

        var centerPosition = topLeftPosition + widthDirection * (size.Width / 2) - heightDirection * (size.Height / 2);

        // lineCountZ sides of the rectangle are shown (4 for the whole rectangle)
        var linePositions = GetEdgePositions(CreateRectanglePositions(centerPosition, size, widthDirection, heightDirection), lineCountZ);

        return CreateLineModel(linePositions, isPolyLine: false, isClosed: false, thickness, color, LineCap.Flat, LineCap.Flat, DefaultMiterLimit, parentVisual3D, null);
    }

    #endregion

    #region Materials

    /// <summary>
    /// Creates the material of the lines: the color is emissive, so the lines are not shaded by the lights.
    /// </summary>
    public static Material CreateLineMaterial(Color color)
    {
        var materialGroup = new MaterialGroup();
        materialGroup.Children.Add(new DiffuseMaterial(Brushes.Black));
        materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(color)));
        materialGroup.Freeze();

        return materialGroup;
    }

    /// <summary>
    /// Creates the material of the wireframe lines.
    /// </summary>
    public static Material CreateWireframeMaterial(Color color)
    {
        return CreateLineMaterial(color);
    }

    #endregion

    #region Positions

    /// <summary>
    /// Returns the 4 corners of a rectangle (top left, top right, bottom right, bottom left) whose center is at the position.
    /// </summary>
    public static Point3DCollection CreateRectanglePositions(Point3D position, Size size, Vector3D widthDirection, Vector3D heightDirection)
    {
        widthDirection.Normalize();
        heightDirection.Normalize();

        var widthVector = widthDirection * size.Width;
        var heightVector = heightDirection * size.Height;
        var topLeftPosition = position - widthVector / 2 + heightVector / 2;

        return new Point3DCollection(4)
        {
            topLeftPosition,
            topLeftPosition + widthVector,
            topLeftPosition + widthVector - heightVector,
            topLeftPosition - heightVector
        };
    }

    /// <summary>
    /// Returns the positions (in pairs) of the 12 edges of a box.
    /// </summary>
    public static Point3DCollection CreateWireBox(Point3D centerPosition, Size3D size)
    {
        return CreateBoxCorners(centerPosition, size);
    }

    /// <summary>
    /// Returns the positions (in pairs) of the 12 edges of a box: the 4 top edges, the 4 bottom edges and the 4 vertical edges.
    /// </summary>
    public static Point3DCollection CreateBoxCorners(Point3D centerPosition, Size3D size)
    {
        double x1 = centerPosition.X - size.X / 2, x2 = centerPosition.X + size.X / 2;
        double y1 = centerPosition.Y - size.Y / 2, y2 = centerPosition.Y + size.Y / 2;
        double z1 = centerPosition.Z - size.Z / 2, z2 = centerPosition.Z + size.Z / 2;

        var top = new[] { new Point3D(x1, y2, z1), new Point3D(x2, y2, z1), new Point3D(x2, y2, z2), new Point3D(x1, y2, z2) };
        var bottom = new[] { new Point3D(x1, y1, z1), new Point3D(x2, y1, z1), new Point3D(x2, y1, z2), new Point3D(x1, y1, z2) };

        var positions = new Point3DCollection(24);

        for (int i = 0; i < 4; i++)
        {
            positions.Add(top[i]);
            positions.Add(top[(i + 1) % 4]);
        }

        for (int i = 0; i < 4; i++)
        {
            positions.Add(bottom[i]);
            positions.Add(bottom[(i + 1) % 4]);
        }

        for (int i = 0; i < 4; i++)
        {
            positions.Add(top[i]);
            positions.Add(bottom[i]);
        }

        return positions;
    }

    /// <summary>
    /// Returns the positions (in pairs) of 3 lines (along the X, Y and Z axis) with the specified length that cross at the position.
    /// </summary>
    public static Point3DCollection CreateWireCross(Point3D position, double linesLength)
    {
        double half = linesLength / 2;

        return new Point3DCollection(6)
        {
            position - new Vector3D(half, 0, 0), position + new Vector3D(half, 0, 0),
            position - new Vector3D(0, half, 0), position + new Vector3D(0, half, 0),
            position - new Vector3D(0, 0, half), position + new Vector3D(0, 0, half)
        };
    }

    /// <summary>
    /// Returns the positions (in pairs) of the X, Y and Z axis lines that start at (0, 0, 0).
    /// </summary>
    public static Point3DCollection CreateDefaultAxisPoints(double lineLength)
    {
        var origin = new Point3D(0, 0, 0);

        return new Point3DCollection(6)
        {
            origin, new Point3D(lineLength, 0, 0),
            origin, new Point3D(0, lineLength, 0),
            origin, new Point3D(0, 0, lineLength)
        };
    }

    /// <summary>
    /// Adds the positions (in pairs) of the lines of a grid with the specified number of cells to gridPoints.
    /// </summary>
    public static void CreateWireGridPoints(Point3D centerPosition, Size size, int widthCellsCount, int heightCellsCount, Vector3D widthDirection, Vector3D heightDirection, Point3DCollection gridPoints)
    {
        CreateWireGridPoints(centerPosition, size, widthCellsCount, heightCellsCount, widthDirection, heightDirection, 0, gridPoints, null);
    }

    /// <summary>
    /// Adds the positions (in pairs) of the lines of a grid with the specified number of cells:
    /// each majorLinesFrequency-th line (and the border lines) goes to gridMajorPoints, the other lines to gridPoints.
    /// With majorLinesFrequency 0 or gridMajorPoints null all lines go to gridPoints.
    /// </summary>
    public static void CreateWireGridPoints(Point3D centerPosition, Size size, int widthCellsCount, int heightCellsCount, Vector3D widthDirection, Vector3D heightDirection,
                                            int majorLinesFrequency, Point3DCollection gridPoints, Point3DCollection gridMajorPoints)
    {
        widthDirection.Normalize();
        heightDirection.Normalize();

        var widthVector = widthDirection * size.Width;
        var heightVector = heightDirection * size.Height;

        var bottomLeft = centerPosition - widthVector / 2 - heightVector / 2;

        for (int i = 0; i <= widthCellsCount; i++)
        {
            var start = bottomLeft + widthVector * ((double)i / widthCellsCount);
            AddGridLine(start, start + heightVector, i, widthCellsCount, majorLinesFrequency, gridPoints, gridMajorPoints);
        }

        for (int i = 0; i <= heightCellsCount; i++)
        {
            var start = bottomLeft + heightVector * ((double)i / heightCellsCount);
            AddGridLine(start, start + widthVector, i, heightCellsCount, majorLinesFrequency, gridPoints, gridMajorPoints);
        }
    }

    /// <summary>
    /// Returns the positions (in pairs) of the lines around the edges of a grid (the lines that a closed WireGridVisual3D adds).
    /// </summary>
    public static Point3DCollection CreateArrows(Point3D centerPosition, Size size, Vector3D widthDirection, Vector3D heightDirection)
    {
        return GetEdgePositions(CreateRectanglePositions(centerPosition, size, widthDirection, heightDirection), 4);
    }

    // Returns the positions (in pairs) of the first edgesCount edges of the closed polygon.
    private static Point3DCollection GetEdgePositions(Point3DCollection corners, int edgesCount)
    {
        var edgePositions = new Point3DCollection(edgesCount * 2);
        for (int i = 0; i < edgesCount && i < corners.Count; i++)
        {
            edgePositions.Add(corners[i]);
            edgePositions.Add(corners[(i + 1) % corners.Count]);
        }

        return edgePositions;
    }

    private static void AddGridLine(Point3D start, Point3D end, int lineIndex, int cellsCount, int majorLinesFrequency, Point3DCollection gridPoints, Point3DCollection gridMajorPoints)
    {
        bool isMajor = gridMajorPoints != null && majorLinesFrequency > 0 &&
                       (lineIndex % majorLinesFrequency == 0 || lineIndex == cellsCount);

        var targetPoints = isMajor ? gridMajorPoints : gridPoints;
        targetPoints.Add(start);
        targetPoints.Add(end);
    }

    #endregion

    #region Line model creation

    private static GeometryModel3D CreateLineModel(IList<Point3D> positions, bool isPolyLine, bool isClosed, double thickness, Color color,
                                                   LineCap startLineCap, LineCap endLineCap, double miterLimit, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        var positionsList = new List<Point3D>(positions ?? Array.Empty<Point3D>());

        if (isPolyLine)
            return CreatePolyLinesModel(new List<List<Point3D>> { positionsList }, isClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual, parentViewport3D);

        var lineMesh = new CappedLineMesh(positionsList, thickness, startLineCap, endLineCap, parentVisual, parentViewport3D);

        return CreateLineGeometryModel(lineMesh, positionsList, isPolyLine, isClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual);
    }

    private static GeometryModel3D CreatePolyLinesModel(List<List<Point3D>> polylines, bool isClosed, double thickness, Color color,
                                                        LineCap startLineCap, LineCap endLineCap, double miterLimit, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        var lineMesh = new ArrowLineMesh(polylines, thickness, isClosed, startLineCap, endLineCap, parentVisual, parentViewport3D)
        {
            MiterLimit = miterLimit
        };

        return CreateLineGeometryModel(lineMesh, polylines, isPolyLine: true, isClosed, thickness, color, startLineCap, endLineCap, miterLimit, parentVisual);
    }

    private static GeometryModel3D CreateLineGeometryModel(LineMeshBase lineMesh, object linePositions, bool isPolyLine, bool isClosed, double thickness, Color color,
                                                           LineCap startLineCap, LineCap endLineCap, double miterLimit, Visual3D parentVisual)
    {
        var material = CreateLineMaterial(color);

        var geometryModel3D = new GeometryModel3D
        {
            Geometry = lineMesh.Geometry,
            Material = material,
            BackMaterial = material
        };

        // the mesh is created and kept facing the camera by LinesUpdater
        LinesUpdater.Instance.RegisterMeshForLineMeshUpdate(lineMesh, geometryModel3D);

        if (WriteLineInfoTag)
            DxViewportHelper.SetLineInfo(geometryModel3D, color, thickness, isPolyLine, isClosed, startLineCap, endLineCap, miterLimit, Rect3D.Empty, linePositions);

        return geometryModel3D;
    }

    #endregion
}
