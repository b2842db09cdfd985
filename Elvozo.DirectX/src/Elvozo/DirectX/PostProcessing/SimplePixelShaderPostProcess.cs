using SharpDX.Direct3D11;

namespace Elvozo.DirectX.PostProcessing
{
	/// <summary>
	/// Class used to create post processing that only has a pixel shader. If you need more power create a class that inherits from the StandardPostProcess class.
	/// <para>
	/// To create a custom post processing you need to create a shader resource file (the same as we use for objects, but now a pixel shader):
	/// <code>
	/// float4 main(PixelShaderInput input) : SV_Target
	/// {
	///     float4 srcColor = SourceTexture.Sample(DefaultSampler, input.TexturePosition);
	///     
	///     // Process color in some way
	///     float4 resultColor = saturate(float4(srcColor.r * 0.5, srcColor.g * 0.5, srcColor.b * 1.5, srcColor.a));
	/// 
	///     return resultColor;
	/// }
	/// </code>
	/// </para>
	/// <para>
	/// Now you just need to create a class named MyPostProcess and provide "refCode.CustomPostProcess.ps" as the constructed parameter:
	/// <code>
	/// public class MyPostProcess : SimplePixelShaderPostProcess
	/// {
	///     public MyPostProcess() 
	///        : base("refCode.CustomPostProcess.ps")
	///     {
	///     }
	/// }
	/// </code>
	/// </para>
	/// </summary>
	public class SimplePixelShaderPostProcess : StandardPostProcess
	{
		/// <summary>
		/// Set when a new shader is created, cleared before ApplyCustomResources, so a shader swap
		/// made inside that call is still bound before drawing.
		/// </summary>
		private bool _requestCustomPixelShaderRefresh;

		/// <summary>
		/// Name of the pixel shader resource name
		/// </summary>
		protected string pixelShaderResourceName;

		/// <summary>
		/// Stays null until the effect has a device or when no resource name is set; Render draws
		/// nothing while it is null.
		/// </summary>
		private SharedDXResourceWrapper<PixelShader> _pixelShaderSharedResource;



		/// <summary>
		/// Constructor that accepts a name of the pixel shader resource name
		/// </summary>
		/// <param name="pixelShaderResourceName">pixel shader resource name</param>
		public SimplePixelShaderPostProcess(string pixelShaderResourceName)
		{
			this.pixelShaderResourceName = pixelShaderResourceName;
		}

		/// <summary>
		/// ChangePixelShader sets a new pixel shader.
		/// </summary>
		/// <param name="newPixelShaderResourceName">new pixel shader resource name</param>
		public void ChangePixelShader(string newPixelShaderResourceName)
		{
			// Skipping only when a shader already exists lets the same name load again after a
			// failed or not yet done load.
			if (this.pixelShaderResourceName == newPixelShaderResourceName && _pixelShaderSharedResource != null)
				return;

			if (_pixelShaderSharedResource != null)
				DisposeHelper.DisposeAndNullify(ref _pixelShaderSharedResource);

			this.pixelShaderResourceName = newPixelShaderResourceName;

			// Without a device, only the name is stored, and OnInitializeResources creates the
			// shader later from it.
			if (this.parentDXDevice != null)
			{
				_pixelShaderSharedResource = GetPixelShader(this.parentDXDevice);
				// Render then binds the new shader again after ApplyCustomResources, in case that
				// call changed the shader.
				_requestCustomPixelShaderRefresh = true;
			}
		}

		/// <summary>
		/// This method is called internally when the resources need to be created (when the object is attached to the DXScene)
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			base.OnInitializeResources(dxDevice);

			// Runs after base initialization, so the vertex shader and quad from the base class
			// are ready before this shader is fetched.
			_pixelShaderSharedResource = GetPixelShader(dxDevice);
		}

		/// <summary>
		/// GetPixelShader is called internally when the pixel shader is created. Overwrite this method to create a derived post processing classes that are bassed on internal pixel shaders but own and modified resource.
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		/// <returns>pixel shader resource wrapper</returns>
		protected virtual SharedDXResourceWrapper<PixelShader> GetPixelShader(DXDevice dxDevice)
		{
			// A null name gives no shader, which makes Render skip the effect.
			if (this.pixelShaderResourceName == null)
				return null;

			return dxDevice.EffectsManager.GetPixelShader(this.pixelShaderResourceName, true);
		}

		/// <summary>
		/// Render method is called internally when post processing is being rendered.
		/// </summary>
		/// <param name="renderingContext">RenderingContext</param>
		/// <param name="sourceShaderResourceView">ShaderResourceView that has a render result of the shader that called this post processing</param>
		public override void Render(RenderingContext renderingContext, ShaderResourceView sourceShaderResourceView)
		{
			// Both shaders must be present; before initialization or with a null name the frame
			// passes with no post processing.
			if (this.vertexShaderSharedResource == null || _pixelShaderSharedResource == null)
				return;

			var contextStatesManager = renderingContext.ContextStatesManager;
			var commonStates = renderingContext.DXScene.DXDevice.CommonStates;


			// Set rendering target
			renderingContext.DeviceContext.OutputMerger.SetTargets(renderingContext.CurrentRenderTargetView);

			contextStatesManager.InputLayout = this.inputLayoutSharedResource.Resource;

			contextStatesManager.VertexShader = this.vertexShaderSharedResource.Resource;
			contextStatesManager.PixelShader = _pixelShaderSharedResource.Resource;

			contextStatesManager.BlendState = commonStates.Opaque;
			contextStatesManager.RasterizerState = commonStates.CullNone;
			contextStatesManager.DepthStencilState = commonStates.DepthNone;


			// Set the rendering of the rendered SourceTexture and DefaultSampler that is used to get the color value from the texture
			SamplerState samplerState = GetSamplerState(renderingContext);
			// Slot 0 matches DefaultSampler and SourceTexture in the shader; other slots would not
			// feed the shader shown in the class docs.
			contextStatesManager.SetSamplerState(samplerState, 0);
			contextStatesManager.SetPixelShaderResource(sourceShaderResourceView, 0);


			// Apply pixel shader resources
			_requestCustomPixelShaderRefresh = false;
			ApplyCustomResources(renderingContext);

			if (_requestCustomPixelShaderRefresh)
				contextStatesManager.PixelShader = _pixelShaderSharedResource.Resource; // Set custom pixel shader - needed when new custom pixel shader is set

			this.fullScreenQuadRenderableMeshPrimitive.RenderGeometry(renderingContext);
		}

		/// <summary>
		/// GetSamplerState is called from the Render method. Overwitte this method to return a custom SamplerState
		/// </summary>
		/// <param name="renderingContext">RenderingContext</param>
		/// <returns>SamplerState</returns>
		protected virtual SamplerState GetSamplerState(RenderingContext renderingContext)
		{
			return renderingContext.DXDevice.CommonStates.ClampSampler;
		}

		/// <summary>
		/// ApplyCustomResources is called after ContextStatesManager is set and needs to be modifief or extended (this is done in a post process). Do not do any direct settings of the rendering pipeline.
		/// </summary>
		/// <param name="renderingContext">RenderingContext</param>
		protected virtual void ApplyCustomResources(RenderingContext renderingContext)
		{

		}
		/// <summary>
		/// Dispose
		/// </summary>
		/// <param name="disposing">true if we should dispose; otherwise false</param>
		protected override void Dispose(bool disposing)
		{
			// The finally block makes sure base resources are released even if releasing the pixel
			// shader throws.
			try
			{
				if (disposing)
				{
					DisposeHelper.DisposeAndNullify(ref _pixelShaderSharedResource);
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
