using System.Windows.Media.Media3D;

namespace Elvozo.Common.Utilities;

// BaseTransparentObject3D, TransparentModel3D and TransparentModelGroup3D use to wrap Model3D and Model3DGroup (or other "child" object)
// into object that can have additional information - like IsTransparent flag, IsInFrustum flag, ...
public abstract class BaseTransparentObject3D
{
    // This property is needed when this object is used inside of TransparentModelGroup3D.
    // We need to know how many objects are before this instance.
    public int IndexAdjustment { get; set; }

    // Index (position) of this instance inside of the parentGroup (when this instance is used as child in other group).
    // This property gets set by the parent when this instance is used as its child.
    public int CurrentIndex { get; set; }

    // If an object does not need to be moved, CurrentIndex and NewIndex will be the same.
    public int NewIndex { get; set; }


    // SortedValue determines the position of this instance in the sorted list.
    public double SortedValue { get; set; }


    public abstract Rect3D GetBounds();

    public bool CacheBounds { get; set; }
    protected Rect3D cachedBounds;


    public BaseTransparentObject3D()
    {
        CurrentIndex = -1;
        NewIndex = -1;
        SortedValue = -1;
        CacheBounds = false;
        cachedBounds = Rect3D.Empty;
    }
}
