using System;
using System.Diagnostics;

namespace Elvozo.DirectX
{
    /// <summary>
    /// A RenderingQueue that sorts all RenderablePrimitive objects by the Material.
    /// </summary>
    /// <remarks>
    /// This is used by Elvozo.DirectX.DXScene class to store default rendering queues for opaque and transparent objects.
    /// This class is more memory efficient than the base <see cref="RenderablePrimitiveRenderingQueue"/> and should be used when using multi-threading is not needed.
    /// </remarks>
    public class MaterialSortedRenderingQueue : SortedRenderablePrimitiveRenderingQueue
    {
        /// <summary>
        /// A mask tested against RenderingContext.RenderReason; when it shares no bits with the
        /// reason, an existing valid order is reused.
        /// </summary>
        private const DXScene.ChangeNotifications SortingRenderReasons = (DXScene.ChangeNotifications)(-267901100);

        /// <summary>
        /// SortingType defined which sorting algorithm will be used to sort sorted indexes (StateSortValue).
        /// Setting this property is ignored.
        /// </summary>
        public override RenderingQueueSorterType SortingType { get { return RenderingQueueSorterType.Material; } }

        /// <summary>
        /// MaterialSortedRenderingQueue constructor
        /// </summary>
        /// <param name="queueName">Name of the RenderingQueue.</param>
        /// <param name="useMultiThreading">Set to true to enable rendering in multiple threads.</param>
        /// <param name="containsTransparentObjects">Set to true if this RenderingQueue contains transparent objects.</param>
        /// <param name="allowedEffectType">Optional Type of the allowed object - if not null then only this type of objects can be added to this RenderingQueue.</param>
        public MaterialSortedRenderingQueue(string queueName, bool useMultiThreading = false, bool containsTransparentObjects = false, Type allowedEffectType = null)
            : base(queueName, useMultiThreading, containsTransparentObjects, allowedEffectType)
        {
            IsSortingEnabled = true;
        }

        protected override bool SortSortedIndexes(RenderingContext renderingContext, ICamera usedCamera, bool forceSorting)
        {
            if (!forceSorting)
            {
                // Without forceSorting, sorting is skipped when it is disabled, when the queue is
                // empty, or when the indexes are still valid and the render reason has no bits in
                // SortingRenderReasons.
                if (!IsSortingEnabled || Count == 0 || (areSortedIndexesValid && (renderingContext.RenderReason & SortingRenderReasons) == 0))
                    return false;
            }

            // For one object there is no need to sort
            if (Count == 1)
            {
                // An existing array of any nonzero length is reused, because only slot 0 is
                // needed.
                if (sortedIndexes == null || sortedIndexes.Length == 0)
                    sortedIndexes = new int[1];

                sortedIndexes[0] = 0;
                areSortedIndexesValid = true;

                return true;
            }

            // Create sorted indexes
            int cnt = renderablePrimitives.Count; // Note: cnt can be different from this.Count - this should not happen, but just to be sure...

            if (sortedIndexes == null || sortedIndexes.Length < cnt)
            {
                // Allocates 20 spare slots. For example, 30 primitives get a 50-slot array, so up
                // to 50 primitives fit without a new array.
                sortedIndexes = new int[cnt + 20]; // give extra 20 items so new elements can be added without reallocation
                // A new array holds no valid order, so the identity fill below must run.
                areSortedIndexesValid = false;
            }

            if (!areSortedIndexesValid)
            {
                // Fills the identity order 0..cnt-1; SortByStateAscending then starts from scratch
                // instead of refining a previous order.
                for (int i = 0; i < cnt; i++)
                    sortedIndexes[i] = i;
            }

            bool resetMaterialFlags = SortUtility.SortByStateAscending(renderablePrimitives, sortedIndexes, cnt, areSortedIndexesValid);
            areSortedIndexesValid = true;


            // When SortByStateAscending reports true, the cached material flags are cleared so they are
            // computed again for the new order. That same value is returned.
            if (resetMaterialFlags)
            {
                for (int i = 0; i < cnt; i++)
                    renderablePrimitives[i].MaterialFlags = 0;
            }


            return resetMaterialFlags;
        }


        /// <summary>
        /// Compiled in only when TEST_SORTING is defined; otherwise calls to it are removed.
        /// </summary>
        [Conditional("TEST_SORTING")]
        private void CheckSorting()
        {
            int cnt = Count;

            if (!IsSortingEnabled || cnt <= 1)
                return;

            if (!areSortedIndexesValid)
                throw new Exception("areSortedIndexesValid is false");

            if (sortedIndexes == null || sortedIndexes.Length < cnt)
                throw new Exception("sortedIndexes null or too small");


            // Check if sorted indexes are in correct order
            if (cnt > 1)
            {
                int prevIndex = sortedIndexes[0];
                uint prevSortValue = ((RenderablePrimitive)this[0]).StateSortValue;

                for (int i = 1; i < cnt; i++)
                {
                    uint newSortValue = ((RenderablePrimitive)this[i]).StateSortValue;
                    if (newSortValue < prevSortValue)
                        throw new Exception("Invalid order");

                    prevSortValue = newSortValue;

                    int newIndex = sortedIndexes[i];

                    if (prevIndex == newIndex)
                        throw new Exception("Two following indexes are the same!");

                    prevIndex = newIndex;
                }
            }
        }
    }
}
