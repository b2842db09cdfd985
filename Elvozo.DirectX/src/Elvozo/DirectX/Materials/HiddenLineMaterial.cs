using System;
using Elvozo.DirectX.Effects;
using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// HiddenLineMaterial is used to render only the hidden parts of lines with configurable thickness. The lines can also be dashed.
    /// </summary>
    /// <seealso cref="ILineMaterial" />
    public class HiddenLineMaterial : Material, ILineMaterial, IPolyLine, ILinePattern, IHiddenLineMaterial
    {
        /// <summary>
        /// Logger handle used for warnings; it is not assigned in this class.
        /// </summary>
        private static readonly object myLog;

        /// <summary>
        /// Shared thick-line effect; the material only renders hidden line parts, as
        /// IsRenderingOnlyHiddenLines reports.
        /// </summary>
        private ThickLineEffect _effect;

        private Color4 _lineColor;
        private float _lineThickness;
        private float _depthBias;
        private float _dynamicDepthBiasFactor;

        private bool _isPolyLine;
        private float _miterLimit;

        private int _linePattern;
        private float _linePatternScale;
        private float _linePatternOffset;


        /// <summary>
        /// Gets or sets the color of the line.
        /// </summary>
        /// <value>
        /// The color of the line.
        /// </value>
        public Color4 LineColor
        {
            get { return _lineColor; }
            set { _lineColor = value; }
        }


        /// <summary>
        /// Gets or sets the line thickness (in pixels).
        /// </summary>
        /// <value>
        /// The line thickness (in pixels).
        /// </value>
        public float LineThickness
        {
            get { return _lineThickness; }
            set { _lineThickness = value; }
        }


        /// <summary>
        /// Gets or sets the depth bias (used to pull the pixels closer (lower depth) to prevent z-buffer intersection when lines lay on immediately on surfaces (for example axis lines).
        /// <para>
        /// DepthBias is very small number (for example: 0.000002f).
        /// </para>
        /// </summary>
        /// <value>
        /// The depth bias.
        /// </value>
        public float DepthBias
        {
            get { return _depthBias; }
            set { _depthBias = value; }
        }


        /// <summary>
        /// Gets or sets the dynamic depth bias factor. For line segments that are further away the depth bias is smaller (and the pixels are moved nearer).
        /// </summary>
        public float DynamicDepthBiasFactor
        {
            get { return _dynamicDepthBiasFactor; }
            set { _dynamicDepthBiasFactor = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether this instance is poly line.
        /// If it is true than points are specified in correct order and there are no gaps between points and the rendering algorithm can optimize joints rendering.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is poly line; otherwise, <c>false</c>.
        /// </value>
        public bool IsPolyLine
        {
            get { return _isPolyLine; }
            set { _isPolyLine = value; }
        }


        /// <summary>
        /// Gets or sets the miter limit.
        /// </summary>
        /// <value>
        /// The miter limit.
        /// </value>
        public float MiterLimit
        {
            get { return _miterLimit; }
            set { _miterLimit = value; }
        }


        /// <summary>
        /// Gets or sets the line pattern (4x4 pixels where each pixel is 4-bit) - this could be used to defined different dashed lines.
        /// </summary>
        /// <value>
        /// The line pattern.
        /// </value>
        /// <seealso cref="Elvozo.DirectX.Materials.ILinePattern"/>
        public int LinePattern
        {
            get { return _linePattern; }
            set { _linePattern = value; }
        }


        /// <summary>
        /// Gets or sets the line pattern scale.
        /// </summary>
        /// <value>
        /// The line pattern scale.
        /// </value>
        public float LinePatternScale
        {
            get { return _linePatternScale; }
            set { _linePatternScale = value; }
        }


        /// <summary>
        /// Gets or sets the line pattern offset.
        /// </summary>
        /// <value>
        /// The line pattern offset.
        /// </value>
        public float LinePatternOffset
        {
            get { return _linePatternOffset; }
            set { _linePatternOffset = value; }
        }


        /// <summary>
        /// Gets a value indicating whether this instance is rendering only hidden lines.
        /// </summary>
        public bool IsRenderingOnlyHiddenLines
        {
            // Always true; this marks the material as rendering only hidden line parts.
            get { return true; }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="HiddenLineMaterial"/> class.
        /// </summary>
        /// <inheritdoc />
        public HiddenLineMaterial()
            : this(Color4.Black, 1.0f)
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="HiddenLineMaterial"/> class.
        /// </summary>
        /// <param name="lineColor">Color of the line.</param>
        /// <param name="lineThickness">The line thickness.</param>
        public HiddenLineMaterial(Color4 lineColor, float lineThickness)
        {
            // A zero depth bias means lines are not pulled towards the camera unless DepthBias is
            // set later.
            LineColor = lineColor;
            LineThickness = lineThickness;
            DepthBias = 0.00f;

            // 0xFFFF sets all 16 pattern bits, which gives a solid line.
            LinePattern = ThickLineEffect.NoPatternLinePattern;
            LinePatternScale = 1.0f;
            LinePatternOffset = 0;

            IsPolyLine = false;
            

            // Uses the same miter limit as LineMaterial so joints look the same across line
            // materials.
            MiterLimit = LineMaterial.DefaultMiterLimit;
        }


        /// <summary>
        /// Only ThickLineEffect is accepted; any other effect is refused and a warning is logged.
        /// </summary>
        protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
        {
            if (newEffect is ThickLineEffect)
            {
                // Return True to allow change of effect
                return true;
            }

            // Prevent change of effect
            DXEngineLogger.WarnWithId(myLog, Id, "LineMaterial's effect change prevented because the new effect was not of ThickLineEffect type.");
            return false;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Reuses the device's registered ThickLineEffect; only if none exists is a new one
            // created and registered.
            _effect = dxDevice.EffectsManager.GetEffect<ThickLineEffect>(false, true);
            if (_effect == null)
            {
                _effect = new ThickLineEffect();
                _effect.InitializeResources(dxDevice);
                dxDevice.EffectsManager.RegisterEffect(_effect);
            }

            Effect = _effect;
        }


        /// <summary>
        /// Only LineColor alpha decides transparency; for example an alpha of 0.5 sends the lines
        /// to the transparent queue.
        /// </summary>
        public override RenderingQueue GetDefaultRenderingQueue(DXScene parentDXScene)
        {
            // If material has color with alpha then it should be rendered by using transparent rendering queue
            if (LineColor.Alpha < 1)
                return parentDXScene.TransparentRenderingQueue;

            return parentDXScene.LineGeometryRenderingQueue;
        }


        protected override void Dispose(bool disposing)
        {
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

        public override string ToString()
        {
            // The color is written as 8 hex digits of the BGRA value.
            return String.Format("HiddenLineMaterial: LineColor: #{0:X8}, LineThickness: {1}, DepthBias: {2}", LineColor.ToBgra(), LineThickness, DepthBias);
        }
    }
}
