using System;
using Elvozo.DirectX.Effects;
using SharpDX;
using SharpDX.Direct3D;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// LineMaterial is used to display thick lines. Their color can be specified with LineColor property and their thickness with the LineThickness property.
    /// By default lines are rendered as straight lines.
    /// </summary>
    public class LineMaterial : Material, ILineMaterial, IZBufferStateMaterial, IPolyLine, ILinePattern, ILineRenderingTechnique
    {
        /// <summary>
        /// Gets or sets the default angle (in degrees) of showing arrows.
        /// The default value is 15 degrees.
        /// </summary>
        public static float LineArrowAngle
        {
            // Shared by every LineMaterial; a change affects all line materials.
            get { return _lineArrowAngle; }
            set
            {
                _lineArrowAngle = value;
                // The cotangent is cached so it is not recomputed per line. Example: 15 degrees
                // gives 1 / tan(0.2618) = 3.732. 0 degrees makes tan 0 and the result infinite.
                arrowCotangent = 1f / (float)Math.Tan(_lineArrowAngle * Math.PI / 180.0);
            }
        }


        /// <summary>
        /// Gets or sets the maximum length of arrows to thickness ratio (relative to the line length). 
        /// When an arrow gets larger than this value, then the value is limited to this value.
        /// Default value is 0.333.
        /// </summary>
        public static float MaxLineArrowLength
        {
            // Static and shared by all LineMaterial instances.
            get { return _maxLineArrowLength; }
            set
            {
                // Stored without range checking.
                _maxLineArrowLength = value;
            }
        }


        /// <summary>
        /// Gets or sets the color of this line.
        /// The default value is Color4.Black.
        /// </summary>
        public Color4 LineColor
        {
            // Alpha below 1 sends the geometry to the transparent queue.
            get { return _lineColor; }
            set { _lineColor = value; }
        }

        /// <summary>
        /// Gets or sets the pixel thickness of this line.
        /// The default value is 1.
        /// </summary>
        public float LineThickness
        {
            // Screen pixels, per the constructor parameter docs.
            get { return _lineThickness; }
            set { _lineThickness = value; }
        }

        /// <summary>
        /// Gets or sets information if the rendered geometry should read from the Z buffer when it is rendered.
        /// The default value is true.
        /// </summary>
        public bool ReadZBuffer
        {
            get { return _readZBuffer; }
            set { _readZBuffer = value; }
        }

        /// <summary>
        /// Gets or sets information if the rendered geometry should write to the Z buffer when it is rendered.
        /// The default value is true.
        /// </summary>
        public bool WriteZBuffer
        {
            get { return _writeZBuffer; }
            set { _writeZBuffer = value; }
        }

        /// <summary>
        /// Gets or sets DepthBias that is used in the rasterizer state to move the geometry more towards the camera - use this to fix the Z-buffer fighting when two geometries share the same location.
        /// The default value is 0.
        /// </summary>
        public float DepthBias
        {
            // The constructor sets this to 0 explicitly; _dynamicDepthBiasFactor relies on the
            // field default 0.
            get { return _depthBias; }
            set { _depthBias = value; }
        }

        /// <summary>
        /// Gets or sets DynamicDepthBiasFactor. This is multiplied with the distance from the camera and added to DepthBias - use this to fix the Z fighting in large scenes.
        /// The default value is 0.
        /// </summary>
        public float DynamicDepthBiasFactor
        {
            get { return _dynamicDepthBiasFactor; }
            set { _dynamicDepthBiasFactor = value; }
        }


        /// <summary>
        /// Gets or sets if the LineGeometryModel3D is used to create Polyline.
        /// </summary>
        public bool IsPolyLine
        {
            // Set to false by the constructor.
            get { return _isPolyLine; }
            set { _isPolyLine = value; }
        }

        /// <summary>
        /// Gets or sets the MiterLimit value (available only when IsPolyLine = true).
        /// The default value is DefaultMiterLimit (2).
        /// </summary>
        public float MiterLimit
        {
            // Copied from the static DefaultMiterLimit when the instance is created; later changes
            // to the default do not affect existing materials.
            get { return _miterLimit; }
            set { _miterLimit = value; }
        }

        /// <summary>
        /// Gets or sets the line pattern as an unsigned integer.
        /// To create a continuous line set this value to 0xFFFF.
        /// </summary>
        public int LinePattern
        {
            // 0xFFFF sets all 16 low bits, which gives a continuous line. This is the constructor
            // default.
            get { return _linePattern; }
            set { _linePattern = value; }
        }

        /// <summary>
        /// Gets or sets the scale (size) of one segment of the line when the LinePattern is not a continuous line.
        /// The valid values are >= 0. To create a dotted line you get better result if you set the value to LineThickness (or at least to 2).
        /// </summary>
        public float LinePatternScale
        {
            // The constructor default is 1. The ">= 0" rule is not enforced here.
            get { return _linePatternScale; }
            set { _linePatternScale = value; }
        }

        /// <summary>
        /// Gets or sets the offset for pattern rendering. This can be used to simulate animation when the line is not a continuous line.
        /// </summary>
        public float LinePatternOffset
        {
            // Changing this over time shifts the pattern along the line.
            get { return _linePatternOffset; }
            set { _linePatternOffset = value; }
        }

        /// <summary>
        /// If nullable value UseGeometryShaderFor3DLines is null then the value is defined by DXScene.UseGeometryShaderFor3DLines property that is set when creating the DXScene.
        /// If UseGeometryShaderFor3DLines is true then geometryShader is used for drawing thick 3D lines.
        /// If UseGeometryShaderFor3DLines is false then traditional 3D line drawing with triangles is used.
        /// The default value is null.
        /// </summary>
        public bool? UseGeometryShaderFor3DLines
        {
            // Null means the DXScene setting decides.
            get { return _useGeometryShaderFor3DLines; }
            set { _useGeometryShaderFor3DLines = value; }
        }

        /// <summary>
        /// If nullable value RenderAntialiased3DLines is null then the value is defined by DXScene.RenderAntialiased3DLines property that is set when creating the DXScene.
        /// The default value is null.
        /// </summary>
        public bool? RenderAntialiased3DLines
        {
            // Null means the DXScene setting decides.
            get { return _renderAntialiased3DLines; }
            set { _renderAntialiased3DLines = value; }
        }



        /// <summary>
        /// Reporting object for WarnWithId; it stays null.
        /// </summary>
        private readonly static object _reportHelper = null;

        /// <summary>
        /// Gets or sets the value to the maximum limit of the miter extent (as a ratio).
        /// A default value of 2 prevents miters extending more than 2x the thickness from the point.
        /// </summary>
        public static float DefaultMiterLimit = 2.0f; // default value is 2

        /// <summary>
        /// Precomputed for the default 15 degrees so it is valid before LineArrowAngle is ever set.
        /// It must be kept in step with _lineArrowAngle.
        /// </summary>
        internal static float arrowCotangent = 3.732051f; // 1 / Math.Tan(LineArrowAngle * Math.PI / 180.0)
        /// <summary>
        /// Changing this initializer without arrowCotangent would leave the two out of step until
        /// the LineArrowAngle setter runs.
        /// </summary>
        private static float _lineArrowAngle               = 15f;
        /// <summary>
        /// The arrow length is capped at this fraction of the line length.
        /// </summary>
        private static float _maxLineArrowLength           = 0.333f;

        #region Private Variables

        /// <summary>
        /// Shared effect from EffectsManager, but it is disposed in Dispose.
        /// </summary>
        private Elvozo.DirectX.Effects.ThickLineEffect _thickLineEffect;

        private Color4 _lineColor;
        private float _lineThickness;
        private bool _readZBuffer;
        private bool _writeZBuffer;
        private float _depthBias;
        private float _dynamicDepthBiasFactor;

        private bool _isPolyLine;
        private float _miterLimit;
        /// <summary>
        /// A bit mask held in an int; only the low 16 bits are used by the 0xFFFF default.
        /// </summary>
        private int _linePattern;
        private float _linePatternScale;
        private float _linePatternOffset;

        /// <summary>
        /// Tri-state: null means DXScene decides.
        /// </summary>
        private bool? _useGeometryShaderFor3DLines;
        private bool? _renderAntialiased3DLines;
        #endregion


        /// <summary>
        /// Initializes a new instance of the <see cref="LineMaterial"/> class.
        /// </summary>
        public LineMaterial()
            : this(Color4.Black, 1f)
        {

        }


        /// <summary>
        /// Initializes a new instance of the <see cref="LineMaterial" /> class and specifies the LineColor and LineThickness.
        /// </summary>
        /// <param name="lineColor">The specified LineColor.</param>
        /// <param name="lineThickness">Thickness of the line in pixels</param>
        public LineMaterial(Color4 lineColor, float lineThickness)
        {
            // The default constructor passes Black and 1.
            LineColor     = lineColor;
            LineThickness = lineThickness;

            // We assume that we want to read and write Z buffer values
            ReadZBuffer  = true;
            WriteZBuffer = true;

            // Set default values
            DepthBias = 0f;

            // A continuous line.
            LinePattern = ThickLineEffect.NoPatternLinePattern;
            LinePatternScale  = 1.0f;
            LinePatternOffset = 0f;

            IsPolyLine = false;
            // Reads the static value at construction time.
            MiterLimit = DefaultMiterLimit;
        }

        /// <summary>
        /// OnEffectChanged is called when Effect should be changed.
        /// This method return true if effect change was successful.
        /// If it retursn false then the new effect is not compatible with current DXMaterial (e.g. it is not of specific type)
        /// </summary>
        /// <param name="oldEffect">oldEffect</param>
        /// <param name="newEffect">newDXEffect</param>
        /// <returns>true if effect can be changed or false if not.</returns>
        protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
        {
            // Only ThickLineEffect can render this material.
            if (newEffect is ThickLineEffect)
                return true;

            // The change is refused and logged; the previous effect is kept.
            DXEngineLogger.WarnWithId(_reportHelper, this.Id, "LineMaterial's effect change prevented because the new effect was not of ThickLineEffect type.");
            return false;
        }

        /// <summary>
        /// OnInitializeResources is called from Initialize method after base Initialize was called.
        /// </summary>
        /// <param name="dxDevice">dxDevice</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // A ThickLineEffect already registered on the device is reused.
            _thickLineEffect = dxDevice.EffectsManager.GetEffect<ThickLineEffect>(false, true);
            if (_thickLineEffect == null)
            {
                // Effect was not found in the effect manager - create a new one
                _thickLineEffect = new ThickLineEffect();
                // Initialized before registration.
                _thickLineEffect.InitializeResources(dxDevice);

                // It the engine's responsability to dispose the effect
                dxDevice.EffectsManager.RegisterEffect(_thickLineEffect);
            }

            // Unlike PixelMaterial, no per-vertex buffers need creating.
            Effect = _thickLineEffect;
        }

        /// <summary>
        /// Returns the RenderingQueue to which the geometry that is using this material should be rendered to.
        /// </summary>
        /// <remarks>
        /// This method is called when the Material's parent GeometryModel3D is queued to be added to the scene - e.g. by calling AddGeometryModelToRenderingQueue method.
        /// 
        /// The RenderingQueue defined by the GetDefaultRenderingQueue is set to geomteryModel.DefaultRenderingQueue (this is used when the scene's parentDXView.UseRenderingQueues property is set to true).
        /// </remarks>
        /// <param name="parentDXScene">parent Dx Scene</param>
        /// <returns>RenderingQueue</returns>
        public override RenderingQueue GetDefaultRenderingQueue(DXScene parentDXScene)
        {
            // Only LineColor's alpha decides transparency.
            if (LineColor.Alpha < 1)
                return parentDXScene.TransparentRenderingQueue;
            else
                return parentDXScene.LineGeometryRenderingQueue;
        }

        /// <summary>
        /// Returns a clone of the LineMaterial. The clone shares the ThickLineEffect and disposes it in its Dispose, so it takes its own reference.
        /// </summary>
        /// <returns>new LineMaterial instance with material's settings.</returns>
        public override Material Clone()
        {
            var clone = (LineMaterial)base.Clone();

            if (clone._thickLineEffect != null)
                clone._thickLineEffect.AddRef();

            return clone;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // The effect is released only on the managed path.
            base.Dispose(disposing);

            if (disposing)
            {
                if (_thickLineEffect != null)
                {
                    // Disposes the effect even if it was taken from the shared manager.
                    _thickLineEffect.Dispose();
                    _thickLineEffect = null;
                }
            }
        }


        /// <summary>
        /// ToString
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            // Name may be null; it is printed as empty.
            return string.Format("LineMaterial ({0}) '{1}': LineColor: {2}, LineThickness: {3}, DepthBias: {4}, ReadZBuffer: {5}, WriteZBuffer: {6}",
                Id,
                (Name ?? ""),
                Material.Color4ToHex(LineColor),
                LineThickness,
                DepthBias,
                ReadZBuffer,
                WriteZBuffer    
                );
        }
    }
}
