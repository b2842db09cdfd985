namespace Elvozo.DirectX
{
    /// <summary>
    /// VirtualRealityContext class is used to hold the information about the virtual reality context.
    /// VirtualRealityProvider create their own instance of the VirtualRealityContext.
    /// </summary>
    public class VirtualRealityContext
    {
        private Eye _currentEye;

        /// <summary>
        /// Gets or sets a value that represents the current eye selector.
        /// </summary>
        public Eye CurrentEye
        {
            get { return _currentEye; }
            set { _currentEye = value; }
        }


        /// <summary>
        /// Set only in the constructor, so a context stays bound to one provider for its whole
        /// lifetime.
        /// </summary>
        private VirtualRealityProviderBase _virtualRealityProvider;

        /// <summary>
        /// Gets or sets the reference to the VirtualRealityProvider.
        /// </summary>
        public VirtualRealityProviderBase VirtualRealityProvider
        {
            get { return _virtualRealityProvider; }
            private set { _virtualRealityProvider = value; }
        }


        /// <summary>
        /// VirtualRealityContext constructor.
        /// </summary>
        /// <param name="virtualRealityProvider">Instance of VirtualRealityProviderBase that creates and uses this VirtualRealityContext instance.</param>
        public VirtualRealityContext(VirtualRealityProviderBase virtualRealityProvider)
        {
            VirtualRealityProvider = virtualRealityProvider;

            // Starts on the left eye, which is the eye UpdateRenderingContext selects on a new
            // frame.
            CurrentEye = Eye.Left;
        }
    }
}
