using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Direct3D11 = SharpDX.Direct3D11;
using Elvozo.DirectX.Logs;
using Elvozo.Utilities;

namespace Elvozo.DirectX.Materials 
{
	/// <summary>
	/// WpfMaterial represents a material that builds its description from a WPF Material class.
	/// SolidColorBrush and ImageBrush are supported directly.
	/// Other brushes are rendered to internal texture.
	/// </summary>
	public sealed class WpfMaterial : Material, IDiffuseMaterial, ITransparentMaterial, IDiffuseTextureMaterial, ISpecularMaterial, IEmissiveMaterial, ITwoSidedMaterial, IEnvironmentalMapMaterial, IConstantBuffersCache, Common.IDXAttributeChangedHandler
	{
		private static readonly object _logArea = null;
		private static readonly object _syncRoot = new object();
		private static readonly Rect OneViewport = new Rect(0, 0, 1, 1);
		private static Common.DXDeviceResourcesCache _staticDXDeviceResourcesCache;
		
		private ImageSource _sourceImageSource;
		private bool _renderedBrushConvertedToDXTexture;

		// When the brush is rendered to texture before the DXDevice is available, the pixel data is stored in this field
		// and the texture is created from it in the CreateDiffuseTexture method
		private byte[] _diffuseTexturePixelDataFromRenderedBrush; 
		private int _diffuseTexturePixelDataWidth;
		private int _diffuseTexturePixelDataHeight;

		private TileMode _imageSourceTileMode;

		private bool _isDescriptionDirty;
		private string _descriptionCache;

		private SharedDXResourceWrapper<Direct3D11.ShaderResourceView> _loadedTexture;   // keep reference to make sure that texture in the texture cache in not destroyed
		private DXAttributeCollection _materialAttributes;

		private Effects.EnvironmentalMapEffect _environmentalMapEffect;
		private DXCubeMap _environmentalDXCubeMap;
		private BitmapSource _wpfReflectionMapBitmapSource;
		private Effects.SolidColorEffect _solidColorEffect;
		private bool _useAlphaToCoverage;
		private bool _useSolidColorEffect;


		/// <summary>
		/// Gets or sets the width of the texture that is rendered from the brush.
		/// </summary>
		public int RenderedBrushTextureWidth
		{
			get { return _renderedBrushTextureWidth; }
			set
			{
				if (_renderedBrushTextureWidth == value)
					return;

				_renderedBrushTextureWidth = value;
				IsDirty = true;
			}
		}
		private int _renderedBrushTextureWidth;


		/// <summary>
		/// Gets or sets the height of the texture that is rendered from the brush.
		/// </summary>
		public int RenderedBrushTextureHeight
		{
			get { return _renderedBrushTextureHeight; }
			set
			{
				if (_renderedBrushTextureHeight == value)
					return;

				_renderedBrushTextureHeight = value;
				IsDirty = true;
			}
		}
		private int _renderedBrushTextureHeight;


		/// <summary>
		/// Gets the original WPF Material that was used to create this WpfMaterial.
		/// </summary>
		public System.Windows.Media.Media3D.Material Material
		{
			get { return _material; }
			private set { _material = value; }
		}
		private System.Windows.Media.Media3D.Material _material;

		/// <summary>
		/// Gets a value indicating whether the ImageBrush of this material uses a transformation that flips the image vertically.
		/// </summary>
		public bool HasImageInvertedYTransformation
		{
			get { return _hasImageInvertedYTransformation; }
			private set { _hasImageInvertedYTransformation = value; }
		}
		private bool _hasImageInvertedYTransformation;

		/// <summary>
		/// Gets or sets the texture coordinates bounds that are used to constrain the texture coordinates used in rendering.
		/// </summary>
		public Rect TextureCoordinatesBounds
		{
			get { return _textureCoordinatesBounds; }
			set { _textureCoordinatesBounds = value; }
		}
		private Rect _textureCoordinatesBounds;

		/// <summary>
		/// Gets or sets a value indicating whether the material needs to be refreshed.
		/// </summary>
		public bool IsDirty
		{
			get { return _isDirty; }
			set { _isDirty = value; }
		}
		private bool _isDirty;
		
		/// <summary>
		/// Gets a value indicating whether the brush of this material needs to be rendered to a bitmap.
		/// </summary>
		public bool IsRenderToBitmapRequired
		{
			get { return _isRenderToBitmapRequired; }
			private set { _isRenderToBitmapRequired = value; }
		}
		private bool _isRenderToBitmapRequired;


		private Direct3D11.Buffer[] _cachedConstantBuffers;
		private int _cachedConstantBuffersVersion;

		private Direct3D11.ShaderResourceView _environmentalCubeMap;
		private SharpDX.Color3 _reflectionFactor;

		private Direct3D11.ShaderResourceView _reflectionMap;

		private bool _hasTransparency;
		private float _alpha;
		private SharpDX.Color3 _ambientColor;
		private SharpDX.Color3 _diffuseColor;

		private string _textureResourceName;

		private Direct3D11.ShaderResourceView[] _diffuseTextures;
		private Direct3D11.SamplerState[] _samplerStates;
		private Direct3D11.BlendState _textureBlendState;
		private float _alphaClipThreshold;

		private bool _specularColorSet;
		private SharpDX.Color3 _specularColor;
		private float _specularPower;

		private SharpDX.Color3 _emissiveColor;

		private bool _hasOnlyEmissiveColor;

		private bool _isTwoSided;



		/// <summary>
		/// Gets a value indicating whether this material has transparency, therefore needing alpha blending
		/// </summary>
		public bool HasTransparency { get { return _hasTransparency; } }

		/// <summary>
		/// Gets the level of transparency (1 - fully visible; 0 - fully transparent)
		/// </summary>
		public float Alpha { get { return _alpha; } }

		/// <summary>
		/// Ambient color.
		/// </summary>
		public SharpDX.Color3 AmbientColor { get { return _ambientColor; } }

		/// <summary>
		/// Gets the diffuse color (or if diffuse texture is used returns pre-multiplied Alpha color).
		/// This value is sent to shader as DiffuseMaterial.DiffuseColor.
		/// </summary>
		/// <value>
		/// The color of the diffuse.
		/// </value>
		public SharpDX.Color3 DiffuseColor { get { return _diffuseColor; } }

		/// <summary>
		/// Gets a value indicating whether this material returns pre-multipled alpha color in the DiffuseColor value.
		/// If true, the Renderer will set a drawing version with pre-multipled alpha blending.
		/// </summary>
		public bool IsPreMultipliedAlphaColor
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Gets the file name or uri of the texture when the texture was created from a BitmapImage.
		/// </summary>
		public string TextureResourceName
		{
			get { return _textureResourceName; }
			private set { _textureResourceName = value; }
		}

		/// <summary>
		/// The diffuse texture used in shader - only index 0 is used in this version.
		/// </summary>
		public Direct3D11.ShaderResourceView[] DiffuseTextures
		{
			get { return _diffuseTextures; }
			private set { _diffuseTextures = value; }
		}

		/// <summary>
		/// The sampler type used when rendering the diffuse texture - only first value is used in this version
		/// </summary>
		public Direct3D11.SamplerState[] SamplerStates
		{
			get { return _samplerStates; }
			private set { _samplerStates = value; }
		}

		/// <summary>
		/// BlendState that is used when rendering the diffuse texture
		/// </summary>
		public Direct3D11.BlendState TextureBlendState
		{
			get { return _textureBlendState; }
			private set { _textureBlendState = value; }
		}

		/// <summary>
		/// Gets the alpha clip threshold.
		/// </summary>
		public float AlphaClipThreshold { get { return _alphaClipThreshold; } private set { _alphaClipThreshold = value; } }


		/// <summary>
		/// Gets a value indicating whether the specular color is set.
		/// </summary>
		public bool HasSpecularColor { get { return _specularColorSet; } }

		/// <summary>
		/// Gets the specular color.
		/// </summary>
		public SharpDX.Color3 SpecularColor { get { return _specularColor; } }

		/// <summary>
		/// Gets the specular power.
		/// </summary>
		public float SpecularPower { get { return _specularPower; } }

		/// <summary>
		/// Gets the emissive color.
		/// </summary>
		public SharpDX.Color3 EmissiveColor { get { return _emissiveColor; } }


		/// <summary>
		/// Gets a value indicating whether this material has only emissive color.
		/// </summary>
		public bool HasOnlyEmissiveColor
		{
			get { return _hasOnlyEmissiveColor; }
			private set { _hasOnlyEmissiveColor = value; }
		}

		/// <summary>
		/// Gets a value indicating whether this material is rendered in two sided mode.
		/// </summary>
		public bool IsTwoSided
		{
			get { return _isTwoSided; }
			internal set { _isTwoSided = value; }
		}

		public bool RenderToBitmapOnEveryFrame
		{
			get { return _renderToBitmapOnEveryFrame; }
			set
			{
				_renderToBitmapOnEveryFrame = value;

				if (value)
					IsDirty = true;
			}
		}
		private bool _renderToBitmapOnEveryFrame;


		public Direct3D11.Buffer[] CachedConstantBuffers
		{
			get { return _cachedConstantBuffers; }
			set { _cachedConstantBuffers = value; }
		}

		public int ConstantBuffersVersion
		{
			get { return _cachedConstantBuffersVersion; }
			set { _cachedConstantBuffersVersion = value; }
		}


		/// <summary>
		/// Initializes an instance of a <c>WpfMaterial</c> class.
		/// </summary>
		/// <param name="material">WPF Material that will be converted to DXEngine material.</param>
		/// <exception cref="ArgumentNullException">Material cannot be null</exception>
		public WpfMaterial(System.Windows.Media.Media3D.Material material)
			: this(material, System.Windows.Rect.Empty, null)
		{

		}

		/// <summary>
		/// Initializes an instance of a <c>WpfMaterial</c> class.
		/// </summary>
		/// <param name="material">WPF Material that will be converted to DXEngine material.</param>
		/// <param name="textureCoordinatesBounds">texture coordinates bounds that are used to constrain the texture coordinates used in rendering</param>
		/// <exception cref="ArgumentNullException">Material cannot be null</exception>
		public WpfMaterial(System.Windows.Media.Media3D.Material material, Rect textureCoordinatesBounds)
			: this(material, textureCoordinatesBounds, null)
		{

		}

		/// <summary>
		/// Initializes an instance of a <c>WpfMaterial</c> class.
		/// </summary>
		/// <param name="material">WPF Material that will be converted to DXEngine material.</param>
		/// <param name="dxDevice">DXDevice</param>
		/// <exception cref="ArgumentNullException">Material cannot be null</exception>
		public WpfMaterial(System.Windows.Media.Media3D.Material material, DXDevice dxDevice)
			: this(material, System.Windows.Rect.Empty, dxDevice)
		{

		}

		/// <summary>
		/// Initializes an instance of a <c>WpfMaterial</c> class.
		/// </summary>
		/// <param name="material">WPF Material that will be converted to DXEngine material.</param>
		/// <param name="textureCoordinatesBounds">texture coordinates bounds that are used to constrain the texture coordinates used in rendering</param>
		/// <param name="dxDevice">DXDevice</param>
		/// <exception cref="ArgumentNullException">Material cannot be null</exception>
		public WpfMaterial(System.Windows.Media.Media3D.Material material, Rect textureCoordinatesBounds, DXDevice dxDevice)
		{
			if (material == null)
				throw new ArgumentNullException("material");

			Material = material;

			// Bounds are kept only when a gradient uses an absolute mapping mode. In every other
			// case they are cleared, so the material stays shareable through SetUsedDXMaterial in
			// OnInitializeResources.
			if (!textureCoordinatesBounds.IsEmpty && !MaterialHasAbsoluteMappingMode(material))
				textureCoordinatesBounds = System.Windows.Rect.Empty;

			TextureCoordinatesBounds = textureCoordinatesBounds;

			// Set default values
			CalculateAttributesValues();

			if (dxDevice != null)
				InitializeResources(dxDevice);

			Refresh();
		}


		/// <summary>
		/// Called internally to update DX resources
		/// </summary>
		/// <param name="dxDevice"></param>
		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			base.OnInitializeResources(dxDevice);

			// A texture rendered from a brush is unique to this material, so it skips the shared
			// texture cache.
			CreateDiffuseTexture(!_renderedBrushConvertedToDXTexture);

			UpdateEnvironmentalMap(dxDevice);

			if (_useSolidColorEffect && _solidColorEffect == null)
			{
				_solidColorEffect = dxDevice.EffectsManager.GetEffect<Effects.SolidColorEffect>(true, true);
				Effect = _solidColorEffect;
			}

			// Only materials without texture coordinate bounds are registered for sharing. With
			// bounds, a gradient rendered into a texture is specific to that one geometry.
			if (TextureCoordinatesBounds.IsEmpty)
				SetUsedDXMaterial(Material, this);
		}

		/// <summary>
		/// Creates LineMaterial from a specified WPF material.
		/// </summary>
		/// <param name="material">WPF material that is used</param>
		/// <param name="defaultColor">Line color used when an appropriate material cannot be created (for example a complex image brush or a visual brush)</param>
		/// <param name="lineThickness">Line thickness used in LineMaterial</param>
		/// <returns>LineMaterial with color defined in WPF material</returns>
		public LineMaterial CreateLineMaterial(System.Windows.Media.Media3D.Material material, Color defaultColor, double lineThickness)
		{
			return CreateLineMaterial(material, Extensions.ToColor4(defaultColor), (float)lineThickness);
		}

		/// <summary>
		/// Creates LineMaterial from a specified WPF material.
		/// </summary>
		/// <param name="material">WPF material that is used</param>
		/// <param name="defaultColor">Line color used when an appropriate material cannot be created (for example a complex image brush or a visual brush)</param>
		/// <param name="lineThickness">Line thickness used in LineMaterial</param>
		/// <returns>LineMaterial with color defined in WPF material</returns>
		public LineMaterial CreateLineMaterial(System.Windows.Media.Media3D.Material material, SharpDX.Color4 defaultColor, float lineThickness)
		{
			// For a MaterialGroup, the last emissive or diffuse child wins. Its Color is used
			// whatever kind of brush it has.
			LineMaterial lineMaterial = null;

			var diffuseMaterial = material as DiffuseMaterial;
			if (diffuseMaterial != null)
			{
				var solidColorBrush = diffuseMaterial.Brush as SolidColorBrush;
				if (solidColorBrush != null)
					lineMaterial = new LineMaterial(solidColorBrush.Color.ToColor4(), lineThickness);
			}
			else if (material is EmissiveMaterial)
			{
				var solidColorBrush = ((EmissiveMaterial)material).Brush as SolidColorBrush;
				if (solidColorBrush != null)
					lineMaterial = new LineMaterial(solidColorBrush.Color.ToColor4(), lineThickness);
			}
			else
			{
				var materialGroup = material as MaterialGroup;
				if (materialGroup != null)
				{
					foreach (var childMaterial in materialGroup.Children)
					{
						if (childMaterial is EmissiveMaterial)
						{
							lineMaterial = new LineMaterial(((EmissiveMaterial)childMaterial).Color.ToColor4(), lineThickness);
						}
						else if (childMaterial is DiffuseMaterial)
						{
							lineMaterial = new LineMaterial(((DiffuseMaterial)childMaterial).Color.ToColor4(), lineThickness);
						}
					}
				}
			}

			if (lineMaterial == null)
				lineMaterial = new LineMaterial(defaultColor, lineThickness);


			return lineMaterial;
		}


		/// <summary>
		/// Refresh method must be called after any change to the material attribute collection (material change or set of a new DXAttributeCollection)
		/// </summary>
		public override void Refresh()
		{
			RefreshInternal();
		}

		/// <summary>
		/// Rebuilds every derived value from the source material, then bumps Version and raises
		/// OnMaterialChanged so renderers pick up the change.
		/// </summary>
		private void RefreshInternal()
		{
			// Cache existing DXTexture (if it exists - it may also be on GPU) so it does not need to be reuploaded
			var cachedTexture = _loadedTexture;

			if (cachedTexture != null)
			{
				// A count of 1 means this material holds the only reference, so
				// ClearTextureReferences during the rebuild would destroy the texture. The extra
				// AddRef keeps it alive so a texture cache lookup can return it instead of
				// uploading it again. When others also hold it, it survives anyway and needs no
				// extra reference.
				if (cachedTexture.ReferencesCount == 1)
					cachedTexture.AddRef(); // Keep the cached texture while material data change
				else
					cachedTexture = null;
			}

			CalculateAttributesValues();

			// firstCall is true only at the top level, so the emissive-only check runs for a plain
			// EmissiveMaterial and never for children of a MaterialGroup.
			CreateMaterial(Material, firstCall: true);

			// Releases the temporary reference taken above. If the rebuild did not pick the
			// texture up again, this frees it.
			if (cachedTexture != null)
				cachedTexture.Dispose();
						   
			Version++;
			OnMaterialChanged();
		}

		private void CreateMaterial(System.Windows.Media.Media3D.Material material, bool firstCall)
		{
			// Reset values
			HasOnlyEmissiveColor = false;

			if (material is MaterialGroup)
			{
				CreateMaterialGroup((MaterialGroup)material);
			}
			else if (material is DiffuseMaterial)
			{
				CreateDiffuseMaterial((DiffuseMaterial)material);
			}
			else if (material is SpecularMaterial)
			{
				CreateSpecularMaterial((SpecularMaterial)material);
			}
			else if (material is EmissiveMaterial)
			{
				CreateEmissiveMaterial((EmissiveMaterial)material);

				if (firstCall)
				{
					// An emissive-only material is drawn as transparent. Black diffuse and
					// specular colors are what CalculateAttributesValues leaves when nothing else
					// set them.
					if (EmissiveColor != SharpDX.Color3.Black && DiffuseColor == SharpDX.Color3.Black && SpecularColor == SharpDX.Color3.Black)
					{
						HasOnlyEmissiveColor = true;
						_hasTransparency = true;
					}
				}
			}


			// Attribute values are read after the material values because they choose the effect
			// and the blend state, and these depend on the loaded texture and on the transparency
			// flag.
			ReadDXAttributeValues(material);

			// The solid color effect takes precedence over the environmental map. With neither,
			// Effect stays null and the standard effect is used. Without a device the solid color
			// effect is got in OnInitializeResources.
			if (_useSolidColorEffect)
			{
				if (_solidColorEffect == null && parentDXDevice != null)
					_solidColorEffect = parentDXDevice.EffectsManager.GetEffect<Effects.SolidColorEffect>(true, true);

				Effect = _solidColorEffect;
			}
			else if (EnvironmentalCubeMap != null && _environmentalMapEffect != null)
			{
				Effect = _environmentalMapEffect;
			}
			else
			{
				Effect = null; // Use StandardEffect
			}

			_isDescriptionDirty = true;

			// With RenderToBitmapOnEveryFrame the material stays dirty, so
			// GetUsedDXMaterialInternal refreshes it each time it is requested.
			if (!RenderToBitmapOnEveryFrame)
				IsDirty = false;
		}

		/// <summary>
		/// Resets every derived value to its default before CreateMaterial fills them in.
		/// MaterialGroup children add to these values rather than replacing them, so the reset must
		/// come first.
		/// </summary>
		private void CalculateAttributesValues()
		{
			_hasTransparency = false;
			_alpha = 1f;
			_ambientColor = SharpDX.Color3.Black; // WPF does not support ambient color (it uses diffuse texture as ambient color)
			_diffuseColor = SharpDX.Color3.Black;
			_specularColorSet = false;
			_specularColor = SharpDX.Color3.Black;
			// Default specular power. It stays in place when the specular brush turns out to be
			// black, null or non-solid.
			_specularPower = 16;
			_emissiveColor = SharpDX.Color3.Black;

			ReflectionFactor = SharpDX.Color3.White;
			EnvironmentalCubeMap = null;

			IsRenderToBitmapRequired = false;

			// Clear references
			ClearTextureReferences();


			_isDescriptionDirty = true;
			// Dirty stays set until CreateMaterial completes.
			IsDirty = true;
		}
		

		/// <summary>
		/// Gets the default RenderingQueue to witch this material belongs to.
		/// </summary>
		/// <param name="parentDXScene">DXScene</param>
		/// <returns>RenderingQueue</returns>
		public override RenderingQueue GetDefaultRenderingQueue(DXScene parentDXScene)
		{
			if (parentDXScene == null)
				return null;

			// First check transparency
			if (HasTransparency)
				return parentDXScene.TransparentRenderingQueue;

			if (Effect != null && !(Effect is Effects.StandardEffect))
				return parentDXScene.OtherGeometryRenderingQueue;

			return parentDXScene.StandardGeometryRenderingQueue;
		}


		private void CreateDiffuseMaterial(DiffuseMaterial material)
		{
			_imageSourceTileMode = TileMode.None;

			var brush = material.Brush;
			if (brush == null)
			{
				_diffuseColor = SharpDX.Color3.Black;
				_alpha = 1f;

				ClearTextureReferences();
				return;
			}

			var solidColorBrush = brush as SolidColorBrush;
			if (solidColorBrush != null)
			{
				// Color alpha and brush opacity multiply. For example, A = 128 and Opacity = 0.5
				// give about 0.251.
				_alpha = Convert.ToSingle(solidColorBrush.Color.A) / 255f;
				_alpha *= Convert.ToSingle(solidColorBrush.Opacity);

				// The diffuse color is premultiplied by alpha, which matches
				// IsPreMultipliedAlphaColor always returning true.
				_diffuseColor = solidColorBrush.Color.ToPremultipliedColor3(_alpha);

				if (_alpha < 1f)
					_hasTransparency = true;

				// we do not need texture
				ClearTextureReferences();
				return;
			}
			

			var tileBrush = brush as TileBrush;

			if (tileBrush != null)
				_imageSourceTileMode = tileBrush.TileMode;

			if (brush is ImageBrush)
			{
				var imageBrush = (ImageBrush)brush;

				_sourceImageSource = imageBrush.ImageSource;
				_imageSourceTileMode = imageBrush.TileMode;

				HasImageInvertedYTransformation = false;

				// Check for transformed bitmaps
				var transform = imageBrush.Transform;

				// RelativeTransform is used only when Transform is empty. Its center and offset
				// values are fractions of the image size, so they are scaled to pixels. For
				// example, CenterX 0.5 on a 200 px image becomes 100.
				if (transform == null || transform.Value.IsIdentity)
				{
					var relativeTransform = imageBrush.RelativeTransform;
				
					if (relativeTransform != null && !relativeTransform.Value.IsIdentity)
					{
						// With RelativeTransform, we need to convert center location percentages to absolute values
						double width = _sourceImageSource.Width;
						double height = _sourceImageSource.Height;

						var rotateTransform = relativeTransform as RotateTransform;
						if (rotateTransform != null)
							transform = new RotateTransform(rotateTransform.Angle, rotateTransform.CenterX * width, rotateTransform.CenterY * height);
						else
						{
							var translateTransform = relativeTransform as TranslateTransform;
							if (translateTransform != null)
								transform = new TranslateTransform(translateTransform.X * width, translateTransform.Y * height);
							else
							{
								var scaleTransform = relativeTransform as ScaleTransform;
								if (scaleTransform != null)
									transform = new ScaleTransform(scaleTransform.ScaleX, scaleTransform.ScaleY, scaleTransform.CenterX * width, scaleTransform.CenterY * height);
							}
						}
					}
				}

				if (transform != null && !transform.Value.IsIdentity)
				{
					var matrixTransform = transform as MatrixTransform;
					if (matrixTransform != null)
					{
						// Flip vertical is implemented as matrix transformation with M22 = -1, OffsetY = 1
						var matrix = matrixTransform.Matrix;
						// Only an exact vertical flip (M22 = -1, OffsetY = 1, no other change) is
						// reported through HasImageInvertedYTransformation. In that case the image
						// is not re-rendered.
						HasImageInvertedYTransformation = (matrix.M22 == -1 && matrix.OffsetY == 1 && matrix.OffsetX == 0 && matrix.M11 == 1 && matrix.M12 == 0 && matrix.M21 == 0);
					}

					if (!HasImageInvertedYTransformation)
					{
						if (transform != null && !transform.Value.IsIdentity)
						{
							// A positive ScaleTransform on a whole-texture tiled brush becomes a
							// viewport of size ScaleX by ScaleY, so the wrap sampler repeats the
							// texture and nothing needs to be rendered. This writes to the
							// caller's ImageBrush.
							if ((transform is ScaleTransform) && imageBrush.TileMode == TileMode.Tile &&
								imageBrush.ViewportUnits == BrushMappingMode.RelativeToBoundingBox && ViewportIsWholeTexture(imageBrush.Viewport))
							{
								// for this type of transformation we can use the simple implementation
								var scaleTransform = (ScaleTransform)transform;
								if (scaleTransform.ScaleX > 0 && scaleTransform.ScaleY > 0)
								{
									imageBrush.Viewport = new System.Windows.Rect(0, 0, scaleTransform.ScaleX, scaleTransform.ScaleY);
									transform = null;
								}
							}

							if (transform != null)
							{
								var rotateTransform = transform as RotateTransform;
								if (rotateTransform != null && _sourceImageSource is BitmapSource)
								{
									// Rotations by right angles are applied with a
									// TransformedBitmap. Any other angle is rendered into a bitmap
									// of the original size.
									if (MathUtils.IsSame(rotateTransform.Angle, 90) ||
										MathUtils.IsSame(rotateTransform.Angle, 180) ||
										MathUtils.IsSame(rotateTransform.Angle, 270))
									{
										_sourceImageSource = new TransformedBitmap((BitmapSource)_sourceImageSource, rotateTransform);
										transform = null;
									}
								}

								double width = _sourceImageSource.Width; // Use double precision as width and height are usually integers
								double height = _sourceImageSource.Height;

								// A zero or NaN image size cannot be rendered, so the transform is
								// then dropped without notice.
								if (!MathUtils.IsZero(width) && !MathUtils.IsZero(height) && !double.IsNaN(width) && !double.IsNaN(height))
								{
									// Matrix transform has offset size specified as a percentage of a texture
									if (matrixTransform != null)
									{
										var matrix = matrixTransform.Matrix;
										// The matrix offset is a fraction of the texture. For
										// example, OffsetX 0.25 on a 400 px wide image becomes 100
										// px.
										matrix.OffsetX = matrix.OffsetX*width;
										matrix.OffsetY = matrix.OffsetY*height;

										transform = new MatrixTransform(matrix);
									}

									_sourceImageSource = WpfUtils.CreateRenderTargetBitmapFromImageSource(_sourceImageSource, (int)width, (int)height, transform, true);
									// The rendered image is unique to this material, so it must
									// not be looked up in the shared texture cache.
									_renderedBrushConvertedToDXTexture = true;
								}
							}
						}
					}
				}

				_alpha *= Convert.ToSingle(imageBrush.Opacity);
				_diffuseColor = material.Color.ToPremultipliedColor3(_alpha);
		
				var viewport = imageBrush.Viewport;
				// An untiled brush that fills the whole viewport can use the wrap sampler without
				// changing what is seen.
				if (imageBrush.TileMode == TileMode.None && imageBrush.ViewboxUnits == BrushMappingMode.RelativeToBoundingBox && ViewportIsWholeTexture(viewport))
					_imageSourceTileMode = TileMode.Tile;

				// An untiled brush whose viewport does not cover 0..1 leaves uncovered areas.
				// These are sampled as a transparent border, so the material must be blended.
				if (_alpha < 1f || (imageBrush.TileMode == TileMode.None && imageBrush.ViewboxUnits == BrushMappingMode.RelativeToBoundingBox && (viewport.X > 0 || viewport.Y > 0 || viewport.Width - viewport.X < 1 || viewport.Height - viewport.Y < 1)))
					_hasTransparency = true;


				// Without a device, the texture is created later in OnInitializeResources.
				if (parentDXDevice != null)
				{
					var useTextureCache = !_renderedBrushConvertedToDXTexture && _sourceImageSource is BitmapSource;

					CreateDiffuseTexture(useTextureCache);
				}

				return;
			}

			// For other brushes we need to render the brush to a bitmap
			ReadMaterialAttributes(material);
			UpdateRenderedBrushTextureSize();

			IsRenderToBitmapRequired = true;

			var rectangle = new Rectangle();
			rectangle.Fill = brush;

			_hasTransparency = false;

			var gradientBrush = brush as GradientBrush;
			if (gradientBrush != null)
			{
				// A gradient with no stops paints nothing, so the material becomes fully
				// transparent with no texture.
				if (gradientBrush.GradientStops == null || gradientBrush.GradientStops.Count == 0)
				{
					ClearTextureReferences();
					_sourceImageSource = null;
					_diffuseColor = SharpDX.Color3.Black;
					_alpha = 0f;
					_hasTransparency = true;
					return;
				}

				var linearGradientBrush = gradientBrush as LinearGradientBrush;

				// The brush is cloned so the caller's brush keeps its absolute mode. The points
				// are remapped into the 0..1 range of the bounds. For example, bounds X = 10 with
				// Width = 20 maps StartPoint.X 15 to 0.25.
				if (gradientBrush.MappingMode == BrushMappingMode.Absolute)
				{
					gradientBrush = gradientBrush.Clone();
					gradientBrush.MappingMode = BrushMappingMode.RelativeToBoundingBox;

					if (linearGradientBrush != null && !TextureCoordinatesBounds.IsEmpty)
					{
						double boundsWidth = TextureCoordinatesBounds.Width;
						double boundsHeight = TextureCoordinatesBounds.Height;

						if (MathUtils.IsZero(boundsWidth))
							boundsWidth = 1.0 / DefaultGradientBrushTextureSize;

						if (MathUtils.IsZero(boundsHeight))
							boundsHeight = 1.0 / DefaultGradientBrushTextureSize;

						((LinearGradientBrush)gradientBrush).StartPoint = new Point((linearGradientBrush.StartPoint.X - TextureCoordinatesBounds.X) / boundsWidth, (linearGradientBrush.StartPoint.Y - TextureCoordinatesBounds.Y) / boundsHeight);
						((LinearGradientBrush)gradientBrush).EndPoint = new Point((linearGradientBrush.EndPoint.X - TextureCoordinatesBounds.X) / boundsWidth, (linearGradientBrush.EndPoint.Y - TextureCoordinatesBounds.Y) / boundsHeight);
					}

					rectangle.Fill = gradientBrush;
				}

				rectangle.Width = RenderedBrushTextureWidth > 0 ? RenderedBrushTextureWidth : DefaultGradientBrushTextureSize;
				rectangle.Height = RenderedBrushTextureHeight > 0 ? RenderedBrushTextureHeight : DefaultGradientBrushTextureSize;

				if (linearGradientBrush != null)
				{
					// A gradient that runs only vertically or only horizontally does not change
					// along the other axis, so one pixel in that direction is enough.
					if (linearGradientBrush.StartPoint.X == linearGradientBrush.EndPoint.X)
					{
						rectangle.Width = 1;
					}
					else if (linearGradientBrush.StartPoint.Y == linearGradientBrush.EndPoint.Y)
					{
						rectangle.Height = 1;
					}
					else if (!TextureCoordinatesBounds.IsEmpty && TextureCoordinatesBounds.Width != 0 && TextureCoordinatesBounds.Height != 0)
					{
						// The texture follows the aspect ratio of the bounds, with at least 8
						// pixels on the derived side. For example, 128 wide with a ratio of 4
						// gives 32 high.
						double aspectRatio = TextureCoordinatesBounds.Width / TextureCoordinatesBounds.Height;

						if (aspectRatio > 0)
						{
							rectangle.Height = rectangle.Width / aspectRatio;
							if (rectangle.Height < 8)
								rectangle.Height = 8;
						}
						else
						{
							rectangle.Width = rectangle.Height * aspectRatio;
							if (rectangle.Width < 8)
								rectangle.Width = 8;
						}
					}
				}

				foreach (GradientStop gradientStop in gradientBrush.GradientStops)
				{
					if (gradientStop.Color.A != 255)
					{
						_hasTransparency = true;
						break;
					}
				}

				// A rendered gradient is sampled with clamping so that its edge colors extend past
				// 0..1.
				_imageSourceTileMode = ClampedTileMode;
			}
			else
			{
				rectangle.Width = RenderedBrushTextureWidth > 0 ? RenderedBrushTextureWidth : DefaultVisualBrushTextureSize;
				rectangle.Height = RenderedBrushTextureHeight > 0 ? RenderedBrushTextureHeight : DefaultVisualBrushTextureSize;

				var visualBrush = brush as VisualBrush;
				if (visualBrush != null)
				{
					// Any visual may have uncovered areas, so it is always treated as transparent.
					_hasTransparency = true;

					var frameworkElement = visualBrush.Visual as FrameworkElement;
					// A visual that has never been laid out would render empty, so it is measured
					// and arranged at its desired size first.
					if (frameworkElement != null && (frameworkElement.ActualWidth == 0 || double.IsNaN(frameworkElement.ActualWidth)))
					{
						frameworkElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
						frameworkElement.Arrange(new Rect(0, 0, frameworkElement.DesiredSize.Width, frameworkElement.DesiredSize.Height));
					}

					var uiElement = visualBrush.Visual as UIElement;
					if (uiElement != null)
						uiElement.UpdateLayout();
				}

				if (tileBrush != null)
				{
					TileBrush changedTileBrush = null;

					var tileTransform = tileBrush.Transform;

					if ((tileTransform is ScaleTransform) && tileBrush.TileMode == TileMode.Tile &&
						tileBrush.ViewportUnits == BrushMappingMode.RelativeToBoundingBox && ViewportIsWholeTexture(tileBrush.Viewport))
					{
						var scaleTransform = (ScaleTransform)tileTransform;
						if (scaleTransform.ScaleX > 0 && scaleTransform.ScaleY > 0)
						{
							// Same viewport rewrite as for image brushes. This also changes the
							// caller's brush.
							tileBrush.Viewport = new Rect(0, 0, scaleTransform.ScaleX, scaleTransform.ScaleY);
							tileTransform = null;
						}
					}

					var absoluteTransform = GetAbsoluteTransform(tileTransform, rectangle);
					if (absoluteTransform != null)
					{
						changedTileBrush = tileBrush.Clone();
						changedTileBrush.Transform = absoluteTransform;
					}

					// An absolute viewport is replaced by one that covers the whole rectangle,
					// because tiling for that case is done through texture coordinates instead.
					if (tileBrush.ViewportUnits == BrushMappingMode.Absolute)
					{
						if (changedTileBrush == null)
							changedTileBrush = tileBrush.Clone();

						changedTileBrush.ViewportUnits = BrushMappingMode.RelativeToBoundingBox;
						changedTileBrush.Viewport = OneViewport;
					}

					if (changedTileBrush != null)
						rectangle.Fill = changedTileBrush;
				}
			}

			int bitmapWidth = (int)rectangle.Width;
			int bitmapHeight = (int)rectangle.Height;

			var renderTargetBitmap = WpfUtils.CreateRenderTargetBitmapFromUIElement(rectangle, bitmapWidth, bitmapHeight, null, true);

			_renderedBrushConvertedToDXTexture = true;
			_sourceImageSource = renderTargetBitmap;

			// The rendered texture carries the brush colors and alpha, so the diffuse color is the
			// material tint without premultiplication, and alpha is reset to 1.
			_diffuseColor = material.Color.ToColor3();
			_alpha = 1f;

			if (parentDXDevice != null)
			{
				CreateDiffuseTexture(false);
				return;
			}

			// DXDevice is not yet available - store the pixel data so the texture can be created later
			int stride = bitmapWidth * 4;
			_diffuseTexturePixelDataFromRenderedBrush = new byte[stride * bitmapHeight];
			renderTargetBitmap.CopyPixels(_diffuseTexturePixelDataFromRenderedBrush, stride, 0);

			_diffuseTexturePixelDataWidth = bitmapWidth;
			_diffuseTexturePixelDataHeight = bitmapHeight;
		}

		/// <summary>
		/// Returns null when no conversion is needed. Otherwise relative centers and offsets are
		/// scaled to the rectangle size so the brush can be rendered at that size.
		/// </summary>
		private static Transform GetAbsoluteTransform(Transform transform, Rectangle rectangle)
		{
			if (transform == null || transform.Value.IsIdentity)
				return null;

			Transform absoluteTransform;

			var transformGroup = transform as TransformGroup;
			if (transformGroup != null)
			{
				if (transformGroup.Children.Any(HasRelativeValues))
				{
					double width = rectangle.Width;
					double height = rectangle.Height;

					var newTransformGroup = new TransformGroup();
					foreach (Transform childTransform in transformGroup.Children)
					{
						var newTransform = ConvertToAbsoluteTransform(childTransform, width, height);
						newTransformGroup.Children.Add(newTransform);
					}

					absoluteTransform = newTransformGroup;
				}
				else
				{
					absoluteTransform = null;
				}
			}
			else if (HasRelativeValues(transform))
			{
				absoluteTransform = ConvertToAbsoluteTransform(transform, rectangle.Width, rectangle.Height);
			}
			else
			{
				absoluteTransform = null;
			}

			return absoluteTransform;
		}

		private static bool HasRelativeValues(Transform transform)
		{
			var rotateTransform = transform as RotateTransform;
			if (rotateTransform != null)
			{
				if (!MathUtils.IsZero(rotateTransform.CenterX) || !MathUtils.IsZero(rotateTransform.CenterY))
					return true;
			}

			var translateTransform = transform as TranslateTransform;
			if (translateTransform != null)
			{
				if (!MathUtils.IsZero(translateTransform.X) || !MathUtils.IsZero(translateTransform.Y))
					return true;
			}

			return false;
		}

		private static Transform ConvertToAbsoluteTransform(Transform transform, double width, double height)
		{
			var rotateTransform = transform as RotateTransform;
			if (rotateTransform != null)
			{
				double centerX = rotateTransform.CenterX;
				double centerY = rotateTransform.CenterY;

				if (!MathUtils.IsZero(centerX) || !MathUtils.IsZero(centerY))
					return new RotateTransform(rotateTransform.Angle, centerX * width, centerY * height);
			}

			var translateTransform = transform as TranslateTransform;
			if (translateTransform != null)
				return new TranslateTransform(translateTransform.X * width, translateTransform.Y * height);

			return transform;
		}

		private bool ViewportIsWholeTexture(Rect viewport)
		{
			return MathUtils.IsZero(viewport.X) && MathUtils.IsZero(viewport.Y) && MathUtils.IsOne(viewport.Width) && MathUtils.IsOne(viewport.Height);
		}

		/// <summary>
		/// Creates the diffuse texture from stored pixel data, from the source image, or from the
		/// texture cache. Returns without doing anything until a device exists.
		/// </summary>
		private void CreateDiffuseTexture(bool useTextureCache)
		{
			var imageSource = _sourceImageSource;

			if ((imageSource == null && _diffuseTexturePixelDataFromRenderedBrush == null) || parentDXDevice == null)
				return;

			BitmapSource bitmapSource;
			Direct3D11.ShaderResourceView shaderResourceView;

			bool hasTransparency = false;
			bool isTextureResourceNameSet = false;
			bool isLocalFile = false;

			if (_diffuseTexturePixelDataFromRenderedBrush != null)
			{
				bitmapSource = null;

				shaderResourceView = LoadTexture2DFromMemory(parentDXDevice, _diffuseTexturePixelDataFromRenderedBrush, _diffuseTexturePixelDataWidth, _diffuseTexturePixelDataHeight, _diffuseTexturePixelDataWidth * 4, DXDevice.StandardBufferFormat, Id, true, out hasTransparency);
				_loadedTexture = new SharedDXResourceWrapper<Direct3D11.ShaderResourceView>(shaderResourceView, (string)null);

				// Pixel data can be used only once. Clearing it keeps a later call from creating
				// the texture again.
				_diffuseTexturePixelDataFromRenderedBrush = null;
			}
			else
			{
				bitmapSource = imageSource as BitmapSource;

				if (bitmapSource == null)
				{
					int width, height;

					// An image source that is not a bitmap is rendered to a bitmap. Its size comes
					// from the render size settings: when only one side is set, the other keeps
					// the image's aspect ratio. For example, a 300x150 image with width 600
					// becomes 600x300.
					if (RenderedBrushTextureWidth > 0 && RenderedBrushTextureHeight > 0)
					{
						width = RenderedBrushTextureWidth;
						height = RenderedBrushTextureHeight;
					}
					else
					{
						var imageSize = WpfUtils.GetImageSourceSize(imageSource);

						if (imageSize.Width == 0 || imageSize.Height == 0)
						{
							width = DefaultVisualBrushTextureSize;
							height = DefaultVisualBrushTextureSize;
						}
						else if (RenderedBrushTextureWidth > 0)
						{
							width = RenderedBrushTextureWidth;
							height = (int)((double)imageSize.Height * (double)width / imageSize.Width);
						}
						else if (RenderedBrushTextureHeight > 0)
						{
							height = RenderedBrushTextureHeight;
							width = (int)((double)imageSize.Width * (double)height / imageSize.Height);
						}
						else
						{
							width = imageSize.Width;
							height = imageSize.Height;
						}
					}

					bitmapSource = WpfUtils.CreateRenderTargetBitmapFromImageSource(imageSource, width, height, true);

					IsRenderToBitmapRequired = true;
					// A freshly rendered bitmap has no stable identity to cache by.
					useTextureCache = false;

					if (bitmapSource == null)
					{
						ClearTextureReferences();
						Log.Warn(_logArea, Id, "Cannot render WPF image source to bitmap");
						return;
					}
				}

				var bitmapImage = imageSource as BitmapImage;
				if (bitmapImage != null)
				{
					if (bitmapImage.UriSource != null)
					{
						if (bitmapImage.UriSource.IsAbsoluteUri)
						{
							try
							{
								TextureResourceName = bitmapImage.UriSource.LocalPath;
								isTextureResourceNameSet = !string.IsNullOrEmpty(TextureResourceName);
								// Only absolute file URIs allow loading straight from disk later.
								isLocalFile = isTextureResourceNameSet && bitmapImage.UriSource.IsFile;
							}
							catch (Exception ex)
							{
								Log.Error(_logArea, Id, "Error reading LocalPath", ex);
							}
						}
						else
						{
							try
							{
								TextureResourceName = bitmapImage.UriSource.OriginalString;
								isTextureResourceNameSet = !string.IsNullOrEmpty(TextureResourceName);
								isLocalFile = false;
							}
							catch (Exception ex)
							{
								Log.Error(_logArea, Id, "Error reading OriginalString", ex);
							}
						}
					}
					else
					{
						var fileStream = bitmapImage.StreamSource as FileStream;
						if (fileStream != null && !string.IsNullOrEmpty(fileStream.Name))
						{
							TextureResourceName = fileStream.Name;
							isTextureResourceNameSet = true;

							try
							{
								if (File.Exists(TextureResourceName))
									isLocalFile = true;
							}
							catch (Exception ex)
							{
								Log.Error(_logArea, Id, "Error checking if TextureResourceName exist", ex);
							}
						}
					}
				}
				else
				{
					TextureResourceName = null;

					if (imageSource is RenderTargetBitmap || imageSource is WriteableBitmap)
						useTextureCache = false;
				}

				if (useTextureCache)
				{
					if (isTextureResourceNameSet)
						_loadedTexture = parentDXDevice.TextureCache.GetTextureFromFile(TextureResourceName, out hasTransparency);
					else
						_loadedTexture = parentDXDevice.TextureCache.GetTextureFromObject(bitmapSource, out hasTransparency);
				}
			}

			if (_loadedTexture == null)
			{
				ClearTextureReferences();

				// For local files, a file loader is tried first; LoadDdsIfAvailable lets it use a
				// dds file instead when one exists. A WPF bitmap copy is used only if that fails.
				if (isLocalFile && File.Exists(TextureResourceName))
				{
					TextureInfo fileTextureInfo;
					shaderResourceView = TextureLoader.LoadShaderResourceView(parentDXDevice.Device, TextureResourceName, LoadDdsIfAvailable, true, true, out fileTextureInfo);

					if (shaderResourceView != null)
					{
						hasTransparency = fileTextureInfo.HasTransparency;

						if (parentDXDevice.IsDebugDevice)
							shaderResourceView.DebugName = TextureResourceName;
					}
				}
				else
				{
					shaderResourceView = null;
				}

				if (shaderResourceView == null)
				{
					TextureInfo textureInfo;
					shaderResourceView = CreateTexture2D(parentDXDevice, bitmapSource, Id, out textureInfo);

					if (textureInfo != null)
						hasTransparency = textureInfo.HasTransparency;
					else
						hasTransparency = false;
				}

				if (shaderResourceView != null)
				{
					if (useTextureCache)
					{
						if (isTextureResourceNameSet)
							_loadedTexture = parentDXDevice.TextureCache.CacheTexture(shaderResourceView, hasTransparency, TextureResourceName);
						else
							_loadedTexture = parentDXDevice.TextureCache.CacheTexture(shaderResourceView, hasTransparency, (object)bitmapSource);
					}
					else
					{
						_loadedTexture = new SharedDXResourceWrapper<Direct3D11.ShaderResourceView>(shaderResourceView, (string)null);
					}
				}
				else if (isTextureResourceNameSet)
				{
					try
					{
						var fileBitmapImage = new BitmapImage(new Uri(TextureResourceName));

						TextureInfo fileBitmapTextureInfo;
						shaderResourceView = CreateTexture2D(parentDXDevice, fileBitmapImage, Id, out fileBitmapTextureInfo);

						if (fileBitmapTextureInfo != null)
							hasTransparency = fileBitmapTextureInfo.HasTransparency;
						else
							hasTransparency = false;

						if (shaderResourceView != null)
						{
							if (useTextureCache)
								_loadedTexture = parentDXDevice.TextureCache.CacheTexture(shaderResourceView, hasTransparency, TextureResourceName);
							else
								_loadedTexture = new SharedDXResourceWrapper<Direct3D11.ShaderResourceView>(shaderResourceView, (string)null);
						}
					}
					catch (Exception ex)
					{
						Log.Error(_logArea, Id, "Error creating texture from file", ex);
						_loadedTexture = null;
					}
				}
			}

			// This is an OR, so transparency already found from the brush or colors is never
			// cleared by an opaque texture.
			_hasTransparency |= hasTransparency;

			// Once the texture is created, the rendered image is no longer needed, so the
			// reference is dropped.
			if (_renderedBrushConvertedToDXTexture && imageSource != null)
				_sourceImageSource = null;

			if (_loadedTexture != null && !_loadedTexture.IsDisposed)
			{
				SetDiffuseTexture(_loadedTexture.Resource);
				UpdateTextureBlendState();
			}
		}

		/// <summary>
		/// Alpha to coverage replaces blending only when the material is transparent. Opaque
		/// materials always use the opaque state.
		/// </summary>
		private void UpdateTextureBlendState()
		{
			if (_hasTransparency)
			{
				if (_useAlphaToCoverage)
				{
					TextureBlendState = parentDXDevice.CommonStates.AlphaToCoverage;
					return;
				}

				TextureBlendState = parentDXDevice.CommonStates.PremultipliedAlphaBlend;
				return;
			}

			TextureBlendState = parentDXDevice.CommonStates.Opaque;
		}

		private void SetDiffuseTexture(Direct3D11.ShaderResourceView shaderResourceView)
		{
			if (shaderResourceView == null)
				return;

			DiffuseTextures = new Direct3D11.ShaderResourceView[] { shaderResourceView };

			Direct3D11.SamplerState samplerState;

			// The WPF tile mode chooses the texture addressing. TileMode.None and unknown values
			// sample a transparent border outside 0..1.
			switch (_imageSourceTileMode)
			{
				case TileMode.Tile:
					samplerState = parentDXDevice.CommonStates.WrapSampler;
					break;

				case ClampedTileMode:
					samplerState = parentDXDevice.CommonStates.ClampSampler;
					break;

				case TileMode.FlipXY:
					samplerState = parentDXDevice.CommonStates.MirrorSampler;
					break;

				case TileMode.FlipX:
					samplerState = parentDXDevice.CommonStates.MirrorXSampler;
					break;

				case TileMode.FlipY:
					samplerState = parentDXDevice.CommonStates.MirrorYSampler;
					break;

				case TileMode.None:
				default:
					samplerState = parentDXDevice.CommonStates.TransparentBorderColorSampler;
					break;
			}

			SamplerStates = new Direct3D11.SamplerState[] { samplerState };
		}

		// TileMode value that is used for textures rendered from gradient brushes - they are rendered with a clamp sampler
		private const TileMode ClampedTileMode = (TileMode)99;

		private void CreateSpecularMaterial(SpecularMaterial material)
		{
			// Zero power or no brush turns specular off. The power set earlier is left unchanged.
			if (material.SpecularPower == 0 || material.Brush == null)
			{
				_specularColorSet = false;
				return;
			}

			if (material.Brush is SolidColorBrush)
			{
				var solidColorBrush = (SolidColorBrush)material.Brush;

				var specularColor = Extensions.ToColor3(solidColorBrush.Color);
				var color = Extensions.ToColor3(material.Color);

				// Combine 2 brush colors
				color = color * specularColor;
				
				if (color.Red == 0 && color.Green == 0 && color.Blue == 0)
				{
					_specularColorSet = false;
				}
				else
				{
					_specularColor = color;
					_specularPower = Convert.ToSingle(material.SpecularPower);
					_specularColorSet = true; 
				}
			}
			else
			{
				// When other brushes are used, we only render its diffuse texture (we do not use same texture for specular texture)
				_specularColorSet = false;
			}
		}



		/// <summary>
		/// CreateEmissiveMaterial method
		/// </summary>
		private void CreateEmissiveMaterial(EmissiveMaterial material)
		{
			if (material == null)
				return;

			var solidColorBrush = material.Brush as SolidColorBrush;
			if (solidColorBrush == null)
				return;


			var color = material.Color;

			// _alpha is already set (this is a combination of alpha of the DiffuseMaterial and alpha of the EmissiveMaterial)
			if (solidColorBrush.Opacity < 1 || color.A < 255)
			{
				float alpha = Convert.ToSingle(color.A) / 255f * Convert.ToSingle(solidColorBrush.Opacity);

				_emissiveColor = color.ToPremultipliedColor3(alpha);
				_alpha *= alpha;
				_hasTransparency = true;
			}
			else
			{
				_emissiveColor = color.ToColor3();
			}
		}

		private void CreateMaterialGroup(MaterialGroup materialGroup)
		{
			foreach (var material in materialGroup.Children)
			{
				CreateMaterial(material, firstCall: false);
			}
		}

		/// <summary>
		/// Loads a texture from a local file.
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		/// <param name="fileName">fileName</param>
		/// <returns>ShaderResourceView = texture</returns>
		public static SharpDX.Direct3D11.ShaderResourceView LoadTexture2D(DXDevice dxDevice, string fileName)
		{
			TextureInfo textureInfo;
			return LoadTexture2D(dxDevice, fileName, out textureInfo);
		}

		/// <summary>
		/// Creates a texture from a WPF BitmapSource.
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		/// <param name="wpfBitmapSource">image source</param>
		/// <returns>ShaderResourceView = texture</returns>
		public static SharpDX.Direct3D11.ShaderResourceView CreateTexture2D(DXDevice dxDevice, System.Windows.Media.Imaging.BitmapSource wpfBitmapSource)
		{
			TextureInfo textureInfo;
			return CreateTexture2D(dxDevice, wpfBitmapSource, out textureInfo);
		}

		/// <summary>
		/// Loads a texture from a local file.
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		/// <param name="fileName">fileName</param>
		/// <param name="textureInfo">TextureInfo</param>
		/// <returns>ShaderResourceView = texture</returns>
		public static SharpDX.Direct3D11.ShaderResourceView LoadTexture2D(DXDevice dxDevice, string fileName, out TextureInfo textureInfo)
		{
			System.Windows.Media.Imaging.BitmapImage bitmap = WpfUtils.CreateBitmapImage(fileName);

			// It is important to freeze bitmap so it can be sent to another thread
			bitmap.Freeze();

			return CreateTexture2D(dxDevice, bitmap, debugObjectId: 0, textureInfo: out textureInfo);
		}

		/// <summary>
		/// Creates a texture from a WPF BitmapSource.
		/// </summary>
		/// <param name="dxDevice">DXDevice</param>
		/// <param name="wpfBitmapSource">image source</param>
		/// <param name="textureInfo">TextureInfo</param>
		/// <returns>ShaderResourceView = texture</returns>
		public static SharpDX.Direct3D11.ShaderResourceView CreateTexture2D(DXDevice dxDevice, System.Windows.Media.Imaging.BitmapSource wpfBitmapSource, out TextureInfo textureInfo)
		{
			return CreateTexture2D(dxDevice, wpfBitmapSource, debugObjectId: 0, textureInfo: out textureInfo);
		}

		/// <summary>
		/// Converts any WPF bitmap to a BGRA texture. Returns null and textureInfo null when the
		/// pixel size is unknown or the copy fails, and logs the failure.
		/// </summary>
		private static SharpDX.Direct3D11.ShaderResourceView CreateTexture2D(DXDevice dxDevice, System.Windows.Media.Imaging.BitmapSource wpfBitmapSource, long debugObjectId, out TextureInfo textureInfo)
		{
			if (dxDevice.Device == null)
				throw new InvalidOperationException("Cannot use CreateTexture because dxDevice is not yet initialized.");

			Direct3D11.ShaderResourceView textureShaderResourceView;

			bool hasTransparency = false;

			int bitmapPixelWidth;
			int bitmapPixelHeight;

			// PixelWidth can throw InvalidOperationException for some bitmaps. That case is
			// treated as zero size.
			try
			{
				bitmapPixelWidth  = wpfBitmapSource.PixelWidth;
				bitmapPixelHeight = wpfBitmapSource.PixelHeight;
			}
			catch (InvalidOperationException)
			{
				bitmapPixelWidth = 0;
				bitmapPixelHeight = 0;
			}

			if (bitmapPixelWidth <= 0 || bitmapPixelHeight <= 0)
			{
				Log.Warn(_logArea, debugObjectId, "Cannot create texture from WPF BitmapSource because pixels cannot be copied");
				textureInfo = null;
				return null;
			}

			try
			{
				var pixelFormat = wpfBitmapSource.Format;

				int stride = bitmapPixelWidth * ((pixelFormat.BitsPerPixel + 7) / 8);

				int modifiedStride = bitmapPixelWidth * 4; // 4 = Bgra (to make sure that there are 4 bytes per pixel)

				// The buffer is sized for 4 bytes per pixel because every non-Bgr32 path is
				// converted to Pbgra32 before copying.
				byte[] pixels = Elvozo.DirectX.Utilities.StringBuilderCache.Instance.GetBytes(bitmapPixelHeight * modifiedStride);

				SharpDX.DXGI.Format textureDXGIFormat;
				bool hasPreMultipliedAlpha;

				if (pixelFormat == System.Windows.Media.PixelFormats.Bgr32)
				{
					textureDXGIFormat = SharpDX.DXGI.Format.B8G8R8A8_UNorm;
					// Bgr32 has no alpha, so the texture is opaque and not scanned for
					// transparency.
					hasTransparency = false;
					hasPreMultipliedAlpha = false;
				}
				else if (pixelFormat == System.Windows.Media.PixelFormats.Pbgra32)
				{
					textureDXGIFormat = SharpDX.DXGI.Format.B8G8R8A8_UNorm;
					hasPreMultipliedAlpha = true;
				}
				else
				{
					// These formats carry alpha, so after conversion the pixels are scanned. For
					// palette formats the palette decides instead, and no scan is done.
					hasPreMultipliedAlpha = pixelFormat == System.Windows.Media.PixelFormats.Bgra32 ||
											pixelFormat == System.Windows.Media.PixelFormats.Prgba64 ||
											pixelFormat == System.Windows.Media.PixelFormats.Rgba64 ||
											pixelFormat == System.Windows.Media.PixelFormats.Prgba128Float ||
											pixelFormat == System.Windows.Media.PixelFormats.Rgba128Float ||
											pixelFormat == System.Windows.Media.PixelFormats.Indexed1 ||
											pixelFormat == System.Windows.Media.PixelFormats.Indexed2 ||
											pixelFormat == System.Windows.Media.PixelFormats.Indexed4 ||
											pixelFormat == System.Windows.Media.PixelFormats.Indexed8;

					if (hasPreMultipliedAlpha && wpfBitmapSource.Palette != null && wpfBitmapSource.Palette.Colors != null)
					{
						hasTransparency = HasLastPaletteColorOrSomeOtherWithTransparency(wpfBitmapSource.Palette.Colors);
						hasPreMultipliedAlpha = false;
					}

					// Convert other pixel formats to Pbgra32
					wpfBitmapSource = new System.Windows.Media.Imaging.FormatConvertedBitmap(wpfBitmapSource, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
					wpfBitmapSource.Freeze();

					stride = 4 * bitmapPixelWidth;
					textureDXGIFormat = SharpDX.DXGI.Format.B8G8R8A8_UNorm;
				}

				wpfBitmapSource.CopyPixels(pixels, stride, 0);

				bool isTextureTransparent;
				textureShaderResourceView = LoadTexture2DFromMemory(dxDevice, pixels, bitmapPixelWidth, bitmapPixelHeight, stride, textureDXGIFormat, debugObjectId, hasPreMultipliedAlpha, out isTextureTransparent);

				// Scanned transparency is used only when a scan took place. Otherwise the earlier
				// value stands.
				if (hasPreMultipliedAlpha)
					hasTransparency = isTextureTransparent;

				textureInfo = new TextureInfo()
				{
					Width  = bitmapPixelWidth,
					Height = bitmapPixelHeight,
					Format = textureDXGIFormat,
					HasPremultipliedAlpha = true,
					HasTransparency = hasTransparency
				};
			}
			catch (InvalidOperationException invalidOperationException)
			{
				textureShaderResourceView = null;
				textureInfo = null;

				Log.Error(_logArea, debugObjectId, "InvalidOperationException in CreateTexture method", invalidOperationException);
			}
			catch (Exception ex)
			{
				textureShaderResourceView = null;
				textureInfo = null;

				Log.Error(_logArea, debugObjectId, "Exception in CreateTexture method", ex);
			}

			return textureShaderResourceView;
		}

		/// <summary>
		/// Tests the last palette entry first, then the rest. Throws when the palette is empty.
		/// </summary>
		private static bool HasLastPaletteColorOrSomeOtherWithTransparency(IList<System.Windows.Media.Color> paletteColors)
		{
			int colorsCount = paletteColors.Count;

			bool hasTransparency = paletteColors[colorsCount - 1].A < 255;

			if (!hasTransparency)
			{
				colorsCount--; // try to find a color with transparency but do not include last

				for (int i = 0; i < colorsCount; i++)
				{
					if (paletteColors[i].A < 255)
					{
						hasTransparency = true;
						break;
					}
				}
			}

			return hasTransparency;
		}

		private static Direct3D11.ShaderResourceView LoadTexture2DFromMemory(DXDevice dxDevice, byte[] pixels, int width, int height, int stride, SharpDX.DXGI.Format format, long debugObjectId, bool hasPreMultipliedAlpha, out bool hasTransparency)
		{
			// Mip maps are generated only for filtering that samples them (trilinear and anisotropic).
			bool generateMipMaps = dxDevice.CommonStates.TextureFiltering != TextureFilteringTypes.Point && dxDevice.CommonStates.TextureFiltering != TextureFilteringTypes.Bilinear;

			Direct3D11.ShaderResourceView textureShaderResourceView;
			if (hasPreMultipliedAlpha)
			{
				textureShaderResourceView = TextureLoader.CreateShaderResourceView(dxDevice.Device, pixels, width, height, stride, format, generateMipMaps, out hasTransparency);
			}
			else
			{
				textureShaderResourceView = TextureLoader.CreateShaderResourceView(dxDevice.Device, pixels, width, height, stride, format, generateMipMaps);
				// Without a scan the texture is assumed to be transparent.
				hasTransparency = true;
			}

			return textureShaderResourceView;
		}

		/// <summary>
		/// When true, a texture file with dds extension is loaded instead of the specified texture file when it exists.
		/// </summary>
		public static bool LoadDdsIfAvailable = false;

		/// <summary>
		/// Gets the (created) Material associated with the specified WPF Material.
		/// To keep the memory usage low, many objects can share one DXMaterial object.
		/// </summary>
		/// <param name="wpfMaterial">Specifies the WPF Material for which the material was created.</param>
		/// <param name="parentDXDevice">Specifies the DXDevice where the material was created. 
		/// If the parentDXDevice is set to null, the material that was created without DXDevice is used.</param>
		/// <returns>created material</returns>
		// ReSharper disable once MethodOverloadWithOptionalParameter
		public static Material GetUsedDXMaterial(System.Windows.Media.Media3D.Material wpfMaterial, DXDevice parentDXDevice = null)
		{
			return GetUsedDXMaterialInternal(wpfMaterial, parentDXDevice, returnFirstNotDisposedMaterialWithTheSameWpfMaterial: false); 
		}

		/// <summary>
		/// Looks a material up in the device cache, falling back to the cache of materials created
		/// without a device. When the flag is set, a material found in that static cache is moved
		/// out of it for the device and returned.
		/// </summary>
		internal static Material GetUsedDXMaterialInternal(System.Windows.Media.Media3D.Material wpfMaterial, DXDevice dxDevice, bool returnFirstNotDisposedMaterialWithTheSameWpfMaterial)
		{
			if (wpfMaterial == null)
				throw new ArgumentNullException("wpfMaterial");


			Material dxMaterial = null;
			Common.DXDeviceResourcesCache dxDeviceResourcesCache;

			// lock because multiple threads can request creation of the same material object
			lock (_syncRoot)
			{
				if (dxDevice == null)
				{
					dxDeviceResourcesCache = _staticDXDeviceResourcesCache;
				}
				else
				{
					dxDeviceResourcesCache = Common.DXDeviceResourcesCache.GetDXDeviceResourcesCache(dxDevice);
				}


				if (dxDeviceResourcesCache != null)
				{
					dxDeviceResourcesCache.TryGetDXMaterial(wpfMaterial, out dxMaterial);

					if (dxMaterial == null && returnFirstNotDisposedMaterialWithTheSameWpfMaterial)
					{
						// The static cache can also contain material that was created before the DXDevice was initialized
						// In this case, we return the material from static cache and remove it from there

						if (dxDeviceResourcesCache != _staticDXDeviceResourcesCache && _staticDXDeviceResourcesCache != null)
						{
							_staticDXDeviceResourcesCache.TryGetDXMaterial(wpfMaterial, out dxMaterial);

							if (dxMaterial != null && !dxMaterial.IsDisposed)
							{
								// We have to remove the found material from the static dictionary
								_staticDXDeviceResourcesCache.RemoveDXMaterial(wpfMaterial);

								// If the found dxMaterial was initialized with another DXDevice, we do not return it
								if (dxMaterial.IsInitialized && !(dxMaterial.IsSameDXDevice(dxDevice)))
									return null;

								return dxMaterial;
							}
						}
					}
				}
			}


			if (dxMaterial != null)
			{
				// Make sure that disposed DXMaterial are removed and new material might be created
				if (dxMaterial.IsDisposed)
				{
					lock (_syncRoot)
					{
						dxDeviceResourcesCache.RemoveDXMaterial(wpfMaterial);
					}

					dxMaterial = null;
				}
				else if (dxDevice != null && dxMaterial.IsInitialized && !(dxMaterial.IsSameDXDevice(dxDevice)))
				{
					// If found dxMaterial is initialized for a different dxDevice, we do not return it so that a new dxMaterial gets created and initialized.
					dxMaterial = null;
				}
				else 
				{
					// We check for materials that were dynamically changed
					var dxWpfMaterial = dxMaterial as WpfMaterial;
					// Materials changed since they were cached are rebuilt when they are fetched.
					if (dxWpfMaterial != null && dxWpfMaterial.IsDirty)
						dxWpfMaterial.Refresh();
				}
			}
			else if (dxDevice != null)
			{
				// If we did not find a material for the specified device, we try to get a material that was created without DXDevice
				dxMaterial = GetUsedDXMaterialInternal(wpfMaterial, null, returnFirstNotDisposedMaterialWithTheSameWpfMaterial: false);
			}

			return dxMaterial;
		}


		/// <summary>
		/// Sets the used DXMaterial for the specified WPF material so shared DXMaterial can be used for multiple objects
		/// </summary>
		/// <param name="wpfMaterial">The specifies the WPF Material for which the DXMaterial was created.</param>
		/// <param name="dxMaterial">The material that is set for the specified WPF material</param>
		/// <param name="parentDXDevice">DXDevice where the DXMaterial was created</param>
		[Obsolete("SetUsedDXMaterial method that takes parentDXDevice parameter is obsolete. Please use the SetUsedDXMaterial method without parentDXDevice parameter.", error: false)]
		// ReSharper disable once MethodOverloadWithOptionalParameter
		public static void SetUsedDXMaterial(System.Windows.Media.Media3D.Material wpfMaterial, Material dxMaterial, DXDevice parentDXDevice)
		{
			if (dxMaterial.ParentDXDevice != null && dxMaterial.ParentDXDevice != parentDXDevice)
				throw new ArgumentException("parentDXDevice and dxMaterial.ParentDXDevice are not the same");

			SetUsedDXMaterial(wpfMaterial, dxMaterial);
		}

		/// <summary>
		/// Sets the used DXMaterial for the specified WPF material so shared DXMaterial can be used for multiple objects
		/// </summary>
		/// <param name="wpfMaterial">The specifies the WPF Material for which the DXMaterial was created.</param>
		/// <param name="dxMaterial">The material that is set for the specified WPF material</param>
		public static void SetUsedDXMaterial(System.Windows.Media.Media3D.Material wpfMaterial, Material dxMaterial)
		{
			if (wpfMaterial == null)
				throw new ArgumentNullException("wpfMaterial");

			if (dxMaterial == null)
				throw new ArgumentNullException("dxMaterial");

			// WPF Materials are shared between DXScenes (DXMaterial is different for every DXDevice)
			var dxDevice = dxMaterial.ParentDXDevice;

			lock (_syncRoot)
			{

				Common.DXDeviceResourcesCache dxDeviceResourcesCache;

				if (dxDevice == null)
				{
					if (_staticDXDeviceResourcesCache == null)
						_staticDXDeviceResourcesCache = Common.DXDeviceResourcesCache.GetTestCache();

					dxDeviceResourcesCache = _staticDXDeviceResourcesCache;
				}
				else
				{
					dxDeviceResourcesCache = Common.DXDeviceResourcesCache.GetDXDeviceResourcesCache(dxDevice);
				}


				if (dxDeviceResourcesCache == null)
					return;

				Material existingMaterial;

				// If the same material is already registered, nothing changes. A different one
				// replaces the entry.
				if (dxDeviceResourcesCache.TryGetDXMaterial(wpfMaterial, out existingMaterial))
				{
					if (existingMaterial != dxMaterial)
					{
						dxDeviceResourcesCache.RemoveDXMaterial(wpfMaterial);
						dxDeviceResourcesCache.AddDXMaterial(wpfMaterial, dxMaterial);
						return;
					}
				}
				else
				{
					dxDeviceResourcesCache.AddDXMaterial(wpfMaterial, dxMaterial);
				}
			}
		}


		/// <summary>
		/// Clears the used DXMaterial for the specified WPF material so shared new DXMaterial gets created when GetUsedDXMaterial is called.
		/// </summary>
		/// <param name="wpfMaterial">The specifies the WPF Material for which the DXMaterial was created.</param>
		/// <param name="parentDXDevice">DXDevice where the DXMaterial was created - if null the DXMaterial with null parent DXDevice is used</param>
		/// <returns>True if the material was found and remove, otherwise false</returns>
		// ReSharper disable once MethodOverloadWithOptionalParameter
		public static bool ClearUsedDXMaterial(System.Windows.Media.Media3D.Material wpfMaterial, DXDevice parentDXDevice)
		{
			lock (_syncRoot)
			{
				Common.DXDeviceResourcesCache dxDeviceResourcesCache;

				if (parentDXDevice == null)
				{
					if (_staticDXDeviceResourcesCache == null)
						_staticDXDeviceResourcesCache = Common.DXDeviceResourcesCache.GetTestCache();

					dxDeviceResourcesCache = _staticDXDeviceResourcesCache;
				}
				else
					dxDeviceResourcesCache = Common.DXDeviceResourcesCache.GetDXDeviceResourcesCache(parentDXDevice);

				if (dxDeviceResourcesCache == null)
					return false;

				return dxDeviceResourcesCache.RemoveDXMaterial(wpfMaterial);
			}
		}


		/// <summary>
		/// Returns true when the WPF material can be rendered (it is not null and is not an empty MaterialGroup).
		/// </summary>
		internal static bool IsUsableMaterial(System.Windows.Media.Media3D.Material wpfMaterial)
		{
			if (wpfMaterial is MaterialGroup materialGroup)
			{
				foreach (System.Windows.Media.Media3D.Material childMaterial in materialGroup.Children)
				{
					if (IsUsableMaterial(childMaterial))
						return true;
				}

				return false;
			}

			return wpfMaterial != null;
		}

		internal static bool MaterialContainsBrush(System.Windows.Media.Media3D.Material wpfMaterial)
		{
			if (wpfMaterial == null)
				return false;

			var diffuseMaterial = wpfMaterial as DiffuseMaterial;
			if (diffuseMaterial != null)
				return !(diffuseMaterial.Brush is SolidColorBrush);

			var materialGroup = wpfMaterial as MaterialGroup;
			if (materialGroup != null)
			{
				foreach (System.Windows.Media.Media3D.Material material in materialGroup.Children)
				{
					if (MaterialContainsBrush(material))
						return true;
				}
			}

			return false;
		}

		internal static Rect GetAbsoluteMappingViewPort(System.Windows.Media.Media3D.Material wpfMaterial, Rect textureCoordinatesBounds)
		{
			if (wpfMaterial == null)
				return Rect.Empty;

			Rect viewPort;

			var materialGroup = wpfMaterial as MaterialGroup;
			if (materialGroup != null)
			{
				foreach (System.Windows.Media.Media3D.Material childMaterial in materialGroup.Children)
				{
					viewPort = GetAbsoluteMappingViewPort(childMaterial, textureCoordinatesBounds);
					if (!viewPort.IsEmpty)
						return viewPort;
				}

				return Rect.Empty;
			}

			bool useTileRelativeOffset = false;

			var diffuseMaterial = wpfMaterial as DiffuseMaterial;
			if (diffuseMaterial != null)
			{
				var brush = diffuseMaterial.Brush;
				if (brush is SolidColorBrush)
					return Rect.Empty;

				var tileBrush = brush as TileBrush;
				if (tileBrush != null)
				{
					if (tileBrush.ViewportUnits == BrushMappingMode.RelativeToBoundingBox)
					{
						useTileRelativeOffset = true;
						viewPort = tileBrush.Viewport;
					}
					else
					{
						viewPort = tileBrush.Viewport;
						if (ViewPortIsWholeTexture(ref viewPort))
							viewPort = Rect.Empty;
					}
				}
				else if (brush is GradientBrush)
				{
					viewPort = OneViewport;
					useTileRelativeOffset = true;
				}
				else
				{
					viewPort = Rect.Empty;
				}
			}
			else
			{
				viewPort = Rect.Empty;
			}

			if (!viewPort.IsEmpty)
			{
				double x = viewPort.X;
				double y = viewPort.Y;
				double width  =  viewPort.Width;
				double height = viewPort.Height;

				// A NaN, infinite or zero size falls back to identity on that axis to avoid
				// dividing by zero.
				if (Double.IsNaN(width) || double.IsInfinity(width) || MathUtils.IsZero(width))
				{
					x = 0;
					width = 1;
				}
				else
				{
					// The viewport is inverted into an offset and a scale. For example, viewport
					// (0.5, 0, 0.25, 1) gives x = -0.5 and a width scale of 4.
					x = -x;
					width = 1/width;
				}

				if (Double.IsNaN(height) || double.IsInfinity(height) || MathUtils.IsZero(height))
				{
					y = 0;
					height = 1;
				}
				else
				{
					y = -y;
					height = 1/height;
				}

				if (useTileRelativeOffset)
				{
					double tileOffsetX = textureCoordinatesBounds.X;
					double tileOffsetY = textureCoordinatesBounds.Y;
					double tileWidth  =  textureCoordinatesBounds.Width;
					double tileHeight = textureCoordinatesBounds.Height;

					if (Double.IsNaN(tileWidth) || double.IsInfinity(tileWidth) || MathUtils.IsZero(tileWidth))
					{
						tileOffsetX = 0;
						tileWidth = 1;
					}
					if (Double.IsNaN(tileHeight) || double.IsInfinity(tileHeight) || MathUtils.IsZero(tileHeight))
					{
						tileOffsetY = 0;
						tileHeight = 1;
					}

					// Shifts and scales into the bounds. For example, x = -0.5 with tile width 2
					// and offset 1 gives -2.
					x = x * tileWidth - tileOffsetX;
					y = y * tileHeight - tileOffsetY;

					width /= tileWidth;
					height /= tileHeight;
				}

				viewPort = new Rect(x, y, width, height);

				// An identity result is reported as Empty, meaning no adjustment is needed.
				if (ViewPortIsWholeTexture(ref viewPort))
					viewPort = Rect.Empty;
			}

			return viewPort;
		}

		internal static bool MaterialHasAbsoluteMappingMode(System.Windows.Media.Media3D.Material wpfMaterial)
		{
			if (wpfMaterial == null)
				return false;

			var materialGroup = wpfMaterial as MaterialGroup;
			if (materialGroup != null)
			{
				foreach (System.Windows.Media.Media3D.Material childMaterial in materialGroup.Children)
				{
					if (MaterialHasAbsoluteMappingMode(childMaterial))
						return true;
				}

				return false;
			}


			var diffuseMaterial = wpfMaterial as DiffuseMaterial;
			if (diffuseMaterial != null)
			{
				var gradientBrush = diffuseMaterial.Brush as GradientBrush;

				return gradientBrush != null && gradientBrush.MappingMode == BrushMappingMode.Absolute;
			}

			return false;
		}

		internal static bool MaterialRequiresTileViewPort(System.Windows.Media.Media3D.Material wpfMaterial)
		{
			if (wpfMaterial == null)
				return false;

			var materialGroup = wpfMaterial as MaterialGroup;
			if (materialGroup != null)
			{
				foreach (System.Windows.Media.Media3D.Material childMaterial in materialGroup.Children)
				{
					if (MaterialRequiresTileViewPort(childMaterial))
						return true;
				}

				return false;
			}


			var diffuseMaterial = wpfMaterial as DiffuseMaterial;
			if (diffuseMaterial != null)
			{
				var tileBrush = diffuseMaterial.Brush as TileBrush;
				if (tileBrush != null)
				{
					return tileBrush.ViewportUnits == BrushMappingMode.RelativeToBoundingBox;
				}

				// GradientBrush uses tile offset
				return (diffuseMaterial.Brush is GradientBrush);
			}

			return false;
		}

		private static bool ViewPortIsWholeTexture(ref Rect viewPort)
		{
			return Math.Abs(viewPort.X) < 0.00001 &&
				   Math.Abs(viewPort.Y) < 0.00001 &&
				   Math.Abs(viewPort.Width  - 1) < 0.00001 &&
				   Math.Abs(viewPort.Height - 1) < 0.00001;
		}

		/// <summary>
		/// DefaultVisualBrushTextureSize value determines the size of the internally generated texture for brushes that are rendered to a bitmap (except GradientBrush)
		/// when the size of the rendered texture is not specified.
		/// </summary>
		public static int DefaultVisualBrushTextureSize = 512;

		/// <summary>
		/// DefaultGradientBrushTextureSize value determines the size of the internally generated texture (width and height) for the WPF GradientBrush
		/// when the size of the rendered texture is not specified.
		/// For vertical or horizontal LinearGradientBrush one dimension of the texture is set to 1.
		/// </summary>
		public static int DefaultGradientBrushTextureSize = 128;


		void Common.IDXAttributeChangedHandler.OnDXAttributeChanged(DXAttributeType attribute)
		{
			// Only a change to the render size marks the material dirty. It is rebuilt when
			// GetUsedDXMaterialInternal next returns it.
			if (attribute == DXAttributeType.CachedBitmapSize)
				IsDirty = true;
		}

		private void ReadMaterialAttributes(System.Windows.Media.Media3D.Material material)
		{
			if (_materialAttributes == null)
			{
				// The attribute collection is read and subscribed to only once. Later changes come
				// through OnDXAttributeChanged.
				_materialAttributes = material.GetDXAttributeCollection();

				if (_materialAttributes != null)
					_materialAttributes.SubscribeAttributeChanged(this);
			}

			if (_materialAttributes == null)
				ClearMaterialAttributesReferences();
		}

		// When the CachedBitmapSize attribute is removed, the rendered texture size needs to be reset
		private bool _isRenderSizeAttributeSet;

		private void ReadDXAttributeValues(System.Windows.Media.Media3D.Material material)
		{
			ReadMaterialAttributes(material);

			if (_materialAttributes == null)
				return;


			UpdateRenderedBrushTextureSize();

			if (_materialAttributes.IsValueSet(DXAttributeType.Material_EnvironmentMap))
				UpdateEnvironmentalCubeMapFromMaterialAttributes(material, _materialAttributes);
			
			if (_materialAttributes.IsValueSet(DXAttributeType.Material_ReflectionFactor))
				ReflectionFactor = ReadColor3DXAttributeValue(_materialAttributes.GetValue(DXAttributeType.Material_ReflectionFactor));
			else
				ReflectionFactor = SharpDX.Color3.White;

			if (_materialAttributes.IsValueSet(DXAttributeType.Material_ReflectionMap))
				UpdateReflectionTextureFromMaterialAttributes(material, _materialAttributes);


			// Attributes that are not set fall back to defaults on every refresh, so a removed
			// attribute stops having an effect.
			AlphaClipThreshold = _materialAttributes.GetValueOrDefault<float>(DXAttributeType.Texture_AlphaClipThreshold, 0f);
			_useAlphaToCoverage = _materialAttributes.GetValueOrDefault<bool>(DXAttributeType.Texture_UseAlphaToCoverage, false);
			_useSolidColorEffect = _materialAttributes.GetValueOrDefault<bool>(DXAttributeType.UseSolidColorEffect, false);

			// The blend state is reapplied because the alpha-to-coverage setting may have changed
			// since the texture was loaded.
			if (_loadedTexture != null && !_loadedTexture.IsDisposed)
				UpdateTextureBlendState();
		}

		private void UpdateRenderedBrushTextureSize()
		{
			if (_materialAttributes == null)
				return;

			if (_materialAttributes.IsValueSet(DXAttributeType.CachedBitmapSize))
			{
				var attributeValue = _materialAttributes.GetValue(DXAttributeType.CachedBitmapSize);
				if (attributeValue != null)
				{
					var bitmapSize = ConvertToBitmapSize(attributeValue);

					RenderedBrushTextureWidth = bitmapSize.Width;
					RenderedBrushTextureHeight = bitmapSize.Height;

					_isRenderSizeAttributeSet = true;
				}
			}
			else if (_isRenderSizeAttributeSet)
			{
				RenderedBrushTextureWidth = 0;
				RenderedBrushTextureHeight = 0;

				_isRenderSizeAttributeSet = false;
			}
		}

		private static SharpDX.Color3 ReadColor3DXAttributeValue(object attributeValue)
		{
			var value3 = attributeValue as SharpDX.Color3?;

			if (value3.HasValue)
				return value3.Value;
			
			// A single number becomes a gray color. For example, 0.5 gives (0.5, 0.5, 0.5). Other
			// types make Convert throw.
			var value1 = Convert.ToSingle(attributeValue);

			return new SharpDX.Color3(value1);
		}

		private static SharpDX.Size2 ConvertToBitmapSize(object attributeValue)
		{
			SharpDX.Size2 bitmapSize;

			if (attributeValue is SharpDX.Size2)
			{
				bitmapSize = (SharpDX.Size2)attributeValue;
			}
			else if (attributeValue is System.Windows.Size)
			{
				var size = (System.Windows.Size)attributeValue;
				// Fractions are truncated. For example, 100.9 becomes 100.
				bitmapSize = new SharpDX.Size2((int)size.Width, (int)size.Height);
			}
			else if (attributeValue is int)
			{
				int intValue = (int)attributeValue;
				bitmapSize = new SharpDX.Size2(intValue, intValue);
			}
			else if (attributeValue is double)
			{
				double doubleValue = (double)attributeValue;
				bitmapSize = new SharpDX.Size2((int)doubleValue, (int)doubleValue);
			}
			else if (attributeValue is float)
			{
				float floatValue = (float)attributeValue;
				bitmapSize = new SharpDX.Size2((int)floatValue, (int)floatValue);
			}
			else
			{
				throw new DXAttributeException(DXAttributeType.CachedBitmapSize, "Invalid type used for CachedBitmapSize DXAttributeType: allowed types are SharpDX.Size2, Size, double, float and Int32");
			}

			return bitmapSize;
		}


		/// <summary>
		/// Gets the EnvironmentalCubeMap texture.
		/// The EnvironmentalCubeMap can be set with the Material.Attributes that contains the Material_EnvironmentMap dictionary property.
		/// </summary>
		public SharpDX.Direct3D11.ShaderResourceView EnvironmentalCubeMap
		{
			get { return _environmentalCubeMap; }
			private set { _environmentalCubeMap = value; }
		}


		/// <summary>
		/// Gets the ReflectionFactor which is only used when EnvironmentalMap is assigned.
		/// The default value is SharpDX.Color3(1, 1, 1)
		/// </summary>
		public SharpDX.Color3 ReflectionFactor
		{
			get { return _reflectionFactor; }
			private set { _reflectionFactor = value; }
		}


		/// <summary>
		/// Gets the ReflectionMap texture.
		/// The ReflectionMap can be set with the Material.Attributes that contains the Material_ReflectionMap dictionary property.
		/// </summary>
		public SharpDX.Direct3D11.ShaderResourceView ReflectionMap
		{
			get
			{
				return _reflectionMap;
			}
			private set
			{
				_reflectionMap = value;
			}
		}


		private void UpdateEnvironmentalMap(DXDevice dxDevice)
		{
			UpdateEnvironmentalCubeMap();

			if (_wpfReflectionMapBitmapSource != null)
				UpdateReflectionTextureFromWpfBitmapSource(_wpfReflectionMapBitmapSource);
		}

		/// <summary>
		/// When a DXCubeMap is used to set EnvironmentalMap attribute (used to create reflection on the material) - the DXCubeMap is initialized here
		/// </summary>
		private void UpdateEnvironmentalCubeMap()
		{
			// When a DXCubeMap is added, we need to make sure it is initialized (with its ShaderResourceView) 
			if (_environmentalDXCubeMap != null)
			{
				if (!_environmentalDXCubeMap.IsInitialized && parentDXDevice != null)
					_environmentalDXCubeMap.InitializeResources(parentDXDevice);

				if (_environmentalDXCubeMap.IsInitialized)
					EnvironmentalCubeMap = _environmentalDXCubeMap.ShaderResourceView;
			}


			if (EnvironmentalCubeMap != null)
			{
				if (_environmentalMapEffect == null && parentDXDevice != null)
					_environmentalMapEffect = parentDXDevice.EffectsManager.GetEffect<Effects.EnvironmentalMapEffect>(true, true);

				Effect = _environmentalMapEffect;
			}
		}

		private void UpdateEnvironmentalCubeMapFromMaterialAttributes(System.Windows.Media.Media3D.Material material, DXAttributeCollection materialAttributes)
		{
			var environmentalMapAttributeValue = materialAttributes.GetValue(DXAttributeType.Material_EnvironmentMap);

			if (environmentalMapAttributeValue == null)
			{
				ClearEnvironmentalMap();
				return;
			}


			// The Material_EnvironmentMap attribute can be set to one of two possible data types
			// - DXCubeMap object that contain Texture and ShaderResourceView
			// - SharpDX.Direct3D11.ShaderResourceView that contains only ShaderResourceView
			var newDXCubeMap = environmentalMapAttributeValue as DXCubeMap;
			if (newDXCubeMap != null)
			{
				if (_environmentalDXCubeMap != newDXCubeMap)
				{
					// This material holds its own reference to the cube map through AddRef, and
					// releases it when the map is replaced or cleared.
					ClearEnvironmentalMap(); // Dispose existing (old) cube map

					_environmentalDXCubeMap = newDXCubeMap;
					newDXCubeMap.AddRef();
				}
			}
			else
			{
				var newEnvironmentalCubeMap = environmentalMapAttributeValue as SharpDX.Direct3D11.ShaderResourceView;

				if (newEnvironmentalCubeMap != null)
				{
					if (EnvironmentalCubeMap != newEnvironmentalCubeMap)
					{
						ClearEnvironmentalMap(); // Dispose existing (old) cube map

						EnvironmentalCubeMap = newEnvironmentalCubeMap;
					}
				}
			}
			
			UpdateEnvironmentalCubeMap();
		}

		private void UpdateReflectionTextureFromMaterialAttributes(System.Windows.Media.Media3D.Material material, DXAttributeCollection materialAttributes)
		{
			var reflectionMapAttributeValue = materialAttributes.GetValue(DXAttributeType.Material_ReflectionMap);

			if (reflectionMapAttributeValue == null)
			{
				ClearReflectionMap();
				return;
			}


			// The Material_ReflectionMap attribute can be set to one of two possible data types
			// - SharpDX.Direct3D11.ShaderResourceView (SharpDX.Direct3D11.ShaderResourceView object as an attribute value sets ReflectionTexture to this value).
			// - BitmapSource (BitmapSource is converted)
			var newReflectionTexture = reflectionMapAttributeValue as SharpDX.Direct3D11.ShaderResourceView;
			if (newReflectionTexture != null)
			{
				ClearReflectionMap();

				// A view supplied by the caller belongs to the caller.
				// _isReflectionTextureInternal stays false, so this class never disposes it.
				ReflectionMap = newReflectionTexture;
				_wpfReflectionMapBitmapSource = null;
				return;
			}


			var newWpfReflectionMapBitmapSource = reflectionMapAttributeValue as BitmapSource;
			if (newWpfReflectionMapBitmapSource == null)
				return;
			
			if (_wpfReflectionMapBitmapSource == newWpfReflectionMapBitmapSource)
				return;

			ClearReflectionMap();

			if (parentDXDevice != null)
			{
				UpdateReflectionTextureFromWpfBitmapSource(newWpfReflectionMapBitmapSource);
				_wpfReflectionMapBitmapSource = newWpfReflectionMapBitmapSource;
			}
			else
			{
				// Without a device the bitmap is kept, and UpdateEnvironmentalMap converts it
				// during initialization.
				_wpfReflectionMapBitmapSource = newWpfReflectionMapBitmapSource;
			}
		}

		private void UpdateReflectionTextureFromWpfBitmapSource(BitmapSource bitmapSource)
		{
			TextureInfo textureInfo;
			ReflectionMap = CreateTexture2D(parentDXDevice, bitmapSource, debugObjectId: Id, textureInfo: out textureInfo);

			if (ReflectionMap != null)
				_isReflectionTextureInternal = true;
		}

		private bool _isReflectionTextureInternal;


		private void ClearTextureReferences()
		{
			if (_loadedTexture != null)
			{
				_loadedTexture.Dispose();
				_loadedTexture = null;

				DiffuseTextures = null;
			}

			// Any pending pixel data is dropped as well, so a later CreateDiffuseTexture cannot
			// upload old content.
			_diffuseTexturePixelDataFromRenderedBrush = null;
			SamplerStates = null;
		}

		private void ClearMaterialAttributesReferences()
		{
			ClearEnvironmentalMap();
			ClearReflectionMap();
		}

		private void ClearEnvironmentalMap()
		{
			EnvironmentalCubeMap = null;

			if (_environmentalMapEffect != null)
			{
				_environmentalMapEffect.Dispose();
				_environmentalMapEffect = null;
			}

			if (_environmentalDXCubeMap != null)
			{
				_environmentalDXCubeMap.Dispose();
				_environmentalDXCubeMap = null;
			}
		}

		private void ClearReflectionMap()
		{
			// Only textures created by this class are disposed here.
			if (_isReflectionTextureInternal)
			{
				ReflectionMap.Dispose();
				ReflectionMap = null;

				_isReflectionTextureInternal = false;
			}
		}


		/// <summary>
		/// Returns a clone of the WPFMaterial. Returned clone does not have IsInitialized set and must be initialized.
		/// </summary>
		/// <returns>new WPFMaterial instance with material's settings.</returns>
		public override Material Clone()
		{
			var clone = (WpfMaterial)base.Clone();

			// The clone shares the texture, so it takes its own reference for its later Dispose.
			if (clone._loadedTexture != null)
				clone._loadedTexture.AddRef();

			// ConstantBuffers will be created in the InitializeResources call
			if (clone.CachedConstantBuffers != null)
				clone.CachedConstantBuffers = null;

			return clone;
		}

		/// <summary>
		/// Helper method called by base Dispose() to release managed and unmanaged resources
		/// </summary>
		/// <param name="disposing"><c>true</c> if managed resources are to be released.</param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// We must remove it from the dictionary (if it is not already replaced with new material)
					// It can happen when multiple scenes are rendered from the same WPF material and objects share this WpfMaterial

					if (Material != null && parentDXDevice != null &&
						GetUsedDXMaterialInternal(Material, parentDXDevice, returnFirstNotDisposedMaterialWithTheSameWpfMaterial: false) == this)
					{
						ClearUsedDXMaterial(Material, parentDXDevice);
					}
				
					if (_materialAttributes != null)
					{
						_materialAttributes.UnsubscribeAttributeChanged(this);
						_materialAttributes = null;
					}
				
					ClearTextureReferences();

					if (_solidColorEffect != null)
					{
						_solidColorEffect.Dispose();
						_solidColorEffect = null;
					}

					if (CachedConstantBuffers != null)
					{
						for (int i = 0; i < CachedConstantBuffers.Length; i++)
						{
							if (CachedConstantBuffers[i] != null)
								CachedConstantBuffers[i].Dispose();
						}
						
						CachedConstantBuffers = null;
					}

					ClearMaterialAttributesReferences();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}

		public override string ToString()
		{
			// The description is rebuilt only after CreateMaterial marks it dirty. Changes made
			// outside that path show up after the next rebuild.
			if (_isDescriptionDirty || string.IsNullOrEmpty(_descriptionCache))
			{
				var sb = new StringBuilder(160);
				sb.AppendFormat("WpfMaterial Id: {0}; Diffuse: #{1:X8}, Texture: {2}, HasTransparency: {3}, Alpha: {4}, EmissiveColor: #{5:X8}",
					this.Id, _diffuseColor.ToBgra(), _diffuseTextures != null || _sourceImageSource != null, _hasTransparency, _alpha, _emissiveColor.ToBgra());

				if (_specularColorSet)
					sb.AppendFormat(", Specular: #{0:X8} Power: {1:0.0}", _specularColor.ToRgba(), _specularPower);

				if (IsTwoSided)
					sb.Append(", TwoSided");

				if (_alphaClipThreshold > 0)
					sb.AppendFormat(", AlphaClipThreshold: {0}", _alphaClipThreshold);

				if (Effect != null)
					sb.Append(" | WpfMaterial.Effect: " + Effect.ToString());

				_descriptionCache = sb.ToString();
			}
			
			return _descriptionCache;
		}
	}
}
