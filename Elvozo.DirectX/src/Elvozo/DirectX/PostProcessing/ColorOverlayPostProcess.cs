namespace Elvozo.DirectX.PostProcessing;

using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

/// <summary>
///     Applies a flat color addition and an optional per-channel RGBA multiplier on top of the current post-effect output.
/// </summary>
public class ColorOverlayPostProcess : SimplePixelShaderPostProcess
{
    private OverlayConstants _colorOverlayPpConstantsState;
    private Buffer           _colorOverlayPpConstantsBuffer;
    private Color3           _addedColor;
    private Color4           _colorMultiplier;

    public Color3 AddedColor
    {
        get => _addedColor;
        set => _addedColor = value;
    }

    public Color4 ColorMultiplier
    {
        get => _colorMultiplier;
        set => _colorMultiplier = value;
    }

    /// <summary>
    ///     Creates a new instance of ColorOverlayPostProcess with default added color Black and default visuals multiplier White.
    /// </summary>
    public ColorOverlayPostProcess()
        : this(Color4.White, Color3.Black)
    {
    }

    /// <summary>
    ///     Creates a new instance of ColorOverlayPostProcess with default added color Black.
    /// </summary>
    /// <param name="colorMultiplier">Colors multiplier</param>
    public ColorOverlayPostProcess(Color4 colorMultiplier)
        : this(colorMultiplier, Color3.Black)
    {
    }

    /// <summary>
    ///     Creates a new instance of ColorOverlayPostProcess with the specified colors multiplier and added color.
    /// </summary>
    /// <param name="colorMultiplier">Colors multiplier</param>
    /// <param name="addedColor">Added color</param>
    public ColorOverlayPostProcess(Color4 colorMultiplier, Color3 addedColor)
        : base("PostProcessing.ColorOverlay.ps")
    {
        AddedColor = addedColor;
        ColorMultiplier = colorMultiplier;
    }

    protected override void OnInitializeResources(DXDevice dxDevice)
    {
        base.OnInitializeResources(dxDevice);

        InitializeBuffers();
    }

    protected override void ApplyCustomResources(RenderingContext renderingContext)
    {
        // Both values are copied from the properties on each apply, so the properties can be
        // changed at any time between frames.
        _colorOverlayPpConstantsState.AddedColor2 = this.AddedColor;
        _colorOverlayPpConstantsState.ColorMultiplier2 = this.ColorMultiplier;

        // The struct is copied to the GPU every time the effect is applied, so property changes
        // take effect on the next render without recreating the buffer.
        renderingContext.DeviceContext.UpdateSubresource(ref _colorOverlayPpConstantsState, _colorOverlayPpConstantsBuffer);

        // The buffer is bound to pixel shader slot 0, where the overlay shader reads these
        // constants.
        renderingContext.ContextStatesManager.SetPixelShaderConstantBuffer(_colorOverlayPpConstantsBuffer, 0, forceOverrideExistingBuffer: true);
    }

    private void InitializeBuffers()
    {
        _colorOverlayPpConstantsState = new OverlayConstants();

        // The buffer is created only once; if resources are initialized again, the existing buffer
        // is reused and only the CPU-side state is reset.
        if (_colorOverlayPpConstantsBuffer == null)
            _colorOverlayPpConstantsBuffer = this.parentDXDevice.CreateConstantBuffer(OverlayConstants.BufferSize, "ColorOverlayPostProcess_perFrameConstantsBuffer");
    }

    protected override void Dispose(bool disposing)
    {
        // The constant buffer is released before the base class disposes its own resources.
        DisposeHelper.DisposeAndNullify(ref _colorOverlayPpConstantsBuffer);

        base.Dispose(disposing);
    }


    /// <summary>
    /// The layout follows HLSL constant buffer packing: Color3 fills bytes 0-11, a float pads to
    /// 16, and Color4 takes 16-31, so the struct matches a 32-byte buffer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = BufferSize)]
    private struct OverlayConstants
    {
        /// <summary>
        /// Constant buffer sizes must be multiples of 16 bytes; 32 holds one float3 plus padding
        /// and one float4.
        /// </summary>
        public const int BufferSize = 32;

        [FieldOffset( 0)] public Color3 AddedColor2;
        // 4 bytes padding
        [FieldOffset(12)] private float padding;
        [FieldOffset(16)] public Color4 ColorMultiplier2;
    }
}
