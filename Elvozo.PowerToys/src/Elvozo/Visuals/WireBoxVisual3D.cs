using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;
using Elvozo.Models;
using Elvozo.Common.Models;
using Elvozo.Common.EventManager3D;
using System.Diagnostics.CodeAnalysis;

namespace Elvozo.Visuals
{
    /// <summary>
    /// WireBoxVisual3D is Visual3D object for simple wire box creation and 3D visualization.
    /// Visualization is based on the Model3D object that is created on any change of the properties.
    /// </summary>
    /// <seealso cref="BaseMultiLineVisual3D" />
    public class WireBoxVisual3D : BaseMultiLineVisual3D
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WireBoxVisual3D"/> class.
        /// </summary>
        public WireBoxVisual3D()
            : this(null)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WireBoxVisual3D"/> class.
        /// </summary>
        /// <param name="name">Name of the Visual3D.</param>
        public WireBoxVisual3D(string name)
            : base(false, name)
        {
        }


        #region CenterPosition
        public static readonly DependencyProperty CenterPositionProperty =
            DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(WireBoxVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value);}
        }
        #endregion

        #region Size
        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register("Size", typeof(Size3D), typeof(WireBoxVisual3D),
                new PropertyMetadata(new Size3D(1, 1, 1), OnPropertyChanged),
                ValidateSize3DOneZeroAllowedPropertyValue);

        public Size3D Size
        {
            get { return (Size3D)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
        #endregion

        /// <summary>
        /// CreateModel is called when the GeometryModel3D needs to be recreated usually after any of the dependency properties is changed.
        /// </summary>
        protected override void CreateModel()
        {
            var linesPositions = Line3DFactory.CreateWireBox(CenterPosition, Size);

            SetPositions(linesPositions, false);

            Content = Line3DFactory.CreateMultiLine3D(linesPositions, LineThickness, LineColor, LineCap.Flat, LineCap.Flat, false, null, false, this, null);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
