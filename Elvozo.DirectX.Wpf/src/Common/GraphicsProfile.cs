using System;
using SharpDX.Direct3D;

namespace Elvozo.DirectX
{
    /// <summary>
    /// GraphicsProfile defines how a DXView is rendered: with DirectX on hardware, with DirectX software rendering (WARP) or with WPF 3D,
    /// and with which multisampling, supersampling, shader quality and texture filtering.
    /// DXView.GraphicsProfiles is a list of profiles; the first one that can be initialized is used.
    /// </summary>
    public class GraphicsProfile
    {
        public enum DriverTypes
        {
            DirectXHardware,
            DirectXSoftware,
            Wpf3D
        }

        public static readonly GraphicsProfile NormalQualityHardwareRendering =
            new GraphicsProfile("NormalQualityHardwareRendering", DriverTypes.DirectXHardware, ShaderQuality.Normal, preferedMultisampleCount: 4, supersamplingCount: 1, textureFiltering: TextureFilteringTypes.Anisotropic_x4);

        public static readonly GraphicsProfile NormalQualitySoftwareRendering =
            new GraphicsProfile("NormalQualitySoftwareRendering", DriverTypes.DirectXSoftware, ShaderQuality.Low, preferedMultisampleCount: 0, supersamplingCount: 1, textureFiltering: TextureFilteringTypes.Bilinear);

        public static readonly GraphicsProfile Wpf3D =
            new GraphicsProfile("Wpf3D", DriverTypes.Wpf3D, ShaderQuality.Normal, preferedMultisampleCount: 0, supersamplingCount: 1, textureFiltering: TextureFilteringTypes.Bilinear);

        public string Name { get; private set; }

        public DriverTypes DriverType { get; private set; }

        public ShaderQuality ShaderQuality { get; private set; }

        /// <summary>Multisample count that is used when the device supports it (0 or 1 for no multisampling).</summary>
        public int PreferedMultisampleCount { get; private set; }

        /// <summary>Number of rendered pixels for each final pixel (1 for no supersampling).</summary>
        public int SupersamplingCount { get; private set; }

        public TextureFilteringTypes TextureFiltering { get; private set; }

        /// <summary>Feature levels the device must support (null for the defaults of DXDeviceConfiguration).</summary>
        public FeatureLevel[] SupportedFeatureLevels { get; private set; }

        public GraphicsProfile(string name, DriverTypes driverType, ShaderQuality shaderQuality, int preferedMultisampleCount, int supersamplingCount, TextureFilteringTypes textureFiltering, FeatureLevel[] supportedFeatureLevels = null)
        {
            if (supersamplingCount < 1)
                throw new ArgumentOutOfRangeException(nameof(supersamplingCount));

            Name = name;
            DriverType = driverType;
            ShaderQuality = shaderQuality;
            PreferedMultisampleCount = preferedMultisampleCount;
            SupersamplingCount = supersamplingCount;
            TextureFiltering = textureFiltering;
            SupportedFeatureLevels = supportedFeatureLevels;
        }

        /// <summary>
        /// Returns the DXDeviceConfiguration used to create the DXDevice for this profile (Wpf3D profile does not create a device).
        /// </summary>
        public DXDeviceConfiguration GetDXDeviceConfiguration()
        {
            if (DriverType == DriverTypes.Wpf3D)
                throw new InvalidOperationException("Wpf3D GraphicsProfile does not use a DXDevice");

            // The configuration keeps its default feature levels when SupportedFeatureLevels is null
            return new DXDeviceConfiguration(DriverType == DriverTypes.DirectXSoftware ? SharpDX.Direct3D.DriverType.Warp : SharpDX.Direct3D.DriverType.Hardware,
                                             adapter: null, supportedFeatureLevels: SupportedFeatureLevels);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public enum GraphicsProfileRejectedReason
    {
        RequiredFeatureLevelNotSupported,
        ExceptionWhenCreatingDevice
    }

    public class GraphicsProfileRejectedEventArgs : EventArgs
    {
        public GraphicsProfile GraphicsProfile { get; private set; }

        public GraphicsProfileRejectedReason RejectedReason { get; private set; }

        public Exception Exception { get; private set; }

        public GraphicsProfileRejectedEventArgs(GraphicsProfile graphicsProfile, GraphicsProfileRejectedReason rejectedReason, Exception exception)
        {
            GraphicsProfile = graphicsProfile;
            RejectedReason = rejectedReason;
            Exception = exception;
        }
    }
}
