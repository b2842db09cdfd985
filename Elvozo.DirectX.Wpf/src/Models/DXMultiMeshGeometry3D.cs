using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Utilities;
using Elvozo.DirectX.Logs;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Point = System.Windows.Point;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// DXMultiMeshGeometry3D holds geometry that consists of two or more sets of wpf MeshGeometry3D.
    /// </summary>
    public class DXMultiMeshGeometry3D : MeshBase, IRayHitTestedObject, ITriangularMesh
    {
        private static readonly object LogSource = new object();

        #region struct TriangleIndicesRecord

        /// <summary>
        /// Per-mesh entry used in hit testing: which submesh and mesh it came from, where its
        /// indices start in the combined index array, and its bounding box after the mesh
        /// transform.
        /// </summary>
        private struct TriangleIndicesRecord
        {
            public readonly int SubMeshIndex;
            public readonly int MeshIndex;
            public readonly int TrianglesCount;
            public readonly int StartTriangleIndex;
            /// <summary>
            /// Not readonly, because HitTest passes it by ref to
            /// SharpDX.Collision.RayIntersectsBox.
            /// </summary>
            public BoundingBox BoundingBox;

            public TriangleIndicesRecord(int subMeshIndex, int meshIndex, int trianglesCount, int startTriangleIndex, BoundingBox boundingBox)
            {
                this.SubMeshIndex = subMeshIndex;
                this.MeshIndex = meshIndex;
                this.TrianglesCount = trianglesCount;
                this.StartTriangleIndex = startTriangleIndex;
                this.BoundingBox = boundingBox;
            }
        }

        #endregion

        #region SubMeshInfo class

        private class SubMeshInfo
        {
            public string SubMeshName;
            public Material Material;
            public IList<MeshGeometry3D> Meshes;
            public IList<Transform3D> Transformations;
            public IList<IList<Point>> CustomTextureCoordinates;

            /// <summary>
            /// Filled by RecreateMesh with the first vertex of each mesh in the combined vertex
            /// array, in the same order as Meshes.
            /// </summary>
            public int[] MeshStartVertexIndexies;

            public int VerticesCount
            {
                get
                {
                    return this.Meshes.Sum(m => m.Positions.Count);
                }
            }

            public int IndicesCount
            {
                get
                {
                    return this.Meshes.Sum(m => m.TriangleIndices.Count);
                }
            }

            public SubMeshInfo(string subMeshName, Material material, IList<MeshGeometry3D> meshes, IList<Transform3D> transformations, IList<IList<Point>> customTextureCoordinates = null)
            {
                this.SubMeshName = subMeshName;

                this.Material = material;
                this.Meshes = meshes;
                this.Transformations = transformations;
                this.CustomTextureCoordinates = customTextureCoordinates;

                this.MeshStartVertexIndexies = new int[meshes.Count];
            }
        }

        #endregion


        private SharpDX.Direct3D11.Buffer _vertexBuffer;
        private SharpDX.Direct3D11.Buffer _indexBuffer;

        private List<SubMeshInfo> _subMeshes;

        private TriangleIndicesRecord[] _triangleIndicesRecords;

        private PositionNormalTexture[] _tempPositionNormalTextureArray;      // contains all vertices of all meshes
        private int[] _tempIndexArray;                                        // used in created geometry - contains triangle indices

        private List<Tuple<int, float>> _perMeshIntersectedInfos;

        internal int _lastIntersectedSubMeshIndex;
        internal int _lastIntersectedMeshIndex;

        /// <summary>
        /// Specifies if hit testing is enabled for this object.
        /// Hit testing is enabled by default.
        /// If you will not need the hit testing (because this object will never be clicked), then setting this property to false will save some memory.
        /// </summary>
        public bool IsHitTestVisible
        {
            get { return _isHitTestVisible; }
            // Turning hit testing on rebuilds the mesh because the CPU copies were dropped when it
            // was off. Turning it off only frees those copies and leaves the GPU buffers as they
            // are.
            set
            {
                if (_isHitTestVisible == value)
                    return;

                _isHitTestVisible = value;

                if (value)
                {
                    RecreateMesh();
                }
                else
                {
                    _tempPositionNormalTextureArray = null;
                    _tempIndexArray = null;

                    _triangleIndicesRecords = null;
                }
            }
        }


        public int TrianglesCount
        {
            get
            {
                if (_tempIndexArray == null)
                    return 0;

                return _tempIndexArray.Length / 3;
            }
        }

        private bool _isHitTestVisible = true;

        public DXMultiMeshGeometry3D(string name = null) : base(name)
        {
            base.PrimitiveTopology = PrimitiveTopology.TriangleList;
            base.InputLayoutType = InputLayoutType.PositionNormalTexture;
            IsFrontCounterClockwise = true;
        }

        public int AddSubMesh(Material material, IList<MeshGeometry3D> meshes, IList<Transform3D> transformations, IList<IList<System.Windows.Point>> customTextureCoordinates = null, string subMeshName = null)
        {
            // The buffers are immutable, so submeshes can only be added before the first build.
            if (_vertexBuffer != null)
                throw new DXEngineException("Cannot add SubMesh to DXMultiMeshGeometry3D after the buffers have been created");

            var subMeshInfo = new SubMeshInfo(subMeshName, material, meshes, transformations, customTextureCoordinates);

            if (_subMeshes == null)
                _subMeshes = new List<SubMeshInfo>();

            _subMeshes.Add(subMeshInfo);

            // AddRef is called because Dispose later disposes each material that this object
            // holds.
            if (material != null)
                material.AddRef();  // keep Ref count to Material

            // The returned value is the submesh index, which is also the material index given to
            // the SubMesh in RecreateMesh.
            return _subMeshes.Count - 1;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (_vertexBuffer == null)
                RecreateMesh();
        }

        public void RecreateMesh()
        {
            // parentDXDevice is needed to create the GPU buffers and to initialize the materials.
            if (parentDXDevice == null)
                throw new DXEngineException("Cannot call RecreateMesh before the parent DXDevice is set. The DXDevice is set when the DXMultiMeshGeometry3D is added to the scene. You can also manually set the device by calling InitializeResources method.");

            // Bounds are reset here and then grown again by CreateVertexArray, one mesh at a time.
            if (base.Bounds == null)
                base.Bounds = Bounds.Empty;
            else
                base.Bounds.Clear();

            // Old buffers are released before any early return, so an empty rebuild leaves no
            // stale buffers bound.
            ClearIndexBuffer();
            ClearVertexBuffer();

            int subMeshesCounter = _subMeshes.Count;

            if (subMeshesCounter == 0)
                return;

            int totalVertices = 0;
            int totalIndices = 0;
            int totalMeshesCount = 0;

            for (int i = 0; i < subMeshesCounter; i++)
            {
                totalVertices += _subMeshes[i].VerticesCount;
                totalIndices += _subMeshes[i].IndicesCount;
                totalMeshesCount += _subMeshes[i].Meshes.Count;
            }

            // With no vertices the method returns before any buffer is created, so _vertexBuffer
            // stays null and later AddSubMesh calls remain allowed.
            if (totalVertices == 0)
                return;

            _tempPositionNormalTextureArray = new PositionNormalTexture[totalVertices];

            // Create materials
            Materials = new Material[subMeshesCounter];
            for (int i = 0; i < subMeshesCounter; i++)
            {
                Material material = _subMeshes[i].Material;
                Materials[i] = material;

                if (material != null && !material.IsInitialized)
                    material.InitializeResources(parentDXDevice);
            }

            // Allocate SubMeshes
            SubMeshes = new SubMesh[subMeshesCounter];

            if (_isHitTestVisible)
                _triangleIndicesRecords = new TriangleIndicesRecord[totalMeshesCount];


            int triangleIndicesRecordsIndex = 0;
            int startTriangleIndex = 0;

            int collectedVertices = 0;

            for (int subMeshIndex = 0; subMeshIndex < subMeshesCounter; subMeshIndex++)
            {
                SubMeshInfo subMeshInfo = _subMeshes[subMeshIndex];

                var subMesh = new SubMesh(null);
                subMesh.MaterialIndex = subMeshIndex;

                var wpfMaterial = Materials[subMeshIndex] as WpfMaterial;
                // When the image was flipped at load time, the V coordinate is flipped too (1 - v)
                // so the texture still maps the same way.
                bool checkTextureInvertedY = wpfMaterial != null ? wpfMaterial.HasImageInvertedYTransformation : false;   // Check if image in WpfMaterial was flipped vertically when ImageInvertedY=true was set at create time

                SubMeshes[subMeshIndex] = subMesh;

                for (int i = 0; i < subMeshInfo.Meshes.Count; i++)
                {
                    // Record where this mesh's vertices begin in the shared array; the index copy
                    // pass adds this offset to every index of the mesh.
                    subMeshInfo.MeshStartVertexIndexies[i] = collectedVertices;

                    MeshGeometry3D mesh = subMeshInfo.Meshes[i];

                    IList<Point> customTextureCoordinates = null;
                    if (subMeshInfo.CustomTextureCoordinates != null)
                        customTextureCoordinates = subMeshInfo.CustomTextureCoordinates[i];

                    // A null entry in the custom coordinates list falls back to the mesh's own
                    // coordinates for that mesh only.
                    if (customTextureCoordinates == null)
                        customTextureCoordinates = mesh.TextureCoordinates; // if customTextureCoordinates are not set, then use texture coordinates from mesh

                    Transform3D transformation;
                    if (subMeshInfo.Transformations != null)
                        transformation = subMeshInfo.Transformations[i];
                    else
                        transformation = null;

                    int positionsCount = CreateVertexArray(_tempPositionNormalTextureArray, collectedVertices, mesh, customTextureCoordinates, transformation, checkTextureInvertedY);

                    if (_isHitTestVisible)
                    {
                        Bounds meshBounds = mesh.Bounds.ToDXEngineBounds(); // takes bounds form MeshGeometry3D
                        
                        // The bounds are transformed into the same space as the transformed
                        // vertices, so the ray test against the box matches the triangles.
                        if (transformation != null && !transformation.Value.IsIdentity)
                        {
                            var boundsTransformation = transformation.Value.ToMatrix();
                            meshBounds.Transform(ref boundsTransformation); // transform bounds if there is some transformation
                        }

                        var trianglesCount = mesh.TriangleIndices.Count;

                        // Records are only created when hit testing is on, because
                        // _triangleIndicesRecords is only allocated in that case.
                        _triangleIndicesRecords[triangleIndicesRecordsIndex] = new TriangleIndicesRecord(subMeshIndex, i, trianglesCount, startTriangleIndex, meshBounds.BoundingBox);

                        // The running offset counts index entries, not triangles, so
                        // StartTriangleIndex is a position in _tempIndexArray. For example, meshes
                        // with 36 and 12 indices start at 0 and 36.
                        startTriangleIndex += trianglesCount;
                        triangleIndicesRecordsIndex++;
                    }

                    // Advance by the count CreateVertexArray returns. It returns 0 when normals
                    // cannot be built, so the next mesh then starts at the same offset.
                    collectedVertices += positionsCount;
                }
            }

            _tempIndexArray = new int[totalIndices];

            #region var indicesGCHandle = GCHandle.Alloc(_tempIndexArray, GCHandleType.Pinned);
            // The combined index array is pinned for the whole copy so that one raw pointer into
            // it stays valid across every mesh; the handle is always freed in the finally block,
            // even when the range check throws.
            GCHandle indicesGCHandle = GCHandle.Alloc(_tempIndexArray, GCHandleType.Pinned);
            var indicesArrayPointer = indicesGCHandle.AddrOfPinnedObject();

            try
            {
                int indexCounter = 0;

                for (int subMeshIndex = 0; subMeshIndex < subMeshesCounter; subMeshIndex++)
                {
                    SubMeshInfo subMeshInfo = _subMeshes[subMeshIndex];

                    SubMesh subMesh = SubMeshes[subMeshIndex];
                    subMesh.StartIndexLocation = indexCounter;
                    subMesh.IndexCount = subMeshInfo.IndicesCount;

                    var meshes = subMeshInfo.Meshes;
                    var meshesCount = meshes.Count;
                    for (int i = 0; i < meshesCount; i++)
                    {
                        var meshIndices = meshes[i].TriangleIndices;
                        var meshIndicesArray = MeshGeometry3DUtils.GetTriangleIndicesArray(meshIndices, meshes[i].Positions.Count);

                        var meshIndicesCount = meshIndices.Count;

                        
                        // To prevent memory exception, remove the last 1 or 2 indices so that they are divisible by 3
                        meshIndicesCount -= (totalIndices % 3);

                        int startIndex = subMeshInfo.MeshStartVertexIndexies[i];

                        if (indexCounter + meshIndicesCount > totalIndices)
                            throw new Exception("Submesh indices out of range");

                        #region GCHandle inputHandle = GCHandle.Alloc(meshIndicesArray, GCHandleType.Pinned);
                        GCHandle inputHandle = GCHandle.Alloc(meshIndicesArray, GCHandleType.Pinned);

                        try
                        {
                            unsafe
                            {
                                int* outputPtr = (int*)indicesArrayPointer.ToPointer();
                                int* inputPtr = (int*)inputHandle.AddrOfPinnedObject().ToPointer();

                                // Each mesh writes right after the indices already copied, so the
                                // submeshes end up back to back in the order they were added,
                                // matching the StartIndexLocation set above.
                                outputPtr += indexCounter;

                                // NET4.0 does not support fixed on array, we must use GCHandle
                                for (int j = 0; j < meshIndicesCount; j++)
                                {
                                    *outputPtr++ = (*inputPtr++) + startIndex;
                                }

                                indexCounter += meshIndicesCount;
                            }
                        }
                        finally
                        {
                            inputHandle.Free();
                        }
                        #endregion
                    }
                }
            }
            finally
            {
                indicesGCHandle.Free();
            }
            #endregion


            base.InputLayoutType = InputLayoutType.PositionNormalTexture;
            // Immutable usage means the data can only be given at creation time, so any change
            // goes through RecreateMesh.
            _vertexBuffer = SharpDX.Direct3D11.Buffer.Create(parentDXDevice.Device, BindFlags.VertexBuffer, _tempPositionNormalTextureArray, SharpDX.Utilities.SizeOf<PositionNormalTexture>() * totalVertices, SharpDX.Direct3D11.ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, structureByteStride: SharpDX.Utilities.SizeOf<PositionNormalTexture>());

            base.VertexBufferBindings = new VertexBufferBinding[] { new VertexBufferBinding(_vertexBuffer, SharpDX.Utilities.SizeOf<PositionNormalTexture>(), 0) };
            base.VertexCount = _tempPositionNormalTextureArray.Length;

            if (parentDXDevice.IsDebugDevice && _vertexBuffer != null)
                _vertexBuffer.DebugName = Name ?? "DXMeshGeometry3D-VertexBuffer";

            if (_tempIndexArray != null)
            {
                _indexBuffer = SharpDX.Direct3D11.Buffer.Create(parentDXDevice.Device, BindFlags.IndexBuffer, _tempIndexArray, totalIndices * 4, SharpDX.Direct3D11.ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, structureByteStride: 4);
                base.IndexBuffer = _indexBuffer;
                base.IndexCount = totalIndices;
                base.PrimitiveTopology = PrimitiveTopology.TriangleList;
            }
            else
            {
                base.IndexBuffer = null;
                base.IndexCount = _tempPositionNormalTextureArray.Length;
                base.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            }


            if (parentDXDevice.IsDebugDevice && _indexBuffer != null)
                _indexBuffer.DebugName = Name ?? "DXMeshGeometry3D-IndexBuffer";


            // Submesh input is kept after the buffers exist, so a later RecreateMesh call (for
            // example when hit testing is turned on again) can rebuild from it.

            // Free some memory when not needed
            if (!_isHitTestVisible)
            {
                _tempPositionNormalTextureArray = null;
                _tempIndexArray = null;
            }
        }

        /// <summary>
        /// CreateVertexArray
        /// </summary>
        /// <param name="dxPositionNormalTextureArray"></param>
        /// <param name="arrayStartIndex"></param>
        /// <param name="mesh"></param>
        /// <param name="textureCoordinates"></param>
        /// <param name="transformation"></param>
        /// <param name="textureInvertedY">true when the texture was inverterd vertically during loading</param>
        private int CreateVertexArray(PositionNormalTexture[] dxPositionNormalTextureArray, int arrayStartIndex, MeshGeometry3D mesh, IList<Point> textureCoordinates, Transform3D transformation, bool textureInvertedY)
        {
            // ReSharper disable RedundantCast

            var meshPositions = mesh.Positions;
            var meshPositionsCount = meshPositions.Count;
            var meshPositionsArray = meshPositions.ToArray();

            var meshNormals = mesh.Normals;
            
            
            // Meshes without normals get computed ones. Any failure is reported and ends with a
            // null array, which skips the mesh.
            if ((meshNormals == null || meshNormals.Count == 0))
            {
                try
                {
                    meshNormals = Elvozo.Utilities.MeshUtils.CalculateNormals(mesh);
                }
                catch (Exception ex)
                {
                    Log.Error(LogSource, Id, "Error calculating normals", ex);
                    meshNormals = null;
                }
            }

            if (meshNormals == null)
            {
                Log.Warn(LogSource, Id, "Cannot create wpf normals array");
                return 0;
            }


            var meshNormalsArray = meshNormals.ToArray();

            // Sometimes normals collections has lower count that positions collection
            // In such case the missing normals are left as zero vectors
            if (meshNormalsArray.Length < meshPositionsCount)
            {
                Log.Write(LogCategory.Warning, Id, "Normals collection length ({0}) is smaller than positions count ({1})", meshNormalsArray.Length, meshPositionsArray.Length);

                var extendedNormalsArray = new Vector3D[meshPositionsCount];
                Array.Copy(meshNormalsArray, extendedNormalsArray, meshNormalsArray.Length);

                meshNormalsArray = extendedNormalsArray;
            }

            int currentArrayIndex = arrayStartIndex;

            if (transformation == null || transformation.Value.IsIdentity)
            {
                for (int i = 0; i < meshPositionsCount; i++)
                {
                    dxPositionNormalTextureArray[currentArrayIndex].Position = meshPositionsArray[i].ToVector3();
                    dxPositionNormalTextureArray[currentArrayIndex].Normal = meshNormalsArray[i].ToVector3();
                    currentArrayIndex++;
                }

                var wpfMeshBounds = mesh.Bounds;
                if (!wpfMeshBounds.IsEmpty)
                    base.Bounds.Add(mesh.Bounds.ToDXEngineBounds());
            }
            else
            {
                var transformationMatrix = transformation.Value.ToMatrix();

                // An upper 3x3 equal to identity means the matrix is translation only, so
                // positions just get the offset and normals stay unchanged.
                if (transformationMatrix.M11 == 1 && transformationMatrix.M12 == 0 && transformationMatrix.M13 == 0 &&
                    transformationMatrix.M21 == 0 && transformationMatrix.M22 == 1 && transformationMatrix.M23 == 0 &&
                    transformationMatrix.M31 == 0 && transformationMatrix.M32 == 0 && transformationMatrix.M33 == 1)
                {
                    // Special case for translation only - SharpDX.Vector3.TransformCoordinate requires about 10 times more time than just adding movement

                    float translateX = transformationMatrix.M41;
                    float translateY = transformationMatrix.M42;
                    float translateZ = transformationMatrix.M43;

                    for (int i = 0; i < meshPositionsCount; i++)
                    {
                        dxPositionNormalTextureArray[currentArrayIndex].Position = new Vector3((float)meshPositionsArray[i].X + translateX, (float)meshPositionsArray[i].Y + translateY, (float)meshPositionsArray[i].Z + translateZ);
                        dxPositionNormalTextureArray[currentArrayIndex].Normal = meshNormalsArray[i].ToVector3();
                        currentArrayIndex++;
                    }
                }
                else
                {
                    // Create invert transposed matrix to transform normal vectors
                    //
                    // source: http://www.lighthouse3d.com/tutorials/glsl-tutorial/the-normal-matrix/
                    // The normal matrix:  
                    //      is the transpose of the inverse of the model view matrix
                    //      can be obtained by zeroing out the translation and then inverting and transposing the model view matrix
                    //      useful when using non-uniform scale
                    //
                    // Note: 
                    // SharpDX Matrix has method for such calculation - Matrix.Invert() -> but it internally calls Matrix.Determinant() so there is no performance gain

                    var normalMatrix = transformationMatrix;
                    // The inverse-transpose keeps normals perpendicular to surfaces under
                    // non-uniform scale. Translation has no effect because TransformNormal ignores
                    // it.
                    normalMatrix.Invert();
                    normalMatrix.Transpose();

                    for (int i = 0; i < meshPositionsCount; i++)
                    {
                        dxPositionNormalTextureArray[currentArrayIndex].Position = SharpDX.Vector3.TransformCoordinate(meshPositionsArray[i].ToVector3(), transformationMatrix);
                        dxPositionNormalTextureArray[currentArrayIndex].Normal = Vector3.TransformNormal(meshNormalsArray[i].ToVector3(), normalMatrix); // use normalMatrix
                        currentArrayIndex++;
                    }
                }

                if (!mesh.Bounds.IsEmpty)
                {
                    Bounds bounds = mesh.Bounds.ToDXEngineBounds();
                    bounds.Transform(ref transformationMatrix);
                    base.Bounds.Add(bounds);
                }
            }

            // Texture coordinates are written in a second pass starting again at this mesh's first
            // vertex. Vertices with no coordinate keep the default (0,0).
            if (textureCoordinates != null && textureCoordinates.Count > 0)
            {
                currentArrayIndex = arrayStartIndex;

                var textureCoordinatesArray = textureCoordinates.ToArray();
                var textureCoordinatesCount = textureCoordinates.Count;

                if (textureInvertedY)
                {
                    for (int i = 0; i < textureCoordinatesCount; i++)
                    {
                        var texturePoint = textureCoordinatesArray[i];
                        dxPositionNormalTextureArray[currentArrayIndex].TextureCoordinate = new Vector2((float)texturePoint.X, 1 - (float)texturePoint.Y); // revert Y
                        currentArrayIndex++;
                    }
                }
                else
                {
                    for (int i = 0; i < textureCoordinatesCount; i++)
                    {
                        var texturePoint = textureCoordinatesArray[i];
                        dxPositionNormalTextureArray[currentArrayIndex].TextureCoordinate = new Vector2((float)texturePoint.X, (float)texturePoint.Y);
                        currentArrayIndex++;
                    }
                }
            }

            return meshPositionsCount;
        }

        #region GetTrianglePositions, GetClosestHitResult, GetNextHitResult and HitTest
        /// <summary>
        /// GetTrianglePositions
        /// </summary>
        /// <param name="triangleIndex">triangle index (not positions index)</param>
        /// <param name="p1"> position 1</param>
        /// <param name="p2">position 2</param>
        /// <param name="p3">position 3</param>
        public void GetTrianglePositions(int triangleIndex, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            if (_tempIndexArray == null || _tempPositionNormalTextureArray == null)
                throw new InvalidOperationException("Cannot call GetTrianglePositions because DXMultiMeshGeometry3D was not initialized yet.");
            
            // The triangle index is converted to its first entry in the index array, three entries
            // per triangle. For example, triangle 5 uses entries 15, 16 and 17.
            int index = triangleIndex * 3;
            if (index < 0 || index + 2 >= _tempIndexArray.Length)
                throw new ArgumentOutOfRangeException("triangleIndex", "triangleIndex is out of range (note that this is not an index of the position but triangle index");

            p1 = _tempPositionNormalTextureArray[_tempIndexArray[index]].Position;
            p2 = _tempPositionNormalTextureArray[_tempIndexArray[index + 1]].Position;
            p3 = _tempPositionNormalTextureArray[_tempIndexArray[index + 2]].Position;
        }


        /// <summary>
        /// GetClosestHitResult method gets the hit result that is closest to the ray position (only one result is returned).
        /// <para>
        /// This method can be called multiple times (for example, if there are multiple models defined, or if models have multiple meshes) and then the HitResult with closest position should be used.
        /// </para>
        /// </summary>
        /// <param name="localRay">hit testing ray</param>
        /// <param name="hitTestContext">HitTestContext</param>
        /// <returns>DXRayHitTestResult or null if there is no hit.</returns>
        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            return HitTest(ref localRay, hitTestContext, 0, false);
        }

        /// <summary>
        /// GetNextHitResult method gets returns the next hit result (after the previousHitResult).
        /// <para>
        /// Use GetClosestHitResult to get the closest hit result.
        /// </para>
        /// </summary>
        /// <param name="localRay">hit testing ray</param>
        /// <param name="hitTestContext">HitTestContext</param>
        /// <param name="previousHitResult">DXRayHitTestResult that defines where the hit testing should continue searching for the next hit result</param>
        /// <returns>DXRayHitTestResult or null if there is no hit.</returns>
        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            // The search resumes at the triangle right after the previous hit, or from the start
            // when there is none.
            int startTriangleIndex = previousHitResult == null ? 0 : previousHitResult.TriangleIndex + 1;

            return HitTest(ref localRay, hitTestContext, startTriangleIndex, true);
        }

        /// <summary>
        /// HitTest
        /// </summary>
        /// <param name="localRay">hit testing ray</param>
        /// <param name="hitTestContext">HitTestContext</param>
        /// <param name="startTriangleIndex">start triangle index for next hit testing search</param>
        /// <param name="getOnlyNextHitTest">check if only next hit test has to be found (so we do not have to check all the hits to find the closest)</param>
        /// <returns>DXRayHitTestResult or null if there is no hit.</returns>
        public DXRayHitTestResult HitTest(ref Ray localRay, DXHitTestContext hitTestContext, int startTriangleIndex, bool getOnlyNextHitTest)
        {
            _lastIntersectedSubMeshIndex = -1;
            _lastIntersectedMeshIndex = -1;

            // All the CPU-side data must exist. It is missing before the first build and after hit
            // testing is switched off.
            if (_triangleIndicesRecords == null || !_isHitTestVisible || _tempPositionNormalTextureArray == null || _tempIndexArray == null)
                return null;
            

            int perMeshIntersectedInfosCount;

            // Only a search from the start rebuilds the box hits. Follow-up searches reuse the
            // list from the last start, so they must use the same ray.
            if (startTriangleIndex == 0)
            {
                // Fill _perMeshIntersectedInfos with bounding box hit test
                if (_perMeshIntersectedInfos == null)
                {
                    _perMeshIntersectedInfos = new List<Tuple<int, float>>();
                }
                else
                {
                    _perMeshIntersectedInfos.Clear();
                }

                int triangleRecordsCount = _triangleIndicesRecords.Length;
                for (int i = 0; i < triangleRecordsCount; i++)
                {
                    float distance;

                    if (SharpDX.Collision.RayIntersectsBox(ref localRay, ref _triangleIndicesRecords[i].BoundingBox, out distance))
                        _perMeshIntersectedInfos.Add(new Tuple<int, float>(i, distance));
                }

                // Closest search sorts by box distance, so it can stop as soon as the next box is
                // farther than the best hit found.
                if (!getOnlyNextHitTest) // when getting only next hit test, then no sort is needed (we will take the first hit test after startTriangleIndex)
                    _perMeshIntersectedInfos.Sort((a, b) => a.Item2.CompareTo(b.Item2)); // sort by distance
            }
            else if (_perMeshIntersectedInfos == null)
            {
                return null;
            }
                


            perMeshIntersectedInfosCount = _perMeshIntersectedInfos.Count;
            if (perMeshIntersectedInfosCount == 0) // no object box intersection
                return null;

            bool getOnlyFrontFacingTriangles = hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles; // just to get faster access via value on stack than class reference on heap


            // From here on startTriangleIndex is a position in the index array, the same unit as
            // StartTriangleIndex in the records.
            startTriangleIndex *= 3; // convert startTriangleIndex to start index (3 indices per triangle)

            float closestDistance  = float.MaxValue;
            int closestTriangleIndex = -1;
            bool closestIsBackFacing = false;

            for (int i = 0; i < perMeshIntersectedInfosCount; i++)
            {
                var meshRecordIndex = _perMeshIntersectedInfos[i].Item1;

                var triangleIndicesRecord = _triangleIndicesRecords[meshRecordIndex];
                int triangleStartIndex = triangleIndicesRecord.StartTriangleIndex;

                int maxTriangleIndex = triangleStartIndex + triangleIndicesRecord.TrianglesCount; // triangleStartIndex is start index and we need index of the next item
                
                if (maxTriangleIndex < startTriangleIndex) // skip this submesh if all the indices are before the startTriangleIndex
                    continue;


                if (startTriangleIndex > 0 &&           // if searching is not from the start
                    triangleStartIndex < startTriangleIndex) // if triangle indices start before the startTriangleIndex
                    triangleStartIndex = startTriangleIndex; // set indices start to startTriangleIndex


                for (int triangleIndicesIndex = triangleStartIndex; triangleIndicesIndex < maxTriangleIndex; triangleIndicesIndex += 3)
                {
                    var p1 = _tempPositionNormalTextureArray[_tempIndexArray[triangleIndicesIndex]].Position;
                    var p2 = _tempPositionNormalTextureArray[_tempIndexArray[triangleIndicesIndex + 1]].Position;
                    var p3 = _tempPositionNormalTextureArray[_tempIndexArray[triangleIndicesIndex + 2]].Position;

                    float distance = MeshUtils.GetRayTriangleIntersection(ref localRay, p1, p2, p3);

                    // In next-hit mode any positive hit is accepted, because it stops at the first
                    // one and does not compare distances.
                    if (distance > 0 && (distance < closestDistance || getOnlyNextHitTest))
                    {
                        #region Test if is front facing
                        Vector3 u = p1 - p2;
                        Vector3 v = p1 - p3;

                        // The face normal comes from the winding p1, p2, p3. A positive dot
                        // product with the ray direction means the ray hits the back side.
                        bool isBackFacing = Vector3.Dot(Vector3.Cross(u, v), localRay.Direction) > 0;

                        if (getOnlyFrontFacingTriangles && isBackFacing)
                            continue;
                        #endregion

                        var triangleIndex = triangleIndicesIndex / 3;

                        closestDistance = distance;
                        closestTriangleIndex = triangleIndex;
                        closestIsBackFacing = isBackFacing;

                        _lastIntersectedSubMeshIndex = triangleIndicesRecord.SubMeshIndex;
                        _lastIntersectedMeshIndex = triangleIndicesRecord.MeshIndex;

                        if (getOnlyNextHitTest)
                            break;
                    }
                }

                // if we found the first hit test record in getOnlyNextHitTest mode than return the result now
                if (getOnlyNextHitTest && closestTriangleIndex != -1)
                    break;
                
                // if closestDistance is lower then check the next perMeshIntersectedInfos - there could be a better hit test
                if (i + 1 < perMeshIntersectedInfosCount && _perMeshIntersectedInfos[i + 1].Item2 < closestDistance)
                {
                    // continue the loop
                }
                else
                {
                    // if bounding box of the next triangle has a higher distance, then we can break now
                    break;
                }
            }

            if (closestTriangleIndex != -1)
            {
                // The hit point is found by moving along the ray by the hit distance.
                return new DXRayHitTestResult(localRay.Position + (localRay.Direction * closestDistance), closestDistance)
                {
                    TriangleIndex = closestTriangleIndex,
                    IsBackFacing = closestIsBackFacing,
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the start of the given mesh's entries in the combined index array, or -1 when
        /// there are no records or no match.
        /// </summary>
        internal int GetMeshTriangleStartIndex(int subMeshIndex, int meshIndex)
        {
            if (_triangleIndicesRecords == null)
                return -1;

            for (int i = 0; i < _triangleIndicesRecords.Length; i++)
            {
                if (_triangleIndicesRecords[i].SubMeshIndex == subMeshIndex && _triangleIndicesRecords[i].MeshIndex == meshIndex)
                    return _triangleIndicesRecords[i].StartTriangleIndex;
            }

            return -1;
        }

        internal int GetTriangleIndexInMesh(int globalTriangleIndex)
        {
            if (_triangleIndicesRecords == null)
                return -1;

            int globalIndicesIndex = globalTriangleIndex * 3;

            for (int i = 0; i < _triangleIndicesRecords.Length; i++)
            {
                if (_triangleIndicesRecords[i].StartTriangleIndex <= globalIndicesIndex && globalIndicesIndex < _triangleIndicesRecords[i].StartTriangleIndex + _triangleIndicesRecords[i].TrianglesCount)
                    return (globalIndicesIndex - _triangleIndicesRecords[i].StartTriangleIndex) / 3;
            }

            return -1;
        }
        #endregion

        private void ClearVertexBuffer()
        {
            if (_vertexBuffer != null)
            {
                _vertexBuffer.Dispose();
                _vertexBuffer = null;
            }

            base.VertexBufferBindings = null;
        }

        private void ClearIndexBuffer()
        {
            if (_indexBuffer != null)
            {
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }

            base.IndexBuffer = null;
        }

        /// <summary>
        /// Materials are disposed from the submesh list when Materials was not yet built, otherwise
        /// from Materials, to match the AddRef taken in AddSubMesh. The base Dispose always runs
        /// through the finally block.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (base.IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    ClearIndexBuffer();
                    ClearVertexBuffer();

                    if (_subMeshes != null)
                    {
                        for (int i = 0; i < _subMeshes.Count; i++)
                        {
                            var material = _subMeshes[i].Material;
                            if (material != null && Materials == null)
                                material.Dispose();
                        }

                        _subMeshes = null;
                    }

                    if (Materials != null)
                    {
                        for (int i = 0; i < Materials.Length; i++)
                        {
                            var material = Materials[i];
                            if (material != null)
                                material.Dispose();
                        }
                    }

                    SubMeshes = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
