using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Materials;
using Elvozo.Visuals;
using SharpDX;
using SharpDX.Collections;

using System.IO;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Color3 = SharpDX.Color3;
using Color4 = SharpDX.Color4;
using MapMode = SharpDX.Direct3D11.MapMode;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;

namespace Elvozo.DirectX.Models;
public class InstancedMeshGeometry3DNode : BaseWpfObjectNode, IRayHitTestedObject, IShadowCastingNode, IMeshNode
{
    /// <summary>
    /// Gets or sets Effect for this instance of InstancedMeshGeometry3DNode.
    /// When set to null, then the Effect from the StandardMaterial is used.
    /// </summary>
    public Effect OverrideEffect
    {
        get
        {
            return _overrideEffect;
        }
        set
        {
            if (_overrideEffect == value)
                return;

            _overrideEffect = value;

            if (_standardMaterial != null)
            {
                if (value == null)
                    _standardMaterial.Effect = GetDefaultEffect();
                else
                    _standardMaterial.Effect = value;
            }
        }
    }

    /// <summary>
    /// Gets DXMeshGeometry3D from which this instance is using the position, normal, triangle indices and other mesh data.
    /// This property is created from the MeshGeometry3D property.
    /// </summary>
    public DXMeshGeometry3D DXMesh { get; private set; }

    /// <summary>
    /// Gets or sets the MeshGeometry3D from which this instance is using the position, normal, triangle indices and other mesh data.
    /// </summary>
    public MeshGeometry3D MeshGeometry3D { get; private set; }

    /// <summary>
    /// Gets or sets the SpecularMaterial containing data about the specular color and power/strength of the specular color.
    /// If this is not set, then specular color is black (no specular color).
    /// </summary>
    public SpecularMaterial SpecularMaterial { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whether to use back face material on the created StandardMaterial.
    /// Back-face materials are rendered after the front facing polygons are rendered so with them we can render some meshes with full transparency by rendering back polygons first and then all the other.
    /// </summary>
    public bool IsBackFaceMaterial
    {
        get { return _isBackFaceMaterial; }
        set
        {
            _isBackFaceMaterial = value;

            if (_renderableObject != null)
            {
                _renderableObject.IsBackFaceMaterial = value;
                
                NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
            }
        }
    }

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
    /// Gets or sets the value indicating how strict will the alpha mask test be when the texture has transparent pixels.
    /// Value 0 means that all pixels will be taken (no test will be performed).
    /// Value 0.5 means that only pixels with alpha greater or equal to 0.5 will not be clipped from the texture.
    /// The lowest alpha value for masking is 0.004 - texture pixels with alpha channel below this value will always be clipped.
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
    /// Gets or sets a boolean value that indicates whether Color4.Premultiply is called on the color (true) or not (false).
    /// </summary>
    public bool IsPreMultipliedAlphaColor
    {
        get { return _isPreMultipliedAlphaColor; }
        set { _isPreMultipliedAlphaColor = value; }
    }

    private bool _hasToUpdateInstanceBoundingBoxes = true;


    /// <summary>
    /// Gets or sets the value indicating whether to enable Bounds updating.
    /// Bounds updating can slow down when there are many instances, so this can be disabled first at the creation of instanced mesh.
    /// Default value is true.
    /// </summary>
    public bool IsUpdatingBounds
    {
        get { return _isUpdatingBounds; }
        set { _isUpdatingBounds = value; }
    }

    /// <summary>
    /// Gets or sets a boolean value that indicates whether to use a dynamic vertex buffer.
    /// Dynamic buffers can be updated by overwriting its contents so they are faster on update but may be slower on rendering.
    /// Besides by using dynamic buffers InstanceBufferChangedCallback will not be called.
    /// </summary>
    public bool UseDynamicInstanceBuffer
    {
        get { return _useDynamicInstanceBuffer; }
        set { _useDynamicInstanceBuffer = value; }
    }

    private bool _isUpdatingBounds;

    private const int InstanceDataSize = 80;

    private Effect _overrideEffect;

    private StandardMaterial _standardMaterial;
    private RenderableInstancedObjectsPrimitive _renderableObject;
    private RenderingQueue _usedRenderingQueue;

    private int _dxMeshVersion;

    private int _instancesCount;
    private int _startInstanceIndex;

    private Buffer _instanceBuffer;

    private VertexBufferBinding _instanceBufferBinding;
    private bool _isInstanceBufferCreated;

    private bool _useDynamicInstanceBuffer;
    private bool _isInstanceBufferCreatedDynamic;
    private int _instanceBufferElementsCount;

    private InstanceData[] _instancesData;

    private bool _useSingleObjectColor;
    private Color4 _singleObjectColor;

    private Bounds _instancedObjectBounds;

    private Vector3[] _instanceBoundsCorners;

    private Effect _instancedObjectsEffect;

    private List<BoundingBoxHitInfo> _boundingBoxHitList;
    private BoundingBox[] _instanceBoundingBoxes;

    private float _screenSpaceScale;
    private bool _isPerspectiveCamera;
    private Vector3 _cameraPosition;

    private InstancedMeshGeometryVisual3D _instancedGeometryVisual3D;
    
    public Action<Buffer> InstanceBufferChangedCallback;

    private static readonly object TraceCategory = "Elvozo.DirectX.Models.InstancedMeshGeometry3DNode";
    private bool _isCastingShadow = true;

    /// <summary>
    /// Gets or sets a ShaderResourceView with the texture used to color the mesh
    /// </summary>
    public SharpDX.Direct3D11.ShaderResourceView TextureShaderResourceView { get; set; }

    /// <summary>
    /// Gets or sets the BlendState that is used for the texture of the created StandardMaterial.
    /// </summary>
    public BlendState TextureBlendState { get; set; }

    private bool _useScreenSpaceScaling;
    private bool _useInstanceIdColor;
    private float _textureAlphaClipThreshold;
    private bool _isPreMultipliedAlphaColor;
    private bool _isBackFaceMaterial;
    private bool _isSolidColorMaterial;

    /// <summary>
    /// Gets or sets a boolean value that indicates whether to use alpha blend to render mesh transparency.
    /// </summary>
    public bool UseAlphaBlend
    {
        get { return _useAlphaBlend; }
        set
        {
            if (_useAlphaBlend == value)
                return;

            _useAlphaBlend = value;
            
            // Update the material
            if (_standardMaterial != null)
                UpdateMaterial();
        }
    }

    private bool _useAlphaBlend;


    /// <summary>
    /// Gets or sets a boolean value that indicates whether this node should create shadow.
    /// </summary>
    public bool IsCastingShadow
    {
        get { return _isCastingShadow; }
        set
        {
            _isCastingShadow = value;

            if (_renderableObject != null)
                _renderableObject.IsCastingShadow = value;
        }
    }


    /// <summary>
    /// Gets the number of instances that are rendered in this InstancedMeshGeometry3DNode.
    /// </summary>
    public int InstancesCount
    {
        get { return _instancesCount; }
        set
        {
            if (_instancesCount == value)
                return;

            _instancesCount = value;
            UpdateInstanceBufferBinding();
        }
    }

    /// <summary>
    /// Gets the StartInstanceIndex. This value is 0 when all instances are rendered.
    /// Only a subset of instances (specifies with this property and InstancesCount) are rendered when we want to split the instances to buffers with less than 2,147,483,647 bytes and use this to render a subset.
    /// </summary>
    public int StartInstanceIndex
    {
        get { return _startInstanceIndex; }
        set
        {
            if (_startInstanceIndex == value)
                return;

            _startInstanceIndex = value;
            UpdateInstanceBufferBinding();
        }
    }

    /// <summary>
    /// Gets or sets a bool value that indicates whether to enable the functionality to make the instanced mesh always of the same size on the screen.
    /// This functionality works great for rendering small objects that should always be visible no matter how far the camera is.
    /// </summary>
    public bool UseScreenSpaceScaling
    {
        get
        {
            return _useScreenSpaceScaling;
        }
        set
        {
            if (_useScreenSpaceScaling == value)
                return;

            _useScreenSpaceScaling = value;

            if (_renderableObject != null)
                _renderableObject.UseScreenSpaceScaling = value;

            // Update material
            NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    /// <summary>
    /// Gets or sets a bool value that indicates whether to enable the functionality to color each instanced item (object) with its instance id.
    /// This can be used to perform instanced based object selection.
    /// </summary>
    public bool UseInstanceIdColor
    {
        get
        {
            return _useInstanceIdColor;
        }
        set
        {
            if (_useInstanceIdColor == value)
                return;

            _useInstanceIdColor = value;

            if (_renderableObject != null)
                _renderableObject.UseInstanceIdColor = value;

            // Update material
            NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    public InstancedMeshGeometry3DNode(InstancedMeshGeometryVisual3D instancedGeometryVisual3D, string name = null)
        : base(instancedGeometryVisual3D, name)
    {
        if (instancedGeometryVisual3D == null) throw new ArgumentNullException(nameof(instancedGeometryVisual3D));

        _instancedGeometryVisual3D = instancedGeometryVisual3D;

        InitInstancedMeshGeometry3DNode(instancedGeometryVisual3D.MeshGeometry3D, instancedGeometryVisual3D.SpecularMaterial, name);

        if (instancedGeometryVisual3D.InstancesData != null)
            SetInstanceData(instancedGeometryVisual3D.InstancesData);

        instancedGeometryVisual3D.InstancedMeshGeometry3DNode = this;
        

        UseDynamicInstanceBuffer = instancedGeometryVisual3D.UseDynamicInstanceBuffer;
        IsBackFaceMaterial       = instancedGeometryVisual3D.IsBackFaceMaterial;
        UseAlphaBlend            = instancedGeometryVisual3D.UseAlphaBlend;
        IsSolidColorMaterial     = instancedGeometryVisual3D.IsSolidColorMaterial;
        IsVisible                = instancedGeometryVisual3D.IsVisible;

        UseScreenSpaceScaling    = instancedGeometryVisual3D.UseScreenSpaceScaling;
        // The visual's fields are copied after SetInstanceData, so the material and renderable
        // object flags are taken from the visual at creation.
        UseInstanceIdColor       = instancedGeometryVisual3D._useInstanceIdColor;

        TextureAlphaClipThreshold = instancedGeometryVisual3D.TextureAlphaClipThreshold;
        IsPreMultipliedAlphaColor = instancedGeometryVisual3D.IsPreMultipliedAlphaColor;
        TextureBlendState = instancedGeometryVisual3D.TextureBlendState;

        if (instancedGeometryVisual3D.Transform != null)
            Transform = instancedGeometryVisual3D.Transform.ToDXTransform();

        if (instancedGeometryVisual3D._useSingleObjectColor)
            UseSingleObjectColor(instancedGeometryVisual3D._objectColor);


        // Set dirty flags for WPF properties
        InitializeDependencyPropertyChangedManager(
            new WpfDependencyPropertyWithSceneNodeChange(Visual3D.TransformProperty, typeof(Visual3D), SceneNodeDirtyFlags.TransformChanged, null));
    }

    public InstancedMeshGeometry3DNode(MeshGeometry3D meshGeometry3D, SpecularMaterial specularMaterial = null, string name = null)
        : base(null, name)
    {
        InitInstancedMeshGeometry3DNode(meshGeometry3D, specularMaterial, name);
    }

    private void InitInstancedMeshGeometry3DNode(MeshGeometry3D meshGeometry3D, SpecularMaterial specularMaterial, string name)
    {
        if (meshGeometry3D == null)
            throw new ArgumentNullException(nameof(meshGeometry3D), "InstancedMeshGeometry3DNode cannot be created with MeshGeometry3D set to null.");

        MeshGeometry3D = meshGeometry3D;
        SpecularMaterial = specularMaterial;

        _isCastingShadow = true;

        IsUpdatingBounds = true;

        LockChildNodes();
    }

    /// <summary>
    /// SetInstanceData method sets the InstancesData property.
    /// Using SetInstanceData is preferred in this case because it also updates related properties.
    /// </summary>
    /// <param name="instancesData">InstancesData array</param>
    public void SetInstanceData(InstanceData[] instancesData, bool updateBounds = true)
    {
        _instancesData = instancesData;

        if (instancesData == null)
        {
            _instancesCount = 0;
            _startInstanceIndex = 0;
            // Dropping the renderable object forces CreateRenderingObject to build a new one with
            // the new buffer and counts on the next collection.
            _renderableObject = null;

            if (Bounds == null)
                Bounds = Elvozo.DirectX.Bounds.Empty;
            else
                Bounds.Clear();
            
            DisposeInstanceBufferIfCreated();

            // The scene is told that a shared buffer was removed so that it stops referencing the
            // disposed buffer.
            if (parentDXScene != null)
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.MeshVertexBufferDataChanged);
        }
        else
        {
            _instancesCount = instancesData.Length;
            _startInstanceIndex = 0;

            UpdateInstanceBuffer();
        }

        var dirtyFlags = SceneNodeDirtyFlags.MaterialChanged |
                         SceneNodeDirtyFlags.RenderingPrimitiveDirty;

        if (updateBounds)
        {
            dirtyFlags |= SceneNodeDirtyFlags.BoundsChanged;

            // Inform all parents that Bounds have changed (we do not need to inform them on every Update; so we inform them here)
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
        }

        NotifySceneNodeChange(dirtyFlags);
    }

    /// <summary>
    /// Gets the instances data currently set to this instance.
    /// Instances data can be null.
    /// </summary>
    public InstanceData[] GetInstanceData()
    {
        return _instancesData;
    }

    /// <summary>
    /// Gets the instance buffer created from InstanceData array or null if InstanceData property is not set.
    /// </summary>
    public Buffer GetInstanceBuffer()
    {
        return _instanceBuffer;
    }

    /// <summary>
    /// Set the instanceBuffer instance data.
    /// </summary>
    /// <param name="instanceBuffer">Buffer containing instance data</param>
    /// <param name="instanceDataStride">instanceDataStride</param>
    /// <param name="instancesCount">instancesCount</param>
    /// <param name="instancesData">InstancesData that are used to create the instanceBuffer - they are optionally stored to InstancesData property (if not null)</param>
    /// <param name="updateBounds"></param>
    public void SetInstanceBuffer(Buffer instanceBuffer, int instanceDataStride, int instancesCount, InstanceData[] instancesData = null, bool updateBounds = true)
    {
        // Any buffer this node created is released before an external buffer replaces it. The
        // external buffer itself is never disposed here.
        DisposeInstanceBufferIfCreated();

        if (instanceBuffer == null)
        {
            if (instancesData != null)
                throw new DXEngineException("SetInstanceBuffer cannot be called with instanceBuffer set to null and instancesData that is not null.");

            _renderableObject = null;

            if (Bounds == null)
                Bounds = Elvozo.DirectX.Bounds.Empty;
            else
                Bounds.Clear();

            // A null buffer always means zero instances and a bounds refresh, whatever the caller
            // passed.
            instancesCount = 0;
            updateBounds = true;

            if (parentDXScene != null)
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.MeshVertexBufferDataChanged); // this is the only proper way to notify parentScene that some shared buffer is removed
        }
        else
        {
            // The binding is set before UpdateInstanceBufferBinding so an existing renderable
            // object picks up the new buffer. The counts are applied again after they are set
            // below.
            _instanceBufferBinding = new VertexBufferBinding(instanceBuffer, instanceDataStride, 0);
                
            UpdateInstanceBufferBinding();
        }

        _instancesData = instancesData;
        _hasToUpdateInstanceBoundingBoxes = true;
        _instanceBuffer = instanceBuffer;

        _instancesCount = instancesCount;
        _startInstanceIndex = 0;

        UpdateInstanceBufferBinding();
        

        NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged | 
                              SceneNodeDirtyFlags.RenderingPrimitiveDirty);
            
        if (updateBounds)
        {
            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);

            // Inform all parents that Bounds have changed (we do not need to inform them on every Update; so we inform them here)
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
        }
    }

    /// <summary>
    /// Sets the objectColor for all instanced objects.
    /// When objectColor alpha value is less than 1 then RenderingQueue will be changed to RenderingQueue.Transparent.
    /// </summary>
    /// <param name="objectColor"></param>
    public void UseSingleObjectColor(Color4 objectColor)
    {
        _useSingleObjectColor = true;
        _singleObjectColor = objectColor;

        if (_standardMaterial != null)
            UpdateMaterial();

        if (_renderableObject != null)
            _renderableObject.UseInstanceObjectColor = false;

        NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
    }

    /// <summary>
    /// Calling UseInstanceObjectColor will use the object color from the InstanceData and render all instances with that color.
    /// This color is calculate in Vertex shader by multiplying the instance color with the material diffuse color (when rendering with StandardEffect or InstancedObjectsEffect).
    /// </summary>
    public void UseInstanceObjectColor()
    {
        _useSingleObjectColor = false;

        if (_renderableObject != null)
            _renderableObject.UseInstanceObjectColor = true;

        NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
    }

    public override void Update()
    {
        // Check that meshGeometry3D is still the same
        if (DXMesh != null && DXMesh.Version != _dxMeshVersion)
        {
            InitDXMeshIfRequired();

            // If we use renderableObject (we have modified DXMesh buffers) then create new
            _renderableObject = null;
        }

        if (_instanceBuffer == null && ParentDXScene != null)
            UpdateInstanceBuffer();

        if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
        {
            if (_instancedGeometryVisual3D != null)
            {
                if (Transform == null)
                    Transform = _instancedGeometryVisual3D.Transform.ToDXTransform();
                else
                    Transform.Update(_instancedGeometryVisual3D.Transform);

                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
            }
            else
            {
                Transform = null;
            }
        }

        // Screen-space-scaled bounds depend on the camera, so any camera change forces a bounds
        // recalculation.
        if (UseScreenSpaceScaling && parentDXScene.HasDirtyFlag(DXScene.ChangeNotifications.CameraChanged))
            UpdateBounds(forceUpdate: true);
    }

    protected override void OnWorldMatrixChanged()
    {
        if (_renderableObject != null)
        {
            if (IsWorldMatrixIdentity == false)
            {
                // The identity flag is cleared before WorldMatrix is assigned. While the flag is
                // still set, the matrix would be ignored.
                _renderableObject.IsWorldMatrixIdentity = false; // set IsWorldMatrixIdentity first to false so that WorldMatrix is not ignored
                _renderableObject.WorldMatrix = WorldMatrix;
            }
            else
            {
                _renderableObject.IsWorldMatrixIdentity = true;
            }
        }

        NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
    }

    public override bool UpdateBounds(bool forceUpdate = false)
    {
        // Bounds are only recalculated when instance data and a mesh exist, updating is enabled,
        // and either the caller forces it or render data or bounds are dirty.
        if (_instancesData == null || DXMesh == null || IsUpdatingBounds == false ||
            (forceUpdate == false && (DirtyFlags & (SceneNodeDirtyFlags.RenderingPrimitiveDirty | SceneNodeDirtyFlags.BoundsChanged)) == 0))
            return false;

        // We lazy initialize _instancedObjectBounds here because we need DXMeshGeometry3D that is not yet initialized at the constructor (we wait for DXDevice to be created)
        if (_instancedObjectBounds == null)
        {
            if (DXMesh.Bounds != null)
                _instancedObjectBounds = DXMesh.Bounds;
            else
                _instancedObjectBounds = MeshGeometry3D.Bounds.ToDXEngineBounds();
        }
        
        var instanceObjectBounds = _instancedObjectBounds;

        if (UseScreenSpaceScaling && parentDXScene.Camera != null)
        {
            var dxCamera = parentDXScene.Camera;

            var projection = dxCamera.Projection;
            float scaleX = projection.M11;

            // This converts one screen pixel to a view-space size at distance 1. M11 is the
            // projection x scale. For example, M11 = 1, Width = 1000 and DpiScaleX = 1 give 0.002
            // units per pixel at distance 1.
            float screenSpaceScale = (2 * parentDXScene.DpiScaleX) / (scaleX * parentDXScene.Width);  // parentDXScene.Width = swapChain.RenderSize.Width
            bool isPerspectiveCamera = dxCamera.ProjectionType == ProjectionType.Perspective;


            float distanceScale = screenSpaceScale;

            if (isPerspectiveCamera)
            {
                var cameraPosition = dxCamera.GetCameraPosition();

                // We calculate the distance of the instance that is the farthest away from the camera and use that distance for screen scaling
                // This way we make sure that all instances will have the same size.
                // Note that this is just an approximation so in some cases instances can differ a little in their size but that should not be a problem.
                float cameraX = cameraPosition.X;
                float cameraY = cameraPosition.Y;
                float cameraZ = cameraPosition.Z;

                // float.MinValue works as "no distance yet". With zero instances, Sqrt of a
                // negative value gives NaN.
                float maxDistanceSquared = float.MinValue;

                int instanceDataCount = Math.Min(_instancesCount, _instancesData.Length);
                for (int i = 0; i < instanceDataCount; i++)
                {
                    float instancePosX = _instancesData[i].World.M41;
                    float instancePosY = _instancesData[i].World.M42;
                    float instancePosZ = _instancesData[i].World.M43;

                    float diffX = instancePosX - cameraX;
                    float diffY = instancePosY - cameraY;
                    float diffZ = instancePosZ - cameraZ;

                    float distanceSquare = diffX * diffX + diffY * diffY + diffZ * diffZ;

                    if (distanceSquare > maxDistanceSquared)
                        maxDistanceSquared = distanceSquare;
                }

                // The largest distance is used for all instances, so the combined bounds are large
                // enough for the instance that is scaled the most.
                float maxDistance = (float)Math.Sqrt(maxDistanceSquared);

                distanceScale *= maxDistance;
            }

            // The mesh bounds are scaled around the mesh origin before the per-instance transforms
            // are applied, which matches how the vertices are scaled.
            instanceObjectBounds = new Bounds(instanceObjectBounds.BoundingBox.Minimum * distanceScale, instanceObjectBounds.BoundingBox.Maximum * distanceScale);
        }

        int startIndex = _startInstanceIndex;
        int instancesCount = _instancesCount;

        // Clamping keeps GetBoundingBox inside _instancesData even when StartInstanceIndex or
        // InstancesCount point past the array.
        NormalizeInstanceIndexAndInstancesCount(ref startIndex, ref instancesCount);

        var newBounds = GetBoundingBox(_instancesData, instanceObjectBounds, startIndex, instancesCount);

        bool boundsHasChange = false;

        if (base.Bounds == null)
        {
            base.Bounds = new Bounds(newBounds);
            boundsHasChange = true;
        }
        else if (!base.Bounds.IsSame(ref newBounds))
        {
            base.Bounds.SetBoundingBox(ref newBounds, false);
            boundsHasChange = true;
        }

        // Apply Transform to Bounds
        if (Transform != null)
        {
            // The node Transform is applied after the instance bounds are combined, so Bounds is
            // in the node parent's space.
            Bounds.Transform(Transform);

            // If we apply Transform to Bounds it means that the bounds has changed so we need to set boundsHasChange to true
            // Update can be called for example when one of the parent node transform change and then we need to transform the child Bounds
            if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
                boundsHasChange = true;
        }

        if (boundsHasChange)
        {
            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
        }

        return boundsHasChange;
    }

    /// <summary>
    /// Calculate bounding box of all instances that are defined with an array of InstanceData structures.
    /// </summary>
    /// <param name="instanceDataArray"></param>
    /// <param name="instanceModelBounds"></param>
    /// <param name="startIndex"></param>
    /// <param name="instancesCount"></param>
    /// <returns></returns>
    internal static BoundingBox GetBoundingBox(InstanceData[] instanceDataArray, Bounds instanceModelBounds, int startIndex, int instancesCount)
    {
        // The results start at MaxValue and MinValue, so the first instance sets them. With
        // instancesCount 0 the returned box has Minimum greater than Maximum.
        float resultMinX = float.MaxValue;
        float resultMinY = float.MaxValue;
        float resultMinZ = float.MaxValue;

        float resultMaxX = float.MinValue;
        float resultMaxY = float.MinValue;
        float resultMaxZ = float.MinValue;

        var instanceBoundingBoxMinimum = new Vector3();
        var instanceBoundingBoxMaximum = new Vector3();

        // There is no range check here. Callers must clamp startIndex and instancesCount with
        // NormalizeInstanceIndexAndInstancesCount first.
        int lastInstanceIndex = startIndex + instancesCount;

        for (int i = startIndex; i < lastInstanceIndex; i++)
        {
            var instanceData = instanceDataArray[i];
            var worldMatrix = instanceData.World;
            
            // Any non-zero off-diagonal element in the rotation part means rotation or shear, so
            // all 8 corners must be transformed. Otherwise, cheaper scale-and-translate or
            // translate-only paths are used.
            if (worldMatrix.M12 != 0 || worldMatrix.M13 != 0 ||
                worldMatrix.M21 != 0 || worldMatrix.M23 != 0 ||
                worldMatrix.M31 != 0 || worldMatrix.M32 != 0)
            {
                instanceModelBounds.TransformAllCorners(ref worldMatrix, out instanceBoundingBoxMinimum, out instanceBoundingBoxMaximum);
            }
            else if (worldMatrix.M11 != 1 || worldMatrix.M22 != 1 || worldMatrix.M33 != 1)
            {
                instanceModelBounds.ScaleAndTranslate(ref worldMatrix, out instanceBoundingBoxMinimum, out instanceBoundingBoxMaximum);
            }
            else
            {
                var instancePosition = new Vector3(worldMatrix.M41, worldMatrix.M42, worldMatrix.M43);
                instanceModelBounds.Translate(ref instancePosition, out instanceBoundingBoxMinimum, out instanceBoundingBoxMaximum);
            }

            resultMinX = resultMinX < instanceBoundingBoxMinimum.X ? resultMinX : instanceBoundingBoxMinimum.X;
            resultMinY = resultMinY < instanceBoundingBoxMinimum.Y ? resultMinY : instanceBoundingBoxMinimum.Y;
            resultMinZ = resultMinZ < instanceBoundingBoxMinimum.Z ? resultMinZ : instanceBoundingBoxMinimum.Z;

            resultMaxX = resultMaxX > instanceBoundingBoxMaximum.X ? resultMaxX : instanceBoundingBoxMaximum.X;
            resultMaxY = resultMaxY > instanceBoundingBoxMaximum.Y ? resultMaxY : instanceBoundingBoxMaximum.Y;
            resultMaxZ = resultMaxZ > instanceBoundingBoxMaximum.Z ? resultMaxZ : instanceBoundingBoxMaximum.Z;
        }

        return new BoundingBox(new Vector3(resultMinX, resultMinY, resultMinZ), new Vector3(resultMaxX, resultMaxY, resultMaxZ));
    }

    /// <summary>
    /// Init DXMeshGeometry3D from meshGeometry3D.
    /// </summary>
    private void InitDXMeshIfRequired()
    {
        if (DXMesh == null && MeshGeometry3D == null)
            return;

        // The same WPF mesh only needs its dirty GPU buffers refreshed. Recreating DXMesh would
        // lose the shared instance.
        if (DXMesh != null && DXMesh.MeshGeometry == MeshGeometry3D)
        {
            // When MeshGeometry3D is the same we only need to update the dirty buffers
            if (DXMesh.IsVertexBufferDirty || DXMesh.IsIndexBufferDirty)
            {
                DXMesh.Update(true);

                NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
            }

            if (Bounds == null)
                UpdateBounds(forceUpdate: true);

            return;
        }

        if (DXMesh != null)
        {
            DXMesh.Dispose();
            // Clearing the cached mesh bounds makes UpdateBounds read them from the new mesh.
            _instancedObjectBounds = null;
        }

        if (MeshGeometry3D != null)
        {
            var dxDevice = parentDXScene != null ? parentDXScene.DXDevice : null;
            DXMesh = DXMeshGeometry3D.GetUsedDXMeshGeometry3D(MeshGeometry3D, dxDevice);

            if (DXMesh == null)
            {
                string meshName = string.IsNullOrEmpty(Name) ? null : Name + "Mesh";
                DXMesh = new DXMeshGeometry3D(MeshGeometry3D, meshName, dxDevice);
            }

            if (!DXMesh.IsInitialized)
                DXMesh.InitializeResources(dxDevice);

            UpdateBounds(forceUpdate: true);
        }
        else
        {
            DXMesh = null;
            Bounds = null;
        }

        NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
    }


    /// <summary>
    /// Create or update StandardMaterial.
    /// </summary>
    public void UpdateMaterial()
    {
        if (_standardMaterial == null)
            _standardMaterial = new StandardMaterial();
        
        _standardMaterial.Effect = GetDefaultEffect();

        // Set SpecularColor and SpecularPower
        if (SpecularMaterial != null && SpecularMaterial.Brush is System.Windows.Media.SolidColorBrush)
        {
            var solidColorBrush = (System.Windows.Media.SolidColorBrush)SpecularMaterial.Brush;

            _standardMaterial.SpecularColor = solidColorBrush.Color.ToColor3();
            _standardMaterial.SpecularPower = (float)SpecularMaterial.SpecularPower;
        }
        else
        {
            _standardMaterial.SpecularColor = Color3.Black;
            _standardMaterial.SpecularPower = 0;
        }


        if (_useSingleObjectColor)
        {
            _standardMaterial.DiffuseColor = _singleObjectColor.ToColor3();

            _standardMaterial.Alpha = _singleObjectColor.Alpha;
        }
        else
        {
            _standardMaterial.DiffuseColor = Color3.Black;
        }

        _standardMaterial.HasTransparency = UseAlphaBlend;


        if (TextureShaderResourceView != null)
        {
            _standardMaterial.DiffuseTextures = new ShaderResourceView[] { TextureShaderResourceView };
        }
        else
        {
            _standardMaterial.DiffuseTextures = null;
        }

        _standardMaterial.TextureBlendState = TextureBlendState;

        _standardMaterial.AlphaClipThreshold = TextureAlphaClipThreshold;

        _standardMaterial.IsPreMultipliedAlphaColor = IsPreMultipliedAlphaColor;

        _standardMaterial.HasOnlyEmissiveColor = IsSolidColorMaterial;


        NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
    }

    /// <summary>
    /// Updates the instance buffer from _instanceData array.
    /// When a dynamic buffer with the same size already exists, its content is overwritten;
    /// otherwise the old instance buffer is disposed, a new one is created and UpdateInstanceBufferBinding is called.
    /// </summary>
    public void UpdateInstanceBuffer()
    {
        _hasToUpdateInstanceBoundingBoxes = true;

        if (_instancesData == null)
        {
            DisposeInstanceBufferIfCreated();
            return;
        }

        // Without a scene there is no device. The buffer is created later from Update,
        // OnInitializeResources or CreateRenderingObject.
        if (base.ParentDXScene == null)
            return; // instanceBuffer will be created when this mesh is added to child nodes of dxScene.RootNode

        var dxDevice = base.ParentDXScene.DXDevice;

        bool useDynamicBuffer = UseDynamicInstanceBuffer;

        // The existing dynamic buffer is overwritten only when its element count matches. Any
        // change in size, or in dynamic versus immutable usage, recreates the buffer.
        if (useDynamicBuffer && _instanceBuffer != null && _isInstanceBufferCreatedDynamic && _instancesData.Length == _instanceBufferElementsCount)
        {
            var deviceContext = dxDevice.ImmediateContext;

            DataStream dataStream;
            // WriteDiscard gives a new memory region, so the GPU can keep reading the old contents
            // while the whole buffer is rewritten. All _instancesData must be written.
            deviceContext.MapSubresource(_instanceBuffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);

            dataStream.WriteRange(_instancesData);
            dataStream.Dispose();

            deviceContext.UnmapSubresource(_instanceBuffer, 0);
        }
        else
        {
            DisposeInstanceBufferIfCreated();

            // Each element takes InstanceDataSize (80) bytes. For example, 1000 instances need an
            // 80,000 byte buffer.
            _instanceBuffer = Buffer.Create(base.ParentDXScene.Device, BindFlags.VertexBuffer, _instancesData,
                InstanceDataSize * _instancesData.Length,
                useDynamicBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                useDynamicBuffer ? SharpDX.Direct3D11.CpuAccessFlags.Write : SharpDX.Direct3D11.CpuAccessFlags.None,
                SharpDX.Direct3D11.ResourceOptionFlags.None, InstanceDataSize);

            _instanceBufferBinding = new VertexBufferBinding(_instanceBuffer, InstanceDataSize, 0);

            _instanceBufferElementsCount = _instancesData.Length;
            _isInstanceBufferCreatedDynamic = useDynamicBuffer;
            _isInstanceBufferCreated = true;


            UpdateInstanceBufferBinding();

            // The callback runs only when a new buffer object is created. An in-place dynamic
            // update keeps the same Buffer.
            if (InstanceBufferChangedCallback != null)
                InstanceBufferChangedCallback(_instanceBuffer);
        }


        // Measure upload statistics
        if (dxDevice.IsMeasuringMeshUpdateStatistics)
        {
            dxDevice.MeshUpdatesCount++;
            dxDevice.MeshBytesUploaded += InstanceDataSize * _instancesData.Length;
        }
    }

    void UpdateInstanceBufferBinding()
    {
        // When no renderable object exists yet, the binding and counts are applied later by
        // CreateRenderingObject.
        if (_renderableObject == null)
            return;

        _renderableObject.InstanceBufferBinding = _instanceBufferBinding;

        int startIndex = _startInstanceIndex;
        int instancesCount = _instancesCount;

        NormalizeInstanceIndexAndInstancesCount(ref startIndex, ref instancesCount);

        _renderableObject.StartInstanceIndex = startIndex;
        _renderableObject.InstancesCount = instancesCount;
    }

    void NormalizeInstanceIndexAndInstancesCount(ref int startIndex, ref int instancesCount)
    {
        // Normalize startInstanceIndex and instancesCount so they have reasonable values
        if (startIndex < 0)
            startIndex = 0;
        if (instancesCount < 0)
            instancesCount = 0;

        if (_instancesData == null)
            return;

        // A start beyond the array gives an empty range. A start equal to Length already gives
        // zero instances through the clamp below.
        if (startIndex > _instancesData.Length)
        {
            startIndex = 0;
            instancesCount = 0;
            return;
        }

        // Clamp the count so the last instance used is at _instancesData.Length - 1. For example,
        // Length 10, start 8 and count 5 give a count of 2.
        if (startIndex + instancesCount > _instancesData.Length)
            instancesCount = _instancesData.Length - startIndex;
    }

    protected override void OnInitializeResources(DXScene dxScene)
    {
        if (_instancedGeometryVisual3D != null)
            _instancedGeometryVisual3D.FreezeMesh();

        // Update material here because we needed DXScene
        UpdateMaterial();

        // Make sure that DXMesh is created
        InitDXMeshIfRequired();

        if (DXMesh != null && !DXMesh.IsInitialized)
            DXMesh.InitializeResources(dxScene.DXDevice);

        if (_instanceBuffer == null && _instancesData != null)
            UpdateInstanceBuffer();

        base.OnInitializeResources(dxScene);
    }


    protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
    {
        if (_renderableObject != null)
            _renderableObject.IsVisible = base.IsActuallyVisible;

        base.OnIsVisibleChanged(newIsActuallyVisible);
    }

    public override void CollectRenderableObjects()
    {
        // Without an index buffer or a material there is nothing to draw, so no queue receives the
        // object.
        if (DXMesh == null || DXMesh.IndexCount == 0 || _standardMaterial == null)
            return;
        
        if (_renderableObject == null)
            CreateRenderingObject();

        if (_renderableObject == null)
            return;

        CustomRenderingQueue = GetCustomRenderingQueue();
        RenderingQueue usedRenderingQueue;

        if (CustomRenderingQueue != null)
            usedRenderingQueue = CustomRenderingQueue;
        else if (UseAlphaBlend || (_useSingleObjectColor && _singleObjectColor.Alpha < 1))
        {
            usedRenderingQueue = parentDXScene.TransparentRenderingQueue;
        }
        else if (_standardMaterial != null)
        {
            usedRenderingQueue = parentDXScene.ComplexGeometryRenderingQueue;
        }
        else
        {
            usedRenderingQueue = null;
        }

        if (usedRenderingQueue != null)
            usedRenderingQueue.Add(_renderableObject);

        _usedRenderingQueue = usedRenderingQueue;
    }

    private void CreateRenderingObject()
    {
        // A cached mesh created on a different DXDevice cannot be bound to this scene's device, so
        // it is replaced.
        if (DXMesh.IsInitialized == false || (parentDXScene != null && !DXMesh.IsSameDXDevice(parentDXScene.DXDevice)))
        {
            if (DXMesh.IsInitialized)
            {
                // This can be for example the cause when sharing the MeshGeometry3D of SceneNode and SceneNode being in two scenes (with different DXDevice)
                Elvozo.DirectX.Logs.Log.Write(Elvozo.DirectX.Logs.LogCategory.Warning, base.Id, "Cached DXMesh was created on another device. Recreating DXMesh.");

                DXMesh.Dispose();
            }
            
            var dxDevice = parentDXScene.DXDevice;
            DXMesh = DXMeshGeometry3D.GetUsedDXMeshGeometry3D(MeshGeometry3D, dxDevice);

            if (DXMesh == null)
            {
                string meshName = string.IsNullOrEmpty(Name) ? null : Name + "Mesh";
                DXMesh = new DXMeshGeometry3D(MeshGeometry3D, meshName, dxDevice);
            }

            if (!DXMesh.IsInitialized)
                DXMesh.InitializeResources(dxDevice);
        }

        if (_instanceBuffer == null && _instancesData != null)
            UpdateInstanceBuffer();

        int startIndex = _startInstanceIndex;
        int instancesCount = _instancesCount;

        NormalizeInstanceIndexAndInstancesCount(ref startIndex, ref instancesCount);

        // The start index is passed as 0 here and set right after construction, together with the
        // flags the constructor cannot take.
        var renderableObject = new RenderableInstancedObjectsPrimitive(this, 
                                                                       DXMesh, 
                                                                       _standardMaterial, 
                                                                       _instanceBufferBinding, 
                                                                       instancesCount, 
                                                                       0);

        renderableObject.IsVisible = IsActuallyVisible;
        renderableObject.IsBackFaceMaterial = IsBackFaceMaterial;

        renderableObject.UseScreenSpaceScaling = UseScreenSpaceScaling;
        renderableObject.UseInstanceIdColor = UseInstanceIdColor;

        renderableObject.IsCastingShadow = _isCastingShadow;

        renderableObject.UseInstanceObjectColor = !_useSingleObjectColor; // do this only here because it cannot be set to RenderableInstancedObjectsPrimitive ctor
                
        renderableObject.StartInstanceIndex = startIndex;
                
        // Set world matrix only if it is not identity
        if (IsWorldMatrixIdentity == false)
        {
            renderableObject.IsWorldMatrixIdentity = false;  // set IsWorldMatrixIdentity first to false so that WorldMatrix is not ignored
            renderableObject.WorldMatrix = WorldMatrix;
        }

        // Storing the mesh version lets Update notice later mesh changes and rebuild this object.
        _dxMeshVersion = DXMesh.Version;
        _renderableObject = renderableObject;
    }

    private Effect GetDefaultEffect()
    {
        if (_overrideEffect != null)
            return _overrideEffect;

        // The effect is looked up by name, so all nodes on one device share the registered
        // InstancedObjectsEffect. It is created and registered only when missing.
        if (_instancedObjectsEffect == null && base.ParentDXScene != null)
        {
            _instancedObjectsEffect = base.ParentDXScene.DXDevice.EffectsManager.GetEffect("InstancedObjectsEffect");

            if (_instancedObjectsEffect == null)
            {
                _instancedObjectsEffect = new InstancedObjectsEffect();
                base.ParentDXScene.DXDevice.EffectsManager.RegisterEffect(_instancedObjectsEffect);
            }
        }

        return _instancedObjectsEffect;
    }

    public MeshBase GetMesh()
    {
        return DXMesh;
    }

    public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
    {
        return GetHit(ref localRay, hitTestContext, null, false);
    }

    public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
    {
        return GetHit(ref localRay, hitTestContext, previousHitResult, true);
    }

    private DXRayHitTestResult GetHit(ref Ray ray, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult, bool searchNextHit)
    {
        if (!IsActuallyVisible || !IsHitTestVisible)
            return null;

        // Back-face material meshes are also drawn with front culling, so they are excluded when
        // only front-facing triangles are wanted.
        if (IsBackFaceMaterial && hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles)
            return null;


        if (_instancedObjectBounds == null)
        {
            if (IsUpdatingBounds)
                UpdateBounds(true);
            else
                _instancedObjectBounds = DXMesh.Bounds;
        }

        if (_instancedObjectBounds == null || _instancesData == null)
            return null;


        if (UseScreenSpaceScaling && hitTestContext.DXScene != null)
        {
            var dxCamera = hitTestContext.DXScene.Camera;

            var projection = dxCamera.Projection;
            _screenSpaceScale = projection.M11;

            // This is the same pixel-to-unit factor as in UpdateBounds. It is stored in fields
            // that FillBoundingBoxHitList and the loop below read.
            _screenSpaceScale = (2 * hitTestContext.DXScene.DpiScaleX) / (_screenSpaceScale * hitTestContext.DXScene.Width); // parentDXScene.Width = swapChain.RenderSize.Width

            _isPerspectiveCamera = dxCamera.ProjectionType == ProjectionType.Perspective;

            _cameraPosition = dxCamera.GetCameraPosition();
        }
        else
        {
            // A scale of 1 leaves the cached per-instance boxes unscaled when screen-space scaling
            // is off.
            _screenSpaceScale = 1;
            _isPerspectiveCamera = false;
        }


        var instanceWithHitResults = previousHitResult as DXRayInstancedHitTestResult;
        

        // Call fill list only on the first call to GetHit method because the list is already filled if we search for next hit
        if (instanceWithHitResults == null)
            FillBoundingBoxHitList(ref ray);
        

        if (_boundingBoxHitList == null)
            return null;

        int boundingBoxHitCount = _boundingBoxHitList.Count;
        if (boundingBoxHitCount == 0)
            return null;


        int firstInstanceHitIndex;
        int startTriangleIndex;

        if (instanceWithHitResults == null)
        {
            firstInstanceHitIndex = 0;
            startTriangleIndex = 0;
        }
        else
        {
            // Search for the hitInstanceIndex
            firstInstanceHitIndex = -1;
            // The hit list is not refilled when searching for the next hit. The previous instance
            // is located by its instance index, not by its position in the list, because the list
            // is sorted by distance.
            for (int i = 0; i < boundingBoxHitCount; i++)
            {
                if (_boundingBoxHitList[i].Index == instanceWithHitResults.HitInstanceIndex)
                {
                    firstInstanceHitIndex = i;
                    break;
                }
            }

            // firstInstanceHitIndex stays -1 when the previous hit's instance is no longer in the
            // list.
            if (firstInstanceHitIndex == -1) // probably should never happen
                return null;

            // To find the next hit, start one triangle after the previous hit inside the same
            // instance. Later instances in the list reset to triangle 0 at the end of the loop.
            startTriangleIndex = instanceWithHitResults.TriangleIndex + 1;
        }


            
        DXRayHitTestResult result;

        for (int i = firstInstanceHitIndex; i < boundingBoxHitCount; i++)
        {
            int instanceDataIndex = _boundingBoxHitList[i].Index;
            // Invert the instance world matrix so the world-space ray is brought into the mesh's
            // own space and DXMesh.HitTest can test it against the untransformed triangles. Invert
            // works on a copy of the struct, so the stored instance data is not changed.
            var inversedWorldMatrix = _instancesData[instanceDataIndex].World;

            inversedWorldMatrix.Invert();

            if (UseScreenSpaceScaling)
            {
                float scaleX = _screenSpaceScale;

                if (_isPerspectiveCamera)
                {
                    var instanceDataWorld = _instancesData[instanceDataIndex].World;
                    var objectPosition = new Vector3(instanceDataWorld.M41, instanceDataWorld.M42, instanceDataWorld.M43);

                    float maxDistance = (_cameraPosition - objectPosition).Length();

                    scaleX *= maxDistance;
                }

                // With screen-space scaling the rendered instance is also scaled by scaleX, so the
                // inverse adds a 1/scaleX scale. For example, scaleX = 0.002 gives a factor of 500
                // after the inverse world matrix.
                var instanceDataScaleMatrix = Matrix.Scaling(1 / scaleX);
                inversedWorldMatrix = inversedWorldMatrix * instanceDataScaleMatrix;
            }

            var transformedRay = DXScene.TransformRay(ref ray, ref inversedWorldMatrix); // mesh.HitTest will check for its own localToWorldMatrix

            // Only the InstancedModel3DGroupNode parent gets the orientation filtering. Other
            // parents use a plain hit test.
            if (ParentNode is InstancedModel3DGroupNode && !hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles)
            {
                // We do special handling here just for InstancedModel3DGroupNode to remove "ghost" hit point from hit back facing triangles.
                // To prevent this we first check for hit on the front facing triangles only (this is done much faster).
                // When using back face material, we check the orientation of each hit triangle instead.

                if (!IsBackFaceMaterial)
                {
                    // Front-facing-only testing is switched on just for this call and then
                    // switched off again. The shared HitTestParameters are seen by later nodes, so
                    // both lines must stay together.
                    hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles = true;
                    result = DXMesh.HitTest(ref transformedRay, hitTestContext, startTriangleIndex, searchNextHit);
                    hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles = false;
                }
                else
                {
                    // When using IsBackFace then we still need to remove "ghost" hit point because the same shape is rendered twice -
                    // once with CullingMode.Back and in a second pass with CullingMode.Front.

                    while (true)
                    {
                        result = DXMesh.HitTest(ref transformedRay, hitTestContext, startTriangleIndex, searchNextHit);

                        if (result == null)
                            break;

                        // TriangleIndex counts triangles, so the first of its three indices is at
                        // TriangleIndex * 3. For example, triangle 4 reads TriangleIndices[12],
                        // [13] and [14].
                        int index = result.TriangleIndex*3;

                        // Positions are read from the WPF MeshGeometry3D, so they are in the same
                        // mesh space as transformedRay and can be compared with its direction.
                        var indicesMC = MeshGeometry3D.TriangleIndices;
                        int point1Index = indicesMC[index];
                        int point2Index = indicesMC[index + 1];
                        int point3Index = indicesMC[index + 2];

                        var posMC = MeshGeometry3D.Positions;

                        var position1 = posMC[point1Index].ToVector3();
                        var position2 = posMC[point2Index].ToVector3();
                        var position3 = posMC[point3Index].ToVector3();


                        // Loop until a hit triangle has the accepted orientation or no hit is
                        // left. Each pass moves startTriangleIndex past the rejected triangle, so
                        // the loop always ends.
                        if (HitTester.HasTriangleSameOrientation(position1, position2, position3, transformedRay.Direction))
                            break; // We do not need to check for ghost hit point

                        // Repeat search and start from next triangleIndex
                        startTriangleIndex = result.TriangleIndex + 1;
                    }
                }
            }
            else
            {
                result = DXMesh.HitTest(ref transformedRay, hitTestContext, startTriangleIndex, searchNextHit);
            }
            


            if (result != null)
            {
                result.HitSceneNode = this;

                // Transform hit result back to world space (from "normal" world space - without instancing applied)
                var localToWorldTransformation = new Transformation(ref _instancesData[instanceDataIndex].World);
                localToWorldTransformation.Transform(ref result.HitPosition, out result.HitPosition);


                // The distance is recomputed in the space of the incoming ray. The distance from
                // HitTest is measured along the transformed ray, whose length unit can differ when
                // the instance matrix scales.
                result.DistanceToRayOrigin = (ray.Position - result.HitPosition).Length();

                return new DXRayInstancedHitTestResult(result, instanceDataIndex);
            }


            startTriangleIndex = 0; // for the next loop we will start from the first triangle so set the startTriangleIndex to 0
        }

        return null;
    }

    private void FillBoundingBoxHitList(ref Ray ray)
    {
        if (_boundingBoxHitList == null)
            _boundingBoxHitList = new List<BoundingBoxHitInfo>();
        else
            _boundingBoxHitList.Clear();

        if (_instancesData == null || _instancedObjectBounds == null)
            return;

        Vector3 bbMin, bbMax;

        bool useScreenSpaceScaling = UseScreenSpaceScaling;

        // Cached per-instance boxes are rebuilt when the instance data changed, when the count
        // changed, or always when screen-space scaling is used, because those boxes depend on the
        // camera.
        if ((_hasToUpdateInstanceBoundingBoxes || _instanceBoundingBoxes == null || _instanceBoundingBoxes.Length != _instancesCount) ||
            useScreenSpaceScaling // cannot use stored bounding boxes if we use useScreenSpaceScaling
           )
        {
            // we need to recreate the _instanceBoundingBoxes
            if (_instanceBoundingBoxes == null || _instanceBoundingBoxes.Length < _instancesCount)
                _instanceBoundingBoxes = new BoundingBox[_instancesCount];


            // Prepare values for screenSpaceScaling
            if (useScreenSpaceScaling && _isPerspectiveCamera)
            {
                if (_instanceBoundsCorners == null)
                    _instanceBoundsCorners = new Vector3[8];

                _instancedObjectBounds.BoundingBox.GetCorners(_instanceBoundsCorners);
            }

            // Calculate bounds for all instance data even when only a few instances are rendered.
            // This is done to prevent the situation that we need to recalculate all the bounding boxes when we use shared mesh that can be rendered with some other startInstanceIndex and instancesCount.
            for (int i = 0; i < _instancesCount; i++)
            {
                // Cached boxes are indexed from 0, while hit info stores the absolute instance
                // index (i + _startInstanceIndex), which GetHit uses to read _instancesData.
                int currentInstanceIndex = i + _startInstanceIndex;

                float scaleX = _screenSpaceScale;

                if (useScreenSpaceScaling)
                {
                    if (_isPerspectiveCamera)
                    {
                        // The distance is measured to the farthest corner of the bounding box and not to its center.
                        // When rendering a view where many instances are all around the camera with only a small angle distance between the two outer instances
                        // and all the instances are of same size then measuring from the center distance would result in that the outer instances would stick out a little bit.
                        float maxDistance = float.MinValue;

                        for (int j = 0; j < 8; j++)
                        {
                            var corner = _instanceBoundsCorners[j];
                            Vector3.Transform(ref corner, ref _instancesData[currentInstanceIndex].World, out corner);

                            float distanceSquare = (_cameraPosition - corner).LengthSquared();

                            // maxDistance holds a squared distance until the Sqrt below. Comparing
                            // squares avoids a square root for each of the 8 corners.
                            if (distanceSquare > maxDistance)
                                maxDistance = distanceSquare;
                        }

                        maxDistance = (float)Math.Sqrt(maxDistance);

                        scaleX *= maxDistance;
                    }
                }

                if (useScreenSpaceScaling)
                {
                    var scaleBounds = new Bounds(_instancedObjectBounds.BoundingBox.Minimum * scaleX, _instancedObjectBounds.BoundingBox.Maximum * scaleX);
                    scaleBounds.Transform(ref _instancesData[currentInstanceIndex].World, out bbMin, out bbMax);
                }
                else
                {
                    _instancedObjectBounds.Transform(ref _instancesData[currentInstanceIndex].World, out bbMin, out bbMax);
                }

                var boundingBox = new BoundingBox(bbMin, bbMax);

                _instanceBoundingBoxes[i] = boundingBox;

                var rayIntersectsBox = SharpDX.Collision.RayIntersectsBox(ref ray, ref boundingBox, out float distance);

                if (rayIntersectsBox)
                    _boundingBoxHitList.Add(new BoundingBoxHitInfo(currentInstanceIndex, distance));
            }

            _hasToUpdateInstanceBoundingBoxes = false;
        }
        else
        {
            int instancesCount = _instancesCount;

            for (int i = 0; i < instancesCount; i++)
            {
                float distance;
                var rayIntersectsBox = SharpDX.Collision.RayIntersectsBox(ref ray, ref _instanceBoundingBoxes[i], out distance);

				if (rayIntersectsBox)
                    _boundingBoxHitList.Add(new BoundingBoxHitInfo(i + _startInstanceIndex, distance));
            }
        }

        if (_boundingBoxHitList.Count > 1)
        {
			// Sort hit to list so that closer hits are first.
			_boundingBoxHitList.Sort(delegate(BoundingBoxHitInfo x, BoundingBoxHitInfo y) { return x.Distance.CompareTo(y.Distance); });
        }
    }

    /// <summary>
    /// GetDetailsText method returns all available information about this instance.
    /// </summary>
    /// <param name="showBounds">Boolean that indicates whether to add info about Bounds</param>
    /// <param name="showTransform">Boolean that indicates whether to add info about Transform</param>
    /// <param name="showDirtyFlags">Boolean that indicates whether to add info about DirtyFlags</param>
    /// <param name="showMaterialInfo">Boolean that indicates whether to add info about Material</param>
    /// <param name="showMeshInfo">Boolean that indicates whether to add info about Mesh (vertices and indices count)</param>
    public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
    {
        string baseInfoString = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

        string additionalInformation = "";

        if (showMeshInfo)
        {
            if (_startInstanceIndex > 0)
                additionalInformation += string.Format("; StartInstanceIndex: {0}; InstancesCount: {1}", _startInstanceIndex, _instancesCount);
            else
                additionalInformation += string.Format("; InstancesCount: {0}", _instancesCount);

            if (DXMesh != null)
                additionalInformation += string.Format("; DXMesh.Id: {0} (PositionsCount: {1:#,##0}; TriangleIndicesCount: {2:#,##0})", DXMesh.Id, DXMesh.PositionsCount, DXMesh.TriangleIndicesCount);

            if (UseScreenSpaceScaling)
                additionalInformation += "; UseScreenSpaceScaling: true";
        }

        if (showMaterialInfo)
        {
            additionalInformation += "; UseAlphaBlend: " + UseAlphaBlend;

            if (_isSolidColorMaterial)
                additionalInformation += "; IsSolidColorMaterial: true";

            if (_isBackFaceMaterial)
                additionalInformation += "; IsBackFaceMaterial: true";

            if (_overrideEffect != null)
                additionalInformation += "; OverrideEffect: " + _overrideEffect.Name;
        }

        if (additionalInformation.Length > 0)
        {
            // Also show this info with the DirtyFlags
            int position = baseInfoString.IndexOf("Flags:");
            // The extra info is inserted before the flags part when it exists, otherwise it is
            // appended.
            if (position != -1)
            {
                baseInfoString = baseInfoString.Insert(position, additionalInformation + "; ");
            }
            else
            {
                baseInfoString += additionalInformation;
            }
        }

        return baseInfoString;
    }

    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing)
            {
                // The instance buffer is released before the mesh and material. The finally block
                // makes sure the base class is always disposed, even if one of these throws.
                DisposeInstanceBufferIfCreated();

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

                if (_instancedObjectsEffect != null)
                {
                    _instancedObjectsEffect.Dispose();
                    _instancedObjectsEffect = null;
                }


                _instanceBoundingBoxes = null;
                // Resetting the flag makes the next hit test rebuild the per-instance boxes if the
                // node is reused.
                _hasToUpdateInstanceBoundingBoxes = true;
            }
        }
        finally
        {
            base.Dispose(disposing);
        }
    }

    private void DisposeInstanceBufferIfCreated()
    {
        // Only buffers created by this node are disposed. A buffer passed to SetInstanceBuffer is
        // not owned here, because _isInstanceBufferCreated stays false for it.
        if (_isInstanceBufferCreated && _instanceBuffer != null)
        {
            _instanceBuffer.Dispose();
            _instanceBuffer = null;

            _instanceBufferBinding.Buffer = null;
            _instanceBufferBinding.Offset = 0;
            _instanceBufferBinding.Stride = 0;

            _isInstanceBufferCreatedDynamic = false;
            _instanceBufferElementsCount = 0;

            _isInstanceBufferCreated = false;
        }
    }

    private class BoundingBoxHitInfo
    {
        public int Index;
        public float Distance;

        public BoundingBoxHitInfo(int index, float distance)
        {
            Index = index;
            Distance = distance;
        }
    }
}
