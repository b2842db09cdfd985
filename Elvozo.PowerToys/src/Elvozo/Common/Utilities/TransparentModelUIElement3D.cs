/*
 * Wraps a ModelUIElement3D that sits in a Visual3DCollection. It keeps both the element and the
 * Model3D the element held at construction, and reports that model's bounds in the element's
 * transformed space.
 */
using System.Windows.Media.Media3D;

namespace Elvozo.Common.Utilities;

public class TransparentModelUIElement3D : BaseTransparentObject3D
{
    public Model3D Model { get; private set; }

    public ModelUIElement3D ModelUIElement3D { get; private set; }

    public TransparentModelUIElement3D(ModelUIElement3D modelUIElement3D)
    {
        ModelUIElement3D = modelUIElement3D;

        Model = modelUIElement3D.Model;

        SortedValue = -1; // -1 indicates that this is not sorted yet - we do sort lazy
    }

    /// <summary>
    /// The element's position in the parent collection seeds both CurrentIndex and SortedValue, and
    /// an element missing from the collection gets -1 for both.
    /// </summary>
    public TransparentModelUIElement3D(ModelUIElement3D modelUIElement3D, Visual3DCollection? parentCollection)
        : this(modelUIElement3D)
    {
        if (parentCollection == null)
        {
            CurrentIndex = -1;
        }
        else
        {
            CurrentIndex = parentCollection.IndexOf(modelUIElement3D);
            SortedValue = CurrentIndex;
        }
    }

    public TransparentModelUIElement3D(ModelUIElement3D modelUIElement3D, int currentIndex)
        : this(modelUIElement3D)
    {
        CurrentIndex = currentIndex;
        SortedValue = currentIndex;
    }

    public override Rect3D GetBounds()
    {
        var bounds = Model.Bounds;

        // The transform is applied only when it is not identity; the bounds come from the Model
        // stored at construction, not from the element's current Model.
        if (ModelUIElement3D != null && ModelUIElement3D.Transform != null && !ModelUIElement3D.Transform.Value.IsIdentity)
            bounds = ModelUIElement3D.Transform.TransformBounds(bounds);

        return bounds;
    }
}
