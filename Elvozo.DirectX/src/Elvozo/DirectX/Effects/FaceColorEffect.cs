/*
 * Renders geometry with one colour per face by borrowing the SuperShader of the StandardEffect and
 * swapping in a dedicated pixel shader. Initialization fetches the SuperShader and the face-colour
 * pixel shader. Per-frame settings cache the frame's ContextStatesManager and pass camera and
 * lights to the SuperShader. ApplyMaterial then lets the SuperShader bind its material state
 * before overriding the pixel shader, texture slot 0 and sampler slot 0 for face-colour materials,
 * so OnApplyPerFrameSettings must run before ApplyMaterial.
 */
using System.Collections.Generic;
using System.Linq;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Shaders;
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Effects
{
    public class FaceColorEffect : Effect
    {
        private static readonly object _sharedSyncRoot = new object();

        private SuperShader _superShader;
        private ContextStatesManager _contextStatesManager;

        private SamplerState _samplerState;

        private SharedDXResourceWrapper<PixelShader> _faceColorPixelShader;
        private const string ShaderSubPath = "SuperShader.bytecode.SuperShader_PerFaceColor.ps";

        public override InputLayoutType RequiredInputLayoutType
        {
            // Both flags are combined, so the geometry must supply positions and normals.
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        /// <summary>
        /// FaceColorEffect constructor
        /// </summary>
        public FaceColorEffect()
            : base(EffectName)
        {
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Repeated initialization returns early, so the SuperShader and pixel shader are
            // fetched only once.
            if (IsInitialized)
                return;

            parentDXDevice = dxDevice;

            // Reuse the SuperShader from the StandardEffect
            StandardEffect standardEffect = dxDevice.EffectsManager.GetEffect<StandardEffect>(createNewEffectInstanceIfNotFound: true, exactlyMatchType: true);
            if (standardEffect != null)
            {
                // Only the SuperShader is kept. The StandardEffect reference used to reach it is
                // disposed straight away, and the SuperShader itself is disposed later in Dispose.
                _superShader = standardEffect.GetSuperShader();
                standardEffect.Dispose();
            }


            _samplerState = parentDXDevice.CommonStates.WrapSampler;

            _faceColorPixelShader = parentDXDevice.EffectsManager.GetPixelShader(ShaderSubPath, true);

            base.OnInitializeResources(dxDevice);
        }

        public override void PreloadShaders()
        {
            if (_superShader == null)
                return;

            _superShader.PreloadShaders();
        }

        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // Cached here because ApplyMaterial receives no rendering context of its own.
            _contextStatesManager = renderingContext.ContextStatesManager;
            _superShader.ApplyPerFrameSettings(camera, lights, renderingContext);
        }

        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            _superShader.ApplyMaterial(material, renderableGeometry);

            var faceColorMaterial = material as IFaceColorMaterial;
            // Other materials keep whatever the SuperShader bound. Face-colour materials get their
            // colour data at texture slot 0, read through the wrap sampler at sampler slot 0.
            if (faceColorMaterial != null)
            {
                _contextStatesManager.SetPixelShaderResource(faceColorMaterial.FaceColorsShaderResourceView, 0);
                _contextStatesManager.SetSamplerState(_samplerState, 0);

                _contextStatesManager.SetPixelShader(_faceColorPixelShader.Resource);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The shader wrappers are released only on explicit disposal, after the base class has
            // done its own cleanup.
            if (disposing)
            {
                if (_superShader != null)
                {
                    _superShader.Dispose();
                    _superShader = null;
                }

                DisposeHelper.DisposeAndNullify(ref _faceColorPixelShader);
            }
        }

        /// <summary>
        /// Name of the effect.
        /// </summary>
        public const string EffectName = "FaceColorEffect";
    }
}
