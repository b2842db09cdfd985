using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ResourceCreationException is thrown when a resource (for example a shader) cannot be created because its data cannot be found.
    /// </summary>
    public class ResourceCreationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceCreationException"/> class.
        /// </summary>
        /// <param name="message">message</param>
        public ResourceCreationException(string message)
            : base(message)
        {
        }
    }
}
