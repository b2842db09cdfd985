using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DXDiagnostics is a static class that defines logging, resource tracking and d3d compiler flags.
    /// </summary>
    public static class DXDiagnostics
    {
        /// <summary>
        /// Holds the debug interface once DXGIGetDebugInterface1 succeeds; while it is null, frame
        /// capture requests are ignored.
        /// </summary>
        private static GraphicsAnalysisInterop.IDXGraphicsAnalysis _graphicsAnalysis;
        private static bool _isCollectingStatistics;
        private static bool _createDebugDirectXDevice;
        private static bool _reportLiveDeviceObjectsOnDispose;
        private static LogLevels _logLevel;
        private static string _logFileName;
        private static bool _isWritingLogToOutput;
        private static Action<LogLevels, string> _logAction;
        private static bool _isResourceTrackingEnabled;
        private static bool _isD3DPerformanceEventGroupingEnabled;

        /// <summary>
        /// Gets or sets the flag if IDXScene is collecting statistics about rendering (RenderStatistics).
        /// </summary>
        public static bool IsCollectingStatistics
        {
            get { return _isCollectingStatistics; }
            set { _isCollectingStatistics = value; }
        }

        /// <summary>
        /// A flag that defines if DirectX device should be created with DeviceCreationFlags.Debug
        /// </summary>
        /// <remarks>
        /// This property should be changed before a DirectX device is created and before an instance to DXScene is created.
        /// </remarks>
        public static bool CreateDebugDirectXDevice
        {
            get { return _createDebugDirectXDevice; }
            set { _createDebugDirectXDevice = value; }
        }

        /// <summary>
        /// Gets or sets the flag if the DXEngine will generate a report to the Output window when the DXResource is not disposed when DXScene is disposed.
        /// </summary>
        /// <remarks>
        /// This flag should be set to false for production (release) application to prevent an exception in that case.
        /// <para>
        /// This flag is read only after the DxDevice is created (first created DXScene is initialized).
        /// </para>
        /// </remarks>
        public static bool ReportLiveDeviceObjectsOnDispose
        {
            get { return _reportLiveDeviceObjectsOnDispose; }
            set { _reportLiveDeviceObjectsOnDispose = value; }
        }

        /// <summary>
        /// Gets or sets the logging level for logging event from the DXEngine. Default is LogLevel.Error.
        /// </summary>
        public static LogLevels LogLevel
        {
            get { return _logLevel; }
            set { _logLevel = value; }
        }

        /// <summary>
        /// Gets or set the fileName where DXEngine log entries will be written.
        /// </summary>
        public static string LogFileName
        {
            get { return _logFileName; }
            set { _logFileName = value; }
        }

        /// <summary>
        /// Gets or sets a value if DXEngiine log entries are written to the Visual Studio Output window. Default is true.
        /// </summary>
        public static bool IsWritingLogToOutput
        {
            get { return _isWritingLogToOutput; }
            set { _isWritingLogToOutput = value; }
        }

        /// <summary>
        /// Gets or sets the LogAction that is called when the DXEngine wants to log a message. Default is null.
        /// </summary>
        /// <remarks>
        /// This enables using an external logging engine.
        /// </remarks>
        public static Action<LogLevels, string> LogAction
        {
            get { return _logAction; }
            set { _logAction = value; }
        }

        /// <summary>
        /// Gets or sets the flag if the DXResources (starting with version 4.2) are tracked.
        /// </summary>
        /// <remarks>
        /// When this flag is set to true then all the new created DXResources are added to an internal list. 
        /// When the DXResource is disposed it is removed from the list.
        /// <para>
        /// The tracked resources can be analized with the resource tracker UI control: <see cref="DXResourceTracker"/>
        /// </para>
        /// <para>
        /// Keep in mind that the DXResource tracking uses a lot of memory because the all the DXResources will get a string 
        /// property with call stack to see who created the DXResource (this call stack is written to the CreationStackTracke property).
        /// </para>
        /// </remarks>
        public static bool IsResourceTrackingEnabled
        {
            get { return _isResourceTrackingEnabled; }
            set
            {
                // Returns early when the value is unchanged, so StartTrackingResources and
                // StopTrackingResources are never called twice in a row.
                if (_isResourceTrackingEnabled == value)
                    return;

                if (value)
                    DXResourceBase.ResourcesTracker.StartTrackingResources();
                else
                    DXResourceBase.ResourcesTracker.StopTrackingResources();

                // The field is set only after the tracker call returns, so if that call throws,
                // the flag still matches the tracker state.
                _isResourceTrackingEnabled = value;
            }
        }

        /// <summary>
        /// IsD3DPerformanceEventGroupingEnabled can be used to disable grouping of the rendering events. 
        /// In this case no additional d3d events are send to the profiling tool like PIX.
        /// </summary>
        public static bool IsD3DPerformanceEventGroupingEnabled
        {
            get { return _isD3DPerformanceEventGroupingEnabled; }
            set { _isD3DPerformanceEventGroupingEnabled = value; }
        }

        /// <summary>
        /// Returns a text report about the currently created resources.
        /// </summary>
        /// <param name="showFullTypeName">When true the type name will include the full include the namespace.</param>
        /// <returns>text report about the currently created resources</returns>
        public static string GetTrackedResourcesReport(bool showFullTypeName = true)
        {
            return DXResourceBase.ResourcesTracker.GetTrackedResourcesReport(showFullTypeName);
        }

        /// <summary>
        /// A weak reference, so this static field does not keep a closed view and its device
        /// resources alive.
        /// </summary>
        private static WeakReference _currentDXView;

        /// <summary>
        /// Gets or sets the WeakReference of current DXView
        /// </summary>
        public static object CurrentDXView
        {
            get
            {
                if (_currentDXView == null)
                    return null;

                // Target becomes null once the view has been collected; the stale reference is
                // then cleared, so later reads return null at once.
                object currentView = _currentDXView.Target;
                if (currentView == null)
                    _currentDXView = null;

                return currentView;
            }
            set
            {
                if (value == null)
                    _currentDXView = null;
                else
                    _currentDXView = new WeakReference(value);
            }
        }

        /// <summary>
        /// Sets the defaults in the static constructor, so they apply before any property is first
        /// read. IsResourceTrackingEnabled is set to false while the field is already false, so the
        /// setter returns early and does not call the tracker.
        /// </summary>
        static DXDiagnostics()
        {
            CreateDebugDirectXDevice = false;
            ReportLiveDeviceObjectsOnDispose = true;
            IsResourceTrackingEnabled = false;

            IsCollectingStatistics = false;
            LogLevel = LogLevels.Error;
            IsWritingLogToOutput = true;
            LogFileName = null;
        }

        /// <summary>
        /// Captures the entire next frame.
        /// </summary>
        /// <param name="dxScene">IDXScene to capture</param>
        /// <returns>True if GraphicsAnalysis is supported, otherwise false.</returns>
        public static bool CaptureNextFrame(DXScene dxScene)
        {
            if (dxScene == null)
                throw new ArgumentNullException("dxScene");

            // The HRESULT is kept only for the warning text; success is judged by whether the
            // interface was obtained.
            int hr = CheckGraphicsAnalysisSupport();
            if (_graphicsAnalysis == null)
            {
                DXEngineLogger.Warn(DXScene.Logger, string.Format("CaptureNextFrame not possible because IDXGraphicsAnalysis interface is not supported - HRESULT: {0:X}", hr));
                return false;
            }

            // capture next frame
            dxScene.pixEventsPending = true;
            return true;
        }

        /// <summary>
        /// Detects whether the target device supports the IDXGraphicsAnalysis interface, 
        /// which programmatically triggers a frame capture of Direct3D 11 calls. 
        /// You can use this check to determine whether to expose frame-capture functionality 
        /// in your app, and include a way for users to enable this functionality.
        /// </summary>
        /// <returns>True if the CaptureNextFrame method is supported, otherwise false.</returns>
        /// <remarks>
        /// The IDXGraphicsAnalysis interface is supported on Windows 8 and newer operating systems.
        /// The CheckGraphicsAnalysisSupport method is called again when this method is called.
        /// IsCaptureFrameSupported actually calls the CheckGraphicsAnalysisSupport method.
        /// </remarks>
        public static bool IsCaptureFrameSupported()
        {
            Version osVersion = Environment.OSVersion.Version;
            // Version 6.2 or higher is required. For example, 6.1 returns false, while 6.2 and
            // 10.0 go on to the interface check.
            if (osVersion.Major < 6 || (osVersion.Major == 6 && osVersion.Minor < 2)) // Windows v6.2 is Windows 8
                return false;

            CheckGraphicsAnalysisSupport();
            return (_graphicsAnalysis != null);
        }

        /// <summary>
        /// Returns 0 when the interface is already cached. Otherwise it returns the HRESULT of the
        /// query, or -1 when the native call throws (for example when the entry point is missing).
        /// A failed query is retried on every call because nothing is cached.
        /// </summary>
        private static int CheckGraphicsAnalysisSupport()
        {
            if (_graphicsAnalysis != null)
                return 0; // Already checked

            try
            {
                var riid = new Guid("9f251514-9d4d-4902-9d60-18988ab7d4b5");

                IntPtr unknownObject;
                int hr = NativeMethods.DXGIGetDebugInterface1(0, ref riid, out unknownObject);
                // The interface is wrapped only when hr is 0; any other code leaves the field
                // null, and the caller treats that as unsupported.
                if (hr == 0)
                {
                    _graphicsAnalysis = (GraphicsAnalysisInterop.IDXGraphicsAnalysis)Marshal.GetObjectForIUnknown(unknownObject);
                }

                return hr;
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Does nothing when capture is unsupported, so rendering code can call BeginCapture and
        /// EndCapture without checking support first.
        /// </summary>
        internal static void BeginCapture()
        {
            if (_graphicsAnalysis != null)
                _graphicsAnalysis.BeginCapture();
        }

        internal static void EndCapture()
        {
            if (_graphicsAnalysis != null)
                _graphicsAnalysis.EndCapture();
        }
        

        /// <summary>
        /// LogLevels defines the logging levels for the DXEngine
        /// </summary>
        public enum LogLevels
        {
            /// <summary>
            /// Ordered by value, so the order of the members is significant wherever levels are
            /// compared.
            /// </summary>
            None,
            Warn,
            Error,
            Fatal
        }
    }
}
