using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Effects;
using SharpDX;
using Material = Elvozo.DirectX.Material;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// Class that is used to define color lines where color and thickness are base on the values (Color and Thickness property) from WPF 3D GeometryModel.
    /// </summary>
    public class ModelColorLineMaterial : Material, ILineMaterial
    {
        /// <summary>
        /// When WpfModel is frozen, this field is set to true and the color is saved to _frozenColor
        /// </summary>
        private bool _isWpfModelFrozen;

        /// <summary>
        /// Holds a color of a frozen GeometryModel3D
        /// The _isWpfModelFrozen is then set to true and this color is returned by LineColor property.
        /// </summary>
        private Color4 _frozenColor;

        /// <summary>
        /// Gets the color that is taken from the WPF Model's Material or BackMaterial.
        /// Returns DefaultLineColor when no material is found.
        /// </summary>
        public Color4 LineColor
        {
            get
            {
                // A frozen model cannot change, so the colour is computed once in the constructor.
                // An unfrozen model's material can change at any time, so its colour is looked up
                // on every read.
                if (_isWpfModelFrozen)
                    return _frozenColor;

                // This is evaluated on each access, so material edits on an unfrozen model show up
                // immediately. DefaultLineColor is used when no material colour can be determined.
                return DXWireframeHelper.GetMaterialColor(GetModelMaterial(), DefaultLineColor);
            }
        }

        private float _lineThickness;
        /// <summary>
        /// Gets or sets the line thickness in pixels.
        /// </summary>
        public float LineThickness
        {
            get { return _lineThickness; }
            set { _lineThickness = value; }
        }

        private bool _readZBuffer;
        /// <summary>
        /// When true, the line are drawn on screen by considering other objects from the scene (by using the Z value to perform depth test)
        /// </summary>
        public bool ReadZBuffer
        {
            get { return _readZBuffer; }
            set { _readZBuffer = value; }
        }

        private bool _writeZBuffer;
        /// <summary>
        /// When true, the line are drawn to the ZBuffer (by using the Z value) - this value influences rendering of other objects
        /// </summary>
        public bool WriteZBuffer
        {
            get { return _writeZBuffer; }
            set { _writeZBuffer = value; }
        }

        private float _depthBias;
        /// <summary>
        /// Gets or sets the depth bias that will be added to computed z-value.
        /// </summary>
        public float DepthBias
        {
            get { return _depthBias; }
            set { _depthBias = value; }
        }

        private float _dynamicDepthBiasFactor;
        /// <summary>
        /// Gets or sets the dynamic DepthBias factor for this line. When set to value that is different from 0, the line will be moved to camera for the value multiplied by camera zoom distance.
        /// </summary>
        public float DynamicDepthBiasFactor
        {
            get { return _dynamicDepthBiasFactor; }
            set { _dynamicDepthBiasFactor = value; }
        }

        private Color4 _defaultLineColor;
        /// <summary>
        /// Default color that will be used when LineColor cannot be determined.
        /// </summary>
        public Color4 DefaultLineColor
        {
            get { return _defaultLineColor; }
            set { _defaultLineColor = value; }
        }
        
        /// <summary>
        /// Gets or sets the WpfModel3D with lines that will ne generated.
        /// </summary>
        public GeometryModel3D WpfModel { get; private set; }


        /// <summary>
        /// ModelColorLineMaterial constructor
        /// </summary>
        /// <param name="wpfModel">WPF GeometryModel3D for which the LineRenderer will create lines.</param>
        /// <param name="defaultLineColor">Lines color when color is not specified in the model.</param>
        public ModelColorLineMaterial(GeometryModel3D wpfModel, Color4 defaultLineColor)
        {
            // GetModelMaterial dereferences WpfModel without a check, so a null model is rejected
            // up front.
            if (wpfModel == null) throw new ArgumentNullException("wpfModel");

            WpfModel = wpfModel;

            // This must be set before the frozen colour is computed because that computation uses
            // it as the fallback.
            DefaultLineColor = defaultLineColor;

            // The frozen state is checked only here. A model frozen after construction is still
            // read on every access, which still returns its current colour.
            if (wpfModel.IsFrozen)
            {
                var wpfMaterial = GetModelMaterial();

                _isWpfModelFrozen = true;
                _frozenColor = DXWireframeHelper.GetMaterialColor(wpfMaterial, DefaultLineColor);
            }
        }

        private System.Windows.Media.Media3D.Material GetModelMaterial()
        {
            // The front Material takes precedence. BackMaterial is used only when Material is
            // null, and both may be null.
            if (WpfModel.Material != null)
                return WpfModel.Material;

            return WpfModel.BackMaterial;
        }
    }
}
