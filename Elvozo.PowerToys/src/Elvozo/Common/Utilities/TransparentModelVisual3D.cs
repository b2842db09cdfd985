using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Common.Utilities;

/// <summary>
/// TransparentModelVisual3D wraps a ModelVisual3D: the visual itself can be transparent (its Content) and its child visuals
/// can hold transparent objects (Children); a transparent Model3DGroup Content is sorted by TransparentModelGroup3D.
/// </summary>
public class TransparentModelVisual3D : TransparentVisual3DCollection
{
    public ModelVisual3D ModelVisual3D { get; private set; }

    /// <summary>
    /// Gets or sets the TransparentModelGroup3D that sorts the transparent models in the Content of the ModelVisual3D.
    /// </summary>
    public BaseTransparentObjectGroup3D? TransparentModelGroup3D { get; set; }

    public TransparentModelVisual3D(ModelVisual3D modelVisual3D)
        : base(modelVisual3D.Children)
    {
        ModelVisual3D = modelVisual3D;

        SortedValue = -1; // -1 indicates that this is not sorted yet - we do sort lazy
    }

    public TransparentModelVisual3D(ModelVisual3D modelVisual3D, int currentIndex)
        : this(modelVisual3D)
    {
        CurrentIndex = currentIndex;
        SortedValue = currentIndex;
    }

    public override Rect3D GetBounds()
    {
        if (CacheBounds && !cachedBounds.IsEmpty)
            return cachedBounds;

        // the visual is moved as a whole, so its bounds are the bounds of its content and children (in the coordinates of its parent);
        // GetDescendantBounds includes the visual's own content bounds
        var bounds = VisualTreeHelper.GetDescendantBounds(ModelVisual3D);

        var transform = ModelVisual3D.Transform;
        if (transform != null && !bounds.IsEmpty && !transform.Value.IsIdentity)
            bounds = transform.TransformBounds(bounds);

        if (CacheBounds)
            cachedBounds = bounds;

        return bounds;
    }
}
