using System;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// A RenderingQueue that sorts its RenderablePrimitive objects by their distance from the camera (furthermost items are first).
    /// This is needed for correct rendering of transparent objects.
    /// </summary>
    public class CameraDistanceSortedRenderingQueue : SortedRenderablePrimitiveRenderingQueue
    {
        /// <summary>
        /// Distances of the primitives (by their index in renderablePrimitives) from the last sort.
        /// </summary>
        private float[] _distances;

        /// <summary>
        /// SortingType is always CameraDistance.
        /// </summary>
        public override RenderingQueueSorterType SortingType { get { return RenderingQueueSorterType.CameraDistance; } }

        /// <summary>
        /// CameraDistanceSortedRenderingQueue constructor
        /// </summary>
        /// <param name="queueName">Name of the RenderingQueue.</param>
        /// <param name="containsTransparentObjects">Set to true if this RenderingQueue contains transparent objects.</param>
        /// <param name="useMultiThreading">Set to true to enable rendering in multiple threads.</param>
        /// <param name="allowedEffectType">Optional Type of the allowed object - if not null then only this type of objects can be added to this RenderingQueue.</param>
        public CameraDistanceSortedRenderingQueue(string queueName, bool containsTransparentObjects = true, bool useMultiThreading = false, Type allowedEffectType = null)
            : base(queueName, useMultiThreading, containsTransparentObjects, allowedEffectType)
        {
            IsSortingEnabled = true;
        }

        protected override bool SortSortedIndexes(RenderingContext renderingContext, ICamera usedCamera, bool forceSorting)
        {
            if (!forceSorting && (!IsSortingEnabled || Count == 0))
                return false;

            if (usedCamera == null && renderingContext != null)
                usedCamera = renderingContext.UsedCamera;

            int cnt = renderablePrimitives == null ? 0 : renderablePrimitives.Count;

            if (usedCamera == null || cnt == 0)
                return false;

            bool isNewOrder = false;

            if (sortedIndexes == null || sortedIndexes.Length < cnt)
            {
                sortedIndexes = new int[cnt + 20]; // extra items so new elements can be added without reallocation
                areSortedIndexesValid = false;
            }

            if (!areSortedIndexesValid)
            {
                for (int i = 0; i < cnt; i++)
                    sortedIndexes[i] = i;

                isNewOrder = true;
            }

            if (_distances == null || _distances.Length < cnt)
                _distances = new float[cnt + 20];

            Vector3 cameraPosition = usedCamera.GetCameraPosition();

            for (int i = 0; i < cnt; i++)
            {
                var renderablePrimitive = renderablePrimitives[i];
                float distance = GetDistance(renderablePrimitive, ref cameraPosition);

                renderablePrimitive.Distance = distance;
                _distances[i] = distance;
            }

            // The previous order is kept when it is still valid, so usually only a check is done.
            bool isSorted = SortUtility.SortDescending(_distances, sortedIndexes, cnt, checkIsAlreadySorted: true);

            areSortedIndexesValid = true;

            return isSorted || isNewOrder;
        }

        private static float GetDistance(RenderablePrimitive renderablePrimitive, ref Vector3 cameraPosition)
        {
            Vector3 center;

            var bounds = renderablePrimitive.Bounds;
            if (bounds != null && !bounds.IsEmpty)
                center = bounds.GetCenterPosition();
            else
                center = Vector3.Zero;

            // Bounds are in local coordinates
            if (!renderablePrimitive.IsWorldMatrixIdentity)
                center = Vector3.TransformCoordinate(center, renderablePrimitive.WorldMatrix);

            return Vector3.Distance(center, cameraPosition);
        }

        protected override void DisposeSortRelatedData()
        {
            _distances = null;

            base.DisposeSortRelatedData();
        }
    }
}
