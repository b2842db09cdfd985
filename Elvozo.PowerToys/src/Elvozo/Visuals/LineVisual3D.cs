using Elvozo.Common.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    /// <summary>
    /// LineVisual3D enables creating 3D lines.
    /// <para>
    /// Lines are created with the help of <see cref="Elvozo.Models.Line3DFactory"/>.
    /// </para>
    /// <para>
    /// <b>IMPORTANT: Please read the "Creating Your Own Visual3D objects.pdf" for more info about visual 3D objects.</b>
    /// </para>
    /// </summary>
    /// <seealso cref="LineArcVisual3D"/>
    /// <seealso cref="BasePolyLineVisual3D"/>
    /// <seealso cref="ILineVisual3D"/>
    public class LineVisual3D : BaseLineVisual3D, ILineCapVisual3D
    {
        /// <summary>
        /// Identifies the StartPosition dependency property
        /// </summary>
        public static readonly DependencyProperty StartPositionProperty =
         DependencyProperty.Register("StartPosition", typeof(Point3D), typeof(LineVisual3D),
                                     new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Identifies the EndPosition dependency property
        /// </summary>
        public static readonly DependencyProperty EndPositionProperty =
         DependencyProperty.Register("EndPosition", typeof(Point3D), typeof(LineVisual3D),
                                     new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the start position of the line to render
        /// </summary>
        public Point3D StartPosition
        {
            get { return (Point3D)this.GetValue(StartPositionProperty); }
            set { this.SetValue(StartPositionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the end position of the line to render
        /// </summary>
        public Point3D EndPosition
        {
            get { return (Point3D)this.GetValue(EndPositionProperty); }
            set { this.SetValue(EndPositionProperty, value); }
        }

        /// <summary>
        /// Gets or sets the start line cap. Default is LineCap.None
        /// </summary>
        public LineCap StartLineCap
        {
            get { return (LineCap)GetValue(StartLineCapProperty); }
            set { SetValue(StartLineCapProperty, value); }
        }

        /// <summary>
        /// Gets or sets the end line cap. Default is LineCap.None
        /// </summary>
        public LineCap EndLineCap
        {
            get { return (LineCap)GetValue(EndLineCapCapProperty); }
            set { SetValue(EndLineCapCapProperty, value); }
        }


        /// <summary>
        /// Default constructor for LineVisual3D
        /// </summary>
        public LineVisual3D()
        {
        }

        /// <summary>
        /// Constructor that enables specifying the name for the LineVisual3D
        /// </summary>
        /// <param name="name">name of visual</param>
        public LineVisual3D(string name)
            : base(name)
        {

        }

        /// <summary>
        /// CreateModel is called by the base BaseLineVisual3D when the Content model needs to be created.
        /// </summary>
        protected override void CreateModel()
        {
            Content = Elvozo.Models.Line3DFactory.GetLineModel(StartPosition, EndPosition,
                          LineThickness, LineColor,
                          StartLineCap, EndLineCap, false, this, null);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
