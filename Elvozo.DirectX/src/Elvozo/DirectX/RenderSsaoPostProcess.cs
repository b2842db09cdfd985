/*
 * Full-screen post-process pass that renders screen-space ambient occlusion with the SSAO vertex
 * and pixel shaders. OnInitializeResources runs once and builds the per-frame constant buffer, a
 * 64×64 random noise texture, the normal-depth sampler and fourteen sample offsets that stay fixed
 * for the life of those resources. Each frame, ApplyCustomResources derives the far-plane corners
 * and a texture-space projection from the camera, copies the provider settings into the
 * ShaderParameters struct, uploads it and binds it with the noise texture at slot 0.
 * NormalDepthShaderResourceView must be assigned by the caller; while it is null, nothing is bound
 * to slot 1 here.
 */
using System;
using System.Runtime.InteropServices;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX
{
    public class RenderSsaoPostProcess : Elvozo.DirectX.PostProcessing.SimplePixelShaderPostProcess
    {
        /// <summary>
        /// Source of the occlusion radius, fade distances, surface epsilon, sharpen power and SSAO
        /// texture size, all read every frame.
        /// </summary>
        private readonly ScreenSpaceAmbientOcclusionRenderingProvider ssaoProvider;

        /// <summary>
        /// Normal and depth input for the pixel shader. It is bound at slot 1 together with
        /// normalDepthSamplerState and must be set from outside before rendering.
        /// </summary>
        public ShaderResourceView NormalDepthShaderResourceView { get; set; }

        /// <summary>
        /// Created without a fixed seed, so the noise texture contents and the sample-vector
        /// lengths are not fixed across runs.
        /// </summary>
        private Random _rnd       = new Random();
        /// <summary>
        /// Multiplied after the projection to turn clip-space x and y into texture coordinates: x'
        /// = -0.5x + 0.5w and y' = 0.5y + 0.5w. After the divide by w, the range -1..1 therefore
        /// maps to 0..1, with x reversed.
        /// </summary>
        private readonly Matrix perspectiveTextureMatrix = new Matrix(-0.5f, 0.0f, 0.0f, 0.0f, 0.0f, 0.5f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.5f, 0.5f, 0.0f, 1.0f);
        /// <summary>
        /// Orthographic counterpart, where w is 1: x' = 0.5x + 0.5 and y' = -0.5y + 0.5, so NDC (1,
        /// 1) maps to texture (1, 0).
        /// </summary>
        private readonly Matrix orthographicTextureMatrix = new Matrix(0.5f, 0.0f, 0.0f, 0.0f, 0.0f, -0.5f, 0.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f, 0.5f, 0.5f, 0.0f, 1.0f);

        /// <summary>
        /// Mirrors the shader's constant buffer. The matrix takes the first 64 bytes and each
        /// Vector3 starts its own 16-byte register. ByteSize 384 is 24 registers, a multiple of 16
        /// as Direct3D 11 requires for constant buffer sizes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = ByteSize)]
        private struct ShaderParameters
        {
            [FieldOffset(0)]    public Matrix ViewProjection;
            [FieldOffset(64)]   public Vector3 SampleVector0;              
            [FieldOffset(80)]   public Vector3 SampleVector1;
            [FieldOffset(96)]   public Vector3 SampleVector2;
            [FieldOffset(112)]  public Vector3 SampleVector3;
            [FieldOffset(128)]  public Vector3 SampleVector4;
            [FieldOffset(144)]  public Vector3 SampleVector5;
            [FieldOffset(160)]  public Vector3 SampleVector6;
            [FieldOffset(176)]  public Vector3 SampleVector7;
            [FieldOffset(192)]  public Vector3 SampleVector8;
            [FieldOffset(208)]  public Vector3 SampleVector9;
            [FieldOffset(224)]  public Vector3 SampleVector10;
            [FieldOffset(240)]  public Vector3 SampleVector11;
            [FieldOffset(256)]  public Vector3 SampleVector12;
            [FieldOffset(272)]  public Vector3 SampleVector13;
            /// <summary>
            /// Four far-plane corners in view space, set by CreateCameraFrustumParts. Their order
            /// matches the corner numbers 0 to 3 given in CreateQuad.
            /// </summary>
            [FieldOffset(288)]  public Vector3 FarCornerBottomLeft;
            [FieldOffset(304)]  public Vector3 FarCornerTopLeft;
            [FieldOffset(320)]  public Vector3 FarCornerTopRight;
            [FieldOffset(336)]  public Vector3 FarCornerBottomRight;
            [FieldOffset(352)]  public bool IsOrthographic;
            [FieldOffset(356)]  public float OcclusionRadius;
            [FieldOffset(360)]  public float OcclusionFadeStart;
            [FieldOffset(364)]  public float OcclusionFadeRange;
            [FieldOffset(368)]  public float SurfaceEpsilon;
            [FieldOffset(372)]  public float SharpenPower;
            [FieldOffset(376)]  public Vector2 NoiseScale;
            [FieldOffset(376)]  private float _emptyValue;
            public const int ByteSize = 384;
        }
        /// <summary>
        /// CPU copy of the constant buffer. The sample vectors are written once at initialization;
        /// the other fields are overwritten every frame before upload.
        /// </summary>
        private ShaderParameters ssao;

        private Buffer ssaoPerFrameConstantBuffer;

        private ShaderResourceView randomVectorsShaderResourceView;
        private SamplerState normalDepthSamplerState;

        #region Texture data

        /// <summary>
        /// Width and height of the random noise texture, and also the divisor that turns the SSAO
        /// texture size into NoiseScale.
        /// </summary>
        private const int TextureSize = 64;

        #endregion

        /// <summary>
        /// Effect fetched from the device's EffectsManager at initialization and disposed together
        /// with this pass.
        /// </summary>
        private SuperShadowShaderEffect _superShadowShaderEffectInstance;

        #region Constructors and destructor

        public RenderSsaoPostProcess(ScreenSpaceAmbientOcclusionRenderingProvider ssaoProvider) : base("ShadowMapping.SSAO.ps")
        {
            this.ssaoProvider = ssaoProvider;
        }

        #endregion

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Prevents the buffer, noise texture and sampler from being built a second time for a
            // pass that is already initialized.
            if (IsInitialized)
                return;

            base.OnInitializeResources(dxDevice);

            _superShadowShaderEffectInstance = dxDevice.EffectsManager.GetEffect<SuperShadowShaderEffect>(true, true);
          

            // The base class's input layout and vertex shader are released so the SSAO vertex
            // shader can take their place.
            DisposeHelper.DisposeAndNullify(ref inputLayoutSharedResource);
            DisposeHelper.DisposeAndNullify(ref vertexShaderSharedResource);


            // Position, Normal and TextureCoordinate match the PositionNormalTexture vertices
            // built by CreateQuad.
            var inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate);
            vertexShaderSharedResource = parentDXDevice.EffectsManager.GetVertexShader(
                "ShadowMapping.SSAO.vs",
                inputElements,
                out inputLayoutSharedResource,
                true);

            // 1) CONSTANT BUFFER 
            ssaoPerFrameConstantBuffer = parentDXDevice.CreateConstantBuffer(ShaderParameters.ByteSize, "SSAO_PerFrameConstantBuffer");

            // 1) SHADER RESOURCES
            this.GenerateRandomVectorsOffsets();
            // The sample offsets are generated just before the noise texture, and both take their
            // values from _rnd.
            this.randomVectorsShaderResourceView = this.LoadRandomVectors(dxDevice);
           
            // 2) SAMPLERS
            var samplerStateDescription = new SamplerStateDescription
            {
                Filter = Filter.MinMagLinearMipPoint,
                AddressU = TextureAddressMode.Border,
                AddressV = TextureAddressMode.Border,
                AddressW = TextureAddressMode.Border,
                MinimumLod = float.MinValue,
                MaximumLod = float.MaxValue,
                MipLodBias = 0.0f,
                MaximumAnisotropy = 0,
                ComparisonFunction = Comparison.Never,
                BorderColor = new RawColor4(0f, 0f, 0f, 100000.0f),
            };
            // Border addressing makes reads outside 0..1 return (0, 0, 0, 100000) instead of edge
            // texels, so samples that fall off the texture see a very large alpha.
            this.normalDepthSamplerState = new SamplerState(parentDXDevice.Device, samplerStateDescription);

            if (parentDXDevice.IsDebugDevice)
            {
                normalDepthSamplerState.DebugName = "SSAONormalDepthSampler";
            }
        }

        /// <summary>
        /// Builds a quad covering NDC -1..1. The fourth constructor value numbers the corners 0 to
        /// 3 in the FarCorner field order, and texture v is 0 at the top, so NDC y = 1 maps to v =
        /// 0.
        /// </summary>
        protected override MeshBase CreateQuad()
        {
            var vertices = new PositionNormalTexture[]
            {
                new PositionNormalTexture(-1f, -1f, 0f, 0f, 0f, 0f, 0f, 1f), // Bottom left
                new PositionNormalTexture(-1f,  1f, 0f, 1f, 0f, 0f, 0f, 0f), // Top left
                new PositionNormalTexture( 1f,  1f, 0f, 2f, 0f, 0f, 1f, 0f), // Top right
                new PositionNormalTexture( 1f, -1f, 0f, 3f, 0f, 0f, 1f, 1f), // Bottom right
            };

            // Two triangles, 0-2-1 and 0-3-2, together cover the whole quad.
            var indices = new int[]
            {
                0, 2, 1,
                0, 3, 2
            };

            return new SimpleMesh<PositionNormalTexture>(vertices, indices, InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate, "SSAOQuad");
        }

        protected override void ApplyCustomResources(RenderingContext renderingContext)
        {
            // Per frame constant buffer
            var dxScene    = renderingContext.DXScene;
            var camera     = dxScene.Camera;
            bool   isOrtho;
            float  hFoV;
            float  farPlaneDistance;
            float  aspectRatio;
            if (camera != null)
            {
                isOrtho          = (camera.ProjectionType == Elvozo.DirectX.Cameras.ProjectionType.Orthographic);
                if (isOrtho)
                {
                    // For an orthographic projection M11 is 2 / width, so this yields the view
                    // width rather than an angle. A width of 200 gives M11 = 0.01 and hFoV = 200.
                    hFoV = 2.0f / camera.Projection.M11;
                }
                else
                {
                    // Perspective cameras give FieldOfView in degrees, so 60 becomes about 1.047
                    // radians. Cameras that do not implement IPerspectiveCamera fall back to 45
                    // degrees.
                    var perspectiveCamera = camera as Elvozo.DirectX.Cameras.IPerspectiveCamera;
                    if (perspectiveCamera != null)
                        hFoV = (float)(perspectiveCamera.FieldOfView * Math.PI / 180d);
                    else
                        hFoV = (float)Math.PI / 4;
                }
                farPlaneDistance = camera.FarPlaneDistance;
                aspectRatio      = camera.AspectRatio;
            }
            else
            {
                // Without a camera, a 45-degree perspective with far plane 1000 and aspect ratio 1
                // is used.
                hFoV = (float)Math.PI / 4;
                farPlaneDistance = 1000.0f;
                aspectRatio      = 1.0f;
                isOrtho          = false;
            }

            this.CreateCameraFrustumParts(aspectRatio, farPlaneDistance, isOrtho, hFoV);

            // The projection is taken from renderingContext.UsedCamera, while the corners above
            // come from dxScene.Camera.
            Matrix matrixProjTex = renderingContext.UsedCamera.Projection;
            if (isOrtho)
            {
                matrixProjTex *= this.orthographicTextureMatrix;
            }
            else
            {
                matrixProjTex *= this.perspectiveTextureMatrix;
            }

            this.ssao.ViewProjection          = matrixProjTex;

            this.ssao.IsOrthographic          = isOrtho;
            this.ssao.OcclusionRadius         = ssaoProvider.OcclusionRadius;
            // Taking the smaller value keeps the fade start from lying beyond the fade end when the
            // two values are swapped.
            this.ssao.OcclusionFadeStart      = Math.Min(ssaoProvider.OcclusionFadeStart, ssaoProvider.OcclusionFadeEnd);
            // Stored as a reciprocal so the shader can multiply instead of divide: start 1 and end
            // 5 give 0.25. Equal values give float infinity.
            this.ssao.OcclusionFadeRange      = 1 / (ssaoProvider.OcclusionFadeEnd - ssaoProvider.OcclusionFadeStart);
            this.ssao.SurfaceEpsilon          = ssaoProvider.SurfaceEpsilon;
            this.ssao.SharpenPower            = ssaoProvider.SharpenPower;

            // The SSAO size is clamped to at least 64, so each scale is at least 1. A 1024 by 768
            // target gives NoiseScale (16, 12), and a 32 by 32 target gives (1, 1).
            int ssaoTextureWidth = Math.Max(ssaoProvider.CurrentShadowTextureSize.Width, TextureSize);
            float textureScaleX = ssaoTextureWidth / (float)TextureSize;

            int ssaoTextureHeight = Math.Max(ssaoProvider.CurrentShadowTextureSize.Height, TextureSize);
            float textureScaleY = ssaoTextureHeight / (float)TextureSize;

            this.ssao.NoiseScale = new Vector2(textureScaleX, textureScaleY);

            var deviceContext = renderingContext.DeviceContext;
            // Copies the whole 384-byte struct into the GPU constant buffer.
            deviceContext.UpdateSubresource(ref this.ssao, this.ssaoPerFrameConstantBuffer);

            renderingContext.ContextStatesManager.SetVertexShaderConstantBuffer(ssaoPerFrameConstantBuffer, 0, true);
            renderingContext.ContextStatesManager.SetPixelShaderConstantBuffer(ssaoPerFrameConstantBuffer, 0, true);

            // Resources
            renderingContext.ContextStatesManager.SetPixelShaderResource(this.randomVectorsShaderResourceView, 0);

            // Samplers
            renderingContext.ContextStatesManager.SetSamplerState(renderingContext.DXDevice.CommonStates.LinearWrapSampler, 0);

            // When no normal-depth view is set, slot 1 is left unset here.
            if (NormalDepthShaderResourceView != null)
            {
                renderingContext.ContextStatesManager.SetPixelShaderResource(NormalDepthShaderResourceView, 1);
                renderingContext.ContextStatesManager.SetSamplerState(normalDepthSamplerState, 1);
            }
        }



        /// <summary>
        /// Perspective: halfWidth = far × tan(hFov / 2), so far 1000 and 90 degrees give 1000, and
        /// with aspect 1.5 halfHeight is about 666.7. Orthographic: hFov already holds the view
        /// width, so halfWidth is half of it.
        /// </summary>
        private void CreateCameraFrustumParts(float aspectRatio, float farPlaneDistance, bool isOrthographicCamera, float hFov)
        {
            var halfWidth = isOrthographicCamera 
                          ? hFov * 0.5f 
                          : farPlaneDistance * (float)Math.Tan(0.5f * hFov);

            var halfHeight = halfWidth / aspectRatio;

            this.ssao.FarCornerBottomLeft  = new Vector3(-halfWidth, -halfHeight, farPlaneDistance);
            this.ssao.FarCornerTopLeft     = new Vector3(-halfWidth, halfHeight, farPlaneDistance);
            this.ssao.FarCornerTopRight    = new Vector3(halfWidth, halfHeight, farPlaneDistance);
            this.ssao.FarCornerBottomRight = new Vector3(halfWidth, -halfHeight, farPlaneDistance);
        }

        /// <summary>
        /// Static, so all instances share the 14 base directions, which are filled on first use.
        /// </summary>
        private static Vector3[] _randomVectors;

        private void InitializeRandomVectors()
        {
            if (_randomVectors != null)
                return;


            // The first six entries are the unit axes; the remaining eight all have z = -1.
            _randomVectors             = new Vector3[14];
            _randomVectors[0]          = new Vector3(-1.0f, 0.0f,  0.0f);
            _randomVectors[1]          = new Vector3(+1.0f, 0.0f,  0.0f);
            _randomVectors[2]          = new Vector3( 0.0f,  -1.0f, 0.0f);
            _randomVectors[3]          = new Vector3( 0.0f, +1.0f, 0.0f);
            _randomVectors[4]          = new Vector3( 0.0f, 0.0f, -1.0f);
            _randomVectors[5]          = new Vector3( 0.0f, 0.0f, +1.0f);
            _randomVectors[6]          = new Vector3(+1.0f, 0.0f, -1.0f);
            _randomVectors[7]          = new Vector3(-1.0f, -1.0f,  -1.0f);
            _randomVectors[8]          = new Vector3(-1.0f, 0.0f, -1.0f);
            _randomVectors[9]          = new Vector3(+1.0f, -1.0f,  -1.0f);
            _randomVectors[10]          = new Vector3(+1.0f, +1.0f, -1.0f);
            _randomVectors[11]          = new Vector3(-0.0f,  -1.0f,  -1.0f);
            _randomVectors[12]          = new Vector3(-1.0f,  +1.0f, -1.0f);
            _randomVectors[13]          = new Vector3(0.0f, -1.0f, -1.0f);
        }

        /// <summary>
        /// Returns a length factor between 0.25 and 1 that shortens each base direction.
        /// </summary>
        float GetRandomNumber()
        {
            return (float)SharpDX.RandomUtil.NextDouble(_rnd, 0.25, 1);
        }

        /// <summary>
        /// Scales each base direction by its own random factor; for example, (+1, 0, 0) × 0.6 gives
        /// SampleVector1 = (0.6, 0, 0). Diagonals such as (-1, -1, -1) end up longer than axis
        /// vectors that get the same factor.
        /// </summary>
        private void GenerateRandomVectorsOffsets()
        {
            this.InitializeRandomVectors();


            this.ssao.SampleVector0 = _randomVectors[0] * GetRandomNumber();
            this.ssao.SampleVector1 = _randomVectors[1] * GetRandomNumber();
            this.ssao.SampleVector2 = _randomVectors[2] * GetRandomNumber();
            this.ssao.SampleVector3 = _randomVectors[3] * GetRandomNumber();
            this.ssao.SampleVector4 = _randomVectors[4] * GetRandomNumber();
            this.ssao.SampleVector5 = _randomVectors[5] * GetRandomNumber();
            this.ssao.SampleVector6 = _randomVectors[6] * GetRandomNumber();
            this.ssao.SampleVector7 = _randomVectors[7] * GetRandomNumber();
            this.ssao.SampleVector8 = _randomVectors[8] * GetRandomNumber();
            this.ssao.SampleVector9 = _randomVectors[9] * GetRandomNumber();
            this.ssao.SampleVector10= _randomVectors[10] * GetRandomNumber();
            this.ssao.SampleVector11= _randomVectors[11] * GetRandomNumber();
            this.ssao.SampleVector12= _randomVectors[12] * GetRandomNumber();
            this.ssao.SampleVector13= _randomVectors[13] * GetRandomNumber();
        }

        /// <summary>
        /// Builds a 64×64 BGRA texture of random bytes. Immutable usage means the data must be
        /// supplied at creation, which is why the array is pinned and passed in as a DataBox.
        /// </summary>
        private ShaderResourceView LoadRandomVectors(DXDevice device)
        {
            var textureDescription = new Texture2DDescription()
            {
                Width = TextureSize,
                Height = TextureSize,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
            };

            byte[] data = new byte[TextureSize * TextureSize * 4];

            // fill the texture with random values
            for (int y = 0; y < TextureSize; y++)
            {
                // Each row is 64 × 4 = 256 bytes, the same pitch given to the DataBox below.
                int rowOffset = y * TextureSize * 4;
                for (int x = 0; x < TextureSize; x++)
                {
                    int textureOffset = rowOffset + x * 4; // 4 is for RGBA

                    data[textureOffset + 0] = (byte)_rnd.Next(256);
                    data[textureOffset + 1] = (byte)_rnd.Next(256);
                    data[textureOffset + 2] = (byte)_rnd.Next(256);
                    data[textureOffset + 3] = (byte)_rnd.Next(256);
                }
            }

            // Pinning stops the array from moving while Direct3D reads it. The handle is freed in
            // finally even if texture creation throws.
            var textureDataPtr = GCHandle.Alloc(data, GCHandleType.Pinned);

            Texture2D texture2D;
            try
            {
                var dataBox = new DataBox(textureDataPtr.AddrOfPinnedObject(), TextureSize * 4, data.Length);
                texture2D = new Texture2D(device.Device, textureDescription, new[] { dataBox });
            }
            finally
            {
                textureDataPtr.Free();
            }

            var shaderResourceDescription = new ShaderResourceViewDescription()
            {
                Format = textureDescription.Format,
                Dimension = SharpDX.Direct3D.ShaderResourceViewDimension.Texture2D,
                Texture2D = new ShaderResourceViewDescription.Texture2DResource() 
                { 
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            };

            var shaderResourceView = new ShaderResourceView(device.Device, texture2D, shaderResourceDescription);

            if (device.IsDebugDevice)
            {
                texture2D.DebugName = "SSAORandomVectorsBuffer";
                shaderResourceView.DebugName = "SSAORandomVectorsShaderResourceView";
            }

            texture2D.Dispose(); // we no longer need it

            return shaderResourceView;
        }

        /// <summary>
        /// Releases the GPU objects created in OnInitializeResources and the fetched effect, then
        /// lets the base class dispose its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            DisposeHelper.DisposeAndNullify(ref ssaoPerFrameConstantBuffer);

            DisposeHelper.DisposeAndNullify(ref randomVectorsShaderResourceView);

            DisposeHelper.DisposeAndNullify(ref normalDepthSamplerState);

            DisposeHelper.DisposeAndNullify(ref inputLayoutSharedResource);
            DisposeHelper.DisposeAndNullify(ref vertexShaderSharedResource);
            
            if (_superShadowShaderEffectInstance != null)
            {
                _superShadowShaderEffectInstance.Dispose();
                _superShadowShaderEffectInstance = null;
            }

            base.Dispose(disposing);
        }
    }
}
