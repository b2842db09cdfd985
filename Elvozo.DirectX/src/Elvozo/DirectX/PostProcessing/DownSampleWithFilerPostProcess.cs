using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.PostProcessing
{
	/// <summary>
	/// DownSampleWithFilerPostProcess down-samples a super-sampled texture into a smaller render target with a filter
	/// (the filter size and a rotated sampling pattern are defined by FilterType).
	/// </summary>
	public class DownSampleWithFilerPostProcess : DownSamplePostProcess
	{
		private FilterConstantBuffer _filterConstantsBufferData;
		private Buffer _filterConstantsBuffer;

		/// <summary>
		/// Gets the filter that is used for down-sampling.
		/// </summary>
		public SupersamplingResolveFilterType FilterType { get; private set; }

		/// <summary>
		/// Gets or sets the size of the source (super-sampled) texture in pixels.
		/// </summary>
		public Vector2 TextureSize { get; set; }

		/// <summary>
		/// Gets or sets an additional weight of the center pixel (0 means that all samples have the same weight).
		/// </summary>
		public float CenterPixelWeight { get; set; }

		/// <summary>
		/// Gets or sets the scale of the offsets between the samples (1 means one texel of the source texture).
		/// </summary>
		public float TexelOffsetsScale { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="filterType">filter type (must not be None)</param>
		public DownSampleWithFilerPostProcess(SupersamplingResolveFilterType filterType)
			: base("PostProcessing.DownSampleWithFilter.ps")
		{
			FilterType = filterType;
			TexelOffsetsScale = 1.0f;
		}

		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			base.OnInitializeResources(dxDevice);

			if (_filterConstantsBuffer == null)
				_filterConstantsBuffer = dxDevice.CreateConstantBuffer(FilterConstantBuffer.SizeInBytes, "DownSampleWithFilerPostProcess_FilterConstantsBuffer");
		}

		protected override void ApplyCustomResources(RenderingContext renderingContext)
		{
			var textureSize = TextureSize;

			_filterConstantsBufferData.TexelSize = new Vector2(textureSize.X > 0 ? 1.0f / textureSize.X : 0, textureSize.Y > 0 ? 1.0f / textureSize.Y : 0);
			_filterConstantsBufferData.CenterPixelWeight = CenterPixelWeight;
			_filterConstantsBufferData.TexelOffsetsScale = TexelOffsetsScale;

			bool isRotated = FilterType == SupersamplingResolveFilterType.RotatedFilterSize3 || FilterType == SupersamplingResolveFilterType.RotatedFilterSize5;
			_filterConstantsBufferData.FilterSize = (FilterType == SupersamplingResolveFilterType.FilterSize3 || FilterType == SupersamplingResolveFilterType.RotatedFilterSize3) ? 3 : 5;
			_filterConstantsBufferData.IsRotated = isRotated ? 1 : 0;

			renderingContext.DeviceContext.UpdateSubresource(ref _filterConstantsBufferData, _filterConstantsBuffer);
			renderingContext.ContextStatesManager.SetPixelShaderConstantBuffer(_filterConstantsBuffer, 0, true);

			base.ApplyCustomResources(renderingContext);
		}

		protected override void Dispose(bool disposing)
		{
			DisposeHelper.DisposeAndNullify(ref _filterConstantsBuffer);

			base.Dispose(disposing);
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct FilterConstantBuffer
		{
			public const int SizeInBytes = 32;

			public Vector2 TexelSize;
			public float CenterPixelWeight;
			public float TexelOffsetsScale;
			public int FilterSize;
			public int IsRotated;
			private Vector2 _padding;
		}
	}
}
