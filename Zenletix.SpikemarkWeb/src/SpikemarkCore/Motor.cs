using System;
using System.Collections.Generic;
using Zenletix.SpikemarkCore.Movements;
using Zenletix.SpikemarkCore.Spikes;

namespace Zenletix.SpikemarkCore
{
    /// <summary>
    /// A motor of the show. Its drive is a device: the motor keeps its position and the movement
    /// loaded for it as data and drives nothing.
    /// </summary>
    public class Motor
    {
        private readonly MotorPosition _Position = new MotorPosition();
        private readonly List<Spike> _Spikes = new List<Spike>();

        public Guid ID { get; set; }

        public MotorPosition Position
        {
            get { return _Position; }
        }

        public List<Spike> Spikes
        {
            get { return _Spikes; }
        }

        public MotorMovement LoadedMovement { get; private set; }

        public Spike GetSpikeByID(Guid id)
        {
            return _Spikes.Find(s => s.ID == id);
        }

        /// <summary>
        /// Loads the movement the motor makes next; null unloads it.
        /// </summary>
        public void LoadMovement(MotorMovement mov)
        {
            LoadedMovement = mov;
        }
    }

    /// <summary>
    /// Where a motor stands, and the limits it may not travel past.
    /// </summary>
    public class MotorPosition
    {
        public double Value { get; set; }
        public double MaxForward { get; set; }
        public double MinReverse { get; set; }
    }
}
