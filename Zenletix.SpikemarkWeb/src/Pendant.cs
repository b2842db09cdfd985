using System;
using Zenletix.SpikemarkCore;
using Zenletix.SpikemarkCore.Movements;
using Zenletix.SpikemarkCore.Spikes;

namespace Zenletix.SpikemarkWeb
{
    /// <summary>
    /// The hand-held pendant's state: the stagehand (motor) and spike it has selected, as id
    /// strings where "0" is none, and the move-to-position movement it has loaded.
    /// </summary>
    public class Pendant
    {
        public String SelectedSpike { get; set; } = "0";
        public String SelectedStageHand { get; set; } = "0";
        public MotorMovement MTPMovement { get; set; }

        public Motor GetSelectedMotor()
        {
            if (SelectedStageHand == "0")
                return null;
            return Show.Instance.Stagehands.GetById(new Guid(SelectedStageHand));
        }

        public Spike GetSelectedSpike()
        {
            Motor m = GetSelectedMotor();
            if (m == null || SelectedSpike == "0")
                return null;
            return m.GetSpikeByID(new Guid(SelectedSpike));
        }

        /// <summary>
        /// Unloads the pendant's movement from its motor.
        /// </summary>
        public void StopMotion()
        {
            MotorMovement mov = MTPMovement;
            MTPMovement = null;
            if (mov != null)
                mov.Motor.LoadMovement(null);
        }
    }
}
