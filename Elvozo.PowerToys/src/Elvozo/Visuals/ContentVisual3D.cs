using System;
using System.Windows.Media.Media3D;
using Elvozo.Common;

namespace Elvozo.Visuals;

/// <summary>
/// The ContentVisual3D represents WPF visual object for any Visual3D or Model3D object.
/// To set the model3D use Content property.
///
/// Inherited settings from Elvozo.Visuals.BaseVisual3D.
/// </summary>
public class ContentVisual3D : BaseVisual3D
{
    private Action<Visual3D, Visual3D>? RenderChildrenChanged;

    /// <summary>
    /// Event that is raised when an object is added or remove from the Children collection.
    /// </summary>
    public event VisualChildrenChangedEventHandler? ChildrenChanged;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="ContentVisual3D" /> class.
    /// </summary>
    public ContentVisual3D()
    {
    }

    // We need this constructor as for WPF controls
    /// <summary>
    /// Initializes a new instance of the <see cref="ContentVisual3D" /> class.
    /// </summary>
    /// <param name="name">User defined name of the visual object that can be latter used in FindNamedVisuals method.</param>
    public ContentVisual3D(string name) : base(name)
    {
    }

    
    /// <summary>
    /// Called when the visibility of this visual is changed; also updates the visibility of the child BaseVisual3D objects.
    /// </summary>
    /// <param name="newIsActuallyVisible">new visibility of this visual</param>
    protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
    {
        base.OnIsVisibleChanged(newIsActuallyVisible);
        
        // Also inform all children objects that are BaseVisual3D about the changed visibility
        for (var i = 0; i < this.Children.Count; i++)
        {
            var baseVisual3D = this.Children[i] as BaseVisual3D;
            baseVisual3D?.SetInheritedVisibility(this.IsActuallyVisible);
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="ContentVisual3D" /> class with specified Model3D object.
    /// </summary>
    /// <param name="model3D">Model3D to set as the content of the visual.</param>
    public ContentVisual3D(Model3D model3D)
    {
        this.Content = model3D;
    }


    /// <summary>
    /// CreateModel is called by the UpdateVisual3DModel method and is used to create the 3D model from the current values of the properties.
    /// </summary>
    protected override void CreateModel()
    {
        // Do nothing - we already have the Model3D object as the Content
    }

    /// <summary>
    /// OnVisualChildrenChanged is called when visual tree is changed.
    /// The method is applied when ChildrenChanged event is set.
    /// </summary>
    /// <param name="visualAdded">Visual3D that was added</param>
    /// <param name="visualRemoved">Visual3D that was removed</param>
    protected override void OnVisualChildrenChanged(System.Windows.DependencyObject visualAdded, System.Windows.DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);

        ChildrenChanged?.Invoke(this, new VisualChildrenChangedEventArgs(visualAdded, visualRemoved));
        RenderChildrenChanged?.Invoke(visualAdded as Visual3D, visualRemoved as Visual3D);
    }
}
