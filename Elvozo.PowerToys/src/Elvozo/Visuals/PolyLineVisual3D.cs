using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;

namespace Elvozo.Visuals
{
    /// <summary>
    /// PolyLineVisual3D can be used to show one PolyLine from a set of 3D positions.
    /// </summary>
    public class PolyLineVisual3D : BasePolyLineVisual3D, ILineCapVisual3D
    {
        /// <summary>
        /// Initializes a new instance of the PolyLineVisual3D class.
        /// </summary>
        public PolyLineVisual3D()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the PolyLineVisual3D class.
        /// </summary>
        /// <param name="name">Name of the visual - this is used only for identification.</param>
        public PolyLineVisual3D(string name)
            : base(name)
        {
            Positions = new Point3DCollection();
        }


        /// <summary>
        /// Gets or sets the Positions.
        /// </summary>
        /// <value>The Positions.</value>
        public Point3DCollection Positions
        {
            get { return (Point3DCollection)GetValue(PositionsProperty); }
            set { SetValue(PositionsProperty, value); }
        }

        /// <summary>
        /// Identifies the IsClosed dependency property.
        /// </summary>
        public static readonly DependencyProperty IsClosedProperty = DependencyProperty.Register("IsClosed", typeof(bool),
            typeof(PolyLineVisual3D), new PropertyMetadata(false, OnPropertyChanged));

        /// <summary>
        /// Gets or sets the value that indicates whether the Positions create a closed loop (if true then an additional line is added from the last to the first position).
        /// </summary>
        public bool IsClosed
        {
            get { return (bool)GetValue(IsClosedProperty); }
            set { SetValue(IsClosedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of the line cap at the start of the line.
        /// </summary>
        public LineCap StartLineCap
        {
            get { return (LineCap)GetValue(StartLineCapProperty); }
            set { SetValue(StartLineCapProperty, value); }
        }

        /// <summary>
        /// Gets or sets the type of the line cap at the end of the line.
        /// </summary>
        public LineCap EndLineCap
        {
            get { return (LineCap)GetValue(EndLineCapCapProperty); }
            set { SetValue(EndLineCapCapProperty, value); }
        }

        /// <summary>
        /// This method is called when the visual3D object needs to update its 3D content.
        /// This class creates Line3D Model3D and sets it to the Content property.
        /// </summary>
        protected override void CreateModel()
        {
            Point3DCollection linePositions = this.Positions;

            if (linePositions == null || linePositions.Count == 0)
            {
                Content = null;
                return;
            }

            Content = Line3DFactory.CreateLineMesh(linePositions, LineThickness, LineColor, true, IsClosed, StartLineCap, EndLineCap, 1, MiterLimit, false, this, null);
            
            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
