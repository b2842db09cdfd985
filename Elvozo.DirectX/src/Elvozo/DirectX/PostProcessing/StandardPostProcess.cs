using SharpDX.Direct3D11;

namespace Elvozo.DirectX.PostProcessing
{
	/// <summary>
	/// StandardPostProcess is the base class for post processes that render a full screen quad: it creates the quad (CreateQuad),
	/// the standard post processing vertex shader and its input layout. Derived classes set the pixel shader and render the quad in Render.
	/// </summary>
	public abstract class StandardPostProcess : PostProcessBase
	{
		/// <summary>
		/// Name of the vertex shader resource that is used for the full screen quad.
		/// </summary>
		public const string StandardVertexShaderResourceName = "PostProcessing.PostProcessingVertexShader.vs";

		protected SharedDXResourceWrapper<VertexShader> vertexShaderSharedResource;

		protected SharedDXResourceWrapper<InputLayout> inputLayoutSharedResource;

		protected MeshBase fullScreenQuadMesh;

		protected RenderableMeshPrimitive fullScreenQuadRenderableMeshPrimitive;

		/// <summary>
		/// Constructor
		/// </summary>
		protected StandardPostProcess()
		{
		}

		/// <summary>
		/// Creates the full screen quad, the vertex shader and the input layout.
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			base.OnInitializeResources(dxDevice);

			fullScreenQuadMesh = CreateQuad();
			fullScreenQuadMesh.InitializeResources(dxDevice);

			fullScreenQuadRenderableMeshPrimitive = new RenderableMeshPrimitive(fullScreenQuadMesh);

			// The input layout matches the Position and TextureCoordinate vertices of the default quad.
			var inputElements = InputElementFactory.GetInputElementsArray(InputLayoutType.Position | InputLayoutType.TextureCoordinate);
			vertexShaderSharedResource = dxDevice.EffectsManager.GetVertexShader(StandardVertexShaderResourceName, inputElements, out inputLayoutSharedResource, true);
		}

		/// <summary>
		/// Creates the mesh that is rendered by the post process; by default a full screen quad with positions and texture coordinates.
		/// </summary>
		/// <returns>MeshBase</returns>
		protected virtual MeshBase CreateQuad()
		{
			return GeometryMeshGenerator.CreateFullScreenQuad("PostProcessFullScreenQuad", true);
		}

		/// <summary>
		/// Dispose
		/// </summary>
		/// <param name="disposing">true if we should dispose; otherwise false</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeHelper.DisposeAndNullify(ref vertexShaderSharedResource);
				DisposeHelper.DisposeAndNullify(ref inputLayoutSharedResource);

				if (fullScreenQuadMesh != null)
				{
					fullScreenQuadMesh.Dispose();
					fullScreenQuadMesh = null;
				}

				fullScreenQuadRenderableMeshPrimitive = null;
			}

			base.Dispose(disposing);
		}
	}
}
