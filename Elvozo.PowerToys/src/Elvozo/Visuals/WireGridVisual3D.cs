/*
 * Builds a flat wire grid in 3D from a center point, a size, two direction vectors and cell
 * counts, optionally with a second set of thicker major lines and a border rectangle. Most
 * dependency properties are registered with OnPropertyChanged, while the two colors and
 * IsEmissiveMaterial have their own handlers. CreateModel builds the geometry either as quad
 * meshes made in this class (FixedMesh3DLines) or through Line3DFactory (ScreenSpace3DLines). The
 * geometries and the two materials it creates are kept in fields, so the color and material
 * handlers can swap materials in place instead of rebuilding the grid. GetMeshMaterial creates
 * materials lazily, and every geometry of the same kind shares them.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Animation;
using Elvozo.Common;
using Elvozo.Common.Cameras;
using Elvozo.Common.Models;
using Elvozo.Models;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Matrix = System.Windows.Media.Matrix;
using Rect = System.Windows.Rect;
using Vector = System.Windows.Vector;

namespace Elvozo.Visuals
{
    /// <summary>
    /// This visual element creates a wire grid. 
    /// </summary>    
    public class WireGridVisual3D : BaseLineVisual3D
    {
        /// <summary>
        /// Defines how the grid lines are rendered.
        /// </summary>
        public enum WireGridRenderingTechniques
        {
            /// <summary>
            /// Lines are rendered as 3D lines with screen space thickness.
            /// </summary>
            ScreenSpace3DLines = 0,

            /// <summary>
            /// Lines are rendered as meshes with fixed thickness in 3D space.
            /// </summary>
            FixedMesh3DLines = 1
        }

        /// <summary>
        /// Identifies the CenterPosition dependency property
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(WireGridVisual3D),
                                                                                                       new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Identifies the Size dependency property
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Size), typeof(WireGridVisual3D),
                                                                                             new PropertyMetadata(new Size(1.0, 1.0), OnPropertyChanged),
                                                                                             ValidateSizePropertyValue);

        /// <summary>
        /// Identifies the MajorLinesFrequency dependency property
        /// </summary>
        public static readonly DependencyProperty MajorLinesFrequencyProperty = DependencyProperty.Register("MajorLinesFrequency", typeof(int), typeof(WireGridVisual3D),
                                                                                                            new PropertyMetadata(0, OnPropertyChanged));
        
        /// <summary>
        /// Identifies the MajorLineThickness dependency property
        /// </summary>
        public static readonly DependencyProperty MajorLineThicknessProperty = DependencyProperty.Register("MajorLineThickness", typeof(double), typeof(WireGridVisual3D),
                                                                                                           new PropertyMetadata(2.0, OnPropertyChanged),
                                                                                                           ValidateLineThicknessPropertyValue);

        /// <summary>
        /// Identifies the MajorLineColor dependency property
        /// </summary>
        public static readonly DependencyProperty MajorLineColorProperty = DependencyProperty.Register("MajorLineColor", typeof(Color), typeof(WireGridVisual3D),
                                                                                                       new PropertyMetadata(Colors.Black, OnMajorLineColorPropertyChanged));
        
        /// <summary>
        /// Identifies the WidthCellsCount dependency property
        /// </summary>
        public static readonly DependencyProperty WidthCellsCountProperty = DependencyProperty.Register("WidthCellsCount", typeof(int), typeof(WireGridVisual3D),
                                                                                                          new PropertyMetadata(5, OnPropertyChanged),
                                                                                                          ValidatePositiveIntPropertyValue);

        /// <summary>
        /// Identifies the HeightCellsCount dependency property
        /// </summary>
        public static readonly DependencyProperty HeightCellsCountProperty = DependencyProperty.Register("HeightCellsCount", typeof(int), typeof(WireGridVisual3D),
                                                                                                         new PropertyMetadata(5, OnPropertyChanged),
                                                                                                         ValidatePositiveIntPropertyValue);
        
        /// <summary>
        /// Identifies the WidthDirection dependency property
        /// </summary>
        public static readonly DependencyProperty WidthDirectionProperty = DependencyProperty.Register("WidthDirection", typeof(Vector3D), typeof(WireGridVisual3D),
                                                                                                       new PropertyMetadata(Constants.XAxis, OnPropertyChanged));

        /// <summary>
        /// Identifies the HeightDirection dependency property
        /// </summary>
        public static readonly DependencyProperty HeightDirectionProperty = DependencyProperty.Register("HeightDirection", typeof(Vector3D), typeof(WireGridVisual3D),
                                                                                                        new PropertyMetadata(Constants.ZAxis, OnPropertyChanged));
        
        /// <summary>
        /// Identifies the IsClosed dependency property
        /// </summary>
        public static readonly DependencyProperty IsClosedProperty = DependencyProperty.Register("IsClosed", typeof(bool), typeof(WireGridVisual3D),
                                                                                                  new PropertyMetadata(false, OnPropertyChanged));
        
        /// <summary>
        /// Identifies the RenderingTechnique dependency property
        /// </summary>
        public static readonly DependencyProperty RenderingTechniqueProperty = DependencyProperty.Register("RenderingTechnique", typeof(WireGridRenderingTechniques), typeof(WireGridVisual3D),
                                                                                                           new PropertyMetadata(WireGridRenderingTechniques.ScreenSpace3DLines, OnPropertyChanged));
        
        /// <summary>
        /// Identifies the IsEmissiveMaterial dependency property
        /// </summary>
        public static readonly DependencyProperty IsEmissiveMaterialProperty = DependencyProperty.Register("IsEmissiveMaterial", typeof(bool), typeof(WireGridVisual3D),
                                                                                                           new PropertyMetadata(true, OnIsEmissiveMaterialPropertyChanged));


        /// <summary>
        /// MajorLinesMeshOffset defines an additional offset for major lines in FixedMesh3DLines mode.
        /// </summary>
        public double MajorLinesMeshOffset = 0.01;

        /// <summary>
        /// Geometry of the minor lines; every CreateModel run sets it, and the line color handler
        /// later gives it new materials.
        /// </summary>
        private GeometryModel3D _gridLinesMeshGeometry;
        /// <summary>
        /// Geometry of the major lines; it is null when MajorLinesFrequency is 0 or less, and both
        /// color handlers use that null to tell whether major styling is in use.
        /// </summary>
        private GeometryModel3D _gridMajorLinesMeshGeometry;
        /// <summary>
        /// Border geometry; it is non-null only when IsClosed was true at the last CreateModel run,
        /// and it is styled as a major line whenever major lines exist.
        /// </summary>
        private GeometryModel3D _gridBoundMeshGeometry;

        /// <summary>
        /// Cached materials, one shared by all geometries of each kind; null means
        /// GetMeshMaterial(bool) creates one from the current color on the next request.
        /// </summary>
        private Material _majorLinesMaterial;
        private Material _linesMaterial;

        public WireGridVisual3D()
        {
        }

        /// <summary>
        /// Passes name to the base constructor; no geometry is built here, only in CreateModel.
        /// </summary>
        public WireGridVisual3D(string name) : base(name)
        {
        }


        /// <summary>
        /// CenterPosition defines the center of the grid in the 3D world.
        /// </summary>
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        /// <summary>
        /// Size defines grid size (width and height)
        /// </summary>
        public Size Size
        {
            get { return (Size)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the MajorLinesFrequency property. This dependency property 
        /// indicates the frequency of major lines. For example if MajorLinesFrequency is 2
        /// than every 2nd line will be a major line (using MajorLineThickness and MajorLineColor).
        /// When 0 (default value), no major lines are created.
        /// </summary>
        public int MajorLinesFrequency
        {
            get { return (int)GetValue(MajorLinesFrequencyProperty); }
            set { SetValue(MajorLinesFrequencyProperty, value); }
        }

        /// <summary>
        /// Gets or sets the MajorLineThickness property. This dependency property 
        /// indicates the thickness of major lines.
        /// </summary>
        public double MajorLineThickness
        {
            get { return (double)GetValue(MajorLineThicknessProperty); }
            set { SetValue(MajorLineThicknessProperty, value); }
        }

        /// <summary>
        /// Gets or sets the MajorLineColor property. This dependency property 
        /// indicates the color of major lines.
        /// </summary>
        public Color MajorLineColor
        {
            get { return (Color)GetValue(MajorLineColorProperty); }
            set { SetValue(MajorLineColorProperty, value); }
        }

        /// <summary>
        /// Called when the MajorLineColor property is changed.
        /// </summary>
        protected static void OnMajorLineColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // WPF calls this static callback with the DependencyObject whose value changed, so it
            // casts the object and forwards the new color to the instance overload, which does the
            // work.
            var wireGrid = (WireGridVisual3D)obj;
            var color = (Color)args.NewValue;

            wireGrid.OnMajorLineColorPropertyChanged(color);
        }

        /// <summary>
        /// WidthCellsCount defines the number of cells in Width. The sum of all Width cells is equal to Size.Width.
        /// </summary>
        public int WidthCellsCount
        {
            get { return (int)GetValue(WidthCellsCountProperty); }
            set { SetValue(WidthCellsCountProperty, value); }
        }

        /// <summary>
        /// HeightCellsCountProperty defines the number of cells in Height. The sum of all Height cells is equal to Size.Height.
        /// </summary>
        public int HeightCellsCount
        {
            get { return (int)GetValue(HeightCellsCountProperty); }
            set { SetValue(HeightCellsCountProperty, value); }
        }

        /// <summary>
        /// WidthDirection defines direction of grid width.
        /// </summary>
        public Vector3D WidthDirection
        {
            get { return (Vector3D)GetValue(WidthDirectionProperty); }
            set { SetValue(WidthDirectionProperty, value); }
        }

        /// <summary>
        /// HeightDirection defines direction of grid height.
        /// </summary>
        public Vector3D HeightDirection
        {
            get { return (Vector3D)GetValue(HeightDirectionProperty); }
            set { SetValue(HeightDirectionProperty, value); }
        }

        /// <summary>
        /// When IsClosed is true, additional lines are created around the edges of the grid.
        /// </summary>
        public bool IsClosed
        {
            get { return (bool)GetValue(IsClosedProperty); }
            set { SetValue(IsClosedProperty, value); }
        }
        
        /// <summary>
        /// Gets or sets the technique that is used to render the grid lines.
        /// </summary>
        public WireGridRenderingTechniques RenderingTechnique
        {
            get { return (WireGridRenderingTechniques)GetValue(RenderingTechniqueProperty); }
            set { SetValue(RenderingTechniqueProperty, value); }
        }
        
        /// <summary>
        /// When IsEmissiveMaterial is true, then an EmissiveMaterial is used to color the lines
        /// </summary>
        public bool IsEmissiveMaterial
        {
            get { return (bool)GetValue(IsEmissiveMaterialProperty); }
            set { SetValue(IsEmissiveMaterialProperty, value); }
        }
        
        /// <summary>
        /// Called when the IsEmissiveMaterial property is changed; recreates the materials of the lines and major lines.
        /// </summary>
        protected static void OnIsEmissiveMaterialPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var wireGrid = (WireGridVisual3D)obj;

            // Both materials are rebuilt because GetMeshMaterial(Color) reads IsEmissiveMaterial
            // when it creates a material, so the cached ones would keep the old kind of material.
            wireGrid.OnLineColorPropertyChanged(wireGrid.LineColor);
            wireGrid.OnMajorLineColorPropertyChanged(wireGrid.MajorLineColor);
        }

        /// <summary>
        /// Reads every property once into locals, then picks one of three layouts: minor plus major
        /// lines, minor lines inside a group when only IsClosed is set, or a lone minor-lines
        /// geometry. Each path sets the fields it does not fill to null, so the color handlers
        /// never touch geometry from an earlier build.
        /// </summary>
        protected override void CreateModel()
        {
            Point3D centerPosition = this.CenterPosition;
            Size size = this.Size;
            Vector3D widthDir = this.WidthDirection;
            Vector3D heightDir = this.HeightDirection;
            int widthCells = this.WidthCellsCount;
            int heightCells = this.HeightCellsCount;
            bool isClosed = this.IsClosed;
            
            int majorLinesFrequency = this.MajorLinesFrequency;

            // (widthCells + heightCells) * 2 is only an initial capacity; with the default 5 by 5
            // cells it is 20, and the collection grows if the factory adds more points.
            var gridPoints    = new Point3DCollection((widthCells + heightCells) * 2);
            Model3DGroup modelGroup;

            // A Model3DGroup is needed only when more than one geometry may be shown; otherwise
            // the single geometry becomes Content directly.
            if (isClosed || majorLinesFrequency > 0)
            {
                modelGroup = new Model3DGroup();

                if (majorLinesFrequency > 0)
                {
                    // Double grid network
                    int heightMajorLinesCount = heightCells / majorLinesFrequency;
                    // Integer division, as for the height: 5 cells with frequency 2 gives 2. Here
                    // it only sizes gridMajorPoints.
                    int widthMajorLinesCount  = widthCells / majorLinesFrequency;

                    var gridMajorPoints = new Point3DCollection((widthMajorLinesCount + heightMajorLinesCount) * 2);

                    // This overload fills both collections in one call and uses
                    // majorLinesFrequency to split the points between minor and major lines; the
                    // minor geometry is added to the group before the major one.
                    Line3DFactory.CreateWireGridPoints(centerPosition, size, widthCells, heightCells, widthDir, heightDir, majorLinesFrequency, gridPoints, gridMajorPoints);

                    _gridLinesMeshGeometry = CreateGridLinesMeshGeometry(gridPoints, isMajor: false);
                    modelGroup.Children.Add(_gridLinesMeshGeometry);

                    _gridMajorLinesMeshGeometry = CreateGridLinesMeshGeometry(gridMajorPoints, isMajor: true);
                    modelGroup.Children.Add(_gridMajorLinesMeshGeometry);
                }
                else
                {
                    // Single grid network
                    Line3DFactory.CreateWireGridPoints(centerPosition, size, widthCells, heightCells, widthDir, heightDir, gridPoints);

                    _gridLinesMeshGeometry = CreateGridLinesMeshGeometry(gridPoints, isMajor: false);
                    _gridMajorLinesMeshGeometry = null;
                    modelGroup.Children.Add(_gridLinesMeshGeometry);
                }

                if (isClosed)
                {
                    // The border takes major thickness and color when major lines exist. The color
                    // handlers follow the same choice when they decide which material the border
                    // gets.
                    _gridBoundMeshGeometry = CreateGridBoundMeshGeometry(centerPosition, size, widthDir, heightDir, isMajor: (majorLinesFrequency > 0));
                    modelGroup.Children.Add(_gridBoundMeshGeometry);
                }
                else
                    _gridBoundMeshGeometry = null;
            }
            else
            {
                // Only simple grid network
                Line3DFactory.CreateWireGridPoints(centerPosition, size, widthCells, heightCells, widthDir, heightDir, gridPoints);

                _gridLinesMeshGeometry = CreateGridLinesMeshGeometry(gridPoints, isMajor: false);

                _gridMajorLinesMeshGeometry = null;
                _gridBoundMeshGeometry = null;
                // With neither IsClosed nor major lines, no group is built and Content is the
                // minor-lines geometry itself.
                modelGroup = null;
            }

            if (modelGroup != null)
            {
                Content = modelGroup;
            }
            else
            {
                Content = _gridLinesMeshGeometry;
            }
        }

        
        /// <summary>
        /// Builds the rectangle around the grid edge, either as a ring of eight triangles made here
        /// or through Line3DFactory.CreateClosedBoxLines, using major or minor thickness and color
        /// as isMajor says.
        /// </summary>
        private GeometryModel3D CreateGridBoundMeshGeometry(Point3D centerPosition, Size size, Vector3D widthDir, Vector3D heightDir, bool isMajor)
        {
            GeometryModel3D lineMesh;

            double lineThickness = isMajor ? MajorLineThickness : LineThickness;
            Color  lineColor     = isMajor ? MajorLineColor : LineColor;

            if (RenderingTechnique == WireGridRenderingTechniques.FixedMesh3DLines)
            {
                // The cross product of the two grid axes is the grid normal; with the default X
                // and Z axes it is (0, -1, 0).
                Vector3D viewVector = Vector3D.CrossProduct(WidthDirection, HeightDirection);
                viewVector.Normalize();

                double halfWidth  = size.Width * 0.5;
                double halfHeight = size.Height * 0.5;

                Vector3D sizeWidthVecor   = halfWidth  * widthDir;
                Vector3D sizeHeightVector = halfHeight * heightDir;

                // The corners go around the rectangle starting at -width/-height: with center
                // (0,0,0), size 1 by 1 and the default axes, p1 is (-0.5,0,-0.5) and p3 is
                // (0.5,0,0.5).
                Point3D p1 = centerPosition - sizeWidthVecor - sizeHeightVector;
                Point3D p2 = centerPosition + sizeWidthVecor - sizeHeightVector;
                Point3D p3 = centerPosition + sizeWidthVecor + sizeHeightVector;
                Point3D p4 = centerPosition - sizeWidthVecor + sizeHeightVector;

                if (isMajor) // offset the mesh a little futher away from the camera 
                {
                    // Shifting the major border along the normal by MajorLinesMeshOffset (0.01 by
                    // default) moves it out of the plane of the minor lines, so the two meshes do
                    // not overlap in one plane.
                    Vector3D offsetVector = viewVector * MajorLinesMeshOffset;

                    p1 += offsetVector;
                    p2 += offsetVector;
                    p3 += offsetVector;
                    p4 += offsetVector;
                }
                
                // Half the thickness goes to each side of the edge, so a MajorLineThickness of 2
                // gives offsets of 1 and a band 2 wide. The offsets scale with the length of
                // widthDir and heightDir, so the band width equals the thickness only for unit
                // vectors.
                lineThickness = 0.5 * lineThickness;

                var widthLineOffset  = lineThickness * widthDir;
                var heightLineOffst = lineThickness * heightDir;

                // |\
                // | \
                // 0--1
                // |\ |
                // | \|
                // 3--2
                var positionsMeshCollection = new Point3DCollection(8);
                // Each corner adds an outer vertex, pushed away from the center, and then an inner
                // one. This puts even indices 0, 2, 4 and 6 on the outside and odd indices 1, 3, 5
                // and 7 on the inside.
                positionsMeshCollection.Add(p1 - widthLineOffset - heightLineOffst);
                positionsMeshCollection.Add(p1 + widthLineOffset + heightLineOffst);

                positionsMeshCollection.Add(p2 + widthLineOffset - heightLineOffst);
                positionsMeshCollection.Add(p2 - widthLineOffset + heightLineOffst);

                positionsMeshCollection.Add(p3 + widthLineOffset + heightLineOffst);
                positionsMeshCollection.Add(p3 - widthLineOffset - heightLineOffst);

                positionsMeshCollection.Add(p4 - widthLineOffset + heightLineOffst);
                positionsMeshCollection.Add(p4 + widthLineOffset - heightLineOffst);

                var triangleIndicesCollection = new Int32Collection(8 * 3);
                // Each pair of triangles fills the band between two neighboring corners; the last
                // pair reuses indices 0 and 1 to close the ring, giving 8 triangles and 24 indices
                // in all.
                triangleIndicesCollection.Add(1); // p1-
                triangleIndicesCollection.Add(0);
                triangleIndicesCollection.Add(2);

                triangleIndicesCollection.Add(1);
                triangleIndicesCollection.Add(2);
                triangleIndicesCollection.Add(3);

                triangleIndicesCollection.Add(3); // p2
                triangleIndicesCollection.Add(2);
                triangleIndicesCollection.Add(4);

                triangleIndicesCollection.Add(3);
                triangleIndicesCollection.Add(4);
                triangleIndicesCollection.Add(5);

                triangleIndicesCollection.Add(5); // p3
                triangleIndicesCollection.Add(4);
                triangleIndicesCollection.Add(6);

                triangleIndicesCollection.Add(5);
                triangleIndicesCollection.Add(6);
                triangleIndicesCollection.Add(7);

                triangleIndicesCollection.Add(7); // p4
                triangleIndicesCollection.Add(6);
                triangleIndicesCollection.Add(0);

                triangleIndicesCollection.Add(7);
                triangleIndicesCollection.Add(0);
                triangleIndicesCollection.Add(1);


                var mesh = new MeshGeometry3D();
                mesh.Positions         = positionsMeshCollection;
                mesh.TriangleIndices   = triangleIndicesCollection;

                var material = GetMeshMaterial(isMajor);
                
                lineMesh = new GeometryModel3D(mesh, material);
                // BackMaterial is set as well, so the band is drawn from both sides of the grid
                // plane.
                lineMesh.BackMaterial = material;
            }
            else
            {
                // The start point is the -width/+height corner, the same as p4 above; thickness
                // and color are passed directly, while lineCountZ and isScreenSpaceLine are fixed
                // values.
                lineMesh = Line3DFactory.CreateClosedBoxLines(centerPosition - widthDir * size.Width / 2 + heightDir * size.Height / 2, size, widthDir, heightDir, lineThickness, lineColor,
                                                              lineCountZ: 4,
                                                              isScreenSpaceLine: false,
                                                              parentVisual3D: this, baseLine3D: null);

                // When IsSoftwareGeneratedMesh is true, the factory's material is replaced with
                // the cached material shared by the other geometries of the same kind.
                if (IsSoftwareGeneratedMesh)
                    lineMesh.Material = GetMeshMaterial(isMajor);
            }

            return lineMesh;
        }

        /// <summary>
        /// Turns a flat list of segment endpoints, paired at even and odd indices, into line
        /// geometry: flat quads built here for FixedMesh3DLines, or
        /// Line3DFactory.CreateLinesMeshGeometry otherwise.
        /// </summary>
        private GeometryModel3D CreateGridLinesMeshGeometry(Point3DCollection gridPoints, bool isMajor)
        {
            GeometryModel3D lineMesh;

            double lineThickness = isMajor ? MajorLineThickness : LineThickness;
            Color  lineColor     = isMajor ? MajorLineColor : LineColor;

            if (RenderingTechnique == WireGridRenderingTechniques.FixedMesh3DLines)
            {
                Vector3D viewVector = Vector3D.CrossProduct(WidthDirection, HeightDirection);
                viewVector.Normalize();

                // The loop reads p and p + 1 on each step, so gridPoints is expected to hold an
                // even count.
                int pointsLength = gridPoints.Count;

                lineThickness = 0.5 * lineThickness;

                var positionsMeshCollection     = new Point3DCollection(pointsLength * 2); // each line (2 points) gets 4 mesh positions
                var triangleIndicesCollection  = new Int32Collection(pointsLength * 3); // two triangles per line
                // Index of the first of the four positions added for the current line; it advances
                // by 4 per line, matching the capacities above (pointsLength / 2 lines, 4
                // positions and 6 indices each).
                int triangleIndex = 0;

                for (int p = 0; p < pointsLength; p += 2)
                {
                    Point3D point1 = gridPoints[p];
                    Point3D point2 = gridPoints[p + 1];

                    // Major lines are moved along the normal by MajorLinesMeshOffset, as in the
                    // border mesh, so they sit just off the plane of the minor lines.
                    if (isMajor)
                    {
                        point1 += viewVector * MajorLinesMeshOffset;
                        point2 += viewVector * MajorLinesMeshOffset;
                    }
                    
                    var lineVector      = Vector3D.CrossProduct((point2 - point1), viewVector); // vector perpendicular to the line and to the grid normal
                    // Normalizing before scaling makes the quad width independent of segment
                    // length. A segment along +X with the default axes gives lineVector (0,0,-1),
                    // and with LineThickness 2 the quad spans 1 on each side in Z.
                    lineVector.Normalize();

                    lineVector *= lineThickness;

                    positionsMeshCollection.Add(point1 - lineVector);      // Triangle 1A
                    positionsMeshCollection.Add(point1 + lineVector);      // Triangle 1B and 2A
                    positionsMeshCollection.Add(point2 - lineVector);      // Triangle 1C and 2C
                    positionsMeshCollection.Add(point2 + lineVector);      // Triangle 2B

                    // Triangles (0,1,2) and (1,3,2), counted from triangleIndex, split the quad
                    // along its diagonal from point1 + lineVector to point2 - lineVector.
                    triangleIndicesCollection.Add(triangleIndex);
                    triangleIndicesCollection.Add(triangleIndex + 1);
                    triangleIndicesCollection.Add(triangleIndex + 2);

                    triangleIndicesCollection.Add(triangleIndex + 1);
                    triangleIndicesCollection.Add(triangleIndex + 3);
                    triangleIndicesCollection.Add(triangleIndex + 2);

                    triangleIndex += 4;
                }

                var mesh = new MeshGeometry3D();
                mesh.Positions         = positionsMeshCollection;
                mesh.TriangleIndices   = triangleIndicesCollection;

                var material = GetMeshMaterial(isMajor);
                
                lineMesh = new GeometryModel3D(mesh, material);
                lineMesh.BackMaterial = material;
            }
            else
            {
                // Thickness and color go straight to the factory, with flat caps fixed at both
                // ends.
                lineMesh = Line3DFactory.CreateLinesMeshGeometry(gridPoints, lineThickness, lineColor, LineCap.Flat, LineCap.Flat, false, null, false, this, null);

                if (IsSoftwareGeneratedMesh)
                    lineMesh.Material = GetMeshMaterial(isMajor);
            }

            return lineMesh;
        }

        /// <summary>
        /// Overrides the base handler so it takes the same path as IsEmissiveMaterial changes.
        /// </summary>
        protected override void OnLineColorPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            var color = (Color)args.NewValue;
            OnLineColorPropertyChanged(color);
        }

        /// <summary>
        /// Always replaces _linesMaterial with a new material, then updates the minor lines. It
        /// updates the border only when no major lines exist, because CreateModel styles the border
        /// as major whenever major lines are present.
        /// </summary>
        private void OnLineColorPropertyChanged(Color lineColor)
        {
            // ColorToUint packs the color into the uint form that UpdateLineGeometryMaterials
            // assigns to Line3DInfo.LineColor.
            var lineUIntColor = Line3DInfo.ColorToUint(lineColor);

            _linesMaterial = GetMeshMaterial(lineColor);
            UpdateLineGeometryMaterials(_gridLinesMeshGeometry, lineUIntColor, _linesMaterial);

            if (_gridBoundMeshGeometry != null && _gridMajorLinesMeshGeometry == null)
                UpdateLineGeometryMaterials(_gridBoundMeshGeometry, lineUIntColor, _linesMaterial);
        }

        private void OnMajorLineColorPropertyChanged(Color lineColor)
        {
            // The border is styled as major only when _gridMajorLinesMeshGeometry exists, so this
            // one null check covers the border as well.
            if (_gridMajorLinesMeshGeometry == null) // Single grid line
            {
                _majorLinesMaterial = null; // recreated with the current color when the major lines are created again
                return;
            }

            var lineUIntColor = Line3DInfo.ColorToUint(lineColor);

            _majorLinesMaterial = GetMeshMaterial(lineColor);
            UpdateLineGeometryMaterials(_gridMajorLinesMeshGeometry, lineUIntColor, _majorLinesMaterial);

            // A border that exists together with major lines was built with major styling, so it
            // takes the major material.
            if (_gridBoundMeshGeometry!= null)
                UpdateLineGeometryMaterials(_gridBoundMeshGeometry, lineUIntColor, _majorLinesMaterial);
        }

        /// <summary>
        /// Lazy cache: the first request for each kind creates the material from the current color.
        /// Later requests return the same instance until a color handler replaces it or clears the
        /// major one.
        /// </summary>
        private Material GetMeshMaterial(bool isMajor)
        {
            if (isMajor)
            {
                if (_majorLinesMaterial == null)
                    _majorLinesMaterial = GetMeshMaterial(MajorLineColor);

                return _majorLinesMaterial;
            }

            if (_linesMaterial == null)
                _linesMaterial = GetMeshMaterial(LineColor);

            return _linesMaterial;
        }

        /// <summary>
        /// Creates a new material on every call: an emissive one through CreateLineMaterial,
        /// otherwise a DiffuseMaterial with a solid brush of lineColor.
        /// </summary>
        private Material GetMeshMaterial(Color lineColor)
        {
            Material material;

            if (IsEmissiveMaterial)
            {
                material = CreateLineMaterial(lineColor);
            }
            else
            {
                material = new DiffuseMaterial(new SolidColorBrush(lineColor));
            }

            return material;
        }
        
        /// <summary>
        /// Swaps the material on one geometry. Null geometries are skipped, which covers the major
        /// and border fields when those parts were not built.
        /// </summary>
        private void UpdateLineGeometryMaterials(GeometryModel3D lineMesh, uint lineUIntColor, Material material)
        {
            if (lineMesh == null)
                return;

            lineMesh.Material = material;

            // BackMaterial is replaced only where it was already set, as it is on the
            // FixedMesh3DLines meshes built in this class.
            if (lineMesh.BackMaterial != null)
                lineMesh.BackMaterial = material;

            // In screen-space mode with the DX engine available, the Line3DInfo found for the
            // geometry also gets the packed color, followed by UpdateContentIfNotInitializing.
            // When no info is found, the method stops after the material change.
            if (DxViewportHelper.IsDxEngineAvailable && RenderingTechnique == WireGridRenderingTechniques.ScreenSpace3DLines)
            {
                var line3DInfo = DxViewportHelper.GetLineInfo(lineMesh);

                if (line3DInfo == null)
                    return;

                line3DInfo.LineColor = lineUIntColor;

                UpdateContentIfNotInitializing();
            }
        }
    }
}
