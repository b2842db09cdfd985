/*
 * Keeps motor movements in order; it adds nothing to Collection's own behavior.
 */
using System.Collections.ObjectModel;
using Zenletix.SpikemarkCore.Movements;

namespace Zenletix.SpikemarkCore
{
    public class MovementCollection : Collection<MotorMovement>
    {
    }
}
