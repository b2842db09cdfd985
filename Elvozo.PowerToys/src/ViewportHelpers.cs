using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

/// <summary>
/// ViewportHelpers finds the Viewport3D of a Visual3D and objects inside a Viewport3D.
/// </summary>
internal static class ViewportHelpers
{
    /// <summary>
    /// Returns the Viewport3D that shows the visual (null when the visual is not in a Viewport3D).
    /// </summary>
    public static Viewport3D GetParentViewport(Visual3D visual3D)
    {
        return GetParentViewport(visual3D, out _);
    }

    /// <summary>
    /// Returns the Viewport3D that shows the visual; visualTransform is set to the combined transform of the visual and its parent visuals (null when there is none).
    /// </summary>
    public static Viewport3D GetParentViewport(Visual3D visual3D, out Transform3D visualTransform)
    {
        visualTransform = null;

        DependencyObject current = visual3D;
        while (current is Visual3D currentVisual3D)
        {
            // the parent transform is applied after the child transform
            visualTransform = ModelUtils.CombineTransform(currentVisual3D.Transform, visualTransform);
            current = VisualTreeHelper.GetParent(current);
        }

        if (current is Viewport3DVisual viewport3DVisual)
            return VisualTreeHelper.GetParent(viewport3DVisual) as Viewport3D;

        return null;
    }

    /// <summary>
    /// Returns the Visual3D in the Viewport3D whose model (Content or Model) is or contains the geometryModel3D.
    /// When searchChildVisuals is true, the child visuals are searched too.
    /// </summary>
    public static Visual3D FindVisualForModel(Viewport3D viewport3D, GeometryModel3D geometryModel3D, bool searchChildVisuals)
    {
        if (viewport3D == null || geometryModel3D == null)
            return null;

        return FindVisualForModel(viewport3D.Children, geometryModel3D, searchChildVisuals);
    }

    private static Visual3D FindVisualForModel(Visual3DCollection visuals, GeometryModel3D geometryModel3D, bool searchChildVisuals)
    {
        foreach (var visual3D in visuals)
        {
            Model3D model3D = null;
            Visual3DCollection children = null;

            if (visual3D is ModelVisual3D modelVisual3D)
            {
                model3D = modelVisual3D.Content;
                children = modelVisual3D.Children;
            }
            else if (visual3D is ModelUIElement3D modelUIElement3D)
            {
                model3D = modelUIElement3D.Model;
            }
            else if (visual3D is ContainerUIElement3D containerUIElement3D)
            {
                children = containerUIElement3D.Children;
            }

            if (FindDescendant<Model3D>(model3D, model => ReferenceEquals(model, geometryModel3D)) != null)
                return visual3D;

            if (searchChildVisuals && children != null)
            {
                var foundVisual3D = FindVisualForModel(children, geometryModel3D, true);
                if (foundVisual3D != null)
                    return foundVisual3D;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first object under root (Viewport3D, Visual3D or Model3D; depth first) for which the predicate returns true.
    /// </summary>
    public static T FindDescendant<T>(DependencyObject root, Func<DependencyObject, bool> predicate) where T : DependencyObject
    {
        if (root == null)
            return null;

        if (!(root is Viewport3D) && predicate(root))
            return root as T;

        if (root is Viewport3D viewport3D)
        {
            foreach (var child in viewport3D.Children)
            {
                var found = FindDescendant<T>(child, predicate);
                if (found != null)
                    return found;
            }
        }
        else if (root is ModelVisual3D modelVisual3D)
        {
            var found = FindDescendant<T>(modelVisual3D.Content, predicate);
            if (found != null)
                return found;

            foreach (var child in modelVisual3D.Children)
            {
                found = FindDescendant<T>(child, predicate);
                if (found != null)
                    return found;
            }
        }
        else if (root is ModelUIElement3D modelUIElement3D)
        {
            return FindDescendant<T>(modelUIElement3D.Model, predicate);
        }
        else if (root is ContainerUIElement3D containerUIElement3D)
        {
            foreach (var child in containerUIElement3D.Children)
            {
                var found = FindDescendant<T>(child, predicate);
                if (found != null)
                    return found;
            }
        }
        else if (root is Model3DGroup model3DGroup)
        {
            foreach (var child in model3DGroup.Children)
            {
                var found = FindDescendant<T>(child, predicate);
                if (found != null)
                    return found;
            }
        }

        return null;
    }
}
