using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// GeometryMesh represents MeshBase where the mesh geometry is stored in the Positions, Normals, TextureCoordinates and TriangleIndices arrays.
    /// The array values are copied to the GPU so they can not be changed.
    /// To change GeometryMesh properties you need to create a new instance of the GeometryMesh object.
    /// </summary>
    /// <remarks>
    /// TriangleIndices is required and without it the mesh will throw an exception when adding to the scene.
    /// TextureCoordinates and Normals are optional. But when Normals are not defined the mesh is drawn with a flat unlit shader.
    /// When TextureCoordinates are not defined the mesh can only be drawn when a solid color material is assigned to ObjectMaterials.FrontMaterial.
    /// </remarks>
    public class GeometryMesh : MeshBase, IRayHitTestedObject, ITriangularMesh, IOctTreeMesh
    {
        /// <summary>
        /// Both buffers are immutable GPU resources; they are only replaced as a whole by
        /// CreateBuffers and released in DisposeBuffers.
        /// </summary>
        private Buffer _vertexBuffer;
        private Buffer _indexBuffer;

        /// <summary>
        /// Array copies used by bounds and hit testing. They are cleared in DisposeBuffers, so they
        /// always match the data last uploaded.
        /// </summary>
        private Vector3[] _positionsArray;
        private int[] _indicesArray;

        /// <summary>
        /// Setting this to null turns off tree-based hit testing. HitTest then scans every
        /// triangle.
        /// </summary>
        private MeshOctTree _meshOctTree;
        private Elvozo.DirectX.Common.OctTreeHitHelper _octTreeHitHelper;

        /// <summary>
        /// Gets or sets the positions of vertices. This value can be any array that inherits from IList interface (like array, List, ...)
        /// </summary>
        /// <remarks>Note that you need to recreate the mesh (by calling RecreateMesh) so that the position change gets applied to the GPU.</remarks>
        public IList<Vector3> Positions { get; set; }

        /// <summary>
        /// Gets or sets the normals of vertices. This value can be any array that inherits from IList interface (like array, List, ...)
        /// </summary>
        /// <remarks>Note that you need to recreate the mesh (by calling RecreateMesh) so that the normals change gets applied to the GPU.</remarks>
        public IList<Vector3> Normals { get; set; }

        /// <summary>
        /// Gets or sets the texture coordinates of vertices. This value can be any array that inherits from IList interface (like array, List, ...)
        /// </summary>
        /// <remarks>Note that you need to recreate the mesh (by calling RecreateMesh) so that the texture coordinates change gets applied to the GPU.</remarks>
        public IList<Vector2> TextureCoordinates { get; set; }

        /// <summary>
        /// Gets or sets the triangle indices of vertices. This value can be any array that inherits from IList interface (like array, List, ...)
        /// </summary>
        /// <remarks>Note that you need to recreate the mesh (by calling RecreateMesh) so that the triangle indices change gets applied to the GPU.</remarks>
        public IList<int> TriangleIndices { get; set; }

        /// <summary>
        /// Returns the number of triangles in the mesh (the length of TriangleIndices array divided by 3)
        /// </summary>
        public int TrianglesCount
        {
            get
            {
                if (TriangleIndices != null)
                    return TriangleIndices.Count / 3;

                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the MeshOctTree of the mesh. OctTree is used to quickly find intersections with a ray.
        /// </summary>
        /// <remarks>
        /// Defining an OctTre can considerable improve hit testing for complex meshes.
        /// OctTree can be defines with the CreateMeshOctTreeModifier public property or with the CreateOctTree method.
        /// </remarks>
        public MeshOctTree OctTree
        {
            get { return _meshOctTree; }
            set
            {
                _meshOctTree = value;
                // The helper is tied to one tree. Clearing it here means GetNextHitResult never
                // walks a tree that was replaced. HitTest also compares trees before reusing the
                // helper.
                _octTreeHitHelper = null; // new OctTree found on next hit
            }
        }


        /// <summary>
        /// Creates a new GeometryMesh. 
        /// </summary>
        /// <param name="name">optional name of the mesh</param>
        public GeometryMesh(string name = null)
            : base(name)
        {
            this.StartIndexLocation = 0;
            this.PrimitiveTopology = PrimitiveTopology.TriangleList;

            InputLayoutType = InputLayoutType.Position | // 12 bytes
                              InputLayoutType.Normal | // 12 bytes
                              InputLayoutType.TextureCoordinate; // 8 bytes == total 32bytes per vertex
        }

        /// <summary>
        /// Creates a new GeometryMesh with the specified positions, normals, textureCoordinates and triangleIndices values.
        /// </summary>
        /// <param name="positions">Represents vertex positions</param>
        /// <param name="normals">Represents vertex normals</param>
        /// <param name="textureCoordinates">Represents vertex texture coordinates</param>
        /// <param name="triangleIndices">Represents vertex triangle indices</param>
        /// <param name="name">optional name of the mesh</param>
        public GeometryMesh(IList<Vector3> positions, IList<Vector3> normals, IList<Vector2> textureCoordinates, IList<int> triangleIndices, string name = null)
            : this(name)
        {
            Positions          = positions;
            Normals            = normals;
            TextureCoordinates = textureCoordinates;
            TriangleIndices    = triangleIndices;

            UpdateBounds();
        }

        /// <summary>
        /// This method is called by DXDevice object to initialize resources for this new mesh.
        /// </summary>
        /// <param name="dxDevice"></param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Buffers are built only on the first initialization. Later geometry changes need
            // RecreateMesh, because a non-null vertex buffer skips this call.
            if (Positions != null && Positions.Count > 0 && _vertexBuffer == null)
                CreateBuffers();
        }


        /// <summary>
        /// Since most values in GeometryMesh are "write only" (GPU specific), changing any of the properties (most often Positions or TriangleIndices)
        /// will not be updated to mesh's DirectX buffers nor to the bounds. The method RecreateMesh can be used to recreate all the geometry buffers / textures.
        /// </summary>
        /// <remarks>
        /// RecreateMesh should be called after any of the properies have been changed so that the mesh geometry is recreated.
        /// </remarks>
        public void RecreateMesh()
        {
            // CreateBuffers needs parentDXDevice.Device to allocate GPU buffers, so this check
            // must come first.
            if (parentDXDevice == null)
                throw new DXEngineException("Cannot call RecreateMesh before the parent DXDevice is set. The DXDevice is set when the GeometryMesh is added to the scene. You can also manually set the device by calling InitializeResources method.");

            // Bounds are cleared so that CreateBuffers sees them as empty and recomputes them from
            // the new Positions.
            if (Bounds == null)
                Bounds = Elvozo.DirectX.Bounds.Empty;
            else
                Bounds.Clear();

            int maxNodeLevel;
            float expandChildBoundingBoxes;

            // The tree settings are read before CreateBuffers because DisposeBuffers sets
            // _meshOctTree to null. Reading them afterwards would always give 0 and the tree would
            // not be rebuilt.
            if (_meshOctTree != null)
            {
                maxNodeLevel            = _meshOctTree.MaxNodeLevel;
                expandChildBoundingBoxes = _meshOctTree.ExpandChildBoundingBoxes;
            }
            else
            {
                maxNodeLevel            = 0;
                expandChildBoundingBoxes = 0;
            }

            CreateBuffers();

            // The tree is rebuilt only if one existed before and had a positive MaxNodeLevel. A
            // mesh without a tree keeps hit testing by linear scan.
            if (maxNodeLevel > 0)
                OctTree = CreateOctTree(maxNodeLevel, expandChildBoundingBoxes);
        }


        /// <summary>
        /// Creates new vertex and index buffers for the current Positions, Normals, TextureCoordinates and TriangleIndices
        /// </summary>
        private void CreateBuffers()
        {
            // Disposing first also resets the cached arrays, bounds and tree. If the checks below
            // throw, the mesh is left empty and consistent rather than half updated.
            DisposeBuffers();

            // An empty mesh creates no buffers and can still be added to the scene; nothing is
            // drawn.
            if (Positions == null || Positions.Count == 0)
                return;

            int verticesCount = Positions.Count;

            // Currently the vertex structure is fixed as PositionNormalTexture struct
            if (Normals == null || Normals.Count == 0)
                throw new Exception("Cannot create GeometryMesh without normals");

            // Every vertex needs a normal. A count mismatch would read past the end of Normals or
            // leave vertices without normals.
            if (Normals.Count != verticesCount)
                throw new Exception("Normals count is not the same as positions count");

            // Texture coordinates are optional. When they are present, their count must match the
            // positions.
            if (TextureCoordinates != null && TextureCoordinates.Count > 0 && TextureCoordinates.Count != verticesCount)
                throw new Exception("TextureCoordinates count is not the same as positions count");


            var vertexArray = new PositionNormalTexture[verticesCount];

            // The vertex layout always has 32 bytes per vertex. Missing texture coordinates are
            // filled with (0,0), not removed from the layout.
            if (TextureCoordinates == null || TextureCoordinates.Count == 0)
            {
                for (int i = 0; i < verticesCount; i++)
                {
                    var position = Positions[i];
                    vertexArray[i].Position = new Vector3(position.X, position.Y, position.Z);

                    var normal = Normals[i];
                    vertexArray[i].Normal = new Vector3(normal.X, normal.Y, normal.Z);

                    vertexArray[i].TextureCoordinate = Vector2.Zero;
                }
            }
            else
            {
                for (int i = 0; i < verticesCount; i++)
                {
                    var position = Positions[i];
                    vertexArray[i].Position = new Vector3(position.X, position.Y, position.Z);

                    var normal = Normals[i];
                    vertexArray[i].Normal = new Vector3(normal.X, normal.Y, normal.Z);

                    var textureCoordinate = TextureCoordinates[i];
                    vertexArray[i].TextureCoordinate = new Vector2(textureCoordinate.X, textureCoordinate.Y);
                }
            }


            // The stride is 32 bytes: 12 for position, 12 for normal, 8 for texture coordinate.
            // For example, 100 vertices take 3200 bytes. This must agree with InputLayoutType set
            // in the constructor.
            _vertexBuffer = Buffer.Create(parentDXDevice.Device, BindFlags.VertexBuffer, vertexArray, verticesCount * PositionNormalTexture.SizeInBytes, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, PositionNormalTexture.SizeInBytes);

            VertexBufferBindings = new[] { new VertexBufferBinding(_vertexBuffer, PositionNormalTexture.SizeInBytes, 0) };
            VertexCount          = vertexArray.Length;


            if (TriangleIndices != null && TriangleIndices.Count > 0)
            {
                int indicesCount = TriangleIndices.Count;

                // An int[] is used directly, so the cached indices share storage with
                // TriangleIndices. Any other IList is copied once.
                _indicesArray = TriangleIndices as int[]; // if it is already an int array, then just use it
                if (_indicesArray == null)
                {
                    // Otherwise convert to array

                    // Try to avoid this by using int[] instead List<int> or IList<int>

                    _indicesArray = new int[indicesCount];
                    TriangleIndices.CopyTo(_indicesArray, 0);
                }

                // Each index is 4 bytes, a 32-bit int. For example, 36 indices take 144 bytes.
                _indexBuffer   = Buffer.Create(parentDXDevice.Device, BindFlags.IndexBuffer, _indicesArray, indicesCount * 4, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, 4);

                IndexBuffer      = _indexBuffer;
                // IndexCount is the number of indices, not triangles. Three indices make one
                // triangle in a TriangleList.
                IndexCount       = indicesCount;
                PrimitiveTopology = PrimitiveTopology.TriangleList;
            }
            else
            {
                // Without indices, the vertices are drawn in order as a triangle strip. N vertices
                // give N-2 triangles.
                IndexBuffer       = null;
                IndexCount        = verticesCount;
                PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            }


            // Bounds are recomputed only when DisposeBuffers or RecreateMesh cleared them. Bounds
            // already present are kept.
            if (Bounds == null || Bounds.IsEmpty)
                UpdateBounds();

            // Debug names appear only with the debug device, so release builds skip the string
            // work.
            if (parentDXDevice.IsDebugDevice)
            {
                string baseName = Name ?? "GeometryMesh";

                if (_vertexBuffer != null)
                    _vertexBuffer.DebugName = baseName + "-VertexBuffer";

                if (_indexBuffer != null)
                    _indexBuffer.DebugName = baseName + "-IndexBuffer";
            }
        }
        
        /// <summary>
        /// Returns three vertices of a triangle with the specified triangleIndex.
        /// This method fills the out parameters p1, p2 and p3 with positions of triangle vertices.
        /// Triangle indices are taken from the TriangleIndices property.
        /// </summary>
        /// <param name="triangleIndex">triangle index</param>
        /// <param name="p1">out parameter - first triangle position</param>
        /// <param name="p2">out parameter - second triangle position</param>
        /// <param name="p3">out parameter - third triangle position</param>
        /// <exception cref="ArgumentOutOfRangeException">triangleIndex is out of the TriangleIndices array range</exception>
        /// <exception cref="InvalidOperationException">Positions or TriangleIndices are null</exception>
        public void GetTrianglePositions(int triangleIndex, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            if (TriangleIndices == null || Positions == null)
                throw new InvalidOperationException("Cannot call GetTrianglePositions because TriangleIndices and / or Positions are not yet defined.");

            int startTriangleIndex = triangleIndex*3;
            // The check covers the last of the three indices. For example, with 6 indices,
            // triangleIndex 1 reads 3..5 and is valid, while triangleIndex 2 would need index 8
            // and is rejected.
            if (startTriangleIndex < 0 || startTriangleIndex + 2 >= TriangleIndices.Count)
                throw new ArgumentOutOfRangeException("triangleIndex", "triangleIndex is out of range (note that this is not an index of the position but triangle index");

            p1 = Positions[TriangleIndices[startTriangleIndex]];
            p2 = Positions[TriangleIndices[startTriangleIndex + 1]];
            p3 = Positions[TriangleIndices[startTriangleIndex + 2]];
        }


        /// <summary>
        /// Calculate bounding box and set it to the Bounds property.
        /// </summary>
        public void UpdateBounds()
        {
            // With no positions, Bounds is never left null. Callers can rely on an empty Bounds
            // instead.
            if (Positions == null || Positions.Count == 0)
            {
                if (this.Bounds == null)
                    this.Bounds = Elvozo.DirectX.Bounds.Empty;
                else
                    this.Bounds.Clear();

                return;
            }

            CreatePositionsArrayIfNeeded();

            // A new Bounds object is created rather than updating the existing one in place.
            this.Bounds = new Bounds(BoundingBox.FromPoints(_positionsArray));
        }

        private void CreatePositionsArrayIfNeeded()
        {
            // The cache is reused until DisposeBuffers clears it. Changes to Positions made
            // without RecreateMesh are not seen here.
            if (_positionsArray != null) // already defined
                return;

            // if it is already an array, then just use it
            _positionsArray = Positions as Vector3[];
            if (_positionsArray == null)
            {
                // Otherwise convert to array
 
                // Try to avoid this by using Vector3[] in Positions
 
                _positionsArray = new Vector3[Positions.Count];
                Positions.CopyTo(_positionsArray, 0);
            }
        }

        /// <summary>
        /// Creates a new MeshOctTree for the current geometry mesh. OctTree can be used to find hits faster.
        /// </summary>
        /// <param name="maxNodeLevel">maximum MeshOctTree node level</param>
        /// <param name="expandChildBoundingBoxes">If greater than 0, then start and end parameters of parent and child node are expanded</param>
        /// <returns></returns>
        /// <exception cref="DXEngineException">Positions or TriangleIndices are null</exception>
        public MeshOctTree CreateOctTree(int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        {
            if (Positions == null || TriangleIndices == null)
                throw new DXEngineException("MeshOctTree cannot be created because Positions or TriangleIndices are null.");

            // This uses the current Bounds, so UpdateBounds or CreateBuffers should run first.
            // Null Bounds fall back to a default box.
            var boundingBox = Bounds == null ? new BoundingBox() : Bounds.BoundingBox;

            var positionsArray = Positions as Vector3[];
            var indicesArray   = TriangleIndices as int[];

            MeshOctTree meshOctTree;

            // Arrays are passed straight to the tree without copying. Other IList types are
            // converted with ToArray.
            if (positionsArray != null && indicesArray != null)
                meshOctTree = new MeshOctTree(positionsArray, indicesArray, boundingBox, maxNodeLevel, expandChildBoundingBoxes);
            else
                meshOctTree = new MeshOctTree(this.Positions.ToArray(), this.TriangleIndices.ToArray(), boundingBox, maxNodeLevel, expandChildBoundingBoxes); // If Positions and TriangleIndices are not of array types then convert them to array

            return meshOctTree;
        }

        #region IRayHitTestedObject interface members
        /// <summary>
        /// Tests mesh triangles for an intersection with the specified ray.
        /// The first found intersection is returned.
        /// </summary>
        /// <param name="localRay">ray in the mesh's local coordinates (this is the mesh when it is returned from FindMesh method)</param>
        /// <param name="hitTestContext">DXHitTestContext instance that contains an optional settings what should be returned with the hit test result.</param>
        /// <returns>Returns DXRayHitTestResult or null if the ray does not hit the mesh</returns>
        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            return HitTest(ref localRay, hitTestContext, 0, false);
        }

        /// <summary>
        /// Tests mesh triangles for an intersection with the specified ray.
        /// This method should be called iteratively with the previousHitResult.
        /// The first found intersection is returned. 
        /// </summary>
        /// <param name="localRay">ray in the mesh's local coordinates (this is the mesh when it is returned from FindMesh method)</param>
        /// <param name="hitTestContext">DXHitTestContext instance that contains an optional settings what should be returned with the hit test result.</param>
        /// <param name="previousHitResult">previous hit result - this hit will be skipped</param>
        /// <returns>Returns DXRayHitTestResult or null if the ray does not hit the mesh</returns>
        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            // Starting one triangle after the previous hit skips that hit. A null previous result
            // starts from triangle 0.
            int previousHitTriangleIndex = previousHitResult == null ? 0 : previousHitResult.TriangleIndex + 1;

            return HitTest(ref localRay, hitTestContext, previousHitTriangleIndex, true);
        }

        public DXRayHitTestResult HitTest(ref Ray localRay, DXHitTestContext hitTestContext, int startTriangleIndex, bool getOnlyNextHitTest)
        {
            CreatePositionsArrayIfNeeded();

            // _indicesArray is set only by CreateBuffers. Before the buffers exist, or for a mesh
            // without indices, hit testing returns null.
            if (_positionsArray == null || _indicesArray == null)
                return null;

            DXRayHitTestResult rayHitTestResult;

            if (_meshOctTree != null)
            {
                if (!getOnlyNextHitTest)
                {
                    rayHitTestResult = _meshOctTree.HitTest(ref localRay, hitTestContext);
                }
                else
                {
                    // The helper is rebuilt when the tree has been swapped since it was created.
                    if (_octTreeHitHelper == null || _octTreeHitHelper.OctTree != _meshOctTree)
                        _octTreeHitHelper = new Elvozo.DirectX.Common.OctTreeHitHelper(_meshOctTree);

                    rayHitTestResult = _octTreeHitHelper.GetNextHitTestResult(ref localRay, hitTestContext, startTriangleIndex);
                }

                return rayHitTestResult;
            }

            // The linear scan runs over the cached arrays, not the public lists. It tests only the
            // geometry that was last uploaded.
            rayHitTestResult = HitTester.HitTest(localRay, _positionsArray, _indicesArray, hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles, startTriangleIndex, getOnlyNextHitTest);
            return rayHitTestResult;
        }
        #endregion


        #region DisposeBuffers
        /// <summary>
        /// Dispose of the buffers that are held by this mesh.
        /// </summary>
        private void DisposeBuffers()
        {
            if (_vertexBuffer != null)
            {
                _vertexBuffer.Dispose();
                _vertexBuffer = null;
            }

            if (_indexBuffer != null)
            {
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }

            _positionsArray = null;
            _indicesArray   = null;

            // These base properties still point to the disposed buffers, so they are cleared here
            // as well.
            IndexBuffer          = null; // base class property
            VertexBufferBindings = null; // base class property

            IndexCount  = 0;
            VertexCount = 0;

            Bounds      = null;

            // The tree depends on the old geometry, so it is dropped. RecreateMesh rebuilds it
            // from settings it saved earlier.
            _meshOctTree        = null;
            _octTreeHitHelper = null;
        }
        #endregion


        protected override void Dispose(bool disposing)
        {
            // This guard keeps buffers from being disposed twice when Dispose is called
            // repeatedly.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    DisposeBuffers();

                    Positions          = null;
                    Normals            = null;
                    TextureCoordinates = null;
                    TriangleIndices    = null;
                }
            }
            finally
            {
                // The finally block means base cleanup still runs if disposing the buffers throws.
                base.Dispose(disposing);
            }
        }
    }
}
