using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Base for all hit results; two results are the same object when they point to the same
    /// SceneNode.
    /// </summary>
    public abstract class DXHitTestResult
    {
        public SceneNode HitSceneNode;

        public DXHitTestResult()
        {
        }

        public DXHitTestResult(SceneNode hitSceneNode)
        {
            HitSceneNode = hitSceneNode;
        }

        /// <summary>
        /// Checks if the specified otherHitTestResult items is from the same object (SceneNode) as the current item.
        /// This function is useful when comparing DXRayInstancedHitTestResult or StereoCamerasRayHitTestResult.
        /// </summary>
        /// <param name="otherHitTestResult">The item to compare to</param>
        /// <returns>true if otherHitTestResult items is from the same object as the current item.</returns>
        public virtual bool IsSameObject(DXHitTestResult otherHitTestResult)
        {
            if (otherHitTestResult == null)
                throw new System.ArgumentNullException("otherHitTestResult");

            var otherSceneNode = otherHitTestResult.HitSceneNode;
            // Two results with no node are treated as the same object. A result with no node never
            // matches one that has a node.
            if (HitSceneNode == null && otherSceneNode == null)
                return true;

            if (otherSceneNode == null)
                return false;

            // Compares by reference only, so two equal-looking nodes still count as different
            // objects.
            return object.ReferenceEquals(this.HitSceneNode, otherSceneNode);
        }
    }

    public class DXRayHitTestResult : DXHitTestResult
    {
        /// <summary>
        /// 3D world space position where the ray hit the actual 3D object
        /// </summary>
        public Vector3 HitPosition;

        /// <summary>
        /// Distance from the ray origin
        /// </summary>
        public float DistanceToRayOrigin;

        /// <summary>
        /// Index of the triangle that was hit - multiply that number by 3 to get the index into Positions array of the mesh
        /// </summary>
        public int TriangleIndex;

        /// <summary>
        /// Set by the hit-testing functions to indicate that the triangle is facing away from camera - given Ray direction. This can be used to discard triangles that are on back face.
        /// </summary>
        public bool IsBackFacing;

        public DXRayHitTestResult(Vector3 hitPosition, float distanceToRayOrigin)
        {
            HitPosition       = hitPosition;
            DistanceToRayOrigin = distanceToRayOrigin;
        }

        public DXRayHitTestResult(Vector3 hitPosition, SceneNode hitSceneNode, float distanceToRayOrigin)
            : base(hitSceneNode)
        {
            HitPosition       = hitPosition;
            DistanceToRayOrigin = distanceToRayOrigin;
        }
    }

    public class DXRayInstancedHitTestResult : DXRayHitTestResult
    {
        /// <summary>
        /// HitInstanceIndex holds the index of the instance that was hit.
        /// </summary>
        public int HitInstanceIndex;

        public DXRayInstancedHitTestResult(Vector3 hitPosition, SceneNode hitSceneNode, float distanceToRayOrigin, int hitInstanceIndex) 
            : base(hitPosition, hitSceneNode, distanceToRayOrigin)
        {
            HitInstanceIndex = hitInstanceIndex;
        }

        /// <summary>
        /// Copies every field of the plain result, including the triangle and back-face data, and
        /// adds the instance index.
        /// </summary>
        public DXRayInstancedHitTestResult(DXRayHitTestResult dxRayHitTestResult, int hitInstanceIndex)
            : base(dxRayHitTestResult.HitPosition, dxRayHitTestResult.HitSceneNode, dxRayHitTestResult.DistanceToRayOrigin)
        {
            HitInstanceIndex = hitInstanceIndex;
            TriangleIndex    = dxRayHitTestResult.TriangleIndex;
            IsBackFacing     = dxRayHitTestResult.IsBackFacing;
        }

        /// <summary>
        /// Checks if the specified otherHitTestResult items is from the same object (SceneNode) as the current item.
        /// This function is useful when comparing DXRayInstancedHitTestResult or StereoCamerasRayHitTestResult.
        /// </summary>
        /// <param name="otherHitTestResult">The item to compare to</param>
        /// <returns>true if otherHitTestResult items is from the same object as the current item.</returns>
        public override bool IsSameObject(DXHitTestResult otherHitTestResult)
        {
            // Instances of one node count as the same object only when their instance index is the
            // same. A result without an instance never matches one with an instance.
            if (!base.IsSameObject(otherHitTestResult))
                return false;

            var otherInstanceHitTestResult = otherHitTestResult as DXRayInstancedHitTestResult;

            if (otherInstanceHitTestResult == null)
                return false;

            return this.HitInstanceIndex == otherInstanceHitTestResult.HitInstanceIndex;
        }
    }
}
