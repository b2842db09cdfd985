using System;

namespace Elvozo.DirectX.Controls
{
    /// <summary>
    /// HandleCreated event data of D3DHost: the handle of the created window.
    /// </summary>
    public class HandleCreatedEventArgs : EventArgs
    {
        public IntPtr Handle { get; private set; }

        public HandleCreatedEventArgs(IntPtr handle)
        {
            Handle = handle;
        }
    }

    /// <summary>
    /// Thrown by DXView when none of its GraphicsProfiles can be initialized.
    /// </summary>
    public class DXSceneInitializationException : Exception
    {
        public DXSceneInitializationException(string message)
            : base(message)
        {
        }

        public DXSceneInitializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
