/*
 * Draws an ellipse as a 3D polyline. CenterPosition, two direction vectors, full Width and Height,
 * and a segment count are dependency properties that trigger the inherited OnPropertyChanged
 * callback. CreateModel fills one reused point collection with arc points from ArcPointGenerator,
 * turns those points into line content through Line3DFactory, and signals a geometry change only
 * for software-generated meshes.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Meshes;
using Elvozo.Models;

namespace Elvozo.Visuals
{
    public class EllipseLineVisual3D : BasePolyLineVisual3D
    {
        /// <summary>
        /// Point buffer kept across CreateModel calls; it is allocated on the first call and
        /// cleared and refilled on each later call.
        /// </summary>
        private Point3DCollection _positions;

        public EllipseLineVisual3D()
        {
        }

        public EllipseLineVisual3D(string name)
            : base(name)
        {
        }
        
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        public static readonly DependencyProperty CenterPositionProperty =
            DependencyProperty.Register(nameof(CenterPosition), typeof(Point3D), typeof(EllipseLineVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));


        public Vector3D WidthDirection
        {
            get { return (Vector3D)GetValue(WidthDirectionProperty); }
            set { SetValue(WidthDirectionProperty, value); }
        }

        public static readonly DependencyProperty WidthDirectionProperty =
            DependencyProperty.Register(nameof(WidthDirection), typeof(Vector3D), typeof(EllipseLineVisual3D), new PropertyMetadata(Elvozo.Common.Constants.XAxis, OnPropertyChanged));


        public Vector3D HeightDirection
        {
            get { return (Vector3D)GetValue(HeightDirectionProperty); }
            set { SetValue(HeightDirectionProperty, value); }
        }

        public static readonly DependencyProperty HeightDirectionProperty =
            DependencyProperty.Register(nameof(HeightDirection), typeof(Vector3D), typeof(EllipseLineVisual3D), new PropertyMetadata(Elvozo.Common.Constants.ZAxis, OnPropertyChanged));

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register(nameof(Width), typeof(double), typeof(EllipseLineVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register(nameof(Height), typeof(double), typeof(EllipseLineVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);


        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }

        /// <summary>
        /// Segments defaults to 30 and is checked by IsValidSegmentsValue rather than the shared
        /// positive-int validator.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty =
            DependencyProperty.Register(nameof(Segments), typeof(int), typeof(EllipseLineVisual3D), new PropertyMetadata(30, OnPropertyChanged), IsValidSegmentsValue);

        /// <summary>
        /// Accepts zero as well as positive counts; a negative count fails validation, so SetValue
        /// throws and the old value is kept.
        /// </summary>
        private static bool IsValidSegmentsValue(object value)
        {
            return (int)value >= 0;
        }

        protected override void CreateModel()
        {
            var segments = Segments;
            if (_positions == null)
            {
                // The capacity of segments + 1 is only an initial size hint; the collection still
                // grows if more points are appended.
                _positions = new Point3DCollection(segments + 1);
            }
            else
            {
                // SetPositions(null, false) is called before the reused collection is cleared and
                // refilled.
                SetPositions(null, false);
                _positions.Clear();
            }

            // The ellipse plane normal is the cross product of the two directions; for example, X
            // and Z unit vectors give (0, -1, 0), and parallel directions give a zero vector.
            var normalVector = Vector3D.CrossProduct(WidthDirection, HeightDirection);

            // Width and Height are full extents, so they are halved into semi-axes; Width 4 and
            // Height 2 give radii 2 and 1, and the points are swept from 0 to 360 degrees over the
            // given number of segments.
            ArcPointGenerator.AppendArcPoints(CenterPosition, normalVector, WidthDirection, Width * 0.5, Height * 0.5, 0, 360, segments, _positions);

            // Each call replaces base.Content with a new line model built from the refilled
            // points, the current LineThickness and LineColor, and flat caps at both ends.
            base.Content = Line3DFactory.CreateLines(_positions, LineThickness, LineColor, true, false, LineCap.Flat, LineCap.Flat, 0, 2.0, false, this, null);

            // OnGeometryChanged is raised only when IsSoftwareGeneratedMesh is set; otherwise the
            // new content is the only change.
            if (IsSoftwareGeneratedMesh)
                this.OnGeometryChanged();
        }
    }
}
