using System;
using System.Windows.Media.Media3D;

namespace Elvozo.Common
{
    /// <summary>
    /// EventArgs for ModelMoved event
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ModelMovedEventArgs : EventArgs
    {
        /// <summary>
        /// Specifies the vector that is used to move the model.
        /// </summary>
        public Vector3D MoveVector3D { get; internal set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelMovedEventArgs"/> class.
        /// </summary>
        /// <param name="moveVector3D">The vector that is used to move the model.</param>
        public ModelMovedEventArgs(Vector3D moveVector3D)
        {
            MoveVector3D = moveVector3D;
        }
    }
}
