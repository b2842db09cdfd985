/*
 * Shows a WPF wireframe Visual3D as a node of a DirectX scene. The nested reader gets the visual's
 * wireframe settings through dynamic access and reflection, and sets a flag when the visual raises
 * ContentChanged. RecreateChildNodes turns those settings into line and solid-fill materials and
 * child nodes: a node tree built from OriginalModel, an optional polygon-lines node, and a single
 * merged mesh for frozen models. Update re-reads the transform, rebuilds the children when the
 * reader's flag is set, and pushes depth-bias and z-buffer changes to the line materials.
 * CollectRenderableObjects then goes over the primitives the children add to the rendering queues:
 * it replaces their materials and adds cloned primitives that draw the lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Materials;
using SharpDX;
using Transform3D = System.Windows.Media.Media3D.Transform3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// WpfWireframeVisual3DNode class is used to a draw a WpfWireframeVisual3D inside DXEngine.
    /// </summary>
    public class WpfWireframeVisual3DNode : BaseWpfObjectNode
    {
        private static readonly object syncObj = new object();

        /// <summary>
        /// WPF visual that this node mirrors; its Transform is read again in Update and
        /// UpdateBounds, and the field is set to null in Dispose.
        /// </summary>
        private Visual3D _wireframeVisual3D;

        // Because in Visual3D wrapper we do not know to which properties of Visual3D object are added DXAttributes
        // it is easier to use reflections to read DXAttribute values
        private WpfNodePropertiesReader _wpfReader;


        /// <summary>
        /// Line effect that gives each line its own colour; used only when UseModelColor is set and
        /// ShowPolygonLines is not. RecreateChildNodes disposes it whenever it creates
        /// _lineMaterial, so at most one of the two is non-null.
        /// </summary>
        private ModelColorLineEffect _complexLineEffect;
        /// <summary>
        /// Child node tree built from OriginalModel by SceneNodeFactory; it stays null for
        /// ObjectLines with ShowPolygonLines, where the polygon-lines node draws everything.
        /// </summary>
        private SceneNode            _rootNode;
        /// <summary>
        /// Node that draws polygon outlines; it is removed and rebuilt on every RecreateChildNodes
        /// pass that gets past the early returns.
        /// </summary>
        private WpfModel3DPolygonLineNode _polygonLinesNode;
        /// <summary>
        /// One mesh that holds every MeshGeometry3D of a frozen OriginalModel, each with its
        /// accumulated transform; drawn directly with a single material instead of going through
        /// the child primitives.
        /// </summary>
        private DXMultiMeshGeometry3D _immutableMultiMesh;

        private SceneNode _solidFillModelNode;
        /// <summary>
        /// Single-colour line material used when model colours are off, or when polygon lines are
        /// shown.
        /// </summary>
        private LineMaterial _lineMaterial;
        /// <summary>
        /// Fill material for SolidFill and ColoredLinesSolidFill; it is given the shared
        /// SolidColorEffect.
        /// </summary>
        private StandardMaterial _solidFillMaterial;

        /// <summary>
        /// OriginalModel that _rootNode was built from; it is compared by reference to decide
        /// whether the child tree must be rebuilt.
        /// </summary>
        private Model3D _currentOriginalModel;
        /// <summary>
        /// Wireframe type of the last completed rebuild; a change forces _rootNode to be rebuilt
        /// even when the model is the same.
        /// </summary>
        private WpfWireframeVisual3DNode.WpfNodePropertiesReader.WireframeTypes _currentlyCreatedWireframeType;
        /// <summary>
        /// Count of each rendering queue taken before the children add their primitives, so that
        /// only the newly added items are post-processed. The array is reallocated when the number
        /// of queues changes.
        /// </summary>
        private int[] _renderingQueueCounts;

        /// <summary>
        /// Set by the Transform property-change callback; Update acts on it and UpdateBounds clears
        /// it.
        /// </summary>
        private bool _needsModelUpdate;

        /// <summary>
        /// Primitives this node created itself (merged-mesh primitives and clones). It is cleared
        /// on every collection, used to skip those primitives when scanning the queues, and used to
        /// switch their visibility.
        /// </summary>
        private List<RenderablePrimitive> _renderableObjectsList;
        /// <summary>
        /// Back-face primitives to take out of the current queue for ObjectLines; the removal waits
        /// until the scan of that queue ends so the indices stay valid during the scan.
        /// </summary>
        private List<RenderablePrimitive> _removeBackFaceMaterialsList;

        /// <summary>
        /// Result of GetCustomRenderingQueue, cached on each collection and read by
        /// GetRenderingQueueForRenderablePrimitive.
        /// </summary>
        private RenderingQueue _customRenderingQueue;


        private System.Reflection.MethodInfo _method_setIsInsideDXEngine;

        private float _depthBias;
        private float _dynamicDepthDepthBiasFactor;
        /// <summary>
        /// Set by both the DepthBias setter and the DynamicDepthDepthBiasFactor setter; Update then
        /// writes both values to the line material or effect and clears the flag.
        /// </summary>
        private bool _hasChangedDepthBias;
        /// <summary>
        /// Set by the ReadZBuffer setter and consumed in Update.
        /// </summary>
        private bool _hasChangedReadZBuffer;
        private bool _readZBuffer;



        /// <summary>
        /// WireframeVisual3D
        /// </summary>
        public Visual3D WireframeVisual3D
        {
            get { return _wireframeVisual3D; }
        }

        /// <summary>
        /// Creates the node for the toolkit's WireframeVisual3D (its properties are read by reflection, see WpfNodePropertiesReader).
        /// </summary>
        /// <param name="wireframeVisual3D">WireframeVisual3D</param>
        /// <param name="name">name of the node</param>
        public WpfWireframeVisual3DNode(ModelVisual3D wireframeVisual3D, string name = null)
            : base(wireframeVisual3D, name)
        {
            if (wireframeVisual3D == null)
                throw new ArgumentNullException(nameof(wireframeVisual3D));

            _wireframeVisual3D = wireframeVisual3D;
            // The transform is taken at once, so the node has a transform before the first Update.
            Transform = wireframeVisual3D.Transform.ToDXTransform();

            // The reader subscribes to the visual's ContentChanged and starts with NeedsUpdate
            // true, so the first Update or OnInitializeResources builds the children.
            _wpfReader = new WpfNodePropertiesReader(wireframeVisual3D);
            _wpfReader.SetIsInsideDXEngine();

            // When Visual3D.Transform changes, the node is flagged TransformChanged and
            // _needsModelUpdate is set, so the next Update reads the new transform.
            InitializeDependencyPropertyChangedManager(new WpfDependencyPropertyWithSceneNodeChange(Visual3D.TransformProperty, typeof(Visual3D), SceneNodeDirtyFlags.TransformChanged,
                                                                                                    changedProperty => _needsModelUpdate = true));

            // The private handler is found by reflection and put in place of the visual's coerce
            // callback, so IsVisible changes on the WPF side reach this node's IsVisible.
            var isVisibleChangedMethodInfo = typeof(WpfWireframeVisual3DNode).GetMethod(nameof(OnBaseVisual3DIsVisibleChanged), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            WpfObjectsTypesHelper.Instance.ReplaceCoerceValueCallback(wireframeVisual3D, this, isVisibleChangedMethodInfo);
        }

        /// <summary>
        /// DepthBias
        /// </summary>
        public float DepthBias
        {
            get { return _depthBias; }
            set
            {
                // Setting the same value returns early, so no dirty notification is raised; the
                // new value reaches the materials only in the next Update.
                if (_depthBias == value)
                    return;

                _depthBias = value;

                _hasChangedDepthBias = true;

                NotifySceneNodeChange(SceneNodeDirtyFlags.OtherChange);
            }
        }

        /// <summary>
        /// DynamicDepthDepthBiasFactor
        /// </summary>
        public float DynamicDepthDepthBiasFactor
        {
            get { return _dynamicDepthDepthBiasFactor; }
            set
            {
                // This setter shares _hasChangedDepthBias with DepthBias, so a change to either
                // value makes Update write both.
                if (_dynamicDepthDepthBiasFactor == value)
                    return;

                _dynamicDepthDepthBiasFactor = value;

                _hasChangedDepthBias = true;

                NotifySceneNodeChange(SceneNodeDirtyFlags.OtherChange);
            }
        }

        /// <summary>
        /// ReadZBuffer
        /// </summary>
        public bool ReadZBuffer
        {
            get { return _readZBuffer; }
            set
            {
                // Unlike the depth-bias setters, this one also tells the scene that effects
                // changed, besides deferring the material update to Update.
                if (_readZBuffer == value)
                    return;

                _readZBuffer = value;

                _hasChangedReadZBuffer = true;

                NotifySceneNodeChange(SceneNodeDirtyFlags.OtherChange);

                if (parentDXScene != null)
                    parentDXScene.NotifyChange(DXScene.ChangeNotifications.EffectsChanged); // This is needed so we set some effect properties
            }
        }

        /// <summary>
        /// Called through the replaced coerce callback; it copies the value to IsVisible, which
        /// runs OnIsVisibleChanged, and returns true in every case.
        /// </summary>
        private bool OnBaseVisual3DIsVisibleChanged(bool newIsVisibleValue)
        {
            // When BaseVisual3D.IsVisible changes, we change the value of ObjectNode.IsVisible (SceneNode.IsVisible)
            // When SceneNode.IsVisible changes, the OnIsVisibleChanged method is called
            // (we could also check for user set values in BaseVisual3D.IsVisible... but not needed now).
            IsVisible = newIsVisibleValue;

            return true;
        }


        /// <summary>
        /// Update
        /// </summary>
        public override void Update()
        {
            // _needsModelUpdate is not cleared here; UpdateBounds clears it. An existing Transform
            // object is updated in place, and a new one is created only when none exists.
            if (_needsModelUpdate)
            {
                if (Transform == null)
                    Transform = _wireframeVisual3D.Transform.ToDXTransform();
                else
                    Transform.Update(_wireframeVisual3D.Transform);

                // A new transform moves this node's bounds within its parents, and it changes the
                // world transform its children inherit.
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
                NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.ParentTransformChanged);
            }

            // The existing child tree is updated before a possible rebuild below, which may
            // replace _rootNode.
            if (_rootNode != null)
                _rootNode.Update();

             // NeedsUpdate is set by the ContentChanged handler; with false, RecreateChildNodes
             // does work only while that flag is set, and the flag is reset afterwards.
             if (_wpfReader.NeedsUpdate)
            {
                RecreateChildNodes(false);
                _wpfReader.NeedsUpdate = false;
            }

            // Only one of _lineMaterial and _complexLineEffect is normally non-null, so both are
            // checked and the values go to whichever exists.
            if (_hasChangedDepthBias)
            {
                if (_lineMaterial != null)
                {
                    _lineMaterial.DepthBias = _depthBias;
                    _lineMaterial.DynamicDepthBiasFactor = _dynamicDepthDepthBiasFactor;
                }

                if (_complexLineEffect != null)
                {
                    _complexLineEffect.DepthBias = _depthBias;
                    _complexLineEffect.DynamicDepthBiasFactor = _dynamicDepthDepthBiasFactor;
                }

                _hasChangedDepthBias = false;
            }

            // Same deferred pattern as depth bias: the ReadZBuffer setter only sets the flag, and
            // the value reaches the line material or effect here.
            if (_hasChangedReadZBuffer)
            {
                if (_lineMaterial != null)
                    _lineMaterial.ReadZBuffer = _readZBuffer;

                if (_complexLineEffect != null)
                    _complexLineEffect.ReadZBuffer = _readZBuffer;

                _hasChangedReadZBuffer = false;
            }

            // The base update runs last, after the transform, the children and the materials are
            // current.
            base.Update();
        }

        /// <summary>
        /// Updates Bounds information.
        /// If forceUpdate is true then we calculate the bounds information from the 3D geometry (if it is not already updated).
        /// Return value is true if the bounding box changed (and needs to update visual bounding box in 3D scene).
        /// </summary>
        /// <param name="forceUpdate">if true then we force update - we always return true</param>
        /// <returns>
        /// true if the bounding box changed
        /// </returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            // The transform is read again on every call; a null WPF transform sets Transform to
            // null, and bounds are then used untransformed.
            Transform3D newTransform3D = _wireframeVisual3D.Transform;

            // Update transformation
            if (newTransform3D != null)
                Transform = newTransform3D.ToDXTransform();
            else
                Transform = null;


            // Update Bounds
            Bounds newBounds;

            // Bounds of the node tree take precedence over those of the polygon-lines node; the
            // child-space box is moved into this node's space by Transform.
            if (_rootNode != null && _rootNode.Bounds != null)
            {
                newBounds = _rootNode.Bounds.Clone();

                if (Transform != null && newBounds != null)
                    newBounds.Transform(Transform);
            }
            else if (_polygonLinesNode != null && _polygonLinesNode.Bounds != null)
            {
                newBounds = _polygonLinesNode.Bounds.Clone();

                if (Transform != null && newBounds != null)
                    newBounds.Transform(Transform);
            }
            else
            {
                newBounds = null;
            }

            // Results: no old and no new bounds gives false; no old but new bounds gives true;
            // otherwise true only when IsSame reports a difference.
            bool hasChanged;

            // If BaseObject.Bounds is not yet set
            // or when new bounds are different then just set the bounds
            if (Bounds == null)
            {
                if (newBounds != null)
                {
                    Bounds = newBounds;
                    hasChanged = true;
                }
                else
                    hasChanged = false;
            }
            else if (!Bounds.IsSame(newBounds))
            {
                Bounds = newBounds;
                hasChanged = true;
            }
            else
                hasChanged = false;

            // This clears the flag that Update checks, which ends the transform refresh started by
            // a Transform property change.
            _needsModelUpdate = false;
            return hasChanged;
        }

        /// <summary>
        /// Create internal root node and prepare lineMaterial
        /// </summary>
        /// <param name="dxScene"></param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            // With true, RecreateChildNodes builds even if NeedsUpdate is false; the flag is then
            // cleared so the next Update does not rebuild a second time.
            RecreateChildNodes();
            _wpfReader.NeedsUpdate = false;

            // Immutable mesh and material need to be initialized manually
            if (_immutableMultiMesh != null && !_immutableMultiMesh.IsInitialized)
                _immutableMultiMesh.InitializeResources(dxScene.DXDevice);

            if (_lineMaterial != null && !_lineMaterial.IsInitialized)
                _lineMaterial.InitializeResources(this.parentDXScene.DXDevice);   

            // A fill material created without a scene has no effect yet, so the shared
            // SolidColorEffect is attached now.
            if (_solidFillMaterial != null && _solidFillMaterial.Effect == null)
                CreateSolidColorEffect();

            if (_complexLineEffect != null && !_complexLineEffect.IsInitialized)
                dxScene.DXDevice.EffectsManager.RegisterEffect(_complexLineEffect);

            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// Reads WireframeVisual3D properties, converts OriginalModel (if defined) and
        /// creates the internal child nodes for DXEngine.
        /// </summary>
        public void RecreateChildNodes()
        {
            // The public overload always rebuilds and always reports BoundsChanged and
            // ChildChanged.
            RecreateChildNodes(true);
        }

        private void RecreateChildNodes(bool callNotifySceneNodeChange)
        {
            // Nothing happens after Dispose has released the reader, or when an Update call
            // (false) finds no pending content change.
            if (_wpfReader == null || (!_wpfReader.NeedsUpdate && !callNotifySceneNodeChange))
                return;

            var wireframeType     = _wpfReader.WireframeType;
            var originalModel     = _wpfReader.OriginalModel;

            // Only Model3DGroup and GeometryModel3D are accepted; any other OriginalModel is
            // handled as if it were missing.
            if (!(originalModel is Model3DGroup || originalModel is GeometryModel3D))
                originalModel = null;

            // If no OriginalModel or when wireframe = None then remove all child nodes
            if (originalModel == null || wireframeType == WpfWireframeVisual3DNode.WpfNodePropertiesReader.WireframeTypes.None)
            {
                // It is much easier to just call Dispose() and let the DXEngine recreate all the child nodes when needed.
                FreeResourcesAndNodes();

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildChanged);
                return;
            }

            // Reader values come through dynamic access, so each one is read once and kept in a
            // local.
            bool useModelColor      = _wpfReader.UseModelColor;
            var lineColor           = _wpfReader.LineColor.ToColor4();
            float lineThickness     = (float)_wpfReader.LineThickness;
            bool showPolygonLines   = _wpfReader.ShowPolygonLines;


            // Create LineMaterial / ComplexLineMaterial
            bool needsLineMaterial;
            // ObjectLines, SolidOutlinedLines and ColoredLinesSolidFill draw lines; DynamicLines,
            // SolidFill and None get no line material or effect.
            switch (wireframeType)
            {
                case WpfWireframeVisual3DNode.WpfNodePropertiesReader.WireframeTypes.ObjectLines:
                case WpfWireframeVisual3DNode.WpfNodePropertiesReader.WireframeTypes.SolidOutlinedLines:
                case WpfWireframeVisual3DNode.WpfNodePropertiesReader.WireframeTypes.ColoredLinesSolidFill:
                    needsLineMaterial = true;
                    break;

                default:
                    needsLineMaterial = false;
                    break;
            }

            if (needsLineMaterial)
            {
                // When using ModelColors then use ComplexLineMaterial to show lines with per-line colors;
                // this cannot be done when ShowPolygonLines is true because polygonLines are actual polygons that have one color only
                if (useModelColor && !showPolygonLines)
                {
                    if (_complexLineEffect == null)
                    {
                        // An effect already registered under the name "ModelColorLineEffect" is
                        // reused. Otherwise a new one is created, and it is registered at once
                        // only if a device exists; without one, OnInitializeResources registers it
                        // later.
                        if (parentDXScene != null && parentDXScene.DXDevice != null)
                            _complexLineEffect = parentDXScene.DXDevice.EffectsManager.GetEffect("ModelColorLineEffect") as ModelColorLineEffect;

                        if (_complexLineEffect == null)
                        {
                            _complexLineEffect = new ModelColorLineEffect();

                            if (parentDXScene != null && parentDXScene.DXDevice != null)
                                parentDXScene.DXDevice.EffectsManager.RegisterEffect(_complexLineEffect);
                        }
                    }

                    // These settings are copied on every rebuild; DynamicDepthBiasFactor is not
                    // copied here, and it reaches the effect only through Update.
                    _complexLineEffect.LineThickness = lineThickness;
                    _complexLineEffect.DefaultLineColor = lineColor;
                    _complexLineEffect.DepthBias = this.DepthBias;
                    _complexLineEffect.ReadZBuffer = this.ReadZBuffer;

                    // The single-colour material is disposed so that only one line path remains.
                    if (_lineMaterial != null)
                    {
                        _lineMaterial.Dispose();
                        _lineMaterial = null;
                    }
                }
                else
                {
                    if (_lineMaterial == null)
                    {
                        // Without a scene, device resources are created later in
                        // OnInitializeResources.
                        _lineMaterial = new LineMaterial();

                        if (parentDXScene != null)
                            _lineMaterial.InitializeResources(parentDXScene.DXDevice);
                    }

                    _lineMaterial.LineColor = lineColor;
                    _lineMaterial.LineThickness = lineThickness;
                    _lineMaterial.DepthBias = this.DepthBias;
                    _lineMaterial.ReadZBuffer = this.ReadZBuffer;


                    // The per-line-colour effect is disposed so that only one line path remains.
                    if (_complexLineEffect != null)
                    {
                        _complexLineEffect.Dispose();
                        _complexLineEffect = null;
                    }
                }
            }
            else
            {
                // Dispose material (if set)
                if (_lineMaterial != null)
                {
                    _lineMaterial.Dispose();
                    _lineMaterial = null;
                }

                if (_complexLineEffect != null)
                {
                    _complexLineEffect.Dispose();
                    _complexLineEffect = null;
                }
            }

            // Create SolidFillMaterial
            if (wireframeType == WpfNodePropertiesReader.WireframeTypes.SolidFill ||
                wireframeType == WpfNodePropertiesReader.WireframeTypes.ColoredLinesSolidFill)
            {
                if (_solidFillMaterial == null)
                {
                    _solidFillMaterial = new StandardMaterial();

                    if (parentDXScene != null)
                        CreateSolidColorEffect();
                }

                var solidModelColor = _wpfReader.SolidModelColor;
             
                // The fill colour goes into EmissiveColor, with DiffuseColor black.
                _solidFillMaterial.DiffuseColor = Color3.Black;
                _solidFillMaterial.EmissiveColor = solidModelColor.ToColor3();


                // Example: A = 255 gives Alpha 1 and an opaque material; A = 128 gives Alpha 128 /
                // 255, about 0.502, with HasTransparency true.
                if (solidModelColor.A == 255)
                {
                    _solidFillMaterial.Alpha = 1f;
                    _solidFillMaterial.HasTransparency = false;
                }
                else
                {
                    _solidFillMaterial.Alpha = (float)solidModelColor.A / 255f;
                    _solidFillMaterial.HasTransparency = true;
                }
            }
            else
            {
                if (_solidFillMaterial != null)
                {
                    // The material's effect is disposed before the material itself.
                    if (_solidFillMaterial.Effect != null)
                        _solidFillMaterial.Effect.Dispose();

                    _solidFillMaterial.Dispose();
                    _solidFillMaterial = null;
                }
            }

            // For DynamicLines the base node collects the children's primitives itself, and
            // CollectRenderableObjects returns at once.
            IsAutomaticallyCollectingRenderableObjectsForChildNodes = (wireframeType == WpfNodePropertiesReader.WireframeTypes.DynamicLines);


            // Re-create nodes when different originalModel is specified
            if (_rootNode != null && (_currentOriginalModel != originalModel || _currentlyCreatedWireframeType != wireframeType))
            {
                RemoveChild(_rootNode);
                _rootNode.Dispose();
                _rootNode = null;

                // Clearing the stored model makes the creation step below build a new tree.
                _currentOriginalModel = null;

                if (_immutableMultiMesh != null)
                {
                    _immutableMultiMesh.Dispose();
                    _immutableMultiMesh = null;
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildChanged);
            }


            // The merged mesh is used only for a frozen model and only where one material covers
            // all of it: SolidFill always, and SolidOutlinedLines, ColoredLinesSolidFill, or
            // ObjectLines without polygon lines when model colours are off.
            if (originalModel.IsFrozen)
            {
                if (wireframeType == WpfNodePropertiesReader.WireframeTypes.SolidFill ||
                    (!useModelColor &&
                     (wireframeType == WpfNodePropertiesReader.WireframeTypes.SolidOutlinedLines ||
                      wireframeType == WpfNodePropertiesReader.WireframeTypes.ColoredLinesSolidFill ||
                      (wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines && !showPolygonLines))))
                {
                    // When we have frozen mesh then we show it as one ImmutableMesh to avoid many GraphicsBuffer instances
                    // (this can reduce the number of all resources several time => faster loading and less memory used)

                    if (_immutableMultiMesh == null)
                    {
                        // The model is flattened into two lists of the same length; the transform
                        // at index k belongs to the mesh at index k.
                        var meshes     = new List<MeshGeometry3D>();
                        var transforms = new List<Transform3D>();
                        GetAllMeshGeometries(originalModel, null, meshes, transforms);

                        // An existing merged mesh is kept, because a change of model or type
                        // already disposed it above.
                        _immutableMultiMesh = new DXMultiMeshGeometry3D(Name);
                        
                        // Because originalModel is frozen, it does not change and we do not need to clone it
                        _immutableMultiMesh.AddSubMesh(null, meshes, transforms, null, null);

                        // Without a device, OnInitializeResources initializes the mesh later.
                        if (parentDXScene != null && parentDXScene.DXDevice != null)
                            _immutableMultiMesh.InitializeResources(parentDXScene.DXDevice);
                    }
                }
                else
                {
                    // A frozen model whose type needs per-object materials is drawn through the
                    // child tree, so a leftover merged mesh is dropped.
                    if (_immutableMultiMesh != null)
                    {
                        _immutableMultiMesh.Dispose();
                        _immutableMultiMesh = null;
                    }
                }
            }
            else
            {
                // A model that is not frozen may change, so it is never merged.
                if (_immutableMultiMesh != null)
                {
                    _immutableMultiMesh.Dispose();
                    _immutableMultiMesh = null;
                }
            }


            // The tree is built even when a merged mesh exists, because SolidOutlinedLines still
            // collects the tree's own primitives. It is built for every type except ObjectLines
            // with polygon lines.
            if (_rootNode == null && !(wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines && showPolygonLines))
            {
                _rootNode = SceneNodeFactory.CreateFromModel3D(originalModel, null, parentDXScene);
             
                AddChild(_rootNode);

                _currentOriginalModel = originalModel;

                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
            }

            // The visibility of a reused or new tree is made to match this node.
            if (_rootNode != null && _rootNode.IsVisible != IsVisible)
            {
                _rootNode.IsVisible = IsVisible;
                _rootNode.NotifySceneNodeChange(SceneNodeDirtyFlags.IsVisibleChanged);            
            }

            // Remove lines node
            if (_polygonLinesNode != null)
            {
                // The polygon-lines node is always thrown away and built again from the current
                // model, line material and UseModelColor.
                RemoveChild(_polygonLinesNode);
                _polygonLinesNode.Dispose();
                _polygonLinesNode = null;
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildChanged);
            }

            // Create WpfModel3DPolygonLineNode
            if (showPolygonLines && needsLineMaterial)
            {
                _polygonLinesNode = new WpfModel3DPolygonLineNode(originalModel, null);
                _polygonLinesNode.LineMaterial = _lineMaterial;
                _polygonLinesNode.UseModelColor = useModelColor;
                _polygonLinesNode.IsVisible = IsVisible;

                AddChild(_polygonLinesNode);

                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
            }
           


            // Bounds are computed after all children exist; this call also clears
            // _needsModelUpdate.
            UpdateBounds();

            
            // A rebuild from the public method reports bounds and child changes; one from Update
            // reports only OtherChange.
            if (callNotifySceneNodeChange)
                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged | SceneNodeDirtyFlags.ChildChanged);
            else
                NotifySceneNodeChange(SceneNodeDirtyFlags.OtherChange);

            // Stored last, so the next rebuild can compare it with the new type.
            _currentlyCreatedWireframeType = wireframeType;
        }


        /// <summary>
        /// OnIsVisibleChanged
        /// </summary>
        /// <param name="newIsVisibleValue">new IsVisible value</param>
        protected override void OnIsVisibleChanged(bool newIsVisibleValue)
        {
            // Primitives created here are not scene nodes, so they are switched by hand; the
            // direct child nodes then get the same value.
            if (_renderableObjectsList != null)
            {
                int count = _renderableObjectsList.Count;
                for (int i = 0; i < count; i++)
                {
                    _renderableObjectsList[i].IsVisible = newIsVisibleValue;
                }
            }

            // childNodes will be always set - no need to check if null
            int childNodesCount = childNodes.Count;
            for (int i = 0; i < childNodesCount; i++)
            {
                childNodes[i].IsVisible = newIsVisibleValue;
            }

            base.OnIsVisibleChanged(newIsVisibleValue);
        }


        /// <summary>
        /// Collects all renderable objects.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            // Nothing is collected when no child exists, or for DynamicLines, where the base class
            // collects the children.
            if (_rootNode == null && _polygonLinesNode == null ||
                IsAutomaticallyCollectingRenderableObjectsForChildNodes)
                return;


            // Cached for GetRenderingQueueForRenderablePrimitive.
            _customRenderingQueue = GetCustomRenderingQueue();


            WpfWireframeVisual3DNode.WpfNodePropertiesReader.WireframeTypes wireframeType = _wpfReader.WireframeType;
            bool useModelColor                                                    = _wpfReader.UseModelColor;
           

            // The list is reused across collections and emptied first, so it holds only this
            // pass's primitives.
            if (_renderableObjectsList == null)
                _renderableObjectsList = new List<RenderablePrimitive>();
            else
                _renderableObjectsList.Clear();


            // Merged-mesh path: up to two primitives draw the whole mesh. ObjectLines uses the
            // line material; SolidOutlinedLines collects the tree and adds lines; SolidFill uses
            // the fill; ColoredLinesSolidFill adds lines and fill. The lines are left out when
            // polygon lines are shown.
            if (_immutableMultiMesh != null && _immutableMultiMesh.SubMeshes.Length > 0)
            {
                Material material;
                Material material2 = null;
                if (wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines && !useModelColor && _lineMaterial != null)
                {
                    material = _lineMaterial;
                }
                else if (wireframeType == WpfNodePropertiesReader.WireframeTypes.SolidOutlinedLines && !useModelColor && _lineMaterial != null)
                {
                    // SolidOutlinedLines keeps the tree's own primitives with their model
                    // materials, and the merged mesh draws only the outline.
                    ProcessAllChildNodes(_rootNode);

                    if (_polygonLinesNode == null)
                        material = _lineMaterial;
                    else
                        material = null;
                }
                else if (wireframeType == WpfNodePropertiesReader.WireframeTypes.SolidFill && _solidFillMaterial != null)
                {
                    material = _solidFillMaterial;
                }
                else if (wireframeType == WpfNodePropertiesReader.WireframeTypes.ColoredLinesSolidFill && !useModelColor && _lineMaterial != null && _solidFillMaterial != null)
                {
                    if (_polygonLinesNode == null)
                        material = _lineMaterial;
                    else
                        material = null;

                    material2 = _solidFillMaterial;
                }
                else
                {
                    material  = null;
                }

                if (material != null)
                {
                    RenderableObjectNodePrimitive renderablePrimitive;

                    // The world matrix is passed only when it is not the identity.
                    if (IsWorldMatrixIdentity)
                        renderablePrimitive = new RenderableObjectNodePrimitive(this, _immutableMultiMesh, material);
                    else
                        renderablePrimitive = new RenderableObjectNodePrimitive(this, _immutableMultiMesh, material, ref WorldMatrix);


                    renderablePrimitive.IsVisible = IsActuallyVisible;

                    _renderableObjectsList.Add(renderablePrimitive);

                    // The queue is chosen once, when the primitive is created, not on every frame.
                    RenderingQueue renderingQueue = GetRenderingQueueForRenderablePrimitive(renderablePrimitive);

                    if (renderingQueue != null)
                        renderingQueue.Add(renderablePrimitive);
                }


                if (material2 != null)
                {
                    RenderableObjectNodePrimitive renderablePrimitive;

                    if (IsWorldMatrixIdentity)
                        renderablePrimitive = new RenderableObjectNodePrimitive(this, _immutableMultiMesh, material2);
                    else
                        renderablePrimitive = new RenderableObjectNodePrimitive(this, _immutableMultiMesh, material2, ref WorldMatrix);


                    renderablePrimitive.IsVisible = IsActuallyVisible;

                    _renderableObjectsList.Add(renderablePrimitive);

                    RenderingQueue renderingQueue = GetRenderingQueueForRenderablePrimitive(renderablePrimitive);

                    if (renderingQueue != null)
                        renderingQueue.Add(renderablePrimitive);
                }


                // Polygon lines are collected without changes, and the method returns before the
                // queue scan below, which applies only to the child-tree path.
                if (_polygonLinesNode != null)
                    ProcessAllChildNodes(_polygonLinesNode);

                return;
            }


            // ObjectLines with polygon lines and no merged mesh is drawn by the polygon-lines node
            // alone.
            if (_polygonLinesNode != null && wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines)
            {
                ProcessAllChildNodes(_polygonLinesNode);
                return;
            }


            // For the two outlined types, each child primitive keeps or gets a front material, and
            // a clone of it is added to draw the lines.
            bool removeBackFaceMaterial = wireframeType == WpfNodePropertiesReader.WireframeTypes.SolidOutlinedLines || wireframeType == WpfNodePropertiesReader.WireframeTypes.ColoredLinesSolidFill;


            ReadOnlyCollection<RenderingQueue> renderingQueues = parentDXScene.RenderingQueues;
            int allQueuesCount = renderingQueues.Count;

            // Example: a queue with 10 items before collection and 14 after it gets items 10 to 13
            // post-processed.
            if (_renderingQueueCounts == null || _renderingQueueCounts.Length != allQueuesCount)
                _renderingQueueCounts = new int[allQueuesCount];

            for (int i = 0; i < allQueuesCount; i++)
            {
                _renderingQueueCounts[i] = renderingQueues[i].Count;
            }


            // Children add their primitives to the rendering queues here; the scan below works on
            // what was added.
            ProcessAllChildNodes(_rootNode);


            Material material_OnlyBackMaterial;
            Material material_OnlyFrontMaterial;
            Effect  effect_OnlyFront;

            Effect  backEffect;

            // Table: ColoredLinesSolidFill overrides the originals with the fill;
            // SolidOutlinedLines leaves the originals as they are. Both use the line material, or
            // the complex effect, for the clones. The other types override the originals with the
            // lines and create no clones.
            if (removeBackFaceMaterial)
            {
                if (wireframeType == WpfNodePropertiesReader.WireframeTypes.ColoredLinesSolidFill)
                    material_OnlyFrontMaterial = _solidFillMaterial;
                else
                    material_OnlyFrontMaterial = null;

                effect_OnlyFront = null;

                if (_polygonLinesNode == null)
                {
                    // If material is not preset but complexLine effect is used then use _lineMaterial as a base material
                    material_OnlyBackMaterial = (Material)_lineMaterial ?? _solidFillMaterial; 
                    backEffect = _complexLineEffect;
                }
                else
                {
                    material_OnlyBackMaterial = null;
                    backEffect = null;
                }
            }
            else
            {
                // When no back face material (just lines) then use _lineMaterial as a base material
                if (_complexLineEffect != null)
                {
                    effect_OnlyFront = _complexLineEffect;
                    material_OnlyFrontMaterial = null;
                }
                else
                {
                    effect_OnlyFront = null;
                    material_OnlyFrontMaterial = (Material)_lineMaterial ?? _solidFillMaterial;
                }

                material_OnlyBackMaterial = null;                
                backEffect = null;
            }


            // The list is created lazily, only for ObjectLines, the only type that schedules
            // removals.
            if (wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines && _removeBackFaceMaterialsList == null)
                _removeBackFaceMaterialsList = new List<RenderablePrimitive>();



            for (int renderingQueueIndex = 0; renderingQueueIndex < allQueuesCount; renderingQueueIndex++)
            {
                RenderingQueue renderingQueue = renderingQueues[renderingQueueIndex];

                int previousQueueCount = _renderingQueueCounts[renderingQueueIndex];
                int currentQueueCount = renderingQueue.Count;

                // A queue that did not grow during collection is skipped.
                if (currentQueueCount <= previousQueueCount) // no new items
                    continue;

                for (int i = previousQueueCount; i < currentQueueCount; i++)
                {
                    var renderablePrimitive = renderingQueue[i] as RenderablePrimitive;

                    // Items that are not RenderablePrimitive are skipped, as are primitives this
                    // node created in the current pass, such as clones already appended to a
                    // queue.
                    if (renderablePrimitive == null || _renderableObjectsList.Contains(renderablePrimitive))
                        continue;


                    // Check CustomRenderingQueue and move the renderableObject if needed
                    if (material_OnlyFrontMaterial != null)
                    {
                        renderablePrimitive.OverrideMaterial = material_OnlyFrontMaterial;
                    }
                    else if (effect_OnlyFront != null)
                    {
                        // For per-line colours, the primitive's own material is cloned with the
                        // effect swapped. This is skipped when the override already uses that
                        // effect, so repeated collections do not clone again.
                        if (renderablePrimitive.OverrideMaterial == null || !ReferenceEquals(renderablePrimitive.OverrideMaterial.Effect, effect_OnlyFront))
                        {
                            Material existingMaterial = renderablePrimitive.Material;

                            Material newMaterial = existingMaterial.Clone();
                            newMaterial.Effect = effect_OnlyFront;
                            renderablePrimitive.OverrideMaterial = newMaterial;
                        }
                    }
                    else
                    {
                        renderablePrimitive.OverrideMaterial = null;
                    }

                    renderablePrimitive.SetMaterialSortHash(i);

                    // Without a custom queue, a primitive whose override material belongs to
                    // another queue is moved there. i and currentQueueCount drop by one so that,
                    // once later items move down a place, both the loop step and the i + 1
                    // look-ahead reach the item after the removed one.
                    if (renderablePrimitive.OverrideMaterial != null && CustomRenderingQueue == null)
                    {
                        RenderingQueue newRenderingQueue = renderablePrimitive.OverrideMaterial.GetDefaultRenderingQueue(parentDXScene);
                        if (newRenderingQueue != renderingQueue)
                        {
                            renderingQueue.Remove(renderablePrimitive);
                            --i;
                            --currentQueueCount;

                            newRenderingQueue.Add(renderablePrimitive);
                        }
                    }



                    // Clones are made only for the two outlined types.
                    bool addToQueue = removeBackFaceMaterial;

                    // Check all renderableObjects in the rendering queue if there are some back faces;
                    // if so then do not add those renderableObjects to queue.
                    if (renderablePrimitive.IsBackFaceMaterial && (wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines || removeBackFaceMaterial) && i + 1 < currentQueueCount)
                    {
                        var nextRenderableObject = renderingQueue[i + 1] as RenderablePrimitive;
                        if (nextRenderableObject != null && ReferenceEquals(renderablePrimitive.OriginalObject, nextRenderableObject.OriginalObject))
                        {
                            if (wireframeType == WpfNodePropertiesReader.WireframeTypes.ObjectLines)
                            {
                                _removeBackFaceMaterialsList.Add(renderablePrimitive);
                                continue; // skip the ClonedRenderablePrimitive creation bellow
                            }

                            addToQueue = false;
                        }
                    }

                    if (addToQueue && _polygonLinesNode == null)
                    {
                        // The per-line-colour clone material is built from each primitive's own
                        // material and written to material_OnlyBackMaterial, so later primitives
                        // without a material reuse the last one built.
                        if (backEffect != null && backEffect == _complexLineEffect && renderablePrimitive.Material != null && renderablePrimitive.Material.Effect != backEffect)
                        {
                           Material newMaterial = renderablePrimitive.Material.Clone();
                           newMaterial.Effect = backEffect;
                           material_OnlyBackMaterial = newMaterial;
                        }

                        // Create a clone of the renderable primitive and set it up to use backMaterial
                        var clonedRenderablePrimitive = new ClonedRenderablePrimitive(renderablePrimitive, material_OnlyBackMaterial);
                        clonedRenderablePrimitive.IsVisible = IsActuallyVisible;

                        _renderableObjectsList.Add(clonedRenderablePrimitive);

                        RenderingQueue customRenderingQueue = CustomRenderingQueue;
                        if (customRenderingQueue == null && material_OnlyBackMaterial != null)
                            customRenderingQueue = material_OnlyBackMaterial.GetDefaultRenderingQueue(parentDXScene);

                        if (customRenderingQueue == null)
                            customRenderingQueue = renderingQueue;

                        customRenderingQueue.Add(clonedRenderablePrimitive);
                    }
                }

                // After we processed all items, remove all found in _removeBackFaceMaterialsList 
                if (_removeBackFaceMaterialsList != null && _removeBackFaceMaterialsList.Count > 0)
                {
                    for (int i = 0; i < _removeBackFaceMaterialsList.Count; i++)
                    {
                        renderingQueue.Remove(_removeBackFaceMaterialsList[i]);
                    }

                    _removeBackFaceMaterialsList.Clear();
                }
            }


            // Polygon lines are collected last, so the overrides and cloning above do not apply to
            // them.
            if (_polygonLinesNode != null)
                ProcessAllChildNodes(_polygonLinesNode);
        }

        /// <summary>
        /// Walks the tree depth first; ObjectNode instances collect their own primitives, other
        /// nodes are only walked through, and a null node does nothing.
        /// </summary>
        private static void ProcessAllChildNodes(SceneNode sceneNode)
        {
            if (sceneNode == null)
                return;

            var objectNode = sceneNode as ObjectNode;
            if (objectNode != null)
                objectNode.CollectRenderableObjects();

            var childNodes = sceneNode.ChildNodes;
            if (childNodes != null)
            {
                int childCount = childNodes.Count;
                for (int i = 0; i < childCount; i++)
                {
                    ProcessAllChildNodes(childNodes[i]);
                }
            }
        }

        /// <summary>
        /// Walks the model depth first, combining each model's transform with its parent's. Only
        /// GeometryModel3D with MeshGeometry3D geometry adds an entry; other models, such as
        /// lights, are ignored.
        /// </summary>
        private void GetAllMeshGeometries(Model3D model, Transform3D parentTransform, List<MeshGeometry3D> meshesList, List<Transform3D> transformsList)
        {
            Transform3D transformToUse = GetCombinedTransformSlow(parentTransform, model.Transform);

            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                var mesh = geometryModel.Geometry as MeshGeometry3D;
                if (mesh != null)
                {
                    meshesList.Add(mesh);
                    transformsList.Add(transformToUse);
                }
            }
            else
            {
                var model3DGroup = model as Model3DGroup;
                if (model3DGroup != null)
                {
                    foreach (var child in model3DGroup.Children)
                    {
                        GetAllMeshGeometries(child, transformToUse, meshesList, transformsList);
                    }
                }
            }
        }

        /// <summary>
        /// Null stands for the identity, so identity transforms are never stored. Example: parent
        /// translate (1,0,0), child scale 2; the product child × parent applies the scale first, so
        /// point (1,0,0) becomes (2,0,0) and then (3,0,0).
        /// </summary>
        private Transform3D GetCombinedTransformSlow(Transform3D parentTransform, Transform3D transform)
        {
            Transform3D combinedTransform3D;

            if (parentTransform == null || parentTransform.Value.IsIdentity)
            {
                if (transform == null || transform.Value.IsIdentity)
                    combinedTransform3D = null;
                else
                    combinedTransform3D = transform;
            }
            else if (transform == null || transform.Value.IsIdentity)
            {
                combinedTransform3D = parentTransform;
            }
            else
            {
                combinedTransform3D = new MatrixTransform3D(transform.Value * parentTransform.Value);
            }

            return combinedTransform3D;
        }


        /// <summary>
        /// Needs a scene; an effect already registered under "SolidColorEffect" is shared,
        /// otherwise one is created, initialized and registered before it is assigned.
        /// </summary>
        private void CreateSolidColorEffect()
        {
            if (parentDXScene == null || _solidFillMaterial == null)
                return;

            Effect solidColorEffect = parentDXScene.DXDevice.EffectsManager.GetEffect("SolidColorEffect");

            if (solidColorEffect == null)
            {
                solidColorEffect = new Elvozo.DirectX.Effects.SolidColorEffect();
                solidColorEffect.InitializeResources(parentDXScene.DXDevice);
                parentDXScene.DXDevice.EffectsManager.RegisterEffect(solidColorEffect);
            }

            _solidFillMaterial.Effect = solidColorEffect;
        }

        /// <summary>
        /// A custom queue takes precedence. Otherwise the material's default queue is used, with
        /// OtherGeometryRenderingQueue as the fallback, and a primitive without a material gets
        /// null and is not queued.
        /// </summary>
        private RenderingQueue GetRenderingQueueForRenderablePrimitive(RenderableObjectNodePrimitive renderablePrimitive)
        {
            RenderingQueue renderingQueue;
            if (_customRenderingQueue != null)
                renderingQueue = _customRenderingQueue;
            else
            {
                // To prevent computing OverrideMaterial.GetDefaultRenderingQueue(parentDXScene) for every rendering frame,
                // we check this only when a new renderable primitive is created
                Material renderObjectMaterial = renderablePrimitive.Material;
                if (renderObjectMaterial != null)
                {
                    renderingQueue = renderObjectMaterial.GetDefaultRenderingQueue(this.parentDXScene);

                    if (renderingQueue == null && this.parentDXScene != null)
                        renderingQueue = this.parentDXScene.OtherGeometryRenderingQueue;
                }
                else
                {
                    renderingQueue = null;
                }
            }

            return renderingQueue;
        }


        /// <summary>
        /// Disposes this instance.
        /// </summary>
        /// <param name="disposing">pass true if calling manually or false when called from the finalizer</param>
        protected override void Dispose(bool disposing)
        {
            // Child nodes and GPU objects are freed only on a manual dispose. The reader is
            // disposed in both cases to detach its ContentChanged handler, and the base dispose
            // runs even if freeing throws.
            try
            {
                // Free managed resources
                if (disposing)
                {
                    FreeResourcesAndNodes();
                }

                if (_wpfReader != null)
                {
                    _wpfReader.Dispose();
                    _wpfReader = null;
                }

                _wireframeVisual3D      = null;

                _renderableObjectsList  = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Releases effects and materials first, then the merged mesh, then the child nodes, which
        /// are detached only if still attached. Clearing _currentOriginalModel makes the next
        /// rebuild create the tree again.
        /// </summary>
        private void FreeResourcesAndNodes()
        {
            if (_complexLineEffect != null)
            {
                _complexLineEffect.Dispose();
                _complexLineEffect = null;
            }

            if (_lineMaterial != null)
            {
                _lineMaterial.Dispose();
                _lineMaterial = null;
            }

            if (_solidFillMaterial != null)
            {
                if (_solidFillMaterial.Effect != null)
                    _solidFillMaterial.Effect.Dispose();

                _solidFillMaterial.Dispose();
                _solidFillMaterial = null;
            }

            if (_immutableMultiMesh != null)
            {
                _immutableMultiMesh.Dispose();
                _immutableMultiMesh = null;
            }

            if (_rootNode != null)
            {
                if (_rootNode.ParentNode != null)
                    RemoveChild(_rootNode);

                _rootNode.Dispose();
                _rootNode = null;
            }

            if (_polygonLinesNode != null)
            {
                if (_polygonLinesNode.ParentNode != null)
                    RemoveChild(_polygonLinesNode);

                _polygonLinesNode.Dispose();
                _polygonLinesNode = null;
            }

            if (_solidFillModelNode != null)
            {
                if (_solidFillModelNode.ParentNode != null)
                    RemoveChild(_solidFillModelNode);

                _solidFillModelNode.Dispose();
                _solidFillModelNode = null;
            }

            if (_renderableObjectsList != null)
                _renderableObjectsList.Clear();

            _currentOriginalModel = null;
        }


        /// <summary>
        /// Reads the wireframe visual's settings through dynamic member access; reflection looks up
        /// optional members once, and the ContentChanged subscription sets NeedsUpdate.
        /// </summary>
        private class WpfNodePropertiesReader : IDisposable
        {
            private dynamic _wpfNode;
            private bool _needsUpdate;

            /// <summary>
            /// Static: the reflection lookups are done once, from the type of the first visual
            /// passed in, and shared by every later instance.
            /// </summary>
            private static bool _isInitialized;

            private static System.Reflection.FieldInfo _field_modelVersion;
            private static System.Reflection.MethodInfo _method_setIsInsideDXEngine;
            private static bool _hasShowPolygonLineProperty;

            private static System.Reflection.EventInfo _event_ContentChanged;

            private EventHandler _contentChanged_EventHandler;

            /// <summary>
            /// WireframeType casts the visual's own value to this enum, so these numbers must match
            /// the values of the visual's property.
            /// </summary>
            public enum WireframeTypes
            {
                /// <summary>
                /// No wireframe will be drawn - OriginalModel will not be drawn
                /// </summary>
                None = 0,

                ObjectLines = 1,

                DynamicLines = 2,

                SolidOutlinedLines = 3,

                SolidFill = 4,

                ColoredLinesSolidFill = 5,
            }

            public WireframeTypes WireframeType
            {
                get { return (WireframeTypes)_wpfNode.WireframeType; }
            }

            public System.Windows.Media.Media3D.Model3D OriginalModel
            {
                get { return _wpfNode.OriginalModel; }
            }

            public bool UseModelColor
            {
                get { return _wpfNode.UseModelColor; }
            }

            public double LineThickness
            {
                get { return _wpfNode.LineThickness; }
            }

            public System.Windows.Media.Color LineColor
            {
                get { return _wpfNode.LineColor; }
            }

            public System.Windows.Media.Color SolidModelColor
            {
                get { return _wpfNode.SolidModelColor; }
            }

            public bool ShowPolygonLines
            {
                get
                {
                    // False when the visual's type has no ShowPolygonLines property.
                    if (_hasShowPolygonLineProperty)
                        return _wpfNode.ShowPolygonLines;
                    else
                        return false;
                }
            }

            public int ModelVersion
            {
                get
                {
                    // Reads the private _modelVersion field by reflection; 0 when the field was
                    // not found.
                    if (_field_modelVersion == null)
                        return 0;

                    return _field_modelVersion.GetValue(_wpfNode);
                }
            }

            public bool NeedsUpdate
            {
                get { return _needsUpdate; }
                set { _needsUpdate = value; }
            }

            public WpfNodePropertiesReader(Visual3D wpfNode)
            {
                _wpfNode = wpfNode;

                if (!_isInitialized)
                {
                    var modelType = wpfNode.GetType();

                    _field_modelVersion = modelType.GetField("_modelVersion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                    _event_ContentChanged = modelType.GetEvent("ContentChanged");


                    var prop_ShowPolygonLines = modelType.GetProperty("ShowPolygonLines");
                    _hasShowPolygonLineProperty = prop_ShowPolygonLines != null;

                    var prop_isInsideDXEngine = modelType.GetProperty("isInsideDXEngine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (prop_isInsideDXEngine != null)
                        _method_setIsInsideDXEngine = prop_isInsideDXEngine.GetSetMethod(nonPublic: true);

                    _isInitialized = true;
                }

                // True from the start, so the first Update or OnInitializeResources builds the
                // children.
                _needsUpdate = true;

                // Attached only if the type has a ContentChanged event; the delegate is kept so
                // Dispose can remove the same instance.
                if (_event_ContentChanged != null)
                {
                    // We use EventHandler to have the same signature as normal event
                    _contentChanged_EventHandler = content_PropertyChanged;
                    _event_ContentChanged.AddEventHandler(wpfNode, _contentChanged_EventHandler);
                }
            }

            public void SetIsInsideDXEngine()
            {
                // Calls the non-public isInsideDXEngine setter with true when it exists; any
                // exception it throws is caught and discarded, so construction of the node
                // continues.
                if (_method_setIsInsideDXEngine != null)
                {
                    try
                    {
                        _method_setIsInsideDXEngine.Invoke(_wpfNode, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, _parameters_true, null);
                    }
                    catch 
                    {
                        // ignored
                    }
                }
            }

            private void content_PropertyChanged(object sender, EventArgs e)
            {
                _needsUpdate = true;
            }

            /// <summary>
            /// Shared argument array for the setter call.
            /// </summary>
            private static readonly object[] _parameters_true = { (object)true };

            public void Dispose()
            {
                // Detaches the handler stored at construction and drops the reference to the
                // visual.
                if (_event_ContentChanged != null)
                    _event_ContentChanged.RemoveEventHandler(_wpfNode, _contentChanged_EventHandler);

                _contentChanged_EventHandler = null;
                _wpfNode = null;
            }
        }
    }
}
