using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Options that control how a hit test walks the scene and tests triangles. Compare two
    /// instances with Equals, which checks every setting except the two rendering queues.
    /// </summary>
    public class DXHitTestOptions
    {
        /// <summary>
        /// HitTestFilterCallback will be called for each SceneNode in the active 3D scene (Viewport3D object form WPF).
        /// For each SceneNode that is not filtered by filter callback the triangle intersection is tested and if the node has an intersection then it is reported by hit test result.
        /// </summary>
        public Func<SceneNode, HitTestFilterResult> HitTestFilterCallback;

        /// <summary>
        /// HitTestFilterResult is the result of DXHitTestOptions.HitTestFilterCallback.
        /// </summary>
        public enum HitTestFilterResult
        {
            /// <summary>
            /// Stop hit test and do not check any other children.
            /// </summary>
            Stop = 0,

            /// <summary>
            /// Continue hit testing the object.
            /// </summary>
            Continue = 1,

            /// <summary>
            /// Skip this object and continue with hit testing of children.
            /// </summary>
            ContinueSkipSelf = 0x0000003,

            /// <summary>
            /// Check this object and skip all children.
            /// </summary>
            ContinueSkipChildren = 0x0000005,

            /// <summary>
            /// Skip this object and all children.
            /// </summary>
            ContinueSkipSelfAndChildren = 0x0000007,
        }


        /// <summary>
        /// Use multithreading to speed up hit testing.
        /// Default value: true
        /// </summary>
        public bool UseMultiThreading
        {
            // The field is set to true in the constructor, so a new instance uses multithreading
            // unless it is turned off.
            get { return _useMultiThreading; }
            set { _useMultiThreading = value;  }
        }
        private bool _useMultiThreading;


        /// <summary>
        /// This queue is not copied by Clone and not compared by Equals, so a clone starts with no
        /// overlay queue.
        /// </summary>
        public RenderingQueue OverlayRenderingQueue
        {
            get { return _overlayRenderingQueue; }
            set { _overlayRenderingQueue = value; }
        }
        private RenderingQueue _overlayRenderingQueue;


        /// <summary>
        /// Like OverlayRenderingQueue, this is left out of Clone and Equals, so two options that
        /// differ only here compare as equal.
        /// </summary>
        public RenderingQueue BackgroundRenderingQueue
        {
            get { return _backgroundRenderingQueue; }
            set { _backgroundRenderingQueue = value; }
        }
        private RenderingQueue _backgroundRenderingQueue;


        /// <summary>
        /// Only if the intersected triangle is facing the hitted position.
        /// Default value: false
        /// </summary>
        public bool GetOnlyFrontFacingTriangles
        {
            get { return _getOnlyFrontFacingTriangles;  }
            set { _getOnlyFrontFacingTriangles = value;  }
        }
        private bool _getOnlyFrontFacingTriangles;


        /// <summary>
        /// Each SceneNode is only reported once - so if for example ray intersects the mesh in 3 points then hit test result will report only one hit-point for the SceneNode.
        /// Default value: false 
        /// </summary>
        public bool GetOnlyOneHitPerSceneNode
        {
            get { return _getOnlyOneHitPerSceneNode; }
            set { _getOnlyOneHitPerSceneNode = value; }
        }
        private bool _getOnlyOneHitPerSceneNode;


        /// <summary>
        /// ReportAllHitTrianglesWhenEdgeIsHit is used to check if hit object can have more then one hit - for example hit edge between two triangles.
        /// Normally in this rare cases the hit-test is not going to report both hits because most of backface culling will report only one - but if we hit exactly on edge between two triangles then we need to check also is back facing triangles report intersection.
        /// The only (simple) way to determine a sure check it to hit a fist position of a random triangle - so we know also that random triangle can be hit. If we get two hits very close to that point then the second point is also on the intersection line.
        /// So this is what is done when ReportAllHitTrianglesWhenEdgeIsHit is set to true.
        /// Default value is false
        /// </summary>
        public bool ReportAllHitTrianglesWhenEdgeIsHit
        {
            get { return _reportAllHitTrianglesWhenEdgeIsHit;  }
            set { _reportAllHitTrianglesWhenEdgeIsHit = value;  }
        }
        private bool _reportAllHitTrianglesWhenEdgeIsHit;


        /// <summary>
        /// If Geometry3D is used for hit test and geometry has more then MeshPositionsCountForOctTreeGeneration positions then OctTree is generated.
        /// This is possible only if the positions (and optional triangle) arrays are freezable (Freeze() was called on them and CanFreeze is true).
        /// Default value is 512
        /// </summary>
        public int MeshPositionsCountForOctTreeGeneration
        {
            get { return _meshPositionsCountForOctTreeGeneration;  }
            set { _meshPositionsCountForOctTreeGeneration = value;  }
        }
        private int _meshPositionsCountForOctTreeGeneration;


        /// <summary>
        /// If Geometry3D is used for hit test and geometry is not transformed then the OctTree is initialized when hit test is executed firs time.
        /// If GenerateOctTreeOnMeshInitialization is set to true then OctTree is initialized in SceneNode.Geometry setter.
        /// This means - if OctTree was not generated before will generate OctTree when assigning a mesh geometry to SceneNode.Geometry property (if Position arrays can be frozen and have more then MeshPositionsCountForOctTreeGeneration converted to OctTree structure).
        /// Default value is false
        /// </summary>
        public bool GenerateOctTreeOnMeshInitialization
        {
            get { return _generateOctTreeOnMeshInitialization;  }
            set { _generateOctTreeOnMeshInitialization = value;  }
        }
        private bool _generateOctTreeOnMeshInitialization;


        /// <summary>
        /// If Geometry3D is used for hit test and OctTree is generated then OctTreeMaxNodeLevel tells which level of OctTree is completely generated. The lower levels are only sparsely generated only for branches which have the hit bost-box. 
        /// Default value is 4
        /// </summary>
        public int OctTreeMaxNodeLevel
        {
            get { return _octTreeMaxNodeLevel; }
            set { _octTreeMaxNodeLevel = value; }
        }
        private int _octTreeMaxNodeLevel;


        /// <summary>
        /// If Geometry3D is used for hit test and OctTree is generated then for each octTree node the child nodes are also sub-divided because it can happen that hit is only 'near' the border of the node box.
        /// OctTreeExpandChildBoundingBoxes property specifies how much the child box is expanded in each direction (this expand is called sub-division expand).
        /// The value is specified as percentage.
        /// Default value is 0.2f (20%).
        /// </summary>
        public float OctTreeExpandChildBoundingBoxes
        {
            get { return _octTreeExpandBoundingBoxes; }
            set { _octTreeExpandBoundingBoxes = value; }
        }
        private float _octTreeExpandBoundingBoxes;



        public DXHitTestOptions()
        {
            UseMultiThreading = true;

            GetOnlyFrontFacingTriangles = false;
            GetOnlyOneHitPerSceneNode = false;

            ReportAllHitTrianglesWhenEdgeIsHit = false;

            // Meshes with positions up to this count are tested without an OctTree. A value of 0
            // would make every mesh that can be frozen a candidate.
            MeshPositionsCountForOctTreeGeneration = 512;
            GenerateOctTreeOnMeshInitialization = false;
            OctTreeMaxNodeLevel = 4;
            // With this value, a child box of width 10 is grown by 2 on each side when the 0.2 is
            // applied per side as the description says.
            OctTreeExpandChildBoundingBoxes = 0.2f;
        }

        /// <summary>
        /// The filter callback delegate is copied by reference, so the clone calls the same method
        /// and target. The rendering queues are not copied.
        /// </summary>
        public DXHitTestOptions Clone()
        {
            return new DXHitTestOptions()
            {
                HitTestFilterCallback = this.HitTestFilterCallback,

                UseMultiThreading = this.UseMultiThreading,

                GetOnlyFrontFacingTriangles = this.GetOnlyFrontFacingTriangles,
                GetOnlyOneHitPerSceneNode = this.GetOnlyOneHitPerSceneNode,
                ReportAllHitTrianglesWhenEdgeIsHit = this.ReportAllHitTrianglesWhenEdgeIsHit,

                MeshPositionsCountForOctTreeGeneration = this.MeshPositionsCountForOctTreeGeneration,
                GenerateOctTreeOnMeshInitialization = this.GenerateOctTreeOnMeshInitialization,
                OctTreeMaxNodeLevel = this.OctTreeMaxNodeLevel,
                OctTreeExpandChildBoundingBoxes = this.OctTreeExpandChildBoundingBoxes
            };
        }

        /// <summary>
        /// Callbacks are compared with delegate equality, so two different lambdas with the same
        /// body make the options unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DXHitTestOptions;
            if (other == null)
                return false;

            // The float setting is compared exactly, so values computed in different ways may fail
            // to match.
            return (HitTestFilterCallback == other.HitTestFilterCallback
                    && UseMultiThreading == other.UseMultiThreading
                    && GetOnlyFrontFacingTriangles == other.GetOnlyFrontFacingTriangles
                    && GetOnlyOneHitPerSceneNode == other.GetOnlyOneHitPerSceneNode
                    && ReportAllHitTrianglesWhenEdgeIsHit == other.ReportAllHitTrianglesWhenEdgeIsHit
                    && MeshPositionsCountForOctTreeGeneration == other.MeshPositionsCountForOctTreeGeneration
                    && GenerateOctTreeOnMeshInitialization == other.GenerateOctTreeOnMeshInitialization
                    && OctTreeMaxNodeLevel == other.OctTreeMaxNodeLevel
                    && OctTreeExpandChildBoundingBoxes == other.OctTreeExpandChildBoundingBoxes);
        }

        /// <summary>
        /// This combines the settings that Equals compares, so two instances that Equals reports as
        /// equal have the same hash code and find each other when used as keys in a hash-based
        /// collection.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = HitTestFilterCallback != null ? HitTestFilterCallback.GetHashCode() : 0;
                hash = hash * 31 + UseMultiThreading.GetHashCode();
                hash = hash * 31 + GetOnlyFrontFacingTriangles.GetHashCode();
                hash = hash * 31 + GetOnlyOneHitPerSceneNode.GetHashCode();
                hash = hash * 31 + ReportAllHitTrianglesWhenEdgeIsHit.GetHashCode();
                hash = hash * 31 + MeshPositionsCountForOctTreeGeneration;
                hash = hash * 31 + GenerateOctTreeOnMeshInitialization.GetHashCode();
                hash = hash * 31 + OctTreeMaxNodeLevel;
                hash = hash * 31 + (OctTreeExpandChildBoundingBoxes == 0f ? 0 : OctTreeExpandChildBoundingBoxes.GetHashCode());
                return hash;
            }
        }
    }
}
