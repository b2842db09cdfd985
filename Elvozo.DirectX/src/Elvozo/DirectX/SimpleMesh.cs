using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SimpleMesh is a mesh that is created from an array of vertices of any vertex struct (PositionNormalTexture, PositionTexture, ...)
    /// and an optional array of triangle indices. The DirectX buffers are created in InitializeResources.
    /// </summary>
    /// <typeparam name="T">vertex struct (must have a Vector3 Position as its first field)</typeparam>
    public class SimpleMesh<T> : MeshBase
        where T : struct
    {
        private readonly T[] _vertices;
        private readonly int[] _indices;
        private readonly bool _createDynamicVertexBuffer;

        private Buffer _vertexBuffer;
        private Buffer _indexBuffer;

        /// <summary>
        /// Initializes a new instance of the SimpleMesh class.
        /// </summary>
        /// <param name="vertices">array of vertices</param>
        /// <param name="indices">array of triangle indices (when null the vertices are rendered as triangle strip)</param>
        /// <param name="inputLayoutType">InputLayoutType that describes the vertex struct</param>
        /// <param name="name">name of the mesh</param>
        /// <param name="calculateBounds">when true (by default) the Bounds are calculated from the vertex positions</param>
        /// <param name="createDynamicVertexBuffer">when true the vertex buffer is created with dynamic usage (otherwise it is immutable)</param>
        public SimpleMesh(T[] vertices, int[] indices, InputLayoutType inputLayoutType, string name = null, bool calculateBounds = true, bool createDynamicVertexBuffer = false)
            : base(name)
        {
            _vertices = vertices;
            _indices = indices;
            _createDynamicVertexBuffer = createDynamicVertexBuffer;

            InputLayoutType = inputLayoutType;
            VertexCount = vertices.Length;

            if (calculateBounds)
                UpdateBounds();
        }

        /// <inheritdoc />
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            base.OnInitializeResources(dxDevice);

            if (_vertexBuffer != null)
                return;

            int vertexSize = SharpDX.Utilities.SizeOf<T>();

            _vertexBuffer = Buffer.Create(dxDevice.Device, BindFlags.VertexBuffer, _vertices, _vertices.Length * vertexSize,
                _createDynamicVertexBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                _createDynamicVertexBuffer ? CpuAccessFlags.Write : CpuAccessFlags.None,
                ResourceOptionFlags.None, vertexSize);

            VertexBufferBindings = new[] { new VertexBufferBinding(_vertexBuffer, vertexSize, 0) };

            if (_indices != null && _indices.Length > 0)
            {
                _indexBuffer = Buffer.Create(dxDevice.Device, BindFlags.IndexBuffer, _indices, _indices.Length * 4, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, 4);

                IndexBuffer = _indexBuffer;
                IndexCount = _indices.Length;
                PrimitiveTopology = PrimitiveTopology.TriangleList;
            }
            else
            {
                IndexBuffer = null;
                IndexCount = _vertices.Length;
                PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            }

            if (dxDevice.IsDebugDevice && Name != null)
            {
                _vertexBuffer.DebugName = Name + "-VertexBuffer";

                if (_indexBuffer != null)
                    _indexBuffer.DebugName = Name + "-IndexBuffer";
            }
        }

        private void UpdateBounds()
        {
            var positions = new Vector3[_vertices.Length];
            for (int i = 0; i < positions.Length; i++)
                positions[i] = CommonUtils.GetPositionFromVertexBuffer(_vertices, i);

            Bounds = new Bounds(Bounds.CalculateBoundingBox(positions));
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeHelper.DisposeAndNullify(ref _vertexBuffer);
                DisposeHelper.DisposeAndNullify(ref _indexBuffer);
            }

            base.Dispose(disposing);
        }
    }
}
