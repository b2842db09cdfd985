using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

using Elvozo.Common;

using Constants=Elvozo.Common.Constants;

namespace Elvozo.Utilities
{
    // The MouseMovableUIElement3D can be used to move a UIElement3D by using a mouse.

    // Please see the Elvozo.PowerToys documentation for more info.

    public class MouseMovableUIElement3D : UIElement3D
    {
        /// <summary>
        /// Material put on the model while the mouse is over it; a null value leaves the material
        /// untouched and only the cursor is changed.
        /// </summary>
        private Material _selectedMaterial;
        private Material _normalMaterial;

        /// <summary>
        /// Original materials of the group children, saved in the order the GeometryModel3D
        /// children appear; they are restored by index only when the count still matches the
        /// group's child count.
        /// </summary>
        private List<Material> _groupChildrenMaterials;
        private List<Material> _groupChildrenBackMaterials; // original back materials, saved and restored like _groupChildrenMaterials

        private Cursor _selectedCursor;

        private bool _isMouseOver;

        private VisualEventSource3D _customVisualEventSource3D;
        private EventManager3D _eventManager;

        /// <summary>
        /// Set by either input path when a left-button drag starts, and cleared when it ends or
        /// when the highlight is removed.
        /// </summary>
        private bool _isMouseButtonDown;
        /// <summary>
        /// True while the custom event source holds the mouse capture and the global move and
        /// button-up handlers are attached; it keeps the handlers from being added twice.
        /// </summary>
        private bool _isUsingEventManager;

        /// <summary>
        /// Get the FrameworkElement that acts as a source of mouse events.
        /// Usually we would like to have a Viewport3D as a source of mouse events.
        /// But when the movable UIElement3Ds are created as slave visuals in a Viewport3D, then they cannot be hit-tested if we want the same Viewport3D to be the source of mouse events.
        /// In this case we need to use a CustomEventsSourceElement that is not in the same Viewport3D.
        /// </summary>
        public FrameworkElement CustomEventSource
        {
            get
            {
                // With no event manager, there is no custom source, and the caller falls back to
                // the element's own mouse events.
                if (_eventManager == null)
                    return null;

                // The explicit source element wins; otherwise the manager's target viewport is
                // used.
                return (_eventManager.CustomEventsSourceElement ?? _eventManager.TargetViewport3D) as FrameworkElement; 
            }
        }


        /// <summary>
        /// Public fields rather than events, so assigning one replaces any handler that was set
        /// before.
        /// </summary>
        public MouseEventHandler MouseMovedCallback;
        public MouseButtonEventHandler MouseMoveStartedCallback; // Called when moving is started
        public MouseButtonEventHandler MouseMoveEndedCallback;  // Called when moving is ended


        private object _tag;

        public Material SelectedMaterial
        {
            get { return _selectedMaterial; }
            set  { _selectedMaterial = value; }
        }


        public Cursor SelectedCursor
        {
            get { return _selectedCursor; }
            set  { _selectedCursor = value; }
        }

        public Model3D Model
        {
            get { return this.Visual3DModel; }
            set { this.Visual3DModel = value; }
        }

        public object Tag
        {
            get { return _tag; }
            set  { _tag = value; }
        }


        public MouseMovableUIElement3D(Model3D model)
        {
            // Default highlight and cursor; either can be set to null to turn that effect off.
            _selectedMaterial = new DiffuseMaterial(Brushes.Yellow);
            _selectedCursor = Cursors.Hand;

            this.Visual3DModel = model;
        }


        private void AddMouseOverMaterial(MouseEventArgs e)
        {
            if (!this.IsEnabled || this.Visibility != Visibility.Visible)
                return;

            if (_selectedCursor != null)
                Mouse.OverrideCursor = _selectedCursor;

            if (_selectedMaterial != null)
            {
                var geometryModel = this.Model as GeometryModel3D;
                if (geometryModel != null)
                {
                    // The material seen before the highlight is saved, so RemoveMouseOverMaterial
                    // can restore it.
                    _normalMaterial = geometryModel.Material;
                    geometryModel.Material = _selectedMaterial;
                }
                else
                {
                    var model3DGroup = this.Model as Model3DGroup;
                    if (model3DGroup != null)
                    {
                        int childrenCount = model3DGroup.Children.Count;
                        _groupChildrenMaterials = new List<Material>(childrenCount);
                        _groupChildrenBackMaterials = new List<Material>(childrenCount);

                        for (int i = 0; i < childrenCount; i++)
                        {
                            geometryModel = model3DGroup.Children[i] as GeometryModel3D;

                            if (geometryModel != null)
                            {
                                _groupChildrenMaterials.Add(geometryModel.Material);
                                _groupChildrenBackMaterials.Add(geometryModel.BackMaterial);
                                geometryModel.Material = _selectedMaterial;

                                // The back face is highlighted only when it already has a
                                // material, so one-sided models stay one-sided.
                                if (geometryModel.BackMaterial != null)
                                    geometryModel.BackMaterial = _selectedMaterial;
                            }
                            else
                            {
                                _groupChildrenMaterials.Add(null); // keeps the saved materials at their children's indexes
                                _groupChildrenBackMaterials.Add(null);
                            }
                        }
                    }
                }
            }
        }

        private void StartMouseMove(MouseButtonEventArgs e)
        {
            _isMouseButtonDown = true;

            if (this.MouseMoveStartedCallback != null)
                this.MouseMoveStartedCallback(this, e);
        }

        private void EndMouseMove(MouseButtonEventArgs e)
        {
            _isMouseButtonDown = false;

            if (this.MouseMoveEndedCallback != null)
                this.MouseMoveEndedCallback(this, e);
        }

        private void RaiseMouseMove(MouseEventArgs e)
        {
            if (this.MouseMovedCallback != null)
                this.MouseMovedCallback(this, e);
        }


        private void RemoveMouseOverMaterial(MouseEventArgs e)
        {
            // The override is cleared only when this element set it, so a cursor set by other code
            // stays in place.
            if (_selectedCursor != null)
                Mouse.OverrideCursor = null;

            if (_normalMaterial != null)
            {
                var geometryModel = this.Model as GeometryModel3D;
                if (geometryModel != null)
                {
                    geometryModel.Material = _normalMaterial;
                }
            }

            if (_groupChildrenMaterials != null)
            {
                var model3DGroup = this.Model as Model3DGroup;
                if (model3DGroup != null)
                {
                    int childrenCount = model3DGroup.Children.Count;
                    // If the group gained or lost children since the highlight was applied,
                    // nothing is restored, but the saved list is still dropped.
                    if (_groupChildrenMaterials.Count == childrenCount)
                    {
                        for (int i = 0; i < childrenCount; i++)
                        {
                            var geometryModel = model3DGroup.Children[i] as GeometryModel3D;
                            if (geometryModel != null)
                            {
                                geometryModel.Material = _groupChildrenMaterials[i];

                                if (geometryModel.BackMaterial != null)
                                    geometryModel.BackMaterial = _groupChildrenBackMaterials[i];
                            }
                        }
                    }

                    _groupChildrenMaterials = null;
                    _groupChildrenBackMaterials = null;
                }
            }

            // Leaving the element also ends any drag state, so later moves are not reported as
            // drag moves.
            _isMouseButtonDown = false;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (this.IsEnabled && this.Visibility == Visibility.Visible)
            {
                // Once an EventManager3D subscription exists, the routed mouse events are ignored
                // here and the custom source handlers drive everything.
                if (_customVisualEventSource3D == null) // Old code: only CaptureMouse. But there is a problem when UIElement3D is moved to oposite site then the mouse is not captured and normal MouseMove are not raised
                {
                    // Capturing keeps MouseMove and button-up coming to this element when the
                    // pointer leaves its surface during a drag.
                    this.CaptureMouse();

                    this.StartMouseMove(e);
                    e.Handled = true;
                }
            }

            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (_customVisualEventSource3D == null)
                this.AddMouseOverMaterial(e);

             base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (_customVisualEventSource3D == null)
                this.RemoveMouseOverMaterial(e);

             base.OnMouseEnter(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_isMouseButtonDown)
            {
                if (_customVisualEventSource3D == null) // Old code: only mouse related events. But there is a problem when UIElement3D is moved to oposite site then the mouse is not captured and normal MouseMove are not raised
                {
                    this.RaiseMouseMove(e);
                    e.Handled = true;
                }
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_isMouseButtonDown)
            {
                if (_customVisualEventSource3D == null) // Old code: only EndMouseMove was called here. But there is a problem when UIElement3D is moved to oposite site then the mouse is not captured and normal MouseMove are not raised
                {
                    this.ReleaseMouseCapture();
                    e.Handled = true;

                    this.EndMouseMove(e);
                }
            }

            base.OnMouseLeftButtonUp(e);
        }


        /// <summary>
        /// SubscribeWithEventManager3D turns of all mouse events that are defines inside the MouseMovableUIElement3D class and routes all the mouse events from the EventManager3D.
        /// </summary>
        /// <param name="eventManager3D">eventManager3D</param>
        public void SubscribeWithEventManager3D(EventManager3D eventManager3D)
        {
            // Unsubscribes the previous manager first, so one element is never registered with two
            // managers.
            if (_eventManager != null)
                UnsubscribeEventManager3D();

            _eventManager = eventManager3D;

            // Passing null only unsubscribes; the old event source is left in the field, so the
            // routed handlers stay ignored.
            if (eventManager3D == null)
                return;

            _customVisualEventSource3D = new VisualEventSource3D(this);
            _customVisualEventSource3D.MouseEnter += CustomVisualEventSource3D_OnMouseEnter;
            _customVisualEventSource3D.MouseLeave += CustomVisualEventSource3D_OnMouseLeave;
            _customVisualEventSource3D.MouseDown += CustomVisualEventSource3D_OnMouseDown;

            eventManager3D.RegisterEventSource3D(_customVisualEventSource3D);
        }

        private void GlobalMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isUsingEventManager && this.CustomEventSource != null)
            {
                this.CustomEventSource.MouseMove     -= GlobalMouseMove;
                this.CustomEventSource.MouseLeftButtonUp -= GlobalMouseLeftButtonUp;
                // The source handlers are removed and the capture is released before the drag
                // ends, so no further moves arrive after the end callback.
                this.CustomEventSource.ReleaseMouseCapture();

                _isUsingEventManager = false;
            }

            EndMouseMove(e);

            // The highlight was kept during the drag even if the pointer left; it is removed now
            // if the pointer is no longer over the element.
            if (!_isMouseOver)
                RemoveMouseOverMaterial(e); // there can be error when visual is moved out side the camera ...
        }

        private void GlobalMouseMove(object sender, MouseEventArgs e)
        {
            RaiseMouseMove(e);
        }


        public void UnsubscribeEventManager3D()
        {
            if (_eventManager == null || _customVisualEventSource3D == null)
                return;

            _eventManager.RemoveEventSource3D(_customVisualEventSource3D);
        }

        /// <summary>
        /// Toggling visibility and then setting it back forces WPF to render the model again
        /// without changing the final visibility.
        /// </summary>
        internal void RefreshVisibility()
        {
            if (this.Visibility == Visibility.Visible)
            {
                this.Visibility = Visibility.Collapsed;
                this.Visibility = Visibility.Visible;
            }
            else
            {
                this.Visibility = Visibility.Visible;
                this.Visibility = Visibility.Collapsed;
            }
        }

        void CustomVisualEventSource3D_OnMouseEnter(object sender, Elvozo.Common.EventManager3D.Mouse3DEventArgs e)
        {
            _isMouseOver = true;

            // During a drag, the highlight is kept and hover changes are resolved when the button
            // is released.
            if (_isMouseButtonDown) // if we move the mouse while we are also pressing the mouse its already handled by global event manager
                return;

            AddMouseOverMaterial(e.MouseData);
        }

        void CustomVisualEventSource3D_OnMouseLeave(object sender, Elvozo.Common.EventManager3D.Mouse3DEventArgs e)
        {
            _isMouseOver = false;

            if (_isMouseButtonDown) // if we move the mouse while we are also pressing the mouse its already handled by global event manager
                return;

            RemoveMouseOverMaterial(e.MouseData);
        }

        void CustomVisualEventSource3D_OnMouseDown(object sender, Elvozo.Common.EventManager3D.MouseButton3DEventArgs e)
        {
            if (!this.IsEnabled || this.Visibility != Visibility.Visible)
                return;

            if (e.MouseData.ChangedButton == MouseButton.Left)
            {
                // Subscribing to the source element, not to this element, keeps moves arriving
                // while the model moves away from the pointer; the flag stops a second press from
                // adding handlers again.
                if (_eventManager != null && !_isUsingEventManager && this.CustomEventSource != null)
                {
                    this.CustomEventSource.MouseMove += GlobalMouseMove;
                    this.CustomEventSource.MouseLeftButtonUp += GlobalMouseLeftButtonUp;
                    this.CustomEventSource.CaptureMouse();

                    _isUsingEventManager = true;
                }

                StartMouseMove(e.MouseData);
            }
        }
    }
}
