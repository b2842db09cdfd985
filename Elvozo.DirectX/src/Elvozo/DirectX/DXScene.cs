using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.PostProcessing;
using Elvozo.DirectX.Cameras;

namespace Elvozo.DirectX
{
    /// <summary>
    /// <para>DXScene is central object that holds all the objects of the 3D scene.
    /// Its RootNode is a SceneNode that that holds all the visuals (ObjectNodes and other nodes) that need to be rendered. Each visual may contain a child visuals again so that complex 3D scene can be created.</para>
    /// <para>DXScene also contains reference to the used 3D Camera through the Camera property.</para>
    /// <para>Object RenderingSteps defines how the 3D scene will be rendered (step by step). Default rendering steps can be modified or completely new rendering steps can be defined.</para>
    /// </summary>
    public partial class DXScene : DisposableDXResource
    {
        #region Private fields

        /// <summary>
        /// Created lazily by the first hit-test call and reused afterwards, so repeated picking
        /// does not allocate a new context each time.
        /// </summary>
        private DXHitTestContext _hitTestContext;
        /// <summary>
        /// Reused between hit tests and restarted on each call; it is only used while statistics
        /// are being collected.
        /// </summary>
        private Stopwatch _hitTestStopwatch;

        /// <summary>
        /// Cached event args for the main RenderingContext. The Raise methods reuse them only when
        /// the context matches, so they avoid an allocation on every frame.
        /// </summary>
        private RenderingEventArgs _onAfterFrameRenderedEventArgs;
        private UpdateStatusEventArgs _updateStatusEventArgs;

        /// <summary>
        /// Set after the non-default adapter warning has been logged once, so that repeated buffer
        /// re-creation does not flood the log.
        /// </summary>
        private bool _isNonDefaultAdapterWarningShown;
        /// <summary>
        /// Format of the current DepthStencilView. When DepthStencilBufferFormat no longer matches
        /// it, EnsureDepthStencilViewSize re-creates the view.
        /// </summary>
        private SharpDX.DXGI.Format _usedDepthStencilBufferFormat;

        /// <summary>
        /// Scene nodes registered for deferred disposal. They are disposed at the start of the next
        /// UpdateStateInfoBeforeRender, not at the moment they are registered.
        /// </summary>
        private List<SceneNode> _disposableSceneNodes;
        private List<RenderingQueue> _renderingQueues;

        /// <summary>
        /// Thread that constructed this DXScene. RenderScene and Update throw when they are called
        /// from any other thread.
        /// </summary>
        private Thread _mainRenderThread;

        private List<ShadowRenderingProviderBase> _shadowRenderingProviders;

        internal WaitUntilRenderedController waitUntilRendered;

        private bool _hardwareAccelerate3DLines;
        private bool _hardwareAccelerate3DLineCaps;
        private bool _useGeometryShaderFor3DLines;
        private bool _renderAntialiased3DLines;

        private bool _isMaterialSortingEnabled;
        private bool _isTransparencySortingEnabled;

        /// <summary>
        /// Volatile because IsRendering can be read from other threads while the main render thread
        /// sets and clears the flag.
        /// </summary>
        private volatile bool _isRendering;

        /// <summary>
        /// Static, so it is shared by all DXScene instances. It is disposed and cleared by
        /// whichever scene is disposed first.
        /// </summary>
        private static ILight[] _sharedLights;

        private SharpDX.DXGI.SampleDescription _multisampleDescription;

        /// <summary>
        /// Three states: null means no back buffers exist yet, so IsEnabled cannot be set to true;
        /// false and true are explicit states.
        /// </summary>
        private bool? _isEnabled;

        private bool _optimizeNearAndFarCameraPlanes;
        private float _minNearPlaneDistance;
        private float _maxFarPlaneDistance;

        private SceneNode _rootNode;

        private static System.Text.RegularExpressions.Regex _findCreationPlaceRegularExpression;

        internal bool pixEventsPending;
        private bool _isPixEventErrorLogged;

        private SpriteBatch _trialInfoText;
        private SharpDX.Direct3D11.ShaderResourceView _trialInfoTextTexture;
        private const string TrialInfoResourceName = "Elvozo.DirectX.Resources.DXEngineTrial.dat";
        private const int TrialInfoTextWidth = 128;
        private const int TrialInfoTextHeight = 64;
        private const double TrialInfoDisplaySeconds = 5;
        private DateTime _trialInfoActivatedDateTime;
        private float _trialInfoTextAlpha;

        /// <summary>
        /// -1 makes the first comparison with FrameNumber (which starts at 0) trigger an Update
        /// before the first render.
        /// </summary>
        private int _lastFrameNumber = -1;

        /// <summary>
        /// Reused 8-element array for bounding box corners, so that near/far plane calculation does
        /// not allocate on every frame.
        /// </summary>
        private Vector3[] _cachedBoundingCorners;

        private double _updateSceneNodesDurationTimeMs;
        private double _updateStateInfoDurationTimeMs;
        private Stopwatch _updateSceneNodesStopwatch;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static bool _isLicenseChecked;

        /// <summary>
        /// Accumulated ChangeNotifications since the last render. RenderSingleScene resets them to
        /// None after it has decided whether to render.
        /// </summary>
        private ChangeNotifications _dirtyFlags;
        internal SceneNode.SceneNodeDirtyFlags sceneNodeDirtyFlags;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new DXScene that uses the specified DXDevice.
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        /// <param name="name">optional name</param>
        public DXScene(DXDevice dxDevice, string name = null)
            : base(name)
        {
            // The DXScene is a root scene, so it always gets its own rendering steps and, because
            // MasterDXScene stays null, its own rendering queues.
            InitializeDXScene(dxDevice, createRenderingSteps: true);
        }

        /// <summary>
        /// Creates a new child DXScene that is rendered with the specified masterDXScene.
        /// </summary>
        /// <param name="masterDXScene">master DXScene</param>
        /// <param name="createRenderingSteps">if true, then this DXScene gets its own rendering steps</param>
        /// <param name="name">optional name</param>
        public DXScene(DXScene masterDXScene, bool createRenderingSteps, string name = null)
            : base(name)
        {
            // The parameter name and the message do not match here. The check still ensures that
            // InitializeDXScene receives a device.
            if (masterDXScene == null)
                throw new ArgumentNullException("masterDXScene", "dxDevice is null.");

            // Only one level of nesting is allowed: a child scene renders through its master, and
            // RenderSceneFromMaster does not recurse further.
            if (masterDXScene.MasterDXScene != null)
                throw new ArgumentException("Cannot create a child DXScene with a masterDXScene that is already a child of another masterDXScene.");

            // This must be set before InitializeDXScene, because that method skips creating
            // rendering queues when MasterDXScene is not null.
            MasterDXScene = masterDXScene;

            InitializeDXScene(masterDXScene.DXDevice, createRenderingSteps);
        }

        private void InitializeDXScene(DXDevice dxDevice, bool createRenderingSteps)
        {
            if (dxDevice == null)
                throw new ArgumentNullException("dxDevice", "dxDevice is null.");

            // Captured here so that IsOnMainRenderThread can later reject RenderScene and Update
            // calls made from other threads.
            _mainRenderThread = Thread.CurrentThread;

            this.DXDevice = dxDevice;

            // A device without capabilities info is treated as capable. Devices below feature
            // level 10_0 get the low quality shaders.
            if (dxDevice.DeviceCapabilities == null || dxDevice.DeviceCapabilities.FeatureLevel >= FeatureLevel.Level_10_0)
                this.ShaderQuality = ShaderQuality.Normal;
            else
                this.ShaderQuality = ShaderQuality.Low;

            // Registering the scene lets DXDevice.GetSceneCount report shared use.
            // RenderSingleScene then resets the per-effect frame numbers.
            dxDevice.RegisterScene(this);

            if (DXDiagnostics.IsCollectingStatistics)
                Statistics = new RenderingStatistics();

            UseSharedWpfTexture = null;

            OptimizeNearAndFarCameraPlanes = true;
            // NaN means "no limit". ApplyCameraPlanesOptimization applies these limits only when
            // they are greater than 0, and a comparison with NaN is always false.
            MinNearPlaneDistance = float.NaN;
            MaxFarPlaneDistance = float.NaN;

            // This is only the preferred count. InitializeScenePrivate replaces it with the count
            // the device actually supports.
            MultisampleCount = 4;
            SupersamplingCount = 1;

            BackgroundWaitingUntilRenderedThresholdTimeMs = 3;

            HardwareAccelerate3DLines = true;
            HardwareAccelerate3DLineCaps = true;
            UseGeometryShaderFor3DLines = true;
            RenderAntialiased3DLines = true;
            RenderMultiPolyLinesWithOneDrawCall = true;

            IsAutomaticallyUpdatingBeforeEachRender = true;

            DepthStencilBufferFormat = DXDevice.StandardDepthStencilFormat;

            // One core is left free for the main render thread, and the total is capped at 7.
            // Example: 4 processors give 3 threads; 16 give 7. On a single-core machine the result
            // is 0.
            MaxBackgroundThreadsCount = Math.Min(7, Environment.ProcessorCount - 1);
            IsCachingCommandLists = true;

            _isMaterialSortingEnabled = true;
            _isTransparencySortingEnabled = false;

            // Reset again so that the first RenderToBitmap or render performs an Update, even if
            // this method is ever called on a reused instance.
            _lastFrameNumber = -1;

            DpiScaleX = 1f;
            DpiScaleY = 1f;

            this.Lights = new List<ILight>();

            PostProcesses = new ObservableCollection<PostProcessBase>();
            // The handler initializes newly added post processes only after the scene is
            // initialized. Before that, InitializePostProcesses handles all of them.
            PostProcesses.CollectionChanged += PostProcesses_CollectionChanged;

            this.DXHitTestOptions = new DXHitTestOptions();

            if (createRenderingSteps)
            {
                // A child scene created with createRenderingSteps false keeps RenderingSteps null
                // and runs the master's steps instead. Several methods depend on that null.
                RenderingSteps = new RenderingStepsList(this, "DXScene.RenderingSteps");
                RenderingSteps.RenderingStepsListChanged += RenderingSteps_RenderingStepsListChanged;

                // This must run after RenderingSteps is assigned, because it clears that list and
                // fills it.
                CreateDefaultRenderingSteps();
            }

            // Child scenes share the master's queues. RenderScene(childDXScene, ...) assigns them
            // just before each child render.
            if (MasterDXScene == null)
                CreateDefaultRenderingQueues();
        }

        #endregion

        #region Public and internal properties

        /// <summary>
        /// DXHitTestOptions defines the settings used by GetClosestHitObject and GetAllHitObjects methods.
        /// </summary>
        public DXHitTestOptions DXHitTestOptions { get; private set; }

        #endregion

        #region Public methods
        /// <summary>
        /// <para>GetClosestHitObject method
        /// Returns the closest object that is hit by the specified ray.</para>
        /// <para>The returned DXRayHitTestResult contains the information about the hit position and the hit normal.</para>
        /// <para>If no objects were hit, null is returned.</para>
        /// </summary>
        /// <param name="ray">Ray that will be used to perform the hit test.</param>
        /// <param name="rootSceneNode">Optional root scene node that will be used to test only the part of the scene containing this sceneNode. If null (this is default), then the whole scene is tested.</param>
        /// <returns>DXRayHitTestResult that contains information about hit position if some object was hit or null if no object was hit by the ray.</returns>
        public DXRayHitTestResult GetClosestHitObject(Ray ray, SceneNode rootSceneNode = null)
        {
            // A null root means the whole scene is tested. For a child scene that is the master's
            // RootNode, because the child holds no nodes of its own.
            CheckRootSceneNode(ref rootSceneNode);

            Stopwatch sw = StartHitTestWatchIfAvailable();

            // The normalization is required because the box test distances and the object-space
            // hit distances must be in world units to be comparable and sortable.
            if (!ray.Direction.IsNormalized)
                ray.Direction.Normalize();

            if (_hitTestContext == null)
                _hitTestContext = new DXHitTestContext(this);

            // This fills and sorts the hit records by bounding box distance. The closest-hit
            // search relies on that order for its early exit.
            FillSceneHitTestList(ref ray, rootSceneNode);

            DXRayHitTestResult result = GetClosestHitObjectForRaySceneHitTestContext(ref ray);

            // The records are cleared after each query, because the context is shared by all
            // hit-test methods and would otherwise leak stale nodes into the next query.
            _hitTestContext.ClearHitRecords();

            StopHitTestWatchIfAvailable(sw);

            return result;
        }

        /// <summary>
        /// <para>GetAllHitObjects method
        /// Returns a list of all the objects that are hit by the specified ray.</para>
        /// <para>The returned DXRayHitTestResult list elements contain the information about the hit positions and hit normals.</para>
        /// <para>If no objects are hit, an empty list is returned.</para>
        /// </summary>
        /// <param name="ray">Ray that will be used to perform the hit test.</param>
        /// <param name="rootSceneNode">Optional root scene node that will be used to test only the part of the scene containing this sceneNode. If null (this is default), then the whole scene is tested.</param>
        /// <returns>List of DXRayHitTestResults that contain information about hit position if some object was hit or empty list if no objects were hit by the ray.</returns>
        public List<DXRayHitTestResult> GetAllHitObjects(Ray ray, SceneNode rootSceneNode = null)
        {
            CheckRootSceneNode(ref rootSceneNode);

            Stopwatch sw = StartHitTestWatchIfAvailable();

            if (!ray.Direction.IsNormalized)
                ray.Direction.Normalize();

            if (_hitTestContext == null)
                _hitTestContext = new DXHitTestContext(this);

            FillSceneHitTestList(ref ray, rootSceneNode);

            List<DXRayHitTestResult> results = GetAllHitObjectsForRaySceneHitTestContext(ref ray);

            _hitTestContext.ClearHitRecords();

            StopHitTestWatchIfAvailable(sw);

            return results;
        }

        /// <summary>
        /// HitTestSceneNode method tests only the specified sceneNode for hit test.
        /// The method returns DXRayHitTestResult if the ray hits the sceneNode or null if no hit occurred.
        /// </summary>
        /// <param name="ray">Ray that will be used to perform the hit test.</param>
        /// <param name="sceneNode">SceneNode that will be tested.</param>
        /// <returns>DXRayHitTestResult that contains information about hit position if the sceneNode was hit or null if no hit occurred.</returns>
        public DXRayHitTestResult HitTestSceneNode(Ray ray, SceneNode sceneNode)
        {
            // forceRootSceneNode is false, so a null sceneNode throws instead of falling back to
            // the whole scene.
            CheckRootSceneNode(ref sceneNode, forceRootSceneNode: false);

            // Invisible nodes return null before the stopwatch starts, so these calls are not
            // counted in HitTestingTimeMs.
            if (!sceneNode.IsActuallyVisible)
                return null;

            Stopwatch sw = StartHitTestWatchIfAvailable();

            if (!ray.Direction.IsNormalized)
                ray.Direction.Normalize();

            BoundingBox sceneNodeBounds = sceneNode.WorldBounds.BoundingBox;


            // First test the sceneNode's world bounding box to check if the ray actually hits the sceneNode
            float distance;
            DXRayHitTestResult result;

            // This is a cheap world bounding box rejection. The full per-triangle test runs only
            // when the ray actually enters the box.
            if (Collision.RayIntersectsBox(ref ray, ref sceneNodeBounds, out distance))
            {
                if (_hitTestContext == null)
                    _hitTestContext = new DXHitTestContext(this);

                result = PerformSceneNodeHitTest(ref ray, sceneNode, previousHitResult: null, getNextHit: false);

                _hitTestContext.ClearHitRecords();
            }
            else
            {
                result = null;
            }

            StopHitTestWatchIfAvailable(sw);

            return result;
        }
        
        /// <summary>
        /// Returns a list of SceneNodes whose world bounding boxes are hit by the specified ray.
        /// </summary>
        /// <param name="ray">Ray that will be used to perform the hit test.</param>
        /// <param name="rootSceneNode">Optional root scene node. If null (this is default), then the whole scene is tested.</param>
        /// <returns>List of hit SceneNodes</returns>
        public List<SceneNode> GetHitSceneNodeBounds(Ray ray, SceneNode rootSceneNode = null)
        {
            CheckRootSceneNode(ref rootSceneNode);

            Stopwatch sw = StartHitTestWatchIfAvailable();

            if (!ray.Direction.IsNormalized)
                ray.Direction.Normalize();

            if (_hitTestContext == null)
                _hitTestContext = new DXHitTestContext(this);

            // Find all hit bounding boxes and fill the hit records
            FillSceneHitTestList(ref ray, rootSceneNode);

            // Copy hit scene nodes
            List<DXHitTestContext.HitRecord> hitContextList = _hitTestContext.hitRecords;

            List<SceneNode> sceneNodesList;

            // This defensive branch still guarantees that callers always get a non-null list,
            // which is empty when nothing is hit.
            if (hitContextList != null)
            {
                int count = hitContextList.Count;
                sceneNodesList = new List<SceneNode>(count);

                for (int i = 0; i < count; i++)
                    sceneNodesList.Add(hitContextList[i].HitSceneNode);
            }
            else
            {
                sceneNodesList = new List<SceneNode>();
            }

            _hitTestContext.ClearHitRecords();

            StopHitTestWatchIfAvailable(sw);

            return sceneNodesList;
        }

        /// <summary>
        /// If rootSceneNode is null and forceRootSceneNode is true, it is replaced by the scene
        /// root. If forceRootSceneNode is false, ArgumentNullException is thrown. A non-null node
        /// must belong to this scene or to its master.
        /// </summary>
        private void CheckRootSceneNode(ref SceneNode rootSceneNode, bool forceRootSceneNode = true)
        {
            // if no rootScene is specified, then use the RootNode from the MasterDXScene (if used; otherwise this.RootNode)
            if (rootSceneNode == null)
            {
                if (forceRootSceneNode)
                {
                    rootSceneNode = (MasterDXScene != null) ? MasterDXScene.RootNode : RootNode;
                    return;
                }

                throw new ArgumentNullException("sceneNode");
            }
            
            // Nodes of the master scene are accepted, so a child scene can hit-test the shared
            // scene graph.
            if (rootSceneNode.ParentDXScene != this && rootSceneNode.ParentDXScene != MasterDXScene)
                throw new ArgumentException("The specified sceneNode does not belong to this DXScene");
        }

        /// <summary>
        /// Returns a new ray that is transformed with the specified matrix.
        /// </summary>
        /// <param name="ray">Ray that will be transformed</param>
        /// <param name="matrix">Matrix that will be used to create a new ray</param>
        /// <returns>New ray that is transformed by the specified matrix</returns>
        public static Ray TransformRay(ref Ray ray, ref Matrix matrix)
        {
            // The ray position is transformed with translation and the direction without it. The
            // direction is then normalized again, because scaling in the matrix would change its
            // length.
            var transformation = new Transformation(ref matrix);

            Vector3 position;
            transformation.Transform(ref ray.Position, out position);

            Vector3 direction;
            transformation.TransformWithoutTranslation(ref ray.Direction, out direction);

            direction.Normalize();

            return new Ray(position, direction);
        }

        // Returns the closest hit result or null for the nodes in the hit records
        private DXRayHitTestResult GetClosestHitObjectForRaySceneHitTestContext(ref Ray ray)
        {
            // Starting at float.MaxValue means the first real hit always wins. The value stays
            // null when no node reports a hit.
            float closestHitDistance = float.MaxValue;
            DXRayHitTestResult closestHitResult = null;
            List<DXHitTestContext.HitRecord> sceneHitTestList = _hitTestContext.hitRecords;
            
            RenderingQueue overlayRenderingQueue = DXHitTestOptions.OverlayRenderingQueue;
            // When there are overlay objects, the early break further below is disabled. This is
            // because an overlay hit can win even when its bounding box is farther away.
            bool hasOverlayRenderingQueue = overlayRenderingQueue != null && overlayRenderingQueue.Count > 0;

            RenderingQueue backgroundRenderingQueue = DXHitTestOptions.BackgroundRenderingQueue;
            bool hasBackgroundRenderingQueue = backgroundRenderingQueue != null && backgroundRenderingQueue.Count > 0;

            for (int i = 0; i < sceneHitTestList.Count; i++)
            {
                SceneNode sceneNode = sceneHitTestList[i].HitSceneNode;

                DXRayHitTestResult result = PerformSceneNodeHitTest(ref ray, sceneNode, previousHitResult: null, getNextHit: false);

                if (result != null)
                {
                    float distance = result.DistanceToRayOrigin;

                    // Objects from OverlayRenderingQueue are moved closer (distance is decreased by the far plane distance)
                    // so that they are in front of other objects.
                    if (hasOverlayRenderingQueue)
                    {
                        var objectNode = result.HitSceneNode as ObjectNode;

                        if (objectNode != null && overlayRenderingQueue == objectNode.CustomRenderingQueue)
                        {
                            float farPlaneDistance;
                            if (Camera == null)
                            {
                                // If there is no camera, 1000 is used as the shift distance. Any
                                // positive value keeps overlay hits ahead of the others only if
                                // scene distances are smaller than this value.
                                farPlaneDistance = 1000f; // just use defaults
                            }
                            else
                            {
                                farPlaneDistance = Camera.FarPlaneDistance;
                                // An infinite or NaN far plane would turn every adjusted distance
                                // into infinity or NaN, and then the ordering would be lost. 10000
                                // is used instead.
                                if (float.IsInfinity(farPlaneDistance) || float.IsNaN(farPlaneDistance))
                                    farPlaneDistance = 10000;
                            }

                            // Example: with a far plane of 1000, an overlay hit at distance 50
                            // becomes -950 and beats a normal hit at distance 10.
                            distance -= farPlaneDistance;
                        }
                    }

                    // Objects from BackgroundRenderingQueue are moved away so that they are behind other objects
                    if (hasBackgroundRenderingQueue)
                    {
                        var objectNode = result.HitSceneNode as ObjectNode;

                        if (objectNode != null && backgroundRenderingQueue == objectNode.CustomRenderingQueue)
                        {
                            float farPlaneDistance;
                            if (Camera == null)
                            {
                                farPlaneDistance = 1000f; // just use defaults
                            }
                            else
                            {
                                farPlaneDistance = Camera.FarPlaneDistance;
                                if (float.IsInfinity(farPlaneDistance) || float.IsNaN(farPlaneDistance))
                                    farPlaneDistance = 10000;
                            }

                            // Example: with a far plane of 1000, a background hit at 5 becomes
                            // 1005 and loses to a normal hit at 500.
                            distance += farPlaneDistance;
                        }
                    }
                    
                    // The adjusted distance is used only for choosing the winner. The returned
                    // result keeps its real DistanceToRayOrigin.
                    if (distance < closestHitDistance)
                    {
                        closestHitDistance = distance;
                        closestHitResult = result;

                        // If we do not have OverlayRenderingQueue,
                        // then we can stop when closestHitDistance is smaller then the bounding box distance of the next item
                        if (!hasOverlayRenderingQueue && ((i + 1 < sceneHitTestList.Count && sceneHitTestList[i + 1].DistanceToRayOrigin >= closestHitDistance) || i == sceneHitTestList.Count - 1))
                        {
                            break;
                        }
                    }
                }
            }

            return closestHitResult;
        }

        // Returns all hit results for the nodes in the hit records
        private List<DXRayHitTestResult> GetAllHitObjectsForRaySceneHitTestContext(ref Ray ray)
        {
            var resultsList = new List<DXRayHitTestResult>();

            List<DXHitTestContext.HitRecord> sceneHitTestList = _hitTestContext.hitRecords;

            for (var i = 0; i < sceneHitTestList.Count; i++)
            {
                SceneNode sceneNode = sceneHitTestList[i].HitSceneNode;

                // getNextHit true lets nodes report multiple intersections. If
                // GetOnlyOneHitPerSceneNode is set, PerformSceneNodeHitTest falls back to one
                // closest hit per node.
                DXRayHitTestResult result = PerformSceneNodeHitTest(ref ray, sceneNode, previousHitResult: null, getNextHit: true);

                if (result != null)
                {
                    resultsList.Add(result); // after the first result, find other results by calling GetNextHitResult

                    while (true)
                    {
                        // The previous result is passed back so that the node continues searching
                        // after it. A null result ends the iteration for this node.
                        result = PerformSceneNodeHitTest(ref ray, sceneNode, previousHitResult: result, getNextHit: true);

                        // Stop when no more results
                        if (result == null)
                            break;

                        // When two results from one sceneNode are on the same triangle,
                        // we stop finding other hit results for this sceneNode.
                        if (result.TriangleIndex == resultsList[resultsList.Count - 1].TriangleIndex)
                        {
                            // With DXRayInstancedHitTestResult we need to compare TriangleIndex and HitInstanceIndex
                            bool reportHitResult = true;

                            var instancedHitTestResult = result as DXRayInstancedHitTestResult;
                            if (instancedHitTestResult != null)
                            {
                                var previousInstancedHitTestResult = resultsList[resultsList.Count - 1] as DXRayInstancedHitTestResult;
                                if (previousInstancedHitTestResult != null)
                                {
                                    // For instanced meshes, the same triangle index on a different
                                    // instance is a genuine new hit, so the result is kept instead
                                    // of ending the loop.
                                    if (instancedHitTestResult.HitInstanceIndex != previousInstancedHitTestResult.HitInstanceIndex)
                                        reportHitResult = false;
                                }
                            }

                            if (reportHitResult)
                                break;
                        }

                        resultsList.Add(result);
                    }
                }
            }

            if (resultsList.Count > 1)
            {
                // Results from different nodes are appended node by node, so they are sorted here
                // to return them nearest first.
                resultsList.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));

                if (!DXHitTestOptions.ReportAllHitTrianglesWhenEdgeIsHit)
                {
                    // The loop runs backwards so that RemoveAt(i) does not shift the entries that
                    // have not been visited yet.
                    for (int i = resultsList.Count - 1; i >= 1; i--)
                    {
                        DXRayHitTestResult firstHit = resultsList[i - 1];
                        DXRayHitTestResult secondHit = resultsList[i];

                        // When the edge between two triangles is hit, then two results with the same position are reported.
                        // In this case we remove one of the hits.
                        if (firstHit.HitSceneNode == secondHit.HitSceneNode &&
                            Math.Abs(firstHit.DistanceToRayOrigin - secondHit.DistanceToRayOrigin) < 0.001f)
                        {
                            var instancedHit = secondHit as DXRayInstancedHitTestResult;
                            if (instancedHit != null)
                            {
                                // Check hit instance index
                                var previousInstancedHit = firstHit as DXRayInstancedHitTestResult;
                                if (previousInstancedHit != null && instancedHit.HitInstanceIndex != previousInstancedHit.HitInstanceIndex)
                                    continue;
                            }

                            var meshNode = secondHit.HitSceneNode as IMeshNode;

                            if (meshNode != null)
                            {
                                var trianglesMesh = meshNode.GetMesh() as ITriangularMesh;

                                if (trianglesMesh != null)
                                {
                                    // The duplicate is removed only when the hit lies on an edge
                                    // of both triangles (within 0.0001). Two separate surfaces
                                    // that are merely close along the ray are kept.
                                    double edgeHitDistance = HitTester.MinEdgeDistance(trianglesMesh, secondHit.TriangleIndex, ref secondHit.HitPosition);

                                    if (edgeHitDistance < 0.0001)
                                    {
                                        double prevEdgeHitDistance = HitTester.MinEdgeDistance(trianglesMesh, firstHit.TriangleIndex, ref secondHit.HitPosition);

                                        if (prevEdgeHitDistance < 0.0001)
                                            resultsList.RemoveAt(i);
                                    }
                                }
                            }
                        }
                    }
                }  
            }

            return resultsList;
        }

        private DXRayHitTestResult PerformSceneNodeHitTest(ref Ray ray, SceneNode sceneNode, DXRayHitTestResult previousHitResult, bool getNextHit)
        {
            // Visibility is checked again here because HitTestSceneNode calls this directly,
            // without the recursive filtering.
            if (!sceneNode.IsActuallyVisible ||
                !sceneNode.IsHitTestVisible)
                return null;

            var rayHitTestedObject = sceneNode as IRayHitTestedObject;

            if (rayHitTestedObject == null)
                return null;

            DXRayHitTestResult hitResult;
            // The identity case skips the matrix inversion and transforms on the common path where
            // nodes have no transform.
            if (sceneNode.IsWorldMatrixIdentity)
            {
                if (getNextHit && !DXHitTestOptions.GetOnlyOneHitPerSceneNode)
                    hitResult = rayHitTestedObject.GetNextHitResult(ref ray, _hitTestContext, previousHitResult);
                else
                    hitResult = rayHitTestedObject.GetClosestHitResult(ref ray, _hitTestContext);
            }
            else
            {
                Matrix inverseWorldMatrix = sceneNode.WorldMatrix;
                // The ray is moved into object space with the inverse world matrix, so that meshes
                // can be tested in their own coordinates.
                inverseWorldMatrix.Invert();

                // transform ray to object space
                var transformation = new Transformation(ref inverseWorldMatrix);

                Vector3 transformedRayPosition;
                transformation.Transform(ref ray.Position, out transformedRayPosition);
            
                Vector3 transformedRayDirection;
                transformation.TransformWithoutTranslation(ref ray.Direction, out transformedRayDirection);

                // Normalizing again is required because a scaled world matrix changes the
                // direction's length, which would skew the object-space hit distances.
                transformedRayDirection.Normalize();

                var transformedRay = new Ray(transformedRayPosition, transformedRayDirection);
                
                if (getNextHit && !DXHitTestOptions.GetOnlyOneHitPerSceneNode)
                    hitResult = rayHitTestedObject.GetNextHitResult(ref transformedRay, _hitTestContext, previousHitResult);
                else
                    hitResult = rayHitTestedObject.GetClosestHitResult(ref transformedRay, _hitTestContext);
                
                // if hit was found, then transform it back to world space
                if (hitResult != null)
                {
                    var worldTransformation = new Transformation(ref sceneNode.WorldMatrix);

                    // Only the hit position is transformed back. The hit normal is not transformed
                    // here.
                    worldTransformation.Transform(ref hitResult.HitPosition, out hitResult.HitPosition);

                    // The distance is recomputed in world space. The object-space distance is
                    // wrong whenever the world matrix contains scaling.
                    hitResult.DistanceToRayOrigin = (ray.Position - hitResult.HitPosition).Length();
                }
            }

            return hitResult;
        }

        /// <summary>
        /// FillSceneHitTestList method recursively traverses a scene graph starting at the specified parent node.
        /// During this traversal all sceneNodes that implements IRayHitTestedObject interface,
        /// have IsHitTestVisible property set to true and whose world bounding box is hit by the ray are added to the hit records.
        /// The hit records are then sorted by the bounding box hit distance.
        /// </summary>
        /// <param name="ray">Ray to test</param>
        /// <param name="sceneNode">Parent visual node (usually RootNode).</param>
        private void FillSceneHitTestList(ref Ray ray, SceneNode sceneNode)
        {
            // Clearing before filling ensures that records from a previous query, or from a query
            // that threw, never mix with this one.
            _hitTestContext.hitRecords.Clear();
            FillSceneHitTestListRecursively(sceneNode, ref ray);

            // Sort the results
            _hitTestContext.hitRecords.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));
        }

        private void FillSceneHitTestListRecursively(SceneNode sceneNode, ref Ray ray)
        {
            if (!sceneNode.IsActuallyVisible || !sceneNode.IsHitTestVisible)
                return;

            DXHitTestOptions.HitTestFilterResult hitTestFilterResult;
            if (DXHitTestOptions.HitTestFilterCallback != null)
            {
                // The callback is called on every visited node before its bounds are tested. Stop
                // prunes the node and its whole subtree.
                hitTestFilterResult = DXHitTestOptions.HitTestFilterCallback(sceneNode);

                if (hitTestFilterResult == DXHitTestOptions.HitTestFilterResult.Stop)
                    return;
            }
            else
            {
                hitTestFilterResult = DXHitTestOptions.HitTestFilterResult.Continue;
            }

            switch (hitTestFilterResult)
            {
                case DXHitTestOptions.HitTestFilterResult.ContinueSkipSelf:
                // Skipping "self" only suppresses adding this node's record. Whether its children
                // are visited is decided by the second switch below.
                case DXHitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren: // skip children is handled later
                    break;

                default: // Continue
                    Bounds bounds = sceneNode.WorldBounds;
                    // A node without world bounds cannot be tested, and its children are skipped
                    // as well.
                    if (bounds == null)
                        return;

                    BoundingBox boundingBox = bounds.BoundingBox;

                    // First test the sceneNode's world bounding box to check if the ray actually hit the sceneNode's bounding box
                    float distance;
                    // A missed box also returns before the children are visited. This relies on
                    // the parent's world bounds enclosing the bounds of all its children.
                    if (!Collision.RayIntersectsBox(ref ray, ref boundingBox, out distance))
                        return;

                    // Group nodes that cannot be ray-tested still pass the box test so that their
                    // children are visited, but they are not recorded.
                    if (sceneNode is IRayHitTestedObject)
                    {
                        var resultsItem = new DXHitTestContext.HitRecord(sceneNode, distance);

                        _hitTestContext.hitRecords.Add(resultsItem);
                    }
                    break;
            }


            switch (hitTestFilterResult)
            {
                case DXHitTestOptions.HitTestFilterResult.ContinueSkipChildren:
                case DXHitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren:
                    break;

                default:
                    // Now test the children of this node
                    int childrenCount = sceneNode.ChildNodesCount;
                    // The count is read once, so the loop does not query ChildNodes when the node
                    // has no children.
                    if (childrenCount > 0)
                    {
                        ReadOnlyCollection<SceneNode> childNodes = sceneNode.ChildNodes;

                        for (int i = 0; i < childrenCount; i++)
                            FillSceneHitTestListRecursively(childNodes[i], ref ray);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns a ray that starts at the camera position (for perspective camera) or at the near plane (for other cameras) and goes through the specified screen position.
        /// </summary>
        /// <param name="x">x screen position</param>
        /// <param name="y">y screen position</param>
        /// <param name="adjustForDpiScale">if true, then the position is multiplied by DpiScaleX and DpiScaleY</param>
        /// <param name="adjustForSupersamplingFactor">if true, then the position is multiplied by SupersamplingFactor</param>
        /// <returns>Ray</returns>
        public Ray GetRayFromCamera(int x, int y, bool adjustForDpiScale = true, bool adjustForSupersamplingFactor = true)
        {
            Ray ray = GetRayFromNearPlane(x, y, adjustForDpiScale, adjustForSupersamplingFactor);

            // For perspective the ray starts at the eye, so objects between the eye and the near
            // plane can still be hit. For other projections it stays on the near plane.
            if (Camera != null && Camera.ProjectionType == ProjectionType.Perspective)
                ray.Position = Camera.GetCameraPosition();

            return ray;
        }

        /// <summary>
        /// Returns a ray that starts at the near plane and goes through the specified screen position.
        /// </summary>
        /// <param name="x">x screen position</param>
        /// <param name="y">y screen position</param>
        /// <param name="adjustForDpiScale">if true, then the position is multiplied by DpiScaleX and DpiScaleY</param>
        /// <param name="adjustForSupersamplingFactor">if true, then the position is multiplied by SupersamplingFactor</param>
        /// <returns>Ray</returns>
        public Ray GetRayFromNearPlane(int x, int y, bool adjustForDpiScale = true, bool adjustForSupersamplingFactor = true)
        {
            Matrix viewProjection;
            if (Camera == null)
            {
                // If there is no camera, the identity projection is used, so the result is just
                // the screen point mapped through the viewport.
                viewProjection = Matrix.Identity;
            }
            else
            {
                // The camera is updated so that a change made since the last render is reflected
                // in the ray.
                Camera.Update(false);
                viewProjection = Camera.GetViewProjection();
            }

            // Width and Height come from Viewport, which is the supersampled size. This is why
            // screen coordinates must be scaled by SupersamplingFactor below.
            var viewport = new ViewportF(0, 0, Width, Height);

            float xPos = x;
            float yPos = y;

            if (adjustForDpiScale)
            {
                // A NaN or zero DPI scale is ignored, so the coordinate is never multiplied into
                // NaN or zero.
                if (!float.IsNaN(DpiScaleX) && !MathUtil.IsZero(DpiScaleX))
                    xPos *= DpiScaleX;

                if (!float.IsNaN(DpiScaleY) && !MathUtil.IsZero(DpiScaleY))
                    yPos *= DpiScaleY;
            }

            if (adjustForSupersamplingFactor)
            {
                float supersamplingFactor = SupersamplingFactor;
                // Example: with SupersamplingCount 4 the factor is 2, so the screen point (100,
                // 50) maps to (200, 100) in the buffer.
                xPos *= supersamplingFactor;
                yPos *= supersamplingFactor;
            }

            // Z 0 and Z 1 are the near and far depth in the viewport's default range. Unprojecting
            // both points gives a point on each plane.
            var nearPoint = new Vector3(xPos, yPos, 0);
            var farPoint = new Vector3(xPos, yPos, 1);

            nearPoint = Vector3.Unproject(nearPoint, viewport.X, viewport.Y, viewport.Width, viewport.Height, viewport.MinDepth, viewport.MaxDepth, viewProjection);
            // The direction runs from the near point to the far point. It is normalized below so
            // that hit distances are in world units.
            Vector3 direction = Vector3.Unproject(farPoint, viewport.X, viewport.Y, viewport.Width, viewport.Height, viewport.MinDepth, viewport.MaxDepth, viewProjection) - nearPoint;

            direction.Normalize();

            return new Ray(nearPoint, direction);
        }

        #endregion

        #region GetHitTest helper methods

        private Stopwatch StartHitTestWatchIfAvailable()
        {
            Stopwatch sw;

            // Statistics can be null even while collecting is enabled, so both checks are needed.
            // Without statistics, no timing is done.
            if (DXDiagnostics.IsCollectingStatistics && Statistics != null)
            {
                if (_hitTestStopwatch == null)
                    _hitTestStopwatch = new Stopwatch();

                sw = _hitTestStopwatch;
                sw.Restart();
            }
            else
            {
                sw = null;
            }

            return sw;
        }

        private void StopHitTestWatchIfAvailable(Stopwatch sw)
        {
            if (sw == null)
                return;

            sw.Stop();

            // The condition is checked again because statistics collection can be switched off
            // during the hit test. Time is added, so multiple hit tests in one frame accumulate.
            if (DXDiagnostics.IsCollectingStatistics && Statistics != null)
                Statistics.HitTestingTimeMs += sw.Elapsed.TotalMilliseconds;
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Holds the multisampled and supersampled buffers created together by CreateBackBuffers. A
        /// field stays null when that kind of buffer is not used.
        /// </summary>
        private class BackBufferSet
        {
            public SharpDX.Direct3D11.Texture2D msaaBuffer;
            public SharpDX.Direct3D11.Texture2DDescription msaaBufferDescription;
            public SharpDX.Direct3D11.RenderTargetView msaaRenderTargetView;
            public SharpDX.Direct3D11.Texture2D ssaaBuffer;
            public SharpDX.Direct3D11.Texture2DDescription ssaaBufferDescription;
            public SharpDX.Direct3D11.ShaderResourceView ssaaShaderResourceView;
            public SharpDX.Direct3D11.RenderTargetView ssaaRenderTargetView;
        }

        /// <summary>
        /// ChangeNotifications defines the types of changes in the DXScene.
        /// </summary>
        [Flags]
        public enum ChangeNotifications : int
        {
            /// <summary>
            /// These are bit flags, combined with | in NotifyChange. Each value is a distinct power
            /// of two.
            /// </summary>
            None = 0,
            CameraChanged = 1,
            LightPropertiesChanged = 2,
            IsEnabledChanged = 4,
            LightsCountChanged = 8,
            EffectsChanged = 16,
            MaterialPropertiesChanged = 32,
            /// <summary>
            /// 64 is not used, so the values jump from 32 to 128.
            /// </summary>
            SceneBoundsChanged = 128,
            SceneNodesCountChanged = 256,
            SceneNodesPositionChanged = 512,
            SceneNodesPropertiesChanged = 1024,
            SceneNodesVisibilityChanged = 2048,
            RenderingPrimitivePropertiesChanged = 4096,
            RenderingPrimitiveDirty = 8192,
            MeshChanged = 16384,
            MeshVertexBufferDataChanged = 32768,
            SceneNodesWorldMatrixChanged = 65536,
            SizeChanged = 131072,
            BackgroundColorChanged = 262144,
            ShaderSettingsChanged = 524288,
            RenderingStepsChanged = 1048576,
            PostProcessChanged = 2097152,
            SpriteBatchChanged = 4194304,
            VirtualRealitySettingsChanged = 8388608,
            ShadowRenderingSettingsChanged = 16777216,
            RenderToBitmap = 33554432,
            BackBufferDirty = 67108864,
            ViewChanged = 134217728,
            OtherChange = 268435456,
            /// <summary>
            /// This is all bits up to 2^28 (2^29 - 1). It includes the unused 64 bit, so any future
            /// flag in that range is also covered.
            /// </summary>
            All = 536870911
        }

        #endregion
    }
}
