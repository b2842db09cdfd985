using System.Collections.Generic;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DXHitTestContext is used in DXScene.HitTest, DXScene.ClickTest, DXScene.HoverTest and DXScene.BoundsHitTest methods to define specific hit-test parameters.
    /// </summary>
    public class DXHitTestContext
    {
        private readonly DXHitTestOptions _hitTestParameters;

        /// <summary>
        /// Hits gathered during a test; ClearHitRecords empties the list between uses.
        /// </summary>
        internal List<HitRecord> hitRecords;

        public readonly DXScene DXScene;

        /// <summary>
        /// DXHitTestParameters returns DXHitTestOptions that is used by hit-test methods to define hit-test behavior.
        /// <para>
        /// If the HitTestParameters object was specified in the constructor, then that object is used, otherwise the DXScene.DXHitTestOptions is returned.
        /// </para>
        /// </summary>
        public DXHitTestOptions HitTestParameters
        {
            // Without its own options, the scene's current options are read on every access.
            get { return _hitTestParameters ?? DXScene.DXHitTestOptions; }
        }

        /// <summary>
        /// Constructor where DXScene must be specified.
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        public DXHitTestContext(DXScene dxScene)
        {
            if (dxScene == null)
                throw new System.ArgumentNullException("dxScene");

            this.DXScene = dxScene;

            hitRecords = new List<HitRecord>();
        }

        /// <summary>
        /// Constructor where detailed DXHitTestOptions object must be specified.
        /// </summary>
        /// <param name="hitTestParameters">detailed instructions for the HitTest method</param>
        public DXHitTestContext(DXHitTestOptions hitTestParameters)
        {
            if (hitTestParameters == null)
                throw new System.ArgumentNullException("hitTestParameters");

            _hitTestParameters = hitTestParameters;
            hitRecords = new List<HitRecord>();
        }

        internal void ClearHitRecords()
        {
            hitRecords.Clear();
        }

        internal struct HitRecord
        {
            public readonly SceneNode HitSceneNode;
            public readonly float     DistanceToRayOrigin;

            public HitRecord(SceneNode sceneNode, float distance)
            {
                HitSceneNode        = sceneNode;
                DistanceToRayOrigin = distance;
            }
        }
    }
}
