using System;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
	/// <summary>
	/// TextureMapInfo class contains information about a texture map that is to be applied on the rendered surface.
	/// </summary>
	public class TextureMapInfo
	{
		/// <summary>
		/// Relative or absolute path to the file from which the texture was loaded.
		/// </summary>
		public readonly string TextureResourceName;

		/// <summary>
		/// Gets the MapType.
		/// </summary>
		public readonly TextureMapTypes MapType;

		/// <summary>
		/// The shader resource view that contains information about the map location where it is loaded.
		/// </summary>
		public readonly ShaderResourceView ShaderResourceView;

		/// <summary>
		/// SamplingState contains information of how to sample the ShaderResource to get the map pixel value.
		/// </summary>
		public readonly SamplerState SamplerState;
		
		/// <summary>
		/// A map without a view is invalid, so a null view throws; the sampler and the resource
		/// name are optional.
		/// </summary>
		public TextureMapInfo(TextureMapTypes mapType, ShaderResourceView shaderResourceView, SamplerState samplerState = null, string textureResourceName = null)
		{
			if (shaderResourceView == null)
				throw new ArgumentNullException("shaderResourceView");

			TextureResourceName = textureResourceName;
			MapType = mapType;
			ShaderResourceView = shaderResourceView;
			SamplerState = samplerState;
		}


		public override string ToString()
		{
			// Includes the resource name only when one is known, for example "TextureMapView:
			// BaseColor: file.png".
			if (!string.IsNullOrEmpty(TextureResourceName))
				return string.Format("TextureMapView: {0}: {1}", MapType.ToString(), TextureResourceName);
			
			return "TextureMapView: " + MapType.ToString();
		}
	}
}
