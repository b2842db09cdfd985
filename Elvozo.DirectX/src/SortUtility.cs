/*
 * Sorts an index array by the values its entries point to, leaving the item collection unchanged.
 * There are three variants: float values ascending, float values descending, and each primitive's
 * StateSortValue ascending. Each public method returns false when it leaves the order untouched,
 * that is for fewer than two entries or when the optional pre-check finds the order already
 * sorted, and true after sorting. Only the first count entries of indices are sorted. The private
 * methods are in-place quicksorts with a middle pivot that recurse into the smaller part and loop
 * on the larger part.
 */
using System.Collections.Generic;
using Elvozo.DirectX;

internal class SortUtility
{
    public static bool SortAscending(float[] items, int[] indices, int count, bool checkIsAlreadySorted)
    {
        // Zero or one entry is already in order, so false reports that nothing moved.
        if (count <= 1)
            return false;

        if (checkIsAlreadySorted)
        {
            bool isAlreadySorted = true;

            // The scan walks the values through indices and treats equal neighbours as sorted;
            // values 1,3,3,5 skip the sort, while 1,3,2 stop at 2 and fall through to the sort.
            var prevValue = items[indices[0]]; // values

            for (int i = 1; i < count; i++)
            {
                float value1 = items[indices[i]];

                if (value1 < prevValue)
                {
                    isAlreadySorted = false;
                    break;
                }

                prevValue = value1;
            }

            if (isAlreadySorted)
                return false;
        }

        // Bounds are inclusive, hence count - 1.
        SortFloatArrayInternal(0, count - 1, items, indices);
        return true;
    }

    public static bool SortDescending(float[] items, int[] indices, int count, bool checkIsAlreadySorted)
    {
        if (count <= 1)
            return false;

        if (checkIsAlreadySorted)
        {
            bool isAlreadySorted = true;

            var prevValue = items[indices[0]]; // values

            for (int i = 1; i < count; i++)
            {
                float value1 = items[indices[i]];

                // For descending order, any increase between neighbours means a sort is needed.
                if (value1 > prevValue)
                {
                    isAlreadySorted = false;
                    break;
                }

                prevValue = value1;
            }

            if (isAlreadySorted)
                return false;
        }

        SortFloatArrayReverseInternal(0, count - 1, items, indices);
        return true;
    }

    public static bool SortByStateAscending(List<RenderablePrimitive> items, int[] indices, int count, bool checkIsAlreadySorted)
    {
        if (count <= 1)
            return false;

        if (checkIsAlreadySorted)
        {
            bool isAlreadySorted = true;

            // The same pre-check as the float variants, applied to the unsigned state keys.
            var prevValue = items[indices[0]].StateSortValue;

            for (int i = 1; i < count; i++)
            {
                var value1 = items[indices[i]].StateSortValue;

                if (value1 < prevValue)
                {
                    isAlreadySorted = false;
                    break;
                }

                prevValue = value1;
            }

            if (isAlreadySorted)
                return false;
        }

        SortUIntArrayInternal(0, count - 1, items, indices);
        return true;
    }


    private static void SortFloatArrayInternal(int left, int right, float[] items, int[] indices)
    {
        do
        {
            int leftIndex = left;
            int rightIndex = right;

            // The pivot value is copied before any swap, so moving entries cannot change it during
            // partitioning.
            int midIndex = indices[leftIndex + ((rightIndex - leftIndex) >> 1)]; // values

            float midValue = items[midIndex];

            do
            {
                // Both scans stop on values equal to the pivot, so runs of equal keys are split
                // across both sides rather than all falling on one side.
                while (items[indices[leftIndex]] < midValue) // Note that (items[indices[leftIndex]] cannot be out of range
                    leftIndex++;

                while (items[indices[rightIndex]] > midValue) // items[indices[rightIndex]] can be out of range (aborted by items[indices[leftIndex]])
                    rightIndex--;

                // The scans have crossed, which means the partition is complete.
                if (leftIndex > rightIndex)
                    break;

                // When both scans meet on the same entry, no swap is needed, but both positions
                // still step past it.
                if (leftIndex < rightIndex)
                {
                    var itemIndex = indices[leftIndex];
                    indices[leftIndex] = indices[rightIndex];
                    indices[rightIndex] = itemIndex;
                }

                leftIndex++;
                rightIndex--;
            } while (leftIndex <= rightIndex);


            // Example: with left=0 and right=9, if partitioning ends with rightIndex=3 and
            // leftIndex=5, the left part (3) is no larger than the right part (4). The method
            // therefore recurses on 0..3 and loops with left=5, so the recursion depth stays
            // logarithmic.
            if (rightIndex - left <= right - leftIndex)
            {
                if (left < rightIndex)
                    SortFloatArrayInternal(left, rightIndex, items, indices);

                left = leftIndex;
            }
            else
            {
                if (leftIndex < right)
                    SortFloatArrayInternal(leftIndex, right, items, indices);

                right = rightIndex;
            }

        } while (left < right);
    }

    /// <summary>
    /// Mirrors the ascending sort with every comparison reversed, so larger values move to the
    /// front.
    /// </summary>
    private static void SortFloatArrayReverseInternal(int left, int right, float[] items, int[] indices)
    {
        do
        {
            int leftIndex = left;
            int rightIndex = right;

            int midIndex = indices[leftIndex + ((rightIndex - leftIndex) >> 1)]; // values

            float midValue = items[midIndex];

            do
            {
                while (items[indices[leftIndex]] > midValue) // Note that (items[indices[leftIndex]] cannot be out of range
                    leftIndex++;

                while (items[indices[rightIndex]] < midValue) // items[indices[rightIndex]] can be out of range (aborted by items[indices[leftIndex]])
                    rightIndex--;

                if (leftIndex > rightIndex)
                    break;

                if (leftIndex < rightIndex)
                {
                    var itemIndex = indices[leftIndex];
                    indices[leftIndex] = indices[rightIndex];
                    indices[rightIndex] = itemIndex;
                }

                leftIndex++;
                rightIndex--;
            } while (leftIndex <= rightIndex);


            if (rightIndex - left <= right - leftIndex)
            {
                if (left < rightIndex)
                    SortFloatArrayReverseInternal(left, rightIndex, items, indices);

                left = leftIndex;
            }
            else
            {
                if (leftIndex < right)
                    SortFloatArrayReverseInternal(leftIndex, right, items, indices);

                right = rightIndex;
            }

        } while (left < right);
    }

    /// <summary>
    /// Same partitioning as the float sort, but the keys are read as each item's StateSortValue
    /// through the index array.
    /// </summary>
    private static void SortUIntArrayInternal(int left, int right, List<RenderablePrimitive> items, int[] indices)
    {
        do
        {
            int leftIndex = left;
            int rightIndex = right;

            int midIndex = indices[leftIndex + ((rightIndex - leftIndex) >> 1)]; // values

            uint midValue = items[midIndex].StateSortValue;

            do
            {
                while (items[indices[leftIndex]].StateSortValue < midValue) // Note that (items[indices[leftIndex]] cannot be out of range
                    leftIndex++;

                while (items[indices[rightIndex]].StateSortValue > midValue) // items[indices[rightIndex]] can be out of range (aborted by items[indices[leftIndex]])
                    rightIndex--;

                if (leftIndex > rightIndex)
                    break;

                if (leftIndex < rightIndex)
                {
                    var itemIndex = indices[leftIndex];
                    indices[leftIndex] = indices[rightIndex];
                    indices[rightIndex] = itemIndex;
                }

                leftIndex++;
                rightIndex--;
            } while (leftIndex <= rightIndex);


            if (rightIndex - left <= right - leftIndex)
            {
                if (left < rightIndex)
                    SortUIntArrayInternal(left, rightIndex, items, indices);

                left = leftIndex;
            }
            else
            {
                if (leftIndex < right)
                    SortUIntArrayInternal(leftIndex, right, items, indices);

                right = rightIndex;
            }

        } while (left < right);
    }


}
