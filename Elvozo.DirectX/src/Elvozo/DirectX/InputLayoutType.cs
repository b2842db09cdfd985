using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Flags that define which vertex data is used in the vertex buffer (and in the InputLayout).
    /// </summary>
    [Flags]
    public enum InputLayoutType
    {
        /// <summary>
        /// No vertex data
        /// </summary>
        None = 0,

        /// <summary>
        /// Position (Vector3)
        /// </summary>
        Position = 1,

        /// <summary>
        /// Normal (Vector3)
        /// </summary>
        Normal = 2,

        /// <summary>
        /// Texture coordinate (Vector2)
        /// </summary>
        TextureCoordinate = 4,

        /// <summary>
        /// Color (Color4)
        /// </summary>
        Color = 8,

        /// <summary>
        /// Tangent (Vector3) in the same vertex buffer
        /// </summary>
        Tangent = 16,

        /// <summary>
        /// Tangent (Vector3) in a separate vertex buffer in slot 1
        /// </summary>
        Tangent_Slot1 = 32,

        /// <summary>
        /// Position, Normal and TextureCoordinate
        /// </summary>
        PositionNormalTexture = Position | Normal | TextureCoordinate
    }
}
