using System;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ContexStatesManager class keeps track of Device context states and allows setting device states without worrieng that values have already been set.
    /// </summary>
    public class ContexStatesManager : DisposableDXResource
    {
        #region Fields and Properties

        #region Private fields

        private static readonly object DefaultRasterizerStateLockObject;

        private DXDevice _device;  // BecauseDeviceContext is not thread safe, and this must be accessed from the same thread as DeviceContext so it is save to handle most objects in a non lparallel way

        private DeviceContext _deviceContext;

        private SamplerState[] _samplerStates;

        private ShaderResourceView[] _shaderResourceViews;

        private const int MaxSampleStatesSlot = 31;
        private const int MaxConstantBufferSlot = 31;
        private const int MaxShaderResourceViewSlot = 31;

        private const int InitialSlotsCount = 4;


        private int _vertexBufferLargestSlotUsed;
        private Buffer[] _vertexBuffers;      // Currently set constant buffers

        private int _pixelBufferLargestSlotUsed;
        private Buffer[] _pixelBuffers;      // Currently set constant buffers

        private int _geometryBufferLargestSlotUsed;
        private Buffer[] _geometryBuffers;      // Currently set constant buffers

        private bool _isBlendStateLocked;
        private bool _isDepthStencilStateLocked;
        private bool _isRasterizerStateLocked;
        private bool _isSamplerStateLocked;

        private int _stateChangesCount;
        private int _shaderChangesCount;
        private int _vertexBuffersChangesCount;
        private int _indexBuffersChangesCount;
        private int _constantBufferChangesCount;

        private BlendState _blendState;
        private DepthStencilState _depthStencilState;
        private RasterizerState _rasterizerState;

        private bool? _isFrontCounterClockwise;

        private Buffer _vertexBuffer1;
        private int _vertexBuffer1Offset;
        private Buffer _vertexBuffer2;
        private int _vertexBuffer2Offset;

        private Buffer _indexBuffer;
        private int _indexBufferOffset;

        private VertexShader _vertexShader;
        private PixelShader _pixelShader;
        private GeometryShader _geometryShader;

        private PrimitiveTopology _primitiveTopology;
        private InputLayout _inputLayout;

        #endregion

        #region Public properties

        #region StateChangesCount

        /// <summary>
        /// Number of state changes
        /// </summary>
        public int StateChangesCount
        {
            get { return _stateChangesCount; }
            private set { _stateChangesCount = value; }
        }


        #endregion

        #region ShaderChangesCount

        /// <summary>
        /// Number of shader changes
        /// </summary>
        public int ShaderChangesCount
        {
            get { return _shaderChangesCount; }
            private set { _shaderChangesCount = value; }
        }

        #endregion

        #region VertexBuffersChangesCount

        /// <summary>
        /// Number of Vertex buffer changes
        /// </summary>
        public int VertexBuffersChangesCount
        {
            get { return _vertexBuffersChangesCount; }
            private set { _vertexBuffersChangesCount = value; }
        }

        #endregion

        #region IndexBuffersChangesCount

        /// <summary>
        /// Number of Index buffer changes
        /// </summary>
        public int IndexBuffersChangesCount
        {
            get { return _indexBuffersChangesCount; }
            private set { _indexBuffersChangesCount = value; }
        }

        #endregion

        #region ConstantBufferChangesCount

        /// <summary>
        /// Number of Constant buffer changes
        /// </summary>
        public int ConstantBufferChangesCount
        {
            get { return _constantBufferChangesCount; }
        }

        #endregion

        #region IsBlendStateLocked

        /// <summary>
        /// Some DirectX methods need to set BlendState that is different from the state object - in these cases use the IsBlendStateLocked to prevent the overiding of the BlendState value.
        /// </summary>
        public bool IsBlendStateLocked
        {
            get { return _isBlendStateLocked; }
            set
            {
                if (_isBlendStateLocked == value && _device.IsDebugDevice)
                    throw new DXEngineException("Cannot set IsBlendStateLocked to " + _isBlendStateLocked);

                _isBlendStateLocked = value;
            }
        }

        #endregion

        #region IsDepthStencilStateLocked

        /// <summary>
        /// Some DirectX methods need to set DepthStencilState that is different from the state object - in these cases use the IsDepthRasterizerStateLocked to prevent the overiding of the DepthStencilState value.
        /// </summary>
        public bool IsDepthStencilStateLocked
        {
            get { return _isDepthStencilStateLocked; }
            set
            {
                if (_isDepthStencilStateLocked == value && _device.IsDebugDevice)
                    throw new DXEngineException("Cannot set IsDepthStencilStateLocked to " + _isDepthStencilStateLocked);

                _isDepthStencilStateLocked = value;
            }
        }

        #endregion

        #region IsRasterizerStateLocked

        /// <summary>
        /// Some DirectX methods need to set RasterizerState that is different from the state object - in these cases use the IsRasterizerStateLocked to prevent the overiding of the RasterizerState value.
        /// </summary>
        public bool IsRasterizerStateLocked
        {
            get { return _isRasterizerStateLocked; }
            set
            {
                if (_isRasterizerStateLocked == value && _device.IsDebugDevice)
                    throw new DXEngineException("Cannot set IsRasterizerStateLocked to " + _isRasterizerStateLocked);

                _isRasterizerStateLocked = value;
            }
        }

        #endregion

        #region IsSamplerStateLocked

        /// <summary>
        /// Some DirectX methods need to set SamplerState that is different from the state object - in these cases use the IsSamplerStateLocked to prevent the overiding of the SamplerState value.
        /// </summary>
        public bool IsSamplerStateLocked
        {
            get { return _isSamplerStateLocked; }
            set
            {
                if (_isSamplerStateLocked == value && _device.IsDebugDevice)
                    throw new DXEngineException("Cannot set IsShadeStateLocked to " + _isSamplerStateLocked);

                _isSamplerStateLocked = value;
            }
        }

        #endregion

        #endregion

        #endregion

        internal ContexStatesManager(DXDevice device, DeviceContext deviceContext)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (deviceContext == null)
                throw new ArgumentNullException("deviceContext");

            _device = device;
            _deviceContext = deviceContext;

            Reset();
        }
        

        #region Reset


        /// <summary>
        ///  Reset states so the next update to any state will update the DeviceContext 
        /// </summary>
        public void Reset()
        {
            Reset(ResetType.All);
        }

        /// <summary>
        /// types that describes what types of states will be reset
        /// </summary>
        [Flags]
        public enum ResetType
        {
            None = 0,

            VertexShader = 1 << 0,
            PixelShader = 1 << 1,
            GeometryShader = 1 << 2,
            PrimitiveTopology = 1 << 4,
            InputLayout = 1 << 5,

            VertexBuffer = 1 << 6,
            IndexBuffer = 1 << 7,

            BlendState = 1 << 8,
            DepthStencilState = 1 << 9,
            RasterizerState = 1 << 10,
            SamplerState = 1 << 11,

            VertexShaderConstantBuffers = 1 << 12,
            PixelShaderConstantBuffers = 1 << 13,
            GeometryShaderConstantBuffers = 1 << 14,

            PixelShaderResources = 1 << 15,


            // Special combinations
            All = 0xFFFF
        }

        /// <summary>
        /// Reset states according to ResetTypes flags
        /// </summary>
        /// <param name="resetType">resetTypes flags</param>
        public void Reset(ResetType resetType)
        {
            if ((resetType & ResetType.VertexShader) != 0)
                _vertexShader = null;

            if ((resetType & ResetType.PixelShader) != 0)
                _pixelShader = null;

            if ((resetType & ResetType.GeometryShader) != 0)
            {
                GeometryShader = null;
                _geometryShader = null;
            }

            if ((resetType & ResetType.PrimitiveTopology) != 0)
                _primitiveTopology = 0;

            if ((resetType & ResetType.InputLayout) != 0)
                _inputLayout = null;

            if ((resetType & ResetType.VertexBuffer) != 0)
            {
                _vertexBuffer1 = null;
                _vertexBuffer1Offset = 0;

                _vertexBuffer2 = null;
                _vertexBuffer2Offset = 0;
            }

            if ((resetType & ResetType.IndexBuffer) != 0)
            {
                _indexBuffer = null;
                _indexBufferOffset = 0;
            }

            if ((resetType & ResetType.BlendState) != 0)
                _blendState = null;

            if ((resetType & ResetType.DepthStencilState) != 0)
                _depthStencilState = null;

            if ((resetType & ResetType.RasterizerState) != 0)
                _rasterizerState = null;

            if ((resetType & ResetType.SamplerState) != 0)
            {
                if (_samplerStates == null)
                {
                    _samplerStates = new SamplerState[InitialSlotsCount];
                }
                else
                {
                    for (var i = 0; i < _samplerStates.Length; i++)
                        _samplerStates[i] = null;
                }
            }

            if ((resetType & ResetType.PixelShaderResources) != 0)
            {
                if (_shaderResourceViews == null)
                {
                    _shaderResourceViews = new ShaderResourceView[InitialSlotsCount];
                }
                else
                {
                    for (var i = 0; i < _shaderResourceViews.Length; i++)
                        _shaderResourceViews[i] = null;
                }
            }

            if ((resetType & ResetType.VertexShaderConstantBuffers) != 0)
            {
                if (_vertexBuffers == null)
                {
                    _vertexBuffers = new Buffer[InitialSlotsCount];

                    _vertexBufferLargestSlotUsed = _vertexBuffers.Length - 1;
                }
                else
                {
                    for (var i = 0; i < _vertexBuffers.Length; i++)
                        _vertexBuffers[i] = null;
                }
            }

            if ((resetType & ResetType.PixelShaderConstantBuffers) != 0)
            {
                if (_pixelBuffers == null)
                {
                    _pixelBuffers = new Buffer[InitialSlotsCount];
                    _pixelBufferLargestSlotUsed = _pixelBuffers.Length - 1;
                }
                else
                {
                    for (var i = 0; i < _pixelBuffers.Length; i++)
                        _pixelBuffers[i] = null;
                }
            }

            if ((resetType & ResetType.GeometryShaderConstantBuffers) != 0)
            {
                if (_geometryBuffers == null)
                {
                    _geometryBuffers = new Buffer[InitialSlotsCount];
                    _geometryBufferLargestSlotUsed = _geometryBuffers.Length - 1;
                }
                else
                {
                    for (var i = 0; i < _geometryBuffers.Length; i++)
                        _geometryBuffers[i] = null;
                }
            }
        }

        public void ResetChangesCount()
        {
            _stateChangesCount = 0;
            _shaderChangesCount = 0;
            _vertexBuffersChangesCount = 0;
            _indexBuffersChangesCount = 0;
            _constantBufferChangesCount = 0;
        }

        #endregion
        
        #region States

        public BlendState BlendState
        {
            get { return _blendState; }
            set
            {
                if (_blendState == value || _isBlendStateLocked)
                    return;

                _blendState = value;
                

                _deviceContext.OutputMerger.SetBlendState(value, Color4.White, uint.MaxValue);
                _stateChangesCount++;
            }
        }

        public DepthStencilState DepthStencilState
        {
            get { return _depthStencilState; }
            set
            {
                if (_depthStencilState == value || _isDepthStencilStateLocked)
                    return;

                _depthStencilState = value;

                _deviceContext.OutputMerger.SetDepthStencilState(value, 1);
                _stateChangesCount++;
            }
        }

        public RasterizerState RasterizerState
        {
            get { return _rasterizerState; }
            set
            {
                SetRasterizerState(value, null);
            }
        }

        /// <summary>
        /// IsFrontCounterClockwise returns if the RasterizerState has IsFrontCounterClockwise set to true. 
        /// </summary>
        public bool IsFrontCounterClockwise
        {
            get
            {
                if (!_isFrontCounterClockwise.HasValue)
                    _isFrontCounterClockwise = _rasterizerState.Description.IsFrontCounterClockwise;

                return _isFrontCounterClockwise.Value;
            }
        }

        #region SetRasterizerState

        /// <summary>
        /// SetRasterizerState sets the RasterizerState and updates the IsFrontCounterClockwise
        /// </summary>
        /// <param name="rasterizerState">new RasterizerState</param>
        /// <param name="isFrontCounterClockwise">True if IsFrontCounterClockwise property of RasterizerState is set to true. If rasterizerState is null, then you should set this value to null.</param>
        public void SetRasterizerState(RasterizerState rasterizerState, bool? isFrontCounterClockwise)
        {
            if (_rasterizerState == rasterizerState || _isRasterizerStateLocked)
                return;

            _rasterizerState = rasterizerState;
            _deviceContext.Rasterizer.State = _rasterizerState;

            _isFrontCounterClockwise = isFrontCounterClockwise;

            _stateChangesCount++;
        }

        #endregion


        #region SamplerState

        /// <summary>
        /// Gets the currently set SamplerState from the shuplied slot (from the ContexStatesManager not from the DeviceContext)
        /// If in that slot no state is set, null is returned
        /// </summary>
        /// <param name="slot">slot</param>
        public SamplerState GetSamplerState(int slot)
        {
            if (slot < 0 || slot > _samplerStates.Length - 1)
                return null;

            return _samplerStates[slot];
        }

        public void SetSamplerState(SamplerState state, int slot)
        {
            if (_isSamplerStateLocked)
                return;

            if (slot < 0)
                throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be negative value");

            if (slot > MaxSampleStatesSlot)
                throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be larger then " + MaxSampleStatesSlot);


            // Increase the array size if needed
            if (slot > _samplerStates.Length - 1)
                Array.Resize(ref _samplerStates, slot + 1);


            if (_samplerStates[slot] != state)
            {
                _samplerStates[slot] = state;

                
                _deviceContext.PixelShader.SetSampler(slot, state);
                _stateChangesCount++;
            }
        }

        #endregion

        #region PixelShaderResource

        /// <summary>
        /// Gets the currently set ShaderResourceView from the shuplied slot (from the ContexStatesManager not from the DeviceContext)
        /// If in that slot no bu er is set, null is returned
        /// </summary>
        /// <param name="slot">slot</param>
        public ShaderResourceView GetPixelShaderResource(int slot)
        {
            if (slot < 0 || slot > _shaderResourceViews.Length - 1)
                return null;

            return _shaderResourceViews[slot];
        }


        public void SetPixelShaderResource(ShaderResourceView resourceView, int slot)
        {
            if (slot < 0)
                throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be negative value");

            if (slot > MaxShaderResourceViewSlot)
                throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be larger then " + MaxShaderResourceViewSlot);


            // Increase the array size if needed
            if (slot > _shaderResourceViews.Length - 1)
                Array.Resize(ref _shaderResourceViews, slot + 1);


            if (_shaderResourceViews[slot] != resourceView)
            {
                _shaderResourceViews[slot] = resourceView;


                _deviceContext.PixelShader.SetShaderResource(slot, resourceView);
                _stateChangesCount++;
            }
        }

        #endregion
        
        #region VertexShaderConstantBuffer

        /// <summary>
        /// Gets the currently set constant buffer from the shuplied slot (from the ContexStatesManager not from the DeviceContext)
        /// If in that slot no bu er is set, null is returned
        /// </summary>
        /// <param name="slot">slot</param>
        public Buffer GetVertexShaderConstantBuffer(int slot)
        {
            if (slot < 0 || slot > _vertexBuffers.Length - 1)
                return null;

            return _vertexBuffers[slot];
        }

        /// <summary>
        /// Sets the vertex shader's constant buffer. The slot must be greater then or equal to 0 and lower then or equal to 31.
        /// Normally vertex shader uses the constant buffer at the slot = 0.
        /// </summary>
        /// <param name="constantBuffer">The constant buffer to be set.</param>
        /// <param name="slot">The slot where the constant buffer is to be set.</param>
        /// <param name="forceOverrideExistingBuffer">(Optional) Pass false if the supplied constant buffer should not be set when a constant buffer with the same DeviceContext is already set to the specified slot. Default value valeu is true - The supplied constant buffer will be set.</param>
        public void SetVertexShaderConstantBuffer(Buffer constantBuffer, int slot, bool forceOverrideExistingBuffer = true)
        {
            if (slot > _vertexBufferLargestSlotUsed)
            {
                if (slot > MaxConstantBufferSlot)
                    throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be larger then " + MaxConstantBufferSlot);

                Array.Resize(ref _vertexBuffers, slot + 2);
                _vertexBufferLargestSlotUsed = _vertexBuffers.Length - 1;
            }

            if (forceOverrideExistingBuffer || _vertexBuffers[slot] != constantBuffer)
            {
                _vertexBuffers[slot] = constantBuffer;

                _deviceContext.VertexShader.SetConstantBuffer(slot, constantBuffer);
                _constantBufferChangesCount++;
            }
        }

        #endregion

        #region PixelShaderConstantBuffer

        /// <summary>
        /// Gets the currently set constant buffer from the shuplied slot (from the ContexStatesManager not from the DeviceContext)
        /// If in that slot no bu er is set, null is returned
        /// </summary>
        /// <param name="slot">slot</param>
        public Buffer GetPixelShaderConstantBuffer(int slot)
        {
            if (slot < 0 || slot > _pixelBuffers.Length - 1)
                return null;

            return _pixelBuffers[slot];
        }

        /// <summary>
        /// Sets the pixel shader's constant buffer. The slot must be greater then or equal to 0 and lower then or equal to 31.
        /// </summary>
        /// <param name="constantBuffer">The constant buffer to be set.</param>
        /// <param name="slot">The slot where the constant buffer is to be set.</param>
        public void SetPixelShaderConstantBuffer(Buffer constantBuffer, int slot, bool forceOverrideExistingBuffer = true)
        {
            if (slot > _pixelBufferLargestSlotUsed)
            {
                if (slot > MaxConstantBufferSlot)
                    throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be larger then " + MaxConstantBufferSlot);

                Array.Resize(ref _pixelBuffers, slot + 2);
                _pixelBufferLargestSlotUsed = _pixelBuffers.Length - 1;
            }

            if (forceOverrideExistingBuffer || _pixelBuffers[slot] != constantBuffer)
            {
                _pixelBuffers[slot] = constantBuffer;
                _deviceContext.PixelShader.SetConstantBuffer(slot, constantBuffer);

                _constantBufferChangesCount++;
            }
        }

        #endregion

        #region GeometryShaderConstantBuffer

        /// <summary>
        /// Gets the currently set constant buffer from the shuplied slot (from the ContexStatesManager not from the DeviceContext)
        /// If in that slot no bu er is set, null is returned
        /// </summary>
        /// <param name="slot">slot</param>
        public Buffer GetGeometryShaderConstantBuffer(int slot)
        {
            if (slot < 0 || slot > _geometryBuffers.Length - 1)
                return null;

            return _geometryBuffers[slot];
        }

        /// <summary>
        /// Sets the geometry shader's constant buffer. The slot must be greater then or equal to 0 and lower then or equal to 31.
        /// </summary>
        /// <param name="constantBuffer">The constant buffer to be set.</param>
        /// <param name="slot">The slot where the constant buffer is to be set.</param>
        public void SetGeometryShaderConstantBuffer(Buffer constantBuffer, int slot, bool forceOverrideExistingBuffer = true)
        {
            if (slot > _geometryBufferLargestSlotUsed)
            {
                if (slot > MaxConstantBufferSlot)
                    throw new ArgumentOutOfRangeException("slot", "Slot argument cannot be larger then " + MaxConstantBufferSlot);

                Array.Resize(ref _geometryBuffers, slot + 2);
                _geometryBufferLargestSlotUsed = _geometryBuffers.Length - 1;
            }

            if (forceOverrideExistingBuffer || _geometryBuffers[slot] != constantBuffer)
            {
                _geometryBuffers[slot] = constantBuffer;
                _deviceContext.GeometryShader.SetConstantBuffer(slot, constantBuffer);

                _constantBufferChangesCount++;
            }
        }

        #endregion

        #region VertexBuffer
        public void SetVertexBuffer(int slot, Buffer vertexBuffer, int vertexStride, int vertexOffset)
        {
            if (slot == 0)
            {
                if (_vertexBuffer1 == vertexBuffer && _vertexBuffer1Offset == vertexOffset)
                    return;
            }
            else if (slot == 1)
            {
                if (_vertexBuffer2 == vertexBuffer && _vertexBuffer2Offset == vertexOffset)
                    return;
            }

            _deviceContext.InputAssembler.SetVertexBuffers(slot, new VertexBufferBinding(vertexBuffer, vertexStride, vertexOffset));

            if (slot == 0)
            {
                _vertexBuffer1 = vertexBuffer;
                _vertexBuffer1Offset = vertexOffset;
            }
            else if (slot == 1)
            {
                _vertexBuffer2 = vertexBuffer;
                _vertexBuffer2Offset = vertexOffset;
            }

            _vertexBuffersChangesCount++;
        }
        #endregion

        #region IndexBuffer

        public void SetIndexBuffer(Buffer indexBuffer, Format format, int indexOffset)
        {
            if (_indexBuffer == indexBuffer && _indexBufferOffset == indexOffset)
                return;

            _deviceContext.InputAssembler.SetIndexBuffer(indexBuffer, format, indexOffset);
            _indexBuffer = indexBuffer;
            _indexBufferOffset = indexOffset;

            _indexBuffersChangesCount++;
        }

        #endregion

        #region VertexShader

        /// <summary>
        /// Gets or sets the currently set vertex shader.
        /// </summary>
        /// <value>The vertex shader.</value>
        public VertexShader VertexShader
        {
            get { return _vertexShader; }
            set { SetVertexShader(value); }
        }

        /// <summary>
        /// SetVertexShader sets the VertexShader only if it is different then the one currently set in the DeviceContext
        /// </summary>
        /// <param name="newVertexShader">new VertexShader</param>
        /// <returns>true if the new VertexShader was set or false if the DeviceContext of this D3DDevice already has the newVertexShader set, so the value port is skipped</returns>
        /// <exception cref="System.ArgumentNullException">newVertexShader</exception>
        public bool SetVertexShader(VertexShader newVertexShader)
        {
            if (_vertexShader == newVertexShader)
                return false;

            _vertexShader = newVertexShader;

            if (_vertexShader == null)
                throw new ArgumentNullException("newVertexShader");

            _deviceContext.VertexShader.Set(newVertexShader);

            _shaderChangesCount++;

            return true;
        }

        #endregion

        #region PixelShader

        /// <summary>
        /// Gets or sets the currently set pixel shader.
        /// </summary>
        /// <value>The pixel shader.</value>
        public PixelShader PixelShader
        {
            get { return _pixelShader; }
            set { SetPixelShader(value); }
        }

        /// <summary>
        /// SetPixelShader sets the PixelShader only if it is different then the one currently set in the DeviceContext
        /// </summary>
        /// <param name="newPixelShader">new PixelShader</param>
        /// <returns>true if the new PixelShader was set or false if the DeviceContext of this D3DDevice already has the newVertexShader set, so the value port is skipped</returns>
        public bool SetPixelShader(PixelShader newPixelShader)
        {
            if (_pixelShader == newPixelShader)
                return false;

            _pixelShader = newPixelShader;
            _deviceContext.PixelShader.Set(newPixelShader);

            _shaderChangesCount++;

            return true;
        }

        #endregion

        #region GeometryShader

        /// <summary>
        /// Gets or sets the currently set geometry shader.
        /// </summary>
        /// <value>The geometry shader.</value>
        public GeometryShader GeometryShader
        {
            get { return _geometryShader; }
            set { SetGeometryShader(value); }
        }

        /// <summary>
        /// SetGeometryShader sets the GeometryShader only if it is different then the one currently set in the DeviceContext
        /// </summary>
        /// <param name="newGeometryShader">new GeometryShader</param>
        /// <returns>true if the new GeometryShader was set or false if the DeviceContext of this D3DDevice already has the newVertexShader set, so the value port is skipped</returns>
        public bool SetGeometryShader(GeometryShader newGeometryShader)
        {
            if (_geometryShader == newGeometryShader)
                return false;

            _geometryShader = newGeometryShader;
            _deviceContext.GeometryShader.Set(newGeometryShader);

            _shaderChangesCount++;

            return true;
        }

        #endregion

        #region PrimitiveTopology

        public PrimitiveTopology PrimitiveTopology
        {
            get { return _primitiveTopology; }
            set
            {
                if (_primitiveTopology == value)
                    return;

                _primitiveTopology = value;

                _deviceContext.InputAssembler.PrimitiveTopology = _primitiveTopology;
                _stateChangesCount++;
            }
        }

        #endregion

        #region InputLayout

        public InputLayout InputLayout
        {
            get { return _inputLayout; }
            set
            {
                if (_inputLayout == value)
                    return;

                _inputLayout = value;

                if (_inputLayout == null)
                    throw new ArgumentNullException("value");

                _deviceContext.InputAssembler.InputLayout = _inputLayout;

                _stateChangesCount++;
            }
        }

        #endregion
        
        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Reset();

                _deviceContext = null;
                _device = null;
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
