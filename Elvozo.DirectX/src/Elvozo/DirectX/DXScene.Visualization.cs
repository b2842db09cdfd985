/*
 * Keeps the ordered rendering queues, the scene's dirty-flag bookkeeping and the per-frame
 * preparation that runs before rendering. Scene nodes report changes through
 * OnSceneNodeDirtyFlags, which turns them into ChangeNotifications in _dirtyFlags. Update then
 * refreshes the node tree, and UpdateStateInfoBeforeRender uses the same flags to rebuild or
 * refresh the queues, toggle post-processing and update the camera. Camera near and far planes are
 * derived by transforming the scene's bounding-box corners into view space (CalculateCameraPlanes,
 * CalculateViewDepthRange), then widened and validated (AdjustCameraPlanes, AreCameraPlanesValid).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using SharpDX;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Effects;

namespace Elvozo.DirectX
{
    public partial class DXScene
    {
        #region Rendering queues

        /// <summary>
        /// Creates the eight default queues in rendering order: Background, ComplexGeometry,
        /// StandardGeometry, OtherGeometry, LineGeometry, Foreground, Transparent, Overlay. The
        /// line and standard queues accept only their effect type, given as the last constructor
        /// argument. The final sorting state of every queue comes from the two Set calls below,
        /// which apply the current scene settings.
        /// </summary>
        private void CreateDefaultRenderingQueues()
        {
            BackgroundRenderingQueue       = new RenderingQueue("Background", false, false);
            ComplexGeometryRenderingQueue  = new RenderablePrimitiveRenderingQueue("ComplexGeometry", false, false, null);
            // The property is typed RenderablePrimitiveRenderingQueue, but the instance is a
            // MaterialSortedRenderingQueue. The material-sorting setting therefore applies to line
            // geometry as well.
            LineGeometryRenderingQueue     = new MaterialSortedRenderingQueue("LineGeometry", true, false, typeof(ThickLineEffect));
            StandardGeometryRenderingQueue = new MaterialSortedRenderingQueue("StandardGeometry", true, false, typeof(StandardEffect));
            OtherGeometryRenderingQueue    = new MaterialSortedRenderingQueue("OtherGeometry", false, false, null);
            ForegroundRenderingQueue       = new RenderingQueue("Foreground", false, false);
            TransparentRenderingQueue      = new CameraDistanceSortedRenderingQueue("Transparent", true);
            OverlayRenderingQueue          = new RenderingQueue("Overlay", false, false);

            // The obsolete property is the same object as OtherGeometryRenderingQueue, not a
            // separate queue.
            GeometryRenderingQueue = OtherGeometryRenderingQueue;

            StandardGeometryRenderingQueue.IsSortingEnabled = false;

            _renderingQueues = new List<RenderingQueue>(8);
            _renderingQueues.Add(BackgroundRenderingQueue);
            _renderingQueues.Add(ComplexGeometryRenderingQueue);
            _renderingQueues.Add(StandardGeometryRenderingQueue);
            _renderingQueues.Add(OtherGeometryRenderingQueue);
            _renderingQueues.Add(LineGeometryRenderingQueue);
            _renderingQueues.Add(ForegroundRenderingQueue);
            _renderingQueues.Add(TransparentRenderingQueue);
            _renderingQueues.Add(OverlayRenderingQueue);

            // This runs from InitializeDXScene after both sorting fields have their defaults,
            // material sorting on and transparency sorting off.
            SetMaterialSortingForRenderingQueues(IsMaterialSortingEnabled);
            SetTransparencySortingForRenderingQueues(IsTransparencySortingEnabled);

            // The read-only wrapper hides the list from callers. The add and remove methods
            // rebuild it after every change.
            RenderingQueues = new ReadOnlyCollection<RenderingQueue>(_renderingQueues);
        }

        /// <summary>
        /// Returns true only if at least one material-sorted queue actually changed. The
        /// IsMaterialSortingEnabled setter uses this to decide whether to raise OtherChange, which
        /// makes UpdateStateInfoBeforeRender rebuild the queues.
        /// </summary>
        private bool SetMaterialSortingForRenderingQueues(bool isSortingEnabled)
        {
            bool isChanged = false;

            for (int i = 0; i < _renderingQueues.Count; i++)
            {
                var materialSortedRenderingQueue = _renderingQueues[i] as MaterialSortedRenderingQueue;
                if (materialSortedRenderingQueue != null && materialSortedRenderingQueue.IsSortingEnabled != isSortingEnabled)
                {
                    materialSortedRenderingQueue.IsSortingEnabled = isSortingEnabled;
                    isChanged = true;
                }
            }

            return isChanged;
        }

        /// <summary>
        /// Same as the material version, but for camera-distance-sorted queues such as
        /// TransparentRenderingQueue.
        /// </summary>
        private bool SetTransparencySortingForRenderingQueues(bool isSortingEnabled)
        {
            bool isChanged = false;

            for (int i = 0; i < _renderingQueues.Count; i++)
            {
                var cameraDistanceSortedRenderingQueue = _renderingQueues[i] as CameraDistanceSortedRenderingQueue;
                if (cameraDistanceSortedRenderingQueue != null && cameraDistanceSortedRenderingQueue.IsSortingEnabled != isSortingEnabled)
                {
                    cameraDistanceSortedRenderingQueue.IsSortingEnabled = isSortingEnabled;
                    isChanged = true;
                }
            }

            return isChanged;
        }

        #endregion

        #region Settings methods
        /// <summary>
        /// NotifyChange method adds the specified change to the dirty flags. The dirty flags are used in RenderScene method to determine if rendering is required.
        /// </summary>
        /// <param name="changeType">ChangeNotifications</param>
        public void NotifyChange(ChangeNotifications changeType)
        {
            // Flags accumulate with OR until RenderSingleScene clears them after a frame, so
            // several changes between two frames lead to one render.
            _dirtyFlags |= changeType;
        }

        /// <summary>
        /// NotifyChange method adds the specified change to the dirty flags. The dirty flags are used in RenderScene method to determine if rendering is required.
        /// </summary>
        /// <param name="changeType">ChangeNotifications</param>
        /// <param name="changedObject">changed object</param>
        public void NotifyChange(ChangeNotifications changeType, object changedObject)
        {
            // The changed object is not used; only the flag is recorded.
            _dirtyFlags |= changeType;
        }

        /// <summary>
        /// The raw node flags are kept in sceneNodeDirtyFlags, and each node flag is translated
        /// into the scene-level flag that drives the update. For example, ChildAdded becomes
        /// SceneNodesCountChanged, which makes UpdateStateInfoBeforeRender rebuild every queue.
        /// IsVisibleChanged becomes SceneNodesVisibilityChanged, which only resets cached material
        /// flags unless that flag is also part of NodeDirtyFlagsMask.
        /// </summary>
        internal void OnSceneNodeDirtyFlags(SceneNode.SceneNodeDirtyFlags dirtyFlags)
        {
            sceneNodeDirtyFlags |= dirtyFlags;

            ChangeNotifications changeNotifications = ChangeNotifications.None;

            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.RenderingPrimitiveDirty) != 0)
                changeNotifications |= ChangeNotifications.RenderingPrimitiveDirty;
            // A change to a node's own transform, to a parent transform or directly to a world
            // matrix all require the world matrices to be recomputed in Update.
            if ((dirtyFlags & (SceneNode.SceneNodeDirtyFlags.TransformChanged | SceneNode.SceneNodeDirtyFlags.ParentTransformChanged | SceneNode.SceneNodeDirtyFlags.WorldMatrixChanged)) != 0)
                changeNotifications |= ChangeNotifications.SceneNodesWorldMatrixChanged;
            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.MaterialChanged) != 0)
                changeNotifications |= ChangeNotifications.MaterialPropertiesChanged;
            if ((dirtyFlags & (SceneNode.SceneNodeDirtyFlags.BoundsChanged | SceneNode.SceneNodeDirtyFlags.ChildBoundsChanged)) != 0)
                changeNotifications |= ChangeNotifications.SceneBoundsChanged;

            if ((dirtyFlags & (SceneNode.SceneNodeDirtyFlags.ParentChanged | SceneNode.SceneNodeDirtyFlags.ChildAdded | SceneNode.SceneNodeDirtyFlags.ChildRemoved)) != 0)
                changeNotifications |= ChangeNotifications.SceneNodesCountChanged;

            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.ChildMoved) != 0)
                changeNotifications |= ChangeNotifications.SceneNodesPositionChanged;
            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.MeshChanged) != 0)
                changeNotifications |= ChangeNotifications.MeshChanged;
            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.MeshVertexBufferDataChanged) != 0)
                changeNotifications |= ChangeNotifications.MeshVertexBufferDataChanged;
            if ((dirtyFlags & (SceneNode.SceneNodeDirtyFlags.MaterialPropertiesChanged | SceneNode.SceneNodeDirtyFlags.MeshIndexBufferDataChanged)) != 0)
                changeNotifications |= ChangeNotifications.RenderingPrimitivePropertiesChanged;
            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.IsVisibleChanged) != 0)
                changeNotifications |= ChangeNotifications.SceneNodesVisibilityChanged;

            // Any flag inside NodeDirtyFlagsMask also sets SceneNodesPropertiesChanged, which is
            // one of the flags that force a full queue rebuild.
            if ((dirtyFlags & SceneNode.SceneNodeDirtyFlags.NodeDirtyFlagsMask) != 0)
                changeNotifications |= ChangeNotifications.SceneNodesPropertiesChanged;

            _dirtyFlags |= changeNotifications;
        }


        /// <summary>
        /// Returns true if any of the specified flags is set in the dirty flags.
        /// </summary>
        /// <param name="flags">ChangeNotifications</param>
        /// <returns>true if any of the flags is set</returns>
        public bool HasDirtyFlag(ChangeNotifications flags)
        {
            // Returns true when any one of the given bits is set, not only when all of them are.
            return ((_dirtyFlags & flags) != 0);
        }

        /// <summary>
        /// Clears the specified flags from the dirty flags.
        /// </summary>
        /// <param name="changeTypeToClear">ChangeNotifications</param>
        protected void ClearChangeFlag(ChangeNotifications changeTypeToClear)
        {
            _dirtyFlags &= ~changeTypeToClear;
        }

        /// <summary>
        /// Update method updates the SceneNodes, shadow rendering providers, world matrices and bounds of the scene.
        /// </summary>
        public void Update()
        {
            // Does nothing before initialization. It may only run on the creating thread, like
            // RenderScene, which it can be called from.
            if (!IsInitialized)
                return;

            if (!IsOnMainRenderThread())
                throw new DXEngineException("DXScene.RenderScene can be only executed on the main rendering thread (the thread that was used to create the DXScene).");

            // With no RootNode only the last-updated frame number is recorded.
            if (RootNode != null)
            {
                // Measure performance of updating SceneNodes
                if (DXDiagnostics.IsCollectingStatistics)
                {
                    // Mesh upload counters are reset here and read and reset again by
                    // RenderSingleScene after the frame, so they cover one update and one render.
                    this.DXDevice.IsMeasuringMeshUpdateStatistics = true;
                    this.DXDevice.MeshUpdatesCount = 0;
                    this.DXDevice.MeshBytesUploaded = 0;

                    // The stopwatch is created once and restarted on later updates. When
                    // statistics are off it is dropped and the update time reads 0.
                    if (_updateSceneNodesStopwatch == null)
                    {
                        _updateSceneNodesStopwatch = new Stopwatch();
                        _updateSceneNodesStopwatch.Start();
                    }
                    else
                    {
                        _updateSceneNodesStopwatch.Restart();
                    }
                }
                else
                {
                    _updateSceneNodesDurationTimeMs = 0;
                    _updateSceneNodesStopwatch = null;
                }


                try
                {
                    RootNode.Update();
                }
                catch (SharpDX.SharpDXException exc)
                {
                    // Update can run inside RenderSingleScene, so the rendering flag is cleared
                    // before device-removal handling, which may raise DeviceRemoved handlers.
                    _isRendering = false;

                    // Device can be removed with changes in graphic card driver
                    if (exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceRemoved || exc.ResultCode == SharpDX.DXGI.ResultCode.DeviceReset)
                    {
                        // A handled removal returns without updating matrices or bounds, and
                        // _lastFrameNumber is not updated. An unhandled one throws from
                        // HandleDeviceRemoved.
                        HandleDeviceRemoved("Device removed in RootNode.Update", exc);
                        
                        return;
                    }
                    
                    DXEngineLogger.ErrorExceptionWithId(Logger, Id, "Unhandled exception in RootNode.Update: " + exc.Message, exc);
                    throw;
                }
                catch (Exception exc)
                {
                    DXEngineLogger.ErrorExceptionWithId(Logger, Id, "Unhandled exception in RootNode.Update: " + exc.Message, exc);
                    throw;
                }


                // Providers are updated in registration order. A failure is logged with its index
                // and rethrown, so the providers after it are not updated.
                if (_shadowRenderingProviders != null)
                {
                    for (int i = 0; i < _shadowRenderingProviders.Count; i++)
                    {
                        try
                        {
                            _shadowRenderingProviders[i].Update();
                        }
                        catch (Exception exc)
                        {
                            DXEngineLogger.ErrorExceptionWithId(Logger, Id, string.Format("Unhandled exception in _shadowRenderingProviders[{0}].Update: {1}", i, exc.Message), exc);
                            throw;
                        }
                    }
                }


                try
                {
                    // World matrices are recomputed only when positions or world matrices changed,
                    // judged by the scene flags collected through OnSceneNodeDirtyFlags.
                    if ((_dirtyFlags & (ChangeNotifications.SceneNodesPositionChanged | ChangeNotifications.SceneNodesWorldMatrixChanged)) != 0)
                        RootNode.UpdateWorldMatrix(false);
                }
                catch (Exception exc)
                {
                    DXEngineLogger.ErrorExceptionWithId(Logger, Id, "Unhandled exception in RootNode.Update: " + exc.Message, exc);
                    throw;
                }


                // Update bounds
                if ((RootNode.DirtyFlags & (SceneNode.SceneNodeDirtyFlags.ChildAdded | SceneNode.SceneNodeDirtyFlags.ChildRemoved | SceneNode.SceneNodeDirtyFlags.ChildMoved | SceneNode.SceneNodeDirtyFlags.TransformChanged | SceneNode.SceneNodeDirtyFlags.ChildBoundsChanged)) != 0)
                {
                    // Local bounds are recomputed when the root's flags show added, removed or
                    // moved children, a transform change or changed child bounds.
                    // RenderSingleScene clears these node flags after the frame through
                    // CleanAllDirtyFlags.
                    try
                    {
                        RootNode.UpdateBounds(false);
                    }
                    catch (Exception exc)
                    {
                        DXEngineLogger.ErrorExceptionWithId(Logger, Id, "Unhandled exception in RootNode.UpdateBounds: " + exc.Message, exc);
                        throw;
                    }
                }

                // Update world bounds
                if ((RootNode.DirtyFlags & (SceneNode.SceneNodeDirtyFlags.ParentChanged | SceneNode.SceneNodeDirtyFlags.TransformChanged | SceneNode.SceneNodeDirtyFlags.ParentTransformChanged | SceneNode.SceneNodeDirtyFlags.WorldMatrixChanged | SceneNode.SceneNodeDirtyFlags.BoundsChanged | SceneNode.SceneNodeDirtyFlags.ChildBoundsChanged)) != 0)
                {
                    // World bounds need a wider set of flags, since a parent or world-matrix
                    // change moves a node's bounds in world space without changing its local
                    // bounds.
                    try
                    {
                        RootNode.UpdateWorldBoundingBox(false);
                    }
                    catch (Exception exc)
                    {
                        DXEngineLogger.ErrorExceptionWithId(Logger, Id, "Unhandled exception in RootNode.UpdateWorldBoundingBox: " + exc.Message, exc);
                        throw;
                    }
                }

                // Changed root bounds raise SceneBoundsChanged, which makes
                // ApplyCameraPlanesOptimization recalculate the near and far planes. The license
                // check runs once per process because _isLicenseChecked is static.
                if ((RootNode.DirtyFlags & SceneNode.SceneNodeDirtyFlags.BoundsChanged) != 0)
                {
                    NotifyChange(ChangeNotifications.SceneBoundsChanged);

                    if (!_isLicenseChecked)
                    {
                        LicenseStatus.Trial.CheckLicense();
                        _isLicenseChecked = true;
                    }
                }


                if (_updateSceneNodesStopwatch != null)
                {
                    _updateSceneNodesStopwatch.Stop();
                    _updateSceneNodesDurationTimeMs = _updateSceneNodesStopwatch.Elapsed.TotalMilliseconds;
                }
            }

            // Remember the frame number of the last update so that RenderScene knows that the scene was already updated
            if (this.RenderingContext != null)
                _lastFrameNumber = FrameNumber;
        }

        /// <summary>
        /// The UpdateStateInfoBeforeRender method is called by the RenderScene before rendering each frame.
        /// This method updates RenderingQueues, post processing and the camera.
        /// </summary>
        /// <returns>true if rendering is required</returns>
        private bool UpdateStateInfoBeforeRender(bool forceUpdate)
        {
            // Called once per frame before rendering. It disposes pending nodes, rebuilds or
            // refreshes the queues, toggles post-processing and updates the camera. It returns
            // true whenever any dirty flag was set on entry or forceUpdate is true.
            Stopwatch updateRenderingQueuesStopWatch;
            if (DXDiagnostics.IsCollectingStatistics)
            {
                updateRenderingQueuesStopWatch = new Stopwatch();
                updateRenderingQueuesStopWatch.Start();
            }
            else
            {
                _updateStateInfoDurationTimeMs = 0;
                updateRenderingQueuesStopWatch = null;
            }


            // Nodes queued for disposal are disposed before the queues are rebuilt, so none of
            // them is collected again.
            RemoveAllDisposableSceneNodes();


            // Save _dirtyFlags because we may modify it in this method
            ChangeNotifications dirtyFlags = _dirtyFlags;

            // A child scene has no queues of its own (_renderingQueues stays null), so it skips
            // the queue update here.
            if (_renderingQueues != null)
            {
                // A forced update, or any change that can add, remove or re-material renderable
                // objects, rebuilds every queue from the scene tree.
                if (forceUpdate || (_dirtyFlags & (ChangeNotifications.IsEnabledChanged |
                                                   ChangeNotifications.MaterialPropertiesChanged |
                                                   ChangeNotifications.SceneNodesCountChanged |
                                                   ChangeNotifications.SceneNodesPositionChanged |
                                                   ChangeNotifications.SceneNodesPropertiesChanged |
                                                   ChangeNotifications.RenderingPrimitiveDirty |
                                                   ChangeNotifications.MeshChanged |
                                                   ChangeNotifications.OtherChange)) != 0)
                {
                    CreateRenderingQueues();
                }
                else if ((_dirtyFlags & (ChangeNotifications.SceneNodesVisibilityChanged | ChangeNotifications.SceneNodesWorldMatrixChanged)) != 0)
                {
                    // When only visibility or world matrices are changed, only the cached material flags need to be reset
                    List<RenderingQueue> renderingQueues = _renderingQueues;
                    // When only visibility or world matrices changed, the queue contents stay
                    // valid and only the cached material flags are reset. This is much cheaper
                    // than a rebuild.
                    for (int i = 0; i < renderingQueues.Count; i++)
                        renderingQueues[i].ResetCachedMaterialFlags();
                }
            }

            // Post-processing runs only when at least one post process exists. Disabling the group
            // also disposes it.
            if (forceUpdate || (_dirtyFlags & ChangeNotifications.PostProcessChanged) != 0)
            {
                if (DefaultRenderPostProcessingRenderingStepsGroup != null)
                {
                    if (this.PostProcesses != null && this.PostProcesses.Count > 0)
                    {
                        DefaultRenderPostProcessingRenderingStepsGroup.IsEnabled = true;
                    }
                    else
                    {
                        DefaultRenderPostProcessingRenderingStepsGroup.IsEnabled = false;
                        DefaultRenderPostProcessingRenderingStepsGroup.Dispose();
                    }
                }
            }

            if (Camera != null)
            {
                // The camera is updated first so its view is current for the plane calculation.
                // When the planes change, it is updated a second time to rebuild the projection.
                Camera.Update(forceUpdate);

                // Calculate near and far planes and call Update for camera again
                if (ApplyCameraPlanesOptimization())
                {
                    // Recalculate projection matrix
                    Camera.Update(forceUpdate);
                }
            }

            bool isRenderingRequired;
            // The decision uses the flags saved on entry, so the result does not depend on
            // anything this method changes.
            if (dirtyFlags != ChangeNotifications.None || forceUpdate)
                isRenderingRequired = true;
            else
                isRenderingRequired = false;

            if (updateRenderingQueuesStopWatch != null)
            {
                updateRenderingQueuesStopWatch.Stop();
                _updateStateInfoDurationTimeMs = updateRenderingQueuesStopWatch.Elapsed.TotalMilliseconds;
            }

            return isRenderingRequired;
        }

        /// <summary>
        /// Every queue, including custom ones added through AddRenderingQueueAfter or
        /// AddRenderingQueueBefore, is emptied and then refilled by walking the tree from RootNode.
        /// </summary>
        private void CreateRenderingQueues()
        {
            List<RenderingQueue> renderingQueues = _renderingQueues;
            SceneNode rootNode = this.RootNode;

            for (int i = 0; i < renderingQueues.Count; i++)
                renderingQueues[i].Clear();

            CreateRenderingQueuesRecursive(rootNode);

            if (DXDiagnostics.IsCollectingStatistics && Statistics != null)
                Statistics.RenderingQueuesRecreateCount++;
        }

        /// <summary>
        /// An ObjectNode collects its own renderable objects. When its
        /// IsAutomaticallyCollectingRenderableObjectsForChildNodes is false, this walk does not
        /// visit its children. Other node types are only descended through.
        /// </summary>
        private static void CreateRenderingQueuesRecursive(SceneNode sceneNode)
        {
            if (sceneNode == null)
                return;

            // ObjectNode adds its renderable objects to the RenderingQueues
            var objectNode = sceneNode as ObjectNode;
            if (objectNode != null)
            {
                objectNode.CollectRenderableObjects();
                if (!objectNode.IsAutomaticallyCollectingRenderableObjectsForChildNodes)
                    return;
            }

            ReadOnlyCollection<SceneNode> childNodes = sceneNode.ChildNodes;
            if (childNodes != null)
            {
                int count = childNodes.Count;
                
                for (int i = 0; i < count; i++)
                    CreateRenderingQueuesRecursive(childNodes[i]);
            }
        }

        /// <summary>
        /// Adds new RenderingQueue after afterRenderingQueue. When afterRenderingQueue is null, the new queue is added after the first queue.
        /// </summary>
        /// <param name="newRenderingQueue">new RenderingQueue</param>
        /// <param name="afterRenderingQueue">existing RenderingQueue</param>
        public void AddRenderingQueueAfter(RenderingQueue newRenderingQueue, RenderingQueue afterRenderingQueue)
        {
            // Duplicates throw, and the new queue takes the scene's current sorting settings. A
            // null anchor gives index 0, so the queue goes after the first queue, which is
            // Background by default. For example, with the eight default queues, after
            // StandardGeometry (index 2) inserts at index 3. After the last queue, or into an
            // empty list with a null anchor, it is appended.
            if (_renderingQueues.Contains(newRenderingQueue))
                throw new ArgumentException("newRenderQueue is already added to RenderingQueues", "newRenderingQueue");

            var materialSortedRenderingQueue = newRenderingQueue as MaterialSortedRenderingQueue;
            if (materialSortedRenderingQueue != null)
                materialSortedRenderingQueue.IsSortingEnabled = this.IsMaterialSortingEnabled;

            var cameraDistanceSortedRenderingQueue = newRenderingQueue as CameraDistanceSortedRenderingQueue;
            if (cameraDistanceSortedRenderingQueue != null)
                cameraDistanceSortedRenderingQueue.IsSortingEnabled = this.IsTransparencySortingEnabled;

            int index;
            if (afterRenderingQueue == null)
                index = 0;
            else
                index = _renderingQueues.IndexOf(afterRenderingQueue);

            // A non-null anchor that is not in the list gives -1 and throws.
            if (index == -1)
                throw new ArgumentException("afterRenderQueue does not exist in the RenderingQueues", "afterRenderingQueue");


            if (_renderingQueues.Count == 0 || index == _renderingQueues.Count - 1)
                _renderingQueues.Add(newRenderingQueue);
            else
                _renderingQueues.Insert(index + 1, newRenderingQueue);

            // build read only
            RenderingQueues = new ReadOnlyCollection<RenderingQueue>(_renderingQueues);
        }

        /// <summary>
        /// Adds new RenderingQueue before beforeRenderingQueue
        /// </summary>
        /// <param name="newRenderingQueue">new RenderingQueue</param>
        /// <param name="beforeRenderingQueue">existing RenderingQueue</param>
        public void AddRenderingQueueBefore(RenderingQueue newRenderingQueue, RenderingQueue beforeRenderingQueue)
        {
            // The new queue takes the anchor's index and pushes the anchor and everything after it
            // one place later, so it renders just before the anchor.
            if (_renderingQueues.Contains(newRenderingQueue))
                throw new ArgumentException("newRenderQueue is already added to RenderingQueues", "newRenderingQueue");

            var materialSortedRenderingQueue = newRenderingQueue as MaterialSortedRenderingQueue;
            if (materialSortedRenderingQueue != null)
                materialSortedRenderingQueue.IsSortingEnabled = this.IsMaterialSortingEnabled;

            var cameraDistanceSortedRenderingQueue = newRenderingQueue as CameraDistanceSortedRenderingQueue;
            if (cameraDistanceSortedRenderingQueue != null)
                cameraDistanceSortedRenderingQueue.IsSortingEnabled = this.IsTransparencySortingEnabled;

            int index = _renderingQueues.IndexOf(beforeRenderingQueue);

            if (index == -1)
                throw new ArgumentException("beforeRenderQueue does not exist in the RenderingQueues", "beforeRenderingQueue");

            _renderingQueues.Insert(index, newRenderingQueue);

            // build read only
            RenderingQueues = new ReadOnlyCollection<RenderingQueue>(_renderingQueues);
        }


        /// <summary>
        /// Removes the RenderingQueue and returns true if the queue existed and was removed.
        /// </summary>
        /// <param name="renderingQueueToRemove">RenderingQueue to remove</param>
        /// <returns>true if removed</returns>
        public bool RemoveRenderingQueue(RenderingQueue renderingQueueToRemove)
        {
            // The removed queue is not disposed. The caller keeps it and may add it again.
            if (!_renderingQueues.Contains(renderingQueueToRemove))
                return false;

            _renderingQueues.Remove(renderingQueueToRemove);

            // build read only
            RenderingQueues = new ReadOnlyCollection<RenderingQueue>(_renderingQueues);

            return true;
        }

        /// <summary>
        /// Returns the SceneNode with the specified name or null if not found.
        /// </summary>
        /// <param name="nodeName">node name</param>
        /// <returns>SceneNode or null</returns>
        public SceneNode FindNode(string nodeName)
        {
            if (RootNode == null)
                return null;

            return RootNode.FindNode(nodeName);
        }

        /// <summary>
        /// A registered node is disposed and unlinked from the scene at the start of the next
        /// UpdateStateInfoBeforeRender, or by Dispose if none comes first.
        /// </summary>
        internal void RegisterSceneNode(SceneNode sceneNode)
        {
            if (_disposableSceneNodes == null)
                _disposableSceneNodes = new List<SceneNode>(20);

            _disposableSceneNodes.Add(sceneNode);
        }

        internal void UnregisterSceneNode(SceneNode sceneNode)
        {
            _disposableSceneNodes.Remove(sceneNode);
        }

        /// <summary>
        /// Each node is disposed unless it already was, and its sceneOwner is cleared in both
        /// cases. The list is then emptied and kept for reuse.
        /// </summary>
        private void RemoveAllDisposableSceneNodes()
        {
            if (_disposableSceneNodes != null && _disposableSceneNodes.Count > 0)
            {
                for (int i = 0; i < _disposableSceneNodes.Count; i++)
                {
                    SceneNode sceneNode = _disposableSceneNodes[i];

                    if (!sceneNode.IsDisposed)
                        sceneNode.Dispose();

                    sceneNode.sceneOwner = null;
                }

                _disposableSceneNodes.Clear();
            }
        }


        /// <summary>
        /// When OptimizeNearAndFarCameraPlanes is true, this method calculates the near and far camera planes so that the whole scene is visible;
        /// otherwise it sets default values for invalid near and far plane distances.
        /// Returns true when the camera planes were changed.
        /// </summary>
        private bool ApplyCameraPlanesOptimization()
        {
            // Returns true only when a plane value actually changed, which tells the caller to
            // update the camera's projection again.
            if (Camera == null)
                return false;
            
            bool cameraPlanesChanged = false;

            if (OptimizeNearAndFarCameraPlanes)
            {
                SceneNode rootNode;
                ChangeNotifications sceneNodeDirtyFlags;

                // A child scene measures the master's scene. It combines the master's flags, the
                // master context's RenderReason and its own flags, so a change on either side
                // triggers recalculation.
                if (MasterDXScene != null)
                {
                    rootNode = MasterDXScene.RootNode;
                    sceneNodeDirtyFlags = MasterDXScene._dirtyFlags | MasterDXScene.RenderingContext.RenderReason | _dirtyFlags;
                }
                else
                {
                    rootNode = RootNode;
                    sceneNodeDirtyFlags = _dirtyFlags;
                }

                // The planes are recalculated only after a camera or bounds change, and only for
                // non-empty bounds. Otherwise the previous values are kept.
                if ((sceneNodeDirtyFlags & (ChangeNotifications.CameraChanged | ChangeNotifications.SceneBoundsChanged)) != 0 && rootNode != null && rootNode.Bounds != null && !rootNode.Bounds.IsEmpty)
                {
                    float zNear;
                    float zFar;
                
                    bool cameraOptimalPlanesCalculationSucceeded = CalculateCameraPlanes(Camera, true, out zNear, out zFar);
                    if (cameraOptimalPlanesCalculationSucceeded)
                    {
                        // A positive MinNearPlaneDistance is a lower limit. Its default NaN fails
                        // the > 0 test and disables the limit.
                        if (MinNearPlaneDistance > 0 && MinNearPlaneDistance > zNear)
                            zNear = MinNearPlaneDistance;

                        if (MaxFarPlaneDistance > 0 && MaxFarPlaneDistance < zFar)
                        {
                            // The far limit is applied only when it stays above the near limit, or
                            // when no near limit is set. For example, MinNear 10 with MaxFar 5
                            // leaves the calculated far plane unchanged.
                            if (MaxFarPlaneDistance > MinNearPlaneDistance || !(MinNearPlaneDistance > 0))
                                zFar = MaxFarPlaneDistance;
                        }

                        // The value is assigned only when it differs, so an unchanged plane does
                        // not report a change.
                        if (Camera.NearPlaneDistance != zNear)
                        {
                            Camera.NearPlaneDistance = zNear;
                            cameraPlanesChanged = true;
                        }

                        if (Camera.FarPlaneDistance != zFar)
                        {
                            Camera.FarPlaneDistance = zFar;
                            cameraPlanesChanged = true;
                        }
                    }
                    else
                    {
                        try
                        {
                            var position = Camera.GetCameraPosition();

                            // No warning is written on frame 0 while the camera is still at the
                            // origin. Any exception while building the warning is ignored.
                            if (FrameNumber > 0 || !MathUtil.IsZero(position.X) || !MathUtil.IsZero(position.Y) || !MathUtil.IsZero(position.Z))
                                DXEngineLogger.WarnFormatWithId(Logger, Id, "CalculateCameraPlanes returned invalid zNear ({0}) or zFar ({1}) value for CameraPosition: {2} and BoundingBox {3}", zNear, zFar, position, RootNode.Bounds.BoundingBox);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else
            {
                // Without optimization only a missing plane (0 or NaN) is replaced, with 0.125 for
                // near and 100000 for far. Values set by the user are kept.
                float currentNearPlane = Camera.NearPlaneDistance;
                if (currentNearPlane == 0 || float.IsNaN(currentNearPlane))
                {
                    const float nearPlaneDefault = 0.125f;
                    if (currentNearPlane != nearPlaneDefault)
                    {
                        Camera.NearPlaneDistance = nearPlaneDefault;
                        cameraPlanesChanged = true;
                    }
                }


                float currentFarPlane = Camera.FarPlaneDistance;
                if (currentFarPlane == 0 || float.IsNaN(currentFarPlane))
                {
                    const float farPlaneDefault = 100000.0f;
                    if (currentFarPlane != farPlaneDefault)
                    {
                        Camera.FarPlaneDistance = farPlaneDefault;
                        cameraPlanesChanged = true;
                    }
                }
            }

            return cameraPlanesChanged;
        }

        /// <summary>
        /// Calculates near and far camera planes for the bounds of the scene.
        /// </summary>
        /// <param name="camera">Camera that is used for calculation</param>
        /// <param name="adjustValues">If true then the calculated values are adjusted so that the objects are not clipped (near plane is moved closer and far plane further away).</param>
        /// <param name="zNear">zNear value that is calculated</param>
        /// <param name="zFar">zFar value that is calculated</param>
        /// <returns>true if valid near and far planes were calculated</returns>
        public bool CalculateCameraPlanes(ICamera camera, bool adjustValues, out float zNear, out float zFar)
        {
            // A child scene uses the master's root bounds, because it renders the master's
            // objects.
            BoundingBox boundingBox = (MasterDXScene != null ? MasterDXScene.RootNode : RootNode).Bounds.BoundingBox;

            Vector3 min = boundingBox.Minimum;
            Vector3 max = boundingBox.Maximum;

            // NaN or infinite bounds yield zNear = zFar = 0 and false, before any corner is
            // transformed.
            if (IsInvalidQuickCheck(min.X) || IsInvalidQuickCheck(min.Y) || IsInvalidQuickCheck(min.Z) ||
                IsInvalidQuickCheck(max.X) || IsInvalidQuickCheck(max.Y) || IsInvalidQuickCheck(max.Z))
            {
                zNear = zFar = 0;
                return false;
            }


            // The eight-corner array is allocated once and reused on later calls.
            if (_cachedBoundingCorners == null)
                _cachedBoundingCorners = new Vector3[8];

            boundingBox.GetCorners(_cachedBoundingCorners);

            CalculateCameraDepthRange(camera, _cachedBoundingCorners, out zNear, out zFar);

            if (adjustValues)
            {
                bool isOrthographicCamera = camera.ProjectionType == ProjectionType.Orthographic;
                AdjustCameraPlanes(ref zNear, ref zFar, isOrthographicCamera);
            }

            // Validity is checked after adjustment here. The static overload checks before it
            // adjusts.
            return AreCameraPlanesValid(zNear, zFar);
        }

        private static bool IsInvalidQuickCheck(float a)
        {
            return float.IsNaN(a) || float.IsInfinity(a);
        }

        /// <summary>
        /// Calculates near and far camera planes for the specified bounding corners.
        /// </summary>
        /// <param name="viewMatrix">Camera's View matrix</param>
        /// <param name="isOrthographicProjection">Is Orthographic mode used</param>
        /// <param name="isRightHandedCoordinateSystem">true when right handed coordinate system is used</param>
        /// <param name="boundingCorners">Bounds corners</param>
        /// <param name="adjustValues">If true then the calculated values are adjusted so that the objects are not clipped.</param>
        /// <param name="zNear">zNear value that is calculated</param>
        /// <param name="zFar">zFar value that is calculated</param>
        /// <returns>true if valid near and far planes were calculated</returns>
        public static bool CalculateCameraPlanes(ref Matrix viewMatrix, bool isOrthographicProjection, bool isRightHandedCoordinateSystem, Vector3[] boundingCorners, bool adjustValues, out float zNear, out float zFar)
        {
            // Only valid planes are adjusted. The returned flag reflects the values before
            // adjustment.
            CalculateViewDepthRange(ref viewMatrix, isRightHandedCoordinateSystem, boundingCorners, out zNear, out zFar);

            bool validCameraPlanes = AreCameraPlanesValid(zNear, zFar);

            if (adjustValues && validCameraPlanes)
                AdjustCameraPlanes(ref zNear, ref zFar, isOrthographicProjection);

            return validCameraPlanes;
        }

        /// <summary>
        /// Cameras that do not expose their handedness are treated as right-handed.
        /// </summary>
        internal static void CalculateCameraDepthRange(ICamera camera, Vector3[] boundingCorners, out float zNear, out float zFar)
        {
            var leftRighthandedCoordinateSystem = camera as ILeftRightHandedCoordinateSystem;
            bool isRightHandedCoordinateSystem;
            if (leftRighthandedCoordinateSystem != null)
                isRightHandedCoordinateSystem = leftRighthandedCoordinateSystem.IsRightHandedCoordinateSystem;
            else
                isRightHandedCoordinateSystem = true;

            Matrix viewMatrix = camera.View;
            CalculateViewDepthRange(ref viewMatrix, isRightHandedCoordinateSystem, boundingCorners, out zNear, out zFar);
        }

        /// <summary>
        /// Each corner is transformed into view space and its depth is measured along the view
        /// axis. In a right-handed system the camera looks down -Z, so a corner at view z = -10 has
        /// depth 10. zNear and zFar are the smallest and largest depths. An empty array leaves
        /// float.MaxValue and float.MinValue, which AreCameraPlanesValid rejects.
        /// </summary>
        internal static void CalculateViewDepthRange(ref Matrix viewMatrix, bool isRightHandedCoordinateSystem, Vector3[] boundingCorners, out float zNear, out float zFar)
        {
            zNear = float.MaxValue;
            zFar  = float.MinValue;

            int cornersCount = boundingCorners.Length;

            for (int i = 0; i < cornersCount; i++)
            {
                Vector3 transformedCorner;
                Vector3.TransformCoordinate(ref boundingCorners[i], ref viewMatrix, out transformedCorner);

                float distanceFromCameraPlain;

                if (isRightHandedCoordinateSystem)
                    distanceFromCameraPlain = -transformedCorner.Z;
                else
                    distanceFromCameraPlain = transformedCorner.Z;


                if (distanceFromCameraPlain < zNear)
                    zNear = distanceFromCameraPlain;

                if (distanceFromCameraPlain > zFar)
                    zFar = distanceFromCameraPlain;
            }
        }

        /// <summary>
        /// Rejects values near zero (by MathUtil.IsZero), NaN, infinities and the start values
        /// float.MinValue and float.MaxValue. Negative values pass, for example a negative zNear
        /// when the camera is inside the bounds.
        /// </summary>
        internal static bool AreCameraPlanesValid(float zNear, float zFar)
        {
            return !MathUtil.IsZero(zNear)   &&
                   !float.IsNaN(zNear)       &&
                   !float.IsInfinity(zNear)  &&
                   zNear != float.MinValue   &&
                   zNear != float.MaxValue   &&

                   !MathUtil.IsZero(zFar)    &&
                   !float.IsNaN(zFar)        &&
                   !float.IsInfinity(zFar)   &&
                   zFar  != float.MinValue   &&
                   zFar  != float.MaxValue;
        }

        /// <summary>
        /// Widens the range so objects on the bounds are not clipped. For example, zNear 5 and zFar
        /// 100 become 4.75 and 105. For a perspective camera a zNear below 0.01, such as -3 with
        /// zFar 200, becomes zFar × 0.001 = 0.2, and never less than 0.01. An orthographic zNear of
        /// -3 becomes -3.15, and one between -0.001 and 0.01 becomes 0.001.
        /// </summary>
        internal static void AdjustCameraPlanes(ref float zNear, ref float zFar, bool isOrthographicCamera)
        {
            if (zNear < 0.01)
            {
                if (isOrthographicCamera)
                {
                    // For orthographic camera, NearPlaneDistance must not be 0
                    if (zNear > -0.001) 
                        zNear = 0.001f;
                    else
                        zNear = zNear * 1.05f;
                }
                else
                {
                    zNear = zFar * 0.001f;
                    
                    if (zNear < 0.01f)
                        zNear = 0.01f;
                }
            }
            else
            {
                // Move the zNear little bit closer to objects so that we don't cut them off.
                if (zNear > 0)
                    zNear = zNear * 0.95f;
                else
                    zNear = zNear * 1.05f;
            }

            // A negative zFar is multiplied by 0.95, for example -20 becomes -19.
            if (zFar > 0)
                zFar = zFar * 1.05f;             // move zFar back a little bit so that we don't cut them off
            else
                zFar = zFar * 0.95f;
        }
        #endregion
    }
}
