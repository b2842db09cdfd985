using System.Windows.Media;

namespace Elvozo.Utilities;

/// <summary>
/// CompositionRenderingHelper calls OnRendering on the subscribed objects on each WPF CompositionTarget.Rendering event.
/// The subscribers are weakly referenced; the Rendering event is used only while there is at least one subscriber.
/// </summary>
internal sealed class CompositionRenderingHelper
{
    public static readonly CompositionRenderingHelper Instance = new CompositionRenderingHelper();

    private readonly WeakList<ICompositionRenderingSubscriber> _subscribers = new WeakList<ICompositionRenderingSubscriber>();
    private bool _isSubscribedToRendering;

    private CompositionRenderingHelper()
    {
    }

    public void Subscribe(ICompositionRenderingSubscriber subscriber)
    {
        if (subscriber == null)
            return;

        _subscribers.Remove(subscriber); // each subscriber is called only once per frame
        _subscribers.Add(subscriber);

        if (!_isSubscribedToRendering)
        {
            CompositionTarget.Rendering += OnCompositionTargetRendering;
            _isSubscribedToRendering = true;
        }
    }

    public void Unsubscribe(ICompositionRenderingSubscriber subscriber)
    {
        if (subscriber == null)
            return;

        _subscribers.Remove(subscriber);
        UnsubscribeWhenEmpty();
    }

    private void OnCompositionTargetRendering(object sender, EventArgs e)
    {
        _subscribers.ForEach(subscriber => subscriber.OnRendering(e));
        UnsubscribeWhenEmpty();
    }

    private void UnsubscribeWhenEmpty()
    {
        _subscribers.PruneDead();

        if (_subscribers.Count == 0 && _isSubscribedToRendering)
        {
            CompositionTarget.Rendering -= OnCompositionTargetRendering;
            _isSubscribedToRendering = false;
        }
    }
}
