/*
 * Wraps a Direct3D 11 device and serves as the factory for the swap chains, textures, depth
 * buffers, constant buffers and pipeline state objects that the rest of the engine renders with.
 * After construction, InitializeDevice creates the native device, retrying without the debug layer
 * or without feature level 11_1 when creation fails in those known ways. It then detects the DXGI
 * version, resolves the adapter, and builds the capabilities, effects, common states, texture
 * cache and immediate context state manager in that order. Many factory methods throw if that
 * initialization has not happened yet. Scenes register with the device. Dispose tears down the
 * helpers and any scenes still registered, then clears and releases the immediate context, raises
 * BeforeDeviceDisposed and disposes the native device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Device = SharpDX.Direct3D11.Device;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using Buffer = SharpDX.Direct3D11.Buffer;
using SharpDX.Mathematics.Interop;

namespace Elvozo.DirectX
{
    public class DXDevice : DisposableDXResource
    {
        /// <summary>
        /// Passed as the source argument to every DXEngineLogger call made by this class.
        /// </summary>
        public static readonly object Logger = null;

        /// <summary>
        /// A sample count of 1 with quality 0, meaning a single sample per pixel.
        /// GetUsedMultisamplingDescription falls back to it whenever the requested count cannot be
        /// matched.
        /// </summary>
        public static readonly SampleDescription NoMultisamplingSampleDescription = new SampleDescription(1, 0);
        /// <summary>
        /// These static defaults are shared by every DXDevice instance. Changing one affects all
        /// swap chains and textures created afterwards that rely on it, but not those already
        /// created.
        /// </summary>
        public static Format StandardBufferFormat = Format.B8G8R8A8_UNorm;
        public static Format StandardDepthStencilFormat = Format.D32_Float;
        public static SwapEffect StandardSwapEffect = SwapEffect.FlipDiscard; // Default value is FlipDiscard
        /// <summary>
        /// Holds the LUID of the first adapter reported by DXGI. It stays 0 until
        /// GetAllSystemAdapters runs, and IsUsingDefaultSystemAdapter uses that 0 to decide whether
        /// it must enumerate the adapters first.
        /// </summary>
        private static long _adapterLuid;

        /// <summary>
        /// The custom add and remove accessors make subscribing and unsubscribing thread-safe
        /// without a lock. Dispose raises the event after the immediate context is released but
        /// before the native device is disposed, so handlers can still release their own objects
        /// that were created on this device.
        /// </summary>
        public event EventHandler<EventArgs> BeforeDeviceDisposed
        {
            add
            {
                EventHandler<EventArgs> initialHandler = _beforeDeviceDisposed;
                EventHandler<EventArgs> newHandler;
                EventHandler<EventArgs> comparedHandler;

                do
                {
                    comparedHandler = initialHandler;
                    newHandler = (EventHandler<EventArgs>)Delegate.Combine(comparedHandler, value);
                    // CompareExchange stores newHandler only if the field still holds
                    // comparedHandler, and it returns whatever the field held. If another thread
                    // changed the field in between, the returned value differs, the loop repeats
                    // with that value, and the other thread's subscription is not lost.
                    initialHandler = Interlocked.CompareExchange(ref _beforeDeviceDisposed, newHandler, comparedHandler);
                } while (initialHandler != comparedHandler);
            }

            remove
            {
                EventHandler<EventArgs> initialHandler = _beforeDeviceDisposed;
                EventHandler<EventArgs> newHandler;
                EventHandler<EventArgs> comparedHandler;

                do
                {
                    comparedHandler = initialHandler;
                    // Uses the same compare-and-swap retry as the add accessor. Delegate.Remove
                    // returns null once the last handler is removed, which leaves the field null,
                    // so Dispose then skips raising the event.
                    newHandler = (EventHandler<EventArgs>)Delegate.Remove(comparedHandler, value);
                    initialHandler = Interlocked.CompareExchange(ref _beforeDeviceDisposed, newHandler, comparedHandler);
                } while (initialHandler != comparedHandler);
            }
        }
        
        public Device Device
        {
            get { return _device; }
        }
        
        public DeviceContext ImmediateContext { get; private set; }
        public Adapter1 Adapter { get; private set; }

        /// <summary>
        /// Returns -1 while there is no adapter, for example before InitializeDevice or after
        /// Dispose has released an adapter this device obtained itself.
        /// </summary>
        public int DeviceId
        {
            get
            {
                if (Adapter == null)
                    return -1;

                return Adapter.Description.DeviceId;
            }
        }

        public string DeviceDescription
        {
            get
            {
                if (Adapter == null)
                    return "";

                return Adapter.Description.Description;
            }
        }

        public bool IsRemoteDevice
        {
            get
            {
                if (Adapter == null)
                    return false;

                // Tests the Remote bit in the DXGI adapter flags. That bit marks an adapter
                // reached through a remote session rather than a local GPU.
                return (Adapter.Description1.Flags & AdapterFlags.Remote) != 0;
            }
        }

        /// <summary>
        /// Gets the DirectX graphics infrastructure (DXGI) version that was used to create the device.
        /// </summary>
        public Version DXGIVersion
        {
            get { return _dxgiVersion; }
            private set { _dxgiVersion = value; }
        }


        /// <summary>
        /// Gets a boolean indicating if the device is a DirectX debug device.
        /// </summary>
        public bool IsDebugDevice
        {
            get { return _isDebugDevice; }
            private set { _isDebugDevice = value; }
        }

        /// <summary>
        /// Created last in InitializeDevice, around ImmediateContext, so it is null until
        /// initialization completes. Dispose releases it before the effects, texture cache and
        /// common states.
        /// </summary>
        public ContextStatesManager ImmediateContextStatesManager
        {
            get
            {
                return _immediateContextStatesManager;
            }
            private set
            {
                _immediateContextStatesManager = value;
            }
        }

        /// <summary>
        /// Unlike the other helpers, this one has a public setter. Dispose disposes whatever
        /// instance is assigned at that time.
        /// </summary>
        public EffectsManager EffectsManager
        {
            get { return _effectsManager; }
            set { _effectsManager = value; }
        }

        public CommonStates CommonStates
        {
            get { return _commonStates; }
            private set { _commonStates = value; }
        }

        public TextureCache TextureCache
        {
            get { return _textureCache; }
            private set { _textureCache = value; }
        }

        public DeviceCapabilities DeviceCapabilities
        {
            get { return _deviceCapabilities; }
            private set { _deviceCapabilities = value; }
        }

        public DXDeviceConfiguration Configuration
        {
            get { return _deviceConfiguration; }
            private set { _deviceConfiguration = value; }
        }

        public Elvozo.DirectX.Threading.BackgroundThreadsManager BackgroundThreadsManager { get; set; }
        public bool IsMeasuringMeshUpdateStatistics { get; set; }
        public int MeshUpdatesCount { get; set; }
        public long MeshBytesUploaded { get; set; }

        /// <summary>
        /// The largest width or height that CreateTexture2D(Texture2DDescription) and
        /// CreateDepthStencilBuffer accept. A larger value makes them throw DXEngineException
        /// before Direct3D is called.
        /// </summary>
        public const int MaxTextureDimension = 16384;

        /// <summary>
        /// Only stores the configuration and creates the background thread manager and the scene
        /// list. No native device exists until InitializeDevice is called.
        /// </summary>
        public DXDevice(DXDeviceConfiguration configuration, string name = "DXDevice")
            : base(name)
        {
            Configuration = configuration;

            BackgroundThreadsManager = new Threading.BackgroundThreadsManager();

            _dxScenes = new List<DXScene>();
        }

        /// <summary>
        /// True only when the adapter was obtained from the created device rather than supplied by
        /// the configuration. Dispose releases the adapter only in that case, so an adapter the
        /// caller passed in stays usable by the caller.
        /// </summary>
        private bool _isCreatedAdapter;
        private EventHandler<EventArgs> _beforeDeviceDisposed;

        private Device _device;
        private List<DXScene> _dxScenes;
        private Version _dxgiVersion;
        private bool _isDebugDevice;
        private ContextStatesManager _immediateContextStatesManager;
        private EffectsManager _effectsManager;
        private CommonStates _commonStates;
        private TextureCache _textureCache;
        private DeviceCapabilities _deviceCapabilities;
        private DXDeviceConfiguration _deviceConfiguration;

        /// <summary>
        /// Marked volatile so that a value assigned on one thread is seen by the thread that
        /// disposes the device. Dispose disposes the cache and sets this field to null.
        /// </summary>
        public volatile IDisposable ResourcesCache;

        public void InitializeDevice()
        {
            // Makes repeated calls harmless: a second call returns without recreating the device
            // or any of the helper objects built below.
            if (_device != null)
                return;
            
            CreateDevice();

            // The device can be null here without an exception being thrown. This happens when the
            // static CreateDevice drops feature level 11_1 after E_INVALIDARG and no other level
            // is left, so this is where that case becomes a DeviceCreationException.
            if (_device == null)
            {
                DXEngineLogger.FatalExceptionWithIdAndMessage(Logger, Id, "Initialize error", new Exception("Cannot create D3DDevice!"));
                throw new DeviceCreationException("Cannot create D3DDevice!");
            }

            // The capabilities are read from the new device before any helper is created. Later
            // code such as CreateSwapChain and GetUsedMultisamplingDescription reads
            // DeviceCapabilities and would fail if it were still null.
            DeviceCapabilities = new DeviceCapabilities(_device);

            EffectsManager = new EffectsManager();
            EffectsManager.InitializeResources(this);

            CommonStates = new CommonStates();
            CommonStates.InitializeResources(this); // This must be called AFTER InitializeDevice

            TextureCache = new TextureCache();
            TextureCache.InitializeResources(this); // This must be called AFTER InitializeDevice

            // Built last because it wraps ImmediateContext, which CreateDevice has only just
            // assigned.
            ImmediateContextStatesManager = new ContextStatesManager(this, ImmediateContext, name: "MainThread-ContextStatesManager");
        }

        private void CreateDevice()
        {
            // CreateDevice is only reached through InitializeDevice, which returns early when a
            // device exists, so this guard catches direct misuse from within the class.
            if (_device != null)
                throw new DXEngineException("Cannot call CreateDevice after the device was already created");


            IsDebugDevice = false;

            //Initialize DX11 device
            _device = CreateDevice(Configuration.DriverType, Configuration.Adapter, DXDiagnostics.CreateDebugDirectXDevice);
            
            if (_device != null)
            {
                // Reads the flags from the device that was actually created. The debug layer may
                // have been requested but dropped on retry, so this flag reflects reality rather
                // than DXDiagnostics.CreateDebugDirectXDevice.
                if ((_device.CreationFlags & DeviceCreationFlags.Debug) != 0)
                    IsDebugDevice = true;

                // Probed once here and cached. CreateSwapChain compares it against 1.2 and 1.4 to
                // choose the swap effect and the swap chain API.
                DXGIVersion = GetDXGIVersionFromDevice(_device);


                Adapter = Configuration.Adapter;
                if (Adapter == null)
                {
                    var dxgiDevice = _device.QueryInterface<SharpDX.DXGI.Device>();
                    if (dxgiDevice != null)
                    {
                        // When the configuration named no adapter, the adapter the driver actually
                        // chose is fetched as the parent of the device's DXGI interface, so
                        // DeviceId, DeviceDescription and IsRemoteDevice still have data to
                        // report.
                        Adapter = dxgiDevice.GetParent<Adapter1>();

                        dxgiDevice.Dispose(); // IMPORTANT - without this some memory will not be released properly
                        
                        // Marks the adapter as owned by this device, so Dispose will release it.
                        _isCreatedAdapter = true;
                    }
                }


                // The immediate context is taken from the new device and kept for the device's
                // lifetime. Dispose clears, flushes and disposes it before the device itself.
                ImmediateContext = _device.ImmediateContext;
            }
        }

        protected virtual Device CreateDevice(DriverType driverType, Adapter1 adapter, bool createDebugDevice)
        {
            // BgraSupport is always added to the flags, and Debug is added only when requested. A
            // debug request can still end with a non-debug device if the debug layer is not
            // installed.
            DeviceCreationFlags deviceCreationFlags;
            if (createDebugDevice)
                deviceCreationFlags = DeviceCreationFlags.Debug;
            else
                deviceCreationFlags = DeviceCreationFlags.None;

            // To support fonts correctly (correct colors), we need to add BGRASupport
            deviceCreationFlags = deviceCreationFlags | DeviceCreationFlags.BgraSupport;

            Device device = null;

            try
            {
                // A disposed adapter is replaced with null after a warning. The static
                // CreateDevice then picks the default adapter for the driver type instead of
                // failing on a dead COM object.
                if (adapter != null && adapter.IsDisposed)
                {
                    adapter = null;
                    DXEngineLogger.WarnWithId(Logger, Id, "Cannot use disposed adapter to create DirectX device");
                }


                device = CreateDevice(driverType, adapter, deviceCreationFlags, Configuration.SupportedFeatureLevels);
            }
            catch (SharpDXException ex)
            {
                // DXGI_ERROR_UNSUPPORTED means none of the configured feature levels is available.
                // This is reported as a dedicated exception carrying the requested levels, and no
                // retry is attempted.
                if (ex.ResultCode == SharpDX.DXGI.ResultCode.Unsupported.Result)
                {
                    DXEngineLogger.WarnFormatWithId(Logger, Id, "Device creation failed with DXGI_ERROR_UNSUPPORTED because required feature levels are not supported - ResultCode: 0x{0:X} ({1})", new object[] { ex.ResultCode, ex.Descriptor });


                    throw new FeatureLevelsNotSupportedException("Cannot create device - required feature levels are not supported", Configuration.SupportedFeatureLevels, ex);
                }


                if (createDebugDevice &&
                    (ex.ResultCode == Result.Fail.Result || ex.ResultCode == SharpDX.DXGI.ResultCode.SdkComponentMissing.Result))
                {
                    // Result.Fail = 0x80004005
                    // (int)SharpDX.DXGI.ResultCode.SdkComponentMissing = 0x887A002D

                    // Try again without DeviceCreationFlags.Debug
                    deviceCreationFlags &= ~DeviceCreationFlags.Debug;

                    // Second attempt with the same adapter and feature levels but without the
                    // Debug flag. The failure codes checked above are the ones produced when the
                    // debug layer is not installed.
                    try
                    {
                        device = CreateDevice(driverType, adapter, deviceCreationFlags, Configuration.SupportedFeatureLevels);
                    }
                    catch (SharpDXException ex2)
                    {
                        // The second failure replaces the first one, so the fatal log and the
                        // thrown exception below describe the last attempt.
                        device = null;
                        ex = ex2;
                    }

                    if (device != null)
                    {
                        DXEngineLogger.Warn(Logger, "Cannot create DirectX device with a debug layer! Device without debug layer was created. To use debug layer the Windows SDK needs to be installed on the machine (on Windows 10 instead of Windows SDK you need to add \"Graphics Tools\" in optional system features).");
                    }
                }


                // Reached when the failure was neither an unsupported feature level nor a
                // debug-layer problem, or when the retry without the debug layer also failed. In
                // both cases creation is logged as fatal and a DeviceCreationException wraps the
                // last SharpDXException.
                if (device == null) // if device was not created
                {
                    DXEngineLogger.FatalExceptionWithIdAndMessage(Logger, Id, 
                        string.Format("Device creation (driverType: {0}, adapter: {1}, creationFlags: {2}) failed with ResultCode: {3} ({4})", driverType, 
                                                                                                                                              (adapter == null) ? "<null>" : adapter.Description1.Description, 
                                                                                                                                              deviceCreationFlags, 
                                                                                                                                              ex.ResultCode, 
                                                                                                                                              ex.Descriptor), 
                                                                                                                                              ex);


                    throw new DeviceCreationException("Error creating device", ex);
                }
            }


            // Returns null only when the static CreateDevice returned null without throwing.
            // InitializeDevice turns that case into an exception.
            return device;
        }

        /// <summary>
        /// With no adapter, the driver type chooses the device, for example hardware or WARP. When
        /// an adapter is given, the adapter-based Device constructor is used and driverType is not
        /// passed.
        /// </summary>
        public static Device CreateDevice(DriverType driverType,
                            Adapter adapter,
                            DeviceCreationFlags deviceCreationFlags,
                            FeatureLevel[] featureLevels)
        {
            try
            {
                if (adapter == null)
                    return new Device(driverType, deviceCreationFlags, featureLevels);
                else
                    return new Device(adapter, deviceCreationFlags, featureLevels);
            }
            catch (SharpDXException ex)
            {
                // The retry applies only to E_INVALIDARG with a feature level array that contains
                // Level_11_1. Any other failure, or a null array, is rethrown unchanged by the
                // bare throw at the end.
                if (ex.ResultCode == Result.InvalidArg.Result &&
                    featureLevels != null &&
                    Array.IndexOf(featureLevels, FeatureLevel.Level_11_1) != -1)
                {
                    // When creating device with featureLevels array that includes Level_11_1, we get E_INVALIDARG.
                    // In this case we removed Level_11_1 from featureLevels and try creating the device again.

                    DXEngineLogger.Warn(Logger, string.Format("E_INVALIDARG error thrown when creating DirectX 11 device with featureLevels array that includes FeatureLevel_11_1 - used adapter: '{0}'", (adapter == null) ? "<null>" : adapter.Description.Description));

                    // Removes every occurrence of Level_11_1 and keeps the order of the rest. For
                    // example, {11_1, 11_0, 10_1} becomes {11_0, 10_1}.
                    FeatureLevel[] reducedFeatureLevels = featureLevels.Where(fl => fl != FeatureLevel.Level_11_1).ToArray();
                    // If 11_1 was the only requested level, nothing is left to try. The method
                    // returns null instead of throwing, and the caller must treat null as a failed
                    // creation.
                    if (reducedFeatureLevels.Length == 0)
                        return null;

                    if (adapter == null)
                        return new Device(driverType, deviceCreationFlags, reducedFeatureLevels);
                    else
                        return new Device(adapter, deviceCreationFlags, reducedFeatureLevels);
                }
                else
                {
                    throw;
                }
            }
        }


        /// <summary>
        /// GetDXGIVersionFromDevice
        /// </summary>
        /// <param name="device">device</param>
        /// <returns>System.Version</returns>
        private static Version GetDXGIVersionFromDevice(Device device)
        {
            // Probes for the newest DXGI device interface first and steps down. The first
            // interface the device supports decides the reported version: IDXGIDevice4 gives 1.4,
            // IDXGIDevice3 gives 1.3, IDXGIDevice2 gives 1.2, and none of them gives 1.1.
            var guid = SharpDX.Utilities.GetGuidFromType(typeof(SharpDX.DXGI.Device4));


            IntPtr comObject;
            Result queryInterfaceResult = ((IUnknown)device).QueryInterface(ref guid, out comObject);

            if (queryInterfaceResult == Result.Ok && comObject != IntPtr.Zero)
            {
                // A successful QueryInterface adds a COM reference to the returned pointer. The
                // pointer is only needed as proof of support, so the reference is released at once
                // to keep the device's reference count balanced.
                Marshal.Release(comObject);
                return new Version(1, 4);
            }


            // Try Device3
            guid = SharpDX.Utilities.GetGuidFromType(typeof(SharpDX.DXGI.Device3));
            queryInterfaceResult = ((IUnknown)device).QueryInterface(ref guid, out comObject);
            
            if (queryInterfaceResult == Result.Ok && comObject != IntPtr.Zero)
            {
                Marshal.Release(comObject);
                return new Version(1, 3);
            }


            // Try Device2
            guid = SharpDX.Utilities.GetGuidFromType(typeof(SharpDX.DXGI.Device2));
            queryInterfaceResult = ((IUnknown)device).QueryInterface(ref guid, out comObject);
            
            if (queryInterfaceResult == Result.Ok && comObject != IntPtr.Zero)
            {
                Marshal.Release(comObject);
                return new Version(1, 2);
            }


            // we have only Device instance which means we are using DXGI 1.1
            return new Version(1, 1);
        }

        /// <summary>
        /// Creates a new DXScene class and InitializeSwapChain and returns it
        /// </summary>
        /// <param name="hWnd">window handle</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="preferedMultisampleCount">preferedMultisampleCount</param>
        /// <param name="dpiScaleX">current device scale factor</param>
        /// <param name="dpiScaleY">current device scale factor</param>
        /// <returns>DXScene</returns>
        public DXScene CreateDXSceneWithSwapChain(IntPtr hWnd, int width, int height, int preferedMultisampleCount, int supersamplingCount = 1, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f, string sceneName = null)
        {
            var dxScene = new DXScene(this, sceneName);
            dxScene.InitializeSwapChain(hWnd, width, height, preferedMultisampleCount, supersamplingCount, dpiScaleX, dpiScaleY);
            return dxScene;
        }

        /// <summary>
        /// Creates a new DXScene class and InitializeBackBuffer and returns it
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="preferedMultisampleCount">preferedMultisampleCount</param>
        /// <param name="dpiScaleX">current device scaling in X direction</param>
        /// <param name="dpiScaleY">current device scaling in Y direction</param>
        /// <returns>DXScene</returns>
        public DXScene CreateDXSceneWithBackBuffer(int width, int height, int preferedMultisampleCount, int supersamplingCount = 1, float dpiScaleX = 1.0f, float dpiScaleY = 1.0f, string sceneName = null)
        {
            var dxScene = new DXScene(this, sceneName);
            dxScene.InitializeBackBuffer(width, height, preferedMultisampleCount, supersamplingCount, dpiScaleX, dpiScaleY);
            return dxScene;
        }

        public DXScene CreateDXSceneWithBackBuffer(int width, int height, int preferedMultisampleCount, int supersamplingCount, float dpiScaleX, float dpiScaleY, bool createBackBufferShaderResourceView, string sceneName = null)
        {
            // Same as the shorter overload, except that CreateBackBufferShaderResourceView is set
            // in the object initializer, so it is already in place when InitializeBackBuffer runs.
            var dxScene = new DXScene(this, sceneName) { CreateBackBufferShaderResourceView = createBackBufferShaderResourceView };
            dxScene.InitializeBackBuffer(width, height, preferedMultisampleCount, supersamplingCount, dpiScaleX, dpiScaleY);
            return dxScene;
        }

        /// <summary>
        /// CreateSwapChain
        /// </summary>
        /// <param name="hWnd">hWnd</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <returns>SwapChain</returns>
        public SwapChain CreateSwapChain(IntPtr hWnd, int width, int height, SampleDescription sampleDescription)
        {
            // For callers that do not need to know which swap effect was actually chosen.
            SwapEffect usedSwapEffect;
            return CreateSwapChain(hWnd, width, height, sampleDescription, out usedSwapEffect);
        }

        /// <summary>
        /// CreateSwapChain
        /// </summary>
        /// <param name="hWnd">hWnd</param>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="usedSwapEffect">usedSwapEffect</param>
        /// <returns>SwapChain</returns>
        public SwapChain CreateSwapChain(IntPtr hWnd, int width, int height, SampleDescription sampleDescription, out SwapEffect usedSwapEffect)
        {
            // Requires InitializeDevice, both for the device and for DeviceCapabilities, which is
            // read further down.
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            int bufferCount;
            // The flip models need newer DXGI versions: FlipDiscard needs 1.4 and FlipSequential
            // needs 1.2. They also get two buffers. Without the required version, the code falls
            // back to Discard with one buffer. For example, with the default FlipDiscard on a DXGI
            // 1.3 device, the result is Discard with bufferCount 1.
            if (StandardSwapEffect == SwapEffect.FlipDiscard)
            {
                if (DXGIVersion >= new Version(1, 4))
                {
                    bufferCount = 2;
                    usedSwapEffect = SwapEffect.FlipDiscard;
                }
                else
                {
                    bufferCount = 1;
                    usedSwapEffect = SwapEffect.Discard;
                }
            }
            else if (StandardSwapEffect == SwapEffect.FlipSequential)
            {
                if (DXGIVersion >= new Version(1, 2))
                {
                    bufferCount = 2;
                    usedSwapEffect = SwapEffect.FlipSequential;
                }
                else
                {
                    bufferCount = 1;
                    usedSwapEffect = SwapEffect.Discard;
                }
            }
            else
            {
                // Any other StandardSwapEffect, such as Discard or Sequential, is used as given
                // with a single buffer.
                bufferCount = 1;
                usedSwapEffect = StandardSwapEffect;
            }


            SharpDX.DXGI.Device dxgiDevice = _device.QueryInterface<SharpDX.DXGI.Device>();
            if (dxgiDevice == null)
                throw new Exception("Failed to create DXGIDevice from device!");


            // The adapter is needed because the DXGI factory that creates the swap chain is
            // obtained as its parent.
            Adapter1 dxgiAdapter = dxgiDevice.GetParent<Adapter1>();
            if (dxgiAdapter == null)
                throw new Exception("Failed to create DXGIAdapter1 from DXGIDevice!");


            SwapChain swapChain = null;
            Factory1 dxgiFactory = null;

            // The SwapChain1 API is used only with DXGI 1.2 or newer and a feature level above
            // 11_0. Otherwise, or if this attempt throws, the older SwapChainDescription path
            // below builds the swap chain.
            if (DXGIVersion >= new Version(1, 2) && DeviceCapabilities.FeatureLevel > FeatureLevel.Level_11_0)
            {
                try
                {
                    var dxgiFactory2 = dxgiAdapter.GetParent<Factory2>();
                    if (dxgiFactory2 == null)
                        throw new Exception("Failed to create DXGIFactory2 from DXGIAdapter1!");


                    var swapChainDescription1 = new SwapChainDescription1()
                                                {
                                                    BufferCount = bufferCount,
                                                    Width       = width,
                                                    Height      = height,
                                                    Format      = StandardBufferFormat,
                                                    AlphaMode   = AlphaMode.Unspecified,
                                                    SampleDescription = sampleDescription,
                                                    SwapEffect        = usedSwapEffect,
                                                    Scaling           = Scaling.None,
                                                    Usage             = Usage.RenderTargetOutput,
                                                    Flags             = SwapChainFlags.None,
                                                };
                    
                    // The background color is set to opaque black right after the swap chain is
                    // created.
                    swapChain = new SwapChain1(dxgiFactory2, _device, hWnd, ref swapChainDescription1, null, null)
                                    {
                                        BackgroundColor = new RawColor4(0f, 0f, 0f, 1.0f)
                                    };

                    dxgiFactory = dxgiFactory2;
                }
                catch (Exception ex)
                {
                    // This can happen on Windows 7 - throws an exception: unsupported format (DXGI_FORMAT_B8G8R8A8_UNORM)
                    swapChain = null;
                    dxgiFactory = null;

                    // When SwapChain1 creation fails, the effect is downgraded to Discard, so the
                    // legacy path below and the caller reading usedSwapEffect both see the effect
                    // actually used.
                    usedSwapEffect = SwapEffect.Discard;

                    DXEngineLogger.ErrorFormatWithId(Logger, Id, "Error crating SwapChain1. Creating SwapChain instead.", new object[] { ex });
                }
            }


            if (swapChain == null)
            {
                // Legacy path: a windowed swap chain with a 60/1 refresh rate in its mode
                // description, using the same buffer count, format, sample description and swap
                // effect chosen above.
                dxgiFactory = dxgiAdapter.GetParent<Factory1>();
                if (dxgiFactory == null)
                    throw new Exception("Failed to create DXGIFactory1 from DXGIAdapter1!");


                var swapChainDescription = new SwapChainDescription()
                                            {
                                                BufferCount       = bufferCount,
                                                ModeDescription   = new ModeDescription(width, height, new Rational(60, 1), StandardBufferFormat),
                                                Usage             = Usage.RenderTargetOutput,
                                                Flags             = SwapChainFlags.None,
                                                OutputHandle      = hWnd,
                                                SampleDescription = sampleDescription,
                                                SwapEffect        = usedSwapEffect,
                                                IsWindowed        = true
                                            };

                swapChain = new SwapChain(dxgiFactory, _device, swapChainDescription);
            }

            // IgnoreAll tells DXGI not to watch the window's message queue, so DXGI does not
            // handle window keystrokes itself, such as Alt+Enter for fullscreen.
            dxgiFactory.MakeWindowAssociation(hWnd, WindowAssociationFlags.IgnoreAll);
            // The intermediate DXGI factory, adapter and device wrappers are released here. The
            // returned swap chain belongs to the caller, who must dispose it.
            dxgiFactory.Dispose();
            dxgiAdapter.Dispose();
            dxgiDevice.Dispose();

            return swapChain;
        }

        /// <summary>
        /// CreateTexture2D
        /// </summary>
        /// <param name="backBufferDescription">backBufferDescription</param>
        /// <returns>Texture2D</returns>
        public Texture2D CreateTexture2D(Texture2DDescription backBufferDescription)
        {
            // Checks only the upper bound. For example, a 20000 x 100 description throws
            // DXEngineException before Direct3D is called, while 16384 x 16384 passes.
            if (backBufferDescription.Width > MaxTextureDimension || backBufferDescription.Height > MaxTextureDimension)
                throw new DXEngineException(String.Format("Exceeding max texture dimension {0} x {1} (max dimension: {2})", backBufferDescription.Width, backBufferDescription.Height, MaxTextureDimension));
            
            return new Texture2D(_device, backBufferDescription);
        }


        /// <summary>
        /// CreateTexture2D
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="isRenderTarget">isRenderTarget</param>
        /// <param name="isSharedResource">isSharedResource</param>
        /// <param name="isStagingTexture">isStagingTexture</param>
        /// <returns>Texture2D</returns>
        public Texture2D CreateTexture2D(int width, int height, SampleDescription sampleDescription, bool isRenderTarget, bool isSharedResource, bool isStagingTexture)
        {
            // Uses StandardBufferFormat and no shader-resource binding, and delegates to the full
            // overload, which also applies the size check.
            return CreateTexture2D(width, height, sampleDescription, isRenderTarget, isSharedResource, isStagingTexture, isShaderResource: false, format: StandardBufferFormat);
        }


        /// <summary>
        /// CreateTexture2D
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="isRenderTarget">isRenderTarget</param>
        /// <param name="isSharedResource">isSharedResource</param>
        /// <param name="isStagingTexture">isStagingTexture</param>
        /// <param name="isShaderResource">isShaderResource</param>
        /// <param name="format">format</param>
        /// <returns>Texture2D</returns>
        public Texture2D CreateTexture2D(int width, int height, SampleDescription sampleDescription, bool isRenderTarget, bool isSharedResource, bool isStagingTexture, bool isShaderResource, Format format)
        {
            Texture2DDescription description = CreateTexture2DDescription(width, height, sampleDescription, isRenderTarget, isSharedResource, isStagingTexture, isShaderResource, format);
            return CreateTexture2D(description);
        }

        /// <summary>
        /// CreateTexture2D
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="createRenderTarget">createRenderTarget</param>
        /// <param name="createAsShared">createAsShared</param>
        /// <param name="createAsCPUReadTexture">createAsCPUReadTexture</param>
        /// <returns>Texture2DDescription</returns>
        public Texture2DDescription CreateTexture2DDescription(int width, int height, SampleDescription sampleDescription, bool createRenderTarget, bool createAsShared, bool createAsCPUReadTexture)
        {
            // Same defaults as the shorter CreateTexture2D overload: no shader-resource binding
            // and StandardBufferFormat.
            return CreateTexture2DDescription(width, height, sampleDescription, createRenderTarget, createAsShared, createAsCPUReadTexture, isShaderResource: false, format: StandardBufferFormat);
        }

        /// <summary>
        /// CreateTexture2D
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="createRenderTarget">createRenderTarget</param>
        /// <param name="createAsShared">createAsShared</param>
        /// <param name="createAsCPUReadTexture">createAsCPUReadTexture</param>
        /// <param name="isShaderResource">isShaderResource</param>
        /// <param name="format">format</param>
        /// <returns>Texture2D</returns>
        public virtual Texture2DDescription CreateTexture2DDescription(int width, int height, SampleDescription sampleDescription, bool createRenderTarget, bool createAsShared, bool createAsCPUReadTexture, bool isShaderResource, Format format)
        {
            // Always describes a single texture with one mip level. Usage, CPU access and bind
            // flags are filled in below according to the requested kind of texture.
            var surfaceDesc = new Texture2DDescription
                                {
                                    ArraySize     = 1,
                                    Format        = format,
                                    MipLevels     = 1,
                                    OptionFlags   = ResourceOptionFlags.None,
                                    SampleDescription = sampleDescription,
                                    Width         = width,
                                    Height        = height,
                                    BindFlags = BindFlags.None,
                                };

            // A staging texture gets CPU read access and keeps BindFlags None, because staging
            // resources cannot be bound to the pipeline. The render-target, shader-resource and
            // shared options are therefore ignored in this case.
            if (createAsCPUReadTexture)
            {
                surfaceDesc.Usage          = ResourceUsage.Staging;
                surfaceDesc.CpuAccessFlags = CpuAccessFlags.Read;
            }
            else
            {
                surfaceDesc.Usage = ResourceUsage.Default;
                surfaceDesc.CpuAccessFlags = CpuAccessFlags.None;


                if (createRenderTarget)
                    surfaceDesc.BindFlags |= BindFlags.RenderTarget;

                if (isShaderResource)
                    surfaceDesc.BindFlags |= BindFlags.ShaderResource;

                if (createAsShared)
                {
                    // A shared texture overwrites the bind flags chosen above rather than adding
                    // to them. It becomes RenderTarget plus ShaderResource, except a multisampled
                    // texture below feature level 10_0, which gets RenderTarget only.
                    surfaceDesc.OptionFlags = ResourceOptionFlags.Shared;

                    // See remark in https://msdn.microsoft.com/en-us/library/windows/desktop/ff471333(v=vs.85).aspx
                    if (sampleDescription.Count > 1 && Device.FeatureLevel < FeatureLevel.Level_10_0)
                        surfaceDesc.BindFlags = BindFlags.RenderTarget;
                    else
                        surfaceDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
                }
            }

            return surfaceDesc;
        }

        /// <summary>
        /// CreateDepthStencilView
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="name">depth stencil buffer name</param>
        /// <returns>DepthStencilView</returns>
        public DepthStencilView CreateDepthStencilView(int width, int height, SampleDescription sampleDescription, string name = "DepthStencilBuffer")
        {
            Format format;

            // Chooses the 16-bit depth format below feature level 10_0 and 32-bit float otherwise,
            // then delegates to the overload that takes an explicit format. This requires an
            // initialized device, because _device is read directly.
            if (_device.FeatureLevel < FeatureLevel.Level_10_0)
                format = Format.D16_UNorm;
            else
                format = Format.D32_Float;

            return CreateDepthStencilView(width, height, sampleDescription, format, name);
        }


        /// <summary>
        /// CreateDepthStencilView
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="format">format</param>
        /// <param name="name">depth stencil buffer name</param>
        /// <returns>DepthStencilView</returns>
        public DepthStencilView CreateDepthStencilView(int width, int height, SampleDescription sampleDescription, Format format, string name = "DepthStencilBuffer")
        {
            Texture2D depthSurface = CreateDepthStencilBuffer(width, height, sampleDescription, format);


            var depthStencilViewDesc = new DepthStencilViewDescription { Format = format };

            // The view dimension must match the texture: a sample count of 1 gives a plain
            // Texture2D view, and any higher count gives a multisampled view.
            if (sampleDescription.Count == 1)
                depthStencilViewDesc.Dimension = DepthStencilViewDimension.Texture2D;
            else
                depthStencilViewDesc.Dimension = DepthStencilViewDimension.Texture2DMultisampled;

            var depthStencilView = new DepthStencilView(Device, depthSurface, depthStencilViewDesc);

            if (IsDebugDevice && name != null)
            {
                // Avoids doubling the suffix in debug names. "DepthStencilBuffer" names the
                // texture "DepthStencilBuffer" and the view "DepthStencilBufferView", while
                // "Shadow" gives "ShadowBuffer" and "ShadowView".
                if (name.Contains("Buffer"))
                {
                    depthSurface.DebugName = name;
                    depthStencilView.DebugName = name + "View";
                }
                else
                {
                    depthSurface.DebugName = name + "Buffer";
                    depthStencilView.DebugName = name + "View";
                }
            }
            

            // In Direct3D a view holds its own reference to its resource, so releasing this local
            // texture wrapper leaves the depth buffer alive for as long as the returned view
            // exists.
            depthSurface.Dispose();

            return depthStencilView;
        }
        
        /// <summary>
        /// CreateDepthStencilBuffer
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        /// <param name="sampleDescription">sampleDescription</param>
        /// <param name="format">format</param>
        /// <returns>Texture2D</returns>
        public virtual Texture2D CreateDepthStencilBuffer(int width, int height, SampleDescription sampleDescription, Format format)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            if (width > MaxTextureDimension || height > MaxTextureDimension)
                throw new DXEngineException(String.Format("Exceeding max texture dimension {0} x {1} (max dimension: {2})", width, height, MaxTextureDimension));


            // The texture is bindable only as a depth-stencil target, with no CPU access and a
            // single mip level. Format and size come from the arguments.
            Texture2DDescription depthSurfaceDesc = new Texture2DDescription
            {
                ArraySize = 1,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = 1,
                OptionFlags = ResourceOptionFlags.None,
                SampleDescription = sampleDescription,
                Usage = ResourceUsage.Default
            };

            depthSurfaceDesc.Format = format;
            depthSurfaceDesc.Width  = width;
            depthSurfaceDesc.Height = height;

            return new Texture2D(_device, depthSurfaceDesc);
        }

        /// <summary>
        /// CreateConstantBuffer
        /// </summary>
        /// <param name="bufferSize">bufferSize</param>
        /// <param name="constantBufferName">constant buffer name</param>
        /// <returns>Buffer</returns>
        public Buffer CreateConstantBuffer(int bufferSize, string constantBufferName = null)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            //Size of the constant buffer must be a multiple of 16
            int calcBufferSize = (bufferSize + 15) & 0x7FFFFFF0;

            // SizeInBytes is rounded up to the next multiple of 16, because constant buffer sizes
            // must be multiples of 16 bytes. For example, 20 becomes (20 + 15) & 0x7FFFFFF0 = 32,
            // 16 stays 16, and 0 stays 0.
            var bufferDescription = new BufferDescription
                                    {
                                        SizeInBytes = calcBufferSize,
                                        Usage = ResourceUsage.Default,
                                        BindFlags = BindFlags.ConstantBuffer,
                                        CpuAccessFlags = CpuAccessFlags.None,
                                        OptionFlags = ResourceOptionFlags.None,
                                        StructureByteStride = 0
                                    };

            var buffer = new Buffer(_device, bufferDescription);
            
            // Debug names are assigned only on a debug device, where they appear in debug-layer
            // messages and in live-object reports.
            if (IsDebugDevice && constantBufferName != null)
                buffer.DebugName = constantBufferName;

            return buffer;
        }

        /// <summary>
        /// CreateBlendState
        /// </summary>
        /// <param name="sourceBlend">sourceBlend</param>
        /// <param name="destinationBlend">destinationBlend</param>
        /// <returns>BlendState</returns>
        public BlendState CreateBlendState(BlendOption sourceBlend, BlendOption destinationBlend)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            var descr = BlendStateDescription.Default();

            // The pair One/Zero means the source simply replaces the destination, so blending is
            // switched off for that case. Every other pair enables blending on the first render
            // target.
            descr.RenderTarget[0].IsBlendEnabled = !(sourceBlend == BlendOption.One && destinationBlend == BlendOption.Zero);

            descr.RenderTarget[0].SourceBlend = sourceBlend;
            descr.RenderTarget[0].DestinationBlend = destinationBlend;
            // The alpha channel uses the same source and destination factors as the color
            // channels.
            descr.RenderTarget[0].SourceAlphaBlend = sourceBlend;
            descr.RenderTarget[0].DestinationAlphaBlend = destinationBlend;

            return CreateBlendState(descr);
        }

        /// <summary>
        /// CreateBlendState
        /// </summary>
        /// <param name="blendStateDesc">blendStateDesc</param>
        /// <returns>BlendState</returns>
        public BlendState CreateBlendState(BlendStateDescription blendStateDesc)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            return new BlendState(_device, blendStateDesc);
        }

        /// <summary>
        /// CreateRasterizerState
        /// </summary>
        /// <param name="cullMode">cullMode</param>
        /// <param name="fillMode">fillMode</param>
        /// <param name="enableMultisample">enableMultisample</param>
        /// <param name="isFrontCounterClockwise">isFrontCounterClockwise</param>
        /// <returns>RasterizerState</returns>
        public RasterizerState CreateRasterizerState(CullMode cullMode, FillMode fillMode, bool enableMultisample = true, bool isFrontCounterClockwise = false)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            var rasterDesc = new RasterizerStateDescription()
                                {
                                    CullMode              = cullMode,
                                    FillMode              = fillMode,
                                    IsMultisampleEnabled    = enableMultisample,
                                    IsFrontCounterClockwise = isFrontCounterClockwise,
                                    DepthBias             = 0,
                                    SlopeScaledDepthBias  = 0.0f,
                                    DepthBiasClamp        = 0.0f,
                                    IsDepthClipEnabled      = true,
                                    IsScissorEnabled        = false,
                                    IsAntialiasedLineEnabled = false
                                };

            return new RasterizerState(_device, rasterDesc);
        }

        /// <summary>
        /// CreateDepthStencilState
        /// </summary>
        /// <param name="depthEnable">depthEnable</param>
        /// <param name="depthWriteEnable">depthWriteEnable</param>
        /// <returns>DepthStencilState</returns>
        public DepthStencilState CreateDepthStencilState(bool depthEnable, bool depthWriteEnable)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");


            // Depth testing uses LessEqual, so a fragment at exactly the stored depth still
            // passes. Stencil testing is disabled, which leaves the stencil masks and operations
            // inactive.
            var depthDesc = new DepthStencilStateDescription
                                {
                                    IsDepthEnabled = depthEnable,
                                    
                                    DepthWriteMask = depthWriteEnable ? DepthWriteMask.All : DepthWriteMask.Zero,
                                    DepthComparison = Comparison.LessEqual,
                                    IsStencilEnabled = false,
                                    StencilReadMask = 0xff,
                                    StencilWriteMask = 0xff,
                                    FrontFace =
                                        {
                                            Comparison = Comparison.Always,
                                            DepthFailOperation = StencilOperation.Keep,
                                            FailOperation = StencilOperation.Keep,
                                            PassOperation = StencilOperation.Keep
                                        }
                                };

            // The back-face stencil settings are copied from the front face so that both faces are
            // configured the same way.
            depthDesc.BackFace = depthDesc.FrontFace;

            return new DepthStencilState(_device, depthDesc);
        }

        /// <summary>
        /// CreateSamplerState
        /// </summary>
        /// <param name="filter">texture filtering</param>
        /// <param name="addressMode">texture address mode</param>
        /// <param name="maximumAnisotropy">maximum anisotropy (based on DeviceCapabilities.MaxDeviceMaxAnisotropy) default value is 4</param>
        /// <returns>SamplerState</returns>
        public SamplerState CreateSamplerState(Filter filter, TextureAddressMode addressMode, int maximumAnisotropy = 4)
        {
            if (_device == null)
                throw new Exception("device is null. Call InitializeDevice before calling other methods");

            // The LOD range from float.MinValue to float.MaxValue places no clamp on mip
            // selection. Direct3D uses the anisotropy value only with anisotropic filters and the
            // border color only with the Border address mode.
            var samplerDesc = new SamplerStateDescription
                              {
                                  Filter = filter,
                                  AddressU       = addressMode,
                                  AddressV       = addressMode,
                                  AddressW       = addressMode,
                                  MinimumLod     = float.MinValue,
                                  MaximumLod     = float.MaxValue,
                                  MipLodBias     = 0.0f,
                                  MaximumAnisotropy = maximumAnisotropy, // Remark: using 16 for anisotropic filtering can cause very long texture loading
                                  ComparisonFunction = Comparison.Never,
                                  BorderColor    = Color.Black
                              };

            return new SamplerState(_device, samplerDesc);
        }

        // Checks which adapter DXEngine is using
        // returns true if hardware driver type is used with no adapter set or with
        // the first adapter from the SharpDX.DXGI.Factory.Adapters1 list
        public bool IsUsingDefaultSystemAdapter()
        {
            if (this.Device == null)
                throw new DXEngineException("Cannot call IsUsingDefaultSystemAdapter before the DXDevice is initialized");


            // Any driver type other than hardware, such as WARP or reference, never counts as the
            // default system adapter.
            if (Configuration.DriverType != DriverType.Hardware)
                return false;

            var configurationAdapter = Configuration.Adapter;
            if (configurationAdapter == null) // Configuration.Adapter is null - main system adapter is used
                return true;


            // The first adapter's LUID is cached in a static field. Enumeration happens only the
            // first time, and every adapter returned is disposed right away because only the LUID
            // is needed.
            if (_adapterLuid == 0) // we need to find the main system adapter
            {
                // While we got the list of all system adapters, _adapterLuid is set to LUID of the main adapter
                var systemAdapters = GetAllSystemAdapters();

                foreach (Adapter1 systemAdapter in systemAdapters)
                    systemAdapter.Dispose(); // Dispose all adapters
            }


            // Adapters are compared by LUID rather than by object identity, because the configured
            // adapter and the enumerated ones are separate wrappers.
            return (Configuration.Adapter.Description1.Luid == _adapterLuid);
        }

        public SampleDescription GetUsedMultisamplingDescription(int multisampleCount)
        {
            SampleDescription usedMultisamplingDescription;

            // Only the counts 2, 4, 8 and 16 are honoured, and only when the device supports some
            // multisampling. Any other request, such as 0, 1 or 3, gives no multisampling.
            if (multisampleCount != 0 && DeviceCapabilities.MaxSupportedMultisamplingCount != 0 &&
                (multisampleCount == 2 ||
                multisampleCount == 4 ||
                multisampleCount == 8 ||
                multisampleCount == 16))
            {
                if (DeviceCapabilities.MaxSupportedMultisamplingCount < multisampleCount)
                {
                    // If the request exceeds what the device supports, for example 8 with a
                    // maximum of 4, the last entry of SampleDescriptions is used.
                    usedMultisamplingDescription = DeviceCapabilities.SampleDescriptions[DeviceCapabilities.SampleDescriptions.Length - 1]; // Get the max supported multisampling
                }
                else
                {
                    // If no supported description has exactly the requested count, the result
                    // stays at a single sample rather than a nearby count.
                    usedMultisamplingDescription = NoMultisamplingSampleDescription;

                    foreach (SampleDescription sampleDescription in DeviceCapabilities.SampleDescriptions)
                    {
                        if (sampleDescription.Count == multisampleCount)
                        {
                            usedMultisamplingDescription = sampleDescription;
                            break;
                        }
                    }
                }
            }
            else
            {
                usedMultisamplingDescription = NoMultisamplingSampleDescription;
            }

            return usedMultisamplingDescription;
        }

        private void TryReportLiveDeviceObjects()
        {
            // Live-object reporting exists only on a debug device, so the method does nothing for
            // any other device.
            if (_device == null || !IsDebugDevice)
                return;

            try
            {
                // Any failure while creating the debug interface or writing the report is
                // swallowed, so reporting can never interrupt Dispose.
                using (var d3dDebug = new DeviceDebug(_device))
                {
                    d3dDebug.ReportLiveDeviceObjects(ReportingLevel.Detail);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets a boolean indicating whether at least one DXScene is registered with the device
        /// </summary>
        /// <returns>bool</returns>
        public bool IsAnyDXSceneRegistered()
        {
            // Returns false after Dispose, because the scene list is set to null there.
            return _dxScenes != null && _dxScenes.Count > 0;
        }

        /// <summary>
        /// RegisterScene adds the DXScene to the scenes that are using this DXDevice
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        internal void RegisterScene(DXScene dxScene)
        {
            // Adding a scene that is already in the list has no effect, so each scene appears in
            // the list at most once.
            if (!_dxScenes.Contains(dxScene))
                _dxScenes.Add(dxScene);
        }

        /// <summary>
        /// UnregisterScene removes the DXScene from the scenes that are using this DXDevice and returns true when other scenes are still registered
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        /// <returns>bool</returns>
        internal bool UnregisterScene(DXScene dxScene)
        {
            if (_dxScenes == null)
                return false;

            // Removing a scene that is not in the list has no effect. The return value reports
            // whether any other scenes are still using this device, and it is false once the list
            // has been released by Dispose.
            _dxScenes.Remove(dxScene);

            return _dxScenes.Count > 0;
        }

        internal int GetSceneCount()
        {
            if (_dxScenes != null)
                return _dxScenes.Count;

            return 0;
        }

        /// <summary>
        /// GetAllSystemAdapters method returns all dxgi adapters on the system.
        /// </summary>
        /// <returns></returns>
        public static Adapter1[] GetAllSystemAdapters()
        {
            Adapter1[] adapters;
            Factory1 dxgiFactory = null;

            try
            {
                // A temporary DXGI 1.1 factory is created only to enumerate the adapters. It is
                // disposed in the finally block below whether or not enumeration succeeds.
                dxgiFactory = new Factory1();
            }
            catch (Exception ex)
            {
                DXEngineLogger.ErrorException(Logger, "Error creating DXGI 1.1 Factory", ex);

                throw new DXEngineException("Error creating DXGI 1.1 Factory", ex);
            }


            try
            {
                adapters = dxgiFactory.Adapters1;
            }
            catch (Exception ex)
            {
                DXEngineLogger.ErrorException(Logger, "Error getting adapters from DXGI Factory", ex);

                throw new DXEngineException("Error getting adapters from DXGI Factory", ex);
            }
            finally
            {
                if (dxgiFactory != null)
                    dxgiFactory.Dispose();
            }

            
            // As a side effect, the first adapter's LUID is cached for
            // IsUsingDefaultSystemAdapter. An empty or null result leaves the cached value
            // unchanged.
            if (adapters != null && adapters.Length > 0)
                _adapterLuid = adapters[0].Description1.Luid;
            
            // The returned adapters belong to the caller, who must dispose each of them.
            return adapters;
        }

        internal DXEngineException CreateAndLogException(object source, long hr, string message, Exception innerException = null)
        {
            // Builds and logs the exception but does not throw it. The caller decides whether to
            // throw the returned value.
            var exception = new DXEngineException(message, innerException);
            LogError(source, 0L, message, exception);

            return exception;
        }

        internal void LogError(object source, long hr, string message, Exception exception)
        {
            DXEngineLogger.ErrorExceptionWithId(source, hr, message, exception);
        }

        /// <summary>
        /// This method can be used to resister any IDisposable object (much like calling this.RegisterDisposable method from a DXResource class).
        /// <para>When this object is than disposed (see this.Dispose), the disposable parameter will also be disposed.</para>
        /// </summary>
        public void DisposeWithDXDevice(IDisposable disposable)
        {
            // The object is disposed at the start of this device's Dispose, when disposing is
            // true, before the scenes and helpers are torn down.
            disposables.Add(disposable);
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose call returns immediately, so resources are never released twice.
            if (IsDisposed)
                return;


            try
            {
                if (disposing)
                {
                    // Resources held by other managed objects are released only on an explicit
                    // Dispose. When the finalizer runs, those objects may already be finalized, so
                    // only the native device part in the finally block is handled.
                    disposables.Dispose();

                    if (ResourcesCache != null)
                    {
                        ResourcesCache.Dispose();
                        ResourcesCache = null;
                    }

                    if (BackgroundThreadsManager != null)
                    {
                        BackgroundThreadsManager.Dispose();
                        BackgroundThreadsManager = null;
                    }

                    if (_dxScenes != null)
                    {
                        // Dispose all DXScenes that are still connected
                        for (int i = _dxScenes.Count - 1; i >= 0; i--)
                        {
                            // Scenes are visited from the end of the list, so the remaining
                            // indices stay valid even if disposing a scene removes it from this
                            // list. Every scene still registered at this point is logged as a
                            // warning before it is disposed.
                            var dxScene = _dxScenes[i];

                            if (string.IsNullOrEmpty(dxScene.Name))
                                DXEngineLogger.WarnWithId(Logger, Id, "DXScene was not disposed before DXDevice is disposed!");
                            else
                                DXEngineLogger.WarnFormatWithId(Logger, Id, "DXScene with name '{0}' was not disposed before DXDevice is disposed!", new object[] { dxScene.Name });
                            
                            dxScene.Dispose();
                        }

                        _dxScenes.Clear();
                        _dxScenes = null;
                    }


                    if (ImmediateContextStatesManager != null)
                    {
                        ImmediateContextStatesManager.Dispose();
                        ImmediateContextStatesManager = null;
                    }
                    

                    if (EffectsManager != null)
                    {
                        EffectsManager.Dispose();
                        EffectsManager = null;
                    }

                    if (TextureCache != null)
                    {
                        TextureCache.Dispose();
                        TextureCache = null;
                    }

                    if (CommonStates != null)
                    {
                        CommonStates.Dispose();
                        CommonStates = null;
                    }

                    // The adapter is released only if this device obtained it. An adapter supplied
                    // through the configuration is left for its owner.
                    if (Adapter != null && _isCreatedAdapter)
                    {
                        Adapter.Dispose();
                        Adapter = null;
                        _isCreatedAdapter = false;
                    }


                    // The live-object report runs after every helper has been released and while
                    // the device is still alive, so what it lists is whatever remains referenced.
                    if (IsDebugDevice && DXDiagnostics.ReportLiveDeviceObjectsOnDispose && _device != null && !_device.IsDisposed)
                        TryReportLiveDeviceObjects();
                }
            }
            finally
            {
                // Dispose objects that must be disposed even when this object is disposed from the finalizer
                try
                {
                    // This block runs even when disposing is false or an earlier step threw. Each
                    // of its failures is swallowed so that base.Dispose is still reached.
                    if (_device != null)
                    {
                        if (_device.NativePointer != IntPtr.Zero)
                        {
                            try
                            {
                                if (ImmediateContext != null)
                                {
                                    // Clearing state unbinds every resource from the immediate
                                    // context, and flushing submits queued commands. Both happen
                                    // before the context and device are released.
                                    ImmediateContext.ClearState();
                                    ImmediateContext.Flush();
                                    ImmediateContext.Dispose();
                                    ImmediateContext = null;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }


                        // The handler is copied into a local before the null check so that a
                        // concurrent unsubscribe cannot make it null between the check and the
                        // call. The handler receives null as its EventArgs.
                        EventHandler<EventArgs> eventHandler = _beforeDeviceDisposed;
                        if (eventHandler != null)
                            eventHandler(this, null);


                        IsDebugDevice = false;
                        // Reset to version 0.0, so DXGI version checks made after disposal no
                        // longer report a real version.
                        DXGIVersion = new Version();

                        _device.Dispose();
                        _device = null;
                    }
                }
                catch (Exception)
                {
                }


                // Called inside the finally block so that the base class's disposal runs even if
                // the steps above failed.
                base.Dispose(disposing);
            }
        }
    }
}
