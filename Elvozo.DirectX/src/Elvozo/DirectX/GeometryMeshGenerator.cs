using SharpDX;
using SharpDX.Direct3D;

namespace Elvozo.DirectX
{
    public static class GeometryMeshGenerator
    {
        /// <summary>
        /// Creates a mesh of quad (two triangles) that covers the whole viewport in normalized device coordinates.
        /// </summary>
        /// <param name="name">optional name of the mesh</param>
        /// <param name="isFrontCounterClockwise">defines the winding order of vertices</param>
        /// <returns>SimpleMesh of quad (two triangles) with vertices in normalized device coordinates (NDC) and texture coordinates</returns>
        public static SimpleMesh<PositionTexture> CreateFullScreenQuad(string name = "FullScreenQuad", bool isFrontCounterClockwise = true)
        {
            // These are the corners of NDC, which spans -1 to 1 on both axes, so the quad covers
            // the whole render target.
            return CreateViewportQuad(-1, -1, 1, 1, name, isFrontCounterClockwise);
        }

        /// <summary>
        /// Creates a mesh of quad (two triangles) that covers the specified viewport.
        /// </summary>
        /// <param name="viewport">viewport in normalized units (from 0 to 1)</param>
        /// <param name="name">optional name of the mesh</param>
        /// <param name="isFrontCounterClockwise">defines the winding order of vertices</param>
        /// <returns>SimpleMesh of quad (two triangles) with vertices in normalized device coordinates (NDC) and texture coordinates</returns>
        public static SimpleMesh<PositionTexture> CreateViewportQuad(ViewportF viewport, string name = "ViewportQuad", bool isFrontCounterClockwise = true)
        {
            // We need to go to NDC (Normalized Device Coordinates) which are from -1 to 1 (while also change y direction)
            float x1 = viewport.X * 2 - 1;
            // Viewport y grows downward while NDC y grows upward, so the bottom edge (Y + Height)
            // maps to the low NDC y. For example, Y=0 and Height=0.5 give y1 = 0 and y2 = 1, which
            // is the top half of the screen.
            float y1 = 1 - ((viewport.Y + viewport.Height) * 2);
            float x2 = (viewport.X + viewport.Width) * 2 - 1;
            float y2 = 1 - viewport.Y * 2;

            return CreateViewportQuad(x1, y1, x2, y2, name, isFrontCounterClockwise);
        }

        /// <summary>
        /// Creates a mesh of quad (two triangles) that with the specified coordinates
        /// </summary>
        /// <param name="x1">low x coordinate usually -1</param>
        /// <param name="y1">low y coordinate usually -1</param>
        /// <param name="x2">high x coordinate usually +1</param>
        /// <param name="y2">high y coordinate usually +1</param>
        /// <param name="name">optional name of the mesh</param>
        /// <param name="isFrontCounterClockwise">defines the winding order of vertices</param>
        /// <returns>SimpleMesh of quad (two triangles) with vertices in normalized device coordinates (NDC) and texture coordinates</returns>
        public static SimpleMesh<PositionTexture> CreateViewportQuad(float x1, float y1, float x2, float y2, string name = "ViewportQuad", bool isFrontCounterClockwise = true)
        {
            // Vertex order:
            //   1-------2
            //   |       |
            //   |       |
            //   0-------3

            var vertices = new PositionTexture[4];

            vertices[0].Position          = new Vector3(x1, y1, 0);
            // Texture v runs top to bottom, so the bottom-left vertex gets v=1 and the whole
            // texture appears upright.
            vertices[0].TextureCoordinate = new Vector2(0, 1);

            vertices[1].Position          = new Vector3(x1, y2, 0);
            vertices[1].TextureCoordinate = new Vector2(0, 0);

            vertices[2].Position          = new Vector3(x2, y2, 0);
            vertices[2].TextureCoordinate = new Vector2(1, 0);

            vertices[3].Position          = new Vector3(x2, y1, 0);
            vertices[3].TextureCoordinate = new Vector2(1, 1);

            int[] indices;

            // Both index orders produce the same two triangles. Only the winding changes, so that
            // the quad faces front under the rasterizer's winding convention and is not culled.
            if (isFrontCounterClockwise)
                indices = new[] { 0, 2, 1, 0, 3, 2 };
            else
                indices = new[] { 0, 1, 2, 0, 2, 3 };


            // The input layout has only position and texture coordinate, which matches the
            // PositionTexture vertex struct.
            return new SimpleMesh<PositionTexture>(vertices, indices, InputLayoutType.Position | InputLayoutType.TextureCoordinate, name, false, false);
        }
    }
}
