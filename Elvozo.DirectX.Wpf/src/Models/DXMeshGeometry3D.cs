using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Common;
using Elvozo.DirectX.Utilities;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Point = System.Windows.Point;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// DXMeshGeometry3D is the DXEngine mesh (vertex and index buffers with PositionNormalTexture vertices) created from a WPF MeshGeometry3D.
    /// When the MeshGeometry3D is not frozen, its changes mark the buffers dirty; Update recreates (or for dynamic buffers rewrites) them.
    /// The positions and triangle indices are kept for hit testing (linear or with an OctTree) and for sorting triangles by camera distance.
    /// </summary>
    public class DXMeshGeometry3D : MeshBase, IRayHitTestedObject, ITriangularMesh, IOctTreeMesh
    {
        private static readonly object _cacheLock = new object();

        private readonly IList<Point> _texture1Coordinates;
        private readonly bool _checkForNaNValues;

        private Buffer _vertexBuffer;
        private Buffer _indexBuffer;

        private PositionNormalTexture[] _vertices;
        private Vector3[] _positions;
        private int[] _indices;

        private bool _isVertexBufferDynamic;
        private bool _isIndexBufferDynamic;
        private int _vertexBufferUpdatesCount;

        private MeshOctTree _meshOctTree;
        private OctTreeHitHelper _octTreeHitHelper;

        private MeshTrianglesSorter _trianglesSorter;

        private IList<Point> _transformedTextureCoordinates;

        /// <summary>WPF MeshGeometry3D from which this mesh is created.</summary>
        public MeshGeometry3D MeshGeometry { get; private set; }

        /// <summary>Incremented each time the vertex or index buffer is changed.</summary>
        public int Version { get; private set; }

        public bool IsVertexBufferDirty { get; private set; }

        public bool IsIndexBufferDirty { get; private set; }

        /// <summary>When true the vertex buffer is created as a dynamic buffer so that changed positions are written into the existing buffer.</summary>
        public bool CreateDynamicVertexBuffer { get; set; }

        /// <summary>When true the index buffer is created as a dynamic buffer (used when triangles are sorted by camera distance).</summary>
        public bool CreateDynamicIndexBuffer { get; set; }

        /// <summary>When true the vertex buffer becomes dynamic after it was changed for the second time.</summary>
        public bool AutomaticallyChangeToDynamicVertexBuffer { get; set; }

        /// <summary>When true the texture coordinates are written as (u, 1 - v) (the texture image was flipped vertically when it was loaded).</summary>
        public bool FlipYTextureCoordinate { get; set; }

        /// <summary>Set to true when the texture coordinates change; the owner clears it after it has recalculated the texture coordinates bounds.</summary>
        public bool TextureCoordinatesBoundsNeedsRecalculation { get; set; }

        /// <summary>
        /// Texture coordinates used instead of the MeshGeometry3D.TextureCoordinates (for example coordinates transformed by the brush transform); null to use the mesh coordinates.
        /// </summary>
        public IList<Point> TransformedTextureCoordinates
        {
            get { return _transformedTextureCoordinates; }
            set
            {
                if (ReferenceEquals(_transformedTextureCoordinates, value))
                    return;

                _transformedTextureCoordinates = value;
                IsVertexBufferDirty = true;
            }
        }

        public int PositionsCount
        {
            get { return MeshGeometry != null && MeshGeometry.Positions != null ? MeshGeometry.Positions.Count : 0; }
        }

        public int TriangleIndicesCount
        {
            get { return _indices != null ? _indices.Length : 0; }
        }

        public MeshOctTree OctTree
        {
            get { return _meshOctTree; }
            set
            {
                _meshOctTree = value;
                _octTreeHitHelper = null;
            }
        }

        public DXMeshGeometry3D(MeshGeometry3D meshGeometry, string name, IList<Point> texture1Coordinates, bool createDynamicVertexBuffer, bool checkForNaNValues)
            : base(name)
        {
            if (meshGeometry == null)
                throw new ArgumentNullException(nameof(meshGeometry));

            MeshGeometry = meshGeometry;
            _texture1Coordinates = texture1Coordinates;
            _checkForNaNValues = checkForNaNValues;
            CreateDynamicVertexBuffer = createDynamicVertexBuffer;

            PrimitiveTopology = PrimitiveTopology.TriangleList;
            InputLayoutType = InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate;
            IsFrontCounterClockwise = true; // WPF triangles are counter-clockwise

            if (!meshGeometry.IsFrozen)
                meshGeometry.Changed += OnMeshGeometryChanged;

            Bounds = meshGeometry.Bounds.ToDXEngineBounds();
            TextureCoordinatesBoundsNeedsRecalculation = true;
        }

        /// <summary>
        /// Creates the mesh and registers it as the used DXMeshGeometry3D of the meshGeometry for the dxDevice (see GetUsedDXMeshGeometry3D).
        /// </summary>
        public DXMeshGeometry3D(MeshGeometry3D meshGeometry, string name, DXDevice dxDevice)
            : this(meshGeometry, name, null, false, false)
        {
            if (dxDevice != null)
                SetUsedDXMeshGeometry3D(meshGeometry, this, dxDevice);
        }

        private void OnMeshGeometryChanged(object sender, EventArgs e)
        {
            IsVertexBufferDirty = true;
            IsIndexBufferDirty = true;
            TextureCoordinatesBoundsNeedsRecalculation = true;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            CreateVertexBuffer();
            CreateIndexBuffer();
        }

        /// <summary>
        /// Applies the changes of the MeshGeometry3D (or of TransformedTextureCoordinates) to the buffers.
        /// When forceUpdate is true both buffers are updated even when they are not dirty.
        /// </summary>
        public void Update(bool forceUpdate)
        {
            if (forceUpdate || IsVertexBufferDirty)
                CreateVertexBuffer();

            if (forceUpdate || IsIndexBufferDirty)
                CreateIndexBuffer();
        }

        private void CreateVertexBuffer()
        {
            var positions = MeshGeometry.Positions;
            int positionsCount = positions != null ? positions.Count : 0;

            IsVertexBufferDirty = false;
            TextureCoordinatesBoundsNeedsRecalculation = true;
            _meshOctTree = null;
            _octTreeHitHelper = null;
            _trianglesSorter = null;

            if (positionsCount == 0)
            {
                DisposeVertexBuffer();
                _vertices = null;
                _positions = null;
                Bounds = Bounds.Empty;
                Version++;
                return;
            }

            if (_vertices == null || _vertices.Length != positionsCount)
                _vertices = new PositionNormalTexture[positionsCount];

            // Normals are calculated by FillVertexBuffer when the mesh does not define them
            WpfMeshGeometry3DConverter.FillVertexBuffer(_vertices, MeshGeometry, calculateMissingNormals: true);

            var textureCoordinates = _transformedTextureCoordinates ?? _texture1Coordinates;
            if (textureCoordinates != null)
            {
                int count = Math.Min(textureCoordinates.Count, positionsCount);
                for (int i = 0; i < count; i++)
                    _vertices[i].TextureCoordinate = new Vector2((float)textureCoordinates[i].X, (float)textureCoordinates[i].Y);
            }

            if (FlipYTextureCoordinate)
            {
                for (int i = 0; i < positionsCount; i++)
                    _vertices[i].TextureCoordinate.Y = 1 - _vertices[i].TextureCoordinate.Y;
            }

            if (_positions == null || _positions.Length != positionsCount)
                _positions = new Vector3[positionsCount];

            for (int i = 0; i < positionsCount; i++)
            {
                if (_checkForNaNValues && (float.IsNaN(_vertices[i].Position.X) || float.IsNaN(_vertices[i].Position.Y) || float.IsNaN(_vertices[i].Position.Z)))
                    _vertices[i].Position = Vector3.Zero;

                _positions[i] = _vertices[i].Position;
            }

            Bounds = new Bounds(BoundingBox.FromPoints(_positions));

            if (parentDXDevice != null)
            {
                _vertexBufferUpdatesCount++;
                if (AutomaticallyChangeToDynamicVertexBuffer && _vertexBufferUpdatesCount > 2)
                    CreateDynamicVertexBuffer = true;

                int bufferSize = positionsCount * PositionNormalTexture.SizeInBytes;

                if (_vertexBuffer != null && _isVertexBufferDynamic && CreateDynamicVertexBuffer && _vertexBuffer.Description.SizeInBytes == bufferSize)
                {
                    WriteToDynamicBuffer(_vertexBuffer, _vertices);
                }
                else
                {
                    DisposeVertexBuffer();

                    _isVertexBufferDynamic = CreateDynamicVertexBuffer;
                    _vertexBuffer = CreateBuffer(BindFlags.VertexBuffer, _vertices, bufferSize, PositionNormalTexture.SizeInBytes, _isVertexBufferDynamic);

                    if (parentDXDevice.IsDebugDevice)
                        _vertexBuffer.DebugName = (Name ?? "DXMeshGeometry3D") + "-VertexBuffer";
                }

                VertexBufferBindings = new[] { new VertexBufferBinding(_vertexBuffer, PositionNormalTexture.SizeInBytes, 0) };
            }

            VertexCount = positionsCount;
            Version++;
        }

        private void CreateIndexBuffer()
        {
            IsIndexBufferDirty = false;
            _meshOctTree = null;
            _octTreeHitHelper = null;
            _trianglesSorter = null;

            var triangleIndices = MeshGeometry.TriangleIndices;
            int positionsCount = PositionsCount;

            if (triangleIndices != null && triangleIndices.Count >= 3)
            {
                _indices = MeshGeometry3DUtils.GetTriangleIndicesArray(triangleIndices, positionsCount);

                // Drop an incomplete last triangle
                int validCount = _indices.Length - (_indices.Length % 3);
                if (validCount != _indices.Length)
                    Array.Resize(ref _indices, validCount);

                PrimitiveTopology = PrimitiveTopology.TriangleList;
                IndexCount = _indices.Length;
            }
            else
            {
                // WPF draws a mesh without TriangleIndices as a list of triangles (each three positions)
                _indices = new int[positionsCount - (positionsCount % 3)];
                for (int i = 0; i < _indices.Length; i++)
                    _indices[i] = i;

                PrimitiveTopology = PrimitiveTopology.TriangleList;
                IndexCount = _indices.Length;
            }

            if (parentDXDevice != null)
                WriteIndexBuffer(_indices);

            Version++;
        }

        private void WriteIndexBuffer(int[] indices)
        {
            if (indices.Length == 0)
            {
                DisposeIndexBuffer();
                return;
            }

            int bufferSize = indices.Length * 4;

            if (_indexBuffer != null && _isIndexBufferDynamic && CreateDynamicIndexBuffer && _indexBuffer.Description.SizeInBytes == bufferSize)
            {
                WriteToDynamicBuffer(_indexBuffer, indices);
            }
            else
            {
                DisposeIndexBuffer();

                _isIndexBufferDynamic = CreateDynamicIndexBuffer;
                _indexBuffer = CreateBuffer(BindFlags.IndexBuffer, indices, bufferSize, 4, _isIndexBufferDynamic);

                if (parentDXDevice.IsDebugDevice)
                    _indexBuffer.DebugName = (Name ?? "DXMeshGeometry3D") + "-IndexBuffer";
            }

            IndexBuffer = _indexBuffer;
            IndexBufferFormat = SharpDX.DXGI.Format.R32_UInt;
        }

        private Buffer CreateBuffer<T>(BindFlags bindFlags, T[] data, int bufferSize, int stride, bool isDynamic) where T : struct
        {
            return Buffer.Create(parentDXDevice.Device, bindFlags, data, bufferSize,
                                 isDynamic ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                                 isDynamic ? CpuAccessFlags.Write : CpuAccessFlags.None,
                                 ResourceOptionFlags.None, stride);
        }

        private void WriteToDynamicBuffer<T>(Buffer buffer, T[] data) where T : struct
        {
            var deviceContext = parentDXDevice.ImmediateContext;

            DataStream dataStream;
            deviceContext.MapSubresource(buffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);
            try
            {
                dataStream.WriteRange(data);
            }
            finally
            {
                deviceContext.UnmapSubresource(buffer, 0);
                dataStream.Dispose();
            }
        }

        /// <summary>
        /// Sorts the triangles so that the triangles farther from the camera are rendered first (needed for transparent meshes).
        /// When transformCamera is true the camera position is transformed into the mesh space (inverse worldMatrix); otherwise the triangle centers are transformed by worldMatrix.
        /// Returns true when the order of the triangles was changed (and the index buffer was written).
        /// When executeManualSortingIfNeeded is false and the index buffer is not dynamic, the sorted indices are written into a new index buffer.
        /// </summary>
        public bool SortTrianglesByCameraDistance(Vector3 cameraPosition, Matrix worldMatrix, bool transformCamera, bool executeManualSortingIfNeeded)
        {
            if (_vertices == null || _indices == null || _indices.Length < 6)
                return false;

            if (_trianglesSorter == null)
                _trianglesSorter = new MeshTrianglesSorter(_vertices, _indices);

            if (transformCamera)
            {
                if (!worldMatrix.IsIdentity)
                {
                    var inverseWorldMatrix = worldMatrix;
                    inverseWorldMatrix.Invert();
                    cameraPosition = Vector3.TransformCoordinate(cameraPosition, inverseWorldMatrix);
                }
            }
            else
            {
                _trianglesSorter.Transform(worldMatrix);
            }

            bool isOrderChanged = _trianglesSorter.SortByCameraDistance(cameraPosition);
            if (!isOrderChanged)
                return false;

            _indices = _trianglesSorter.SortedIndicesArray;
            _meshOctTree = null;
            _octTreeHitHelper = null;

            if (parentDXDevice != null)
                WriteIndexBuffer(_indices);

            Version++;
            return true;
        }

        public MeshOctTree CreateOctTree(int maxNodeLevel = 4, float expandChildBoundingBoxes = 0.2f)
        {
            if (_positions == null || _indices == null)
                throw new DXEngineException("MeshOctTree cannot be created because the mesh is not initialized.");

            var boundingBox = Bounds == null ? new BoundingBox() : Bounds.BoundingBox;
            return new MeshOctTree(_positions, _indices, boundingBox, maxNodeLevel, expandChildBoundingBoxes);
        }

        public void GetTrianglePositions(int triangleIndex, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            if (_positions == null || _indices == null)
                throw new InvalidOperationException("Cannot call GetTrianglePositions because DXMeshGeometry3D was not initialized yet.");

            int index = triangleIndex * 3;
            if (index < 0 || index + 2 >= _indices.Length)
                throw new ArgumentOutOfRangeException(nameof(triangleIndex), "triangleIndex is out of range (note that this is not an index of the position but triangle index");

            p1 = _positions[_indices[index]];
            p2 = _positions[_indices[index + 1]];
            p3 = _positions[_indices[index + 2]];
        }

        public DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext)
        {
            return HitTest(ref localRay, hitTestContext, 0, false);
        }

        public DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult)
        {
            int startTriangleIndex = previousHitResult == null ? 0 : previousHitResult.TriangleIndex + 1;
            return HitTest(ref localRay, hitTestContext, startTriangleIndex, true);
        }

        public DXRayHitTestResult HitTest(ref Ray localRay, DXHitTestContext hitTestContext, int startTriangleIndex, bool stopOnFirstHit)
        {
            if (_positions == null || _indices == null)
                return null;

            if (_meshOctTree != null)
            {
                if (!stopOnFirstHit)
                    return _meshOctTree.HitTest(ref localRay, hitTestContext);

                if (_octTreeHitHelper == null || _octTreeHitHelper.OctTree != _meshOctTree)
                    _octTreeHitHelper = new OctTreeHitHelper(_meshOctTree);

                return _octTreeHitHelper.GetNextHitTestResult(ref localRay, hitTestContext, startTriangleIndex);
            }

            return HitTester.HitTest(localRay, _positions, _indices, hitTestContext.HitTestParameters.GetOnlyFrontFacingTriangles, startTriangleIndex, stopOnFirstHit);
        }

        /// <summary>
        /// Returns the DXMeshGeometry3D that was registered for the meshGeometry and dxDevice (with SetUsedDXMeshGeometry3D) or null.
        /// The returned mesh gets an additional reference (AddRef), so the caller disposes it when it is no longer used.
        /// </summary>
        public static DXMeshGeometry3D GetUsedDXMeshGeometry3D(MeshGeometry3D meshGeometry, DXDevice dxDevice)
        {
            if (meshGeometry == null || dxDevice == null)
                return null;

            lock (_cacheLock)
            {
                var resourcesCache = DXDeviceResourcesCache.GetDXDeviceResourcesCache(dxDevice);
                if (resourcesCache == null)
                    return null;

                DXMeshGeometry3D dxMeshGeometry3D;
                if (!resourcesCache.TryGetDXMeshGeometry3D(meshGeometry, out dxMeshGeometry3D))
                    return null;

                if (dxMeshGeometry3D.IsDisposed)
                {
                    resourcesCache.RemoveDXMeshGeometry3D(meshGeometry);
                    return null;
                }

                dxMeshGeometry3D.AddRef();
                return dxMeshGeometry3D;
            }
        }

        /// <summary>
        /// Registers dxMeshGeometry3D as the used DXMeshGeometry3D of the meshGeometry for the dxDevice; null removes the registration.
        /// </summary>
        public static void SetUsedDXMeshGeometry3D(MeshGeometry3D meshGeometry, DXMeshGeometry3D dxMeshGeometry3D, DXDevice dxDevice)
        {
            if (meshGeometry == null)
                throw new ArgumentNullException(nameof(meshGeometry));

            if (dxDevice == null)
                return;

            lock (_cacheLock)
            {
                var resourcesCache = DXDeviceResourcesCache.GetDXDeviceResourcesCache(dxDevice);
                if (resourcesCache == null)
                    return;

                resourcesCache.RemoveDXMeshGeometry3D(meshGeometry);

                if (dxMeshGeometry3D != null)
                    resourcesCache.AddDXMeshGeometry3D(meshGeometry, dxMeshGeometry3D);
            }
        }

        private void DisposeVertexBuffer()
        {
            if (_vertexBuffer != null)
            {
                _vertexBuffer.Dispose();
                _vertexBuffer = null;
            }

            VertexBufferBindings = null;
        }

        private void DisposeIndexBuffer()
        {
            if (_indexBuffer != null)
            {
                _indexBuffer.Dispose();
                _indexBuffer = null;
            }

            IndexBuffer = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    if (MeshGeometry != null && !MeshGeometry.IsFrozen)
                        MeshGeometry.Changed -= OnMeshGeometryChanged;

                    DisposeVertexBuffer();
                    DisposeIndexBuffer();

                    _vertices = null;
                    _positions = null;
                    _indices = null;
                    _meshOctTree = null;
                    _octTreeHitHelper = null;
                    _trianglesSorter = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
