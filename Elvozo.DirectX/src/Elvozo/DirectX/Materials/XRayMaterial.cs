using System.Globalization;
using System.Text;
using Elvozo.DirectX.Effects;
using SharpDX;


namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// XRayMaterial renders object as semi-transparent from which better handle the occlusion. This is especially useful for CAD models.
    /// <para>
    /// Original HLSL shader is from Unity collection: http://wiki.unity3d.com/index.php?title=XRay_Shader
    /// </para>
    /// </summary>
    /// 
    /// Note that this material does not inherit StandardMaterialBase because it does not show EmissiveColor
    public class XRayMaterial : Material, ITwoSidedMaterial, ITransparentMaterial, IZBufferStateMaterial
    {
        /// <summary>
        /// Effect obtained or created in OnInitializeResources and disposed together with this
        /// material.
        /// </summary>
        private XRayEffect _effect;

        private float _alpha;
        private Color3 _diffuseColor;
        private float _falloff;
        private bool _isTwoSided;

        private bool _readZBuffer;
        private bool _writeZBuffer;

        /// <summary>
        /// Gets or sets the surface transparency.
        /// </summary>
        public float Alpha
        {
            get { return _alpha; }
            set { _alpha = value; }
        }


        /// <summary>
        /// Gets or sets the diffuse color.
        /// </summary>
        public Color3 DiffuseColor
        {
            get { return _diffuseColor; }
            set { _diffuseColor = value; }
        }


        /// <summary>
        /// Gets or sets the rimpower coefficient (higher value means more transparency)
        /// </summary>
        public float Falloff
        {
            get { return _falloff; }
            set { _falloff = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the material should use back face culling or not.
        /// If this property is False then the back faces are not rendered.
        /// </summary>
        public bool IsTwoSided
        {
            get { return _isTwoSided; }
            set { _isTwoSided = value; }
        }


        /// <summary>
        /// Gets a value indicating whether this surface has any transparency.
        /// In this case it is always true.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has transparency; otherwise, <c>false</c>.
        /// </value>
        public bool HasTransparency
        {
            // Always true so the material is always treated as transparent, independent of Alpha.
            get { return true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Z buffer should be read (usually set to True) or not.
        /// <para>
        /// When using ReadZBuffer than the surface is rendered only when nothing is nearer to the camera.
        /// If this is set to False than the shape will always be rendered regardless where it is in the 3D world.
        /// </para>
        /// </summary>
        /// <seealso cref="WriteZBuffer"/>
        public bool ReadZBuffer
        {
            get { return _readZBuffer; }
            set { _readZBuffer = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Z buffer should be written (this is usually set to True).
        /// <para>
        /// When using WriteZBuffer then the current values in the ZBuffer are recorded. 
        /// In some scenarios this should be disabled (such as rendering dragged object in the DemoSceneEditor) because ther is a check that prevents redrawing the same pixel (for optimization reasons). 
        /// </para>
        /// </summary>
        /// <seealso cref="ReadZBuffer"/>
        public bool WriteZBuffer
        {
            get { return _writeZBuffer; }
            set { _writeZBuffer = value; }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="XRayMaterial"/> class.
        /// </summary>
        /// <inheritdoc />
        public XRayMaterial()
        {
            // Defaults: white, fully opaque, falloff 1, depth read and write both on.
            DiffuseColor = Color3.White;
            Alpha = 1f;
            Falloff = 1.0f;
            ReadZBuffer = true;
            WriteZBuffer = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XRayMaterial"/> class.
        /// </summary>
        /// <param name="color">The color.</param>
        /// <param name="falloff">The falloff.</param>
        public XRayMaterial(Color3 color, float falloff = 1.0f)
        {
            // Color-only constructor keeps Alpha at 1; the transparency then comes only from the
            // falloff.
            DiffuseColor = color;
            Alpha = 1.0f;
            Falloff = falloff;

            ReadZBuffer = true;
            WriteZBuffer = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XRayMaterial"/> class.
        /// </summary>
        /// <param name="color">The color.</param>
        /// <param name="alpha">The alpha.</param>
        /// <param name="falloff">The falloff.</param>
        public XRayMaterial(Color3 color, float alpha, float falloff = 1.0f)
        {
            DiffuseColor = color;
            Alpha = alpha;
            Falloff = falloff;

            ReadZBuffer = true;
            WriteZBuffer = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XRayMaterial"/> class.
        /// </summary>
        /// <param name="colorWithAlpha">Color that also defined the alpha</param>
        /// <param name="falloff">The falloff.</param>
        public XRayMaterial(Color4 colorWithAlpha, float falloff = 1.0f)
        {
            // The Color4 alpha component is taken out into Alpha; DiffuseColor keeps only RGB.
            DiffuseColor = new Color3(colorWithAlpha.Red, colorWithAlpha.Green, colorWithAlpha.Blue);
            Alpha = colorWithAlpha.Alpha;
            Falloff = falloff;

            ReadZBuffer = true;
            WriteZBuffer = true;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Reuses the device's registered XRayEffect; only if none exists is a new one created
            // and registered.
            _effect = dxDevice.EffectsManager.GetEffect<XRayEffect>(false, true);
            if (_effect == null)
            {
                _effect = new XRayEffect();
                _effect.InitializeResources(dxDevice);
                dxDevice.EffectsManager.RegisterEffect(_effect);
            }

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

            stringBuilder.AppendFormat("XRayMaterial ({0})", Id);

            if (!string.IsNullOrEmpty(Name))
                stringBuilder.Append(" '").Append(Name).Append('\'');

            // Current culture formatting; depth buffer settings are not included in this text.
            stringBuilder.AppendFormat(CultureInfo.CurrentCulture, "Diffuse: {0}, Alpha: {1}, Falloff: {2}",
                                       Material.Color3ToHex(DiffuseColor),
                                       Alpha, Falloff);

            if (IsTwoSided)
                stringBuilder.Append(", TwoSided");

            return stringBuilder.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            // Clearing _effect after Dispose makes a second Dispose call do nothing.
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
