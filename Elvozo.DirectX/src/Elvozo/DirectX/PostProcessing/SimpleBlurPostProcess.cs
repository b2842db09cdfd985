using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.PostProcessing
{
	/// <summary>
	/// SimpleBlurPostProcess blurs the source texture in one direction (horizontal or vertical) with a box filter of FilterWidth samples.
	/// Use two instances (horizontal and vertical) to get a 2D blur.
	/// </summary>
	public class SimpleBlurPostProcess : SimplePixelShaderPostProcess
	{
		private PerFrameConstantBuffer _perFrameConstantsBufferData;
		private Buffer _perFrameConstantsBuffer;

		/// <summary>
		/// Gets or sets if the blur is done in vertical direction (otherwise horizontal).
		/// </summary>
		public bool IsVerticalBlur { get; set; }

		/// <summary>
		/// Gets or sets the number of samples that are averaged for each pixel.
		/// </summary>
		public int FilterWidth { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="isVerticalBlur">true for vertical blur, false for horizontal blur</param>
		/// <param name="filterWidth">number of samples that are averaged for each pixel</param>
		public SimpleBlurPostProcess(bool isVerticalBlur = false, int filterWidth = 5)
			: base("PostProcessing.SimpleBlurShader.ps")
		{
			IsVerticalBlur = isVerticalBlur;
			FilterWidth = filterWidth;
		}

		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			base.OnInitializeResources(dxDevice);

			if (_perFrameConstantsBuffer == null)
				_perFrameConstantsBuffer = dxDevice.CreateConstantBuffer(PerFrameConstantBuffer.SizeInBytes, this.GetType().Name + "_PerFrameConstantsBuffer");
		}

		/// <summary>
		/// Fills the constant buffer data that is sent to the pixel shader. Derived classes can change the values after calling the base method.
		/// </summary>
		/// <param name="renderingContext">RenderingContext</param>
		/// <param name="perFrameConstantsBufferData">constant buffer data</param>
		protected virtual void UpdatePerFrameConstantsBufferData(RenderingContext renderingContext, ref PerFrameConstantBuffer perFrameConstantsBufferData)
		{
			var viewport = renderingContext.CurrentViewport;

			// Offset between two samples in texture coordinates (one texel in the blur direction).
			if (IsVerticalBlur)
				perFrameConstantsBufferData.TexelOffset = new Vector2(0, viewport.Height > 0 ? 1.0f / viewport.Height : 0);
			else
				perFrameConstantsBufferData.TexelOffset = new Vector2(viewport.Width > 0 ? 1.0f / viewport.Width : 0, 0);

			perFrameConstantsBufferData.FilterWidth = FilterWidth;

			// The samples are centered around the pixel: for 5 samples the first one is 2 texels before the pixel.
			perFrameConstantsBufferData.StartOffset = -(FilterWidth - 1) * 0.5f;
		}

		protected override void ApplyCustomResources(RenderingContext renderingContext)
		{
			UpdatePerFrameConstantsBufferData(renderingContext, ref _perFrameConstantsBufferData);

			renderingContext.DeviceContext.UpdateSubresource(ref _perFrameConstantsBufferData, _perFrameConstantsBuffer);
			renderingContext.ContextStatesManager.SetPixelShaderConstantBuffer(_perFrameConstantsBuffer, 0, true);

			base.ApplyCustomResources(renderingContext);
		}

		protected override void Dispose(bool disposing)
		{
			DisposeHelper.DisposeAndNullify(ref _perFrameConstantsBuffer);

			base.Dispose(disposing);
		}

		/// <summary>
		/// Constant buffer of the blur pixel shader (16 bytes).
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct PerFrameConstantBuffer
		{
			public const int SizeInBytes = 16;

			public Vector2 TexelOffset;
			public float FilterWidth;
			public float StartOffset;
		}
	}
}
