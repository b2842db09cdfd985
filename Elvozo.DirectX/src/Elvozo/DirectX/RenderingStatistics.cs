using System;
using System.Diagnostics;

namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderingStatistics collects the timings and counters of one rendered frame.
    /// DXScene creates it when DXDiagnostics.IsCollectingStatistics is true and calls StartNewFrame before each frame.
    /// </summary>
    public class RenderingStatistics
    {
        private readonly Stopwatch _stopwatch = new Stopwatch();

        /// <summary>Number of the frame these statistics belong to.</summary>
        public int FrameNumber { get; private set; }

        /// <summary>Milliseconds since StartNewFrame was called.</summary>
        public double ElapsedTimeInMs
        {
            get { return _stopwatch.Elapsed.TotalMilliseconds; }
        }

        public double UpdateTimeMs;
        public double PrepareRenderTimeMs;
        public double RenderShadowsMs;
        public double DrawRenderTimeMs;
        public double PostProcessingRenderTimeMs;
        public double CompleteRenderTimeMs;
        public double HitTestingTimeMs;

        public int DrawCallsCount;
        public long DrawnIndicesCount;

        public int MeshUpdatesCount;
        public long MeshBytesUploaded;

        public int RenderingQueuesRecreateCount;

        public int UsedBackgroundThreadsCount;
        public int CreatedCommandListsCount;
        public int CachedCommandListsCount;
        public int CachedRenderedObjectsCount;

        /// <summary>Index 0 is the main thread; index i + 1 is background thread i.</summary>
        public int[] RenderedObjectsCountPerThread;
        public double[] RenderTimePerThread;

        public int StateChangesCount;
        public int ShaderChangesCount;
        public int VertexBuffersChangesCount;
        public int IndexBuffersChangesCount;
        public int ConstantBufferChangesCount;

        /// <summary>
        /// Resets all values and starts measuring the time of the new frame.
        /// </summary>
        public void StartNewFrame(int frameNumber)
        {
            FrameNumber = frameNumber;

            UpdateTimeMs = 0;
            PrepareRenderTimeMs = 0;
            RenderShadowsMs = 0;
            DrawRenderTimeMs = 0;
            PostProcessingRenderTimeMs = 0;
            CompleteRenderTimeMs = 0;
            HitTestingTimeMs = 0;

            DrawCallsCount = 0;
            DrawnIndicesCount = 0;
            MeshUpdatesCount = 0;
            MeshBytesUploaded = 0;
            RenderingQueuesRecreateCount = 0;

            UsedBackgroundThreadsCount = 0;
            CreatedCommandListsCount = 0;
            CachedCommandListsCount = 0;
            CachedRenderedObjectsCount = 0;

            // The arrays keep their size (RenderObjectsRenderingStep only grows them); only the values are cleared.
            if (RenderedObjectsCountPerThread != null)
                Array.Clear(RenderedObjectsCountPerThread, 0, RenderedObjectsCountPerThread.Length);

            if (RenderTimePerThread != null)
                Array.Clear(RenderTimePerThread, 0, RenderTimePerThread.Length);

            StateChangesCount = 0;
            ShaderChangesCount = 0;
            VertexBuffersChangesCount = 0;
            IndexBuffersChangesCount = 0;
            ConstantBufferChangesCount = 0;

            _stopwatch.Restart();
        }

        /// <summary>
        /// Counts one draw call that draws the specified number of indices.
        /// </summary>
        public void ReportDrawCall(int indicesCount)
        {
            DrawCallsCount++;
            DrawnIndicesCount += indicesCount;
        }

        /// <summary>
        /// Counts several draw calls that together draw the specified number of indices.
        /// </summary>
        public void ReportDrawCalls(int drawCallsCount, int indicesCount)
        {
            DrawCallsCount += drawCallsCount;
            DrawnIndicesCount += indicesCount;
        }

        /// <summary>
        /// Adds the state changes counted by the ContextStatesManager (of a background thread) to these statistics.
        /// </summary>
        public void ReportStateChanges(ContextStatesManager contextStatesManager)
        {
            if (contextStatesManager == null)
                return;

            StateChangesCount          += contextStatesManager.StateChangesCount;
            ShaderChangesCount         += contextStatesManager.ShaderChangesCount;
            VertexBuffersChangesCount  += contextStatesManager.VertexBuffersChangesCount;
            IndexBuffersChangesCount   += contextStatesManager.IndexBuffersChangesCount;
            ConstantBufferChangesCount += contextStatesManager.ConstantBufferChangesCount;
        }
    }
}
