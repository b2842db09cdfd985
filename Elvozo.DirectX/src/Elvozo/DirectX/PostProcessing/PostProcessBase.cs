using SharpDX.Direct3D11;

namespace Elvozo.DirectX.PostProcessing
{
	/// <summary>
	/// PostProcessBase is the base class for post processind. Use StandardPostProcess class if you need a standard post proessing.
	/// </summary>
	public abstract class PostProcessBase : SharedDXDeviceResource
	{
		/// <summary>
		/// Render method is called internally when post processing is being rendered.
		/// </summary>
		/// <param name="renderingContext">RenderingContext</param>
		/// <param name="sourceShaderResourceView">ShaderResourceView that has a render result of the shader that called this post processing</param>
		public abstract void Render(RenderingContext renderingContext, ShaderResourceView sourceShaderResourceView);

		/// <summary>
		/// Constructor
		/// </summary>
		protected PostProcessBase()
		{
		}
	}
}
