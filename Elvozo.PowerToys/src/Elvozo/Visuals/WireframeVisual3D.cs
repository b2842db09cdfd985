using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Common.Models;
using Elvozo.Models;
using Elvozo.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace Elvozo.Visuals
{
    /// <summary>
    /// WireframeVisual3D is identical to ModelVisual3D that shows an 3D object but it displays the 3D object as a wireframe, 
    /// or displays a solid model with flat colors or a wireframe model with a flat colored solid model.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The wireframe is created every time the OriginalModel property is changed and is also updated every time the 
    /// wireframe rendering-related property is changed (WireframeType, LineThickness, LineColor, ...).
    /// </para>
    /// <para>
    /// If the wireframe rendering type is set to wireframe, then the LineThickness, UseModelColor and LineColor properties determine how wireframe is displayed.
    /// </para>
    /// </remarks>
    [ContentProperty("OriginalModel")]
    public class WireframeVisual3D : BaseVisual3D
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Model3D m_wireframeModel;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Model3D m_solidModel;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isInsideDXEngine;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected bool isInsideDXEngine
        {
            get { return m_isInsideDXEngine; }
            private set
            {
                if (m_isInsideDXEngine == value)
                    return;

                m_isInsideDXEngine = value;
                if (value)
                {
                    m_wireframeModel = null;
                    m_solidModel = null;

                    base.Content = null;
                }
            }
        }

        private void CachedContentUnFreezer(FrameworkElement element)
        {
            RecreateWireframeModel();

            m_isContentUnFreezerActive = false;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Viewport3D m_viewport3D;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isContentUnFreezerActive;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool m_isVisualParentSet;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _modelVersion;

        private bool m_removeDuplicateLines;

        private bool m_autoUpdate;

        #region WireframeType
        public static readonly DependencyProperty WireframeTypeProperty =
            DependencyProperty.Register("WireframeType", typeof(WireframeTypes), typeof(WireframeVisual3D),
                new PropertyMetadata(WireframeTypes.Wireframe, OnWireframeVisualPropertyChanged));

        public WireframeTypes WireframeType
        {
            get { return (WireframeTypes)GetValue(WireframeTypeProperty); }
            set { SetValue(WireframeTypeProperty, value); }
        }

        /// <summary>
        /// Determines how WireframeVisual3D is displayed
        /// </summary>
        public enum WireframeTypes
        {
            /// <summary>
            /// No 3D object is displayed.
            /// </summary>
            None,
            /// <summary>
            /// Wireframe model is rendered.
            /// </summary>
            Wireframe,
            /// <summary>
            /// Original model is displayed as solid model.
            /// </summary>
            OriginalSolidModel,
            /// <summary>
            /// Displays the OriginalModel as solid model and renders wireframe on the top of it.
            /// </summary>
            WireframeWithOriginalSolidModel,
            /// <summary>
            /// Displays the 3D object with a custom color.
            /// </summary>
            /// <remarks>
            /// <para>
            /// Color for the solid model is set with the SolidModelColor property.
            /// </para>
            /// <para>
            /// If IsEmissiveSolidModelColor is true, then the color is set as EmissiveMaterial; otherwise it is set as DiffuseMaterial.
            /// </para>
            /// </remarks>
            SingleColorSolidModel,
            /// <summary>
            /// Displays the wireframe on the top of the single-colored solid model.
            /// </summary>
            WireframeWithSingleColorSolidModel,
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        protected static void OnWireframeVisualPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var wireframeVisual3D = (WireframeVisual3D)obj;

            if (wireframeVisual3D.AutoUpdate)
                wireframeVisual3D.UpdateContentIfNotInitializing();
        }

        #endregion


        #region OriginalContent
        public static readonly DependencyProperty OriginalModelProperty =
            DependencyProperty.Register("OriginalModel", typeof(Model3D), typeof(WireframeVisual3D),
                new PropertyMetadata(null, OnOriginalModelPropertyChanged));

        public Model3D OriginalModel
        {
            get { return (Model3D)GetValue(OriginalModelProperty); }
            set { SetValue(OriginalModelProperty, value); }
        }

        /// <summary>
        /// OnOriginalModelPropertyChanged is called if the property value for OriginalModelProperty is changed.
        /// If such change is detected then the wireframe visualization and/or solid model is updated or recreated (if needed).
        /// </summary>
        /// <param name="obj">WireframeVisual3D whose property was changed</param>
        /// <param name="e">arguments that describe what and how the property was changed.</param>
        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        protected static void OnOriginalModelPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var wireframeVisual = (WireframeVisual3D)obj;

            wireframeVisual._modelVersion++;

            if (wireframeVisual.isInitializing || !wireframeVisual.AutoUpdate)
                return; // The content will be updated in End()

            wireframeVisual.UpdateWireframeModel((Model3D)e.NewValue, updateCachedContent: false);
        }
        #endregion

        #region UseModelColor
        public static readonly DependencyProperty UseModelColorProperty =
            DependencyProperty.Register("UseModelColor", typeof(bool), typeof(WireframeVisual3D),
                new PropertyMetadata(true, OnWireframeVisualPropertyChanged));

        public bool UseModelColor
        {
            get { return (bool)GetValue(UseModelColorProperty); }
            set { SetValue(UseModelColorProperty, value); }
        }
        #endregion

        #region LineThickness
        public static readonly DependencyProperty LineThicknessProperty =
            DependencyProperty.Register("LineThickness", typeof(double), typeof(WireframeVisual3D),
                new PropertyMetadata(2.0, OnWireframeVisualPropertyChanged), ValidateLineThicknessPropertyValue);

        public double LineThickness
        {
            get { return (double)GetValue(LineThicknessProperty); }
            set { SetValue(LineThicknessProperty, value); }
        }

        protected static bool ValidateLineThicknessPropertyValue(object value)
        {
            return NumberValidator.IsNumber((double)value) && (double)value >= 0;
        }
        #endregion

        #region LineColor
        public static readonly DependencyProperty LineColorProperty =
            DependencyProperty.Register("LineColor", typeof(Color), typeof(WireframeVisual3D),
                new PropertyMetadata(Colors.Black, OnLineColorPropertyChanged));

        /// <summary>
        /// Gets or sets the LineColor that is externally
        /// and can be set in XAML.
        /// </summary>
        public Color LineColor
        {
            get { return (Color)GetValue(LineColorProperty); }
            set { SetValue(LineColorProperty, value); }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        protected static void OnLineColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var wireframeVisual3D = (WireframeVisual3D)obj;
            if (wireframeVisual3D.isInitializing || !wireframeVisual3D.AutoUpdate)
                return; // The content will be updated in End()

            if ((wireframeVisual3D.m_wireframeModel != null) && (!wireframeVisual3D.UseModelColor))
            {
                // Get new material
                var lineMaterial = Line3DFactory.CreateLineMaterial((Color)args.NewValue);

                // Change model's materials
                ModelUtils.ChangeMaterial(wireframeVisual3D.m_wireframeModel, lineMaterial, null);
            }
            else
            {
                // 3D models must be recreated
                wireframeVisual3D.CreateModel();
            }
        }
        #endregion

        #region SolidModelColor
        public static readonly DependencyProperty SolidModelColorProperty =
            DependencyProperty.Register("SolidModelColor", typeof(Color), typeof(WireframeVisual3D),
                new PropertyMetadata(Colors.White, OnSolidModelColorPropertyChanged));

        /// <summary>
        /// Gets or sets the SolidModelColor that is externally
        /// and can be set in XAML.
        /// </summary>
        public Color SolidModelColor
        {
            get { return (Color)GetValue(SolidModelColorProperty); }
            set { SetValue(SolidModelColorProperty, value); }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        protected static void OnSolidModelColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var wireframeVisual3D = (WireframeVisual3D)obj;
            if (wireframeVisual3D.isInitializing || !wireframeVisual3D.AutoUpdate)
                return; // The content will be updated in End()

            if ((wireframeVisual3D.m_solidModel != null) && (!wireframeVisual3D.UseModelColor))
            {
                // Get new material
                var lineMaterial = Line3DFactory.CreateLineMaterial((Color)args.NewValue);

                // Change model's materials
                ModelUtils.ChangeMaterial(wireframeVisual3D.m_solidModel, lineMaterial, null);
            }
            else
            {
                // 3D models must be recreated
                wireframeVisual3D.CreateModel();
            }
        }

        #endregion


        #region IsEmissiveSolidModelColor
        /// <summary>
        /// Gets or sets the IsEmissiveSolidModelColor that is externally
        /// and can be set in XAML.
        /// If true then the solid Model is colored with EmissiveMaterial (when WireframeType is set to SingleColorSolidModel).
        /// If false then the solid Model is colored with DiffuseMaterial.
        /// </summary>
        public bool IsEmissiveSolidModelColor
        {
            get { return (bool)GetValue(IsEmissiveSolidModelColorProperty); }
            set { SetValue(IsEmissiveSolidModelColorProperty, value); }
        }

        /// <summary>Identified the IsEmissiveSolidModelColor dependency property</summary>
        /// <returns>
        /// The identifier for the <see cref="IsEmissiveSolidModelColor"/> dependency property.
        /// </returns>
        public static readonly DependencyProperty IsEmissiveSolidModelColorProperty =
            DependencyProperty.Register("IsEmissiveSolidModelColor", typeof(bool), typeof(WireframeVisual3D),
                new PropertyMetadata(true, OnWireframeVisualPropertyChanged));
        #endregion

        #region ShowPolygonLines
        /// <summary>
        /// Gets or sets the ShowPolygonLines that is externally
        /// and can be set in XAML.
        /// </summary>
        public bool ShowPolygonLines
        {
            get { return (bool)GetValue(ShowPolygonLinesProperty); }
            set { SetValue(ShowPolygonLinesProperty, value); }
        }

        /// <summary>Identified the ShowPolygonLines dependency property</summary>
        /// <returns>
        /// The identifier for the <see cref="ShowPolygonLines"/> dependency property.
        /// </returns>
        public static readonly DependencyProperty ShowPolygonLinesProperty =
            DependencyProperty.Register("ShowPolygonLines", typeof(bool), typeof(WireframeVisual3D),
                new PropertyMetadata(false, OnWireframeVisualPropertyChanged));
        #endregion

        public new Model3D Content
        {
            get
            {
                return base.Content;
            }

            set
            {
                throw new Exception("Content property can not be set. Set WireframeType and OriginalContent to change the object's appearance.");
            }
        }

        #region RemoveDuplicateLines
        public bool RemoveDuplicateLines
        {
            get
            {
                return m_removeDuplicateLines;
            }
            set
            {
                m_removeDuplicateLines = value;
            }
        }
        #endregion

        #region AutoUpdate
        /// <summary>
        /// If AutoUpdate is set to true (default value) then to content including the wireframe model is updated automatically when the OriginalModel is changed.
        /// If set to false, the RecreateWireframeModel needs to be manually called to update the source 3D model.
        /// </summary>
        public bool AutoUpdate
        {
            get
            {
                return m_autoUpdate;
            }

            set
            {
                m_autoUpdate = value;
            }
        }
        #endregion


        private EventHandler _contentChanged;

        /// <summary>
        /// ContentChanged event is raised when the Content of this Visual3D is changed.
        /// </summary>
        public event EventHandler ContentChanged
        {
            add
            {
                EventHandler previousHandlers = _contentChanged;
                EventHandler comparand;
                do
                {
                    comparand = previousHandlers;
                    var newHandlers = (EventHandler)Delegate.Combine(comparand, value);
                    previousHandlers = System.Threading.Interlocked.CompareExchange<EventHandler>(ref _contentChanged, newHandlers, comparand);
                } while (!ReferenceEquals(previousHandlers, comparand));
            }
            remove
            {
                EventHandler previousHandlers = _contentChanged;
                EventHandler comparand;
                do
                {
                    comparand = previousHandlers;
                    var newHandlers = (EventHandler)Delegate.Remove(comparand, value);
                    previousHandlers = System.Threading.Interlocked.CompareExchange<EventHandler>(ref _contentChanged, newHandlers, comparand);
                } while (!ReferenceEquals(previousHandlers, comparand));
            }
        }


        public WireframeVisual3D()
            : this(null)
        {
        }

        public WireframeVisual3D(string name) : base(name)
        {
            AutoUpdate = true;
            RemoveDuplicateLines = true;
        }

        public void RecreateWireframeModel()
        {
            UpdateWireframeModel(OriginalModel, updateCachedContent: true);
        }

        protected override void CreateModel()
        {
            // CreateModel is called when there was an relevant change in rendering properties
            UpdateWireframeModel(OriginalModel, updateCachedContent: false);
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            m_isVisualParentSet = true;

            m_viewport3D = ViewportHelpers.GetParentViewport(this);
            if (m_viewport3D != null)
            {
                m_isInsideDXEngine = DxViewportHelper.HasDxViewport(m_viewport3D);

                if (m_isInsideDXEngine && !m_viewport3D.IsVisible)
                {
                    var dxVisibility = DxViewportHelper.GetDxVisibility(m_viewport3D);
                    if ((dxVisibility == null) || (dxVisibility == true))
                    {
                        if (Content != null)
                            base.Content = null;

                        if (dxVisibility == null)
                            CreateCachedContentUnFreezer();
                    }
                }
            }
            else
            {
                m_isInsideDXEngine = false;
            }

            // We need to create new models only if not initializing, otherwise this will be done in End.
            if (!isInitializing)
            {
                // Create content if not already created before
                // But only if the Content is not model with null geometry
                if ((Content == null) || (Content is GeometryModel3D && ((GeometryModel3D)Content).Geometry == null))
                {
                    CreateModel();

                    if (!IsActuallyVisible)
                    {
                        SaveHiddenContent();

                        // Set content to null to save memory
                        base.Content = null;
                    }
                }
            }

            base.OnVisualParentChanged(oldParent);
        }

        private void SaveHiddenContent()
        {
            // When Content is model with null geometry, we do not need to save that object to savedHiddenContent.
            var content = Content;
            GeometryModel3D gm = content as GeometryModel3D;

            if (gm != null && gm.Geometry == null)
                savedHiddenContent = null;
            else
                savedHiddenContent = content;
        }

        private void CreateCachedContentUnFreezer()
        {
            if (m_viewport3D == null || m_isContentUnFreezerActive)
                return; // CachedContentUnFreezer already set or m_viewport3D is NULL

            var dxViewport = DxViewportHelper.GetDxViewport(m_viewport3D);
            if (dxViewport != null)
            {
                DxViewportHelper.SubscribeLoadedOnce(dxViewport, CachedContentUnFreezer);
                m_isContentUnFreezerActive = true;
            }
        }

        private void UpdateWireframeModel(Model3D newContent, bool updateCachedContent)
        {
            if (!m_isVisualParentSet && !updateCachedContent)
                return;

            WireframeTypes wireframeType;

            if (isInsideDXEngine)
            {
                if (m_viewport3D != null && !m_viewport3D.IsVisible)
                {
                    var dxVisibility = DxViewportHelper.GetDxVisibility(m_viewport3D);

                    if ((dxVisibility == null) || (dxVisibility == true))
                    {
                        OnContentChanged();
                        if (dxVisibility == null)
                            CreateCachedContentUnFreezer();

                        return; // Prevent extra calculations for 3D objects inside invisible viewport
                    }
                }
            }

            wireframeType = this.WireframeType;

            if (newContent == null || wireframeType == WireframeTypes.None)
            {
                m_wireframeModel = null;
                m_solidModel = null;

                base.Content = null;
                OnContentChanged();
                return;
            }

            if (wireframeType == WireframeTypes.Wireframe || wireframeType == WireframeTypes.WireframeWithOriginalSolidModel || wireframeType == WireframeTypes.WireframeWithSingleColorSolidModel)
            {
                if (ShowPolygonLines)
                {
                    if (UseModelColor)
                    {
                        var wireframeInfoPerMaterial = MeshUtils.GetPolygonPositionsPerMaterial(newContent, LineColor, null);
                        if (wireframeInfoPerMaterial != null)
                        {
                            Model3DGroup mg = new Model3DGroup();

                            foreach (var wireframeInfo in wireframeInfoPerMaterial)
                            {
                                var gm = Line3DFactory.CreateMultiLine3D(wireframeInfo.Positions, LineThickness, wireframeInfo.Color, LineCap.Flat, LineCap.Flat, this);
                                mg.Children.Add(gm);
                            }

                            m_wireframeModel = mg;
                        }
                    }
                    else
                    {
                        var polygonPositions = MeshUtils.GetPolygonPositions(newContent, null);
                        if (polygonPositions != null)
                        {
                            m_wireframeModel = Line3DFactory.CreateMultiLine3D(polygonPositions, LineThickness, LineColor, LineCap.Flat, LineCap.Flat, this);
                        }
                    }
                }
                else
                {
                    m_wireframeModel = WireframeFactory.CreateWireframe(newContent, LineThickness, UseModelColor, LineColor, RemoveDuplicateLines, this, null);
                }
            }
            else
            {
                m_wireframeModel = null;
            }

            if (wireframeType == WireframeTypes.OriginalSolidModel || wireframeType == WireframeTypes.WireframeWithOriginalSolidModel)
            {
                m_solidModel = newContent;
            }
            else if (wireframeType == WireframeTypes.SingleColorSolidModel || wireframeType == WireframeTypes.WireframeWithSingleColorSolidModel)
            {
                Material newMaterial;

                if (IsEmissiveSolidModelColor)
                {
                    var materialGroup = new MaterialGroup();

                    materialGroup.Children.Add(new DiffuseMaterial(Brushes.Black));
                    materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(SolidModelColor)));

                    newMaterial = materialGroup;
                }
                else
                {
                    newMaterial = new DiffuseMaterial(new SolidColorBrush(SolidModelColor));
                }

                // Copy the whole original model
                m_solidModel = ModelUtils.CopyModel(newContent); // Copying the model enables changing the material without changing the source model

                // Change the materials of the copied model
                ModelUtils.ChangeMaterial(m_solidModel, newMaterial, null);
            }
            else
                m_solidModel = null;


            if (m_wireframeModel != null && m_solidModel != null)
            {
                var wireframeVisual3DContainer = new Model3DGroup();
                wireframeVisual3DContainer.Children.Add(m_solidModel);
                wireframeVisual3DContainer.Children.Add(m_wireframeModel);

                base.Content = wireframeVisual3DContainer;
            }

            else if (m_wireframeModel != null)
                base.Content = m_wireframeModel;

            else if (m_solidModel != null)
                base.Content = m_solidModel;

            else
                base.Content = null;

            OnContentChanged();
        }

        protected void OnContentChanged()
        {
            if (_contentChanged != null)
                _contentChanged(this, null);
        }
    }
}
