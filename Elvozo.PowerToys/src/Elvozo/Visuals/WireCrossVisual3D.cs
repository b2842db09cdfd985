using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;
using Elvozo.Models;
using Elvozo.Common.Models;
using Elvozo.Common.EventManager3D;
using System.Diagnostics.CodeAnalysis;

namespace Elvozo.Visuals
{
    /// <summary>
    /// WireCrossVisual3D is Visual3D object for simple wire cross (3 lines that cross each other at a Position) creation and 3D visualization.
    /// The exact start and end points of the cross are defined by the Position and LinesLength properties.
    /// Visualization is based on the Model3D object that is created on any change of the properties.
    /// </summary>
    /// <seealso cref="BaseMultiLineVisual3D" />
    public class WireCrossVisual3D : BaseMultiLineVisual3D
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WireCrossVisual3D"/> class.
        /// </summary>
        public WireCrossVisual3D()
            : this(null)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WireCrossVisual3D"/> class.
        /// </summary>
        /// <param name="position">Position of the wire cross.</param>
        public WireCrossVisual3D(Point3D position)
            : this(null)
        {
            this.Position = position;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="WireCrossVisual3D"/> class.
        /// </summary>
        /// <param name="position">Position of the wire cross.</param>
        /// <param name="lineColor">Wire cross LineColor.</param>
        /// <param name="length">Length of each of the 3 cross lines.</param>
        public WireCrossVisual3D(Point3D position, Color lineColor, double length = 10)
            : this(null)
        {
            this.Position = position;
            this.LineColor = lineColor;
            this.LinesLength = length;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WireCrossVisual3D"/> class.
        /// </summary>
        /// <param name="name">Name of the Visual3D.</param>
        public WireCrossVisual3D(string name)
            : base(false, name)
        {
        }


        #region Position
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register("Position", typeof(Point3D), typeof(WireCrossVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }
        #endregion

        #region LinesLength
        public static readonly DependencyProperty LinesLengthProperty =
            DependencyProperty.Register("LinesLength", typeof(double), typeof(WireCrossVisual3D),
                new PropertyMetadata(10.0, OnPropertyChanged), ValidatePositiveDoublePropertyValue);

        public double LinesLength
        {
            get
            {
                return (double)GetValue(LinesLengthProperty);
            }
            set
            {
                SetValue(LinesLengthProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// CreateModel is called when the GeometryModel3D needs to be recreated usually after any of the dependency properties is changed.
        /// </summary>
        protected override void CreateModel()
        {
            var linesPositions = Line3DFactory.CreateWireCross(Position, LinesLength);

            SetPositions(linesPositions, false);

            Content = Line3DFactory.CreateMultiLine3D(linesPositions, LineThickness, LineColor, LineCap.Flat, LineCap.Flat, false, null, false, this, null);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
