/*
 * Describes a cylinder through WPF dependency properties for bottom centre, radius, height,
 * segment count and smoothing, each registered with the inherited OnPropertyChanged callback.
 * RefreshGeometry reads all five current values, builds a CylinderMesh3D from them and hands its
 * Geometry to SetGeometry, so the mesh always reflects the property values at the moment of that
 * call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    /// <summary>
    /// Cylinder visual whose shape comes only from its dependency properties.
    /// </summary>
    public class CylinderVisual3D : BaseModelVisual3D
    {
        public CylinderVisual3D()
        {
        }

        public CylinderVisual3D(string name)
            : base(name)
        {
        }
        
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }

        public static readonly DependencyProperty BottomCenterPositionProperty =
            DependencyProperty.Register(nameof(BottomCenterPosition), typeof(Point3D), typeof(CylinderVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }

        /// <summary>
        /// Segments defaults to 20 and goes through a validation callback; in WPF a value the
        /// callback rejects makes SetValue throw ArgumentException and leaves the old value in
        /// place.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty =
            DependencyProperty.Register(nameof(Segments), typeof(int), typeof(CylinderVisual3D), new PropertyMetadata(20, OnPropertyChanged), ValidatePositiveIntPropertyValue);

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        /// <summary>
        /// Radius and Height default to 1.0 and share the same double validation callback, so a
        /// rejected value never reaches RefreshGeometry.
        /// </summary>
        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.Register(nameof(Radius), typeof(double), typeof(CylinderVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register(nameof(Height), typeof(double), typeof(CylinderVisual3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);


        public bool IsSmooth
        {
            get { return (bool)GetValue(IsSmoothProperty); }
            set { SetValue(IsSmoothProperty, value); }
        }

        /// <summary>
        /// IsSmooth defaults to true and is passed straight through as the last CylinderMesh3D
        /// argument.
        /// </summary>
        public static readonly DependencyProperty IsSmoothProperty =
            DependencyProperty.Register(nameof(IsSmooth), typeof(bool), typeof(CylinderVisual3D), new PropertyMetadata(true, OnPropertyChanged));

        protected override void RefreshGeometry()
        {
            // A new mesh is created on each call rather than updating the previous one, so every
            // property is read afresh.
            var cylinderMesh3D = new CylinderMesh3D(BottomCenterPosition, Radius, Height, Segments, IsSmooth);

            SetGeometry(cylinderMesh3D.Geometry);
        }
    }
}
