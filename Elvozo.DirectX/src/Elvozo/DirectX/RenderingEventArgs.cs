/*
 * Wraps a RenderingContext in EventArgs so that event handlers can read it.
 */
using System;

namespace Elvozo.DirectX
{
    public class RenderingEventArgs : EventArgs
    {
        public readonly RenderingContext RenderingContext;

        public RenderingEventArgs(RenderingContext renderingContext)
        {
            // The context is stored as given, and a null value is accepted.
            RenderingContext = renderingContext;
        }
    }
}
