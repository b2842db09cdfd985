using System;

namespace Elvozo.Animation;

/// <summary>
/// AnimationException is thrown by AnimationController when animation related problems occure.
/// </summary>
public class AnimationException : Exception
{
    #region Constructors
    /// <summary>
    /// Initializes a new instance of the AnimationException class.
    /// </summary>
    public AnimationException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the AnimationException class with the specified message that describes the error.
    /// </summary>
    /// <param name="message">Error message</param>
    public AnimationException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the AnimationException class with the specified message that describes the error.
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public AnimationException(string message, Exception innerException) : base(message, innerException)
    {
    }
    #endregion

}
