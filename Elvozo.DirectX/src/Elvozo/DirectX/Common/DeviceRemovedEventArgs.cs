using System;


using SharpDX;

namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// DeviceRemovedEventArgs
    /// </summary>
    public class DeviceRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// SharpDXException
        /// </summary>
        public SharpDX.SharpDXException SharpDxException { get; private set; }

        /// <summary>
        /// DeviceRemovedReason
        /// </summary>
        public ResultDescriptor DeviceRemovedReason { get; private set; }

        /// <summary>
        /// Set this property to true in you event handler so the default handling of the event will be aborted.
        /// </summary>
        public bool IsHandled { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">message</param>
        /// <param name="sharpDxException">sharpDxException</param>
        /// <param name="deviceRemovedReason">deviceRemovedReason</param>
        public DeviceRemovedEventArgs(string message, SharpDXException sharpDxException, ResultDescriptor deviceRemovedReason)
        {
            // Arguments are stored as passed, with no validation, so Message and SharpDxException
            // may be null.
            Message = message;
            SharpDxException = sharpDxException;
            DeviceRemovedReason = deviceRemovedReason;
        }
    }
}
