using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Shaders;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// StandardEffect is Effect class that is used for standard rendering of 3D scene.
    /// 
    /// Each call to ApplyPerFrameSettings decides whether SuperShader or DirectionalLightShader is used to render objects.
    /// </summary>
    public class StandardEffect : Effect, IMultiPassEffect
    {
        /// <summary>
        /// StandardEffect name
        /// </summary>
        public const string EffectName = "StandardEffect";


        /// <summary>
        /// Both shaders are created lazily by CreateSuperShader and CreateDirectionalLightShader,
        /// so either field can be null until the first frame, the first MultiMapMaterial,
        /// PreloadShaders or a Get call.
        /// </summary>
        private SuperShader mySuperShader;
        private DirectionalLightShader myDirectionalLightShader;

        /// <summary>
        /// Holds whichever shader the last IsUsingSuperShader call chose; ApplyMaterial and
        /// ApplyRenderingPass depend on it, and ApplyMaterial throws while it is still null.
        /// </summary>
        private IStandardShader myUsedStandardShaderForPerFrameSettings;

        /// <summary>
        /// Stored per frame so that ApplyMaterial can replay ApplyPerFrameSettings on the
        /// SuperShader when a MultiMapMaterial forces a switch in the middle of a frame.
        /// </summary>
        private ICamera myCamera;
        private IList<ILight> myLights;
        private RenderingContext myRenderingContext;

        /// <summary>
        /// Custom buffers are kept here as well as passed on, so that a shader created later still
        /// receives them from its Create method.
        /// </summary>
        private SharpDX.Direct3D11.Buffer perFrameCameraConstantsBuffer;
        private SharpDX.Direct3D11.Buffer perFrameLightsConstantBuffer;


        #region RequiredInputLayoutType
        /// <summary>
        /// Gets the required InputLayoutType for this Effect (Position | Normal).
        /// 
        /// The geometry that uses this effect must have at least this geometry information, otherwise an error is shown.
        /// </summary>
        public override Elvozo.DirectX.InputLayoutType RequiredInputLayoutType
        {
            // Both flags are required; geometry without normals cannot be drawn by this effect.
            get { return InputLayoutType.Position | InputLayoutType.Normal; }
        }

        #endregion


        #region Constructors
        /// <summary>
        /// Initializes a new StandardEffect
        /// </summary>
        public StandardEffect()
            : this(StandardEffect.EffectName)
        { }

        /// <summary>
        /// Initializes a new StandardEffect
        /// </summary>
        /// <param name="name">Name of the effect</param>
        public StandardEffect(string name)
            : base(name)
        { }
        #endregion


        #region OnInitializeResources
        /// <summary>
        /// OnInitializeResources is called from DXDevice.AddEffect method after effect was added.
        /// If we have constant resources, we can create them here.
        /// Note that the effect can also be initialized with InitializeResources call later on (when first object with this effect is shows).
        /// </summary>
        /// <param name="dxDevice"></param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Resources are set up only once; later calls return early.
            if (this.IsInitialized)
                return;

            // The device is recorded here, and shaders that already exist are initialized with it.
            // Other shaders are created on demand and are initialized with this device when it is not null.
            this.parentDXDevice = dxDevice;

            if (dxDevice != null)
            {
                if (this.myDirectionalLightShader != null)
                    this.myDirectionalLightShader.InitializeResources(dxDevice);

                if (this.mySuperShader != null)
                    this.mySuperShader.InitializeResources(dxDevice);
            }

            // Call base as last as possible (base.OnInitializeResources(dxDevice) will set the IsInitialized flag so that further calls will be skipped)
            base.OnInitializeResources(dxDevice);
        }

        #endregion


        #region ApplyPerFrameSettings
        /// <summary>
        /// This method is called once per frame to set the shared constant buffer
        /// </summary>
        /// <param name="camera">Camera object</param>
        /// <param name="lights">List of Light objects</param>
        /// <param name="renderingContext">RenderingContext</param>
        protected override void OnApplyPerFrameSettings(ICamera camera, IList<ILight> lights, RenderingContext renderingContext)
        {
            // The return value is ignored; the call is made for its side effect, which sets
            // myUsedStandardShaderForPerFrameSettings. It must come before the next line.
            IsUsingSuperShader(lights, renderingContext.DXScene); // Determine which DXShader to use (depends on ShaderQuality and count of lights)

            myUsedStandardShaderForPerFrameSettings.ApplyPerFrameSettings(camera, lights, renderingContext);

            // These are saved after the chosen shader has been applied and are used only to catch
            // the SuperShader up in ApplyMaterial.
            this.myCamera = camera;
            this.myLights = lights;
            this.myRenderingContext = renderingContext;
        }
        #endregion


        #region ApplyMaterial
        /// <summary>
        /// OnApplyMaterial sets the material's constant buffer, sets textures, sets shaders and flags
        /// </summary>
        /// <param name="material">Material</param>
        /// <param name="renderableGeometry">RenderablePrimitiveBase</param>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            // ApplyMaterial relies on a shader having been chosen by an earlier
            // ApplyPerFrameSettings.
            if (myUsedStandardShaderForPerFrameSettings == null)
                throw new DXEngineException("ApplyPerFrameSettings method was not called before calling ApplyMaterial method.");


            // A MultiMapMaterial always goes to the SuperShader, even in a frame where the
            // DirectionalLightShader was chosen.
            if (material is MultiMapMaterial) // Always use SuperShader
            {
                if (myUsedStandardShaderForPerFrameSettings != this.mySuperShader)
                {
                    // The SuperShader may not exist yet when the DirectionalLightShader was chosen
                    // for this frame.
                    CreateSuperShader();

                    // ApplyPerFrameSettings has to be called again if LastUsedFrameNumber is different than current render frame
                    if (mySuperShader.LastUsedFrameNumber != this.LastUsedFrameNumber)
                        mySuperShader.ApplyPerFrameSettings(this.myCamera, this.myLights, this.myRenderingContext);
                }


                // myUsedStandardShaderForPerFrameSettings is left unchanged, so later non-MultiMap
                // materials keep using the shader chosen for the frame.
                this.mySuperShader.ApplyMaterial(material, renderableGeometry);
            }
            else
            {
                // The shader chosen for this frame handles every other material type.
                myUsedStandardShaderForPerFrameSettings.ApplyMaterial(material, renderableGeometry);
            }
        }
        #endregion


        #region PreloadShaders
        /// <summary>
        /// This methods will preload all possible shaders that can be used by this effect.
        /// </summary>
        public override void PreloadShaders()
        {
            // Each shader is created first so that the null check is not needed. Preloading only
            // happens once the effect has a device, because the shaders are initialized only when
            // parentDXDevice is set.
            CreateDirectionalLightShader();

            if (this.IsInitialized)
                myDirectionalLightShader.PreloadShaders();

            CreateSuperShader();
            
            if (this.IsInitialized)
                mySuperShader.PreloadShaders();
        }
        #endregion


        #region SetCustomPerFrameConstantBuffers
        /// <summary>
        /// SetCustomPerFrameConstantBuffers can be used to set custom perFrameCameraConstantsBuffer and/or perFrameLightsConstantBuffer.
        /// 
        /// PerFrameCameraConstantsBuffer contains View and Projection matrices and also other settings that depend on the camera (for example AmbientColor...).
        /// This buffer is intended to be set once per rendered frame (when scene rendering starts), but if different camera is used to render specific
        /// part of the scene, this buffer might be changed between camera changges.
        /// 
        /// PerFrameLightsConstantBuffer contains light settings that are the same for all lights.
        /// Without custom list of lights, lights are determined at scene rendering start and all objects that use standard lighting will use lights that are 
        /// in the DXScene.Lights list. However if a custom list of lights is given this buffer needs to be changed (only one version of this buffer is stored 
        /// even when in one frame multiple DXShader objects are used with different lights, because only the currently used DXShader uses its buffers values).
        /// </summary>
        /// <param name="perFrameCameraConstantsBuffer">buffer for custom camera</param>
        /// <param name="perFrameLightsConstantBuffer">buffer for custom lights</param>
        public void SetCustomPerFrameConstantBuffers(SharpDX.Direct3D11.Buffer perFrameCameraConstantsBuffer, SharpDX.Direct3D11.Buffer perFrameLightsConstantBuffer)
        {
            // The buffers are remembered for shaders that do not exist yet; null buffers are
            // stored and passed on unchanged.
            this.perFrameCameraConstantsBuffer = perFrameCameraConstantsBuffer;
            this.perFrameLightsConstantBuffer = perFrameLightsConstantBuffer;

            // Only shaders that already exist are updated here; the others pick up the values when
            // they are created.
            if (this.myDirectionalLightShader != null)
                this.myDirectionalLightShader.SetCustomPerFrameConstantBuffers(perFrameCameraConstantsBuffer, perFrameLightsConstantBuffer);

            if (this.mySuperShader != null)
                this.mySuperShader.SetCustomPerFrameConstantBuffers(perFrameCameraConstantsBuffer, perFrameLightsConstantBuffer);
        }
        #endregion


        #region IsUsingSuperShader / CreateSuperShader / CreateDirectionalLightShader
        /// <summary>
        /// This is an obsolete method - always use the method that also takes an DXScene as an input parameter
        /// </summary>
        /// <param name="lights">List of lights</param>
        /// <returns>true if using SuperShader or false when DirectionalLightShader is used</returns>
        [Obsolete("IsUsingSuperShader that takes only lights list is obsolete. Use method that also takes DXScene as a parameter. This way it is possible to use SuperShader in case SSAO is used.")]
        public bool IsUsingSuperShader(IList<ILight> lights)
        {
            // A null scene is passed, so the decision rests only on the lights.
            return IsUsingSuperShader(lights, null);
        }

        /// <summary>
        /// IsUsingSuperShader tests if custom lights are preset and if the Shader uses DirectionalLightShader or SuperShader shader
        /// </summary>
        /// <param name="lights">List of lights</param>
        /// <param name="dxScene">DXScene object</param>
        /// <returns>true if using SuperShader or false when DirectionalLightShader is used</returns>
        public bool IsUsingSuperShader(IList<ILight> lights, DXScene dxScene)
        {
            // When this is true, the SuperShader is used and becomes the shader applied for the
            // frame; otherwise the DirectionalLightShader is used.
            bool useSuperShader = LightPacker.ExceedsSimpleLighting(lights, dxScene);
            if (useSuperShader)
            {
                // This creates the shader on first use; it is a no-op when the shader already
                // exists.
                CreateSuperShader();

                myUsedStandardShaderForPerFrameSettings = this.mySuperShader;
                return useSuperShader;
            }

            CreateDirectionalLightShader();

            myUsedStandardShaderForPerFrameSettings = myDirectionalLightShader;

            return useSuperShader;
        }


        /// <summary>
        /// GetSuperShader returns shader that is initialized and ready to be used.
        /// </summary>
        /// <returns>SuperShader</returns>
        public SuperShader GetSuperShader()
        {
            // The shared instance is returned with an extra reference, so a caller's Dispose
            // releases only that reference and does not free the shader this effect still uses.
            CreateSuperShader();

            mySuperShader.AddRef();  // This way when .Dispose() is called, it is not really disposed

            return mySuperShader;
        }

        /// <summary>
        /// GetDirectionalLightShaders returns DirectionalLightShader that is initialized and ready to be used.
        /// </summary>
        /// <returns>DirectionalLightShader</returns>
        public DirectionalLightShader GetDirectionalLightShader()
        {
            CreateDirectionalLightShader();

            myDirectionalLightShader.AddRef();  // This way when .Dispose() is called, it is not really disposed

            return myDirectionalLightShader;
        }


        /// <summary>
        /// Lazy creation. InitializeResources runs only when the effect already has a device, and
        /// the custom per-frame buffers are always applied, including when they are null.
        /// </summary>
        private void CreateSuperShader()
        {
            if (mySuperShader != null)
                return;

            // The shader is created once and reused. Dispose sets the field back to null, so a
            // later call creates a new instance.
            mySuperShader = new SuperShader();

            if (parentDXDevice != null)
                mySuperShader.InitializeResources(parentDXDevice);

            mySuperShader.SetCustomPerFrameConstantBuffers(this.perFrameCameraConstantsBuffer, this.perFrameLightsConstantBuffer);
        }

        /// <summary>
        /// Same lazy pattern as CreateSuperShader, applied to the DirectionalLightShader.
        /// </summary>
        private void CreateDirectionalLightShader()
        {
            if (myDirectionalLightShader != null)
                return;

            myDirectionalLightShader = new DirectionalLightShader();

            if (parentDXDevice != null)
                myDirectionalLightShader.InitializeResources(parentDXDevice);

            myDirectionalLightShader.SetCustomPerFrameConstantBuffers(this.perFrameCameraConstantsBuffer, this.perFrameLightsConstantBuffer);
        }
        #endregion


        /// <summary>
        /// Also resets the SuperShader's LastUsedFrameNumber: a MultiMapMaterial in a frame that uses the DirectionalLightShader
        /// then applies the SuperShader's per frame settings (camera) again (for example for the right eye of a VR frame).
        /// </summary>
        public override void ResetLastUsedFrameNumber()
        {
            base.ResetLastUsedFrameNumber();

            if (mySuperShader != null)
                mySuperShader.ResetLastUsedFrameNumber();
        }


        #region ResetRenderableGeometryMaterialFlagsValue
        /// <summary>
        /// Every renderable geometry contains RenderableGeometryMaterialFlagsValue that is used by SuperShader to determine required treatment for the material.
        /// 
        /// If we call SuperShader.GetSuperShader(DXScene scene) to get custom SuperShader and then call SuperShader.SetCustomPerFrameConstantBuffers to set options for custom lighting, then the SuperShader would decide that it can simplify some steps (for example it would skip calculation of point lights or transparency).
        /// 
        /// In this situation, we need to reset all RenderableGeometryMaterialFlagsValue so that SuperShader would be calculated with all needed features.
        /// 
        /// This method calls ResetRenderableGeometryMaterialFlagsValue method on the shaders that are used by this effect.
        /// </summary>
        public void ResetRenderableGeometryMaterialFlagsValue()
        {
            // Only shaders that have been created are reset; a shader that was never created has
            // no stored flags.
            if (myDirectionalLightShader != null)
                myDirectionalLightShader.ResetRenderableGeometryMaterialFlagsValue();

            if (mySuperShader != null)
                mySuperShader.ResetRenderableGeometryMaterialFlagsValue();
        }
        #endregion


        #region IsUsingPerPixelShader
        /// <summary>
        /// Static method that determines if the PerPixelShaderQuality is used (or another PerVertexShaderQuality).
        /// </summary>
        /// <param name="shaderQuality">ShaderQuality</param>
        /// <returns>true when shaderQuality param is equal to or greater than PerPixelShaderQuality</returns>
        public static bool IsUsingPerPixelShader(ShaderQuality shaderQuality)
        {
            // This relies on the ShaderQuality enum order, where every value at or above
            // PerPixelShaderQuality counts as per-pixel.
            return shaderQuality >= ShaderQuality.PerPixelShaderQuality;
        }
        #endregion

        #region IMultiPassEffect interface
        /// <summary>
        /// If transparent objects need to be sorted and rendered triangle by triangle instead of rendering whole object each rendering pass, call GetRequiredRenderingPassesCount to determine how many render passes are required for a Mesh object.
        /// GetRequiredRenderingPassesCount calls the same method on the SuperShader.
        /// </summary>
        /// <param name="lights">List of Light objects</param>
        /// <param name="renderingContext">RenderingContext</param>
        /// <returns>Required rendering passes count</returns>
        public int GetRequiredRenderingPassesCount(IList<ILight> lights, RenderingContext renderingContext)
        {
            // The static SuperShader method is used even when the DirectionalLightShader was
            // chosen for this frame.
            return SuperShader.GetRequiredRenderingPassesCount(lights, renderingContext);
        }

        /// <summary>
        /// ApplyRenderingPass method is called to prepare shaders and materials for each rendering pass.
        /// ApplyRenderingPass is called after ApplyPerFrameSettings and ApplyMaterial methods are called and before MeshRenderer rendering.
        /// <para>Note that rendering passes indices start at 0 and not at 1.</para>
        /// 
        /// </summary>
        /// <param name="renderingPassIndex">Rendering pass index (starts at 0)</param>
        /// <param name="renderingContext">RenderingContext</param>
        public void ApplyRenderingPass(int renderingPassIndex, RenderingContext renderingContext)
        {
            // Rendering passes apply only when the SuperShader was chosen for the frame. Otherwise
            // nothing is done, including when a MultiMapMaterial switched to the SuperShader only
            // inside ApplyMaterial.
            if (this.mySuperShader == null || this.myUsedStandardShaderForPerFrameSettings != this.mySuperShader)
                return;

            this.mySuperShader.ApplyRenderingPass(renderingPassIndex, renderingContext);
        }
        #endregion

        /// <summary>
        /// Call Dispose method to free resources that are associated with this StandardEffect.
        /// </summary>
        /// <param name="disposing">true when Disposing is called from Dispose method</param>
        protected override void Dispose(bool disposing)
        {
            // The finally block makes sure base.Dispose runs even if disposing a shader throws.
            try
            {
                if (disposing)
                {
                    // here object need to be null so that new instance will be created on next use
                    // if parentDXDevice is not null, the new shader will also be initialized
                    if (this.myDirectionalLightShader != null)
                    {
                        myDirectionalLightShader.Dispose();
                        this.myDirectionalLightShader = null;
                    }

                    if (this.mySuperShader != null)
                    {
                        mySuperShader.Dispose();
                        this.mySuperShader = null;
                    }

                    // The custom buffers are dropped but not disposed here, because they were
                    // handed in from outside the effect.
                    this.perFrameCameraConstantsBuffer = null;
                    this.perFrameLightsConstantBuffer  = null;

                    // Dropping these references prevents a stale camera or lights from being
                    // replayed into a new SuperShader.
                    this.myCamera = null;
                    this.myLights = null;
                    this.myRenderingContext = null;
                }
            }            
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
