using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common.Models;
using Elvozo.Models;
using Elvozo.Utilities;

/// <summary>
/// WireframeFactory creates the wireframe (3D lines on the triangle edges) of a model.
/// </summary>
internal static class WireframeFactory
{
    /// <summary>
    /// Creates the wireframe of the model: with useModelColor the lines have the diffuse color of each mesh material, otherwise lineColor;
    /// with removeDuplicateLines an edge that is shared by two triangles is drawn once.
    /// </summary>
    public static Model3D CreateWireframe(Model3D model3D, double lineThickness, bool useModelColor, Color lineColor, bool removeDuplicateLines, Visual3D parentVisual, Viewport3D parentViewport3D)
    {
        if (model3D == null)
            return null;

        var positionsPerColor = new Dictionary<Color, Point3DCollection>();
        var addedEdges = removeDuplicateLines ? new HashSet<(Point3D, Point3D)>() : null;

        ModelIterator.IterateGeometryModel3DObjects(model3D, null, (geometryModel3D, transform) =>
        {
            var meshGeometry3D = geometryModel3D.Geometry as MeshGeometry3D;
            if (meshGeometry3D == null || meshGeometry3D.Positions == null)
                return;

            var color = useModelColor ? ModelUtils.GetMaterialDiffuseColor(geometryModel3D.Material, lineColor) : lineColor;

            if (!positionsPerColor.TryGetValue(color, out var positions))
            {
                positions = new Point3DCollection();
                positionsPerColor.Add(color, positions);
            }

            MeshUtils.AddTriangleEdgePositions(meshGeometry3D, ModelUtils.CombineTransform(transform, geometryModel3D.Transform), positions, addedEdges);
        });

        var wireframeModel = new Model3DGroup();

        foreach (var colorPositions in positionsPerColor)
        {
            if (colorPositions.Value.Count > 0)
                wireframeModel.Children.Add(Line3DFactory.CreateMultiLine3D(colorPositions.Value, lineThickness, colorPositions.Key, LineCap.Flat, LineCap.Flat, false, null, false, parentVisual, parentViewport3D));
        }

        return wireframeModel.Children.Count == 1 ? wireframeModel.Children[0] : wireframeModel;
    }
}
