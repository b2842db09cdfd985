using System.Collections.Generic;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Elvozo.DirectX
{
    /// <summary>
    /// InputElementFactory creates the InputElement arrays that describe the vertex buffer layouts for the InputLayout objects.
    /// </summary>
    public static class InputElementFactory
    {
        /// <summary>
        /// Creates a new InputElement.
        /// </summary>
        /// <param name="semanticName">HLSL semantic name (POSITION, NORMAL, TEXCOORD, ...)</param>
        /// <param name="alignedByteOffset">offset in bytes from the start of the vertex</param>
        /// <param name="format">format of the data</param>
        /// <param name="semanticIndex">semantic index</param>
        /// <param name="slot">input slot (vertex buffer index)</param>
        /// <param name="classification">per vertex or per instance data</param>
        /// <param name="instanceDataStepRate">number of instances to draw with the same per-instance data (0 for per vertex data)</param>
        public static InputElement CreateInputElement(string semanticName, int alignedByteOffset, Format format, int semanticIndex, int slot, InputClassification classification, int instanceDataStepRate)
        {
            return new InputElement(semanticName, semanticIndex, format, alignedByteOffset, slot, classification, instanceDataStepRate);
        }

        /// <summary>
        /// Returns an array of InputElements for the vertex data in the specified InputLayoutType.
        /// The data in slot 0 is ordered as Position, Normal, TextureCoordinate, Color and Tangent; Tangent_Slot1 is read from slot 1.
        /// </summary>
        /// <param name="inputLayoutType">InputLayoutType</param>
        public static InputElement[] GetInputElementsArray(InputLayoutType inputLayoutType)
        {
            var inputElements = new List<InputElement>(5);
            int offset = 0;

            if ((inputLayoutType & InputLayoutType.Position) != 0)
                AddPerVertexElement(inputElements, "POSITION", Format.R32G32B32_Float, 12, ref offset);

            if ((inputLayoutType & InputLayoutType.Normal) != 0)
                AddPerVertexElement(inputElements, "NORMAL", Format.R32G32B32_Float, 12, ref offset);

            if ((inputLayoutType & InputLayoutType.TextureCoordinate) != 0)
                AddPerVertexElement(inputElements, "TEXCOORD", Format.R32G32_Float, 8, ref offset);

            if ((inputLayoutType & InputLayoutType.Color) != 0)
                AddPerVertexElement(inputElements, "COLOR", Format.R32G32B32A32_Float, 16, ref offset);

            if ((inputLayoutType & InputLayoutType.Tangent) != 0)
                AddPerVertexElement(inputElements, "TANGENT", Format.R32G32B32_Float, 12, ref offset);

            if ((inputLayoutType & InputLayoutType.Tangent_Slot1) != 0)
                inputElements.Add(CreateInputElement("TANGENT", 0, Format.R32G32B32_Float, 0, 1, InputClassification.PerVertexData, 0));

            return inputElements.ToArray();
        }

        /// <summary>
        /// Returns the InputElements for instanced rendering: Position, Normal (and TextureCoordinate) per vertex in slot 0
        /// and the World matrix (4 rows) and Color per instance in slot 1.
        /// </summary>
        /// <param name="includeTextureCoordinate">when true, the vertex data also contains the TextureCoordinate</param>
        public static InputElement[] GetStandardInstancedInputElements(bool includeTextureCoordinate)
        {
            var vertexLayoutType = InputLayoutType.Position | InputLayoutType.Normal;
            if (includeTextureCoordinate)
                vertexLayoutType |= InputLayoutType.TextureCoordinate;

            var inputElements = new List<InputElement>(GetInputElementsArray(vertexLayoutType));

            for (int i = 0; i < 4; i++)
                inputElements.Add(CreateInputElement("WORLD", i * 16, Format.R32G32B32A32_Float, i, 1, InputClassification.PerInstanceData, 1));

            inputElements.Add(CreateInputElement("COLOR", 64, Format.R32G32B32A32_Float, 0, 1, InputClassification.PerInstanceData, 1));

            return inputElements.ToArray();
        }

        private static void AddPerVertexElement(List<InputElement> inputElements, string semanticName, Format format, int sizeInBytes, ref int offset)
        {
            inputElements.Add(CreateInputElement(semanticName, offset, format, 0, 0, InputClassification.PerVertexData, 0));
            offset += sizeInBytes;
        }
    }
}
