/*
 * Wraps one Model3D so it can be sorted and placed among a parent group's children, and reports
 * the model's own bounds as its bounds.
 */
using System.Windows.Media.Media3D;

namespace Elvozo.Common.Utilities;

public class TransparentModel3D : BaseTransparentObject3D
{
    public Model3D Model { get; private set; }

    public TransparentModel3D(Model3D model)
    {
        Model = model;

        SortedValue = -1; // -1 indicates that this is not sorted yet - we do sort lazy
    }

    public TransparentModel3D(Model3D model, Model3DGroup? parentGroup)
        : this(model)
    {
        // IndexOf gives -1 when the model is not in the group; SortedValue stays -1 here, unlike
        // in the group wrapper's constructors.
        if (parentGroup == null)
            CurrentIndex = -1;
        else
            CurrentIndex = parentGroup.Children.IndexOf(model);
    }

    public TransparentModel3D(Model3D model, int currentIndex)
        : this(model)
    {
        CurrentIndex = currentIndex;
    }

    public override Rect3D GetBounds()
    {
        return Model.Bounds;
    }
}
