using System;
using System.Text;
using Elvozo.DirectX.Effects;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// PositionColoredLineMaterial contains a set of position colors and applies them on the lines that reference this material.
    /// </summary>
    public class PositionColoredLineMaterial : LineMaterial, IVertexColorMaterial, ITransparentMaterial
	{
		/// <summary>
		/// Logger handle field; it is not assigned in this class.
		/// </summary>
		private static readonly object myLog;

		private Color4[] _positionColors;

		/// <summary>
		/// GPU copy of the colors. It can hold two more entries than PositionColors when IsPolyLine
		/// is set.
		/// </summary>
		private Buffer _colorsVertexBuffer;
		/// <summary>
		/// Element count of the current buffer; used to decide whether a dynamic buffer can be
		/// rewritten in place.
		/// </summary>
		private int _colorsVertexBufferCount;
		private bool _isVertexColorsBufferDynamic;

		/// <summary>
		/// Gets the vertex buffer binding that hold VertexColors VertexBuffer set.
		/// </summary>
		public VertexBufferBinding VertexColorsVertexBufferBinding { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this surface has any transparency.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance has transparency; otherwise, <c>false</c>.
		/// </value>
		public bool HasTransparency { get; private set; }

		/// <summary>
		/// Set this property to True to allocate VertexBuffer with CpuAccessFlags.Write flag - this way we can later change the data in the buffer.
		/// </summary>
		public bool CreateDynamicBuffer { get; set; }

		/// <summary>
		/// Gets or sets the position colors.
		/// </summary>
		/// <value>
		/// The position colors.
		/// </value>
		public Color4[] PositionColors
		{
			get { return _positionColors; }
			set
			{
				// Before initialization only the array is stored; OnInitializeResources later
				// builds the buffer from it.
				_positionColors = value;

				if (parentDXDevice != null)
					Update();
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PositionColoredLineMaterial"/> class.
		/// </summary>
		public PositionColoredLineMaterial()
			: base(Color4.White, 1.0f)
		{
		}


		/// <summary>
		/// Updates the colors collection after any of the Colors list is changed.
		/// <para>
		/// This method needs to be called only if colors were specified by using CreateDynamicBuffer = True. Otherwise the update is done automatically before first use.
		/// </para>
		/// </summary>
		/// <exception cref="Elvozo.DirectX.DXEngineException">Cannot call Update before the PositionColoredLineMaterial is initialized.</exception>
		public void Update()
		{
			// A device is required to create or map GPU buffers.
			if (parentDXDevice == null)
				throw new DXEngineException("Cannot call Update before the PositionColoredLineMaterial is initialized.");

			// No colors means no buffer, and the binding is reset to its empty default.
			if (_positionColors == null || _positionColors.Length == 0)
			{
				DisposeBuffers();
				return;
			}

			// One color with alpha below 1 makes the whole material transparent, which moves it to
			// the transparent rendering queue.
			HasTransparency = false;
			for (int i = 0; i < _positionColors.Length; i++)
			{
				if (_positionColors[i].Alpha < 1)
				{
					HasTransparency = true;
					break;
				}
			}
			Color4[] bufferColors;
			int bufferColorsCount;

			// Poly lines get the first and last colors duplicated at both ends. Example: 3 colors
			// [a,b,c] become 5 colors [a,a,b,c,c].
			if (IsPolyLine)
			{
				bufferColors = _positionColors;
				bufferColorsCount = bufferColors.Length;

				var newColors = new Color4[bufferColorsCount + 2];
				Array.Copy(bufferColors, 0, newColors, 1, bufferColorsCount);

				newColors[0] = bufferColors[0];
				newColors[bufferColorsCount + 1] = bufferColors[bufferColorsCount - 1];

				bufferColors = newColors;
				bufferColorsCount = newColors.Length;
			}
			else
			{
				bufferColors = _positionColors;
				bufferColorsCount = _positionColors.Length;
			}


			// In-place rewrite only when a dynamic buffer of exactly the same element count
			// exists; any other case recreates the buffer.
			if (CreateDynamicBuffer && _isVertexColorsBufferDynamic && _colorsVertexBuffer != null && _colorsVertexBufferCount == bufferColorsCount)
			{
				// Update existing buffer

				var immediateContext = parentDXDevice.ImmediateContext;

				// Change VertexColorsBuffer
				DataStream dataStream;
				// WriteDiscard replaces the whole buffer contents, so all colors are written
				// again.
				immediateContext.MapSubresource(_colorsVertexBuffer, MapMode.WriteDiscard, MapFlags.None, out dataStream);
				dataStream.WriteRange(bufferColors);
				immediateContext.UnmapSubresource(_colorsVertexBuffer, 0);
			}
			else
			{
				// Create new buffer
				DisposeBuffers();

				// Each Color4 is 16 bytes (four floats), so 5 colors use 80 bytes with a stride of
				// 16. Without CreateDynamicBuffer the buffer is immutable and later changes
				// require a new buffer.
				_colorsVertexBuffer = Buffer.Create(parentDXDevice.Device, BindFlags.VertexBuffer, bufferColors,
													16 * bufferColorsCount,
													CreateDynamicBuffer ? ResourceUsage.Dynamic : ResourceUsage.Immutable,
													CreateDynamicBuffer ? CpuAccessFlags.Write : CpuAccessFlags.None,
													ResourceOptionFlags.None,
													16);

				_colorsVertexBufferCount = bufferColorsCount;
				_isVertexColorsBufferDynamic = CreateDynamicBuffer;

				// Stride 16 and offset 0 match the Color4 layout written above.
				VertexColorsVertexBufferBinding = new VertexBufferBinding(_colorsVertexBuffer, 16, 0);

				if (parentDXDevice.IsDebugDevice)
					_colorsVertexBuffer.DebugName = (Name ?? "PositionColoredLineMaterial") + "-VertexBuffer";
			}
		}

		/// <summary>
		/// HasTransparency is set only by Update, so the queue choice reflects the colors at the
		/// last update.
		/// </summary>
		public override RenderingQueue GetDefaultRenderingQueue(DXScene parentDXScene)
		{
			// If material has transparency then it should be rendered by using transparent rendering queue
			if (HasTransparency)
				return parentDXScene.TransparentRenderingQueue;

			return parentDXScene.OtherGeometryRenderingQueue;
		}

		protected override void OnInitializeResources(DXDevice dxDevice)
		{
			base.OnInitializeResources(dxDevice);

			// The base initialization runs first because Update needs parentDXDevice to be set.
			Update();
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

			stringBuilder.AppendFormat("PositionColoredLineMaterial ({0})", Id);

			if (!String.IsNullOrEmpty(Name))
				stringBuilder.Append(" '").Append(Name).Append('\'');

			stringBuilder.Append(" PositionColors");
			if (_positionColors == null)
				stringBuilder.Append(": <null>");
			else 
				stringBuilder.Append(".Count: ").Append(_positionColors.Length);

			stringBuilder.AppendFormat(", LineColor: {0}, LineThickness: {1}, DepthBias: {2}, ReadZBuffer: {3}, WriteZBuffer: {4}",
										Material.Color4ToHex(LineColor), LineThickness, DepthBias, ReadZBuffer, WriteZBuffer);

			if (HasTransparency)
				stringBuilder.Append(", HasTransparency");

			return stringBuilder.ToString();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
				DisposeBuffers();
		}

		private void DisposeBuffers()
		{
			// The binding is reset together with the buffer so it never refers to a disposed
			// buffer.
			DisposeHelper.DisposeAndNullify(ref _colorsVertexBuffer);

			_colorsVertexBufferCount = 0;

			VertexColorsVertexBufferBinding = new VertexBufferBinding();
		}
	}
}
