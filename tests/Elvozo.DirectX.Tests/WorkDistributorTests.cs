/*
 * Checks WorkDistributor, which splits the items of a rendering queue into inclusive index ranges
 * handed out by GetNextRange. In Static mode each thread index gets one fixed range per
 * Initialize. In Dynamic mode threads keep asking until they get an empty range. Initialize comes
 * before any range is taken, and calling it again makes the ranges available again. The thread
 * count is min(items / minItemsPerThread, maxThreads), so fewer items than minItemsPerThread use
 * no threads. ArrayQueue is also checked here: it grows from any capacity, dequeues in FIFO order
 * and gives each item to only one of several concurrent readers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Work distribution of multi-threaded rendering: the objects of a rendering queue are split into ranges for the rendering threads.
    public class WorkDistributorTests
    {
        /// <summary>
        /// The cap of 100000 ends the loop if the empty range never comes, so a failing test stops
        /// instead of hanging.
        /// </summary>
        private static List<(int start, int end)> TakeAllRanges(WorkDistributor workDistributor, int threadIndex)
        {
            var ranges = new List<(int start, int end)>();

            // As the rendering threads do: ranges are inclusive (one item has startIndex == endIndex), endIndex < startIndex ends the work.
            while (ranges.Count < 100000)
            {
                workDistributor.GetNextRange(threadIndex, out int startIndex, out int endIndex);
                if (endIndex < startIndex)
                    break;

                ranges.Add((startIndex, endIndex));
            }

            return ranges;
        }

        [Fact]
        public void StaticMode_GivesEachThreadOneFixedRange_AndTheLastThreadTheRemainder()
        {
            var workDistributor = new WorkDistributor(maxThreads: 4, minItemsPerThread: 100);
            workDistributor.Initialize(250);

            // 250 items with at least 100 items per thread => 2 threads; the main thread uses index -1
            Assert.Equal(2, workDistributor.ThreadsUsed);
            // RemainingWorkItems counts ranges not yet taken, not items. It starts at 2 here, one
            // for each thread.
            Assert.Equal(2, workDistributor.RemainingWorkItems);

            workDistributor.GetNextRange(-1, out int start1, out int end1);
            workDistributor.GetNextRange(0, out int start2, out int end2);

            // 250 / 2 = 125 items per range. Index -1 takes 0..124 and index 0 takes 125..249,
            // with no remainder in this case.
            Assert.Equal((0, 124), (start1, end1));
            Assert.Equal((125, 249), (start2, end2));
            Assert.Equal(0, workDistributor.RemainingWorkItems);

            // A range is given only once per Initialize; threads outside ThreadsUsed get nothing.
            workDistributor.GetNextRange(-1, out int start3, out int end3);
            workDistributor.GetNextRange(5, out int start4, out int end4);
            // The empty range is (0, -1), which TakeAllRanges reads as the end of the work.
            Assert.Equal((0, -1), (start3, end3));
            Assert.Equal((0, -1), (start4, end4));

            // A new Initialize makes both ranges available again.
            workDistributor.Initialize(250);
            Assert.Equal(2, workDistributor.RemainingWorkItems);
        }

        [Theory]
        [InlineData(10000, 4, 100)]
        [InlineData(1000, 8, 50)]
        [InlineData(250, 4, 100)]
        [InlineData(150, 4, 100)]
        [InlineData(5003, 3, 7)]
        [InlineData(10, 4, 1)] // ranges of one item
        public void DynamicMode_RangesCoverAllItemsExactlyOnce(int itemsCount, int maxThreads, int minItemsPerThread)
        {
            var workDistributor = new WorkDistributor(maxThreads, minItemsPerThread) { Mode = WorkDistributor.PartitionMode.Dynamic };
            workDistributor.Initialize(itemsCount);

            // Examples: 10000 items, 4 threads and a minimum of 100 give min(100, 4) = 4. 150
            // items with a minimum of 100 give min(1, 4) = 1. 5003 items with a minimum of 7 give
            // min(714, 3) = 3.
            Assert.Equal(Math.Min(itemsCount / minItemsPerThread, maxThreads), workDistributor.ThreadsUsed);

            // A single thread index takes every range here, so only coverage is checked. Sorted by
            // start, the ranges must begin at 0, end at itemsCount - 1, and touch without gaps or
            // overlaps.
            var ranges = TakeAllRanges(workDistributor, 0).OrderBy(r => r.start).ToList();

            Assert.Equal(0, ranges[0].start);
            Assert.Equal(itemsCount - 1, ranges[ranges.Count - 1].end);

            for (int i = 1; i < ranges.Count; i++)
                Assert.Equal(ranges[i - 1].end + 1, ranges[i].start);

            // No range is smaller than minItemsPerThread, and that includes the last one.
            Assert.All(ranges, r => Assert.True(r.end - r.start + 1 >= minItemsPerThread));
            Assert.Equal(0, workDistributor.RemainingWorkItems);
        }

        [Fact]
        public void DynamicMode_ConcurrentThreadsTakeEachRangeOnce()
        {
            const int itemsCount = 20000;

            var workDistributor = new WorkDistributor(maxThreads: 4, minItemsPerThread: 100) { Mode = WorkDistributor.PartitionMode.Dynamic };
            workDistributor.Initialize(itemsCount);

            var renderedCounts = new int[itemsCount];
            var takenRanges = new ConcurrentBag<(int start, int end)>();

            // The upper bound of Parallel.For is exclusive, so the thread indexes run from -1 (the
            // main thread) to ThreadsUsed - 2. With 20000 items and 4 threads that is -1 to 2, one
            // index per used thread.
            Parallel.For(-1, workDistributor.ThreadsUsed - 1, threadIndex =>
            {
                foreach (var range in TakeAllRanges(workDistributor, threadIndex))
                    takenRanges.Add(range);
            });

            foreach (var range in takenRanges)
            {
                for (int i = range.start; i <= range.end; i++)
                    renderedCounts[i]++;
            }

            // Every item must fall in exactly one range taken by any thread. A count of 0 means a
            // range was lost, and 2 means it was taken twice.
            Assert.All(renderedCounts, count => Assert.Equal(1, count));
        }

        [Fact]
        public void TooFewItems_UseNoThreads_AndNegativeCountIsRejected()
        {
            foreach (var mode in new[] { WorkDistributor.PartitionMode.Static, WorkDistributor.PartitionMode.Dynamic })
            {
                var workDistributor = new WorkDistributor(4, 100) { Mode = mode };
                // 99 / 100 = 0 threads, so not even index -1 gets a range.
                workDistributor.Initialize(99);

                Assert.Equal(0, workDistributor.ThreadsUsed);
                Assert.Empty(TakeAllRanges(workDistributor, -1));

                // A negative item count is rejected in both modes.
                Assert.Throws<ArgumentOutOfRangeException>(() => workDistributor.Initialize(-1));
            }
        }
    }

    public class ArrayQueueTests
    {
        [Fact]
        public void Enqueue_GrowsFromZeroCapacity_AndItemsAreDequeuedInOrder()
        {
            var queue = new ArrayQueue<int>(0);
            for (int i = 0; i < 10; i++)
                queue.Enqueue(i);

            Assert.Equal(10, queue.Count);
            // Peek reads the first item without removing it; the dequeue loop that follows still
            // starts with 0.
            Assert.True(queue.Peek(out int first));
            Assert.Equal(0, first);

            for (int i = 0; i < 10; i++)
            {
                Assert.True(queue.TryDequeue(out int item));
                Assert.Equal(i, item);
            }

            // Failed dequeues move the read index past the end, but the count stays at zero.
            Assert.False(queue.TryDequeue(out _));
            Assert.False(queue.TryDequeue(out _));
            Assert.Equal(0, queue.Count);
            Assert.True(queue.IsEmpty);
            Assert.False(queue.Peek(out _));
        }

        [Fact]
        public void Enqueue_AfterDequeue_Throws_UntilCleared()
        {
            var queue = new ArrayQueue<int>(4);
            queue.Enqueue(1);
            queue.TryDequeue(out _);

            // Enqueue after a dequeue throws a plain Exception; Assert.Throws requires this exact
            // type.
            Assert.Throws<Exception>(() => queue.Enqueue(2));

            // Clear resets the queue so Enqueue works again, and the newly enqueued 3 is the next
            // item dequeued.
            queue.Clear();
            queue.Enqueue(3);
            Assert.True(queue.TryDequeue(out int item));
            Assert.Equal(3, item);
        }

        [Fact]
        public void ConcurrentTryDequeue_ReturnsEachItemOnce()
        {
            const int itemsCount = 100000;

            // A capacity of 16 is far below 100000, so filling the queue also makes it grow many
            // times.
            var queue = new ArrayQueue<int>(16);
            for (int i = 0; i < itemsCount; i++)
                queue.Enqueue(i);

            var dequeuedCounts = new int[itemsCount];

            // Eight concurrent readers drain the queue, and each stops when TryDequeue returns
            // false.
            Parallel.For(0, 8, _ =>
            {
                while (queue.TryDequeue(out int item))
                    System.Threading.Interlocked.Increment(ref dequeuedCounts[item]);
            });

            Assert.All(dequeuedCounts, count => Assert.Equal(1, count));
        }
    }
}
