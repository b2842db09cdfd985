using System.Linq;
using System.Text;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Serialization;
using Elvozo.Utilities;
using SharpDX;
using SharpDX.Direct3D11;
using SamplerState = SharpDX.Direct3D11.SamplerState;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// StandardMaterial is the basic Material that can be used to draw basically all geometries. StandardMaterial supports transparency, textures, and basic lighting effects.
    /// </summary>
    public class StandardMaterial : Material, IDiffuseMaterial, ITransparentMaterial, IDiffuseTextureMaterial, ISpecularMaterial, IEmissiveMaterial, ITwoSidedMaterial
    {
        #region Variables (for properties)

        // Variables from ITransparentMaterial
        private bool _hasTransparency;

        // Variables from IDiffuseMaterial
        private float _alpha;
        /// <summary>
        /// Set to black by SetDefaultValues.
        /// </summary>
        private Color3 _ambientColor;
        private Color3 _diffuseColor;
        /// <summary>
        /// The field default is false; SetDefaultValues does not touch it.
        /// </summary>
        private bool _isPreMultipliedAlpha;


        // Variables from ITextureMaterial
        private string _textureResourceName;
        /// <summary>
        /// The texture constructor stores a one-element array and does not check the view for null.
        /// </summary>
        private ShaderResourceView[] _diffuseTextures;
        private SamplerState[] _samplerStates;

        // Variables from IAlphaMaterial
        private SharpDX.Direct3D11.BlendState _textureBlendState;
        /// <summary>
        /// The field default is 0; SetDefaultValues does not set it, so ToString omits it unless it
        /// is set above 0.
        /// </summary>
        private float _alphaClipThreshold;

        // Variables from ISpecularMaterial
        private Color3 _specularColor;
        /// <summary>
        /// 0 together with black SpecularColor means no specular; see HasSpecularColor.
        /// </summary>
        private float _specularPower;

        // Variables from IEmissiveMaterial
        private Color3 _emissiveColor;
        /// <summary>
        /// The field default is false; it is not reset by SetDefaultValues.
        /// </summary>
        private bool _hasOnlyEmissiveColor;

        // Variables from ITwoSidedMaterial
        private bool _isTwoSided;

        #endregion


        #region Public Properties
        // From ITransparentMaterial

        /// <summary>
        /// Gets or sets if the material has transparency
        /// </summary>
        public bool HasTransparency
        {
            // The Color4 and Color3/alpha constructors derive this from alpha.
            get { return _hasTransparency; }
            set { _hasTransparency = value; }
        }

        /// <summary>
        /// Gets or sets the Alpha value or this material
        /// </summary>
        public float Alpha
        {
            // 1 after SetDefaultValues.
            get { return _alpha; }
            set { _alpha = value; }
        }

        /// <summary>
        /// Gets or sets the material's AmbientColor
        /// </summary>
        public Color3 AmbientColor
        {
            get { return _ambientColor; }
            set { _ambientColor = value; }
        }

        /// <summary>
        /// Gets or sets the material's DiffuseColor.
        /// </summary>
        public Color3 DiffuseColor
        {
            get { return _diffuseColor; }
            set { _diffuseColor = value; }
        }

        /// <summary>
        /// If true IsPreMultipliedAlpha determines that all the color values in the pixel shader are already multiplied with the alpha.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If this value is true then the color values are already multiplied with alpha and the already applied alpha is taken into account when the blending is set.
        /// </para>
        /// </remarks>
        public bool IsPreMultipliedAlphaColor
        {
            get { return _isPreMultipliedAlpha; }
            set { _isPreMultipliedAlpha = value; }
        }

        // From ITextureMaterial
        /// <summary>
        /// TextureResourceName defines the resource name from the assembly that holds the embedded resource
        /// It is used in the serialization/deserialization process and in the PixelGeometryModel3D - to fix the
        /// resources when the model is serialized and then deserialized inside DXEngine
        /// </summary>
        public string TextureResourceName
        {
            get { return _textureResourceName; }
            set { _textureResourceName = value; }
        }

        /// <summary>
        /// Gets an array with the texture that will be used to texture the mesh.
        /// Texture can be set with the SetTexture method.
        /// </summary>
        public ShaderResourceView[] DiffuseTextures
        {
            get { return _diffuseTextures; }
            set { _diffuseTextures = value; }
        }

        /// <summary>
        /// Gets an array with the SamplerStates that will be used when the surface is rendered.
        /// SamplerState is usually set from the TextureParameters class and can be defined with the SetTexture method.
        /// </summary>
        public SamplerState[] SamplerStates
        {
            get { return _samplerStates; }
            set { _samplerStates = value; }
        }

        // From IAlphaMaterial
        /// <summary>
        /// Gets a BlendState object that contains information about blending
        /// </summary>
        public SharpDX.Direct3D11.BlendState TextureBlendState
        {
            get { return _textureBlendState; }
            set { _textureBlendState = value; }
        }

        /// <summary>
        /// Gets the threshold for alpha value. Any texture alpha values below this threshold will be clipped.
        /// </summary>
        public float AlphaClipThreshold
        {
            get { return _alphaClipThreshold; }
            set { _alphaClipThreshold = value; }
        }


        /// <summary>
        /// Gets an indicator if the material has a specular color.
        /// </summary>
        public bool HasSpecularColor
        {
            // Either a positive power or a non-black color counts as specular, so a black color
            // with power 10 still reports true.
            get { return SpecularPower > 0 || SpecularColor != Color3.Black; }
        }


        /// <summary>
        /// Gets or sets the material's SpecularColor.
        /// </summary>
        public Color3 SpecularColor
        {
            get { return _specularColor; }
            set { _specularColor = value; }
        }

        /// <summary>
        /// Gets or sets the material's specular power.
        /// </summary>
        public float SpecularPower
        {
            get { return _specularPower; }
            set { _specularPower = value; }
        }

        /// <summary>
        /// Gets or sets the material's EmissiveColor.
        /// </summary>
        public Color3 EmissiveColor
        {
            get { return _emissiveColor; }
            set { _emissiveColor = value; }
        }

        /// <summary>
        /// When HasOnlyEmissiveColor is true then the object is rendered with EmissiveColor with full intencity (not affected by lights).
        /// </summary>
        public bool HasOnlyEmissiveColor
        {
            get { return _hasOnlyEmissiveColor; }
            set { _hasOnlyEmissiveColor = value; }
        }

        /// <summary>
        /// Gets or sets value is the ModelrDX should be rendered two sided
        /// </summary>
        public bool IsTwoSided
        {
            get { return _isTwoSided; }
            set { _isTwoSided = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Create a basic material with all lighting effects specified in @ref Elvozo::DirectX::Effects::StandardEffect.
        /// All color values are set to black (Color3.Black)
        /// </summary>
        public StandardMaterial()
        {
            // All colors black; Alpha 1; no transparency.
            SetDefaultValues();
        }


        /// <summary>
        /// Create a basic material with all lighting effects.defined in @ref Elvozo::DirectX::Effects::StandardEffect with DiffuseColoro set to the specified value.
        /// </summary>
        /// <param name="diffuseColor">diffuseColor</param>
        /// <param name="alpha">alpha</param>
        public StandardMaterial(Color3 diffuseColor, float alpha = 1)
        {
            // Defaults first so the arguments override them.
            SetDefaultValues();
            // HasTransparency is true when alpha is below 1.
            this.DiffuseColor = diffuseColor;
            this.Alpha = alpha;
            this.HasTransparency = this.Alpha < 1;
        }


        /// <summary>
        /// Create a basic material with all lighting effects.defined in @ref Elvozo::DirectX::Effects::StandardEffect with DiffuseColor and alpha set to the specified value.
        /// </summary>
        /// <param name="diffuseColorWithAlpha">diffuseColorWithAlpha</param>
        public StandardMaterial(Color4 diffuseColorWithAlpha)
        {
            SetDefaultValues();

            // The alpha channel is split out into Alpha.
            DiffuseColor = new Color3(diffuseColorWithAlpha.Red, diffuseColorWithAlpha.Green, diffuseColorWithAlpha.Blue);
            // For example, a color with alpha 0.5 gives Alpha 0.5 and HasTransparency true.
            this.Alpha = diffuseColorWithAlpha.Alpha;
            // Transparency is derived from alpha.
            this.HasTransparency = this.Alpha < 1;
        }


        /// <summary>
        /// Create a basic material with all lighting effects.defined in @ref Elvozo::DirectX::Effects::StandardEffect with DiffuseTexture set to the specified value.
        /// </summary>
        /// <param name="textureShaderResourceView">textureShaderResourceView</param>
        /// <param name="hasTransparency">hasTransparency</param>
        public StandardMaterial(ShaderResourceView textureShaderResourceView, bool hasTransparency)
        {
            // Defaults first; the lines below override color and transparency.
            SetDefaultValues();

            // White, so the texture colors appear as they are when multiplied by the diffuse
            // color.
            this.DiffuseColor    = Color3.White;
            // The view is wrapped without a null check; a null view makes a one-element array
            // holding null.
            this.DiffuseTextures = new[] { textureShaderResourceView };
            this.HasTransparency = hasTransparency;
        }

        #endregion

        /// <summary>
        /// Resets only the color, alpha and transparency values. Texture, emissive-only, two-sided,
        /// alpha-clip and premultiplied flags keep their field defaults.
        /// </summary>
        private void SetDefaultValues()
        {
            this.HasTransparency   = false;

            this.Alpha             = 1.0f;
            this.AmbientColor      = Color3.Black;
            this.DiffuseColor      = Color3.Black;
            this.SpecularColor     = Color3.Black;
            this.SpecularPower     = 0f;
            this.EmissiveColor     = Color3.Black;
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("StandardMaterial ({0})", Id);

            // An unnamed material gets no quotes in the output.
            if(!string.IsNullOrEmpty(Name))
                sb.Append(" '").Append(Name).Append('\'');

            // Uses the current culture, so decimal separators differ between locales.
            sb.AppendFormat(System.Globalization.CultureInfo.CurrentCulture,
                ", Diffuse: {0}, Texture: {1}, HasTransparency: {2}, Alpha: {3}", 
                Material.Color3ToHex(DiffuseColor),
                (DiffuseTextures != null),
                HasTransparency,
                Alpha);

            if (EmissiveColor != Color3.Black)
                sb.Append(", EmissiveColor: ").Append(Material.Color3ToHex(EmissiveColor));

            // Power is printed only when the color is non-black; a power with a black color is not
            // shown.
            if (SpecularColor != Color3.Black)
                sb.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, ", Specular: {0} Power: {1:0.0}", Material.Color3ToHex(SpecularColor), SpecularPower);

            if (IsTwoSided)
                sb.Append(", TwoSided");

            // Only thresholds above 0 are printed.
            if (AlphaClipThreshold > 0)
                sb.AppendFormat(", AlphaClipThreshold: {0}", AlphaClipThreshold);

            return sb.ToString();
        }
    }
}
