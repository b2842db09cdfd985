/*
 * Both traversals are depth-first recursions. Each level passes its accumulated transform down
 * through ModelUtils.CombineTransform, so a callback gets the product of every ancestor visual and
 * group transform. Callers that need world coordinates for a GeometryModel3D must still combine
 * its own Transform, as MeshUtils does. Filters run before any type test, so a rejected group or
 * visual hides its whole subtree.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

/// <summary>
/// ModelIterator goes through the Model3D and Visual3D hierarchies and calls the callback for each GeometryModel3D or ModelVisual3D.
/// The transform given to the callback is the combined transform of the parents (the object's own Transform is not included).
/// The optional filters skip (with their children) the objects for which they return false.
/// </summary>
internal static class ModelIterator
{
    public static void IterateGeometryModel3DObjects(Model3D model3D, Transform3D parentTransform, Action<GeometryModel3D, Transform3D> callback, Func<Model3D, bool> modelFilter = null)
    {
        if (model3D == null || (modelFilter != null && !modelFilter(model3D)))
            return;

        var geometryModel3D = model3D as GeometryModel3D;
        if (geometryModel3D != null)
        {
            // Returns without combining geometryModel3D.Transform, because a GeometryModel3D has
            // no children that could inherit it.
            callback(geometryModel3D, parentTransform);
            return;
        }

        var model3DGroup = model3D as Model3DGroup;
        // Other Model3D types, such as lights, produce no callback and are not descended into.
        if (model3DGroup == null)
            return;

        // The group's transform is combined once here, so every child and deeper descendant
        // inherits it together with all outer transforms.
        var groupTransform = ModelUtils.CombineTransform(parentTransform, model3DGroup.Transform);

        foreach (var child in model3DGroup.Children)
            IterateGeometryModel3DObjects(child, groupTransform, callback, modelFilter);
    }

    public static void IterateGeometryModel3DObjects(IEnumerable<Visual3D> visuals, Transform3D parentTransform, Action<GeometryModel3D, Transform3D> callback, Func<Visual3D, bool> visualFilter = null, Func<Model3D, bool> modelFilter = null)
    {
        if (visuals == null)
            return;

        foreach (var visual3D in visuals)
        {
            if (visual3D == null || (visualFilter != null && !visualFilter(visual3D)))
                continue;

            // The visual's own Transform applies to both its Content and its Children, so it is
            // combined before either is visited.
            var visualTransform = ModelUtils.CombineTransform(parentTransform, visual3D.Transform);

            if (visual3D is ModelVisual3D modelVisual3D)
            {
                IterateGeometryModel3DObjects(modelVisual3D.Content, visualTransform, callback, modelFilter);
                // Content is visited before Children, so a visual's own geometry is reported ahead
                // of its descendants' geometry.
                IterateGeometryModel3DObjects(modelVisual3D.Children, visualTransform, callback, visualFilter, modelFilter);
            }
            else if (visual3D is ModelUIElement3D modelUIElement3D)
            {
                IterateGeometryModel3DObjects(modelUIElement3D.Model, visualTransform, callback, modelFilter);
            }
            else if (visual3D is ContainerUIElement3D containerUIElement3D)
            {
                IterateGeometryModel3DObjects(containerUIElement3D.Children, visualTransform, callback, visualFilter, modelFilter);
            }
        }
    }

    public static void IterateModelVisualsObjects(ModelVisual3D rootModelVisual3D, Action<ModelVisual3D, Transform3D> callback)
    {
        if (rootModelVisual3D == null)
            return;

        // The root is reported with a null parent transform, and its own Transform becomes the
        // parent transform of its children.
        callback(rootModelVisual3D, null);
        IterateModelVisualsObjects(rootModelVisual3D.Children, rootModelVisual3D.Transform, callback);
    }

    public static void IterateModelVisualsObjects(IEnumerable<Visual3D> visuals, Transform3D parentTransform, Action<ModelVisual3D, Transform3D> callback, Func<Visual3D, bool> visualFilter = null)
    {
        if (visuals == null)
            return;

        foreach (var visual3D in visuals)
        {
            if (visual3D == null || (visualFilter != null && !visualFilter(visual3D)))
                continue;

            var visualTransform = ModelUtils.CombineTransform(parentTransform, visual3D.Transform);

            if (visual3D is ModelVisual3D modelVisual3D)
            {
                // The callback gets parentTransform rather than visualTransform, which keeps the
                // object's own Transform excluded; visualTransform is only passed down to the
                // children.
                callback(modelVisual3D, parentTransform);
                IterateModelVisualsObjects(modelVisual3D.Children, visualTransform, callback, visualFilter);
            }
            else if (visual3D is ContainerUIElement3D containerUIElement3D)
            {
                // Any other Visual3D type, including ModelUIElement3D, is neither reported nor
                // descended into.
                IterateModelVisualsObjects(containerUIElement3D.Children, visualTransform, callback, visualFilter);
            }
        }
    }
}
