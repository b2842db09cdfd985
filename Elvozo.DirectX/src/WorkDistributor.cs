/*
 * Splits a count of work items into index ranges that worker threads request through GetNextRange.
 * Initialize must come after Mode, MaxThreads and MinItemsPerThread are set; it picks the thread
 * count and prepares the ranges. In Static mode each slot gets an equal slice, computed on request
 * and marked in _isRangeTaken. In Dynamic mode shrinking ranges are queued up front, and threads
 * take them through the queue's atomic TryDequeue until it is empty. An empty result is 0..-1.
 */
using System;

internal class WorkDistributor
{
    public int MinItemsPerThread;
    public int MaxThreads;

    private volatile int _totalWorkItemsCount;
    private volatile int _threadsUsed;
    private bool[] _isRangeTaken;

    public PartitionMode Mode;

    private ArrayQueue<WorkItemRange> _workQueue;

    public int ThreadsUsed
    {
        get { return _threadsUsed; }
    }

    public int RemainingWorkItems
    {
        get
        {
            // Static mode counts untaken slots and Dynamic mode counts queued ranges, so the value
            // is in ranges, not items.
            if (Mode == PartitionMode.Static)
            {
                int remainingCount = 0;

                var isRangeTaken = _isRangeTaken;
                if (isRangeTaken == null)
                    return 0;

                for (int i = 0; i < isRangeTaken.Length; i++)
                {
                    if (!isRangeTaken[i])
                        remainingCount++;
                }

                return remainingCount;
            }

            if (_workQueue != null)
                return _workQueue.Count;

            return 0;
        }
    }

    public WorkDistributor(int maxThreads = 4, int minItemsPerThread = 100)
    {
        MaxThreads = maxThreads;
        MinItemsPerThread = minItemsPerThread;
        Mode = PartitionMode.Static;
    }

    public void Initialize(int totalWorkItemsCount)
    {
        if (totalWorkItemsCount < 0)
            throw new ArgumentOutOfRangeException("totalWorkItemsCount");

        _totalWorkItemsCount = totalWorkItemsCount;

        // With 1000 items, 100 per thread and MaxThreads 4, the 10 threads allowed by the item
        // count are capped at 4. 250 items give 2 threads and 50 give 0. A negative MaxThreads
        // means one thread per processor.
        int minItemsPerThread = Math.Max(MinItemsPerThread, 1);
        int threadsByItemsCount = totalWorkItemsCount / minItemsPerThread;
        int maxThreads = MaxThreads >= 0 ? MaxThreads : Environment.ProcessorCount;

        int threadsCount = Math.Min(threadsByItemsCount, maxThreads);
        _threadsUsed = threadsCount;

        // With zero threads no ranges exist, and GetNextRange returns 0..-1.
        if (threadsCount == 0)
        {
            _workQueue = null;
            return;
        }

        if (Mode == PartitionMode.Dynamic)
        {
            if (_workQueue == null)
                _workQueue = new ArrayQueue<WorkItemRange>(40);
            else
                _workQueue.Clear();

            if (threadsCount == 1)
            {
                _workQueue.Enqueue(new WorkItemRange(0, totalWorkItemsCount - 1));
                return;
            }

            AddDynamicRanges(totalWorkItemsCount, threadsCount, minItemsPerThread);
            return;
        }

        if (Mode == PartitionMode.Static)
        {
            if (_isRangeTaken == null || _isRangeTaken.Length != threadsCount)
            {
                _isRangeTaken = new bool[threadsCount];
            }
            else
            {
                for (int i = 0; i < _isRangeTaken.Length; i++)
                    _isRangeTaken[i] = false;
            }

            if (_workQueue != null)
                _workQueue.Clear();
        }
    }

    private void AddDynamicRanges(int totalWorkItemsCount, int threadsCount, int minItemsPerThread)
    {
        // Each round splits half of the remaining items among all threads; when the parts get too small, the rest is added in chunks of minItemsPerThread
        int rangeStart = 0;
        // For 10000 items, 4 threads and 100 per thread, the rounds split 0..4999 into four ranges
        // of 1250, then 5000..7499 into four of 625, then 7500..8749 into four of 312, ending at
        // 8748. The next round would cover only 626 items, under the 800 required, so the loop
        // stops.
        int rangeEnd = totalWorkItemsCount / 2;
        int position;

        while (true)
        {
            int rangeLength = rangeEnd - rangeStart;
            // Integer division can leave up to threadsCount - 1 items uncovered, but the next
            // round starts at position, so none are lost.
            int chunkSize = rangeLength / threadsCount;
            position = rangeStart;

            if (rangeLength < minItemsPerThread * threadsCount * 2)
                break;

            for (int i = 0; i < threadsCount; i++)
            {
                _workQueue.Enqueue(new WorkItemRange(position, position + chunkSize - 1));
                position += chunkSize;
            }

            rangeStart = position;
            rangeEnd = rangeStart + (totalWorkItemsCount - rangeStart) / 2;
        }

        // Continuing the example, eleven ranges of 100 move position from 8748 to 9848, and the
        // last range is 9848..9999. Once this loop has run, the last range holds more than
        // minItemsPerThread items and at most twice that.
        while (position + minItemsPerThread * 2 < totalWorkItemsCount)
        {
            _workQueue.Enqueue(new WorkItemRange(position, position + minItemsPerThread - 1));
            position += minItemsPerThread;
        }

        if (position != totalWorkItemsCount)
            _workQueue.Enqueue(new WorkItemRange(position, totalWorkItemsCount - 1));
    }

    public void GetNextRange(int threadIndex, out int startIndex, out int endIndex)
    {
        if (Mode == PartitionMode.Static)
        {
            threadIndex++;

            // A range already taken is reported as 0..-1, the empty result (a range of one item has startIndex == endIndex).
            if (threadIndex < 0 || threadIndex >= _threadsUsed || (_isRangeTaken != null && threadIndex < _isRangeTaken.Length && _isRangeTaken[threadIndex]))
            {
                startIndex = 0;
                endIndex = -1;
                return;
            }

            // For slot k (threadIndex after the increment), with 1000 items and 4 threads,
            // itemsPerThread is 250 and the slice starts at 250k. The last slot, 3, ends at 999 to
            // take any remainder.
            int itemsPerThread = _totalWorkItemsCount / _threadsUsed;
            startIndex = itemsPerThread * threadIndex;

            if (threadIndex == _threadsUsed - 1)
                endIndex = _totalWorkItemsCount - 1;
            else
                endIndex = startIndex + itemsPerThread - 1;

            // Marking the slot makes a repeated request for it return the empty range.
            if (_isRangeTaken != null && threadIndex < _isRangeTaken.Length)
                _isRangeTaken[threadIndex] = true;

            return;
        }

        var workQueue = _workQueue;
        WorkItemRange range;

        // Ranges come out in the order queued, so the large early-round ranges go first and the
        // small ones last.
        if (workQueue != null && workQueue.TryDequeue(out range))
        {
            startIndex = range.Start;
            endIndex = range.End;
            return;
        }

        startIndex = 0;
        endIndex = -1;
    }

    private struct WorkItemRange
    {
        public int Start;
        public int End;

        public WorkItemRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public override string ToString()
        {
            if (End < Start)
                return "WorkItemIndexes: 0 -> 0";

            return string.Format("WorkItemIndexes: {0} -> {1} ({2} items)", Start, End, End - Start + 1);
        }
    }

    public enum PartitionMode
    {
        Static = 0,
        Dynamic = 1
    }
}
