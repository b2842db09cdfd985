using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Media;
using Color4 = SharpDX.Color4;
using SharpDX.Direct3D11;
using SampleDescription = SharpDX.DXGI.SampleDescription;

namespace Elvozo.DirectX
{
    /// <summary>
    /// CommonStates class defines a collection of often need DirectX state objects.
    /// It contains optimized states that represent most common blending, depth, graphics rendering and sampler states ...
    /// 
    /// <para>
    /// Its properties are lazy-initiated what means that state objects are instantiated only when they are needed.
    /// And when they are instantiated, they are reused for all other renderings with the same dxDevice.
    /// </para>
    /// </summary>
    public class CommonStates : DXDeviceResource
    {
        /// <summary>
        /// Runs when the device resources are initialized. The base call comes first, and then the
        /// four defaults are filled by calling the lazy getters, so those states exist before any
        /// rendering asks for the defaults.
        /// </summary>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            base.OnInitializeResources(dxDevice);

            // Force default creation of some common states
            DefaultBlendState = this.Opaque;
            // Back-face culling is the default rasterizer state, so geometry wound the other way
            // shows only its back sides until a different state is assigned.
            DefaultRasterizerState = this.CullClockwise;
            DefaultOpaqueDepthStencilState = this.DepthReadWrite;
            // The opaque and transparent defaults point to the same DepthReadWrite object.
            // Assigning a new state to one property replaces only that reference and leaves the
            // other property unchanged.
            DefaultTransparentDepthStencilState = this.DepthReadWrite;
        }

        #region Public Properties
        /// <summary>
        /// These fields hold only references to shared states. The objects themselves are owned and
        /// disposed through disposables, so replacing a default here never disposes the old state.
        /// </summary>
        private BlendState          defaultBlendState;
        private DepthStencilState   defaultOpaqueDepthStencilState;
        private DepthStencilState   defaultTransparentDepthStencilState;
        private RasterizerState     defaultRasterizerState;

        /// <summary>
        /// Gets or sets the default blend state. The default value is CommonStates.Opaque.
        /// </summary>
        public BlendState DefaultBlendState
        {
            get { return defaultBlendState; }
            set { defaultBlendState = value;}
        }

        /// <summary>
        /// DefaultDepthStencilState. The default value is CommonStates.DepthReadWrite.
        /// </summary>
        [Obsolete("DefaultDepthStencilState is obsolete. Please use DefaultOpaqueDepthStencilState instead (or DefaultTransparentDepthStencilState for transparent objects).")]
        public DepthStencilState    DefaultDepthStencilState
        {
            // This forwards to the opaque default. Reading or writing it never touches
            // DefaultTransparentDepthStencilState.
            get { return DefaultOpaqueDepthStencilState; }
            set { DefaultOpaqueDepthStencilState = value; }
        }
        
        /// <summary>
        /// Gets or sets the default opaque depth and stencil state. The default value is CommonStates.DepthReadWrite.
        /// </summary>
        public DepthStencilState    DefaultOpaqueDepthStencilState
        {
            get { return defaultOpaqueDepthStencilState; }
            set { defaultOpaqueDepthStencilState = value;}
        }
        
        /// <summary>
        /// Gets or sets the default transparent depth and stencil state. The default value is CommonStates.DepthReadWrite.
        /// </summary>
        public DepthStencilState    DefaultTransparentDepthStencilState
        {
            get { return defaultTransparentDepthStencilState; }
            set { defaultTransparentDepthStencilState = value;}
        }

        /// <summary>
        /// Gets or sets the default rasterizer state. The default value is CommonStates.CullClockwise.
        /// </summary>
        public RasterizerState DefaultRasterizerState
        {
            get { return defaultRasterizerState; }
            set { defaultRasterizerState = value;}
        }

        /// <summary>
        /// These three fields must agree. textureFiltering is what callers see, and samplerFilter
        /// and maximumAnisotropy are what the sampler getters actually use. Only the
        /// TextureFiltering setter keeps them in step.
        /// </summary>
        private TextureFilteringTypes textureFiltering = TextureFilteringTypes.Anisotropic_x4;
        private Filter samplerFilter = Filter.Anisotropic; // Default:Anisotropic // See: http://msdn.microsoft.com/en-us/library/windows/desktop/bb172277%28v=vs.85%29.aspx
        /// <summary>
        /// This matches the Anisotropic_x4 default above. The setter overwrites it only for
        /// anisotropic choices.
        /// </summary>
        private int maximumAnisotropy = 4;
        /// <summary>
        /// Gets or sets the texture filtering. The default value is Anisotropic with 4x filtering.
        /// </summary>
        /// <exception cref="DXEngineException">Cannot set TextureFiltering after sampler state has already been used.</exception>
        public TextureFilteringTypes TextureFiltering
        {
            get { return textureFiltering; }
            set 
            {
                // Setting the current value again returns early, so it never throws, even after
                // samplers exist.
                if (textureFiltering == value)
                    return;

                // A sampler captures samplerFilter and maximumAnisotropy when it is created and is
                // cached after that. Changing them later would leave older samplers with the old
                // filtering and newer ones with the new filtering, so any change after the first
                // sampler is created is refused.
                if (isSamplerStateUsed)
                    throw new DXEngineException("Cannot change the TextureFiltering after sampler states have already been used. Set the TextureFiltering before using CommonStates class or manally create sampler state with parentDXDevice.CreateSamplerState method or SamplerState constructor.");

                textureFiltering = value;

                // Point, Bilinear and Trilinear leave maximumAnisotropy at its previous value.
                // Direct3D uses that value only with anisotropic filters, so the leftover value
                // has no effect here.
                if (textureFiltering == TextureFilteringTypes.Point) // D3D11_FILTER_MIN_MAG_MIP_POINT
                {
                    samplerFilter = Filter.MinMagMipPoint;
                }
                else if (textureFiltering == TextureFilteringTypes.Bilinear) // D3D11_FILTER_MIN_MAG_LINEAR_MIP_POINT = 20, 
                {
                    samplerFilter = Filter.MinMagLinearMipPoint;
                }
                else if (textureFiltering == TextureFilteringTypes.Trilinear) // D3D11_FILTER_MIN_MAG_MIP_LINEAR = 21, 
                {
                    samplerFilter = Filter.MinMagMipLinear;
                }
                else // Anisotropic
                {
                    samplerFilter = Filter.Anisotropic;

                    // This relies on each anisotropic enum member having its anisotropy level as
                    // its numeric value. For a member valued 8, the samplers get MaximumAnisotropy
                    // = 8. Adding a member whose number is not a valid level would pass that
                    // number straight to the device.
                    maximumAnisotropy = (int)textureFiltering;
                }
            }
        }


        /// Gets a CommmonState.Opaque for Blend state
        public BlendState Opaque
        {
            get
            {
                // Every getter below follows the same pattern. The state is created on first
                // access, named only on a debug device, and registered in disposables so that it
                // is released with this object. After that, the same instance is returned on every
                // call.
                if (opaque == null)
                {
                    // Source × 1 + destination × 0: the pixel simply replaces what is already in
                    // the render target.
                    opaque = parentDXDevice.CreateBlendState(
                        // D3D11_RENDER_TARGET_BLEND_DESC
                        BlendOption.One,
                        BlendOption.Zero
                    );

                    if (parentDXDevice.IsDebugDevice)
                        opaque.DebugName = "Opaque";

                    this.disposables.Add(opaque);
                }

                return opaque;
            }
        }
        private BlendState opaque;

        /// BlendState for Alpha To Coverage values<para/>
        /// Vertex colors processed by a shader have their alpha values replaced with the pixel’s alpha coverage value, 
        /// then it is combined with the render target using alpha blending. If you want to replicate the alpha value 
        /// to all subsamples, then set BlendState.AlphaToCoverageEnable to true; in render-target blending, 
        /// the source values will be used for all subsamples.
        public BlendState AlphaToCoverage
        {
            get
            {
                // This starts from the library default description and only turns on
                // alpha-to-coverage. The pixel's alpha then selects which MSAA subsamples are
                // covered, which has a visible effect only on a multisampled target.
                if (alphaToCoverage == null)
                {
                    BlendStateDescription desc = BlendStateDescription.Default();
                    desc.AlphaToCoverageEnable = true;

                    alphaToCoverage = parentDXDevice.CreateBlendState(desc);

                    if (parentDXDevice.IsDebugDevice)
                        alphaToCoverage.DebugName = "AlphaToCoverage";

                    this.disposables.Add(alphaToCoverage);
                }

                return alphaToCoverage;
            }
        }
        private BlendState alphaToCoverage;

        /// <summary>
        /// Gets a CommmonState.AlphaBlend for Blend state (used for semi transparent rendering if pixels have PreMultipled ALpha)
        /// 
        /// <para>
        /// If the DXViewportView is used in WPF, the BlendMode property must be set to "PreMultipliedAlpha"
        /// </para>
        /// </summary>
        /// <returns></returns>
        public BlendState PremultipliedAlphaBlend
        {
            get
            {
                if (premultipliedAlphaBlend == null)
                {
                    // Source × 1 + destination × (1 − source alpha). The color must already be
                    // multiplied by its alpha. For example, a 50% red stored as (0.5, 0, 0, 0.5)
                    // over blue (0, 0, 1) gives (0.5, 0, 0.5).
                    premultipliedAlphaBlend = parentDXDevice.CreateBlendState(
                        // D3D11_RENDER_TARGET_BLEND_DESC
                        BlendOption.One,
                        BlendOption.InverseSourceAlpha
                    );

                    if (parentDXDevice.IsDebugDevice)
                        premultipliedAlphaBlend.DebugName = "AlphaBlend";

                    this.disposables.Add(premultipliedAlphaBlend);
                }

                return premultipliedAlphaBlend;
            }
        }
        private BlendState premultipliedAlphaBlend;

        /// <summary>
        /// Gets a CommmonState.AdditiveBlend for additive blend state (used for additive blending where destination color is added to source color)
        /// </summary>
        public BlendState AdditiveBlend
        {
            get
            {
                if (additiveBlend == null)
                {
                    // Source × source alpha + destination × 1, so the result only gets brighter.
                    // For example, source 0.6 at alpha 0.5 over destination 0.4 gives 0.7, and the
                    // sum is clamped at 1 on normalized targets.
                    additiveBlend = parentDXDevice.CreateBlendState(
                        // D3D11_RENDER_TARGET_BLEND_DESC
                        BlendOption.SourceAlpha,
                        BlendOption.One
                    );

                    if (parentDXDevice.IsDebugDevice)
                        additiveBlend.DebugName = "AdditiveBlend";    

                    this.disposables.Add(additiveBlend);
                }

                return additiveBlend;
            }
        }
        private BlendState additiveBlend;

        /// <summary>
        /// Gets a CommmonState.PremultipliedAdditiveBlend for additive blend state of colors with premultiplied alpha (destination color is added to source color)
        /// </summary>
        public BlendState PremultipliedAdditiveBlend
        {
            get
            {
                if (premultipliedAdditiveBlend == null)
                {
                    // Source × 1 + destination × 1. Because the alpha is already in the color, a
                    // pixel with zero alpha and black color adds nothing.
                    premultipliedAdditiveBlend = parentDXDevice.CreateBlendState(
                        // D3D11_RENDER_TARGET_BLEND_DESC
                        BlendOption.One,
                        BlendOption.One
                    );

                    if (parentDXDevice.IsDebugDevice)
                        premultipliedAdditiveBlend.DebugName = "PremultipledAdditiveBlend";    

                    this.disposables.Add(premultipliedAdditiveBlend);
                }

                return premultipliedAdditiveBlend;
            }
        }
        private BlendState premultipliedAdditiveBlend;

        /// <summary>
        /// Gets a CommmonState.PremultipliedSubstractiveBlend for substractive blend state (source color is subtracted from destination color)
        /// </summary>
        public BlendState PremultipliedSubstractiveBlend
        {
            get
            {
                if (premultipliedSubstractiveBlend == null)
                {
                    BlendStateDescription blendStateDesc = BlendStateDescription.Default();
                    // Blending must be turned on explicitly; the default description has it off
                    // for the first render target.
                    blendStateDesc.RenderTarget[0].IsBlendEnabled = true;
            
                    blendStateDesc.RenderTarget[0].SourceBlend = BlendOption.One;
                    blendStateDesc.RenderTarget[0].DestinationBlend = BlendOption.One;
                    blendStateDesc.RenderTarget[0].SourceAlphaBlend = BlendOption.One;
                    blendStateDesc.RenderTarget[0].DestinationAlphaBlend = BlendOption.One;
            
                    // ReverseSubtract computes destination − source. For example, destination 0.8
                    // minus source 0.3 gives 0.5. On normalized targets the result is clamped at 0
                    // and does not go negative.
                    blendStateDesc.RenderTarget[0].BlendOperation = BlendOperation.ReverseSubtract;

                    premultipliedSubstractiveBlend = parentDXDevice.CreateBlendState(blendStateDesc);

                    if (parentDXDevice.IsDebugDevice)
                        premultipliedSubstractiveBlend.DebugName = "SubstractiveBlend";    

                    this.disposables.Add(premultipliedSubstractiveBlend);
                }

                return premultipliedSubstractiveBlend;
            }
        }
        private BlendState premultipliedSubstractiveBlend;

        /// <summary>
        /// Gets a CommmonState.NonPremultipliedAlphaBlend that can be used for semi transparent rendering if pixels do not have PreMultipled ALpha
        /// 
        /// <para>
        /// If the DXViewportView is used in WPF, the BlendMode property must be set to "NonPremultipliedAlpha" (in C# it must be set with ".DefaultRenderingType = RenderingType.Direct3D_NonPremultipliedAlpha")
        /// </para>
        /// </summary>
        /// <returns></returns>
        public BlendState NonPremultipliedAlphaBlend
        {
            get
            {
                if (nonPremultipliedAlphaBlend == null)
                {
                    BlendStateDescription blendStateDesc = BlendStateDescription.Default();
                    blendStateDesc.RenderTarget[0].IsBlendEnabled = true;
            
                    // Color is source × alpha + destination × (1 − alpha). For example, red at
                    // alpha 0.25 over white gives (1, 0.75, 0.75).
                    blendStateDesc.RenderTarget[0].SourceBlend          = BlendOption.SourceAlpha;
                    blendStateDesc.RenderTarget[0].DestinationBlend     = BlendOption.InverseSourceAlpha;
                    // Alpha uses One/One, so the target alpha accumulates. For example, 0.25 over
                    // 1 adds up to 1 after clamping.
                    blendStateDesc.RenderTarget[0].SourceAlphaBlend     = BlendOption.One;
                    blendStateDesc.RenderTarget[0].DestinationAlphaBlend = BlendOption.One;
            
                    blendStateDesc.RenderTarget[0].BlendOperation = BlendOperation.Add;

                    nonPremultipliedAlphaBlend = parentDXDevice.CreateBlendState(blendStateDesc);

                    if (parentDXDevice.IsDebugDevice)
                        nonPremultipliedAlphaBlend.DebugName = "NonPremultipliedAlphaBlend";    

                    this.disposables.Add(nonPremultipliedAlphaBlend);
                }

                return nonPremultipliedAlphaBlend;
            }
        }
        private BlendState nonPremultipliedAlphaBlend;

        /// <summary>
        /// Gets the common depth stencil state that reads and writes the depth buffer as specified (the depth buffer use of an IZBufferStateMaterial).
        /// </summary>
        public DepthStencilState GetDepthStencilState(bool readZBuffer, bool writeZBuffer)
        {
            if (readZBuffer)
                return writeZBuffer ? DepthReadWrite : DepthRead;

            return writeZBuffer ? DepthWrite : DepthNone;
        }

        /// <summary>
        /// Gets a CommmonState.DepthReadWrite that has reading from and writing to depth buffer enabled.<para/>
        /// This state is used by default for DefaultOpaqueDepthStencilState and DefaultTransparentDepthStencilState.
        /// </summary>
        public DepthStencilState DepthReadWrite
        {
            get
            {
                if (depthReadWrite == null)
                {
                    // The depth test uses the helper's comparison, and each drawn pixel also
                    // updates the depth buffer. This is the state shared by both default depth
                    // properties.
                    depthReadWrite = parentDXDevice.CreateDepthStencilState(
                        true, // depthReadEnabled
                        true  // depthWriteEnable
                    );

                    if (parentDXDevice.IsDebugDevice)
                        depthReadWrite.DebugName = "DepthReadWrite";    

                    this.disposables.Add(depthReadWrite);
                }

                return depthReadWrite;
            }
        }
        private DepthStencilState depthReadWrite;

        /// <summary>
        /// Gets a CommmonState.DepthNone that is used for 2D rendering: No Depth Buffer
        /// </summary>
        public DepthStencilState DepthNone
        {
            get
            {
                if (depthNone == null)
                {
                    // With depth read and write both disabled, draw order alone decides what ends
                    // up visible.
                    depthNone = parentDXDevice.CreateDepthStencilState(
                        false, // depthReadEnabled
                        false  // depthWriteEnable
                    );

                    if (parentDXDevice.IsDebugDevice)
                        depthNone.DebugName = "DepthNone";    

                    this.disposables.Add(depthNone);
                }

                return depthNone;
            }
        }
        private DepthStencilState depthNone;

        /// <summary>
        /// Gets a CommmonState.DepthRead that has Depth Buffer enabled. But writing to depth buffer is disabled.
        /// </summary>
        public DepthStencilState DepthRead
        {
            get
            {
                if (depthRead == null)
                {
                    // Pixels are still tested against the stored depth but never change it. This
                    // lets transparent objects be hidden by opaque ones without hiding each other.
                    depthRead = parentDXDevice.CreateDepthStencilState(
                        true,  // depthReadEnabled
                        false  // depthWriteEnable
                    );

                    if (parentDXDevice.IsDebugDevice)
                        depthRead.DebugName = "DepthRead";    

                    this.disposables.Add(depthRead);
                }

                return depthRead;
            }
        }
        private DepthStencilState depthRead;

        /// <summary>
        /// Returns DepthStencilState that always passes the depth comparision and always writes depth value.<para/>
        /// It can be used for using depth buffer values as an input for further calculations (besides rendering to the frame buffer)
        /// </summary>
        public DepthStencilState DepthWrite
        {
            get
            {
                if (depthWrite == null)
                {
                    DepthStencilStateDescription dsStateDesc = new DepthStencilStateDescription
                    {
                        IsDepthEnabled = true, // enables recalculating of depth buffer
                        DepthWriteMask = DepthWriteMask.All, // Writing to depth buffer is allowed
                        DepthComparison = SharpDX.Direct3D11.Comparison.Always,

                        IsStencilEnabled = false,
                        StencilReadMask = 0xff,
                        StencilWriteMask = 0xff,
                        FrontFace = new DepthStencilOperationDescription
                        {
                            Comparison = SharpDX.Direct3D11.Comparison.Always,
                            DepthFailOperation = StencilOperation.Keep,
                            FailOperation = StencilOperation.Keep,
                            PassOperation = StencilOperation.Keep
                        },
                    };

                    // FrontFace is a struct, so this copies its values and both faces get
                    // identical stencil settings. Stencil is disabled here, so these settings only
                    // need to be valid.
                    dsStateDesc.BackFace = dsStateDesc.FrontFace;

                    depthWrite = new DepthStencilState(parentDXDevice.Device, dsStateDesc);

                    if (parentDXDevice.IsDebugDevice)
                        depthWrite.DebugName = "DepthWrite";    

                    this.disposables.Add(depthWrite);
                }

                return depthWrite;
            }
        }
        private DepthStencilState depthWrite;

        /// <summary>
        /// Returns DepthStencilState that does the depth comparision that leaves only the values that are behind the already filled depth buffer (first there needs to be 3D part rendered that fills the depth buffer).<para/>
        /// This kind of rendering is done in several places in DXEngine. It can be used to draw gizmos or ground plane lines (only where the lines are hidden behind 3D objects).
        /// </summary>
        public DepthStencilState RenderOnlyHiddenObjects
        {
            get
            {
                if (renderOnlyHiddenObjects == null)
                {
                    DepthStencilStateDescription dsStateDesc = new DepthStencilStateDescription
                    {
                        IsDepthEnabled = true, // enables recalculating of depth buffer
                        DepthWriteMask = DepthWriteMask.Zero, // Writing to depth buffer is forbiden (so the things that are rendered with this DepthStencilState are only taken to narrow the visible space)
                        DepthComparison = SharpDX.Direct3D11.Comparison.Greater,

                        IsStencilEnabled = false,
                        StencilReadMask = 0xff,
                        StencilWriteMask = 0xff,
                        FrontFace = new DepthStencilOperationDescription
                        {
                            Comparison = SharpDX.Direct3D11.Comparison.Always,
                            DepthFailOperation = StencilOperation.Keep,
                            FailOperation = StencilOperation.Keep,
                            PassOperation = StencilOperation.Keep
                        },
                    };

                    // This copies FrontFace into BackFace, as in DepthWrite.
                    dsStateDesc.BackFace = dsStateDesc.FrontFace;

                    renderOnlyHiddenObjects = new DepthStencilState(parentDXDevice.Device, dsStateDesc);

                    if (parentDXDevice.IsDebugDevice)
                        renderOnlyHiddenObjects.DebugName = "RenderOnlyHiddenObjects";    

                    this.disposables.Add(renderOnlyHiddenObjects);
                }

                return renderOnlyHiddenObjects;
            }
        }
        private DepthStencilState renderOnlyHiddenObjects;

        /// <summary>
        /// Gets a CommmonState.CullNone.
        /// </summary>
        public RasterizerState CullNone
        {
            get
            {
                if (cullNone == null)
                {
                    // This is the solid, non-multisampled state that draws both sides of each
                    // triangle. The flags here match CullClockwise except for the cull mode.
                    cullNone = parentDXDevice.CreateRasterizerState(
                        CullMode.None,  // D3D11_CULL_NONE
                        FillMode.Solid, // D3D11_FILL_SOLID
                        false, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        cullNone.DebugName = "CullNone";    

                    this.disposables.Add(cullNone);
                }

                return cullNone;
            }
        }
        private RasterizerState cullNone;

        /// <summary>
        /// Gets a CommmonState.CullClockwise. Vertexes are treated clockwise that the backfaces are not renered (boxes, spheres, ...). 
        /// If the geometry is defined counter-clockwise, then the CommmonState.CullCounterClockwise must be used.
        /// </summary>
        public RasterizerState CullClockwise
        {
            get
            {
                if (cullClockwise == null)
                {
                    cullClockwise = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Solid, // D3D11_FILL_SOLID
                        false, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        cullClockwise.DebugName = "CullClockwise";    

                    this.disposables.Add(cullClockwise);
                }

                return cullClockwise;
            }
        }
        private RasterizerState cullClockwise;

        /// <summary>
        /// Gets a CommmonState.CullCounterClockwise.<para/> 
        /// Some standard assets (for example standard X Teapot, Dragon, ...) are not modeled counter-clock wise and need this culling option.
        /// </summary>
        public RasterizerState CullCounterClockwise
        {
            get
            {
                if (cullCounterClockwise == null)
                {
                    // This differs from CullClockwise only in the last argument, false instead of
                    // true. The cull mode stays Back, so that flag alone decides which
                    // winding order counts as the front.
                    cullCounterClockwise = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Solid, // D3D11_FILL_SOLID

                        false, // multisampleEnabled
                        false
                    );

                    if (parentDXDevice.IsDebugDevice)
                        cullCounterClockwise.DebugName = "CullCounterClockwise";    

                    this.disposables.Add(cullCounterClockwise);
                }

                return cullCounterClockwise;
            }
        }
        private RasterizerState cullCounterClockwise;

        /// <summary>
        /// Gets a CommmonState.WireframeCullClockwise (used for rendering wireframe when geometry is defined clockwise, but we want Clockwise culling to display only triangles (backfaces will not be renered))
        /// </summary>
        public RasterizerState WireframeCullClockwise
        {
            get
            {
                if (wireframeCullClockwise == null)
                {
                    wireframeCullClockwise = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Wireframe, // D3D11_FILL_WIREFRAME
                        false, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wireframeCullClockwise.DebugName = "WireframeCullClockwise";    

                    this.disposables.Add(wireframeCullClockwise);
                }

                return wireframeCullClockwise;
            }
        }
        private RasterizerState wireframeCullClockwise;

        /// <summary>
        /// Gets a CommmonState.WireframeCullCounterClockwise (used for rendering wireframe when geometry is defined counter clockwise, but we want counter clockwise culling)
        /// </summary>
        public RasterizerState WireframeCullCounterClockwise
        {
            get
            {
                if (wireframeCullCounterClockwise == null)
                {
                    // This is the wireframe counterpart of CullCounterClockwise, with the same
                    // last argument of false.
                    wireframeCullCounterClockwise = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Wireframe, // D3D11_FILL_WIREFRAME
                        false, // multisampleEnabled
                        false
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wireframeCullCounterClockwise.DebugName = "WireframeCullCounterClockwise";    

                    this.disposables.Add(wireframeCullCounterClockwise);
                }

                return wireframeCullCounterClockwise;
            }
        }
        private RasterizerState wireframeCullCounterClockwise;
      
        /// <summary>
        /// Gets a CommmonState.WireframeCullNone (used for rendering wireframe when geometry is defined clockwise, but we want to see it from all sides (bachfaces will also be rendered))
        /// </summary>
        public RasterizerState WireframeCullNone
        {
            get
            {
                if (wireframeCullNone == null)
                {
                    wireframeCullNone = parentDXDevice.CreateRasterizerState(
                        CullMode.None,  // D3D11_CULL_NONE
                        FillMode.Wireframe, // D3D11_FILL_WIREFRAME
                        false, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wireframeCullNone.DebugName = "WireframeCullNone";    

                    this.disposables.Add(wireframeCullNone);
                }

                return wireframeCullNone;
            }
        }
        private RasterizerState wireframeCullNone;
      
        /// <summary>
        /// Gets a CommmonState.WireframeMultisampleCullNone (used for rendering wireframe when geometry is defined clockwise, but we want to see it from all sides (bachfaces will also be rendered)).<para/> 
        /// This state is using new Multisampling method.
        /// </summary>
        public RasterizerState WireframeMultisampleCullNone
        {
            get
            {
                if (wireframeMultisampleCullNone == null)
                {
                    // Multisample rasterization is turned on (true) for this state and the five
                    // that follow. They pair with the non-multisampled states above, which pass
                    // false.
                    wireframeMultisampleCullNone = parentDXDevice.CreateRasterizerState(
                        CullMode.None,  // D3D11_CULL_NONE
                        FillMode.Wireframe, // D3D11_FILL_WIREFRAME
                        true, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wireframeMultisampleCullNone.DebugName = "WireframeMultisampleCullNone";    

                    this.disposables.Add(wireframeMultisampleCullNone);
                }

                return wireframeMultisampleCullNone;
            }
        }
        private RasterizerState wireframeMultisampleCullNone;

        /// <summary>
        /// Gets a CommmonState.WireframeMultisampleCullClockwise (used for rendering wireframe when geometry is defined clockwise (bachfaces will not be rendered)).<para/> 
        /// This state is using new Multisampling method.
        /// </summary>
        public RasterizerState WireframeMultisampleCullClockwise
        {
            get
            {
                if (wireframeMultisampleCullClockwise == null)
                {
                    // This state culls with CullMode.Back, as CullClockwiseMultisample does with
                    // the same last argument.
                    wireframeMultisampleCullClockwise = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Wireframe, // D3D11_FILL_WIREFRAME
                        true, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wireframeMultisampleCullClockwise.DebugName = "WireframeMultisampleCullClockwise";    

                    this.disposables.Add(wireframeMultisampleCullClockwise);
                }

                return wireframeMultisampleCullClockwise;
            }
        }
        private RasterizerState wireframeMultisampleCullClockwise;

        /// <summary>
        /// Gets a CommmonState.WireframeMultisampleCullCounterClockwise (used for rendering wireframe when geometry is defined counter-clockwise (bachfaces will not be rendered)).<para/> 
        /// This state is using new Multisampling method.
        /// </summary>
        public RasterizerState WireframeMultisampleCullCounterClockwise
        {
            get
            {
                if (wireframeMultisampleCullCounterClockwise == null)
                {
                    // Back culling with last argument false, the same combination
                    // CullCounterClockwise uses.
                    wireframeMultisampleCullCounterClockwise = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Wireframe, // D3D11_FILL_WIREFRAME
                        true, // multisampleEnabled
                        false
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wireframeMultisampleCullCounterClockwise.DebugName = "WireframeMultisampleCullCounterClockwise";    

                    this.disposables.Add(wireframeMultisampleCullCounterClockwise);
                }

                return wireframeMultisampleCullCounterClockwise;
            }
        }

        private RasterizerState wireframeMultisampleCullCounterClockwise;

        /// <summary>
        /// Gets a CommmonState.CullNoneMultisample (used for rendering solid object when geometry can be clockwise or counter clockwise (all sides will be rendered)).<para/> 
        /// This state is using new Multisampling method.
        /// </summary>
        public RasterizerState CullNoneMultisample
        {
            get
            {
                if (cullNoneMultisample == null)
                {
                    cullNoneMultisample = parentDXDevice.CreateRasterizerState(
                        CullMode.None,  // D3D11_CULL_NONE
                        FillMode.Solid, // D3D11_FILL_SOLID
                        true, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        cullNoneMultisample.DebugName = "CullNoneMultisample";    

                    this.disposables.Add(cullNoneMultisample);
                }

                return cullNoneMultisample;
            }
        }
        private RasterizerState cullNoneMultisample;

        /// <summary>
        /// Gets a CommmonState.CullClockwiseMultisample (used for rendering solid object when geometry is defined clockwise (bachfaces will not be rendered)).<para/> 
        /// This state is using new Multisampling method.
        /// </summary>
        public RasterizerState CullClockwiseMultisample
        {
            get
            {
                if (cullClockwiseMultisample == null)
                {
                    cullClockwiseMultisample = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Solid, // D3D11_FILL_SOLID
                        true, // multisampleEnabled
                        true
                    );

                    if (parentDXDevice.IsDebugDevice)
                        cullClockwiseMultisample.DebugName = "CullClockwiseMultisample";    

                    this.disposables.Add(cullClockwiseMultisample);
                }

                return cullClockwiseMultisample;
            }
        }
        private RasterizerState cullClockwiseMultisample;

        /// <summary>
        /// Gets a CommmonState.CullCounterClockwiseMultisample (used for rendering counter clockwise defined geometry (bachfaces will not be rendered)).<para/> 
        /// This state is using new Multisampling method.
        /// </summary>
        public RasterizerState CullCounterClockwiseMultisample
        {
            get
            {
                if (cullCounterClockwiseMultisample == null)
                {
                    cullCounterClockwiseMultisample = parentDXDevice.CreateRasterizerState(
                        CullMode.Back,  // D3D11_CULL_BACK
                        FillMode.Solid, // D3D11_FILL_SOLID
                    
                        true, // multisampleEnabled
                        false
                    );

                    if (parentDXDevice.IsDebugDevice)
                        cullCounterClockwiseMultisample.DebugName = "CullCounterClockwiseMultisample";    

                    this.disposables.Add(cullCounterClockwiseMultisample);
                }

                return cullCounterClockwiseMultisample;
            }
        }
        private RasterizerState cullCounterClockwiseMultisample;
        
        /// <summary>
        /// Gets a CommmonState.WrapSampler with value of D3D11_TEXTURE_ADDRESS_WRAP (texture repeats)
        /// </summary>
        public SamplerState WrapSampler
        {
            get
            {
                if (wrapSampler == null)
                {
                    // This uses the configurable filter and anisotropy. Reading this getter for
                    // the first time freezes TextureFiltering.
                    wrapSampler = parentDXDevice.CreateSamplerState(
                        samplerFilter,              // Filter
                        TextureAddressMode.Wrap,    // AddressU
                        maximumAnisotropy
                    );

                    if (parentDXDevice.IsDebugDevice)
                        wrapSampler.DebugName = "WrapSampler";    

                    this.disposables.Add(wrapSampler);
                    // The flag is set only when a sampler is actually created, so merely
                    // constructing this class still allows TextureFiltering to be changed.
                    isSamplerStateUsed = true;
                }

                return wrapSampler;
            }
        }
        private SamplerState wrapSampler;

        /// <summary>
        /// Gets a CommmonState.ClampSampler with value of D3D11_TEXTURE_ADDRESS_CLAMP (texture stretches and stays at its boundaries)
        /// </summary>
        public SamplerState ClampSampler
        {
            get
            {
                if (clampSampler == null)
                {
                    clampSampler = parentDXDevice.CreateSamplerState(
                        samplerFilter,              // Filter
                        TextureAddressMode.Clamp,   // AddressU
                        maximumAnisotropy
                    );
   
                    if (parentDXDevice.IsDebugDevice)
                        clampSampler.DebugName = "ClampSampler";    

                    this.disposables.Add(clampSampler);
                    isSamplerStateUsed = true;
                }

                return clampSampler;
            }
        }
        private SamplerState clampSampler;

        /// <summary>
        /// Gets a CommmonState.LinearClampSampler - texture stretches and stays at its boundaries WITHOUT ANTIALIASING.
        /// </summary>
        public SamplerState LinearClampSampler
        {
            get
            {
                if (linearClampSampler == null)
                {
                    // Fixed trilinear filtering, not affected by TextureFiltering. The anisotropy
                    // value of 0 is passed as is, and Direct3D uses it only for anisotropic
                    // filters.
                    linearClampSampler = parentDXDevice.CreateSamplerState(
                        Filter.MinMagMipLinear,     // Filter
                        TextureAddressMode.Clamp,   // AddressU
                        0
                    );
   
                    if (parentDXDevice.IsDebugDevice)
                        linearClampSampler.DebugName = "LinearClampSampler";    

                    this.disposables.Add(linearClampSampler);
                    // Even though this sampler does not use samplerFilter, creating it still
                    // blocks later TextureFiltering changes.
                    isSamplerStateUsed = true;
                }

                return linearClampSampler;
            }
        }
        private SamplerState linearClampSampler;

        /// <summary>
        /// Gets a CommmonState.LinearWrapSampler - texture repeats (wraps) and stretches WITHOUT ANTIALIASING.
        /// </summary>
        public SamplerState LinearWrapSampler
        {
            get
            {
                if (linearWrapSampler == null)
                {
                    linearWrapSampler = parentDXDevice.CreateSamplerState(
                        Filter.MinMagMipLinear,     // Filter
                        TextureAddressMode.Wrap,   // AddressU
                        0
                    );
   
                    if (parentDXDevice.IsDebugDevice)
                        linearWrapSampler.DebugName = "LinearWrapSampler";    

                    this.disposables.Add(linearWrapSampler);
                    isSamplerStateUsed = true;
                }

                return linearWrapSampler;
            }
        }
        private SamplerState linearWrapSampler;

        /// <summary>
        /// Gets a CommmonState.PointClampSampler - texture stretches and stays at its boundaries WITHOUT ANTIALIASING AND WITHOUT LINEAR TRANSITION.
        /// </summary>
        public SamplerState PointClampSampler
        {
            get
            {
                if (pointClampSampler == null)
                {
                    // Nearest-texel sampling with no blending between texels or mip levels. This
                    // suits textures where exact texel values matter.
                    pointClampSampler = parentDXDevice.CreateSamplerState(
                        Filter.MinMagMipPoint,     // Filter
                        TextureAddressMode.Clamp,   // AddressU
                        0
                    );
   
                    if (parentDXDevice.IsDebugDevice)
                        pointClampSampler.DebugName = "PointClampSampler";    

                    this.disposables.Add(pointClampSampler);
                    isSamplerStateUsed = true;
                }

                return pointClampSampler;
            }
        }
        private SamplerState pointClampSampler;
        
        /// <summary>
        /// Returns a SamplerState that has a TextureAddressMode.Border and transparent border.
        /// </summary>
        public SamplerState TransparentBorderColorSampler
        {
            get
            {
                if (transparentBorderColorSampler == null)
                {
                    SamplerStateDescription desc = new SamplerStateDescription()
                    {
                        Filter = samplerFilter,
                        AddressU = TextureAddressMode.Border,
                        AddressV = TextureAddressMode.Border,
                        AddressW = TextureAddressMode.Border,
                        MinimumLod = float.MinValue,
                        MaximumLod = float.MaxValue,
                        MipLodBias = 0, // no offset
                        MaximumAnisotropy = maximumAnisotropy,
                        ComparisonFunction = Comparison.Never,
                        BorderColor = new Color4(new SharpDX.Vector4(0, 0, 0, 0))
                    };

                    transparentBorderColorSampler = new SamplerState(parentDXDevice.Device, desc);
                    if (parentDXDevice.IsDebugDevice)
                        transparentBorderColorSampler.DebugName = "TransparentBorderColorSampler";

                    this.disposables.Add(transparentBorderColorSampler);
                    isSamplerStateUsed = true;
                }

                return transparentBorderColorSampler;
            }
        }
        private SamplerState transparentBorderColorSampler;

        /// <summary>
        /// Gets a CommmonState.MirrorSampler with value of D3D11_TEXTURE_ADDRESS_MIRROR (texture repeats mirrored which  eliminates visible seams)
        /// </summary>
        public SamplerState MirrorSampler
        {
            get
            {
                if (mirrorSampler == null)
                {
                    mirrorSampler = parentDXDevice.CreateSamplerState(
                        samplerFilter,                // Filter
                        TextureAddressMode.Mirror,   // AddressU
                        maximumAnisotropy
                    );
   
                    if (parentDXDevice.IsDebugDevice)
                        mirrorSampler.DebugName = "MirrorSampler";    

                    this.disposables.Add(mirrorSampler);
                    isSamplerStateUsed = true;
                }

                return mirrorSampler;
            }
        }
        private SamplerState mirrorSampler;

        /// <summary>
        /// Gets a CommmonState.MirrorXSampler with values of U = D3D11_TEXTURE_ADDRESS_MIRROR, V or W = D3D11_TEXTURE_ADDRESS_WRAP (texture repeats mirrored which eliminates visible seam in X direction)
        /// </summary>
        public SamplerState MirrorXSampler
        {
            get
            {
                if (mirrorXSampler == null)
                {
                    SamplerStateDescription sdesc = new SamplerStateDescription()
                    {
                        Filter = samplerFilter,
                        AddressU = TextureAddressMode.Mirror,
                        AddressV = TextureAddressMode.Wrap,
                        AddressW = TextureAddressMode.Wrap,
                        MinimumLod = float.MinValue,
                        MaximumLod = float.MaxValue,
                        MipLodBias = 0, // no offset
                        MaximumAnisotropy = maximumAnisotropy,
                        ComparisonFunction = Comparison.Never,
                        BorderColor = SharpDX.Color.Transparent
                    };

                    mirrorXSampler = new SamplerState(parentDXDevice.Device, sdesc);
                    if (parentDXDevice.IsDebugDevice)
                        mirrorXSampler.DebugName = "MirrorXSampler";

                    this.disposables.Add(mirrorXSampler);
                    isSamplerStateUsed = true;
                }

                return mirrorXSampler;
            }
        }
        private SamplerState mirrorXSampler;

        /// <summary>
        /// Gets a CommmonState.MirrorYSampler with values of V = D3D11_TEXTURE_ADDRESS_MIRROR, U or W = D3D11_TEXTURE_ADDRESS_WRAP (texture repeats mirrored which eliminates visible seam in Y direction)
        /// </summary>
        public SamplerState MirrorYSampler
        {
            get
            {
                if (mirrorYSampler == null)
                {
                    SamplerStateDescription sdesc = new SamplerStateDescription()
                    {
                        Filter = samplerFilter,
                        AddressU = TextureAddressMode.Wrap,
                        AddressV = TextureAddressMode.Mirror,
                        AddressW = TextureAddressMode.Wrap,
                        MinimumLod = float.MinValue,
                        MaximumLod = float.MaxValue,
                        MipLodBias = 0, // no offset
                        MaximumAnisotropy = maximumAnisotropy,
                        ComparisonFunction = Comparison.Never,
                        BorderColor = SharpDX.Color.Transparent
                    };

                    mirrorYSampler = new SamplerState(parentDXDevice.Device, sdesc);
                    if (parentDXDevice.IsDebugDevice)
                        mirrorYSampler.DebugName = "MirrorYSampler";

                    this.disposables.Add(mirrorYSampler);
                    isSamplerStateUsed = true;
                }

                return mirrorYSampler;
            }
        }
        private SamplerState mirrorYSampler;

        /// <summary>
        /// Once true, this never goes back to false in this class, so TextureFiltering stays locked
        /// for the lifetime of this object.
        /// </summary>
        private bool isSamplerStateUsed; // Disable changing TextureFiltering after the sample state has already been used

        #endregion

        #region GetRecommendedBlendState
        /// <summary>
        /// Gets a suggested BlendState based on specified hasTransparency and hasPreMultipliedAlpha.
        /// <para>
        /// If hasTransparency parameter is set to false, than this method returns Opaque BlendState without taking hasPreMultipliedAlpha parameter into account.
        /// </para>
        /// <para>
        /// If hasTransparency parameter is set to true, than hasPreMultipliedAlpha parameter is used to either return
        /// PremultipliedAlphaBlend (if hasPreMultipliedAlpha is true) or NonPremultipliedAlphaBlend (if hasPreMultipliedAlpha is false).
        /// </para>
        /// </summary>
        /// <param name="hasTransparency">specifies whether the rendered object has transparency</param>
        /// <param name="hasPreMultipliedAlpha">specifies whether the colors of the rendered object have premultiplied alpha</param>
        /// <returns>one of predefined BlendStates (Opaque, PremultipliedAlphaBlend or NonPremultipliedAlphaBlend)</returns>
        public BlendState GetRecommendedBlendState(bool hasTransparency, bool hasPreMultipliedAlpha = true)
        {
            // hasPreMultipliedAlpha matters only when hasTransparency is true. Opaque objects
            // always get Opaque.
            if (hasTransparency)
            {
                // The blend state must match how the colors were produced. Using the premultiplied
                // state on straight-alpha colors makes translucent edges too bright.
                return hasPreMultipliedAlpha ? this.PremultipliedAlphaBlend : this.NonPremultipliedAlphaBlend;
            }

            return this.Opaque;
        }
        #endregion

        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", Justification = "All fields are disposed with using DisposeList (disposables)")]
        protected override void Dispose(bool disposing)
        {
            // The states are released through disposables in the base Dispose. Clearing these
            // fields drops this object's references to them before that happens.
            opaque = null;
            premultipliedAlphaBlend = null;
            premultipliedAdditiveBlend = null;
            premultipliedSubstractiveBlend = null;
            nonPremultipliedAlphaBlend = null;

            depthReadWrite = null;
            depthNone = null;
            depthRead = null;
            depthWrite = null;

            cullNone = null;
            cullClockwise = null;
            cullCounterClockwise = null;
            wireframeCullClockwise = null;
            wireframeCullCounterClockwise = null;
            wireframeCullNone = null;
            wireframeMultisampleCullNone = null;
            wireframeMultisampleCullClockwise = null;
            wireframeMultisampleCullCounterClockwise = null;
            cullNoneMultisample = null;
            cullClockwiseMultisample = null;
            cullCounterClockwiseMultisample = null;

            wrapSampler = null;
            clampSampler = null;
            transparentBorderColorSampler = null;
            mirrorSampler = null;
            mirrorXSampler = null;
            mirrorYSampler = null;

            // The base call comes last, after the references are cleared, and it performs the
            // actual release of the registered states.
            base.Dispose(disposing);
        }
    }
}
