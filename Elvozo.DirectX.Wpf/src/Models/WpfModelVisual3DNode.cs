/*
 * Mirrors a WPF ModelVisual3D in the DXEngine scene graph as up to two child nodes: one built from
 * its Content Model3D and one WpfVisual3DCollectionNode built from its Children collection.
 * Dependency-property and attribute callbacks only raise flags, and Update later consumes them in
 * a fixed order: content, line settings, transform, children, change notification, bounds.
 * Initialize decides whether children are tracked at all, using the special visual types reported
 * by WpfObjectsTypesHelper. OnInitializeResources builds the content and children nodes once a
 * DXScene exists, and Dispose removes and disposes them and unregisters any children-changed
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Common;
using Elvozo.Visuals;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using DXPoint3D = SharpDX.Vector3;
using DXVector3F = SharpDX.Vector3;
using DXVector4 = SharpDX.Vector4;
using DXMatrix = SharpDX.Matrix;
using DXColor = SharpDX.Color;
using DXRay = SharpDX.Ray;
using DXPlane = SharpDX.Plane;
using DXPoint2F = SharpDX.Vector2;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// WpfModelVisual3DNode is a DXEngine scene node that can be used to display ModelVisual3D object using DXEngine renderer
    /// <para>
    /// The whole tree of children visuals is rendered.
    /// </para>
    /// </summary>
    public class WpfModelVisual3DNode : BaseWpfObjectNode
    {
        private static readonly object _lockObject;

        /// <summary>
        /// Child built from ModelVisual3D.Content, or the SceneNode supplied by a
        /// SceneNodeVisual3D; replaced only in RecreateContentSceneNode and released in
        /// DisposeChildrenSceneNode.
        /// </summary>
        private SceneNode _contentSceneNode;
        /// <summary>
        /// True when _contentSceneNode came from a SceneNodeVisual3D, so Update calls its Update on
        /// every pass, even without a transform change.
        /// </summary>
        private bool _contentSceneNodeIsCustomSceneNode;
        /// <summary>
        /// Created only while _children is non-empty and IsCheckingChildrenForChanges is true, and
        /// removed again when the collection becomes empty.
        /// </summary>
        private WpfVisual3DCollectionNode _childrenSceneNode;

        /// <summary>
        /// Content reference the current content node was built from; Update compares it with
        /// ModelVisual3D.Content so that a Content notification carrying the same reference does
        /// not rebuild anything.
        /// </summary>
        private Model3D _currentContentModel3D;
        private Visual3DCollection _children;
        private readonly Dictionary<object, string> _namedObjects;
        private bool _hasDeferredContent;
        private bool _isRegisteredForChildrenChanges;
        private bool _isPartOfElvozoVisuals;
        private bool _transformHasChanged;
        private bool _contentHasChanged;
        private bool _checkAttributesForCoordinateSystemPlacement;
        private bool _hasCustomRenderingObjectChanges;

        /// <summary>
        /// Removed and added visuals reported by OnVisual3DChildrenChanged, kept until Update
        /// forwards them to the children node; both lists are dropped when a new children node is
        /// built from the full collection.
        /// </summary>
        private List<Visual3D> _beforeChangesChildren;
        private List<Visual3D> _afterChangesChildren;

        /// <summary>
        /// Shared by all instances, so the reflection lookup of OnBaseVisual3DIsVisibleChanged runs
        /// at most once after it succeeds.
        /// </summary>
        private static MethodInfo _replacedGetValueMethodInfo;

        /// <summary>
        /// Set by OnLineRenderingPropertiesChanged; Update acts on it only in a pass where the
        /// content did not change, so otherwise it stays set until the next pass.
        /// </summary>
        internal bool lineRenderingHasChanged;

        /// <summary>
        /// Decided at the end of Initialize; while false, UpdateOrCreateChildrenSceneNode returns
        /// at once and the Children collection gets no scene node.
        /// </summary>
        public bool IsCheckingChildrenForChanges;

        private Effect _materialEffect;
        private ModelVisual3D _modelVisual3D;

        public Effect MaterialEffect
        {
            get { return _materialEffect; }
            set { _materialEffect = value; }
        }

        /// <summary>
        /// Gets the ModelVisual3D used to fill this WpfModelVisual3DNode.
        /// </summary>
        public ModelVisual3D ModelVisual3D
        {
            get { return _modelVisual3D; }
            private set { _modelVisual3D = value; }
        }

        /// <summary>
        /// Set by a child WpfGeometryModel3DNode when its material is rendered from a WPF brush into a bitmap.
        /// </summary>
        internal bool IsRenderToBitmapNeeded { get; set; }

        /// <summary>
        /// Gets or sets a value if the children should always be checked for additions and removals.
        /// </summary>
        public static bool IsCheckingChildrenForChangesDefaultValue { get; set; }

        /// <summary>
        /// Gets or sets if the content of hidden Visual3D objects should be kept in memory.
        /// </summary>
        public static bool IsPreservingHiddenObjectsInMemory { get; set; }

        /// <summary>
        /// Gets or sets if delayed IsVisible change should be processed only once for a scene.
        /// </summary>
        public static bool OptimizeWpfIsVisibleChangeProcessing { get; set; }

        
        /// <summary>
        /// Static WpfModelVisual3DNode constructor that initialize static properties.
        /// </summary>
        static WpfModelVisual3DNode()
        {
            // Defaults: hidden special visuals keep their model in memory, and children are
            // tracked only when the rules in Initialize ask for it.
            OptimizeWpfIsVisibleChangeProcessing = true;
            IsPreservingHiddenObjectsInMemory = true;
            IsCheckingChildrenForChangesDefaultValue = false;
        }

        /// <summary>
        /// WpfModelVisual3DNode constructor
        /// </summary>
        /// <param name="modelVisual3D">WPF modelVisual3D used to create be transformed into WpfModelVisual3DNode</param>
        public WpfModelVisual3DNode(ModelVisual3D modelVisual3D)
             : this(modelVisual3D, (Dictionary<object, string>)null, null, null)
        {
        }

        /// <summary>
        /// WpfModelVisual3DNode constructor
        /// </summary>
        /// <param name="modelVisual3D">WPF modelVisual3D used to create be transformed into WpfModelVisual3DNode</param>
        /// <param name="namedObjects">Dictionary with object instances and their names; objects are resources such as material, texture, transformation, skybox texture, that are not SceneNodes</param>
        /// <param name="name">SceneNode name</param>
        /// <param name="materialEffect">Material effect (null to use the default effect)</param>
        public WpfModelVisual3DNode(ModelVisual3D modelVisual3D, Dictionary<string, object> namedObjects = null, string name = null, Effect materialEffect = null)
            : base(modelVisual3D, name)
        {
            // _namedObjects is readonly, so it can only be assigned here in the constructor;
            // Initialize does not read it, so running Initialize first is harmless.
            Initialize(modelVisual3D, materialEffect);

            // A null or empty dictionary leaves _namedObjects null; otherwise it is converted to
            // the object-to-name form the factories take.
            if (namedObjects != null && namedObjects.Count > 0)
                _namedObjects = WpfObjectNameScope.ConvertDictionary(namedObjects);
        }

        /// <summary>
        /// WpfModelVisual3DNode constructor
        /// </summary>
        /// <param name="modelVisual3D">WPF modelVisual3D used to create be transformed into WpfModelVisual3DNode</param>
        /// <param name="objectNames">Dictionary with object instances as the key and their names (ids) as the values; objects are resources such as material, texture, transformation, skybox texture, that are not SceneNodes</param>
        /// <param name="name">SceneNode name</param>
        /// <param name="materialEffect">Material effect (null to use the default effect)</param>
        public WpfModelVisual3DNode(ModelVisual3D modelVisual3D, Dictionary<object, string> objectNames, string name = null, Effect materialEffect = null)
            : base(modelVisual3D, name)
        {
            Initialize(modelVisual3D, materialEffect);

            // The caller's dictionary reference is stored as given and may be null.
            _namedObjects = objectNames;
        }

        /// <summary>
        /// Captures the visual, attaches the change listeners, reads the special-type information
        /// and finally decides IsCheckingChildrenForChanges.
        /// </summary>
        private void Initialize(ModelVisual3D modelVisual3D, Effect materialEffect)
        {
            // A null visual is rejected before any listener is attached.
            if (modelVisual3D == null)
                throw new ArgumentNullException("modelVisual3D", "modelVisual3D is null.");

            ModelVisual3D = modelVisual3D;
            MaterialEffect = materialEffect;

            // Initial transform only; later WPF transform changes arrive through
            // OnTransformPropertyChanged.
            Transform = modelVisual3D.Transform.ToDXTransform();

            // Both listeners only set flags; the Content listener passes
            // SceneNodeDirtyFlags.Unchanged so no dirty flag is raised at once, and Update decides
            // what actually changed.
            InitializeDependencyPropertyChangedManager(new WpfDependencyPropertyWithSceneNodeChange(Visual3D.TransformProperty, typeof(Visual3D),
                                                                         SceneNodeDirtyFlags.TransformChanged,
                                                                         OnTransformPropertyChanged),
                                           new WpfDependencyPropertyWithSceneNodeChange(ModelVisual3D.ContentProperty, typeof(Visual3D),
                                                                         SceneNodeDirtyFlags.Unchanged,
                                                                         OnContentPropertyChanged)
                                          );

            // Any of these six line attributes marks the line material and the coordinate-system
            // placement for re-evaluation in the next Update.
            AddDXAttributeCollectionChanged(new DXAttributeType[] { DXAttributeType.LineDepthBias, DXAttributeType.LineDynamicDepthBiasFactor, DXAttributeType.ReadZBuffer,
                                                                      DXAttributeType.LinePattern, DXAttributeType.LinePatternScale, DXAttributeType.LinePatternOffset },
                                           SceneNodeDirtyFlags.MaterialPropertiesChanged,
                                           DXScene.ChangeNotifications.MaterialPropertiesChanged,
                                           OnLineRenderingPropertiesChanged);

            HandleDXAttributeCollectionProperty();

            // The collection is captured once here, and every later check reads this captured
            // reference.
            _children = modelVisual3D.Children;

            #region Check if ModelVisual3D is part of ElvozoVisuals

            bool notifiesChildrenChanges = false; 

            // These checks run only when special visual types are available; for an ordinary
            // ModelVisual3D all three special flags stay false.
            if (WpfObjectsTypesHelper.Instance.HasSpecialTypes)
            {
                Type elvozoVisualType = WpfObjectsTypesHelper.Instance.ElvozoVisualType;
                if (elvozoVisualType != null)
                {
                    _isPartOfElvozoVisuals = elvozoVisualType.IsInstanceOfType(modelVisual3D);

                    if (_isPartOfElvozoVisuals)
                    {
                        if (WpfObjectsTypesHelper.Instance.DeferredContentVisual3DType != null)
                        {
                            // Deferred-content visuals create their Content on demand, which
                            // RecreateContentSceneNode does only while the node is actually
                            // visible.
                            _hasDeferredContent = WpfObjectsTypesHelper.Instance.DeferredContentVisual3DType.IsInstanceOfType(modelVisual3D);
                            IsCheckingChildrenForChanges = !_hasDeferredContent;
                        }

                        if (WpfObjectsTypesHelper.Instance.ChildrenNotifyingVisual3DType != null)
                        {
                            notifiesChildrenChanges = WpfObjectsTypesHelper.Instance.ChildrenNotifyingVisual3DType.IsInstanceOfType(modelVisual3D);
                            if (notifiesChildrenChanges)
                            {
                                // When registration succeeds, Update uses the changes reported
                                // through OnVisual3DChildrenChanged instead of polling the
                                // collection.
                                _isRegisteredForChildrenChanges = WpfObjectsTypesHelper.Instance.RegisterChildrenChangedHandler(modelVisual3D, OnVisual3DChildrenChanged);
                            }
                        }
                    }

                    if (_isPartOfElvozoVisuals || _hasDeferredContent)
                    {
                        if (WpfObjectsTypesHelper.Instance.IsVisibleProperty != null)
                        {
                            // These visuals have additional IsVisible property - take it immediately
                            try
                            {
                                // Reads the extra IsVisible property right away; if the read
                                // fails, the base visibility stays unchanged.
                                base.IsVisible = (bool)modelVisual3D.GetValue(WpfObjectsTypesHelper.Instance.IsVisibleProperty);
                            }
                            catch {}

                            // With preservation on, visibility coercion of the visual is routed
                            // through OnBaseVisual3DIsVisibleChanged on this instance, found by
                            // reflection because the method is private.
                            if (IsPreservingHiddenObjectsInMemory)
                            {
                                try
                                {
                                    if (_replacedGetValueMethodInfo == null)
                                        _replacedGetValueMethodInfo = typeof(WpfModelVisual3DNode).GetMethod("OnBaseVisual3DIsVisibleChanged", BindingFlags.NonPublic | BindingFlags.Instance);

                                    if (_replacedGetValueMethodInfo != null)
                                        WpfObjectsTypesHelper.Instance.ReplaceCoerceValueCallback(modelVisual3D, this, _replacedGetValueMethodInfo);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            // Each of the three branches below assigns IsCheckingChildrenForChanges, so the value
            // set at 594 is always replaced. Examples: a plain visual with no children gives
            // !false = true; a special visual without children notifications and with no children
            // gives false; a notifying deferred-content visual with no children gives false.
            if (IsCheckingChildrenForChangesDefaultValue || _children.Count > 0)
            {
                IsCheckingChildrenForChanges = true;
                return;
            }

            if (_isPartOfElvozoVisuals && !notifiesChildrenChanges)
            {
                IsCheckingChildrenForChanges = false;
                return;
            }

            IsCheckingChildrenForChanges = !_hasDeferredContent;

            #endregion
        }

        /// <summary>
        /// OnBaseVisual3DIsVisibleChanged method is attached to DependencyProperty.CoerceValueCallback when WpfModelVisual3DNode is created.
        /// When the visual is hidden and has no parent, the children changed handler is unregistered.
        /// </summary>
        /// <param name="newIsVisibleValue"></param>
        private bool OnBaseVisual3DIsVisibleChanged(bool newIsVisibleValue)
        {
            // Mirrors the coerced WPF visibility onto this node and always returns true, whatever
            // value is passed in.
            base.IsVisible = newIsVisibleValue;

            // A hidden visual with no parent stops reporting children changes; clearing the flag
            // keeps Dispose from unregistering a second time.
            if (!newIsVisibleValue && VisualTreeHelper.GetParent(ModelVisual3D) == null && _isRegisteredForChildrenChanges)
            {
                WpfObjectsTypesHelper.Instance.UnregisterChildrenChangedHandler(ModelVisual3D, this);
                _isRegisteredForChildrenChanges = false;
            }

            return true;
        }

        /// <summary>
        /// One call can report a removal, an addition or both at once, such as a replacement; each
        /// non-null visual goes to its own lazily created list.
        /// </summary>
        private void OnVisual3DChildrenChanged(Visual3D removedChild, Visual3D addedChild)
        {
            if (removedChild != null)
            {
                if (_beforeChangesChildren == null)
                    _beforeChangesChildren = new List<Visual3D>(32);

                _beforeChangesChildren.Add(removedChild);
                _hasCustomRenderingObjectChanges = true;
            }

            if (addedChild != null)
            {
                if (_afterChangesChildren == null)
                    _afterChangesChildren = new List<Visual3D>(32);

                _afterChangesChildren.Add(addedChild);
                _hasCustomRenderingObjectChanges = true;
            }
        }

        /// <summary>
        /// The order matters: content is rebuilt first so the transform and children steps see the
        /// current nodes, and the bounds are updated only after all dirty flags are known.
        /// </summary>
        public override void Update()
        {
            // Handle content, attribute and transform changes

            SceneNodeDirtyFlags dirtyFlags = SceneNodeDirtyFlags.Unchanged;

            if (_contentHasChanged)
            {
                // The Content property can notify without a new reference; in that case only the
                // flag is cleared and the existing node is kept.
                if (_currentContentModel3D != ModelVisual3D.Content)
                    dirtyFlags = RecreateContentSceneNode();
                else
                    _contentHasChanged = false;

                // Skipped when the transform also changed, because the transform branch below
                // updates the content node anyway, so it is updated once per pass.
                if (!_transformHasChanged)
                {
                    // When transform is changed, Update on the content SceneNode is called below
                    if (_contentSceneNode != null)
                        _contentSceneNode.Update();
                }
            }
            else if (lineRenderingHasChanged)
            {
                // Only a WpfGeometryModel3DNode content can take the new line settings; the flag
                // is cleared even when the content is of another type.
                var geometryModel3DNode = _contentSceneNode as WpfGeometryModel3DNode;
                if (geometryModel3DNode != null)
                    geometryModel3DNode.UpdateLineMaterialSettings();

                lineRenderingHasChanged = false;
            }
            
            // Applies the WPF transform directly to this node, then marks parent bounds as changed
            // and child world matrices as stale.
            if (_transformHasChanged)
            {
                // Instead of building a transformation tree, we are applying the WPF Transform directly to the DXEngine SceneNode
                if (Transform == null)
                    Transform = ModelVisual3D.Transform.ToDXTransform();
                else
                    Transform.Update(ModelVisual3D.Transform);

                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
                NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.WorldMatrixChanged);

                _transformHasChanged = false;

                if (_contentSceneNode != null)
                    _contentSceneNode.Update();
            }
            else if (_contentSceneNodeIsCustomSceneNode && _contentSceneNode != null)
            {
                // A SceneNodeVisual3D node is owned by its visual and can change independently, so
                // it is updated on every pass.
                _contentSceneNode.Update();
            }

            if (IsCheckingChildrenForChanges)
            {
                // Registered visuals report their changes, so here the collected lists are
                // forwarded instead of polling the collection.
                if (_isRegisteredForChildrenChanges)
                {
                    if (_childrenSceneNode != null)
                    {
                        // The lists are cleared after forwarding so that each reported change
                        // reaches the children node only once.
                        if (_hasCustomRenderingObjectChanges)
                        {
                            // Pass the collected children changes to the children SceneNode
                            _childrenSceneNode.NotifyChanges(_afterChangesChildren, _beforeChangesChildren);

                            if (_beforeChangesChildren != null)
                                _beforeChangesChildren.Clear();

                            if (_afterChangesChildren != null)
                                _afterChangesChildren.Clear();

                            _hasCustomRenderingObjectChanges = false;
                        }

                        _childrenSceneNode.Update();
                    }
                    else if (_hasCustomRenderingObjectChanges)
                    {
                        // No children node exists yet; UpdateChildNodesInternal may create it from
                        // the whole collection, which sets the pending lists to null.
                        dirtyFlags |= UpdateChildNodesInternal();
                    }
                }
                else
                {
                    // Polling path: UpdateOrCreateChildrenSceneNode only creates or removes the
                    // collection node; when it changes nothing, the existing node's Update checks
                    // its own items.
                    var updateDirtyFlags = UpdateChildNodesInternal();

                    if (updateDirtyFlags != 0)
                        dirtyFlags |= updateDirtyFlags;
                    else if (_childrenSceneNode != null)
                        _childrenSceneNode.Update();
                }
            }

            // All flags from content and children are sent in a single notification.
            if (dirtyFlags != 0)
                NotifySceneNodeChange(dirtyFlags);

            // Bounds are recomputed only when the structure, the transform or a child's bounds
            // changed.
            if ((DirtyFlags & (SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.ChildMoved |
                               SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ChildBoundsChanged)) != 0)
                UpdateBounds(false);

            // Set by OnLineRenderingPropertiesChanged, and left set by
            // CheckAttributeCollectionForCoordinateSystemPlacement while there is no content node,
            // so the check repeats until content exists.
            if (_checkAttributesForCoordinateSystemPlacement)
                CheckAttributeCollectionForCoordinateSystemPlacement();
        }

        protected override void OnWorldMatrixChanged()
        {
            // A world-matrix change moves this node in world space, so its own bounds are marked
            // as changed.
            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
        }

        /// <summary>
        /// Recreates the SceneNode that shows the Content of the ModelVisual3D and updates the children SceneNode.
        /// </summary>
        /// <returns>Combined dirty change flags</returns>
        protected SceneNodeDirtyFlags RecreateContentSceneNode()
        {
            // Builds the new content node first and then swaps it with the old one, so the old
            // node stays in the tree until its replacement is ready.
            SceneNode oldMeshObjectNode = _contentSceneNode;
            var dirtyFlags = SceneNodeDirtyFlags.Unchanged;

            _contentSceneNodeIsCustomSceneNode = false;

            var newContentModel = ModelVisual3D.Content;


            // Deferred content is created only for a visible visual, so hidden deferred visuals
            // stay without geometry until they become visible.
            bool isActuallyVisible = this.IsActuallyVisible;
            if (newContentModel == null && _hasDeferredContent && isActuallyVisible)
            {
                WpfObjectsTypesHelper.Instance.CreateDeferredContent(ModelVisual3D);
                newContentModel = ModelVisual3D.Content;
            }
               
            // For a hidden special visual, a null Content is restored from the stored model, while
            // a non-null Content is stored so that it can be restored later.
            if (!isActuallyVisible && _isPartOfElvozoVisuals && IsPreservingHiddenObjectsInMemory)
            {
                if (newContentModel == null)
                {
                    newContentModel = WpfObjectsTypesHelper.Instance.GetModelFromModelVisual3D(ModelVisual3D);
                }
                else
                {
                    // Save the new geometry
                    WpfObjectsTypesHelper.Instance.SetModelToModelVisual3D(ModelVisual3D, newContentModel);
                }
            }

            if (newContentModel != null)
            {
                // The node name is used unless the model has its own name and the node name is not
                // empty. Example: Name "Box" with model name "Lid" gives "Lid", while an empty
                // Name stays empty whatever the model's name.
                string name = Name;
                if (!String.IsNullOrEmpty(name))
                {
                    var modelName = newContentModel.GetName();

                    if (!String.IsNullOrEmpty(modelName))
                        name = modelName;
                }

                // A custom scene node is attempted only for visuals without deferred content; the
                // factory receives the negated value.
                bool attemptToCreateCustomSceneNode = !_hasDeferredContent;
                _contentSceneNode = SceneNodeFactory.CreateFromModel3DInternal(newContentModel, MaterialEffect, !attemptToCreateCustomSceneNode, parentDXScene, _namedObjects, name);

                // Applies line attributes and the rendering queue to the freshly created content
                // node.
                CheckAttributeCollectionForCoordinateSystemPlacement();

                // The old node is replaced in place, or removed when the factory returned null,
                // and then disposed; ChildAdded is raised below even when no new node was created.
                if (oldMeshObjectNode != null)
                {
                    if (_contentSceneNode != null)
                    {
                        ReplaceChild(oldMeshObjectNode, _contentSceneNode);
                    }
                    else
                    {
                        RemoveChild(oldMeshObjectNode);
                    }

                    oldMeshObjectNode.Dispose();

                    dirtyFlags |= SceneNodeDirtyFlags.ChildRemoved;
                }
                else if (_contentSceneNode != null)
                {
                    this.AddChild(_contentSceneNode);
                }

                _currentContentModel3D = newContentModel;
                dirtyFlags |= SceneNodeDirtyFlags.ChildAdded;
            }
            else
            {
                // if ModelVisual3D is SceneNodeVisual3D then add its SceneNode
                var sceneNodeVisual3D = ModelVisual3D as SceneNodeVisual3D;
                // A SceneNodeVisual3D supplies its own node, which is added as the content child
                // instead of building one from Content.
                if (sceneNodeVisual3D != null)
                {
                    var visual3DSceneNode = sceneNodeVisual3D.SceneNode;

                    if (visual3DSceneNode != null)
                    {
                        // A disposed node cannot be shown, so this throws before the node is added
                        // to the tree.
                        if (visual3DSceneNode.IsDisposed)
                            throw new DXEngineException("Cannot show SceneNodeVisual3D with a disposed SceneNode");

                        // AddRef marks that this node also uses the SceneNodeVisual3D's node,
                        // which stays owned by the visual.
                        visual3DSceneNode.AddRef(); // Mark that the SceneNode of SceneNodeVisual3D is used by another object
                    }

                    if (oldMeshObjectNode != null)
                    {
                        // When the visual still supplies the same node, nothing is removed or
                        // re-added.
                        if (oldMeshObjectNode != visual3DSceneNode)
                        {
                            RemoveChild(oldMeshObjectNode);

                            dirtyFlags |= SceneNodeDirtyFlags.ChildRemoved;

                            if (visual3DSceneNode != null)
                            {
                                AddChild(visual3DSceneNode);
                                dirtyFlags |= SceneNodeDirtyFlags.ChildAdded;
                            }
                        }
                    }
                    else if (visual3DSceneNode != null)
                    {
                        AddChild(visual3DSceneNode);
                        dirtyFlags |= SceneNodeDirtyFlags.ChildAdded;
                    }

                    _contentSceneNode = visual3DSceneNode;
                    _contentSceneNodeIsCustomSceneNode = true;
                }
                else if (oldMeshObjectNode != null)
                {
                    // With no content and no SceneNodeVisual3D, the old content child is removed
                    // from the tree.
                    RemoveChild(oldMeshObjectNode);

                    _contentSceneNode = null;

                    dirtyFlags |= SceneNodeDirtyFlags.ChildRemoved;
                }

                _currentContentModel3D = null;
            }

            // Cleared on every path, so the same Content notification is never processed twice.
            _contentHasChanged = false;

            // The children node is also created or removed here, so one call sets up both kinds of
            // child.
            UpdateOrCreateChildrenSceneNode(ref dirtyFlags);

            return dirtyFlags;
        }

        /// <summary>
        /// Applies the line-related DX attributes and a custom rendering queue to the content node
        /// when it is a ScreenSpaceLineNode, and otherwise to its direct ScreenSpaceLineNode
        /// children, one level deep.
        /// </summary>
        private void CheckAttributeCollectionForCoordinateSystemPlacement()
        {
            // Without content the flag stays set, so Update repeats this check until a content
            // node exists.
            if (_contentSceneNode == null)
                return;

            CheckDXAttributeCollection(true);

            if (dxAttributeCollection != null)
            {
                // A null queue leaves each line node's existing CustomRenderingQueue unchanged.
                var renderingQueue = BaseWpfObjectNode.GetCustomRenderingQueueFromDXAttribute(dxAttributeCollection, parentDXScene);

                var screenSpaceLineNode = _contentSceneNode as ScreenSpaceLineNode;
                if (screenSpaceLineNode != null)
                {
                    var wireMaterial  = screenSpaceLineNode.LineMaterial as Elvozo.DirectX.Materials.LineMaterial;
                    BaseWpfObjectNode.SetLineMaterialParametersBasedOnDXAttributes(dxAttributeCollection, wireMaterial, -1);

                    if (renderingQueue != null)
                        screenSpaceLineNode.CustomRenderingQueue = renderingQueue;
                }
                else
                {
                    // We go one level deep
                    int childNodesCount = _contentSceneNode.ChildNodesCount;
                    // Only direct children are inspected; line nodes nested deeper keep their
                    // previous settings.
                    for (int i = 0; i < childNodesCount; i++)
                    {
                        var screenSpaceLineNodeForChild = _contentSceneNode.ChildNodes[i] as ScreenSpaceLineNode;

                        if (screenSpaceLineNodeForChild != null)
                        {
                            var wireMaterial = screenSpaceLineNodeForChild.LineMaterial as Elvozo.DirectX.Materials.LineMaterial;
                            BaseWpfObjectNode.SetLineMaterialParametersBasedOnDXAttributes(dxAttributeCollection, wireMaterial, -1);

                            if (renderingQueue != null)
                                screenSpaceLineNodeForChild.CustomRenderingQueue = renderingQueue;
                        }
                    }
                }
            }

            // Cleared only after the attributes were applied to an existing content node.
            _checkAttributesForCoordinateSystemPlacement = false;
        }

        /// <summary>
        /// Returns only the flags from creating or removing the children node; the collection node
        /// tracks changes to its own items.
        /// </summary>
        private SceneNodeDirtyFlags UpdateChildNodesInternal()
        {
            var dirtyFlags = SceneNodeDirtyFlags.Unchanged;

            UpdateOrCreateChildrenSceneNode(ref dirtyFlags);

            return dirtyFlags;
        }

        private void UpdateOrCreateChildrenSceneNode(ref SceneNodeDirtyFlags dirtyFlags)
        {
            // When children are not tracked, an existing children node is neither created nor
            // removed here.
            if (!IsCheckingChildrenForChanges)
                return;

            // Only the emptiness of the collection decides here: non-empty means the node must
            // exist and empty means it must not.
            if (_children.Count > 0)
            {
                if (_childrenSceneNode == null)
                {
                    string name;

                    if (!String.IsNullOrEmpty(Name))
                        name = Name + "_Children";
                    else
                        name = null;

                    _childrenSceneNode = new WpfVisual3DCollectionNode(_children, _namedObjects, name, null);
                    // Registered visuals report their own changes, so the collection node does not
                    // poll every child.
                    _childrenSceneNode.IsCheckingForChanges = !_isRegisteredForChildrenChanges; // When children changes are reported by the visual, we do not check all the children for changes

                    if (MaterialEffect != null)
                        _childrenSceneNode.MaterialEffect = MaterialEffect;

                    // Before the scene is initialized there is nothing to initialize against;
                    // OnInitializeResources initializes the node later.
                    if (parentDXScene != null)
                        _childrenSceneNode.InitializeResources(parentDXScene);

                    AddChild(_childrenSceneNode);

                    // The new node reads the whole collection, so earlier reported changes are
                    // already included and are dropped.
                    _beforeChangesChildren = null;
                    _afterChangesChildren = null;

                    dirtyFlags |= SceneNodeDirtyFlags.ChildAdded;
                }
            }
            else
            {
                if (_childrenSceneNode != null)
                {
                    // Removed from the tree; this path does not dispose the node.
                    RemoveChild(_childrenSceneNode);
                    _childrenSceneNode = null;

                    dirtyFlags |= SceneNodeDirtyFlags.ChildRemoved;
                }
            }
        }

        #region OnInitializeResources and Dispose methods
        /// <summary>
        /// Sets the rendering queue first, then builds content and children, notifies their flags,
        /// initializes only nodes not yet initialized, and updates bounds before the base
        /// initialization.
        /// </summary>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            UpdateCustomRenderingQueueFromDXAttribute();

            var dirtyFlags = RecreateContentSceneNode();
            NotifySceneNodeChange(dirtyFlags);

            // Nodes created while parentDXScene was already known may be initialized already, so
            // they are not initialized twice.
            if (_contentSceneNode != null && !_contentSceneNode.IsInitialized)
                _contentSceneNode.InitializeResources(dxScene);

            if (_childrenSceneNode != null && !_childrenSceneNode.IsInitialized)
                _childrenSceneNode.InitializeResources(dxScene);

            UpdateBounds(false);

            base.OnInitializeResources(dxScene);
        }

        public override void CollectRenderableObjects()
        {
            _customRenderingQueue = GetCustomRenderingQueue();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Children and content are removed and disposed before the base disposal runs.
                    DisposeChildrenSceneNode();

                    // Unregisters only when registration succeeded and was not already undone in
                    // OnBaseVisual3DIsVisibleChanged.
                    if (_isRegisteredForChildrenChanges)
                    {
                        WpfObjectsTypesHelper.Instance.UnregisterChildrenChangedHandler(ModelVisual3D, this);
                        _isRegisteredForChildrenChanges = false;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Each node is removed from the tree before it is disposed, and its field is set to null
        /// so that a repeated call does nothing.
        /// </summary>
        private void DisposeChildrenSceneNode()
        {
            _beforeChangesChildren = null;
            _afterChangesChildren = null;

            if (_childrenSceneNode != null)
            {
                RemoveChild(_childrenSceneNode);
                _childrenSceneNode.Dispose();
                _childrenSceneNode = null;
            }

            if (_contentSceneNode != null)
            {
                RemoveChild(_contentSceneNode);
                _contentSceneNode.Dispose();
                _contentSceneNode = null;
            }
        }
        #endregion

        private void OnTransformPropertyChanged(DependencyProperty dp)
        {
            // The work is deferred to Update, which applies the new WPF transform.
            _transformHasChanged = true;
        }

        private void OnContentPropertyChanged(DependencyProperty dp)
        {
            // The work is deferred to Update, which compares the new Content with
            // _currentContentModel3D.
            _contentHasChanged = true;
        }

        private void OnLineRenderingPropertiesChanged()
        {
            lineRenderingHasChanged = true;
            // Also requests that the line attributes be applied again to the content's line nodes
            // in the next Update.
            _checkAttributesForCoordinateSystemPlacement = true;
        }
    }
}
