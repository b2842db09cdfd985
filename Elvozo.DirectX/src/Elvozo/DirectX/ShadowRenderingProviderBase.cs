using System.Collections.Generic;
using Elvozo.DirectX.Lights;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ShadowRenderingProviderBase is base class for CubicShadowRenderingProvider, NativeShadowRenderingProvider and VarianceShadowRenderingProvider classes.
    /// </summary>
    public abstract class ShadowRenderingProviderBase : DXSceneResource
    {
        private static object _debugLogCategory;

        /// <summary>
        /// CreateResources
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected abstract void CreateResources(DXScene dxScene);

        /// <summary>
        /// InitializeRenderingSteps
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected abstract void InitializeRenderingSteps(DXScene dxScene);

        /// <summary>
        /// Shadows are enabled by default.
        /// </summary>
        private bool _isEnabled = true;

        /// <summary>
        /// Gets or sets a value indicating whether this shadow rendering provider is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                // Setting the same value again raises no change notification.
                if (_isEnabled == value)
                    return;

                _isEnabled = value;
                OnIsEnabledChanged(_isEnabled);
            }
        }

        /// <summary>
        /// OnInitializeResources
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected sealed override void OnInitializeResources(DXScene dxScene)
        {
            if (IsInitialized)
                return;

            // Clears partial resources left by an earlier, incomplete initialization before they
            // are created again.
            Dispose(); // Clean any created resources if there are any


            // Resources must exist before the rendering steps that reference them are initialized.
            CreateResources(dxScene);
            InitializeRenderingSteps(dxScene);

            NotifyDXSceneChange();
        }

        /// <summary>
        /// OnIsEnabledChanged
        /// </summary>
        /// <param name="newIsEnabledValue">newIsEnabledValue</param>
        protected virtual void OnIsEnabledChanged(bool newIsEnabledValue)
        {
            NotifyDXSceneChange();
        }

        /// <summary>
        /// Update
        /// </summary>
        public virtual void Update()
        {
        }

        /// <summary>
        /// NotifyDXSceneChange
        /// </summary>
        protected void NotifyDXSceneChange()
        {
            if (parentDXScene != null) // parentDXScene is set by DXSceneResource base class
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.ShadowRenderingSettingsChanged);
        }



        /// <summary>
        /// IsLightCastingShadow
        /// </summary>
        /// <param name="light">light</param>
        /// <returns>True if light is casting the shadow</returns>
        public static bool IsLightCastingShadow(ILight light)
        {
            var shadowCastingLight = light as IShadowCastingLight;
            // Only lights that implement IShadowCastingLight and have the flag set cast shadows.
            return shadowCastingLight != null && shadowCastingLight.IsCastingShadow;
        }

        /// <summary>
        /// Method that only collects the light that are marked as shadow casting light and add them to filteredLights list.
        /// </summary>
        /// <param name="allSceneLights">all scene lights</param>
        /// <param name="filteredLights">List of shadow casting lights</param>
        public static void CollectShadowLights(IList<ILight> allSceneLights, List<ILight> filteredLights)
        {
            // The target list is cleared first, so it can be reused across frames without piling
            // up entries.
            filteredLights.Clear();

            for (int lightIndex = 0, lightsCount = allSceneLights.Count; lightIndex < lightsCount; lightIndex++)
            {
                var light = allSceneLights[lightIndex];

                if (IsLightCastingShadow(light))
                    filteredLights.Add(light);
            }
        }

        /// <summary>
        /// Method that only collects the light that are not marked as shadow casting light and add them to filteredLights list.
        /// </summary>
        /// <param name="allSceneLights">all scene lights</param>
        /// <param name="filteredLights">List of non shadow casting lights</param>
        public static void CollectNonShadowLights(IList<ILight> allSceneLights, List<ILight> filteredLights)
        {
            filteredLights.Clear();

            for (int lightIndex = 0, lightsCount = allSceneLights.Count; lightIndex < lightsCount; lightIndex++)
            {
                var light = allSceneLights[lightIndex];

                // Null entries are skipped, so the non-shadow list never contains nulls.
                if (light != null && !IsLightCastingShadow(light))
                    filteredLights.Add(light);
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Unregisters this provider so the scene no longer uses it after disposal.
            if (parentDXScene != null)
                parentDXScene.RemoveShadowRenderingProvider(this); // Removes reference to this instance from DXScene.
        }
    }
}
