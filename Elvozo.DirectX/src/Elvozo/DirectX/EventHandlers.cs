namespace Elvozo.DirectX
{
    /// <summary>
    /// Handler for the RenderingStepBase.BeforeRunningStep / AfterRunningStep and DXScene rendering events.
    /// </summary>
    public delegate void RenderingEventHandler(object sender, RenderingEventArgs e);

    /// <summary>
    /// Handler for the DXScene.AfterUpdated event.
    /// </summary>
    public delegate void UpdateStatusEventHandler(object sender, UpdateStatusEventArgs e);

    /// <summary>
    /// Handler for the EffectsManager.EffectRegistered event.
    /// </summary>
    public delegate void EffectRegisteredEventHandler(object sender, EffectRegisteredEventArgs e);

    /// <summary>
    /// Handler that is called when the back buffer was copied to the StagingBackBuffer and is mapped to CPU memory.
    /// </summary>
    public delegate void BackBufferReadyEventHandler(object sender, BackBufferReadyEventArgs e);

    /// <summary>
    /// Handler for the SortedRenderablePrimitiveRenderingQueue.SortingCompleted event.
    /// </summary>
    public delegate void RenderingQueueSortingCompletedEventHandler(object sender, RenderingQueueSortingCompletedEventArgs e);
}

namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// Handler for the DXScene.DeviceRemoved event.
    /// </summary>
    public delegate void DeviceRemovedEventHandler(object sender, DeviceRemovedEventArgs e);
}

namespace Elvozo.DirectX.Threading
{
    /// <summary>
    /// Task that is run on a background thread; the parameter is the index of the thread that runs it.
    /// </summary>
    public delegate void BackgroundTaskStartDelegate(int threadIndex);

    /// <summary>
    /// Called on the background thread after a task has run; the exception is null when the task completed.
    /// </summary>
    public delegate void TaskCompletedCallback(System.Exception taskException);
}
