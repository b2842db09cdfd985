namespace Elvozo.DirectX
{
    /// <summary>
    /// ISortedRenderingQueue is implemented by rendering queues that can sort their items.
    /// </summary>
    public interface ISortedRenderingQueue
    {
        /// <summary>
        /// Gets the sorting algorithm that is used by the queue.
        /// </summary>
        SortedRenderablePrimitiveRenderingQueue.RenderingQueueSorterType SortingType { get; }

        /// <summary>
        /// Gets or sets if the items in the queue are sorted.
        /// </summary>
        bool IsSortingEnabled { get; set; }
    }
}
