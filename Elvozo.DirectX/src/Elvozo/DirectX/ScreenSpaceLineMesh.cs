using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ScreenSpaceLineMesh is a mesh with the positions of 3D lines that are rendered with a line material (ThickLineEffect) in screen space.
    /// The positions define a line strip (when isLineStrip is true) or line segments (each two positions define one line).
    /// When LineIndices are set, they are used as index buffer (-1 index cuts the line strip).
    /// </summary>
    public class ScreenSpaceLineMesh : MeshBase
    {
        private Buffer _vertexBuffer;
        private Buffer _indexBuffer;

        /// <summary>
        /// Gets the positions of the lines.
        /// When the positions are changed, call RecreateMesh to update the DirectX buffers.
        /// </summary>
        public Vector3[] Positions { get; private set; }

        /// <summary>
        /// Gets or sets the optional line indices (-1 cuts the line strip). When null, the positions are rendered in order.
        /// </summary>
        public int[] LineIndices { get; set; }

        /// <summary>
        /// Initializes a new instance of the ScreenSpaceLineMesh class.
        /// </summary>
        /// <param name="positions">positions of the lines</param>
        /// <param name="isLineStrip">true when positions define a line strip; false when each two positions define one line</param>
        /// <param name="bounds">bounds of the positions; when null the bounds are calculated from the positions</param>
        /// <param name="name">name of the mesh</param>
        public ScreenSpaceLineMesh(Vector3[] positions, bool isLineStrip, BoundingBox? bounds = null, string name = null)
            : base(name)
        {
            Positions = positions;

            InputLayoutType = InputLayoutType.Position;
            PrimitiveTopology = isLineStrip ? PrimitiveTopology.LineStrip : PrimitiveTopology.LineList;

            UpdateBounds(bounds);
        }

        /// <summary>
        /// Updates the DirectX buffers and the bounds after the Positions or LineIndices were changed.
        /// </summary>
        /// <param name="updateVertexBuffer">when true the vertex buffer is recreated</param>
        /// <param name="updateIndexBuffers">when true the index buffer is recreated</param>
        /// <param name="meshBounds">new bounds; when null the bounds are calculated from the positions</param>
        public void RecreateMesh(bool updateVertexBuffer, bool updateIndexBuffers, BoundingBox? meshBounds = null)
        {
            UpdateBounds(meshBounds);

            if (parentDXDevice == null)
                return;

            if (updateVertexBuffer)
            {
                DisposeHelper.DisposeAndNullify(ref _vertexBuffer);
                CreateVertexBuffer();
            }

            if (updateIndexBuffers)
            {
                DisposeHelper.DisposeAndNullify(ref _indexBuffer);
                CreateIndexBuffer();
            }
        }

        /// <inheritdoc />
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            base.OnInitializeResources(dxDevice);

            if (_vertexBuffer == null)
                CreateVertexBuffer();

            if (_indexBuffer == null)
                CreateIndexBuffer();
        }

        private void CreateVertexBuffer()
        {
            VertexCount = Positions.Length;

            if (Positions.Length == 0)
                return;

            _vertexBuffer = Buffer.Create(parentDXDevice.Device, BindFlags.VertexBuffer, Positions, Positions.Length * Vector3.SizeInBytes, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, Vector3.SizeInBytes);
            VertexBufferBindings = new[] { new VertexBufferBinding(_vertexBuffer, Vector3.SizeInBytes, 0) };
        }

        private void CreateIndexBuffer()
        {
            if (LineIndices != null && LineIndices.Length > 0)
            {
                _indexBuffer = Buffer.Create(parentDXDevice.Device, BindFlags.IndexBuffer, LineIndices, LineIndices.Length * 4, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, 4);
                IndexBuffer = _indexBuffer;
                IndexCount = LineIndices.Length;
            }
            else
            {
                IndexBuffer = null;
                IndexCount = Positions.Length;
            }
        }

        private void UpdateBounds(BoundingBox? bounds)
        {
            if (bounds.HasValue)
                Bounds = new Bounds(bounds.Value);
            else if (Positions != null && Positions.Length > 0)
                Bounds = new Bounds(BoundingBox.FromPoints(Positions));
            else
                Bounds = Bounds.Empty;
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
