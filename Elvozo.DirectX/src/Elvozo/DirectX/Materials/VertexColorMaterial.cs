/*
 * Stores one Color4 per mesh position and uploads the array to a GPU vertex buffer exposed through
 * VertexColorsVertexBufferBinding. Colours can be set at any time. They reach the GPU through
 * Update, which runs from the PositionColors setter once a device is present and from
 * OnInitializeResources. OnInitializeResources also finds, or creates and registers, a shared
 * VertexColorEffect. Update either rewrites an existing dynamic buffer in place or releases the
 * buffer and creates a new one. Specular, transparency and two-sided settings are only stored
 * here.
 */
using System;
using System.Linq;
using System.Text;
using Elvozo.DirectX.Effects;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Materials
{
    public class VertexColorMaterial : Material, ISpecularMaterial, ITransparentMaterial, IVertexColorMaterial, ITwoSidedMaterial
    {
        private static readonly object _sharedSyncRoot = new object();
        private VertexColorEffect _vertexColorEffect;

        /// <summary>
        /// Source colours; null or empty means no vertex buffer exists.
        /// </summary>
        private Color4[] _positionColors;
        private Buffer _vertexColorsBuffer;
        /// <summary>
        /// Element count and dynamic flag of the current buffer. Update compares them with the new
        /// data to decide whether the buffer can be overwritten in place.
        /// </summary>
        private int _vertexColorsBufferElementsCount;
        private bool _vertexColorBufferIsDynamic;

        private bool _hasSpecularColor;
        private Color3 _specularColor;
        private float _specularPower;

        private bool _hasTransparency;
        private bool _createDynamicBuffer;

        private bool _isTwoSided;

        public bool HasSpecularColor
        {
            get { return _hasSpecularColor; }
            set { _hasSpecularColor = value; }
        }

        public Color3 SpecularColor
        {
            get { return _specularColor; }
            set { _specularColor = value; }
        }

        public float SpecularPower
        {
            get { return _specularPower; }
            set { _specularPower = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the objects with this material have a transparency.
        /// </summary>
        public bool HasTransparency
        {
            get { return _hasTransparency; }
            set { _hasTransparency = value; }
        }


        /// <summary>
        /// Gets or sets a value that indicates whether the material creates a dynamic vertex buffer
        /// </summary>
        public bool CreateDynamicBuffer
        {
            get { return _createDynamicBuffer; }
            set { _createDynamicBuffer = value; }
        }

        public bool IsTwoSided
        {
            get { return _isTwoSided; }
            set { _isTwoSided = value; }
        }


        /// <summary>
        /// Gets or sets the colors for each position of the mesh
        /// </summary>
        public Color4[] PositionColors
        {
            get { return _positionColors; }
            set
            {
                _positionColors = value;

                // Before a device is present the colours are only stored, because Update would
                // throw here. OnInitializeResources uploads them later.
                if (parentDXDevice != null)
                    Update();
            }
        }

        public VertexBufferBinding VertexColorsVertexBufferBinding { get; private set; }

        public VertexColorMaterial()
        {
            // Defaults are no specular highlight, a black specular colour and zero power.
            HasSpecularColor = false;
            SpecularColor = Color3.Black;
            SpecularPower = 0;
        }

        public VertexColorMaterial(Color4[] positionColors)
            : this()
        {
            PositionColors = positionColors;
        }
        
        public void Update()
        {
            if (parentDXDevice == null)
                throw new DXEngineException("Cannot call Update before the VertexColorsMaterial is initialized.");

            // Null or empty colours free the buffer and clear the binding instead of creating a
            // zero-sized buffer.
            if (_positionColors == null || _positionColors.Length == 0)
            {
                DX_ReleaseUnmanagedResources();
                return;
            }

            int vertexCount = _positionColors.Length;

            // An in-place rewrite needs all four conditions: dynamic requested, the current buffer
            // created dynamic and therefore CPU-writable, a buffer present, and an unchanged count
            // so the mapped size matches. Toggling CreateDynamicBuffer either way forces the
            // buffer to be recreated.
            if (CreateDynamicBuffer && 
                _vertexColorBufferIsDynamic && 
                _vertexColorsBuffer != null &&
                _vertexColorsBufferElementsCount == vertexCount)
            {
                // If the CreateDynamicBuffer is already set and the existing buffer has the same elements count, we can just update the existing buffer because it is a dynamic buffer.
                DeviceContext context = parentDXDevice.ImmediateContext;

                DataStream dataStream;
                // WriteDiscard throws away the previous contents, so the whole array is written
                // again on every update.
                context.MapSubresource(_vertexColorsBuffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);
                dataStream.WriteRange(_positionColors);
                context.UnmapSubresource(_vertexColorsBuffer, 0);

                return;
            }

            DX_ReleaseUnmanagedResources();

            // The size is 16 bytes per Color4, so 1000 colours give 16000 bytes. A non-dynamic
            // buffer is immutable with no CPU access, so later changes to it always go through
            // recreation.
            _vertexColorsBuffer = Buffer.Create(parentDXDevice.Device, BindFlags.VertexBuffer, _positionColors,
                SharpDX.Utilities.SizeOf<Color4>() * vertexCount,
                CreateDynamicBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
                CreateDynamicBuffer ? CpuAccessFlags.Write : CpuAccessFlags.None,
                ResourceOptionFlags.None,
                SharpDX.Utilities.SizeOf<Color4>());

            // Recorded for the in-place check in the next Update.
            _vertexColorsBufferElementsCount = vertexCount;
            _vertexColorBufferIsDynamic = CreateDynamicBuffer;

            // Stride of one Color4 and offset zero.
            VertexColorsVertexBufferBinding = new VertexBufferBinding(_vertexColorsBuffer, SharpDX.Utilities.SizeOf<Color4>(), 0);

            if (parentDXDevice.IsDebugDevice)
                _vertexColorsBuffer.DebugName = (Name ?? "VertexColorsMaterial") + "-VertexBuffer";
        }


        protected override bool OnEffectChanged(Effect oldEffect, Effect newEffect)
        {
            // The 'as' test also accepts types derived from VertexColorEffect. Any other effect is
            // refused with a logged warning.
            if (newEffect as VertexColorEffect != null)
                return true;

            DXEngineLogger.WarnWithId(_sharedSyncRoot, this.Id, "VertexColorsMaterial's effect change prevented because the new effect was not of VertexColorEffect type.");
            return false;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Reuses a registered VertexColorEffect when one exists. Otherwise it creates,
            // initializes and registers a new one itself, because GetEffect is told not to create
            // one.
            _vertexColorEffect = dxDevice.EffectsManager.GetEffect<VertexColorEffect>(createNewEffectInstanceIfNotFound: false, exactlyMatchType: true);
            if (_vertexColorEffect == null)
            {
                _vertexColorEffect = new VertexColorEffect();
                _vertexColorEffect.InitializeResources(dxDevice);

                // EffectsManager holds a reference to the effect.
                dxDevice.EffectsManager.RegisterEffect(_vertexColorEffect);
            }

            this.Effect = _vertexColorEffect;
            // Uploads any colours set before the device was available.
            Update();
        }        

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            // For example, a two-sided material named 'Box' with 8 colours prints as
            // VertexColorMaterial (id) 'Box' PositionColors.Count: 8, TwoSided.
            stringBuilder.AppendFormat("VertexColorMaterial ({0})", this.Id);

            if (!string.IsNullOrEmpty(this.Name))
                stringBuilder.Append(" '").Append(this.Name).Append('\'');

            stringBuilder.Append(" PositionColors");
            if (_positionColors == null)
            {
                stringBuilder.Append(": <null>");
            }
            else
            {
                stringBuilder.Append(".Count: ").Append(_positionColors.Length);
            }

            // Specular details appear only when specular is enabled and the colour is not black.
            if (this.HasSpecularColor && this.SpecularColor != Color3.Black)
                stringBuilder.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, ", Specular: {0} Power: {1:0.0}", Material.Color3ToHex(SpecularColor), SpecularPower);

            if (HasTransparency)
                stringBuilder.Append(", HasTransparency");

            if (IsTwoSided)
                stringBuilder.Append(", TwoSided");

            return stringBuilder.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The buffer and the effect reference are released only on explicit disposal, after
            // the base cleanup.
            if (disposing)
            {
                DX_ReleaseUnmanagedResources();

                if (_vertexColorEffect != null)
                {
                    _vertexColorEffect.Dispose();
                    _vertexColorEffect = null;
                }
            }
        }

        private void DX_ReleaseUnmanagedResources()
        {
            DisposeHelper.DisposeAndNullify(ref _vertexColorsBuffer);

            _vertexColorsBufferElementsCount = 0;

            // A default binding replaces the old one so nothing still points at the disposed
            // buffer. The dynamic flag is left unchanged, but the in-place path also requires a
            // non-null buffer.
            VertexColorsVertexBufferBinding = new VertexBufferBinding();
        }
    }
}
