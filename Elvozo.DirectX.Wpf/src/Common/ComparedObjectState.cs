using System;

namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// State of an item (or, combined, of a whole list) after comparing a list with its previous state.
    /// </summary>
    [Flags]
    public enum ComparedObjectState
    {
        None = 0,
        Equal = 1,
        Added = 2,
        Moved = 4,
        Deleted = 8,
        /// <summary>Set when there is no previous state to compare with.</summary>
        NotDefined = 16
    }
}
