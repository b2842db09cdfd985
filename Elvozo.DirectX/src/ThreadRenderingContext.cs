/*
 * Holds one worker thread's rendering objects: its device context, states manager, effect, queue,
 * cached command list and three per-thread constant buffers for camera and lights data.
 * SetupCommandListsObjects creates the camera buffer and one lights buffer and binds them to the
 * StandardEffect; until then the Update methods do nothing, since each skips a null buffer.
 * Release resets the command list and, by default, unbinds and disposes the buffers, while Dispose
 * also disposes the effect, states manager and device context.
 */
using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using System.Diagnostics;
using Elvozo.DirectX;
using Elvozo.DirectX.Effects;

/// <summary>
/// ThreadRenderingContext is context used when using multithreading to render parts of the 3D scene
/// </summary>
internal class ThreadRenderingContext
{
    public int threadIndex;
    public RenderingQueue renderingQueue;
    public DeviceContext deviceContext;
    public ContextStatesManager contextStatesManager;
    public Effect effect;
    public RenderingContext renderingContext;
    public CachedCommandList commandListCache;

    /// <summary>
    /// Created lazily by SetupCommandListsObjects with names ending in threadIndex + 1 (thread 0
    /// gives "_1"); only one of the two lights buffers is bound per setup call.
    /// </summary>
    public SharpDX.Direct3D11.Buffer perFrameCameraConstantBuffer;
    public SharpDX.Direct3D11.Buffer directionalLightsConstantBuffer;
    public SharpDX.Direct3D11.Buffer superShaderLightsConstantBuffer;

    /// <summary>
    /// Scratch byte array passed by ref to CommonUtils.UpdateConstantBuffer when lights data is
    /// copied, kept on this context between updates.
    /// </summary>
    private byte[] _dataBuffer;
    private bool _useSuperShaderLights;

    /// <summary>
    /// Declared volatile so other threads reading these counters see current values; nothing in
    /// this class writes them.
    /// </summary>
    public volatile int commandListsCreated;
    public volatile int commandListsExecuted;

    public bool isTimingEnabled;
    private double _executionTimeMs;
    private Stopwatch _stopwatch;


    public void UpdatePerFrameCameraConstants(DeviceContext deviceContext, ref LightPacker.ShadowCameraData cameraConstants)
    {
        if (perFrameCameraConstantBuffer != null)
            deviceContext.UpdateSubresource(ref cameraConstants, perFrameCameraConstantBuffer);
    }

    public void UpdateDirectionalLightsConstants(DeviceContext deviceContext, ref LightPacker.SceneLightingData lightingData)
    {
        if (directionalLightsConstantBuffer != null)
            deviceContext.UpdateSubresource(ref lightingData, directionalLightsConstantBuffer);
    }


    /// <summary>
    /// Only the super-shader lights buffer is updated here; the lights data is marshaled into _dataBuffer
    /// (the class holds the lights array) and copied to the buffer. The update is skipped while the buffer is not created.
    /// </summary>
    public void UpdateLightsConstants(DeviceContext deviceContext, ref LightPacker.LightsConstantBuffer lightsConstants)
    {
        // A null lightsConstants also returns without touching the buffer.
        if (superShaderLightsConstantBuffer == null || lightsConstants == null)
            return;

        CommonUtils.UpdateConstantBuffer(deviceContext, lightsConstants, ref _dataBuffer, superShaderLightsConstantBuffer);
    }


    /// <summary>
    /// Flag that specifies if super-shader lights constant buffer was used for this thread in latest render.
    /// </summary>
    public bool UseSuperShaderLights
    {
        get { return _useSuperShaderLights; }
        private set { _useSuperShaderLights = value; }
    }


    public double ExecutionTimeMs
    {
        get { return _executionTimeMs; }
        private set { _executionTimeMs = value; }
    }


    public ThreadRenderingContext(int threadIndex)
    {
        this.threadIndex = threadIndex;
    }


    public void StartTiming()
    {
        if (!isTimingEnabled)
            return;

        if (_stopwatch == null)
            _stopwatch = new Stopwatch();

        ExecutionTimeMs = 0;
        _stopwatch.Restart();
    }

    public void StopTiming()
    {
        // StopTiming does not check isTimingEnabled: if timing was enabled before, the stopped
        // stopwatch reports its last elapsed time again, and if it was never enabled the result is
        // 0.
        if (_stopwatch != null)
        {
            _stopwatch.Stop();
            ExecutionTimeMs = _stopwatch.Elapsed.TotalMilliseconds;
        }
        else
        {
            ExecutionTimeMs = 0;
        }
    }


    /// <summary>
    /// SetupCommandListsObjects method creates the per-frame constant buffers and sets them to the StandardEffect.
    /// If useSuperShaderLights is true then the super-shader lights constant buffer is used, otherwise the directional lights constant buffer is used.
    /// </summary>
    /// <param name="useSuperShaderLights">useSuperShaderLights</param>
    public void SetupCommandListsObjects(bool useSuperShaderLights)
    {
        // A null effect and an effect that is not a StandardEffect throw DXEngineException with
        // different messages.
        var standardEffect = effect as StandardEffect;

        if (standardEffect == null)
        {
            if (effect == null)
                throw new DXEngineException("Effect is not set in ThreadRenderingContext.SetupCommandListsObjects");

            throw new DXEngineException("CommandList caching is supported only for StandardEffect");
        }

        // Each buffer is created only while null, so repeated calls reuse it; switching
        // useSuperShaderLights leaves the other lights buffer allocated until Release.
        if (perFrameCameraConstantBuffer == null)
            perFrameCameraConstantBuffer = renderingContext.DXDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "CommonShader_PerFrameCameraConstantsBuffer_" + (threadIndex + 1));

        SharpDX.Direct3D11.Buffer lightsConstantBuffer;

        if (useSuperShaderLights)
        {
            if (superShaderLightsConstantBuffer == null)
                superShaderLightsConstantBuffer = renderingContext.DXDevice.CreateConstantBuffer(LightPacker.LightsConstantBuffer.SizeInBytes, "CommonShader_PerFrameSuperShaderLightsConstantBuffer_" + (threadIndex + 1));

            lightsConstantBuffer = superShaderLightsConstantBuffer;
        }
        else
        {
            if (directionalLightsConstantBuffer == null)
                directionalLightsConstantBuffer = renderingContext.DXDevice.CreateConstantBuffer(LightPacker.SceneLightingData.SizeInBytes, "CommonShader_PerFrameDirectionalLightsConstantBuffer_" + (threadIndex + 1));

            lightsConstantBuffer = directionalLightsConstantBuffer;
        }

        standardEffect.SetCustomPerFrameConstantBuffers(perFrameCameraConstantBuffer, lightsConstantBuffer);

        UseSuperShaderLights = useSuperShaderLights;
    }


    public void Release(bool clearAll = true)
    {
        // The command list cache is reset only when it holds commands; with clearAll false the
        // constant buffers stay allocated and bound for reuse.
        if (commandListCache != null && commandListCache.Commands != null)
            commandListCache.Reset();

        if (clearAll)
        {
            // Buffers are unbound from the effect before being disposed, and each field is nulled
            // so a later setup call creates new ones.
            var standardEffect = effect as StandardEffect;
            if (standardEffect != null)
                standardEffect.SetCustomPerFrameConstantBuffers(null, null);

            if (perFrameCameraConstantBuffer != null)
            {
                perFrameCameraConstantBuffer.Dispose();
                perFrameCameraConstantBuffer = null;
            }

            if (directionalLightsConstantBuffer != null)
            {
                directionalLightsConstantBuffer.Dispose();
                directionalLightsConstantBuffer = null;
            }

            if (superShaderLightsConstantBuffer != null)
            {
                superShaderLightsConstantBuffer.Dispose();
                superShaderLightsConstantBuffer = null;
            }
        }
    }


    public void Dispose()
    {
        // Release runs first because it still needs the effect to unbind the buffers; the effect,
        // states manager and device context are disposed afterwards.
        Release(true);

        if (effect != null)
        {
            effect.Dispose();
            effect = null;
        }

        if (contextStatesManager != null)
        {
            contextStatesManager.Dispose();
            contextStatesManager = null;
        }

        if (deviceContext != null)
        {
            deviceContext.Dispose();
            deviceContext = null;
        }

        // All references are dropped; renderingQueue, renderingContext and commandListCache are
        // only released here, not disposed.
        ExecutionTimeMs = 0;
        _stopwatch = null;

        renderingQueue = null;
        renderingContext = null;

        deviceContext = null;
        contextStatesManager = null;
        effect = null;
        commandListCache = null;
    }
}
