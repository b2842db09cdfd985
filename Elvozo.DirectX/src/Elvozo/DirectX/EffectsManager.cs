using System;
using System.Collections.Generic;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using System.Collections.ObjectModel;
using Elvozo.DirectX.Effects;

namespace Elvozo.DirectX
{
    /// <summary>
    /// EffectsManager class implements basic services for managing Effects and Shaders.
    /// 
    /// Effects are defining how to render 3D objects to the screen. They are hosting all required shaders and properties that are used for rendering.
    /// Effects and its shaders are set to the IDXDevice.ImmediateContext:
    ///SetEffect method.
    /// 
    /// There are two ways how Effect can be accessed:
    ///GetEffect basic method
    ///GetStandardEffect method used to access the Effect that will be used for all visual objects that will not have an Effect set to them
    /// 
    /// Shaders are usually the same for all Effects. For that reason the EffectsManager also defines methods for accessing Shaders.
    /// Typically you do not want to access Shaders direcly, but access them trough an effect.
    /// If you need to access shaders:
    ///GetShaders method is used to get both vertex shader and pixel shader.
    ///GetVertexShader method is used to access only vertex shader
    ///GetPixelShader method is used to access only pixel shader
    /// 
    /// </summary>
    public class EffectsManager : DXDeviceResource
    {
        private static readonly object objSyncAccess;
        private static List<ShaderBytecodeProvider> registeredShaderBytecodeProviders;

        private object objLockAccess = new object();

        // Cached shaders
        // ReSharper disable InconsistentNaming
        protected Dictionary<string, SharedDXResourceWrapper<VertexShader>> vertexShadersCache;
        protected Dictionary<string, SharedDXResourceWrapper<PixelShader>> pixelShadersCache;
        protected Dictionary<string, SharedDXResourceWrapper<GeometryShader>> geometryShadersCache;
        protected Dictionary<string, SharedDXResourceWrapper<InputLayout>> inputLayoutCache;
        // ReSharper restore InconsistentNaming

        // Effects
        private readonly List<Effect>      effects;
        private ReadOnlyCollection<Effect> effectsReadOnlyWrapper;

        private Effect standardEffect;
        private Effect standardEffectInstance; // used when the standardEffect changed and we need to render object without a cusotm standardEffectInstance
        private SpriteEffect standardSpriteEffect;

        private bool isCustomStandardEffect;

        #region Public properties

        /// <summary>
        /// EffectsCount returns number of currently registered effects.
        /// </summary>
        public int EffectsCount
        {
            get { return effects.Count; }
        }


        /// <summary>
        /// Effects return ReadOnlyCollection of all currently registered effects.
        /// </summary>
        public ReadOnlyCollection<Effect> Effects
        {
            get
            {
                // The wrapper is a live read-only view over the effects list, so it reflects later
                // changes. It is rebuilt lazily after RegisterEffect sets it to null.
                if (effectsReadOnlyWrapper == null)
                {
                    lock (effects)
                    {
                        effectsReadOnlyWrapper = new ReadOnlyCollection<Effect>(effects);
                    }
                }

                return effectsReadOnlyWrapper;
            }
        }


        /// <summary>
        /// Returns true if the current StandardEffect is of a different type than DirectX.Effects.StandardEffect
        /// </summary>
        public bool IsCustomStandardEffect
        {
            get { return isCustomStandardEffect; }
            private set { isCustomStandardEffect = value; }
        }

        #endregion


        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public EffectsManager()
        {
            effects = new List<Effect>();

            InitializeProperties();
        }

        #endregion

        private void InitializeProperties()
        {
            lock (objLockAccess)
            {
                vertexShadersCache = new Dictionary<string, SharedDXResourceWrapper<VertexShader>>();
                inputLayoutCache = new Dictionary<string, SharedDXResourceWrapper<InputLayout>>();
                pixelShadersCache = new Dictionary<string, SharedDXResourceWrapper<PixelShader>>();
                geometryShadersCache = new Dictionary<string, SharedDXResourceWrapper<GeometryShader>>();
            }
        }


        static EffectsManager()
        {
            // Providers are kept in a static list, so every EffectsManager instance sees the same
            // registrations. The list is also used as the lock object for all provider access.
            registeredShaderBytecodeProviders = new List<ShaderBytecodeProvider>();


            // Register assembly with dx.engine shaders
            RegisterShaderResourceStatic(new AssemblyShaderBytecodeProvider(typeof(DXDevice).Assembly, "Elvozo.DirectX.Resources.Shaders"));
        }


        #region RegisterShaderResource & UnregisterShaderResource
        /// <summary>
        /// Method that registers a new shader loader that implements GetShaderBytecode method that returns byte array for shader by its name.
        /// </summary>
        /// <param name="newShaderResource"></param>
        public bool RegisterShaderResource(ShaderBytecodeProvider newShaderResource)
        {
            return RegisterShaderResourceStatic(newShaderResource);           
        }

        /// <summary>
        /// Static method that registers a new shader loader that implements GetShaderBytecode method that returns byte array for shader by its name.
        /// </summary>
        /// <param name="newShaderBytecodeProvider"></param>
        public static bool RegisterShaderResourceStatic(ShaderBytecodeProvider newShaderBytecodeProvider)
        {
            lock (registeredShaderBytecodeProviders)
            {
                // Duplicates are detected by reference, not by equality. Two separate provider
                // instances for the same source are both added.
                if (registeredShaderBytecodeProviders.Count > 0)
                {
                    // Check if the newShaderBytecodeProvider does not exist in the current list
                    for (int i = 0; i < registeredShaderBytecodeProviders.Count; i++)
                    {
                        if (ReferenceEquals(registeredShaderBytecodeProviders[i], newShaderBytecodeProvider))
                            return false; // The provider already exists in the list
                    }
                }

                registeredShaderBytecodeProviders.Add(newShaderBytecodeProvider);
            }

            return true;
        }


        /// <summary>
        /// Method that registers a new shader loader from a byte array.
        /// 
        /// This method simply calls RegisterShaderResourceStatic method.
        /// </summary>
        /// <param name="resourceName"></param>
        /// <param name="shaderBytecode"></param>
        /// <returns></returns>
        public bool RegisterShaderResource(string resourceName, byte[] shaderBytecode)
        {
            return RegisterShaderResourceStatic(resourceName, shaderBytecode);
        }

        /// <summary>
        /// Static method that registers a new shader loader from a byte array.
        /// </summary>
        /// <param name="resourceName"></param>
        /// <param name="shaderBytecode"></param>
        /// <returns></returns>
        public static bool RegisterShaderResourceStatic(string resourceName, byte[] shaderBytecode)
        {
            // The lock is released before the new provider is added, and
            // RegisterShaderResourceStatic takes it again. Two threads registering the same name
            // at the same moment can therefore both pass this check.
            lock (registeredShaderBytecodeProviders)
            {
                int count = registeredShaderBytecodeProviders.Count;

                for (int i = 0; i < count; i++)
                {
                    var simpleShaderBytecodeProvider = registeredShaderBytecodeProviders[i] as SimpleShaderBytecodeProvider;
                    if (simpleShaderBytecodeProvider == null)
                        continue;

                    // Only SimpleShaderBytecodeProvider entries are compared by ResourceName.
                    // Other provider types are never treated as duplicates of a byte-array
                    // registration.
                    if (simpleShaderBytecodeProvider.ResourceName == resourceName)
                        return false; // The provider already exists in the list
                }
            }

            var simpleLoader = new SimpleShaderBytecodeProvider(resourceName, shaderBytecode);
            return RegisterShaderResourceStatic(simpleLoader);
        }



        /// <summary>
        /// UnregisterShaderResource can be used to remove resource loaded by the RegisterShaderResource
        /// </summary>
        /// <param name="shaderResource"></param>
        /// <returns></returns>
        public bool UnregisterShaderResource(ShaderBytecodeProvider shaderResource)
        {
            return UnregisterShaderResourceStatic(shaderResource);
        }

        /// <summary>
        /// Static method that can be used to remove resource loaded by the RegisterShaderResourceStatic
        /// </summary>
        /// <param name="shaderBytecodeProvider"></param>
        /// <returns>Returns true if the resource was found and removed, or false if the resource was not found</returns>
        public static bool UnregisterShaderResourceStatic(ShaderBytecodeProvider shaderBytecodeProvider)
        {
            lock (registeredShaderBytecodeProviders)
            {
                int count = registeredShaderBytecodeProviders.Count;

                // Only the first matching entry is removed. Because registration rejects the same
                // reference twice, at most one entry can match.
                for (int i = 0; i < count; i++)
                {
                    if (!ReferenceEquals(registeredShaderBytecodeProviders[i], shaderBytecodeProvider))
                        continue;

                    registeredShaderBytecodeProviders.RemoveAt(i);
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// UnloadShaderResource method can be used to remove a shader resource that was loaded from a bytecode-byte-array. This method uses the specified resource name to search for resource.
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public bool UnregisterShaderResource(string resourceName)
        {
            return UnregisterShaderResourceStatic(resourceName);
        }

        /// <summary>
        /// Static methodStatic  UnloadShaderResource method can be used to remove a shader resource that was loaded from a bytecode-byte-array. This method uses the specified resource name to search for resource.
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static bool UnregisterShaderResourceStatic(string resourceName)
        {
            lock (registeredShaderBytecodeProviders)
            {
                int count = registeredShaderBytecodeProviders.Count;

                // Only the first SimpleShaderBytecodeProvider with this exact, case-sensitive name
                // is removed. Other provider types that serve the same name stay registered.
                for (int i = 0; i < count; i++)
                {
                    var simpleShaderBytecodeProvider = registeredShaderBytecodeProviders[i] as SimpleShaderBytecodeProvider;
                    if (simpleShaderBytecodeProvider == null)
                        continue;

                    if (simpleShaderBytecodeProvider.ResourceName != resourceName)
                        continue;

                    registeredShaderBytecodeProviders.RemoveAt(i);
                    return true;
                }
            }

            return false; 
        }


        /// <summary>
        /// Method that return all registered resource names that can be loaded.
        /// </summary>
        /// <returns></returns>
        public string[] GetRegisteredShaderResourceNames()
        {
            return GetRegisteredShaderResourceNamesStatic();
        }

        /// <summary>
        /// Static method that return all registered resource names that can be loaded.
        /// </summary>
        /// <returns></returns>
        public static string[] GetRegisteredShaderResourceNamesStatic()
        {
            // Names are merged across all providers with duplicates dropped. The first provider in
            // registration order decides the position of each name. For example, providers
            // returning {"A","B"} and {"B","C"} give {"A","B","C"}.
            var resourceNames = new List<string>();

            lock (registeredShaderBytecodeProviders)
            {
                for (int i = 0; i < registeredShaderBytecodeProviders.Count; i++)
                {
                    string[] providerResourceNames = registeredShaderBytecodeProviders[i].GetAllResourceNames();
                    foreach (string resourceName in providerResourceNames)
                    {
                        if (!resourceNames.Contains(resourceName))
                            resourceNames.Add(resourceName);
                    }
                }
            }

            return resourceNames.ToArray();
        }
        #endregion


        /// <summary>
        /// GetShaderBytes method returns byte array that contains bytecode for specified shader.
        /// Loading shader is delegated to loaders registered with the RegisterShadersResource method.
        /// </summary>
        /// <param name="resourceName">shader name</param>
        /// <param name="throwExceptionIfNotFound">if true then ShaderCreationException exception is thrown if shader is not found</param>
        /// <returns></returns>
        /// <exception cref="DXEngineException"></exception>
        public virtual byte[] GetShaderBytes(string resourceName, bool throwExceptionIfNotFound = false)
        {
            // A null name throws. An empty name is passed on to the providers.
            if (resourceName == null)
                throw new ArgumentNullException("resourceName");

            byte[] shaderBytes = null;

            lock (registeredShaderBytecodeProviders)
            {
                // Providers are searched from the last registered to the first, so a provider
                // registered later overrides one registered earlier for the same resource name.
                // The engine's own shaders, registered in the static constructor, therefore have
                // the lowest priority. The first non-null result wins.
                for (int providerIndex = registeredShaderBytecodeProviders.Count - 1; providerIndex >= 0; providerIndex--)
                {
                    shaderBytes = registeredShaderBytecodeProviders[providerIndex].GetShaderBytecode(resourceName);
                    if (shaderBytes != null)
                        break;
                }
            }

            // When throwExceptionIfNotFound is false, a missing shader returns null, and callers
            // must handle that.
            if ((shaderBytes == null) && throwExceptionIfNotFound)
                throw new DXEngineException(String.Format("Cannot find shader resource with name {0}. Shaders can be only loaded from assemblies that were registered with the EffectsManager.RegisterShadersResource method.", resourceName));

            return shaderBytes;
        }

        #region Methods for accessing Effects

        /// <summary>
        /// RegisterEffect method registers newEffect with the EffectManager.
        /// Later this effect can be access with the GetEffect method.
        /// </summary>
        /// <param name="effect"></param>
        /// <exception cref="System.ObjectDisposedException"></exception>
        /// <exception cref="System.ArgumentNullException"></exception>
        public void RegisterEffect(Effect effect)
        {
            RegisterEffect(effect, true);
        }


        /// <summary>
        /// RegisterEffect method registers newEffect with the EffectManager.
        /// Later this effect can be access with the GetEffect method.
        /// </summary>
        /// <param name="effect"></param>
        /// <param name="lockObject">when calling to the RegisterEffect from the constructor it is not required to lock effects collection</param>
        private void RegisterEffect(Effect effect, bool lockObject)
        {
            // When lockObject is false, the caller must already hold the lock on effects.
            // GetEffect<T>, GetStandardEffect and SetStandardEffect call this while inside that
            // lock.
            if (lockObject)
                lock (effects)
                {
                    RegisterEffectLockLess(effect);
                }
            else
                RegisterEffectLockLess(effect);

            // Resources are initialized only once, using this manager's device. An effect that was
            // initialized before it was registered is not initialized again.
            if (!effect.IsInitialized)
                effect.InitializeResources(parentDXDevice);

            // This drops the cached read-only wrapper so the Effects property creates it again.
            this.effectsReadOnlyWrapper = null;

            // The event is raised even when the same instance was already registered and nothing
            // changed in the list.
            OnEffectRegistered(effect);
        }

        private void RegisterEffectLockLess(Effect effect)
        {
            Type effectType = effect.GetType();

            // Remove effect with the same type from the list of effects
            Effect currentEffect = null;

            int effectsCount = effects.Count; // moving this 'effects.Count' out of the loop helps performance because GetEffect is often called in the rendering loop and effects.Count would be read each time

            // Only one effect per exact runtime type is kept. A derived type counts as a different
            // type, so a derived effect and its base can both be registered.
            for (int i = 0; i < effectsCount; i++)
            {
                if (effects[i].GetType() == effectType)
                {
                    currentEffect = effects[i];
                    break;
                }
            }

            if (currentEffect != null)
            {
                // Registering the instance that is already in the list is a no-op here, so no
                // second AddRef is taken.
                if (ReferenceEquals(currentEffect, effect))
                    return;
                
                // The previous effect of the same type is removed and this manager's reference to
                // it is released. Holders of other references keep it alive.
                effects.Remove(currentEffect);
                currentEffect.Dispose();
            }

            effects.Add(effect);
            // The manager holds its own reference to every effect in the list. Dispose releases
            // that reference.
            effect.AddRef();
        }


        /// <summary>
        /// Method returns the effect that is of type T.
        /// If an Effect with the properType is not registered the method creates a new one by using its default constructor.
        /// </summary>
        /// <typeparam name="T">type of effect that is derived from Effect</typeparam>
        /// <param name="createNewEffectInstanceIfNotFound">if true and the effect cannot be find a new instance of type T is created</param>
        /// <param name="exactlyMatchType">if true method returns the effect that is exactly of the specified type. if false method returns the effect that can be assigned to object of type T</param>
        /// <returns>the effect that is of type T</returns>
        /// <exception cref="System.TypeLoadException">If createNewEffectInstanceIfNotFound is set to true and an effect cannot be created by using the new T() constructor</exception>
        public virtual T GetEffect<T>(bool createNewEffectInstanceIfNotFound = true, bool exactlyMatchType = true)
                                                                                                       where T : Effect
        {
            T foundEffect;

            lock (effects)
            {
                foundEffect = null;

                // The list is walked backwards so that removing a disposed entry does not skip or
                // shift entries that have not been visited yet.
                for (int i = effects.Count - 1; i >= 0; i--)
                {
                    // If the next two lines only could be replaced with "effects[i] is T" but the current code is more clear
                    Effect currentEffect = effects[i];
                    // exactlyMatchType compares the runtime type exactly. With false, the first
                    // assignable effect found from the end of the list is returned, which may be a
                    // derived type.
                    if (exactlyMatchType && (currentEffect == null || (currentEffect.GetType() != typeof(T))))
                        continue;

                    if (!exactlyMatchType && !(currentEffect is T))
                        continue;


                    // A disposed effect is dropped from the list and the search continues, so a
                    // stale entry never gets returned.
                    if (currentEffect.IsDisposed)
                    {
                        effects.Remove(currentEffect);
                        continue;
                    }

                    foundEffect = (T) currentEffect;
                    // The caller receives its own reference and must Dispose it when done.
                    foundEffect.AddRef();
                    break;
                }

                if ((foundEffect == null) && createNewEffectInstanceIfNotFound)
                {
                    // This requires a public parameterless constructor. Activator.CreateInstance
                    // throws when there is none. The new effect is registered without taking the
                    // lock again because the lock on effects is already held.
                    foundEffect = (T)Activator.CreateInstance(typeof(T));

                    
                    if (foundEffect != null)
                        RegisterEffect(foundEffect, false);
                }
            }

            return foundEffect;
        }

        /// <summary>
        /// Use GetEffect to access effect with the specified name. If the effect cannot be found null is returned.
        /// </summary>
        /// <param name="effectName"></param>
        /// <returns></returns>
        public virtual Effect GetEffect(string effectName)
        {
            Effect foundEffect;

            lock (effects)
            {
                foundEffect = null;
                int count = effects.Count;
                for (int i = 0; i < count; i++)
                {
                    string name = effects[i].Name;
                    // Names are compared case-insensitively, and only the first match is
                    // considered.
                    if (!String.Equals(name, effectName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foundEffect = effects[i];

                    // If the first effect with this name is disposed, it is removed and null is
                    // returned. The search does not go on to later effects with the same name.
                    if (foundEffect.IsDisposed)
                    {
                        effects.Remove(foundEffect);
                        foundEffect = null;
                        break;
                    }

                    // The caller receives its own reference and must Dispose it.
                    foundEffect.AddRef();
                    break;
                }
            }

            return foundEffect;
        }


        /// <summary>
        /// Method returns true if the effect with the specified name was previously registered with the RegisterEffect method.
        /// </summary>
        /// <param name="effectName"></param>
        /// <returns></returns>
        public bool IsEffectRegistered(string effectName)
        {
            lock (effects)
            {
                int count = effects.Count;
                for (int i = 0; i < count; i++)
                {
                    string name = effects[i].Name;
                    // This checks names only. It does not check whether the matching effect is
                    // disposed.
                    if (!String.Equals(name, effectName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    return true;
                }
            }

            return false;
        }



        /// <summary>
        /// Method returns currently set standard effect.
        /// Standard effect is used for rendering objects that do not have the Effect or EffectBinding assigned.
        /// </summary>
        /// <returns></returns>
        public virtual Effect GetStandardEffect()
        {
            Effect foundEffect;

            lock (effects)
            {
                // The standard effect set through SetStandardEffect, or the one resolved earlier,
                // is returned first as long as it is still alive.
                foundEffect = standardEffectInstance;

                if ((foundEffect != null) && !foundEffect.IsDisposed)
                {
                    foundEffect.AddRef();
                    return foundEffect;
                }

                // A disposed standard effect instance is dropped from the list, and the standard
                // effect is resolved again.
                if ((foundEffect != null) && foundEffect.IsDisposed)
                {
                    effects.Remove(foundEffect);
                    standardEffectInstance = null;
                }


                // standardEffect remembers the built-in or found StandardEffect. It is used when
                // there is no live custom instance.
                Effect effectInstance = standardEffect;
                if ((effectInstance != null) && effectInstance.IsDisposed)
                    effectInstance = null;

                // Try to find standard effect instance
                if (effectInstance == null)
                {
                    // The search goes backwards for a StandardEffect, including derived types, and
                    // removes disposed entries it passes over.
                    for (int i = effects.Count - 1; i >= 0; i--)
                    {
                        var currentStandardEffect = effects[i] as StandardEffect;
                        if (currentStandardEffect == null)
                            continue;

                        if (currentStandardEffect.IsDisposed)
                        {
                            effects.Remove(currentStandardEffect);
                            continue;
                        }

                        effectInstance = currentStandardEffect;
                        effectInstance.AddRef();
                        break;
                    }

                    if (effectInstance == null)
                    {
                        // When no StandardEffect exists, one is created and registered while the
                        // lock is already held.
                        effectInstance = new StandardEffect();
                        RegisterEffect(effectInstance, false);
                    }

                    standardEffect = effectInstance;
                }

                foundEffect = effectInstance;
                standardEffectInstance = effectInstance;

                // Every call gives the caller one more reference, which must be released with
                // Dispose.
                foundEffect.AddRef();
            }

            return foundEffect;
        }


        /// <summary>
        /// SetStandardEffect method replaces the current standard effect with the newStandardEffect.
        /// Note that this method automatically call newStandardEffect.AddRef().
        /// </summary>
        /// <param name="newStandardEffect"></param>
        /// <exception cref="System.ObjectDisposedException"></exception>
        /// <exception cref="System.ArgumentNullException"></exception>
        public virtual void SetStandardEffect(Effect newStandardEffect)
        {
            lock (effects)
            {
                // Setting the same instance again does nothing, and IsCustomStandardEffect keeps
                // its current value.
                if (standardEffectInstance == newStandardEffect)
                    return;

                standardEffectInstance = newStandardEffect;

                bool effectExists = false;
                int count = effects.Count;

                for (int i = 0; i < count; i++)
                {
                    // An existing effect is matched by case-insensitive name, not by reference. If
                    // another effect with the same name is already registered, newStandardEffect
                    // is not registered and does not get the manager's reference.
                    if (String.Equals(effects[i].Name, newStandardEffect.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        effectExists = true;
                        break;
                    }
                }

                if (!effectExists)
                    RegisterEffect(newStandardEffect, false);

                // Only the exact DirectX.Effects.StandardEffect type counts as not custom. A
                // subclass of StandardEffect is reported as custom.
                IsCustomStandardEffect = (newStandardEffect.GetType() != typeof (DirectX.Effects.StandardEffect));
            }
        }


        /// <summary>
        /// Method returns currently set standard effect.
        /// Standard effect is used for rendering objects that do not have the Effect or EffectBinding assigned.
        /// </summary>
        /// <returns></returns>
        public virtual SpriteEffect GetStandardSpriteEffect()
        {
            SpriteEffect effect;

            // Create standardSpriteEffect
            lock(effects)
            {
                // The sprite effect is created lazily once and initialized on this manager's
                // device. It is never added to the effects list, so GetEffect and the Effects
                // property do not return it.
                effect = standardSpriteEffect;
                if (effect == null)
                {
                    effect = new StandardSpriteEffect();
                    effect.InitializeResources(parentDXDevice);
                    standardSpriteEffect = effect;                
                }

                // Each call adds a reference for the caller. The manager's own hold is released in
                // Dispose with DisposeAllReferences.
                effect.AddRef();
            }

            return effect;
        }
        #endregion

        #region Methods for accessing Shader Cache
        /// <summary>
        /// GetVertexShader returns the VertexShader object that are created by using the specified shader bytecode.
        /// Method automatically creates VertexShader and InputLayout objects.
        /// 
        /// Implementation of this method caches vertex shaders. So when calling GetVertexShader multiple times with the same vertexShaderBytes (or by using the same resourceName)
        /// then those calls will return references to the same vertex shader object.
        /// 
        /// When using this method be sure that:
        /// A - you correctly handle the returned vertex shader and call All references must be disposed (so shared resources are all released).
        /// B - you do not dispose the resource! (e.g. to do not call vertexShader.Dispose() - but call vertexShader.Dispose())
        /// 
        /// </summary>
        /// <param name="vertexShaderResourceName">vertex shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="vertexLayoutDesc">array of vertex InputElement descriptions used when creating an InputLayout object</param>
        /// <param name="inputLayoutSharedResource">output parameter that returns a reference to the InputLayout. When calling this method it is not required to call inputLayoutSharedResource.AddRef().</param>
        /// <param name="throwExceptionIfNotFound">if set to true then ResourceCreationException exception is raised when a required shader bytecode is not found.</param>
        /// <returns></returns>
        /// <exception cref="DXEngineException"></exception>
        /// <exception cref="ResourceCreationException"></exception>
        public virtual SharedDXResourceWrapper<VertexShader> GetVertexShader(string vertexShaderResourceName, InputElement[] vertexLayoutDesc, 
                                                                             out SharedDXResourceWrapper<InputLayout> inputLayoutSharedResource,
                                                                             bool throwExceptionIfNotFound = true)
        {
            // Both arguments are validated before the lock is taken, so bad input never touches
            // the caches.
            if (String.IsNullOrEmpty(vertexShaderResourceName))
                throw new ArgumentException("vertexShaderResourceName is null or empty.", "vertexShaderResourceName");

            if (vertexLayoutDesc == null || vertexLayoutDesc.Length == 0)
                throw new ArgumentException("vertexLayoutDesc is null or empty.", "vertexLayoutDesc");

            
            // There are some Set calls that use null to use the default value, so adding vertex shader to the cache
            // would require adding some special 'DefaultVertexShader' key to manage the cache. This would mean that more code would have to be written.
            
            string cacheKeyName = vertexShaderResourceName;


            SharedDXResourceWrapper<VertexShader> resultVertexShaderSharedResource;

            lock (objLockAccess)
            {
                // Cache is different for each shader resource name and shader file name

                // Try to get shader from cache
                if (vertexShadersCache.TryGetValue(cacheKeyName, out resultVertexShaderSharedResource))
                {
                    // A wrapper that was fully released is dropped so that a new shader is created
                    // below.
                    if (resultVertexShaderSharedResource.IsDisposed)
                    {
                        vertexShadersCache.Remove(cacheKeyName);
                        resultVertexShaderSharedResource = null;
                    }
                    else
                    {
                        // This throws when the wrapped DirectX object was disposed directly
                        // instead of through the wrapper. Such a resource must not be handed out
                        // again.
                        CheckDirectXResourceValid(resultVertexShaderSharedResource.Resource);
                        resultVertexShaderSharedResource.AddRef();
                    }
                }

                if (inputLayoutCache.TryGetValue(cacheKeyName, out inputLayoutSharedResource))
                {
                    if (inputLayoutSharedResource.IsDisposed)
                    {
                        inputLayoutCache.Remove(cacheKeyName);
                        inputLayoutSharedResource = null;
                    }
                    else
                    {
                        CheckDirectXResourceValid(inputLayoutSharedResource.Resource);
                        inputLayoutSharedResource.AddRef();
                    }
                }


                // The vertex shader and the input layout are cached separately. Bytecode is loaded
                // when either one is missing, and only the missing one is created.
                if (resultVertexShaderSharedResource == null || inputLayoutSharedResource == null)
                {
                    byte[] vertexShaderBytes = GetShaderBytes(vertexShaderResourceName, throwExceptionIfNotFound);

                    if (vertexShaderBytes != null)
                    {
                        if (resultVertexShaderSharedResource == null)
                        {
                            VertexShader vertexShader;

                            try
                            {
                                // Creation failures are rethrown as an exception logged through
                                // the device, and nothing is added to the cache.
                                vertexShader = new VertexShader(parentDXDevice.Device, vertexShaderBytes, null);
                            }
                            catch (Exception ex)
                            {
                                throw parentDXDevice.CreateAndLogException(objSyncAccess, this.Id, "Error creating VertexShader", ex);
                            }

                            resultVertexShaderSharedResource = new SharedDXResourceWrapper<VertexShader>(vertexShader, null);

                            // Debug names are set only on a debug device, so that they show in
                            // graphics debugging output.
                            if (parentDXDevice.IsDebugDevice)
                            {
                                vertexShader.DebugName = vertexShaderResourceName;
                                resultVertexShaderSharedResource.Name = vertexShaderResourceName;
                            }

                            // This adds the reference that is returned to the caller. The caller
                            // releases it with Dispose, not by disposing the inner resource.
                            resultVertexShaderSharedResource.AddRef();

                            // Add to cache
                            vertexShadersCache.Add(cacheKeyName, resultVertexShaderSharedResource);
                        }

                        if (inputLayoutSharedResource == null)
                        {
                            InputLayout inputLayout;

                            try
                            {
                                // The input layout is validated against the vertex shader's input
                                // signature in the bytecode, so the layout description must match
                                // the shader's inputs.
                                inputLayout = new InputLayout(parentDXDevice.Device,
                                    vertexShaderBytes, // vertex shader code is used to define how to pass input data to the shader
                                    vertexLayoutDesc);
                            }
                            catch (Exception ex)
                            {
                                throw parentDXDevice.CreateAndLogException(objSyncAccess, this.Id, "Error creating InputLayout", ex);
                            }

                            inputLayoutSharedResource = new SharedDXResourceWrapper<InputLayout>(inputLayout, null);
                            
                            if (parentDXDevice.IsDebugDevice)
                            {
                                inputLayoutSharedResource.Name = vertexShaderResourceName + "_InputLayout";
                                inputLayout.DebugName = inputLayoutSharedResource.Name;
                            }

                            inputLayoutSharedResource.AddRef();

                            inputLayoutCache.Add(cacheKeyName, inputLayoutSharedResource);
                        }
                    }
                    else
                    {
                        // When throwExceptionIfNotFound is true, GetShaderBytes has already
                        // thrown. Otherwise null is returned, and inputLayoutSharedResource may
                        // still be set from the cache.
                        if (throwExceptionIfNotFound)
                            throw new ResourceCreationException("Cannot find vertex shader resource " + vertexShaderResourceName);
                    }
                }
            }

            return resultVertexShaderSharedResource;
        }


        /// <summary>
        /// GetPixelShader returns the PixelShader objects that are created by using the specified shader bytecode.
        ///
        /// Implementation of this method caches pixel shaders. So when calling GetPixelShader multiple times with the same pixelShaderBytes (or by using the same resourceName)
        /// then those calls will return references to the same pixel shader object.
        /// 
        /// When using this method be sure that:
        /// A - you correctly handle the returned pixel shader and call All references must be disposed (so shared resources are all released).
        /// B - you do not dispose the resource! (e.g. to do not call vertexShader.Dispose() - but call vertexShader.Dispose())
        /// 
        /// </summary>
        /// <param name="pixelShaderResourceName">pixel shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="throwExceptionIfNotFound">if set to true then ResourceCreationException exception is raised when a required shader bytecode is not found.</param>
        /// <returns></returns>
        /// <exception cref="DXEngineException"></exception>
        /// <exception cref="ResourceCreationException"></exception>
        public virtual SharedDXResourceWrapper<PixelShader> GetPixelShader(string pixelShaderResourceName, bool throwExceptionIfNotFound = true)
        {
            if (String.IsNullOrEmpty(pixelShaderResourceName))
                throw new ArgumentException("pixelShaderResourceName is null or empty.", "pixelShaderResourceName");


            string cacheKeyName = pixelShaderResourceName;

            
            SharedDXResourceWrapper<PixelShader> pixelShader;

            lock (objLockAccess)
            {
                // Try to get shader from cache
                if (pixelShadersCache.TryGetValue(cacheKeyName, out pixelShader))
                {
                    if (pixelShader.IsDisposed)
                    {
                        pixelShadersCache.Remove(cacheKeyName);
                        pixelShader = null;
                    }
                    else
                    {
                        // This throws if the inner PixelShader was disposed directly and not
                        // through the wrapper.
                        CheckDirectXResourceValid(pixelShader.Resource);
                        pixelShader.AddRef();
                    }
                }

                if (pixelShader == null)
                {
                    // With throwExceptionIfNotFound false, a missing resource returns null and
                    // nothing is cached.
                    byte[] pixelShaderByteCode = GetShaderBytes(pixelShaderResourceName, throwExceptionIfNotFound);
                    if (pixelShaderByteCode != null)
                    {
                        PixelShader pixelShaderNoShared;

                        try
                        {
                            // Create the pixel shader
                            pixelShaderNoShared = new PixelShader(parentDXDevice.Device, pixelShaderByteCode, null);
                        }
                        catch (Exception ex)
                        {
                            throw parentDXDevice.CreateAndLogException(objSyncAccess, this.Id, "Error creating PixelShader", ex);
                        }

                        pixelShader = new SharedDXResourceWrapper<PixelShader>(pixelShaderNoShared, null);

                        if (parentDXDevice.IsDebugDevice)
                        {
                            pixelShaderNoShared.DebugName = pixelShaderResourceName;
                            pixelShader.Name = pixelShaderResourceName;
                        }

                        pixelShader.AddRef();

                        pixelShadersCache.Add(cacheKeyName, pixelShader);
                    }
                    else
                    {
                        if (throwExceptionIfNotFound)
                            throw new ResourceCreationException("Cannot find pixel shader resource " + pixelShaderResourceName);
                    }
                }
            }

            return pixelShader;
        }


        /// <summary>
        /// GetGeometryShader returns the requested geometry shader object.
        /// </summary>
        /// <param name="geometryShaderResourceName">geometry shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="throwExceptionIfNotFound">if set to true then ResourceCreationException exception is raised when a required shader bytecode is not found.</param>
        /// <returns></returns>
        /// <exception cref="DXEngineException"></exception>
        /// <exception cref="ResourceCreationException"></exception>
        public virtual SharedDXResourceWrapper<GeometryShader> GetGeometryShader(string geometryShaderResourceName, bool throwExceptionIfNotFound = true)
        {
            if (String.IsNullOrEmpty(geometryShaderResourceName))
                throw new ArgumentException("geometryShaderResourceName is null or empty.", "geometryShaderResourceName");


            // Geometry shaders need feature level 10_0 or higher. Below that, this returns null or
            // throws before any cache lookup.
            if (parentDXDevice.DeviceCapabilities.FeatureLevel < FeatureLevel.Level_10_0)
            {
                if (throwExceptionIfNotFound)
                    throw new Exception("Cannot create geometry shader because the current feature level does not support it");

                return null;
            }

            
            string cacheKeyName = geometryShaderResourceName;


            SharedDXResourceWrapper<GeometryShader> geometryShader;

            lock (objLockAccess)
            {
                // Try to get shader from cache
                if (geometryShadersCache.TryGetValue(cacheKeyName, out geometryShader))
                {
                    if (geometryShader.IsDisposed)
                    {
                        geometryShadersCache.Remove(cacheKeyName);
                        geometryShader = null;
                    }
                    else
                    {
                        // This throws if the inner GeometryShader was disposed directly and not
                        // through the wrapper.
                        CheckDirectXResourceValid(geometryShader.Resource);
                        geometryShader.AddRef();
                    }
                }

                if (geometryShader == null)
                {
                    byte[] geometryShaderByteCode = GetShaderBytes(geometryShaderResourceName, throwExceptionIfNotFound);
                    if (geometryShaderByteCode != null)
                    {
                        GeometryShader geometryShaderNoShared;

                        try
                        {
                            // Create the geometry shader
                            geometryShaderNoShared = new GeometryShader(parentDXDevice.Device, geometryShaderByteCode, null);
                        }
                        catch (Exception ex)
                        {
                            throw parentDXDevice.CreateAndLogException(objSyncAccess, this.Id, "Error creating GeometryShader", ex);
                        }

                        geometryShader = new SharedDXResourceWrapper<GeometryShader>(geometryShaderNoShared, null);

                        if (parentDXDevice.IsDebugDevice)
                        {
                            geometryShaderNoShared.DebugName = geometryShaderResourceName;
                            geometryShader.Name = geometryShaderResourceName;
                        }

                        geometryShader.AddRef();

                        geometryShadersCache.Add(cacheKeyName, geometryShader);
                    }
                    else
                    {
                        if (throwExceptionIfNotFound)
                            throw new ResourceCreationException("Cannot find geometry shader resource " + geometryShaderResourceName);
                    }
                }
            }

            return geometryShader;
        }

        /// <summary>
        /// GetShaders is a convenient method that combines calling methods GetVertexShader and GetPixelShader.
        /// 
        /// Implementation of this method caches (and shares) VertexShader, PixelShader and InputLayoutObjects.
        /// The cache key is the vertexShaderResourceName and pixelShaderResourceName values.
        /// So when calling GetShaders with the same vertexShaderResourceName and pixelShaderResourceName values then this method returns the same shader objects that were previously created.
        /// </summary>
        /// <param name="vertexShaderResourceName">vertex shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="pixelShaderResourceName">pixel shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="vertexLayoutDesc">array of vertex InputElement descriptions used when creating an InputLayout object</param>
        /// <param name="vertexShaderSharedResource">output parameter that returns a reference to the VertexShader. When calling this method it is not required to call vertexShader.AddRef().</param>
        /// <param name="pixelShaderSharedResource">output parameter that returns a reference to the PixelShader. When calling this method it is not required to call pixelShader.AddRef().</param>
        /// <param name="inputLayoutSharedResource">output parameter that returns a reference to the InputLayout. When calling this method it is not required to call inputLayoutSharedResource.AddRef().</param>
        /// <param name="throwExceptionIfShadersNotFound">if set to true then ResourceCreationException exception is raised when a required shader bytecode is not found.</param>
        public void GetShaders(string vertexShaderResourceName, string pixelShaderResourceName, InputElement[] vertexLayoutDesc, 
                               out SharedDXResourceWrapper<VertexShader> vertexShaderSharedResource, 
                               out SharedDXResourceWrapper<PixelShader> pixelShaderSharedResource,
                               out SharedDXResourceWrapper<InputLayout> inputLayoutSharedResource,
                               bool throwExceptionIfShadersNotFound = true)
        {
            SharedDXResourceWrapper<GeometryShader> geometryShaderSharedResource;
            // No geometry shader name is passed, so the geometry output is always null and is
            // discarded.
            GetShaders(vertexShaderResourceName, null, pixelShaderResourceName, vertexLayoutDesc,
                       out vertexShaderSharedResource, out geometryShaderSharedResource, out pixelShaderSharedResource, out inputLayoutSharedResource,
                       throwExceptionIfShadersNotFound);
        }


        /// <summary>
        /// GetShaders is a convenient method that combines calling methods GetVertexShader, GetGeometryShader and GetPixelShader.
        /// </summary>
        /// <param name="vertexShaderResourceName">vertex shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="geometryShaderResourceName">geometry shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="pixelShaderResourceName">pixel shader resource name. This is used to load shader bytecode if such resource is already loaded to the GraphicsProvider.</param>
        /// <param name="vertexLayoutDesc">array of vertex InputElement descriptions used when creating an InputLayout object</param>
        /// <param name="vertexShaderSharedResource">output parameter that returns a reference to the VertexShader. When calling this method it is not required to call vertexShader.AddRef().</param>
        /// <param name="geometryShaderSharedResource">output parameter that returns a reference to the GeometryShader. When calling this method it is not required to call geometryShaderSharedResource.AddRef().</param>
        /// <param name="pixelShaderSharedResource">output parameter that returns a reference to the PixelShader. When calling this method it is not required to call pixelShader.AddRef().</param>
        /// <param name="inputLayoutSharedResource">output parameter that returns a reference to the InputLayout. When calling this method it is not required to call inputLayoutSharedResource.AddRef().</param>
        /// <param name="throwExceptionIfShadersNotFound">if set to true then ResourceCreationException exception is raised when a required shader bytecode is not found.</param>
        public void GetShaders(string vertexShaderResourceName, string geometryShaderResourceName, string pixelShaderResourceName, InputElement[] vertexLayoutDesc,
                               out SharedDXResourceWrapper<VertexShader> vertexShaderSharedResource, 
                               out SharedDXResourceWrapper<GeometryShader> geometryShaderSharedResource, 
                               out SharedDXResourceWrapper<PixelShader> pixelShaderSharedResource,
                               out SharedDXResourceWrapper<InputLayout> inputLayoutSharedResource,
                               bool throwExceptionIfShadersNotFound = true)
        {
            // An empty vertex name gives null for both the vertex shader and the input layout,
            // with no exception. The pixel and geometry shaders behave the same way for their
            // empty names.
            if (!String.IsNullOrEmpty(vertexShaderResourceName))
                vertexShaderSharedResource = GetVertexShader(vertexShaderResourceName, vertexLayoutDesc, out inputLayoutSharedResource, throwExceptionIfShadersNotFound);
            else
            {
                vertexShaderSharedResource = null;
                inputLayoutSharedResource = null;
            }

            if (!String.IsNullOrEmpty(pixelShaderResourceName))
                pixelShaderSharedResource = GetPixelShader(pixelShaderResourceName, throwExceptionIfShadersNotFound);
            else
                pixelShaderSharedResource = null;

            // The geometry shader is requested last, so a failure there leaves references already
            // taken for the vertex and pixel shaders.
            if (!String.IsNullOrEmpty(geometryShaderResourceName))
                geometryShaderSharedResource = GetGeometryShader(geometryShaderResourceName, throwExceptionIfShadersNotFound);
            else
                geometryShaderSharedResource = null;
        }


        /// <summary>
        /// ClearAllCachedShader removes all cached shaders and InputLayouts.
        /// This method effectively disposes all cached shaders and InputLayouts and calls Dispose on their shared resource wrappers.
        /// </summary>
        public void ClearAllCachedShader()
        {
            // 'Cached shaders & layouts' are always in use (referenced) by the EffectsManager and the EffectsManager 
            // may also hold some references to the 'Cached shaders & layouts'.
            // For this reason it is enough call 'Dispose' to 'Cached shaders & layouts'.

            ClearCachedShadersCollections();

            // Re-create 'Cached shaders & layouts' collections
            InitializeProperties();
        }

        /// <summary>
        /// ClearShaderCache method clear one shader that is cached by the EffectsManager.
        /// 
        /// The method first finds in all internal collections of the EffectsManager (such as  vertexShadersCache, pixelShadersCache, geometryShadersCache and inputLayoutCache)
        /// the shader with the specified name and call Dispose on its shared resource wrapper and then removes it from the internal collection.
        /// </summary>
        /// <param name="shaderName">name of the cached shader(<see cref="EffectsManager.GetVertexShader"/>, <see cref="EffectsManager.GetPixelShader"/>, <see cref="EffectsManager.GetGeometryShader"/>)</param>
        public bool ClearShaderCache(string shaderName)
        {
            // Only the first cache that contains the name is cleared, checked in the order vertex,
            // pixel, geometry. A pixel shader with the same name as a cached vertex shader stays
            // cached.
            lock (objLockAccess)
            {
                SharedDXResourceWrapper<VertexShader> vertexShader;
                if (vertexShadersCache.TryGetValue(shaderName, out vertexShader))
                {
                    if (!vertexShader.IsDisposed)
                        vertexShader.Dispose();

                    vertexShadersCache.Remove(shaderName);

                    
                    SharedDXResourceWrapper<InputLayout> inputLayout;
                    // The input layout shares the vertex shader's key, so it is released and
                    // removed together with the vertex shader.
                    if (inputLayoutCache.TryGetValue(shaderName, out inputLayout))
                    {
                        if (!inputLayout.IsDisposed)
                            inputLayout.Dispose();
                    }
                    inputLayoutCache.Remove(shaderName);
                    

                    return true;
                }
                
                SharedDXResourceWrapper<PixelShader> pixelShader;
                if (pixelShadersCache.TryGetValue(shaderName, out pixelShader))
                {
                    if (!pixelShader.IsDisposed)
                        pixelShader.Dispose();

                    pixelShadersCache.Remove(shaderName);

                    return true;
                }

                SharedDXResourceWrapper<GeometryShader> geometryShader;
                if (geometryShadersCache.TryGetValue(shaderName, out geometryShader))
                {
                    if (!geometryShader.IsDisposed)
                        geometryShader.Dispose();

                    geometryShadersCache.Remove(shaderName);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws an exception if the specified resource is disposed.
        /// Resource in SharedResourceWrapper must not be disposed by the user. Call Disposed on SharedResourceWrapper instead and when the shared resource is not used any more the Resource will be disposed automatically.
        /// </summary>
        /// <param name="resource"></param>
        private void CheckDirectXResourceValid(DeviceChild resource)
        {
            // Resource in SharedResourceWrapper must not be disposed by the user. Call Disposed on SharedResourceWrapper instead and when the shared resource is not used any more the Resource will be disposed automatically.
            if (resource.IsDisposed)
                throw new ObjectDisposedException("Resource in SharedResourceWrapper must not be disposed by the user. Call Disposed on SharedResourceWrapper instead and when the shared resource is not used any more the Resource will be disposed automatically.");
        }

        #endregion


        #region OnEffectRegistered method
        /// <summary>
        /// EffectRegistered event is raised when a new effect is registered
        /// <see cref="EffectsManager.RegisterEffect"/>
        /// </summary>
        public event EffectRegisteredEventHandler EffectRegistered;

        /// <summary>
        /// This method raises the EffectRegistered event.
        /// </summary>
        /// <param name="registeredEffect"></param>
        protected void OnEffectRegistered(Effect registeredEffect)
        {
            if (EffectRegistered != null)
                EffectRegistered(this, new EffectRegisteredEventArgs(registeredEffect));
        }
        #endregion


        #region Dispose
        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Calling Dispose again does nothing.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    // Both standard effect fields are released here. Their entries in the effects
                    // list are handled in the loops below.
                    if (standardEffect != null)
                    {
                        if (!standardEffect.IsDisposed)
                            standardEffect.Dispose();

                        standardEffect = null;
                    }

                    if (standardEffectInstance != null)
                    {
                        if (!standardEffectInstance.IsDisposed)
                            standardEffectInstance.Dispose();

                        standardEffectInstance = null;
                    }

                    if (standardSpriteEffect != null)
                    {
                        // DisposeAllReferences releases the sprite effect even while callers still
                        // hold references, because the manager is going away.
                        if (!standardSpriteEffect.IsDisposed)
                            standardSpriteEffect.DisposeAllReferences();

                        standardSpriteEffect = null;
                    }


                    // The first pass releases the manager's own reference to each effect. Effects
                    // that other objects hold on to stay alive until the second pass.
                    if (effects != null)
                    {
                        // Before calling DisposeAllReferences() see if there are some effects that are referenced by others.
                        // For example, the 'default' PositionColorEffect is referenced by default BasicMesh object (via the EffectBindings)
                        // and we first need to dispose effects and shapes at which point Tools such as BasicMesh 
                        // will 'unreference' the effect and we get a chance to remove 'unreferenced' shared effects 
                        // such as PositionColorEffect (and not to get 1 reference to it when doing ... effect.DisposeAllReferences())
                        for (int i = effects.Count - 1; i >= 0; i--)
                        {
                            Effect effect = effects[i];
                            if (!effect.IsDisposed)
                                effect.Dispose();
                        }

                        // Whatever is still alive after the first pass is logged and then disposed
                        // with all of its references.
                        for (int i = effects.Count - 1; i >= 0; i--)
                        {
                            Effect effect = effects[i];
                            if (!effect.IsDisposed)
                            {
                                PrintDisposeSharedResourceError(effect, effect.GetType());
                                effect.DisposeAllReferences();
                            }
                        }

                        effects.Clear();
                    }

                    effectsReadOnlyWrapper = null;

                    // Clear cached shaders and free resources
                    ClearCachedShadersCollections();
                    
                    // The device reference is cleared last, after everything that might use it has
                    // been released.
                    parentDXDevice = null;
                }
            }
            finally
            {
                // The base class is disposed even if releasing effects or shaders throws.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// ClearCachedShaders disposes all VertexShaders, PixelShaders and InputLayouts
        /// </summary>
        private void ClearCachedShadersCollections()
        {
            lock (objLockAccess)
            {
                if (vertexShadersCache != null)
                {
                    // Every cache is released in the same two steps. First the manager's reference
                    // is released, and any reference still held elsewhere is then logged and
                    // forced closed with DisposeAllReferences.
                    foreach (SharedDXResourceWrapper<VertexShader> vertexShader in vertexShadersCache.Values)
                    {
                        if (vertexShader.IsDisposed)
                            continue;

                        // Call Dispose to release all resources
                        vertexShader.Dispose();


                        // Vertex, pixel and geometry shaders should never need DisposeAllReferences, because they are always referenced from this class
                        // so after calling Dispose they are always unreferenced from EffectsManager class.
                        // However, because OnHandleLost still calls Unload it is possible that a shader is refereneced by the user.
                        if (!vertexShader.IsDisposed)
                        {
                            PrintDisposeSharedResourceError(vertexShader, vertexShader.Resource.GetType());
                            vertexShader.DisposeAllReferences();
                        }
                    }

                    // After this the caches are null. ClearAllCachedShader calls
                    // InitializeProperties to create them again, but after Dispose they stay null.
                    vertexShadersCache = null;
                }


                if (inputLayoutCache != null)
                {
                    foreach (SharedDXResourceWrapper<InputLayout> inputLayout in inputLayoutCache.Values)
                    {
                        if (inputLayout.IsDisposed)
                            continue;

                        inputLayout.Dispose();

                        if (!inputLayout.IsDisposed)
                        {
                            PrintDisposeSharedResourceError(inputLayout, inputLayout.Resource.GetType());
                            inputLayout.DisposeAllReferences();
                        }
                    }
                    inputLayoutCache = null;
                }


                if (pixelShadersCache != null)
                {
                    foreach (SharedDXResourceWrapper<PixelShader> pixelShader in pixelShadersCache.Values)
                    {
                        if (pixelShader.IsDisposed)
                            continue;

                        // Call Dispose to release all resources
                        pixelShader.Dispose();

                        if (!pixelShader.IsDisposed)
                        {
                            PrintDisposeSharedResourceError(pixelShader, pixelShader.Resource.GetType());
                            pixelShader.DisposeAllReferences();
                        }
                    }
                    pixelShadersCache = null;
                }

                if (geometryShadersCache != null)
                {
                    foreach (SharedDXResourceWrapper<GeometryShader> geometryShader in geometryShadersCache.Values)
                    {
                        if (geometryShader.IsDisposed)
                            continue;

                        // Call Dispose to release all resources
                        geometryShader.Dispose();

                        // Vertex, pixel and geometry shaders should never need DisposeAllReferences, because they are always referenced from this class
                        // so after calling Dispose they are always unreferenced from EffectsManager class.
                        // However, because OnHandleLost still calls Unload it is possible that a shader is refereneced by the user.
                        if (!geometryShader.IsDisposed)
                        {
                            PrintDisposeSharedResourceError(geometryShader, geometryShader.Resource.GetType());
                            geometryShader.DisposeAllReferences();
                        }
                    }
                    geometryShadersCache = null;
                }
            }

            // For simplicity InputLayouts are shared via vertex shaders. 
            // Generally you may also use InputLayouts to store different vertexLayouts and reuse them
            // if the same vertex shader shares the same vertex layouts
        }


        private void PrintDisposeSharedResourceError(ISharedDXResource sharedResource, Type typeOfSharedResource)
        {
            // Warnings are built and written only when logging is enabled.
            if (DXDiagnostics.LogLevel == DXDiagnostics.LogLevels.None)
                return;
            
            DXEngineLogger.Warn(objSyncAccess, 
                String.Format("Shared resource for type {0} with name '{1}' has not disposed all references - remaining references: {2}", 
                typeOfSharedResource, (sharedResource.Name ?? ""), sharedResource.ReferencesCount));
        }
        #endregion
    }
}
