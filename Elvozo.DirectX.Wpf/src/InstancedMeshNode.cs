using System;
using SharpDX.Direct3D11;
using SharpDX;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Models;
using SharpDX.Collections;
using System.Collections.Generic;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// InstancedMeshNode represents an object that will display many meshes as instances by using instance rendering.
    /// </summary>
    public class InstancedMeshNode : ObjectNode, IRayHitTestedObject, IShadowCastingNode
    {
        private static readonly object InstanceObjectEffectSyncLock = new object();

        private StandardMaterial _standardMaterial;

        private RenderableInstancedObjectsPrimitive _instancedObjectsPrimitive;
        
        private int _instancesCount;
        private int _startInstanceIndex;
        
        private Buffer _instanceBuffer;
        private VertexBufferBinding _instanceBufferBinding;
        private bool _isOwnerOfInstanceBuffer;
        private bool _isDynamicInstanceBuffer;
        private int _dynamicInstanceBufferLength;
        private InstanceData[] _instancesData;

        private bool _isMonochrome;
        private SharpDX.Color4 _monochromeColor;

        private Bounds _meshBoundsWithTransform;
        private Vector3[] _boundingBoxCorners;

        private Effect _internalInstanceObjectsEffect;

        private List<RayHitItem> _rayHitsOrder;
        private BoundingBox[] _sphericalBoundingBoxes;  // used when DXRayInstancedHitTestResult is not used

        /// <summary>
        /// Callback that is called when a new instance buffer is created.
        /// </summary>
        public Action<Buffer> InstanceBufferChangedCallback;

        /// <summary>
        /// OverrideEffect can be used to override auto generated internal effect
        /// </summary>
        public Effect OverrideEffect
        {
            get { return _overrideEffect; }
            set
            {
                // The material effect is re-applied only when the value changes. A null value
                // falls back to the internal effect.
                if (_overrideEffect == value)
                    return;

                _overrideEffect = value;
                
                // Update current effect
                if (_standardMaterial != null)
                {
                    if (value == null)
                        _standardMaterial.Effect = GetInstanceObjectEffect();
                    else
                        _standardMaterial.Effect = value;
                }
            }
        }

        /// <summary>
        /// DXMesh used for InstancedMeshNode
        /// </summary>
        public MeshBase DXMesh { get; private set; }
        
        /// <summary>
        /// We can mark InstancedMeshNode as using back face material. This will reverse the front (and back) face culling 
        /// for front and back facing triangles for all child instanced objects.
        /// </summary>
        public bool IsBackFaceMaterial
        {
            get { return _isBackFaceMaterial; }
            set 
            {
                _isBackFaceMaterial = value;
                
                if (_instancedObjectsPrimitive != null)
                {
                    _instancedObjectsPrimitive.IsBackFaceMaterial = value;

                    NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
                }
            }
        }

        /// <summary>
        /// InstancedMeshNode contains an emissive material. 
        /// </summary>
        public bool IsSolidColorMaterial 
        {
            get { return _isSolidColorMaterial; }
            set
            {
                _isSolidColorMaterial = value;

                if (_standardMaterial != null)
                    _standardMaterial.HasOnlyEmissiveColor = value;
            }
        }

        /// <summary>
        /// Alpha threshold value used to clip the fragment during rendering.
        /// </summary>
        public float TextureAlphaClipThreshold
        {
            get { return _textureAlphaClipThreshold; }
            set
            {
                _textureAlphaClipThreshold = value;

                if (_standardMaterial != null)
                    _standardMaterial.AlphaClipThreshold = value;
            }
        }

        /// <summary>
        /// IsPreMultipliedAlphaColor is set to true when the material has pre-multiplied alpha.
        /// </summary>
        public bool IsPreMultipliedAlphaColor
        {
            get { return _isPreMultipliedAlphaColor; }
            set { _isPreMultipliedAlphaColor = value; }
        }


        /// <summary>
        /// Bounds of the InstancedMeshNode is automatically calculated whenever the instance buffer or instance data is updated.
        /// This calculation can be a bit performance consuming and can be turned off by setting the IsUpdatingBounds to false.
        /// It this is set to false, then the bounds are calculated the first time the meshes instances are data are 
        /// set with the SetInstanceData or SetInstanceBuffer. 
        /// They are only recalculated with UpdateBounds method.
        /// </summary>
        public bool IsUpdatingBounds
        {
            get { return _isUpdatingBounds; }
            set { _isUpdatingBounds = value; }
        }


        /// <summary>
        /// When UseDynamicInstanceBuffer is set to true (default is false), the instance buffer is created by using the BufferUsage.Dynamic.
        /// This enables faster update of the instanced buffer (UpdateInstanceBuffer) when only limited amount of instances are updated each frame.
        /// When many instances are changed together then it is faster to create new instance buffer (set UseDynamicInstanceBuffer to false).
        /// </summary>
        public bool UseDynamicInstanceBuffer
        {
            get { return _useDynamicInstanceBuffer; }
            set { _useDynamicInstanceBuffer = value; }
        }

        /// <summary>
        /// Setting IsCastingShadow to false will prevent instance objects to create a shadow in shadow mapping rendering.
        /// This can be useful for shadow mapping improvements.
        /// </summary>
        public bool IsCastingShadow
        {
            get { return _isCastingShadow; }
            set
            {
                _isCastingShadow = value;

                if (_instancedObjectsPrimitive != null)
                    _instancedObjectsPrimitive.IsCastingShadow = value;
            }
        }


        /// <summary>
        /// Optional shader resource view used for specular highlight, and opacity.
        /// </summary>
        public ShaderResourceView TextureShaderResourceView
        {
            get { return _textureShaderResourceView; }
            set { _textureShaderResourceView = value; }
        }

        /// <summary>
        /// Optional blend state used to control blending of the object's color.
        /// If not specified, no blending is performed by the shader.
        /// 
        /// To create BlendState see the remarks at http://msdn.microsoft.com/en-us/library/ff476087.aspx
        /// </summary>
        public BlendState TextureBlendState
        {
            get { return _textureBlendState; }
            set { _textureBlendState = value; }
        }

        /// <summary>
        /// Get or set the number of all instances that are defined in the instance buffer.
        /// </summary>
        public int InstancesCount
        {
            get { return _instancesCount; }
            set
            {
                // The new count reaches the primitive only through
                // EnsureInstancedObjectsPrimitive, and it is clamped there.
                if (_instancesCount == value)
                    return;

                _instancesCount = value;

                EnsureInstancedObjectsPrimitive();
            }
        }

        /// <summary>
        /// Gets or sets the index of the first instance in the instance buffer.
        /// This enables using only some of the instances defined in the instance buffer.
        /// Default value is 0.
        /// </summary>
        public int StartInstanceIndex
        {
            get { return _startInstanceIndex; }
            set
            {
                if (_startInstanceIndex == value)
                    return;

                _startInstanceIndex = value;
                // The cached hit-test boxes are indexed relative to the start, so they are stale
                // after it changes.
                _hasToUpdateSphericalBoundingBoxes = true;

                EnsureInstancedObjectsPrimitive();
            }
        }

        /// <summary>
        /// Gets or sets a value that defines whether the instanced objects will change size depending on the camera zoom level.
        /// When this is set to true, the objects will scale to compensate camera zoom, this creates so called constant screen projection.
        /// </summary>
        public bool UseScreenSpaceScaling
        {
            get { return _useScreenSpaceScaling; }
            set
            {
                if (this._useScreenSpaceScaling == value)
                    return;

                _useScreenSpaceScaling = value;

                if (_instancedObjectsPrimitive != null)
                    _instancedObjectsPrimitive.UseScreenSpaceScaling = value;

                NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
            }
        }

        /// <summary>
        /// Gets or sets a value that defines whether the instance ID is used instead of instance color.
        /// </summary>
        public bool UseInstanceIdColor
        {
            get { return _useInstanceIdColor; }
            set
            {
                if (_useInstanceIdColor == value)
                    return;

                _useInstanceIdColor = value;

                if (_instancedObjectsPrimitive != null)
                    _instancedObjectsPrimitive.UseInstanceIdColor = value;

                NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
            }
        }


        private bool _hasToUpdateSphericalBoundingBoxes = true;  // used when DXRayInstancedHitTestResult is not used

        private bool _isBackFaceMaterial;
        private bool _isSolidColorMaterial;
        private float _textureAlphaClipThreshold;
        private bool _useScreenSpaceScaling;
        private bool _isCastingShadow;
        private bool _isPreMultipliedAlphaColor;
        private bool _isUpdatingBounds;
        private bool _useInstanceIdColor;

        private float _screenSpaceScale;
        private bool _isPerspectiveCamera;
        private Vector3 _cameraPosition;

        private Effect _overrideEffect;

        private bool _useAlphaBlend;
        private bool _useDynamicInstanceBuffer;

        private ShaderResourceView _textureShaderResourceView;
        private BlendState _textureBlendState;

        /// <summary>
        /// The InstancedMeshNode constructor
        /// </summary>
        /// <param name="dxMesh">mesh that should represent the one instance</param>
        /// <param name="name">Name of the object</param>
        public InstancedMeshNode(MeshBase dxMesh, string name = null)
            : base(name)
        {
            if (dxMesh == null)
                throw new ArgumentNullException("dxMesh", "InstancedMeshNode cannot be created with dxMesh set to null.");
           
            DXMesh = dxMesh;
            _isCastingShadow = true;

            IsUpdatingBounds = true;

            // Instances are drawn from the instance buffer, so this node takes no child nodes.
            LockChildNodes();
        }


        /// <summary>
        /// Method sets the instancesData as an instance data for this InstanceMeshNode
        /// </summary>
        /// <param name="instancesData">Instance Data</param>
        /// <param name="updateBounds">updates the mesh bonding box container to fit to the input object data</param>
        public void SetInstanceData(InstanceData[] instancesData, bool updateBounds = true)
        {
            // Passing null clears everything: the count, the primitive, the bounds and an owned
            // buffer. The array is kept by reference, so later edits to it only show after
            // UpdateInstanceBuffer.
            _instancesData = instancesData;

            if (instancesData == null)
            {
                _instancesCount = 0;
                _startInstanceIndex = 0;
                
                // The primitive is dropped so a new one is created with the current state on the
                // next collection.
                _instancedObjectsPrimitive = null;

                if (Bounds == null)
                    Bounds = Elvozo.DirectX.Bounds.Empty;
                else
                    Bounds.Clear();
                
                // A buffer that is not owned is only dropped from use here and is not disposed.
                ReleaseInstanceBuffer();

                if (ParentDXScene != null)
                    ParentDXScene.NotifyChange(DXScene.ChangeNotifications.MeshVertexBufferDataChanged);
            }
            else
            {
                _instancesCount = instancesData.Length;
                // A new array always resets StartInstanceIndex to 0.
                _startInstanceIndex = 0;

                // Update it now
                // This writes the new buffers instance data, 
                // disposes the old buffers, if there were any
                // and sets up the bindings
                UpdateInstanceBuffer();
            }


            SceneNodeDirtyFlags flags = SceneNodeDirtyFlags.RenderingPrimitiveDirty | SceneNodeDirtyFlags.MeshVertexBufferDataChanged;
            
            if (updateBounds)
            {
                flags |= SceneNodeDirtyFlags.BoundsChanged;

                // Parents must refit even when this node's own bounds are recomputed lazily later.
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: false);
            }


            NotifySceneNodeChange(flags);
        }


        /// <summary>
        /// Method returns the instances data that was last assigh with SetInstanceData method.
        /// </summary>
        /// <returns>Instance Data</returns>
        public InstanceData[] GetInstanceData()
        {
            return _instancesData;
        }
        
        /// <summary>
        /// Gets the instance buffer that was set to this InstancedMeshNode.
        /// </summary>
        /// <returns></returns>
        public Buffer GetInstanceBuffer()
        {
            return _instanceBuffer;
        }

        /// <summary>
        /// Method used to set an alreade create instance buffer to this InstancedMeshNode.
        /// <para>
        /// If you use SetInstanceBuffer, the SetInstanceData cannot be used and you need to provide an array of InstancedData.
        /// Otherwise the hit testing will not work as expected.
        /// </para>
        /// <para>
        /// If multiple instanced meshes use the same instance buffer then they can share it (using the same instance buffer 
        /// places needed graphic card memory when reusing instance data for many meshes like trees in forest).
        /// In this use case you only need to set the defined instance (StartInstanceIndex and InstancesCount).
        /// </para>
        /// <para>
        /// When instancesData is provided, then it also can be update with SetInstanceData or UpdateInstanceData.
        /// This needs to be done manually as the added complexity has nagative impact on performance.
        /// </para>
        /// </summary>
        /// <param name="instanceBuffer">Buffer with instance data</param>
        /// <param name="instanceDataStride">A stride used for a single instance. This can be obtained with calling (instanceData != null) ? InstanceData.GetSize() : 0;</param>
        /// <param name="instancesCount">Number of instances to use</param>
        /// <param name="instancesData">Optional original instances data</param>
        /// <param name="updateBounds">Set to true to update the mesh bounding box. Default is true.</param>
        public void SetInstanceBuffer(Buffer instanceBuffer, int instanceDataStride, int instancesCount, InstanceData[] instancesData = null, bool updateBounds = true)
        {
            // An owned buffer is released first. After this call, the node never owns a buffer
            // given from outside, so it will not dispose it.
            ReleaseInstanceBuffer();

            if (instanceBuffer == null)
            {
                // Data without a buffer is rejected, because the draw and the hit test would
                // disagree.
                if (instancesData != null)
                    throw new DXEngineException("SetInstanceBuffer cannot be called with instanceBuffer set to null and instancesData that is not null.");

                // Release instanced buffers
                _instancedObjectsPrimitive = null;

                if (Bounds == null)
                    Bounds = Elvozo.DirectX.Bounds.Empty;
                else
                    Bounds.Clear();

                instancesCount = 0;
                // Clearing always refreshes bounds, whatever the caller passed in.
                updateBounds = true;
                
                if (ParentDXScene != null)
                    ParentDXScene.NotifyChange(DXScene.ChangeNotifications.MeshVertexBufferDataChanged);
            }
            else
            {
                // The stride is taken as given and is not checked against InstanceData.
                _instanceBufferBinding = new VertexBufferBinding(instanceBuffer, instanceDataStride, 0);

                // Updates the InstanceBufferBinding of the existing _instancedObjectsPrimitive object.
                EnsureInstancedObjectsPrimitive();
            }

            // instancesData is used only for bounds and hit testing. It is not checked against the
            // buffer's contents.
            _instancesData = instancesData;
            _hasToUpdateSphericalBoundingBoxes = true;

            _instanceBuffer = instanceBuffer;
            _instancesCount = instancesCount;
            _startInstanceIndex = 0;

            EnsureInstancedObjectsPrimitive();
            
            NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty | SceneNodeDirtyFlags.MeshVertexBufferDataChanged);

            if (updateBounds)
            {
                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);

                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: false);
            }
        }

        /// <summary>
        /// UseSingleObjectColor method is used to change all the instanced objects to a single solid color.
        /// </summary>
        /// <param name="objectColor">Object color</param>
        public void UseSingleObjectColor(SharpDX.Color4 objectColor)
        {
            _isMonochrome = true;
            _monochromeColor = objectColor;

            // The material exists only after initialization. Before that, the color is applied by
            // the first UpdateMaterial.
            if (_standardMaterial != null)
                UpdateMaterial();

            if (_instancedObjectsPrimitive != null)
                _instancedObjectsPrimitive.UseInstanceObjectColor = false;

            NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
        }

        /// <summary>
        /// UseInstanceObjectColor method sets the instance objects back to use the inbuilt instance colors.
        /// </summary>
        public void UseInstanceObjectColor()
        {
            _isMonochrome = false;

            if (_instancedObjectsPrimitive != null)
                _instancedObjectsPrimitive.UseInstanceObjectColor = true;

            NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
        }

        /// <summary>
        /// The UseAlphaBlend sets the alpha-blending mode for the current instanced objects.
        /// </summary>
        public bool UseAlphaBlend
        {
            get { return _useAlphaBlend; }
            set
            {
                if (_useAlphaBlend == value)
                    return;

                _useAlphaBlend = value;

                if (_standardMaterial != null)
                    UpdateMaterial();
            }
        }

        /// <summary>
        /// Method performs all the required updates regarding this InstancedMeshNode. 
        /// This method is called by the DXScene whenever something changes and needs an update (for example, when the camera moves).
        /// </summary>
        public override void Update()
        {
            // Covers data set before the node had a scene.
            if (_instanceBuffer == null && ParentDXScene != null)
            {
                UpdateInstanceBuffer();
            }

            // A camera change alters the screen space scale, so bounds must be rebuilt even when
            // no flag asks for it.
            if (UseScreenSpaceScaling && parentDXScene.HasDirtyFlag(DXScene.ChangeNotifications.CameraChanged))
            {
                // When UseScreenSpaceScaling, then change in camera zoom can change teh size of object's mesh bounds
                UpdateBounds(true);
            }
        }

        /// <summary>
        /// Method is called after the world matrix was changed.
        /// <seealso cref="SceneNode.WorldMatrix"/>
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            if (_instancedObjectsPrimitive != null)
            {
                if (!this.IsWorldMatrixIdentity)
                {
                    _instancedObjectsPrimitive.IsWorldMatrixIdentity = false;
                    _instancedObjectsPrimitive.WorldMatrix = WorldMatrix;
                }
                else
                {
                    _instancedObjectsPrimitive.IsWorldMatrixIdentity = true;
                }
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
        }

        /// <summary> 
        /// Update the new bounding box as the two points that are calculated from the meshes while considering all the instance transformations.
        /// 
        /// Be default this method is called when new InstanceBuffer was created (when SetInstances was called or when it was changed in the UpdateInstances method).
        /// </summary>
        /// <param name="forceUpdate">this is rarely used as it is assumed that bounds are only need to be updated explicitly</param>
        /// <returns>true if bounds were updated or false if not</returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            // Bounds are computed from _instancesData only. A node set up with SetInstanceBuffer
            // and no data array never gets automatic bounds.
            if (_instancesData == null ||
                DXMesh == null ||
                IsUpdatingBounds == false ||
                !forceUpdate && ((DirtyFlags & (SceneNodeDirtyFlags.BoundsChanged | SceneNodeDirtyFlags.ChildBoundsChanged | SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.MeshChanged)) == 0)) // return if we do not need to update the Bounds
                return false;

            // The cached mesh bounds are taken once from DXMesh. Changing the mesh bounds later
            // has no effect here.
            if (_meshBoundsWithTransform == null)
            {
                if (DXMesh.Bounds != null)
                    _meshBoundsWithTransform = DXMesh.Bounds;
            }

            Bounds meshBoundsWithTransform = _meshBoundsWithTransform;

            // A unit box centred at the origin stands in when the mesh has no bounds. This keeps
            // the instance positions contributing a non-empty box.
            if (meshBoundsWithTransform == null || meshBoundsWithTransform.IsEmpty) // this can happen in some rear complex cases
                meshBoundsWithTransform = new Bounds(new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f)); // ALWAYS check for "NO Values" and replace them with new ones


            int startInstanceIndex, instancesCount;

            // With screen space scaling, the mesh bounds are enlarged by the same scale the shader
            // applies. Otherwise culling would use the unscaled mesh size.
            if (UseScreenSpaceScaling && parentDXScene.Camera != null)
            {
                var camera = parentDXScene.Camera;

                float zoomScale = camera.Projection.M11; // assume non-skewed projection matrix
                float screenSpaceScale = 2.0f * parentDXScene.DpiScaleX / (zoomScale * parentDXScene.Width);

                bool isPerspectiveCamera = camera.ProjectionType == Elvozo.DirectX.Cameras.ProjectionType.Perspective;

                float instanceScale = screenSpaceScale;

                if (isPerspectiveCamera)
                {
                    // When using perspective camera, then we need to find the instance with the largest distance from camera.
                    // We use this distance and scale all objects with this scale to make sure non of the objects will appear too small because of the perspective projection.

                    var cameraPosition = camera.GetCameraPosition();

                    // These hold the camera position that each instance
                    // translation is measured against.
                    float cameraX = cameraPosition.X;
                    float cameraY = cameraPosition.Y;
                    float cameraZ = cameraPosition.Z;
                    // With zero instances this stays at float.MinValue, and the square root gives
                    // NaN. That NaN then spreads into instanceScale.
                    float maxDistanceSquared = float.MinValue;

                    // This loops over all _instancesCount entries from index 0, ignoring
                    // StartInstanceIndex. The count is limited to the data length.
                    int instancesLength = Math.Min(_instancesCount, _instancesData.Length);
                    for (int i = 0; i < instancesLength; i++)
                    {
                        // The translation is read from the fourth row (M41..M43), which is the
                        // row-vector matrix layout used by SharpDX.
                        float posX = _instancesData[i].World.M41;
                        float posY = _instancesData[i].World.M42;
                        float posZ = _instancesData[i].World.M43;

                        float distanceX = posX - cameraX;
                        float distanceY = posY - cameraY;
                        float distanceZ = posZ - cameraZ;

                        // squared distance should be enough
                        var squaredDistance = distanceX * distanceX + distanceY * distanceY + distanceZ * distanceZ;

                        if (squaredDistance > maxDistanceSquared)
                            maxDistanceSquared = squaredDistance;
                    }

                    float maxDistance = (float)Math.Sqrt(maxDistanceSquared);

                    instanceScale *= maxDistance;
                }

                meshBoundsWithTransform = new Bounds(meshBoundsWithTransform.BoundingBox.Minimum * instanceScale, meshBoundsWithTransform.BoundingBox.Maximum * instanceScale);
            }


            startInstanceIndex = _startInstanceIndex;
            instancesCount = _instancesCount;
            AdjustStartIndexAndInstancesCount(ref startInstanceIndex, ref instancesCount);


            // Compute new bounding box
            var transformedBoundingBox = InstancedMeshGeometry3DNode.GetBoundingBox(_instancesData, meshBoundsWithTransform, startInstanceIndex, instancesCount);

            bool boundsWereChanged = false;
            
            if (Bounds == null)
            {
                Bounds = new Bounds(transformedBoundingBox);
                boundsWereChanged = true;
            }
            else if (!Bounds.IsSame(ref transformedBoundingBox))
            {
                Bounds.SetBoundingBox(ref transformedBoundingBox);
                boundsWereChanged = true;
            }


            // The node's own Transform is applied after the instance-space box is computed. A
            // pending transform change counts as a change even when the instance box stayed the
            // same.
            if (Transform != null)
            {
                Bounds.Transform(Transform);

                if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
                    boundsWereChanged = true;
            }


            if (boundsWereChanged)
            {
                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);

                // This can happen when transformation is used (so the _meshBoundsWithTransform needs to be recalculated) 
                // or when custom BoundingBox is used
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: false);
            }

            return boundsWereChanged;
        }


        /// <summary>
        /// The UpdateMaterial method is used to update the material used by the instanced objects based on the user flags.
        /// </summary>
        public void UpdateMaterial()
        {
            if (_standardMaterial == null)
                _standardMaterial = new StandardMaterial();

            // OverrideEffect, when set, has priority over the shared effect.
            _standardMaterial.Effect = GetInstanceObjectEffect();


            if (_isMonochrome)
            {
                // The diffuse color is opaque RGB. Alpha goes to the material's separate Alpha.
                _standardMaterial.DiffuseColor = new SharpDX.Color3(_monochromeColor.Red, _monochromeColor.Green, _monochromeColor.Blue);
                _standardMaterial.Alpha = _monochromeColor.Alpha;
            }
            else
            {
                // Black diffuse lets the per-instance colors from the buffer supply the color.
                _standardMaterial.DiffuseColor = SharpDX.Color3.Black;
            }

            _standardMaterial.HasTransparency = UseAlphaBlend;

            if (_textureShaderResourceView != null)
                _standardMaterial.DiffuseTextures = new ShaderResourceView[] { _textureShaderResourceView };
            else
                _standardMaterial.DiffuseTextures = null;

            _standardMaterial.TextureBlendState = TextureBlendState;
            _standardMaterial.AlphaClipThreshold = TextureAlphaClipThreshold;

            _standardMaterial.IsPreMultipliedAlphaColor = IsPreMultipliedAlphaColor;

            _standardMaterial.HasOnlyEmissiveColor = IsSolidColorMaterial;

            NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
        }

        /// <summary>
        /// The UpdateInstanceBuffer method is executed after the instances are changed with SetInstances or UpdateInstances.
        /// The method updates the instance buffer and the bounding box of the object.
        /// </summary>
        public void UpdateInstanceBuffer()
        {
            // Any data change invalidates the cached per-instance hit-test boxes, even when the
            // buffer itself cannot be rebuilt yet.
            _hasToUpdateSphericalBoundingBoxes = true;

            if (_instancesData == null)
            {
                // No instances data;
                ReleaseInstanceBuffer();
                return;
            }

            // Without a scene there is no device. The buffer is created later from
            // OnInitializeResources, or from Update.
            if (ParentDXScene == null)
                return;

            var dxDevice = ParentDXScene.DXDevice;

            bool useDynamicInstanceBuffer = this.UseDynamicInstanceBuffer;


            // The existing buffer is only overwritten when it is dynamic, is owned here and has
            // exactly the same length. Any other case falls through to create a new buffer.
            if (useDynamicInstanceBuffer                             // Create Dynamic instance buffer
                && _instanceBuffer != null                           // That is not null
                && _isDynamicInstanceBuffer                          // That was created as a dynamic buffer
                && _instancesData.Length == _dynamicInstanceBufferLength) // And have the same number of items as the new instances data
            {
                // Write to already created instance buffer
                DeviceContext context = dxDevice.ImmediateContext;

                DataStream instanceBufferDataStream;
                // WriteDiscard hands back fresh memory, so the entire array must be written, not
                // just the changed instances.
                context.MapSubresource(_instanceBuffer, MapMode.WriteDiscard, MapFlags.None, out instanceBufferDataStream);
                instanceBufferDataStream.WriteRange<InstanceData>(_instancesData);
                instanceBufferDataStream.Dispose();

                context.UnmapSubresource(_instanceBuffer, 0);
            }
            else
            {
                // The old buffer is released before a new one is created. A buffer that came from
                // SetInstanceBuffer is not owned, so it is not disposed, only replaced.
                ReleaseInstanceBuffer();

                BindFlags bindFlags = BindFlags.VertexBuffer;
                // Immutable is used when dynamic updates are off. Every later data change then
                // recreates the buffer.
                ResourceUsage resourceUsage = useDynamicInstanceBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable;
                CpuAccessFlags cpuAccessFlags = useDynamicInstanceBuffer ? CpuAccessFlags.Write : CpuAccessFlags.None;
                var resourceOptionFlags = ResourceOptionFlags.None;

                _instanceBuffer = Buffer.Create<InstanceData>(ParentDXScene.Device,
                                                              bindFlags,
                                                              _instancesData,
                                                              SharpDX.Utilities.SizeOf<InstanceData>() * _instancesData.Length,
                                                              resourceUsage,
                                                              cpuAccessFlags,
                                                              resourceOptionFlags,
                                                              SharpDX.Utilities.SizeOf<InstanceData>());


                
                _instanceBufferBinding = new VertexBufferBinding(_instanceBuffer, SharpDX.Utilities.SizeOf<InstanceData>(), 0);


                _dynamicInstanceBufferLength = _instancesData.Length;
                _isDynamicInstanceBuffer = useDynamicInstanceBuffer;
                _isOwnerOfInstanceBuffer = true;

                // This only updates the InstanceBufferBinding of the instancesPrimitive object
                EnsureInstancedObjectsPrimitive();

                // Other nodes sharing this buffer can listen here, because a recreated buffer
                // makes their reference stale.
                if (InstanceBufferChangedCallback != null)
                    InstanceBufferChangedCallback(_instanceBuffer);
            }


            if (dxDevice.IsMeasuringMeshUpdateStatistics)
            {
                dxDevice.MeshUpdatesCount++;
                dxDevice.MeshBytesUploaded += SharpDX.Utilities.SizeOf<InstanceData>() * _instancesData.Length;
            }
        }


        // Updates the InstanceBufferBinding, StartInstanceIndex and InstancesCount
        // of the existing _instancedObjectsPrimitive object.
        private void EnsureInstancedObjectsPrimitive()
        {
            // Nothing exists to update until CollectRenderableObjects creates the primitive. Its
            // creation applies the current values at that time.
            if (_instancedObjectsPrimitive == null)
                return;

            _instancedObjectsPrimitive.InstanceBufferBinding = _instanceBufferBinding;

            int startInstanceIndex = _startInstanceIndex;
            int instancesCount = _instancesCount;
                    
            AdjustStartIndexAndInstancesCount(ref startInstanceIndex, ref instancesCount);

            _instancedObjectsPrimitive.StartInstanceIndex = startInstanceIndex;
            _instancedObjectsPrimitive.InstancesCount = instancesCount;
        }

        /// <summary>
        /// Clamps the requested range into the data. A start past the end gives an empty range. For
        /// example, with start 8, count 5 and 10 items, the count becomes 2. Without
        /// _instancesData, only negative values are clamped, because the buffer length is unknown.
        /// </summary>
        private void AdjustStartIndexAndInstancesCount(ref int startInstanceIndex, ref int instancesCount)
        {
            if (startInstanceIndex < 0)
                startInstanceIndex = 0;

            if (instancesCount < 0)
                instancesCount = 0;

            if (_instancesData == null)
                return;

            // A start equal to the length is allowed and gives a count of zero through the next
            // branch.
            if (startInstanceIndex > _instancesData.Length)
            {
                startInstanceIndex = 0;
                instancesCount = 0;
            }
            else if (startInstanceIndex + instancesCount > _instancesData.Length)
            {
                // If part of instances is outside _instancesData.Length, then adjust the instancesCount
                instancesCount = _instancesData.Length - startInstanceIndex;
            }
        }

        /// <summary>
        /// Method is called when the InstanceMeshNode is added to a parent DXScene.
        /// <para>
        /// This method initializes the material and mesh.
        /// </para>
        /// </summary>
        /// <param name="dxScene"></param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            // Update the material and effect
            UpdateMaterial();

            if (DXMesh != null && !DXMesh.IsInitialized)
                DXMesh.InitializeResources(dxScene.DXDevice);

            if (_instanceBuffer == null && _instancesData != null)
                UpdateInstanceBuffer();

            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// Method is called from the SceneNode.IsVisible setter method when current node visibility is changed.
        /// </summary>
        /// <param name="newIsActuallyVisible">if set to true the node is visible; otherwise it is false</param>
        protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
            if (_instancedObjectsPrimitive != null)
                _instancedObjectsPrimitive.IsVisible = IsActuallyVisible;

            base.OnIsVisibleChanged(newIsActuallyVisible);
        }


        /// <summary>
        /// This method is called by the DXScene when the scene should be rendered.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            // Nothing is drawn until UpdateMaterial has created the material, which happens in
            // OnInitializeResources.
            if (DXMesh == null || DXMesh.IndexCount == 0 || _standardMaterial == null)
                return;

            if (_instancedObjectsPrimitive == null)
                CreateInstanceObjectPrimitive();

            if (_instancedObjectsPrimitive == null)
                return;

            // Base class with custom rendering queue needs to handled specially
            RenderingQueue renderingQueue;

            // A monochrome color with alpha below one also needs the transparent queue, even when
            // UseAlphaBlend is off.
            if (CustomRenderingQueue != null)
                renderingQueue = CustomRenderingQueue;
            else if (UseAlphaBlend || (_isMonochrome && _monochromeColor.Alpha < 1.0f)) // alpha transparent rendering and solid color with alpha
                renderingQueue = parentDXScene.TransparentRenderingQueue;
            else if (_standardMaterial != null)
                renderingQueue = parentDXScene.ComplexGeometryRenderingQueue;
            else
                renderingQueue = null;


            if (renderingQueue != null)
                renderingQueue.Add(_instancedObjectsPrimitive);
        }

        private void CreateInstanceObjectPrimitive()
        {
            // The buffer has to exist first, or the binding captured below would be empty.
            if (_instanceBuffer == null && _instancesData != null)
                UpdateInstanceBuffer();


            // Call AdjustStartIndexAndInstancesCount to correctly show the objects after InstanceBuffer was changed
            // This was make sure that startInstanceIndex and instancesCount point to the correct values
            int startInstanceIndex = _startInstanceIndex;
            int instancesCount = _instancesCount;
            AdjustStartIndexAndInstancesCount(ref startInstanceIndex, ref instancesCount);
            

            // The primitive receives the binding as it is now. Later buffer changes must go
            // through EnsureInstancedObjectsPrimitive to reach it.
            var instancedObjectsPrimitive = new RenderableInstancedObjectsPrimitive(this, DXMesh, _standardMaterial, _instanceBufferBinding, instancesCount);
            
            instancedObjectsPrimitive.IsVisible = this.IsActuallyVisible;
            instancedObjectsPrimitive.IsBackFaceMaterial = this.IsBackFaceMaterial;
            instancedObjectsPrimitive.UseScreenSpaceScaling = this.UseScreenSpaceScaling;
            instancedObjectsPrimitive.IsCastingShadow = _isCastingShadow;

            instancedObjectsPrimitive.UseInstanceObjectColor = !_isMonochrome;
            instancedObjectsPrimitive.UseInstanceIdColor = _useInstanceIdColor;

            instancedObjectsPrimitive.StartInstanceIndex = startInstanceIndex;

            // The identity case is left at the primitive's own default.
            if (!this.IsWorldMatrixIdentity)
            {
                instancedObjectsPrimitive.IsWorldMatrixIdentity = false;
                instancedObjectsPrimitive.WorldMatrix = WorldMatrix;
            }

            _instancedObjectsPrimitive = instancedObjectsPrimitive;
        }


        /// <summary>
        /// Method that returns internal effect
        /// </summary>
        /// <returns></returns>
        private Effect GetInstanceObjectEffect()
        {
            if (_overrideEffect != null)
                return _overrideEffect;

            // The effect is looked up by name and shared through the device's EffectsManager. It
            // is created and registered only once per manager.
            if (_internalInstanceObjectsEffect == null && parentDXScene != null)
            {
                _internalInstanceObjectsEffect = parentDXScene.DXDevice.EffectsManager.GetEffect("InstancedObjectsEffect"); // check the registered effects first

                if (_internalInstanceObjectsEffect == null)
                {
                    _internalInstanceObjectsEffect = new InstancedObjectsEffect();
                    parentDXScene.DXDevice.EffectsManager.RegisterEffect(_internalInstanceObjectsEffect);
                }
            }

            return _internalInstanceObjectsEffect;
        }


        /// <summary>
        /// Implementation of the GetClosestHitResult method of the IRayHitTestedObject interface.
        /// </summary>
        /// <param name="localRay">Ray origin and direction in local space</param>
        /// <param name="hitTestContext">hitTestContext with current hit-test parameters</param>
        /// <returns>DXRayHitTestResult with hit-test info in local space or null if no hit</returns>
        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            return GetHitResultInternal(ref localRay, hitTestContext, null, false);
        }

        /// <summary>
        /// Implementation of the GetNextHitResult method of the IRayHitTestedObject interface.
        /// </summary>
        /// <param name="localRay">Ray origin and direction in local space</param>
        /// <param name="hitTestContext">hitTestContext with current hit-test parameters</param>
        /// <param name="previousHitResult">previously returned DXRayHitTestResult</param>
        /// <returns>DXRayHitTestResult with hit-test info in local space or null if previousHitResult was the last result</returns>
        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            return GetHitResultInternal(ref localRay, hitTestContext, previousHitResult, true);
        }

        private DXRayHitTestResult GetHitResultInternal(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult, bool isNextHitTest)
        {
            var hitTestableMeshObject = DXMesh as IRayHitTestedObject;

            if (!IsActuallyVisible || !IsHitTestVisible || hitTestableMeshObject == null)
                return null;

            // Back-face material flips culling, so every triangle seen from the front would be a
            // back face here.
            if (this.IsBackFaceMaterial && hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles)
                return null; // do not hit-test when both GetOnlyFrontFacingTriangles is true and IsBackFaceMaterial is true - hit-test will never have positive result



            // Hit testing needs mesh bounds. With automatic bounds off, the raw mesh bounds are
            // taken instead of computing them.
            if (_meshBoundsWithTransform == null)
            {
                if (IsUpdatingBounds)
                    UpdateBounds(true);
                else
                    _meshBoundsWithTransform = DXMesh.Bounds;
            }

            if (_meshBoundsWithTransform == null || _instancesData == null)
                return null;



            // Camera-derived values are cached in fields because SortRayHits and the hit loop both
            // read them. They must be set before SortRayHits runs.
            if (this.UseScreenSpaceScaling && hitTestContext.DXScene != null)
            {
                var camera = hitTestContext.DXScene.Camera;

                float zoomScale = camera.Projection.M11; // assume non-skewed projection matrix
                // Projection.M11 is the horizontal zoom term. This converts one pixel, with DPI
                // taken into account, into view units at unit distance. For example, M11 = 1,
                // DpiScaleX = 1 and Width = 1000 give 0.002.
                _screenSpaceScale = 2.0f * hitTestContext.DXScene.DpiScaleX / (zoomScale * hitTestContext.DXScene.Width);

                _isPerspectiveCamera = camera.ProjectionType == Elvozo.DirectX.Cameras.ProjectionType.Perspective;

                _cameraPosition = camera.GetCameraPosition();
            }
            else
            {
                _screenSpaceScale = 1;
                _isPerspectiveCamera = false;
            }

            // prepare ray hits order	
            DXRayInstancedHitTestResult instancedHitTestResult = previousHitResult as DXRayInstancedHitTestResult;

            // A previous result that is not instanced means a new query, so the order is rebuilt.
            // For a "next" query the order from the earlier call is reused, so the ray must be the
            // same one.
            if (instancedHitTestResult == null) // not ordered
                SortRayHits(ref localRay);

            int currentIndex;

            if (_rayHitsOrder == null)
                return null;

            int rayHitsCount = _rayHitsOrder.Count;
            if (rayHitsCount == 0)
                return null;

            if (instancedHitTestResult == null) // get closest
            {
                currentIndex = 0;
            }
            else
            {
                // The search resumes at the instance that produced the previous hit, not after it.
                // The mesh's GetNextHitResult is then asked for the following triangle hit within
                // that instance.
                currentIndex = -1;
                for (int rayHitIndex = 0; rayHitIndex < rayHitsCount; rayHitIndex++)
                {
                    if (_rayHitsOrder[rayHitIndex].InstanceIndex == instancedHitTestResult.HitInstanceIndex)
                    {
                        currentIndex = rayHitIndex;
                        break;
                    }
                }

                // If the previous instance is no longer among the candidates, for example after
                // the data changed, the iteration ends rather than restarting.
                if (currentIndex == -1) // not found
                    return null;
            }

                
            for (int orderIndex = currentIndex; orderIndex < rayHitsCount; orderIndex++)
            {
                int instanceIndex = _rayHitsOrder[orderIndex].InstanceIndex;
                var invertedInstanceTransform = _instancesData[instanceIndex].World;
                invertedInstanceTransform.Invert();

                if (this.UseScreenSpaceScaling)
                {
                    float instanceScale = _screenSpaceScale;

                    if (_isPerspectiveCamera)
                    {
                        var squaredDistance = Vector3.DistanceSquared(new Vector3(_instancesData[instanceIndex].World.M41, _instancesData[instanceIndex].World.M42, _instancesData[instanceIndex].World.M43),
                                                                      _cameraPosition);

                        float distance = (float)Math.Sqrt(squaredDistance);

                        instanceScale *= distance;
                    }

                    // The shader scales each instance by instanceScale. The inverse transform must
                    // therefore also undo that scale. It is multiplied after the inverted world so
                    // it is applied last in row-vector order. For example, a scale of 0.1 gives a
                    // 10x factor on the ray.
                    Matrix scaleFromScreenSpace = Matrix.Scaling(1.0f / instanceScale);
                    invertedInstanceTransform *= scaleFromScreenSpace;
                }

                // Prepare ray
                var localInstanceRay = DXScene.TransformRay(ref localRay, ref invertedInstanceTransform);

                DXRayHitTestResult hitResult;
                if (isNextHitTest)
                    hitResult = hitTestableMeshObject.GetNextHitResult(ref localInstanceRay, hitTestContext, previousHitResult);
                else
                    hitResult = hitTestableMeshObject.GetClosestHitResult(ref localInstanceRay, hitTestContext);

                if (hitResult != null)
                {
                    hitResult.HitSceneNode = this;

                    // The mesh reports its hit in mesh-local space. Transforming by the instance
                    // world moves it into node-local space, and the distance is measured again
                    // there against the original ray.
                    var worldInstanceMatrixTransformation = new Transformation(ref _instancesData[instanceIndex].World);

                    worldInstanceMatrixTransformation.Transform(ref hitResult.HitPosition, out hitResult.HitPosition); // local DXMeshGeometry3D space to local InstancedMeshGeometry3DNode space
                    hitResult.DistanceToRayOrigin = (localRay.Position - hitResult.HitPosition).Length();
                     
                    return new DXRayInstancedHitTestResult(hitResult, instanceIndex);
                }
            }

            return null; // hit was not found
        }

        /// <summary>
        /// Fills _rayHitsOrder with the instances whose transformed mesh box the ray hits, sorted
        /// nearest first. Only the adjusted range from StartInstanceIndex is tested. The list is
        /// reused between calls, so an earlier ordering is lost here.
        /// </summary>
        private void SortRayHits(ref Ray localRay)
        {
            if (_rayHitsOrder == null)
                _rayHitsOrder = new List<RayHitItem>();
            else
                _rayHitsOrder.Clear();

            if (_instancesData == null || _meshBoundsWithTransform == null)
                return;

            int startInstanceIndex = _startInstanceIndex;
            int instancesCount = _instancesCount;
            AdjustStartIndexAndInstancesCount(ref startInstanceIndex, ref instancesCount);

            float distanceToRayOrigin;

            Vector3 p0, p1;
            bool useScreenSpaceScaling = UseScreenSpaceScaling;

            // check is bounding box recalculation is needed
            if ((_hasToUpdateSphericalBoundingBoxes ||
                 _sphericalBoundingBoxes == null    ||
                 _sphericalBoundingBoxes.Length != instancesCount) ||
                 useScreenSpaceScaling)
            {
                // Recalculate boundingBox

                if ((_sphericalBoundingBoxes == null || _sphericalBoundingBoxes.Length < instancesCount))
                    _sphericalBoundingBoxes = new BoundingBox[instancesCount];

                if (useScreenSpaceScaling && _isPerspectiveCamera)
                {
                    if (_boundingBoxCorners == null)
                        _boundingBoxCorners = new Vector3[8];

                    _meshBoundsWithTransform.BoundingBox.GetCorners(_boundingBoxCorners);
                }


                for (int boxIndex = 0; boxIndex < instancesCount; boxIndex++)
                {
                    // boxIndex is relative to the adjusted start and instanceIndex is absolute.
                    // The cache is indexed by boxIndex, so the cached branch below must add
                    // startInstanceIndex back.
                    int instanceIndex = boxIndex + startInstanceIndex;

                    if (useScreenSpaceScaling)
                    {
                        float screenSpaceScale = _screenSpaceScale;

                        // Perspective scaling grows with distance from the camera. The farthest
                        // transformed corner is used so the box is never smaller than the drawn
                        // instance. For example, a screen scale of 0.002 with the farthest corner
                        // 50 units away gives a scale of 0.1.
                        if (_isPerspectiveCamera)
                        {
                            float maxDistanceSquared = float.MinValue;

                            for (int cornerIndex = 0; cornerIndex < 8; cornerIndex++)
                            {
                                var corner = _boundingBoxCorners[cornerIndex];

                                Vector3.Transform(ref corner,
                                                  ref _instancesData[instanceIndex].World,
                                                  out corner);

                                var cornerToCameraSquaredDistance = (_cameraPosition - corner).LengthSquared();

                                if (cornerToCameraSquaredDistance > maxDistanceSquared)
                                    maxDistanceSquared = cornerToCameraSquaredDistance;
                            }

                            // The squared value is turned back into a plain distance here. After
                            // this line the variable holds a distance, not a squared one.
                            maxDistanceSquared = (float)Math.Sqrt(maxDistanceSquared);

                            screenSpaceScale *= maxDistanceSquared;
                        }

                        var bounds = new Bounds(this._meshBoundsWithTransform.BoundingBox.Minimum * screenSpaceScale,
                                                this._meshBoundsWithTransform.BoundingBox.Maximum * screenSpaceScale);

                        // Recalculate BoundingBox
                        bounds.Transform(ref _instancesData[instanceIndex].World,
                                         out p0,
                                         out p1);
                    }
                    else
                    {
                        // Recalculate BoundingBox
                        _meshBoundsWithTransform.Transform(ref _instancesData[instanceIndex].World,
                                                            out p0,
                                                            out p1);
                    }

                    var boundingBox = new BoundingBox(p0, p1);
                    _sphericalBoundingBoxes[boxIndex] = boundingBox;

                    if (localRay.Intersects(ref boundingBox, out distanceToRayOrigin))
                        _rayHitsOrder.Add(new RayHitItem(instanceIndex, distanceToRayOrigin));
                }

                _hasToUpdateSphericalBoundingBoxes = false;
            }
            else
            {
                // bounding boxes are up to date
                for (int boxIndex = 0; boxIndex < instancesCount; boxIndex++)
                {
                    if (localRay.Intersects(ref _sphericalBoundingBoxes[boxIndex], out distanceToRayOrigin))
                        _rayHitsOrder.Add(new RayHitItem(boxIndex + startInstanceIndex, distanceToRayOrigin));
                }
            }

            // now we have all items
            if (_rayHitsOrder.Count > 1)
                _rayHitsOrder.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));
        }


        /// <summary>
        /// Returns a string with details about this InstancedMeshNode.
        /// </summary>
        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string result = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            string customInfoString = "";

            if (showMeshInfo)
            {
                if (_startInstanceIndex > 0)
                    customInfoString += string.Format("; StartInstanceIndex: {0}; InstancesCount: {1}", _startInstanceIndex, _instancesCount);
                else
                    customInfoString += string.Format("; InstancesCount: {0}", _instancesCount);

                if (DXMesh != null)
                    customInfoString += string.Format("; DXMesh.Id: {0} (IndexCount: {1:#,##0})", DXMesh.Id, DXMesh.IndexCount);

                if (_useScreenSpaceScaling)
                    customInfoString += "; UseScreenSpaceScaling: true";
            }

            if (showMaterialInfo)
            {
                customInfoString += "; UseAlphaBlend: " + UseAlphaBlend.ToString();

                if (_isSolidColorMaterial)
                    customInfoString += "; IsSolidColorMaterial: true";

                if (_isBackFaceMaterial)
                    customInfoString += "; IsBackFaceMaterial: true";

                if (_overrideEffect != null)
                    customInfoString += "; OverrideEffect: " + _overrideEffect.Name;
            }

            if (customInfoString.Length > 0)
            {
                int flagsStartIndex = result.IndexOf("Flags:");

                if (flagsStartIndex != -1)
                {
                    result = result.Insert(flagsStartIndex, customInfoString + "; ");
                }
                else
                {
                    result += customInfoString;
                }
            }

            return result;
        }



        /// <summary>
        /// Releases unmanaged and optionally managed resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    ReleaseInstanceBuffer();
                    
                    // The node disposes the mesh it was given, so a mesh must not be shared with
                    // other nodes.
                    if (DXMesh != null)
                    {
                        DXMesh.Dispose();
                        DXMesh = null;
                    }

                    if (_standardMaterial != null)
                    {
                        _standardMaterial.Dispose();
                        _standardMaterial = null;
                    }


                    // This effect may be registered in the device's EffectsManager and used by
                    // other nodes too.
                    if (_internalInstanceObjectsEffect != null)
                    {
                        _internalInstanceObjectsEffect.Dispose();
                        _internalInstanceObjectsEffect = null;
                    }


                    _sphericalBoundingBoxes = null;
                    _hasToUpdateSphericalBoundingBoxes = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Only owned buffers are disposed. A buffer given through SetInstanceBuffer stays
        /// referenced here until it is replaced.
        /// </summary>
        private void ReleaseInstanceBuffer()
		{
            // Dispose previous instance buffer (if there was one)
            if (_isOwnerOfInstanceBuffer && _instanceBuffer != null)
            {
                _instanceBuffer.Dispose();
                _instanceBuffer = null;
                _instanceBufferBinding.Buffer = null;
                _instanceBufferBinding.Offset = 0;
                _instanceBufferBinding.Stride = 0;

                _isDynamicInstanceBuffer = false;
                _dynamicInstanceBufferLength = 0;
                _isOwnerOfInstanceBuffer = false;
            }
		}


        /// <summary>
        /// Candidate instance that the ray hits in its world-space box. InstanceIndex is absolute,
        /// meaning StartInstanceIndex is already added, so it can index _instancesData directly.
        /// </summary>
        private class RayHitItem
        {
            public int InstanceIndex;
            public float DistanceToRayOrigin;

            public RayHitItem(int instanceIndex, float distanceToRayOrigin)
            {
                this.InstanceIndex = instanceIndex;
                this.DistanceToRayOrigin = distanceToRayOrigin;
            }
        }
    }
}
