/*
 * MeshBase describes GPU geometry: vertex buffer bindings, an index buffer with its format, count
 * and offsets, topology, input layout, bounds, materials and optional SubMesh ranges. A SubMesh
 * picks a slice of the index data and a material index, and can carry its own index buffer and
 * bounds. RenderableMeshPrimitive reads these values to build draw items. The constructor's
 * defaults are counter-clockwise front faces, a triangle list, a position, normal and texture
 * coordinate layout, and 32-bit unsigned indices.
 */
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Elvozo.DirectX
{
    public class MeshBase : SharedDXDeviceResource
    {
        public Material[] Materials { get; set; }

        public VertexBufferBinding[] VertexBufferBindings { get; set; }
        public int BaseVertexLocation { get; set; }

        public Buffer IndexBuffer { get; set; }
        public PrimitiveTopology PrimitiveTopology { get; set; }

        public InputLayoutType InputLayoutType { get; set; }

        public int StartIndexLocation { get; set; }

        public int IndexCount { get; set; }

        public int VertexCount { get; set; }
        public Format IndexBufferFormat { get; set; }

        public bool IsFrontCounterClockwise { get; set; }

        public Bounds Bounds { get; set; }

        public SubMesh[] SubMeshes { get; set; }

        public MeshBase(string name)
        {
            this.Name = name;

            this.IsFrontCounterClockwise = true;

            this.PrimitiveTopology = PrimitiveTopology.TriangleList;
            this.InputLayoutType = InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate;
            this.IndexBufferFormat = Format.R32_UInt;
        }

        /// <summary>
        /// Disposal only drops references and zeroes the counts; the buffers are dereferenced here,
        /// not disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls return early, so the fields are cleared once.
            if(IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    BaseVertexLocation = 0;
                    StartIndexLocation = 0;
                    IndexCount = 0;
                    VertexCount = 0;

                    Bounds = null;

                    Materials = null;

                    IndexBuffer = null;

                    VertexBufferBindings = null;
                }
            }
            finally
            {
                // The finally block makes sure base disposal runs even if clearing the fields
                // throws.
                base.Dispose(disposing);
            }
        }
    }

    public class SubMesh
    {
        public string Name { get; set; }
        public int MaterialIndex { get; set; }

        /// <summary>
        /// When this is null, RenderableMeshPrimitive falls back to the mesh's IndexBuffer.
        /// </summary>
        public SharpDX.Direct3D11.Buffer IndexBuffer { get; set; }
        public int StartIndexLocation { get; set; }
        public int IndexCount { get; set; }

        /// <summary>
        /// When null, RenderableMeshPrimitive uses the mesh's Bounds for this submesh instead.
        /// </summary>
        public Bounds Bounds;

        /// <summary>
        /// Gets a boolean that specifies if the Bounds of this SubMesh are set.
        /// </summary>
        public bool HasBounds { get { return Bounds != null; } }


        public SubMesh(string name = null)
        {
            this.Name = name;
        }
    }
}
