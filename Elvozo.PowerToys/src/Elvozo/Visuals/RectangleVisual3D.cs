using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;

namespace Elvozo.Visuals
{
    /// <summary>
    /// RectangleVisual3D represents a rectangle that can be set in any direction.
    /// The rectangle edge line are represented with one continuous PolyLine3D that is created with the Line3DFactory.CreateLineMesh method.
    /// </summary>
    public class RectangleVisual3D : BasePolyLineVisual3D
    {
        /// <summary>
        /// Initializes a new instance of the RectangleVisual3D class.
        /// </summary>
        public RectangleVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the RectangleVisual3D class.
        /// </summary>
        /// <param name="name">Name of the visual - this is used only for identification.</param>
        public RectangleVisual3D(string name)
            : base(name)
        {
            MiterLimit = 4; // This results in nicer lines
        }


        /// <summary>
        /// Identifies the Position dependency property.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position", typeof(Point3D),
            typeof(RectangleVisual3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the position of the center of the rectangle.
        /// <para>Default value: 0, 0, 0</para>
        /// </summary>
        /// <value>The position.</value>
        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>
        /// Identifies the Size dependency property.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Size),
            typeof(RectangleVisual3D), new PropertyMetadata(new Size(10, 10), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the width and height of the rectangle.
        /// </summary>
        public Size Size
        {
            get { return (Size)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }


        /// <summary>
        /// Identifies the WidthDirection dependency property.
        /// </summary>
        public static readonly DependencyProperty WidthDirectionProperty = DependencyProperty.Register("WidthDirection", typeof(Vector3D),
            typeof(RectangleVisual3D), new PropertyMetadata(Constants.XAxis, OnPropertyChanged));

        /// <summary>
        /// Gets or sets the vector that points in the direction of rectangle width.
        /// <para>Default value: 1, 0, 0</para>
        /// </summary>
        public Vector3D WidthDirection
        {
            get { return (Vector3D)GetValue(WidthDirectionProperty); }
            set { SetValue(WidthDirectionProperty, value); }
        }


        /// <summary>
        /// Identifies the HeightDirection dependency property.
        /// </summary>
        public static readonly DependencyProperty HeightDirectionProperty = DependencyProperty.Register("HeightDirection", typeof(Vector3D),
            typeof(RectangleVisual3D), new PropertyMetadata(Constants.UpVector, OnPropertyChanged));

        /// <summary>
        /// Gets or sets the vector that points in the direction of rectangle height.
        /// <para>Default value: 0, 1, 0</para>
        /// </summary>
        public Vector3D HeightDirection
        {
            get { return (Vector3D)GetValue(HeightDirectionProperty); }
            set { SetValue(HeightDirectionProperty, value); }
        }


        /// <summary>
        /// This method is called when the visual3D object needs to update its 3D content.
        /// This class creates a closed line from the rectangle positions and sets it to the Content property.
        /// </summary>
        protected override void CreateModel()
        {
            Point3DCollection rectanglePositions = Line3DFactory.CreateRectanglePositions(Position, Size, WidthDirection, HeightDirection);
            SetPositions(rectanglePositions, false);

            Content = Line3DFactory.CreateLineMesh(rectanglePositions, LineThickness, LineColor, true, true, LineCap.Flat, LineCap.Flat, 1, MiterLimit, false, this, null);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
