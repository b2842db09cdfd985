using System;
using System.Collections.Generic;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.PostProcessing;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// PrepareVarianceShadowMappingRenderingStep represents the internal rendering step that prepares Variance Shadow Mapping.
    /// </summary>
    public sealed class PrepareVarianceShadowMappingRenderingStep : RenderingStepBase
    {
        /// <summary>
        /// Supplies the shadow map size, blur size, threshold, bias and the rendering steps that
        /// this step enables, disables and configures every frame.
        /// </summary>
        private readonly VarianceShadowRenderingProvider _varianceShadowRenderingProvider;

        // Shadow map textures and views
        private Texture2D _shadowMapTexture;
        private Texture2DDescription _shadowMapTextureDescription;
        private RenderTargetView _shadowMapRenderTargetView; // Gives access to texture1 to write shadow to
        private DepthStencilView _shadowMapDepthStencilView; // To write depth depth buffer;
        private ShaderResourceView _shadowMapShaderResourceView; // Gives access to depth texture (R32G32_Float)

        private Texture2D _blured1Texture;
        private Texture2DDescription _blured1TextureDescription;
        private RenderTargetView _blured1RenderTargetView; // Gives access to blured1 to write shadow to
        private ShaderResourceView _blured1ShaderResourceView; // Gives access to blured1 texture (R32G32_Float)
        private Texture2D _blured2Texture;
        private Texture2DDescription _blured2TextureDescription;
        private RenderTargetView _blured2RenderTargetView; // Gives access to blured2 to write shadow to
        private ShaderResourceView _blured2ShaderResourceView; // Gives access to blured2 texture (R32G32_Float)
        
        /// <summary>
        /// Size the current shadow textures were created for; OnRun compares it with ShadowMapSize
        /// and recreates the textures only when the two differ.
        /// </summary>
        private int _usedShadowMapSize;
        private Viewport _shadowMapViewport;
        private static object _debugLogCategory;

        /// <summary>
        /// Statistics snapshot taken at the end of OnRun; ApplyRenderTimeStatistics later moves
        /// everything added after it into RenderShadowsMs.
        /// </summary>
        private double _prepareRenderTime;
        private double _drawRenderTime;
        private double _postProcessingRenderTime;

        /// <summary>
        /// Reused buffer for the eight scene bounding box corners, so no array is allocated each
        /// frame.
        /// </summary>
        private Vector3[] _sceneBoundsCorners;
        private List<PostProcessBase> _postProcessesList;
        private VarianceShadowDepthEffect _shadowDepthEffect;
        private SuperShadowShaderEffect _superShadowShaderEffect;
        private RenderingContext _lastUsedRenderingContext;
        private Bounds _sceneBounds;
        private List<ILight> _shadowLights;
        private List<ILight> _nonShadowLights;
        private VarianceDepthBlurPostProcess _depthBlurPostProcess1;
        private VarianceDepthBlurPostProcess _depthBlurPostProcess2;
        /// <summary>
        /// A single-element array whose element is updated in place, so holders of the array or of
        /// its ShadowLightData always see the current frame's values.
        /// </summary>
        private ShadowLightData[] _singleShadowLightDataArray;
        private RenderObjectsRenderingStep _renderObjectsRenderingStep;

        /// <summary>
        /// Gets a ShaderResourceView that contains shadow map.
        /// </summary>
        public ShaderResourceView ShadowShaderResourceView
        {
            get { return _shadowMapShaderResourceView; }
        }

        /// <summary>
        /// Gets a ShaderResourceView that contains shadow map after first blur process.
        /// </summary>
        public ShaderResourceView BluredShaderResourceView1
        {
            get { return _blured1ShaderResourceView; }
        }

        /// <summary>
        /// Gets a ShaderResourceView that contains shadow map after second blur process.
        /// </summary>
        public ShaderResourceView BluredShaderResourceView2
        {
            get { return _blured2ShaderResourceView; }
        }

        /// <summary>
        /// Creates a new PrepareVarianceShadowMappingRenderingStep instance.
        /// </summary>
        /// <param name="name">name</param>
        /// <param name="varianceShadowRenderingProvider">VarianceShadowRenderingProvider</param>
        /// <param name="description">step description</param>
        /// <exception cref="ArgumentNullException">Throws an ArgumentNullException when mandatory parameters are null.</exception>
        public PrepareVarianceShadowMappingRenderingStep(string name, VarianceShadowRenderingProvider varianceShadowRenderingProvider, string description = null)
            : base(name, description)
        {
            if (varianceShadowRenderingProvider == null)
                throw new ArgumentNullException("varianceShadowRenderingProvider");

            _varianceShadowRenderingProvider = varianceShadowRenderingProvider;
        }

        protected override void OnInitializeResources(DXScene dxScene)
        {
            // Releases anything from an earlier initialization so that repeated initialization
            // does not leak GPU resources.
            Dispose(); // Clean any created resources, if any

            DXDevice dxDevice = dxScene.DXDevice;

            // The R32G32_Float render targets and the blur passes used here need feature level
            // 10_0 or higher.
            if (dxDevice.DeviceCapabilities.FeatureLevel < SharpDX.Direct3D.FeatureLevel.Level_10_0)
                throw new DXEngineException("Shadow mapping is not supported on feature level lower 10.");


            // Reuses a depth effect already registered on the device; otherwise one is created and
            // registered so later lookups find it.
            _shadowDepthEffect = dxDevice.EffectsManager.GetEffect("VarianceShadowDepthEffect") as VarianceShadowDepthEffect;

            if (_shadowDepthEffect == null)
            {
                _shadowDepthEffect = new VarianceShadowDepthEffect();

                _shadowDepthEffect.InitializeResources(dxDevice);
                dxDevice.EffectsManager.RegisterEffect(_shadowDepthEffect);
            }

            _superShadowShaderEffect = dxDevice.EffectsManager.GetEffect<SuperShadowShaderEffect>(true, true);


            // Creates the size-dependent textures now, so that the blur step below can be given
            // valid textures and views.
            CreateShadowMapResources(dxDevice, _varianceShadowRenderingProvider.ShadowMapSize);

            _depthBlurPostProcess1 = new VarianceDepthBlurPostProcess(false, _varianceShadowRenderingProvider.ShadowDepthBluringSize);
            _depthBlurPostProcess1.InitializeResources(dxDevice);

            _depthBlurPostProcess2 = new VarianceDepthBlurPostProcess(true, _varianceShadowRenderingProvider.ShadowDepthBluringSize);
            _depthBlurPostProcess2.InitializeResources(dxDevice);


            if (_postProcessesList == null)
                _postProcessesList = new List<PostProcessBase>();
            else
                _postProcessesList.Clear();

            _postProcessesList.Add(_depthBlurPostProcess1);
            _postProcessesList.Add(_depthBlurPostProcess2);

            _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep.PostProcesses = _postProcessesList;


            // Blur textures exist only when ShadowDepthBluringSize > 1; with a smaller size they
            // are null and must not be passed on.
            if (_varianceShadowRenderingProvider.ShadowDepthBluringSize > 1)
            {
                // Ping-pongs the two blur passes: the shadow map is blurred into blured1, and
                // blured1 is blurred into blured2. OnRun uses blured1 as the map the lighting
                // shaders sample.
                InitializeDepthBlurResources();
            }

            // The depth pass renders only shadow-casting lights and draws every object with the
            // variance depth effect.
            _varianceShadowRenderingProvider.RenderShadowDepthRenderingStep.FilterLightsFunction = FilterShadowLights;
            _varianceShadowRenderingProvider.RenderShadowDepthRenderingStep.OverrideEffect = _shadowDepthEffect;
        }

        /// <summary>
        /// Redirects the scene's object rendering step to the shadow-aware effect. It returns early
        /// if a step is already attached, so repeated calls do not subscribe the event twice.
        /// </summary>
        internal void AttachShadowOverrides(DXScene dxScene)
        {
            // Only the first instance of PrepareVarianceShadowMappingRenderingStep initializes the target rendering step settings
            if (_renderObjectsRenderingStep != null)
                return; 

            var renderObjectsRenderingStep = dxScene.DefaultRenderObjectsRenderingStep;

            // Falls back to the last RenderObjectsRenderingStep in the list when the default one
            // is not part of the rendering steps.
            if (!dxScene.RenderingSteps.Contains(renderObjectsRenderingStep))
            {
                // If DefaultRenderObjectsRenderingStep is not added to dxScene.RenderingSteps, then we try to find the last RenderObjectsRenderingStep and try to add our functions to that step
                renderObjectsRenderingStep = dxScene.RenderingSteps.FindLast<RenderObjectsRenderingStep>(false);
            }
            
            if (renderObjectsRenderingStep == null)
                throw new Exception("Cannot find RenderObjectsRenderingStep");

            // Assign _superShadowShaderEffect
            renderObjectsRenderingStep.OverrideEffect = _superShadowShaderEffect;

            // Shadow-casting lights are taken into account through the shadow map, so they are
            // left out of normal lighting here.
            renderObjectsRenderingStep.FilterLightsFunction = FilterNonShadowLights;

            // Only objects that receive shadow are rendered by this step
            renderObjectsRenderingStep.FilterObjectsFunction = FilterShadowMappingObjects;

            // Use BeforeRunningStep to assign Shadow map parameters just before these settings are needed
            renderObjectsRenderingStep.BeforeRunningStep += RenderObjectsRenderingStepOnRenderingStepStarted;

            _renderObjectsRenderingStep = renderObjectsRenderingStep;
        }


        // We cannot only rely on IsEnabled because of PickingRenderingStep or combination od multiple DXViewportViews with only one RenderObjectsRenderingStep
        private void SetInternalLightEnabled(bool isEnabled, DXScene dxScene)
        {
            // Called every frame with the current state, so all dependent steps are switched on or
            // off together and never left half configured.
            if (isEnabled)
            {
                AttachShadowOverrides(dxScene);

                _varianceShadowRenderingProvider.RenderShadowDepthRenderingStep.IsEnabled = true;
                _varianceShadowRenderingProvider.ChangeBackBufferRenderingStep.IsEnabled = true;
                _varianceShadowRenderingProvider.RenderNonShadowObjectsRenderingStep.IsEnabled = true;

                // A blur size of 1 or less skips the blur step; the filter width is reassigned so
                // a changed provider setting takes effect without reinitialization.
                if (_varianceShadowRenderingProvider.ShadowDepthBluringSize > 1)
                {
                    _depthBlurPostProcess1.FilterWidth = _varianceShadowRenderingProvider.ShadowDepthBluringSize;
                    _depthBlurPostProcess2.FilterWidth = _varianceShadowRenderingProvider.ShadowDepthBluringSize;

                    _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep.IsEnabled = true;
                }
                else
                {
                    _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep.IsEnabled = false;
                }
            }
            else
            {
                // Detaches the overrides so the object rendering step renders normally again while
                // shadows are off.
                RemoveAssignedRenderingSettings();

                _varianceShadowRenderingProvider.RenderShadowDepthRenderingStep.IsEnabled = false;
                _varianceShadowRenderingProvider.ChangeBackBufferRenderingStep.IsEnabled = false;
                _varianceShadowRenderingProvider.RenderNonShadowObjectsRenderingStep.IsEnabled = false;
                _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep.IsEnabled = false;

                // If IsEnabled is false, then reset shadow mapping parameters
                if (_superShadowShaderEffect != null)
                    _superShadowShaderEffect.SetShadowMappingParameters(null, _varianceShadowRenderingProvider.ShadowThreshold, _varianceShadowRenderingProvider.ShadowDepthBias, _lastUsedRenderingContext);
            }
        }

        /// <summary>
        /// Undoes everything AttachShadowOverrides set, including the event subscription; it does
        /// nothing when nothing is attached.
        /// </summary>
        private void RemoveAssignedRenderingSettings()
        {
            if (_renderObjectsRenderingStep == null)
                return;

            _renderObjectsRenderingStep.OverrideEffect = null;
            _renderObjectsRenderingStep.FilterLightsFunction = null;
            _renderObjectsRenderingStep.FilterObjectsFunction = null;
            _renderObjectsRenderingStep.OverrideBlendState = null;

            _renderObjectsRenderingStep.BeforeRunningStep -= RenderObjectsRenderingStepOnRenderingStepStarted;

            _renderObjectsRenderingStep = null;
        }

        /// <summary>
        /// Runs just before the object rendering step, so the shaders get this frame's shadow data
        /// after any other pass may have changed it.
        /// </summary>
        private void RenderObjectsRenderingStepOnRenderingStepStarted(object sender, EventArgs args)
        {
            if (_superShadowShaderEffect == null || _singleShadowLightDataArray == null || _varianceShadowRenderingProvider == null || _lastUsedRenderingContext == null)
                return;

            // We need to re-assign ShadowMapping parameters because _superShadowShaderEffect is used also to render transparent objects that are rendered after shadow map calculations
            _superShadowShaderEffect.SetShadowMappingParameters(_singleShadowLightDataArray, _varianceShadowRenderingProvider.ShadowThreshold, _varianceShadowRenderingProvider.ShadowDepthBias, _lastUsedRenderingContext);
        }


        private static bool FilterShadowMappingObjects(RenderablePrimitiveBase renderablePrimitiveBase)
        {
            return renderablePrimitiveBase.IsReceivingShadow;
        }


        /// <summary>
        /// OnRun is method that is called each time a scene is rendered.
        /// </summary>
        /// <param name="renderingContext">RenderingContext</param>
        protected override void OnRun(RenderingContext renderingContext)
        {
            DeviceContext deviceContext = renderingContext.DeviceContext;
            var dxScene = renderingContext.DXScene;
            var dxDevice = dxScene.DXDevice;


            // Save last frame used rendering context to be able to assign new shadow map parameters after all transparent objects are rendered
            _lastUsedRenderingContext = renderingContext;

            var leftRightHandedCoordinateSystem = renderingContext.UsedCamera as ILeftRightHandedCoordinateSystem;
            // A camera that does not report handedness is treated as right-handed.
            bool isRightHandedCoordinateSystem = leftRightHandedCoordinateSystem == null || leftRightHandedCoordinateSystem.IsRightHandedCoordinateSystem; // if the used camera does not support ILeftRightHandedCoordinateSystem then we use IsRightHandedCoordinateSystem == true

            var light = VarianceShadowRenderingProvider.FindShadowCastingLight(dxScene);

            bool isShadowMappingEnabled = (light != null && _varianceShadowRenderingProvider.IsEnabled);

            // We cannot only rely on IsEnabled flag because of PickingRenderingStep or combination of multiple DXViewportViews with only one RenderObjectsRenderingStep
            SetInternalLightEnabled(isShadowMappingEnabled, dxScene);

            // Nothing is set up when shadows are off; the shaders were already reset by
            // SetInternalLightEnabled.
            if (!isShadowMappingEnabled) // No meaning continue with preparing shadow mapping
                return;

            // NOTE: Now we need to find the settings for shader to renderer the shadow map

            var spotLight = light as ISpotLight;
            var directionalLight = light as IDirectionalLight;


            var camera = renderingContext.UsedCamera; // Currently we only need the AspectRatio from camera
            
            // The Bounds instance is reused and filled in place each frame to avoid allocations.
            if (_sceneBounds == null)
                _sceneBounds = Bounds.Empty;

            if (dxScene.RootNode != null && dxScene.RootNode.Bounds != null)
                _sceneBounds.CopyFrom(dxScene.RootNode.Bounds); // Copy from Scene Root Node Bounds
            else
                _sceneBounds.Clear();


            // Next calculate Light parameters (needed to generate ShadowMapping image)
            Vector3 lightDirection;
            Vector3 lightPosition;

            if (spotLight != null)
            {
                lightDirection = spotLight.Direction;
                lightDirection.Normalize();

                lightPosition = spotLight.Position;
            }
            else if (directionalLight != null) // Directional light
            {
                lightDirection = directionalLight.Direction;
                lightDirection.Normalize();

                // Calculate a position along the light direction
                Vector3 sceneCenterPosition = _sceneBounds.GetCenterPosition();
                float sceneBoundsDiagonal = _sceneBounds.GetDiagonalLength();

                lightPosition = sceneCenterPosition - lightDirection * sceneBoundsDiagonal;
            }
            else
            {
                DXEngineLogger.WarnWithId(_debugLogCategory, Id,
                    "Unsupported light type for shadow mapping");
                return;
            }

            // Calculate look up vector that cannot be the same as lightDirection
            Vector3 lightUp = GetSafeUpVector(lightDirection);

            // Create a view matrix
            Vector3 lightTargetPosition = lightPosition + lightDirection;

            Matrix viewMatrix;
            if (isRightHandedCoordinateSystem)
                viewMatrix = Matrix.LookAtRH(lightPosition, lightTargetPosition, lightUp);
            else
                viewMatrix = Matrix.LookAtLH(lightPosition, lightTargetPosition, lightUp);


            // Calculate ZNear to ZFar
            bool isOrthographic = (directionalLight != null);

            if (_sceneBoundsCorners == null)
                _sceneBoundsCorners = new Vector3[8];

            BoundingBox sceneBoundingBox = _sceneBounds.BoundingBox;

            sceneBoundingBox.GetCorners(_sceneBoundsCorners);

            float lightZNear;
            float lightZFar;

            // Fits the light's near and far planes around the eight scene corners, so depth
            // precision covers only the scene.
            bool isOk = DXScene.CalculateCameraPlanes(ref viewMatrix, isOrthographic, isRightHandedCoordinateSystem, _sceneBoundsCorners, true, out lightZNear, out lightZFar);

            if (!isOk)
            {
                DXEngineLogger.WarnWithId(_debugLogCategory, Id, string.Format("Invalid light zNear ({0}) and zFar ({1}); Using default", lightZNear, lightZFar));

                // Fallback planes used when the scene bounds give no valid range, for example when
                // the scene is empty.
                lightZNear = 0.125f;
                lightZFar = 1500; // default value when DXScene.CalculateCameraPlanes cannot calculate zNear and zFar
            }


            // Next calculate Projection matrix using different approach for spotLight and for directionalLight.

            // For spotLight we use the spotLight.OuterConeAngle as viewer angle
            // For directionalLight we project the scene bounds corners into the light view and use their X and Y extent

            float aspectRatio;
            // A zero height would divide by zero, so a 1:1 aspect ratio is used instead.
            if (dxScene.Height != 0)
                aspectRatio = (float)dxScene.Width / (float)dxScene.Height;
            else
                aspectRatio = 1;

            Matrix projectionMatrix;

            if (spotLight != null)
            {
                if (isRightHandedCoordinateSystem)
                    projectionMatrix = Matrix.PerspectiveFovRH(MathUtil.DegreesToRadians(spotLight.OuterConeAngle), aspectRatio, lightZNear, lightZFar);
                else
                    projectionMatrix = Matrix.PerspectiveFovLH(MathUtil.DegreesToRadians(spotLight.OuterConeAngle), aspectRatio, lightZNear, lightZFar);
            }
            else
            {
                // Calculate light boundaries by projecting all sceneBoundingBox positions to lightViewMatrix system
                // and then find min and max values for X and Y
                float lightMinX = float.MaxValue;
                float lightMaxX = float.MinValue;

                float lightMinY = float.MaxValue;
                float lightMaxY = float.MinValue;

                int bboxPointsCount = _sceneBoundsCorners.Length;
                for (int i = 0; i < bboxPointsCount; i++)
                {
                    Vector3 transformedPoint;

                    Vector3.TransformCoordinate(ref _sceneBoundsCorners[i], ref viewMatrix, out transformedPoint);

                    lightMinX = Math.Min(lightMinX, transformedPoint.X);
                    lightMaxX = Math.Max(lightMaxX, transformedPoint.X);

                    lightMinY = Math.Min(lightMinY, transformedPoint.Y);
                    lightMaxY = Math.Max(lightMaxY, transformedPoint.Y);
                }


                // Calculate initial bounds size in light's X, Y axes
                float lightBoundsSizeX = lightMaxX - lightMinX;
                float lightBoundsSizeY = lightMaxY - lightMinY;

                // Add the global aspect ratio - this will make the original view bigger.
                float horizontalImageExpand;
                float verticalImageExpand;

                // The light-space extent is widened to the camera aspect ratio. For example, with
                // a 10x4 extent and aspect 2, 10/4 = 2.5 > 2, so the size becomes 10 x 5.
                if ((lightBoundsSizeX / lightBoundsSizeY) > camera.AspectRatio)
                {
                    // Expand on horizontal
                    horizontalImageExpand = lightBoundsSizeX;
                    verticalImageExpand = lightBoundsSizeX / camera.AspectRatio;
                }
                else
                {
                    // Expand on vertical
                    verticalImageExpand = lightBoundsSizeY;
                    horizontalImageExpand = lightBoundsSizeY * camera.AspectRatio;
                }


                if (isRightHandedCoordinateSystem)
                    projectionMatrix = Matrix.OrthoRH(horizontalImageExpand, verticalImageExpand, lightZNear, lightZFar);
                else
                    projectionMatrix = Matrix.OrthoLH(horizontalImageExpand, verticalImageExpand, lightZNear, lightZFar);
            }

            // SharpDX uses row vectors, so the view matrix comes first and the projection second.
            Matrix viewProjectionMatrix = viewMatrix * projectionMatrix;


            // Create shadow map texture and other objects
            if (_usedShadowMapSize != _varianceShadowRenderingProvider.ShadowMapSize ||
                (_shadowMapTexture != null && (_varianceShadowRenderingProvider.ShadowDepthBluringSize > 1) != (_blured1Texture != null)))
            {
                CreateShadowMapResources(dxDevice, _varianceShadowRenderingProvider.ShadowMapSize);

                if (_blured1Texture != null)
                    InitializeDepthBlurResources();
            }


            // Set rendering parameters for shadow map rendering - so that the rendering takes places into created _shadowMapTexture.
            _varianceShadowRenderingProvider.ChangeBackBufferRenderingStep.SetNewBackBuffer(renderingContext.CurrentBackBuffer,
                                                                          renderingContext.CurrentBackBufferDescription,
                                                                          renderingContext.CurrentRenderTargetView,
                                                                          renderingContext.CurrentDepthStencilView,
                                                                          renderingContext.CurrentSupersamplingCount);

            _varianceShadowRenderingProvider.ChangeBackBufferRenderingStep.NewViewport = renderingContext.CurrentViewport;

            renderingContext.CurrentViewport = _shadowMapViewport;
            deviceContext.Rasterizer.SetViewport(_shadowMapViewport);

            // The shadow map is never multisampled.
            int actualSupersamplingCount = 1;

            renderingContext.SetBackBuffer(_shadowMapTexture,
                                           _shadowMapTextureDescription,
                                           _shadowMapRenderTargetView,
                                           _shadowMapDepthStencilView,
                                           actualSupersamplingCount,
                                           true);

            if (_shadowMapRenderTargetView != null)
                deviceContext.ClearRenderTargetView(_shadowMapRenderTargetView, new RawColor4(lightZFar, lightZFar * lightZFar, 0, 0));

            if (_shadowMapDepthStencilView != null)
                deviceContext.ClearDepthStencilView(_shadowMapDepthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);


            ShaderResourceView shadowMapForLightingShaderResourceView;

            // With blur on, lighting samples the blured1 texture; otherwise it samples the raw
            // shadow map.
            if (_blured1RenderTargetView != null)
            {
                deviceContext.ClearRenderTargetView(_blured1RenderTargetView, Color4.Black);
                shadowMapForLightingShaderResourceView = _blured1ShaderResourceView;
            }
            else
            {
                shadowMapForLightingShaderResourceView = _shadowMapShaderResourceView;
            }

            if (_singleShadowLightDataArray == null)
            {
                _singleShadowLightDataArray = new[] { new ShadowLightData(light, lightPosition, ref viewProjectionMatrix, shadowMapForLightingShaderResourceView) };
            }
            else
            {
                // If we would create new instance of ShadowLightData then any other object that would keep the reference to it (for example SuperShadowShaderEffect)
                // would keep the reference to the old shadow data.
                _singleShadowLightDataArray[0].Update(light, lightPosition, ref viewProjectionMatrix, shadowMapForLightingShaderResourceView);
            }

            // Must run after the shadow data update so the depth pass uses this frame's light
            // matrix.
            _shadowDepthEffect.SetShadowDepthParameters(_singleShadowLightDataArray[0]);

            // Save current statistics
            var statistics = parentDXScene.Statistics;
            if (statistics == null)
                return;

            // Baseline for ApplyRenderTimeStatistics: time added after this point counts as shadow
            // rendering.
            _prepareRenderTime = statistics.PrepareRenderTimeMs;
            _drawRenderTime = statistics.DrawRenderTimeMs;
            _postProcessingRenderTime = statistics.PostProcessingRenderTimeMs;
        }

        private void InitializeDepthBlurResources()
        {
            _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep.InitializeResourcesForMultiplePostProcesses(
                          _shadowMapTexture, _shadowMapTextureDescription, _shadowMapRenderTargetView, _shadowMapShaderResourceView,
                          _blured2Texture,   _blured2TextureDescription,   _blured2RenderTargetView,   _blured2ShaderResourceView,
                          _blured1Texture,   _blured1TextureDescription,   _blured1RenderTargetView,
                          1);
        }

        private void CreateShadowMapResources(DXDevice dxDevice, int shadowMapSize)
        {
            DisposeShadowMapResources();

            // A size of 0 leaves all shadow textures null.
            if (shadowMapSize == 0) // Shadow mapping disabled
                return;

            // Shadow map texture and ShaderResourceView that is used in shader to access the shadow map texture
            VarianceShadowDepthEffect.CreateShadowRenderTarget(dxDevice, shadowMapSize, Format.R32G32_Float, "ShadowDepth", out _shadowMapTexture, out _shadowMapTextureDescription, out _shadowMapRenderTargetView, out _shadowMapShaderResourceView);

            _shadowMapDepthStencilView = dxDevice.CreateDepthStencilView(shadowMapSize, shadowMapSize, DXDevice.NoMultisamplingSampleDescription, name: "DepthStencilBuffer");

            // The base view gets a generic debug name; it is renamed so tools can tell it apart.
            if (dxDevice.IsDebugDevice) // Also set the debug name of _shadowMapDepthStencilView if it is a debug device
                _shadowMapDepthStencilView.DebugName = "ShadowDepth-DepthStencilView";
            


            if (_varianceShadowRenderingProvider.ShadowDepthBluringSize > 1) // Blur is enabled - create textures and views to store intermediate blur results (one for horizontal and second one for vertical blur).
            {
                VarianceShadowDepthEffect.CreateShadowRenderTarget(dxDevice, shadowMapSize, Format.R32G32_Float, "ShadowDepth_Blured1", out _blured1Texture, out _blured1TextureDescription, out _blured1RenderTargetView, out _blured1ShaderResourceView);
                VarianceShadowDepthEffect.CreateShadowRenderTarget(dxDevice, shadowMapSize, Format.R32G32_Float, "ShadowDepth_Blured2", out _blured2Texture, out _blured2TextureDescription, out _blured2RenderTargetView, out _blured2ShaderResourceView);
            }
            else // No need to create blur render targets and views
            {
                _blured1RenderTargetView = null;
                _blured1ShaderResourceView = null;

                _blured2RenderTargetView = null;
                _blured2ShaderResourceView = null;
            }

            // A square viewport matching the shadow map size, covering the full depth range from 0
            // to 1.
            _shadowMapViewport = new Viewport(0, 0, shadowMapSize, shadowMapSize, 0.0f, 1.0f); // TopLeftX, TopLeftY, Width, Height, MinDepth, MaxDepth

            _usedShadowMapSize = shadowMapSize;
        }

        /// <summary>
        /// Helper method that is used to find a Vector3 that can be used as upVector for camera.
        /// We cannot use (0, 1, 0) when the cameraDirection is (0, 1, 0)
        /// </summary>
        /// <param name="cameraDirection">cameraDirection</param>
        /// <returns>Vector3</returns>
        private static Vector3 GetSafeUpVector(Vector3 cameraDirection)
        {
            // The cross product is near zero when the direction is parallel to the Y axis, which
            // would give a degenerate LookAt.
            var fallbackUpVector = Vector3.Cross(Vector3.UnitY, cameraDirection);
            if (fallbackUpVector.LengthSquared() < 0.0001)
                return Vector3.UnitZ; // fallback if cameraDirection is (0, 1, 0)

            // The second cross product gives an up vector perpendicular to the direction that
            // stays close to +Y.
            var upVector = Vector3.Cross(cameraDirection, fallbackUpVector);
            upVector.Normalize();

            return upVector;
        }


        /// <summary>
        /// Returns a list that is reused and refilled on each call, so callers must not keep it
        /// across calls.
        /// </summary>
        internal List<ILight> FilterShadowLights(List<ILight> allSceneLights)
        {
            if (_shadowLights == null)
                _shadowLights = new List<ILight>(allSceneLights.Count);


            ShadowRenderingProviderBase.CollectShadowLights(allSceneLights, _shadowLights);
            return _shadowLights;
        }

        internal List<ILight> FilterNonShadowLights(List<ILight> allSceneLights)
        {
            if (_nonShadowLights == null)
                _nonShadowLights = new List<ILight>(allSceneLights.Count);

            ShadowRenderingProviderBase.CollectNonShadowLights(allSceneLights, _nonShadowLights);
            return _nonShadowLights;
        }



        /// <summary>
        /// Moves the time spent after the OnRun snapshot into RenderShadowsMs and restores the
        /// three totals, so shadow work is not counted twice.
        /// </summary>
        internal void ApplyRenderTimeStatistics()
        {
            var statistics = parentDXScene.Statistics;
            if (statistics == null)
                return;

            statistics.RenderShadowsMs += (statistics.PrepareRenderTimeMs - _prepareRenderTime) + (statistics.DrawRenderTimeMs - _drawRenderTime) + (statistics.PostProcessingRenderTimeMs - _postProcessingRenderTime);

            statistics.PrepareRenderTimeMs = _prepareRenderTime;
            statistics.DrawRenderTimeMs = _drawRenderTime;
            statistics.PostProcessingRenderTimeMs = _postProcessingRenderTime;

            _prepareRenderTime = 0;
            _drawRenderTime = 0;
            _postProcessingRenderTime = 0;
        }

        public override void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
            renderingStatistics.RenderShadowsMs += stepExecutionTimeInMilliseconds;
        }


        /// <summary>
        /// Disposes all used resources.
        /// </summary>
        /// <param name="isDisposing">True if caller is Dispose method (or using statement) or false when caller is finalizer.</param>
        protected override void Dispose(bool isDisposing)
        {
            try
            {
                // Only managed GPU resources are released here, so nothing is done when called
                // from the finalizer.
                if (!isDisposing)
                    return;

                RemoveAssignedRenderingSettings();

                DisposeShadowMapResources();


                if (_shadowDepthEffect != null)
                {
                    _shadowDepthEffect.Dispose();
                    _shadowDepthEffect = null;
                }

                if (_superShadowShaderEffect != null)
                {
                    _superShadowShaderEffect.Dispose();
                    _superShadowShaderEffect = null;
                }

                if (_varianceShadowRenderingProvider != null && _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep != null)
                    _varianceShadowRenderingProvider.DepthBlurPostProcessingRenderingStep.PostProcesses = null; // Remove post process from rendering step


                if (_depthBlurPostProcess1 != null)
                {
                    _depthBlurPostProcess1.Dispose();
                    _depthBlurPostProcess1 = null;
                }

                if (_depthBlurPostProcess2 != null)
                {
                    _depthBlurPostProcess2.Dispose();
                    _depthBlurPostProcess2 = null;
                }

                if (_shadowDepthEffect != null)
                {
                    _shadowDepthEffect.Dispose();
                    _shadowDepthEffect = null;
                }

                RemoveAssignedRenderingSettings();
            }
            finally
            {
                base.Dispose(isDisposing);
            }
        }

        /// <summary>
        /// The views are disposed before the textures they reference.
        /// </summary>
        private void DisposeShadowMapResources()
        {
            // Dispose all resources that depend on shadow map size
            DisposeHelper.DisposeAndNullify(ref _blured1RenderTargetView);
            DisposeHelper.DisposeAndNullify(ref _blured1ShaderResourceView);
            DisposeHelper.DisposeAndNullify(ref _blured1Texture);

            DisposeHelper.DisposeAndNullify(ref _blured2RenderTargetView);
            DisposeHelper.DisposeAndNullify(ref _blured2ShaderResourceView);
            DisposeHelper.DisposeAndNullify(ref _blured2Texture);

            DisposeHelper.DisposeAndNullify(ref _shadowMapRenderTargetView);
            DisposeHelper.DisposeAndNullify(ref _shadowMapDepthStencilView);
            DisposeHelper.DisposeAndNullify(ref _shadowMapShaderResourceView);
            DisposeHelper.DisposeAndNullify(ref _shadowMapTexture);
        }
    }
}
