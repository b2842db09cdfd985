namespace Elvozo.DirectX
{
    partial class DXScene
    {
        /// <summary>
        /// Logger object that is used when writing log messages from DXScene.
        /// </summary>
        public static readonly object Logger = null;

        /// <summary>
        /// Mesh triangle indices count that is needed for a RenderablePrimitive to be rendered using a separate RenderingQueue intended for complex geometry.
        /// This applies only for simple 3D objects containing only triangles and its indices.
        /// </summary>
        public static int MeshTriangleIndicesCountRequiredForComplexGeometry = 100000;

        /// <summary>
        /// Mesh lines count that is needed for a RenderablePrimitive to be rendered using a separate RenderingQueue intended for complex geometry.
        /// This applies only for 3D lines geometry.
        /// </summary>
        public static int LinesCountRequiredForComplexGeometry = 20000;
    }
}
