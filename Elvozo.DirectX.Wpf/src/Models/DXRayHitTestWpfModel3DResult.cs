using System.Windows.Media.Media3D;
using SharpDX;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// DXRayHitTestWpfModel3DResult is a ray hit result that also tells which WPF GeometryModel3D was hit.
    /// </summary>
    public class DXRayHitTestWpfModel3DResult : DXRayHitTestResult
    {
        /// <summary>WPF GeometryModel3D that was hit (or null).</summary>
        public GeometryModel3D HitGeometryModel3D;

        public DXRayHitTestWpfModel3DResult(Vector3 hitPosition, SceneNode hitSceneNode, float distanceToRayOrigin, GeometryModel3D hitGeometryModel3D)
            : base(hitPosition, hitSceneNode, distanceToRayOrigin)
        {
            HitGeometryModel3D = hitGeometryModel3D;
        }

        /// <summary>
        /// Copies every field of the plain result (including the triangle and back-face data) and adds the hit GeometryModel3D.
        /// </summary>
        public DXRayHitTestWpfModel3DResult(DXRayHitTestResult dxRayHitTestResult, GeometryModel3D hitGeometryModel3D)
            : base(dxRayHitTestResult.HitPosition, dxRayHitTestResult.HitSceneNode, dxRayHitTestResult.DistanceToRayOrigin)
        {
            TriangleIndex = dxRayHitTestResult.TriangleIndex;
            IsBackFacing = dxRayHitTestResult.IsBackFacing;
            HitGeometryModel3D = hitGeometryModel3D;
        }
    }
}
