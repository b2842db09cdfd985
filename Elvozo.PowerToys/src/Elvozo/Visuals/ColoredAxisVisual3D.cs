using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Visuals
{
    /// <summary>
    /// Colored axis WPF visual object that represent XYZ axis system - with red, green and blue colored arrows (colors can be changed with XAxisColor, YAxisColor, ZAxisColor).
    /// </summary>
    public class ColoredAxisVisual3D : BaseVisual3D
    {
        /// <summary>
        /// Gets or sets the Position.
        /// Position specifies the center of the World axis.
        /// </summary>
        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Position.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty PositionProperty =
                DependencyProperty.Register("Position", typeof(Point3D),
                typeof(ColoredAxisVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));



        /// <summary>
        /// Gets or sets the Length of the X+, X- and Y+, Y- and Z+, Z- axis arrows.
        /// The value must be positive.
        /// </summary>
        public double Length
        {
            get { return (double)GetValue(LengthProperty); }
            set { SetValue(LengthProperty, value); }
        }


        // Using a DependencyProperty as the backing store for Length.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty LengthProperty =
                DependencyProperty.Register("Length", typeof(double),
                typeof(ColoredAxisVisual3D),
                new PropertyMetadata(100.0, OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);


        /// <summary>
        /// Gets or sets the thickness of the lines that represent the axis.
        /// The value must be positive.
        /// </summary>
        public double LineThickness
        {
            get { return (double)GetValue(LineThicknessProperty); }
            set { SetValue(LineThicknessProperty, value); }
        }

        // Using a DependencyProperty as the backing store for LineThickness.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty LineThicknessProperty =
                DependencyProperty.Register("LineThickness", typeof(double),
                typeof(ColoredAxisVisual3D),
                new PropertyMetadata(2.0, OnPropertyChanged), BaseVisual3D.ValidatePositiveDoublePropertyValue);


        /// <summary>
        /// Gets or sets the XAxisColor.
        /// This is the color of the X axis arrows.
        /// </summary>
        public Color XAxisColor
        {
            get { return (Color)GetValue(XAxisColorProperty); }
            set { SetValue(XAxisColorProperty, value); }
        }

        // Using a DependencyProperty as the backing store for XAxisColor.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty XAxisColorProperty =
                DependencyProperty.Register("XAxisColor", typeof(Color),
                typeof(ColoredAxisVisual3D),
                new PropertyMetadata(Colors.Red, OnPropertyChanged));


        /// <summary>
        /// Gets or sets the YAxisColor.
        /// This is the color of the Y axis arrows.
        /// </summary>
        public Color YAxisColor
        {
            get { return (Color)GetValue(YAxisColorProperty); }
            set { SetValue(YAxisColorProperty, value); }
        }

        // Using a DependencyProperty as the backing store for YAxisColor.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty YAxisColorProperty =
                DependencyProperty.Register("YAxisColor", typeof(Color),
                typeof(ColoredAxisVisual3D),
                new PropertyMetadata(Colors.Green, OnPropertyChanged));


        /// <summary>
        /// Gets or sets the ZAxisColor.
        /// This is the color of the Z axis arrows.
        /// </summary>
        public Color ZAxisColor
        {
            get { return (Color)GetValue(ZAxisColorProperty); }
            set { SetValue(ZAxisColorProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ZAxisColor.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ZAxisColorProperty =
                DependencyProperty.Register("ZAxisColor", typeof(Color),
                typeof(ColoredAxisVisual3D),
                new PropertyMetadata(Colors.Blue, OnPropertyChanged));


        /// <summary>
        /// Initializes a new instance of the <see cref="ColoredAxisVisual3D"/> class.
        /// </summary>
        public ColoredAxisVisual3D()
        {
        }

        // We need this constructor as for WPF controls
        /// <summary>
        /// Initializes a new instance of the <see cref="ColoredAxisVisual3D"/> class.
        /// </summary>
        /// <param name="name">User defined name of the visual object that can be latter used in FindNamedVisuals method.</param>
        public ColoredAxisVisual3D(string name) : base(name)
        {
        }


        /// <summary>
        /// Returns a material that shows a line with the specified color.
        /// Override it to return a material with custom coloring of the lines.
        /// </summary>
        protected virtual Material CreateLineMaterial(Color lineColor)
        {
            var materialGroup = new MaterialGroup();
            materialGroup.Children.Add(new DiffuseMaterial(System.Windows.Media.Brushes.Black)); // required for lighting
            materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(lineColor)));

            return materialGroup;
        }


        /// <summary>
        /// CreateModel is called by the BaseVisual3D.UpdateVisual3DModel method and is used to create the 3D model from the current values of the properties.
        /// </summary>
        protected override void CreateModel()
        {
            Model3D colorAxis3D = Elvozo.Models.Line3DFactory.CreateColoredAxis3D(Length, LineThickness, XAxisColor, YAxisColor, ZAxisColor, this);


            if (!MathUtils.IsZero(Position.X) || !MathUtils.IsZero(Position.Y) || !MathUtils.IsZero(Position.Z))
            {
                colorAxis3D.Transform = new TranslateTransform3D(Position.X, Position.Y, Position.Z);
            }

            this.Content = colorAxis3D;
        }
    }
}
