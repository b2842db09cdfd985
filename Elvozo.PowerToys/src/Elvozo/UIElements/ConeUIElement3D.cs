/*
 * Wraps a ConeMesh3D in a BaseModelUIElement3D so that a cone can be declared and bound through
 * dependency properties. Each of the six properties below registers OnPropertyChanged as its
 * change callback. RefreshGeometry reads all six at call time, builds a new mesh from them and
 * passes its Geometry to SetGeometry, so no mesh state is carried over from one refresh to the
 * next.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Meshes;
using Constants = Elvozo.Common.Constants;

namespace Elvozo.UIElements
{
    /// <summary>
    /// ConeUIElement3D class extends the ModelUIElement3D class and creates a ModelVisual3D with Cone mesh 3D object.
    /// </summary>
    public class ConeUIElement3D : BaseModelUIElement3D
    {
        public ConeUIElement3D()
        {
        }


        #region Dependency properties

        /// <summary>
        /// The point the mesh is built from. It defaults to the origin and is the first argument of
        /// the ConeMesh3D constructor.
        /// </summary>
        public static readonly DependencyProperty BottomCenterPositionProperty = DependencyProperty.Register("BottomCenterPosition", typeof(Point3D), typeof(ConeUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }

        /// <summary>
        /// The segment count defaults to 20, and every value is checked by
        /// ValidatePositiveIntPropertyValue before it is stored.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty = DependencyProperty.Register("Segments", typeof(int), typeof(ConeUIElement3D), new PropertyMetadata(20, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int Segments
        {
            get { return (int)GetValue(SegmentsProperty); }
            set { SetValue(SegmentsProperty, value); }
        }

        /// <summary>
        /// TopRadius and BottomRadius both default to 1.0, so the two radii stay equal until one of
        /// them is set. Both radii use ValidateDoublePropertyValue, while Height uses
        /// ValidatePositiveDoublePropertyValue.
        /// </summary>
        public static readonly DependencyProperty TopRadiusProperty = DependencyProperty.Register("TopRadius", typeof(double), typeof(ConeUIElement3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidateDoublePropertyValue);
        public double TopRadius
        {
            get { return (double)GetValue(TopRadiusProperty); }
            set { SetValue(TopRadiusProperty, value); }
        }

        public static readonly DependencyProperty BottomRadiusProperty = DependencyProperty.Register("BottomRadius", typeof(double), typeof(ConeUIElement3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidateDoublePropertyValue);
        public double BottomRadius
        {
            get { return (double)GetValue(BottomRadiusProperty); }
            set { SetValue(BottomRadiusProperty, value); }
        }

        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register("Height", typeof(double), typeof(ConeUIElement3D), new PropertyMetadata(1.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);
        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        /// <summary>
        /// Defaults to true and is passed unchanged as the last argument of the ConeMesh3D
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty IsSmoothProperty = DependencyProperty.Register("IsSmooth", typeof(bool), typeof(ConeUIElement3D), new PropertyMetadata(true, OnPropertyChanged));
        public bool IsSmooth
        {
            get { return (bool)GetValue(IsSmoothProperty); }
            set { SetValue(IsSmoothProperty, value); }
        }

        #endregion

        /// <summary>
        /// Creates a new ConeMesh3D on every call instead of editing the previous geometry, so all
        /// values in use come from the properties at the moment of the call.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var coneMesh = new ConeMesh3D(BottomCenterPosition, TopRadius, BottomRadius, Height, Segments, IsSmooth);
            SetGeometry(coneMesh.Geometry);
        }
    }
}
