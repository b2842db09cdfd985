using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// Represents a class that can optimize 3D models.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class can be used to optimize 3D models by joining geometries that share same material.
    /// </para>
    /// <para>
    /// To optimize models create a new ModelOptimizer instance with required settings and then call one of the Optimize methods.
    /// </para>
    /// <para>
    /// If you just want to optimize a model quickly without need for customization call one of the static Optimize or OptimizeAll methods.
    /// </para>
    /// </remarks>
    public class ModelOptimizer
    {
        private bool _compareMaterialsByHash;
        private bool _combineModelsWithSameMaterial;

  #region Private fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Dictionary<Material, GeometryBucket> _dictionaryForFrontMaterials;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Dictionary<Material, GeometryBucket> _dictionaryForBackMaterials;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Dictionary<long, GeometryBucket> _dictionaryFrontWithHash;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Dictionary<string, GeometryBucket> _dictionaryForMaterialsWithTextures;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<Model3D> _extraModels;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _freezeAll;
        private bool _freezeMaterials;
        private bool _freezeMeshGeometries;
  #endregion

  #region Public properties

        /// <summary>
        /// When CompareMaterialsByHash is set to true (default value) the hash of each material is calculated.
        /// This hash is used when joining model geometries where its materials share same hash.
        /// </summary>
        public bool CompareMaterialsByHash
        {
           get { return _compareMaterialsByHash; }
           set { _compareMaterialsByHash = value; }
        }


        /// <summary>
        /// If CombineModelsWithSameMaterial is set to true (default value) then all Geometries that share the same Material are combined to a single geometry.
        /// This can lead to better performance but can cause some problems in interactive scenes where can have transfornations applied to individual geometries.
        /// </summary>
        public bool CombineModelsWithSameMaterial
        {
           get { return _combineModelsWithSameMaterial; }
           set { _combineModelsWithSameMaterial = value; }
        }


        /// <summary>
        /// When FreezeMaterials is set to true, all models, their materials and mesh geometries are freezed - meaning that they
        /// cannot be changed anymore and will also have better performance. But with following settings you have an option to freeze materials or mesh geometries alone.
        /// When FreezeAll is set to true, all models and its materials are freezed. So in this case the FreezeMaterials and other settings are ignored.
        /// </summary>
        public bool FreezeMaterials
        {
            get { return _freezeMaterials; }
            // The setter keeps FreezeAll true only when both materials and geometries are frozen.
            // Clearing either flag clears FreezeAll as well.
            set 
            {
                _freezeMaterials = value;
                if (!_freezeMaterials)
                    _freezeAll = false;
                else if (_freezeMeshGeometries)
                    _freezeAll = true;
            }
        }


        /// <summary>
        /// When FreezeMeshGeometries is set to true, all models and mesh geometries are freezed - meaning that they
        /// cannot be changed anymore and will also have better performance. But with FreezeMaterials you have an option to freeze materials or mesh geometries alone.
        /// When FreezeAll is set to true, all models and mesh geometries are freezed. So in this case the FreezeMeshGeometries and other settings are ignored.
        /// </summary>
        public bool FreezeMeshGeometries
        {
            get { return _freezeMeshGeometries; }
            set
            {
                _freezeMeshGeometries = value;
                if (!_freezeMeshGeometries)
                    _freezeAll = false;
                else if (_freezeMaterials)
                    _freezeAll = true;
            }
        }


        /// <summary>
        /// When FreezeAll is set to true, all models and their materials and mesh geometries are freezed - meaning that they
        /// cannot be changed anymore and will also have better performance.
        /// The FreezeMaterials and FreezeMeshGeometries are also set to true.
        /// </summary>
        public bool FreezeAll
        {
            get { return _freezeAll; }
            set
            {
                // Clearing FreezeAll leaves FreezeMaterials and FreezeMeshGeometries as they were,
                // so materials and geometries may still be frozen separately.
                _freezeAll = value;
                if (value)
                {
                    FreezeMaterials = true;
                    FreezeMeshGeometries = true;
                }
            }
        }
  #endregion


  #region Constructors

        /// <summary>
        /// Initializes a new instance of the ModelOptimizer class with CompareMaterialsByHash set to true, CombineModelsWithSameMaterial set to true, and FreezeAll set to true.
        /// </summary>
        public ModelOptimizer()
        {
            CompareMaterialsByHash = true;
            CombineModelsWithSameMaterial = true;
            // This is set last, so through its setter both partial freeze flags also start out
            // true.
            FreezeAll = true;
        }
  #endregion

  #region Public methods

        /// <summary>
        /// Optimizes 3D objects in given ModelVisual3D that share the same Material and sets new content with optimized Model3D.
        /// This method changes the Content of the given ModelVisual3D and removes its child ModelVisual3D objects, whose models are merged into the new Content.
        /// If no Model3D is combined it does not change the Content.
        /// </summary>
        /// <param name="visual3D">ModelVisual3D</param>
        public void Optimize(ModelVisual3D visual3D)
        {
            // Only ModelVisual3D is walked. Other Visual3D types, and their children, are skipped.
            GetModels(visual3D, transform: null);

            Model3D optimizedModel = CreateNewModel();
            // Freeze ignores null, so the case where nothing was merged needs no guard before this
            // call.
            Freeze(optimizedModel, FreezeAll, FreezeMaterials, FreezeMeshGeometries);

            ClearModelsData();

            if (optimizedModel == null)
                return;

            visual3D.Content = optimizedModel;

            // The child ModelVisual3D objects were merged into the new Content, so they are removed, else their models are drawn twice
            for (int i = visual3D.Children.Count - 1; i >= 0; i--)
            {
                if (visual3D.Children[i] is ModelVisual3D)
                    visual3D.Children.RemoveAt(i);
            }
        }


        /// <summary>
        /// Optimizes 3D objects in given Model3D that share the same Material and returns optimized Model3D.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <returns>Model3D: optimized model. If no models were joined, this method returns the original model.</returns>
        public Model3D Optimize(Model3D model3D)
        {
            // Freezing the source first is needed, otherwise its Transform is not carried into the
            // final model. The caller's model is therefore left frozen, even when it is returned
            // unchanged.
            model3D.Freeze(); // otherwise the Transform is not added to the final Model3D
            
            GetModels(model3D, transform: null);

            Model3D optimizedModel = CreateNewModel();
            Freeze(optimizedModel, FreezeAll, FreezeMaterials, FreezeMeshGeometries);

            ClearModelsData();

            if (optimizedModel == null)
                return model3D;

            return optimizedModel;

        }



        /// <summary>
        /// Sets all model geometries and materials to frozen state - meaning they cannot be changed anymore and will also have better performance.
        /// If freezeAll is set to true then all models and all materials are freezed.
        /// If it is false, then you can freeze materials or mesh geometries in separate to freeze materials set the freezeMaterials to true, to freeze mesh geometries set freezeMeshGeometries to true.
        /// </summary>
        /// <remarks>
        /// Note that some WPF 3D and animation objects require a model and its materials and mesh geometries to be in a non-frozen state, so use this option with care.
        /// </remarks>
        /// <param name="model">Model3D to freeze.</param>
        /// <param name="freezeAll">if set to <c>true</c> then all models, materials and mesh geometries are freezed.</param>
        /// <param name="freezeMaterials">if set to <c>true</c> and freezeAll is set to false then all materials are freezed.
        /// <param name="freezeMeshGeometries">if set to <c>true</c> and freezeAll is set to false then all mesh geometries are freezed.
        /// </param>
        public static void Freeze(Model3D model, bool freezeAll, bool freezeMaterials, bool freezeMeshGeometries)
        {
            if (model == null)
                return;

            // Freezing the root freezes its whole subtree. This throws if any part cannot be
            // frozen, for example something bound or animated.
            if (freezeAll)
            {
                model.Freeze();
                return;
            }


            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                // freeze material
                if (freezeMaterials)
                {
                    if (geometryModel.Material != null)
                        geometryModel.Material.Freeze();

                    if (geometryModel.BackMaterial != null)
                        geometryModel.BackMaterial.Freeze();
                }


                // freeze mesh geometry
                if (freezeMeshGeometries && geometryModel.Geometry != null)
                    geometryModel.Geometry.Freeze();

                // A GeometryModel3D is not frozen as a whole in this mode, so its Transform stays
                // editable.
                return;
            }


            var model3DGroup = model as Model3DGroup;
            if (model3DGroup != null)
            {
                // optimize child models
                foreach (Model3D childModel in model3DGroup.Children)
                    Freeze(childModel, freezeAll, freezeMaterials, freezeMeshGeometries);
            }
        }


        /// <summary>
        /// Optimizes 3D objects that share the same Material and returns optimized Model3D.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <returns>Model3D: optimized model. If no models were joined, this method returns the original model.</returns>
        public static Model3D OptimizeAll(Model3D model3D)
        {
            var modelOptimizer = new ModelOptimizer();
            return modelOptimizer.Optimize(model3D);
        }


        /// <summary>
        /// Optimizes 3D objects in ModelVisual3D that share the same Material and sets new content with optimized Model3D.
        /// This method changes the Content of the given ModelVisual3D and removes its child ModelVisual3D objects, whose models are merged into the new Content.
        /// </summary>
        /// <param name="visual3D">ModelVisual3D</param>
        public static void OptimizeAll(ModelVisual3D visual3D)
        {
            var modelOptimizer = new ModelOptimizer();
            modelOptimizer.Optimize(visual3D);
        }
  #endregion
  

  #region ClearModelsData
        private void ClearModelsData()
        {
            if (_dictionaryForFrontMaterials != null)
                _dictionaryForFrontMaterials.Clear();

            if (_dictionaryForBackMaterials != null)
                _dictionaryForBackMaterials.Clear();

            if (_dictionaryFrontWithHash != null)
                _dictionaryFrontWithHash.Clear();

            if (_dictionaryForMaterialsWithTextures != null)
                _dictionaryForMaterialsWithTextures.Clear();

            if (_extraModels != null)
                _extraModels.Clear();
        }
  #endregion

  #region CreateNewModel
        private Model3D CreateNewModel()
        {
            var list = new List<GeometryBucket>();

            if (_dictionaryForFrontMaterials != null)
                list.AddRange(_dictionaryForFrontMaterials.Values);

            if (_dictionaryForBackMaterials != null)
                list.AddRange(_dictionaryForBackMaterials.Values);


            if (_dictionaryFrontWithHash != null)
                list.AddRange(_dictionaryFrontWithHash.Values);
            
            if (_dictionaryForMaterialsWithTextures != null)
                list.AddRange(_dictionaryForMaterialsWithTextures.Values);

            // Returns null, and leaves the scene untouched, when nothing was collected or when
            // every bucket holds only one mesh. Lights alone never trigger a rebuild.
            if (list.Count == 0 || list.All(x => x.MeshCount == 1))
                return null; // no models that should be joined or each model is joined only single geometry


            // This must run before Combine, because Combine reads mesh collections through
            // CollectionArrayCache.
            CollectionArrayCache.EnsureAccessors();

            var model3DGroup = new Model3DGroup();

            foreach (GeometryBucket geometryBucket in list)
            {
                // Combine returns null for buckets without positions or indices, so a
                // GeometryModel3D with a null Geometry can be added here.
                var geometry3D = new GeometryModel3D(geometryBucket.Combine(), geometryBucket.SourceMaterial);
                if (geometryBucket.UseBackMaterial)
                    geometry3D.BackMaterial = geometry3D.Material;

                model3DGroup.Children.Add(geometry3D);
            }

            // add extra models
            if (_extraModels != null)
            {
                foreach (Model3D extraModel in _extraModels)
                    model3DGroup.Children.Add(extraModel);
            }


            // Buckets and extra models are emptied here, and again by the caller after Freeze. The
            // second clear finds nothing left.
            ClearModelsData();


            // A single child is unwrapped from the group, so callers may receive either a
            // GeometryModel3D or a Model3DGroup.
            if (model3DGroup.Children.Count == 1)
            {
                Model3D singleModel = model3DGroup.Children[0]; // the model3DGroup will be garbage collected, so no need to set Parent = null
                // The child is detached first, because a Model3D can belong to only one collection
                // at a time before it is returned or reused.
                model3DGroup.Children.Clear();
                return singleModel;
            }


            return model3DGroup;
        }
  #endregion
  
  #region GetModels

        private void GetModels(GeometryModel3D geometryModel3D, Transform3D transform)
        {
            if (geometryModel3D == null)
                return;

            GeometryBucket geometryItem = null;

            var material = geometryModel3D.Material;
            // Models without any Material are dropped from the merged result entirely, as nothing
            // of them is drawn.
            if (material == null && geometryModel3D.BackMaterial == null)
                return; // we need a Material that we want to share

            var currentTransform = ApplyTransformsAndConvertToNullIfIdentityMatrix(transform, geometryModel3D.Transform);

            var backMaterial = geometryModel3D.BackMaterial;

            // A mesh counts as double-sided only when both faces use the same Material instance.
            bool hasFrontAndBack = backMaterial != null && ReferenceEquals(material, backMaterial);

            // A bucket draws one material, so a model with a BackMaterial of its own (or with only a
            // BackMaterial) is not joined: like a light, it is added to _extraModels as it is,
            // wrapped in a group that carries the accumulated parent transform, if there is one.
            if (backMaterial != null && !hasFrontAndBack)
            {
                AddExtraModel(geometryModel3D, transform);
                return;
            }


            long hash = CompareMaterialsByHash ? MaterialKey.ComputeHash(material, hasFrontAndBack) : -1;

            if (hash != -1) // -1: the material is unique (or hashing is off), so it is grouped by its instance
            {
                if (MaterialKey.IsTextured(hash))
                {
                    if (_dictionaryForMaterialsWithTextures == null)
                        _dictionaryForMaterialsWithTextures = new Dictionary<string, GeometryBucket>();

                    string imagePath = MaterialKey.GetTextureUri(material);
                    // Textured materials are grouped by image path together with the hash, so only
                    // materials with the same image and the same colour, specular settings and
                    // sides share a bucket (that renders with the first material it saw).
                    string textureKey = imagePath + "|" + hash;
                    if (imagePath != null && !_dictionaryForMaterialsWithTextures.TryGetValue(textureKey, out geometryItem))
                    {
                        geometryItem = new GeometryBucket(material);
                        _dictionaryForMaterialsWithTextures.Add(textureKey, geometryItem);
                    }
                }

                // Reached when hashing is on and the material has no texture, or when no image
                // path could be found. The numeric key then decides the group.
                if (geometryItem == null)
                {
                    if (_dictionaryFrontWithHash == null)
                        _dictionaryFrontWithHash = new Dictionary<long, GeometryBucket>();

                    if (!_dictionaryFrontWithHash.TryGetValue(hash, out geometryItem))
                    {
                        geometryItem = new GeometryBucket(material);
                        _dictionaryFrontWithHash.Add(hash, geometryItem);
                    }
                }
            }
            else
            {
                Dictionary<Material, GeometryBucket> dictionary;
                if (hasFrontAndBack)
                {
                    if (_dictionaryForBackMaterials == null)
                        _dictionaryForBackMaterials = new Dictionary<Material, GeometryBucket>();

                    dictionary = _dictionaryForBackMaterials;
                }
                else
                {
                    if (_dictionaryForFrontMaterials == null)
                        _dictionaryForFrontMaterials = new Dictionary<Material, GeometryBucket>();

                    dictionary = _dictionaryForFrontMaterials;
                }


                if (!dictionary.TryGetValue(material, out geometryItem))
                {
                    geometryItem = new GeometryBucket(material);
                    dictionary.Add(material, geometryItem);
                }
            }

            if (geometryItem != null)
            {
                // make sure the geometryItem has the same UseBackMaterial value as is currently merged geometryModel3D
                geometryItem.UseBackMaterial = hasFrontAndBack;

                // The cast requires every GeometryModel3D with a Material to hold a
                // MeshGeometry3D; any other Geometry3D type throws here.
                geometryItem.AddMesh((MeshGeometry3D)geometryModel3D.Geometry, currentTransform);
            }
        }


        private void GetModels(Model3D model3D, Transform3D transform)
        {
            if (model3D == null)
                return;


            var geometryModel3D = model3D as GeometryModel3D;
            if (geometryModel3D != null)
            {
                GetModels(geometryModel3D, transform);
                return;
            }


            var model3DGroup = model3D as Model3DGroup;
            if (model3DGroup != null)
            {
                Transform3D currentTransform = ApplyTransformsAndConvertToNullIfIdentityMatrix(transform, model3DGroup.Transform);

                foreach (Model3D child in model3DGroup.Children)
                {
                    GetModels(child, currentTransform);
                }


                return;
            }


            // lights are added to _extraModels
            if (model3D is Light)
                AddExtraModel(model3D, transform);
        }

        private void AddExtraModel(Model3D model3D, Transform3D transform)
        {
            if (_extraModels == null)
                _extraModels = new List<Model3D>();

            if (transform == null)
            {
                _extraModels.Add(model3D);
            }
            else
            {
                // An extra model (a light, or a model that is not joined) does not have its transform
                // baked in, so the accumulated parent transform is kept by wrapping it in a new group.
                var modelWithTransform = new Model3DGroup() { Transform = transform };
                modelWithTransform.Children.Add(model3D);
                _extraModels.Add(modelWithTransform);
            }
        }


        private void GetModels(Visual3D visual3D, Transform3D transform)
        {
            // transform already holds the Transform of a child visual; the Transform of the optimized visual is not baked in, as the visual still applies it to its new Content
            Transform3D currentTransform = transform;

            var modelVisual3D = visual3D as ModelVisual3D;

            if (modelVisual3D != null)
            {
                if (modelVisual3D.Content != null)
                    GetModels(modelVisual3D.Content, currentTransform);

                if (modelVisual3D.Children != null)
                {
                    foreach (var visual3DChild in modelVisual3D.Children)
                        GetModels(visual3DChild, ApplyTransformsAndConvertToNullIfIdentityMatrix(currentTransform, visual3DChild.Transform));
                }
            }
        }

        /// <summary>
        /// Combines a parent transform A with a child transform B. It returns null when both are
        /// identity, so the buckets can skip per-point transformation.
        /// </summary>
        private static Transform3D ApplyTransformsAndConvertToNullIfIdentityMatrix(Transform3D transformA, Transform3D transformB)
        {
            if (transformB == null || transformB.Value.IsIdentity)
            {
                if (transformA == null || transformA.Value.IsIdentity)
                    return null;
                else
                    return transformA;
            }

            if (transformA == null || transformA.Value.IsIdentity)
                return transformB;  // this will preserve Transform3DGroup (this could be an issue if we would like to find the same transforms)

            // In WPF, row vectors multiply on the left, so child-then-parent is B * A. For
            // example, a child scale of 2 under a parent translation of (5,0,0) maps (1,0,0) to
            // (7,0,0).
            return new MatrixTransform3D(transformB.Value * transformA.Value);
        }


  #endregion


        /// <summary>
        /// This holds the meshes, and their accumulated transforms, that share one material.
        /// Combine produces a single mesh with every transform baked into the positions.
        /// </summary>
        private class GeometryBucket
        {
            public readonly Material SourceMaterial;
            public bool UseBackMaterial; // true if same GeometryModel3D has both Material and BackMaterial the same instances
            public bool BakeTransforms; // when true, transforms are applied to the positions of the combined meshes

            private readonly List<MeshGeometry3D> _models;
            private readonly List<Transform3D> _transforms;

            public int MeshCount
            {
                get { return _modelsCount; }
                private set { _modelsCount = value; }
            }
            
            private int _modelsCount;

            private int _positionsCount;
            private int _indicesCount;
            private bool _containsTexture;

            
            private List<Point3D> _position3Ds; // used to store combined positions
            private List<Point> _textures; // used to store combined texturecoordinates
            private List<int> _indices; // used to store combined indices

            public GeometryBucket(Material material)
            {
                SourceMaterial = material;
                UseBackMaterial = false;
                BakeTransforms = true;

                _models = new List<MeshGeometry3D>();
                _transforms = new List<Transform3D>();
            }

            public void AddMesh(MeshGeometry3D mesh, Transform3D transform)
            {
                _models.Add(mesh);
                _transforms.Add(transform);

                _positionsCount += mesh.Positions.Count;
                _indicesCount += mesh.TriangleIndices.Count;
                if (mesh.TextureCoordinates != null && mesh.TextureCoordinates.Count > 0)
                    _containsTexture = true;

                // Each AddMesh call increases the count, so adding the same mesh twice includes
                // its geometry twice.
                MeshCount++;
            }


            public MeshGeometry3D Combine()
            {
                // this is the case when model3DGroup contained single Model3D
                if (MeshCount == 1)
                {
                    // A single untransformed mesh is returned as the same instance, with no copy.
                    // It then becomes shared between the source and the merged model, and freezing
                    // the result freezes the source mesh too.
                    if (BakeTransforms == false || _transforms[0] == null || _transforms[0].Value.IsIdentity)
                        return _models[0]; // return the original MeshGeometry3D
                }


                // This test comes after the single-mesh case, so an empty single mesh is still
                // returned as the original, not as null.
                if (_positionsCount == 0 || _indicesCount == 0)
                    return null; // no data in mesh geometry


                // initialize lists to proper capacity
                if (_position3Ds == null || _position3Ds.Capacity * 2 < _positionsCount)
                    _position3Ds = new List<Point3D>(_positionsCount);

                if (_containsTexture)
                {
                    if (_textures == null || _textures.Capacity * 2 < _positionsCount)
                        _textures = new List<Point>(_positionsCount);
                }

                if (_indices == null || _indices.Capacity * 2 < _indicesCount)
                    _indices = new List<int>(_indicesCount);


                List<Point3D> positions = _position3Ds;
                List<int> indices = _indices;

                for (int i = 0; i < _models.Count; i++)
                {
                    MeshGeometry3D mesh = _models[i];
                    Transform3D transform = _transforms[i];


                    // Each mesh's indices are shifted by the number of positions already added.
                    // For example, if the first mesh has 4 positions, index 0 of the second mesh
                    // becomes 4.
                    int positionsStartIndex = positions.Count;

                    int currentPositionsCount = mesh.Positions.Count;

                    // Large collections are read through a cached array, so the per-point loops
                    // avoid collection indexer overhead.
                    IList<Point3D> positionsList = CollectionArrayCache.AsArrayIfLarge<Point3D>(mesh.Positions);

                    // add positions
                    if (BakeTransforms == false || transform == null || transform.Value.IsIdentity)
                    {
                        for (int k = 0; k < currentPositionsCount; k++)
                            positions.Add(positionsList[k]);
                    }
                    else
                    {
                        for (int k = 0; k < currentPositionsCount; k++)
                            positions.Add(transform.Transform(positionsList[k]));
                    }

                
                    // texture
                    if (_containsTexture)
                    {
                        var textures = mesh.TextureCoordinates;
                        if (textures == null || textures.Count == 0)
                        {
                            // set dummy texture
                            var zeroPoint = new Point(0, 0);
                            for (int k = 0; k < currentPositionsCount; k++)
                                _textures.Add(zeroPoint);
                        }
                        else
                        {
                            // One UV is added per position, so a mesh whose UV count differs from
                            // its position count does not shift the UV alignment for later meshes;
                            // a position without a UV gets (0, 0).
                            for (int k = 0, textureCount = textures.Count; k < currentPositionsCount; k++)
                            _textures.Add(k < textureCount ? textures[k] : new Point(0, 0));
                        }
                    }

                
                    // indices
                    int currentIndicesCount = mesh.TriangleIndices.Count;
                    var triangleIndices = CollectionArrayCache.GetTriangleIndices(mesh.TriangleIndices);

                    for (int k = 0; k < currentIndicesCount; k++)
                        indices.Add(triangleIndices[k] + positionsStartIndex);
                }


                // The final collections are copies of the reusable buffers. The buffers are not
                // cleared afterwards, so a second Combine on the same bucket would append to the
                // earlier data.
                var newMesh = new MeshGeometry3D()
                {
                    Positions  = new Point3DCollection(_position3Ds),
                    TriangleIndices  = new Int32Collection(_indices)
                };

                if (_containsTexture)
                {
                    newMesh.TextureCoordinates = new PointCollection(_textures);
                }

                return newMesh;
            }
        }

        /// <summary>
        /// Packs a material's look into a long: ARGB in bits 0..31, average specular colour from
        /// bit 40, specular power from bit 48, the texture flag at bit 56 and the double-sided flag
        /// at bit 57. The value -1 marks a material as unique.
        /// </summary>
        private struct MaterialKey
        {
            // to create hash value, we fit the values in the long where first 32 bits are used for color (ARGB), bits from 40 on for average specular color and bits from 48 on for specular power.
            private const int SpecularColorShift = 40;
            private const int SpecularPowerShift = 48;
       
            private Color _currentMaterialColor;
            private Color _currentMaterialSpecularColor;
            private double _currentMaterialSpecularPower;

            private bool _containsImageBrushWithoutUri;
            private bool _containsImageBrush;

            public long HashValue { readonly get; private set; }


            public static bool IsTextured(long hash)
            {
                // Bit 56 is set by ComputeHash only for a material with an ImageBrush that has a
                // usable BitmapImage (a hash of -1, a unique material, is not looked up by hash).
                return (hash & (1L << 56)) != 0;
            }

            public static long ComputeHash(Material material, bool hasFrontAndBackMaterial)
            {
                var hasher = new MaterialKey();

                GetHashes(ref hasher, material);

                if (hasher._containsImageBrushWithoutUri)
                    hasher.HashValue = -1; // we cannot determine the the content of the image - mark this material as unique by using -1 as hash value
                else
                {
                    // The ARGB colour fills the low 32 bits, and the cast to uint keeps a colour
                    // with A >= 128 from sign-extending into the upper bits. For example, opaque
                    // red (FF,FF,00,00) gives 0xFFFF0000, not a negative long.
                    hasher.HashValue = (uint)(hasher._currentMaterialColor.A << 24 |
                                              hasher._currentMaterialColor.R << 16 |
                                              hasher._currentMaterialColor.G <<  8 |
                                              hasher._currentMaterialColor.B);

                    if (hasher._currentMaterialSpecularPower > 0)
                    {
                        // add average specular color
                        int averageColor = (hasher._currentMaterialSpecularColor.R + hasher._currentMaterialSpecularColor.G + hasher._currentMaterialSpecularColor.B) / 3;
                        // The average of R, G and B is at most 255, so it fits in bits 40..47. For
                        // example, specular white gives (255+255+255)/3 = 255, which adds 0xFF <<
                        // 40.
                        hasher.HashValue += (long)averageColor << SpecularColorShift;

                        // add specular power
                        hasher.HashValue += (long) hasher._currentMaterialSpecularPower << SpecularPowerShift;
                    }

                    if (hasher._containsImageBrush) // first bit on last byte
                        hasher.HashValue += 1L << 56; // marks a material with texture
                    
                    if (hasFrontAndBackMaterial)
                        hasher.HashValue += 1L << 57; // second bit on last byte
                }

                return hasher.HashValue;
            }

            public static string GetTextureUri(Material material)
            {
                // This mirrors GetHashes: a diffuse ImageBrush over a BitmapImage yields its path,
                // and a group returns the first child path that is not empty.
                var diffuseMaterial = material as DiffuseMaterial;
                if (diffuseMaterial != null)
                {
                    var imageBrush = diffuseMaterial.Brush as ImageBrush;
                    if (imageBrush != null)
                    {
                        ImageSource imageSource = imageBrush.ImageSource;
                        if (imageSource != null)
                        {
                            var bitmapImage = imageSource as BitmapImage;
                            if (bitmapImage != null && bitmapImage.UriSource != null)
                                return bitmapImage.UriSource.OriginalString;
                        }
                    }
                }
                else
                {
                    var materialGroup = material as MaterialGroup;
                    if (materialGroup != null)
                    {
                        foreach (Material childMaterial in materialGroup.Children)
                        {
                            string result = GetTextureUri(childMaterial);
                            if (!string.IsNullOrEmpty(result))
                                return result;
                        }
                    }
                }

                return null;
            }

            private static void GetHashes(ref MaterialKey hasher, Material material)
            {
                var diffuseMaterial = material as DiffuseMaterial;
                if (diffuseMaterial != null)
                {
                    if (diffuseMaterial.Brush is SolidColorBrush)
                    {
                        hasher._currentMaterialColor = ((SolidColorBrush)diffuseMaterial.Brush).Color;
                        if (diffuseMaterial.Brush.Opacity < 1)
                            hasher._currentMaterialColor = Color.FromArgb((byte)(hasher._currentMaterialColor.A * diffuseMaterial.Brush.Opacity),
                                                                        (byte)(hasher._currentMaterialColor.R * diffuseMaterial.Brush.Opacity),
                                                                        (byte)(hasher._currentMaterialColor.G * diffuseMaterial.Brush.Opacity),
                                                                        (byte)(hasher._currentMaterialColor.B * diffuseMaterial.Brush.Opacity));
                    }
                    else 
                    {
                        var imageBrush = diffuseMaterial.Brush as ImageBrush;
                        if (imageBrush != null)
                        {
                            ImageSource imageSource = imageBrush.ImageSource;
                            if (imageSource != null)
                            {
                                var bitmapImage = imageSource as BitmapImage;
                                if (bitmapImage != null)
                                {
                                    // A BitmapImage with no UriSource (for example one loaded
                                    // from a stream) or with an empty one is unique, as its
                                    // image cannot be told apart from other such images.
                                    if (bitmapImage.UriSource == null || string.IsNullOrEmpty(bitmapImage.UriSource.OriginalString))
                                        hasher._containsImageBrushWithoutUri = true; // no Uri or the Uri is empty - we cannot calculate the hash of the image
                                    else
                                        hasher._containsImageBrush = true;
                                }
                                else
                                {
                                    hasher._containsImageBrushWithoutUri = true; // we cannot calculate the hash of the image
                                }
                            }
                        }
                        else
                        {
                            // Any brush other than a solid colour or an image, such as a gradient,
                            // makes the material unique under key -1. A null Brush is treated the
                            // same way.
                            hasher._containsImageBrushWithoutUri = true; // we cannot calculate the hash of the image
                        }
                    }
                }
                else
                {
                    var materialGroup = material as MaterialGroup;
                    if (materialGroup != null)
                    {
                        foreach (Material childMaterial in materialGroup.Children)
                        {
                            // Children are processed in order into one set of fields, so a later
                            // diffuse or specular child overwrites the colour stored by an earlier
                            // one. Only the last of each kind affects the key.
                            GetHashes(ref hasher, childMaterial);
                        }
                    }
                    else
                    {
                        var specularMaterial = material as SpecularMaterial;
                        if (specularMaterial != null)
                        {
                            if (specularMaterial.Brush is SolidColorBrush)
                                hasher._currentMaterialSpecularColor = ((SolidColorBrush)specularMaterial.Brush).Color;
                            else
                                hasher._containsImageBrushWithoutUri = true; // probably cannot happen but just in case

                            // Specular power takes part in the key only when it is above zero, so
                            // specular colour alone, with zero power, does not change the key.
                            hasher._currentMaterialSpecularPower = specularMaterial.SpecularPower;
                        }
                        else
                        {
                            hasher._containsImageBrushWithoutUri = true; // an EmissiveMaterial or other material whose look is not in the key - mark it as unique
                        }
                    }
                }
            }
        }
    }
}
