using Elvozo.Common.Models;
using SharpDX;

namespace Elvozo.DirectX.Materials
{
    /// <summary>
    /// LineCapMaterial is a <see cref="LineMaterial"/> that renders the cap (arrow, box, diamond, circle) at the start or end of a line.
    /// It takes the line settings from the line's material and adds the cap type, the cap outline and the position of the cap on the line.
    /// </summary>
    public class LineCapMaterial : LineMaterial
    {
        /// <summary>
        /// Gets the type of the line cap.
        /// </summary>
        public LineCap LineCap { get; private set; }

        /// <summary>
        /// Gets the maximum size of the cap relative to the line length (float.MaxValue when not limited).
        /// </summary>
        public float MaxRelativeCapSize { get; private set; }

        /// <summary>
        /// Gets the relative position (from 0 to 1) on the line where the cap starts.
        /// </summary>
        public float StartRelativeCapPosition { get; private set; }

        /// <summary>
        /// Gets the relative position (from 0 to 1) on the line where the cap ends.
        /// </summary>
        public float EndRelativeCapPosition { get; private set; }

        /// <summary>
        /// Gets the outline points of the cap in unit space (x along the cap length and y across it).
        /// </summary>
        public Vector2[] OutlinePoints { get; private set; }

        /// <summary>
        /// Gets the delegate that calculates the size of the cap from the line thickness.
        /// </summary>
        public CalculateLineCapSizeDelegate CalculateCapSize { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineCapMaterial"/> class.
        /// </summary>
        public LineCapMaterial(ILineMaterial lineMaterial, LineCap lineCap, float maxRelativeCapSize, float startRelativeCapPosition, float endRelativeCapPosition, Vector2[] outlinePoints, CalculateLineCapSizeDelegate calculateCapSize)
            : base(lineMaterial.LineColor, lineMaterial.LineThickness)
        {
            DepthBias = lineMaterial.DepthBias;
            DynamicDepthBiasFactor = lineMaterial.DynamicDepthBiasFactor;

            var zBufferStateMaterial = lineMaterial as IZBufferStateMaterial;
            if (zBufferStateMaterial != null)
            {
                ReadZBuffer = zBufferStateMaterial.ReadZBuffer;
                WriteZBuffer = zBufferStateMaterial.WriteZBuffer;
            }

            LineCap = lineCap;
            MaxRelativeCapSize = maxRelativeCapSize;
            StartRelativeCapPosition = startRelativeCapPosition;
            EndRelativeCapPosition = endRelativeCapPosition;
            OutlinePoints = outlinePoints;
            CalculateCapSize = calculateCapSize;
        }
    }
}
