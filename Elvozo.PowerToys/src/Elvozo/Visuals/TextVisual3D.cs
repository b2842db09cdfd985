/*
 * Shows text in 3D by building a model and assigning it straight to Content.
 * Text3DFactory.CreateText3D builds the model from the Position dependency property and the text
 * settings inherited from BaseTextVisual3D, and changes to Position go to
 * BaseVisual3D.OnPropertyChanged.
 */
using System.Windows;
using System.Windows.Media.Media3D;

using Elvozo.Common;
using Elvozo.Meshes;

namespace Elvozo.Visuals
{
    public class TextVisual3D : BaseTextVisual3D
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the Position
        /// </summary>
        public Point3D Position
        {
            get { return (Point3D)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="Position"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(DepPropName(), typeof(Point3D), typeof(TextVisual3D),
                                                                                                 new PropertyMetadata(new Point3D(0,0,0), BaseVisual3D.OnPropertyChanged));

        #endregion


        #region Constructors and Initialization

        /// <summary>
        /// Default constructor
        /// </summary>
        public TextVisual3D()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the visual</param>
        public TextVisual3D(string name)
            : base(name)
        {
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Unlike the mesh-based visuals, this override replaces Content as a whole instead of
        /// calling SetGeometry, so the previous text model is dropped each time it runs.
        /// </summary>
        protected override void CreateModel()
        {
            // Every input except Position comes from inherited members, so the text settings on
            // the base type shape the result as much as this class does.
            Content = Elvozo.Models.Text3DFactory.CreateText3D(Position, TextDirection, UpDirection, Text, TextColor, FontSize, LineThickness, this);
        }

        #endregion
    }
}
