using System;

namespace Elvozo
{
    /// <summary>
    /// ObjFileException is an exception that is used for errors with obj files.
    /// </summary>
    [Serializable]
    public class ObjFileException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the ObjFileException class.
        /// </summary>
        public ObjFileException()
        {
        }


        /// <summary>
        /// Initializes a new instance of the ObjFileException class.
        /// </summary>
        /// <param name="message">A message that describes the exception.</param>
        public ObjFileException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ObjFileException class.
        /// </summary>
        /// <param name="message">A message that describes the exception.</param>
        /// <param name="innerException">Inner exception.</param>
        public ObjFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
