using Zenletix.SpikemarkCore.Spikes;

namespace Zenletix.SpikemarkCore.Movements
{
    /// <summary>
    /// A move of one motor to a spike.
    /// </summary>
    public class MotorMovement
    {
        private readonly Motor _Motor;

        public MotorMovement(Motor m)
        {
            _Motor = m;
        }

        public Motor Motor
        {
            get { return _Motor; }
        }

        public Spike Position { get; set; }
    }
}
