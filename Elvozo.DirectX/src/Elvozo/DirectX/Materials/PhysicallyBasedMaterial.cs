using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Elvozo.DirectX.Effects;
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Materials
{
	/// <summary>
	/// PhysicallyBasedMaterial is used to render surfaces with parameters based on
	/// Physically Based Rendering (PBR).
	/// </summary>
	public class PhysicallyBasedMaterial : Material, IPhysicallyBasedMaterial, IMultiMapMaterial, ITransparentMaterial, IEmissiveMaterial, ITwoSidedMaterial
	{
		/// <summary>
		/// Logger handle passed to DXEngineLogger when an effect change is rejected; it is never
		/// assigned here, so the logger receives its default value.
		/// </summary>
		private static readonly object myLog;

		/// <summary>
		/// Effect obtained in OnInitializeResources; also assigned to the base Effect property and
		/// disposed together with this material.
		/// </summary>
		private PhysicallyBasedRenderingEffect _effect;

		/// <summary>
		/// Gets or sets the base color (diffuse) of the surface.
		/// </summary>
		public Color4 BaseColor { get; set; }

		/// <summary>
		/// Gets or sets the parameter that controls the surface metalness (0=dielectric, 1=metal).
		/// </summary>
		public float Metalness { get; set; }

		/// <summary>
		/// Gets or sets the surface roughness.
		/// </summary>
		public float Roughness { get; set; }

		/// <summary>
		/// Gets or sets the ambient occlusion factor.
		/// <para>
		/// Use a texture map of type TextureMapTypes.AmbientOcclusionMap if we need to specify different AO factors for different surface points.
		/// </para>
		/// </summary>
		public float AmbientOcclusionFactor { get; set; }

		/// <summary>
		/// Gets the list of all texture maps and their mapping types that are to be applied on the rendered surface.
		/// </summary>
		public List<TextureMapInfo> TextureMaps { get; private set; }

		/// <summary>
		/// Gets or sets the blend state.
		/// </summary>
		public BlendState BlendState { get; set; }

		/// <summary>
		/// Gets or sets the emissive (self-illumination) color.
		/// </summary>
		public Color3 EmissiveColor { get; set; }


		/// <summary>
		/// Gets a value indicating whether this instance has only emissive color.
		/// </summary>
		public bool HasOnlyEmissiveColor
		{
			// A PBR surface is always lit, so it never reports itself as emissive-only even when
			// BaseColor is black.
			get { return false; }
		}


		/// <summary>
		/// Gets or sets a value indicating whether this surface has any transparency.
		/// If False then the rendering is a bit faster.
		/// <para>
		/// Note that transparency is calculated from BaseColor.Alpha and TransparencyMap.
		/// If HasTransparency is True and both BaseColor.Alpha is 1 and TransparencyMap is null, then the surface is still rendered transparent.
		/// </para>
		/// <para>
		/// Note that the rendered object may also be transparent if the RenderingQueue that is used for rendering is set to TransparentRenderingQueue
		/// (which also sorts the objects before rendering).
		/// </para>
		/// </summary>
		public bool HasTransparency { get; set; }


		/// <summary>
		/// Gets or sets a value indicating whether the material should use back face culling or not.
		/// <para>
		/// If this property is False then the back faces are not rendered.
		/// If this property is True then the HasTransparency property is ignored and both faces are rendered.
		/// </para>
		/// </summary>
		public bool IsTwoSided { get; set; }


		/// <summary>
		/// Initializes a new instance of the <see cref="PhysicallyBasedMaterial"/> class.
		/// </summary>
		public PhysicallyBasedMaterial()
		{
			// Defaults give a white, fully metallic, fully rough surface with no ambient occlusion
			// darkening (factor 1).
			BaseColor = Color4.White;
			Metalness = 1;
			Roughness = 1;
			AmbientOcclusionFactor = 1.0f;

			// Created here so HasTextureMap and ToString can read the list without a null check
			// right after construction.
			TextureMaps = new List<TextureMapInfo>();
		}

		/// <summary>
		/// Gets a value indicating whether the TextureMaps list contains a valid map
		/// of the specified type.
		/// </summary>
		/// <param name="mapType">Map type</param>
		/// <returns>
		/// <c>true</c> if the specified map exists, <c>false</c> otherwise.
		/// </returns>
		public bool HasTextureMap(TextureMapTypes mapType)
		{
			// Read once into a local so the null check and the loop use the same list instance.
			var maps = TextureMaps;
			if (maps == null)
				return false;

			// Only maps that have a ShaderResourceView count, so an entry with a null view is
			// treated as absent.
			for (int i = 0, l = maps.Count; i < l; i++)
			{
				if (maps[i].MapType == mapType && maps[i].ShaderResourceView != null)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Gets the shader resource.
		/// </summary>
		/// <param name="mapType">Map type</param>
		/// <param name="newShaderResourceView">The shader resource.</param>
		/// <param name="newSamplerState">The sampler state.</param>
		/// <param name="textureResourceName">Name of the associated texture resource (usually the name of the file from which the texture is loaded)</param>
		/// <returns>
		/// The supplied <see cref="ShaderResourceView"/> object.
		/// </returns>
		public ShaderResourceView SetTextureMap(TextureMapTypes mapType, ShaderResourceView newShaderResourceView, SamplerState newSamplerState, string textureResourceName = null)
		{
			// Adding or replacing the map is delegated to the shared MultiMapMaterial helper; the
			// view is returned so calls can be chained.
			MultiMapMaterial.SetTextureMap(this, mapType, newShaderResourceView, newSamplerState, textureResourceName);
			return newShaderResourceView;
		}

		/// <summary>
		/// Gets the shader resource.
		/// </summary>
		/// <param name="mapType">Map type</param>
		/// <param name="newShaderResourceView">The shader resource.</param>
		/// <param name="textureResourceName">Name of the associated texture resource (usually the name of the file from which the texture is loaded)</param>
		/// <returns>
		/// The supplied <see cref="ShaderResourceView"/> object.
		/// </returns>
		public ShaderResourceView SetTextureMap(TextureMapTypes mapType, ShaderResourceView newShaderResourceView, string textureResourceName = null)
		{
			// Same as the overload above but without a sampler state, so the helper's handling of
			// a missing sampler applies.
			MultiMapMaterial.SetTextureMap(this, mapType, newShaderResourceView, textureResourceName);
			return newShaderResourceView;
		}

		/// <summary>
		/// Removes the specified type of texture map from the Texture Maps.
		/// </summary>
		/// <param name="mapType">Map type</param>
		/// <returns>
		///   <c>true</c> if the specified map was removed, <c>false</c> if list did not contain specified map.
		/// </returns>
		public bool RemoveTextureMap(TextureMapTypes mapType )
		{
			// Returns false when no map of this type is in the list.
			return MultiMapMaterial.RemoveTextureMap(this, mapType);
		}


		/// <summary>
		/// Only PBR effects and ThickLineEffect may replace the current effect; any other type is
		/// rejected with a warning and the old effect stays.
		/// </summary>
		protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
		{
			if (newEffect is PhysicallyBasedRenderingEffect || newEffect is ThickLineEffect)
			{
				// Return True to allow change of effect
				return true;
			}

			// Prevent change of effect
			DXEngineLogger.WarnWithId(myLog, Id, "PhysicallyBasedMaterial's effect change prevented because the new effect was not of PhysicallyBasedRenderingEffect type.");
			return false;
		}


		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			// Reuses an effect already registered on the device; only if none exists is a new one
			// created, initialized and registered, so later materials share it.
			_effect = dxDevice.EffectsManager.GetEffect<PhysicallyBasedRenderingEffect>(false, true);
			if (_effect == null)
			{
				_effect = new PhysicallyBasedRenderingEffect();
				_effect.InitializeResources(dxDevice);
				dxDevice.EffectsManager.RegisterEffect(_effect);
			}

			// Assigning Effect goes through OnEffectChanged, which accepts
			// PhysicallyBasedRenderingEffect.
			Effect = _effect;
		}
		

		/// <summary>
		/// Used for debugging purposes only.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			var stringBuilder = new StringBuilder();

			stringBuilder.AppendFormat("PhysicallyBasedMaterial ({0})", Id);

			if (!String.IsNullOrEmpty(Name))
				stringBuilder.Append(" '").Append(Name).Append('\'');

			// Numbers follow the current culture, so the decimal separator can differ between
			// machines.
			stringBuilder.AppendFormat(CultureInfo.CurrentCulture, " BaseColor: {0}, Metalness: {1}, Roughness: {2}",
										 Material.Color4ToHex(BaseColor), Metalness, Roughness);

			// Optional values are written only when they differ from their defaults, to keep the
			// text short.
			if (!MathUtil.IsOne(AmbientOcclusionFactor))
				stringBuilder.AppendFormat(", AmbientOcclusionFactor: {0:0.0}", AmbientOcclusionFactor);

			if (EmissiveColor != Color3.Black)
				stringBuilder.Append(", EmissiveColor: ").Append(Material.Color3ToHex(EmissiveColor));

			if (HasTransparency)
				stringBuilder.Append(", HasTransparency: true");

			if (IsTwoSided)
				stringBuilder.Append(", TwoSided");

			stringBuilder.Append(" MAPS: ");

			// Each map is written as "[index] text;" in list order, for example "[0]
			// TextureMapView: BaseColor: file.png;".
			for (int m = 0; m < TextureMaps.Count; m++)
			{
				stringBuilder.AppendFormat("[{0}] {1};  ", m, TextureMaps[m].ToString());
			}


			return stringBuilder.ToString();
		}

		protected override void Dispose(bool disposing)
		{
			// Base cleanup runs first; the effect reference is then released and cleared so a
			// repeated Dispose does nothing.
			base.Dispose(disposing);
			
			if (disposing)
			{
				if (_effect != null)
				{
					_effect.Dispose();
					_effect = null;
				}
			}
		}
	}
}
