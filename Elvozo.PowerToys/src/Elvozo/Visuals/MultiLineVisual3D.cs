/*
 * Draws separate 3D line segments from a flat list of points. CreateModel passes the points,
 * thickness, color and start and end caps to Line3DFactory and makes the result the visual's
 * Content. With no points it clears Content instead, and for software-generated meshes it raises
 * OnGeometryChanged after the new content is set.
 */
using Elvozo.Common.Models;
using Elvozo.Models;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    public class MultiLineVisual3D : BaseMultiLineVisual3D, ILineCapVisual3D
    {
        /// <summary>
        ///  Initializes a new instance of the <see cref="MultiLineVisual3D" /> class.
        /// </summary>
        public MultiLineVisual3D() : this(null)
        {
        }


        /// <summary>
        ///  Initializes a new instance of the <see cref="MultiLineVisual3D" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public MultiLineVisual3D(string name) : base(false, name)
        {
            // Starts with an empty collection, so until points are added CreateModel sees Count 0
            // and sets Content to null rather than building a model.
            this.Positions = new Point3DCollection();
        }


        /// <summary>
        /// Gets or sets the positions. These are line segments.
        /// </summary>
        /// <value>The positions.</value>
        public Point3DCollection Positions
        {
            get => (Point3DCollection)this.GetValue(PositionsProperty);
            set => this.SetValue(PositionsProperty, value);
        }


        public LineCap StartLineCap
        {
            get => (LineCap)this.GetValue(StartLineCapProperty);
            set => this.SetValue(StartLineCapProperty, value);
        }


        public LineCap EndLineCap
        {
            get => (LineCap)this.GetValue(EndLineCapCapProperty);
            set => this.SetValue(EndLineCapCapProperty, value);
        }


        protected override void CreateModel()
        {
            var linePointsCollection = this.Positions;

            if (linePointsCollection == null || linePointsCollection.Count == 0)
            {
                this.Content = null;
                return;
            }

            // The factory result replaces Content wholesale on each call. This visual itself is
            // passed along with fixed false and null options.
            this.Content = Line3DFactory.Create3DLineModel(linePointsCollection, this.LineThickness, this.LineColor, this.StartLineCap, this.EndLineCap, false, null, 
                                                           false, this,
                                                           null);

            // Only the software-generated path raises OnGeometryChanged, and it does so after
            // Content already holds the new model.
            if (this.IsSoftwareGeneratedMesh)
                OnGeometryChanged();
        }
    }
}
