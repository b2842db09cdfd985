using System;

namespace Elvozo.Common;

/// <summary>
/// PositionTypes enum defines vertical and horizontal positioning. It can bebe used to specify text feedback position.
/// If horizontalPosition is set to Center, then verticalPosition must not be Center. In this case the default position is top left.
/// </summary>
[Flags]
public enum PositionTypes
{
    /// <summary>
    /// Center position
    /// </summary>
    Center = 0,

    /// <summary>
    /// left
    /// </summary>
    Left = 1,

    /// <summary>
    /// right
    /// </summary>
    Right = 2,

    /// <summary>
    /// top
    /// </summary>
    Top = 4,

    /// <summary>
    /// bottom
    /// </summary>
    Bottom = 8,

    /// <summary>
    /// front
    /// </summary>
    Front = 16,

    /// <summary>
    /// back
    /// </summary>
    Back = 32,

    /// <summary>
    /// TopLeft
    /// </summary>
    TopLeft = Left | Top,

    /// <summary>
    /// BottomLeft
    /// </summary>
    BottomLeft = Left | Bottom,

    /// <summary>
    /// TopRight
    /// </summary>
    TopRight = Right | Top,

    /// <summary>
    /// BottomRight
    /// </summary>
    BottomRight = Right | Bottom
}
