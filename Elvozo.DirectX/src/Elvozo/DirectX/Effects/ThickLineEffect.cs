/*
 * Draws line geometry as screen-space thick lines with Direct3D 11 through SharpDX. For each
 * material it picks one vertex, geometry and pixel shader variant and fills the constant buffers
 * that variant reads. OnInitializeResources records the device and creates the constant buffers.
 * OnApplyPerFrameSettings must then run each frame: it caches the device context, state manager,
 * camera matrix, viewport size, DPI scale and supersampling factor, and ApplyMaterial reads those
 * cached values for every object. The IfNeeded methods load shader variants lazily from the
 * device's EffectsManager and keep them in wrapper fields until they are released. When geometry
 * shaders are turned off or the feature level is below 10_0, no geometry shader is set and only
 * the vertex and pixel stages are used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

using Elvozo;
using Elvozo.DirectX;

using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// ThickLineEffect is an Effect class that can be used to draw thick lines.
    /// </summary>
    public class ThickLineEffect : Effect
    {
        /// <summary>
        /// Line pattern value that is used when no line pattern is set.
        /// </summary>
        public const int NoPatternLinePattern = 65535;

        /// <summary>
        /// ThickLineEffect name
        /// </summary>
        public const string EffectName = "ThickLineEffect";

        #region Private buffers fields
        /// <summary>
        /// Reuses the shadow camera layout to carry the camera ViewProjection, the camera position
        /// in LightPosition and the far plane distance in DepthBias. Only the bias vertex shaders
        /// read it, from vertex constant slot 1.
        /// </summary>
        private LightPacker.ShadowCameraData _thickLinePerFrameCameraConstantsStruct;
        private Buffer _thickLinePerFrameCameraConstantsBuffer = null;



        /// <summary>
        /// Constants for the vertex shader without depth bias: one world-view-projection matrix of
        /// 16 floats, 64 bytes, already a multiple of 16 as Direct3D 11 constant buffers require.
        /// </summary>
        private struct NoBiasVertexConstants
        {
            public SharpDX.Matrix ViewProjectionMatrix;

            /// <summary>
            /// Each Size constant is passed to CreateConstantBuffer and must equal the struct's
            /// byte layout; changing the fields means updating Size and the shader together.
            /// </summary>
            public const int Size = 64;
        }
        /// <summary>
        /// Reused for every object; ApplyMaterial overwrites the matrix before each upload.
        /// </summary>
        private NoBiasVertexConstants _thickLine_NoBias_PerVertexDataStruct;
        private Buffer _thickLine_NoBias_PerVertexDataConstantsBuffer = null;



        /// <summary>
        /// Layout for the depth-bias vertex shaders: the 64-byte matrix, viewport width at 64 and
        /// height at 68, then two pad floats that round the buffer up to 80 bytes, five 16-byte
        /// registers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private struct BiasVertexConstants
        {
            [FieldOffset(0)]
            public SharpDX.Matrix ViewProjection;

            [FieldOffset(64)]
            public float ViewportWidth;

            [FieldOffset(68)]
            public float ViewportHeight;

            [FieldOffset(72)]
            private float pad1;

            [FieldOffset(76)]
            private float pad2;

            public const int Size = 80;
        }
        private BiasVertexConstants _thickLine_PerVertexDataStruct;
        private Buffer _thickLine_PerVertexDataConstantsBuffer = null;




        /// <summary>
        /// Geometry constants for plain lines, wireframe and polylines. ThicknessFactor already
        /// includes DPI scale and supersampling (see ApplyLineGeometryShader), then the screen size
        /// follows, and one pad float brings 12 bytes up to 16.
        /// </summary>
        private struct GeometryConstants
        {
            public float ThicknessFactor;
            public float ScreenWidth;
            public float ScreenHeight;

            private float pad1;

            public const int Size = 16;
        }
        private GeometryConstants _thickLineGeometryShader_PerFrameCameraConstantsStruct;
        private Buffer _thickLineGeometryShader_PerFrameCameraConstantsBuffer = null;



        /// <summary>
        /// Four floats that fill one 16-byte register; bound to geometry slot 1 alongside
        /// GeometryConstants on slot 0.
        /// </summary>
        private struct PolyLineGeometryConstants
        {
            public float ViewportWidth;
            public float ViewportHeight;
            public float DpiScale;
            public float SupersamplingFactor;

            public const int Size = 16;
        }
        private PolyLineGeometryConstants _thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct;
        private Buffer _thickLinePolyLineGeometryShader_PerFrameCameraConstantsBuffer = null;




        /// <summary>
        /// Line color as one float4 register; when alpha is below 1 the color arrives already
        /// premultiplied by alpha.
        /// </summary>
        private struct PixelConstants
        {
            public Color4 Color;

            public const int Size = 16;
        }
        private PixelConstants _thickLinePixelShader_PerFrameCameraConstantsStruct;
        private Buffer _thickLinePixelShader_PerFrameCameraConstantsBuffer = null;



        /// <summary>
        /// Unlike GeometryConstants, this carries the raw thickness and the DPI and supersampling
        /// factors as separate values; five floats plus three pads give 32 bytes.
        /// </summary>
        private struct PatternGeometryConstants
        {
            public float Thickness;
            public float ViewportWidth;
            public float ViewportHeight;
            public float DpiScale;
            public float SupersamplingFactor;

            private float pad1;
            private float pad2;
            private float pad3;

            public const int Size = 32;
        }
        private PatternGeometryConstants _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern;
        private Buffer _thickLineGeometryShader_PerFrameCameraConstantsBufferWithPattern = null;



        /// <summary>
        /// Color fills the first register; the pattern integer and three pads fill the second, 32
        /// bytes in all.
        /// </summary>
        private struct PatternPixelConstants
        {
            public Color4 Color;

            public int PatternValue;

            private float pad2;
            private float pad3;
            private float pad4;

            public const int Size = 32;
        }
        private PatternPixelConstants _thickLinePixelShader_PerFrameCameraConstantsStructWithPattern;
        private Buffer _thickLinePixelShader_PerFrameCameraConstantsBufferWithPattern = null;




        /// <summary>
        /// Cap constants for outlines of up to four points. Eight setting floats fill the first two
        /// registers, the point count sits at 32, and the points follow as float2 pairs. Vertex0 at
        /// 36 ends at 44, so it stays inside the register that starts at 32; Vertex1 starts the
        /// next register at 48.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 80)]
        private struct CapGeometryConstants
        {
            [FieldOffset(0)]
            public float Thickness;

            [FieldOffset(4)]
            public float ViewportWidth;

            [FieldOffset(8)]
            public float ViewportHeight;

            [FieldOffset(12)]
            public float DpiScale;

            [FieldOffset(16)]
            public float SupersamplingFactor;

            [FieldOffset(20)]
            public float StartCapLength;

            [FieldOffset(24)]
            public float EndCapLength;

            [FieldOffset(28)]
            public float CapScale;

            [FieldOffset(32)]
            public int OutlinePointsCount;

            [FieldOffset(36)]
            public Vector2 Vertex0;

            [FieldOffset(48)]
            public Vector2 Vertex1;

            [FieldOffset(56)]
            public Vector2 Vertex2;

            [FieldOffset(64)]
            public Vector2 Vertex3;

            /// <summary>
            /// The pads at 72 and 76 round the size up to 80 bytes, five registers.
            /// </summary>
            [FieldOffset(72)]
            private float pad1;

            [FieldOffset(76)]
            private float pad2;

            public const int Size = 80;
        }
        private CapGeometryConstants _thickLineCap4Shader_PerFrameConstantStruct;
        private Buffer _thickLineCap4Shader_PerFrameConstantsBuffer = null;



        /// <summary>
        /// OutlinePointsCount ends at 36 and OutlinePoints starts at 48. OutlinePoints is 64 floats,
        /// or 256 bytes, so it ends at 48 + 256 = 304, which is a multiple of 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 304)]
        private unsafe struct LineCapConstants
        {
            [FieldOffset(0)]
            public float Thickness;

            [FieldOffset(4)]
            public float ViewportWidth;

            [FieldOffset(8)]
            public float ViewportHeight;

            [FieldOffset(12)]
            public float DpiScale;

            [FieldOffset(16)]
            public float SupersamplingFactor;

            [FieldOffset(20)]
            public float StartCapLength;

            [FieldOffset(24)]
            public float EndCapLength;

            [FieldOffset(28)]
            public float CapScale;

            [FieldOffset(32)]
            public int OutlinePointsCount;

            /// <summary>
            /// Sixteen points, each stored as four floats so that every point takes one full
            /// register; ApplyLineCapGeometryShader fills them.
            /// </summary>
            [FieldOffset(48)]
            public fixed float OutlinePoints[64];

            public const int Size = 304;
        }
        private LineCapConstants _thickLineCap16Shader_PerFrameConstantStruct;
        private Buffer _thickLineCap16Shader_PerFrameConstantsBuffer = null;

        #endregion

        #region Private fields
        private static readonly object _log;

        /// <summary>
        /// Joined with the geometry shader names in InitializeLineGeometryShaderIfNeeded; the
        /// vertex and pixel shader paths spell the prefix out in full.
        /// </summary>
        private const string ShaderPathPrefix = "ThickLineEffect.";

        /// <summary>
        /// Set in OnInitializeResources and used by every lazy buffer and shader creation and by
        /// the common state lookups; null after Dispose.
        /// </summary>
        private DXDevice _parentDXDevice;
        
        /// <summary>
        /// Captured from the RenderingContext at each OnApplyPerFrameSettings. ApplyMaterial
        /// returns at once while _contextStatesManager is still null.
        /// </summary>
        private DeviceContext _deviceContext;
        private ContextStatesManager _contextStatesManager;


        /// <summary>
        /// Position-only elements for the no-bias and bias vertex shaders; the per-vertex color
        /// elements add a COLOR stream read from vertex buffer slot 1.
        /// </summary>
        private InputElement[] _bufferInputElements; // Single position
        private InputElement[] _bufferInputElementsWithPositionColor;


        /// <summary>
        /// Each vertex shader wrapper is loaded on first need and paired with the input layout
        /// returned by the same GetVertexShader call.
        /// </summary>
        private SharedDXResourceWrapper<VertexShader> _thickLine_NoBias_VertexShaderWrapper;
        private SharedDXResourceWrapper<InputLayout> _thickLine_NoBias_InputLayout;

        private SharedDXResourceWrapper<VertexShader> _thickLine_WithBias_VertexShaderWrapper;
        private SharedDXResourceWrapper<InputLayout> _thickLine_WithBias_InputLayout;

        private SharedDXResourceWrapper<VertexShader> _thickLine_WithBiasAndPerVertexColor_VertexShaderWrapper;
        private SharedDXResourceWrapper<InputLayout> _thickLine_WithBiasAndPerVertexColor_InputLayout;


        /// <summary>
        /// Ten geometry shader variants. ApplyLineGeometryShader chooses among eight of them by
        /// wireframe, polyline, pattern and per-position color, and ApplyLineCapGeometryShader uses
        /// the two cap shaders.
        /// </summary>
        private SharedDXResourceWrapper<GeometryShader> _thickLineGeometryShaderWrapper;
        private SharedDXResourceWrapper<GeometryShader> _thickLineWithPatternGeometryShaderWrapper;

        private SharedDXResourceWrapper<GeometryShader> _thickWireframeGeometryShaderWrapper;
        private SharedDXResourceWrapper<GeometryShader> _thickWireframeWithPatternGeometryShaderWrapper;

        private SharedDXResourceWrapper<GeometryShader> _thickPolyLineGeometryShaderWrapper;
        private SharedDXResourceWrapper<GeometryShader> _thickPolyLineWithPerPositionColorGeometryShaderWrapper;

        private SharedDXResourceWrapper<GeometryShader> _thickLineWithPerPositionColorGeometryShaderWrapper;
        private SharedDXResourceWrapper<GeometryShader> _thickLineWithPerPositionColorAndPatternGeometryShaderWrapper;

        private SharedDXResourceWrapper<GeometryShader> _thickLineCap4GeometryShaderWrapper;
        private SharedDXResourceWrapper<GeometryShader> _thickLineCap16GeometryShaderWrapper;


        /// <summary>
        /// Four pixel shader variants, one for each pairing of per-position color and line pattern.
        /// </summary>
        private SharedDXResourceWrapper<PixelShader> _thickLine_PixelShaderWrapper;
        private SharedDXResourceWrapper<PixelShader> _thickLine_WithPerPixelColor_PixelShaderWrapper;
        private SharedDXResourceWrapper<PixelShader> _thickLine_WithPattern_PixelShaderWrapper;
        private SharedDXResourceWrapper<PixelShader> _thickLine_WithPerPixelColor_And_Pattern_PixelShaderWrapper;



        // The following variables are assigned to the values from DXScene at ApplyPerFrameSettings
        private Matrix _cameraViewProjectionMatrix; // store ViewProjection matrix from ApplyPerFrameSettings

        private Vector2[] _lineCap16StartPoint;
        private Vector2[] _lineCap16EndPoint;

        /// <summary>
        /// Captured each frame and copied into every geometry shader constant buffer that
        /// ApplyMaterial fills.
        /// </summary>
        private float _viewportWidth;
        private float _viewportHeight;
        private float _dpiScale;
        private float _renderTargetSupersamplingFactor;

        private bool _depthBiasReferenceMatrixIsSet;
        private bool _lineCap16_IsUsingPolylineGeometryShader;
        /// <summary>
        /// Scene default for antialiasing; a material that implements ILineRenderingTechnique can
        /// override it per object.
        /// </summary>
        private bool _isUsingAntialiasedEdges;


        private bool _useGeometryShader;
        /// <summary>
        /// True only when DXScene.UseGeometryShaderFor3DLines and UseGeometryShader were both true
        /// at frame start.
        /// </summary>
        private bool _useGeometryShader_ForStandardLines; // already checks if _useGeometryShader is also true

        /// <summary>
        /// Multiplies every material LineThickness before the thickness is sent to the geometry
        /// shaders.
        /// </summary>
        private float _globalWorldLineThicknessFactor;

        #endregion

        #region Constructors and SetDefaultValues
        /// <summary>
        /// Gets or sets a bool value that determines whenever a Geometry shader techniques are used to enhance the quality of rendered lines.
        /// 
        /// By default this value is set to true. 
        /// </summary>
        public bool UseGeometryShader { get { return _useGeometryShader; } set { _useGeometryShader = value; } }

        /// <summary>
        /// GlobalLineThicknessFactor specifies a factor by which the actual line thickness is multiplied to determine the line's final thickness (in device independent units where 1/96 of an inch is one device independent unit).
        /// 
        /// By default this value is 1.
        /// </summary>
        public float GlobalLineThicknessFactor { get { return _globalWorldLineThicknessFactor; } set { _globalWorldLineThicknessFactor = value; } }


        /// <summary>
        /// When set, GetRasterizerState returns it in place of both default wireframe states,
        /// whether antialiasing is on or off.
        /// </summary>
        private RasterizerState _customWireframeRasterizerState;

        /// <summary>
        /// CustomWireframeRasterizerState can be used to set a custom RasterizerState for this effect. 
        /// 
        /// By default the CustomWireframeRasterizerState is null and the DXEngine uses the CommonStates.WireframeCullNone or CommonStates.WireframeMultisampleCullNone rasterizer state.
        /// </summary>
        public RasterizerState CustomWireframeRasterizerState
        {
            get { return _customWireframeRasterizerState; }
            set
            {
                _customWireframeRasterizerState = value;
            }
        }



        /// <summary>
        /// When set, ApplyMaterial uses it even for transparent lines, which otherwise get
        /// PremultipliedAlphaBlend rather than Opaque.
        /// </summary>
        private BlendState _overrideBlendState;

        /// <summary>
        /// By default ThickLineEffect uses DXEngine.CommonState.OpaqueState to set the OutputMerger for the pipeline. In some rare cases we can use DXEngine.CommonStates.AlphaBlendState or a custom BlendState. In such cases we can set the OverrideBlendState.
        /// 
        /// The default value is null; in this case the DXEngine.CommonState.OpaqueState is used.
        /// </summary>
        public BlendState OverrideBlendState
        {
            get { return _overrideBlendState; }
            set { _overrideBlendState = value; }
        }



        /// <summary>
        /// The ThickLineEffect expects that the model has Position (single Vector3) in vertices.
        /// </summary>
        public override Elvozo.DirectX.InputLayoutType RequiredInputLayoutType
        {
            // Per-position colors are not part of this layout; IVertexColorMaterial supplies them
            // in a second vertex buffer that ApplyMaterial binds on slot 1.
            get { return InputLayoutType.Position; }
        }



        /// <summary>
        /// Initializes a new ThickLineEffect
        /// </summary>
        public ThickLineEffect()
            : this(ThickLineEffect.EffectName)
        { }

        /// <summary>
        /// Initializes a new ThickLineEffect
        /// </summary>
        /// <param name="effectName">Effect name</param>
        public ThickLineEffect(string effectName = ThickLineEffect.EffectName)
            : base(effectName)
        {
            // Geometry shaders are used only when this and DXScene.UseGeometryShaderFor3DLines are
            // both true.
            this.UseGeometryShader = true;

            // Input elements for the position-only vertex shaders.
            this._bufferInputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position);

            // POSITION comes from slot 0 and COLOR from slot 1, each at offset 0 of its own
            // buffer, so positions and colors stay in separate vertex buffers.
            this._bufferInputElementsWithPositionColor = new InputElement[]
            {
                new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32_Float, 0, 0),  // SharpDX.DXGI.Format.R32G32B32_Float
                new InputElement("COLOR", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 1) // SharpDX.DXGI.Format.R32G32B32A32_Float
            };


            // Initialize default values
            _thickLine_NoBias_PerVertexDataStruct = new NoBiasVertexConstants();

            this._thickLine_PerVertexDataStruct = new BiasVertexConstants();

            // A factor of 1 leaves material thicknesses unchanged.
            this.GlobalLineThicknessFactor = 1;
        }
        #endregion

        #region OnInitializeResources
        /// <summary>
        /// OnInitializeResources method - this method is mostly called from DXDevice when the effect is added with .AddDXResource
        /// </summary>
        /// <param name="dxDevice">DXDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized) // Initialize resources only once
                return;

            // Stored first because InitializeShaderResources and every later lazy initializer
            // create their buffers and shaders through _parentDXDevice.
            _parentDXDevice = dxDevice;

            // Initialize ThickLine shader
            InitializeShaderResources();
        }

        /// <summary>
        /// Creates the constant buffers, not the shaders. Each block runs only when its buffer is
        /// null, so a repeated call fills in only the missing buffers and keeps the existing ones.
        /// </summary>
        private void InitializeShaderResources()
        {
            if (_thickLinePerFrameCameraConstantsBuffer == null)
            {
                _thickLinePerFrameCameraConstantsStruct = new LightPacker.ShadowCameraData();
                // This uses the inherited parentDXDevice, not the _parentDXDevice assigned just
                // before the call.
                _thickLinePerFrameCameraConstantsBuffer = parentDXDevice.CreateConstantBuffer(LightPacker.ShadowCameraData.SizeInBytes, "SolidColorEffect_perFrameCameraConstantsBuffer");
            }

            // The buffer sizes come from each struct's Size constant, and UpdateSubresource later
            // copies the whole struct into the buffer.
            if (_thickLine_NoBias_PerVertexDataConstantsBuffer == null)
            {
                _thickLine_NoBias_PerVertexDataStruct = new NoBiasVertexConstants();
                _thickLine_NoBias_PerVertexDataConstantsBuffer = _parentDXDevice.CreateConstantBuffer(NoBiasVertexConstants.Size, "ThickLineEffect_noBiasVertexBufferConstantsBuffer");
            }

            if (_thickLine_PerVertexDataConstantsBuffer == null)
            {
                _thickLine_PerVertexDataStruct = new BiasVertexConstants();
                _thickLine_PerVertexDataConstantsBuffer = _parentDXDevice.CreateConstantBuffer(BiasVertexConstants.Size, "ThickLineEffect_biasVertexBufferConstantsBuffer");
            }

            if (_thickLineGeometryShader_PerFrameCameraConstantsBuffer == null)
            {
                this._thickLineGeometryShader_PerFrameCameraConstantsStruct = new GeometryConstants();
                _thickLineGeometryShader_PerFrameCameraConstantsBuffer = _parentDXDevice.CreateConstantBuffer(GeometryConstants.Size, "ThickLineEffect_geometryShaderConstantBuffer");
            }

            if (_thickLineGeometryShader_PerFrameCameraConstantsBufferWithPattern == null)
            {
                this._thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern = new PatternGeometryConstants();
                _thickLineGeometryShader_PerFrameCameraConstantsBufferWithPattern = _parentDXDevice.CreateConstantBuffer(PatternGeometryConstants.Size, "ThickLineEffect_geometryShaderConstantBufferWithPattern");
            }

            if (_thickLinePolyLineGeometryShader_PerFrameCameraConstantsBuffer == null)
            {
                this._thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct = new PolyLineGeometryConstants();
                _thickLinePolyLineGeometryShader_PerFrameCameraConstantsBuffer = _parentDXDevice.CreateConstantBuffer(PolyLineGeometryConstants.Size, "ThickLineEffect_PolyLineGeometryShaderConstantBuffer");
            }

            if (_thickLinePixelShader_PerFrameCameraConstantsBuffer == null)
            {
                this._thickLinePixelShader_PerFrameCameraConstantsStruct = new PixelConstants();
                _thickLinePixelShader_PerFrameCameraConstantsBuffer = _parentDXDevice.CreateConstantBuffer(PixelConstants.Size, "ThickLineEffect_pixelShaderConstantBuffer");
            }

            if (_thickLinePixelShader_PerFrameCameraConstantsBufferWithPattern == null)
            {
                this._thickLinePixelShader_PerFrameCameraConstantsStructWithPattern = new PatternPixelConstants();
                _thickLinePixelShader_PerFrameCameraConstantsBufferWithPattern = _parentDXDevice.CreateConstantBuffer(PatternPixelConstants.Size, "ThickLineEffect_pixelShaderConstantBufferWithPattern");
            }
        }

        /// <summary>
        /// Loads only the variant that the flags select. Per-vertex color takes priority and
        /// selects the bias shader with color input whether or not depth bias is asked for;
        /// otherwise useDepthBias chooses between the bias and no-bias shaders. A wrapper that is
        /// already set is kept.
        /// </summary>
        private void InitializeVertexShaderIfNeeded(bool useDepthBias, bool perVertexColorIsUsed)
        {
            if (perVertexColorIsUsed)
            {
                if (this._thickLine_WithBiasAndPerVertexColor_VertexShaderWrapper != null)
                    return;

                // The out argument fills the input layout field that ApplyMaterial sets together
                // with this shader.
                this._thickLine_WithBiasAndPerVertexColor_VertexShaderWrapper = _parentDXDevice.EffectsManager.GetVertexShader("ThickLineEffect.ThickLineWithBiasAndPerPositionColor.vs", _bufferInputElementsWithPositionColor, out this._thickLine_WithBiasAndPerVertexColor_InputLayout, true);
            }
            else if (useDepthBias)
            {
                if (this._thickLine_WithBias_VertexShaderWrapper != null)
                    return;

                this._thickLine_WithBias_VertexShaderWrapper = _parentDXDevice.EffectsManager.GetVertexShader("ThickLineEffect.ThickLineWithBias.vs", _bufferInputElements, out this._thickLine_WithBias_InputLayout, true);
            }
            else
            {
                if (this._thickLine_NoBias_VertexShaderWrapper != null)
                    return;

                this._thickLine_NoBias_VertexShaderWrapper = _parentDXDevice.EffectsManager.GetVertexShader("ThickLineEffect.ThickLineNoBias.vs", _bufferInputElements, out this._thickLine_NoBias_InputLayout, true);
            }
        }

        /// <summary>
        /// Maps the four flags to one variant in the same order that ApplyLineGeometryShader reads
        /// the fields: wireframe first, then polyline, then plain lines by pattern and per-position
        /// color. The wireframe branch ignores per-position color.
        /// </summary>
        private void InitializeGeometryShaderIfNeeded(bool isWireframe, bool useLinePattern, bool isPolyLine, bool perPositionColorIsUsed)
        {
            // Below feature level 10_0 nothing is loaded and the fields stay null;
            // ApplyLineGeometryShader then returns null, so no geometry shader is used.
            if (_parentDXDevice.DeviceCapabilities.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_10_0)
            {
                DXEngineLogger.WarnWithId(_log, Id, "DirectX version lower than 10 - Cannot create geometry shaders for ThickLineEffect!");
                return;
            }

            if (isWireframe)
            {
                if (useLinePattern)
                {
                    InitializeLineGeometryShaderIfNeeded(ref _thickWireframeWithPatternGeometryShaderWrapper, "ThickWireframeWithPattern.gs");
                }
                else
                {
                    InitializeLineGeometryShaderIfNeeded(ref _thickWireframeGeometryShaderWrapper, "ThickWireframe.gs");
                }
            }
            else if (isPolyLine)
            {
                // Only a warning is logged: the polyline shader is still chosen, and ApplyMaterial
                // still picks the pattern pixel shader.
                if (useLinePattern)
                    DXEngineLogger.WarnWithId(_log, Id, "Polyline thick line shader does not support line pattern");

                if (perPositionColorIsUsed)
                {
                    InitializeLineGeometryShaderIfNeeded(ref _thickPolyLineWithPerPositionColorGeometryShaderWrapper, "ThickPolyLineWithPerPositionColor.gs");
                }
                else
                {
                    InitializeLineGeometryShaderIfNeeded(ref _thickPolyLineGeometryShaderWrapper, "ThickPolyLine.gs");
                }
            }
            else // isLine
            {
                if (useLinePattern)
                {
                    if (perPositionColorIsUsed)
                    {
                        InitializeLineGeometryShaderIfNeeded(ref _thickLineWithPerPositionColorAndPatternGeometryShaderWrapper, "ThickLineWithPerPositionColorAndPattern.gs");
                    }
                    else
                    {
                        InitializeLineGeometryShaderIfNeeded(ref _thickLineWithPatternGeometryShaderWrapper, "ThickLineWithPattern.gs");
                    }
                }
                else
                {
                    if (perPositionColorIsUsed)
                    {
                        InitializeLineGeometryShaderIfNeeded(ref _thickLineWithPerPositionColorGeometryShaderWrapper, "ThickLineWithPerPositionColor.gs");
                    }
                    else
                    {
                        InitializeLineGeometryShaderIfNeeded(ref _thickLineGeometryShaderWrapper, "ThickLine.gs");
                    }
                }
            }
        }

        /// <summary>
        /// A non-null wrapper is left untouched, so each variant is fetched from EffectsManager at
        /// most once until its field is released.
        /// </summary>
        private void InitializeLineGeometryShaderIfNeeded(ref SharedDXResourceWrapper<GeometryShader> geometryShaderWrapper, string resourceName)
        {
            if (geometryShaderWrapper != null)
                return;

            geometryShaderWrapper = _parentDXDevice.EffectsManager.GetGeometryShader(ShaderPathPrefix + resourceName, true);
        }

        /// <summary>
        /// Creates the constant buffers and geometry shaders for both cap sizes together, whatever
        /// the point count of the current material; the caller checks the feature level.
        /// </summary>
        private void InitializeLineCapGeometryShaderIfNeeded()
        {
            if (this._thickLineCap4Shader_PerFrameConstantsBuffer == null)
            {
                this._thickLineCap4Shader_PerFrameConstantStruct = new CapGeometryConstants();
                _thickLineCap4Shader_PerFrameConstantsBuffer = _parentDXDevice.CreateConstantBuffer(CapGeometryConstants.Size, "ThickLineEffect_geometryShaderLine_4_CapGeometryBuffer");
            }

            if (this._thickLineCap4GeometryShaderWrapper == null)
                InitializeLineGeometryShaderIfNeeded(ref _thickLineCap4GeometryShaderWrapper, "ThickLineCap_4.gs");

            if (this._thickLineCap16Shader_PerFrameConstantsBuffer == null)
            {
                this._thickLineCap16Shader_PerFrameConstantStruct = new LineCapConstants();
                _thickLineCap16Shader_PerFrameConstantsBuffer = _parentDXDevice.CreateConstantBuffer(LineCapConstants.Size, "ThickLineEffect_geometryShaderLineCap_16_GeometryBuffer");
            }

            if (this._thickLineCap16GeometryShaderWrapper == null)
                InitializeLineGeometryShaderIfNeeded(ref _thickLineCap16GeometryShaderWrapper, "ThickLineCap_16.gs");
        }

        /// <summary>
        /// Chooses by per-pixel color first and pattern second, four variants in all; a variant
        /// that is already loaded is kept.
        /// </summary>
        private void InitializePixelShaderIfNeeded(bool perPixelColorIsUsed, bool isUsingLinePattern)
        {
            if (perPixelColorIsUsed)
            {
                if (isUsingLinePattern)
                {
                    if (this._thickLine_WithPerPixelColor_And_Pattern_PixelShaderWrapper != null)
                        return;

                    this._thickLine_WithPerPixelColor_And_Pattern_PixelShaderWrapper = _parentDXDevice.EffectsManager.GetPixelShader("ThickLineEffect.ThickLineWithPerPixelColorAndPattern.ps", true);
                }
                else
                {
                    if (this._thickLine_WithPerPixelColor_PixelShaderWrapper != null)
                        return;

                    this._thickLine_WithPerPixelColor_PixelShaderWrapper = _parentDXDevice.EffectsManager.GetPixelShader("ThickLineEffect.ThickLineWithPerPixelColor.ps", true);
                }
            }
            else if (isUsingLinePattern)
            {
                if (this._thickLine_WithPattern_PixelShaderWrapper != null)
                    return;

                this._thickLine_WithPattern_PixelShaderWrapper = _parentDXDevice.EffectsManager.GetPixelShader("ThickLineEffect.ThickLineWithPattern.ps", true);
            }
            else
            {
                if (this._thickLine_PixelShaderWrapper != null)
                    return;

                this._thickLine_PixelShaderWrapper = _parentDXDevice.EffectsManager.GetPixelShader("ThickLineEffect.ThickLine.ps", true);
            }
        }

        #endregion

        #region ApplyPerFrameSettings / SetColorConstantsBuffer
        /// <summary>
        /// This method is called once per frame to set the shared constant buffer
        /// </summary>
        /// <param name="camera">Camera object</param>
        /// <param name="lights">List of Light objects (can also be null if lights are not used)</param>
        /// <param name="renderingContext">RenderingContext</param>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<Elvozo.DirectX.Lights.ILight> lights, RenderingContext renderingContext)
        {
            // Cached for ApplyMaterial, whose body cannot run until these are set.
            _deviceContext       = renderingContext.DeviceContext;
            _contextStatesManager = renderingContext.ContextStatesManager;
            
            // The shader wrappers and input layouts are released here, so the IfNeeded methods
            // fetch each one again from EffectsManager the first time ApplyMaterial needs it in
            // this frame.
            this.DisposeShaderResources();


            // Cached so that ApplyMaterial needs only one multiplication for each object that has
            // a non-identity world matrix.
            this._cameraViewProjectionMatrix  = camera.GetViewProjection();
            _thickLinePerFrameCameraConstantsStruct.ViewProjection = _cameraViewProjectionMatrix;
            _thickLinePerFrameCameraConstantsStruct.LightPosition  = camera.GetCameraPosition();
            // The far plane distance goes into the DepthBias field of the shared layout, which the
            // bias vertex shaders read from slot 1.
            _thickLinePerFrameCameraConstantsStruct.DepthBias      = camera.FarPlaneDistance;

            // Uploaded once per frame; ApplyMaterial only binds this buffer, and only for the bias
            // and per-vertex-color vertex shaders.
            renderingContext.DeviceContext.UpdateSubresource(ref _thickLinePerFrameCameraConstantsStruct, _thickLinePerFrameCameraConstantsBuffer);

            
            // Viewport size in pixels, copied later into the geometry shader constants and the
            // bias vertex constants.
            _viewportWidth  = renderingContext.CurrentViewport.Width;
            _viewportHeight = renderingContext.CurrentViewport.Height;

            // A NaN, zero or negative DPI scale falls back to 1.
            float dpiScaleX = renderingContext.DXScene.DpiScaleX;
            if (float.IsNaN(dpiScaleX) || dpiScaleX <= 0)
                dpiScaleX = 1.0f;

            float dpiScaleY = renderingContext.DXScene.DpiScaleY;
            if (float.IsNaN(dpiScaleY) || dpiScaleY <= 0)
                dpiScaleY = 1.0f;

            // The X and Y scales are averaged into one factor: for example X = 1.25 with Y = NaN
            // makes Y = 1, and the scale is (1.25 + 1) * 0.5 = 1.125.
            _dpiScale = (dpiScaleX + dpiScaleY) * 0.5f;
            

            // Multiplied into the thickness for plain lines and passed as a separate value to the
            // polyline, pattern and cap geometry shaders.
            _renderTargetSupersamplingFactor = renderingContext.CurrentSupersamplingFactor;


            this._lineCap16StartPoint = null;
            this._lineCap16EndPoint = null;

            this._depthBiasReferenceMatrixIsSet = false;

            this._lineCap16_IsUsingPolylineGeometryShader = false;


            // Evaluated once per frame. A material with ILineRenderingTechnique can still turn it
            // off, or turn it on when UseGeometryShader is true.
            _useGeometryShader_ForStandardLines = (renderingContext.DXScene.UseGeometryShaderFor3DLines && this.UseGeometryShader);

            _isUsingAntialiasedEdges = renderingContext.DXScene.RenderAntialiased3DLines;
        }

        #endregion

        #region ApplyMaterial
        /// <summary>
        /// Sets the shaders, constant buffers and states to render the lines with the specified line material
        /// (ILineMaterial with optional ILinePattern, IPolyLine, IVertexColorMaterial, ILineRenderingTechnique, IZBufferStateMaterial, IHiddenLineMaterial and LineCapMaterial).
        /// Triangle meshes are rendered as wireframe.
        /// </summary>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // Any material that is not an ILineMaterial is ignored, and so is a call made before
            // the first OnApplyPerFrameSettings or after Dispose, while _contextStatesManager is
            // null.
            var lineMaterial = material as Materials.ILineMaterial;
            if (lineMaterial == null || _contextStatesManager == null)
                return;

            var renderablePrimitive = renderableGeometry as RenderablePrimitive;
            // A triangle list or strip marks a mesh that is drawn as thick wireframe; a geometry
            // that is not a RenderablePrimitive counts as lines.
            bool isWireframe = renderablePrimitive != null && (renderablePrimitive.PrimitiveTopology == PrimitiveTopology.TriangleList || renderablePrimitive.PrimitiveTopology == PrimitiveTopology.TriangleStrip);

            var polyLine = material as Materials.IPolyLine;
            bool isPolyLine = polyLine != null && polyLine.IsPolyLine;

            var linePattern = material as Materials.ILinePattern;
            // Any pattern value other than NoPatternLinePattern turns on the pattern geometry and
            // pixel shaders.
            bool useLinePattern = linePattern != null && linePattern.LinePattern != NoPatternLinePattern;

            var vertexColorMaterial = material as Materials.IVertexColorMaterial;
            // Per-position colors are used only when the material supplies an actual color buffer.
            bool perPositionColorIsUsed = vertexColorMaterial != null && vertexColorMaterial.VertexColorsVertexBufferBinding.Buffer != null;

            // Either a fixed or a dynamic depth bias selects the bias vertex shader.
            bool useDepthBias = lineMaterial.DepthBias != 0 || lineMaterial.DynamicDepthBiasFactor != 0;

            bool useGeometryShader = _useGeometryShader_ForStandardLines;
            bool isAntialiased = _isUsingAntialiasedEdges;

            var lineRenderingTechnique = material as Materials.ILineRenderingTechnique;
            if (lineRenderingTechnique != null)
            {
                // A material override cannot force geometry shaders on while the effect's
                // UseGeometryShader is false, since true && false stays false. The antialiasing
                // override below has no such limit.
                if (lineRenderingTechnique.UseGeometryShaderFor3DLines.HasValue)
                    useGeometryShader = lineRenderingTechnique.UseGeometryShaderFor3DLines.Value && this.UseGeometryShader;

                if (lineRenderingTechnique.RenderAntialiased3DLines.HasValue)
                    isAntialiased = lineRenderingTechnique.RenderAntialiased3DLines.Value;
            }

            // A LineCapMaterial replaces the normal line geometry shader with one of the cap
            // shaders.
            var lineCapMaterial = material as Materials.LineCapMaterial;

            // For example a LineThickness of 2 with a GlobalLineThicknessFactor of 1.5 gives 3.
            float lineThickness = lineMaterial.LineThickness * _globalWorldLineThicknessFactor;

            Matrix worldViewProjection;
            // In the SharpDX row-vector convention the world matrix comes first; the identity case
            // skips the multiplication.
            if (renderableGeometry.IsWorldMatrixIdentity)
                worldViewProjection = _cameraViewProjectionMatrix;
            else
                worldViewProjection = renderableGeometry.WorldMatrix * _cameraViewProjectionMatrix;


            // Vertex shader
            InitializeVertexShaderIfNeeded(useDepthBias, perPositionColorIsUsed);

            // Per-vertex color always uses the bias layout, so in both of these cases the 80-byte
            // bias constants are filled and the camera buffer is bound.
            if (perPositionColorIsUsed || useDepthBias)
            {
                if (perPositionColorIsUsed)
                {
                    // The .Resource reads rely on InitializeVertexShaderIfNeeded having just
                    // loaded this variant with the same flags.
                    _contextStatesManager.InputLayout = _thickLine_WithBiasAndPerVertexColor_InputLayout.Resource;
                    _contextStatesManager.SetVertexShader(_thickLine_WithBiasAndPerVertexColor_VertexShaderWrapper.Resource);

                    var colorsBinding = vertexColorMaterial.VertexColorsVertexBufferBinding;
                    // The colors go to vertex buffer slot 1, matching the COLOR element that the
                    // constructor declares for slot 1.
                    _contextStatesManager.SetVertexBuffer(1, colorsBinding.Buffer, colorsBinding.Stride, colorsBinding.Offset);
                }
                else
                {
                    _contextStatesManager.InputLayout = _thickLine_WithBias_InputLayout.Resource;
                    _contextStatesManager.SetVertexShader(_thickLine_WithBias_VertexShaderWrapper.Resource);
                }

                // The field is named ViewProjection but receives this object's
                // world-view-projection matrix.
                _thickLine_PerVertexDataStruct.ViewProjection = worldViewProjection;
                _thickLine_PerVertexDataStruct.ViewportWidth = _viewportWidth;
                _thickLine_PerVertexDataStruct.ViewportHeight = _viewportHeight;

                // Copies the whole 80-byte struct, pads included, into the buffer that is then
                // bound to vertex slot 0.
                _deviceContext.UpdateSubresource(ref _thickLine_PerVertexDataStruct, _thickLine_PerVertexDataConstantsBuffer);
                _contextStatesManager.SetVertexShaderConstantBuffer(_thickLine_PerVertexDataConstantsBuffer, 0);

                // The bias shaders compute the depth bias from the camera position and far plane distance
                _contextStatesManager.SetVertexShaderConstantBuffer(_thickLinePerFrameCameraConstantsBuffer, 1);
            }
            else
            {
                // With no bias and no per-vertex color, the position-only layout and the 64-byte
                // matrix buffer on slot 0 are used.
                _contextStatesManager.InputLayout = _thickLine_NoBias_InputLayout.Resource;
                _contextStatesManager.SetVertexShader(_thickLine_NoBias_VertexShaderWrapper.Resource);

                _thickLine_NoBias_PerVertexDataStruct.ViewProjectionMatrix = worldViewProjection;

                _deviceContext.UpdateSubresource(ref _thickLine_NoBias_PerVertexDataStruct, _thickLine_NoBias_PerVertexDataConstantsBuffer);
                _contextStatesManager.SetVertexShaderConstantBuffer(_thickLine_NoBias_PerVertexDataConstantsBuffer, 0);
            }


            // Geometry shader (expands lines into quads with the specified thickness)
            GeometryShader geometryShader = null;

            // When this is false, geometryShader stays null and the line is drawn with only the
            // vertex and pixel shaders.
            if (useGeometryShader)
            {
                // A cap material takes precedence over the wireframe, polyline, pattern and
                // per-position color geometry shader choices.
                if (lineCapMaterial != null)
                    geometryShader = ApplyLineCapGeometryShader(lineCapMaterial, lineThickness);
                else
                    geometryShader = ApplyLineGeometryShader(isWireframe, useLinePattern, isPolyLine, perPositionColorIsUsed, lineThickness);
            }

            // Called with null as well when geometry shaders are off or unavailable, so the shader
            // set for a previous material is replaced.
            _contextStatesManager.SetGeometryShader(geometryShader);


            // Pixel shader
            Color4 lineColor = lineMaterial.LineColor;
            // A line counts as transparent through its own alpha or through an
            // ITransparentMaterial flag, and this drives both the blend and the depth-stencil
            // choice below. For alpha below 1 the color is premultiplied: (1, 0.5, 0, 0.4) becomes
            // (0.4, 0.2, 0, 0.4).
            bool hasTransparency = lineColor.Alpha < 1 || (material is Materials.ITransparentMaterial transparentMaterial && transparentMaterial.HasTransparency);

            // Colors are premultiplied by alpha because PremultipliedAlphaBlend is used for transparent lines
            if (lineColor.Alpha < 1)
                lineColor = new Color4(lineColor.Red * lineColor.Alpha, lineColor.Green * lineColor.Alpha, lineColor.Blue * lineColor.Alpha, lineColor.Alpha);

            // Loads the variant that the SetPixelShader call below reads through .Resource.
            InitializePixelShaderIfNeeded(perPositionColorIsUsed, useLinePattern);

            // The pattern and non-pattern colors use separate 32-byte and 16-byte buffers, both
            // bound to pixel constant slot 0.
            if (useLinePattern)
            {
                _thickLinePixelShader_PerFrameCameraConstantsStructWithPattern.Color = lineColor;
                // The value is sent unchanged; NoPatternLinePattern never reaches this point
                // because it leaves useLinePattern false.
                _thickLinePixelShader_PerFrameCameraConstantsStructWithPattern.PatternValue = linePattern.LinePattern;

                _deviceContext.UpdateSubresource(ref _thickLinePixelShader_PerFrameCameraConstantsStructWithPattern, _thickLinePixelShader_PerFrameCameraConstantsBufferWithPattern);
                _contextStatesManager.SetPixelShaderConstantBuffer(_thickLinePixelShader_PerFrameCameraConstantsBufferWithPattern, 0);

                _contextStatesManager.SetPixelShader(perPositionColorIsUsed ? _thickLine_WithPerPixelColor_And_Pattern_PixelShaderWrapper.Resource : _thickLine_WithPattern_PixelShaderWrapper.Resource);
            }
            else
            {
                _thickLinePixelShader_PerFrameCameraConstantsStruct.Color = lineColor;

                _deviceContext.UpdateSubresource(ref _thickLinePixelShader_PerFrameCameraConstantsStruct, _thickLinePixelShader_PerFrameCameraConstantsBuffer);
                _contextStatesManager.SetPixelShaderConstantBuffer(_thickLinePixelShader_PerFrameCameraConstantsBuffer, 0);

                _contextStatesManager.SetPixelShader(perPositionColorIsUsed ? _thickLine_WithPerPixelColor_PixelShaderWrapper.Resource : _thickLine_PixelShaderWrapper.Resource);
            }


            // States
            _contextStatesManager.SetRasterizerState(GetRasterizerState(isAntialiased), renderableGeometry.IsFrontCounterClockwise);

            // An override blend state wins over the transparency choice. Otherwise transparent
            // lines use premultiplied alpha blending, which matches the premultiplied color set
            // above.
            if (this.OverrideBlendState != null)
                _contextStatesManager.BlendState = this.OverrideBlendState;
            else
                _contextStatesManager.BlendState = hasTransparency ? _parentDXDevice.CommonStates.PremultipliedAlphaBlend : _parentDXDevice.CommonStates.Opaque;

            var commonStates = _parentDXDevice.CommonStates;
            var hiddenLineMaterial = material as Materials.IHiddenLineMaterial;
            var zBufferStateMaterial = material as Materials.IZBufferStateMaterial;

            // Order matters. Hidden-line rendering wins first. Next comes a material that does not
            // read the z-buffer: DepthWrite if it still writes, else DepthNone. Then one that
            // reads but does not write gets DepthRead. ReadZBuffer = false with WriteZBuffer =
            // false gives DepthNone. Transparency picks the default state only when neither
            // interface applies or both flags are true.
            if (hiddenLineMaterial != null && hiddenLineMaterial.IsRenderingOnlyHiddenLines)
                _contextStatesManager.DepthStencilState = commonStates.RenderOnlyHiddenObjects;
            else if (zBufferStateMaterial != null && !zBufferStateMaterial.ReadZBuffer)
                _contextStatesManager.DepthStencilState = zBufferStateMaterial.WriteZBuffer ? commonStates.DepthWrite : commonStates.DepthNone;
            else if (zBufferStateMaterial != null && !zBufferStateMaterial.WriteZBuffer)
                _contextStatesManager.DepthStencilState = commonStates.DepthRead;
            else
                _contextStatesManager.DepthStencilState = hasTransparency ? commonStates.DefaultTransparentDepthStencilState : commonStates.DefaultOpaqueDepthStencilState;
        }

        /// <summary>
        /// Loads the needed variant, picks the wrapper that InitializeGeometryShaderIfNeeded filled
        /// for the same flags, writes its constants and returns the shader for ApplyMaterial to
        /// set.
        /// </summary>
        private GeometryShader ApplyLineGeometryShader(bool isWireframe, bool useLinePattern, bool isPolyLine, bool perPositionColorIsUsed, float lineThickness)
        {
            InitializeGeometryShaderIfNeeded(isWireframe, useLinePattern, isPolyLine, perPositionColorIsUsed);

            SharedDXResourceWrapper<GeometryShader> geometryShaderWrapper;

            if (isWireframe)
                geometryShaderWrapper = useLinePattern ? _thickWireframeWithPatternGeometryShaderWrapper : _thickWireframeGeometryShaderWrapper;
            else if (isPolyLine)
                geometryShaderWrapper = perPositionColorIsUsed ? _thickPolyLineWithPerPositionColorGeometryShaderWrapper : _thickPolyLineGeometryShaderWrapper;
            else if (useLinePattern)
                geometryShaderWrapper = perPositionColorIsUsed ? _thickLineWithPerPositionColorAndPatternGeometryShaderWrapper : _thickLineWithPatternGeometryShaderWrapper;
            else
                geometryShaderWrapper = perPositionColorIsUsed ? _thickLineWithPerPositionColorGeometryShaderWrapper : _thickLineGeometryShaderWrapper;

            if (geometryShaderWrapper == null) // geometry shaders are not supported (feature level lower than 10_0)
                return null;

            // Polylines get their viewport constants on geometry slot 1. The pattern branch below
            // excludes polylines, so they also get the plain GeometryConstants on slot 0.
            if (isPolyLine)
            {
                _thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct.ViewportWidth = _viewportWidth;
                _thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct.ViewportHeight = _viewportHeight;
                _thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct.DpiScale = _dpiScale;
                _thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct.SupersamplingFactor = _renderTargetSupersamplingFactor;

                _deviceContext.UpdateSubresource(ref _thickLinePolyLineGeometryShader_PerFrameCameraConstantsStruct, _thickLinePolyLineGeometryShader_PerFrameCameraConstantsBuffer);
                _contextStatesManager.SetGeometryShaderConstantBuffer(_thickLinePolyLineGeometryShader_PerFrameCameraConstantsBuffer, 1);
            }

            // The pattern shaders get thickness, DPI scale and supersampling as separate values in
            // the 32-byte buffer on slot 0.
            if (useLinePattern && !isPolyLine)
            {
                _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern.Thickness = lineThickness;
                _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern.ViewportWidth = _viewportWidth;
                _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern.ViewportHeight = _viewportHeight;
                _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern.DpiScale = _dpiScale;
                _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern.SupersamplingFactor = _renderTargetSupersamplingFactor;

                _deviceContext.UpdateSubresource(ref _thickLineGeometryShader_PerFrameCameraConstantsStructWithPattern, _thickLineGeometryShader_PerFrameCameraConstantsBufferWithPattern);
                _contextStatesManager.SetGeometryShaderConstantBuffer(_thickLineGeometryShader_PerFrameCameraConstantsBufferWithPattern, 0);
            }
            else
            {
                // Thickness in screen pixels is scaled by the DPI scale and supersampling factor
                _thickLineGeometryShader_PerFrameCameraConstantsStruct.ThicknessFactor = lineThickness * _dpiScale * _renderTargetSupersamplingFactor;
                // ThicknessFactor above is the product of all three: for example a thickness of 3,
                // a DPI scale of 1.25 and a supersampling factor of 2 give 3 * 1.25 * 2 = 7.5.
                _thickLineGeometryShader_PerFrameCameraConstantsStruct.ScreenWidth = _viewportWidth;
                _thickLineGeometryShader_PerFrameCameraConstantsStruct.ScreenHeight = _viewportHeight;

                _deviceContext.UpdateSubresource(ref _thickLineGeometryShader_PerFrameCameraConstantsStruct, _thickLineGeometryShader_PerFrameCameraConstantsBuffer);
                _contextStatesManager.SetGeometryShaderConstantBuffer(_thickLineGeometryShader_PerFrameCameraConstantsBuffer, 0);
            }

            return geometryShaderWrapper.Resource;
        }

        /// <summary>
        /// Fills the cap constants for the current material and returns one of two cap geometry
        /// shaders, picked by outline point count. Below feature level 10_0 it returns null without
        /// loading anything.
        /// </summary>
        private unsafe GeometryShader ApplyLineCapGeometryShader(Materials.LineCapMaterial lineCapMaterial, float lineThickness)
        {
            if (_parentDXDevice.DeviceCapabilities.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_10_0)
                return null;

            // After this call both cap buffers and both cap shaders exist, so either branch below
            // can read its .Resource.
            InitializeLineCapGeometryShaderIfNeeded();

            float relativeSize, capLength;
            // CalculateCapSize turns the thickness into the cap scale and cap length that either
            // cap buffer receives.
            lineCapMaterial.CalculateCapSize(lineThickness, out relativeSize, out capLength);

            // The cap is at the start of the line when its relative position is 0 and at the end when it is 1
            bool isStartCap = lineCapMaterial.StartRelativeCapPosition <= 0;
            // Exactly one end gets the cap length and the other gets 0. A StartRelativeCapPosition
            // of 0 or less gives a start cap; any larger value gives an end cap.
            float startCapLength = isStartCap ? capLength : 0;
            float endCapLength = isStartCap ? 0 : capLength;

            var outlinePoints = lineCapMaterial.OutlinePoints;

            // Up to four points use the 80-byte buffer with its four vertex fields, and more
            // points use the 304-byte buffer. For example 3 points fill Vertex0 to Vertex2 and
            // leave Vertex3 at zero, while 6 points take the 16-point path.
            if (outlinePoints.Length <= 4)
            {
                _thickLineCap4Shader_PerFrameConstantStruct.Thickness = lineThickness;
                _thickLineCap4Shader_PerFrameConstantStruct.ViewportWidth = _viewportWidth;
                _thickLineCap4Shader_PerFrameConstantStruct.ViewportHeight = _viewportHeight;
                _thickLineCap4Shader_PerFrameConstantStruct.DpiScale = _dpiScale;
                _thickLineCap4Shader_PerFrameConstantStruct.SupersamplingFactor = _renderTargetSupersamplingFactor;
                _thickLineCap4Shader_PerFrameConstantStruct.StartCapLength = startCapLength;
                _thickLineCap4Shader_PerFrameConstantStruct.EndCapLength = endCapLength;
                _thickLineCap4Shader_PerFrameConstantStruct.CapScale = relativeSize;
                // The actual count is sent with the vertices, which are padded with zeros up to
                // four.
                _thickLineCap4Shader_PerFrameConstantStruct.OutlinePointsCount = outlinePoints.Length;
                _thickLineCap4Shader_PerFrameConstantStruct.Vertex0 = outlinePoints.Length > 0 ? outlinePoints[0] : Vector2.Zero;
                _thickLineCap4Shader_PerFrameConstantStruct.Vertex1 = outlinePoints.Length > 1 ? outlinePoints[1] : Vector2.Zero;
                _thickLineCap4Shader_PerFrameConstantStruct.Vertex2 = outlinePoints.Length > 2 ? outlinePoints[2] : Vector2.Zero;
                _thickLineCap4Shader_PerFrameConstantStruct.Vertex3 = outlinePoints.Length > 3 ? outlinePoints[3] : Vector2.Zero;

                _deviceContext.UpdateSubresource(ref _thickLineCap4Shader_PerFrameConstantStruct, _thickLineCap4Shader_PerFrameConstantsBuffer);
                _contextStatesManager.SetGeometryShaderConstantBuffer(_thickLineCap4Shader_PerFrameConstantsBuffer, 0);

                return _thickLineCap4GeometryShaderWrapper.Resource;
            }

            _thickLineCap16Shader_PerFrameConstantStruct.Thickness = lineThickness;
            _thickLineCap16Shader_PerFrameConstantStruct.ViewportWidth = _viewportWidth;
            _thickLineCap16Shader_PerFrameConstantStruct.ViewportHeight = _viewportHeight;
            _thickLineCap16Shader_PerFrameConstantStruct.DpiScale = _dpiScale;
            _thickLineCap16Shader_PerFrameConstantStruct.SupersamplingFactor = _renderTargetSupersamplingFactor;
            _thickLineCap16Shader_PerFrameConstantStruct.StartCapLength = startCapLength;
            _thickLineCap16Shader_PerFrameConstantStruct.EndCapLength = endCapLength;
            _thickLineCap16Shader_PerFrameConstantStruct.CapScale = relativeSize;
            _thickLineCap16Shader_PerFrameConstantStruct.OutlinePointsCount = outlinePoints.Length;

            // Outline points (up to 16) are stored as float4 registers (x, y, 0, 0) after the settings
            fixed (float* outlinePointsData = _thickLineCap16Shader_PerFrameConstantStruct.OutlinePoints)
            {
                // All 16 slots are always written, and the unused ones are set to zero so that
                // points from a previous cap material do not remain in the reused struct. Only the
                // first 16 outline points are copied.
                for (int i = 0; i < 16; i++)
                {
                    var point = i < outlinePoints.Length ? outlinePoints[i] : Vector2.Zero;
                    // Point i takes floats 4i to 4i+3; for i = 2 that is floats 8 to 11, holding
                    // x, y, 0 and 0.
                    outlinePointsData[i * 4] = point.X;
                    outlinePointsData[i * 4 + 1] = point.Y;
                    outlinePointsData[i * 4 + 2] = 0;
                    outlinePointsData[i * 4 + 3] = 0;
                }
            }

            _deviceContext.UpdateSubresource(ref _thickLineCap16Shader_PerFrameConstantStruct, _thickLineCap16Shader_PerFrameConstantsBuffer);
            _contextStatesManager.SetGeometryShaderConstantBuffer(_thickLineCap16Shader_PerFrameConstantsBuffer, 0);

            return _thickLineCap16GeometryShaderWrapper.Resource;
        }
        #endregion

        #region GetRasterizerState
        /// <summary>
        /// Returns custom WireFrame RasterizerState when it is set; otherwise returns the wireframe rasterizer state without culling.
        /// </summary>
        /// <param name="isMultisampled">true if multisampling is used</param>
        /// <returns>RasterizerState</returns>
        private RasterizerState GetRasterizerState(bool isMultisampled)
        {
            // Check if CustomWireframeRasterizerState is set - if yes use it
            if (this.CustomWireframeRasterizerState != null)
                return this.CustomWireframeRasterizerState;

            // Default RasterizerState for ThickLineEffect
            if (isMultisampled)
                return this._parentDXDevice.CommonStates.WireframeMultisampleCullNone;
            else
                return this._parentDXDevice.CommonStates.WireframeCullNone;
        }
        #endregion

        #region PreloadShaders

        /// <summary>
        /// This methods will preload all possible shaders that can be used by this effect.
        /// </summary>
        public override void PreloadShaders()
        {
            // Vertex shader
            InitializeVertexShaderIfNeeded(useDepthBias: false, perVertexColorIsUsed: false);
            // Together with the call above, these cover all three vertex shader variants.
            // Per-vertex color always selects the same variant, so one call with it is enough.
            InitializeVertexShaderIfNeeded(useDepthBias: true, perVertexColorIsUsed: false);
            InitializeVertexShaderIfNeeded(useDepthBias: true, perVertexColorIsUsed: true);


            // Geometry shader
            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: false, isPolyLine: false, perPositionColorIsUsed: false);
            // Below feature level 10_0 each of these calls only logs a warning. The cap shaders
            // are not preloaded here; they are created for the first cap material.
            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: true, isPolyLine: false, perPositionColorIsUsed: false);
            InitializeGeometryShaderIfNeeded(isWireframe: true, useLinePattern: false, isPolyLine: false, perPositionColorIsUsed: false);
            InitializeGeometryShaderIfNeeded(isWireframe: true, useLinePattern: true, isPolyLine: false, perPositionColorIsUsed: false);

            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: false, isPolyLine: true, perPositionColorIsUsed: false);
            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: false, isPolyLine: true, perPositionColorIsUsed: false);

            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: false, isPolyLine: true, perPositionColorIsUsed: true);
            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: false, isPolyLine: false, perPositionColorIsUsed: true);
            InitializeGeometryShaderIfNeeded(isWireframe: false, useLinePattern: true, isPolyLine: false, perPositionColorIsUsed: true);


            // Pixel shader
            InitializePixelShaderIfNeeded(perPixelColorIsUsed: false, isUsingLinePattern: false);
            // Together with the call above, these cover all four pixel shader combinations.
            InitializePixelShaderIfNeeded(perPixelColorIsUsed: false, isUsingLinePattern: true);
            InitializePixelShaderIfNeeded(perPixelColorIsUsed: true, isUsingLinePattern: true);
            InitializePixelShaderIfNeeded(perPixelColorIsUsed: true, isUsingLinePattern: false);

        }
        #endregion

        #region Dispose
        /// <summary>
        /// Call Dispose method to free resources that are associated with this ThickLineEffect.
        /// </summary>
        /// <param name="disposing">true when Disposing is called from Dispose method</param>
        protected override void Dispose(bool disposing)
        {
            // The releases run inside try so that base.Dispose still runs if one of them throws.
            try
            {
                if (disposing)
                {
                    // Dispose unmanaged resources
                    DisposeHelper.DisposeAndNullify(ref _thickLinePerFrameCameraConstantsBuffer);

                    // The constant buffers are released only here, while the shader wrappers are
                    // also released by DisposeShaderResources at each frame start.
                    DisposeHelper.DisposeAndNullify(ref _thickLine_NoBias_PerVertexDataConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _thickLine_PerVertexDataConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _thickLineGeometryShader_PerFrameCameraConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _thickLinePixelShader_PerFrameCameraConstantsBuffer);

                    DisposeHelper.DisposeAndNullify(ref _thickLinePolyLineGeometryShader_PerFrameCameraConstantsBuffer);

                    
                    DisposeHelper.DisposeAndNullify(ref _thickLineGeometryShader_PerFrameCameraConstantsBufferWithPattern);
                    DisposeHelper.DisposeAndNullify(ref _thickLinePixelShader_PerFrameCameraConstantsBufferWithPattern);


                    DisposeHelper.DisposeAndNullify(ref _thickLineCap4Shader_PerFrameConstantsBuffer);
                    DisposeHelper.DisposeAndNullify(ref _thickLineCap16Shader_PerFrameConstantsBuffer);


                    // Dispose managed resources
                    DisposeShaderResources();


                    // With _contextStatesManager cleared, ApplyMaterial returns early if it is
                    // called after Dispose.
                    _parentDXDevice = null;

                    _deviceContext = null;
                    _contextStatesManager = null;
                }
            }
            finally
            {
                // Call base class Dispose(bool) to dispose 
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Releases the shared input layouts and shaders that are used by this effect.
        /// </summary>
        private void DisposeShaderResources()
        {
            // Releases every input layout and shader wrapper field; afterwards the IfNeeded
            // methods reload any wrapper whose field is null.
            DisposeHelper.DisposeAndNullify(ref this._thickLine_NoBias_InputLayout);
            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithBias_InputLayout);
            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithBiasAndPerVertexColor_InputLayout);

            DisposeHelper.DisposeAndNullify(ref this._thickLine_NoBias_VertexShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithBias_VertexShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithBiasAndPerVertexColor_VertexShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickLineGeometryShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLineCap4GeometryShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLineCap16GeometryShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickLineWithPatternGeometryShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickWireframeGeometryShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickWireframeWithPatternGeometryShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickPolyLineGeometryShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickPolyLineWithPerPositionColorGeometryShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickLineWithPerPositionColorGeometryShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLineWithPerPositionColorAndPatternGeometryShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickLine_PixelShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithPattern_PixelShaderWrapper);

            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithPerPixelColor_PixelShaderWrapper);
            DisposeHelper.DisposeAndNullify(ref this._thickLine_WithPerPixelColor_And_Pattern_PixelShaderWrapper);
        }
        #endregion
    }
}
