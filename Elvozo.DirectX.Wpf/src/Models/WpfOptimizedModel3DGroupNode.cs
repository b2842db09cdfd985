using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows;

using Elvozo.DirectX;
using Matrix = SharpDX.Matrix;
using Ray = SharpDX.Ray;
using Elvozo.DirectX.Materials;
using Elvozo.Utilities;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// WpfOptimizedModel3DGroupNode extracts the geometry data from WPF geometry objects (WPF Model3DGroup) and adds them to a single DXMultiMeshGeometry3D object.
    /// The WpfOptimizedModel3DGroupNode processes only basic data from the source WPF objects (Transformations, Materials, BackMaterials, Geometry) and does not support advanced properties
    /// (for example does not support GeometryModel3D.SetValue, Model3DGroup.GetValue property references, Animations, ModelVisual3D, Viewport2DVisual3D)
    /// <para>
    /// The main goal for creating WpfOptimizedModel3DGroupNode was to optimize the hit-testing. 
    /// WpfOptimizedModel3DGroupNode performs the hit-testing on 
    /// optimized DXMultiMeshGeometry3D object that can properly report the hit results.
    /// </para>
    /// </summary>
    public class WpfOptimizedModel3DGroupNode : BaseWpfObjectNode, IRayHitTestedObject, IShadowCastingNode, IShadowReceivingNode
    {
        private Dictionary<long, MeshDetails> _uniqueModel3DGroupMaterials;
        private Dictionary<long, MeshDetails> _uniqueBackModel3DGroupMaterials;
        private List<MeshDetails> _meshDetailsWithMaterial;
        private List<MeshDetails> _backMeshDetailsWithMaterial;
        private List<MeshDetails> _meshDetailsWithGroupMaterials;
        private List<MeshDetails> _backMeshDetailsWithGroupMaterials;

        private WpfOptimizedModel3DGroupNode _originalNodeInstance;

        private List<RenderablePrimitiveBase> _allRenderableObjects;

        private Material[] _materialsWithNewEffect;
        private Material[] _backMaterialsWithNewEffect;

        private bool _combineModelsWithSameMaterial;
        private Effect _materialEffect;

        private DXMultiMeshGeometry3D _dxMultiMeshGeometry3D;
        private DXMultiMeshGeometry3D _dxMultiMeshGeometry3DWithBackMaterials;

        private Model3DGroup _model3DGroup;

        /// <summary>
        /// Gets or sets a value indicating whether the Model3DGroup objects should combine models (child Model3D) with same Material into single DXMultiMeshGeometry3D object.<br/>
        /// If true, then less number of objects is created to represent the data in Model3DGroup.<br/>
        /// <para>
        /// This value is only read in OnInitializeResource method and any changes after BaseDXElement is initialized have no effect.
        /// </para>
        /// </summary>
        public bool CombineModelsWithSameMaterial
        {
            get { return _combineModelsWithSameMaterial; }
            set
            {
                // Combining decides how sub-meshes are built, so it cannot change after the meshes
                // exist.
                if (this.IsInitialized)
                    throw new DXEngineException("CombineModelsWithSameMaterial can be changed only before the WpfOptimizedModel3DGroupNode is initialized");

                _combineModelsWithSameMaterial = value;
            }
        }
        /// <summary>
        /// Gets or sets the default value for the CombineModelsWithSameMaterial property, when a new WpfOptimizedModel3DGroupNode object is created.
        /// </summary>
        public static bool DefaultCombineModelsWithSameMaterial = true;


        /// <summary>
        /// Gets or sets the Effect object that will be assigned to all material objects. Note that only the Effect object is assigned (the material properties (brushes, textures) are preserved).
        /// <para>
        /// If it is null, then the original effect of wpf material is used if it exists or the layout is determined determined based on the material (diffuse color, specular color, emissive color, texture coordinates, ...).
        /// </para>
        /// </summary>
        public Effect MaterialEffect
        {
            get { return _materialEffect; }
            set { _materialEffect = value; }
        }


        #region Properties

        /// <summary>
        /// Gets the sored DXMultiMeshGeometry3D object that holds the geometry info.
        /// <para>
        /// This object exists only after the scene is initialized.
        /// </para>
        /// </summary>
        public DXMultiMeshGeometry3D DXMultiMeshGeometry3D
        {
            get { return _dxMultiMeshGeometry3D; }
            private set { _dxMultiMeshGeometry3D = value; }
        }

        /// <summary>
        /// Gets the sored DXMultiMeshGeometry3D object that holds the geometry info of materials assigned as back materials (GeometryModel3D.BackMaterial).
        /// <para>
        /// This object exists only after the scene is initialized.
        /// </para>
        /// </summary>
        public DXMultiMeshGeometry3D DXMultiMeshGeometry3DWithBackMaterials
        {
            get { return _dxMultiMeshGeometry3DWithBackMaterials; }
            private set { _dxMultiMeshGeometry3DWithBackMaterials = value; }
        }

        /// <summary>
        /// Gets the source Model3DGroup object.
        /// </summary>
        public Model3DGroup Model3DGroup
        {
            get { return _model3DGroup; }
            private set { _model3DGroup = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the source WPF objects (Model3DGroup, GeometryModel3D, Material, Geometry) should automatically be cleared after the resources are initialized.
        /// <para>
        /// Clearing the source object speeds up the memory management because if no WPF objects are referenced by the WpfOptimizedModel3DGroupNode then such WPF objects can be cleared.
        /// </para>
        /// </summary>
        public bool AutomaticallyClearWpfObjectsAfterInitialization { get; set; }


        private bool _isCastingShadow = true;
        /// <summary>
        /// Get or sets value that specifies if this object is casting shadows if shadows are turned on.
        /// </summary>
        public bool IsCastingShadow
        {
            get { return _isCastingShadow; }
            set
            {
                _isCastingShadow = value;

                // The property is used only when CollectRenderableObjects is called and sets the _allRenderableObjects
                // Because of this we also need to update all existing _allRenderableObjects

                if (_allRenderableObjects != null)
                {
                    for (int i = 0; i < _allRenderableObjects.Count; i++)
                        _allRenderableObjects[i].IsCastingShadow = value;
                }
            }
        }

        private bool _isReceivingShadow = true;

        /// <summary>
        /// Get or sets value that specifies if this object is receiving shadows if shadows are turned on.
        /// </summary>
        public bool IsReceivingShadow
        {
            get { return _isReceivingShadow; }
            set
            {
                _isReceivingShadow = value;

                // The property is used only when CollectRenderableObjects is called and sets the _allRenderableObjects
                // Because of this we also need to update all existing _allRenderableObjects

                if (_allRenderableObjects != null)
                {
                    for (int i = 0; i < _allRenderableObjects.Count; i++)
                        _allRenderableObjects[i].IsReceivingShadow = value;
                }
            }
        }

        #endregion



        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="model3DGroup">Model3DGroup object that will converted into high optimized structure</param>
        /// <param name="name">name</param>
        public WpfOptimizedModel3DGroupNode(Model3DGroup model3DGroup, string name = null)
            : base(model3DGroup, name)
        {
            // This is set before the null check, while IsInitialized is still false, so the setter
            // cannot throw.
            this.CombineModelsWithSameMaterial = DefaultCombineModelsWithSameMaterial;

            if (model3DGroup == null)
                throw new ArgumentNullException("model3DGroup", "model3DGroup is null.");

            this.Name = name;

            this.Model3DGroup = model3DGroup;

            this.Bounds = model3DGroup.Bounds.ToDXEngineBounds();

            this.Transform = model3DGroup.Transform.ToDXTransform();
        }

        /// <summary>
        /// Constructor that is used for creating instances - user should not call this constructor directly.
        /// </summary>
        /// <param name="originalNodeInstance">original WpfOptimizedModel3DGroupNode that was used as wpfObject</param>
        /// <param name="effect">Effect that is used for the shared node</param>
        internal WpfOptimizedModel3DGroupNode(WpfOptimizedModel3DGroupNode originalNodeInstance, Effect effect)
            : base(originalNodeInstance.Model3DGroup, null)
        {
            // The original is kept alive by AddRef; Dispose on this instance calls Dispose on the
            // original to release that reference.
            _originalNodeInstance = originalNodeInstance;

            // We need to call AddRef on original object so it will not be automatically disposed because of calling to Dispose from this object.
            originalNodeInstance.AddRef();


            // Use can replace the effect only if it is different from the original
            if (effect != originalNodeInstance.MaterialEffect)
            {
                // All fakeMaterials (WpfMaterial objects) need to use the new effect
                // They can have the same original Material so be carefull and first make a copy of them.

                // When changing material of an object instance, the WpfMaterial is also shared.
                // If we use assigned material effect, then we need to make copies of 
                // DXMultiMeshGeometry3D and DXMultiMeshGeometry3DWithBackMaterials
                // and their WpfMaterial objects (SharpDXMaterial object stays the same).

                if (originalNodeInstance.DXMultiMeshGeometry3D != null)
                {
                    this._materialsWithNewEffect = MakeCloneOfMaterials(originalNodeInstance.DXMultiMeshGeometry3D, effect);
                }

                if (originalNodeInstance.DXMultiMeshGeometry3DWithBackMaterials != null)
                {
                    this._backMaterialsWithNewEffect = MakeCloneOfMaterials(originalNodeInstance.DXMultiMeshGeometry3DWithBackMaterials, effect);
                }

            }

            this.Bounds = _originalNodeInstance.Bounds;
            this.Transform = _originalNodeInstance.Transform;
        }



        protected override void OnInitializeResources(DXScene dxScene)
        {
            // An instance shares the original node's geometry and only needs that original
            // initialized, because it renders the original's meshes with its own world matrix.
            if (_originalNodeInstance != null)
            {
                // If this is a geometry instance, then the mesh data is taken from original object
                // But we still need to initialize it

                if (!_originalNodeInstance.IsInitialized)
                    _originalNodeInstance.InitializeResources(dxScene);

                base.OnInitializeResources(dxScene);

                return;
            }


            // Geometry is built only once; if InitializeResources runs again, the existing DX
            // meshes are reused and only re-initialized on the device.
            if (this.DXMultiMeshGeometry3D == null && this.DXMultiMeshGeometry3DWithBackMaterials == null)
            {
                InitializeMeshGeometry(this.Model3DGroup);


                if ((_meshDetailsWithMaterial.Count > 0) || (_meshDetailsWithGroupMaterials.Count > 0))
                {
                    this.DXMultiMeshGeometry3D = new DXMultiMeshGeometry3D(this.Name);

                    // We can use cloned Bounds
                    this.DXMultiMeshGeometry3D.Bounds = this.Bounds.Clone();

                    AddMaterialsToMesh(_meshDetailsWithMaterial, this.DXMultiMeshGeometry3D);
                    AddMaterialsToMesh(_meshDetailsWithGroupMaterials, this.DXMultiMeshGeometry3D);
                }

                if ((_backMeshDetailsWithMaterial.Count > 0) || (_backMeshDetailsWithGroupMaterials.Count > 0))
                {
                    this.DXMultiMeshGeometry3DWithBackMaterials = new DXMultiMeshGeometry3D(this.Name);

                    // We can use cloned Bounds
                    this.DXMultiMeshGeometry3DWithBackMaterials.Bounds = this.Bounds.Clone();

                    AddMaterialsToMesh(_backMeshDetailsWithMaterial, this.DXMultiMeshGeometry3DWithBackMaterials);
                    AddMaterialsToMesh(_backMeshDetailsWithGroupMaterials, this.DXMultiMeshGeometry3DWithBackMaterials);
                }
            }


            if (this.DXMultiMeshGeometry3D != null && !this.DXMultiMeshGeometry3D.IsInitialized)
                this.DXMultiMeshGeometry3D.InitializeResources(dxScene.DXDevice);

            if (this.DXMultiMeshGeometry3DWithBackMaterials != null && !this.DXMultiMeshGeometry3DWithBackMaterials.IsInitialized)
                this.DXMultiMeshGeometry3DWithBackMaterials.InitializeResources(dxScene.DXDevice);


            // Clearing here also clears the MeshDetails lists that hit-testing uses to find the
            // hit GeometryModel3D. After clearing, hit results carry no model.
            if (this.AutomaticallyClearWpfObjectsAfterInitialization)
                ClearWpfObjects();


            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// Call ClearWpfObjects method to clear all internal data structures that are used on the source WPF objects.
        /// </summary>
        public void ClearWpfObjects()
        {
            this.Model3DGroup = null;

            if (this._uniqueModel3DGroupMaterials != null)
                _uniqueModel3DGroupMaterials.Clear();

            if (this._uniqueBackModel3DGroupMaterials != null)
                _uniqueBackModel3DGroupMaterials.Clear();

            if (this._meshDetailsWithMaterial != null)
                _meshDetailsWithMaterial.Clear();

            if (this._backMeshDetailsWithMaterial != null)
                _backMeshDetailsWithMaterial.Clear();

            if (this._meshDetailsWithGroupMaterials != null)
                _meshDetailsWithGroupMaterials.Clear();

            if (this._backMeshDetailsWithGroupMaterials != null)
                _backMeshDetailsWithGroupMaterials.Clear();

            this.wpfObject = null;
        }


        private void AddMaterialsToMesh(IEnumerable<MeshDetails> meshDetailsCollection, DXMultiMeshGeometry3D toDXMultiMeshGeometry3D)
        {
            if (meshDetailsCollection == null)
                return;

            foreach (MeshDetails meshDetails in meshDetailsCollection)
            {
                System.Windows.Media.Media3D.Material wpfMaterial = meshDetails.Material;

                Rect fittedTextureCoordinatesRect = Rect.Empty;
                IList<IList<Point>> meshesTextureCoordinates = null;

                // Texture coordinates are only prepared for diffuse-textured materials. When this
                // is built, meshesTextureCoordinates gets exactly one entry per mesh, with null
                // where a mesh has no usable coordinates.
                if (WpfMaterial.MaterialContainsBrush(wpfMaterial) && meshDetails.MeshGeometries.Count > 0)
                {
                    meshesTextureCoordinates = new List<IList<Point>>(meshDetails.MeshGeometries.Count);

                    foreach (MeshGeometry3D meshGeometry in meshDetails.MeshGeometries)
                    {
                        Rect currentFittedTextureCoordinatesRect = Rect.Empty;
                        PointCollection textureCoordinates = meshGeometry.TextureCoordinates;

                        int textureCount;

                        if (textureCoordinates != null)
                        {
                            textureCount = textureCoordinates.Count;

                            if (textureCount > 0)
                            {
                                // When using packed textures, we still assign fittedTextureCoordinatesRect just once at first material - we assume that all packed textures have same size
                                if (WpfMaterial.MaterialRequiresTileViewPort(wpfMaterial))
                                    fittedTextureCoordinatesRect = textureCoordinates.GetTextureCoordinatesBounds(textureCount);

                                currentFittedTextureCoordinatesRect = WpfMaterial.GetAbsoluteMappingViewPort(wpfMaterial, fittedTextureCoordinatesRect);
                            }
                        }
                        else
                        {
                            textureCount = 0;
                        }


                        if (!currentFittedTextureCoordinatesRect.IsEmpty)
                        {
                            // Use GetFittedTextureCoordinatesArray to return texture coordinates that are located in the loaded texture in DirectX TextureManager (or TexturePacker from this texture part is also loaded)
                            IList<Point> fittedTextureCoordinates = textureCoordinates.GetTransformedTextureCoordinates(textureCount, currentFittedTextureCoordinatesRect.X, currentFittedTextureCoordinatesRect.Y, currentFittedTextureCoordinatesRect.Width, currentFittedTextureCoordinatesRect.Height);
                            meshesTextureCoordinates.Add(fittedTextureCoordinates);
                        }
                        else
                        {
                            meshesTextureCoordinates.Add(null);
                        }
                    }
                }


                // The WPF material may already have a DX material attached; only a WpfMaterial
                // created here is disposed after AddSubMesh. This assumes AddSubMesh keeps its own
                // reference to the material.
                Material sharedFromMaterial = WpfMaterial.GetUsedDXMaterial(wpfMaterial, parentDXScene.DXDevice);
                bool prevSharedFromMaterialWasNull = (sharedFromMaterial == null);

                if (sharedFromMaterial == null)
                    sharedFromMaterial = new WpfMaterial(wpfMaterial, fittedTextureCoordinatesRect, parentDXScene.DXDevice);


                // Here the MaterialEffect overwrites original effect
                if (this.MaterialEffect != null)
                    sharedFromMaterial.Effect = this.MaterialEffect;


                int subMeshIndex = toDXMultiMeshGeometry3D.AddSubMesh(sharedFromMaterial, meshDetails.MeshGeometries, meshDetails.Transforms, meshesTextureCoordinates);
                // The sub-mesh index is stored back so hit results can be mapped back to the
                // source GeometryModel3D.
                meshDetails.SubMeshIndex = subMeshIndex;



                if (prevSharedFromMaterialWasNull)
                    sharedFromMaterial.Dispose();
            }
        }


        public override bool UpdateBounds(bool forceUpdate = false)
        {
            // An instance copies the original's bounds at construction and never recomputes them.
            if (_originalNodeInstance != null)
                return false;

            if (!forceUpdate && ((this.DirtyFlags & SceneNodeDirtyFlags.BoundsChanged) == 0))
                return false;


            if (this.DXMultiMeshGeometry3D == null)
                return false;


            if (this.DXMultiMeshGeometry3D.Bounds != null)
            {
                if (this.Bounds == null)
                    this.Bounds = this.DXMultiMeshGeometry3D.Bounds.Clone();
                else
                    this.Bounds.CopyFrom(this.DXMultiMeshGeometry3D.Bounds);

                // The mesh bounds are local; the node transform is applied so Bounds are given in
                // the parent's space.
                if (this.Transform != null && !this.Transform.IsIdentity)
                    this.Bounds.Transform(this.Transform);
            }
            else if (this.Bounds != null)
            {
                this.Bounds.Clear();
            }

            base.NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
            base.NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);

            return true;
        }


        /// <summary>
        /// OnWorldMatrixChanged is called when the WorldMatrix object is changed.
        /// Here we also need to update all internal _allRenderableObjects (RenderableObjectNodePrimitive objects) that reference this node.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            if (_allRenderableObjects == null)
                return;

            for (int i = 0; i < _allRenderableObjects.Count; i++)
            {
                // When the matrix is identity, the existing WorldMatrix value on the primitives is
                // left as it is; only the flag switches.
                if (IsWorldMatrixIdentity)
                {
                    _allRenderableObjects[i].IsWorldMatrixIdentity = true;
                }
                else
                {
                    _allRenderableObjects[i].IsWorldMatrixIdentity = false;
                    _allRenderableObjects[i].WorldMatrix = WorldMatrix;
                    _allRenderableObjects[i].CalculateWorldInverseTransposeMatrix();
                }
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);
        }



        /// <summary>
        /// Collects every GeometryModel3D into MeshDetails lists, split into front and back and
        /// into merged and unmerged. With a null group, the four lists are set up empty, but the
        /// two merged lists stay null.
        /// </summary>
        private void InitializeMeshGeometry(Model3DGroup group)
        {
            _uniqueModel3DGroupMaterials = new Dictionary<long, MeshDetails>();
            _uniqueBackModel3DGroupMaterials = new Dictionary<long, MeshDetails>();

            _meshDetailsWithGroupMaterials     = new List<MeshDetails>();
            _backMeshDetailsWithGroupMaterials = new List<MeshDetails>();

            if (group == null)
                return;

            RecursiveGetGeometry(group, null);

            if (_uniqueModel3DGroupMaterials.Count > 0)
                _meshDetailsWithMaterial = _uniqueModel3DGroupMaterials.Values.ToList();
            else
                _meshDetailsWithMaterial = new List<MeshDetails>();

            // Dropping the dictionary after copying its values into a list keeps the sub-mesh
            // order fixed from this point on.
            _uniqueModel3DGroupMaterials = null; // not needed anymore

            if (_uniqueBackModel3DGroupMaterials.Count > 0)
                _backMeshDetailsWithMaterial = _uniqueBackModel3DGroupMaterials.Values.ToList();
            else
                _backMeshDetailsWithMaterial = new List<MeshDetails>();

            _uniqueBackModel3DGroupMaterials = null; // not needed anymore
        }

        private void RecursiveGetGeometry(Model3DGroup model3DGroup, Transform3D groupTransform)
        {
            foreach (Model3D model3D in model3DGroup.Children)
            {
                var geometryModel3D = model3D as GeometryModel3D;
                if (geometryModel3D != null)
                {
                    if (geometryModel3D.Material != null)
                        HandleGeometryModel3D(geometryModel3D, geometryModel3D.Material, groupTransform, false);

                    if (geometryModel3D.BackMaterial != null)
                        HandleGeometryModel3D(geometryModel3D, geometryModel3D.BackMaterial, groupTransform, true);
                }
                else
                {
                    // Recursively call RecursiveGetGeometry if child object is Model3DGroup
                    var group = model3D as Model3DGroup;
                    if (group != null)
                    {
                        // Identity group transforms are not stored, so untransformed subtrees pass
                        // null or the inherited transform down unchanged.
                        if (group.Transform != null && !group.Transform.Value.IsIdentity)
                        {
                            if (groupTransform == null || groupTransform.Value.IsIdentity)
                            {
                                RecursiveGetGeometry(group, group.Transform);
                            }
                            else
                            {
                                // combine transformations
                                // NOTE: When combining transformations then the order is reversed
                                RecursiveGetGeometry(group, new MatrixTransform3D(group.Transform.Value * groupTransform.Value));
                            }
                        }
                        else
                        {
                            RecursiveGetGeometry(group, groupTransform);
                        }
                    }
                    else if (model3D is System.Windows.Media.Media3D.Light)
                    {
                        // Lights inside the group become child light nodes; they are added again
                        // each time InitializeMeshGeometry runs.
                        var lightNode = new WpfLightNode((System.Windows.Media.Media3D.Light)model3D);
                        this.AddChild(lightNode);
                    }
                }
            }
        }

        private void HandleGeometryModel3D(GeometryModel3D geometryModel3D, System.Windows.Media.Media3D.Material groupMaterial, Transform3D groupTransform, bool isBackMaterial)
        {
            if (groupMaterial == null)
                return;

            MeshDetails meshDetails;

            // When combining is off, the key is -1, so every GeometryModel3D gets its own
            // MeshDetails and its own sub-mesh.
            var usedUniqueMaterialsLayout = CombineModelsWithSameMaterial ? GetMaterialLayoutId(groupMaterial) : -1;
            if (usedUniqueMaterialsLayout < 0)
            {
                // Materials that cannot be keyed are not merged: each call adds a new MeshDetails,
                // even when the same Material instance repeats.
                var meshDetailsWithGroupMaterials = isBackMaterial ? _backMeshDetailsWithGroupMaterials : _meshDetailsWithGroupMaterials;

                meshDetails = new MeshDetails(groupMaterial, usedUniqueMaterialsLayout);
                meshDetailsWithGroupMaterials.Add(meshDetails);
            }
            else
            {
                var uniqueMaterials = isBackMaterial ? _uniqueBackModel3DGroupMaterials : _uniqueModel3DGroupMaterials;

                // Front and back materials use separate dictionaries, so a key shared by a front
                // and a back material still creates two sub-meshes. The first material seen for a
                // key becomes the material used to render every mesh merged under it.
                if (!uniqueMaterials.TryGetValue(usedUniqueMaterialsLayout, out meshDetails))
                {
                    meshDetails = new MeshDetails(groupMaterial, usedUniqueMaterialsLayout);

                    uniqueMaterials.Add(usedUniqueMaterialsLayout, meshDetails);
                }
            }


            // A non-MeshGeometry3D geometry is skipped here, but its MeshDetails is already
            // created or registered above. That MeshDetails can stay empty with no meshes.
            var meshGeometry = geometryModel3D.Geometry as MeshGeometry3D;
            if (meshGeometry == null)
                return;

            // Add the geometryModel3D object to the list
            meshDetails.MeshGeometries.Add(meshGeometry);

            // MeshGeometries, Transforms and GeometryModel3Ds are added in step and share indexes.
            // Hit-testing uses the index of a model in GeometryModel3Ds as the mesh index in the
            // sub-mesh.
            meshDetails.GeometryModel3Ds.Add(geometryModel3D);

            // Cache transform that needs to be applied to the meshGeometry vertices
            var geometryModel3DTransform = geometryModel3D.Transform;

            if (geometryModel3DTransform != null)
            {
                if (!geometryModel3DTransform.Value.IsIdentity)
                {
                    if (groupTransform == null || groupTransform.Value.IsIdentity)
                    {
                        meshDetails.Transforms.Add(geometryModel3DTransform);
                    }
                    else
                    {
                        // combine transformations
                        // NOTE: When combining transformations then the order is reversed
                        meshDetails.Transforms.Add(new MatrixTransform3D(geometryModel3DTransform.Value * groupTransform.Value));
                    }
                }
                else // we still need to add the transform to make sure that transforms.Count is the same as geometryModels.Meshes.Count
                {
                    // An identity model transform adds the group transform, which can be null; a
                    // null entry keeps the list indexes lined up with MeshGeometries.
                    meshDetails.Transforms.Add(groupTransform);
                }
            }
            else // we still need to add the transform to make sure that transforms.Count is the same as geometryModels.Meshes.Count
            {
                meshDetails.Transforms.Add(groupTransform);
            }
        }

        private long HandleDiffuseMaterial(DiffuseMaterial wpfMaterial)
        {
            var diffuseSolidBrush = wpfMaterial.Brush as SolidColorBrush;
            if (diffuseSolidBrush != null)
            {
                var alpha = diffuseSolidBrush.Color.A;
                // Brush opacity below 1 scales the alpha before it goes into the key, so a brush
                // with A=255 and Opacity 0.5 is keyed as alpha 127, not 255.
                if (diffuseSolidBrush.Opacity < 1)
                    alpha = (byte)(alpha * diffuseSolidBrush.Opacity);

                // The key packs alpha, R, G, B into one long; alpha is shifted right by 2 first so
                // the top byte stays below 64 and the key stays positive. Example: opaque red
                // (A=255, R=255) gives (63 << 24) + (255 << 16) = 1073741824 + 16711680 =
                // 1090453504. Colors whose alpha differs only in the low two bits therefore get
                // the same key and are merged into one sub-mesh.
                return ((alpha >> 2) << 24) +
                       (diffuseSolidBrush.Color.R << 16) +
                       (diffuseSolidBrush.Color.G << 8) +
                       diffuseSolidBrush.Color.B;
            }

            // -1 means the material cannot be keyed (non-solid brush, for example a texture), and
            // HandleGeometryModel3D then gives it its own MeshDetails instead of merging it.
            return -1;
        }

        private long HandleSpecularMaterial(SpecularMaterial wpfMaterial)
        {
            var specularSolidBrush = wpfMaterial.Brush as SolidColorBrush;
            if (specularSolidBrush != null)
            {
                byte specularPower;
                // The power is clamped to 127 so it fits the top byte of the key without turning
                // the sign bit on; Convert.ToByte rounds the value, so powers 10.4 and 10.0 both
                // become 10 and share a key.
                if (wpfMaterial.SpecularPower > 127) // specularPower is limited to 127
                    specularPower = 127;
                else
                    specularPower = Convert.ToByte(wpfMaterial.SpecularPower);

                // A white material color leaves the brush color unchanged, so the multiplication
                // is skipped.
                if (wpfMaterial.Color.R == 255 && wpfMaterial.Color.G == 255 && wpfMaterial.Color.B == 255)
                {
                    return (specularPower << 24) +
                           (specularSolidBrush.Color.R << 16) +
                           (specularSolidBrush.Color.G << 8) +
                           specularSolidBrush.Color.B;
                }

                // Multiply specular color with the color from the brush
                var specularColorR = wpfMaterial.Color.R * specularSolidBrush.Color.R >> 8;
                var specularColorG = wpfMaterial.Color.G * specularSolidBrush.Color.G >> 8;
                var specularColorB = wpfMaterial.Color.B * specularSolidBrush.Color.B >> 8;

                return (specularPower << 24) + (specularColorR << 16) + (specularColorG << 8) + specularColorB;
            }

            // A non-solid specular brush returns 0, the same as having no specular child, so the
            // specular part adds nothing to the key.
            return 0;
        }

        /// <summary>
        /// Builds a long key that is equal for materials that can share one sub-mesh. It returns -1
        /// for any material that cannot be merged. Only DiffuseMaterial and MaterialGroup are
        /// keyed; every other material type gives -1.
        /// </summary>
        private long GetMaterialLayoutId(System.Windows.Media.Media3D.Material wpfMaterial)
        {
            if (wpfMaterial is DiffuseMaterial)
                return HandleDiffuseMaterial((DiffuseMaterial)wpfMaterial);

            var materialGroup = wpfMaterial as MaterialGroup;
            if (materialGroup != null)
            {
                // A group with one child is keyed the same as that child alone, so a
                // DiffuseMaterial and a MaterialGroup holding only that DiffuseMaterial are
                // merged.
                if (materialGroup.Children.Count == 1)
                    return GetMaterialLayoutId(materialGroup.Children[0]);

                long diffuseMaterialLayoutId  = 0;
                long specularMaterialLayoutId = 0;

                for (int i = 0; i < materialGroup.Children.Count; i++)
                {
                    var childMaterial = materialGroup.Children[i];

                    if (childMaterial is DiffuseMaterial)
                    {
                        // A second DiffuseMaterial in the group makes the material unmergeable.
                        if (diffuseMaterialLayoutId != 0) // only one DiffuseMaterial is allowed
                            return -1;

                        diffuseMaterialLayoutId = HandleDiffuseMaterial((DiffuseMaterial)childMaterial);

                        // A diffuse child with a non-solid brush gives -1, and 0 means fully
                        // transparent black; both stop the group from being merged.
                        if (diffuseMaterialLayoutId <= 0)
                            return -1;
                    }
                    else if (childMaterial is SpecularMaterial)
                    {
                        // Only one SpecularMaterial is allowed; a second one makes the material
                        // unmergeable.
                        if (specularMaterialLayoutId != 0)
                            return -1;

                        specularMaterialLayoutId = HandleSpecularMaterial((SpecularMaterial)childMaterial);
                    }
                    else if (childMaterial is EmissiveMaterial)
                    {
                        var emissiveMaterial = (EmissiveMaterial)childMaterial;

                        var emissiveBrush = emissiveMaterial.Brush as SolidColorBrush;
                        if (emissiveBrush != null && (emissiveBrush.Color.R == 0 && emissiveBrush.Color.G == 0 && emissiveBrush.Color.B == 0))
                        {
                            // Black emissive brush is same as no emissive brush; with continue; we do not create different material in this case
                            continue;
                        }

                        return -1;
                    }
                    else
                    {
                        return -1;
                    }
                }

                // The diffuse key fills the low 24 bits plus the alpha bits 24..29, and the
                // specular key also uses bits 24..30. The sum can carry into the same bits, so two
                // different diffuse/specular pairs can end up with the same key. An empty group,
                // or a group with only black emissive children, sums to 0, which is still a valid
                // key that is 0 or greater.
                return diffuseMaterialLayoutId + specularMaterialLayoutId;
            }

            return -1;
        }


        protected override void OnIsVisibleChanged(bool newIsVisibleValue)
        {
            if (_allRenderableObjects != null)
            {
                for (int i = 0; i < _allRenderableObjects.Count; i++)
                    _allRenderableObjects[i].IsVisible = newIsVisibleValue;
            }

            base.OnIsVisibleChanged(newIsVisibleValue);
        }

        /// <summary>
        /// Called from base class to return RenderablePrimitiveBase objects that can be added to a SceneNodesRenderingManager class.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            // The list is reused, and the shadow, visibility and world-matrix setters write to
            // every primitive in it.
            if (_allRenderableObjects == null)
                _allRenderableObjects = new List<RenderablePrimitiveBase>();
            else
                _allRenderableObjects.Clear();

            // Instances build primitives from the original's meshes but pass their own world
            // matrix and shadow flags, plus the cloned materials if present. Back materials are
            // added before front materials.
            if (_originalNodeInstance != null)
            {
                // For geometry instances we get all data from original object

                if (_originalNodeInstance.DXMultiMeshGeometry3DWithBackMaterials != null)
                {
                    var materials = _backMaterialsWithNewEffect ?? _originalNodeInstance.DXMultiMeshGeometry3DWithBackMaterials.Materials;

                    this.FillRenderablePrimitivesList(_originalNodeInstance.DXMultiMeshGeometry3DWithBackMaterials, 
                                                                       isWorldMatrixIdentity: this.IsWorldMatrixIdentity, 
                                                                       worldMatrix: ref this.WorldMatrix, 
                                                                       materials: materials,
                                                                       isBackFaceMaterial: true, 
                                                                       isCastingShadow: _isCastingShadow, 
                                                                       isReceivingShadow: _isReceivingShadow, 
                                                                       fillObjectsList: _allRenderableObjects);
                }

                if (_originalNodeInstance.DXMultiMeshGeometry3D != null)
                {
                    var materials = _materialsWithNewEffect ?? _originalNodeInstance.DXMultiMeshGeometry3D.Materials;

                    this.FillRenderablePrimitivesList(_originalNodeInstance.DXMultiMeshGeometry3D, 
                                                                       isWorldMatrixIdentity: this.IsWorldMatrixIdentity,
                                                                       worldMatrix: ref this.WorldMatrix, 
                                                                       materials: materials, 
                                                                       isBackFaceMaterial: false,
                                                                       isCastingShadow: _isCastingShadow, 
                                                                       isReceivingShadow: _isReceivingShadow, 
                                                                       fillObjectsList: _allRenderableObjects);
                }
                
                return;
            }


            if (this.DXMultiMeshGeometry3DWithBackMaterials != null)
            {
                FillRenderablePrimitivesList(this.DXMultiMeshGeometry3DWithBackMaterials,
                                             isWorldMatrixIdentity: this.IsWorldMatrixIdentity,
                                             worldMatrix: ref this.WorldMatrix, 
                                             materials: this.DXMultiMeshGeometry3DWithBackMaterials.Materials,
                                             isBackFaceMaterial: true, 
                                             isCastingShadow: _isCastingShadow, 
                                             isReceivingShadow: _isReceivingShadow, 
                                             fillObjectsList: _allRenderableObjects);
            }

            if (this.DXMultiMeshGeometry3D != null)
            {
                FillRenderablePrimitivesList(this.DXMultiMeshGeometry3D, 
                                             isWorldMatrixIdentity: this.IsWorldMatrixIdentity,
                                             worldMatrix: ref this.WorldMatrix, 
                                             materials: this.DXMultiMeshGeometry3D.Materials,
                                             isBackFaceMaterial: false, 
                                             isCastingShadow: _isCastingShadow, 
                                             isReceivingShadow: _isReceivingShadow, 
                                             fillObjectsList: _allRenderableObjects);
            }
        }

        /// <summary>
        /// Creates one primitive per sub-mesh, each drawing its own index range of the shared
        /// buffers. Material is looked up by the sub-mesh's MaterialIndex, so materials must line
        /// up with the mesh's Materials array.
        /// </summary>
        private void FillRenderablePrimitivesList(DXMultiMeshGeometry3D multiMeshGeometry3D, 
                                                  bool isWorldMatrixIdentity, ref Matrix worldMatrix, 
                                                  Material[] materials,
                                                  bool isBackFaceMaterial, bool isCastingShadow, bool isReceivingShadow, 
                                                  List<RenderablePrimitiveBase> fillObjectsList)
        {
            if (multiMeshGeometry3D == null || multiMeshGeometry3D.SubMeshes == null)
                return;

            var customRenderingQueue = this.GetCustomRenderingQueue();

            for (int i = 0; i < multiMeshGeometry3D.SubMeshes.Length; i++)
            {
                SubMesh subMesh = multiMeshGeometry3D.SubMeshes[i];
                Material material = materials[subMesh.MaterialIndex];

                RenderableObjectNodePrimitive renderableObject;

                if (isWorldMatrixIdentity)
                {
                    renderableObject = new RenderableObjectNodePrimitive(this, multiMeshGeometry3D, 
                                                                         material, subMesh.IndexCount, subMesh.StartIndexLocation);
                }
                else
                {
                    renderableObject = new RenderableObjectNodePrimitive(this, multiMeshGeometry3D,
                                                                         material, subMesh.IndexCount, subMesh.StartIndexLocation, ref worldMatrix);
                }

                renderableObject.IsBackFaceMaterial = isBackFaceMaterial;
                renderableObject.IsCastingShadow = isCastingShadow;
                renderableObject.IsReceivingShadow = isReceivingShadow;
                renderableObject.IsVisible = this.IsActuallyVisible;

                fillObjectsList.Add(renderableObject);

                RenderingQueue renderingQueue;

                // A custom queue wins over the material queue. A null material with no custom
                // queue gives a primitive that is kept in the list but never queued.
                if (customRenderingQueue != null)
                {
                    renderingQueue = customRenderingQueue;
                }
                else if (material != null)
                {
                    // First try material rendering queue
                    renderingQueue = material.GetDefaultRenderingQueue(parentDXScene);

                    // Use standard queue if no material queue is available
                    if (renderingQueue == null && parentDXScene != null)
                        renderingQueue = parentDXScene.StandardGeometryRenderingQueue;
                }
                else
                {
                    renderingQueue = null;
                }

                if (renderingQueue != null)
                    renderingQueue.Add(renderableObject);
            }
        }

        /// <summary>
        /// Clones are made so an instance can change Effect without changing the original's
        /// WpfMaterial objects.
        /// </summary>
        private Material[] MakeCloneOfMaterials(DXMultiMeshGeometry3D multiMeshGeometry3D, Effect effect)
        {
            var sourceMaterials = multiMeshGeometry3D.Materials;
            if (sourceMaterials == null)
                return null;

            var materialsCount = sourceMaterials.Length;
            var clonedMaterials = new Material[materialsCount];

            for (int i = 0; i < materialsCount; i++)
            {
                var sourceMaterial = sourceMaterials[i];

                var clonedMaterial = sourceMaterial.Clone();
                clonedMaterial.Effect = effect;

                clonedMaterials[i] = clonedMaterial;
            }

            return clonedMaterials;
        }


        /// <summary>
        /// Called from RayTester classes to find if a RenderablePrimitive is hit by a ray
        /// </summary>
        /// <param name="localRay">ray that needs to be checked (the ray ia already converted into local space of the node)</param>
        /// <param name="hitTestContext"> hitTestContext</param>
        /// <returns>
        /// HitTestResult or null if the ray has not hit this node
        /// </returns>
        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            // Only front-material geometry is hit-tested; meshes that exist only as back materials
            // never report a hit.
            if (!this.IsActuallyVisible || !this.IsHitTestVisible || this.DXMultiMeshGeometry3D == null)
                return null;

            var dxHitResult = this.DXMultiMeshGeometry3D.HitTest(ref localRay, hitTestContext, 0, false);
            if (dxHitResult != null)
            {
                dxHitResult.HitSceneNode = this;

                // MultiMeshGeometry returns TriangleIndex in range from 0 to this.MultiMeshGeometry3D.TriangleIndicesCount
                // But, the MeshGeometry3D has its own indices of the hit triangles - update the TriangleIndex accordingly
                dxHitResult.TriangleIndex = this.DXMultiMeshGeometry3D.GetTriangleIndexInMesh(dxHitResult.TriangleIndex);

                // This reads _lastIntersectedSubMeshIndex and _lastIntersectedMeshIndex stored on the shared mesh by the
                // HitTest call just above, so nothing may run another hit test in between.
                var wpfHitModel3D = GetHitGeometryModel3D();

                return new DXRayHitTestWpfModel3DResult(dxHitResult, wpfHitModel3D);
            }

            return null;
        }

        /// <summary>
        /// Called from RayTester classes to find the next triangle (ray hit) that crosses the ray.
        /// </summary>
        /// <param name="localRay"></param>
        /// <param name="hitTestContext"> hitTestContext</param>
        /// <param name="previousHitResult">previous hit result</param>
        /// <returns>Next hit result or null is no more hits are detected</returns>
        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            if (!this.IsActuallyVisible || !this.IsHitTestVisible || this.DXMultiMeshGeometry3D == null)
                return null;


            int fromTriangleIndex;

            if (previousHitResult != null)
            {
                // The triangle index from the previous result is local to its mesh. Adding the
                // mesh's start index divided by 3 turns it back into a combined index, and the
                // next search starts one past it.
                fromTriangleIndex = previousHitResult.TriangleIndex + 1;

                var previousWpfHitTestResult = previousHitResult as DXRayHitTestWpfModel3DResult;
                if (previousWpfHitTestResult != null)
                {
                    // Search order is front merged, front unmerged, back merged, back unmerged;
                    // the first match wins.
                    var meshStartIndex = GetMeshGeometry3DStartTriangleIndex(previousWpfHitTestResult.HitGeometryModel3D);
                    if (meshStartIndex >= 0)
                        fromTriangleIndex += meshStartIndex / 3;
                }
            }
            else
            {
                fromTriangleIndex = 0;
            }


            var dxHitResult = this.DXMultiMeshGeometry3D.HitTest(ref localRay, hitTestContext, fromTriangleIndex, true);
            if (dxHitResult != null)
            {
                dxHitResult.HitSceneNode = this;

                // MultiMeshGeometry returns TriangleIndex in range from 0 to this.MultiMeshGeometry3D.TriangleIndicesCount
                // But, the MeshGeometry3D has its own indices of the hit triangles - update the TriangleIndex accordingly
                dxHitResult.TriangleIndex = this.DXMultiMeshGeometry3D.GetTriangleIndexInMesh(dxHitResult.TriangleIndex);

                var wpfHitModel3D = GetHitGeometryModel3D();

                return new DXRayHitTestWpfModel3DResult(dxHitResult, wpfHitModel3D);
            }

            return null;
        }

        private int GetMeshGeometry3DStartTriangleIndex(GeometryModel3D hitGeometryModel3D)
        {
            if (hitGeometryModel3D == null)
                return -1;


            // Find the GeometryModel3D to know to which subMesh and meshGeometry it belongs to.

            int subMeshIndex = -1;
            int meshIndex = -1;


            if (_meshDetailsWithMaterial != null)
                FindMeshIndex(_meshDetailsWithMaterial, hitGeometryModel3D, ref subMeshIndex, ref meshIndex);

            if (subMeshIndex == -1 && _meshDetailsWithGroupMaterials != null)
                FindMeshIndex(_meshDetailsWithGroupMaterials, hitGeometryModel3D, ref subMeshIndex, ref meshIndex);

            if (subMeshIndex == -1 && _backMeshDetailsWithMaterial != null)
                FindMeshIndex(_backMeshDetailsWithMaterial, hitGeometryModel3D, ref subMeshIndex, ref meshIndex);

            if (subMeshIndex == -1 && _backMeshDetailsWithGroupMaterials != null)
                FindMeshIndex(_backMeshDetailsWithGroupMaterials, hitGeometryModel3D, ref subMeshIndex, ref meshIndex);


            if (subMeshIndex != -1 && meshIndex != -1)
            {
                return this.DXMultiMeshGeometry3D.GetMeshTriangleStartIndex(subMeshIndex, meshIndex);
            }

            return -1;
        }

        private void FindMeshIndex(List<MeshDetails> meshDetailsList, GeometryModel3D geometryModel3D, ref int subMeshIndex, ref int meshIndex)
        {
            for (int i = 0; i < meshDetailsList.Count; i++)
            {
                if (meshDetailsList[i].GeometryModel3Ds != null)
                {
                    for (int modelIndex = 0; modelIndex < meshDetailsList[i].GeometryModel3Ds.Count; modelIndex++)
                    {
                        if (meshDetailsList[i].GeometryModel3Ds[modelIndex] == geometryModel3D)
                        {
                            subMeshIndex = meshDetailsList[i].SubMeshIndex;
                            meshIndex = modelIndex;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the hit GeometryModel3D based on the _lastIntersectedSubMeshIndex and _lastIntersectedMeshIndex values
        /// </summary>
        private GeometryModel3D GetHitGeometryModel3D()
        {
            if (this.DXMultiMeshGeometry3D == null)
                return null;


            // These index values come from the last HitTest on DXMultiMeshGeometry3D.
            var subMeshIndex = this.DXMultiMeshGeometry3D._lastIntersectedSubMeshIndex;
            var meshIndex    = this.DXMultiMeshGeometry3D._lastIntersectedMeshIndex;


            if (_meshDetailsWithMaterial != null)
            {
                for (int i = 0; i < _meshDetailsWithMaterial.Count; i++)
                {
                    // Only the sub-mesh index and range are checked, and back lists are searched
                    // too, so a back sub-mesh with the same index could match if the front lists
                    // have none.
                    if (_meshDetailsWithMaterial[i].SubMeshIndex == subMeshIndex && _meshDetailsWithMaterial[i].GeometryModel3Ds.Count > meshIndex)
                        return _meshDetailsWithMaterial[i].GeometryModel3Ds[meshIndex];
                }
            }

            if (_meshDetailsWithGroupMaterials != null)
            {
                for (int i = 0; i < _meshDetailsWithGroupMaterials.Count; i++)
                {
                    if (_meshDetailsWithGroupMaterials[i].SubMeshIndex == subMeshIndex && _meshDetailsWithGroupMaterials[i].GeometryModel3Ds.Count > meshIndex)
                        return _meshDetailsWithGroupMaterials[i].GeometryModel3Ds[meshIndex];

                }
            }


            if (_backMeshDetailsWithMaterial != null)
            {
                for (int i = 0; i < _backMeshDetailsWithMaterial.Count; i++)
                {
                    if (_backMeshDetailsWithMaterial[i].SubMeshIndex == subMeshIndex && _backMeshDetailsWithMaterial[i].GeometryModel3Ds.Count > meshIndex)
                        return _backMeshDetailsWithMaterial[i].GeometryModel3Ds[meshIndex];
                }
            }

            if (_backMeshDetailsWithGroupMaterials != null)
            {
                for (int i = 0; i < _backMeshDetailsWithGroupMaterials.Count; i++)
                {
                    if (_backMeshDetailsWithGroupMaterials[i].SubMeshIndex == subMeshIndex && _backMeshDetailsWithGroupMaterials[i].GeometryModel3Ds.Count > meshIndex)
                        return _backMeshDetailsWithGroupMaterials[i].GeometryModel3Ds[meshIndex];
                }
            }

            return null;
        }

        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string text = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo: false);

            if (this.DXMultiMeshGeometry3D != null)
                text += string.Format(";  Meshes(Count: {0}; IndexCount: {1})", this.DXMultiMeshGeometry3D.SubMeshes.Length, this.DXMultiMeshGeometry3D.IndexCount);
            else
                text += ";  Meshes: null";

            if (this.DXMultiMeshGeometry3DWithBackMaterials != null)
                text += string.Format(";  BackMeshes(Count: {0}; IndexCount: {1})", this.DXMultiMeshGeometry3DWithBackMaterials.SubMeshes.Length, this.DXMultiMeshGeometry3DWithBackMaterials.IndexCount);

            return text;
        }


        /// <summary>
        /// Disposing an instance releases its reference on the original. The DX meshes of an
        /// instance are always null, so only the original disposes the shared geometry.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (this.DXMultiMeshGeometry3D != null)
                    {
                        this.DXMultiMeshGeometry3D.Dispose();
                        this.DXMultiMeshGeometry3D = null;
                    }

                    if (this.DXMultiMeshGeometry3DWithBackMaterials != null)
                    {
                        this.DXMultiMeshGeometry3DWithBackMaterials.Dispose();
                        this.DXMultiMeshGeometry3DWithBackMaterials = null;
                    }

                    if (_originalNodeInstance != null)
                    {
                        _originalNodeInstance.Dispose();
                        _originalNodeInstance = null;
                    }

                    _allRenderableObjects = null;

                    _meshDetailsWithMaterial = null;
                    _backMeshDetailsWithMaterial = null;

                    this.Model3DGroup = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Groups the meshes that share one material into one sub-mesh. MeshGeometries, Transforms
        /// and GeometryModel3Ds are parallel lists with the same indexes.
        /// </summary>
        private class MeshDetails
        {
            private readonly long _materialLayoutId;

            public readonly System.Windows.Media.Media3D.Material Material;
            public readonly List<MeshGeometry3D> MeshGeometries;
            public readonly List<Transform3D> Transforms;
            public readonly List<GeometryModel3D> GeometryModel3Ds;

            public int SubMeshIndex;

            public MeshDetails(System.Windows.Media.Media3D.Material material, long materialLayoutId)
            {
                this.Material = material;
                _materialLayoutId = materialLayoutId;

                this.MeshGeometries = new List<MeshGeometry3D>();
                this.Transforms = new List<Transform3D>();
                this.GeometryModel3Ds = new List<GeometryModel3D>();
            }

            public bool Equals(MeshDetails other)
            {
                if (_materialLayoutId != other._materialLayoutId)
                    return false;

                return object.Equals(this.Material, other.Material);
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                return obj is MeshDetails && Equals((MeshDetails)obj);
            }

            public override int GetHashCode()
            {
                // The hash keeps the low 32 bits of the key; for -1, every unmerged detail hashes
                // to the same value.
                return (int)(_materialLayoutId & 0xFFFFFFFFL);
            }
        }
    }
}
