using System;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Data for the BackBufferReady callbacks: the mapped StagingBackBuffer memory and the size of the rendered image.
    /// The Data is valid only while the callback runs (the staging texture is unmapped after all callbacks are called).
    /// </summary>
    public class BackBufferReadyEventArgs : EventArgs
    {
        public readonly RenderingContext RenderingContext;

        /// <summary>
        /// Mapped memory of the staging back buffer (DataPointer, RowPitch and SlicePitch).
        /// </summary>
        public readonly DataBox Data;

        public readonly int Width;

        public readonly int Height;

        public BackBufferReadyEventArgs(RenderingContext renderingContext, DataBox data, int width, int height)
        {
            RenderingContext = renderingContext;
            Data = data;
            Width = width;
            Height = height;
        }
    }
}
