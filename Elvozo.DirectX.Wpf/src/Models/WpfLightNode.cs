using System;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.DirectX;
using Elvozo.DirectX.Common;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Lights;
using Elvozo.DirectX.Utilities;
using SharpDX;
using AmbientLight = Elvozo.DirectX.Lights.AmbientLight;
using DirectionalLight = Elvozo.DirectX.Lights.DirectionalLight;
using ILight = Elvozo.DirectX.Lights.ILight;
using PointLight = Elvozo.DirectX.Lights.PointLight;
using SpotLight = Elvozo.DirectX.Lights.SpotLight;
using Vector3 = SharpDX.Vector3;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Wrapper class to add WPF Light to DXScene.
    /// </summary>
    public class WpfLightNode : SceneNode, IWpfObjectNode, ILightNode, IDXAttributeChangedHandler, IDependencyPropertyChangedHandler
    {
        private static readonly object _dummyLockObject = new object(); // used only as an object for message lock;

        /// <summary>
        /// Represented DXEngine light that represents the WPF light.
        /// </summary>
        public ILight Light { get { return light; } }


        /// <summary>
        /// Null until OnInitializeResources picks the DXEngine light type from the WPF light type;
        /// every method that reads it must handle null, as UpdateLight and
        /// UpdateLightTransformation do.
        /// </summary>
        private LightBase light;

        /// <summary>
        /// Set only when the WPF light is not frozen, so Dispose uses it to know that the Changed
        /// handler was attached and must be detached.
        /// </summary>
        private bool isChangedHandlerAttached;

        /// <summary>
        /// Makes sure this node subscribes to the attribute collection only once, however often
        /// ApplyAttributes runs.
        /// </summary>
        private bool _isAttachedToAttributeChanged;

        /// <summary>
        /// Remembers whether the previous update applied a non-identity world matrix, so a return
        /// to identity still rewrites the untransformed position and direction once.
        /// </summary>
        private bool _lastIsWorldMatrixChanged;

        private DependencyPropertyChangedManager _propertyTracker;

        /// <summary>
        /// Reference to the wrapped WPF Light object.
        /// </summary>
        public readonly System.Windows.Media.Media3D.Light WpfLight;

        /// <summary>
        /// WpfLightNode constructor.
        /// </summary>
        /// <param name="wpfLight">WPF light to attach to DXScene</param>
        /// <param name="name">Name of WpfLightNode to use (this name is then used in SceneNodes object tree)</param>
        public WpfLightNode(System.Windows.Media.Media3D.Light wpfLight, string name = null)
        {
            // A frozen light can still be wrapped; it only skips change tracking below.
            if (wpfLight == null)
                throw new ArgumentNullException("wpfLight", "wpfLight is null.");

            WpfLight = wpfLight;

            if (string.IsNullOrEmpty(name))
                name = wpfLight.GetName();

            Name = name;


            // Frozen Freezable objects cannot change and do not accept Changed handlers, so
            // tracking is set up only for unfrozen lights.
            if (!wpfLight.IsFrozen)
            {
                WpfLight.Changed += WpfLightOnChanged;
                isChangedHandlerAttached = true;

                _propertyTracker = new DependencyPropertyChangedManager(this, WpfLight, false, false);
                // Color, position and the other light values arrive through the Changed event;
                // only Transform is tracked here, so that a transform change marks this node's
                // transformation as dirty.
                _propertyTracker.SubscribePropertyChanged(Model3D.TransformProperty, typeof(Model3D)); // track only Transform change
            }

            // Runs before a DXScene exists, so light is still null and only the node Transform is
            // set here.
            UpdateLightTransformation();
        }

        private void WpfLightOnChanged(object sender, EventArgs eventArgs)
        {
            UpdateLight();
            UpdateLightTransformation();
        }

        #region IDXAttributeChangedHandler
        void Common.IDXAttributeChangedHandler.OnDXAttributeChanged(DXAttributeType attributeType)
        {
            OnDXAttributeChanged(attributeType);
        }

        /// <summary>
        /// Called by DXPropertyTracker when a DependencyProperty is changed.
        /// </summary>
        /// <param name="changedDependencyProperty">Changed DependencyProperty</param>
        public void OnDependencyPropertyChanged(DependencyProperty changedDependencyProperty)
        {
            // Recomputing the transform is left to Update, which runs before rendering, instead of
            // doing the work inside the property callback.
            NotifySceneNodeChange(SceneNodeDirtyFlags.TransformChanged);
        }

        /// <summary>
        /// Called by DXAttributesCollection when a value is changed.
        /// Applies the changed attributes to the light.
        /// </summary>
        /// <param name="attributeType"></param>
        protected virtual void OnDXAttributeChanged(DXAttributeType attributeType)
        {
            // Material sorting is recalculated only when the shadow flag really changed, which
            // avoids extra scene work for attribute changes that have no effect.
            if (light is IShadowCastingLight && ApplyAttributes((IShadowCastingLight) light, WpfLight))
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.LightPropertiesChanged);
        }
        #endregion

        /// <summary>
        /// OnDisconnectingFromDXScene
        /// </summary>
        protected override void OnDisconnectingFromDXScene()
        {
            if (parentDXScene != null && light != null)
            {
                // Find light in DXScene.Lights collection parameters collection
                if (parentDXScene.Lights.Contains(light))
                {
                    // Remove Light
                    parentDXScene.Lights.Remove(light);
                }
            }
        }

        /// <summary>
        /// Initializes resources
        /// </summary>
        /// <param name="dxScene">parent DXScene</param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            // A WPF light of any other type leaves light null, so the updates below return early
            // and a null is added to the scene lights.
            if (WpfLight is System.Windows.Media.Media3D.DirectionalLight)
                light = new DirectionalLight();
            else if (WpfLight is System.Windows.Media.Media3D.PointLight)
                light = new PointLight();
            else if (WpfLight is System.Windows.Media.Media3D.SpotLight)
                light = new SpotLight();
            else if (WpfLight is System.Windows.Media.Media3D.AmbientLight)
                light = new AmbientLight();

            // Update Light properties and its transformation
            UpdateLight();
            // Must follow UpdateLight, because UpdateLight writes the untransformed position and
            // direction and this call then applies the world matrix to them.
            UpdateLightTransformation();


            // Prevent adding the same light multiple times
            if (dxScene.Lights.Contains(light))
                dxScene.Lights.Remove(light);

            // A node can be initialized again after being connected to another DXScene, so the
            // light is removed first to keep a single entry in the collection.
            dxScene.Lights.Add(light);

            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// This method is called on each WPF rendering engine before the rendering began.
        /// </summary>
        public override void Update()
        {
            // An identity or missing WPF transform sets Transform to null, which lets the scene
            // treat the world matrix as identity.
            if ((DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
            {
                var wpfTransform = WpfLight.Transform;

                if (wpfTransform != null && !wpfTransform.Value.IsIdentity)
                {
                    if (Transform == null)
                        Transform = wpfTransform.ToDXTransform();
                    else
                        Transform.Update(wpfTransform);
                }
                else
                {
                    Transform = null;
                }
            }
        }

        /// <summary>
        /// OnWorldMatrixChanged is called after a new WorldMatrix is calculated for this node.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            UpdateLightTransformation();
        }

        /// <summary>
        /// Updates light transformation (position and direction)
        /// </summary>
        private void UpdateLightTransformation()
        {
            var wpfTransform = WpfLight.Transform;

            if (wpfTransform != null && !wpfTransform.Value.IsIdentity)
            {
                if (Transform == null)
                    Transform = wpfTransform.ToDXTransform();
                else
                    Transform.Update(wpfTransform);
            }
            else
            {
                Transform = null;
            }


            if (light == null)
                return;

            // Transform
            bool isWorldMatrixIdentity = IsWorldMatrixIdentity && WorldMatrix.IsIdentity;
            // True whenever the world matrix is not identity; this is not a test of whether the
            // matrix changed since the last call.
            bool worldMatrixChanged = isWorldMatrixIdentity == false;

            // With identity now and identity last time, UpdateLight has already set the
            // untransformed values, so there is nothing to do.
            if (worldMatrixChanged == false && _lastIsWorldMatrixChanged == false)
                return; // No need for update

            if (WpfLight is System.Windows.Media.Media3D.DirectionalLight)
            {
                Vector3 lightDirection = ((System.Windows.Media.Media3D.DirectionalLight) WpfLight).Direction.ToVector3();

                // TransformNormal leaves out translation, so moving the node does not change a
                // light direction, while TransformCoordinate below does move a position.
                if (worldMatrixChanged) // World matrix set
                    lightDirection = Vector3.TransformNormal(lightDirection, WorldMatrix);

                var directionalLight = (DirectionalLight) light;
                directionalLight.Direction = lightDirection;
            }
            else if (WpfLight is System.Windows.Media.Media3D.PointLightBase)
            {
                Vector3 lightPosition = ((System.Windows.Media.Media3D.PointLightBase) WpfLight).Position.ToVector3();

                if (worldMatrixChanged) // World matrix set
                    lightPosition = Vector3.TransformCoordinate(lightPosition, WorldMatrix);

                var dxPointLight = (PointLight) light;
                dxPointLight.Position = lightPosition;

                // SpotLight derives from PointLightBase, so it gets the position above and also a
                // transformed direction.
                if (WpfLight is System.Windows.Media.Media3D.SpotLight)
                {
                    Vector3 lightDirection = ((System.Windows.Media.Media3D.SpotLight)WpfLight).Direction.ToVector3();

                    if (worldMatrixChanged) // World matrix set
                        lightDirection = Vector3.TransformNormal(lightDirection, WorldMatrix);

                    // Relies on the DXEngine SpotLight being a PointLight; the cast to PointLight
                    // above would fail otherwise.
                    var dxSpotLight = (SpotLight) dxPointLight;
                    dxSpotLight.Direction = lightDirection;
                }
            }

            _lastIsWorldMatrixChanged = worldMatrixChanged;
        }

        // Reset lights (applies WPF lights parameters to DXEngine lights)
        private void UpdateLight()
        {
            if (WpfLight == null || light == null)
                return;

            if (WpfLight is System.Windows.Media.Media3D.DirectionalLight)
            {
                var wpfLight = (System.Windows.Media.Media3D.DirectionalLight) WpfLight;
                var dxLight = (DirectionalLight) light;

                // UpdateLight writes raw WPF values, including Direction and Position, so after it
                // runs any world transform is gone until UpdateLightTransformation runs again.
                dxLight.DiffuseColor = wpfLight.Color.ToColor3();
                dxLight.Direction = wpfLight.Direction.ToVector3();
                // WPF lights have a single color, so the specular color repeats the diffuse color.
                dxLight.SpecularColor = dxLight.DiffuseColor;

                // A black light adds nothing, so it is turned off to save shading work. Example:
                // Color #000000 gives Color3.Black and IsEnabled is false.
                dxLight.IsEnabled = dxLight.DiffuseColor != Color3.Black;
            }
            else if (WpfLight is System.Windows.Media.Media3D.PointLight)
            {
                var wpfLight = (System.Windows.Media.Media3D.PointLight) WpfLight;
                var dxLight = (PointLight) light;

                dxLight.DiffuseColor = wpfLight.Color.ToColor3();
                dxLight.Position = wpfLight.Position.ToVector3();
                dxLight.Range = (float) wpfLight.Range;
                // Packed as (constant, linear, quadratic) in X, Y and Z.
                dxLight.Attenuation = new Vector3((float) wpfLight.ConstantAttenuation, (float) wpfLight.LinearAttenuation, (float) wpfLight.QuadraticAttenuation);
                dxLight.SpecularColor = dxLight.DiffuseColor;

                dxLight.IsEnabled = dxLight.DiffuseColor != Color3.Black;
            }
            else if (WpfLight is System.Windows.Media.Media3D.SpotLight)
            {
                var wpfLight = (System.Windows.Media.Media3D.SpotLight) WpfLight;
                var dxLight = (SpotLight) light;

                dxLight.DiffuseColor = wpfLight.Color.ToColor3();
                dxLight.Position = wpfLight.Position.ToVector3();
                dxLight.Direction = wpfLight.Direction.ToVector3();
                dxLight.Range = (float) wpfLight.Range;
                // Cone angles are passed on in the same unit WPF uses, which is degrees.
                dxLight.InnerConeAngle = (float) wpfLight.InnerConeAngle;
                dxLight.OuterConeAngle = (float) wpfLight.OuterConeAngle;
                dxLight.Attenuation = new Vector3((float) wpfLight.ConstantAttenuation, (float) wpfLight.LinearAttenuation, (float) wpfLight.QuadraticAttenuation);
                dxLight.SpecularColor = dxLight.DiffuseColor;

                dxLight.IsEnabled = dxLight.DiffuseColor != Color3.Black;
            }
            else if (WpfLight is System.Windows.Media.Media3D.AmbientLight)
            {
                var wpfLight = (System.Windows.Media.Media3D.AmbientLight) WpfLight;
                var dxLight = (AmbientLight) light;

                dxLight.Color = wpfLight.Color.ToColor3();

                dxLight.IsEnabled = dxLight.Color != Color3.Black;
            }


            // If possible and requested - apply shadows
            var shadowCastingLight = light as IShadowCastingLight;
            // Shadow settings come from the DXAttributeCollection attached property on the WPF
            // light, not from the WPF light's own properties.
            if (shadowCastingLight != null)
                ApplyAttributes(shadowCastingLight, WpfLight);


            // notify scene to begin new render loop
            if (parentDXScene != null)
                parentDXScene.NotifyChange(DXScene.ChangeNotifications.LightPropertiesChanged);
        }


        /// <summary>
        /// Returns true only when IsCastingShadow actually changed. If the attribute is not set,
        /// the light keeps its current value.
        /// </summary>
        private bool ApplyAttributes(IShadowCastingLight useLight, DependencyObject dependencyObject)
        {
            bool isChanged = false;

            var attribsCollection = dependencyObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attribsCollection != null)
            {
                if (attribsCollection.IsValueSet(DXAttributeType.IsCastingShadow))
                {
                    bool currentIsCastingShadow = useLight.IsCastingShadow;
                    bool newIsCastingShadow = attribsCollection.GetValueOrDefault<bool>(DXAttributeType.IsCastingShadow);

                    if (currentIsCastingShadow != newIsCastingShadow)
                    {
                        useLight.IsCastingShadow = newIsCastingShadow;
                        isChanged = true;
                    }
                }

                if (!_isAttachedToAttributeChanged)
                {
                    // Subscribing here means later attribute changes arrive at
                    // OnDXAttributeChanged. The subscription happens only if a collection already
                    // exists when this method first runs.
                    attribsCollection.SubscribeAttributeChanged(this);
                    _isAttachedToAttributeChanged = true;
                }
            }

            return isChanged;
        }


        /// <summary>
        /// This method implements the IWpfObjectNode.IsMyWpfObject that is used for finding WPF objects. This method is not directly called and is implemented to support Visual3DHelper static methods like HitTest, etc.
        /// </summary>
        /// <param name="originalWpfObject">A reference to an WPF Object.</param>
        /// <returns>Returns true if this SceneNode represents (wraps) provided originalWpfObject object.</returns>
        public bool IsMyWpfObject(object originalWpfObject)
        {
            // Compares references, not values, so two lights that look the same are still told
            // apart.
            return ReferenceEquals(originalWpfObject, WpfLight);
        }


        /// <summary>
        /// Returns all information about object as string.
        /// Using the parameters the developer can specify the details of what information should be included.
        /// </summary>
        /// <param name="showBounds">true to include bounds of the object</param>
        /// <param name="showTransform">true to show object's transformation</param>
        /// <param name="showDirtyFlags">true to show current DirtyFlags</param>
        /// <param name="showMaterialInfo">true to show material info (valid for MeshObjectNode)</param>
        /// <param name="showMeshInfo">true to show mesh info (valid for MeshObjectNode)</param>
        /// <returns></returns>
        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string text = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            if (Light != null)
                text += "  Light: " + Light.ToString();

            return text;
        }


        /// <summary>
        /// Release all resource created in InitializeResources.
        /// The released resources must be able to reinitialized with next InitializeResources call.
        /// </summary>
        /// <param name="disposing">true when called from Dispose method; false when called from finalizer</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // This flag is true exactly when the constructor attached the Changed handler.
                    if (isChangedHandlerAttached)
                    {
                        try
                        {
                            // WpfLight is not frozen - we can access it only if the current thread is the same thread as where the object was created!
                            if (WpfLight.Dispatcher != null && WpfLight.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
                                WpfLight.Changed -= WpfLightOnChanged;
                        }
                        catch
                        {}
                    }

                    if (_propertyTracker != null)
                    {
                        // Disposing the tracker stops Transform change callbacks before the light
                        // is taken away.
                        _propertyTracker.Dispose();
                        _propertyTracker = null;
                    }

                    OnDisconnectingFromDXScene();

                    if (light != null)
                    {
                        // The light is removed from the scene first, so the scene keeps no
                        // reference to it after this node drops it.
                        light.ParentSceneNode = null; // Since this Light will be disposed, the Light should not be used in any other place
                        light = null;
                    }
                }
            }
            finally
            {
                // Runs even if the cleanup above throws, so the base class always releases its own
                // resources.
                base.Dispose(disposing);
            }
        }
    }
}
