using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Elvozo.DirectX
{
    /// <summary>
    /// SortedRenderablePrimitiveRenderingQueue adds sorting support to RenderablePrimitiveRenderingQueue
    /// </summary>
    public abstract class SortedRenderablePrimitiveRenderingQueue : RenderablePrimitiveRenderingQueue, ISortedRenderingQueue
    {
        /// <summary>
        /// When areSortedIndexesValid is true, sortedIndexes[i] is the position in
        /// renderablePrimitives of the i-th item in sorted order.
        /// </summary>
        protected int[] sortedIndexes;
        protected bool areSortedIndexesValid;

        /// <summary>
        /// Marked as Flags, but the values are the plain sequence 0, 1, 2, 3, so combining them
        /// gives other members.
        /// </summary>
        [Flags]
        public enum RenderingQueueSorterType
        {
            None,
            /// <summary>
            /// Data is sorted by the distance from the camera (furthermost items are first)
            /// </summary>
            CameraDistance,
            /// <summary>
            /// Data is sorted by their materials. Items with the same materials are together.
            /// </summary>
            Material,
            /// <summary>
            /// Rendering queue has a custom sorting
            /// </summary>
            Other
        }

        public abstract RenderingQueueSorterType SortingType { get; }
        /// <summary>
        /// Returns true only when the order changed; only then is SortingCompleted raised.
        /// </summary>
        protected abstract bool SortSortedIndexes(RenderingContext renderingContext, ICamera usedCamera, bool forceSorting);

        /// <summary>
        /// IsSorted is true when the queue is sorted. It is set to false whenever Add(), Remove(), Replace(), or Clear() functions are called. When it is false, call Sort function - if IsSortingEnabled is true, then this will be called automatically.
        /// </summary>
        public bool IsSorted
        {
            get { return areSortedIndexesValid; }
        }

        private bool isSortingEnabled;
        private RenderingQueueSortingCompletedEventHandler _renderingQueueSortingCompletedEventHandler;
        private RenderingQueueSortingCompletedEventArgs _renderingQueueSortingCompletedEventArgs;

        /// <summary>
        /// Set IsSortingEnabled to true if items should be sorted by their distance from the camera. This is necessary for correct rendering of transparent objects.
        /// </summary>
        public bool IsSortingEnabled
        {
            get { return isSortingEnabled; }
            set
            {
                if (isSortingEnabled == value)
                    return;

                isSortingEnabled = value;

                // Turning sorting off drops the index map, so items go back to insertion order.
                if (!value)
                    DisposeSortRelatedData();
            }
        }

        /// <summary>
        /// RenderingQueueSortingCompleted event is raised when the RenderingQueue is sorted.
        /// </summary>
        public event RenderingQueueSortingCompletedEventHandler SortingCompleted
        {
            add { _renderingQueueSortingCompletedEventHandler += value; }
            remove { _renderingQueueSortingCompletedEventHandler -= value; }
        }

        /// <summary>
        /// Indexer to RenderablePrimitive.
        /// </summary>
        /// <param name="index">Index of the RenderablePrimitive to return.</param>
        /// <returns>RenderablePrimitive that matches the index</returns>
        /// <exception cref="T:System.ArgumentOutOfRangeException">The <paramref name="index" /> is less than zero or
        /// greater than the count of items in the collection.</exception>
        public override RenderablePrimitiveBase this[int index]
        {
            get
            {
                // While the indexes are stale, items come back in insertion order.
                int queueItemIndex = areSortedIndexesValid ? sortedIndexes[index] : index;

                // We do not have to check if index is -1 because we always have the same number of items in renderablePrimitives and sortedIndexes
                // Index can only be -1 when there are more items in renderablePrimitives as in sortedIndexes

                return renderablePrimitives[queueItemIndex];
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortedRenderablePrimitiveRenderingQueue" />. 
        /// </summary>
        /// <param name="queueName">Queue name</param>
        /// <param name="useMultiThreading">true to use multi threaded model for drawing</param>
        /// <param name="containsTransparentObjects">Set containsTransparentObjects to true if queue contains objects with materials that have HasAlpha property set. This is only a default value and can be overridden in object materials when items are added to the queue.</param>
        /// <param name="allowedEffectType">
        /// Allowed effect type for this renderable queue. The effect can only be set with RenderingQueuesManager.SetAllowedEffectTypeForRenderingQueue method.
        /// <para>
        /// If allowedEffectType is not set in the constructor, then it is set when one of objects is added to the queue - the type of the effect used in the object's material is set as the allowedRenderablePrimitiveQueueEffectType.
        /// </para>
        /// <para>
        /// Null value is probably only right when SimpleQueue with ushort index is used (and this is very rarely used).
        /// </para>
        /// </param>
        public SortedRenderablePrimitiveRenderingQueue(string queueName, bool useMultiThreading = false, bool containsTransparentObjects = false, Type allowedEffectType = null)
            : base(queueName, useMultiThreading, containsTransparentObjects, allowedEffectType)
        {
        }

        public override IEnumerator<RenderablePrimitiveBase> GetEnumerator()
        {
            if (renderablePrimitives == null)
                yield break;

            for (int i = 0; i < renderablePrimitives.Count; i++)
            {
                int queueItemIndex = areSortedIndexesValid ? sortedIndexes[i] : i;

                yield return renderablePrimitives[queueItemIndex];
            }
        }

        /// <summary>
        /// Add the specified renderable primitive to the rendable queue.
        /// </summary>
        /// <param name="renderable">Object that will be added to the rendering queue. This object must inherit from RenderablePrimitive class.</param>
        public override void Add(RenderablePrimitiveBase renderable)
        {
            // Every change makes the index map stale until the next Sort.
            areSortedIndexesValid = false;
            
            if (IsSortingEnabled)
            {
                var renderablePrimitive = renderable as RenderablePrimitive;
                if (renderablePrimitive != null)
                    renderablePrimitive.SetMaterialSortHash(this.Count);
            }

            base.Add(renderable);
        }

        /// <summary>
        /// Clears the entire rendering queue. Removes all items so the queue becomes empty.
        /// </summary>
        public override void Clear()
        {
            areSortedIndexesValid = false;

            base.Clear();
        }
        
        /// <summary>
        /// Remove the specified renderablePrimitive from the rendering queue. This method only marks an item that it should be removed and it really removes it only before next rendering.
        /// </summary>
        /// <param name="renderable">Object that ill be removed from the rendering queue.</param>
        /// <returns>true if specified renderablePrimitive was found and will be removed</returns>
        public override bool Remove(RenderablePrimitiveBase renderable)
        {
            areSortedIndexesValid = false;

            return base.Remove(renderable);
        }

        /// <summary>
        /// Replaces the specified old renderablePrimitive with the specified new renderablePrimitive. 
        /// If old renderablePrimitive is not found in the queue then new renderablePrimitive is added to the queue and false is returned.
        /// Replace method only marks an operations to be made and it replaces items only before first rendering.
        /// </summary>
        /// <param name="oldRenderable">Object that will be replaced</param>
        /// <param name="newRenderable">Object that will replace the old object</param>
        /// <returns>True if the old object is found. If the old object is not found then new object is added to the queue and returned value is false. This way queue will contain the newRenderable object even if false is returned.</returns>
        public override bool Replace(RenderablePrimitiveBase oldRenderable, RenderablePrimitiveBase newRenderable)
        {
            areSortedIndexesValid = false;

            return base.Replace(oldRenderable, newRenderable);
        }

        /// <summary>
        /// Returns unsorted items in the queue. 
        /// </summary>
        public ReadOnlyCollection<RenderablePrimitive> GetUnsortedItems()
        {
             // Wraps the live list, so later additions and removals show through this view.
             return new ReadOnlyCollection<RenderablePrimitive>(this.renderablePrimitives);
        }

        /// <summary>
        /// Raises the RenderingQueueSortingCompleted event of this instance.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        protected void OnRenderingQueueSortingCompleted(RenderingQueueSortingCompletedEventArgs e)
        {
            if (_renderingQueueSortingCompletedEventHandler != null)
                _renderingQueueSortingCompletedEventHandler(this, e);
        }

        /// <summary>
        /// Sort function sorts items in the rendering queue.
        /// So the order of the RenderablePrimitive added with Add methods are not rendered in the order as they were added to RenderingQueue.
        /// Sorting is needed for correct rendering of transparent objects.
        /// </summary>
        /// <param name="renderingContext">RenderingContext used in rendering</param>
        /// <param name="usedCamera">used camera which is necessary bacuse a different camera can be set to RenderingContext before the call of RenderOneRenderPass function</param>
        /// <param name="forceSorting">if set to true the queue will be sorted even when areSortedIndexesValid is false</param>
        public bool Sort(RenderingContext renderingContext, ICamera usedCamera, bool forceSorting)
        {
            // The derived class decides whether it needs to sort, for example when nothing has
            // changed and forceSorting is false.
            bool hasSortedIndexesChanged = SortSortedIndexes(renderingContext, usedCamera, forceSorting);

            if (hasSortedIndexesChanged)
            {
                // One args object is reused, so subscribers must not keep it past the handler,
                // because later sorts overwrite it.
                if (_renderingQueueSortingCompletedEventArgs == null)
                    _renderingQueueSortingCompletedEventArgs = new RenderingQueueSortingCompletedEventArgs(renderablePrimitives, sortedIndexes);
                else
                {
                    // Update values so the same object can be returned to event subscribers
                    _renderingQueueSortingCompletedEventArgs.RenderablePrimitives = renderablePrimitives;
                    _renderingQueueSortingCompletedEventArgs.SortedIndexes        = sortedIndexes;
                }

                OnRenderingQueueSortingCompleted(_renderingQueueSortingCompletedEventArgs);
            }

            return hasSortedIndexesChanged;
        }

        protected virtual void DisposeSortRelatedData()
        {
            sortedIndexes        = null;
            areSortedIndexesValid = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeSortRelatedData();
            }

            base.Dispose(disposing);
        }
    }
}
