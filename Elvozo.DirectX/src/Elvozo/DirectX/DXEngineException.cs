using System;
using SharpDX.Direct3D;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Exception that is thrown by the DXEngine.
    /// </summary>
    public class DXEngineException : Exception
    {
        public DXEngineException(string message)
            : base(message)
        {
        }

        public DXEngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception that is thrown when a DirectX resource does not have the usage or bind flags that the engine requires.
    /// </summary>
    public class InvalidDxEngineResourceException : DXEngineException
    {
        public InvalidDxEngineResourceException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception that is thrown when the DirectX device cannot be created.
    /// </summary>
    public class DeviceCreationException : DXEngineException
    {
        public DeviceCreationException(string message)
            : base(message)
        {
        }

        public DeviceCreationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Exception that is thrown when the device cannot be created with any of the required feature levels.
    /// </summary>
    public class FeatureLevelsNotSupportedException : DXEngineException
    {
        /// <summary>
        /// Feature levels that were requested when the device was created.
        /// </summary>
        public FeatureLevel[] RequestedFeatureLevels { get; private set; }

        public FeatureLevelsNotSupportedException(string message, FeatureLevel[] requestedFeatureLevels, Exception innerException)
            : base(message, innerException)
        {
            RequestedFeatureLevels = requestedFeatureLevels;
        }
    }
}
