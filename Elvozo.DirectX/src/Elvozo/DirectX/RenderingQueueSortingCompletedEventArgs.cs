using System;
using System.Collections.Generic;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Data for the SortingCompleted event: the unsorted RenderablePrimitives and the SortedIndexes
    /// (SortedIndexes[i] is the index in RenderablePrimitives of the i-th item in sorted order).
    /// </summary>
    public class RenderingQueueSortingCompletedEventArgs : EventArgs
    {
        public List<RenderablePrimitive> RenderablePrimitives { get; set; }

        public int[] SortedIndexes { get; set; }

        public RenderingQueueSortingCompletedEventArgs(List<RenderablePrimitive> renderablePrimitives, int[] sortedIndexes)
        {
            RenderablePrimitives = renderablePrimitives;
            SortedIndexes = sortedIndexes;
        }
    }
}
