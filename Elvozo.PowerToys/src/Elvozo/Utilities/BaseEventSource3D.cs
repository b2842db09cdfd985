using Elvozo.Common;
using Elvozo.Common.EventManager3D;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// Base class from which the <see cref="EventSource3DGroup"/> and <see cref="EventSource3D"/> classes are derived
/// </summary>
public abstract class BaseEventSource3D
{
    /// <summary>
    /// Event that signal that the mouse button was pressed or tap gesture was initiated
    /// </summary>
    public event MouseButton3DEventHandler MouseDown;

    /// <summary>
    /// Event that signal that the mouse button was released or the Tap gesture was ended
    /// </summary>
    public event MouseButton3DEventHandler MouseUp;

    /// <summary>
    /// Event that signal that the mouse button was pressed (and released) or that a tap gesture was initiated (and ended).
    /// </summary>
    public event MouseButton3DEventHandler MouseClick;

    /// <summary>
    /// Event that signal that the mouse was double clicked - two clicks in short span (200 ms, can be changed with <see cref="EventManager3D.DoubleClickTimeMs"/>) and almost on the same position (5 pixel margin, can be changed with <see cref="EventManager3D.DoubleClickMargin"/>)
    /// </summary>
    public event MouseButton3DEventHandler MouseDoubleClick;

    /// <summary>
    /// Event that signal that the mouse wheel was moved or touch pad was used for 2 finger swipe
    /// </summary>
    public event MouseWheel3DEventHandler MouseWheel;

    /// <summary>
    /// Event that signal that the mouse drag started - this means that mouse is pressed down on some 3D object and it is moved. The user can use this event to set the event sender as a drag surface (with <see cref="MouseDragStartedArgs.DragSurfaceSource"/> method) or cancel the drag process.
    /// </summary>
    public event Mouse3DEventHandler BeginMouseDrag;

    /// <summary>
    /// Event that signal that the mouse drag ended - this means that previously started mouse drag is ended by releasing the mouse button or when <see cref="MouseDragStartedArgs.Cancel"/> is set to true.
    /// </summary>
    public event Mouse3DEventHandler EndMouseDrag;

    /// <summary>
    /// Event that signal that the mouse is moved when drag started. Raised between <see cref="BeginMouseDrag"/> and <see cref="EndMouseDrag"/> events (only when mouse is moved).
    /// </summary>
    public event MouseDrag3DEventHandler MouseDrag;

    /// <summary>
    /// Event that signal that the mouse entered the 3D object space ( <see cref="EventSource3D"/> or inside one of the <see cref="EventSource3DGroup"/>) - the event is raised only once when mouse enters the object bounding box (OrientedBoundingBox) and not when it moves around inside the object
    /// </summary>
    public event Mouse3DEventHandler MouseEnter;

    /// <summary>
    /// Event that signal that the mouse leave the 3D object space ( <see cref="EventSource3D"/> or inside one of the <see cref="EventSource3DGroup"/>) - the event is raised only once when mouse enters the object bounding box (OrientedBoundingBox) and not when it moves around inside the object
    /// </summary>
    public event Mouse3DEventHandler MouseLeave;


    /// <summary>
    /// Occurs when a tap gesture (mouse pressed or stylus tap) is moved over the 3D object that is registered for event handling.
    /// </summary>
    public event Mouse3DEventHandler MouseMove;


    /// <summary>
    /// Event that signals that the tap gesture (mouse pressed or stylus tap) is moved over the element, regardless of whether the element has been enabled or disabled.
    /// </summary>
    public event Touch3DEventHandler TouchEnter;

    /// <summary>
    /// Event that signals that the tap gesture (mouse pressed or stylus tap) is moved over the 3D object that is registered for event handling.
    /// </summary>
    public event Touch3DEventHandler TouchDown;

    /// <summary>
    /// Event that signals that the mouse pointer is moved over the element, regardless of whether the element has been enabled or disabled.
    /// </summary>
    public event Touch3DEventHandler TouchMove;

    /// <summary>
    /// Event that signals that the tap gesture (mouse button is released or stylus tap is removed) is moved over the 3D object that is registered for event handling.
    /// </summary>
    public event Touch3DEventHandler TouchUp;

    /// <summary>
    /// Event that signals that the tap gesture (mouse pressed or stylus tap) is moved over the element, regardless of whether the element has been enabled or disabled.
    /// </summary>
    public event Touch3DEventHandler TouchLeave;

    /// <summary>
    /// Event that signal that the manipulation was started on the 3D object registered for event handling.
    /// </summary>
    public event Manipulation3DEventHandler<ManipulationStartedEventArgs> ManipulationStarted;

    /// <summary>
    /// Event that signal that the manipulation was completed on the 3D object registered for event handling. This event is raised when all touch tap gestures stop and at least one was started while the manipulation was active.
    /// </summary>
    public event Manipulation3DEventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

    /// <summary>
    /// Event that signal that the manipulation tracks movements on the 3D object registered for event handling. This event is raised when manipulation was started with ManipulationStarted event - so when there are 1+ touch gestures started for the event registered object.
    /// </summary>
    public event Manipulation3DEventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

    /// <summary>
    /// Gets or sets custom data object (e.g. model data)
    /// </summary>
    public object CustomData { get; set; }

    /// <summary>
    /// Gets or sets name of this event source (e.g. model name).
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance can be used for drag surface (if true, the <see cref="EventManager3D.MouseDragSurface"/> is set after raising BeginMouseDrag event).
    /// </summary>
    public bool IsDragSurface { get; set; }

    /// <summary>
    /// These are true only while at least one handler is subscribed to the event. Removing the last
    /// handler turns them back to false.
    /// </summary>
    internal bool HasMouseDragHandlers => (MouseDrag != null);
    internal bool HasMouseClickHandlers => (MouseClick != null);
    internal bool HasMouseDoubleClickHandlers => (MouseDoubleClick != null);

    /// <summary>
    /// Hidden from debugger variable windows so that inspecting an event source does not expand the
    /// whole manager.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal EventManager3D EventManager { get; set; }

    /// <summary>
    /// The internal constructor means only types in this assembly can derive from this class, even
    /// though the class itself is public.
    /// </summary>
    internal BaseEventSource3D()
    {
    }
    

    /// <summary>
    /// Use this method to check if specified GeometryModel3D is member of this object. The method must be overridden in inherited classes to return the correct result.
    /// </summary>
    /// <param name="hitGeometryModel3D">GeometryModel3D object to test. This must be GeometryModel3D returned from WPF's VisualTreeHelper.HitTest method</param>
    /// <returns>true - if this object contains the specified GeometryModel3D</returns>
    public virtual bool IsMyGeometryModel3D(GeometryModel3D hitGeometryModel3D)
    {
        // this method must be overridden in inherited classes
        return false;
    }

    /// <summary>
    /// Use this method to check if specified Visual3D is part of this 3D object. The method must be overridden in inherited classes to return the correct result.
    /// </summary>
    /// <param name="hitVisual">Visual3D object to test. This must be Visual3D returned from WPF's VisualTreeHelper.HitTest method</param>
    /// <returns>true - if this object contains the specified Visual3D</returns>
    public virtual bool IsMyVisual(Visual3D hitVisual)
    {
        // this method must be overridden in inherited classes
        return false;
    }


    /// <summary>
    /// Handlers run synchronously with this instance as sender. The same eventArgs object reaches
    /// every subscriber, so any value a handler sets on it is visible to later handlers and to the
    /// caller once this returns. With no subscribers nothing happens. Every Raise method below
    /// follows this pattern.
    /// </summary>
    internal void RaiseMouseDown(MouseButton3DEventArgs eventArgs)
    {
        if (MouseDown != null)
            MouseDown(this, eventArgs);
    }

    internal void RaiseMouseUp(MouseButton3DEventArgs eventArgs)
    {
        if (MouseUp != null)
            MouseUp(this, eventArgs);
    }

    internal void RaiseMouseClick(MouseButton3DEventArgs eventArgs)
    {
        if (MouseClick != null)
            MouseClick(this, eventArgs);
    }

    internal void RaiseMouseDoubleClick(MouseButton3DEventArgs eventArgs)
    {
        if (MouseDoubleClick != null)
            MouseDoubleClick(this, eventArgs);
    }

    internal void RaiseMouseWheel(MouseWheel3DEventArgs eventArgs)
    {
        if (MouseWheel != null)
            MouseWheel(this, eventArgs);
    }

    internal void RaiseMouseDrag(MouseDrag3DEventArgs eventArgs)
    {
        if (MouseDrag != null)
            MouseDrag(this, eventArgs);
    }

    internal void RaiseMouseEnter(Mouse3DEventArgs eventArgs)
    {
        if (MouseEnter != null)
            MouseEnter(this, eventArgs);
    }

    internal void RaiseMouseLeave(Mouse3DEventArgs eventArgs)
    {
        if (MouseLeave != null)
            MouseLeave(this, eventArgs);
    }

    internal void RaiseMouseMove(Mouse3DEventArgs eventArgs)
    {
        if (MouseMove != null)
            MouseMove(this, eventArgs);
    }

    /// <summary>
    /// The same eventArgs instance is passed to every BeginMouseDrag handler, so a handler that
    /// changes drag settings on it affects what the caller reads afterwards.
    /// </summary>
    internal void RaiseBeginMouseDrag(Mouse3DEventArgs eventArgs)
    {
        if (BeginMouseDrag != null)
            BeginMouseDrag(this, eventArgs);
    }

    internal void RaiseEndMouseDrag(Mouse3DEventArgs eventArgs)
    {
        if (EndMouseDrag != null)
            EndMouseDrag(this, eventArgs);
    }

    internal void RaiseTouchEnter(Touch3DEventArgs eventArgs)
    {
        if (TouchEnter != null)
            TouchEnter(this, eventArgs);
    }

    internal void RaiseTouchDown(Touch3DEventArgs eventArgs)
    {
        if (TouchDown != null)
            TouchDown(this, eventArgs);
    }

    internal void RaiseTouchMove(Touch3DEventArgs eventArgs)
    {
        if (TouchMove != null)
            TouchMove(this, eventArgs);
    }

    internal void RaiseTouchUp(Touch3DEventArgs eventArgs)
    {
        if (TouchUp != null)
            TouchUp(this, eventArgs);
    }

    internal void RaiseTouchLeave(Touch3DEventArgs eventArgs)
    {
        if (TouchLeave != null)
            TouchLeave(this, eventArgs);
    }
    
    /// <summary>
    /// Manipulation handlers receive the WPF manipulation arguments wrapped in the 3D argument type
    /// unchanged. This method adds nothing to them beyond the sender.
    /// </summary>
    internal void RaiseManipulationStarted(Manipulation3DEventArgs<ManipulationStartedEventArgs> eventArgs)
    {
        if (ManipulationStarted != null)
            ManipulationStarted(this, eventArgs);
    }

    internal void RaiseManipulationCompleted(Manipulation3DEventArgs<ManipulationCompletedEventArgs> eventArgs)
    {
        if (ManipulationCompleted != null)
            ManipulationCompleted(this, eventArgs);
    }

    internal void RaiseManipulationDelta(Manipulation3DEventArgs<ManipulationDeltaEventArgs> eventArgs)
    {
        if (ManipulationDelta != null)
            ManipulationDelta(this, eventArgs);
    }



    #region Misc helper methods

    /// <summary>
    /// ContainsVisual3D method recursively goes through all visuals of rootVisual in the Visual3D tree and checks if hitVisual is one of it's children.
    /// </summary>
    /// <remarks>
    /// This method is used to find if hitTest visuals are part of rootVisual 3D scene.
    /// </remarks>
    /// <param name="rootVisual">Visual3D element</param>
    /// <param name="hitVisual">Visual3D element that should be tested if it is part of rootVisual</param>
    /// <returns>Returns true if rootVisual or one of it's children is the same as hitVisual</returns>
    protected static bool ContainsVisual3D(Visual3D rootVisual, Visual3D hitVisual)
    {
        // This is reference identity, because Visual3D does not overload ==. The root itself
        // counts as a match, so passing the same visual for both arguments returns true.
        if (rootVisual == hitVisual)
            return true;

        // Only ModelVisual3D and ContainerUIElement3D expose child visuals here. Any other
        // Visual3D type is treated as a leaf, and only its own identity is compared.
        Visual3DCollection children;
        var modelVisual3D = rootVisual as ModelVisual3D;
        if (modelVisual3D != null)
        {
            children = modelVisual3D.Children;
        }
        else
        {
            var ui3D = rootVisual as ContainerUIElement3D;
            if (ui3D != null)
            {
                children = ui3D.Children;
            }
            else
            {
                children = null;
            }
        }

        if (children != null)
        {
            // Depth-first search that stops at the first match. Unrelated siblings later in the
            // collection are never visited once the hit is found.
            foreach (var visual3D in children)
            {
                if (ContainsVisual3D(visual3D, hitVisual))
                    return true;
            }
        }

        // This is reached for a leaf that is not hitVisual, or for a subtree where no descendant
        // matched.
        return false;
    }

    /// <summary>
    /// ContainsGeometryModel3D method recursively goes through child models of rootModels in the Model3D tree and checks if hitGeometryModel is one of found GeometryModel3D objects.
    /// </summary>
    /// <param name="model3DGroup">Model3DGroup object that should be searched</param>
    /// <param name="hitGeometryModel3D">GeometryModel3D that should be found</param>
    /// <returns>Returns true if rootModels or one of it's children Model3D ojects is the same as hitGeometryModel3D</returns>
    protected static bool ContainsGeometryModel3D(Model3DGroup model3DGroup, GeometryModel3D hitGeometryModel3D)
    {
        // The group passed in is never compared with hitGeometryModel3D itself; only its
        // descendants are. It must not be null, because foreach over its Children would throw. An
        // empty group returns false.
        foreach (var child in model3DGroup.Children)
        {
            var childModel3DGroup = child as Model3DGroup;
            // Nested Model3DGroup instances are searched recursively, so a GeometryModel3D at any
            // depth is found. A group is never treated as a hit itself.
            if (childModel3DGroup != null)
            {
                if (ContainsGeometryModel3D(childModel3DGroup, hitGeometryModel3D))
                    return true;
            }
            else
            {
                // Non-group children such as lights are compared by reference as well. Since they
                // are not GeometryModel3D instances, they can never equal the hit model.
                if (child == hitGeometryModel3D)
                    return true;
            }
        }

        // This is reached when no GeometryModel3D anywhere under the group is the same instance as
        // the hit model.
        return false;
    }

    #endregion
}
