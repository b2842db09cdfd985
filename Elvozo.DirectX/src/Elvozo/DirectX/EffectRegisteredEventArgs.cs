using System;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Event data that carries the Effect being registered; the Effect can only be set through the
    /// constructor.
    /// </summary>
    public class EffectRegisteredEventArgs : EventArgs
    {

        /// <summary>
        /// RegisteredEffect specifies the effect that is registered with the event.
        /// </summary>
        private Effect _registeredEffect;
        public Effect RegisteredEffect { get { return _registeredEffect; } private set { _registeredEffect = value; } }

        public EffectRegisteredEventArgs(Effect registeredEffect)
        {
            this.RegisteredEffect = registeredEffect;
        }
    }
}
