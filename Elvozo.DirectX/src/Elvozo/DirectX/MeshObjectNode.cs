using System;
using System.Collections.Generic;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D;
using Bounds = Elvozo.DirectX.Bounds;

namespace Elvozo.DirectX
{
    /// <summary>
    /// MeshObjectNode contains a triangle mesh that can be rendered to the DXScene.
    /// </summary>
    public sealed class MeshObjectNode : ObjectNode, IShadowCastingNode, IShadowReceivingNode, IRayHitTestedObject, IMeshNode
    {
        /// <summary>
        /// SetOriginalObjectInRenderableMeshPrimitiveToSceneNode determines if the MeshObjectNode
        /// will set itself as the OriginalObject in RenderableMeshPrimitive.
        /// This should be on for all cases when interactive object picking should be enabled on the child RenderableMeshPrimitive objects
        /// that are created when this MeshObjectNode is collecting renderable objects.
        /// Set this to false in derived classes is not needed.
        /// </summary>
        public static bool SetOriginalObjectInRenderableMeshPrimitiveToSceneNode = true;

        /// <summary>
        /// Set to false whenever Materials is assigned, so the next InitializeMaterial call creates
        /// resources for the new array; set to true only after both Materials and Mesh.Materials
        /// have been processed.
        /// </summary>
        private bool _areMaterialsInitialized;
        
        /// <summary>
        /// Used only when the mesh has no sub-meshes; CollectRenderableObjects keeps this pair or
        /// _renderableMeshPrimitives filled, never both.
        /// </summary>
        private RenderableMeshPrimitive _renderableMeshPrimitive;
        /// <summary>
        /// The queue that _renderableMeshPrimitive was added to; UpdateMesh needs it to remove the
        /// primitive again.
        /// </summary>
        private RenderingQueue _renderingQueue;

        // store rendering queue and renderable mesh primitives when this MeshObjectNode has multiple sub meshes
        private List<Tuple<RenderingQueue, RenderableMeshPrimitive>> _renderableMeshPrimitives;

        /// <summary>
        /// Node-level materials take precedence over Mesh.Materials at the same index (see
        /// GetNodeMaterial).
        /// </summary>
        private Material[] _materials;


        /// <summary>
        /// Gets Mesh object that defines the 3D model.
        /// </summary>
        public MeshBase Mesh { get; private set; }

        /// <summary>
        /// Gets or sets Materials that define material/look for this MeshVisual3D.
        /// </summary>
        public Material[] Materials
        {
            get { return _materials; }
            set
            {
                // Reference comparison only: changing items inside the same array does not reset
                // _areMaterialsInitialized.
                if (_materials == value)
                    return;

                _materials = value;
                _areMaterialsInitialized = false;
            }
        }
        
        /// <summary>
        /// Gets or sets a value that describes whether the geometry described by this MeshObjectNode cast a shadow when a shadow rendering is used.
        /// </summary>
        public bool IsCastingShadow
        {
            get { return _isCastingShadow; }
            set { _isCastingShadow = value; }
        }

         /// <summary>
        /// Gets or sets a value that describes whether the geometry described by this MeshObjectNode receives a shadow when a shadow rendering is used.
        /// </summary>
        public bool IsReceivingShadow
        {
            get { return _isReceivingShadow; }
            set { _isReceivingShadow = value; }
        }

        /// <summary>
        /// Gets or sets IsBackFaceMaterial value - in derived BillboardNode, this value is set to true
        /// so the MeshPrimitive can know that it is back-facing.
        /// </summary>
        public bool IsBackFaceMaterial;


        /// <summary>
        /// Initializes a new MeshObjectNode class with the specified mesh but without initializing material.
        /// </summary>
        /// <param name="meshBase">mesh that defines the 3D model</param>
        public MeshObjectNode(MeshBase meshBase)
            : this(meshBase, (Material[])null, null)
        {
        }

        /// <summary>
        /// Initializes a new MeshObjectNode class with the specified mesh and name but without initializing material.
        /// </summary>
        /// <param name="meshBase">mesh that defines the 3D model</param>
        /// <param name="name">name of the object</param>
        public MeshObjectNode(MeshBase meshBase, string name)
            : this(meshBase, (Material[])null, name)
        {
        }

        /// <summary>
        /// Initializes a new MeshObjectNode class with the specified mesh, material and name.
        /// </summary>
        /// <param name="meshBase">mesh that defines the 3D model</param>
        /// <param name="material">Materials that define material/look of the mesh</param>
        /// <param name="name">name of the scene node</param>
        public MeshObjectNode(MeshBase meshBase, Material material, string name = null)
            : this(meshBase, new Material[] { material }, name)
        {
        }

        /// <summary>
        /// Initializes a new MeshObjectNode class with the specified mesh, materials and name.
        /// </summary>
        /// <param name="mesh">mesh that defines the 3D model</param>
        /// <param name="materials">Materials that define material/look of the mesh</param>
        /// <param name="name">name of the scene node</param>
        public MeshObjectNode(MeshBase mesh, Material[] materials, string name = null)
        {
            if (mesh == null)
                throw new ArgumentNullException("mesh", "mesh is null.");

            Mesh = mesh;
            // The node takes a reference on the mesh; Dispose releases it by calling Mesh.Dispose.
            mesh.AddRef();

            // The setter stores the caller's array itself, so later changes to that array are seen
            // by this node.
            Materials = materials;
            if (materials != null && materials.Length > 0)
            {
                // Every element gets AddRef, so a null entry throws here; Dispose later calls
                // Dispose on each element.
                for (int i = 0; i < materials.Length; i++)
                    materials[i].AddRef();
            }
            
            // An explicit name wins; a null name falls back to the mesh name.
            Name = name ?? mesh.Name;

            // Cloned so that transforming the node bounds in UpdateBounds never changes the mesh
            // bounds.
            if (mesh.Bounds != null)
                Bounds = mesh.Bounds.Clone();
            else
                Bounds = Bounds.Empty;

            IsCastingShadow = true;
            IsReceivingShadow = true;

            // A mesh node is a leaf; its child list is locked so no children can be added.
            LockChildNodes();
        }

        /// <summary>
        /// Update method is called after all the scene nodes are initialized.
        /// </summary>
        public override void Update()
        {
            // A moved node changes the bounds of every parent, so they are flagged before
            // base.Update processes this node.
            if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
            {
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
            }

            base.Update();
        }

        /// <summary>
        /// UpdateBounds method updates Bounds dependency property by merging the bounds from all the child nodes.
        /// It is important that each scene node has correct Bounds in order to find out the bounds of whole scene and to determine if the MeshVisual3D is visible or not.
        /// </summary>
        /// <param name="forceUpdate">Set to true to force update even if there were no changes on child objects.</param>
        /// <returns>true if bounds were changed; othervise false</returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            // Without forceUpdate, the method does work only when a child or the transform has
            // changed.
            if (!forceUpdate && ((DirtyFlags & (SceneNodeDirtyFlags.ChildAdded
                                              | SceneNodeDirtyFlags.ChildRemoved
                                              | SceneNodeDirtyFlags.ChildMoved
                                              | SceneNodeDirtyFlags.TransformChanged
                                              | SceneNodeDirtyFlags.ChildBoundsChanged)) == 0))
            {
                return false;
            }

            bool boundsChanged;

            // An empty or missing mesh bounds leaves Bounds unchanged and reports no change.
            if (Mesh != null && Mesh.Bounds != null && !Mesh.Bounds.IsEmpty)
            {
                // CopyFrom reuses the existing Bounds object, so no new one is allocated on each
                // update.
                if (Bounds == null)
                    Bounds = Mesh.Bounds.Clone();
                else
                    Bounds.CopyFrom(Mesh.Bounds);

                boundsChanged = true;
            }
            else
            {
                boundsChanged = false;
            }

            if (boundsChanged)
            {
                // Mesh bounds are in local space; applying Transform moves them into the parent's
                // space. They are always copied first, so the transform is never applied twice.
                if (Transform != null && !Transform.IsIdentity && Bounds != null)
                    Bounds.Transform(Transform);

                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
            }

            return boundsChanged;
        }

       
        /// <summary>
        /// Updates material on the RenderableMeshPrimitive. 
        /// This method should be called when the Materials property is changed.
        /// </summary>
        public void UpdateMaterial()
        {
            // With sub-meshes, each primitive's material is compared on its own in
            // UpdateMultipleRenderableMeshPrimitivesMesh.
            if (_renderableMeshPrimitives != null && _renderableMeshPrimitives.Count > 0)
            {
                UpdateMultipleRenderableMeshPrimitivesMesh();

                if (parentDXScene != null && parentDXScene.DXDevice != null)
                    InitializeMaterial(parentDXScene.DXDevice);

                return;
            }

            // If rendering queue or material changed, renderable mesh primitive needs to be reinitialized
            bool canUpdateMaterial;

            if (_renderableMeshPrimitive != null && _renderingQueue != null)
            {
                var material = GetNodeMaterial();
                // A new material may need a different queue, for example when it becomes
                // transparent. The primitive can only be changed in place while it stays in the
                // same queue.
                var renderingQueue = GetRenderingQueueForMaterial(material, _renderableMeshPrimitive.IndexCount);
                if (renderingQueue != null && _renderingQueue == renderingQueue)
                {
                    _renderableMeshPrimitive.Material = material;
                    canUpdateMaterial = true;

                    // The primitive now refers to this material, so its resources must exist
                    // before the next render.
                    if (!material.IsInitialized && parentDXScene != null && parentDXScene.DXDevice != null)
                        material.InitializeResources(parentDXScene.DXDevice);
                }
                else
                {
                    canUpdateMaterial = false;
                }
            }
            else
            {
                canUpdateMaterial = false;
            }

            // MaterialChanged makes the node collect renderable objects again;
            // MaterialPropertiesChanged keeps the existing primitive.
            if (!canUpdateMaterial) // if we cannot update material - send MaterialChanged
                NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
            else
                NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
        }

        /// <summary>
        /// Updates mesh on the RenderableMeshPrimitive. 
        /// This method should be called when the Mesh property is changed.
        /// </summary>
        public void UpdateMesh()
        {
            if (Mesh == null)
                return;

            if (_renderableMeshPrimitives != null && _renderableMeshPrimitives.Count > 0) // has sub-meshes
            {
                UpdateMultipleRenderableMeshPrimitivesMesh();
            }
            else
            {
                // The vertex buffers can be swapped on the existing primitive without collecting
                // renderable objects again.
                if (Mesh.VertexBufferBindings != null)
                {
                    if (_renderableMeshPrimitive != null)
                    {
                        _renderableMeshPrimitive.ChangeVertexBuffers(Mesh.VertexBufferBindings);
                        NotifySceneNodeChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);

                        // The index count is refreshed because the new mesh data may have a
                        // different number of indices.
                        _renderableMeshPrimitive.IndexCount = Mesh.IndexCount;
                    }
                    else
                    {
                        // No primitive exists yet, so a full MeshChanged is needed for
                        // CollectRenderableObjects to create one.
                        NotifySceneNodeChange(SceneNodeDirtyFlags.MeshChanged);
                    }
                }
                else
                {
                    // Without vertex buffers nothing can be drawn, so the primitive is taken out
                    // of its queue at once.
                    if (_renderingQueue != null && _renderableMeshPrimitive != null)
                    {
                        _renderingQueue.Remove(_renderableMeshPrimitive);
                        NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingQueueChanged);
                    }

                    _renderableMeshPrimitive = null;
                    _renderingQueue = null;

                    NotifySceneNodeChange(SceneNodeDirtyFlags.MeshChanged);
                }
            }
        }

        /// <summary>
        /// Gets mesh object that defines the 3D model.
        /// </summary>
        /// <returns>MeshBase object</returns>
        public MeshBase GetMesh()
        {
            return Mesh;
        }

        private void UpdateMultipleRenderableMeshPrimitivesMesh()
        {
            SceneNodeDirtyFlags dirtyFlag = SceneNodeDirtyFlags.Unchanged;

            // A different number of sub-meshes cannot be matched to the stored primitives by
            // index, so MeshChanged forces them to be rebuilt.
            if (Mesh.SubMeshes == null || _renderableMeshPrimitives.Count != Mesh.SubMeshes.Length)
            {
                dirtyFlag = SceneNodeDirtyFlags.MeshChanged;
            }
            else
            {
                int length = Mesh.SubMeshes.Length;
                for (int i = 0; i < length; i++)
                {
                    SubMesh subMesh = Mesh.SubMeshes[i];

                    int materialIndex = subMesh.MaterialIndex;
                    Material material = GetNodeMaterial(materialIndex);

                    RenderingQueue renderingQueue = _renderableMeshPrimitives[i].Item1;
                    RenderableMeshPrimitive renderableMeshPrimitive = _renderableMeshPrimitives[i].Item2;

                    if (renderingQueue == null || renderableMeshPrimitive == null)
                    {
                        dirtyFlag |= SceneNodeDirtyFlags.MeshChanged;
                        break;
                    }

                    // A null sub-mesh index buffer counts as the same buffer, so only the range
                    // and material are updated in place.
                    if (subMesh.IndexBuffer == null || renderableMeshPrimitive.IndexBuffer == subMesh.IndexBuffer)
                    {
                        if (renderableMeshPrimitive.StartIndexLocation != subMesh.StartIndexLocation ||
                            renderableMeshPrimitive.IndexCount != subMesh.IndexCount)
                        {
                            renderableMeshPrimitive.StartIndexLocation = subMesh.StartIndexLocation;
                            renderableMeshPrimitive.IndexCount = subMesh.IndexCount;

                            dirtyFlag |= SceneNodeDirtyFlags.MeshIndexBufferDataChanged;
                        }

                        // if indices and vertices are the same - we can update the materials
                        if (material == null)
                        {
                            // Without a material the primitive cannot stay queued, so renderable objects are collected again.
                            dirtyFlag |= SceneNodeDirtyFlags.MaterialChanged;
                        }
                        else if (renderableMeshPrimitive.Material != material)
                        {
                            var newRenderingQueue = GetRenderingQueueForMaterial(material, renderableMeshPrimitive.IndexCount);
                            // The material is swapped only if the new material maps to the same
                            // queue; otherwise the primitive must move, which needs
                            // MaterialChanged.
                            if (newRenderingQueue != null && renderingQueue == newRenderingQueue)
                            {
                                renderableMeshPrimitive.Material = material;
                                dirtyFlag |= SceneNodeDirtyFlags.MaterialPropertiesChanged;
                            }
                            else
                            {
                                dirtyFlag |= SceneNodeDirtyFlags.MaterialChanged;
                            }
                        }
                    }
                    else
                    {
                        // in case of new mesh - we need to create new renderableMeshPrimitive - we cannot just replace mesh

                        // Note that the code here could be replaced by just sending undifined change to trigger CollectRenderableObjects
                        // but this code works - it cannot change RenderableMeshPrimitive when renderingQueue changes.

                        RenderableMeshPrimitive newRenderableMeshPrimitive;
                        RenderingQueue newRenderingQueue;
                        CreateNodeRenderableMeshPrimitive(materialIndex, subMesh, out newRenderableMeshPrimitive, out newRenderingQueue); // pass subMesh, so new RenderableMeshPrimitive knows the correct indices count

                        if (newRenderableMeshPrimitive != null && newRenderingQueue != null)
                        {
                            if (newRenderingQueue == renderingQueue)
                            {
                                // Replace swaps the primitive in place in the same queue; when it
                                // fails, the node falls back to a full rebuild.
                                if (renderingQueue.Replace(renderableMeshPrimitive, newRenderableMeshPrimitive))
                                    dirtyFlag |= SceneNodeDirtyFlags.MeshIndexBufferDataChanged;
                                else
                                    dirtyFlag |= SceneNodeDirtyFlags.MeshChanged;

                                // The list entry is updated so later calls compare against the new
                                // primitive.
                                _renderableMeshPrimitives[i] = new Tuple<RenderingQueue, RenderableMeshPrimitive>(newRenderingQueue, newRenderableMeshPrimitive);
                            }
                            else
                            {
                                dirtyFlag |= SceneNodeDirtyFlags.MeshChanged;
                            }
                        }
                        else
                        {
                            dirtyFlag |= SceneNodeDirtyFlags.MeshChanged;
                        }
                    }

                    // if we need to send MeshChanged or MaterialChanged, we do not need to loop more times
                    if ((dirtyFlag & (SceneNodeDirtyFlags.MaterialChanged | SceneNodeDirtyFlags.MeshChanged)) != 0)
                        break;
                }
            }

            if (dirtyFlag != SceneNodeDirtyFlags.Unchanged)
                NotifySceneNodeChange(dirtyFlag);
        }

        /// <summary>
        /// OnWorldMatrixChanged gets called when the value of WorldMatrix was changed.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            if (_renderableMeshPrimitive != null)
            {
                ApplyWorldMatrix(_renderableMeshPrimitive);
            }
            else if (_renderableMeshPrimitives != null)
            {
                for (int i = 0; i < _renderableMeshPrimitives.Count; i++)
                    ApplyWorldMatrix(_renderableMeshPrimitives[i].Item2);
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged);
        }

        private void ApplyWorldMatrix(RenderableMeshPrimitive renderableMeshPrimitive)
        {
            // With an identity world matrix the primitive does not need the world matrix or
            // its inverse transpose set.
            if (this.IsWorldMatrixIdentity)
            {
                renderableMeshPrimitive.IsWorldMatrixIdentity = true;
            }
            else
            {
                renderableMeshPrimitive.IsWorldMatrixIdentity = false;
                renderableMeshPrimitive.WorldMatrix = this.WorldMatrix;
                // The inverse transpose, used for normals, must be recalculated after every
                // change of WorldMatrix.
                renderableMeshPrimitive.CalculateWorldInverseTransposeMatrix();
            }
        }


        /// <summary>
        /// OnInitializeResources should create all the 'expensive resources' that the node needs.
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            // parentDXScene is dereferenced here before the null check below, so this method needs
            // a scene.
            var dxDevice = parentDXScene.DXDevice;

            if (Mesh.IsInitialized == false)
                Mesh.InitializeResources(dxDevice);

            if (parentDXScene != null 
             && parentDXScene.DXHitTestOptions != null 
             && parentDXScene.DXHitTestOptions.GenerateOctTreeOnMeshInitialization)
            {
                GenerateMeshOctTreeOnInitialization();
            }

            // The mesh is now initialized, so its bounds are valid; forceUpdate skips the
            // dirty-flag check.
            UpdateBounds(forceUpdate: true);
            
            // Initialize materials
            InitializeMaterial(dxDevice);
            
            // Call the base.OnInitializeResources after we updated bounds, because this method calls Initialize on all the child nodes
            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// An oct tree is created only for triangle meshes with more vertices than the configured
        /// threshold, and only once; later calls return quickly.
        /// </summary>
        private void GenerateMeshOctTreeOnInitialization()
        {
            var octTreeMesh = Mesh as IOctTreeMesh;
            if (octTreeMesh != null)
            {
                if (parentDXScene != null 
                 && parentDXScene.DXHitTestOptions != null 
                 && Mesh.VertexCount > parentDXScene.DXHitTestOptions.MeshPositionsCountForOctTreeGeneration)
                {
                    if (Mesh.PrimitiveTopology == PrimitiveTopology.TriangleList
                     || Mesh.PrimitiveTopology == PrimitiveTopology.TriangleStrip)
                    {
                        // An oct tree that already exists is kept, so changed DXHitTestOptions
                        // have no effect on it.
                        if(octTreeMesh.OctTree == null)
                            octTreeMesh.OctTree = octTreeMesh.CreateOctTree(parentDXScene.DXHitTestOptions.OctTreeMaxNodeLevel, 
                                                                            parentDXScene.DXHitTestOptions.OctTreeExpandChildBoundingBoxes);
                    }
                }
            }
        }

        /// <summary>
        /// CollectRenderableObjects is called after the scene has updated its 3D structures (like view or projection matrix, frustum, ...) and
        /// collected all the lights. The ObjectNode then collects all the renderable objects in their UpdateRenderableObjects method and adds them to the parentDXScene.XXXRenderingQueues lists.
        /// The UpdateTriangleSortValue is also calculated before it is added to queue, so the queues can be initialized.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            if (parentDXScene == null)
                return;


            // Make sure the materials are initialized
            InitializeMaterial(parentDXScene.DXDevice);

            // All previous primitives are dropped. They are not removed from their queues here, so
            // the queues must be cleared before this method is called.
            _renderableMeshPrimitive = null;
            _renderingQueue = null;

            if (_renderableMeshPrimitives != null)
                _renderableMeshPrimitives.Clear();

            // A mesh without vertex buffers or indices adds nothing to the queues.
            if (Mesh.VertexBufferBindings == null || Mesh.IndexCount == 0)
                return;

            if (Mesh.SubMeshes != null && Mesh.SubMeshes.Length > 0)
            {
                int subMeshesCount = Mesh.SubMeshes.Length;

                if (_renderableMeshPrimitives == null)
                    _renderableMeshPrimitives = new List<Tuple<RenderingQueue, RenderableMeshPrimitive>>(subMeshesCount);

                // First add all new renderableMeshPrimitives
                for (int i = 0; i < subMeshesCount; i++)
                {
                    SubMesh subMesh = Mesh.SubMeshes[i];

                    int materialIndex = subMesh.MaterialIndex;

                    RenderableMeshPrimitive newRenderableMeshPrimitive;
                    RenderingQueue newRenderingQueue;
                    CreateNodeRenderableMeshPrimitive(materialIndex, subMesh, out newRenderableMeshPrimitive, out newRenderingQueue);

                    // Sub-meshes without a material or queue are skipped, so the list can be
                    // shorter than SubMeshes. UpdateMultipleRenderableMeshPrimitivesMesh then
                    // reports MeshChanged.
                    if (newRenderableMeshPrimitive != null && newRenderingQueue != null)
                    {
                        newRenderingQueue.Add(newRenderableMeshPrimitive);
                        _renderableMeshPrimitives.Add( new Tuple<RenderingQueue, RenderableMeshPrimitive>(newRenderingQueue, newRenderableMeshPrimitive) );
                    }
                }
            }
            else
            {
                RenderableMeshPrimitive newRenderableMeshPrimitive;
                RenderingQueue newRenderingQueue;
                CreateNodeRenderableMeshPrimitive(0, null, out newRenderableMeshPrimitive, out newRenderingQueue);

                // A missing queue still leaves the primitive stored, but it is not rendered.
                if (newRenderingQueue != null)
                    newRenderingQueue.Add(newRenderableMeshPrimitive);
                
                _renderableMeshPrimitive = newRenderableMeshPrimitive;
                _renderingQueue = newRenderingQueue;
            }
        }

        /// <summary>
        /// Index lookup: Materials[i] is used first, then Mesh.Materials[i], otherwise null. An
        /// index past the end of both arrays gives null; it never throws.
        /// </summary>
        private Material GetNodeMaterial(int materialIndex = 0)
        {
            Material material;

            if (Materials != null && Materials.Length > materialIndex)
                material = Materials[materialIndex];
            else if (Mesh.Materials != null && Mesh.Materials.Length > materialIndex)
                material = Mesh.Materials[materialIndex];
            else
                material = null;

            return material;
        }

        private RenderingQueue GetRenderingQueueForMaterial(Material material, int materialIndexCount)
        {
            // CustomRenderingQueue takes precedence over all material-based queue selection,
            // including the null-material case.
            if (CustomRenderingQueue != null)
                return CustomRenderingQueue;

            if (material == null)
                return null;

            var transparentMaterial = material as ITransparentMaterial;
            if (transparentMaterial != null && transparentMaterial.HasTransparency)
                return parentDXScene.TransparentRenderingQueue;
            
            // Large meshes go to the complex geometry queue whatever the material type, unless the
            // material is transparent.
            if (materialIndexCount >= DXScene.MeshTriangleIndicesCountRequiredForComplexGeometry)
            {
                return parentDXScene.ComplexGeometryRenderingQueue;
            }
            else
            {
                var materialType = material.GetType();

                // The type-name comparison matches a class called WpfMaterial without referencing
                // that type.
                if (materialType == typeof(StandardMaterial) || 
                    material.Effect is StandardEffect || 
                    materialType.Name.Equals("WpfMaterial", StringComparison.Ordinal))
                {
                    return parentDXScene.StandardGeometryRenderingQueue;
                }

                return parentDXScene.OtherGeometryRenderingQueue;
            }
        }
        
        private void CreateNodeRenderableMeshPrimitive(int materialIndex, SubMesh subMesh, out RenderableMeshPrimitive renderableMeshPrimitive, out RenderingQueue renderingQueue)
        { 
            // setup triangle indices/vertices
            Material material = GetNodeMaterial(materialIndex);
            // Without a material no primitive is created, and both out values are null.
            if (material == null)
            {
                renderableMeshPrimitive = null;
                renderingQueue = null;
                return;
            }

            int indexCount;

            // Passing this as the first argument sets the node as the primitive's OriginalObject,
            // which object picking needs.
            if (SetOriginalObjectInRenderableMeshPrimitiveToSceneNode)
            {
                if (subMesh != null)
                {
                    // it is faster to call constructor without parameter, but if WorldMatrix is not set, then we need to set it here
                    if (IsWorldMatrixIdentity)
                        renderableMeshPrimitive = new RenderableMeshPrimitive(this, Mesh, subMesh, material);
                    else
                        renderableMeshPrimitive = new RenderableMeshPrimitive(this, Mesh, subMesh, material, ref WorldMatrix);
                    

                    indexCount = subMesh.IndexCount;
                }
                else
                {
                    // it is faster to call constructor without parameter, but if WorldMatrix is not set, then we need to set it here
                    if (IsWorldMatrixIdentity)
                        renderableMeshPrimitive = new RenderableMeshPrimitive(this, Mesh, material);
                    else
                        renderableMeshPrimitive = new RenderableMeshPrimitive(this, Mesh, material, ref WorldMatrix);

                    indexCount = Mesh.IndexCount;
                }
            }
            else
            {
                if (subMesh != null)
                {
                    // it is faster to call constructor without parameter, but if WorldMatrix is not set, then we need to set it here
                    if (IsWorldMatrixIdentity)
                        renderableMeshPrimitive = new RenderableMeshPrimitive(Mesh, subMesh, material);
                    else
                        renderableMeshPrimitive = new RenderableMeshPrimitive(Mesh, subMesh, material, ref WorldMatrix);

                    indexCount = subMesh.IndexCount;
                }
                else
                {
                    // it is faster to call constructor without parameter, but if WorldMatrix is not set, then we need to set it here
                    if (IsWorldMatrixIdentity)
                        renderableMeshPrimitive = new RenderableMeshPrimitive(Mesh, material);
                    else
                        renderableMeshPrimitive = new RenderableMeshPrimitive(Mesh, material, ref WorldMatrix);

                    indexCount = Mesh.IndexCount;
                }
            }

            // We can extend RenderableMeshPrimitive with some more info needed for rendering
            renderableMeshPrimitive.IsBackFaceMaterial = IsBackFaceMaterial;
            renderableMeshPrimitive.IsCastingShadow = IsCastingShadow;
            renderableMeshPrimitive.IsReceivingShadow = IsReceivingShadow;
            // Uses IsActuallyVisible so the hidden state inherited from parents carries over to
            // the new primitive.
            renderableMeshPrimitive.IsVisible = IsActuallyVisible; // visibility can be control by IsVisible property (in RenderableSprite3D)

            // Get renderingQueue
            renderingQueue = GetRenderingQueueForMaterial(material, indexCount);
        }

        protected override void OnIsVisibleChanged(bool newIsVisibleValue)
        {
            if (_renderableMeshPrimitive != null)
            {
                // Only an actual change is written, so unchanged primitives are left alone.
                if (_renderableMeshPrimitive.IsVisible != IsActuallyVisible)
                    _renderableMeshPrimitive.IsVisible = IsActuallyVisible;
            }
            else if (_renderableMeshPrimitives != null)
            {
                for (int i = 0; i < _renderableMeshPrimitives.Count; i++)
                {
                    RenderableMeshPrimitive renderableMeshPrimitive = _renderableMeshPrimitives[i].Item2;
                    if (renderableMeshPrimitive.IsVisible != IsActuallyVisible)
                        renderableMeshPrimitive.IsVisible = IsActuallyVisible;
                }
            }

            base.OnIsVisibleChanged(newIsVisibleValue);
        }

        private void InitializeMaterial(DXDevice dxDevice)
        {
            // Runs once after each Materials assignment; materials that are initialized elsewhere
            // are skipped by their IsInitialized check.
            if (_areMaterialsInitialized)
                return;

            // Materials
            if (Materials != null)
            {
                int length = Materials.Length;
                for (int i = 0; i < length; i++)
                {
                    Material material = Materials[i];
                    if (material != null && !material.IsInitialized)
                        material.InitializeResources(dxDevice);
                }
            }

            if (Mesh != null && Mesh.Materials != null)
            {
                int length = Mesh.Materials.Length;
                for (int i = 0; i < length; i++)
                {
                    Material material = Mesh.Materials[i];
                    if (material != null && !material.IsInitialized)
                        material.InitializeResources(dxDevice);
                }
            }

            _areMaterialsInitialized = true;
        }


        /// <summary>
        /// GetClosestHitPoint method
        /// </summary>
        /// <param name="localRay"></param>
        /// <param name="hitTestContext"></param>
        /// <returns>DXRayHitTestResult or null if intersection is not found</returns>
        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            if (!IsActuallyVisible || !IsHitTestVisible)
                return null;

            var hitTestedMesh = Mesh as IRayHitTestedObject;
            if (hitTestedMesh == null)
                return null;

            // Hit testing can happen before OnInitializeResources, so the oct tree is created
            // lazily here as well.
            GenerateMeshOctTreeOnInitialization();

            DXRayHitTestResult hitResult = hitTestedMesh.GetClosestHitResult(ref localRay, hitTestContext);

            // Conver triangle index to the DXRayHitTestResult that can notify the parent MeshVisual3D of the hit
            if (hitResult != null)
                hitResult.HitSceneNode = this;

            return hitResult;
        }

        /// <summary>
        /// GetNextHitResult
        /// </summary>
        /// <param name="localRay"></param>
        /// <param name="hitTestContext"></param>
        /// <param name="previousHitResult"></param>
        /// <returns>DXRayHitTestResult or null if intersection is not found</returns>
        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            if (!IsActuallyVisible || !IsHitTestVisible)
                return null;

            var hitTestedMesh = Mesh as IRayHitTestedObject;
            if (hitTestedMesh == null)
                return null;

            GenerateMeshOctTreeOnInitialization();

            DXRayHitTestResult hitResult = hitTestedMesh.GetNextHitResult(ref localRay, hitTestContext, previousHitResult);

            // Conver triangle index to the DXRayHitTestResult that can notify the parent MeshVisual3D of the hit
            if (hitResult != null)
                hitResult.HitSceneNode = this;

            return hitResult;
        }

        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string mainInfo = "";

            if (showMeshInfo && Mesh != null)
            {
                // A StartIndexLocation of 0 is the common case and is left out to keep the text
                // short.
                if (Mesh.StartIndexLocation > 0)
                    mainInfo += string.Format("; Mesh.Id: {0} (StartIndexLocation: {1:#,##0}; IndexCount: {2:#,##0})", Mesh.Id, Mesh.StartIndexLocation, Mesh.IndexCount);
                else
                    mainInfo += string.Format("; Mesh.Id: {0} (IndexCount: {1:#,##0})", Mesh.Id, Mesh.IndexCount);

                if (Mesh.Materials != null && Mesh.Materials.Length > 0)
                    mainInfo += string.Format("; Mesh.Materials count: {0}", Mesh.Materials.Length);

                if (Mesh.SubMeshes != null && Mesh.SubMeshes.Length > 0)
                    mainInfo += string.Format("; SubMeshes count: {0}", Mesh.SubMeshes.Length);
            }

            if (showMaterialInfo && Materials != null && Materials.Length > 0)
            {
                if (Materials.Length == 1)
                {
                    mainInfo += " || " + Materials[0].ToString();
                }
                else
                {
                    mainInfo += " || Materials: [ ";
                    for (int i = 0; i < Materials.Length; i++)
                        mainInfo += Materials[i].ToString() + "; ";

                    mainInfo += " ]";
                }
            }

            string detailsText = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            if (mainInfo.Length > 0)
            {
                // Mesh info is inserted before the flags section so flags stay last. Without a
                // "Flags:" marker, the info is appended at the end.
                int flagIndex = detailsText.IndexOf("Flags:");
                if (flagIndex != -1)
                {
                    detailsText = detailsText.Insert(flagIndex, mainInfo + "; ");
                }
                else
                {
                    detailsText += mainInfo;
                }
            }

            return detailsText;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the reference taken in the constructor with AddRef; the node cannot be
                // used after this.
                Mesh.Dispose();
                Mesh = null;

                if (Materials != null && Materials.Length > 0)
                {
                    for (int i = 0; i < Materials.Length; i++)
                        Materials[i].Dispose();
                }

                // Goes through the setter, which also resets _areMaterialsInitialized.
                Materials = null;

                if(Bounds != null)
                    Bounds.Clear();

                _renderableMeshPrimitive = null;
                _renderingQueue = null;
                _renderableMeshPrimitives = null;
                _areMaterialsInitialized = false;
            }

            base.Dispose(disposing);
        }

        private bool _isCastingShadow;
        private bool _isReceivingShadow;

    }
}
