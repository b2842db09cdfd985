#region using

using Elvozo.DirectX.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using SharpDX.Direct3D11;
using Device = SharpDX.Direct3D11.Device;
using Resource = SharpDX.Direct3D11.Resource;

#endregion

namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderingContext is a class that holds details on each render pass (for example changed frame information, changed back buffer, ...).
    /// Each RenderingStep has access to RenderingContext and each RenderingStep can also change the RenderingContext.
    /// For example, RenderingStep that crates Ambient Occlusion informations can repalce the current BackBuffer with the one that includes Ambient Occlusion data.
    /// </summary>
    public class RenderingContext : IDisposable
    {
        /// <summary>
        /// Set by the callback-only RegisterBackBufferMapping overload and cleared by
        /// CleanPreviousRegisterBackBufferMappingCall. While true, SetFinalBackBuffer creates the
        /// internal staging texture once a final back buffer size is known.
        /// </summary>
        private bool isCallingRegisterBackBufferMapping;
        /// <summary>
        /// The caller's callback from the callback-only overload. OnRegisteredStagingTextureReady
        /// forwards to it once and then clears the whole registration.
        /// </summary>
        private BackBufferReadyEventHandler stagingBackBufferMappedCallback;
        /// <summary>
        /// Matches the final back buffer's width, height and format, without multisampling.
        /// SetFinalBackBuffer compares width and height against it to detect a resize.
        /// </summary>
        private Texture2DDescription registeredStagingBackBufferDescription;
        /// <summary>
        /// Owned by this context: created in CreateRegisterBackBufferMappingResources and disposed
        /// only in CleanPreviousRegisterBackBufferMappingCall.
        /// </summary>
        private Texture2D registeredStagingBackBuffer;

        /// <summary>
        /// Backing field for CurrentRenderingStep. The setter returns early when the value is
        /// unchanged, so a repeated assignment adds no second report entry.
        /// </summary>
        private RenderingStepBase _currentRenderingStep;

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Returns reference to the DXScene that created this RenderingContext
        /// </summary>
        public readonly DXScene DXScene;

        /// <summary>
        /// Returns reference to the DXDevice that created this RenderingContext
        /// </summary>
        public readonly DXDevice DXDevice;

        /// <summary>
        /// Returns reference to the DeviceContext that created this RenderingContext
        /// </summary>
        public readonly SharpDX.Direct3D11.DeviceContext DeviceContext;

        /// <summary>
        /// Returns reference to the ContextStatesManager that is used by the current rendering thread
        /// </summary>
        public readonly ContextStatesManager ContextStatesManager;

        /// <summary>
        /// Returns reference to the CommonStates class.
        /// </summary>
        public readonly CommonStates CommonStates;

        /// <summary>
        /// Currently active RenderingStep
        /// </summary>
        public RenderingStepBase CurrentRenderingStep
        {
            get { return _currentRenderingStep; }
            set
            {
                // Assigning the same step again is ignored, so SaveStepUsingMainBackBuffer runs
                // only when the step actually changes.
                if (_currentRenderingStep == value)
                    return;

                // Run sets this to null after each step. The next step's assignment is therefore
                // always a change, even when the same step runs twice in a row.
                _currentRenderingStep = value;

                // Only check for back buffer change when the new RenderingStep is RenderObjectsRenderingStep or RenderSpritesRenderingStep
                if (this.IsCollectingBackBufferChanges)
                    SaveStepUsingMainBackBuffer(value);
            }
        }

        /// <summary>
        /// Gets or sets a Texture2D that represents the final (rendered) back buffer of the current render pass.
        /// Final back buffer can be null if the rendering is done into a non-presentable buffer (like a staging texture).
        /// </summary>
        public Texture2D FinalBackBuffer { get; private set; }

        /// <summary>
        /// Gets or sets a Texture2DDescription of the Texture2D that represents the final (rendered) back buffer of the current render pass.
        /// </summary>
        public Texture2DDescription FinalBackBufferDescription { get; private set; }

        /// <summary>
        /// Gets or sets a reference to the RenderTargetView
        /// </summary>
        public RenderTargetView FinalRenderTargetView { get; private set; }

        /// <summary>
        /// Gets the SwapChain that was passed to the constructor.
        /// </summary>
        public SharpDX.DXGI.SwapChain SwapChain { get; private set; }

        /// <summary>
        /// Gets or sets a Texture2D that represents the back buffer of the current render pass.
        /// </summary>
        public Texture2D CurrentBackBuffer { get; private set; }

        /// <summary>
        /// Gets or sets a Texture2DDescription of the Texture2D that represents the back buffer of the current render pass.
        /// </summary>
        public Texture2DDescription CurrentBackBufferDescription { get; private set; }

        /// <summary>
        /// Gets or sets a reference to the RenderTargetView
        /// </summary>
        public RenderTargetView CurrentRenderTargetView { get; private set; }

        /// <summary>
        /// Gets or sets a DepthStencilView object that is used with the current RenderTargetView.
        /// </summary>
        public DepthStencilView CurrentDepthStencilView { get; private set; }

        /// <summary>
        /// Gets or sets the Viewport that is used for the current rendering.
        /// </summary>
        public SharpDX.ViewportF CurrentViewport { get; set; }

        /// <summary>
        /// Gets or sets current supersampling couint
        /// </summary>
        public int CurrentSupersamplingCount { get; private set; }

        /// <summary>
        /// Gets or sets current supersampling factor (sqrt(CurrentSupersamplingCount))
        /// </summary>
        public float CurrentSupersamplingFactor { get; private set; }

        /// <summary>
        /// Gets or sets a reference to the camera that is used to render objects
        /// </summary>
        public ICamera UsedCamera { get; set; }

        /// <summary>
        /// Gets a number of the current frame
        /// </summary>
        public int FrameNumber { get; private set; }

        /// <summary>
        /// Returns the reason for the current frame rendering
        /// </summary>
        public DXScene.ChangeNotifications RenderReason { get; private set; }
                
        /// <summary>
        /// Gets the VirtualRealityContext.
        /// </summary>
        public VirtualRealityContext VirtualRealityContext { get; internal set; }

        /// <summary>
        /// Gets or sets a CPU acces read-only texture (StagingTexture) into which is the last rendering (BackBuffer) copied.
        /// Pixel data can be accessed via a mapped subresource.
        /// </summary>
        public Texture2D StagingBackBuffer { get; private set; }

        /// <summary>
        /// Gets or sets a Texture2DDescription for the StagingTexture.
        /// </summary>
        public Texture2DDescription StagingBackBufferDescription { get; private set; }

        /// <summary>
        /// Gets or sets a Collection of an BackBufferReadyEventHandler callbacks.
        /// <para>
        /// Callbacks added to this collection are called after rendering is completed and the StagingBackBuffer texture is updated with CPU read-only texture.
        /// Content of StagingBackBuffer can be mapped to a readable memory and used by the callback.
        /// </para>
        /// </summary>
        public List<BackBufferReadyEventHandler> StagingBackBufferMappedCallbacks { get; private set; }

        /// <summary>
        /// Gets or sets a Texture2D that represents the supersampling back buffer
        /// </summary>
        public Texture2D SSAABackBuffer { get; private set; }

        /// <summary>
        /// Gets or sets a ShaderResourceView for SSAABackBuffer
        /// </summary>
        public SharpDX.Direct3D11.ShaderResourceView SSAAShaderResourceView { get; private set; }

        /// <summary>
        /// Gets or sets a RenderTargetView for the supersampling back buffer
        /// </summary>
        public RenderTargetView SSAARenderTargetView { get; private set; }

        /// <summary>
        /// Gets or sets info if RenderingContext can collect infos on which RenderingSteps use the CurrentBackBuffer.
        /// This feature can be used for debugging.
        /// </summary>
        public bool IsCollectingBackBufferChanges { get; set; }

        /// <summary>
        /// RenderingContext constructor
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        /// <param name="deviceContext">DeveceContext</param>
        /// <param name="contextStatesManager">ContextStatesManager</param>
        /// <param name="swapChain">swap chain</param>
        /// <param name="name">name</param>
        public RenderingContext(DXScene dxScene, SharpDX.Direct3D11.DeviceContext deviceContext, ContextStatesManager contextStatesManager, SharpDX.DXGI.SwapChain swapChain, string name = null)
        {
            // The report state starts with _lastReportFrameNumber at 0, the same as this. Entries
            // collected before the first SetFrameInfo call therefore count as frame 0.
            this.FrameNumber = 0;

            this.DXScene = dxScene;
            // DXDevice and CommonStates are read from the scene, so dxScene must not be null.
            this.DXDevice = dxScene.DXDevice;
            this.DeviceContext = deviceContext;
            this.ContextStatesManager = contextStatesManager;
            this.CommonStates = this.DXDevice.CommonStates;
            this.SwapChain = swapChain;

            this.Name = name;

            // Created here so that RegisterBackBufferMapping and UnregisterBackBufferMapping
            // normally find a list. Both also handle null.
            StagingBackBufferMappedCallbacks = new List<BackBufferReadyEventHandler>();

            // A context starts without supersampling until SetBackBuffer provides a count.
            // CurrentSupersamplingFactor keeps its default of 0 until then.
            this.CurrentSupersamplingCount = 1;
        }

        /// <summary>
        /// RenderingContext constructor
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        /// <param name="deviceContext">DeveceContext</param>
        /// <param name="contextStatesManager">ContextStatesManager</param>
        /// <param name="name">name</param>
        public RenderingContext(DXScene dxScene, SharpDX.Direct3D11.DeviceContext deviceContext, ContextStatesManager contextStatesManager, string name = null) : this(dxScene, deviceContext, contextStatesManager, null, name)
        {
        }

        /// <summary>
        /// SetBackBuffer
        /// </summary>
        /// <param name="backBuffer">Current back buffer for render targets. Mostly used with AmbientOcclusion. For all default cases this will be the same as the FinalBackBuffer. AmbientOcclusion writes data into CurrentBackBuffer taking the FinalRenderTargetView as an input.</param>
        /// <param name="backBufferDescription">Texture2DDescription of the CurrentBackBuffer</param>
        /// <param name="renderTargetView">RenderTargetView</param>
        /// <param name="depthStencilView">DepthStencilView</param>
        /// <param name="currentSupersamplingCount">current supersampling count</param>
        /// <param name="bindNewRenderTargetsToDeviceContext">Defines if we need to bind new render targets to device context</param>
        public void SetBackBuffer(Texture2D backBuffer, Texture2DDescription backBufferDescription, RenderTargetView renderTargetView, DepthStencilView depthStencilView, int currentSupersamplingCount, bool bindNewRenderTargetsToDeviceContext)
        {
            // A back buffer and render target view are required. The depth stencil view may be
            // null and is passed on as it is.
            if (backBuffer == null) throw new ArgumentNullException(nameof(backBuffer));
            if (renderTargetView == null) throw new ArgumentNullException(nameof(renderTargetView));
            // A Default-usage render target is required. Staging or dynamic textures cannot be
            // bound as render targets, so they are rejected before any state changes.
            if (backBufferDescription.Usage != SharpDX.Direct3D11.ResourceUsage.Default) throw new InvalidDxEngineResourceException("backBuffer must be created with Usage set to Default");
            if ((backBufferDescription.BindFlags & SharpDX.Direct3D11.BindFlags.RenderTarget) == 0) throw new InvalidDxEngineResourceException("backBuffer must be created with BindFlags set to RenderTarget");

            // This must run before CurrentBackBuffer is overwritten, because the report records
            // the old buffer name followed by the new one.
            CheckAndSaveBackBufferChange(CurrentBackBuffer, backBuffer);

            this.CurrentBackBuffer = backBuffer;
            this.CurrentBackBufferDescription = backBufferDescription;
            this.CurrentRenderTargetView = renderTargetView;
            this.CurrentDepthStencilView = depthStencilView;
            this.CurrentSupersamplingCount = currentSupersamplingCount;
            // A supersampling count is the number of samples per final pixel, and the factor
            // scales each dimension. For example, count 4 gives factor 2, and count 16 gives
            // factor 4.
            this.CurrentSupersamplingFactor = (float)Math.Sqrt(currentSupersamplingCount);

            // Callers that bind targets themselves pass false. The context state is then updated
            // without touching the OutputMerger.
            if (bindNewRenderTargetsToDeviceContext)
                this.DeviceContext.OutputMerger.SetTargets(depthStencilView, renderTargetView);
        }

        /// <summary>
        /// SetSupersamplingBackBuffers
        /// </summary>
        /// <param name="ssaaBackBuffer">ssaaBackBuffer</param>
        /// <param name="ssaaShaderResourceView">ssaaShaderResourceView</param>
        /// <param name="ssaaRenderTargetView">ssaaRenderTargetView</param>
        public void SetSupersamplingBackBuffers(Texture2D ssaaBackBuffer, SharpDX.Direct3D11.ShaderResourceView ssaaShaderResourceView, RenderTargetView ssaaRenderTargetView)
        {
            // These are stored as given, with no validation. Passing nulls clears the
            // supersampling buffers.
            this.SSAABackBuffer = ssaaBackBuffer;
            this.SSAAShaderResourceView = ssaaShaderResourceView;
            this.SSAARenderTargetView = ssaaRenderTargetView;
        }

        #region Register / Unregister mappings
        /// <summary>
        /// Register to call back when CurrentBackBuffer is copied to the internal render thread StagingBuffer and to get callback when the StagingBuffer is ready to read
        /// </summary>
        /// <param name="stagingBackBufferMappedCallback">stagingBackBufferMappedCallback</param>
        public void RegisterBackBufferMapping(BackBufferReadyEventHandler stagingBackBufferMappedCallback)
        {
            // Only one callback-only registration is active at a time. The previous callback, and
            // the staging texture this context owns, are released first.
            this.CleanPreviousRegisterBackBufferMappingCall();
            
            // Passing null only clears the previous registration.
            if (stagingBackBufferMappedCallback == null)
                return;

            // Before the first SetFinalBackBuffer the description has zero size, so the texture
            // cannot be created yet. In that case SetFinalBackBuffer creates and registers it
            // later, because the flag below is set.
            if (FinalBackBufferDescription.Width > 0 && FinalBackBufferDescription.Height > 0)
            {
                CreateRegisterBackBufferMappingResources();
                RegisterBackBufferMapping(this.registeredStagingBackBuffer, this.registeredStagingBackBufferDescription, OnRegisteredStagingTextureReady);
            }

            // The callback and flag are stored last because
            // CleanPreviousRegisterBackBufferMappingCall, called above, resets both.
            this.stagingBackBufferMappedCallback = stagingBackBufferMappedCallback;
            this.isCallingRegisterBackBufferMapping = true;
        }

        /// <summary>
        /// Creates the resources for the current Register procedure
        /// </summary>
        private void CreateRegisterBackBufferMappingResources()
        {
            // The texture is created from the final back buffer's size and format, with no
            // multisampling. The boolean arguments are passed exactly as the rest of this file
            // expects for a CPU-readable staging texture.
            this.registeredStagingBackBufferDescription = DXDevice.CreateTexture2DDescription(FinalBackBufferDescription.Width, FinalBackBufferDescription.Height,
                                                                                              DXDevice.NoMultisamplingSampleDescription, false, false, true, false, FinalBackBufferDescription.Format);

            this.registeredStagingBackBuffer = DXDevice.CreateTexture2D(this.registeredStagingBackBufferDescription);
        }

        /// <summary>
        /// Callback when InternalStagingBackBuffer is updated and mapped to memory (READABLE)
        /// </summary>
        private void OnRegisteredStagingTextureReady(object sender, BackBufferReadyEventArgs e)
        {
            // The caller's callback runs while the staging texture is still mapped, so it can read
            // the pixel data directly.
            if (this.stagingBackBufferMappedCallback != null)
                this.stagingBackBufferMappedCallback(sender, e);

            // Unmap must be called to cancel the mapping
            this.DeviceContext.UnmapSubresource(this.StagingBackBuffer, 0);

            // unregister self ...
            this.UnregisterBackBufferMapping(OnRegisteredStagingTextureReady);
            // The callback fires once: after one delivered frame, the owned staging texture is
            // disposed and the flag is cleared.
            this.CleanPreviousRegisterBackBufferMappingCall();
        }

        /// <summary>
        /// Calls BackBufferMapped callback with the specified staging buffer. To use the callback, the staging buffer must be changed (to CopyDestination and CpuReadOnly).
        /// <para>
        /// This method can be used in two different ways:
        /// <list type="number">
        /// <item><description>
        ///  1) Before rendering frame, an empty StagingBuffer with is passed to the RenderContext. The rendering is performed as usually and then the callback is executed ASYNCHRONOUSLY from a render thread.
        ///  To prevent multithread issues with mapping, the same StagingBackBuffer must always be used.
        ///  To unregister back buffer mappings so that the StagingBackBuffer is no longer used for mapping, call the UnregisterBackBufferMapping or UnregisterAllBackBufferMappings methods first.
        /// </description></item>
        /// <item><description>
        ///  2) You can also use mapping from multiple threads if each thread is specifying a different stagingTexture.
        ///  The callback (which is called after rendering) is called from the thread that calls SceneRenderingState.Render or one of the property setters.
        /// </description></item>
        /// </list>     
        /// </para>
        /// <para>
        /// If you need to call some action on a back buffer ASYNCHRONOUSLY, use the <see cref="RegisterBackBufferMapping(BackBufferReadyEventHandler)"/> method and switch off rendering to some other FrameBuffer.
        /// </para>
        /// </summary>
        /// <param name="stagingBackBuffer">stagingBackBuffer</param>
        /// <param name="stagingBackBufferDescription">Texture2DDescription</param>
        /// <param name="stagingBackBufferMappedCallback">stagingBackBufferMappedCallback</param>
        public void RegisterBackBufferMapping(Texture2D stagingBackBuffer, Texture2DDescription stagingBackBufferDescription, BackBufferReadyEventHandler stagingBackBufferMappedCallback)
        {
            // Null is rejected rather than treated as unregistering, so that unregistering always
            // goes through UnregisterBackBufferMapping.
            if (stagingBackBuffer == null)
                throw new ArgumentNullException("stagingBackBuffer", "stagingBackBuffer cannot be null in the RegisterBackBufferMapping. If you want to unregister back buffer mapping call the UnregisterBackBufferMapping");

            // Both Usage must be Staging and CpuAccessFlags must be exactly Read. A texture that
            // also allows writes is rejected.
            if (stagingBackBufferDescription.Usage != ResourceUsage.Staging || stagingBackBufferDescription.CpuAccessFlags != CpuAccessFlags.Read)
                throw new InvalidDxEngineResourceException("Staging buffer needs to be defined with Usage set to Staging and CpuAccessFlags set to Read.");

            // Only one staging texture can be shared by all callbacks. Registering the same
            // texture again is allowed and only adds the callback.
            if (this.StagingBackBuffer != null && this.StagingBackBuffer != stagingBackBuffer)
                throw new DXEngineException("Another StagingBackBuffer already registered for back buffer mapping. To subscribe another callback use the same StagingBackBuffer as already registered. To use another StagingBackBuffer, unregister the currently registered callbacks with UnregisterBackBufferMapping before registering a new StagingBuffer.");
 
            // The description is replaced even when the texture is the same, so the last
            // registration's description wins.
            this.StagingBackBuffer = stagingBackBuffer;
            this.StagingBackBufferDescription = stagingBackBufferDescription;
            
            // A null callback still registers the staging texture, with no callback.
            if (stagingBackBufferMappedCallback != null)
            {
                if (this.StagingBackBufferMappedCallbacks == null)
                    this.StagingBackBufferMappedCallbacks = new List<BackBufferReadyEventHandler>();

                // Adding the same delegate twice has no effect, so one removal fully unregisters
                // it.
                if (!this.StagingBackBufferMappedCallbacks.Contains(stagingBackBufferMappedCallback))
                    this.StagingBackBufferMappedCallbacks.Add(stagingBackBufferMappedCallback);
            }
        }

        /// <summary>
        /// UnregisterBackBufferMapping
        /// </summary>
        /// <param name="stagingBackBufferMappedCallback">stagingBackBufferMappedCallback</param>
        /// <returns>If this was the last registered callback, it returns true</returns>
        public bool UnregisterBackBufferMapping(BackBufferReadyEventHandler stagingBackBufferMappedCallback)
        {
            // Null is rejected rather than ignored.
            if (stagingBackBufferMappedCallback == null)
                throw new ArgumentNullException("stagingBackBufferMappedCallback");

            // A missing list counts as having no callbacks left.
            if (StagingBackBufferMappedCallbacks == null)
                return true;

            // Removing a delegate that is not in the list has no effect. The count check below
            // still runs, so an empty list clears the buffer.
            StagingBackBufferMappedCallbacks.Remove(stagingBackBufferMappedCallback);

            // If there are no more callbacks, we can clean the StagingBackBuffer
            if (StagingBackBufferMappedCallbacks.Count == 0)
            {
                // The context does not dispose the staging texture. It only releases its own
                // reference, except for the one it owns, which
                // CleanPreviousRegisterBackBufferMappingCall disposes.
                StagingBackBuffer = null;
                StagingBackBufferDescription = new Texture2DDescription();
                return true;
            }

            return false;
        }

        /// <summary>
        /// UnregisterAllBackBufferMappings
        /// </summary>
        public void UnregisterAllBackBufferMappings()
        {
            // This runs first so that the owned staging texture is disposed and the callback-only
            // flag is cleared before the shared state is reset.
            this.CleanPreviousRegisterBackBufferMappingCall();

            if (this.StagingBackBufferMappedCallbacks != null)
                this.StagingBackBufferMappedCallbacks.Clear();

            this.StagingBackBuffer = null;
            this.StagingBackBufferDescription = new Texture2DDescription();
        }
        #endregion

        /// <summary>
        /// Called once per frame. The change in FrameNumber is what makes ResetBackBufferCounters
        /// drop the previous frame's report entries.
        /// </summary>
        internal void SetFrameInfo(int currentFrameNumber, DXScene.ChangeNotifications lastChangeNotification)
        {
            this.FrameNumber = currentFrameNumber;
            this.RenderReason = lastChangeNotification;
        }

        internal void SetFinalBackBuffer(Texture2D finalBackBuffer, Texture2DDescription finalBackBufferDescription, RenderTargetView renderTargetView)
        {
            this.FinalBackBuffer = finalBackBuffer;
            this.FinalBackBufferDescription = finalBackBufferDescription;
            this.FinalRenderTargetView = renderTargetView;

            // Only the callback-only registration path needs the staging texture to follow the
            // size of the final back buffer.
            if (isCallingRegisterBackBufferMapping)
            {
                // This is captured before any cleanup, so it records whether a texture existed on
                // entry.
                bool wasAlreadyCreatedBefore = this.registeredStagingBackBuffer != null;
                if (wasAlreadyCreatedBefore)
                {
                    // check if texture needs to be updated?
                    if (this.registeredStagingBackBufferDescription.Width != finalBackBufferDescription.Width ||
                        this.registeredStagingBackBufferDescription.Height != finalBackBufferDescription.Height)
                    {
                        BackBufferReadyEventHandler savedCallback = this.stagingBackBufferMappedCallback;
                        CleanPreviousRegisterBackBufferMappingCall();
                        this.stagingBackBufferMappedCallback = savedCallback;
                        this.isCallingRegisterBackBufferMapping = true;
                    }
                }

                // Reached on the first final back buffer after a callback-only registration, or
                // after the size check above disposed the texture.
                if ((this.registeredStagingBackBuffer == null))
                {
                    if (this.registeredStagingBackBuffer == null)
                        CreateRegisterBackBufferMappingResources();

                    if (this.isCallingRegisterBackBufferMapping)
                        RegisterBackBufferMapping(this.registeredStagingBackBuffer, this.registeredStagingBackBufferDescription, OnRegisteredStagingTextureReady);
                }
            }
        }

        #region CheckAndSaveStepUsingBackBuffer and GetBackBufferChangesReport
        /// <summary>
        /// Saved rendering steps and back buffer names that are collected by using CheckAndSaveStepUsingMainBackBuffer and CheckAndSaveBackBufferChange methods.
        /// The colleced data is used to output BackBufferChangesReport (all RenderingSteps that use the final back buffer).
        /// </summary>
        private List<RenderingStepBase> _usedBackBuffersRenderingSteps;
        private List<string> _usedBackBuffersTexts;
        
        private int _lastReportFrameNumber; // so we archive clear list of each new frame
        private RenderingStepBase _lastCheckedRenderingStep;


        /// <summary>
        /// Returns an analysis on how an intermediate buffer is changed through the rendering.
        /// </summary>
        /// <returns></returns>
        public string GetBackBufferChangesReport()
        {
            if (!this.IsCollectingBackBufferChanges)
                return "Collecting data not enabled by IsCollectingBackBufferChanges property";

            if (_usedBackBuffersRenderingSteps == null || _usedBackBuffersRenderingSteps.Count == 0)
            {
                // With collecting enabled but nothing recorded, every step used one buffer, so the
                // current one is named.
                return string.Format("No changes collected. All RenderingSteps use '{0}'", GetTextureName(this.CurrentBackBuffer));
            }

            // Find out how long strings we have and use this to format all strings nicely (use additional spaces to make all ':' characters in the same column)
            int maxNameLength = _usedBackBuffersRenderingSteps.Max(item => (item == null || item.Name == null) ? 0 : item.Name.Length);

            var report = new StringBuilder();

            report.AppendLine("BackBuffer changes and usage:");

            for (int i = 0; i < _usedBackBuffersRenderingSteps.Count; i++)
            {
                // The two lists are always appended together, so index i refers to the same entry
                // in both.
                RenderingStepBase renderingStep = _usedBackBuffersRenderingSteps[i];

                string renderingStepName;
                
                if (renderingStep != null && renderingStep.Name != null)
                    renderingStepName = renderingStep.Name;
                else
                    renderingStepName = "Unknown_rendering_step";

                report.Append(renderingStepName);
                // The 1 + maxNameLength - length spacing always gives at least one space, even for
                // the longest name. A placeholder name longer than every real name would make this
                // count negative.
                report.Append(':').Append(new string(' ', 1 + maxNameLength - renderingStepName.Length));

                report.AppendLine(_usedBackBuffersTexts[i]);
            }

            return report.ToString();
        }


        /// <summary>
        /// The CurrentBackBuffer is passed to all RenderingSteps and each step can change the current back buffer.
        /// This method is used to check and collect RenderingSteps that change the CurrentBackBuffer.
        /// This data is then used to output nice GetBackBufferChangesReport report.
        /// </summary>
        /// <param name="previousBackBuffer">previousBackBuffer</param>
        /// <param name="currentBackBuffer">currentBackBuffer</param>
        private void CheckAndSaveBackBufferChange(Texture2D previousBackBuffer, Texture2D currentBackBuffer)
        {
            if (!this.IsCollectingBackBufferChanges)
                return;

            // Reference equality is used here. Setting the same texture again records nothing.
            if (previousBackBuffer == currentBackBuffer) // No change
                return;

            // This runs before the lists are used: it creates them when needed and clears entries
            // left from an earlier frame.
            ResetBackBufferCounters();

            string currentBackBufferMessage;
            // The first change within a step starts a new entry 'old'. Later changes in the same
            // step extend it, giving 'a' => 'b' => 'c'.
            if (CurrentRenderingStep != _lastCheckedRenderingStep || _usedBackBuffersTexts.Count == 0)
            {
                // New RenderingStep
                _usedBackBuffersRenderingSteps.Add(CurrentRenderingStep);
                currentBackBufferMessage = "'" + GetTextureName(previousBackBuffer) + "'";
                _usedBackBuffersTexts.Add(currentBackBufferMessage);

                _lastCheckedRenderingStep = CurrentRenderingStep;
            }
            else
            {
                // The last entry is extended, on the assumption that it belongs to this step,
                // because _lastCheckedRenderingStep was set when that entry was added.
                currentBackBufferMessage = _usedBackBuffersTexts[_usedBackBuffersTexts.Count - 1];
            }

            currentBackBufferMessage += " => '" + GetTextureName(currentBackBuffer) + "'";

            _usedBackBuffersTexts[_usedBackBuffersTexts.Count - 1] = currentBackBufferMessage;
        }

        /// <summary>
        /// The CurrentBackBuffer is passed to all RenderingSteps.
        /// This method is used to check and collect RenderingSteps that use the CurrentBackBuffer (that is the final back buffer).
        /// This data is then used to output nice GetBackBufferChangesReport report.
        /// </summary>
        /// <param name="renderingStep">RenderingStep</param>
        private void SaveStepUsingMainBackBuffer(RenderingStepBase renderingStep)
        {
            if (!this.IsCollectingBackBufferChanges)
                return;

            // Only these two step types are recorded as users of the current buffer. Other steps
            // appear only when they change the buffer.
            if (!(renderingStep is RenderObjectsRenderingStep) && !(renderingStep is RenderSpritesRenderingStep))
                return;

            ResetBackBufferCounters();

            _usedBackBuffersRenderingSteps.Add(renderingStep);
            _usedBackBuffersTexts.Add(string.Format("Using: '{0}'", GetTextureName(CurrentBackBuffer)));

            // Recording the step lets a back buffer change inside this same step extend its
            // "Using" entry instead of adding a new one.
            _lastCheckedRenderingStep = CurrentRenderingStep;
        }

        /// <summary>
        /// Is this method is called when new rendering frame is starting
        /// </summary>
        private void ResetBackBufferCounters()
        {
            // Created lazily, so a context that never collects changes allocates no lists.
            if(_usedBackBuffersRenderingSteps == null)
            {
                _usedBackBuffersRenderingSteps = new List<RenderingStepBase>();
                _usedBackBuffersTexts = new List<string>();
            }

            // The lists keep only the current frame. The report therefore shows the frame being
            // rendered, or the last one that recorded anything.
            if (_lastReportFrameNumber != this.FrameNumber)
            {
                _usedBackBuffersRenderingSteps.Clear();
                _usedBackBuffersTexts.Clear();

                _lastReportFrameNumber = this.FrameNumber;
                // This is cleared so that the first change in the new frame always starts a new
                // entry.
                _lastCheckedRenderingStep = null;
            }
        }

        private static string GetTextureName(Texture2D texture)
        {
            if (texture == null)
                return "<null>";

            // The report shows DebugName, so textures need DebugName set to be told apart in it.
            return texture.DebugName ?? "<name-not-set>";
        }
        #endregion
                
        /// <summary>
        /// These methods are called only when the CHECK_THREAD symbol is defined. Otherwise the
        /// compiler removes their calls.
        /// </summary>
        [Conditional("CHECK_THREAD")]
        internal void EnterThreadCheck()
        {
        }

        [Conditional("CHECK_THREAD")]
        internal void ExitThreadCheck()
        {
        }


        #region Dispose
        private void CleanPreviousRegisterBackBufferMappingCall()
        {
            // Unregistering can clear the shared StagingBackBuffer if this was its last callback.
            if (stagingBackBufferMappedCallback != null)
            {
                UnregisterBackBufferMapping(OnRegisteredStagingTextureReady);
                stagingBackBufferMappedCallback = null;
            }

            if (this.registeredStagingBackBuffer != null)
            {
                // Only the texture created by CreateRegisterBackBufferMappingResources is
                // disposed. Staging textures passed in by callers are never disposed here.
                registeredStagingBackBuffer.Dispose();
                registeredStagingBackBuffer = null;
                registeredStagingBackBufferDescription = new Texture2DDescription();
            }

            // This is reset even when nothing was registered, so SetFinalBackBuffer stops
            // recreating the staging texture.
            isCallingRegisterBackBufferMapping = false;
        }

        /// <summary>Dispose object and free resources</summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose only releases the mapping registrations and the owned staging texture. Back
            // buffers and views set through the setters are not disposed here.
            this.UnregisterAllBackBufferMappings();
        }
        #endregion
    }
}
