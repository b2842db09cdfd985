using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

/// <summary>
/// Tracks the camera, size and visibility of a Viewport3D (and its hosting container) and keeps the registered items and their matrices up to date.
/// </summary>
internal class ViewportTracker
{
    /// <summary>
    /// Defines the state of the Viewport3D's hosting container.
    /// </summary>
    public enum ViewportState
    {
        Unknown = 0,
        Normal = 1,
        Missing = 2,
        Filtered = 3,
        Excluded = 4
    }

    // Dependency property does not work on Viewport3D.Camera (it does not fire PropertyChanged event), therefore we use a property path watcher
    private static PropertyPath _viewport3DCameraPropertyPath;

    private Camera _viewport3DCamera;
    private FrameworkElement _visibilityElement;
    private PropertyWatcher _cameraPropertyChangeListener;

    private ViewportState _state;
    private Viewport3D _viewport3D;

    /// <summary>
    /// List of registered items.
    /// </summary>
    public readonly List<ModelGeometryHandle> Items;

    /// <summary>
    /// Matrices of the registered visuals.
    /// </summary>
    public Dictionary<Visual3D, Matrix3D> VisualMatrices;

    /// <summary>
    /// List of items that are waiting to be processed.
    /// </summary>
    public List<ModelGeometryHandle> PendingItems;

    private bool _cameraUpdatePending;
    private bool _needsRefresh;
    private bool _isTracking;
    private bool _isViewportVisible;

    // camera matrix related variables
    private Matrix3D _cameraMatrix;
    private Matrix3D _invertedCameraMatrix;

    private FrameworkElement _viewport3DRootContainer;

    /// <summary>
    /// Gets the state of the Viewport3D's hosting container.
    /// </summary>
    public ViewportState State
    {
        get { return _state; }
        private set { _state = value; }
    }

    /// <summary>
    /// Gets reference to the Viewport3D
    /// </summary>
    public Viewport3D Viewport3D
    {
        get { return _viewport3D; }
        private set { _viewport3D = value; }
    }

    /// <summary>
    /// Gets or sets a value that is set to true when the camera, size or visibility of the Viewport3D was changed.
    /// </summary>
    public bool NeedsRefresh
    {
        get { return _needsRefresh; }
        set { _needsRefresh = value; }
    }

    /// <summary>
    /// Gets or sets a value that specifies if tracking is active.
    /// </summary>
    public bool IsTracking
    {
        get { return _isTracking; }
        set { _isTracking = value; }
    }

    /// <summary>
    /// Gets a bool value that specifies if the Viewport3D (or its container) is visible or not.
    /// </summary>
    public bool IsViewportVisible
    {
        get { return _isViewportVisible; }
        private set { _isViewportVisible = value; }
    }

    /// <summary>
    /// Gets the camera matrix (matrix that transforms world coordinates to screen coordinates for the Viewport3D).
    /// </summary>
    public Matrix3D TransformMatrix
    {
        get
        {
            if (_cameraUpdatePending)
                CameraMatrixUpdateIfNeeded();

            return _cameraMatrix;
        }
    }

    private void CameraMatrixUpdateIfNeeded()
    {
        _cameraMatrix = CameraMatrices.GetWorldToScreenMatrix(Viewport3D);

        // ZeroMatrix.Invert() would throw Exception("Matrix does not have an inverse")
        if (_cameraMatrix.HasInverse)
        {
            _invertedCameraMatrix = _cameraMatrix;
            _invertedCameraMatrix.Invert();
        }
        else
        {
            _invertedCameraMatrix = Elvozo.Common.Constants.ZeroMatrix;
        }

        _cameraUpdatePending = false;
    }

    /// <summary>
    /// Gets the inverted camera matrix.
    /// </summary>
    public Matrix3D InverseTransformMatrix
    {
        get
        {
            if (_cameraUpdatePending)
                CameraMatrixUpdateIfNeeded();

            return _invertedCameraMatrix;
        }
    }

    /// <summary>
    /// Gets true when the Viewport3D is hosted inside a root container element.
    /// </summary>
    public bool HasRootElement
    {
        get
        {
            return _viewport3DRootContainer != null;
        }
    }

    /// <summary>
    /// Updates the root container and the State.
    /// </summary>
    public void UpdateState()
    {
        FrameworkElement rootContainer = DxViewportHelper.GetDxViewport(Viewport3D);

        if (rootContainer != _viewport3DRootContainer)
        {
            _viewport3DRootContainer = rootContainer;
            RegisterVisibilityEvents();
        }

        if (rootContainer != null)
        {
            UpdateState(rootContainer);
            return;
        }

        State = ViewportState.Normal;
    }

    private void UpdateState(FrameworkElement rootContainer)
    {
        if (rootContainer != null)
        {
            object innerContent = DxViewportHelper.GetInnerContent(rootContainer);

            if (innerContent == null)
            {
                bool? isDxNamePrefixed = DxViewportHelper.IsDxNamePrefixed(rootContainer);
                if (isDxNamePrefixed.HasValue && isDxNamePrefixed.Value)
                {
                    State = ViewportState.Normal;
                    return;
                }

                State = ViewportState.Missing;
                return;
            }

            bool? isDxVisible = DxViewportHelper.GetDxVisibility(innerContent);

            if (DxViewportHelper.IsNewDxVersion)
            {
                bool? isDxRendered = DxViewportHelper.GetDxRenderedState(innerContent);

                if (!isDxVisible.HasValue || !isDxRendered.HasValue)
                    return;

                if (isDxVisible.Value && isDxRendered.Value)
                    State = ViewportState.Excluded;
                else if (isDxVisible.Value)
                    State = ViewportState.Filtered;
                else
                    State = ViewportState.Normal;
            }
            else if (isDxVisible.HasValue && isDxVisible.Value)
            {
                State = ViewportState.Filtered;
            }
            else
            {
                State = ViewportState.Normal;
            }

            FilterItems(PendingItems);
            FilterItems(Items);
            return;
        }

        State = ViewportState.Normal;
    }

    private void FilterItems(List<ModelGeometryHandle> items)
    {
        if (items == null || items.Count == 0)
            return;

        if (State == ViewportState.Normal || State == ViewportState.Missing || State == ViewportState.Unknown)
            return;

        if (State == ViewportState.Excluded)
        {
            items.Clear();
            return;
        }

        if (State == ViewportState.Filtered)
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                LineMeshBase lineMesh = items[i].Owner;
                if (lineMesh.StartCap == default && lineMesh.EndCap == default)
                    items.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="viewport3D">Viewport3D that is tracked.</param>
    /// <exception cref="ArgumentNullException">viewport3D argument is null</exception>
    public ViewportTracker(Viewport3D viewport3D)
    {
        if (viewport3D == null)
            throw new ArgumentNullException(nameof(viewport3D));

        Viewport3D = viewport3D;

        _cameraUpdatePending = true;
        NeedsRefresh = true;

        Items = new List<ModelGeometryHandle>();
        VisualMatrices = new Dictionary<Visual3D, Matrix3D>();
        PendingItems = new List<ModelGeometryHandle>();

        UpdateState();
        RegisterVisibilityEvents();

        viewport3D.SizeChanged += OnViewport3DSizeChanged;

        Camera camera = viewport3D.Camera;
        if (camera != null && !camera.IsFrozen)
        {
            camera.Changed += OnCameraChanged;
            _viewport3DCamera = camera;
        }

        if (_viewport3DCameraPropertyPath == null)
            _viewport3DCameraPropertyPath = new PropertyPath(Viewport3D.CameraProperty);

        _cameraPropertyChangeListener = new PropertyWatcher(viewport3D, _viewport3DCameraPropertyPath, true);

        _cameraPropertyChangeListener.OnPropertyChanged += OnViewport3DPropertyChanged;
    }

    /// <summary>
    /// Removes the item from the Items or PendingItems.
    /// </summary>
    /// <param name="item">item to remove</param>
    /// <returns>true when the item was removed</returns>
    public bool Remove(ModelGeometryHandle item)
    {
        int index = Items.IndexOf(item);
        if (index >= 0)
        {
            Items.RemoveAt(index);

            if (!item.IsPending && item.Visual != null)
                VisualMatrices.Remove(item.Visual);

            return true;
        }

        index = PendingItems.IndexOf(item);
        if (index >= 0)
        {
            PendingItems.RemoveAt(index);
            return true;
        }

        return false;
    }

    private void RegisterVisibilityEvents()
    {
        FrameworkElement currentContainer = _viewport3DRootContainer ?? Viewport3D;

        if (_visibilityElement != currentContainer)
        {
            if (_visibilityElement != null)
            {
                _visibilityElement.Loaded -= ViewportContainerLoadedOrUnloaded;
                _visibilityElement.Unloaded -= ViewportContainerLoadedOrUnloaded;
                _visibilityElement.IsVisibleChanged -= OnViewport3DContainerIsVisibleChanged;
                _visibilityElement = null;
            }

            if (currentContainer != null)
            {
                IsViewportVisible = currentContainer.IsVisible;
                currentContainer.Loaded += ViewportContainerLoadedOrUnloaded;
                currentContainer.Unloaded += ViewportContainerLoadedOrUnloaded;
                currentContainer.IsVisibleChanged += OnViewport3DContainerIsVisibleChanged;
                _visibilityElement = currentContainer;
                return;
            }

            IsViewportVisible = false;
        }
    }

    private void UpdateIsViewportVisible()
    {
        FrameworkElement currentContainer = _viewport3DRootContainer ?? Viewport3D;

        if (currentContainer != null)
        {
            IsViewportVisible = currentContainer.IsVisible;
            return;
        }

        IsViewportVisible = false;
    }

    /// <summary>
    /// Called when the viewport root container (or Viewport3D) is loaded or unloaded
    /// </summary>
    void ViewportContainerLoadedOrUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        HandleIsViewportVisibleValueChange();
    }

    void OnViewport3DContainerIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        HandleIsViewportVisibleValueChange();
    }

    private void HandleIsViewportVisibleValueChange()
    {
        VisualMatrices.Clear();

        UpdateState();
        UpdateIsViewportVisible();

        if (IsViewportVisible)
        {
            _cameraUpdatePending = true;
            InvalidateCamera();
        }
    }

    private void OnViewport3DSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _cameraUpdatePending = true;
        InvalidateCamera();
    }

    private void OnViewport3DPropertyChanged(object sender, EventArgs e)
    {
        Camera camera = Viewport3D.Camera;

        if (camera == null || camera != _viewport3DCamera)
        {
            if (_viewport3DCamera != null)
            {
                _viewport3DCamera.Changed -= OnCameraChanged;
                _viewport3DCamera = null;
            }

            if (camera != null && camera != _viewport3DCamera)
            {
                if (!camera.IsFrozen)
                {
                    camera.Changed += OnCameraChanged;
                    _viewport3DCamera = camera;
                }

                InvalidateCamera();
            }
        }
    }

    private void OnCameraChanged(object sender, EventArgs e)
    {
        _cameraUpdatePending = true;
        InvalidateCamera();
    }

    private void InvalidateCamera()
    {
        _cameraUpdatePending = true;
        NeedsRefresh = true;
    }

    /// <summary>
    /// Unsubscribes from all events and clears all the data.
    /// </summary>
    public void Detach()
    {
        if (_viewport3DCamera != null)
        {
            if (!_viewport3DCamera.IsFrozen)
                _viewport3DCamera.Changed -= OnCameraChanged;

            _viewport3DCamera = null;
        }

        if (_cameraPropertyChangeListener != null)
        {
            _cameraPropertyChangeListener.Dispose();
            _cameraPropertyChangeListener = null;
        }

        PendingItems.Clear();
        Items.Clear();
        VisualMatrices.Clear();

        IsTracking = false;

        if (_visibilityElement != null)
        {
            _visibilityElement.Loaded -= ViewportContainerLoadedOrUnloaded;
            _visibilityElement.Unloaded -= ViewportContainerLoadedOrUnloaded;
            _visibilityElement.IsVisibleChanged -= OnViewport3DContainerIsVisibleChanged;
            _visibilityElement = null;
        }

        if (Viewport3D != null)
        {
            Viewport3D.SizeChanged -= OnViewport3DSizeChanged;
            Viewport3D = null;
        }

        _viewport3DRootContainer = null;
        State = ViewportState.Unknown;
        IsViewportVisible = false;
    }
}
