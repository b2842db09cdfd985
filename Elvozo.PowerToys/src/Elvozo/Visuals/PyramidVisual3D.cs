using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    /// <summary>
    /// PyramidVisual3D can be used to show a pyramid where a rectangle is at the bottom and then all the corners are connected to the topCenterPosition.
    /// <para>
    /// Use the BottomCenterPosition to move (translate) the pyramid and Size property to define the
    /// size of the pyramid.
    /// </para>
    /// </summary>
    public class PyramidVisual3D : BaseModelVisual3D
    {
        /// <summary>
        /// Initializes a new instance of the PyramidVisual3D class.
        /// </summary>
        public PyramidVisual3D()
        {
        }

        /// <summary>
        /// Initializes a new instance of the PyramidVisual3D class.
        /// </summary>
        /// <param name="name">Name of the visual - this is used only for identification.</param>
        public PyramidVisual3D(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Identifies the BottomCenterPosition dependency property.
        /// </summary>
        public static readonly DependencyProperty BottomCenterPositionProperty = DependencyProperty.Register("BottomCenterPosition", typeof(Point3D),
            typeof(PyramidVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the base position on which the pyramid will stand.
        /// <para>Default value: 0, 0, 0</para>
        /// </summary>
        /// <value>The BottomCenterPosition.</value>
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }


        /// <summary>
        /// Identifies the Size dependency property.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Size3D),
            typeof(PyramidVisual3D), new PropertyMetadata(new Size3D(1, 1, 1), OnPropertyChanged), BaseVisual3D.ValidateSize3DOneZeroAllowedPropertyValue);

        /// <summary>
        /// Gets or sets the size of the pyramid in a 3D world.
        /// <para>Default value: 1, 1, 1</para>
        /// </summary>
        /// <value>The Size.</value>
        public Size3D Size
        {
            get { return (Size3D)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        /// <summary>
        /// This method is called when the visual3D object needs to update its 3D content.
        /// This class creates PyramidMesh3D and sets it to the Geometry property.
        /// </summary>
        protected override void RefreshGeometry()
        {
            var pyramidMesh = new PyramidMesh3D(BottomCenterPosition, Size);

            SetGeometry(pyramidMesh.Geometry);
        }
    }
}
