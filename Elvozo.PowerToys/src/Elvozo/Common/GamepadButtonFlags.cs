using System;

namespace Elvozo.Common;

/// <summary>
/// Defines values that identify buttons of XBOX gamepad.
/// </summary>
[Flags]
public enum GamepadButtonFlags : ushort
{
    /// <summary>
    /// No button is pressed
    /// </summary>
    None = 0,

    /// <summary>
    /// DPad Up button
    /// </summary>
    DPadUp = 0x0001,

    /// <summary>
    /// DPad Down button
    /// </summary>
    DPadDown = 0x0002,

    /// <summary>
    /// DPad Left button
    /// </summary>
    DPadLeft = 0x0004,

    /// <summary>
    /// DPad Right button
    /// </summary>
    DPadRight = 0x0008,

    /// <summary>
    /// Start button
    /// </summary>
    Start = 0x0010,

    /// <summary>
    /// Back button
    /// </summary>
    Back = 0x0020,

    /// <summary>
    /// Left Thumb button
    /// </summary>
    LeftThumb = 0x0040,

    /// <summary>
    /// Right Thumb button
    /// </summary>
    RightThumb = 0x0080,

    /// <summary>
    /// Left Shoulder button
    /// </summary>
    LeftShoulder = 0x0100,

    /// <summary>
    /// Right Shoulder button
    /// </summary>
    RightShoulder = 0x0200,

    /// <summary>
    /// A button
    /// </summary>
    A = 0x1000,

    /// <summary>
    /// B button
    /// </summary>
    B = 0x2000,

    /// <summary>
    /// X button
    /// </summary>
    X = 0x4000,

    /// <summary>
    /// Y button
    /// </summary>
    Y = 0x8000,
}
