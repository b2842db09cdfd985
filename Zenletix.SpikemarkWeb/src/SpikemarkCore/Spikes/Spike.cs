using System;

namespace Zenletix.SpikemarkCore.Spikes
{
    /// <summary>
    /// A stored position of a motor.
    /// </summary>
    public class Spike
    {
        public Guid ID { get; set; }
        public double Value { get; set; }
    }
}
