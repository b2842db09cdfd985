using Elvozo.DirectX.Materials;
using SharpDX;

namespace Elvozo.DirectX.Effects
{
    /// <summary>
    /// ModelColorLineEffect is a <see cref="ThickLineEffect"/> that renders the lines of a model (for example a wireframe)
    /// with the color of the model's material (diffuse color); DefaultLineColor is used when the material has no diffuse color.
    /// The line thickness, depth bias and depth buffer reading are defined by the properties of this effect.
    /// </summary>
    public class ModelColorLineEffect : ThickLineEffect
    {
        /// <summary>
        /// ModelColorLineEffect name
        /// </summary>
        public new const string EffectName = "ModelColorLineEffect";

        private readonly LineMaterial _lineSettings;

        /// <summary>
        /// Gets or sets the thickness of the lines.
        /// </summary>
        public float LineThickness { get; set; }

        /// <summary>
        /// Gets or sets the color of the lines that is used when the material does not define a diffuse color.
        /// </summary>
        public Color4 DefaultLineColor { get; set; }

        /// <summary>
        /// Gets or sets the depth bias of the lines.
        /// </summary>
        public float DepthBias { get; set; }

        /// <summary>
        /// Gets or sets the factor that increases the depth bias with the distance from the camera.
        /// </summary>
        public float DynamicDepthBiasFactor { get; set; }

        /// <summary>
        /// Gets or sets a boolean that specifies if the depth buffer is read (when false the lines are rendered over other objects).
        /// </summary>
        public bool ReadZBuffer { get; set; }

        /// <summary>
        /// Initializes a new instance of the ModelColorLineEffect class.
        /// </summary>
        public ModelColorLineEffect()
            : base(EffectName)
        {
            LineThickness = 1;
            DefaultLineColor = Color4.Black;
            ReadZBuffer = true;

            _lineSettings = new LineMaterial();
        }

        /// <summary>
        /// Renders the lines with the color from the model's material and the line settings from this effect.
        /// </summary>
        public override void ApplyMaterial(Material material, RenderablePrimitiveBase renderableGeometry)
        {
            var diffuseMaterial = material as IDiffuseMaterial;
            if (diffuseMaterial != null)
                _lineSettings.LineColor = new Color4(diffuseMaterial.DiffuseColor, diffuseMaterial.Alpha);
            else
                _lineSettings.LineColor = DefaultLineColor;

            _lineSettings.LineThickness = LineThickness;
            _lineSettings.DepthBias = DepthBias;
            _lineSettings.DynamicDepthBiasFactor = DynamicDepthBiasFactor;
            _lineSettings.ReadZBuffer = ReadZBuffer;

            base.ApplyMaterial(_lineSettings, renderableGeometry);
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _lineSettings.Dispose();

            base.Dispose(disposing);
        }
    }
}
