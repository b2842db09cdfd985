using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

public static class TransparencyHelper
{
    /// <summary>
    /// GetOpacity checks if the argument visual3D is transparent.
    /// It checks the model Opacity (if GeometryModel3D) or checks OpacityProperty (if ModelUIElement3D).
    /// It returns the opacity value - if it returns 1.0 then the opacity is not less then 1.0.
    /// </summary>
    /// <param name="visual3D">ModelUIElement3D</param>
    /// <returns>Opacity</returns>
    public static double GetOpacity(Visual3D visual3D)
    {
        var opacity = 1.0;

        // Visual3D types other than these two are treated as opaque and return 1.0.
        if (visual3D is ModelVisual3D)
            opacity = GetOpacity(((ModelVisual3D)visual3D).Content);
        else if (visual3D is ModelUIElement3D)
            opacity = GetOpacity(((ModelUIElement3D)visual3D).Model);

        return opacity;
    }

    /// <summary>
    /// Check if the material represent a transparent object
    /// </summary>
    /// <param name="model">GeometryModel3D</param>
    /// <returns>Opacity (less than 1 if the material is transparent).</returns>
    public static double GetOpacity(Model3D model)
    {
        double opacity = 1.0;

        // Only GeometryModel3D is checked here. A Model3DGroup passed in is reported as opaque,
        // even if its children are transparent.
        if (model is GeometryModel3D)
            opacity = GetOpacity(((GeometryModel3D)model).Material);

        return opacity;
    }


    /// <summary>
    /// Check if the material represent a transparent object
    /// </summary>
    /// <param name="material">Material</param>
    /// <returns>Opacity (less than 1 if the material is transparent).</returns>
    public static double GetOpacity(Material material)
    {
        double opacity = 1.0;

        // Only DiffuseMaterial and MaterialGroup are read. Any other material, or null, returns
        // 1.0.
        var diffuseMaterial = material as DiffuseMaterial;
        if (diffuseMaterial != null)
        {
            Brush brush = diffuseMaterial.Brush;

            if (brush != null)
            {
                // A brush with Opacity below 1 wins, even if its color alpha is also lowered. The
                // two values are not multiplied together.
                if (brush.Opacity < 1.0)
                {
                    opacity = brush.Opacity;
                }
                else if (brush is SolidColorBrush)
                {
                    var solidColorBrush = (SolidColorBrush)brush;

                    if (solidColorBrush.Opacity < 1.0)
                        opacity = solidColorBrush.Opacity;
                    else if (solidColorBrush.Color.A < 255)
                        opacity = solidColorBrush.Color.A / 255.0;
                }
            }
        }
        else if (material is MaterialGroup)
        {
            var materialGroup = (MaterialGroup)material;

            foreach (Material material1 in materialGroup.Children)
            {
                // This keeps the first child opacity below 1 and does not combine the children. If
                // no child is transparent, the result is the last child's value, which is 1.0.
                opacity = GetOpacity(material1);
                if (opacity < 1.0)
                    break;
            }
        }

        return opacity;
    }


    /// <summary>
    /// Returns the number of transparent (opacity less than 1.0) objects located inside the rootModelGroup.
    /// </summary>
    public static int GetTransparentObjectsCount(Model3DGroup rootModelGroup)
    {
        int transparentObjectsCount = 0;

        if (rootModelGroup == null)
            return 0;

        foreach (Model3D model3D in rootModelGroup.Children)
        {
            if (model3D is GeometryModel3D)
            {
                var geometryModel3D = (GeometryModel3D)model3D;

                // Models with a null Material are never counted. GetTransparentObjectsList skips
                // them the same way, so the count and the list agree on single models.
                if (geometryModel3D.Material != null)
                {
                    double opacity = GetOpacity(geometryModel3D.Material);

                    if (opacity < 1.0)
                        transparentObjectsCount++;
                }
            }
            else if (model3D is Model3DGroup)
            {
                // Groups themselves are never counted, only the transparent geometry inside them.
                // The list from GetTransparentObjectsList can therefore be longer than this count.
                transparentObjectsCount += GetTransparentObjectsCount((Model3DGroup)model3D);
            }
        }

        return transparentObjectsCount;
    }

    /// <summary>
    /// Returns a list of transparent (opacity less than 1.0) objects located inside the rootModelGroup.
    /// </summary>
    public static List<Model3D> GetTransparentObjectsList(Model3DGroup rootModelGroup)
    {
        var transparentObjects = new List<Model3D>();

        if (rootModelGroup == null)
            return transparentObjects;

        foreach (Model3D model3D in rootModelGroup.Children)
        {
            if (model3D is GeometryModel3D)
            {
                var geometryModel3D = (GeometryModel3D)model3D;

                if (geometryModel3D.Material != null)
                {
                    double opacity = GetOpacity(geometryModel3D.Material);

                    if (opacity < 1.0)
                        transparentObjects.Add(model3D);
                }
            }
            else if (model3D is Model3DGroup)
            {
                var childrenTransparentObjects = GetTransparentObjectsList((Model3DGroup)model3D);

                if ((childrenTransparentObjects != null) && (childrenTransparentObjects.Count > 0))
                {
                    // Because a group is listed when any descendant is transparent,
                    // SortTransparentObjectsList also moves that whole group behind its solid
                    // siblings.
                    transparentObjects.Add(model3D);          // We need to add the Model3DGroup first so it will be rendered before its children - this is important when using depth peeling
                    transparentObjects.AddRange(childrenTransparentObjects);
                }
            }
        }

        return transparentObjects;
    }

    /// <summary>
    /// The SortTransparentObjectsList method moves the transparent objects to end of the Children list.
    /// If we want to gt correct transparency sorting results, make sure that all transparent object are moved to the end of the list
    /// and that they are sorted from the back to the front (first the most far away object and then objects in closer position)
    /// </summary>
    public static void SortTransparentObjectsList(Model3DGroup rootModelGroup, List<Model3D> transparentObjects)
    {
        // Empty or null inputs leave the tree unchanged.
        if ((rootModelGroup == null) || (rootModelGroup.Children.Count == 0) || (transparentObjects == null) || (transparentObjects.Count == 0))
            return;

        List<Model3D> childrenTransparentObjects = null;
        foreach (Model3D model3D in rootModelGroup.Children)
        {
            if (transparentObjects.Contains(model3D))
            {
                if (childrenTransparentObjects == null)
                    childrenTransparentObjects = new List<Model3D>();

                childrenTransparentObjects.Add(model3D);
            }

            // Nested groups are reordered on their own, so each group keeps its transparent
            // children at its own end.
            if (model3D is Model3DGroup)
                SortTransparentObjectsList((Model3DGroup)model3D, transparentObjects);
        }

        // Children is changed only after the foreach over it has finished. Removing or adding
        // during that loop would break the enumeration.
        if (childrenTransparentObjects != null && childrenTransparentObjects.Count > 0)
        {
            // Add transparent objecst at the end of the list
            foreach (var childModel3D in transparentObjects)
            {
                if (childrenTransparentObjects.Contains(childModel3D))
                {
                    // Remove then Add moves an existing child to the end of Children. Each model
                    // is only moved if it was a direct child here, so models from other groups are
                    // left alone.
                    rootModelGroup.Children.Remove(childModel3D);
                    // Re-adding in the order of transparentObjects, not Children, makes the
                    // caller's list order decide the draw order. If that list was sorted back to
                    // front, the farthest transparent child ends up drawn first.
                    rootModelGroup.Children.Add(childModel3D);
                }
            }
        }
    }
}
