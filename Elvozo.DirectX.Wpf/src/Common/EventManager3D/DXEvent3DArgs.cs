/*
 * Defines the argument types and handler delegates for 3D mouse, touch and manipulation events
 * produced by ray hit testing. Each argument object pairs the WPF input data with the pointer
 * position, the event source that was hit and the DXRayHitTestResult, all fixed at construction.
 * The button and wheel variants reuse the mouse base and re-expose MouseData with its narrower
 * type. The drag variant adds the position where the drag began.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Elvozo.DirectX.Utilities;

namespace Elvozo.DirectX.Common.EventManager3D
{
    // The 3D mouse, touch and manipulation events of the DirectX hit testing (DXEventManager3D):
    // the same events as in Elvozo.Common.EventManager3D of the toolkit, with the DXEngine hit result (DXRayHitTestResult)
    // and the DXEngine event source (Elvozo.DirectX.Utilities.BaseEventSource3D).

    public delegate void Mouse3DEventHandler(object sender, Mouse3DEventArgs e);
    public delegate void MouseButton3DEventHandler(object sender, MouseButton3DEventArgs e);
    public delegate void MouseWheel3DEventHandler(object sender, MouseWheel3DEventArgs e);
    public delegate void MouseDrag3DEventHandler(object sender, MouseDrag3DEventArgs e);
    public delegate void Touch3DEventHandler(object sender, Touch3DEventArgs e);
    /// <summary>
    /// The type parameter lets one delegate carry any WPF manipulation argument type, such as
    /// ManipulationDeltaEventArgs, with its own data type intact.
    /// </summary>
    public delegate void Manipulation3DEventHandler<T>(object sender, Manipulation3DEventArgs<T> e) where T : InputEventArgs;

    public class Mouse3DEventArgs : EventArgs
    {
        /// <summary>
        /// Typed as the base MouseEventArgs; the button and wheel subclasses hide it with their
        /// specific types.
        /// </summary>
        public MouseEventArgs MouseData { get; private set; }

        public Point CurrentMousePosition { get; private set; }

        public BaseEventSource3D HitEventSource3D { get; private set; }

        public DXRayHitTestResult RayHitResult { get; private set; }

        public SceneNode HitSceneNode
        {
            // Null when RayHitResult is null, so handlers can read it without checking the hit
            // result first.
            get { return RayHitResult?.HitSceneNode; }
        }

        public Mouse3DEventArgs(MouseEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, DXRayHitTestResult rayHitResult)
        {
            MouseData = mouseData;
            CurrentMousePosition = currentMousePosition;
            HitEventSource3D = hitEventSource3D;
            RayHitResult = rayHitResult;
        }
    }

    public class MouseButton3DEventArgs : Mouse3DEventArgs
    {
        public new MouseButtonEventArgs MouseData
        {
            // The cast cannot fail, because the constructor accepts only MouseButtonEventArgs and
            // the base property has a private setter.
            get { return (MouseButtonEventArgs)base.MouseData; }
        }

        public MouseButton3DEventArgs(MouseButtonEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, DXRayHitTestResult rayHitResult)
            : base(mouseData, currentMousePosition, hitEventSource3D, rayHitResult)
        {
        }
    }

    public class MouseWheel3DEventArgs : Mouse3DEventArgs
    {
        public new MouseWheelEventArgs MouseData
        {
            // Safe cast for the same reason: only MouseWheelEventArgs can reach the base property
            // through this constructor.
            get { return (MouseWheelEventArgs)base.MouseData; }
        }

        public MouseWheel3DEventArgs(MouseWheelEventArgs mouseData, Point currentMousePosition, BaseEventSource3D hitEventSource3D, DXRayHitTestResult rayHitResult)
            : base(mouseData, currentMousePosition, hitEventSource3D, rayHitResult)
        {
        }
    }

    public class MouseDrag3DEventArgs : Mouse3DEventArgs
    {
        /// <summary>
        /// Used together with CurrentMousePosition; the drag offset is the current position minus
        /// the start position.
        /// </summary>
        public Point StartMousePosition { get; private set; }

        public MouseDrag3DEventArgs(MouseEventArgs mouseData, Point startMousePosition, Point currentMousePosition, BaseEventSource3D hitEventSource3D, DXRayHitTestResult rayHitResult)
            : base(mouseData, currentMousePosition, hitEventSource3D, rayHitResult)
        {
            StartMousePosition = startMousePosition;
        }
    }

    /// <summary>
    /// Does not derive from Mouse3DEventArgs because TouchEventArgs is not a MouseEventArgs, so the
    /// source and hit fields are repeated here.
    /// </summary>
    public class Touch3DEventArgs : EventArgs
    {
        public TouchEventArgs TouchData { get; private set; }

        public Point CurrentTouchPosition { get; private set; }

        public BaseEventSource3D HitEventSource3D { get; private set; }

        public DXRayHitTestResult RayHitResult { get; private set; }

        public Touch3DEventArgs(TouchEventArgs touchData, Point currentTouchPosition, BaseEventSource3D hitEventSource3D, DXRayHitTestResult rayHitResult)
        {
            TouchData = touchData;
            CurrentTouchPosition = currentTouchPosition;
            HitEventSource3D = hitEventSource3D;
            RayHitResult = rayHitResult;
        }
    }

    public class Manipulation3DEventArgs<T> : EventArgs where T : InputEventArgs
    {
        /// <summary>
        /// Typed by T, so handlers get the concrete manipulation data without a cast.
        /// </summary>
        public T ManipulationData { get; private set; }

        public Point CurrentPosition { get; private set; }

        public BaseEventSource3D HitEventSource3D { get; private set; }

        public DXRayHitTestResult RayHitResult { get; private set; }

        public Manipulation3DEventArgs(T manipulationData, Point currentPosition, BaseEventSource3D hitEventSource3D, DXRayHitTestResult rayHitResult)
        {
            ManipulationData = manipulationData;
            CurrentPosition = currentPosition;
            HitEventSource3D = hitEventSource3D;
            RayHitResult = rayHitResult;
        }
    }
}
