/*
 * Caches what is bound to a Direct3D 11 device context and forwards a set call to the device only
 * when the new value differs from the cached one, counting each forwarded change. The constructor
 * captures the context's stage objects and calls Reset, which allocates the slot arrays the
 * setters index into, so Reset must have run before any setter is used. Blend, rasterizer,
 * depth-stencil, topology and non-null geometry shader changes are also recorded in
 * pendingStateChanges; RestoreDefaultStates reads those flags, puts only the recorded states back
 * to defaults and then clears them. Lock flags make the matching setters ignore calls. Reset and
 * Dispose unbind shaders, layouts and buffers on the device only where the cache holds a non-null
 * value, and clear blend, depth-stencil and rasterizer states in the cache only.
 */
using System;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ContextStatesManager class manages states of D3D11 DeviceContext and maintains a fast switching between different states.
    /// </summary>
    public class ContextStatesManager : DisposableDXResource
    {
        /// <summary>
        /// Flags to control the reset of D3D resources.
        /// </summary>
        [Flags]
        public enum ResetType
        {
            /// <summary>
            /// Bit flags choosing which cached bindings Reset clears; they combine, so VertexShader
            /// | PixelShader is 0x0003.
            /// </summary>
            None     = 0x0000,
            
            VertexShader   = 0x0001,
            PixelShader    = 0x0002,
            GeometryShader = 0x0004,

            PrimitiveTopology = 0x0010,
            InputLayout       = 0x0020,
            VertexBuffer      = 0x0040,
            IndexBuffer       = 0x0080,
            BlendState        = 0x0100,
            DepthStencilState = 0x0200,
            RasterizerState   = 0x0400,

            /// <summary>
            /// Reset skips SamplerState while IsSamplerStateLocked is true, and skips the blend,
            /// depth-stencil and rasterizer flags above while their own locks are set.
            /// </summary>
            SamplerState                  = 0x0800,
            VertexShaderConstantBuffers   = 0x1000,
            PixelShaderConstantBuffers    = 0x2000,
            GeometryShaderConstantBuffers = 0x4000,
            PixelShaderResources          = 0x8000,

            /// <summary>
            /// 0xffff covers the low 16 bits and so includes every flag above; Reset(ResetType.All)
            /// clears each kind of cached binding.
            /// </summary>
            All = 0xffff
        };

        /// <summary>
        /// Enumeration that describes the possible changes that states manager made.
        /// </summary>
        [Flags]
        internal enum StateChangeType
        {
            None = 0,
            /// <summary>
            /// A setter adds its flag to pendingStateChanges only when it actually sends a new
            /// value to the device.
            /// </summary>
            BlendState = 0x1,
            RasterizerState = 0x2,
            DepthStencilState = 0x4,
            /// <summary>
            /// Recorded by SetGeometryShader only for a non-null shader; RestoreDefaultStates then
            /// unbinds the geometry shader.
            /// </summary>
            GeometryShadersUsed = 0x10,
            PrimitiveTopology = 0x20,

            // Thresholds compared with pendingStateChanges by the rendering loops: any recorded change
            // requires the default states to be restored before the next effect pass or mesh is rendered.
            OnEffectPass = BlendState,
            OnMeshTransform = BlendState,
        }
        
        private static readonly object lockObject = new object();

        /// <summary>
        /// Highest slot index any Set method accepts; a larger slot throws
        /// ArgumentOutOfRangeException before any array grows.
        /// </summary>
        private const int MAXVALUE_SlotIndex   = 31; 
        /// <summary>
        /// Upper bound on how many geometry shader constant buffer slots SetGeometryShader walks
        /// when it clears them after a null shader.
        /// </summary>
        private const int MAXVALUE_SlotCount   = 31; 
        /// <summary>
        /// Initial length of the sampler and pixel shader resource arrays, and also of the vertex
        /// and geometry constant buffer arrays, when the first Reset allocates them.
        /// </summary>
        private const int PixelShaderSlotCount = 4;

        #region Fields
        //--------------------
        
        private DXDevice parentDXDevice;
        /// <summary>
        /// Reset checks this for null before each device call; the setters call the device without
        /// such a check.
        /// </summary>
        private DeviceContext deviceContext;

        // references to original properties
        private InputAssemblerStage orig_inputAssemblerStage;
        /// <summary>
        /// Stage objects captured in the constructor. Most setters call through these rather than
        /// through deviceContext. The blend state setter re-reads orig_outputMergerStage first, and
        /// SetRasterizerState uses deviceContext.Rasterizer directly.
        /// </summary>
        private VertexShaderStage   orig_vertexShadersStage;
        private PixelShaderStage    orig_pixelShaderStage;
        private GeometryShaderStage orig_geometryShaderStage;
        private OutputMergerStage   orig_outputMergerStage;

        /// <summary>
        /// Cached sampler per pixel shader slot; its length bounds GetSamplerState and grows in
        /// SetSamplerState.
        /// </summary>
        private SamplerState[] samplerStates;

        private ShaderResourceView[] pixelShaderResources;
        /// <summary>
        /// Highest valid index in pixelShaderResources, kept at Length - 1; setters compare a slot
        /// with it to decide whether the array must grow.
        /// </summary>
        private int pixelShaderResourcesMaxSlot;

        private Buffer[] vertexShaderConstantBuffers;
        /// <summary>
        /// Each MaxSlot field below mirrors its array's Length - 1 and is updated whenever that
        /// array is resized.
        /// </summary>
        private int vertexShaderConstantBuffersMaxSlot;

        private Buffer[] pixelShaderConstantBuffers;
        private int pixelShaderConstantBuffersMaxSlot;

        private Buffer[] geometryShaderConstantBuffers;
        private int geometryShaderConstantBuffersMaxSlot;

        private Buffer[] vertexBuffers;
        /// <summary>
        /// Offset bound in each vertex buffer slot; SetVertexBuffer compares it together with the
        /// buffer to skip repeat bindings.
        /// </summary>
        private int[] vertexBuffersOffset;
        private int vertexBuffersMaxSlot;
        
        /// <summary>
        /// While a lock is set, the matching setter returns without doing anything; Reset clears
        /// all four locks unless resetLockedStates is false.
        /// </summary>
        private bool isBlendStateLocked;
        private bool isDepthStencilStateLocked;
        private bool isRasterizerStateLocked;
        private bool isSamplerStateLocked;

        /// <summary>
        /// The counters count only calls that reached the device, and ResetChangesCount zeroes
        /// them.
        /// </summary>
        private int stateChangesCount;
        private int shaderChangesCount;
        private int vertexBuffersChangesCount;
        private int indexBuffersChangesCount;
        private int constantBufferChangesCount;

        /// <summary>
        /// Flags for state changes made since the last RestoreDefaultStates, written by the blend,
        /// depth-stencil, rasterizer and topology setters and by SetGeometryShader with a non-null
        /// shader.
        /// </summary>
        internal StateChangeType pendingStateChanges;
        internal const StateChangeType DefaultStateChange = StateChangeType.DepthStencilState;
        /// <summary>
        /// Casting Int32.MaxValue sets every bit, so this value contains each StateChangeType flag.
        /// </summary>
        internal const StateChangeType AllStateChanges = (StateChangeType) Int32.MaxValue;

        private BlendState blendState;
        private DepthStencilState depthStencilState;
        private RasterizerState rasterizerState;
        /// <summary>
        /// Cached front-face winding of rasterizerState; null means unknown, and
        /// IsFrontCounterClockwise then reads it from the state's description on first use.
        /// </summary>
        private bool? isFrontCounterClockwise;

        private Buffer indexBuffer;
        private int indexBufferOffset;

        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private GeometryShader geometryShader;

        /// <summary>
        /// Reset sets this to Undefined, so the next assignment of any real topology differs and
        /// reaches the device.
        /// </summary>
        private PrimitiveTopology primitiveTopology;
        private InputLayout inputLayout;
        //--------------------
        #endregion

        #region Properties
        //--------------------

        public int StateChangesCount
        {
            // Counts blend, depth-stencil, rasterizer, sampler, pixel shader resource, topology
            // and input layout changes sent to the device since the last ResetChangesCount.
            get { return stateChangesCount; }
        }

        public int ShaderChangesCount
        {
            // Counts vertex, pixel and geometry shader changes sent to the device.
            get { return shaderChangesCount; }
        }

        public int VertexBuffersChangesCount
        {
            get { return vertexBuffersChangesCount; }
        }

        public int IndexBuffersChangesCount
        {
            get { return indexBuffersChangesCount; }
        }

        public int ConstantBufferChangesCount
        {
            // Counts constant buffer bindings sent; with forceOverrideExistingBuffer true, this
            // includes rebinding a buffer that was already cached.
            get { return constantBufferChangesCount; }
        }

        public bool IsBlendStateLocked
        {
            get { return isBlendStateLocked; }
            set 
            {
                // On a debug device, setting a lock to the value it already has throws, so lock
                // and unlock calls must be paired; on other devices a repeated value is simply
                // assigned again.
                if (isBlendStateLocked == value && parentDXDevice.IsDebugDevice)
                    throw new DXEngineException("IsBlendStateLocked is already set to " + isBlendStateLocked);

                isBlendStateLocked = value; 
            }
        }

        public bool IsDepthStencilStateLocked
        {
            get { return isDepthStencilStateLocked; }
            set
            {
                if (isDepthStencilStateLocked == value && parentDXDevice.IsDebugDevice)
                    throw new DXEngineException("IsDepthStencilStateLocked is already set to " + isDepthStencilStateLocked);

                isDepthStencilStateLocked = value; 
            }
        }

        public bool IsRasterizerStateLocked
        {
            get { return isRasterizerStateLocked; }
            set
            {
                if (isRasterizerStateLocked == value && parentDXDevice.IsDebugDevice)
                    throw new DXEngineException("IsRasterizerStateLocked is already set to " + isRasterizerStateLocked);

                isRasterizerStateLocked = value;
            }
        }

        public bool IsSamplerStateLocked
        {
            get { return isSamplerStateLocked; }
            set 
            {
                if (isSamplerStateLocked == value && parentDXDevice.IsDebugDevice)
                    throw new DXEngineException("IsSamplerStateLocked is already set to " + isSamplerStateLocked);

                isSamplerStateLocked = value; 
            }
        }
        //--------------------
        #endregion

        internal void RestoreDefaultStates(CommonStates commonStates, bool setDefaultStates = true)
        {
            // The flags are copied before any setter runs because the setters called below add
            // flags to pendingStateChanges again.
            StateChangeType stateChange = this.pendingStateChanges;

            // Only states flagged as changed are restored. Restoring goes through the property
            // setters, which skip a value that is already cached and also skip a locked state.
            if ((stateChange & StateChangeType.BlendState) != 0)
            {
                if (setDefaultStates || !this.IsBlendStateLocked)
                    this.BlendState = commonStates.DefaultBlendState;
            }

            if ((stateChange & StateChangeType.RasterizerState) != 0)
            {
                if (setDefaultStates || !this.IsRasterizerStateLocked)
                    this.RasterizerState = commonStates.DefaultRasterizerState;
            }

            if ((stateChange & StateChangeType.DepthStencilState) != 0)
            {
                if (setDefaultStates || !this.IsDepthStencilStateLocked)
                    this.DepthStencilState = commonStates.DefaultOpaqueDepthStencilState;
            }

            // Topology goes back to TriangleList rather than Undefined, so the value is sent to
            // the device.
            if ((stateChange & StateChangeType.PrimitiveTopology) != 0)
                this.PrimitiveTopology = PrimitiveTopology.TriangleList;

            // Setting null also clears the bound geometry shader constant buffers through
            // SetGeometryShader.
            if ((stateChange & StateChangeType.GeometryShadersUsed) != 0)
                this.GeometryShader = null;

            // This is cleared last because the setters above set their flags again for each state
            // they restore.
            pendingStateChanges = StateChangeType.None;
        }


        #region Constructors
        //--------------------
        internal ContextStatesManager(DXDevice parentDXDevice, DeviceContext deviceContext, string name = null)
        {
            if (parentDXDevice == null)
                throw new ArgumentNullException("parentDXDevice");

            if (deviceContext == null)
                throw new ArgumentNullException("deviceContext");

            this.parentDXDevice = parentDXDevice;
            this.deviceContext = deviceContext;

            // The stages are read once here and reused by the setters for every later binding.
            orig_vertexShadersStage = deviceContext.VertexShader;
            orig_pixelShaderStage = deviceContext.PixelShader;
            orig_geometryShaderStage = deviceContext.GeometryShader;
            orig_inputAssemblerStage = deviceContext.InputAssembler;
            orig_outputMergerStage = deviceContext.OutputMerger;

            this.Name = name;

            // Reset with all flags allocates the slot arrays. Nothing is cached yet, so no shader,
            // layout or buffer is unbound on the device. Blend, depth-stencil, rasterizer and
            // topology are cleared only in the cache.
            this.Reset();
        }
        //--------------------
        #endregion

        #region Reset / ResetChangesCount
        //--------------------

        public void Reset(bool resetBoundGpuResources = true)
        {
            // Uses every ResetType flag and also clears all locks.
            Reset(ResetType.All, resetBoundGpuResources);
        }

        public void Reset(ResetType resetType, bool resetBoundGpuResources = true, bool resetLockedStates = true)
        {
            // Clearing locks first lets the blend, depth-stencil, rasterizer and sampler steps
            // below run; with resetLockedStates false, locked states keep their cached values.
            if (resetLockedStates)
            {
                this.isBlendStateLocked = false;
                this.isDepthStencilStateLocked = false;
                this.isRasterizerStateLocked = false;
                this.isSamplerStateLocked = false;
            }

            // The device is touched only when a shader is cached. With resetBoundGpuResources
            // false, only the cache is cleared and the device keeps its binding, so a later set of
            // the same shader is sent again because the cache no longer matches.
            if ((resetType & ResetType.VertexShader) != 0 && vertexShader != null)
            {
                if (deviceContext != null && resetBoundGpuResources)
                    deviceContext.VertexShader.Set(null);

                vertexShader = null;
            }

            if ((resetType & ResetType.PixelShader) != 0 && pixelShader != null)
            {
                if (deviceContext != null && resetBoundGpuResources)
                    deviceContext.PixelShader.Set(null);
                
                pixelShader = null;
            }

            if ((resetType & ResetType.GeometryShader) != 0 && geometryShader != null)
            {
                if (deviceContext != null && resetBoundGpuResources)
                    deviceContext.GeometryShader.Set(null);
                
                geometryShader = null;
            }

            // Only the cache changes; the device keeps its current topology.
            if ((resetType & ResetType.PrimitiveTopology) != 0)
                primitiveTopology = PrimitiveTopology.Undefined;

            if ((resetType & ResetType.InputLayout) != 0 && this.inputLayout != null)
            {
                if (deviceContext != null && resetBoundGpuResources)
                    deviceContext.InputAssembler.InputLayout = null;

                this.inputLayout = null;
            }

            if ((resetType & ResetType.VertexBuffer) != 0)
            {
                // The first reset allocates two vertex buffer slots (max slot 1); later resets
                // keep any grown length and unbind only the non-null slots.
                if (vertexBuffers == null)
                {
                    vertexBuffers        = new Buffer[2];
                    vertexBuffersOffset  = new int[2];
                    vertexBuffersMaxSlot = vertexBuffers.Length - 1;
                }
                else
                {
                    // Set all slots to null
                    for (int i = 0; i < vertexBuffers.Length; i++)
                    {
                        if (vertexBuffers[i] != null)
                        {
                            if (deviceContext != null && resetBoundGpuResources)
                                deviceContext.InputAssembler.SetVertexBuffers(i, new VertexBufferBinding(null, 0, 0));

                            vertexBuffers[i]       = null;
                            vertexBuffersOffset[i] = 0;
                        }
                    }
                }
            }

            if ((resetType & ResetType.IndexBuffer) != 0 && this.indexBuffer != null)
            {
                // A null buffer with format Unknown unbinds the index buffer on the device.
                if (deviceContext != null && resetBoundGpuResources)
                    deviceContext.InputAssembler.SetIndexBuffer(null, SharpDX.DXGI.Format.Unknown, 0);
                
                this.indexBuffer      = null;
                this.indexBufferOffset = 0;
            }

            // Blend, depth-stencil and rasterizer states are cleared only in the cache, so the
            // next setter call with any non-null state is sent to the device.
            if (this.isBlendStateLocked == false && (resetType & ResetType.BlendState) != 0)
                blendState = null;

            if (this.isDepthStencilStateLocked == false && (resetType & ResetType.DepthStencilState) != 0)
                depthStencilState = null;

            if (this.isRasterizerStateLocked == false && (resetType & ResetType.RasterizerState) != 0)
                rasterizerState = null;


            // The first allocation creates PixelShaderSlotCount (4) slots; later resets keep the
            // size and unbind each non-null slot on the pixel shader stage.
            if (this.isSamplerStateLocked == false && (resetType & ResetType.SamplerState) != 0)
            {
                if (samplerStates == null)
                {
                    samplerStates = new SamplerState[PixelShaderSlotCount];
                }
                else
                {
                    // Set all slots to null

                    for (int i = 0; i < samplerStates.Length; i++)
                    {
                        if (samplerStates[i] != null)
                        {
                            if (deviceContext != null && resetBoundGpuResources)
                                deviceContext.PixelShader.SetSampler(i, null);

                            samplerStates[i] = null;
                        }
                    }
                }
            }

            if ((resetType & ResetType.PixelShaderResources) != 0)
            {
                if (pixelShaderResources == null)
                {
                    pixelShaderResources        = new ShaderResourceView[PixelShaderSlotCount];
                    pixelShaderResourcesMaxSlot = pixelShaderResources.Length - 1;
                }
                else
                {
                    // Set all slots to null

                    for (int i = 0; i < pixelShaderResources.Length; i++)
                    {
                        if (pixelShaderResources[i] != null)
                        {
                            if (deviceContext != null && resetBoundGpuResources)
                                deviceContext.PixelShader.SetShaderResource(i, null);

                            pixelShaderResources[i] = null;
                        }
                    }
                }
            }

            // The vertex and geometry constant buffer arrays also start with PixelShaderSlotCount
            // entries, so each of their MaxSlot fields starts at 3.
            if ((resetType & ResetType.VertexShaderConstantBuffers) != 0)
            {
                if (vertexShaderConstantBuffers == null)
                {
                    vertexShaderConstantBuffers = new Buffer[PixelShaderSlotCount];
                    vertexShaderConstantBuffersMaxSlot = vertexShaderConstantBuffers.Length - 1;
                }
                else
                {
                    // Set all slots to null
                    for (int i = 0; i < vertexShaderConstantBuffers.Length; i++)
                    {
                        if (vertexShaderConstantBuffers[i] != null)
                        {
                            if (deviceContext != null && resetBoundGpuResources)
                                deviceContext.VertexShader.SetConstantBuffer(i, null);
                            
                            vertexShaderConstantBuffers[i] = null;
                        }
                    }
                }
            }

            if ((resetType & ResetType.PixelShaderConstantBuffers) != 0)
            {
                if (pixelShaderConstantBuffers == null)
                {
                    pixelShaderConstantBuffers = new Buffer[PixelShaderSlotCount];
                    pixelShaderConstantBuffersMaxSlot = pixelShaderConstantBuffers.Length - 1;
                }
                else
                {
                    // Set all slots to null
                    for (int i = 0; i < pixelShaderConstantBuffers.Length; i++)
                    {
                        if (pixelShaderConstantBuffers[i] != null)
                        {
                            if (deviceContext != null && resetBoundGpuResources)
                                deviceContext.PixelShader.SetConstantBuffer(i, null);
                            
                            pixelShaderConstantBuffers[i] = null;
                        }
                    }
                }
            }

            if ((resetType & ResetType.GeometryShaderConstantBuffers) != 0)
            {
                if (geometryShaderConstantBuffers == null)
                {
                    geometryShaderConstantBuffers = new Buffer[PixelShaderSlotCount];
                    geometryShaderConstantBuffersMaxSlot = geometryShaderConstantBuffers.Length - 1;
                }
                else
                {
                    // Set all slots to null
                    for (int i = 0; i < geometryShaderConstantBuffers.Length; i++)
                    {
                        if (geometryShaderConstantBuffers[i] != null)
                        {
                            if (deviceContext != null && resetBoundGpuResources)
                                deviceContext.GeometryShader.SetConstantBuffer(i, null);
                            
                            geometryShaderConstantBuffers[i] = null;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Only the counters are zeroed; cached bindings, locks and pending state flags are left as
        /// they are.
        /// </summary>
        public void ResetChangesCount()
        {
            this.stateChangesCount = 0;
            this.shaderChangesCount = 0;
            this.vertexBuffersChangesCount = 0;
            this.indexBuffersChangesCount = 0;
            this.constantBufferChangesCount = 0;
        }
        //--------------------
        #endregion
        
        #region State Properties
        //--------------------
        
        public BlendState BlendState
        {
            get { return this.blendState; }
            set
            {
                // Reference equality decides whether the state is already bound; the output merger
                // stage is re-read from deviceContext before each change.
                if (this.isBlendStateLocked || this.blendState == value)
                    return;

                this.blendState = value;
                orig_outputMergerStage = deviceContext.OutputMerger;
                
                // A white blend factor and a full sample mask are passed with every blend state.
                orig_outputMergerStage.SetBlendState(value, Color4.White, uint.MaxValue);

                this.stateChangesCount++;
                pendingStateChanges |= StateChangeType.BlendState;
            }

        }

        public DepthStencilState DepthStencilState
        {
            get { return this.depthStencilState; }
            set
            {
                if (this.isDepthStencilStateLocked || this.depthStencilState == value)
                    return;

                this.depthStencilState = value;
                // Stencil reference value 1 is passed with every depth-stencil state.
                orig_outputMergerStage.SetDepthStencilState(value, 1);

                this.stateChangesCount++;
                pendingStateChanges |= StateChangeType.DepthStencilState;
            }
        }

        public RasterizerState RasterizerState
        {
            get { return this.rasterizerState; }
            // Passing null for the winding makes IsFrontCounterClockwise read it from the new
            // state's description.
            set { this.SetRasterizerState(value, null); }
        }

        public bool IsFrontCounterClockwise
        {
            get
            {
                // With no rasterizer state this returns true and caches nothing, so a state set
                // later is still read.
                if (this.isFrontCounterClockwise == null)
                {
                    if (this.rasterizerState == null)
                        return true;

                    // The description is read once per state, and the result is reused until
                    // SetRasterizerState replaces the state.
                    this.isFrontCounterClockwise = (bool)this.rasterizerState.Description.IsFrontCounterClockwise;
                }

                return this.isFrontCounterClockwise.Value;
            }
        }

        public void SetRasterizerState(RasterizerState rasterizerState, bool? isFrontCounterClockwise)
        {
            if (this.isRasterizerStateLocked || this.rasterizerState == rasterizerState)
                return;

            this.rasterizerState = rasterizerState;
            deviceContext.Rasterizer.State = this.rasterizerState;

            // A winding passed here is returned by IsFrontCounterClockwise without reading the
            // description; null makes that property read it lazily.
            this.isFrontCounterClockwise = isFrontCounterClockwise;

            this.stateChangesCount++;
            pendingStateChanges |= StateChangeType.RasterizerState;
        }

        public SamplerState GetSamplerState(int slot)
        {
            // Out-of-range slots, negatives included, return null instead of throwing.
            if (slot < 0 || slot > samplerStates.Length - 1)
                return null;

            return samplerStates[slot];
        }

        public void SetSamplerState(SamplerState state, int slot)
        {
            if (isSamplerStateLocked)
                return;

            if (slot < 0)
                throw new ArgumentOutOfRangeException("slot", "slot cannot be smaller than 0");

            if (slot > MAXVALUE_SlotIndex)
                throw new ArgumentOutOfRangeException("slot", "slot cannot be bigger than " + MAXVALUE_SlotIndex);

            // The array grows to exactly slot + 1 entries; for example, slot 6 on the initial 4
            // slots gives length 7.
            if (slot > samplerStates.Length - 1)
                Array.Resize(ref samplerStates, slot + 1);

            // Samplers are bound on the pixel shader stage only.
            if (samplerStates[slot] != state)
            {
                samplerStates[slot] = state;
                orig_pixelShaderStage.SetSampler(slot, state);
                stateChangesCount++;
            }
        }

        public ShaderResourceView GetPixelShaderResource(int slot)
        {
            // The max-slot field is the bound here; a slot outside 0..pixelShaderResourcesMaxSlot
            // returns null.
            if (slot < 0 || slot > pixelShaderResourcesMaxSlot)
                return null;

            return pixelShaderResources[slot];
        }

        public void SetPixelShaderResource(ShaderResourceView resourceView, int slot)
        {
            // Growth is to slot + 1 entries: slot 5 on the initial 4 slots gives length 6 and max
            // slot 5.
            if (slot > pixelShaderResourcesMaxSlot)
            {
                if (slot > MAXVALUE_SlotIndex)
                   throw new ArgumentOutOfRangeException("slot", "slot cannot be bigger than " + MAXVALUE_SlotIndex);

                Array.Resize(ref pixelShaderResources, slot + 1);
                pixelShaderResourcesMaxSlot = pixelShaderResources.Length - 1;
            }

            if (pixelShaderResources[slot] != resourceView)
            {
                pixelShaderResources[slot] = resourceView;
                orig_pixelShaderStage.SetShaderResource(slot, resourceView);
                stateChangesCount++;
            }
        }

        public Buffer GetVertexShaderConstantBuffer(int slot)
        {
            if (slot < 0 || slot > vertexShaderConstantBuffers.Length - 1)
                return null;

            return vertexShaderConstantBuffers[slot];
        }

        /// <summary>
        /// Binds a constant buffer to a constant buffer for shader use
        /// </summary>
        /// <param name="constantBuffer">Buffer that represents the constant buffer</param>
        /// <param name="slot">Index of the buffer</param>
        /// <param name="forceOverrideExistingBuffer">Indicates whether new buffer would replace an existing one</param>
        /// <example>To bind a constant buffer to pixel shader: SetConstantBuffer(myConstantBuffer, 3) </example>
        public void SetVertexShaderConstantBuffer(Buffer constantBuffer, int slot, bool forceOverrideExistingBuffer = true)
        {
            // Growth is to slot + 2 entries, the same as in the pixel and geometry setters below:
            // slot 4 on the initial 4 slots gives length 6 and max slot 5, leaving one spare slot.
            if (slot > vertexShaderConstantBuffersMaxSlot)
            {
                if (slot > MAXVALUE_SlotIndex)
                    throw new ArgumentOutOfRangeException("slot", "slot cannot be bigger than " + MAXVALUE_SlotIndex);

                Array.Resize(ref vertexShaderConstantBuffers, slot + 2);
                vertexShaderConstantBuffersMaxSlot = vertexShaderConstantBuffers.Length - 1;
            }

            // With forceOverrideExistingBuffer true (the default), the buffer is rebound and
            // counted even when it is already cached; false skips an unchanged slot.
            if (forceOverrideExistingBuffer || vertexShaderConstantBuffers[slot] != constantBuffer)
            {
                vertexShaderConstantBuffers[slot] = constantBuffer;
                orig_vertexShadersStage.SetConstantBuffer(slot, constantBuffer);

                this.constantBufferChangesCount++;
            }
        }

        public Buffer GetPixelShaderConstantBuffer(int slot)
        {
            if (slot < 0 || slot > pixelShaderConstantBuffers.Length - 1)
                return null;

            return pixelShaderConstantBuffers[slot];
        }

        /// <summary>
        /// Binds a constant buffer to a constant buffer for shader use
        /// </summary>
        /// <param name="constantBuffer">Buffer that represents the constant buffer</param>
        /// <param name="slot">Index of the buffer</param>
        /// <param name="forceOverrideExistingBuffer">Indicates whether new buffer would replace an existing one</param>
        /// <example>To bind a constant buffer to pixel shader: SetConstantBuffer(myConstantBuffer, 3) </example>
        public void SetPixelShaderConstantBuffer(Buffer constantBuffer, int slot, bool forceOverrideExistingBuffer = true)
        {
            if (slot > pixelShaderConstantBuffersMaxSlot)
            {
                if (slot > MAXVALUE_SlotIndex)
                    throw new ArgumentOutOfRangeException("slot", "slot cannot be bigger than " + MAXVALUE_SlotIndex);

                Array.Resize(ref pixelShaderConstantBuffers, slot + 2);
                pixelShaderConstantBuffersMaxSlot = pixelShaderConstantBuffers.Length - 1;
            }

            if (forceOverrideExistingBuffer || pixelShaderConstantBuffers[slot] != constantBuffer)
            {
                pixelShaderConstantBuffers[slot] = constantBuffer;
                orig_pixelShaderStage.SetConstantBuffer(slot, constantBuffer);

                this.constantBufferChangesCount++;
            }
        }

        public Buffer GetGeometryShaderConstantBuffer(int slot)
        {
            if (slot < 0 || slot > geometryShaderConstantBuffers.Length - 1)
                return null;

            return geometryShaderConstantBuffers[slot];
        }

        /// <summary>
        /// Binds a constant buffer to a constant buffer for shader use
        /// </summary>
        /// <param name="constantBuffer">Buffer that represents the constant buffer</param>
        /// <param name="slot">Index of the buffer</param>
        /// <param name="forceOverrideExistingBuffer">Indicates whether new buffer would replace an existing one</param>
        /// <example>To bind a constant buffer to pixel shader: SetConstantBuffer(myConstantBuffer, 3) </example>
        public void SetGeometryShaderConstantBuffer(Buffer constantBuffer, int slot, bool forceOverrideExistingBuffer = true)
        {
            if (slot > geometryShaderConstantBuffersMaxSlot)
            {
                if (slot > MAXVALUE_SlotIndex)
                    throw new ArgumentOutOfRangeException("slot", "slot cannot be bigger than " + MAXVALUE_SlotIndex);

                Array.Resize(ref geometryShaderConstantBuffers, slot + 2);
                geometryShaderConstantBuffersMaxSlot = geometryShaderConstantBuffers.Length - 1;
            }

            if (forceOverrideExistingBuffer || geometryShaderConstantBuffers[slot] != constantBuffer)
            {
                geometryShaderConstantBuffers[slot] = constantBuffer;
                orig_geometryShaderStage.SetConstantBuffer(slot, constantBuffer);

                this.constantBufferChangesCount++;
            }
        }

        /// <summary>
        /// Sets buffer that represents stream of vertex data for rendering
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="vertexBuffer">Vertex buffer that represents vertex data</param>
        /// <param name="vertexStride">Stride of each vertex</param>
        /// <param name="vertexOffset">Vertex offset</param>
        public void SetVertexBuffer(int slot, Buffer vertexBuffer, int vertexStride, int vertexOffset)
        {
            // Both arrays are resized together to slot + 1 so each offset stays at the same index
            // as its buffer.
            if (slot > vertexBuffersMaxSlot)
            {
                if (slot > MAXVALUE_SlotIndex)
                    throw new ArgumentOutOfRangeException("slot", "vertex buffer slot cannot be bigger than " + MAXVALUE_SlotIndex);

                Array.Resize(ref vertexBuffers, slot + 1);
                Array.Resize(ref vertexBuffersOffset, slot + 1);

                vertexBuffersMaxSlot = vertexBuffers.Length - 1;
            }

            // Stride is not compared, so a call that differs from the cached binding only in
            // stride is skipped.
            if (vertexBuffers[slot] != vertexBuffer || vertexBuffersOffset[slot] != vertexOffset)
            {
                orig_inputAssemblerStage.SetVertexBuffers(slot, new VertexBufferBinding(vertexBuffer, vertexStride, vertexOffset));
                vertexBuffers[slot] = vertexBuffer;
                vertexBuffersOffset[slot] = vertexOffset;

                this.vertexBuffersChangesCount++;
            }
        }

        /// <summary>
        /// Sets buffer that represents vertex data order vector for rendering
        /// </summary>
        /// <param name="indexBuffer">Vertex buffer that represents index data</param>
        /// <param name="format">Buffer data format</param>
        /// <param name="indexOffset">Index offset</param>
        public void SetIndexBuffer(Buffer indexBuffer, SharpDX.DXGI.Format format, int indexOffset)
        {
            // Format is not compared, so a call with the same buffer and offset but a different
            // format is skipped.
            if (this.indexBuffer == indexBuffer && this.indexBufferOffset == indexOffset)
                return;

            orig_inputAssemblerStage.SetIndexBuffer(indexBuffer, format, indexOffset);
            this.indexBuffer = indexBuffer;
            this.indexBufferOffset = indexOffset;

            this.indexBuffersChangesCount++;
        }



        // Sets a new shader used for vertex processing
        public VertexShader VertexShader
        {
                get { return this.vertexShader; }
                set { SetVertexShader(value); }
        }

        // Sets a new shader used for vertex processing
        public bool SetVertexShader(VertexShader newVertexShader)
        {
            // Returns false when nothing changed and true when the shader was sent; null throws
            // ArgumentNullException unless the cached shader is already null, which returns false
            // here.
            if (vertexShader == newVertexShader)
                return false;

            vertexShader = newVertexShader;

            if (vertexShader == null)
                throw new ArgumentNullException("Cannot set null to VertexShader!");

            orig_vertexShadersStage.Set(newVertexShader);

            this.shaderChangesCount++;

            return true;
        }


        // Sets a new shader used for pixel processing
        public PixelShader PixelShader
        {
            get { return this.pixelShader; }
            set { SetPixelShader(value); }
        }

        // Sets a new shader used for pixel processing
        public bool SetPixelShader(PixelShader newPixelShader)
        {
            // Unlike the vertex shader setter, this accepts null, which unbinds the pixel shader
            // on the device.
            if (pixelShader == newPixelShader)
                return false;

            pixelShader = newPixelShader;

            orig_pixelShaderStage.Set(newPixelShader);

            this.shaderChangesCount++;

            return true;
        }


        // Sets a new shader used for geometry processing
        public GeometryShader GeometryShader
        {
            get { return this.geometryShader; }
            set { SetGeometryShader(value); }
        }

        /// <summary>
        /// Sets a new shader used for geometry processing
        /// </summary>
        public bool SetGeometryShader(GeometryShader newGeometryShader)
        {
            if (geometryShader == newGeometryShader)
                return false;

            geometryShader = newGeometryShader;
            
            orig_geometryShaderStage.Set(newGeometryShader);

            this.shaderChangesCount++;

            // A non-null shader is flagged so that RestoreDefaultStates later sets the geometry
            // shader back to null.
            if (newGeometryShader != null)
            {
                pendingStateChanges |= StateChangeType.GeometryShadersUsed;
            }
            else
            {
                // Clear geometry shader constant buffers
                for (int i = 0; i < MAXVALUE_SlotCount && i < geometryShaderConstantBuffers.Length; i++)
                {
                    // The walk stops at the first empty slot, so with slots 0, 1 and 3 bound, only
                    // 0 and 1 are cleared; passing false makes each call skip a slot whose cached
                    // buffer is already null.
                    if (geometryShaderConstantBuffers[i] == null)
                        break;
                    
                    SetGeometryShaderConstantBuffer(null, i, false);
                }
            }

            return true;
        }
        
        public PrimitiveTopology PrimitiveTopology
        {
            get { return this.primitiveTopology; }
            set
            {
                if (this.primitiveTopology == value)
                    return;

                this.primitiveTopology = value;
                orig_inputAssemblerStage.PrimitiveTopology = primitiveTopology;

                this.stateChangesCount++;

                // Recording the change makes RestoreDefaultStates put TriangleList back.
                pendingStateChanges |= StateChangeType.PrimitiveTopology;
            }
        }

        public InputLayout InputLayout
        {
            get { return this.inputLayout; }
            set
            {
                if (this.inputLayout == value)
                    return;

                this.inputLayout = value;

                // Null throws only when a layout is cached; when the cached layout is already
                // null, the equality check above returns first.
                if (inputLayout == null)
                    throw new ArgumentNullException("Cannot set null to InputLayout!");

                orig_inputAssemblerStage.InputLayout = inputLayout;

                this.stateChangesCount++;
            }
        }
        //--------------------
        #endregion


        [System.Diagnostics.Conditional("CHECK_THREAD")]
        internal void CheckThread()
        {
        }


        /// <summary>
        /// Release possibly aquired resources and references.
        /// Must not be called from finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only a call with disposing true resets the bindings and drops the references;
            // base.Dispose runs in both cases.
            if (disposing)
            {
                // release managed objects
                this.Reset();

                samplerStates = null;
                pixelShaderResources = null;
                vertexShaderConstantBuffers = null;
                pixelShaderConstantBuffers = null;
                geometryShaderConstantBuffers = null;
                deviceContext = null;
                parentDXDevice = null;

                orig_vertexShadersStage = null;
                orig_pixelShaderStage = null;
                orig_geometryShaderStage = null;
                orig_inputAssemblerStage = null;
                orig_outputMergerStage = null;
            }

            base.Dispose(disposing);
        }
    }
}
