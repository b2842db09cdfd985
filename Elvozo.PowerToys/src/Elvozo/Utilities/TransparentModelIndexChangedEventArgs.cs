using System;

namespace Elvozo.Utilities;

/// <summary>
/// The TransparentModelIndexChangedEventArgs is passed in the ModelTransparentIndexChanged from ModelCreator class when the transparent geometry index changes
/// </summary>
public class TransparentModelIndexChangedEventArgs : EventArgs
{
    private object _changed3DObject;
    private int _oldIndex;
    private int _newIndex;

    /// <summary>
    /// The object provided when calling RegisterTransparentModel method
    /// </summary>
    public object Changed3DObject
    {
        get { return _changed3DObject; }
        private set { _changed3DObject = value; }
    }

    /// <summary>
    /// The old value of transparency index
    /// </summary>
    public int OldIndex
    {
        get { return _oldIndex; }
        private set { _oldIndex = value; }
    }

    /// <summary>
    /// The new value of transparency index
    /// </summary>
    public int NewIndex
    {
        get { return _newIndex; }
        private set { _newIndex = value; }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TransparentModelIndexChangedEventArgs"/> class.
    /// </summary>
    /// <param name="changedTransparentObject3D">The transparent object that index has changed</param>
    /// <param name="oldIndex">old transparency index</param>
    /// <param name="newIndex">new transparency index</param>
    public TransparentModelIndexChangedEventArgs(object changedTransparentObject3D, int oldIndex, int newIndex)
    {
        Changed3DObject = changedTransparentObject3D;
        OldIndex = oldIndex;
        NewIndex = newIndex;
    }
}
