/*
 * Keeps the visuals of transparent objects at chosen positions inside a Visual3DCollection, such
 * as a Viewport3D's children, and reports counts and bounds for the group. Children holds only the
 * transparent wrappers, while the wrapped collection holds every visual. AddObject, RemoveObject
 * and SetObjectToIndex map a wrapper to its visual through GetVisual3D, change the collection and
 * then record the new position in CurrentIndex. Wrappers of other types, or a null collection, are
 * ignored.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Common.Utilities;

/// <summary>
/// TransparentVisual3DCollection wraps a Visual3DCollection (for example Viewport3D.Children) whose transparent visuals
/// (TransparentModelVisual3D or TransparentModelUIElement3D children) are sorted; moving a child moves its visual in the collection.
/// </summary>
public class TransparentVisual3DCollection : BaseTransparentObjectGroup3D
{
    /// <summary>
    /// Set by SetAsTransparent; lets GetBounds take the transparent branch even when no transparent
    /// child is registered.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isContainingTransparentObject;

    public Visual3DCollection Visual3DCollection { get; private set; }

    public override int AllChildrenCount
    {
        get { return Visual3DCollection?.Count ?? 0; }
    }

    public override int TransparentChildrenCount
    {
        get { return Children.Count; }
    }

    public override int NonTransparentChildrenCount
    {
        // Example: 10 visuals in the collection with 3 transparent children gives 7.
        get { return AllChildrenCount - TransparentChildrenCount; }
    }

    public TransparentVisual3DCollection(Visual3DCollection visual3DCollection)
    {
        Visual3DCollection = visual3DCollection;

        Children = new List<BaseTransparentObject3D>();
    }

    public override void SetAsTransparent()
    {
        _isContainingTransparentObject = true;
    }

    public override void RemoveObject(BaseTransparentObject3D transparentObject3D)
    {
        var visual3D = GetVisual3D(transparentObject3D);
        if (visual3D == null || Visual3DCollection == null)
            return;

        Visual3DCollection.Remove(visual3D);
        // -1 marks the object as no longer placed in the collection.
        transparentObject3D.CurrentIndex = -1;
    }

    public override void AddObject(BaseTransparentObject3D transparentObject3D)
    {
        var visual3D = GetVisual3D(transparentObject3D);
        if (visual3D == null || Visual3DCollection == null)
            return;

        Visual3DCollection.Add(visual3D);
        // The appended visual is last, so e.g. Count 5 after Add gives index 4.
        transparentObject3D.CurrentIndex = Visual3DCollection.Count - 1;
    }

    public override void SetObjectToIndex(BaseTransparentObject3D transparentObject3D, int index)
    {
        var visual3D = GetVisual3D(transparentObject3D);
        if (visual3D == null || Visual3DCollection == null)
            return;

        // A visual can be only once in the collection, so it is moved (removed and inserted at the index)
        int currentIndex = Visual3DCollection.IndexOf(visual3D);
        // A visual not yet in the collection (-1) is only inserted. When it is already at the
        // index nothing moves, but CurrentIndex is still set.
        if (currentIndex != index)
        {
            if (currentIndex != -1)
                Visual3DCollection.RemoveAt(currentIndex);

            Visual3DCollection.Insert(index, visual3D);
        }

        transparentObject3D.CurrentIndex = index;
    }

    public override Rect3D GetBounds()
    {
        // An empty cached value counts as not cached, so empty bounds are recomputed on every
        // call.
        if (CacheBounds && !cachedBounds.IsEmpty)
            return cachedBounds;

        var bounds = Rect3D.Empty;

        // In case when this objects contain transparent objects, all objects in this group are considered transparent
        if (TransparentChildrenCount > 0 || _isContainingTransparentObject)
        {
            // Only the transparent children are unioned.
            foreach (var child in Children)
                bounds.Union(child.GetBounds());
        }

        if (CacheBounds)
            cachedBounds = bounds;

        return bounds;
    }

    /// <summary>
    /// Any other wrapper type yields null, which makes the add, remove and move methods return
    /// without change.
    /// </summary>
    private static Visual3D GetVisual3D(BaseTransparentObject3D transparentObject3D)
    {
        if (transparentObject3D is TransparentModelVisual3D transparentModelVisual3D)
            return transparentModelVisual3D.ModelVisual3D;

        if (transparentObject3D is TransparentModelUIElement3D transparentModelUIElement3D)
            return transparentModelUIElement3D.ModelUIElement3D;

        return null;
    }
}
