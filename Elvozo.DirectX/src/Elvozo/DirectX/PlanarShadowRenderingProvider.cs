using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Elvozo.DirectX.Cameras;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Materials;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Elvozo.DirectX
{
    /// <summary>
    /// PlanarShadowRenderingProvider is a special rendering provider that is used to render planar shadows. The provider can cast shadows with a directional light or a point light.
    /// </summary>
    public class PlanarShadowRenderingProvider : ShadowRenderingProviderBase
    {
        private static object _logCategory;

        private SolidColorEffect _shadowEffect;
        private DepthStencilState _setStencilToOneIfDepthPassed;
        private DepthStencilState _setStencilToOneNoDepth;
        private DepthStencilState _renderWhenStencilIsOne;

        private ICamera _originalCamera;

        private List<ILight> _usedLights;

        private SimpleMesh<PositionNormalTexture> _shadowPlaneMesh;
        private Vector3 _shadowPlaneCenterPosition;
        private Vector2 _shadowPlaneSize;
        private Vector3 _shadowPlaneNormalVector;
        private Vector3 _normalizedShadowPlaneNormalVector;
        private Vector3 _shadowPlaneHeightDirection;
        private Vector3 _normalizedShadowPlaneHeightDirection;

        private Material _shadowPlaneMaterial;
        private Material _shadowPlaneBackMaterial;

        private MeshObjectNode _shadowPlaneMeshObjectNode;
        private MeshObjectNode _shadowPlaneBackMaterialMeshObjectNode;

        private Plane _shadowPlane;
        private float _shadowOffsetFromPlane;

        /// <summary>
        /// RenderObjectsRenderingStep that renders shadow plane
        /// </summary>
        private RenderObjectsRenderingStep _renderShadowPlaneRenderingStep;

        /// <summary>
        /// RenderObjectsRenderingStep that renders shadow objects that are transformed with a shadow matrix and are therefore flat and lie on the shadow plane.
        /// The objects use stencil buffer to clip the meshes to plane bounds and to prevent rendering the same pixels twice (needed for transparent shadows)
        /// </summary>
        private RenderObjectsRenderingStep _renderPlanarShadowsRenderingStep;

        private RenderingStepsGroup _planarShadowsRenderingStepsGroup;

        private StandardMaterial _defaultMaterial;
        private Func<RenderingQueue, bool> _renderingQueueFilterFunction;

        private Color3 _shadowColor;
        private float _shadowTransparency;

        private double _beforeRenderShadowPlaneRenderingStepsTimeMs;

        private bool _isCheckingIsCastingShadow;


        /// <summary>
        /// RenderingQueue that is used to render shadow planes and backMaterial meshes.
        /// </summary>
        public RenderingQueue ShadowPlaneRenderingQueue { get; private set; }

        public const string PlanarShadowsRenderingStepsGroupName = "PlanarShadowsRenderingStepsGroup";
        public const string RenderShadowPlaneRenderingStepsName = "RenderShadowPlane";
        public const string RenderPlanarShadowsRenderingStepName = "RenderPlanarShadows";
        public const string ShadowPlaneRenderingQueueName = "ShadowPlaneRenderingQueue";

        /// <summary>
        /// This color is used to render shadow
        /// </summary>
        public Color3 ShadowColor
        {
            get { return _shadowColor; }
            set
            {
                _shadowColor = value;

                // Before CreateResources the effect does not exist yet. The stored color is
                // applied when the effect is created.
                if (_shadowEffect != null)
                    _shadowEffect.Color = new Color4(value, this.ShadowTransparency);
            }
        }

        /// <summary>
        /// This value is used for calculating the alpha value of the rendered shadow.
        /// </summary>
        public float ShadowTransparency
        {
            get { return _shadowTransparency; }
            set
            {
                _shadowTransparency = value;

                if (_shadowEffect != null)
                    _shadowEffect.Color = new Color4(_shadowColor, value);
            }
        }


        /// <summary>
        /// Offset value used to move the shadow plane from the real plane. This is useful because otherwise the original mesh could intersect with the shadow.
        /// </summary>
        public float ShadowOffsetFromPlane
        {
            get { return _shadowOffsetFromPlane; }
            set
            {
                _shadowOffsetFromPlane = value;
                UpdateShadowPlane();
            }
        }

        /// <summary>
        /// Position of the center of the shadow plane.
        /// </summary>
        public Vector3 ShadowPlaneCenterPosition
        {
            get { return _shadowPlaneCenterPosition; }
            set
            {
                _shadowPlaneCenterPosition = value;

                UpdateShadowPlane();
                // The old mesh is removed here and rebuilt lazily in Update on the next frame.
                RemoveShadowPlaneMesh();
            }
        }

        /// <summary>
        /// Size of the shadow plane
        /// </summary>
        public Vector2 ShadowPlaneSize
        {
            get { return _shadowPlaneSize; }
            set
            {
                // Size affects only the mesh, not the plane equation, so UpdateShadowPlane is not
                // called.
                _shadowPlaneSize = value;
                RemoveShadowPlaneMesh();
            }
        }

        /// <summary>
        /// Normal vector of the shadow plane
        /// </summary>
        public Vector3 ShadowPlaneNormalVector
        {
            get { return _shadowPlaneNormalVector; }
            set
            {
                _shadowPlaneNormalVector = value;
                // The raw vector is kept for the getter, while the normalized copy is used for the
                // plane equation and the mesh.
                _normalizedShadowPlaneNormalVector = value;
                _normalizedShadowPlaneNormalVector.Normalize();

                UpdateShadowPlane();
                RemoveShadowPlaneMesh();
            }
        }

        /// <summary>
        /// Vector that defines in which direction the top of the shadow plane is oriented.
        /// </summary>
        public Vector3 ShadowPlaneHeightDirection
        {
            get { return _shadowPlaneHeightDirection; }
            set
            {
                _shadowPlaneHeightDirection = value;
                _normalizedShadowPlaneHeightDirection = value;
                _normalizedShadowPlaneHeightDirection.Normalize();

                // The height direction only orients the mesh; the shadow plane equation does not
                // depend on it.
                RemoveShadowPlaneMesh();
            }
        }

        /// <summary>
        /// This material is used to render shadow plane. If null then no shadow plane is created - only shadow is rendered.
        /// </summary>
        public Material ShadowPlaneMaterial
        {
            get { return _shadowPlaneMaterial; }
            set
            {
                _shadowPlaneMaterial = value;
                RemoveShadowPlaneMesh();
            }
        }

        /// <summary>
        /// If set then back side of the shadow plane mesh is rendered with this material.
        /// </summary>
        public Material ShadowPlaneBackMaterial
        {
            get { return _shadowPlaneBackMaterial; }
            set
            {
                _shadowPlaneBackMaterial = value;
                RemoveShadowPlaneMesh();
            }
        }

        /// <summary>
        /// If set then only meshes that in the filtered rendering queues are rendered as shadow casters. This is useful for example to limit shadows only to objects that are in TransparentOpaque.
        /// </summary>
        public Func<RenderingQueue, bool> FilterRenderingQueuesFunction
        {
            get { return _renderingQueueFilterFunction; }
            set
            {
                _renderingQueueFilterFunction = value;

                // Before the rendering steps exist, the value is only stored and is passed to the
                // step when it is created.
                if (_renderPlanarShadowsRenderingStep != null)
                    _renderPlanarShadowsRenderingStep.FilterRenderingQueuesFunction = value;
            }
        }

        /// <summary>
        /// If set to true (default value is true)  then shadow matrix is applied to the used camera when rendering non-flat objects and thus the shadow of nonflat objects is rendered.
        /// Set this property to false when rendering non-flat object is not required - for example when PlanarShadowRenderingProvider is used to render transparent shadows of opaque objects.
        /// </summary>
        public bool ApplyShadowMatrix { get; set; }

        /// <summary>
        /// If set to true (default value is true) then shadow is cut to plane bounds with the usage of the stencil buffer.
        /// When set to false it is easier to debug the shadow and the shadow matrix because whole scene is rendered with the shadow matrix.
        /// </summary>
        public bool CutShadowToPlaneBounds { get; set; }

        /// <summary>
        /// When it is not null then it is used instead of DXScene's lights to calculate the shadow matrix.
        /// This is useful for example in portals when cube map texture is rendered for reflection - in this case the shadow is renderer on a shadow plane mesh that is visible in a cube and it needs custom light.
        /// </summary>
        public ILight CustomShadowLight { get; set; }

        /// <summary>
        /// Gets or sets the format of depth - stencil buffer in DXEngine. This value must be set before the first call to DXViewportView.StartRendering (or before call to DXScene.InitializeDirectX).
        /// If stencil operations are too slow (with shadows on tablets or low end GPUs) then try choosing the D24_UNorm_S8_UInt as depth - stencil buffer format instead of default D32_Float_S8X24_UInt.
        /// </summary>
        public Format DepthStencilFormat { get; set; }

        /// <summary>
        /// If set to true then only objects that have set the IsCastingShadow property to true are rendered as casters in the render objects rendering step.
        /// </summary>
        public bool IsCheckingIsCastingShadow
        {
            get { return _isCheckingIsCastingShadow; }

            set
            {
                // The filter on the rendering step is replaced only when the value actually
                // changes.
                if (_isCheckingIsCastingShadow == value)
                    return;

                _isCheckingIsCastingShadow = value;

                if (_renderPlanarShadowsRenderingStep != null)
                    _renderPlanarShadowsRenderingStep.FilterObjectsFunction = value ? IsCastingShadowCheckFunction : (Func<RenderablePrimitiveBase, bool>) null;
            }
        }

        public PlanarShadowRenderingProvider()
        {
            this.ShadowColor           = Color3.Black;
            this.ShadowTransparency    = 0.65f;
            // At this point the normal is still zero, so the plane computed here is replaced once
            // ShadowPlaneNormalVector is set below.
            this.ShadowOffsetFromPlane = 0.01f;

            this.ShadowPlaneNormalVector    = new Vector3(0, 1, 0);
            this.ShadowPlaneCenterPosition  = new Vector3(0, 0, 0);
            this.ShadowPlaneSize            = new Vector2(0, 0);
            this.ShadowPlaneHeightDirection = new Vector3(0, 0, -1);

            this.ApplyShadowMatrix       = true;
            this.CutShadowToPlaneBounds  = true;

            this.DepthStencilFormat = Format.D32_Float_S8X24_UInt;
        }

        private void UpdateShadowPlane()
        {
            _shadowPlane = new Plane(_shadowPlaneCenterPosition, _normalizedShadowPlaneNormalVector);
            // Worked example: a normal of (0,1,0) and a center at the origin give D = 0, and
            // subtracting the 0.01 default offset makes D = -0.01. The plane then becomes y =
            // 0.01, so the shadow sits just above the real plane along the normal and does not
            // z-fight with geometry lying on it.
            _shadowPlane.D -= this.ShadowOffsetFromPlane;
        }

        /// <summary>
        /// CalculateShadowMatrix creates a shadow matrix that is used to transform original objects in the scene to flat objects that lie on the shadow plane
        /// </summary>
        /// <returns>Matrix</returns>
        public virtual Matrix CalculateShadowMatrix()
        {
            Matrix retMatrix;

            if (this.CustomShadowLight != null)
            {
                // A custom light bypasses the scene lights. Any light type other than directional
                // or point is rejected with an exception.
                if (!TryCalculateShadowMatrixForLight(this.CustomShadowLight, out retMatrix))
                    throw new DXEngineException("CustomShadowLight must implement IDirectionalLight or IPointLight interface");

                return retMatrix;
            }

            if (_usedLights == null)
                _usedLights = new List<ILight>(1);

            // parentDXScene is set only after initialization, so this is checked before the scene
            // lights are read.
            if (parentDXScene == null)
                throw new DXEngineException("CalculateShadowMatrix called before the PlanarShadowRenderingProvider was initialized");


            ShadowRenderingProviderBase.CollectShadowLights(parentDXScene.Lights, _usedLights);

            // When no light is marked as a shadow light, the first directional or point light in
            // the scene is used instead.
            if (_usedLights.Count == 0)
            {
                // there are no shadow lights
                // find first directional or point light

                ILight firstDirOrPointLight = null;
                for (int i = 0; i < parentDXScene.Lights.Count; i++)
                {
                    var light = parentDXScene.Lights[i];

                    if (light is IDirectionalLight || light is IPointLight)
                    {
                        firstDirOrPointLight = light;
                        break;
                    }
                }

                if (firstDirOrPointLight == null)
                {
                    // There is no light in the scene
                    return Matrix.Zero;
                }

                _usedLights.Add(firstDirOrPointLight);
            }

            if (_usedLights.Count > 0)
            { 
                var light = _usedLights[0];

                bool success = TryCalculateShadowMatrixForLight(light, out retMatrix);
                if (!success)
                     throw new DXEngineException("PlanarShadowRenderingProvider can cast shadow only from directional or point lights.");

                return retMatrix;
            }

            DXEngineLogger.WarnWithId(_logCategory, this.Id, "No shadow light for PlanarShadowRenderingProvider");

            return Matrix.Zero;
        }


        private bool TryCalculateShadowMatrixForLight(ILight light, out Matrix matrix)
        {
            var directionalLight = light as IDirectionalLight;
            if (directionalLight != null)
            {
                matrix = GetDirectionalLightShadowMatrix(directionalLight.Direction, ref _shadowPlane);
                return true;
            }

            var pointLight = light as IPointLight;
            if (pointLight != null)
            {
                matrix = GetPointLightShadowMatrix(pointLight.Position, ref _shadowPlane);
                return true;
            }

            matrix = Matrix.Zero;
            return false;
        }


        #region Rendering Rendering Steps
        protected override void CreateResources(DXScene dxScene)
        {
            _shadowEffect = new SolidColorEffect();
            _shadowEffect.Color = new Color4(this.ShadowColor, this.ShadowTransparency);
            _shadowEffect.OverrideModelColor = true;

            _shadowEffect.InitializeResources(dxScene.DXDevice);

            var setSencilToOneIfDepthPassedDesc = new DepthStencilStateDescription()
            {
                IsDepthEnabled    = true,
                DepthWriteMask    = SharpDX.Direct3D11.DepthWriteMask.All,
                DepthComparison   = SharpDX.Direct3D11.Comparison.LessEqual,

                IsStencilEnabled  = true,
                StencilReadMask   = 0xFF,
                StencilWriteMask  = 0xFF,

                // Stencil operation if pixel front-facing
                FrontFace = new DepthStencilOperationDescription()
                {
                    Comparison = SharpDX.Direct3D11.Comparison.Always,
                    DepthFailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    FailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    PassOperation = SharpDX.Direct3D11.StencilOperation.Replace
                },

                BackFace = new DepthStencilOperationDescription()
                {
                    Comparison = SharpDX.Direct3D11.Comparison.Never,
                    DepthFailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    FailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    PassOperation = SharpDX.Direct3D11.StencilOperation.Keep
                }
            };

            _setStencilToOneIfDepthPassed  = new DepthStencilState(dxScene.Device, setSencilToOneIfDepthPassedDesc);
            if (dxScene.DXDevice.IsDebugDevice)
                _setStencilToOneIfDepthPassed.DebugName = "StencilSetToOneDepthStencilState";


            // Depth testing is disabled here, so the invisible default plane marks the stencil
            // even where earlier geometry is closer to the camera.
            var setSencilToOneNoDepthDesc = new DepthStencilStateDescription()
            {
                IsDepthEnabled    = false,
                DepthWriteMask    = SharpDX.Direct3D11.DepthWriteMask.Zero,
                DepthComparison   = SharpDX.Direct3D11.Comparison.Always,

                IsStencilEnabled  = true,
                StencilReadMask   = 0xFF,
                StencilWriteMask  = 0xFF,

                // Stencil operation if pixel front-facing
                FrontFace = new DepthStencilOperationDescription()
                {
                    Comparison = SharpDX.Direct3D11.Comparison.Always,
                    DepthFailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    FailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    PassOperation = SharpDX.Direct3D11.StencilOperation.Replace
                },

                BackFace = new DepthStencilOperationDescription()
                {
                    Comparison = SharpDX.Direct3D11.Comparison.Never,
                    DepthFailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    FailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    PassOperation = SharpDX.Direct3D11.StencilOperation.Keep
                }
            };

            _setStencilToOneNoDepth  = new DepthStencilState(dxScene.Device, setSencilToOneNoDepthDesc);
            if (dxScene.DXDevice.IsDebugDevice)
                _setStencilToOneNoDepth.DebugName = "StencilSetToOneNoDepthStencilState";


            // Shadow pixels are drawn only where the stencil equals the reference. The Zero pass
            // operation then clears that pixel, so overlapping flattened casters blend into it
            // only once and the transparent shadow does not darken where casters overlap.
            var renderWhenStencilIsOneDesc = new DepthStencilStateDescription()
            {
                IsDepthEnabled   = true,
                DepthWriteMask   = SharpDX.Direct3D11.DepthWriteMask.All,
                DepthComparison  = SharpDX.Direct3D11.Comparison.LessEqual,

                IsStencilEnabled = true,
                StencilReadMask  = 0xFF,
                StencilWriteMask = 0xFF,

                // Stencil operation if pixel front-facing
                FrontFace        = new DepthStencilOperationDescription()
                {
                    Comparison         = SharpDX.Direct3D11.Comparison.Equal,
                    FailOperation      = SharpDX.Direct3D11.StencilOperation.Keep,
                    PassOperation      = SharpDX.Direct3D11.StencilOperation.Zero,
                    DepthFailOperation = SharpDX.Direct3D11.StencilOperation.Keep
                },

                BackFace = new DepthStencilOperationDescription()
                {
                    Comparison = SharpDX.Direct3D11.Comparison.Never,
                    DepthFailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    FailOperation = SharpDX.Direct3D11.StencilOperation.Keep,
                    PassOperation = SharpDX.Direct3D11.StencilOperation.Keep
                }
            };

            _renderWhenStencilIsOne = new DepthStencilState(dxScene.Device, renderWhenStencilIsOneDesc);
            if (dxScene.DXDevice.IsDebugDevice)
                _renderWhenStencilIsOne.DebugName = "RenderWhenStencilIsOneDepthStencilState";


            if (this.DepthStencilFormat != Format.D32_Float_S8X24_UInt && this.DepthStencilFormat != Format.D24_UNorm_S8_UInt)
                throw new DXEngineException("Invalid DepthStencilFormat - possible values are D32_Float_S8X24_UInt and D24_UNorm_S8_UInt");

            // The depth-stencil format is pushed to the scene when resources are created. Only the
            // two formats that have a stencil channel pass the check above.
            parentDXScene.DepthStencilBufferFormat = this.DepthStencilFormat;
        }

        protected override void InitializeRenderingSteps(DXScene dxScene)
        {
            // The queue is placed right after the background queue and is drawn only by the custom
            // rendering step, so the plane meshes do not also appear in the default object
            // rendering.
            this.ShadowPlaneRenderingQueue = new RenderingQueue(ShadowPlaneRenderingQueueName, false, false) { IsRenderedWithCustomRenderingStep = true };
            dxScene.AddRenderingQueueAfter(this.ShadowPlaneRenderingQueue, dxScene.BackgroundRenderingQueue);

            _renderShadowPlaneRenderingStep = new RenderObjectsRenderingStep(RenderShadowPlaneRenderingStepsName,
                                                                            "RenderShadowPlane is a RenderObjectsRenderingStep that renders shadow plane and can draw to stencil buffer to prevent rendering shadow outside the plane bounds in the RenderPlanarShadows rendering step")
            {
                OverrideDepthStencilState = _setStencilToOneIfDepthPassed,
                FilterRenderingQueuesFunction = (renderingQueue) => { return renderingQueue == this.ShadowPlaneRenderingQueue; } // use only this.ShadowPlaneRenderingQueue
            };
            _renderShadowPlaneRenderingStep.BeforeRunningStep += delegate(object sender, RenderingEventArgs args)
            {
                byte stencilClearValue = 0; // black

                // Without a plane mesh, or with cutting turned off, the stencil is cleared to 1.
                // The shadow step then passes everywhere and the shadow is not clipped. Otherwise
                // the stencil is cleared to 0, and only pixels covered by the plane are marked by
                // its Replace pass.
                if (this._shadowPlaneMesh == null || !this.CutShadowToPlaneBounds)
                    stencilClearValue = 1; // clear with white


                // Only the stencil is cleared here. The depth buffer keeps the values from the
                // background queue, which has already been drawn.
                dxScene.DXDevice.ImmediateContext.ClearDepthStencilView(dxScene.DepthStencilView, SharpDX.Direct3D11.DepthStencilClearFlags.Stencil, 1.0f, stencilClearValue);
            };


            _renderPlanarShadowsRenderingStep = new RenderObjectsRenderingStep(RenderPlanarShadowsRenderingStepName,
                                                                               "RenderPlanarShadows is a RenderObjectsRenderingStep that renders shadow objects that were transformed with a shadow matrix and are therefore flat and lie on the shadow plane. The objects use stencil buffer to clip the meshes to plane bounds and to prevent rendering shadow meshes more then once to the same pixel (needed to transparent shadow).")
            {
                OverrideDepthStencilState     = _renderWhenStencilIsOne, // stencil value that is set with _renderShadowPlaneRenderingStep
                OverrideEffect                = _shadowEffect,
                FilterRenderingQueuesFunction = this.FilterRenderingQueuesFunction,
            };

            if (this.IsCheckingIsCastingShadow)
                _renderPlanarShadowsRenderingStep.FilterObjectsFunction = IsCastingShadowCheckFunction;

            _renderPlanarShadowsRenderingStep.BeforeRunningStep += delegate(object sender, RenderingEventArgs args)
            {
                if (!this.ApplyShadowMatrix)
                    return;

                Matrix shadowMatrix = CalculateShadowMatrix();

                // Replace camera with matrix camera with modified matrices
                _originalCamera = args.RenderingContext.UsedCamera;
                if(_originalCamera != null)
                {
                    // The shadow matrix is multiplied in front of the view matrix. Every
                    // world-space vertex is therefore first flattened onto the shadow plane and
                    // then viewed through the original camera.
                    var matrixCamera = new MatrixCamera()
                    {
                        View       = shadowMatrix * _originalCamera.View,
                        Projection = _originalCamera.Projection
                    };

                    args.RenderingContext.UsedCamera = matrixCamera;
                }
            };

            _renderPlanarShadowsRenderingStep.AfterRunningStep += delegate(object sender, RenderingEventArgs args)
            {
                if (_originalCamera != null)
                {
                    args.RenderingContext.UsedCamera = _originalCamera;
                    _originalCamera = null;
                }

                // return to default depth stencil state (it could be changed by some other render step that is run after the _renderPlanarShadowsRenderingStep)
                args.RenderingContext.DXScene.DXDevice.ImmediateContextStatesManager.DepthStencilState = dxScene.DXDevice.CommonStates.DefaultOpaqueDepthStencilState;
            };


            _planarShadowsRenderingStepsGroup = new RenderingStepsGroup(PlanarShadowsRenderingStepsGroupName,
                                                                        dxScene.RenderingSteps,
                                                                        "PlanarShadowsRenderingStepsGroup contain rendering steps that render planar shadows");


            _planarShadowsRenderingStepsGroup.Children.Add(_renderShadowPlaneRenderingStep);
            _planarShadowsRenderingStepsGroup.Children.Add(_renderPlanarShadowsRenderingStep);

            _planarShadowsRenderingStepsGroup.BeforeRunningStep += delegate(object sender, RenderingEventArgs args)
            {
                if (this.parentDXScene.Statistics != null)
                    _beforeRenderShadowPlaneRenderingStepsTimeMs = this.parentDXScene.Statistics.DrawRenderTimeMs;
            };

            _planarShadowsRenderingStepsGroup.AfterRunningStep += delegate(object sender, RenderingEventArgs args)
            {
                RenderingStatistics stats = this.parentDXScene.Statistics;
                if (stats != null)
                {
                    // The group's own draw time is moved out of DrawRenderTimeMs into
                    // RenderShadowsMs. Example: 12 ms before the group and 15 ms after adds 3 ms
                    // to RenderShadowsMs, and DrawRenderTimeMs is set back to 12 ms so the time is
                    // not counted twice.
                    stats.RenderShadowsMs += stats.DrawRenderTimeMs - _beforeRenderShadowPlaneRenderingStepsTimeMs;

                    // Reset the time in DrawRenderTimeMs to _beforeRenderShadowPlaneRenderingStepsTimeMs
                    stats.DrawRenderTimeMs = _beforeRenderShadowPlaneRenderingStepsTimeMs;
                }
            };

            // The group runs before the default object rendering. The plane and the flattened
            // shadows are therefore drawn before the normal scene objects.
            dxScene.RenderingSteps.AddBefore(dxScene.DefaultRenderObjectsRenderingStep, _planarShadowsRenderingStepsGroup);
        }

        #endregion

        public override void Update()
        {
            // The mesh is rebuilt here after any property change that removed it, and also on the
            // first update.
            if (_shadowPlaneMesh == null)
                RecreateShadowPlaneMesh();
        }

        protected override void OnIsEnabledChanged(bool newIsEnabledValue)
        {
            if (_renderShadowPlaneRenderingStep != null)
                _renderShadowPlaneRenderingStep.IsEnabled = newIsEnabledValue;

            if (_renderPlanarShadowsRenderingStep != null)
                _renderPlanarShadowsRenderingStep.IsEnabled = newIsEnabledValue;

            // Turning this off lets the plane queue be drawn by the normal rendering while the
            // provider is disabled.
            if (this.ShadowPlaneRenderingQueue != null)
                this.ShadowPlaneRenderingQueue.IsRenderedWithCustomRenderingStep = newIsEnabledValue;

            base.OnIsEnabledChanged(newIsEnabledValue);
        }

        /// <summary>
        /// This method creates a shadow matrix that shadows the world on a shadow plane when directional light is placed in the scene
        /// </summary>
        /// <param name="lightDirection">Light direction</param>
        /// <param name="shadowPlane">Shadow plane (define the position and normal vector of the plane to which the shadow is cast to)</param>
        /// <returns>Matrix</returns>
        public static Matrix GetDirectionalLightShadowMatrix(Vector3 lightDirection, ref Plane shadowPlane)
        {
            lightDirection.Normalize();

            // W = 0 marks the light as infinitely far away, so every vertex is projected along the
            // same direction. The direction is reversed so that it points toward the light.
            Vector4 reverseLightDirection = new Vector4(-lightDirection.X , -lightDirection.Y , -lightDirection.Z, 0.0f);
            return shadowPlane.Shadow(reverseLightDirection);
        }

        /// <summary>
        /// This method creates a shadow matrix that shadows the world on a shadow plane when point light is placed in the scene
        /// </summary>
        /// <param name="lightPosition">Light position</param>
        /// <param name="shadowPlane">Shadow plane (define the position and normal vector of the plane to which the shadow is cast to)</param>
        /// <returns>Matrix</returns>
        public static Matrix GetPointLightShadowMatrix(Vector3 lightPosition, ref Plane shadowPlane)
        {
            // W = 1 marks a positional light, so vertices are projected along rays from this
            // point.
            Vector4 pointLightPosition = new Vector4(lightPosition.X, lightPosition.Y, lightPosition.Z, 1.0f);
            return shadowPlane.Shadow(pointLightPosition);
        }

        private void RecreateShadowPlaneMesh()
        {
            RemoveShadowPlaneMesh();

            // A zero, negative or NaN size leaves the plane without a mesh. In that case the
            // stencil is cleared to 1 and the shadow is not cut to any bounds.
            if (ShadowPlaneSize.X <= 0 || ShadowPlaneSize.Y <= 0 || float.IsNaN(ShadowPlaneSize.X) || float.IsNaN(ShadowPlaneSize.Y))
                return;

            Vector3 normalVector = _normalizedShadowPlaneNormalVector;
            Vector3 normalizedHeightDirection = _normalizedShadowPlaneHeightDirection;

            // Example: a size of (4,2), a height direction of (0,0,-1) and a normal of (0,1,0)
            // give a height half-vector of (0,0,-1). The width half-vector is the cross product
            // (1,0,0) times 2, that is (2,0,0).
            Vector3 heigthVector = normalizedHeightDirection * ShadowPlaneSize.Y * 0.5f;
            Vector3 widthVector  = Vector3.Cross(normalizedHeightDirection, normalVector) * ShadowPlaneSize.X * 0.5f;

            var planePositionNormalTextures = new PositionNormalTexture[4];

            planePositionNormalTextures[0].Position = ShadowPlaneCenterPosition + heigthVector - widthVector;
            planePositionNormalTextures[1].Position = ShadowPlaneCenterPosition + heigthVector + widthVector;
            planePositionNormalTextures[2].Position = ShadowPlaneCenterPosition - heigthVector + widthVector;
            planePositionNormalTextures[3].Position = ShadowPlaneCenterPosition - heigthVector - widthVector;


            planePositionNormalTextures[0].Normal = planePositionNormalTextures[1].Normal = planePositionNormalTextures[2].Normal = planePositionNormalTextures[3].Normal = normalVector;

            planePositionNormalTextures[0].TextureCoordinate = new Vector2(0.0f, 0.0f);
            planePositionNormalTextures[1].TextureCoordinate = new Vector2(1.0f, 0.0f);
            planePositionNormalTextures[2].TextureCoordinate = new Vector2(1.0f, 1.0f);
            planePositionNormalTextures[3].TextureCoordinate = new Vector2(0.0f, 1.0f);

            // The two triangles share vertices 0 and 2, and their winding decides which side
            // counts as the front face for the plane and back materials.
            var planeIndices = new int[] { 0, 2, 1,  0, 3, 2};

            _shadowPlaneMesh = new SimpleMesh<PositionNormalTexture>(planePositionNormalTextures, 
                                                                        planeIndices,
                                                                        InputLayoutType.Position | InputLayoutType.Normal | InputLayoutType.TextureCoordinate, 
                                                                        "ShadowPlaneSimpleMesh");

            Material material = ShadowPlaneMaterial;

            // if there is no ShadowFrontMaterial and no back meshObjectNode then use default
            if (material == null && ShadowPlaneBackMaterial == null)
            {
                if (_defaultMaterial == null)
                    _defaultMaterial = new StandardMaterial() { DiffuseColor = new Color3(0, 0, 0), Alpha = 0, HasTransparency = true};

                material = _defaultMaterial;

                // The default material is fully transparent black, so nothing visible is drawn for
                // the plane. It only marks the stencil area, which is why the no-depth stencil
                // state is used.
                _renderShadowPlaneRenderingStep.OverrideDepthStencilState = _setStencilToOneNoDepth;
            }
            else
            {
                // With a visible plane material, only plane pixels that pass the depth test mark
                // the stencil, so shadows are not drawn over objects that hide the plane.
                _renderShadowPlaneRenderingStep.OverrideDepthStencilState = _setStencilToOneIfDepthPassed;
            }


            if (material != null)
            {
                _shadowPlaneMeshObjectNode = new MeshObjectNode(_shadowPlaneMesh, material, "ShadowPlaneMeshObjectNode");
                _shadowPlaneMeshObjectNode.CustomRenderingQueue = this.ShadowPlaneRenderingQueue;
                
                parentDXScene.RootNode.AddChild(_shadowPlaneMeshObjectNode);
            }

            // The back-side node reuses the same mesh, so disposing the mesh in
            // RemoveShadowPlaneMesh affects both nodes.
            if (ShadowPlaneBackMaterial != null)
            {
                _shadowPlaneBackMaterialMeshObjectNode = new MeshObjectNode(_shadowPlaneMesh, ShadowPlaneBackMaterial, "ShadowPlaneBackMaterialMeshObjectNode");
                _shadowPlaneBackMaterialMeshObjectNode.IsBackFaceMaterial = true;
                _shadowPlaneBackMaterialMeshObjectNode.CustomRenderingQueue = this.ShadowPlaneRenderingQueue;

                parentDXScene.RootNode.AddChild(_shadowPlaneBackMaterialMeshObjectNode);
            }
        }

        private void RemoveRenderingSteps()
        {
            if (_planarShadowsRenderingStepsGroup == null)
                return;

            if (_renderShadowPlaneRenderingStep != null)
            {
                _planarShadowsRenderingStepsGroup.Children.Remove(_renderShadowPlaneRenderingStep);

                _renderShadowPlaneRenderingStep.Dispose();
                _renderShadowPlaneRenderingStep = null;
            }

            if (_renderPlanarShadowsRenderingStep != null)
            {
                _planarShadowsRenderingStepsGroup.Children.Remove(_renderPlanarShadowsRenderingStep);

                _renderPlanarShadowsRenderingStep.Dispose();
                _renderPlanarShadowsRenderingStep = null;
            }

            if (parentDXScene != null && parentDXScene.RenderingSteps != null)
                parentDXScene.RenderingSteps.Remove(_planarShadowsRenderingStepsGroup);

            _planarShadowsRenderingStepsGroup.Dispose();
            _planarShadowsRenderingStepsGroup = null;
        }


        private static bool IsCastingShadowCheckFunction(RenderablePrimitiveBase renderableObject)
        {
            return renderableObject.IsCastingShadow;
        }
        #region Dispose pattern
        private void RemoveShadowPlaneMesh()
        {
            if (_shadowPlaneMeshObjectNode != null)
            {
                if (parentDXScene != null && parentDXScene.RootNode != null)
                    parentDXScene.RootNode.RemoveChild(_shadowPlaneMeshObjectNode);

                _shadowPlaneMeshObjectNode.Dispose();
                _shadowPlaneMeshObjectNode = null;
            }

            if (_shadowPlaneBackMaterialMeshObjectNode != null)
            {
                if (parentDXScene != null && parentDXScene.RootNode != null)
                    parentDXScene.RootNode.RemoveChild(_shadowPlaneBackMaterialMeshObjectNode);

                _shadowPlaneBackMaterialMeshObjectNode.Dispose();
                _shadowPlaneBackMaterialMeshObjectNode = null;
            }

            // The nodes are detached and disposed before the shared mesh is disposed.
            DisposeHelper.DisposeAndNullify(ref _shadowPlaneMesh);
        }

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_mesh")]
        protected override void Dispose(bool disposing)
        {
            try
            {
                // The scene-owned queue and steps are detached only on explicit dispose. GPU
                // states and the mesh are released in both paths.
                if (disposing)
                {
                    RemoveRenderingSteps();

                    if (this.ShadowPlaneRenderingQueue != null)
                    {
                        if (parentDXScene != null)
                            parentDXScene.RemoveRenderingQueue(this.ShadowPlaneRenderingQueue);

                        this.ShadowPlaneRenderingQueue = null;
                    }
                }

                RemoveShadowPlaneMesh();

                if (_shadowEffect != null)
                {
                    _shadowEffect.Dispose();
                    _shadowEffect = null;
                }

                if (_setStencilToOneIfDepthPassed != null)
                {
                    _setStencilToOneIfDepthPassed.Dispose();
                    _setStencilToOneIfDepthPassed = null;
                }

                if (_setStencilToOneNoDepth != null)
                {
                    _setStencilToOneNoDepth.Dispose();
                    _setStencilToOneNoDepth = null;
                }

                if (_renderWhenStencilIsOne != null)
                {
                    _renderWhenStencilIsOne.Dispose();
                    _renderWhenStencilIsOne = null;
                }
            }
            finally
            {
                // Call base class implementation.
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
