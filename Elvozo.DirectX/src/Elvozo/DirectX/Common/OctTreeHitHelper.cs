using System;
using System.Collections.Generic;
using System.Windows;
using SharpDX;

namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// OctTreeHitHelper - helper class that simplifies iteration throug all the oct tree hit resluts
    /// </summary>
    public class OctTreeHitHelper
    {
        private List<DXRayHitTestResult> _octTreeHitResults;

        private int _scenesFrameNumber;
        private int _lastTriangleIndex;

        private Ray _lastRay;

        private DXHitTestOptions _lastHitTestOptions;

        private int _dxSceneHashCode; // Used when DXScene.FrameNumber is reset to 0

        /// <summary>
        /// Gets the MeshOctTree 
        /// </summary>
        public MeshOctTree OctTree { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="octTree">OctTree that will be used for hit testing</param>
        public OctTreeHitHelper(MeshOctTree octTree)
        {
            OctTree = octTree;
        }

        /// <summary>
        /// GetNextHitTestResult
        /// </summary>
        /// <param name="localRay">localRay</param>
        /// <param name="hitTestContext">hitTestContext</param>
        /// <param name="startTriangleIndex">startTriangleIndex</param>
        /// <returns>DXRayHitTestResult</returns>
        public DXRayHitTestResult GetNextHitTestResult(ref Ray localRay, DXHitTestContext hitTestContext, int startTriangleIndex)
        {
            DXRayHitTestResult hitTestResult;
            
            // The cached, distance-sorted results are reused only for the hit after the last
            // returned triangle, with an equal ray and equal hit test options.
            if (_octTreeHitResults != null && _octTreeHitResults.Count > 0 &&
                _lastTriangleIndex + 1 == startTriangleIndex && _lastRay == localRay &&
                (_lastHitTestOptions != null && _lastHitTestOptions.Equals(hitTestContext.HitTestParameters)))
            {
                // Without a DXScene the frame check is skipped. Otherwise both the frame number
                // and the scene hash code must match, because the frame number alone can reset to
                // 0.
                if (hitTestContext.DXScene == null || (hitTestContext.DXScene != null && hitTestContext.DXScene.FrameNumber == _scenesFrameNumber && hitTestContext.DXScene.GetHashCode() == _dxSceneHashCode))
                {
                    // _lastTriangleIndex and localRay are the same as in last call to GetNextHitTestResult => search for the next result
                    hitTestResult = null;

                    for (int i = 0; i < _octTreeHitResults.Count; i++)
                    {
                        // Finds the entry returned last; the next entry in distance order is the
                        // result.
                        if (_octTreeHitResults[i].TriangleIndex + 1 == startTriangleIndex)
                        {
                            // After the last cached hit, null is returned without searching the
                            // tree again.
                            if (i + 1 >= _octTreeHitResults.Count)
                                break; // No more results

                            hitTestResult = _octTreeHitResults[i + 1];
                            _lastTriangleIndex = hitTestResult.TriangleIndex;
                            break;
                        }
                    }

                    return hitTestResult;
                }
            }

            // ray or the _lastTriangleIndex are not the same - search the octTree for hit test results

            if (_octTreeHitResults == null)
                _octTreeHitResults = new List<DXRayHitTestResult>();
            else
                _octTreeHitResults.Clear();

            OctTree.RootNode.GetAllHitResults(ref localRay, hitTestContext, _octTreeHitResults);


            if (_octTreeHitResults != null && _octTreeHitResults.Count > 0)
            {
                // Sorted nearest first. List.Sort is not stable, so hits at equal distance may
                // come in any order.
                if (_octTreeHitResults.Count > 1)
                    _octTreeHitResults.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));

                hitTestResult = _octTreeHitResults[0];
                // The cache keys are stored only when there is a hit; with no hits, the empty list
                // alone prevents reuse.
                _lastTriangleIndex = hitTestResult.TriangleIndex;

                _lastRay = localRay;
                // A clone is kept instead of the caller's options object, so later changes to that
                // object do not affect the comparison.
                _lastHitTestOptions = hitTestContext.HitTestParameters.Clone();

                if (hitTestContext.DXScene != null)
                {
                    _scenesFrameNumber = hitTestContext.DXScene.FrameNumber;
                    _dxSceneHashCode = hitTestContext.DXScene.GetHashCode();
                }
            }
            else
            {
                hitTestResult = null;
            }

            return hitTestResult;
        }
    }
}
