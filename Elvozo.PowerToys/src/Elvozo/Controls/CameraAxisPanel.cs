/*
 * Draws a small set of X, Y and Z axes that turn with the control's target camera, either as 3D
 * arrows in a template Viewport3D or as 2D arrow shapes on a canvas. A private
 * TargetPositionCamera copies the target camera's heading, attitude and bank. Each update then
 * builds a world-to-screen matrix, lets each AnchoredLabel compute its projected position, and
 * redraws the arrows and name TextBlocks in the current mode. Camera, visibility, enabled and
 * property changes all go through UpdateCameraTargetPosition and then UpdateAxesPosition. Template
 * parts stay null until OnApplyTemplate runs, so most drawing steps check for them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvozo.Cameras;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Cameras;
using Elvozo.Utilities;
using Elvozo.Visuals;

namespace Elvozo.Controls
{
    /// <summary>
    /// The canvases, viewport and root grid are fetched in OnApplyTemplate with as-casts, so each
    /// one is null when the template lacks it.
    /// </summary>
    [TemplatePart(Name = "PART_BackCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_RootCameraAxisPanelGrid", Type = typeof(Grid))]
    [TemplatePart(Name = "PART_AxisViewport3D", Type = typeof(Viewport3D))]
    [TemplatePart(Name = "PART_FrontCanvas", Type = typeof(Canvas))]
    [TemplatePart(Name = "PART_ColoredAxisVisual3D", Type = typeof(ColoredAxisVisual3D))]
    public class CameraAxisPanel : BaseControllerControl
    {
        /// <summary>
        /// Axis length in world units used while names are hidden; NAMES_AXIS_LENGTH is used while
        /// they are shown. The chosen value goes into each label's Scale, which also sets the 3D
        /// arrow length.
        /// </summary>
        protected const double NO_NAMES_AXIS_LENGTH = 30d;
        protected const double NAMES_AXIS_LENGTH = 25d;

        protected Grid rootGrid;

        protected Viewport3D axisViewport3D;

        protected Canvas backCanvas;
        protected Canvas frontCanvas;

        /// <summary>
        /// Current 3D arrow model; null until the first 3D update, and on each rebuild it is
        /// removed from the viewport before a new one is created.
        /// </summary>
        protected Visual3D coloredAxisVisual3D;

        /// <summary>
        /// Mirrors the target camera's orientation and is bound to the axis viewport; in 2D mode
        /// its converted WPF camera supplies the projection matrix instead of the viewport.
        /// </summary>
        protected TargetPositionCamera targetPositionCamera;

        #region IsAxisNameShown dependency property

        public static readonly DependencyProperty IsAxisNameShownProperty =
            DependencyProperty.Register("IsAxisNameShown", 
                                        typeof(bool), 
                                        typeof(CameraAxisPanel), 
                                        new PropertyMetadata(true, IsAxisNameShownProperty_Changed));

        public bool IsAxisNameShown
        {
            get { return (bool)GetValue(IsAxisNameShownProperty); }
            set { SetValue(IsAxisNameShownProperty, value); }
        }

        /// <summary>
        /// Rescales every label to the length for the new value and then rebuilds; this overwrites
        /// any length set earlier through SetAxisLength.
        /// </summary>
        private static void IsAxisNameShownProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cameraAxisPanel = (CameraAxisPanel)d;
            var axisLength = ((bool)e.NewValue) ? NAMES_AXIS_LENGTH : NO_NAMES_AXIS_LENGTH;

            foreach (var axis3D in cameraAxisPanel._axes3D)
                axis3D.Scale = axisLength;

            cameraAxisPanel.UpdateAxesPosition(doRebuild: true);
        }

        #endregion

        #region XAxisColor dependency property

        /// <summary>
        /// The Red, Green and Blue defaults match the colors the constructor gives the labels; a
        /// default value never raises the changed callback, so the labels would otherwise start out
        /// of step with these properties.
        /// </summary>
        public static readonly DependencyProperty XAxisColorProperty =
            DependencyProperty.Register("XAxisColor", typeof(Color), typeof(CameraAxisPanel), new PropertyMetadata(Colors.Red, XAxisColorProperty_Changed));

        public Color XAxisColor
        {
            get { return (Color)GetValue(XAxisColorProperty); }
            set { SetValue(XAxisColorProperty, value); }
        }

        /// <summary>
        /// Each color handler passes its new color together with the two current ones, so
        /// SetAxisColors always receives a full X, Y, Z set.
        /// </summary>
        private static void XAxisColorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cameraAxisPanel = (CameraAxisPanel)d;
            var value = (Color)e.NewValue;

            cameraAxisPanel.SetAxisColors(value, cameraAxisPanel.YAxisColor, cameraAxisPanel.ZAxisColor);
        }

        #endregion

        #region YAxisColor dependency property

        public static readonly DependencyProperty YAxisColorProperty =
            DependencyProperty.Register("YAxisColor", typeof(Color), typeof(CameraAxisPanel), new PropertyMetadata(Colors.Green, YAxisColorProperty_Changed));

        public Color YAxisColor
        {
            get { return (Color)GetValue(YAxisColorProperty); }
            set { SetValue(YAxisColorProperty, value); }
        }

        private static void YAxisColorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cameraAxisPanel = (CameraAxisPanel)d;
            var value = (Color)e.NewValue;

            cameraAxisPanel.SetAxisColors(cameraAxisPanel.XAxisColor, value, cameraAxisPanel.ZAxisColor);
        }

        #endregion

        #region ZAxisColor dependency property

        public static readonly DependencyProperty ZAxisColorProperty =
            DependencyProperty.Register("ZAxisColor", typeof(Color), typeof(CameraAxisPanel), new PropertyMetadata(Colors.Blue, ZAxisColorProperty_Changed));

        public Color ZAxisColor
        {
            get { return (Color)GetValue(ZAxisColorProperty); }
            set { SetValue(ZAxisColorProperty, value); }
        }

        private static void ZAxisColorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cameraAxisPanel = (CameraAxisPanel)d;
            var value = (Color)e.NewValue;

            cameraAxisPanel.SetAxisColors(cameraAxisPanel.XAxisColor, cameraAxisPanel.YAxisColor, value);
        }

        #endregion

        #region Is3DAxesShown dependency property

        public static readonly DependencyProperty Is3DAxesShownProperty =
            DependencyProperty.Register("Is3DAxesShown", typeof(bool), typeof(CameraAxisPanel), new PropertyMetadata(true, Is3DAxesShownProperty_Changed));

        public bool Is3DAxesShown
        {
            get { return (bool)GetValue(Is3DAxesShownProperty); }
            set { SetValue(Is3DAxesShownProperty, value); }
        }

        /// <summary>
        /// Switches between 3D and 2D layout, then copies the camera angles before the rebuild,
        /// because in 2D mode the rebuild takes its matrix from this axis camera.
        /// </summary>
        private static void Is3DAxesShownProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cameraAxisPanel = (CameraAxisPanel)d;

            if ((bool)e.NewValue)
                cameraAxisPanel.Show3DAxes();
            else
                cameraAxisPanel.HideAxis3D();

            cameraAxisPanel.UpdateCameraTargetPosition();
            cameraAxisPanel.targetPositionCamera.Refresh();
            cameraAxisPanel.UpdateAxesPosition(doRebuild: true);
        }

        #endregion

        /// <summary>
        /// Raised at the end of each completed Update2DAxes or Update3DAxes; not raised when an
        /// update stops early, for example without a target camera or when a label rejects its
        /// position.
        /// </summary>
        public event EventHandler AfterUpdated;

        /// <summary>
        /// Points the default style key at this type so the control picks up its own theme style
        /// and template.
        /// </summary>
        static CameraAxisPanel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CameraAxisPanel),
                                                                      new FrameworkPropertyMetadata(typeof(CameraAxisPanel)));
        }

        public CameraAxisPanel()
            : base()
        {
            // The handler is kept in a field so the same delegate instance is both added to and
            // removed from the camera's CameraChanged event.
            _camera_CameraChanged = Camera_CameraChanged;

            // Unloaded detaches the camera, so Loaded re-attaches the current TargetCamera when
            // the panel comes back into a loaded tree.
            Loaded += (sender, args) =>
                      {
                          if (_currentCamera == null)
                          {
                              if (TargetCamera != null)
                                  CurrentCamera_AttachDetach(TargetCamera);
                          }
                      };

            Unloaded += (sender, args) =>
                        {
                            CurrentCamera_AttachDetach_remove();
                        };

            // Changes before loading are ignored; afterwards the angles are copied on every
            // visibility change, but the axes are rebuilt only when the panel becomes visible.
            IsVisibleChanged += (sender, args) =>
                                {
                                    if (!IsLoaded)
                                        return;

                                    UpdateCameraTargetPosition();

                                    if (IsVisible)
                                        UpdateAxesPosition(doRebuild: true);
                                };

            // Re-enabling updates with doRebuild false, so the 3D visual is reused and 2D arrows
            // are redrawn only when their depth order or an empty canvas calls for it.
            IsEnabledChanged += (sender, args) =>
                                {
                                    if (!IsLoaded)
                                        return;

                                    UpdateCameraTargetPosition();

                                    if (IsEnabled)
                                        UpdateAxesPosition(doRebuild: false);
                                };

            targetPositionCamera = new TargetPositionCamera();
            targetPositionCamera.IsDesignTimeInfoIconShown = false;

            targetPositionCamera.Distance = 100;

            // Default labels follow the unit world axes with names shown, and their colors match
            // the color property defaults.
            _axes3D = new AnchoredLabel[]
            {
                new AnchoredLabel(new Vector3D(1, 0, 0), "X", Colors.Red,   NAMES_AXIS_LENGTH, true) { Rank = 0 },
                new AnchoredLabel(new Vector3D(0, 1, 0), "Y", Colors.Green, NAMES_AXIS_LENGTH, true) { Rank = 1 },
                new AnchoredLabel(new Vector3D(0, 0, 1), "Z", Colors.Blue,  NAMES_AXIS_LENGTH, true) { Rank = 2 }
            };

            CreateAxesNameTextBlocks();
        }

        /// <summary>
        /// Gives each current label its own bold TextBlock in the label's brush, using the panel's
        /// FontSize at the time of the call; it has to run again whenever _axes3D is replaced.
        /// </summary>
        private void CreateAxesNameTextBlocks()
        {
            foreach (var ad in _axes3D)
            {
                var nameTextBlock = new TextBlock()
                {
                    Text             = ad.Text,
                    FontWeight       = FontWeights.Bold,
                    FontSize         = this.FontSize,
                    Foreground       = ad.Brush,
                    SnapsToDevicePixels       = false,
                    IsHitTestVisible = false // Make sure that clicking on a texts does not change the  camera
                };

                ad.LabelTextBlock = nameTextBlock;
            }
        }

        /// <summary>
        /// Resolves the template parts, connects the axis camera to the viewport and grid, and
        /// applies the current Is3DAxesShown state; in 2D mode nothing is drawn here until a later
        /// camera, visibility or property change.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            axisViewport3D = this.GetTemplateChild("PART_AxisViewport3D") as Viewport3D;
            frontCanvas = this.GetTemplateChild("PART_FrontCanvas") as Canvas;
            backCanvas = this.GetTemplateChild("PART_BackCanvas") as Canvas;
            rootGrid = this.GetTemplateChild("PART_RootCameraAxisPanelGrid") as Grid;

            // The axis camera is attached also when 3D axes are off, so that they are shown correctly when they are turned on later
            targetPositionCamera.ShowCameraLight = ShowCameraLightType.Always;

            if (axisViewport3D != null)
                targetPositionCamera.TargetViewport3D = axisViewport3D;

            // The axis camera is a child element of the root grid; without a grid it is never
            // added to the tree.
            if (rootGrid != null)
                rootGrid.Children.Add(targetPositionCamera);

            if (Is3DAxesShown)
            {
                Show3DAxes();

                if (axisViewport3D != null)
                {
                    // The first 3D update runs at once when the viewport is already loaded;
                    // otherwise the same three steps run from the viewport's Loaded event.
                    if (axisViewport3D.IsLoaded)
                    {
                        UpdateCameraTargetPosition();
                        targetPositionCamera.Refresh();

                        UpdateAxesPosition(doRebuild: true);
                    }
                    else
                    {
                        axisViewport3D.Loaded += (sender, args) =>
                                                 {
                                                     UpdateCameraTargetPosition();
                                                     targetPositionCamera.Refresh();
                                                     UpdateAxesPosition(doRebuild: true);
                                                 };
                    }
                }
            }
            else
            {
                HideAxis3D();
            }
        }

        /// <summary>
        /// Replaces all three labels with custom directions, names and colors at the length that
        /// matches IsAxisNameShown, and gives them fresh TextBlocks. When loaded, the rebuild
        /// clears the canvases before the new elements are added. The XAxisColor, YAxisColor and
        /// ZAxisColor properties keep their values.
        /// </summary>
        public void CustomizeAxes(
            Vector3D xAxisVector, string xAxisName, Color xAxisColor,
            Vector3D yAxisVector, string yAxisName, Color yAxisColor,
            Vector3D zAxisVector, string zAxisName, Color zAxisColor)
        {
            var axisLength = IsAxisNameShown ? NAMES_AXIS_LENGTH : NO_NAMES_AXIS_LENGTH;

            const bool showLabel = true;
            _axes3D = new AnchoredLabel[]
            {
                new AnchoredLabel(xAxisVector, xAxisName, xAxisColor, axisLength, showLabel) { Rank = 0 },
                new AnchoredLabel(yAxisVector, yAxisName, yAxisColor, axisLength, showLabel) { Rank = 1 },
                new AnchoredLabel(zAxisVector, zAxisName, zAxisColor, axisLength, showLabel) { Rank = 2 }
            };

            CreateAxesNameTextBlocks();

            if (IsLoaded)
                UpdateAxesPosition(doRebuild: true);
        }

        #region CurrentCamera

        /// <summary>
        /// The camera whose CameraChanged event currently holds _camera_CameraChanged, or null when
        /// none is attached.
        /// </summary>
        private BaseCamera _currentCamera;
        private BaseCamera.CameraChangedRoutedEventHandler _camera_CameraChanged;

        #endregion

        /// <summary>
        /// Detaches from whichever camera is currently attached rather than from oldCamera, then
        /// attaches the new one; a null newCamera leaves the panel detached.
        /// </summary>
        protected override void OnTargetCameraChanged(BaseCamera oldCamera, BaseCamera newCamera)
        {
            CurrentCamera_AttachDetach_remove();

            CurrentCamera_AttachDetach(newCamera);

            if (this.IsLoaded)
            {
                UpdateCameraTargetPosition();
                UpdateAxesPosition(doRebuild: false);
            }
        }

        private void CurrentCamera_AttachDetach(BaseCamera newCamera)
        {
            if (newCamera != null)
                newCamera.CameraChanged += _camera_CameraChanged;

            _currentCamera = newCamera;
        }

        private void CurrentCamera_AttachDetach_remove()
        {
            if (_currentCamera != null)
                _currentCamera.CameraChanged -= _camera_CameraChanged;

            _currentCamera = null;
        }

        /// <summary>
        /// Ignored while unloaded; otherwise each camera change copies the orientation and updates
        /// positions without a rebuild.
        /// </summary>
        private void Camera_CameraChanged(object sender, CameraChangedRoutedEventArgs e)
        {
            if (!IsLoaded)
                return;

            UpdateCameraTargetPosition();
            UpdateAxesPosition(doRebuild: false);
        }

        /// <summary>
        /// A SphericalCamera's angles are copied directly; for other cameras the angles are derived
        /// from the look and up directions of their viewport's WPF ProjectionCamera. When that
        /// viewport has no camera, or its camera is not a ProjectionCamera, the axis camera keeps
        /// its previous angles.
        /// </summary>
        private void UpdateCameraTargetPosition()
        {
            var camera = TargetCamera;
            if (camera == null)
                return;

            var sphericalCamera = camera as SphericalCamera;
            if (sphericalCamera != null)
            {
                // BeginInit and EndInit group the three angle assignments so they are applied as
                // one change.
                targetPositionCamera.BeginInit();

                targetPositionCamera.Heading = sphericalCamera.Heading;
                targetPositionCamera.Attitude = sphericalCamera.Attitude;
                targetPositionCamera.Bank = sphericalCamera.Bank;

                targetPositionCamera.EndInit();

                return;
            }

            var viewport = camera.TargetViewport3D;

            if (viewport != null && viewport.Camera != null)
            {
                var projCamera = viewport.Camera as ProjectionCamera;
                if (projCamera != null)
                {
                    double heading, attitude, bank;
                    CameraUtils.CalculateCameraAngles(projCamera.LookDirection, projCamera.UpDirection, out heading, out attitude, out bank);

                    targetPositionCamera.BeginInit();

                    targetPositionCamera.Heading = heading;
                    targetPositionCamera.Attitude = attitude;
                    targetPositionCamera.Bank = bank;

                    targetPositionCamera.EndInit();
                }
            }
        }

        /// <summary>
        /// Switches to 2D layout: the viewport and front canvas collapse while the back canvas
        /// stays visible for the 2D arrows. The Collapsed check turns the repeated calls from
        /// Update2DAxes into no-ops, so the back canvas is not cleared on every update.
        /// </summary>
        private void HideAxis3D()
        {
            if (axisViewport3D == null)
                return;

            if (frontCanvas == null)
                return;

            if (backCanvas == null || axisViewport3D.Visibility == Visibility.Collapsed)
                return;

            axisViewport3D.Visibility = Visibility.Collapsed;

            frontCanvas.Visibility = Visibility.Collapsed;
            backCanvas.Visibility = Visibility.Visible;

            frontCanvas.Children.Clear();
            backCanvas.Children.Clear();
        }

        /// <summary>
        /// Switches to 3D layout with both canvases visible for name labels in front of or behind
        /// the arrows, and clears any 2D content; does nothing if the viewport is already visible
        /// or a part is missing.
        /// </summary>
        private void Show3DAxes()
        {
            if (axisViewport3D == null)
                return;

            if (frontCanvas == null)
                return;

            if (backCanvas == null || axisViewport3D.Visibility == Visibility.Visible)
                return;

            axisViewport3D.Visibility = Visibility.Visible;

            frontCanvas.Visibility = Visibility.Visible;
            backCanvas.Visibility = Visibility.Visible;

            frontCanvas.Children.Clear();
            backCanvas.Children.Clear();
        }

        /// <summary>
        /// Back canvas size from the previous update, compared with the current size to tell each
        /// label whether the size changed.
        /// </summary>
        private Size _lastBackCanvasSize;

        /// <summary>
        /// Projects every label into screen space and then redraws in the current mode. If the
        /// matrix equals Constants.ZeroMatrix nothing is drawn. If any label rejects its position,
        /// the update stops before any drawing or AfterUpdated.
        /// </summary>
        private void UpdateAxesPosition(bool doRebuild)
        {
            if (TargetCamera == null)
                return;

            var actualCanvasSize = ViewportMath.GetElementSize(backCanvas);
            // Invalid sizes fall back to 100 by 100, so the 2D matrix and the size-change check
            // still get finite values.
            if (!NumberValidator.IsValid(actualCanvasSize))
                actualCanvasSize = new Size(100, 100); // Probably not yet rendered


            var doSizeChanged = _lastBackCanvasSize != actualCanvasSize;
            _lastBackCanvasSize = actualCanvasSize;


            Matrix3D fullCamera3DMatrix;

            if (Is3DAxesShown)
                fullCamera3DMatrix = CameraMatrices.GetWorldToScreenMatrix(axisViewport3D);
            else
                fullCamera3DMatrix = CameraMatrices.GetWorldToScreenMatrix(targetPositionCamera.ConvertToWpfCamera(), actualCanvasSize);

            if (fullCamera3DMatrix != Constants.ZeroMatrix)
            {
                for (int i = 0; i < _axes3D.Length; i++)
                {
                    if (!_axes3D[i].UpdatePosition(ref fullCamera3DMatrix, doSizeChanged)) // If at least one is invalid, then stop
                        return;
                }

                if (Is3DAxesShown)
                    Update3DAxes(doRebuild);
                else
                    Update2DAxes(doRebuild);
            }
        }

        /// <summary>
        /// Draws the axes as 2D arrow shapes, with optional names, on the back canvas from back to
        /// front.
        /// </summary>
        private void Update2DAxes(bool doRebuild)
        {
            if (backCanvas == null)
                return;

            HideAxis3D();
            // After each redraw the array is in descending ProjectionW order, so a redraw is
            // needed on rebuild, when that order no longer holds, or when the canvas is empty.
            // Example: W values 3, 1, 2 fail at 1 < 2, so the axes are resorted to 3, 2, 1 and
            // redrawn.
            var doRedraw = doRebuild || (_axes3D[0].ProjectionW < _axes3D[1].ProjectionW || _axes3D[1].ProjectionW < _axes3D[2].ProjectionW) || backCanvas.Children.Count == 0;

            if (doRedraw)
            {
                // Sort axes by depth so that the axes in the back are drawn first
                Array.Sort(_axes3D, (a, b) => -a.ProjectionW.CompareTo(b.ProjectionW));

                // The reused TextBlocks must leave the canvas before they are added again, since
                // an element can have only one parent panel.
                backCanvas.Children.Clear();
            }

            bool showNames = IsAxisNameShown;

            // Arrow heads are fetched for every axis but added only on a redraw; otherwise the
            // children already on the canvas stay as they are. Names are added only while
            // IsAxisNameShown is true.
            foreach (var ad in _axes3D)
            {
                var arrowHead = ad.GetArrowHead();
                TextBlock textBlock;

                if (showNames)
                    textBlock = ad.LabelTextBlock;
                else
                    textBlock = null;

                if (doRedraw)
                {
                    backCanvas.Children.Add(arrowHead);
                    if (textBlock != null)
                        backCanvas.Children.Add(textBlock);
                }
            }

            OnAfterUpdated();
        }

        /// <summary>
        /// Draws the axes as one 3D arrow model in the viewport and places each name TextBlock on
        /// the back or front canvas by depth.
        /// </summary>
        private void Update3DAxes(bool doRebuild)
        {
            if (coloredAxisVisual3D == null || doRebuild)
            {
                if (axisViewport3D != null && coloredAxisVisual3D != null)
                    axisViewport3D.Children.Remove(coloredAxisVisual3D);

                coloredAxisVisual3D = CreateAxisVisual(IsAxisNameShown ? NAMES_AXIS_LENGTH : NO_NAMES_AXIS_LENGTH);

                if (axisViewport3D != null && coloredAxisVisual3D != null)
                    axisViewport3D.Children.Add(coloredAxisVisual3D);
            }

            // Canvases are also cleared while names are hidden, so no label left from an earlier
            // update stays on screen.
            if (doRebuild || !IsAxisNameShown)
            {
                // Clear canvases
                if (frontCanvas != null)
                    frontCanvas.Children.Clear();

                if (backCanvas != null)
                    backCanvas.Children.Clear();
            }

            if (IsAxisNameShown)
            {
                foreach (var ad in _axes3D)
                {
                    var nameTextBlock = ad.LabelTextBlock;

                    // A tip with a larger projected W than the origin lies farther from the
                    // camera, so its name goes on the back canvas, otherwise on the front one. A
                    // label moves only when its parent differs, and it is removed from the other
                    // canvas first because an element can have only one parent.
                    if (ad.ProjectionW > ad.OriginW)
                    {
                        if (nameTextBlock.Parent != backCanvas && backCanvas != null)
                        {
                            if (nameTextBlock.Parent == frontCanvas && frontCanvas != null)
                                frontCanvas.Children.Remove(nameTextBlock);

                            backCanvas.Children.Add(nameTextBlock);
                        }
                    }
                    else
                    {
                        if (nameTextBlock.Parent != frontCanvas && frontCanvas != null)
                        {
                            if (nameTextBlock.Parent == backCanvas && backCanvas != null)
                                backCanvas.Children.Remove(nameTextBlock);

                            frontCanvas.Children.Add(nameTextBlock);
                        }
                    }
                }
            }

            OnAfterUpdated();
        }

        /// <summary>
        /// Sets the same length on every label and rebuilds; a later IsAxisNameShown change
        /// replaces it with one of the two constant lengths.
        /// </summary>
        protected virtual void SetAxisLength(double axesLength)
        {
            foreach (var axis3D in _axes3D)
                axis3D.Scale = axesLength;

            UpdateAxesPosition(doRebuild: true);
        }

        /// <summary>
        /// Sets each color on the label with the matching Rank and rebuilds; Colors.Transparent
        /// leaves that axis out of the 3D model.
        /// </summary>
        protected virtual void SetAxisColors(Color xAxisColor, Color yAxisColor, Color zAxisColor)
        {
            // Rank holds the axis index (0 = x, 1 = y, 2 = z): names can be changed by CustomizeAxes and Update2DAxes sorts _axes3D by depth
            _axes3D.First(a => a.Rank == 0).LabelColor = xAxisColor;
            _axes3D.First(a => a.Rank == 1).LabelColor = yAxisColor;
            _axes3D.First(a => a.Rank == 2).LabelColor = zAxisColor;

            UpdateAxesPosition(doRebuild: true);
        }

        /// <summary>
        /// Builds one arrow model per label into a single ModelVisual3D; each arrow's length comes
        /// from that label's Scale.
        /// </summary>
        protected virtual Visual3D CreateAxisVisual(double axesLength)
        {
            var model3DGroup = new Model3DGroup();

            foreach (var ad in _axes3D)
            {
                if (ad.LabelColor == Colors.Transparent)
                    continue;

                Model3D arrowModel3D = CreateOneAxisModel3D(ad.AnchorPoint3D, ad.Scale, ad.LabelColor);
                model3DGroup.Children.Add(arrowModel3D);
            }

            return new ModelVisual3D() { Content = model3DGroup };
        }

        /// <summary>
        /// Always three labels, created in the constructor and replaced only by CustomizeAxes.
        /// </summary>
        private AnchoredLabel[] _axes3D;

        /// <summary>
        /// The arrow runs from the origin to arrowVector scaled by axisLength, with a diffuse
        /// material in the given color. Example: vector (0, 1, 0) with length 25 ends at (0, 25,
        /// 0).
        /// </summary>
        protected virtual Model3D CreateOneAxisModel3D(Vector3D arrowVector, double axisLength, Color arrowColor)
        {
            var arrowMesh3D = new Elvozo.Meshes.ArrowMesh3D(
                                new Point3D(0, 0, 0), 
                                new Point3D(arrowVector.X * axisLength, arrowVector.Y * axisLength, arrowVector.Z * axisLength), 
                                2, // arrow thickness
                                5, // arrow tip length
                                60,  // 60 degrees
                                8, 
                                false);

            var material = new DiffuseMaterial(new SolidColorBrush(arrowColor));

            return new GeometryModel3D(arrowMesh3D.Geometry, material);
        }

        /// <summary>
        /// Handlers receive null as the EventArgs, so they must not read it.
        /// </summary>
        protected void OnAfterUpdated()
        {
            AfterUpdated?.Invoke(this, null);
        }
    }
}
