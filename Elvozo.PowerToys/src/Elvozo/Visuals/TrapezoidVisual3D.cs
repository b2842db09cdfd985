/*
 * Displays a trapezoid-shaped solid defined by a bottom center, a bottom size, a top size and a
 * height. RefreshGeometry works out the top center from the bottom center and Height, hands both
 * centers and both sizes to TrapezoidMesh3D, and passes the resulting Geometry to SetGeometry.
 * Each property registers BaseVisual3D.OnPropertyChanged as its change callback, and the two sizes
 * and Height also carry validation callbacks that WPF runs before a value is stored.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    public class TrapezoidVisual3D : BaseModelVisual3D
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the BottomCenterPosition
        /// </summary>
        public Point3D BottomCenterPosition
        {
            get { return (Point3D)GetValue(BottomCenterPositionProperty); }
            set { SetValue(BottomCenterPositionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="BottomCenterPosition"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BottomCenterPositionProperty = DependencyProperty.Register(DepPropName(), typeof(Point3D), typeof(TrapezoidVisual3D),
                                                                                                              new PropertyMetadata(new Point3D(0, 0, 0), BaseVisual3D.OnPropertyChanged));

        
        /// <summary>
        /// Gets or sets the BottomSize
        /// </summary>
        public Size BottomSize
        {
            // Values rejected by ValidateSizePropertyValue are never stored, so this getter
            // returns only a size that passed that check or the 1 by 1 default.
            get { return (Size)GetValue(BottomSizeProperty); }
            set { SetValue(BottomSizeProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="BottomSize"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty BottomSizeProperty = DependencyProperty.Register(DepPropName(), typeof(Size), typeof(TrapezoidVisual3D),
                                                                                                    new PropertyMetadata(new Size(1, 1), BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidateSizePropertyValue);



        /// <summary>
        /// Gets or sets the TopSize
        /// </summary>
        public Size TopSize
        {
            get { return (Size)GetValue(TopSizeProperty); }
            set { SetValue(TopSizeProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="TopSize"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TopSizeProperty = DependencyProperty.Register(DepPropName(), typeof(Size), typeof(TrapezoidVisual3D),
                                                                                                new PropertyMetadata(new Size(1, 1), BaseVisual3D.OnPropertyChanged), BaseVisual3D.ValidateSizePropertyValue);



        /// <summary>
        /// Gets or sets the Height
        /// </summary>
        public double Height
        {
            // Height always moves the top along +Y in local coordinates, because this class has no
            // direction property.
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Height"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Register(DepPropName(), typeof(double), typeof(TrapezoidVisual3D), new PropertyMetadata(1.0, BaseVisual3D.OnPropertyChanged),
                                                                                                BaseVisual3D.ValidatePositiveDoublePropertyValue);


        #endregion


        #region Constructors and Initialization

        /// <summary>
        /// Default constructor
        /// </summary>
        public TrapezoidVisual3D()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">The name.</param>
        public TrapezoidVisual3D(string name)
            : base(name)
        {
        }

        #endregion

        #region Overrides

        protected override void RefreshGeometry()
        {
            // Read once into a local because each property access goes through GetValue, and since
            // Point3D is a struct, later changes to the property do not alter this copy.
            Point3D bottomPoint = this.BottomCenterPosition;
            // Only Y moves: a bottom center of (2, 3, 4) with Height 5 gives a top center of (2,
            // 8, 4), so the two faces stay on one vertical axis.
            var topPoint = new Point3D(bottomPoint.X, bottomPoint.Y + this.Height, bottomPoint.Z);

            // TopSize and BottomSize are independent, so the top may be larger than, smaller than
            // or equal to the bottom, and with the defaults both are 1 by 1.
            var trapezoidMesh = new TrapezoidMesh3D(bottomPoint, BottomSize, topPoint, TopSize);
            SetGeometry(trapezoidMesh.Geometry);
        }
        #endregion
    }
}
