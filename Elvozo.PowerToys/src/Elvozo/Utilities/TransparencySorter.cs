using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using Elvozo.Cameras;
using System.Windows;
// ReSharper disable once CheckNamespace
namespace Elvozo.Utilities
{
    /// <summary>
    /// Class that is used to sort 3D models from the most distant to the closest.
    /// This is needed because transparent 3D models must be rendered last - after all non-transparent objects.
    /// The default sorting is using sortedValue = distance of the 3D model bounding box center to the camera position.
    /// </summary>
    public class TransparencySorter
    {
        //
        // Private fields
        //

        private bool _isSortingOnCameraChangedEnabled;
        private double _lastHeading;
        private double _lastAttitude;
        private BaseCamera.CameraChangedRoutedEventHandler _cameraChangedEventHandler;
        private Point3D? _customCameraPosition;
        private Visual3DCollection? _visual3Ds;
        private ModelVisual3D? _modelVisual3D;
        private Model3DGroup? _rootModelGroup;
        private List<Visual3D>? _transparentVisuals;
        private List<Model3D>? _transparentModels;
        private double _cameraAngleChange;
        private SortingModeTypes _sortingMode;
        private bool _cacheBounds;
        private BaseCamera? _usedCamera;
        private Model3D? _visual3DContent;

        //
        // Public properties
        //

        /// <summary>
        /// Gets or sets the CameraAngleChange value. This property is used to determine how much the camera must be rotated to resort the 3D models by camera distance.
        /// </summary>
        public double CameraAngleChange { get { return _cameraAngleChange; } set { _cameraAngleChange = value; } }

        /// <summary>
        /// Gets or sets the sorting mode.
        /// Default value is SortingModeTypes.Disabled.
        /// </summary>
        public SortingModeTypes SortingMode { get { return _sortingMode; } set { _sortingMode = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether the bounding box will be calculated only once. Calculation of bounding requires iterating through all the triangle positions.
        /// Caching should be enabled only when the 3D model do not change and are not animated (and the Opacity do not change if it was used for color blending).
        /// </summary>
        public bool CacheBounds { get { return _cacheBounds; } set { _cacheBounds = value; } }

        /// <summary>
        /// Gets the BaseTransparentObjectGroup3D object that contains all the 3D objects with binding to transparent 3D models.
        /// </summary>
        public Elvozo.Common.Utilities.BaseTransparentObjectGroup3D? TransparentModels { get; private set; }

        /// <summary>
        /// Occures when the index of the transparent model is changed.
        /// </summary>
        public event TransparentModelIndexChangedEventHandler? TransparentModelIndexChanged;

        /// <summary>
        /// Occurs after the sorting is completed but only if the index of any of the transparent objects has changed.
        /// </summary>
        public event EventHandler? SortingCompleted;


        /// <summary>
        /// Gets or sets the used camera that will be observed and override the specified CustomCameraPosition.
        /// </summary>
        public Elvozo.Cameras.BaseCamera? UsedCamera
        {
            get { return _usedCamera; }
            set
            {
                if (_usedCamera == value)
                    return;

                if (_usedCamera != null && _isSortingOnCameraChangedEnabled)
                    _usedCamera.CameraChanged -= _cameraChangedEventHandler!;

                _usedCamera = value;
                _lastHeading = double.NaN;
                _lastAttitude = double.NaN;

                if (_isSortingOnCameraChangedEnabled)
                {
                    if (_usedCamera != null)
                        _usedCamera.CameraChanged += _cameraChangedEventHandler!;
                    else
                        _isSortingOnCameraChangedEnabled = false; // stop listening if no camera
                }
            }
        }

        /// <summary>
        /// ConsiderNonSolidColoredBrushesAsTransparent property defines if brushes based on ImageBrush, VisualBrush or DrawingBrush objects are considered as transparent.
        /// Default value is true.
        /// If set to true then all 3D objects with DiffuseMaterial with ImageBrush, VisualBrush or DrawingBrush will be considered as transparent and moved to transparent object group.
        /// </summary>
        public bool ConsiderNonSolidColoredBrushesAsTransparent = true; // This property is not in Properties because it is used quite rare

        //
        // constructors
        //

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter"/> class.
        /// </summary>
        private TransparencySorter()
        {
            _lastHeading = double.NaN;
            _lastAttitude = double.NaN;

            CacheBounds = false;
            CameraAngleChange = 5;

            SortingMode = SortingModeTypes.Disabled;

            _cameraChangedEventHandler = UsedCamera_CameraChanged;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter"/> class for sorting the specified modelGroup.
        /// </summary>
        /// <param name="rootModelGroup">The model group that contains transparent 3D objects.</param>
        /// <exception cref="System.ArgumentNullException">modelGroup</exception>
        public TransparencySorter(Model3DGroup rootModelGroup)
            : this()
        {
            if (rootModelGroup == null)
                throw new ArgumentNullException("rootModelGroup");

            _rootModelGroup = rootModelGroup;

            SortingMode = SortingModeTypes.Simple;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting transparent models in the specified modelGroup by camera distance.
        /// </summary>
        /// <param name="rootModelGroup">The model group that contains transparent 3D objects.</param>
        /// <param name="usedCamera">The values from this camera will be used to calculate the distance of 3D models.</param>
        /// <exception cref="System.ArgumentNullException">modelGroup
        /// or
        /// UsedCamera</exception>
        public TransparencySorter(Model3DGroup rootModelGroup, BaseCamera usedCamera)
            : this(rootModelGroup)
        {
            if (usedCamera == null)
                throw new ArgumentNullException("usedCamera");

            UsedCamera = usedCamera;

            SortingMode = SortingModeTypes.ByCameraDistance;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting transparent models in the specified modelGroup by camera distance.
        /// </summary>
        /// <param name="rootModelGroup">The model group that contains transparent 3D objects.</param>
        /// <param name="usedCamera">The values from this camera will be used to calculate the distance of 3D models.</param>
        /// <param name="cameraAngleChange">Angle that defines how much the UsedCamera must be rotated to start resorting.</param>
        /// <exception cref="System.ArgumentNullException">modelGroup
        /// or
        /// UsedCamera</exception>
        public TransparencySorter(Model3DGroup rootModelGroup, BaseCamera usedCamera, double cameraAngleChange)
            : this(rootModelGroup, usedCamera)
        {
            if (cameraAngleChange < 0)
                throw new ArgumentOutOfRangeException("cameraAngleChange", "The 'CameraAngleChange' value cannot be negative.");

            CameraAngleChange = cameraAngleChange;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting the specified modelUIElement3D.
        /// </summary>
        /// <param name="rootModelVisual3D">The model visual3D that contains transparent 3D objects.</param>
        /// <exception cref="System.ArgumentNullException">modelUIElement3D</exception>
        public TransparencySorter(ModelVisual3D rootModelVisual3D)
            : this()
        {
            if (rootModelVisual3D == null)
                throw new ArgumentNullException("rootModelVisual3D");

            _modelVisual3D = rootModelVisual3D;

            SortingMode = SortingModeTypes.Simple;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting the specified modelUIElement3D.
        /// </summary>
        /// <param name="rootVisual3DCollection">The visual3DCollection that contains transparent 3D objects. This can be Children of Viewport3D.</param>
        /// <exception cref="System.ArgumentNullException">modelUIElement3D</exception>
        public TransparencySorter(Visual3DCollection rootVisual3DCollection)
            : this()
        {
            if (rootVisual3DCollection == null)
                throw new ArgumentNullException("rootVisual3DCollection");

            _visual3Ds = rootVisual3DCollection;

            SortingMode = SortingModeTypes.Simple;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting the specified modelUIElement3D.
        /// </summary>
        /// <param name="containerUIElement3D">The modelUIElement3D that contains transparent 3D objects.</param>
        /// <exception cref="System.ArgumentNullException">modelUIElement3D</exception>
        public TransparencySorter(ContainerUIElement3D containerUIElement3D)
            : this()
        {
            if (containerUIElement3D == null)
                throw new ArgumentNullException("containerUIElement3D");

            _visual3Ds = containerUIElement3D.Children;

            SortingMode = SortingModeTypes.Simple;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting the Viewport3D.
        /// </summary>
        /// <param name="rootViewport3D">The viewport 3D.</param>
        /// <exception cref="System.ArgumentNullException">modelUIElement3D</exception>
        public TransparencySorter(Viewport3D rootViewport3D)
            : this(rootViewport3D.Children)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting transparent models in the specified viewport3D by camera distance.
        /// </summary>
        /// <param name="rootViewport3D">The viewport3D that contains transparent 3D objects.</param>
        /// <param name="usedCamera">The values from this camera will be used to calculate the distance of 3D models.</param>
        /// <exception cref="System.ArgumentNullException">
        /// rootViewport3D
        /// or
        /// rootVisual3DCollection
        /// or
        /// UsedCamera</exception>
        public TransparencySorter(Viewport3D rootViewport3D, BaseCamera usedCamera)
            : this(rootViewport3D.Children)
        {
            if (usedCamera == null)
                throw new ArgumentNullException("usedCamera");

            UsedCamera = usedCamera;

            SortingMode = SortingModeTypes.ByCameraDistance;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransparencySorter" /> class for sorting transparent models in the specified viewport3D by camera distance.
        /// </summary>
        /// <param name="rootViewport3D">The viewport3D that contains transparent 3D objects.</param>
        /// <param name="usedCamera">The values from this camera will be used to calculate the distance of 3D models.</param>
        /// <param name="cameraAngleChange">Angle that defines how much the UsedCamera must be rotated to start resorting.</param>
        /// <exception cref="System.ArgumentNullException">
        /// rootViewport3D.
        /// or
        /// rootVisual3DCollection.
        /// or
        /// UsedCamera.</exception>
        public TransparencySorter(Viewport3D rootViewport3D, BaseCamera usedCamera, double cameraAngleChange)
            : this(rootViewport3D, usedCamera)
        {
            if (cameraAngleChange < 0)
                throw new ArgumentOutOfRangeException("cameraAngleChange", "The 'CameraAngleChange' value cannot be negative.");

            CameraAngleChange = cameraAngleChange;
        }


        //
        // Static methods
        //

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(modelGroup);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="modelGroup">The model group that contains transparent objects.</param>
        /// <returns></returns>
        public static bool SimpleSort(Model3DGroup modelGroup)
        {
            var transparencySorter = new TransparencySorter(modelGroup);
            return transparencySorter.Sort();
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(modelVisual3D);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="modelVisual3D">The model visual3D that contains 3D objects.</param>
        /// <returns></returns>
        public static bool SimpleSort(ModelVisual3D modelVisual3D)
        {
            var transparencySorter = new TransparencySorter(modelVisual3D);
            return transparencySorter.Sort();
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(visual3DCollection);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="visual3DCollection">The visual3DCollection that contains 3D objects.</param>
        /// <returns></returns>
        public static bool SimpleSort(Visual3DCollection visual3DCollection)
        {
            var transparencySorter = new TransparencySorter(visual3DCollection);
            return transparencySorter.Sort();
        }


        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(containerUIElement3D.Children);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="containerUIElement3D">The containerUIElement3D that contains 3D objects.</param>
        /// <returns></returns>
        public static bool SimpleSort(ContainerUIElement3D containerUIElement3D)
        {
            var transparencySorter = new TransparencySorter(containerUIElement3D.Children);
            return transparencySorter.Sort();
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(viewport3D);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="viewport3D">The viewport3D that contains 3D objects.</param>
        /// <returns></returns>
        public static bool SimpleSort(Viewport3D viewport3D)
        {
            var transparencySorter = new TransparencySorter(viewport3D);
            return transparencySorter.Sort();
        }



        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(modelGroup, camera);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="modelGroup">The model group that contains transparent objects.</param>
        /// <param name="camera">The camera used to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(Model3DGroup modelGroup, BaseCamera camera)
        {
            var transparencySorter = new TransparencySorter(modelGroup, camera);
            return transparencySorter.Sort();
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(modelVisual3D) { UsedCamera = camera, SortingMode = TransparencySorter.SortingMode.ByCameraDistance };
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="modelVisual3D">The model visual3D that contains transparent objects.</param>
        /// <param name="camera">Used to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(ModelVisual3D modelVisual3D, BaseCamera camera)
        {
            var transparencySorter = new TransparencySorter(modelVisual3D) { UsedCamera = camera, SortingMode = SortingModeTypes.ByCameraDistance };
            return transparencySorter.Sort();
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(visual3DCollection) { UsedCamera = camera, SortingMode = TransparencySorter.SortingMode.ByCameraDistance };
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="visual3DCollection">The visual3DCollection that contains transparent objects.</param>
        /// <param name="camera">The camera used to determine te camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(Visual3DCollection visual3DCollection, BaseCamera camera)
        {
            var transparencySorter = new TransparencySorter(visual3DCollection) { UsedCamera = camera, SortingMode = SortingModeTypes.ByCameraDistance };
            return transparencySorter.Sort();
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(viewport3D, camera);
        /// var isRearangeNeeded = transparencySorter.Sort();
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="viewport3D">The viewport3D that contains transparent objects.</param>
        /// <param name="camera">The camera used to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(Viewport3D viewport3D, BaseCamera camera)
        {
            var transparencySorter = new TransparencySorter(viewport3D, camera);
            return transparencySorter.Sort();
        }




        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(modelGroup) { CustomCameraPosition = cameraPosition };
        /// var isRearangeNeeded = transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="modelGroup">The model group that contains transparent objects.</param>
        /// <param name="cameraPosition">The camera position used to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(Model3DGroup modelGroup, Point3D cameraPosition)
        {
            var transparencySorter = new TransparencySorter(modelGroup) { _customCameraPosition = cameraPosition };
            return transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(modelVisual3D) { CustomCameraPosition = cameraPosition, SortingMode = TransparencySorter.SortingMode.ByCameraDistance };
        /// var isRearangeNeeded = transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="modelVisual3D">The model visual3D that contains transparent objects.</param>
        /// <param name="cameraPosition">The using to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(ModelVisual3D modelVisual3D, Point3D cameraPosition)
        {
            var transparencySorter = new TransparencySorter(modelVisual3D) { _customCameraPosition = cameraPosition, SortingMode = SortingModeTypes.ByCameraDistance };
            return transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(visual3DCollection) { CustomCameraPosition = cameraPosition };
        /// var isRearangeNeeded = transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="visual3DCollection">The visual3DCollection that contains transparent objects.</param>
        /// <param name="cameraPosition">The using to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(Visual3DCollection visual3DCollection, Point3D cameraPosition)
        {
            var transparencySorter = new TransparencySorter(visual3DCollection) { _customCameraPosition = cameraPosition };
            return transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        }


        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(containerUIElement.Children) { CustomCameraPosition = cameraPosition };
        /// var isRearangeNeeded = transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="containerUIElement3D">The containerUIElement3D that contains transparent objects.</param>
        /// <param name="cameraPosition">The using to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(ContainerUIElement3D containerUIElement3D, Point3D cameraPosition)
        {
            var transparencySorter = new TransparencySorter(containerUIElement3D.Children) { _customCameraPosition = cameraPosition };
            return transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        }

        /// <summary>
        /// Static method that is a shortcut for the following code:
        /// <code lang="cs">
        /// var transparencySorter = new TransparencySorter(viewport3D) { CustomCameraPosition = cameraPosition };
        /// var isRearangeNeeded = transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        /// return isRearangeNeeded;
        /// </code>
        /// </summary>
        /// <param name="viewport3D">The viewport3D that contains transparent objects.</param>
        /// <param name="cameraPosition">The using to determine the camera distance.</param>
        /// <returns></returns>
        public static bool SortByCameraDistance(Viewport3D viewport3D, Point3D cameraPosition)
        {
            var transparencySorter = new TransparencySorter(viewport3D) { _customCameraPosition = cameraPosition };
            return transparencySorter.Sort(SortingModeTypes.ByCameraDistance, false);
        }


        //
        // Public methods
        //
        #region Public methods

        /// <summary>
        /// Performs the sorting of all transparent 3D models (using the current SortingMode value).
        /// Returns True if the index of any transparent object was changed.
        /// </summary>
        /// <returns></returns>
        public bool Sort()
        {
            return Sort(SortingMode);
        }

        /// <summary>
        /// Performs the sorting of all transparent 3D models using the specified sortingType.
        /// Returns True if the index of any transparent object was changed.
        /// </summary>
        /// <param name="sortingType">Specifies the sorting mode to use.</param>
        /// <returns></returns>
        public bool Sort(SortingModeTypes sortingType)
        {
            return Sort(sortingType, true);
        }

        private bool Sort(SortingModeTypes sortingType, bool resetCustomCameraPosition)
        {
            GatherTransparentBindingIfNeeded();
            if (TransparentModels == null || TransparentModels.TransparentChildrenCount == 0 || sortingType == SortingModeTypes.Disabled)
                return false;

            if (resetCustomCameraPosition)
                _customCameraPosition = null;

            if (UsedCamera != null && UsedCamera.IsLoaded == false)
                UsedCamera.Refresh();

            CalculateSortedValues(TransparentModels, sortingType);
            SortTransparentObjectGroup(TransparentModels);

            bool isRearangeNeeded = ReorderTransparentModels(TransparentModels);

            if (UsedCamera != null)
            {
                var sphericalCamera = UsedCamera as SphericalCamera;
                if (sphericalCamera != null)
                {
                    _lastHeading = sphericalCamera.Heading;
                    _lastAttitude = sphericalCamera.Attitude;
                }
                else
                {
                    var freeCamera = UsedCamera as FreeCamera;
                    if (freeCamera != null)
                    {
                        Vector3D cameraDirection = freeCamera.CameraPosition - freeCamera.TargetPosition;
                        cameraDirection.Normalize();

                        double heading, attitude, bank;
                        CameraUtils.CalculateCameraAngles(cameraDirection, freeCamera.UpDirection, out heading, out attitude, out bank);

                        _lastHeading = heading;
                        _lastAttitude = attitude;
                    }
                }
            }

            if (isRearangeNeeded && SortingCompleted != null)
                SortingCompleted(this, null);

            return isRearangeNeeded;
        }

        /// <summary>
        /// Start listening on the UsedCamera camera changes.
        /// When they occur, the index of all transparent 3D models is recalculated. If the index changes, then the models will be rerendered.
        /// </summary>
        public void StartSortingOnCameraChanged()
        {
            if (UsedCamera == null || _isSortingOnCameraChangedEnabled)
                return;

            UsedCamera.CameraChanged += _cameraChangedEventHandler!;
            _isSortingOnCameraChangedEnabled = true;
        }

        /// <summary>
        /// Stop listening on the UsedCamera camera changes.
        /// </summary>
        public void StopSortingOnCameraChanged()
        {
            if (UsedCamera == null || !_isSortingOnCameraChangedEnabled)
                return;

            UsedCamera.CameraChanged -= _cameraChangedEventHandler!;
            _isSortingOnCameraChangedEnabled = false;
        }


        /// <summary>
        /// Clears the collected transparent models and their binding and then collects the new transparent models.
        /// This can be used when new transparent models are added or when the opacity of non-transparent model has changed.
        /// </summary>
        /// <param name="newRootModelGroup">The model group that contains transparent 3D objects.</param>
        public void RecollectTransparentModels(Model3DGroup newRootModelGroup)
        {
            _rootModelGroup = newRootModelGroup;

            _visual3Ds = null;
            _modelVisual3D = null;

            RecollectTransparentModelsInternal(true);
        }

        /// <summary>
        /// Clears the collected transparent models and their binding and then collects the new transparent models.
        /// This can be used when new transparent models are added or when the opacity of non-transparent model has changed.
        /// </summary>
        /// <param name="newRootModelVisual3D">The model visual3D that contains transparent 3D objects.</param>
        public void RecollectTransparentModels(ModelVisual3D newRootModelVisual3D)
        {
            _rootModelGroup = null;

            _visual3Ds = null;
            _modelVisual3D = newRootModelVisual3D;

            RecollectTransparentModelsInternal(true);
        }

        /// <summary>
        /// Clears the collected transparent models and their binding and then collects the new transparent models.
        /// This can be used when new transparent models are added or when the opacity of non-transparent model has changed.
        /// </summary>
        /// <param name="newRootVisual3DCollection">The visual3DCollection that contains transparent 3D objects.</param>
        public void RecollectTransparentModels(Visual3DCollection newRootVisual3DCollection)
        {
            _rootModelGroup = null;

            _visual3Ds = newRootVisual3DCollection;
            _modelVisual3D = null;

            RecollectTransparentModelsInternal(true);
        }

        /// <summary>
        /// Clears the collected transparent models and their binding and then collects the new transparent models.
        /// This can be used when new transparent models are added or when the opacity of non-transparent model has changed.
        /// </summary>
        /// <param name="newRootViewport3D">The viewport3D that contains transparent 3D objects.</param>
        public void RecollectTransparentModels(Viewport3D newRootViewport3D)
        {
            _rootModelGroup = null;

            _visual3Ds = newRootViewport3D.Children;
            _modelVisual3D = null;

            RecollectTransparentModelsInternal(true);
        }


        /// <summary>
        /// Clears the collected transparent models and their binding and then collects the new transparent models.
        /// This can be used when new transparent models are added or when the opacity of non-transparent model has changed.
        /// </summary>
        public void RecollectTransparentModels()
        {
            RecollectTransparentModelsInternal(true);
        }

        //
        // Explicit Trasparency methods
        //
        /// <summary>
        /// This method marks the specified models as transparent 3D models. This is an alternative to the objects where opacity is smaller then 1
        /// or an alternative to the VisualBrush being used.
        /// </summary>
        /// <param name="models">3D models to be added to the list of explicit transparent 3D models</param>
        public void AddTransparentModels(params Model3D[] models)
        {
            if (models == null)
                return;

            if (_transparentModels == null)
                _transparentModels = new List<Model3D>(models.Length);

            foreach (var model in models)
            {
                if (!_transparentModels.Contains(model))
                    _transparentModels.Add(model);
            }
        }

        /// <summary>
        /// This method marks the specified visual3Ds as transparent 3D models. This is an alternative to the objects where opacity is smaller then 1
        /// or an alternative to the VisualBrush being used.
        /// </summary>
        /// <param name="visuals">3D visuals to be added to the list of explicit transparent 3D models</param>
        public void AddTransparentModels(params Visual3D[] visuals)
        {
            if (visuals == null)
                return;

            if (_transparentVisuals == null)
                _transparentVisuals = new List<Visual3D>(visuals.Length);

            foreach (var visual in visuals)
            {
                if (!_transparentVisuals.Contains(visual))
                    _transparentVisuals.Add(visual);
            }
        }

        /// <summary>
        /// Removes all specified 3D models and visuals from the list of explicit transparent 3D models.
        /// </summary>
        public void ClearTransparentModels()
        {
            _transparentModels = null;
            _transparentVisuals = null;
        }




        #endregion



        #region Private & Protected methods



        /// <summary>
        /// Clears the collected transparent models and their binding and then collects the new transparent models.
        /// </summary>
        /// <param name="sort">if set to <c>true</c> [sort].</param>
        private void RecollectTransparentModelsInternal(bool sort)
        {
            if (_rootModelGroup != null)
                TransparentModels = GatherTransparentObjects(_rootModelGroup);
            else if (_modelVisual3D != null)
                TransparentModels = GatherTransparentObjects(_modelVisual3D);
            else if (_visual3Ds != null)
                TransparentModels = GatherTransparentObjects(_visual3Ds);
            else
                throw new InvalidOperationException("No models or visuals where specified for sorting");

            if (sort && SortingMode == SortingModeTypes.ByCameraDistance && _isSortingOnCameraChangedEnabled)
                Sort();
        }

        /// <summary>
        /// Calculates all sortedValues
        /// </summary>
        /// <param name="transparentObjectsGroup">The transparent objects group.</param>
        /// <param name="sortingType">Type of the sorting.</param>
        private void CalculateSortedValues(Elvozo.Common.Utilities.BaseTransparentObjectGroup3D transparentObjectsGroup, SortingModeTypes sortingType)
        {
            foreach (var transparentModel in transparentObjectsGroup.Children)
            {
                transparentModel.SortedValue = CalculateSortedValue(transparentModel, sortingType);

                if (transparentModel is Elvozo.Common.Utilities.BaseTransparentObjectGroup3D)
                    CalculateSortedValues((Elvozo.Common.Utilities.BaseTransparentObjectGroup3D)transparentModel, sortingType);

                if (transparentModel is Elvozo.Common.Utilities.TransparentModelVisual3D && ((Elvozo.Common.Utilities.TransparentModelVisual3D)transparentModel).TransparentModelGroup3D != null)
                    CalculateSortedValues(((Elvozo.Common.Utilities.TransparentModelVisual3D)transparentModel).TransparentModelGroup3D!, sortingType);

            }
        }

        /// <summary>
        /// Calculates the sortedValue for the specified transparentModel using the specified sortingType.
        /// <para>Overwrite this method to specify a custom sorting.</para>
        /// </summary>
        /// <param name="transparentModel3D">The transparent model3D.</param>
        /// <param name="sortingType">Type of the sorting.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">No camera is specified to sort 3D Models by camera distance.</exception>
        protected virtual double CalculateSortedValue(Elvozo.Common.Utilities.BaseTransparentObject3D transparentModel3D, SortingModeTypes sortingType)
        {
            double sortedValue;

            if (sortingType == SortingModeTypes.Simple)
                sortedValue = CalculateSimpleSortedValue(transparentModel3D);
            else if (sortingType == SortingModeTypes.ByCameraDistance)
            {
                if (!_customCameraPosition.HasValue)
                {
                    if (UsedCamera == null)
                        throw new InvalidOperationException("No camera is specified to sort 3D Models by camera distance.");

                    _customCameraPosition = UsedCamera.GetCameraPosition();
                }

                sortedValue = CalculateDistanceSortedValue(transparentModel3D, _customCameraPosition!.Value);
            }
            else
                sortedValue = 0;

            return sortedValue;
        }

        /// <summary>
        /// Collects the transparent models if they were not collected yet.
        /// </summary>
        private void GatherTransparentBindingIfNeeded()
        {
            if (TransparentModels == null)
                RecollectTransparentModelsInternal(false);
        }

        /// <summary>
        /// Called when UsedCamera.CameraChanged event is raised.
        /// It re-sorts all transparent 3D objects by using the current SortingType.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Elvozo.Common.Cameras.CameraChangedRoutedEventArgs"/> instance containing the event data.</param>
        private void UsedCamera_CameraChanged(object sender, Elvozo.Common.Cameras.CameraChangedRoutedEventArgs e)
        {
            // When SortingMode is Disabled, do nothing
            if (SortingMode == SortingModeTypes.Disabled)
                return;

            bool isAnglesChanged;
            bool isRearangeNeeded;

            if (TransparentModels == null)
            {
                RecollectTransparentModelsInternal(false);
                isRearangeNeeded = true;
            }
            else
            {
                var sphericalCamera = e.ChangedCamera as SphericalCamera;
                if (sphericalCamera != null)
                {
                    isAnglesChanged = IsRearangeNeeded(sphericalCamera);
                    isRearangeNeeded = isAnglesChanged;
                }
                else
                {
                    var freeCamera = e.ChangedCamera as FreeCamera;
                    if (freeCamera != null)
                    {
                        isAnglesChanged = IsRearangeNeeded(freeCamera);
                        isRearangeNeeded = isAnglesChanged;
                    }
                    else
                        isRearangeNeeded = false;
                }
            }

            if (isRearangeNeeded)
                Sort();
        }

        /// <summary>
        /// Determines whether the re-sorting is needed for specified sphericalCamera.
        /// </summary>
        /// <param name="sphericalCamera">The spherical camera.</param>
        protected virtual bool IsRearangeNeeded(SphericalCamera sphericalCamera)
        {
            if (double.IsNaN(_lastHeading) || double.IsNaN(_lastAttitude))
                return true;

            return Math.Abs(sphericalCamera.Heading - _lastHeading) + Math.Abs(sphericalCamera.Attitude - _lastAttitude) >= CameraAngleChange;
        }

        /// <summary>
        /// Determines whether the re-sorting is needed for specified freeCamera.
        /// </summary>
        /// <param name="freeCamera">The free camera.</param>
        protected virtual bool IsRearangeNeeded(FreeCamera freeCamera)
        {
            if (double.IsNaN(_lastHeading) || double.IsNaN(_lastAttitude))
                return true;

            Vector3D cameraDirection = freeCamera.CameraPosition - freeCamera.TargetPosition;
            cameraDirection.Normalize();

            double heading, attitude, bank;
            CameraUtils.CalculateCameraAngles(cameraDirection, freeCamera.UpDirection, out heading, out attitude, out bank);

            return Math.Abs(heading - _lastHeading) + Math.Abs(attitude - _lastAttitude) >= CameraAngleChange;
        }


        /// <summary>
        /// GatherTransparentObjects method goes through all elements in rootModelGroup and puts all transparent models int TransparentModelsGroup.
        /// <para>This method is called when the rootModelGroup is specified in the constructor or when calling the RecollectTransparentModels method.</para>
        /// </summary>
        private Elvozo.Common.Utilities.BaseTransparentObjectGroup3D GatherTransparentObjects(Visual3DCollection visual3DCollection)
        {
            Elvozo.Common.Utilities.BaseTransparentObjectGroup3D allTransparentModels = null;

            for (int i = 0; i < visual3DCollection.Count; i++)
            {
                var currentModelVisual3D = visual3DCollection[i] as ModelVisual3D;

                if (_transparentVisuals != null && _transparentVisuals.Contains(currentModelVisual3D))
                {
                    if (allTransparentModels == null)
                        allTransparentModels = new Common.Utilities.TransparentVisual3DCollection(visual3DCollection)
                        {
                            CacheBounds = this.CacheBounds
                        };

                    var newTransparentModel = new Common.Utilities.TransparentModelVisual3D(currentModelVisual3D!, i);
                    newTransparentModel.CacheBounds = this.CacheBounds;
                    newTransparentModel.SetAsTransparent();

                    allTransparentModels.Children.Add(newTransparentModel);
                }
                else if (currentModelVisual3D != null)
                {
                    Elvozo.Common.Utilities.BaseTransparentObjectGroup3D transparentModelGroup = GatherTransparentObjects(currentModelVisual3D);

                    if (transparentModelGroup != null)
                    {
                        if (allTransparentModels == null)
                            allTransparentModels = new Common.Utilities.TransparentVisual3DCollection(visual3DCollection)
                            {
                                CacheBounds = this.CacheBounds
                            };

                        allTransparentModels.Children.Add(transparentModelGroup);
                        transparentModelGroup.CurrentIndex = i;
                    }
                }
            }

            return allTransparentModels;
        }


        /// <summary>
        /// GatherTransparentObjects method goes through all elements in rootModelGroup and puts all transparent models int TransparentModelsGroup.
        /// <para>This method is called when the rootModelGroup is specified in the constructor or when calling the RecollectTransparentModels method.</para>
        /// </summary>
        private Elvozo.Common.Utilities.BaseTransparentObjectGroup3D GatherTransparentObjects(ModelVisual3D modelVisual3D)
        {
            if (modelVisual3D == null)
                return null;

            Elvozo.Common.Utilities.BaseTransparentObjectGroup3D allTransparentModels = null;

            _visual3DContent = modelVisual3D.Content;


            if (_visual3DContent != null)
            {
                if (_visual3DContent is GeometryModel3D)
                {
                    if (TransparencyHelper.GetOpacity(_visual3DContent) < 1)
                    {
                        allTransparentModels = new Common.Utilities.TransparentModelVisual3D(modelVisual3D);
                        allTransparentModels.CacheBounds = this.CacheBounds;
                    }
                    else if (_transparentModels != null && _transparentModels.Contains(_visual3DContent))
                    {
                        allTransparentModels = new Common.Utilities.TransparentModelVisual3D(modelVisual3D);
                        allTransparentModels.CacheBounds = this.CacheBounds;
                        allTransparentModels.SetAsTransparent();
                    }
                    else if (ConsiderNonSolidColoredBrushesAsTransparent)
                    {
                        var diffuseMaterial = ((GeometryModel3D)_visual3DContent).Material as DiffuseMaterial;
                        if (diffuseMaterial != null && (diffuseMaterial.Brush is ImageBrush || diffuseMaterial.Brush is VisualBrush || diffuseMaterial.Brush is DrawingBrush))
                        {
                            allTransparentModels = new Common.Utilities.TransparentModelVisual3D(modelVisual3D);
                            allTransparentModels.CacheBounds = this.CacheBounds;
                            allTransparentModels.SetAsTransparent();
                        }
                    }
                }
                else if (_visual3DContent is Model3DGroup)
                {
                    var transparentModelsGroup = GatherTransparentObjects((Model3DGroup)_visual3DContent);

                    if (transparentModelsGroup != null)
                    {
                        allTransparentModels = new Common.Utilities.TransparentModelVisual3D(modelVisual3D);
                        allTransparentModels.CacheBounds = this.CacheBounds;

                        ((Common.Utilities.TransparentModelVisual3D)allTransparentModels).TransparentModelGroup3D = transparentModelsGroup;
                    }
                }
            }

            // Get transparent child models
            bool useTransparentEnableDisable = false;
            if (modelVisual3D.Children != null && modelVisual3D.Children.Count > 0)
            {
                Visual3DCollection visual3DCollection = modelVisual3D.Children;
                int count = visual3DCollection.Count;

                for (int i = 0; i < count; i++)
                {
                    Visual3D visual3D = visual3DCollection[i];

                    Elvozo.Common.Utilities.BaseTransparentObject3D newTransparentObject = null;

                    if (visual3D is ModelVisual3D)
                    {
                        var modelVisual = ((ModelVisual3D)visual3D);

                        Elvozo.Common.Utilities.BaseTransparentObjectGroup3D transparentModelGroup = GatherTransparentObjects(modelVisual);

                        if (transparentModelGroup != null)
                        {
                            transparentModelGroup.CurrentIndex = i;
                            newTransparentObject = transparentModelGroup;
                        }
                        else if (_transparentVisuals != null && _transparentVisuals.Contains(visual3D))
                        {
                            newTransparentObject = new Common.Utilities.TransparentModelVisual3D(modelVisual, i);
                            newTransparentObject.CacheBounds = this.CacheBounds;
                            ((Common.Utilities.TransparentModelVisual3D)newTransparentObject).SetAsTransparent();

                            useTransparentEnableDisable = true;
                        }
                    }
                    else if (visual3D is ModelUIElement3D)
                    {
                        if (TransparencyHelper.GetOpacity(visual3D) < 1)
                        {
                            newTransparentObject = new Common.Utilities.TransparentModelUIElement3D((ModelUIElement3D)visual3D, i);
                            newTransparentObject.CacheBounds = this.CacheBounds;
                        }
                        else if (_transparentVisuals != null && _transparentVisuals.Contains(visual3D))
                        {
                            newTransparentObject = new Common.Utilities.TransparentModelUIElement3D((ModelUIElement3D)visual3D, i);
                            newTransparentObject.CacheBounds = this.CacheBounds;

                            useTransparentEnableDisable = true;
                        }
                    }

                    if (newTransparentObject != null)
                    {
                        if (allTransparentModels == null)
                        {
                            allTransparentModels = new Common.Utilities.TransparentModelVisual3D(modelVisual3D);
                            allTransparentModels.CacheBounds = this.CacheBounds;
                        }

                        allTransparentModels.Children.Add(newTransparentObject);
                    }
                }
            }

            if (allTransparentModels != null && useTransparentEnableDisable)
                allTransparentModels.SetAsTransparent();

            return allTransparentModels;
        }


        /// <summary>
        /// GatherTransparentObjects method goes through all elements in rootModelGroup and puts all transparent models int TransparentModelsGroup.
        /// <para>This method is called when the rootModelGroup is specified in the constructor or when calling the RecollectTransparentModels method.</para>
        /// </summary>
        /// <param name="modelGroup">The model group.</param>
        private Elvozo.Common.Utilities.BaseTransparentObjectGroup3D GatherTransparentObjects(Model3DGroup modelGroup)
        {
            if (modelGroup == null)
                return null;

            Elvozo.Common.Utilities.BaseTransparentObjectGroup3D allTransparentModels = null;

            Model3DCollection childModels = modelGroup.Children;
            int childModelsCount = childModels.Count;

            Elvozo.Common.Utilities.BaseTransparentObject3D newTransparentObject;

            bool useTransparentEnableDisable = false;

            if (_transparentModels != null && _transparentModels.Contains(modelGroup))
            {
                allTransparentModels = new Common.Utilities.TransparentModelGroup3D(modelGroup);
                allTransparentModels.CacheBounds = this.CacheBounds;

                useTransparentEnableDisable = true;
            }

            for (int i = 0; i < childModelsCount; i++)
            {
                Model3D child3DModel = childModels[i];

                newTransparentObject = null;

                var childGeomModel = child3DModel as GeometryModel3D;
                if (childGeomModel != null)
                {
                    Material mat = childGeomModel.Material;

                    if (TransparencyHelper.GetOpacity(mat) < 1)
                    {
                        newTransparentObject = new Common.Utilities.TransparentModel3D(child3DModel, i);
                        newTransparentObject.CacheBounds = this.CacheBounds;
                        newTransparentObject.IndexAdjustment = 10000;
                    }
                    else if (_transparentModels != null && _transparentModels.Contains(child3DModel))
                    {
                        newTransparentObject = new Common.Utilities.TransparentModel3D(child3DModel, i);
                        newTransparentObject.CacheBounds = this.CacheBounds;
                        newTransparentObject.IndexAdjustment = 20000;

                        useTransparentEnableDisable = true;
                    }
                    else if (ConsiderNonSolidColoredBrushesAsTransparent)
                    {
                        var diffuseMaterial = mat as DiffuseMaterial;
                        if (diffuseMaterial != null && (diffuseMaterial.Brush is ImageBrush || diffuseMaterial.Brush is VisualBrush || diffuseMaterial.Brush is DrawingBrush))
                        {
                            newTransparentObject = new Common.Utilities.TransparentModel3D(child3DModel, i);
                            newTransparentObject.CacheBounds = this.CacheBounds;
                            newTransparentObject.IndexAdjustment = 0; // no adjustment for non solid colored brush materials

                            useTransparentEnableDisable = true;
                        }
                    }
                }
                else if (child3DModel is Model3DGroup)
                {
                    var childModelsGroup = ((Model3DGroup)child3DModel);

                    Elvozo.Common.Utilities.BaseTransparentObjectGroup3D transparentModelsGroup = GatherTransparentObjects(childModelsGroup);

                    if (transparentModelsGroup != null)
                    {
                        transparentModelsGroup.CurrentIndex = i;
                        newTransparentObject = transparentModelsGroup;
                    }
                }

                if (newTransparentObject == null)
                    continue;

                // when this section is reached, then we found a sub model that is transparent model
                if (allTransparentModels == null)
                {
                    allTransparentModels = new Common.Utilities.TransparentModelGroup3D(modelGroup);
                    allTransparentModels.CacheBounds = this.CacheBounds;
                }

                allTransparentModels.Children.Add(newTransparentObject);
            }

            if (allTransparentModels != null)
            {
                if (useTransparentEnableDisable)
                    allTransparentModels.SetAsTransparent();

                if (allTransparentModels.Children.Count > 0 && allTransparentModels.Children[0].CurrentIndex < allTransparentModels.NonTransparentChildrenCount)
                    allTransparentModels.IsFullRearrangeNeeded = true;
            }

            return allTransparentModels;
        }


        private double CalculateSimpleSortedValue(Elvozo.Common.Utilities.BaseTransparentObject3D transparentModel3D)
        {
            return Convert.ToDouble(int.MaxValue - transparentModel3D.CurrentIndex - transparentModel3D.IndexAdjustment);
        }

        private double CalculateDistanceSortedValue(Elvozo.Common.Utilities.BaseTransparentObject3D transparentModel3D, Point3D cameraPosition)
        {
            if (transparentModel3D == null)
                return -1;

            Rect3D bounds = transparentModel3D.GetBounds();

            double squareDistance;
            if (bounds.IsEmpty || !NumberValidator.IsValid(bounds.Size))
            {
                squareDistance = -1;
            }
            else
            {
                var boundsCenter = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);

                // Pythagoras in 3D:
                var directionToCenter = cameraPosition - boundsCenter;

                // The following is a simplified form of distance calculation. In this case, the actual distance is not important, just the relation between the bounds centers is needed.
                squareDistance = directionToCenter.LengthSquared;
            }

            return squareDistance;
        }



        private void SortTransparentObjectGroup(Elvozo.Common.Utilities.BaseTransparentObjectGroup3D objectGroup3D)
        {
            if (objectGroup3D == null)
                return;

            objectGroup3D.Children.Sort(objectDistanceComparison);

            // After re-sorting all child objects, we need to correct the index values
            // to correctly mark which child is in front of other child
            int nonTransparentChildrenCount = objectGroup3D.NonTransparentChildrenCount;

            Elvozo.Common.Utilities.BaseTransparentObject3D currentChildObject;
            for (int i = 0; i < objectGroup3D.Children.Count; i++)
            {
                currentChildObject = objectGroup3D.Children[i];

                currentChildObject.NewIndex = i + nonTransparentChildrenCount;

                var currentChildTransparentModelGroup = currentChildObject as Elvozo.Common.Utilities.BaseTransparentObjectGroup3D;
                if (currentChildTransparentModelGroup != null)
                {
                    SortTransparentObjectGroup(currentChildTransparentModelGroup);

                    if (currentChildObject is Elvozo.Common.Utilities.TransparentModelVisual3D && ((Elvozo.Common.Utilities.TransparentModelVisual3D)currentChildObject).TransparentModelGroup3D != null)
                        SortTransparentObjectGroup(((Elvozo.Common.Utilities.TransparentModelVisual3D)currentChildObject).TransparentModelGroup3D!);
                }
            }
        }


        /// <summary>
        /// ReorderTransparentModels method moves the transparent 3D objects in the model visual tree if their indexes has changed.
        /// Returns True if the index of any transparent object was changed.
        /// </summary>
        /// <param name="rootTransparentModel">The root transparent model.</param>
        private bool ReorderTransparentModels(Elvozo.Common.Utilities.BaseTransparentObjectGroup3D rootTransparentModel)
        {
            if (rootTransparentModel == null || rootTransparentModel.TransparentChildrenCount == 0)
                return false;

            bool isRearangeNeeded = false;

            if (rootTransparentModel.IsFullRearrangeNeeded)
            {
                int objectsCount = rootTransparentModel.Children.Count;
                if (objectsCount > 0)
                {
                    int currentIndex;
                    var oldIndices = new List<int>(objectsCount);

                    rootTransparentModel.Children.Sort(objectDistanceComparison);

                    // We need to pop-out and then push back all children that are sorted!

                    // 1) Remove sorted children in order to update CurrentIndex
                    foreach (var child in rootTransparentModel.Children)
                    {
                        oldIndices.Add(child.CurrentIndex);

                        rootTransparentModel.RemoveObject(child);
                    }

                    // 2) Add back in sorted order
                    for (int i = 0; i < rootTransparentModel.Children.Count; i++)
                    {
                        var child = rootTransparentModel.Children[i];
                        currentIndex = oldIndices[i];

                        rootTransparentModel.AddObject(child);

                        RaiseTransparentModelIndexChangedEvent(child, currentIndex, child.CurrentIndex);
                    }

                    isRearangeNeeded = true;
                }

                // Reset IsFullRearrtangeNeeded that will be set again if needed
                rootTransparentModel.IsFullRearrangeNeeded = false;


                // Call ReorderTransparentModels for all child groups
                foreach (var childTransparentObject in rootTransparentModel.Children)
                {
                    if (childTransparentObject is Elvozo.Common.Utilities.BaseTransparentObjectGroup3D)
                    {
                        isRearangeNeeded |= ReorderTransparentModels((Elvozo.Common.Utilities.BaseTransparentObjectGroup3D)childTransparentObject);

                        if (childTransparentObject is Elvozo.Common.Utilities.TransparentModelVisual3D && ((Elvozo.Common.Utilities.TransparentModelVisual3D)childTransparentObject).TransparentModelGroup3D != null)
                            isRearangeNeeded |= ReorderTransparentModels(((Elvozo.Common.Utilities.TransparentModelVisual3D)childTransparentObject).TransparentModelGroup3D!);
                    }
                }
            }
            else
            {
                foreach (var childTransparentObject in rootTransparentModel.Children)
                {
                    if (childTransparentObject.CurrentIndex != childTransparentObject.NewIndex)
                    {
                        int oldIndex = childTransparentObject.CurrentIndex;

                        rootTransparentModel.SetObjectToIndex(childTransparentObject, childTransparentObject.NewIndex);
                        isRearangeNeeded = true;

                        RaiseTransparentModelIndexChangedEvent(childTransparentObject, oldIndex, childTransparentObject.CurrentIndex);
                    }

                    if (childTransparentObject is Elvozo.Common.Utilities.BaseTransparentObjectGroup3D)
                    {
                        isRearangeNeeded |= ReorderTransparentModels((Elvozo.Common.Utilities.BaseTransparentObjectGroup3D)childTransparentObject);

                        if (childTransparentObject is Common.Utilities.TransparentModelVisual3D && ((Common.Utilities.TransparentModelVisual3D)childTransparentObject).TransparentModelGroup3D != null)
                            isRearangeNeeded |= ReorderTransparentModels(((Common.Utilities.TransparentModelVisual3D)childTransparentObject).TransparentModelGroup3D!);
                    }
                }
            }

            return isRearangeNeeded;
        }

        private void RaiseTransparentModelIndexChangedEvent(Elvozo.Common.Utilities.BaseTransparentObject3D transparentModel3D, int oldIndex, int newIndex)
        {
            if (TransparentModelIndexChanged != null)
            {
                object originalModel = null;

                var transparentModel = transparentModel3D as Elvozo.Common.Utilities.TransparentModel3D;
                if (transparentModel != null)
                    originalModel = transparentModel.Model;
                else
                {
                    var transparentModelGroup = transparentModel3D as Elvozo.Common.Utilities.TransparentModelGroup3D;
                    if (transparentModelGroup != null)
                        originalModel = transparentModelGroup.ModelGroup;
                    else
                    {
                        var transparentModelVisual = transparentModel3D as Elvozo.Common.Utilities.TransparentModelVisual3D;
                        if (transparentModelVisual != null)
                            originalModel = transparentModelVisual.ModelVisual3D;
                    }
                }


                TransparentModelIndexChanged(this, new TransparentModelIndexChangedEventArgs(originalModel, oldIndex, newIndex));
            }
        }


        // Sorting for object groups
        private static int objectDistanceComparison(Elvozo.Common.Utilities.BaseTransparentObject3D a, Elvozo.Common.Utilities.BaseTransparentObject3D b)
        {
            if (a.SortedValue > b.SortedValue)
                return -1;
            else if (a.SortedValue < b.SortedValue)
                return 1;

            return 0;
        }
        #endregion

        public enum SortingModeTypes
        {
            /// <summary>
            /// Resorting of transparent 3D objects is disabled
            /// </summary>
            Disabled = 0,
            /// <summary>
            /// Transparent 3D objects are sorted only by their order of occurrence.
            /// The objects that are added first are rendered first (closer to infinity).
            /// </summary>
            Simple = 1,
            /// <summary>
            /// Transparent 3D objects are sorted by the distance of the CameraPosition 
            /// to the center of the 3D objects' bounding box.
            /// </summary>
            ByCameraDistance = 2
        }

    }
}
