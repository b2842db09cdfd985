/*
 * Turns the mesh models of a WPF Model3DGroup into instanced DirectX child nodes that all draw the
 * same set of instances. Initialize walks the group recursively and creates one
 * InstancedMeshGeometry3DNode for each front material and one for each back material of every
 * MeshGeometry3D. Only the first child created receives the instance data. Its buffer-changed
 * callback passes the new GPU buffer to the other children, so all of them share one buffer.
 * Bitmaps found before a DXScene exists are queued and turned into textures in
 * OnInitializeResources. Bounds are computed on this node from the model bounds and the instances,
 * then copied to each child, whose own bounds updates are switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Elvozo.Visuals;

namespace Elvozo.DirectX.Models;

using Material = System.Windows.Media.Media3D.Material;

/// <summary>
/// InstancedModel3DGroupNode derives from BaseWpfObjectNode and renders instances of all models from the Model3DGroup of an InstancedModelGroupVisual3D.
/// </summary>
public class InstancedModel3DGroupNode : BaseWpfObjectNode, IShadowCastingNode
{
    /// <summary>
    /// New children copy this flag when they are created. A later change reaches only the first
    /// child, because the other children use that child's buffer.
    /// </summary>
    private bool _useDynamicInstanceBuffer;
    private Model3DGroup _model3DGroup;
    private SpecularMaterial _specularMaterial;
    /// <summary>
    /// The one child that owns the instance data and the instance buffer. It is null until the
    /// first mesh with a material is loaded, and Initialize resets it before rebuilding.
    /// </summary>
    private InstancedMeshGeometry3DNode _firstInstancedMeshGeometry3DNode;
    private InstancedModelGroupVisual3D _instancedModelGroupVisual3D;
    private InstanceData[] _instancesData;
    /// <summary>
    /// Children whose texture bitmap was found while ParentDXScene was still null.
    /// OnInitializeResources drains this list and sets it to null, so the WPF bitmaps are not kept
    /// alive.
    /// </summary>
    private List<Tuple<InstancedMeshGeometry3DNode, BitmapSource>> _instancedMeshGeometry3DNodesWithWpfProperties;
    private bool _isCastingShadow;
    /// <summary>
    /// Engine form of the Model3DGroup's local bounds. It is created on the first UpdateBounds call
    /// and updated in place afterwards, and the instance bounding box is derived from it.
    /// </summary>
    private Bounds _dxEngineModelBounds;

    public Model3DGroup Model3DGroup
    {
        get { return _model3DGroup; }
        private set { _model3DGroup = value; }
    }
    
    public SpecularMaterial SpecularMaterial
    {
        get { return _specularMaterial; }
        set { _specularMaterial = value; }
    }


    /// <summary>
    /// When false, UpdateBounds returns false at once without recalculating. The constructor sets
    /// it to true only as its last step.
    /// </summary>
    public bool IsUpdatingBounds { get; set; }


    public bool UseDynamicInstanceBuffer
    {
        get { return _useDynamicInstanceBuffer; }
        set
        {
            if (_useDynamicInstanceBuffer == value)
                return;

            _useDynamicInstanceBuffer = value;

            if (_firstInstancedMeshGeometry3DNode != null)
                _firstInstancedMeshGeometry3DNode.UseDynamicInstanceBuffer = value;
        }
    }

    public bool IsCastingShadow
    {
        get { return _isCastingShadow; }
        set
        {
            if (_isCastingShadow == value)
                return;

            _isCastingShadow = value;

            // Pushes the flag to every existing child that implements IShadowCastingNode. Children
            // created later read _isCastingShadow in CreateInstancedMeshGeometry.
            for (int i = 0; i < ChildNodes.Count; i++)
            {
                var shadowCastingNode = ChildNodes[i] as IShadowCastingNode;
                if (shadowCastingNode != null)
                    shadowCastingNode.IsCastingShadow = value;
            }
        }
    }

    public InstancedModel3DGroupNode(InstancedModelGroupVisual3D instancedModelGroupVisual3D, string name = null)
        : base(instancedModelGroupVisual3D, name)
    {
        if (instancedModelGroupVisual3D == null)
            throw new ArgumentNullException("instancedModelGroupVisual3D");

        if (instancedModelGroupVisual3D.Model3DGroup == null)
            throw new ArgumentNullException("Model3DGroup", "Model3DGroup not set in instancedModelGroupVisual3D");

        Model3DGroup = instancedModelGroupVisual3D.Model3DGroup;

        _instancedModelGroupVisual3D = instancedModelGroupVisual3D;
        // Registers this node back on the visual, so the visual holds a reference to the node that
        // renders it.
        instancedModelGroupVisual3D.InstancedModel3DGroupNode = this;

        IsVisible = instancedModelGroupVisual3D.IsVisible;

        if (instancedModelGroupVisual3D.Transform != null)
            Transform = instancedModelGroupVisual3D.Transform.ToDXTransform();

        // This runs before Initialize, so no child exists yet and only _instancesData is stored.
        // The first child created later receives the array.
        if (instancedModelGroupVisual3D.InstancesData != null)
            SetInstanceData(instancedModelGroupVisual3D.InstancesData);

        // The handler is intentionally empty. The registration only marks TransformChanged, and
        // Update then reads the new transform from the visual.
        InitializeDependencyPropertyChangedManager(new WpfDependencyPropertyWithSceneNodeChange[] { new WpfDependencyPropertyWithSceneNodeChange(Visual3D.TransformProperty, typeof(Visual3D), SceneNodeDirtyFlags.TransformChanged, delegate(DependencyProperty property) { 
            // Transform will be updated in Update method
        } ) });


        // Must be set before Initialize so that every child created there casts shadows by
        // default.
        _isCastingShadow = true;

        Initialize();

        IsUpdatingBounds = true;
    }

    /// <summary>
    /// Sets the instance data that is used to render the instances of the models.
    /// </summary>
    /// <param name="instancesData">array of InstanceData</param>
    /// <param name="updateBounds">if true the bounds are updated</param>
    public void SetInstanceData(InstanceData[] instancesData, bool updateBounds = true)
    {
        // Order matters here. The first child gets the array before the buffer refresh, and it may
        // raise OnInstanceBufferChanged so the other children switch to its new buffer.
        _instancesData = instancesData;

        if (_firstInstancedMeshGeometry3DNode != null)
        {
            _firstInstancedMeshGeometry3DNode.SetInstanceData(instancesData, updateBounds);
        }

        UpdateTransformForInstanceData();

        NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty | SceneNodeDirtyFlags.MeshVertexBufferDataChanged);

        if (updateBounds)
        {
            // Only the dirty flags are raised here. The actual recalculation happens in
            // UpdateBounds, which does nothing while IsUpdatingBounds is false.
            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged); // make sure the bounds will be updated
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
        }
    }


    /// <summary>
    /// Creates child nodes for all 3D Models in the Model3DGroup
    /// </summary>
    private void Initialize()
    {
        // Rebuilds the children from scratch. The existing children are removed and the
        // first-child reference is cleared, so the first mesh loaded becomes the new owner of the
        // instance data.
        ClearChildNodes();

        _firstInstancedMeshGeometry3DNode = null;

        LoadModel3DGroup(Model3DGroup.Children);

        UpdateTransformForInstanceData();
    }
    private void UpdateTransformForInstanceData()
    {
        // Does nothing when there is no child yet, no instance data, or the node is not yet
        // initialized.
        if (_firstInstancedMeshGeometry3DNode != null && _instancesData != null && IsInitialized)
            _firstInstancedMeshGeometry3DNode.UpdateInstanceBuffer();
    }

    /// <summary>
    /// Analyze 3D Model
    /// </summary>
    /// <param name="modelCollection">model</param>
    private void LoadModel3DGroup(Model3DCollection modelCollection)
    {
        CheckIsChildNodeChangeAllowed();

        // Nested Model3DGroups are flattened by recursion. Model3D types other than
        // GeometryModel3D and Model3DGroup are ignored.
        foreach (Model3D model3D in modelCollection)
        {
            var geometryModel = model3D as GeometryModel3D;
            if (geometryModel != null)
            {
                var meshGeometry3D = geometryModel.Geometry as MeshGeometry3D;

                // We do not support GeometryModel3D with Points or Lines
                if (meshGeometry3D != null)
                {
                    Material material = geometryModel.Material;
                    if (material != null)
                    {
                        CreateInstancedMeshGeometry(material, meshGeometry3D);
                    }

                    // A mesh with both Material and BackMaterial produces two children that share
                    // the same MeshGeometry3D. The second child is flagged to render back faces.
                    material = geometryModel.BackMaterial;
                    if (material != null)
                    {
                        var backInstancedMeshGeometry3DNode = CreateInstancedMeshGeometry(material, meshGeometry3D);
                        backInstancedMeshGeometry3DNode.IsBackFaceMaterial = true;
                    }
                }


            }
            else
            {
                var model3DGroup = model3D as Model3DGroup;
                if (model3DGroup != null)
                    LoadModel3DGroup(model3DGroup.Children);
            }
        }
    }


    private InstancedMeshGeometry3DNode CreateInstancedMeshGeometry(Material material, MeshGeometry3D meshGeometry3D)
    {
        // The group's SpecularMaterial is passed here, but further down it is replaced by the
        // specular value read from this WPF material.
        var instancedMeshGeometry3DNode = new InstancedMeshGeometry3DNode(meshGeometry3D, SpecularMaterial, null);
        instancedMeshGeometry3DNode.UseDynamicInstanceBuffer = this.UseDynamicInstanceBuffer;

        var imageBrush = WpfUtils.TryGetImageBrushFromMaterial(material);

        if (imageBrush != null)
        {
            var bitmapSource = imageBrush.ImageSource as BitmapSource;
            if (bitmapSource != null)
            {
                // With a scene available, the texture is created immediately. Without one, the
                // node and bitmap are queued for OnInitializeResources.
                if (ParentDXScene != null)
                {
                    TextureInfo bitmapTextureInfo;
                    var shaderResourceView = Elvozo.DirectX.Materials.WpfMaterial.CreateTexture2D(ParentDXScene.DXDevice, bitmapSource, out bitmapTextureInfo);
                    instancedMeshGeometry3DNode.TextureShaderResourceView = shaderResourceView;

                    // Blending is enabled when the bitmap has transparency or the brush opacity is
                    // below 1.
                    instancedMeshGeometry3DNode.UseAlphaBlend = bitmapTextureInfo.HasTransparency || imageBrush.Opacity < 1;
                    instancedMeshGeometry3DNode.IsPreMultipliedAlphaColor = bitmapTextureInfo.HasPremultipliedAlpha;
                }
                else
                {
                    if (_instancedMeshGeometry3DNodesWithWpfProperties == null)
                        _instancedMeshGeometry3DNodesWithWpfProperties = new List<Tuple<InstancedMeshGeometry3DNode, BitmapSource>>();

                    _instancedMeshGeometry3DNodesWithWpfProperties.Add(new Tuple<InstancedMeshGeometry3DNode, BitmapSource>(instancedMeshGeometry3DNode, bitmapSource));
                }

                // For example, Opacity 0.5 gives the object color (1, 1, 1, 0.5) with alpha
                // blending. Opacity 1 or more gives plain white.
                if (imageBrush.Opacity < 1)
                {
                    instancedMeshGeometry3DNode.UseAlphaBlend = true;
                    instancedMeshGeometry3DNode.UseSingleObjectColor(new SharpDX.Color4(1, 1, 1, (float)imageBrush.Opacity));
                }
                else
                {
                    instancedMeshGeometry3DNode.UseSingleObjectColor(SharpDX.Color4.White);
                }
            }
            else
            {
                // An image brush whose source is not a BitmapSource produces a black, untextured
                // object.
                instancedMeshGeometry3DNode.UseSingleObjectColor(SharpDX.Color4.Black);
            }
        }
        else
        {
            var diffuseColor = GetDiffuseColor(material);
            instancedMeshGeometry3DNode.UseSingleObjectColor(diffuseColor);
        }

        var specularMaterial = material.GetSpecularMaterial();
        
        instancedMeshGeometry3DNode.SpecularMaterial = specularMaterial;
        instancedMeshGeometry3DNode.IsCastingShadow = _isCastingShadow;

        // Children share this node's Bounds instance and never update it themselves. UpdateBounds
        // reassigns it to every child when it changes.
        instancedMeshGeometry3DNode.Bounds = Bounds;
        instancedMeshGeometry3DNode.IsUpdatingBounds = false;
                    
        // Only the first child created gets the instance data and the buffer-changed callback.
        if (_firstInstancedMeshGeometry3DNode == null)
        {
            if (_instancesData != null)
                instancedMeshGeometry3DNode.SetInstanceData(_instancesData); // set instance data on first instanced node
            
            instancedMeshGeometry3DNode.InstanceBufferChangedCallback = OnInstanceBufferChanged;

            _firstInstancedMeshGeometry3DNode = instancedMeshGeometry3DNode;
        }

        AddChild(instancedMeshGeometry3DNode);

        return instancedMeshGeometry3DNode;
    }

    /// <summary>
    /// Called on the first InstancedGeometryNode when the InstanceBuffer changes (when SetInstanceData is called with new instancesData array).
    /// This method then changes the InstanceBuffer for remaining InstancedGeometryNode. This way all InstancedGeometryNode use the same InstanceBuffer.
    /// </summary>
    /// <param name="newInstanceBuffer">New InstanceBuffer</param>
    private void OnInstanceBufferChanged(SharpDX.Direct3D11.Buffer newInstanceBuffer)
    {
        // Each non-first child receives the same buffer with a stride of sizeof(float) * 20, which
        // is 80 bytes per instance. The count comes from _instancesData. For example, 1000
        // instances means an 80000-byte span.
        var instancesLength = _instancesData.Length;

        foreach (var instancedMeshGeometry3DNode in ChildNodes.OfType<InstancedMeshGeometry3DNode>())
        {
            if (instancedMeshGeometry3DNode != _firstInstancedMeshGeometry3DNode)
                instancedMeshGeometry3DNode.SetInstanceBuffer(newInstanceBuffer, sizeof(float) * 20, instancesLength, _instancesData);
        }
    }

    /// <summary>
    /// Update material in each InstancedMeshGeometry3DNode (this will mark material dirty and it will be updated in Update method).
    /// </summary>
    public void UpdateMaterial()
    {
        // Overwrites each child's per-material specular value, set at creation, with this group's
        // SpecularMaterial before marking the material dirty.
        foreach (var instancedMeshGeometry3DNode in ChildNodes.OfType<InstancedMeshGeometry3DNode>())
        {
            instancedMeshGeometry3DNode.SpecularMaterial = SpecularMaterial;
            instancedMeshGeometry3DNode.UpdateMaterial();
        }
    }

    /// <summary>
    /// Get diffuse color.
    /// </summary>
    /// <param name="material">Material</param>
    /// <returns>Diffuse color</returns>
    private SharpDX.Color4 GetDiffuseColor(Material material)
    {
        // A null material gives black. Otherwise the material's diffuse color is used, with black
        // as the fallback.
        if (material == null)
            return SharpDX.Color4.Black;

        return material.GetDiffuseColor(Colors.Black).ToColor4();
    }



    /// <summary>
    /// Update before rendering
    /// </summary>
    public override void Update()
    {
        // Re-reads the transform from the visual, where null clears it. Parents are then told to
        // recompute their child bounds, and children learn that their parent transform changed,
        // all before base.Update processes the flags.
        if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
        {
            if (_instancedModelGroupVisual3D != null)
            {
                if (_instancedModelGroupVisual3D.Transform != null)
                    Transform = _instancedModelGroupVisual3D.Transform.ToDXTransform();
                else
                    Transform = null; // no transformation
            }

            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
            NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.ParentTransformChanged); // notify all SceneNodes with SharedResource
        }

        base.Update();
    }

    protected override void OnInitializeResources(DXScene dxScene)
    {
        // Handles textures deferred by CreateInstancedMeshGeometry now that a DXDevice exists.
        if (_instancedMeshGeometry3DNodesWithWpfProperties != null)
        {
            for (var i = 0; i < _instancedMeshGeometry3DNodesWithWpfProperties.Count; i++)
            {
                var instancedMeshGeometry3DNode = _instancedMeshGeometry3DNodesWithWpfProperties[i].Item1;
                var bitmapSource = _instancedMeshGeometry3DNodesWithWpfProperties[i].Item2;

                TextureInfo bitmapTextureInfo;
                var shaderResourceView = Elvozo.DirectX.Materials.WpfMaterial.CreateTexture2D(dxScene.DXDevice, bitmapSource, out bitmapTextureInfo);
                instancedMeshGeometry3DNode.TextureShaderResourceView = shaderResourceView;

                // Uses |= because UseAlphaBlend may already be true from a brush opacity below 1.
                // That setting must not be cleared here.
                instancedMeshGeometry3DNode.UseAlphaBlend |= bitmapTextureInfo.HasTransparency;
                instancedMeshGeometry3DNode.IsPreMultipliedAlphaColor = bitmapTextureInfo.HasPremultipliedAlpha;

                if (instancedMeshGeometry3DNode.IsInitialized) // if already initialized then we have to update material to set Texture2D
                    instancedMeshGeometry3DNode.UpdateMaterial();
            }

            _instancedMeshGeometry3DNodesWithWpfProperties = null; // do not save WPF objects
        }

        // base.OnInitializeResources is called only after the queued textures have been assigned
        // to their children.
        base.OnInitializeResources(dxScene);
    }


    public override bool UpdateBounds(bool forceUpdate = false)
    {
        if (!IsUpdatingBounds)
            return false;

        // The model's local bounds come first, because every instance box is computed from them.
        if (Model3DGroup != null)
        {
            // Firs calculate the bounds of the model
            if (_dxEngineModelBounds == null)
                _dxEngineModelBounds = Model3DGroup.Bounds.ToDXEngineBounds();
            else
                _dxEngineModelBounds.UpdateDXBounds(Model3DGroup.Bounds);
        }

        
        // Set to true when the bounds differ from the previous call, or when a transform change
        // must be propagated.
        bool boundsChanged = false;

        // Then calculate bounds for all instance (instances can be stretched in several ways)
        if (_instancesData == null)
        {
            // No instance data
            if (Bounds != null && !Bounds.IsEmpty)
            {
                Bounds.Clone();
                boundsChanged = true;
            }
        }
        else
        {
            // Combines the model bounds with every instance, from index 0 to Length, into one box
            // in this node's local space.
            var newBoundingBox = InstancedMeshGeometry3DNode.GetBoundingBox(_instancesData, _dxEngineModelBounds, 0, _instancesData.Length);

            // The first call creates the Bounds object. Later calls update it in place only when
            // the box differs, so children keep holding the same instance.
            if (Bounds == null)
            {
                Bounds = new Bounds(newBoundingBox);
                boundsChanged = true;
            }
            else if (!Bounds.IsSame(ref newBoundingBox))
            {
                Bounds.SetBoundingBox(ref newBoundingBox, false);
                boundsChanged = true;
            }

            // The transform is applied after the instance box is built. A pending TransformChanged
            // counts as a change even when the untransformed box is the same.
            if (Transform != null)
            {
                Bounds.Transform(Transform);

                if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
                    boundsChanged = true;
            }
        }

        if (boundsChanged)
        {
            // Gives every instanced child the new bounds, because the children do not compute
            // their own.
            for (int i = 0, childNodesCount = ChildNodes.Count; i < childNodesCount; i++)
            {
                var instancedMeshNode = ChildNodes[i] as InstancedMeshGeometry3DNode;
                if (instancedMeshNode != null)
                    instancedMeshNode.Bounds = Bounds;
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged); // make sure the bounds will be updated
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
        }

        return boundsChanged;
    }

    protected override void OnWorldMatrixChanged()
    {
        // The only reaction to a world matrix change is to mark this node dirty.
        NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged);
    }


    public override void CollectRenderableObjects()
    {
        // Assigns the queue returned by GetCustomRenderingQueue. No per-child renderable objects
        // are collected here.
        _customRenderingQueue = GetCustomRenderingQueue();
    }
}
