using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Materials;
using Elvozo.Logger;
using SharpDX;
using Media3D = System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// WpfGeometryModel3DNode is used to store information about a related GeometryModel3D WPF object.
    /// </summary>
    public sealed class WpfGeometryModel3DNode : BaseWpfObjectNode, IRayHitTestedObject, IShadowCastingNode, IShadowReceivingNode, IMeshNode
    {
        #region Fields

        private static readonly Log Log = LogManager.GetLogger("Elvozo.DXEngine.Wpf.WpfGeometryModel3DNode");

        /// <summary>
        /// Material used to render the front faces of the object.
        /// </summary>
        private Material _frontMaterial;

        /// <summary>
        /// Material used to render the back faces of the object.
        /// </summary>
        private Material _backMaterial;

        /// <summary>
        /// A field that stores version of the _frontMaterial.
        /// Version is increased everytime any change is made to the material.
        /// If during the Update this value is changed we need to execute some update code.
        /// </summary>
        private int _frontMaterialVersion;

        /// <summary>
        /// A field that stores version of the _backMaterial.
        /// Version is increased everytime any change is made to the material.
        /// If during the Update this value is changed we need to execute some update code.
        /// </summary>
        private int _backMaterialVersion;

        private bool _geometryModelMaterialChanged;
        private bool _geometryModelBackMaterialChanged;
        private bool _getOrCreateMeshGeometry3D;
        private bool _isMaterialAssigned;
        private bool _isBackMaterialAssigned;
        private bool _usedMaterialHasColors;
        private Rect _usedTextureCoordinatesBounds;
        private bool _areChangeListenersAdded;
        private RenderableObjectNodePrimitive _renderablePrimitiveFront;
        private RenderableObjectNodePrimitive _renderablePrimitiveBack;
        private RenderingQueue _usedRenderingQueue;
        private int _renderableObjectVersion; // Version of DXMesh used when renderable objects were last generated
        private bool _geometryTextureCoordinatesBoundsChanged; // true if _geometryTextureCoordinatesBounds have changed
        private readonly bool _createDynamicVertexBuffer;

        private IList<System.Windows.Point> _transformedTextureCoordinates;
        private bool _transformedTextureCoordinatesChanged;

        private bool _isCastingShadow;
        private bool _isReceivingShadow;

        private Rect _geometryTextureCoordinatesBounds = Rect.Empty;
        private bool _autoChangeToDynamicVertexBuffer = true;

        #endregion

        #region Properties

        /// <summary>
        /// DXMesh is the DXEngine mesh that is created from the Geometry of the GeometryModel3D.
        /// </summary>
        public DXMeshGeometry3D DXMesh { get; private set; }

        /// <summary>
        /// GeometryModel3D holds Material, BackMaterial and Geometry properties that are set by a user (e.g. by using MeshGeometryModel3D or by creating MeshGeometry3D directly).
        /// </summary>
        public GeometryModel3D GeometryModel3D { get; private set; }

        /// <summary>
        /// Gets or sets a Boolean that specifies if this object is casting shadow.
        /// </summary>
        public bool IsCastingShadow
        {
            get { return _isCastingShadow; }
            set
            {
                _isCastingShadow = value;

                if (_renderablePrimitiveFront != null)
                    _renderablePrimitiveFront.IsCastingShadow = value;

                if (_renderablePrimitiveBack != null)
                    _renderablePrimitiveBack.IsCastingShadow = value;
            }
        }

        /// <summary>
        /// Gets or sets a Boolean that specifies if this object is receiving shadow.
        /// </summary>
        public bool IsReceivingShadow
        {
            get { return _isReceivingShadow; }
            set
            {
                _isReceivingShadow = value;

                if (_renderablePrimitiveFront != null)
                    _renderablePrimitiveFront.IsReceivingShadow = value;

                if (_renderablePrimitiveBack != null)
                    _renderablePrimitiveBack.IsReceivingShadow = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// WpfGeometryModel3DNode constructor.
        /// </summary>
        /// <param name="geometryModel3D">The GeometryModel3D for which we are creating the related WpfGeometryModel3DNode.</param>
        /// <param name="name">Optional name of the WpfModel3DNode.</param>
        /// <param name="createDynamicVertexBuffer">When true, the mesh is created with a dynamic vertex buffer.</param>
        /// <exception cref="ArgumentNullException">Throws ArgumentNullException when the geometryModel3D is null.</exception>
        public WpfGeometryModel3DNode(GeometryModel3D geometryModel3D, string name = null, bool createDynamicVertexBuffer = false)
            : base(geometryModel3D, name)
        {
            if (geometryModel3D == null)
                throw new ArgumentNullException("geometryModel3D", "geometryModel3D is null.");

            this.GeometryModel3D = geometryModel3D;
            _getOrCreateMeshGeometry3D = true;
            
            CheckDXAttributeCollection(true);
            if (this.dxAttributeCollection != null)
            {
                _isCastingShadow = this.dxAttributeCollection.GetValueOrDefault<bool>(DXAttributeType.IsCastingShadow, true);
                _isReceivingShadow = this.dxAttributeCollection.GetValueOrDefault<bool>(DXAttributeType.IsReceivingShadow, true);

                // A DX attribute for the dynamic buffer overrides the constructor argument and
                // turns off the automatic switch to a dynamic buffer.
                if (this.dxAttributeCollection.IsValueSet(DXAttributeType.CreateDynamicVertexBuffer))
                {
                    createDynamicVertexBuffer = (bool)this.dxAttributeCollection.GetValue(DXAttributeType.CreateDynamicVertexBuffer);
                    _autoChangeToDynamicVertexBuffer = false;
                }
            }
            else
            {
                _isCastingShadow = true;
                _isReceivingShadow = true;
            }

            _createDynamicVertexBuffer = createDynamicVertexBuffer;


            // The node never gets child nodes of its own; the mesh and materials are held in
            // fields.
            this.LockChildNodes();
        }

        #endregion

        /// <summary>
        /// OnInitializeResources method is called from InitializeResource() before the IsInitialized is set to true.
        /// </summary>
        /// <param name="dxScene">Scene object that is used to read current device.</param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            // The transform is copied before the mesh is set up, because the mesh setup calls
            // UpdateBounds, which applies this transform to the mesh bounds.
            Transform = GeometryModel3D.Transform.ToDXTransform();

            UpdateUsedDXMeshAndMaterials();

            // Adding change listeners requires a lot of memory, so add them only when GeometryModel3D is not Frozen
            if (!GeometryModel3D.IsFrozen && !_areChangeListenersAdded)
            {
                InitializeDependencyPropertyChangedManager(new WpfDependencyPropertyWithSceneNodeChange[]
                {
                    new WpfDependencyPropertyWithSceneNodeChange(GeometryModel3D.MaterialProperty, typeof(GeometryModel3D), SceneNodeDirtyFlags.MaterialChanged, GeometryModelMaterialChanged),
                    new WpfDependencyPropertyWithSceneNodeChange(GeometryModel3D.BackMaterialProperty, typeof(GeometryModel3D), SceneNodeDirtyFlags.MaterialChanged, GeometryModelBackMaterialChanged),

                    // Need to call OnMeshGeometry3DChanged to generate DXMesh
                    new WpfDependencyPropertyWithSceneNodeChange(GeometryModel3D.GeometryProperty, typeof(GeometryModel3D), SceneNodeDirtyFlags.Unchanged, OnMeshGeometry3DChanged),
                    new WpfDependencyPropertyWithSceneNodeChange(Model3D.TransformProperty, typeof(Model3D), SceneNodeDirtyFlags.TransformChanged, null)
                });

                base.HandleDXAttributeCollectionProperty();

                _areChangeListenersAdded = true;
            }

            if (DXMesh != null)
            {
                // We need to initialize DXMesh            
                InitializeDXMesh();
            }

            if (_frontMaterial != null && !_frontMaterial.IsInitialized)
                _frontMaterial.InitializeResources(dxScene.DXDevice);

            if (_backMaterial != null && !_backMaterial.IsInitialized)
                _backMaterial.InitializeResources(dxScene.DXDevice);

            base.OnInitializeResources(dxScene);
        }

        
        /// <summary>
        /// At the end of update, GeometryModelMaterialChanged, GeometryModelBackMaterialChanged, and GetOrCreateMeshGeometry3D are reset to false.
        /// </summary>
        private void UpdateUsedDXMeshAndMaterials()
        {
            // The bounds must be computed before the materials are chosen, because the material
            // path uses the geometry's texture coordinate bounds.
            UpdateMaterialsIsTwoSidedAndTextureCoordinatesBounds();

            SetUsedDXMaterial(false);

            // When front material is two-sided, the back material is not needed
            var twoSidedMaterial = _frontMaterial as ITwoSidedMaterial;
            // The back material is skipped when the front material is two-sided; in that case
            // _backMaterial keeps its previous value.
            if (twoSidedMaterial == null || !twoSidedMaterial.IsTwoSided)
                SetUsedDXMaterial(true);

            SetUsedDXMeshAndTextureCoordinates();
        }

        /// <summary>
        /// Updates information about assigned materials and the used texture coordinates bounds.
        /// </summary>
        private void UpdateMaterialsIsTwoSidedAndTextureCoordinatesBounds()
        {
            _isMaterialAssigned = DirectX.Materials.WpfMaterial.IsUsableMaterial(GeometryModel3D.Material);
            _isBackMaterialAssigned = DirectX.Materials.WpfMaterial.IsUsableMaterial(GeometryModel3D.BackMaterial);

            if (_isMaterialAssigned)
                _usedMaterialHasColors = DirectX.Materials.WpfMaterial.MaterialContainsBrush(GeometryModel3D.Material);
            else if (_isBackMaterialAssigned)
                _usedMaterialHasColors = DirectX.Materials.WpfMaterial.MaterialContainsBrush(GeometryModel3D.BackMaterial);
            else
                _usedMaterialHasColors = false;

            if (_usedMaterialHasColors)
                UpdateMaterialColorsInfo();

            if (_isMaterialAssigned)
                _usedTextureCoordinatesBounds = DirectX.Materials.WpfMaterial.GetAbsoluteMappingViewPort(GeometryModel3D.Material, _geometryTextureCoordinatesBounds);
            else if (_isBackMaterialAssigned)
                _usedTextureCoordinatesBounds = DirectX.Materials.WpfMaterial.GetAbsoluteMappingViewPort(GeometryModel3D.BackMaterial, _geometryTextureCoordinatesBounds);
            else
                _usedTextureCoordinatesBounds = Rect.Empty;

            if (!_usedTextureCoordinatesBounds.IsEmpty)
                GenerateTransformedTextureCoordinates(_usedTextureCoordinatesBounds);
        }

        /// <summary>
        /// Update method is called on all SceneNodes every time before each rendering pass. 
        /// This is where travelling SceneNodes can update their state before any rendering is executed.
        /// </summary>
        public override void Update()
        {
            if ((base.DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
            {
                var newTransform = GeometryModel3D.Transform;

                if (this.Transform == null)
                    this.Transform = newTransform.ToDXTransform();
                else
                    this.Transform.Update(newTransform);

                base.NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
            }

            Media3D.Material newFrontMaterial;
            Media3D.Material newBackMaterial;
            // The desktop materials are read only when something changed; otherwise both stay
            // null, and later steps run only when a version check or bounds change asks for them.
            if (_geometryModelMaterialChanged || _geometryModelBackMaterialChanged || _geometryTextureCoordinatesBoundsChanged)
            {
                newFrontMaterial = GeometryModel3D.Material;
                newBackMaterial  = GeometryModel3D.BackMaterial;
            }
            else
            {
                newFrontMaterial = null;
                newBackMaterial  = null;
            }

            var currentFrontDXMaterial = _frontMaterial as DirectX.Materials.WpfMaterial;


            bool isTwoSided;
            if (_geometryModelMaterialChanged || _geometryModelBackMaterialChanged)
            {
                // The two-sided state is found before the back material is handled, because a
                // two-sided front material makes the back material unused.
                isTwoSided = SetTwoSidedMaterialsState(newFrontMaterial, newBackMaterial, null);

                if (isTwoSided)
                    newBackMaterial = null; // back material is ignored when the front material is two-sided

                // A change in the two-sided state forces the front material to be rebuilt even
                // when only the back material changed.
                if (currentFrontDXMaterial != null && currentFrontDXMaterial.IsTwoSided != isTwoSided)
                    _geometryModelMaterialChanged = true;
            }
            else if (currentFrontDXMaterial != null)
            {
                isTwoSided = currentFrontDXMaterial.IsTwoSided;
            }
            else
            {
                isTwoSided = false;
            }



            // A null back material here may come from the two-sided rule, so it is read again to
            // update the assignment and colour flags.
            if (_geometryModelBackMaterialChanged)
            {
                if (newBackMaterial == null)
                    newBackMaterial = GeometryModel3D.BackMaterial;

                _isBackMaterialAssigned = DirectX.Materials.WpfMaterial.IsUsableMaterial(newBackMaterial);

                if (_isBackMaterialAssigned)
                    _usedMaterialHasColors = DirectX.Materials.WpfMaterial.MaterialContainsBrush(newBackMaterial);
            }

            // Version checks catch edits made directly to the engine materials, which do not raise
            // the desktop property change events.
            if (!_geometryModelMaterialChanged && _frontMaterial != null && _frontMaterial.Version != _frontMaterialVersion)
            {
                // If material is changed in the user code then just check for the version change
                NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
                _geometryModelMaterialChanged = true;
            }

            if (!_geometryModelBackMaterialChanged && _backMaterial != null && _backMaterial.Version != _backMaterialVersion)
            {
                // If material is changed in the user code then just check for the version change
                NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
                _geometryModelBackMaterialChanged = true;
            }

            if (_geometryModelMaterialChanged)
            {
                _isMaterialAssigned = DirectX.Materials.WpfMaterial.IsUsableMaterial(newFrontMaterial);
                if (_isMaterialAssigned)
                    _usedMaterialHasColors = DirectX.Materials.WpfMaterial.MaterialContainsBrush(newFrontMaterial);
            }



            if (_usedMaterialHasColors)
                UpdateMaterialColorsInfo();

            Rect newUsedTextureCoordinatesBounds;
            // As in the setup, the front material takes priority, so if both materials changed,
            // the front material's bounds are used.
            if (_geometryModelBackMaterialChanged && !_geometryModelMaterialChanged)
            {
                newUsedTextureCoordinatesBounds = DirectX.Materials.WpfMaterial.GetAbsoluteMappingViewPort(newBackMaterial, _geometryTextureCoordinatesBounds);
            }
            else if (_geometryModelMaterialChanged)
            {
                newUsedTextureCoordinatesBounds = DirectX.Materials.WpfMaterial.GetAbsoluteMappingViewPort(newFrontMaterial, _geometryTextureCoordinatesBounds);
            }
            else if (_geometryTextureCoordinatesBoundsChanged)
            {
                if (newFrontMaterial != null)
                    newUsedTextureCoordinatesBounds = DirectX.Materials.WpfMaterial.GetAbsoluteMappingViewPort(newFrontMaterial, _geometryTextureCoordinatesBounds);
                else
                    newUsedTextureCoordinatesBounds = DirectX.Materials.WpfMaterial.GetAbsoluteMappingViewPort(newBackMaterial, _geometryTextureCoordinatesBounds);
            }
            else
            {
                // With no changes, empty bounds differ from any bounds in use, so the check below
                // stores the empty value but does not regenerate the coordinates.
                newUsedTextureCoordinatesBounds = Rect.Empty;
            }

            if (newUsedTextureCoordinatesBounds != _usedTextureCoordinatesBounds)
            {
                _usedTextureCoordinatesBounds = newUsedTextureCoordinatesBounds;

                if (!newUsedTextureCoordinatesBounds.IsEmpty)
                    GenerateTransformedTextureCoordinates(_usedTextureCoordinatesBounds);
            }



            // A bounds change alone updates the front material only when that material uses
            // colours, since the texture coordinates affect only those materials.
            if (_geometryModelMaterialChanged || (_geometryTextureCoordinatesBoundsChanged && _frontMaterial != null && DirectX.Materials.WpfMaterial.MaterialContainsBrush(newFrontMaterial)))
            {
                SetUsedDXMaterial(false); // check if DXMaterial is still valid and if not, set new DXMaterial
            }

            if (this._geometryModelBackMaterialChanged || (this._geometryTextureCoordinatesBoundsChanged && this._backMaterial != null && DirectX.Materials.WpfMaterial.MaterialContainsBrush(newBackMaterial)))
            {
                SetUsedDXMaterial(true); // check if DXMaterial is still valid and if not, set new DXMaterial
            }

            // A changed two-sided state is applied to the existing front material, so that
            // material does not have to be recreated.
            if (currentFrontDXMaterial != null && currentFrontDXMaterial.IsTwoSided != isTwoSided)
            {
                currentFrontDXMaterial.IsTwoSided = isTwoSided;

                if ((DirtyFlags & SceneNodeDirtyFlags.MaterialChanged) == 0)
                    NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
            }

            // The mesh is updated last, after the materials, so the transformed texture
            // coordinates and the flip decision use the new materials.
            if (_getOrCreateMeshGeometry3D || this._transformedTextureCoordinatesChanged)
            {
                SetUsedDXMeshAndTextureCoordinates();
            }

            // This flag is cleared only here, so every step in this pass can see a bounds change
            // before it is reset.
            _geometryTextureCoordinatesBoundsChanged = false;
        }

        // This method checks material versions and dirty state - if changed the used DXMaterial is updated
        internal void RefreshMaterialCacheAndCheckForMaterialChanges()
        {
            if (_frontMaterial != null)
            {
                var dxMaterial = _frontMaterial as DirectX.Materials.WpfMaterial;
                if (dxMaterial != null)
                {
                    if (dxMaterial.IsDirty || dxMaterial.Version != _frontMaterialVersion)
                    {
                        SetUsedDXMaterial(false);

                        this.NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
                    }
                }
            }

            if (_backMaterial != null)
            {
                var dxMaterial = _backMaterial as DirectX.Materials.WpfMaterial;
                if (dxMaterial != null)
                {
                    if (dxMaterial.IsDirty || dxMaterial.Version != _backMaterialVersion)
                    {
                        SetUsedDXMaterial(true);

                        this.NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);
                    }
                }
            }
        }

        private void SetUsedDXMaterial(bool updateBackMaterial)
        {
            Material newDXMaterial;
            Media3D.Material materialToUse;

            if (updateBackMaterial)
            {
                newDXMaterial = _backMaterial;
                materialToUse = GeometryModel3D.BackMaterial;
            }
            else
            {
                newDXMaterial = _frontMaterial;
                materialToUse = GeometryModel3D.Material;
            }

            var hasImageTransparency = DirectX.Materials.MaterialUtils.UsesAlphaChannel(materialToUse);

            // Now change the used material
            var dxMaterial = newDXMaterial as DirectX.Materials.WpfMaterial;
            // The cached material is reused only when it still wraps the same desktop material;
            // otherwise it is disposed in the else branch and a new one is looked up.
            if (dxMaterial != null && dxMaterial.Material == materialToUse)
            {
                if (hasImageTransparency)
                {
                    var textureCoordinatesBounds = dxMaterial.TextureCoordinatesBounds;

                    // Empty bounds mean the shared material was built without vertex texture
                    // coordinates; if the geometry now has them, the material is disposed and
                    // rebuilt below for this mesh.
                    if (textureCoordinatesBounds.IsEmpty)
                    {
                        // When using vertex texture coordinate transformation WpfMaterial.TextureCoordinatesBounds needs to be set from WpfGeometryModel3DNode - as the same material can be used at multiple objects.
                        var geometry3D = GeometryModel3D.Geometry as MeshGeometry3D;
                        if (geometry3D != null && geometry3D.TextureCoordinates != null)
                        {
                            // Check if there are Texture coordinates
                            var textureCoordinatesBoundsFromGeometry = geometry3D.TextureCoordinates.GetTextureCoordinatesBounds(geometry3D.TextureCoordinates.Count);

                            if (!textureCoordinatesBoundsFromGeometry.IsEmpty)
                            {
                                // Geometry contains texture coordinates
                                // and existing material is using vertex texture coordinates transformation

                                // Cleanup the existing cache
                                if (dxMaterial.ParentDXDevice != null)
                                    materialToUse.ClearUsedDXMaterial(dxMaterial.ParentDXDevice);
                                dxMaterial.Dispose();

                                // Both variables are cleared so the code falls through to the
                                // creation path below instead of returning early.
                                dxMaterial   = null;
                                newDXMaterial = null; // so that the new material can be correctly initialized below
                            }
                        }
                    }
                    else
                    {
                        dxMaterial.TextureCoordinatesBounds = _geometryTextureCoordinatesBounds;
                    }
                }

                if (dxMaterial != null)
                {
                    if (dxMaterial.IsDirty)
                        dxMaterial.Refresh(); // Material will be completely regenerated and changes will be reflected in the image
                }
            }
            else if (newDXMaterial != null)
            {
                // A primitive that still points to the material being disposed is detached first,
                // so it never renders with a disposed material.
                if (_renderablePrimitiveFront != null && _renderablePrimitiveFront.Material == newDXMaterial)
                    _renderablePrimitiveFront.Material = null;
                if (_renderablePrimitiveBack != null && _renderablePrimitiveBack.Material == newDXMaterial)
                    _renderablePrimitiveBack.Material = null;

                newDXMaterial.Dispose();
                newDXMaterial = null;
            }



            // MaterialChanged is raised at most once per dirty cycle; it is skipped when the flag
            // is already set.
            if ((DirtyFlags & SceneNodeDirtyFlags.MaterialChanged) == 0)
                this.NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialChanged);

            // A reused material only needs its change flag reset and its version stored; the
            // lookup and initialization below are skipped.
            if (newDXMaterial != null)
            {
                if (updateBackMaterial)
                {
                    this._geometryModelBackMaterialChanged = false;
                    this._backMaterialVersion = newDXMaterial.Version;
                }
                else
                {
                    this._geometryModelMaterialChanged = false;
                    this._frontMaterialVersion = newDXMaterial.Version;
                }

                return;
            }


            // Create new used DXMaterial
            if (materialToUse != null)
            {
                newDXMaterial = DirectX.Materials.WpfMaterial.GetUsedDXMaterial(materialToUse, this.parentDXScene.DXDevice); // This method can return null if material is not supported
                if (newDXMaterial != null)
                {
                    if (!newDXMaterial.IsInitialized)
                    {
                        newDXMaterial.InitializeResources(this.parentDXScene.DXDevice);

                        // Materials that are not WpfMaterial are registered in the cache after
                        // initialization, so other nodes that use the same desktop material can
                        // find them.
                        if (!(newDXMaterial is DirectX.Materials.WpfMaterial))
                            DirectX.Materials.WpfMaterial.SetUsedDXMaterial(materialToUse, newDXMaterial);
                    }

                    dxMaterial = newDXMaterial as DirectX.Materials.WpfMaterial;
                    // For a material with an alpha texture, the cached instance is dropped and a
                    // new WpfMaterial is built below with this mesh's texture coordinate bounds.
                    if (dxMaterial != null && hasImageTransparency)
                    {
                        // CLEANUP the existing cache
                        if (dxMaterial.ParentDXDevice != null)
                            materialToUse.ClearUsedDXMaterial(dxMaterial.ParentDXDevice);

                        // AddRef is called only on a cached material that is kept; this cached
                        // instance is not kept, so no reference is added to it.
                        newDXMaterial = null;
                    }
                    else
                    {
                        // Call AddRef() only if dxMaterial is not released as not longer valid
                        newDXMaterial.AddRef();
                    }
                }

                if (newDXMaterial == null)
                {
                    // If there is some problem with getting a cached material, create a new WpfMaterial
                    dxMaterial = new DirectX.Materials.WpfMaterial(materialToUse, _geometryTextureCoordinatesBounds, this.parentDXScene.DXDevice);
                    newDXMaterial = dxMaterial;
                }
            }
            else
            {
                newDXMaterial = null;
            }

            if (newDXMaterial != null && this.parentDXScene != null && !newDXMaterial.IsInitialized)
                newDXMaterial.InitializeResources(this.parentDXScene.DXDevice);  // In case that it is called again; if it is already initialized the method will return at the beginning

            if (dxMaterial != null && dxMaterial.IsRenderToBitmapRequired)
            {
                var wpfModelVisual3DNode = this.ParentNode as WpfModelVisual3DNode;
                if (wpfModelVisual3DNode != null)
                    wpfModelVisual3DNode.IsRenderToBitmapNeeded = true;
            }


            if (updateBackMaterial)
            {
                _backMaterial = newDXMaterial;

                this._geometryModelBackMaterialChanged = false;

                // A version of -1 never matches a real material version, so the next version
                // comparison always counts as a change.
                if (newDXMaterial != null)
                    _backMaterialVersion = newDXMaterial.Version;
                else
                    _backMaterialVersion = -1; // We use -1 for version because we need to execute the change code (in the Update method)
            }
            else
            {
                _frontMaterial = newDXMaterial;
                this._geometryModelMaterialChanged = false;

                if (newDXMaterial != null)
                    _frontMaterialVersion = newDXMaterial.Version;
                else
                    _frontMaterialVersion = -1; // We use -1 for version because we need to execute the change code (in the Update method)


                // When material changes we also need to check IsTwoSided
                if (dxMaterial != null && SetTwoSidedMaterialsState(newFrontMaterial: materialToUse,
                                                                    newBackMaterial: GeometryModel3D.BackMaterial,
                                                                    currentDXMaterial: newDXMaterial))
                {
                    dxMaterial.IsTwoSided = true; // this will ignore back material
                }
            }
        }


        /// <summary>
        /// Helper method that checks front and back material. Returns true if materials can be merged into one two-sided material.
        /// </summary>
        /// <param name="newFrontMaterial">front material</param>
        /// <param name="newBackMaterial">back material</param>
        /// <param name="currentDXMaterial">currently used DXEngine material or null</param>
        /// <returns>true if a two-sided material should be used</returns>
        private bool SetTwoSidedMaterialsState(Media3D.Material newFrontMaterial, Media3D.Material newBackMaterial, Material currentDXMaterial)
        {
            bool isTwoSided = false;

            // Two-sided mode needs both materials, equal content, and shader quality above Normal;
            // with any of these missing the result is always false.
            if (newBackMaterial != null && newFrontMaterial != null && MaterialUtils.MaterialsAreEqual(newFrontMaterial, newBackMaterial) && 
                this.ParentDXScene != null && this.parentDXScene.ShaderQuality > ShaderQuality.Normal)
            {
                bool useTwoSidedMaterial;
                var transparentMaterial = currentDXMaterial as ITransparentMaterial;
                // The transparency of a live material is preferred; before a material exists, the
                // alpha channel of the desktop material decides.
                if (transparentMaterial != null)
                    useTwoSidedMaterial = transparentMaterial.HasTransparency;
                else
                    useTwoSidedMaterial = MaterialUtils.UsesAlphaChannel(newFrontMaterial);

                isTwoSided =    (useTwoSidedMaterial && DXViewportView.UseTwoSidedMaterialsForTransparentObjects) 
                             || (!useTwoSidedMaterial && DXViewportView.UseTwoSidedMaterialsForSolidObjects);
            }

            return isTwoSided;
        }


        /// <summary>
        /// Generates texture coordinates that are transformed by the specified texture coordinates bounds.
        /// </summary>
        /// <param name="usedTextureCoordinatesBounds">usedTextureCoordinatesBounds</param>
        private void GenerateTransformedTextureCoordinates(Rect usedTextureCoordinatesBounds)
        {
            var geometry3D = GeometryModel3D.Geometry as MeshGeometry3D;
            // A mesh with no texture coordinates keeps the previous transformed list, and the
            // changed flag stays unset.
            if (geometry3D == null || geometry3D.TextureCoordinates == null || geometry3D.TextureCoordinates.Count == 0)
                return;

            var srcTextureCoordinates = geometry3D.TextureCoordinates.ToPointsList();
            _transformedTextureCoordinates = srcTextureCoordinates.GetTransformedTextureCoordinates(geometry3D.TextureCoordinates.Count,
                                                                                                     usedTextureCoordinatesBounds.X, usedTextureCoordinatesBounds.Y,
                                                                                                     usedTextureCoordinatesBounds.Width, usedTextureCoordinatesBounds.Height);

            // The new coordinates are passed to DXMesh by SetUsedDXMeshAndTextureCoordinates only
            // when this flag is set.
            _transformedTextureCoordinatesChanged = true;
        }

        /// <summary>
        /// Helper method that is called from Update to update the texture coordinates bounds of the geometry.
        /// </summary>
        private void UpdateMaterialColorsInfo()
        {
            var geometry3D = GeometryModel3D.Geometry as MeshGeometry3D;
            if (geometry3D == null)
            {
                // Without a MeshGeometry3D the bounds are cleared, and the changed flag is left
                // false, so no texture coordinate update is started.
                if (!_geometryTextureCoordinatesBounds.IsEmpty)
                {
                    _geometryTextureCoordinatesBounds = Rect.Empty;
                    _geometryTextureCoordinatesBoundsChanged = false;
                }

                return;
            }

            // The bounds are computed again only when the mesh geometry was replaced or the mesh
            // marked them stale; the loop over texture coordinates is skipped otherwise.
            if (DXMesh != null &&
               !DXMesh.TextureCoordinatesBoundsNeedsRecalculation &&
               DXMesh.MeshGeometry == geometry3D) // MeshGeometry hasn't changed since last update
                return;

            // Calculate TextureCoordinatesBounds of the MeshGeometry3D
            Rect textureCoordinatesBounds;
            if (geometry3D.TextureCoordinates != null)
                textureCoordinatesBounds = geometry3D.TextureCoordinates.GetTextureCoordinatesBounds(geometry3D.TextureCoordinates.Count); // Returns Rect.Empty when no texture coordinates are found
            else
                textureCoordinatesBounds = Rect.Empty;

            if (DXMesh != null)
                DXMesh.TextureCoordinatesBoundsNeedsRecalculation = false;

            if (_geometryTextureCoordinatesBounds != textureCoordinatesBounds)
            {
                _geometryTextureCoordinatesBounds = textureCoordinatesBounds;
                _geometryTextureCoordinatesBoundsChanged = true;
            }
        }


        /// <summary>
        /// UpdateBounds method is called on all SceneNodes every time the BoundingBox is invalidated.
        /// </summary>
        /// <param name="forceUpdate">When true then the Bounds are re-calculated even of the BoundingBox is not invalidated.</param>
        /// <returns>Returns true if bounds have changed.</returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            // Material-only changes never update the bounds; only a mesh, vertex buffer or
            // transform change, or forceUpdate, does.
            if (!forceUpdate && (base.DirtyFlags & (SceneNodeDirtyFlags.MeshChanged | SceneNodeDirtyFlags.MeshVertexBufferDataChanged | SceneNodeDirtyFlags.TransformChanged)) == 0)
                return false;

            bool useMeshBounds;
            bool boundsChanged = false;

            if (GeometryModel3D != null)
            {
                var wpfModel3DBounds = GeometryModel3D.Bounds;

                // If geometry is not defined - use DXMesh bounds
                if (wpfModel3DBounds.IsEmptyOrZeroSize())
                {
                    useMeshBounds = true;
                }
                else
                {

                    if (this.Bounds == null)
                    {
                        this.Bounds = wpfModel3DBounds.ToDXEngineBounds();
                        boundsChanged = true;
                    }
                    else
                    {
                        boundsChanged = this.Bounds.UpdateDXBounds(ref wpfModel3DBounds);
                    }

                    useMeshBounds = false;
                }
            }
            else
            {
                useMeshBounds = true;
            }
            
            if (useMeshBounds)
            {
                if (DXMesh != null && DXMesh.Bounds != null && !DXMesh.Bounds.IsEmpty)
                {
                    if (this.Bounds == null)
                        this.Bounds = DXMesh.Bounds.Clone();
                    else
                        base.Bounds.CopyFrom(DXMesh.Bounds);

                    if (this.Transform != null && !this.Transform.IsIdentity)
                        base.Bounds.Transform(this.Transform);

                    // The mesh-bounds path always reports a change and does not compare with the
                    // old value, so parents are notified every time.
                    boundsChanged = true;
                }
            }
            

            if (boundsChanged)
            {
                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
            }

            return boundsChanged;
        }

        /// <summary>
        /// Returns the DXMesh of this node.
        /// </summary>
        /// <returns>related mesh (DXMeshGeometry3D)</returns>
        public MeshBase GetMesh()
        {
            return DXMesh;
        }

        /// <summary>
        /// Method is called when WorldMatrix is changed.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            if (_renderablePrimitiveFront != null)
            {
                if (IsWorldMatrixIdentity)
                {
                    _renderablePrimitiveFront.IsWorldMatrixIdentity = true;
                }
                else
                {
                    _renderablePrimitiveFront.IsWorldMatrixIdentity = false;
                    _renderablePrimitiveFront.WorldMatrix = WorldMatrix;
                    _renderablePrimitiveFront.CalculateWorldInverseTransposeMatrix();
                }
            }

            if (_renderablePrimitiveBack != null)
            {
                if (IsWorldMatrixIdentity)
                {
                    _renderablePrimitiveBack.IsWorldMatrixIdentity = true;
                }
                else
                {
                    _renderablePrimitiveBack.IsWorldMatrixIdentity = false;
                    _renderablePrimitiveBack.WorldMatrix = WorldMatrix;
                    _renderablePrimitiveBack.CalculateWorldInverseTransposeMatrix();
                }
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged);
        }
        

        /// <summary>
        /// Method is called when IsVisible value needs to be changed.
        /// </summary>
        /// <param name="newIsVisibleValue">new IsVisible value</param>
        protected override void OnIsVisibleChanged(bool newIsVisibleValue)
        {
            if (_renderablePrimitiveFront != null)
                _renderablePrimitiveFront.IsVisible = this.IsActuallyVisible;

            if (_renderablePrimitiveBack != null)
                _renderablePrimitiveBack.IsVisible = this.IsActuallyVisible;

            base.OnIsVisibleChanged(newIsVisibleValue);
        }

        /// <summary>
        /// SortTrianglesByCameraDistance method is call DXMesh.SortTrianglesByCameraDistance.
        /// For more info see the DXMeshGeometry3D.SortTrianglesByCameraDistance method.
        /// </summary>
        /// <param name="cameraPosition">camera position</param>
        /// <param name="transformCamera">when true the camera position is transformed by the WorldMatrix</param>
        /// <param name="useDynamicIndexBuffer">when true a dynamic index buffer is used</param>
        /// <returns>true if the mesh was sorted</returns>
        public bool SortTrianglesByCameraDistance(Vector3 cameraPosition, bool transformCamera, bool useDynamicIndexBuffer = true)
        {
            if (this.DXMesh == null)
                return false;

            if (useDynamicIndexBuffer)
                this.DXMesh.CreateDynamicIndexBuffer = true;

            // The world matrix is updated first so sorting uses the current transform and not a
            // stale one.
            if (this.DirtyFlags != SceneNodeDirtyFlags.Unchanged)
                base.UpdateWorldMatrix(false);

            bool meshIsSorted = this.DXMesh.SortTrianglesByCameraDistance(cameraPosition, this.WorldMatrix, transformCamera, executeManualSortingIfNeeded: false);

            if (meshIsSorted && useDynamicIndexBuffer && this.parentDXScene != null)
            {
                // Sorting writes a new dynamic index buffer, which has to be assigned to the
                // primitives again.
                SetUsedDXMeshAndTextureCoordinates(); // Re-assign IndexBuffer
            }

            return meshIsSorted;
        }


        /// <summary>
        /// CollectRenderableObjects is called from DXScene on all visible ModelNodes before starting a rendering pass. 
        /// This is where nodes need to create and store renderable objects.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            if (DXMesh == null || DXMesh.IndexCount == 0)
                return;

            // If geometry do not have back material and not front material just return - there is nothing to render
            if (_frontMaterial == null && _backMaterial == null)
                return;


            var customRenderingQueue = GetCustomRenderingQueue();

            // Check if we need to update renderable object
            if (this.DirtyFlags != SceneNodeDirtyFlags.Unchanged ||
                _renderableObjectVersion != DXMesh.Version ||
                _usedRenderingQueue == null ||
                this._customRenderingQueue != customRenderingQueue)
            {
                // If only transformation was changed, then we can update only WorldMatrix on existing renderable object
                if (this.DirtyFlags == (SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.BoundsChanged))
                {
                    if (_renderablePrimitiveBack != null)
                    {
                        if (IsWorldMatrixIdentity)
                        {
                            // The matrices are reset only when the primitive still holds a
                            // non-identity world matrix, so an unchanged identity primitive is not
                            // rewritten.
                            if (!_renderablePrimitiveBack.IsWorldMatrixIdentity)
                            {
                                _renderablePrimitiveBack.IsWorldMatrixIdentity     = true;
                                _renderablePrimitiveBack.WorldMatrix               = Matrix.Identity;
                                _renderablePrimitiveBack.WorldInverseTransposeMatrix = Matrix.Identity;
                            }
                        }
                        else
                        {
                            _renderablePrimitiveBack.IsWorldMatrixIdentity = false;
                            _renderablePrimitiveBack.WorldMatrix = WorldMatrix;
                            _renderablePrimitiveBack.CalculateWorldInverseTransposeMatrix();
                        }
                    }

                    if (_renderablePrimitiveFront != null)
                    {
                        if (IsWorldMatrixIdentity)
                        {
                            if (!_renderablePrimitiveFront.IsWorldMatrixIdentity)
                            {
                                _renderablePrimitiveFront.IsWorldMatrixIdentity     = true;
                                _renderablePrimitiveFront.WorldMatrix               = Matrix.Identity;
                                _renderablePrimitiveFront.WorldInverseTransposeMatrix = Matrix.Identity;
                            }
                        }
                        else
                        {
                            _renderablePrimitiveFront.IsWorldMatrixIdentity = false;
                            _renderablePrimitiveFront.WorldMatrix = WorldMatrix;
                            _renderablePrimitiveFront.CalculateWorldInverseTransposeMatrix();
                        }
                    }
                }
                else
                {
                    // Create new renderable object
                    if (_backMaterial != null)
                    {
                        _renderablePrimitiveBack = CreateNewRenderableObjectNodePrimitive(_backMaterial, isBackFaceMaterial: true);
                        if (_renderablePrimitiveBack != null)
                        {
                            _renderablePrimitiveBack.IsCastingShadow    = this._isCastingShadow;
                            _renderablePrimitiveBack.IsReceivingShadow = this._isReceivingShadow;

                            _renderablePrimitiveBack.IsVisible = this.IsActuallyVisible;
                        }
                    }
                    else
                    {
                        _renderablePrimitiveBack = null;
                    }

                    if (_frontMaterial != null)
                    {
                        _renderablePrimitiveFront = CreateNewRenderableObjectNodePrimitive(_frontMaterial, isBackFaceMaterial: false);
                        if (_renderablePrimitiveFront != null)
                        {
                            _renderablePrimitiveFront.IsCastingShadow = this._isCastingShadow;
                            _renderablePrimitiveFront.IsReceivingShadow = this._isReceivingShadow;

                            _renderablePrimitiveFront.IsVisible = this.IsActuallyVisible;
                        }
                    }
                    else
                    {
                        _renderablePrimitiveFront = null;
                    }
                }
            }

            if (_renderablePrimitiveFront != null || _renderablePrimitiveBack != null)
            {
                // Set RelatedRenderablePrimitive
                if (_renderablePrimitiveFront != null && _renderablePrimitiveBack != null)
                {
                    _renderablePrimitiveFront.RelatedRenderablePrimitive = _renderablePrimitiveBack;
                    _renderablePrimitiveBack.RelatedRenderablePrimitive  = _renderablePrimitiveFront;
                }

                // Add to rendering queue
                RenderingQueue usedRenderingQueue;
                if (customRenderingQueue != null)
                {
                    usedRenderingQueue = customRenderingQueue;
                }
                else
                {
                    // The front material decides the queue for both primitives; the back material
                    // is used only when there is no front material.
                    var usedMaterial = _frontMaterial ?? _backMaterial;
                    if (usedMaterial != null)
                    {
                        var transparentMaterial = usedMaterial as ITransparentMaterial;
                        if (transparentMaterial != null && transparentMaterial.HasTransparency)
                        {
                            usedRenderingQueue = this.parentDXScene.TransparentRenderingQueue;
                        }
                        else
                        {
                            var materialType = usedMaterial.GetType();

                            // The index count is checked before the material type, so a large mesh
                            // goes to the complex-geometry queue even when it uses a standard
                            // material and effect.
                            if (DXMesh.IndexCount >= DXScene.MeshTriangleIndicesCountRequiredForComplexGeometry)
                            {
                                // Complex geometry
                                usedRenderingQueue = this.parentDXScene.ComplexGeometryRenderingQueue;
                            }
                            else if ((materialType == typeof(DirectX.Materials.WpfMaterial) || materialType == typeof(DirectX.Materials.StandardMaterial)) &&
                                     (usedMaterial.Effect == null || usedMaterial.Effect is StandardEffect))
                            {
                                usedRenderingQueue = this.parentDXScene.StandardGeometryRenderingQueue;
                            }
                            else if (typeof(DirectX.Materials.ILineMaterial).IsAssignableFrom(materialType))
                            {
                                usedRenderingQueue = this.parentDXScene.LineGeometryRenderingQueue;
                            }
                            else
                            {
                                usedRenderingQueue = this.parentDXScene.OtherGeometryRenderingQueue;
                            }
                        }
                    }
                    else
                    {
                        usedRenderingQueue = null;
                    }
                }
                
                if (usedRenderingQueue != null)
                {
                    // At the end add renderable objects to the rendering queue if defined
                    if (_renderablePrimitiveBack != null)
                        usedRenderingQueue.Add(_renderablePrimitiveBack);

                    if (_renderablePrimitiveFront != null)
                        usedRenderingQueue.Add(_renderablePrimitiveFront);
                }

                // The custom queue is stored, not the used one, so a change of the custom queue is
                // caught by the check at the top of this method.
                this._customRenderingQueue = customRenderingQueue;
                _usedRenderingQueue = usedRenderingQueue;
            }
        }

        /// <summary>
        /// Updates the used DXMesh from the current Geometry of the GeometryModel3D (reuses the existing DXMesh when possible) and updates the transformed texture coordinates.
        /// </summary>
        private void SetUsedDXMeshAndTextureCoordinates()
        {
            _getOrCreateMeshGeometry3D = false;

            var wpfMeshGeometry = GeometryModel3D.Geometry as MeshGeometry3D;
            // With no old mesh and no new geometry there is nothing to free; only MeshChanged is
            // raised.
            if (DXMesh == null && wpfMeshGeometry == null)
            {
                NotifySceneNodeChange(SceneNodeDirtyFlags.MeshChanged);
                return;
            }

            if (DXMesh != null)
            {
                if (_transformedTextureCoordinatesChanged)
                {
                    DXMesh.TransformedTextureCoordinates = _transformedTextureCoordinates;
                    _transformedTextureCoordinatesChanged = false;
                }

                // For the same geometry only dirty buffers are uploaded again; if the primitives
                // point to another mesh object, their buffers are replaced instead of rebuilt.
                if (DXMesh.MeshGeometry == wpfMeshGeometry)
                {
                    bool isVertexBufferDirty = DXMesh.IsVertexBufferDirty;
                    bool isIndexBufferDirty = DXMesh.IsIndexBufferDirty;

                    if (isVertexBufferDirty || isIndexBufferDirty)
                        DXMesh.Update(true);

                    if ((_renderablePrimitiveFront != null && _renderablePrimitiveFront.OriginalObject != DXMesh) ||
                        (_renderablePrimitiveBack != null && _renderablePrimitiveBack.OriginalObject != DXMesh))
                    {
                        var changedFlags = SceneNodeDirtyFlags.Unchanged;

                        if (isVertexBufferDirty && DXMesh.VertexBufferBindings != null)
                        {
                            if (_renderablePrimitiveFront != null)
                                _renderablePrimitiveFront.ChangeVertexBuffer(DXMesh.VertexBufferBindings[0], 0);

                            if (_renderablePrimitiveBack != null)
                                _renderablePrimitiveBack.ChangeVertexBuffer(DXMesh.VertexBufferBindings[0], 0);

                            changedFlags |= SceneNodeDirtyFlags.MeshVertexBufferDataChanged;
                        }

                        if (isIndexBufferDirty)
                        {
                            if (_renderablePrimitiveFront != null)
                                _renderablePrimitiveFront.ChangeIndexBuffers(DXMesh.IndexBuffer, 0, DXMesh.TriangleIndicesCount);

                            if (_renderablePrimitiveBack != null)
                                _renderablePrimitiveBack.ChangeIndexBuffers(DXMesh.IndexBuffer, 0, DXMesh.TriangleIndicesCount);

                            changedFlags |= SceneNodeDirtyFlags.MeshIndexBufferDataChanged;
                        }

                        UpdateBounds(forceUpdate: true);
                        NotifySceneNodeChange(changedFlags);
                        return;
                    }

                    NotifySceneNodeChange(SceneNodeDirtyFlags.MeshChanged);

                    if (this.Bounds == null)
                        UpdateBounds(forceUpdate: true);

                    return;
                }

                // Leaving transformed coordinates means the bounds are computed again for the new
                // geometry before the new mesh is looked up.
                if (_transformedTextureCoordinates != null)
                {
                    _transformedTextureCoordinates = null;
                    UpdateMaterialsIsTwoSidedAndTextureCoordinatesBounds();
                }
            }

            if (DXMesh != null)
                DXMesh.Dispose();

            if (wpfMeshGeometry != null)
            {
                var dxDevice = (this.parentDXScene != null) ? this.parentDXScene.DXDevice : null;

                // Check if there is a DXMeshGeometry3D already registered for this MeshGeometry3D and if yes, use it.
                if (_transformedTextureCoordinates == null)
                    DXMesh = DXMeshGeometry3D.GetUsedDXMeshGeometry3D(wpfMeshGeometry, dxDevice);
                else
                    DXMesh = null;

                if (DXMesh == null)
                {
                    // Create and initialize a mesh
                    string meshName = string.IsNullOrEmpty(this.Name) ? null : this.Name + "Mesh";
                    DXMesh = new DXMeshGeometry3D(wpfMeshGeometry, meshName, texture1Coordinates: null, 
                        createDynamicVertexBuffer: _createDynamicVertexBuffer, checkForNaNValues: false);
                    DXMesh.AutomaticallyChangeToDynamicVertexBuffer = _autoChangeToDynamicVertexBuffer;
                }
                else if (_transformedTextureCoordinates != null)
                {
                    // When transformed TextureCoordinates are used, the registered mesh geometry must not be shared
                    DXMeshGeometry3D.SetUsedDXMeshGeometry3D(wpfMeshGeometry, null, dxDevice);
                }

                DXMesh.TransformedTextureCoordinates = _transformedTextureCoordinates;
                _transformedTextureCoordinatesChanged = false;

                if (!DXMesh.IsInitialized)
                {
                    var frontWpfMaterial = _frontMaterial as DirectX.Materials.WpfMaterial;
                    var backWpfMaterial  = _backMaterial  as DirectX.Materials.WpfMaterial;

                    // The Y coordinate is flipped only when every material present has an
                    // inverted-Y image; a mixed front and back pair is not flipped.
                    if (   (frontWpfMaterial != null && frontWpfMaterial.HasImageInvertedYTransformation && backWpfMaterial == null) // if there is no back material use the front material for the check
                         || (frontWpfMaterial != null && frontWpfMaterial.HasImageInvertedYTransformation &&
                             backWpfMaterial  != null && backWpfMaterial.HasImageInvertedYTransformation)
                         || (frontWpfMaterial == null &&
                             backWpfMaterial  != null && backWpfMaterial.HasImageInvertedYTransformation))
                    {
                        DXMesh.FlipYTextureCoordinate = true;
                    }
                    else
                    {
                        DXMesh.FlipYTextureCoordinate = false;
                    }

                    InitializeDXMesh();
                }

                UpdateBounds(forceUpdate: true); // Call this because DXMesh was set in this method
            }
            else
            {
                DXMesh = null;
                // Clearing the bounds together with the mesh stops old bounds from being used for
                // culling or for the parent's bounds.
                this.Bounds = null;
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.MeshChanged);
        }

        /// <summary>
        /// InitializeDXMesh is called by the OnInitializeResources to initialize DXMesh once needed <b>and</b>
        /// from the SetUsedDXMeshAndTextureCoordinates method when called after initialization.
        /// </summary>
        private void InitializeDXMesh()
        {
            // Before a device exists this does nothing; OnInitializeResources runs it again when
            // the scene is set up.
            if (this.parentDXScene == null || this.parentDXScene.DXDevice == null)
                return;

            if (!DXMesh.IsInitialized)
            {
                DXMesh.InitializeResources(this.parentDXScene.DXDevice);

                if (this.parentDXScene.DXHitTestOptions != null && this.parentDXScene.DXHitTestOptions.GenerateOctTreeOnMeshInitialization)
                {
                    // With forceCreate set the octree is always rebuilt, but the position-count
                    // minimum still applies.
                    GenerateOctTreeForMeshIfNeeded(forceCreateOctTreeRegardlessOfPositionsCount: true);
                }
            }
        }
        

        /// <summary>
        /// Applies the line settings from the DXAttributeCollection of the parent ModelVisual3D (or of the GeometryModel3D) to the used line materials.
        /// </summary>
        internal void UpdateLineMaterialSettings()
        {
            var parentModelVisual3DNode = ParentNode as WpfModelVisual3DNode;
            var lineAttributes = parentModelVisual3DNode != null ? parentModelVisual3DNode.ModelVisual3D.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection : null;

            if (lineAttributes == null)
            {
                CheckDXAttributeCollection(true);
                lineAttributes = dxAttributeCollection;
            }

            SetLineMaterialParametersBasedOnDXAttributes(lineAttributes, _frontMaterial as LineMaterial);
            SetLineMaterialParametersBasedOnDXAttributes(lineAttributes, _backMaterial as LineMaterial);

            NotifySceneNodeChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
        }

        /// <summary>
        /// GenerateOctTreeForMeshIfNeeded generates new OctTree in DXMesh.OctTree when needed.
        /// The OctTree is created only when the number of Positions in mesh is greater then the DXScene.DXHitTestOptions.MeshPositionsCountForOctTreeGeneration value.
        /// 
        /// OctTree is used to increase performance of ray hit testing.
        /// </summary>
        /// <param name="forceCreateOctTreeRegardlessOfPositionsCount">when true, a new OctTree is created even if one already exists</param>
        private void GenerateOctTreeForMeshIfNeeded(bool forceCreateOctTreeRegardlessOfPositionsCount)
        {
            // Small meshes, at or below the position count limit, never get an octree, so hit
            // tests on them check every triangle.
            if (this.parentDXScene == null || this.parentDXScene.DXHitTestOptions == null || DXMesh.PositionsCount <= this.parentDXScene.DXHitTestOptions.MeshPositionsCountForOctTreeGeneration)
                return;

            if (forceCreateOctTreeRegardlessOfPositionsCount || DXMesh.OctTree == null)
                DXMesh.OctTree = DXMesh.CreateOctTree(this.parentDXScene.DXHitTestOptions.OctTreeMaxNodeLevel, this.parentDXScene.DXHitTestOptions.OctTreeExpandChildBoundingBoxes);
        }

        /// <summary>
        /// Method that create new RenderableObjectNodePrimitive based on the data in this WpfGeometryModel3DNode.
        /// </summary>
        /// <returns>RenderableObjectNodePrimitive</returns>
        private RenderableObjectNodePrimitive CreateNewRenderableObjectNodePrimitive(Material material, bool isBackFaceMaterial)
        {
            RenderableObjectNodePrimitive newRenderablePrimitive;
            
            // For the case that the DXDevice was recreated, we need to check if the DXMesh is created for this device
            if (!DXMesh.IsInitialized || (parentDXScene != null && !DXMesh.IsSameDXDevice(parentDXScene.DXDevice)))
            {
                if (DXMesh.IsInitialized)
                {
                    Log.Warn("Node.Id: {0}: Cached DXMesh was created on another device. Recreating DXMesh.", base.Id);
                    DXMesh.Dispose();
                }

                var geometry3D = GeometryModel3D.Geometry as MeshGeometry3D;
                var dxDevice = this.parentDXScene.DXDevice;
                
                // Check if there is a DXMeshGeometry3D already registered for this MeshGeometry3D and if yes, use it.
                DXMesh = DXMeshGeometry3D.GetUsedDXMeshGeometry3D(geometry3D, dxDevice);

                if (DXMesh == null)
                {
                    // Create and initialize a mesh
                    string meshName = string.IsNullOrEmpty(this.Name) ? null : this.Name + "Mesh";
                    DXMesh = new DXMeshGeometry3D(geometry3D, meshName, texture1Coordinates: null, createDynamicVertexBuffer: _createDynamicVertexBuffer, checkForNaNValues: false);
                }

                InitializeDXMesh();
            }

            var dxMaterial = material as DirectX.Materials.WpfMaterial;
            if (dxMaterial != null)
            {
                if (dxMaterial.IsDirty)
                    dxMaterial.Refresh();

                // A zero or negative alpha means nothing would be drawn, so no primitive is
                // created and the caller keeps a null primitive for that side.
                if (dxMaterial.Alpha <= 0)
                    return null;
            }

            if (IsWorldMatrixIdentity)
                newRenderablePrimitive = new RenderableObjectNodePrimitive(this, DXMesh, material);
            else
                newRenderablePrimitive = new RenderableObjectNodePrimitive(this, DXMesh, material, ref WorldMatrix);

            // Recording the mesh version lets CollectRenderableObjects rebuild the primitives when
            // the mesh version changes.
            _renderableObjectVersion = DXMesh.Version;

            if (isBackFaceMaterial)
                newRenderablePrimitive.IsBackFaceMaterial = true;

            return newRenderablePrimitive;
        }

        /// <summary>
        /// Method returns a string with details about this node, its mesh and material.
        /// </summary>
        /// <param name="showBounds">showBounds</param>
        /// <param name="showTransform">showTransform</param>
        /// <param name="showDirtyFlags">showDirtyFlags</param>
        /// <param name="showMaterialInfo">showMaterialInfo</param>
        /// <param name="showMeshInfo">showMeshInfo</param>
        /// <returns>string</returns>
        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string resultString = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo: true, showMeshInfo: true);

            string extraString = "";

            if (showMeshInfo && DXMesh != null)
                extraString += string.Format("; DXMesh.Id: {0} (PositionsCount: {1:#,##0}; TriangleIndicesCount: {2:#,##0})",
                    DXMesh.Id, DXMesh.PositionsCount, DXMesh.TriangleIndicesCount);

            if (showMaterialInfo && _frontMaterial != null)
                extraString += "; " + _frontMaterial;

            if (extraString.Length > 0)
            {
                // Mesh and material details are inserted before "Flags:" when it is present;
                // otherwise they are appended to the end.
                int infoIndex = resultString.IndexOf("Flags:");
                if (infoIndex != -1)
                {
                    resultString = resultString.Insert(infoIndex, extraString + "; ");
                }
                else
                {
                    resultString += extraString;
                }
            }

            return resultString;
        }


        /// <summary>
        /// GetClosestHitResult is used to hit test a ray to the model.
        /// It returns the first hit result that is closest to the ray origin.
        /// </summary>
        /// <param name="localRay">ray (vector is defined in object's local coordinates space)</param>
        /// <param name="hitTestContext">additional parameters for the current hit test (usually provided by the DXViewportView)</param>
        /// <returns>Returns the closest ray hit test result</returns>
        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            if (DXMesh == null || !this.IsActuallyVisible || !this.IsHitTestVisible)
                return null;


            // Before hit-testing we need to be sure the OctTree is created when needed
            GenerateOctTreeForMeshIfNeeded(forceCreateOctTreeRegardlessOfPositionsCount: false);


            // Ray vector is defined in object's local space - so no transformation is needed.
            var dxHitTestResult = DXMesh.HitTest(ref localRay, hitTestContext, 0, stopOnFirstHit: false);
            if (dxHitTestResult == null)
                return null;

            dxHitTestResult.HitSceneNode = this;

            return new DXRayHitTestWpfModel3DResult(dxHitTestResult, GeometryModel3D);
        }

        /// <summary>
        /// GetNextHitResult method is used to return more then one hit result for one ray.
        /// This method is usually called after the GetClosestHitResult.
        /// The method returns additional hits from the same object (behind the defined position in the ray direction) without the needs to Hit-test the whole scene again.
        /// </summary>
        /// <param name="localRay">ray (vector is defined in object's local coordinates space)</param>
        /// <param name="hitTestContext">additional parameters for the current hit test (usually provided by the DXViewportView)</param>
        /// <param name="previousHitResult">Additional hits after the previousHitResult</param>
        /// <returns>Returns the DXRayHitTestResult</returns>
        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            if (DXMesh == null || !this.IsActuallyVisible || !this.IsHitTestVisible)
                return null;


            // Before hit-testing we need to be sure the OctTree is created when needed
            GenerateOctTreeForMeshIfNeeded(forceCreateOctTreeRegardlessOfPositionsCount: false);


            // The search starts after the previous triangle, so a repeated call never returns the
            // same hit twice; a null previous result starts at triangle 0.
            int startTriangleIndex = previousHitResult != null ? previousHitResult.TriangleIndex + 1 : 0;
            
            // Ray vector is defined in object's local space - so no transformation is needed.
            DXRayHitTestResult dxHitTestResult = DXMesh.HitTest(ref localRay, hitTestContext, startTriangleIndex, stopOnFirstHit: true);


            if (dxHitTestResult == null)
                return null;

            dxHitTestResult.HitSceneNode = this;

            return new DXRayHitTestWpfModel3DResult(dxHitTestResult, GeometryModel3D);
        }

        /// <summary>
        /// Disposes the DXMesh and the used materials.
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (DXMesh != null)
                    {
                        DXMesh.Dispose();
                        DXMesh = null;
                    }

                    if (_frontMaterial != null)
                    {
                        _frontMaterial.Dispose();
                        _frontMaterial = null;
                    }

                    if (_backMaterial != null)
                    {
                        _backMaterial.Dispose();
                        _backMaterial = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void GeometryModelMaterialChanged(DependencyProperty dependencyProperty)
        {
            // Marking the engine material dirty makes the next SetUsedDXMaterial call refresh it
            // from the new desktop material.
            _geometryModelMaterialChanged = true;

            var frontWpfMaterial = _frontMaterial as DirectX.Materials.WpfMaterial;
            if (frontWpfMaterial != null)
                frontWpfMaterial.IsDirty = true; // IsDirty is set to true so that DXMaterial is regenerated
        }

        private void GeometryModelBackMaterialChanged(DependencyProperty dependencyProperty)
        {
            _geometryModelBackMaterialChanged = true;

            var wpfBackMaterial = _backMaterial as DirectX.Materials.WpfMaterial;
            if (wpfBackMaterial != null)
                wpfBackMaterial.IsDirty = true; // IsDirty is set to true so that DXMaterial is regenerated
        }

        private void OnMeshGeometry3DChanged(DependencyProperty dependencyProperty)
        {
            // This only sets a flag; the mesh is rebuilt in the next Update, so several geometry
            // changes before a frame cause one rebuild.
            _getOrCreateMeshGeometry3D = true;
        }
    }
}
