/*
 * Renders each non-null sprite batch in list order, isolating failures so that a batch that throws
 * only logs an error and the remaining batches still render. Its execution time is added to the
 * draw-time statistic, and disposing the step disposes every batch it holds and empties the list.
 */
using System;
using System.Collections.Generic;

namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderSpritesRenderingStep is a rendering step that will render all sprites/animatedsprites that were added to the SpriteBatches.
    /// <para>
    /// This rendering step is typically placed at the end of the rendering
    /// </para>
    /// </summary>
    public class RenderSpritesRenderingStep : RenderingStepBase
    {
        private static readonly object LogSyncRoot = new object();

        public List<SpriteBatch> SpriteBatches { get; private set; }

        public RenderSpritesRenderingStep(string name, string description = null) : base(name, description)
        {
            SpriteBatches = new List<SpriteBatch>();
        }


        protected override void OnRun(RenderingContext renderingContext)
        {
            for (int i = 0; i < SpriteBatches.Count; i++)
            {
                var spriteBatch = SpriteBatches[i];
                if (spriteBatch == null)
                    continue;

                // A failing batch is logged with its list index and name (an empty name when Name
                // is null), and the loop goes on to the next batch.
                try
                {
                    spriteBatch.Render(renderingContext);
                }
                catch (Exception ex)
                {
                    DXEngineLogger.ErrorExceptionWithId(LogSyncRoot, Id, string.Format("Error rendering SpriteBatch [{0}] '{1}': {2}", i, spriteBatch.Name ?? "", ex.Message), ex);
                    continue;
                }
            }

        }


        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.DrawRenderTimeMs += stepExecutionTimeInMilliseconds;
        }


        protected override void Dispose(bool disposing)
        {
            // Batches are disposed from the end of the list backwards and null entries are
            // skipped; the list is then cleared so disposed batches cannot be rendered again.
            for (int i = SpriteBatches.Count - 1; i >= 0; i--)
            {
                if (SpriteBatches[i] != null)
                    SpriteBatches[i].Dispose();
            }

            SpriteBatches.Clear();

            base.Dispose(disposing);
        }
    }
}
