using System;
using System.Collections.Generic;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DeviceCapabilities holds capabilities of the graphics adapter for the specified device (or adapter).
    /// DeviceCapabilities properties:
    /// <para>- IsDirectX11Supported</para>
    /// <para>- FeatureLevel</para>
    /// <para>- MaxSupportedMultisamplingCount</para>
    /// <para>- Is32BitIndexBufferSupported (for working with large number of indices - more that 65535)</para>
    /// </summary>
    public class DeviceCapabilities
    {
        /// <summary>
        /// This is never assigned, so the logger always receives null as its source object.
        /// </summary>
        static readonly object TraceHelper;

        /// <summary>
        /// Gets all supported features (from 9_1 to 11_1).
        /// </summary>
        /// <value>All feature levels.</value>
        public static readonly FeatureLevel[] AllFeatureLevels = new[]
        {
            FeatureLevel.Level_9_1,
            FeatureLevel.Level_9_2,
            FeatureLevel.Level_9_3,
            FeatureLevel.Level_10_0,
            FeatureLevel.Level_10_1,
            FeatureLevel.Level_11_0,
            FeatureLevel.Level_11_1
        };

        /// <summary>
        /// Gets a value indicating whether this instance is DirectX 11 is supported for the device.
        /// </summary>
        public bool IsDirectX11Supported { get; private set; }

        /// <summary>
        /// Gets the feature level.
        /// </summary>
        /// <value>The feature level.</value>
        public FeatureLevel FeatureLevel { get; private set; }

        /// <summary>
        /// Gets the maximum supported multisampling count.
        /// </summary>
        public int MaxSupportedMultisamplingCount { get; private set; }


        /// <summary>
        /// Gets a value indicating whether supports 32 bit index buffer.
        /// 32-bit index buffer is required if number of vertices is larger than 65535. 
        /// </summary>
        public bool Is32BitIndexBufferSupported { get; private set; }



        /// <summary>
        /// Gets the last error that returned if the device cannot be created.
        /// </summary>
        public Exception LastError { get; private set; }

        /// <summary>
        /// Contains all the multisampling values that the device supports.
        /// Null if no device has been checked.
        /// </summary>
        SampleDescription[] _multisampleDescriptions;
        internal SampleDescription[] SampleDescriptions { get { return _multisampleDescriptions; } private set { _multisampleDescriptions = value; } }



        /// <summary>
        /// Gets a DeviceCapabilities class that holds the values of a software graphics device.
        /// </summary>
        public static readonly DeviceCapabilities SoftwareDeviceCapabilities;


        /// <summary>
        /// Queries the device capabilities of the default device.
        /// The method internally creates a new DirectX 11 device from the default adapter and then queries it for the capabilities.
        /// For better performance it is recomended to use existing device (or the one that will be used for rendering) and check its capabilities by calling QueryDevice method.
        /// </summary>
        public static DeviceCapabilities QueryDefaultDevice()
        {
            // A null adapter lets device creation pick the default adapter.
            return QueryAdapter(adapter: null);
        }


        /// <summary>
        /// QueryDevice creates a new instance of DeviceCapabilities and initializes it
        /// based on the values in the passed <see cref="Device"/>.
        /// </summary>
        /// <param name="device">Device that are to be queried for capabilities.</param>
        /// <returns>DeviceCapabilities that has values initialized based on the passed device.</returns>
        public static DeviceCapabilities QueryDevice(Device device)
        {
            var deviceCapabilities = new DeviceCapabilities();
            deviceCapabilities.Initialize(device);

            return deviceCapabilities;
        }


        /// <summary>
        /// QueryAdapter returns a hardware capabilities from an adapter that will form the basis of a device.
        /// </summary>
        public static DeviceCapabilities QueryAdapter(SharpDX.DXGI.Adapter adapter)
        {
            var deviceCapabilities = new DeviceCapabilities();
            Device device = null;

            try
            {
                // The temporary device is created without the debug flag and disposed in finally,
                // so this query is costly per call.
                device = DXDevice.CreateDevice(DriverType.Hardware, adapter, DeviceCreationFlags.None, AllFeatureLevels);
                if (device != null)
                    deviceCapabilities.Initialize(device);
            }
            catch (Exception ex)
            {
                DXEngineLogger.Error(TraceHelper, string.Format("DeviceCapabilities: cannot create DirectX 11 device from '{0}' adapter: {1}", adapter != null ? adapter.Description.Description : "<null>", ex.Message));
                // Failure is reported through IsDirectX11Supported and LastError instead of
                // throwing.
                deviceCapabilities.IsDirectX11Supported = false;
                deviceCapabilities.LastError = ex;
            }
            finally
            {
                if (device != null)
                    device.Dispose();
            }

            return deviceCapabilities;
        }



        private DeviceCapabilities()
        {
        }

        /// <summary>
        /// Creates a new DeviceCapabilities class based on the settings in the passed device.
        /// </summary>
        /// <param name="device">The device that is used for initialization of the values in this class.</param>
        public DeviceCapabilities(Device device)
        {
            Initialize(device);
        }

        /// <summary>
        /// Creates a new DeviceCapabilities class based on the settings in the passed adapter.
        /// </summary>
        /// <param name="adapter">The adapter that is used for initialization of the values in this class.</param>
        public DeviceCapabilities(SharpDX.DXGI.Adapter adapter)
        {
            try
            {
                using (var device = DXDevice.CreateDevice(DriverType.Hardware, adapter, DeviceCreationFlags.None, AllFeatureLevels))
                {
                    if (device != null)
                        Initialize(device);
                }
            }
            catch (Exception ex)
            {
                DXEngineLogger.ErrorException(TraceHelper, "Cannot create DirectX 11 device: " + ex.Message, ex);
                IsDirectX11Supported = false;
                LastError = ex;
            }
        }


        private void Initialize(Device device)
        {
            if (device == null)
            {
                DXEngineLogger.Fatal(TraceHelper, "DeviceCapabilities error - device is null");
                throw new ArgumentNullException("device", "device is null.");
            }

            LastError = null;

            try
            {
                FeatureLevel = device.FeatureLevel;
                // The array is ascending by sample count, so the last entry is the maximum; null
                // means even 2x is unsupported, giving 0.
                SampleDescriptions = GetAvailableMultisampleDescriptions(device);

                if (SampleDescriptions == null)
                    MaxSupportedMultisamplingCount = 0;
                else
                    MaxSupportedMultisamplingCount = SampleDescriptions[SampleDescriptions.Length - 1].Count;

                
                // Check if device supports 32-bit index buffer
                var supportFlags = device.CheckFormatSupport(Format.R32_UInt);
                // R32_UInt buffer support is used as the test for 32-bit index buffers.
                if ((supportFlags & FormatSupport.Buffer) != 0)
                    Is32BitIndexBufferSupported = true;
                else
                    Is32BitIndexBufferSupported = false;

                IsDirectX11Supported = true;
            }
            catch (Exception ex)
            {
                DXEngineLogger.ErrorException(TraceHelper, "Cannot check DirectX 11 device: " + ex.Message, ex);
                IsDirectX11Supported = false;
                LastError = ex;
            }
        }
        

        /// <summary>
        /// Gets the available multisample descriptions supported by the device.
        /// </summary>
        /// <param name="device">Device</param>
        /// <returns>SampleDescription[]</returns>
        private static SampleDescription[] GetAvailableMultisampleDescriptions(Device device)
        {
            List <SampleDescription> availableSampleDesc = null;

            // Counts 2, 4, 8 and 16 are probed, doubling each time; the loop stops at the first
            // unsupported count, so a gap hides higher counts.
            for (var i = 2; i <= 16; i <<= 1)
            {
                int numberOfQualityLevels;

                try
                {
                    numberOfQualityLevels = device.CheckMultisampleQualityLevels(DXDevice.StandardBufferFormat, i);
                }
                catch (Exception)
                {
                    numberOfQualityLevels = 0;
                }

                // if quality level is 0, then initialing swap chain would fail
                if (numberOfQualityLevels == 0)
                    break;


                if (availableSampleDesc == null)
                    availableSampleDesc = new List<SampleDescription>();

                // Quality levels are indexed from 0, so the highest usable quality is count minus
                // 1.
                availableSampleDesc.Add(new SampleDescription(i, numberOfQualityLevels - 1));
            }

            if (availableSampleDesc == null)
                return null;

            return availableSampleDesc.ToArray();
        }
    }
}
