/*
 * Renders the objects of every enabled rendering queue in the scene, one queue at a time, either
 * on the calling thread or split across background threads that each record a deferred command
 * list. OnRun prepares the light list, any override states and the standard effect, and decides
 * between one pass and a multipass split of opaque then transparent queues. The per-queue
 * RenderObjects chooses sequential, multi-threaded or cached command-list rendering. It publishes
 * the queue, context, camera and lights in volatile fields that BackgroundTasksTaskStart reads,
 * starts the workers, renders its own share, waits for them, and then executes their command lists
 * in thread order. Per-thread managers are kept in one list keyed by queue and thread index, with
 * -1 for the main thread, and every access to that list goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Threading;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderObjectsRenderingStep
    /// </summary>
    public class RenderObjectsRenderingStep : RenderingStepBase
    {
        // Static settings can be used to fine tune the rendering

        /// <summary>
        /// MinObjectsPerThread sets the minimal number of objects that can be rendered by a single thread
        /// <para>
        /// When multi-threading is enabled, DXEngine automatically decides how many threads to use (up to the specified MaxBackgroundThreadsCount in DXScene, but not more then there are object to render - specified by MinObjectsPerThread).
        /// For example when rendering a scene with 1000 objects, it will use 10 threads - 100 objects per thread (= MinObjectsPerThread).
        /// </para>
        /// </summary>
        public static int MinObjectsPerThread = 100;

        /// <summary>
        /// MinObjectsForCachedCommandLists is used to set the minimal number of objects that need to be rendered for caching the CommandLists.
        /// </summary>
        public static int MinObjectsForCachedCommandLists = 400;

        /// <summary>
        /// MainThreadWaitTimeoutMs specifies how long the main thread waits for the background threads. When the timeout is reached, multi-threading is disabled.
        /// </summary>
        public static int MainThreadWaitTimeoutMs = 2000;

        private static readonly object Log = null;

        /// <summary>
        /// Allocated once, the first time the scene and the light filter give no light list, and
        /// then reused on every such frame.
        /// </summary>
        private List<ILight> _emptyLightsList;
        /// <summary>
        /// Created lazily in RenderObjects and shared by the main thread and every background
        /// thread, which all pull index ranges from it through GetNextRange.
        /// </summary>
        private volatile WorkDistributor _workDistributor;
        
        /// <summary>
        /// The four volatile fields below are written by RenderObjects before the background work
        /// starts, and are read by BackgroundTasksTaskStart and RenderObjectsSequencial on the
        /// worker threads.
        /// </summary>
        private volatile RenderingQueue _cachedRenderingQueue;
        private volatile RenderingContext _cachedRenderingContext;
        private volatile ICamera _cachedUsedCamera;
        private volatile List<ILight> _cachedUsedLightsList;
        
        /// <summary>
        /// Hold the immediate context's states from before OnRun applied an override, so they can
        /// be put back after rendering. Each is set back to null once restored.
        /// </summary>
        private BlendState _savedBlendState;
        private DepthStencilState _savedDepthStencilState;
        private RasterizerState _savedRasterizerState;

        /// <summary>
        /// Debug names for command lists, indexed by threadIndex + 1. They are built once and
        /// reused on later frames.
        /// </summary>
        private string[] _backgroundThreadRenderingContextNames;
        /// <summary>
        /// Managers for every rendering queue and thread. An entry is identified by its
        /// renderingQueue and threadIndex, and threadIndex -1 marks the main thread's manager,
        /// which exists only while caching.
        /// </summary>
        private List<ThreadRenderingContext> _backgroundCommandListManagers;

        /// <summary>
        /// Render target of the last multi-threaded or cached render. Cached command lists are
        /// reused only while the final render target stays the same.
        /// </summary>
        private RenderTargetView _lastUsedRenderTargetView;

        /// <summary>
        /// Reused structs that are refilled each frame when caching and written into every
        /// manager's constant buffers before its command list executes.
        /// </summary>
        private LightPacker.ShadowCameraData _cameraConstants;
        private LightPacker.SceneLightingData _sceneLightingData;
        private LightPacker.LightsConstantBuffer _lightsConstantBuffer;
        
        /// <summary>
        /// A RenderReason that compares less than or equal to this combined value, such as
        /// CameraChanged alone, still allows cached command lists to be reused.
        /// </summary>
        private const DXScene.ChangeNotifications SceneRegisteredNotificationsMask = DXScene.ChangeNotifications.CameraChanged | DXScene.ChangeNotifications.LightPropertiesChanged;

        private BackgroundThreadsManager _backgroundThreadsManager;
        private BackgroundTaskStartDelegate _backgroundTaskStartDelegate;
        /// <summary>
        /// True only while a non-null manager came through the BackgroundThreadsManager property. A
        /// manager borrowed from the scene or device has this flag false and is dropped again when
        /// the step goes back to sequential rendering.
        /// </summary>
        private bool _isBackgroundThreadsManagerSetExternaly;

		/// <summary>
		/// IsCachingCommandLists can be set to false to disable caching of command lists (default is true).
        /// <para>
        /// DXEngine creates command lists that hold render commands that need to be executed by GPU to render the scene.
        /// To improve performance (especially if many objects are rendered - for example 1000 objects), DXEngine stores those command lists and reuses them for subsequent frames.
        /// </para>
        /// </summary>
        public bool IsCachingCommandLists { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether multipass rendering is allowed.
        /// <para>
        /// Standard effect can support multipass rendering - when there are more lights defined in the scene. The multiple passes are rendered with additive rendering.
        /// </para>
        /// <para>
        /// Because in multipass rendering multiple passes are required, the BlendState or DepthStencilState can not be overridden.
        /// If OverrideBlendState or OverrideDepthStencilState is set when multiple passes are required, an exception is thrown.
        /// </para>
        /// </summary>
        public bool AllowMultipassRendering { get; set; }

        /// <summary>
        /// OverrideEffect can be set to a user defined effect that will be used to render all the objects with.
        /// It should be set to null to allow rendering different objects with their own effects.
        /// </summary>
        public Effect OverrideEffect { get; set; }

        /// <summary>
        /// OverrideStandardEffect can be set to a user defined effect that will be used to render all the objects with standard materials.
        /// This effect will replace the effect defined in EffectsManager.
        /// </summary>
        public Effect OverrideStandardEffect { get; set; }

        /// <summary>
        /// Gets or sets the BlendState object to specify how the objects will be blend when rendered.
        /// Set the value to null to use the Effects default blending.
        /// </summary>
        public BlendState OverrideBlendState { get; set; }

        /// <summary>
        /// Gets or sets the DepthStencilState object to specify the depth-stencil test and depth-mask behavior.
        /// Set the value to null to use the Effects default DepthStencilState.
        /// </summary>
        public DepthStencilState OverrideDepthStencilState { get; set; }

        /// <summary>
        /// Gets or sets the RasterizerState object that specifies rasterizer state.
        /// Set the value to null to prevent overriding the effects rasterizer state.
        /// </summary>
        public RasterizerState OverrideRasterizerState { get; set; }

        /// <summary>
        /// Gets or sets the FilterRenderingQueuesFunction that is automatically called for each rendering queue in scene.
        /// This method can return false to skip the rendering of a single RenderingQueue.
        /// <para>
        /// When this function is set, also the rendering queues that are rendered with a custom rendering step are passed to this function.
        /// </para>
        /// </summary>
        public Func<RenderingQueue, bool> FilterRenderingQueuesFunction { get; set; }

        /// <summary>
        /// FilterObjectsFunction can be set to a function that will be called before each RenderablePrimitive is rendered.
        /// This function can return true if this object needs to be rendered and false if the object should be skipped.
        /// </summary>
        public Func<RenderablePrimitiveBase, bool> FilterObjectsFunction { get; set; }


        /// <summary>
        /// FilterLightsFunction can be set to a func that can return a list that will be used instead of the DXScene.Lights list.
        /// This can be used to apply some lights just for this rendering step.
        /// </summary>
        public Func<List<ILight>, List <ILight>> FilterLightsFunction { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether multi-threading can be used to render the scene.
        /// By default this property is set to value true.
        /// If UseMultiThreading is set to false in RenderingQueue, then multi-threading will not be used with the rendering queue.
        /// <para>
        /// Even when this property is set to true, DXEngine will not always use multi-threading. It uses it only when scene contains more objects
        /// (this also depends on MinObjectsPerThread setting) and on the number of threads (MaxBackgroundThreadsCount in DXScene).
        /// </para>
        /// </summary>
        public bool UseMultiThreading { get; set; }

        /// <summary>
        /// An optional Elvozo.DirectX.Threading.BackgroundThreadsManager that can manage background threads used for rendering.
        /// <para>
        /// If set to null (default), the Elvozo.DirectX.Threading.BackgroundThreadsManager from the DXScene will be used (it can also be set to null - in this case Elvozo.DirectX.Threading.BackgroundThreadsManager from DXDevice will be used).
        /// </para>
        /// </summary>
        public BackgroundThreadsManager BackgroundThreadsManager
        {
            // Returns the manager that is in use, including one that RenderObjects took from
            // DXScene or DXDevice, not only one set through this property.
            get { return _backgroundThreadsManager; }
            set
            {
                _backgroundThreadsManager = value;

                // Setting null clears the flag, so the next multi-threaded render picks the
                // scene's manager, or the device's if the scene has none.
                _isBackgroundThreadsManagerSetExternaly = (value != null);
            }
        }

        /// <summary>
        /// Starts at -1, so any frame number other than -1 is treated as a new frame by the caching
        /// test in RenderObjects.
        /// </summary>
        private int _lastDrawFrameNumber = -1;
        /// <summary>
        /// Guards _backgroundCommandListManagers, which is read and changed from both the main
        /// thread and the background threads.
        /// </summary>
        private readonly object _lockCreateBackgroundCommandListProperty = new object();

        /// <summary>
        /// RenderObjectsRenderingStep constructor.
        /// </summary>
        /// <param name="name">name of the RenderObjectsRenderingStep</param>
        /// <param name="description">description of the RenderObjectsRenderingStep</param>
        public RenderObjectsRenderingStep(string name, string description = null)
            : base(name, description)
        {
            // Multipass, multi-threading and command-list caching are all on by default, and each
            // is still subject to the per-queue checks in RenderObjects.
            AllowMultipassRendering = true;
            UseMultiThreading = true;
            IsCachingCommandLists = true;

            // Capacity only. Managers are added on demand per queue and per thread.
            _backgroundCommandListManagers = new List<ThreadRenderingContext>(8);
        }

        /// <summary>
        /// OnRun method (called from RenderingStepBase.Run) is overriden to render object in the scene.
        /// </summary>
        protected override void OnRun(RenderingContext renderingContext)
        {
            // Everything below works on the scene's queue list in its given order. That order is
            // the order of the draw calls and of command-list execution.
            DXScene scene = renderingContext.DXScene;
            ReadOnlyCollection<RenderingQueue> renderingQueues = scene.RenderingQueues;

            ICamera usedCamera = renderingContext.UsedCamera;

            List<ILight> usedLightsList;

            // FilterLightsFunction receives the scene's list and may return a different list or
            // null. A null result falls through to the empty list below.
            if (FilterLightsFunction == null)
                usedLightsList = scene.Lights;
            else
                usedLightsList = FilterLightsFunction(scene.Lights);

            if (usedLightsList == null)
            {
                // An empty list is passed instead of null, so that effects and
                // GetRequiredRenderingPassesCount always receive a list.
                if (_emptyLightsList == null)
                    _emptyLightsList = new List<ILight>(1); // Just in case OverrideEffect needs ILight list, pass an empty list.

                usedLightsList = _emptyLightsList;
            }

            // The override effect gets its per-frame camera and light data once here.
            // RenderObjectsForAdditionalPass relies on this, because it does not apply per-frame
            // settings to OverrideEffect itself.
            if (OverrideEffect != null)
                OverrideEffect.ApplyPerFrameSettings(usedCamera, usedLightsList, renderingContext);

            ContextStatesManager statesManager = renderingContext.DXDevice.ImmediateContextStatesManager;

            // Each override follows the same pattern: save the current state, set the override,
            // and lock it so that effects applying materials cannot replace it. The matching
            // unlock and restore come after rendering.
            if (OverrideBlendState != null)
            {
                _savedBlendState = statesManager.BlendState;
                
                statesManager.BlendState = OverrideBlendState;
                statesManager.IsBlendStateLocked = true; // lock so that change is not possible in effect
            }

            if (OverrideDepthStencilState != null)
            {
                _savedDepthStencilState = statesManager.DepthStencilState;
                
                statesManager.DepthStencilState = OverrideDepthStencilState;
                statesManager.IsDepthStencilStateLocked = true; // lock so that change is not possible in effect
            }

            if (OverrideRasterizerState != null)
            {
                _savedRasterizerState = statesManager.RasterizerState;
                
                statesManager.RasterizerState = OverrideRasterizerState;
                statesManager.IsRasterizerStateLocked = true; // lock so that change is not possible in effect
            }

            Effect standardEffect;

            // The standard effect is the default for objects whose material has no effect, and it
            // is the only effect that can drive multipass rendering.
            if (OverrideStandardEffect != null)
                standardEffect = OverrideStandardEffect;
            else
                standardEffect = renderingContext.DXDevice.EffectsManager.GetStandardEffect();

            int renderingPassesCount = 1;
            IMultiPassEffect multiPassEffect = null;


            // The pass count stays 1 unless multipass is allowed and the standard effect
            // implements IMultiPassEffect. For example, with lights that need 3 passes,
            // renderingPassesCount is 3 and the two-phase path below is taken.
            if (AllowMultipassRendering)
            {
                multiPassEffect = standardEffect as IMultiPassEffect;
                if (multiPassEffect != null)
                {
                    renderingPassesCount = multiPassEffect.GetRequiredRenderingPassesCount(usedLightsList, renderingContext);

                    // Later passes draw additively over the first pass, which needs the effect's
                    // own blend and depth states. A locked override would prevent that, so the
                    // combination is rejected before anything is drawn.
                    if (renderingPassesCount > 1)
                    {
                        // Do not allow OverrideBlendState or OverrideDepthStencilState
                        if (OverrideBlendState != null || OverrideDepthStencilState != null)
                            throw new DXEngineException("When using multipass rendering (many lights are defined in the scene), then OverrideBlendState or OverrideDepthStencilState must not be set.");
                    }
                }
            }

            // A single pass renders all queues together, with no transparency split and no
            // multipass effect.
            if (renderingPassesCount == 1)
            {
                RenderObjects(renderingContext, 1, null, renderingQueues, usedCamera, usedLightsList, standardEffect, false, false);
            }
            else
            {
                // With multipass rendering the non-transparent objects are rendered first and then the transparent objects.
                // Per frame settings are applied again before rendering transparent objects.
                if (standardEffect.LastUsedFrameNumber != renderingContext.FrameNumber)
                    standardEffect.ApplyPerFrameSettings(usedCamera, usedLightsList, renderingContext);

                RenderObjects(renderingContext, renderingPassesCount, multiPassEffect, renderingQueues, usedCamera, usedLightsList, standardEffect, true, false); // render non-transparent

                // Running the non-transparent passes leaves the effect configured for its last
                // pass, so per-frame settings are applied again before the transparent queues
                // start from pass 0.
                standardEffect.ApplyPerFrameSettings(usedCamera, usedLightsList, renderingContext);

                RenderObjects(renderingContext, renderingPassesCount, multiPassEffect, renderingQueues, usedCamera, usedLightsList, standardEffect, false, true); // render transparent
            }


            // The restore also checks the lock flag, so a state that was already unlocked by other
            // code is not overwritten with the saved value.
            if (OverrideBlendState != null && statesManager.IsBlendStateLocked)
            {
                statesManager.IsBlendStateLocked = false;
                statesManager.BlendState = _savedBlendState;

                _savedBlendState = null;
            }
            

            if (OverrideDepthStencilState != null && statesManager.IsDepthStencilStateLocked)
            {
                statesManager.IsDepthStencilStateLocked = false;
                statesManager.DepthStencilState = _savedDepthStencilState;

                _savedDepthStencilState = null;
            }

            if (OverrideRasterizerState != null && statesManager.IsRasterizerStateLocked)
            {
                statesManager.IsRasterizerStateLocked = false;
                statesManager.RasterizerState = _savedRasterizerState;

                _savedRasterizerState = null;
            }

            // An effect taken from EffectsManager is disposed once this step is done with it. An
            // OverrideStandardEffect is not disposed here.
            if (OverrideStandardEffect == null)
                standardEffect.Dispose();

            // Subscribers are notified only after all override states have been restored.
            renderingContext.DXScene.RaiseAfterObjectsRendered(renderingContext);

            // Recorded after all queues are done, so a second run in the same frame sees a
            // matching frame number, and RenderObjects then skips command-list caching.
            _lastDrawFrameNumber = renderingContext.FrameNumber;
        }


        /// <summary>
        /// Runs each pass over every queue. Pass 0 uses the full per-queue renderer, which can be
        /// multi-threaded. Later passes use RenderObjectsForAdditionalPass on the calling thread
        /// after the effect has been switched to that pass.
        /// </summary>
        private void RenderObjects(RenderingContext mainRenderingContext, 
                                   int renderingPassesCount, 
                                   IMultiPassEffect multiPassEffect, 
                                   ReadOnlyCollection<RenderingQueue> renderingQueues, 
                                   ICamera usedCamera, 
                                   List<ILight> usedLightsList, 
                                   Effect defaultEffect,
                                   bool renderOnlyNonTransparent, 
                                   bool renderOnlyTransparent)
        {
            for (int curRenderingPass = 0; curRenderingPass < renderingPassesCount; curRenderingPass++)
            {
                // Pass 0 uses the state that ApplyPerFrameSettings set up. Only passes 1 and above
                // switch the multipass effect.
                if (curRenderingPass > 0 && multiPassEffect != null)
                    multiPassEffect.ApplyRenderingPass(curRenderingPass, mainRenderingContext);

                for (int i = 0; i < renderingQueues.Count; i++)
                {
                    RenderingQueue renderingQueue = renderingQueues[i];
                    // Empty and disabled queues are skipped before the filter function is called,
                    // so the filter never sees them.
                    if (renderingQueue.Count == 0 || !renderingQueue.IsRenderingEnabled)
                        continue;

                    if (FilterRenderingQueuesFunction != null && !FilterRenderingQueuesFunction(renderingQueue))
                        continue;

                    // If FilterRenderingQueuesFunction is set then we render each accepted renderingQueue.
                    // Otherwise queues that are rendered with a custom rendering step are skipped.
                    if (FilterRenderingQueuesFunction != null || !renderingQueue.IsRenderedWithCustomRenderingStep)
                    {
                        // At most one of the two flags is true. When both are false, as on the
                        // single-pass path, queues are rendered whether or not they hold
                        // transparent objects.
                        if (renderOnlyNonTransparent && renderingQueue.ContainsTransparentObjects)
                            continue;
                        else if (renderOnlyTransparent && !renderingQueue.ContainsTransparentObjects)
                            continue;


                        if (curRenderingPass == 0)
                            RenderObjects(mainRenderingContext, renderingQueue, usedCamera, usedLightsList, defaultEffect, renderingPassesCount > 1);
                        else
                            RenderObjectsForAdditionalPass(mainRenderingContext, renderingQueue, usedCamera, usedLightsList, defaultEffect);
                    }
                }
            }
        }
        
        /// <summary>
        /// Renders one queue. It chooses between a plain sequential loop and background threads,
        /// optionally with cached command lists, then executes any recorded command lists on the
        /// immediate context, restores the main context's targets and viewport, and updates the
        /// statistics.
        /// </summary>
        private void RenderObjects(RenderingContext mainRenderingContext, RenderingQueue renderingQueue, ICamera usedCamera, List<ILight> usedLightsList, Effect defaultEffect, bool usesMultipleRenderingPasses)
        {
            // The count is read once. The work distributor, the caching threshold and the
            // sequential loop all use this value.
            int mainQueueCount = renderingQueue.Count;

            RenderingStatistics statistics = mainRenderingContext.DXScene.Statistics;
            
            // True when any override or a custom standard effect is active. Background managers
            // render with their own StandardEffect or ThickLineEffect instances, so these cases
            // must stay on the main context.
            bool usesHighlighting = (OverrideEffect != null || OverrideBlendState != null || OverrideDepthStencilState != null || OverrideRasterizerState != null || OverrideStandardEffect != null || mainRenderingContext.DXDevice.EffectsManager.IsCustomStandardEffect);

            // Multipass rendering is also excluded, because later passes run through
            // RenderObjectsForAdditionalPass on the calling thread only.
            bool useMultiThreadedRendering = renderingQueue.UseMultiThreading &&
                                             !renderingQueue.IsRenderedWithCustomRenderingStep &&
                                             UseMultiThreading &&
                                             mainRenderingContext.DXScene.MaxBackgroundThreadsCount > 0 &&
                                             !usesHighlighting &&
                                             !usesMultipleRenderingPasses;


            // False when this step already drew in the current frame, for example when it runs
            // twice with the same frame number. Caching is then skipped for this call.
            bool updateCachedCommandLists = _lastDrawFrameNumber != mainRenderingContext.FrameNumber;
            // Caching applies only to the scene's standard geometry queue, and only when it holds
            // at least MinObjectsForCachedCommandLists objects. With the default of 400, a queue
            // of 399 objects is rendered without cached lists.
            bool useCachedCommandLists = (parentDXScene.IsCachingCommandLists && IsCachingCommandLists && 
                                          (renderingQueue == parentDXScene.StandardGeometryRenderingQueue) &&
                                            mainQueueCount >= MinObjectsForCachedCommandLists) &&
                                          updateCachedCommandLists &&
                                          !usesHighlighting &&
                                          !usesMultipleRenderingPasses;

            bool canCacheStandardCommandListInSwapChain = false;

            // Counts only the background managers (threadIndex 0 and up) that already exist for
            // this queue. The main-thread manager is returned separately.
            int usedBackgroundThreadsCount = 0;
            ThreadRenderingContext standardRenderingCommandListManager = null;


            // Go through all currently created managers for this rendering queue and get info about them
            lock (_lockCreateBackgroundCommandListProperty)
            {
                // The managers are scanned once under the lock, because background threads may be
                // looking up managers at the same time.
                int managersCount = _backgroundCommandListManagers.Count;
                for (var i = 0; i < managersCount; i++)
                {
                    ThreadRenderingContext cm = _backgroundCommandListManagers[i];
                    if (cm.renderingQueue != renderingQueue)
                        continue;

                    if (cm.threadIndex == -1)
                        standardRenderingCommandListManager = cm;
                    else
                        usedBackgroundThreadsCount++;

                    // Set when any manager of this queue still holds a recorded command list from
                    // an earlier frame.
                    if (cm.commandListCache != null && cm.commandListCache.Commands != null)
                        canCacheStandardCommandListInSwapChain = true;
                }
            }


            // Cached command lists can be reused only when only camera or light properties were changed and when rendering to the same render target
            bool canCacheStandardCommandListInSwapChainForCurrentRendering = useCachedCommandLists && canCacheStandardCommandListInSwapChain && 
                                                                             mainRenderingContext.RenderReason <= SceneRegisteredNotificationsMask && 
                                                                             _lastUsedRenderTargetView == mainRenderingContext.FinalRenderTargetView;

            int maxBackgroundThreadsToUse;
            // The work distributor is configured only when threads or caching could be used.
            // Otherwise everything is rendered sequentially.
            if (useMultiThreadedRendering || useCachedCommandLists)
            {
                // If MaxBackgroundThreadsCount is negative, then we can use all available cores - 1 (the main thread)
                int minObjectsPerThread = Math.Max(MinObjectsPerThread, 1);
                // A negative MaxBackgroundThreadsCount means one background thread per processor
                // minus the main thread. For example, on 8 logical processors this gives 7
                // background threads, and MaxThreads becomes 8.
                int cpuBackgroundThreadsCount = mainRenderingContext.DXScene.MaxBackgroundThreadsCount >= 0 ? mainRenderingContext.DXScene.MaxBackgroundThreadsCount : (Environment.ProcessorCount - 1);

                if (_workDistributor == null)
                    _workDistributor = new WorkDistributor(4, 100);

                WorkDistributor workDistributor = _workDistributor;

                workDistributor.MaxThreads = cpuBackgroundThreadsCount + 1; // all threads (BG + main)
                workDistributor.MinItemsPerThread = minObjectsPerThread;
                // Caching uses static partitioning. BackgroundTasksTaskStart reuses a cached list
                // only when the range it receives equals the range stored with that list, so
                // ranges must repeat from frame to frame.
                workDistributor.Mode = useCachedCommandLists ? WorkDistributor.PartitionMode.Static : WorkDistributor.PartitionMode.Dynamic;

                // Splits mainQueueCount items across up to MaxThreads threads, with at least
                // MinItemsPerThread per thread. ThreadsUsed below reports the result.
                workDistributor.Initialize(mainQueueCount);

                // The main thread is one of the used threads. If the distributor reports 4
                // threads, 3 background threads are started. If it reports 1, none are started and
                // multi-threading is turned off for this queue.
                maxBackgroundThreadsToUse = Math.Max(0, workDistributor.ThreadsUsed - 1);

                if (maxBackgroundThreadsToUse == 0)
                    useMultiThreadedRendering = false;
            }
            else
            {
                maxBackgroundThreadsToUse = 0;
            }


            // Only the depth buffer is cleared, to 1. The stencil is left unchanged.
            if (renderingQueue.ClearDepthStencilBufferBeforeRendering && mainRenderingContext.CurrentDepthStencilView != null)
                mainRenderingContext.DXDevice.ImmediateContext.ClearDepthStencilView(mainRenderingContext.CurrentDepthStencilView, DepthStencilClearFlags.Depth, 1, 0);


            // Store values that are used by background threads
            _cachedRenderingQueue = renderingQueue;
            _cachedRenderingContext = mainRenderingContext;
            _cachedUsedCamera = usedCamera;
            _cachedUsedLightsList = usedLightsList;


            // When cached command lists cannot be reused, release them so they are recreated
            if (!canCacheStandardCommandListInSwapChainForCurrentRendering && canCacheStandardCommandListInSwapChain)
            {
                ReleaseCommandLists(renderingQueue, !useCachedCommandLists);
                canCacheStandardCommandListInSwapChain = false;
            }

            // Sequential path: this queue's background managers are disposed, the threads manager
            // is reduced to zero threads, and all indices from 0 to Count - 1 are rendered on the
            // main context.
            if (maxBackgroundThreadsToUse < 1 && !useCachedCommandLists)
            {
                if (usedBackgroundThreadsCount > 0)
                    ClearBackgroundContexts(renderingQueue);

                if (_backgroundThreadsManager != null && _backgroundThreadsManager.ThreadsCount > 0)
                {
                    _backgroundThreadsManager.SetupThreads(0);

                    // A manager borrowed from the scene or device is dropped, so the next
                    // multi-threaded render looks it up again. A manager set through the property
                    // is kept, with zero threads.
                    if (!_isBackgroundThreadsManagerSetExternaly)
                    {
                        _backgroundThreadsManager = null;
                        _isBackgroundThreadsManagerSetExternaly = false;
                    }
                }

                RenderObjectsSequencial(mainRenderingContext, -1, renderingQueue, 0, renderingQueue.Count - 1, null, defaultEffect);
            }
            else
            {
                // The threads manager is resolved only when background threads are actually
                // needed. Caching with zero background threads does not need one.
                if (_backgroundThreadsManager == null && maxBackgroundThreadsToUse > 0)
                {
                    _backgroundThreadsManager = mainRenderingContext.DXScene.BackgroundThreadsManager;
                    _isBackgroundThreadsManagerSetExternaly = false;

                    if (_backgroundThreadsManager == null)
                    {
                        _backgroundThreadsManager = mainRenderingContext.DXScene.DXDevice.BackgroundThreadsManager;
                        if (_backgroundThreadsManager == null)
                            throw new DXEngineException("Cannot use multi-threading because BackgroundThreadsManager in DXDevice was set to null");
                    }
                    else if (mainRenderingContext.DXScene.DXDevice.BackgroundThreadsManager != null)
                    {
                        if (_backgroundThreadsManager == mainRenderingContext.DXScene.DXDevice.BackgroundThreadsManager)
                            throw new DXEngineException("DXScene.BackgroundThreadsManager must not be set to the same instance as DXDevice.BackgroundThreadsManager");

                        mainRenderingContext.DXScene.DXDevice.BackgroundThreadsManager.SetupThreads(0);
                    }
                }


                // Create managers (for the main and background threads) and setup data structures used to store command lists
                SetBackgroundCommandListManagersForRenderingQueue(mainRenderingContext, renderingQueue, maxBackgroundThreadsToUse, useCachedCommandLists, usedBackgroundThreadsCount, canCacheStandardCommandListInSwapChain, ref standardRenderingCommandListManager);


                int[] renderedObjectsCountPerThread;
                double[] renderingTimePerThread;

                // Per-thread statistic arrays use index 0 for the main thread and index i + 1 for
                // background thread i. They are created or grown to maxBackgroundThreadsToUse + 1,
                // and Array.Resize keeps existing totals.
                if (statistics != null)
                {
                    if (statistics.RenderedObjectsCountPerThread == null)
                    {
                        statistics.RenderedObjectsCountPerThread = new int[maxBackgroundThreadsToUse + 1]; // Add 1 for this thread
                    }
                    else if (statistics.RenderedObjectsCountPerThread.Length < maxBackgroundThreadsToUse + 1)
                    {
                        renderedObjectsCountPerThread = statistics.RenderedObjectsCountPerThread;
                        Array.Resize(ref renderedObjectsCountPerThread, maxBackgroundThreadsToUse + 1);
                        statistics.RenderedObjectsCountPerThread = renderedObjectsCountPerThread;
                    }


                    if (statistics.RenderTimePerThread == null)
                    {
                        statistics.RenderTimePerThread = new double[maxBackgroundThreadsToUse + 1]; // Add 1 for this thread
                    }
                    else if (statistics.RenderTimePerThread.Length < maxBackgroundThreadsToUse + 1)
                    {
                        renderingTimePerThread = statistics.RenderTimePerThread;
                        Array.Resize(ref renderingTimePerThread, maxBackgroundThreadsToUse + 1);
                        statistics.RenderTimePerThread = renderingTimePerThread;
                    }
                }

                if (maxBackgroundThreadsToUse > 0)
                {
                    // The names array keeps at least 8 slots. For example, 3 threads give 8 slots
                    // and 10 threads give 11.
                    if (_backgroundThreadRenderingContextNames == null || _backgroundThreadRenderingContextNames.Length < maxBackgroundThreadsToUse)
                        _backgroundThreadRenderingContextNames = new string[Math.Max(8, maxBackgroundThreadsToUse + 1)];

                    // Threads are set up first and then given the delegate. The delegate is
                    // created once and reused, so starting work in each frame does not allocate a
                    // new one.
                    _backgroundThreadsManager.SetupThreads(maxBackgroundThreadsToUse);


                    if (_backgroundTaskStartDelegate == null)
                        _backgroundTaskStartDelegate = new BackgroundTaskStartDelegate(BackgroundTasksTaskStart);

                    _backgroundThreadsManager.Execute(_backgroundTaskStartDelegate);
                }


                // Render on main thread
                int usedCount = 0;
                double timeBeforeMainThreadRendering = (statistics != null ? statistics.ElapsedTimeInMs : 0);

                StandardEffect standardEffect = defaultEffect as StandardEffect;

                int firstTaskIndex, lastTaskIndex;

                // When caching, the main thread records its share into its own deferred command
                // list through the same routine that the workers use, with thread index -1.
                if (useCachedCommandLists && standardRenderingCommandListManager != null)
                {
                    // Render the main thread's part into its own command list
                    BackgroundTasksTaskStart(-1);
                    usedCount += standardRenderingCommandListManager.commandListsCreated;
                }
                else
                {
                    // Otherwise the main thread pulls ranges with thread index -1 and draws them
                    // directly through the main rendering context until the distributor returns an
                    // empty range, where last is less than first. These draws happen before any
                    // background command list is executed.
                    while (true)
                    {
                        _workDistributor.GetNextRange(-1, out firstTaskIndex, out lastTaskIndex);
                        if (lastTaskIndex < firstTaskIndex)
                            break;

                        // The standard effect's remembered material flags are reset at each new
                        // range, because the range does not continue from the previous object
                        // drawn.
                        if (standardEffect != null)
                            standardEffect.ResetRenderableGeometryMaterialFlagsValue();

                        usedCount += RenderObjectsSequencial(mainRenderingContext, -1, renderingQueue, firstTaskIndex, lastTaskIndex, null, defaultEffect);
                    }
                }

                // Holds the main thread's own rendering time only, measured before the wait for
                // the background threads.
                double timeAfterStandardRendering = (statistics != null ? statistics.ElapsedTimeInMs - timeBeforeMainThreadRendering : 0);


                DateTime startTime;
                long startTicks;
                TimeSpan waitAllExecutionTime;

                if (maxBackgroundThreadsToUse > 0)
                {
                    startTime = DateTime.Now;
                    startTicks = startTime.Ticks;

                    // Blocks until every background task is done or MainThreadWaitTimeoutMs (2000
                    // ms by default) has passed.
                    bool allDone = _backgroundThreadsManager.WaitAll(MainThreadWaitTimeoutMs);

                    startTime = DateTime.Now;
                    waitAllExecutionTime = new TimeSpan(startTime.Ticks - startTicks);

                    // On a timeout with no debugger attached, UseMultiThreading is turned off for
                    // all later frames. With a debugger attached, timeouts are ignored, since
                    // breakpoints stall the workers.
                    if (!allDone)
                    {
                        if (!Debugger.IsAttached)
                        {
                            DXEngineLogger.ErrorFormat(Log, "WaitAll timeout reached ({0} ms) => disabling multi-threading! If this is expected and the timeout is too low, it can be increased by changing the static value of RenderObjectsRenderingStep.MainThreadWaitTimeoutMs.", new object[] { MainThreadWaitTimeoutMs });

                            UseMultiThreading = false;
                        }
                    }
                    else if (waitAllExecutionTime.TotalSeconds > 1 && !Debugger.IsAttached)
                    {
                        DXEngineLogger.WarnFormat(Log, "WaitAll time is more then one second: {0:0.##} ms (this means that main rendering thread is waiting unexpectedly long for BG threads to prepare the command lists)", new object[] { waitAllExecutionTime.TotalMilliseconds });
                    }
                }

                // After all threads are done, any remaining items mean that some objects of this
                // queue were not rendered in this frame. They are only logged.
                if (_workDistributor.RemainingWorkItems > 0)
                    DXEngineLogger.Warn(Log, "Not all WorkItems rendered after WaitAll - remaining items: " + _workDistributor.RemainingWorkItems.ToString());


                // Execute command lists - make sure we execute commands in proper order
                DeviceContext immediateContext = mainRenderingContext.DXDevice.ImmediateContext;

                int firstCommandListToRender;

                // Command lists are executed in ascending thread index. When caching, the main
                // thread's list (-1) comes first, matching the order of the ranges.
                if (useCachedCommandLists && standardRenderingCommandListManager != null)
                    firstCommandListToRender = -1; // start with the command list of the main thread
                else
                    firstCommandListToRender = 0;

                // Cached lists can be replayed after camera or light changes, so the current
                // camera and light data are packed here and written into each manager's constant
                // buffers instead of being recorded into the lists.
                if (useCachedCommandLists)
                {
                    _cameraConstants.ViewProjection = _cachedUsedCamera.GetViewProjection();
                    _cameraConstants.LightPosition = _cachedUsedCamera.GetCameraPosition();
                    _cameraConstants.DepthBias = _cachedUsedCamera.FarPlaneDistance;

                    // Scenes whose lights exceed simple lighting fill the full light buffer, which
                    // is allocated once with LightPacker.MaxLights entries. Other scenes fill only
                    // the compact lighting data.
                    if (LightPacker.ExceedsSimpleLighting(usedLightsList, mainRenderingContext.DXScene))
                    {
                        if (_lightsConstantBuffer == null)
                        {
                            _lightsConstantBuffer = new LightPacker.LightsConstantBuffer();
                            _lightsConstantBuffer.Lights = new LightPacker.LightData[LightPacker.MaxLights];
                        }

                        LightPacker.PackLightBuffer(usedLightsList, ref _lightsConstantBuffer);
                    }
                    else
                    {
                        LightPacker.PackLightingData(usedLightsList, ref _sceneLightingData);
                    }
                }

                // The loop runs from firstCommandListToRender up to maxBackgroundThreadsToUse - 1.
                // With caching and 3 background threads it visits -1, 0, 1 and 2.
                for (int i = firstCommandListToRender; i < maxBackgroundThreadsToUse; i++)
                {
                    ThreadRenderingContext cm = null;

                    if (i == -1)
                        cm = standardRenderingCommandListManager;
                    else
                        cm = GetBackgroundCommandListManager(renderingQueue, i); // i is here thread index

                    // A missing manager, such as the main-thread manager when not caching, is
                    // skipped.
                    if (cm == null)
                        continue;


                    if (useCachedCommandLists)
                    {
                        DeviceContext renderingDeviceContext = mainRenderingContext.DeviceContext;

                        // The buffers are updated through the main device context before the
                        // command list that reads them is executed on the immediate context.
                        cm.UpdatePerFrameCameraConstants(renderingDeviceContext, ref _cameraConstants);

                        // Each manager fills the buffer layout that SetupCommandListsObjects chose
                        // for it: the full light buffer or the directional lighting data.
                        if (cm.UseSuperShaderLights)
                            cm.UpdateLightsConstants(renderingDeviceContext, ref _lightsConstantBuffer);
                        else
                            cm.UpdateDirectionalLightsConstants(renderingDeviceContext, ref _sceneLightingData);
                    }

                    int usedCommandListCount = 0;
                    int usedCachedCommandListCount = 0;
                    int usedCachedCommandListRenderedObjectsCount = 0;

                    CachedCommandList commandListCache = cm.commandListCache;

                    if (commandListCache != null && commandListCache.Commands != null)
                    {
                        if (useCachedCommandLists && cm.perFrameCameraConstantBuffer != null)
                        {
                            // A list recorded in this frame counts as created. An older list
                            // counts as cached, and its covered objects are added. For example,
                            // FirstObjectIndex 100 and LastObjectIndex 199 add 100 objects.
                            if (commandListCache.FrameNumber == mainRenderingContext.FrameNumber)
                            {
                                // command list was created in this frame
                                usedCommandListCount++;
                            }
                            else
                            {
                                usedCachedCommandListCount++;
                                usedCachedCommandListRenderedObjectsCount += (commandListCache.LastObjectIndex - commandListCache.FirstObjectIndex + 1);
                            }
                        }
                        else
                        {
                            usedCommandListCount++;
                        }

                        // Passing false clears the immediate context's state to defaults after the
                        // list runs, as Direct3D 11 defines it. Because of that, the targets and
                        // viewport are bound again after this loop.
                        immediateContext.ExecuteCommandList(commandListCache.Commands, false);

                        // Without caching, each recorded list is used once and dropped after it
                        // has been executed.
                        if (!useCachedCommandLists)
                            commandListCache.Reset();
                    }


                    if (statistics != null)
                    {
                        // Per-thread figures are added only for background threads. The main
                        // thread's totals are added after the loop, at index 0.
                        if (i >= 0)
                        {
                            statistics.ReportStateChanges(cm.contextStatesManager);

                            if (statistics.UsedBackgroundThreadsCount < maxBackgroundThreadsToUse)
                                statistics.UsedBackgroundThreadsCount = maxBackgroundThreadsToUse;

                            statistics.RenderedObjectsCountPerThread[i + 1] += cm.commandListsCreated;
                            statistics.RenderTimePerThread[i + 1] += cm.ExecutionTimeMs;
                        }

                        statistics.CreatedCommandListsCount    += usedCommandListCount;
                        statistics.CachedCommandListsCount     += usedCachedCommandListCount;
                        statistics.CachedRenderedObjectsCount  += usedCachedCommandListRenderedObjectsCount;
                    }
                }


                // Stored after execution so that the next frame's reuse test can compare render
                // targets.
                _lastUsedRenderTargetView = mainRenderingContext.FinalRenderTargetView;


                // Reset main rendering context
                mainRenderingContext.ContextStatesManager.Reset(false);
                if (mainRenderingContext.CurrentDepthStencilView != null)
                    immediateContext.OutputMerger.SetRenderTargets(mainRenderingContext.CurrentDepthStencilView, mainRenderingContext.CurrentRenderTargetView);
                else
                    immediateContext.OutputMerger.SetRenderTargets(mainRenderingContext.CurrentRenderTargetView);

                immediateContext.Rasterizer.SetViewport(mainRenderingContext.CurrentViewport);


                // Statistics
                if (statistics != null)
                {
                    statistics.RenderedObjectsCountPerThread[0] += usedCount;
                    statistics.RenderTimePerThread[0] += timeAfterStandardRendering;
                }
            }


            // Runs on both the sequential and the threaded path, after all of this queue's draws
            // have been issued.
            if (renderingQueue.ClearDepthStencilBufferAfterRendering && mainRenderingContext.CurrentDepthStencilView != null)
                mainRenderingContext.DXDevice.ImmediateContext.ClearDepthStencilView(mainRenderingContext.CurrentDepthStencilView, DepthStencilClearFlags.Depth, 1, 0);
        }


        /// <summary>
        /// Brings the number of background managers for a queue to maxBackgroundThreadsToUse. It
        /// then refreshes the frame info of existing managers, and creates or refreshes the
        /// main-thread manager while caching, or removes it otherwise. currentBgcmCount is the
        /// count that RenderObjects found before this call.
        /// </summary>
        private void SetBackgroundCommandListManagersForRenderingQueue(RenderingContext mainRenderingContext, 
                                                                       RenderingQueue renderingQueue, 
                                                                       int maxBackgroundThreadsToUse, 
                                                                       bool useCachedCommandLists, 
                                                                       int currentBgcmCount, 
                                                                       bool hasCachedCommandLists, 
                                                                       ref ThreadRenderingContext standardRenderingCommandListManager)
        {
            bool isStatisticsEnabled = mainRenderingContext.DXScene.Statistics != null;

            if (currentBgcmCount != maxBackgroundThreadsToUse)
            {
                // New managers get the thread indices that follow the existing ones. For example,
                // going from 2 to 4 adds managers for threads 2 and 3.
                if (currentBgcmCount < maxBackgroundThreadsToUse)
                {
                    lock (_lockCreateBackgroundCommandListProperty)
                    {
                        for (int threadIndex = currentBgcmCount; threadIndex < maxBackgroundThreadsToUse; threadIndex++)
                            _backgroundCommandListManagers.Add(CreateBackgroundCommandListManager(mainRenderingContext, renderingQueue, threadIndex, useCachedCommandLists));
                    }
                }
                else if (maxBackgroundThreadsToUse == 0 && !useCachedCommandLists)
                {
                    ClearBackgroundContexts(renderingQueue);

                    currentBgcmCount = 0;
                    standardRenderingCommandListManager = null;
                }
                else
                {
                    // Dispose and remove the managers for threads that are not used anymore
                    lock (_lockCreateBackgroundCommandListProperty)
                    {
                        // The list is walked backwards, so RemoveAt does not shift entries that
                        // have not been visited yet.
                        for (int i = _backgroundCommandListManagers.Count - 1; i >= 0; i--)
                        {
                            if (_backgroundCommandListManagers[i].threadIndex >= maxBackgroundThreadsToUse && _backgroundCommandListManagers[i].renderingQueue == renderingQueue)
                            {
                                _backgroundCommandListManagers[i].Dispose();
                                _backgroundCommandListManagers.RemoveAt(i);
                            }
                        }
                    }

                    currentBgcmCount = maxBackgroundThreadsToUse;
                }
            }


            // Decides whether newly set up command-list objects use the full light buffer or the
            // compact lighting data.
            bool useSuperShaderLights = LightPacker.RequiresComplexLighting(mainRenderingContext.DXScene);

            // After growth, currentBgcmCount still holds the old count, so only the managers that
            // existed before are visited. New ones were configured when they were created.
            for (int threadIndex = 0; threadIndex < currentBgcmCount; threadIndex++)
            {
                ThreadRenderingContext cm = GetBackgroundCommandListManager(renderingQueue, threadIndex);
                if (cm == null)
                    continue;

                cm.isTimingEnabled = isStatisticsEnabled;
                cm.renderingContext.SetFrameInfo(mainRenderingContext.FrameNumber, mainRenderingContext.RenderReason);
                cm.renderingContext.CurrentViewport = mainRenderingContext.CurrentViewport;

                // This is true only after growth. The older managers then release their recorded
                // lists with Release(false).
                if (currentBgcmCount != maxBackgroundThreadsToUse)
                    cm.Release(false);

                // Command-list objects are set up only when caching starts with no recorded lists
                // present.
                if (useCachedCommandLists && !hasCachedCommandLists)
                    cm.SetupCommandListsObjects(useSuperShaderLights);
            }

            // While caching, the main thread needs its own manager (index -1) to record into. The
            // method returns early so that this manager is kept.
            if (useCachedCommandLists)
            {
                if (standardRenderingCommandListManager == null)
                {
                    standardRenderingCommandListManager = CreateBackgroundCommandListManager(mainRenderingContext, renderingQueue, -1, true);

                    lock (_lockCreateBackgroundCommandListProperty)
                    {
                        _backgroundCommandListManagers.Add(standardRenderingCommandListManager);
                    }
                }
                else
                {
                    standardRenderingCommandListManager.SetupCommandListsObjects(useSuperShaderLights);
                }

                standardRenderingCommandListManager.isTimingEnabled = isStatisticsEnabled;
                standardRenderingCommandListManager.renderingContext.SetFrameInfo(mainRenderingContext.FrameNumber, mainRenderingContext.RenderReason);
                return;
            }

            // Without caching, the main thread draws directly, so any main-thread manager left
            // over from a caching frame is removed and disposed.
            if (standardRenderingCommandListManager != null)
            {
                lock (_lockCreateBackgroundCommandListProperty)
                {
                    _backgroundCommandListManagers.Remove(standardRenderingCommandListManager);
                }

                standardRenderingCommandListManager.Dispose();
                standardRenderingCommandListManager = null;
            }
        }


        /// <summary>
        /// Builds a manager for one thread. It gets a new deferred device context, its own states
        /// manager and rendering context on the same scene and swap chain, and its own effect
        /// instance, so threads do not share an effect's per-frame state.
        /// </summary>
        private ThreadRenderingContext CreateBackgroundCommandListManager(RenderingContext mainRenderingContext, RenderingQueue renderingQueue, int threadIndex, bool useCachedCommandLists)
        {
            var device = mainRenderingContext.DXDevice;
            var scene = mainRenderingContext.DXScene;

            // The thread index is shown one-based in names. The main-thread manager (-1) becomes
            // "BG0" and thread 0 becomes "BG1".
            string threadCommanListName = "BG" + (threadIndex + 1).ToString();
            // In SharpDX, constructing a DeviceContext from a Device creates a deferred context.
            // Deferred contexts record commands into command lists instead of drawing immediately.
            DeviceContext deviceContext = new DeviceContext(device.Device);

            if (device.IsDebugDevice)
                deviceContext.DebugName = "DeviceContext_" + threadCommanListName;


            Effect effect = null;

            var pRenderingQueue = renderingQueue as RenderablePrimitiveRenderingQueue;
            if (pRenderingQueue != null)
            {
                // The effect type comes from the queue's AllowedEffectType. Only StandardEffect
                // and ThickLineEffect are handled, and any other queue causes the exception below.
                if (pRenderingQueue.AllowedEffectType == typeof(StandardEffect))
                    effect = new StandardEffect("StandardEffect_" + threadCommanListName);
                else if (pRenderingQueue.AllowedEffectType == typeof(ThickLineEffect))
                    effect = new ThickLineEffect("ThickLineEffect_" + threadCommanListName);
            }


            if (effect == null)
                throw new DXEngineException(renderingQueue.Name + " RenderingQueue is not supported for multi-threaded rendering (only RenderablePrimitiveRenderingQueue with AllowedEffectType set to StandardEffect or ThickLineEffect are supported).");


            effect.InitializeResources(device);


            var contextStatesManager    = new ContextStatesManager(device, deviceContext, threadCommanListName + "-ContextStatesManager");

            var renderingContext        = new RenderingContext(scene, deviceContext, contextStatesManager, mainRenderingContext.SwapChain, threadCommanListName + "-RenderingContext")
            {
                CurrentViewport = mainRenderingContext.CurrentViewport
            };


            var backgroundCommandListManager = new ThreadRenderingContext(threadIndex)
            {
                renderingQueue = renderingQueue,
                deviceContext = deviceContext,
                renderingContext = renderingContext,
                contextStatesManager = contextStatesManager,
                effect = effect,
                isTimingEnabled = (scene.Statistics != null)
            };


            // Caching managers also get the command-list objects, using the scene's current
            // lighting complexity.
            if (useCachedCommandLists)
            {
                bool useSuperShaderLights = LightPacker.RequiresComplexLighting(scene);
                backgroundCommandListManager.SetupCommandListsObjects(useSuperShaderLights);
            }

            return backgroundCommandListManager;
        }


        /// <summary>
        /// This method is called on background thread (or on the main thread with threadIndex -1 when using cached command lists)
        /// </summary>
        private void BackgroundTasksTaskStart(int threadIndex)
        {
            // Runs on a worker thread, or on the main thread with index -1 when caching. It reads
            // the volatile fields that RenderObjects set before starting the work, and returns at
            // once if no manager exists for this queue and index.
            ThreadRenderingContext cm = GetBackgroundCommandListManager(_cachedRenderingQueue, threadIndex);
            if (cm == null)
                return;

            cm.StartTiming();

            DeviceContext deferredContext   = cm.deviceContext;
            ContextStatesManager csm        = cm.contextStatesManager;
            RenderingContext rc             = cm.renderingContext;
            RenderingContext mrc            = _cachedRenderingContext;

            // The deferred context starts from a full reset in every frame, with the default
            // opaque depth-stencil state.
            csm.Reset(true);
            csm.DepthStencilState = rc.CommonStates.DefaultOpaqueDepthStencilState;
            
            // The back buffer, frame info, camera and virtual reality context are copied from the
            // main context, so this thread draws to the same targets with the same view.
            rc.SetBackBuffer(mrc.CurrentBackBuffer, mrc.CurrentBackBufferDescription, mrc.CurrentRenderTargetView, mrc.CurrentDepthStencilView, mrc.CurrentSupersamplingCount, true);
            rc.SetFrameInfo(mrc.FrameNumber, mrc.RenderReason);
            rc.UsedCamera = mrc.UsedCamera;
            rc.VirtualRealityContext = mrc.VirtualRealityContext;

            deferredContext.Rasterizer.SetViewport(mrc.CurrentViewport);

            if (mrc.CurrentDepthStencilView != null)
                deferredContext.OutputMerger.SetTargets(mrc.CurrentDepthStencilView, mrc.CurrentRenderTargetView);
            else
                deferredContext.OutputMerger.SetTargets(mrc.CurrentRenderTargetView);


            Effect effect = cm.effect;
            // This thread's own effect instance gets the per-frame camera and lights through its
            // own rendering context.
            effect.ApplyPerFrameSettings(_cachedUsedCamera, _cachedUsedLightsList, rc);

            StandardEffect standardEffect = effect as StandardEffect;

            RenderingQueue renderingQueue = cm.renderingQueue;

            int actionUsedCount = 0;
            int actionTasksCount = 0;

            CachedCommandList cachedCommandList = cm.commandListCache;

            int lastFirstRenderingTask = 0;
            int lastLastRenderingTask = 0;

            while (true)
            {
                int firstRenderingTask, lastRenderingTask;
                _workDistributor.GetNextRange(threadIndex, out firstRenderingTask, out lastRenderingTask);

                if (lastRenderingTask < firstRenderingTask)
                    break;


                // With static partitioning, a thread usually receives the same range as before. If
                // the stored list covers exactly that range, it is left for the main thread to
                // execute and nothing is recorded.
                if (cachedCommandList != null && cachedCommandList.Commands != null)
                {
                    // this exact CommandList was already created - it will be executed on the main thread
                    if (cachedCommandList.FirstObjectIndex == firstRenderingTask && cachedCommandList.LastObjectIndex == lastRenderingTask)
                        continue;

                    // this command list is different - free it and render again
                    cachedCommandList.Reset();
                }


                if (standardEffect != null)
                    standardEffect.ResetRenderableGeometryMaterialFlagsValue();


                // Objects are drawn with this thread's effect as the override.
                // RenderObjectsSequencial therefore ignores each material's own effect and the
                // step's OverrideEffect.
                int renderedObjectsCount = RenderObjectsSequencial(rc, threadIndex, renderingQueue, firstRenderingTask, lastRenderingTask, effect, null);

                // Only the last range taken is kept. That range is what Store saves as the list's
                // first and last object index.
                lastFirstRenderingTask = firstRenderingTask;
                lastLastRenderingTask = lastRenderingTask;

                actionUsedCount += renderedObjectsCount;
                actionTasksCount++;
            }


            // A command list is finished only when at least one object was drawn. If every range
            // matched its cached list, the earlier list stays as it is.
            if (actionUsedCount > 0)
            {
                CommandList commandList = deferredContext.FinishCommandList(false);

                if (cachedCommandList == null)
                {
                    cachedCommandList = new CachedCommandList(threadIndex);
                    cm.commandListCache = cachedCommandList;
                }

                // Stores the frame number, so RenderObjects can tell a newly recorded list from a
                // reused one.
                cachedCommandList.Store(threadIndex, rc.FrameNumber, lastFirstRenderingTask, lastLastRenderingTask, commandList, effect);


                if (mrc.DXDevice.IsDebugDevice)
                {
                    // The name slot is threadIndex + 1, so -1 maps to slot 0. A name is built once
                    // per slot and reused later.
                    int nameIndex = threadIndex + 1;

                    string threadContextName;
                    if (_backgroundThreadRenderingContextNames != null && _backgroundThreadRenderingContextNames.Length > nameIndex)
                        threadContextName = _backgroundThreadRenderingContextNames[nameIndex];
                    else
                        threadContextName = null;

                    if (threadContextName == null)
                    {
                        threadContextName = "CommandList_BG" + nameIndex.ToString();

                        if (_backgroundThreadRenderingContextNames != null && _backgroundThreadRenderingContextNames.Length > nameIndex)
                            _backgroundThreadRenderingContextNames[nameIndex] = threadContextName;
                    }

                    commandList.DebugName = threadContextName;
                }
            }

            // Holds the number of objects drawn and the number of ranges processed, which
            // RenderObjects reads for statistics after WaitAll.
            cm.commandListsCreated = actionUsedCount;
            cm.commandListsExecuted = actionTasksCount;

            cm.StopTiming();
        }

        /// <summary>
        /// Renders the objects from fromIndex to toIndex (inclusive) from the renderingQueue with the specified RenderingContext.
        /// </summary>
        private int RenderObjectsSequencial(RenderingContext contextToRenderWith, int threadIndex, RenderingQueue renderingQueue, int fromIndex, int toIndex, Effect overrideEffect, Effect defaultEffect)
        {
            // Counts only objects that were actually drawn, meaning visible, with a material and
            // an effect, and accepted by the filter.
            int usedCount = 0;

            Effect lastEffect = null;

            var state = contextToRenderWith.ContextStatesManager;
            CommonStates commonStates = contextToRenderWith.CommonStates;

            int frameNumber = contextToRenderWith.FrameNumber;

            ContextStatesManager.StateChangeType stateChangeRequiredType;

            // The first object of the range starts with cleared material flags, because this range
            // does not continue from the object drawn before it.
            renderingQueue[fromIndex].MaterialFlags = 0;


            // An explicit effect from a background thread takes precedence. The step's
            // OverrideEffect applies only on the main thread, because RenderObjects keeps
            // multi-threading off while it is set.
            if (overrideEffect == null && OverrideEffect != null)
                overrideEffect = OverrideEffect;


            // Fast path without a filter or an override. The slower loop below repeats the same
            // state handling and adds both checks.
            if (FilterObjectsFunction == null && overrideEffect == null)
            {
                for (int i = fromIndex; i <= toIndex; i++)
                {
                    RenderablePrimitiveBase renderableObject = renderingQueue[i];

                    Material material = renderableObject.OverrideMaterial ?? renderableObject.Material;
                    // Objects lacking the IsVisible flag, or with neither an override material nor
                    // a material, are skipped.
                    if ((renderableObject.RenderingFlags & RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags.IsVisible) == 0 || material == null)
                        continue;


                    Effect newEffect = material.Effect ?? defaultEffect;
                    if (newEffect == null)
                        continue;

                    // Per-frame settings are applied the first time an effect is used in this
                    // frame. This covers materials whose effect differs from the one applied in
                    // OnRun.
                    if (newEffect.LastUsedFrameNumber != frameNumber)
                        newEffect.ApplyPerFrameSettings(_cachedUsedCamera, _cachedUsedLightsList, contextToRenderWith);

                    stateChangeRequiredType = state.pendingStateChanges;

                    bool skipResettingStateOnSecondApply = false;
                    // When the effect changes and the pending changes reach OnEffectPass, or when
                    // the effect stays the same and they reach OnMeshTransform, default states are
                    // restored before applying the material, and the object's material flags are
                    // cleared after it.
                    if (lastEffect != newEffect)
                    {
                        if (stateChangeRequiredType >= ContextStatesManager.StateChangeType.OnEffectPass && lastEffect != null)
                        {
                            state.RestoreDefaultStates(commonStates, false);
                            skipResettingStateOnSecondApply = true;
                        }

                        lastEffect = newEffect;
                    }
                    else if (stateChangeRequiredType >= ContextStatesManager.StateChangeType.OnMeshTransform)
                    {
                        state.RestoreDefaultStates(commonStates, false);
                        skipResettingStateOnSecondApply = true;
                    }

                    newEffect.ApplyMaterial(material, renderableObject);

                    if (skipResettingStateOnSecondApply)
                        renderableObject.MaterialFlags = 0;

                    renderableObject.RenderGeometry(contextToRenderWith);
                    usedCount++;
                }
            }
            else
            {
                for (int i = fromIndex; i <= toIndex; i++)
                {
                    RenderablePrimitiveBase renderableObject = renderingQueue[i];

                    Material material = renderableObject.OverrideMaterial ?? renderableObject.Material;
                    if ((renderableObject.RenderingFlags & RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags.IsVisible) == 0 || material == null)
                        continue;


                    // Material flags are cleared before the filter is called, so a rejected object
                    // does not keep flags from an earlier draw.
                    if (FilterObjectsFunction != null)
                    {
                        renderableObject.MaterialFlags = 0;

                        if (!FilterObjectsFunction(renderableObject))
                            continue;
                    }


                    // priority 1: overrideEffect
                    Effect newEffect = overrideEffect;

                    // priority 2: material.Effect; priority 3: defaultEffect
                    if (newEffect == null)
                        newEffect = material.Effect ?? defaultEffect;


                    if (newEffect == null)
                        continue;

                    if (newEffect.LastUsedFrameNumber != frameNumber)
                        newEffect.ApplyPerFrameSettings(_cachedUsedCamera, _cachedUsedLightsList, contextToRenderWith);

                    stateChangeRequiredType = state.pendingStateChanges;

                    bool skipResettingStateOnSecondApply = false;
                    if (lastEffect != newEffect)
                    {
                        if (stateChangeRequiredType >= ContextStatesManager.StateChangeType.OnEffectPass && lastEffect != null)
                        {
                            state.RestoreDefaultStates(commonStates, false);
                            skipResettingStateOnSecondApply = true;
                        }

                        lastEffect = newEffect;
                    }
                    else if (stateChangeRequiredType >= ContextStatesManager.StateChangeType.OnMeshTransform)
                    {
                        state.RestoreDefaultStates(commonStates, false);
                        skipResettingStateOnSecondApply = true;
                    }

                    newEffect.ApplyMaterial(material, renderableObject);

                    // With a filter set, flags are always cleared after applying the material,
                    // because skipped objects break the sequence that the flags would rely on.
                    if (skipResettingStateOnSecondApply || FilterObjectsFunction != null)
                        renderableObject.MaterialFlags = 0;

                    renderableObject.RenderGeometry(contextToRenderWith);
                    usedCount++;
                }
            }

            // Default states are restored once at the end, so the next range or rendering step
            // starts from defaults.
            state.RestoreDefaultStates(commonStates, false);

            return usedCount;
        }
        
        /// <summary>
        /// Draws one later pass on the calling thread. The multipass effect has already been
        /// switched to this pass, and only objects whose effect is the default effect are drawn
        /// again.
        /// </summary>
        private void RenderObjectsForAdditionalPass(RenderingContext contextToRenderWith, RenderingQueue renderingQueue, ICamera usedCamera, List<ILight> usedLightsList, Effect defaultEffect)
        {
            var state = contextToRenderWith.ContextStatesManager;
            CommonStates commonStates = contextToRenderWith.CommonStates;

            int frameNumber = contextToRenderWith.FrameNumber;

            foreach (RenderablePrimitiveBase renderableObject in renderingQueue)
            {
                if ((renderableObject.RenderingFlags & RenderablePrimitiveBase.RenderablePrimitiveRenderingFlags.IsVisible) == 0)
                    continue;


                Material material = renderableObject.OverrideMaterial ?? renderableObject.Material;
                if (material == null)
                    continue;

                if (FilterObjectsFunction != null && !FilterObjectsFunction(renderableObject))
                    continue;

                Effect newEffect;
                // When OverrideEffect is set and is not the default effect, every object is
                // skipped by the check below, so later passes draw nothing.
                if (OverrideEffect != null)
                {
                    newEffect = OverrideEffect;
                }
                else
                {
                    newEffect = material.Effect ?? defaultEffect;

                    // Per-frame settings are applied here only for material or default effects.
                    // OverrideEffect received them in OnRun.
                    if (newEffect.LastUsedFrameNumber != frameNumber)
                        newEffect.ApplyPerFrameSettings(usedCamera, usedLightsList, contextToRenderWith);
                }


                // Only objects rendered with the multipass effect are rendered in additional passes
                if (newEffect != defaultEffect)
                    continue;

                // Default states are restored only when the pending changes are above
                // OnMeshTransform.
                if (state.pendingStateChanges > ContextStatesManager.StateChangeType.OnMeshTransform)
                    state.RestoreDefaultStates(commonStates, false);

                // Flags are cleared both before and after drawing, so this pass neither uses nor
                // leaves material-flag state from other draws.
                renderableObject.MaterialFlags = 0;

                newEffect.ApplyMaterial(material, renderableObject);
                renderableObject.RenderGeometry(contextToRenderWith);

                renderableObject.MaterialFlags = 0;
            }
        }

        /// <summary>
        /// Gets a manager for the specified threadIndex and renderingQueue.
        /// If no manager is created yet, then null is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ThreadRenderingContext GetBackgroundCommandListManager(RenderingQueue renderingQueue, int threadIndex)
        {
            // This is a linear search under the lock. Callers get null when no manager exists for
            // this queue and thread index, with -1 for the main-thread manager.
            ThreadRenderingContext backgroundCommandListManager = null;

            lock (_lockCreateBackgroundCommandListProperty)
            {
                for (var i = 0; i < _backgroundCommandListManagers.Count; i++)
                {
                    if (_backgroundCommandListManagers[i].threadIndex == threadIndex && _backgroundCommandListManagers[i].renderingQueue == renderingQueue)
                    {
                        backgroundCommandListManager = _backgroundCommandListManagers[i];
                        break;
                    }
                }
            }

            return backgroundCommandListManager;
        }

        /// <summary>
        /// Adds the execution time of this rendering step to the DrawRenderTimeMs.
        /// </summary>
        /// <param name="stepExecutionTimeInMilliseconds">execution time of this step</param>
        /// <param name="renderingStatistics">RenderingStatistics</param>
        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            // The time of the whole step, including the wait for background threads, is added to
            // the draw time.
            renderingStatistics.DrawRenderTimeMs += stepExecutionTimeInMilliseconds;
        }

        /// <summary>
        /// ToString method
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            // Only overrides and filters that are set are appended. Disposed state objects are
            // left out, and a state without a DebugName shows as "set".
            string message = base.ToString();

            if (OverrideEffect != null)
                message += "  OverrideEffect: " + OverrideEffect.Name + ";";

            if (OverrideStandardEffect != null)
                message += "  OverrideStandardEffect: " + OverrideStandardEffect.Name + ";";

            if (OverrideBlendState != null && !OverrideBlendState.IsDisposed)
                message += "  OverrideBlendState: " + (OverrideBlendState.DebugName ?? "set") + ";";

            if (OverrideDepthStencilState != null && !OverrideDepthStencilState.IsDisposed)
                message += "  OverrideDepthStencilState: " + (OverrideDepthStencilState.DebugName ?? "set") + ";";

            if (OverrideRasterizerState != null && !OverrideRasterizerState.IsDisposed)
                message += "  OverrideRasterizerState: " + (OverrideRasterizerState.DebugName ?? "set") + ";";

            if (FilterRenderingQueuesFunction != null)
                message += "  FilterRenderingQueuesFunction set;";

            if (FilterObjectsFunction != null)
                message += "  FilterObjectsFunction set;";

            if (FilterLightsFunction != null)
                message += "  FilterLightsFunction set;";

            return message;
        }


        /// <summary>
        /// Releases the recorded lists of every manager of one queue without removing the managers.
        /// fullRelease is passed on to each manager's Release.
        /// </summary>
        private void ReleaseCommandLists(RenderingQueue renderingQueue, bool fullRelease = true)
        {
            lock (_lockCreateBackgroundCommandListProperty)
            {
                int managersCount = _backgroundCommandListManagers.Count;
                for (int i = 0; i < managersCount; i++)
                {
                    ThreadRenderingContext cm = _backgroundCommandListManagers[i];
                    if (cm.renderingQueue == renderingQueue)
                        cm.Release(fullRelease);
                }
            }
        }

        /// <summary>
        /// A null queue disposes and removes the managers of all queues. Otherwise only those of
        /// the given queue are removed.
        /// </summary>
        internal void ClearBackgroundContexts(RenderingQueue renderingQueue = null)
        {
            lock (_lockCreateBackgroundCommandListProperty)
            {
                int managersCount = _backgroundCommandListManagers.Count;
                if (managersCount == 0)
                    return;

                lock (_lockCreateBackgroundCommandListProperty)
                {
                    // The list is walked backwards, so RemoveAt does not shift entries that have
                    // not been visited yet.
                    for (int i = managersCount - 1; i >= 0; i--)
                    {
                        if (renderingQueue == null || _backgroundCommandListManagers[i].renderingQueue == renderingQueue)
                        {
                            _backgroundCommandListManagers[i].Dispose();
                            _backgroundCommandListManagers.RemoveAt(i);
                        }
                    }
                }

                // Clearing the stored render target means the next cached render does not match
                // it, so recorded lists are not reused.
                _lastUsedRenderTargetView = null;
            }
        }

        /// <summary>
        /// Disposes the resources used by this rendering step.
        /// </summary>
        /// <param name="disposing">true when called from Dispose method, false when called from finalizer</param>
        protected override void Dispose(bool disposing)
        {
            // Managers are disposed in both cases. The list is cleared and the overrides and
            // filter delegates are dropped only when called from Dispose.
            lock (_lockCreateBackgroundCommandListProperty)
            {
                for (int i = 0; i < _backgroundCommandListManagers.Count; i++)
                    _backgroundCommandListManagers[i].Dispose();

                if (disposing)
                {
                    _backgroundCommandListManagers.Clear();

                    OverrideEffect = null;
                    OverrideStandardEffect = null;

                    OverrideBlendState = null;
                    OverrideDepthStencilState = null;
                    OverrideRasterizerState = null;

                    FilterRenderingQueuesFunction = null;
                    FilterObjectsFunction = null;
                    FilterLightsFunction = null;
                }
            }

            // The base class is disposed after this step's own resources.
            base.Dispose(disposing);
        }
    }
}
