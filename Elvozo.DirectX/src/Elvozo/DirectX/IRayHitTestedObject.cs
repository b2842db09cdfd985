using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// IRayHitTestedObject is implemented by objects (scene nodes and meshes) that can be hit tested with a ray.
    /// </summary>
    public interface IRayHitTestedObject
    {
        /// <summary>
        /// Returns the closest hit of the ray (in local coordinates) or null when the object is not hit.
        /// </summary>
        DXRayHitTestResult GetClosestHitResult(ref Ray localRay, DXHitTestContext hitTestContext);

        /// <summary>
        /// Returns the hit that follows the previousHitResult (the first hit when previousHitResult is null) or null when there are no more hits.
        /// </summary>
        DXRayHitTestResult GetNextHitResult(ref Ray localRay, DXHitTestContext hitTestContext, DXRayHitTestResult previousHitResult);
    }
}
