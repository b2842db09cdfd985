using Elvozo.Models;
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;

namespace Elvozo.Visuals
{
    /// <summary>
    /// AxisVisual3D renders single axis line in 3D space.
    /// </summary>
    public class AxisVisual3D : BaseMultiLineVisual3D
    {
        /// <summary>
        /// DependencyProperty for Length
        /// </summary>
        public static readonly DependencyProperty LengthProperty =
            DependencyProperty.Register("Length",
                typeof(double),
                typeof(AxisVisual3D),
                new PropertyMetadata(100.0, OnPropertyChanged),
                ValidatePositiveDoublePropertyValue);

        /// <summary>
        /// Length property stores the length of the axis line.
        /// The default Length is 100.
        /// </summary>
        /// <exception cref="System.ArgumentException">Value is negative value</exception>
        public double Length
        {
            get { return (double)GetValue(LengthProperty); }
            set { SetValue(LengthProperty, value); }
        }

        /// <summary>
        /// Initializes a new <see cref="AxisVisual3D"/> instance.
        /// </summary>
        public AxisVisual3D()
            : base(isLineStrip: false)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="AxisVisual3D"/> instance.
        /// </summary>
        /// <param name="name">Visual3D name</param>
        public AxisVisual3D(string name)
            : base(isLineStrip: false, name: name)
        {
        }


        /// <summary>
        /// Creates axis line model based on Length property.
        /// </summary>
        protected override void CreateModel()
        {
            Point3DCollection axisPositions = Line3DFactory.CreateDefaultAxisPoints(lineLength: Length);

            SetPositions(axisPositions);
            
            Content = Line3DFactory.CreateCylinderArrowsModel(lines: axisPositions,
                                                              thickness: LineThickness,
                                                              color: LineColor,
                                                              startCap: LineCap.Flat,
                                                              endCap: LineCap.ArrowAnchor);

            if (IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
