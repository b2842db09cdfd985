using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// CustomRenderableNode is SceneNode that allows direct rendering of DirectX primitives with custom RenderAction that is set in the constructor.
    /// </summary>
    public class CustomRenderableNode : ObjectNode
    {
        /// <summary>
        /// Set either by the primitive constructor or lazily on first collection when a render
        /// action is used. While it is null, world matrix changes go to the base implementation.
        /// </summary>
        private RenderablePrimitiveBase _renderablePrimitive;

        private readonly System.Action<RenderingContext, CustomRenderableNode, object> _renderAction;
        
        // Used when _renderablePrimitive is not provided in the constructor - then a default CustomRenderablePrimitive is created for rendering
        private readonly Material _material;

        // Initial bounds (when not changed - set in the constructor)
        private readonly Bounds _originalBounds;
        
        /// <summary>
        /// Reference to original object (usually DXView object).
        /// <para>
        /// The object is used in the custom render action (that is set in the constructor).
        /// </para>
        /// </summary>
        public readonly object OriginalObject;

        /// <summary>
        /// Action that is called when rendering resources are initialized
        /// </summary>
        public System.Action<CustomRenderableNode, DXScene> InitializeResourcesAction { get; set; }

        /// <summary>
        /// Action that is called when CustomRenderableNode is updated
        /// </summary>
        public System.Action<CustomRenderableNode> UpdateAction { get; set; }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="renderAction">RenderAction is called with renderingContext, current customRenderableNode and originalObject</param>
        /// <param name="bounds">Bounds</param>
        /// <param name="originalObject">reference to original object - can be used in the custom render action (that is set in the constructor)</param>
        /// <param name="material">Material</param>
        public CustomRenderableNode(System.Action<RenderingContext, CustomRenderableNode, object> renderAction, Bounds bounds, object originalObject = null, Material material = null)
            : base((string)null)
        {
            if (renderAction == null)
                throw new System.ArgumentNullException("renderAction");

            if (material == null)
                _material = new Materials.EffectMaterial();
            else
                _material = material;

            _renderAction = renderAction;

            OriginalObject = originalObject;

            // The original bounds are kept untransformed, and each update starts from a fresh copy
            // of them. Applying Transform in place would otherwise accumulate transforms.
            _originalBounds = bounds.Clone();
            Bounds = _originalBounds.Clone();

            // Bounds are stored already transformed by the node Transform, so they are in world
            // position.
            if (this.Transform != null && !this.Transform.IsIdentity)
                Bounds.Transform(this.Transform);
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="renderablePrimitive">RenderablePrimitiveBase that renders the visual content</param>
        /// <param name="bounds">Bounds</param>
        /// <param name="originalObject">reference to original object</param>
        public CustomRenderableNode(RenderablePrimitiveBase renderablePrimitive, Bounds bounds, object originalObject = null)
            : base((string)null)
        {
            if (renderablePrimitive == null)
                throw new System.ArgumentNullException("renderablePrimitive");

            // In this mode the primitive does all rendering, so no render action or material is
            // used.
            _renderAction = null;
            _material = null;

            _renderablePrimitive = renderablePrimitive;

            OriginalObject = originalObject;

            _originalBounds = bounds.Clone();
            Bounds = _originalBounds.Clone();

            if (this.Transform != null && !this.Transform.IsIdentity)
                Bounds.Transform(this.Transform);
        }

        
        /// <summary>
        /// Initializes DirectX resources and calls the InitializeResourcesAction when it is set
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            base.OnInitializeResources(dxScene);
            
            if (InitializeResourcesAction != null)
                InitializeResourcesAction(this, dxScene);
        }

        /// <summary>
        /// Update is called before Rendering to update all the data.
        /// <para>
        /// This method can be overridden in an inheriting class to initialize any data needed for the rendering.
        /// </para>
        /// </summary>
        public override void Update()
        {
            // A parent transform change also moves this node, so the world matrix and bounds are
            // recalculated. Only a change to the node's own transform needs to notify parents of
            // new child bounds.
            if ((DirtyFlags & (SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ParentTransformChanged)) != 0)
            {
                UpdateWorldMatrix(forceUpdate: true);
                // forceUpdate is required because a ParentTransformChanged flag alone would not
                // pass the TransformChanged check inside UpdateBounds.
                UpdateBounds(forceUpdate: true);

                if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
                    NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: true);
            }
            else
                UpdateBounds();

            base.Update();

            if (this.UpdateAction != null)
                this.UpdateAction(this);
        }

        /// <summary>
        /// This method is called after UpdateWorldMatrix method changes the WorldMatrix property
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            if (_renderablePrimitive != null)
            {
                // When CustomRenderableNode contained RenderablePrimitive, we need to set its WorldInverseTransposeMatrix (and WorldMatrix)

                if (IsWorldMatrixIdentity)
                {
                    _renderablePrimitive.IsWorldMatrixIdentity = true;
                }
                else
                {
                    _renderablePrimitive.IsWorldMatrixIdentity = false;
                    // The inverse transpose is computed from WorldMatrix, so WorldMatrix must be
                    // assigned first.
                    _renderablePrimitive.WorldMatrix = this.WorldMatrix; // Set WorldMatrix before calling CalculateWorldInverseTransposeMatrix
                    _renderablePrimitive.CalculateWorldInverseTransposeMatrix();
                }

                // The primitive holds its own matrix copy, and the scene is notified here instead
                // of by the base implementation.
                NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged); // Notify DXScene about change
            }
            else
            {
                base.OnWorldMatrixChanged();
            }
        }

        /// <summary>
        /// UpdateBounds update this.Bounds property that represent the box that is transformed to current world position.
        /// </summary>
        /// <param name="forceUpdate">
        /// if forceUpdate is set to false (default), then the method will first check if the TransformChanged flag is set - if it is not set then the method will not do anything.
        /// <para>
        /// When forceUpdate is set to true, then TransformChanged flag is ignored and bounds are recalculated.
        /// </para>
        /// </param>
        /// <returns>true if bounds were updated or false if the method found that TransformChanged flag is not set and forceUpdate is set to false</returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            if (!forceUpdate &&
                (DirtyFlags & SceneNodeDirtyFlags.TransformChanged) == 0)
                return false;

            if (Bounds == null)
            {
                // Bounds are allocated only when missing. Otherwise they are overwritten in place
                // to avoid garbage on every update.
                Bounds = _originalBounds.Clone();
            }
            else
                Bounds.CopyFrom(_originalBounds); // Start with original bounds (in this way we do not allocate memory)

            if (this.Transform != null && !this.Transform.IsIdentity)
                Bounds.Transform(this.Transform); // Transform to current world position;

            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged); // Set SceneNodeDirtyFlags.BoundsChanged flag
            // Parent nodes aggregate child bounds, so they must be told to recompute them.
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: true); // Notify all parents that their Child bounds has changed

            return true;
        }

        /// <summary>
        /// CollectRenderableObjects is called on visible objects to collect renderable items into RenderingQueue.
        /// <para>
        /// This method is called to objects when SceneNodeDirtyFlags.VisiblePerFrameFlags is set (some other collector has set this flag).
        /// </para>
        /// </summary>
        public override void CollectRenderableObjects()
        {
            if (_renderablePrimitive == null)
            {
                // The primitive is created once, on first collection, and reused in every later
                // frame. The lambda casts its argument back to the node because the node itself is
                // passed as the primitive's state.
                _renderablePrimitive = new CustomRenderablePrimitive(
                    (renderingContext, customRenderablePrimitive) =>
                    {
                        var customRenderableNode = (CustomRenderableNode)customRenderablePrimitive;
                        customRenderableNode._renderAction(renderingContext, customRenderableNode, customRenderableNode.OriginalObject);
                    },
                    this);

                _renderablePrimitive.Material = _material;

                // Visibility and the world matrix are copied at creation time. Later changes reach
                // the primitive through OnIsVisibleChanged and OnWorldMatrixChanged.
                _renderablePrimitive.IsVisible = this.IsActuallyVisible;

                if (IsWorldMatrixIdentity)
                {
                    _renderablePrimitive.IsWorldMatrixIdentity = true;
                }
                else
                {
                    _renderablePrimitive.IsWorldMatrixIdentity = false;
                    _renderablePrimitive.WorldMatrix = this.WorldMatrix; // Set WorldMatrix before calling CalculateWorldInverseTransposeMatrix
                    _renderablePrimitive.CalculateWorldInverseTransposeMatrix();
                }
            }

            // A CustomRenderingQueue overrides the default foreground queue of the parent scene.
            var renderingQueue = CustomRenderingQueue ?? ParentDXScene.ForegroundRenderingQueue;

            renderingQueue.Add(_renderablePrimitive);
        }

        /// <summary>
        /// OnIsVisibleChanged is called when the IsActuallyVisible or IsVisibleInvolvingChildren changes
        /// <para>
        /// This method sets the _renderablePrimitive.IsVisible to current IsActuallyVisible value.
        /// </para>
        /// </summary>
        /// <param name="newIsActuallyVisible">new IsActuallyVisible value</param>
        protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
            // Before the first collection there is no primitive yet. Visibility is picked up when
            // it is created.
            if (_renderablePrimitive != null)
                _renderablePrimitive.IsVisible = this.IsActuallyVisible;

            base.OnIsVisibleChanged(newIsActuallyVisible);
        }
    }
}
