/*
 * Builds 3D text centered on CenterPosition. A CenterPosition change goes through
 * OnPropertyChanged to UpdateContentIfNotInitializing, which does nothing between BeginInit and
 * EndInit and otherwise clears the saved hidden content and calls CreateModel while IsVisible is
 * true.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Models;
#pragma warning disable

namespace Elvozo.Visuals
{
    /// <summary>
    /// Centered TextVisual3D
    /// </summary>
    public class CenteredTextVisual3D : BaseTextVisual3D
    {
        public CenteredTextVisual3D()
        {
        }

        public CenteredTextVisual3D(string name) : base(name)
        {
        }

        public static readonly DependencyProperty CenterPositionProperty =
            DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(CenteredTextVisual3D),
                new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));

        /// <summary>
        /// Gets or sets the text 3D CenterPosition.
        /// The dependency property's default value is (0,0,0).
        /// </summary>
        public Point3D CenterPosition
        {
            get => (Point3D)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }


        protected override void CreateModel()
        {
            // Each rebuild replaces Content with a new model made from the current property
            // values, with this visual passed as the last argument.
            Content = Text3DFactory.CreateCenteredText3D(CenterPosition, TextDirection, UpDirection, Text, TextColor, FontSize, LineThickness, this);
        }
    }
}
