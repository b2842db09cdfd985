/*
 * Wraps a Model3DGroup so its children can be reordered by moving Model3D instances in the group's
 * Children collection while each wrapper's CurrentIndex is kept in step. The Children list of
 * wrappers is separate from the model group's collection, and AddObject, RemoveObject and
 * SetObjectToIndex change only the model group, leaving the wrapper list as it is. Bounds are the
 * union of the wrappers' bounds and, when CacheBounds is set, are reused once a nonempty result
 * has been stored.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media.Media3D;

namespace Elvozo.Common.Utilities;

public class TransparentModelGroup3D : BaseTransparentObjectGroup3D
{
    /// <summary>
    /// Set by SetAsTransparent and not cleared anywhere in this class; GetBounds reads it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _isContainingTransparentObject;

    public Model3DGroup ModelGroup { get; private set; }

    public override int AllChildrenCount
    {
        get { return ModelGroup.Children.Count; }
    }

    public override int TransparentChildrenCount
    {
        get { return Children.Count; }
    }

    public override int NonTransparentChildrenCount
    {
        // Example: a model group with 5 children and 2 wrappers in Children gives 3.
        get { return AllChildrenCount - TransparentChildrenCount; }
    }



    public TransparentModelGroup3D(Model3DGroup modelGroup)
    {
        ModelGroup = modelGroup;

        Children = new List<BaseTransparentObject3D>();
    }

    /// <summary>
    /// When the group has a parent, its position there seeds both CurrentIndex and SortedValue; a
    /// group missing from the parent gets -1 for both.
    /// </summary>
    public TransparentModelGroup3D(Model3DGroup modelGroup, Model3DGroup? parentGroup)
        : this(modelGroup)
    {
        if (parentGroup == null)
        {
            CurrentIndex = -1;
        }
        else
        {
            CurrentIndex = parentGroup.Children.IndexOf(modelGroup);
            SortedValue = (CurrentIndex);
        }
    }

    public TransparentModelGroup3D(Model3DGroup modelGroup, int currentIndex)
        : this(modelGroup)
    {
        CurrentIndex = currentIndex;
        SortedValue = (currentIndex);
    }


    public override void SetAsTransparent()
    {
        _isContainingTransparentObject = true; // We need to know which objects are transparent because of frustum testing when CachedBounds is set
    }

    /// <summary>
    /// Removes the wrapped model from the model group by reference and marks the wrapper as
    /// unplaced with -1. Later models shift down one place, but their wrappers' CurrentIndex values
    /// are not updated here. Any other wrapper type, such as TransparentModelUIElement3D, is
    /// ignored.
    /// </summary>
    public override void RemoveObject(BaseTransparentObject3D transparentObject3D)
    {
        if (transparentObject3D is TransparentModel3D)
        {
            ModelGroup.Children.Remove(((TransparentModel3D)transparentObject3D).Model);

            transparentObject3D.CurrentIndex = -1;
        }
        else if (transparentObject3D is TransparentModelGroup3D)
        {
            ModelGroup.Children.Remove(((TransparentModelGroup3D)transparentObject3D).ModelGroup);
            transparentObject3D.CurrentIndex = -1;
        }
    }

    /// <summary>
    /// Appends at the end, so CurrentIndex becomes Count - 1; for example, adding to a group of 4
    /// children sets it to 4.
    /// </summary>
    public override void AddObject(BaseTransparentObject3D transparentObject3D)
    {
        if (transparentObject3D is TransparentModel3D)
        {
            ModelGroup.Children.Add(((TransparentModel3D)transparentObject3D).Model);
            transparentObject3D.CurrentIndex = ModelGroup.Children.Count - 1;
        }
        else if (transparentObject3D is TransparentModelGroup3D)
        {
            ModelGroup.Children.Add(((TransparentModelGroup3D)transparentObject3D).ModelGroup);
            transparentObject3D.CurrentIndex = ModelGroup.Children.Count - 1;
        }
    }

    /// <summary>
    /// Overwrites the slot instead of inserting, so the model that was at index leaves the group,
    /// and its wrapper keeps its old CurrentIndex. The index must be within 0..Count-1, or the
    /// collection indexer throws.
    /// </summary>
    public override void SetObjectToIndex(BaseTransparentObject3D transparentObject3D, int index)
    {
        if (transparentObject3D is TransparentModel3D)
        {
            ModelGroup.Children[index] = ((TransparentModel3D)transparentObject3D).Model;
            transparentObject3D.CurrentIndex = index;
        }
        else if (transparentObject3D is TransparentModelGroup3D)
        {
            ModelGroup.Children[index] = ((TransparentModelGroup3D)transparentObject3D).ModelGroup;

            transparentObject3D.CurrentIndex = index;
        }
    }

    /// <summary>
    /// The cache is used only when it holds a nonempty box, so an empty result is recomputed on
    /// every call.
    /// </summary>
    public override Rect3D GetBounds()
    {
        if (CacheBounds && !cachedBounds.IsEmpty)
            return cachedBounds;

        Rect3D bounds;

        // In case when this objects contain transparent objects, all objects in this group are considered transparent
        if (TransparentChildrenCount > 0)
        {
            // Seeds the result from the first wrapper and unions the rest into the local struct
            // copy; for example, unit boxes at (0,0,0) and (2,0,0) give a box at (0,0,0) of size
            // 3,1,1.
            bounds = Children[0].GetBounds();
            for (var i = 1; i < TransparentChildrenCount; i++)
            {
                bounds.Union(Children[i].GetBounds());
            }
        }
        else if (_isContainingTransparentObject && Children.Count > 0) // This is needed only in case when bounds are cached
        {
            // The object were moved in the group that the transparent object resides in (Children list is used to store all obejcts in this case)
            bounds = Children[0].GetBounds();
            for (var i = 1; i < Children.Count; i++)
            {
                bounds.Union(Children[i].GetBounds());
            }
        }
        else
        {
            // With no wrappers the result is Rect3D.Empty, even if the model group itself has
            // children.
            bounds = Rect3D.Empty;
        }

        // An empty box is stored too, but the check at the top ignores an empty cache.
        if (CacheBounds)
            cachedBounds = bounds;

        return bounds;
    }
}
