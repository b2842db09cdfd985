namespace Elvozo.DirectX
{
    /// <summary>
    /// VirtualRealityProviderBase class is a base class used to implement different VirtualRealityProviders - to render the scene for VirtualReality environments.
    /// Derived classes must implement the CreateResources, InitializeRenderingSteps, CreateVirtualRealityContext and UpdateRenderingContext methods.
    /// Virtual Reality projection matrices can be calculate in the extension classes of StereoscopicVirtualRealityProvider.
    /// </summary>
    public abstract class VirtualRealityProviderBase : DXSceneResource
    {
        /// <summary>
        /// Enabled by default, so a provider renders in stereo as soon as it is attached.
        /// </summary>
        private bool _isEnabled = true;


        /// <summary>
        /// Gets or sets a value that indicates if the VirtualReality scene rendering (this provider) is enabled (true - default) or not (false).
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (_isEnabled == value)
                    return;

                _isEnabled = value;
                OnIsEnabledChanged(_isEnabled);
            }
        }


        /// <summary>
        /// This method is called from the VirtualRealityProviderBase's OnInitializeResources virtual method.
        /// Derived classes then create their own resources and initialize the RenderingSteps.
        /// </summary>
        /// <param name="dxScene">dxScene</param>
        protected abstract void CreateResources(DXScene dxScene);

        /// <summary>
        /// This method is called after default rendering steps are created.
        /// Derived classes then add their own steps to the RenderingSteps.
        /// </summary>
        /// <param name="dxScene">dxScene</param>
        protected abstract void InitializeRenderingSteps(DXScene dxScene);

        /// <summary>
        /// CreateVirtualRealityContext method is called from each renderingContext constructor.
        /// Derived classes then create their own VirtualRealityContext instance and return it without any validation.
        /// Usually only one instance of VirtualRealityContext is created and will be shared among renderingContext instances (usually just one for each thread).
        /// </summary>
        /// <param name="renderingContext">renderingContext</param>
        /// <returns>Instance of VirtualRealityContext</returns>
        public abstract VirtualRealityContext CreateVirtualRealityContext(RenderingContext renderingContext);

        /// <summary>
        /// During each frame this method is called by default rendering steps. Usually, only one instance of VirtualRealityContext is created per RenderingContext and existing VirtualRealityContext instance is given in the first parameter.
        /// Derived providers then change the renderingContext properties in this method.
        /// </summary>
        /// <param name="renderingContext">renderingContext</param>
        /// <param name="isNewFrame">Set to true if this method is called for a new frame - at the beginning of the VirtualReality rendering loop.</param>
        public abstract void UpdateRenderingContext(RenderingContext renderingContext, bool isNewFrame);


        /// <summary>
        /// Sealed so that every provider goes through the same order: clean up, create resources,
        /// add steps, then notify.
        /// </summary>
        protected sealed override void OnInitializeResources(DXScene dxScene)
        {
            if (IsInitialized)
                return;

            // Called before creating anything, so steps left from an earlier scene are removed and
            // disposed instead of leaking.
            Dispose(); // Dispose possibly created RenderingSteps - when dxScene changes they are cleared without calling their Dispose method

            CreateResources(dxScene);
            InitializeRenderingSteps(dxScene);

            // Notify change in the settings
            NotifyDXSceneChange();
        }

        /// <summary>
        /// Derived classes that override this should still notify the scene, otherwise the scene
        /// does not react to the change.
        /// </summary>
        protected virtual void OnIsEnabledChanged(bool newIsEnabledValue)
        {
            // Notify change in the settings
            NotifyDXSceneChange();
        }



        protected void NotifyDXSceneChange()
        {
            // Does nothing until the provider is attached to a scene.
            if (parentDXScene != null)
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.VirtualRealitySettingsChanged);
        }


        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Detaches itself from the scene after disposing, so the scene never keeps a disposed
            // provider.
            if (parentDXScene != null && parentDXScene.VirtualRealityProvider == this)
                parentDXScene.InitializeVirtualRealityRendering(null);
        }
    }
}
