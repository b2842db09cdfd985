namespace Elvozo.Common.Models;

/// <summary>
/// Defines the style of the end caps for objects that inherits from one of the *ModelBase classes (ArrowModel, LineModel, PolyLineModel).
/// </summary>
public enum LineCap
{
    /// <summary>
    /// No cap - end of the line is just cut off - end of the line flat.
    /// </summary>
    Flat,

    /// <summary>
    /// The cap is an arrow that has no end (only lines).
    /// </summary>
    ArrowAnchor,

    /// <summary>
    /// The cap is an arrow that has no end and is wider.
    /// </summary>
    WideArrowAnchor,

    /// <summary>
    /// The cap is an arrow that has no end and is wider twice as the normal arrow.
    /// </summary>
    WiderArrowAnchor,

    /// <summary>
    /// The cap is an stealth arrow - similar to ArrowAnchor but the bottom part is cut.
    /// </summary>
    StealthArrowAnchor,

    /// <summary>
    /// The cap is an reverse arrow - similar to ArrowAnchor but the upper side and the lower side are swapped and are pointing forward.
    /// </summary>
    ReverseArrowAnchor,

    /// <summary>
    /// The cap is a box.
    /// </summary>
    BoxAnchor,

    /// <summary>
    /// The cap is a diamond.
    /// </summary>
    DiamondAnchor,

    /// <summary>
    /// The cap is a circle.
    /// </summary>
    CircleAnchor
}
