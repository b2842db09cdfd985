using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;

/// <summary>
/// DxViewportHelper joins this library to the DirectX engine's WPF controls without referencing them (the engine references this assembly).
/// The engine's DXView reports itself by setting Line3DFactory.WriteLineInfoTag; its DXViewportView is found by type name
/// (or through the WeakReference that it stores in its Viewport3D's Tag or DXViewportView property) and its public members are called by name.
/// The line data for the engine (Line3DInfo with the line positions) is stored in the Tag of the line GeometryModel3D.
/// </summary>
internal static class DxViewportHelper
{
    private const string DxViewportViewTypeName = "DXViewportView";

    /// <summary>
    /// Data of a 3D line that the DirectX engine renders as screen space line (stored in the GeometryModel3D's Tag).
    /// </summary>
    internal sealed class DxLineInfoTag
    {
        public Line3DInfo LineInfo;
        public object LinePositions;
    }

    /// <summary>
    /// Gets whether the DirectX engine is used (set by its DXView through Line3DFactory.WriteLineInfoTag).
    /// </summary>
    public static bool IsDxEngineAvailable => Line3DFactory.WriteLineInfoTag;

    /// <summary>
    /// Returns the DXViewportView that renders the Viewport3D (null when the Viewport3D is not rendered by the DirectX engine).
    /// </summary>
    public static FrameworkElement GetDxViewport(Viewport3D viewport3D)
    {
        if (viewport3D == null)
            return null;

        if (viewport3D.Tag is WeakReference weakReference && weakReference.Target is FrameworkElement taggedElement && IsDxViewport(taggedElement))
            return taggedElement;

        // With sharing enabled (the default) the view stores its WeakReference in its own DXViewportView property instead of the Tag
        var localValues = viewport3D.GetLocalValueEnumerator();
        while (localValues.MoveNext())
        {
            if (localValues.Current.Property.Name == DxViewportViewTypeName && localValues.Current.Value is WeakReference propertyReference &&
                propertyReference.Target is FrameworkElement propertyElement && IsDxViewport(propertyElement))
                return propertyElement;
        }

        DependencyObject parent = viewport3D;
        for (int i = 0; i < 3 && parent != null; i++)
        {
            parent = VisualTreeHelper.GetParent(parent) ?? LogicalTreeHelper.GetParent(parent);
            if (parent is FrameworkElement parentElement && IsDxViewport(parentElement))
                return parentElement;
        }

        return null;
    }

    public static bool HasDxViewport(Viewport3D viewport3D)
    {
        return GetDxViewport(viewport3D) != null;
    }

    /// <summary>
    /// Returns the Viewport3D of the element: the element itself, its Viewport3D property or the first Viewport3D in its visual children.
    /// </summary>
    public static Viewport3D FindViewport3D(UIElement element)
    {
        if (element == null)
            return null;

        if (element is Viewport3D viewport3D)
            return viewport3D;

        var viewport3DProperty = element.GetType().GetProperty("Viewport3D", BindingFlags.Public | BindingFlags.Instance);
        if (viewport3DProperty != null && typeof(Viewport3D).IsAssignableFrom(viewport3DProperty.PropertyType))
            return viewport3DProperty.GetValue(element) as Viewport3D;

        int childrenCount = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < childrenCount; i++)
        {
            var foundViewport3D = FindViewport3D(VisualTreeHelper.GetChild(element, i) as UIElement);
            if (foundViewport3D != null)
                return foundViewport3D;
        }

        return null;
    }

    /// <summary>
    /// Returns whether the DXViewportView that renders the Viewport3D is visible (null when there is none).
    /// </summary>
    public static bool? GetDxVisibility(Viewport3D viewport3D)
    {
        var dxViewport = GetDxViewport(viewport3D);
        if (dxViewport == null)
            return null;

        return dxViewport.IsVisible;
    }

    /// <summary>
    /// Calls the action once, when the element is loaded (immediately when it is already loaded).
    /// </summary>
    public static void SubscribeLoadedOnce(FrameworkElement element, Action<FrameworkElement> action)
    {
        if (element.IsLoaded)
        {
            action(element);
            return;
        }

        RoutedEventHandler onLoaded = null;
        onLoaded = (sender, args) =>
        {
            element.Loaded -= onLoaded;
            action(element);
        };

        element.Loaded += onLoaded;
    }

    /// <summary>
    /// Returns the 3D position that is hit at the mouse position by the DirectX engine's hit testing (DXViewportView.GetHitPosition).
    /// </summary>
    public static Point3D? GetHitPosition(FrameworkElement dxViewport, Point mousePosition)
    {
        var getHitPositionMethod = dxViewport?.GetType().GetMethod("GetHitPosition", new[] { typeof(Point) });
        if (getHitPositionMethod == null)
            return null;

        return getHitPositionMethod.Invoke(dxViewport, new object[] { mousePosition }) as Point3D?;
    }

    /// <summary>
    /// Renders the scene by the DirectX engine (DXView.RenderToBitmap); returns null when it cannot be done.
    /// </summary>
    public static BitmapSource RenderToBitmap(FrameworkElement dxViewport, int width, int height, int antialiasingLevel, Brush backgroundBrush, int dpi)
    {
        var renderToBitmapMethod = dxViewport?.GetType().GetMethod("RenderToBitmap", new[] { typeof(int), typeof(int), typeof(int), typeof(double), typeof(double) });
        if (renderToBitmapMethod == null)
            return null;

        int multisampling = antialiasingLevel > 0 ? antialiasingLevel : -1;
        return renderToBitmapMethod.Invoke(dxViewport, new object[] { width, height, multisampling, (double)dpi, (double)dpi }) as BitmapSource;
    }

    /// <summary>
    /// Returns the Line3DInfo that is stored on the model (null when it is not a line for the DirectX engine).
    /// </summary>
    public static Line3DInfo GetLineInfo(Model3D model3D)
    {
        return (model3D?.GetValue(FrameworkElement.TagProperty) as DxLineInfoTag)?.LineInfo;
    }

    /// <summary>
    /// Returns the line positions that are stored on the model (null when it is not a line for the DirectX engine).
    /// </summary>
    public static object GetLinePoints(Model3D model3D)
    {
        return (model3D?.GetValue(FrameworkElement.TagProperty) as DxLineInfoTag)?.LinePositions;
    }

    /// <summary>
    /// Stores the line data on the model so that the DirectX engine can render it as screen space line.
    /// </summary>
    public static void SetLineInfo(Model3D model3D, Color lineColor, double lineThickness, bool isLineStrip, bool isLineClosed, LineCap startLineCap, LineCap endLineCap, double miterLimit, Rect3D bounds, object linePositions)
    {
        var lineInfo = new Line3DInfo
        {
            LineColor = Line3DInfo.ColorToUint(lineColor),
            LineThickness = lineThickness,
            IsLineStrip = isLineStrip ? 1 : 0,
            IsLineClosed = isLineClosed ? 1 : 0,
            StartLineCap = (int)startLineCap,
            EndLineCap = (int)endLineCap,
            MiterLimit = (float)miterLimit
        };

        if (!bounds.IsEmpty)
        {
            lineInfo.IsBoundingBoxSet = 1;
            lineInfo.BoundsX1 = (float)bounds.X;
            lineInfo.BoundsY1 = (float)bounds.Y;
            lineInfo.BoundsZ1 = (float)bounds.Z;
            lineInfo.BoundsX2 = (float)(bounds.X + bounds.SizeX);
            lineInfo.BoundsY2 = (float)(bounds.Y + bounds.SizeY);
            lineInfo.BoundsZ2 = (float)(bounds.Z + bounds.SizeZ);
        }

        model3D.SetValue(FrameworkElement.TagProperty, new DxLineInfoTag { LineInfo = lineInfo, LinePositions = linePositions });
    }

    /// <summary>
    /// Returns the bounds of the visual and its children (used for visuals whose content is rendered by the DirectX engine).
    /// </summary>
    public static Rect3D GetBounds3D(ModelVisual3D modelVisual3D)
    {
        return VisualTreeHelper.GetDescendantBounds(modelVisual3D);
    }

    public static bool IsDxViewport(FrameworkElement element)
    {
        return element.GetType().Name == DxViewportViewTypeName;
    }
}
