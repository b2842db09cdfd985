using System;

namespace Elvozo.Utilities;

/// <summary>
/// ICompositionRenderingSubscriber interface can be implemented by any object that wants to be called
/// on each CompositionTarget.Rendering event (for example on each rendering pass).
///
/// The object that that implements ICompositionRenderingSubscriber needs to subscribe (and must keep a reference) to the
/// CompositionRenderingCaller.CompositionRenderingSubscribers list.
/// </summary>
public interface ICompositionRenderingSubscriber
{
    /// <summary>
    /// OnRendering method is called on each CompositionTarget.Rendering event - as this method is called in UI thread - the code should be as fast as possible.
    /// </summary>
    /// <param name="e">event arg of the CompositionTarget.Rendering event</param>
    void OnRendering(EventArgs e);
}
