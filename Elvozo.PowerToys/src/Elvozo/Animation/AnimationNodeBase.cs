using System;

namespace Elvozo.Animation;

/// <summary>
/// Base class for all animation nodes
/// </summary>
public abstract class AnimationNodeBase
{
    /// <summary>
    /// Gets the time at which the first frame for this animation node is played.
    /// </summary>
    public abstract double FirstFrameNumber { get; }

    /// <summary>
    /// Gets the time at which the last frame for this animation node is played.
    /// </summary>
    public abstract double LastFrameNumber { get; }

    /// <summary>
    /// This method is called from AnimationController and can be used to go to the specified animation frame.
    /// </summary>
    /// <param name="frameNumber">frame number</param>
    public abstract void GoToFrame(double frameNumber);

    /// <summary>
    /// Dump writes the animation node description to standard output.
    /// </summary>
    public void Dump()
    {
        Elvozo.Utilities.Dumper.WriteDebug(GetDumpString());
    }

    /// <summary>
    /// Dump returns the animation node description string.
    /// </summary>
    /// <returns>a string that describes the current animation node</returns>
    public virtual string GetDumpString()
    {
        return GetType().Name + Environment.NewLine;
    }
}
