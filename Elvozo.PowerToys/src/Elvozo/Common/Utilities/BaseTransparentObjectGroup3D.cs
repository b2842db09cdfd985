/*
 * Abstract group wrapper that holds a list of wrapped children and declares the counting, add,
 * remove and index-placement operations a concrete group performs on its own underlying
 * collection.
 */
using System.Collections.Generic;

namespace Elvozo.Common.Utilities;

// This is used internally in utility classes.
public abstract class BaseTransparentObjectGroup3D : BaseTransparentObject3D
{
    public abstract int AllChildrenCount { get; }
    /// <summary>
    /// Subclasses assign this list, and its count can differ from AllChildrenCount.
    /// </summary>
    public List<BaseTransparentObject3D> Children { get; protected set; }

    public abstract int TransparentChildrenCount { get; }

    public abstract int NonTransparentChildrenCount { get; }

    public virtual bool IsFullRearrangeNeeded { get; set; }



    public abstract void RemoveObject(BaseTransparentObject3D transparentObject3D);
    public abstract void AddObject(BaseTransparentObject3D transparentObject3D);
    public abstract void SetObjectToIndex(BaseTransparentObject3D transparentObject3D, int index);

    public abstract void SetAsTransparent();
}
