using System.Linq;
using System.Windows.Input;
using Elvozo.DirectX;
using System.Diagnostics;
using Elvozo.DirectX.Common.EventManager3D;

namespace Elvozo.DirectX.Utilities
{
    /// <summary>
    /// BaseEventSource3D is a base class for GeometricModel3D and SceneNode.
    /// When event are created on DXScene element (mouse down, mouse move, touch down, manipulation, ...) then DXScene converts those events to 3D events and passes them to EventManager3D.
    /// EventManager than test SceneNode3D to find the closest scene node that is hit by the ray (starts at the camera position and goes thought the 3D position of the mouse). If he finds the scene node, he checks if this node or any of its parents (in SceneNode tree) is a BaseEventSource3D. All 3D events are defined in this class. If such a parent scene node is found, the event is raised and passed to any registered event handler.
    /// <para>
    /// For events like MouseDown and MouseUp we also check the source (usually this should be DXViewportView). If the event source is not the same as specified in EventManager3D.AllowedEventsSource, NULL is passed as event source.
    /// </para>
    /// </summary>
    public abstract class BaseEventSource3D
    {
        #region MouseDown event
        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is clicked with mouse button down.
        /// </summary>
        public event MouseButton3DEventHandler MouseDown;

        #endregion

        #region MouseUp event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is clicked with mouse button up.
        /// </summary>
        public event MouseButton3DEventHandler MouseUp;

        #endregion

        #region MouseClick event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is clicked with mouse button down.
        /// </summary>
        public event MouseButton3DEventHandler MouseClick;

        /// <summary>
        /// True only while at least one MouseClick handler is attached. Subscribing the first
        /// handler makes it true, and removing the last one makes it false again. Any caller
        /// reading it sees the current subscription state, not a cached value.
        /// </summary>
        internal bool WantMouseClickEvents { get { return (MouseClick != null); } }

        #endregion

        #region MouseDoubleClick event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is double clicked.
        /// </summary>
        public event MouseButton3DEventHandler MouseDoubleClick;

        /// <summary>
        /// Follows the same rule as WantMouseClickEvents, but for MouseDoubleClick. It is false
        /// again once the last handler is removed.
        /// </summary>
        internal bool WantMouseDoubleClickEvents { get { return (MouseDoubleClick != null); } }

        #endregion

        #region MouseWheel event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is in focus and the user uses the mouse wheel.
        /// </summary>
        public event MouseWheel3DEventHandler MouseWheel;

        #endregion

        #region MouseDrag event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called at the start of a dragging operation of a GeometricModel3D or a scene node that inherits from BaseEventSource3D.
        /// </summary>
        public event Mouse3DEventHandler BeginMouseDrag;

        /// <summary>
        /// Called ad the end of a dragging operation of a GeometricModel3D or a scene node that inherits from BaseEventSource3D.
        /// </summary>
        public event Mouse3DEventHandler EndMouseDrag;

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is being dragged
        /// </summary>
        public event MouseDrag3DEventHandler MouseDrag;

        #endregion

        #region MouseEnter event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a mouse pointer enters a GeometricModel3D or a scene node that inherits from BaseEventSource3D.
        /// </summary>
        public event Mouse3DEventHandler MouseEnter;

        #endregion

        #region MouseLeave event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a mouse pointer leaves a GeometricModel3D or a scene node that inherits from BaseEventSource3D.
        /// </summary>
        public event Mouse3DEventHandler MouseLeave;

        #endregion

        #region MouseMove event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is moved with the mouse.
        /// </summary>
        public event Mouse3DEventHandler MouseMove;

        #endregion


        #region TouchEnter event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a touch pointer enters a GeometricModel3D or a scene node that inherits from BaseEventSource3D.
        /// </summary>
        public event Touch3DEventHandler TouchEnter;

        #endregion

        #region TouchDown event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D is touched.
        /// </summary>
        public event Touch3DEventHandler TouchDown;

        #endregion

        #region TouchMove event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D has a moved touch.
        /// </summary>
        public event Touch3DEventHandler TouchMove;

        #endregion

        #region TouchUp event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a GeometricModel3D or a scene node that inherits from BaseEventSource3D has an finished touch.
        /// </summary>
        public event Touch3DEventHandler TouchUp;

        #endregion

        #region TouchLeave event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when a touch pointer leaves a GeometricModel3D or a scene node that inherits from BaseEventSource3D.
        /// </summary>
        public event Touch3DEventHandler TouchLeave;

        #endregion

        #region ManipulationStarted event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when manipulation on a GeometricModel3D or a scene node that inherits from BaseEventSource3D started.
        /// </summary>
        public event Manipulation3DEventHandler<ManipulationStartedEventArgs> ManipulationStarted;

        #endregion

        #region ManipulationCompleted event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when manipulation on a GeometricModel3D or a scene node that inherits from BaseEventSource3D is completed.
        /// </summary>
        public event Manipulation3DEventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        #endregion

        #region ManipulationDelta event

        // the same implementation is in BaseEventSource3D and GeometricModel3D

        /// <summary>
        /// Called when manipulation on a GeometricModel3D or a scene node that inherits from BaseEventSource3D continue with manipulation.
        /// </summary>
        public event Manipulation3DEventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

        #endregion

        #region EventManager3D


        /// <summary>
        /// Stays null until it is assigned from outside this class. Nothing in this class sets it
        /// or reads it.
        /// </summary>
        DXEventManager3D _EventManager;

        /// <summary>
        /// Hidden from the debugger's variable windows, so the manager does not appear when
        /// inspecting an instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal DXEventManager3D EventManager
        {
            // Returns whatever was last assigned, or null if nothing was.
            get { return _EventManager; }
            // Accepts null and performs no validation or notification.
            set { _EventManager = value; }
        }

        #endregion

        #region CustomData
        /// <summary>
        /// Holds any value the user assigns. This class never reads or changes it.
        /// </summary>
        object _CustomData;

        /// <summary>
        /// CustomData can be used to store any custom user data.
        /// </summary>
        public object CustomData
        {
            // Returns null until a value is set.
            get { return _CustomData; }
            // Stores the reference as given. Any object, or null, is allowed.
            set { _CustomData = value; }
        }

        #endregion

        #region Name

        /// <summary>
        /// Name property specifies the name for this instance of GeometricModel3D 
        /// </summary>
        // the same implementation is in SceneNode3D and GeometricModel3D
        public virtual string Name
        {
            // Virtual, so a subclass can override how the name is stored or returned. In the base
            // class it is null until set.
            get { return _name; }
            // The name is not checked for uniqueness or null and raises no change notification.
            set { _name = value; }
        }
        string _name;

        #endregion
        

        //
        // Visible property is not implemented for BaseEventSource3D because not all its descendants (GeometricModel3D, SceneNode3D) are visible. Each implmenets its own Visible property.
        //

        #region Constructor

        internal BaseEventSource3D()
        {
        }

        #endregion


        /// <summary>
        /// IsMySceneNode method is used in the DXEventManager.FindMouseHit method to find the correct BaseEventSource3D for mouse event.
        /// </summary>
        /// <param name="hitSceneNode">SceneNode to test if this is matching</param>
        /// <returns>true if hitSceneNode matches this instance</returns>
        public virtual bool IsMySceneNode(SceneNode hitSceneNode)
        {
            // The base class never claims a scene node, so a plain BaseEventSource3D is never
            // chosen as the target of a hit. A subclass must override this and return true for the
            // node it owns, or none of its events will be raised by hit testing.
            return false;
        }

        // ReSharper disable PossibleNullReferenceException

        #region RaiseMouseEvent

        //These methods are used to raise events.

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseDown(MouseButton3DEventArgs eventArgs)
        {
            // An event field is null while no handler is subscribed, and invoking a null delegate
            // throws NullReferenceException, so the check is required. Handlers run synchronously
            // on the calling thread, in the order they were added, with this instance as sender.
            // If a handler throws, the exception reaches the caller and the handlers after it are
            // not called. Every Raise method below follows this same pattern.
            if (MouseDown != null)
                MouseDown(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseUp(MouseButton3DEventArgs eventArgs)
        {
            // Raises only this instance's MouseUp handlers. Nothing here forwards the event to
            // parent nodes.
            if (MouseUp != null)
                MouseUp(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseClick(MouseButton3DEventArgs eventArgs)
        {
            // Only raises the event. Whatever counts as a click is decided before this is called.
            if (MouseClick != null)
                MouseClick(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseDoubleClick(MouseButton3DEventArgs eventArgs)
        {
            // A double click is raised as its own event. This method does not raise MouseClick.
            if (MouseDoubleClick != null)
                MouseDoubleClick(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseWheel(MouseWheel3DEventArgs eventArgs)
        {
            // Passes eventArgs unchanged to every handler, so a change one handler makes to the
            // arguments is seen by the handlers after it.
            if (MouseWheel != null)
                MouseWheel(this, eventArgs);
        }

        internal void RaiseBeginMouseDrag(Mouse3DEventArgs eventArgs)
        {
            // Begin, drag and end are three separate events. This class does not check that they
            // arrive in that order.
            if (BeginMouseDrag != null)
                BeginMouseDrag(this, eventArgs);
        }

        internal void RaiseEndMouseDrag(Mouse3DEventArgs eventArgs)
        {
            // Raised regardless of whether BeginMouseDrag had handlers.
            if (EndMouseDrag != null)
                EndMouseDrag(this, eventArgs);
        }

        internal void RaiseMouseDrag(MouseDrag3DEventArgs eventArgs)
        {
            // Uses its own MouseDrag3DEventArgs type, unlike the begin and end events, which take
            // Mouse3DEventArgs.
            if (MouseDrag != null)
                MouseDrag(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseEnter(Mouse3DEventArgs eventArgs)
        {
            // Enter and leave are raised independently. This class keeps no hover state of its
            // own.
            if (MouseEnter != null)
                MouseEnter(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseLeave(Mouse3DEventArgs eventArgs)
        {
            if (MouseLeave != null)
                MouseLeave(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseMouseMove(Mouse3DEventArgs eventArgs)
        {
            // Can be called many times per second, so handlers should return quickly because they
            // block the caller.
            if (MouseMove != null)
                MouseMove(this, eventArgs);
        }

        #endregion

        #region RaiseTouchEvent

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseTouchEnter(Touch3DEventArgs eventArgs)
        {
            // Touch events take Touch3DEventArgs and are raised separately from the mouse events.
            // This class does not translate touch into mouse events.
            if (TouchEnter != null)
                TouchEnter(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseTouchDown(Touch3DEventArgs eventArgs)
        {
            // Raised only on this instance.
            if (TouchDown != null)
                TouchDown(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseTouchMove(Touch3DEventArgs eventArgs)
        {
            // Same null-check pattern as the other Raise methods.
            if (TouchMove != null)
                TouchMove(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseTouchUp(Touch3DEventArgs eventArgs)
        {
            // Same null-check pattern as the other Raise methods.
            if (TouchUp != null)
                TouchUp(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseTouchLeave(Touch3DEventArgs eventArgs)
        {
            // Same null-check pattern as the other Raise methods.
            if (TouchLeave != null)
                TouchLeave(this, eventArgs);
        }
        #endregion

        #region RaiseManipulationEvent

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseManipulationStarted(Manipulation3DEventArgs<ManipulationStartedEventArgs> eventArgs)
        {
            // Each manipulation event wraps the matching WPF args type in
            // Manipulation3DEventArgs<T>.
            if (ManipulationStarted != null)
                ManipulationStarted(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseManipulationCompleted(Manipulation3DEventArgs<ManipulationCompletedEventArgs> eventArgs)
        {
            // Raised only when ManipulationCompleted has at least one handler.
            if (ManipulationCompleted != null)
                ManipulationCompleted(this, eventArgs);
        }

        // the same implementation is in BaseEventSource3D and GeometricModel3D
        internal void RaiseManipulationDelta(Manipulation3DEventArgs<ManipulationDeltaEventArgs> eventArgs)
        {
            // Raised only when ManipulationDelta has at least one handler.
            if (ManipulationDelta != null)
                ManipulationDelta(this, eventArgs);
        }

        #endregion

        // ReSharper restore PossibleNullReferenceException

    }
}
