using System.Collections.Generic;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Shaders;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// EnvironmentalMapEffect is used to render a geometry with an environmental cube map (<see cref="IEnvironmentalMapMaterial.EnvironmentalCubeMap"/>).
    /// The <see cref="IEnvironmentalMapMaterial.ReflectionFactor"/> and <see cref="IEnvironmentalMapMaterial.ReflectionMap"/> define how much a pixel will be a reflection of the environment.
    /// </summary>
    /// <remarks>
    /// The geometry can also have a texture that is multiplied with the result reflection color.
    /// </remarks>
    public class EnvironmentalMapEffect : Effect
    {
        public const string EffectName = "EnvironmentalMapEffect";

        private SuperShader _superShader;

        private RenderingContext _renderingContext;
        

        private SharedDXResourceWrapper<PixelShader> _pixelShader;

        private SharedDXResourceWrapper<PixelShader> _pixelShaderNoTexture;

        private SamplerState _samplerState;

        private SharpDX.Color3 _reflectionColor;
        private ShaderResourceView _reflectionColorMap;

        public override InputLayoutType RequiredInputLayoutType
        {
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        public EnvironmentalMapEffect()
            : base(EffectName)
        {
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (IsInitialized)
                return;

            parentDXDevice = dxDevice;

            _samplerState = parentDXDevice.CreateSamplerState(SharpDX.Direct3D11.Filter.MinMagMipLinear, TextureAddressMode.Wrap);

            _pixelShader = parentDXDevice.EffectsManager.GetPixelShader("SuperShader.bytecode.SuperShader_Reflection-Texture.ps", true);
            _pixelShaderNoTexture = parentDXDevice.EffectsManager.GetPixelShader("SuperShader.bytecode.SuperShader_Reflection-NoTexture.ps", true);

            base.OnInitializeResources(dxDevice);
        }


        // OnApplyPerFrameSettings method is executed once for each frame.
        // Its task is to enable the effect.
        // It also has all the information about the camera and lights.
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            if (!renderingContext.DXScene.IsOnMainRenderThread())
                throw new DXEngineException("EnvironmentalMapEffect does not support multi-threaded rendering can be only executed on the main rendering thread (the thread that was used to create the DXScene).");

            // The context is stored so ApplyMaterial can reach its ContextStatesManager.
            // ApplyMaterial therefore depends on a prior per-frame call.
            _renderingContext = renderingContext;

            // The SuperShader is created lazily here or in PreloadShaders, whichever runs first.
            // Both paths use the same null check, so it is created only once.
            if (_superShader == null)
            {
                _superShader = new SuperShader();
                _superShader.InitializeResources(parentDXDevice);
            }

            _superShader.ApplyPerFrameSettings(camera, lights, renderingContext);
        }


        // ApplyMaterial method is called for each geometry rendering.
        // It is called with the material of the rendered geometry.
        // Its task is to set any per geometry settings (for example shader resources like textures).
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // SuperShader sets the common state first. The bindings below then replace its pixel
            // shader and slots 0 to 2 for this effect.
            _superShader.ApplyMaterial(material, renderableGeometry);
            _superShader.ApplyMaterialOverrides();

            var contextStatesManager = _renderingContext.ContextStatesManager;

            // Set environmental cube map
            var iEnvironmentalMapMaterial = material as IEnvironmentalMapMaterial;
            // Without a cube map nothing below is set, so the pixel shader chosen by SuperShader
            // stays bound.
            if (iEnvironmentalMapMaterial != null && iEnvironmentalMapMaterial.EnvironmentalCubeMap != null)
            {
                contextStatesManager.SetPixelShaderResource(iEnvironmentalMapMaterial.EnvironmentalCubeMap, 0);
                contextStatesManager.SetSamplerState(_samplerState, 0);

                var reflectionMap = iEnvironmentalMapMaterial.ReflectionMap;
                // With no reflection map, a texture of the constant ReflectionFactor color is
                // used. The shader can then always sample slot 1.
                if (reflectionMap == null)
                    reflectionMap = CreateReflectionMap(iEnvironmentalMapMaterial.ReflectionFactor);

                contextStatesManager.SetPixelShaderResource(reflectionMap, 1);
                contextStatesManager.SetSamplerState(_samplerState, 1);


                // Reflection color is multiplied with any diffuse texture - no additional diffuse texture is needed for that
                var diffuseTextureMaterial = material as IDiffuseTextureMaterial;

                // Only the first diffuse texture and its sampler are used. The sampler index 0
                // assumes SamplerStates has an entry wherever DiffuseTextures does.
                if (diffuseTextureMaterial != null && diffuseTextureMaterial.DiffuseTextures != null && diffuseTextureMaterial.DiffuseTextures[0] != null)
                {
                    contextStatesManager.SetPixelShaderResource(diffuseTextureMaterial.DiffuseTextures[0], 2);
                    contextStatesManager.SetSamplerState(diffuseTextureMaterial.SamplerStates[0], 2);

                    contextStatesManager.PixelShader = _pixelShader.Resource;
                }
                else
                {
                    contextStatesManager.PixelShader = _pixelShaderNoTexture.Resource;
                }
            }
        }

        /// <summary>
        /// Caches one color texture and rebuilds it only when the color changes. Alternating
        /// between two materials with different factors therefore recreates the texture on every
        /// switch.
        /// </summary>
        private SharpDX.Direct3D11.ShaderResourceView CreateReflectionMap(SharpDX.Color3 reflectionColor)
        {
            if (_reflectionColorMap != null && _reflectionColor == reflectionColor)
                return _reflectionColorMap;

            // Free previous resource
            if (_reflectionColorMap != null)
                _reflectionColorMap.Dispose();
            
            // Create shader view with reflection color
            _reflectionColorMap = OnePixelTexture.CreateOnePixelTexture(parentDXDevice.Device, new SharpDX.Color4(reflectionColor, 1));

            _reflectionColor = reflectionColor;

            return _reflectionColorMap;
        }


        // PreloadShaders is called after all resources are initialized.
        // Here it only makes sure that the SuperShader is created and initialized.
        public override void PreloadShaders()
        {
            if (_superShader == null)
            {
                _superShader = new SuperShader();
                _superShader.InitializeResources(parentDXDevice);
            }
        }


        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisposeHelper.DisposeAndNullify(ref _pixelShader);
                    DisposeHelper.DisposeAndNullify(ref _pixelShaderNoTexture);
                    
                    DisposeHelper.DisposeAndNullify(ref _samplerState);

                    if (_superShader != null)
                    {
                        _superShader.Dispose();
                        _superShader = null;
                    }

                    if (_reflectionColorMap != null)
                    {
                        _reflectionColorMap.Dispose();
                        _reflectionColorMap = null;

                        // The color is reset together with the view so the cache state stays
                        // consistent. The null view alone already forces a rebuild on the next
                        // call.
                        _reflectionColor = SharpDX.Color3.Black;
                    }

                    _renderingContext = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
