/*
 * Draws several separate polylines as one mesh, with PositionsList holding one point collection
 * per polyline. CreateModel copies the non-empty collections, builds an ArrowLineMesh with the
 * thickness, closing, caps and miter limit, and sets a GeometryModel3D wrapping its geometry as
 * content. The mesh is registered with LinesUpdater together with that model. A material is
 * created only for software-generated meshes, and the line settings are attached through
 * DxViewportHelper when the DX engine is available. Update rebuilds on demand, because editing the
 * list in place does not replace the property value.
 */
using Elvozo.Common.Models;
using Elvozo.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    public class MultiPolyLineVisual3D : BasePolyLineVisual3D, ILineCapVisual3D
    {
        /// <summary>
        /// Gets or sets a list of positions (which are lines segments) that represent a 3D poly line.
        /// </summary>
        /// <value>The position collection list.</value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<Point3DCollection> PositionsList
        {
            get => (List<Point3DCollection>)GetValue(PositionsListProperty);
            set => SetValue(PositionsListProperty, value);
        }


        /// <summary>
        /// Gets or sets a value indicating whether the line will form a closed shape, by joining the end of the line back to its start point.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is closed; otherwise, <c>false</c>.
        /// </value>
        public bool IsClosed
        {
            get => (bool)GetValue(IsClosedProperty);
            set => SetValue(IsClosedProperty, value);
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

        /// <summary>
        /// Each instance gets its own list, so collections added here are not shared through the
        /// single default list in the property metadata.
        /// </summary>
        public MultiPolyLineVisual3D()
        {
            this.PositionsList = new List<Point3DCollection>();
        }

        public MultiPolyLineVisual3D(string name) : base(name)
        {
            this.PositionsList = new List<Point3DCollection>();
        }

        /// <summary>
        /// Call this after changing PositionsList or its collections in place, since such edits
        /// raise no property change.
        /// </summary>
        public void Update()
        {
            CreateModel();
        }

        protected override void CreateModel()
        {
            var linesPositionsList = this.PositionsList;

            if (linesPositionsList == null || linesPositionsList.Count == 0)
            {
                SetContent(null);
                return;
            }

            // Copies only non-empty collections. For example, [3 points, empty, null, 2 points]
            // yields two polylines.
            var lineSegmentsList = new List<List<Point3D>>(linesPositionsList.Count);

            foreach (var point3DCollection in linesPositionsList)
            {
                if (point3DCollection != null && point3DCollection.Count > 0)
                    lineSegmentsList.Add(new List<Point3D>(point3DCollection));
            }

            // Every entry was null or empty, so there is nothing to draw.
            if (lineSegmentsList.Count == 0)
            {
                SetContent(null);
                return;
            }

            // All polylines share one mesh and one set of settings; MiterLimit is applied after
            // construction through the initializer.
            var lineMesh = new ArrowLineMesh(lineSegmentsList, LineThickness, IsClosed, StartLineCap, EndLineCap, this, null)
            {
                MiterLimit = this.MiterLimit,
            };

            var geometryModel3D = new GeometryModel3D();
            geometryModel3D.Geometry = lineMesh.Geometry;

            // Gives LinesUpdater both the mesh and the model that displays its geometry.
            LinesUpdater.Instance.RegisterMeshForLineMeshUpdate(lineMesh, geometryModel3D);

            if (IsSoftwareGeneratedMesh)
                geometryModel3D.Material = CreateLineMaterial(LineColor);

            // The copied segment lists are attached to the model along with the line settings;
            // true and Rect3D.Empty are fixed arguments.
            if (DxViewportHelper.IsDxEngineAvailable)
            {
                DxViewportHelper.SetLineInfo(geometryModel3D,
                                             LineColor,
                                             LineThickness,
                                             true,
                                             IsClosed,
                                             StartLineCap,
                                             EndLineCap,
                                             MiterLimit,
                                             Rect3D.Empty,
                                             lineSegmentsList);
            }

            this.SetContent(geometryModel3D);
        }


        /// <summary>
        /// This default list is one instance shared by every object that keeps it, which is why
        /// both constructors replace it.
        /// </summary>
        public static readonly DependencyProperty PositionsListProperty = DependencyProperty.Register("PositionsList", typeof(List<Point3DCollection>),
                                                                                                      typeof(MultiPolyLineVisual3D),
                                                                                                      new PropertyMetadata(new List<Point3DCollection>(), OnPropertyChanged));

        public static readonly DependencyProperty IsClosedProperty = DependencyProperty.Register("IsClosed", typeof(bool), typeof(MultiPolyLineVisual3D),
                                                                                                new PropertyMetadata(false, OnPropertyChanged));
    }
}
