using System;
using System.Collections.Generic;
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX
{
    /// <summary>
    /// API for storing and accessing Texture SharedDXResourceWrapper used by TextureParameter.
    /// </summary>
    /// <remarks>
    ///  <para>
    /// This class is mainly designed to provide caching mechanism for TextureParameter.
    /// Each Effect has a static TextureCache object and most TextureParameter objects use this shared TextureCache.
    /// </para>
    /// </remarks>
    /// <seealso cref="TextureParameter"/>
    public class TextureCache : DXDeviceResource
    {
        /// <summary>
        /// Never assigned here, so it stays null unless set elsewhere; it is passed as the logging
        /// category.
        /// </summary>
        private static readonly object LogFileCategoryName;

        private class CacheEntry
        {
            public readonly SharedDXResourceWrapper<ShaderResourceView> Wrapper;
            public readonly bool HasTransparency;

            public CacheEntry(SharedDXResourceWrapper<ShaderResourceView> sharedResourceWrapper, bool hasTransparency)
            {
                Wrapper = sharedResourceWrapper;
                HasTransparency = hasTransparency;
            }
        }

        private bool _generateMipMaps;

        /// <summary>
        /// When true mip maps are generated for each texture. Default is false.
        /// </summary>
        /// <remarks>
        /// You can change this property while the TextureCache is used.
        /// </remarks>
        public bool GenerateMipMaps
        {
            get { return _generateMipMaps; }
            set { _generateMipMaps = value; }
        }

        /// <summary>
        /// Two separate indexes; each maps a key to one shared wrapper plus its transparency flag.
        /// </summary>
        private Dictionary<string, CacheEntry> _cacheByFileName;
        private Dictionary<object, CacheEntry> _cacheByOriginalDataObject;
        /// <summary>
        /// After this many inserts, CleanupCache runs and drops entries whose wrapper is disposed.
        /// For example, 20 CacheTexture calls trigger one sweep, and the count then restarts.
        /// </summary>
        private const int CleanupCacheItemsCount = 20;
        private int _cleanupCacheItemsCounter;
        private List<object> _keysToRemove;

        /// <summary>
        /// TextureCache constructor.
        /// </summary>
        public TextureCache()
        {
            _cacheByFileName = new Dictionary<string, CacheEntry>();
            _cacheByOriginalDataObject = new Dictionary<object, CacheEntry>();
            _cleanupCacheItemsCounter = CleanupCacheItemsCount;
        }

        /// <summary>
        /// Gets a SharedDXResourceWrapper from the cache that was created from the specified file.
        /// Returned SharedDXResourceWrapper is not disposed - call Dispose() to release the resource.
        /// </summary>
        /// <param name="fileName">The file name of a texture file.</param>
        /// <param name="hasTransparency">Out parameter that provides information about texture's transparency.</param>
        /// <returns>
        ///   <br />
        /// </returns>
        /// <exception cref="System.Exception">the specified texture is of wrong type</exception>
        public SharedDXResourceWrapper<ShaderResourceView> GetTextureFromFile(string fileName, out bool hasTransparency)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("fileName is null or empty", "fileName");

            CacheEntry textureCacheItem;
            SharedDXResourceWrapper<ShaderResourceView> sharedResourceWrapper;

            if (_cacheByFileName.TryGetValue(fileName, out textureCacheItem))
            {
                sharedResourceWrapper = textureCacheItem.Wrapper;
                // A disposed wrapper cannot be handed out again, so its entry is removed and the
                // call reports a cache miss.
                if (sharedResourceWrapper.IsDisposed)
                {
                    // Should not happen
                    _cacheByFileName.Remove(fileName);
                    sharedResourceWrapper = null;
                    hasTransparency = false;
                }
                else
                {
                    // Throws when the caller disposed the inner view directly instead of the
                    // wrapper.
                    CheckResource(sharedResourceWrapper.Resource);
                    hasTransparency = textureCacheItem.HasTransparency;
                    // Each hit adds a reference that the caller must release by disposing the
                    // wrapper.
                    sharedResourceWrapper.AddRef();
                }
            }
            else
            {
                sharedResourceWrapper = null;
                hasTransparency = false;
            }

            // Null means not cached; the caller then creates the texture and calls CacheTexture.
            return sharedResourceWrapper;
        }

        /// <summary>
        /// Gets a SharedResourceWrapper from the cache that was created with originalObject.
        /// Returned SharedDXResourceWrapper is not disposed - call Dispose() to release the resource.
        /// </summary>
        /// <param name="originalObject">The original data object - for example TexturePreview.</param>
        /// <param name="hasTransparency">Out parameter that provides information about texture's transparency.</param>
        /// <returns>
        ///   <br />
        /// </returns>
        public SharedDXResourceWrapper<ShaderResourceView> GetTextureFromObject(object originalObject, out bool hasTransparency)
        {
            if (originalObject == null)
                throw new ArgumentNullException("originalObject", "originalObject is null");

            CacheEntry textureCacheItem;
            SharedDXResourceWrapper<ShaderResourceView> sharedResourceWrapper;

            if (_cacheByOriginalDataObject.TryGetValue(originalObject, out textureCacheItem))
            {
                sharedResourceWrapper = textureCacheItem.Wrapper;
                if (sharedResourceWrapper.IsDisposed)
                {
                    // Should not happen
                    _cacheByOriginalDataObject.Remove(originalObject);
                    sharedResourceWrapper = null;
                    hasTransparency = false;
                }
                else
                {
                    CheckResource(sharedResourceWrapper.Resource);
                    hasTransparency = textureCacheItem.HasTransparency;
                    sharedResourceWrapper.AddRef();
                }
            }
            else
            {
                sharedResourceWrapper = null;
                hasTransparency = false;
            }

            return sharedResourceWrapper;
        }

        /// <summary>
        /// Adds a texture wrapped in SharedResourceWrapper to the cache under an unique textureFileName.
        /// After this call it is important that only the returned SharedResourceWrapper should be used and not the texture passed as textureView parameter.
        /// The returned SharedResourceWrapper is not disposed - call Dispose() to release the resource.
        /// </summary>
        /// <param name="textureView">Created texture to be cached.</param>
        /// <param name="hasTransparency">A flag if the texture has a transparent pixels.</param>
        /// <param name="textureFileName">An unique name to cache the texture by.  TextureCache uses the slash direction to recognize if passed parameter is an URI or a file path.</param>
        /// <returns>SharedResourceWrapper wrapped around passed texture view.</returns>
        /// <exception cref="System.ArgumentException">textureFileName must not be null or empty - textureFileName</exception>
        public SharedDXResourceWrapper<ShaderResourceView> CacheTexture(ShaderResourceView textureView, bool hasTransparency, string textureFileName)
        {
            if (string.IsNullOrEmpty(textureFileName))
                throw new ArgumentException("textureFileName must be null or empty", "textureFileName");

            // The wrapper takes over the view; from here on, it decides when the view is released.
            var sharedResourceWrapper = new SharedDXResourceWrapper<ShaderResourceView>(textureView, null);

            var textureCacheItem = new CacheEntry(sharedResourceWrapper, hasTransparency);
            // The indexer overwrites an existing entry for the same name without disposing the old
            // wrapper and without logging.
            _cacheByFileName[textureFileName] = textureCacheItem;

            // We have to reject the cached textures at regular intervals, because if not then
            // all of the textures are stored forever in the cache
            _cleanupCacheItemsCounter--;
            // Uses <= so the counter cannot drift below zero and skip the cleanup.
            if (_cleanupCacheItemsCounter <= 0)
                CleanupCache();

            return sharedResourceWrapper;
        }

        /// <summary>
        /// Adds a texture wrapped in SharedResourceWrapper to the cache under an unique textureFileName.
        /// After this call it is important that only the returned SharedResourceWrapper should be used and not the texture passed as textureView parameter.
        /// The returned SharedResourceWrapper is not disposed - call Dispose() to release the resource.
        /// </summary>
        /// <param name="textureView">Created texture to be cached.</param>
        /// <param name="hasTransparency">A flag if the texture has a transparent pixels.</param>
        /// <param name="originalObject">Original data object to be cached by.</param>
        /// <returns>
        /// SharedResourceWrapper wrapped around passed texture view
        /// </returns>
        /// <exception cref="System.ArgumentNullException">originalObject is null - originalObject or textureView is null - textureView</exception>
        public SharedDXResourceWrapper<ShaderResourceView> CacheTexture(ShaderResourceView textureView, bool hasTransparency, object originalObject)
        {
            if (textureView == null)
                throw new ArgumentNullException("textureView", "textureView is null");

            if (originalObject == null)
                throw new ArgumentNullException("originalObject", "originalObject is null");


            CacheEntry textureCacheItem;
            // Unlike the file-name overload, a live duplicate returns the existing wrapper, and
            // the new textureView is neither cached nor wrapped.
            if (_cacheByOriginalDataObject.TryGetValue(originalObject, out textureCacheItem))
            {
                if (textureCacheItem.Wrapper.IsDisposed)
                    _cacheByOriginalDataObject.Remove(originalObject); // Should not happen here
                else
                {
                    // Should not happen: 
                    // GetTextureFromObject is called from CreateTexture, 
                    // if the returned texture is null then CacheTexture is called to cache the texture
                    DXEngineLogger.WarnWithId(LogFileCategoryName, Id, "CacheTexture was called twice for the same texture - call GetTextureFromObject before creating texture.");

                    // Return already cached texture
                    textureCacheItem.Wrapper.AddRef();
                    return textureCacheItem.Wrapper;
                }
            }

            var sharedResourceWrapper = new SharedDXResourceWrapper<ShaderResourceView>(textureView, null);

            textureCacheItem = new CacheEntry(sharedResourceWrapper, hasTransparency);
            // Add cannot throw on a duplicate here, because any existing entry was removed above
            // or caused an early return.
            _cacheByOriginalDataObject.Add(originalObject, textureCacheItem);

            // We have to reject the cached textures at regular intervals, because if not then
            // all of the textures are stored forever in the cache
            _cleanupCacheItemsCounter--;
            if (_cleanupCacheItemsCounter <= 0)
                CleanupCache();

            return sharedResourceWrapper;
        }

        private void CheckResource(DeviceChild resource)
        {
            if (resource.IsDisposed)
                throw new ObjectDisposedException("Resource in SharedResourceWrapper must not be disposed by the user. Call Disposed on SharedResourceWrapper instead and when the shared resource is not used any more the Resource will be disposed automatically.");
        }

        /// <summary>
        /// Iterates over the currently cached items and removes those objects that are already disposed
        /// </summary>
        public void CleanupCache()
        {
            if (_keysToRemove == null)
                _keysToRemove = new List<object>();


            // Cleanup _cacheByOriginalDataObject

            if (_cacheByOriginalDataObject.Count > 0)
            {
                // Keys are collected first and removed afterwards, because removing entries during
                // a foreach over a Dictionary throws.
                foreach (var keyValuePair in _cacheByOriginalDataObject)
                {
                    if (keyValuePair.Value.Wrapper.IsDisposed)
                        _keysToRemove.Add(keyValuePair.Key);
                }

                if (_keysToRemove.Count > 0)
                {
                    foreach (var key in _keysToRemove)
                        _cacheByOriginalDataObject.Remove(key);

                    // The reused key list is cleared so the file-name pass below starts empty.
                    _keysToRemove.Clear();
                }
            }


            // Cleanup _cacheByFileName
            if (_cacheByFileName.Count > 0)
            {
                foreach (var keyValuePair in _cacheByFileName)
                {
                    if (keyValuePair.Value.Wrapper.IsDisposed)
                        _keysToRemove.Add(keyValuePair.Key);
                }

                if (_keysToRemove.Count > 0)
                {
                    foreach (var key in _keysToRemove)
                        _cacheByFileName.Remove((string)key);

                    _keysToRemove.Clear();
                }
            }

            // Restarts the countdown even on a manual call, so the next automatic sweep comes 20
            // inserts later.
            _cleanupCacheItemsCounter = CleanupCacheItemsCount;
        }

        protected override void Dispose(bool disposing)
        {
            // A second Dispose returns at once, because the dictionaries are already null.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    foreach (CacheEntry textureCacheItem in _cacheByFileName.Values)
                    {
                        SharedDXResourceWrapper<ShaderResourceView> sharedResource = textureCacheItem.Wrapper;
                        if (!sharedResource.IsDisposed)
                        {
                            LogAnyLeftReferenceWarning(sharedResource, sharedResource.Resource.GetType());
                            // DisposeAllReferences releases the texture even while callers still
                            // hold references; the warning above records how many remained.
                            sharedResource.DisposeAllReferences();
                        }
                    }

                    _cacheByFileName = null;


                    foreach (CacheEntry textureCacheItem in _cacheByOriginalDataObject.Values)
                    {
                        SharedDXResourceWrapper<ShaderResourceView> sharedResource = textureCacheItem.Wrapper;
                        if (!sharedResource.IsDisposed)
                        {
                            LogAnyLeftReferenceWarning(sharedResource, sharedResource.Resource.GetType());
                            sharedResource.DisposeAllReferences();
                        }
                    }

                    _cacheByOriginalDataObject = null;
                }
            }
            finally
            {
                // Runs in finally, so the base resource is disposed even if a wrapper throws.
                base.Dispose(disposing);
            }
        }

        private void LogAnyLeftReferenceWarning(ISharedDXResource sharedResource, Type resourceType)
        {
            // Skips building the message when logging is off.
            if (DXDiagnostics.LogLevel == DXDiagnostics.LogLevels.None)
                return;

            DXEngineLogger.Warn(LogFileCategoryName,
                string.Format("Shared resource for type {0} with name '{1}' has not disposed all references - remaining references: {2}",
                    resourceType, sharedResource.Name ?? "", sharedResource.ReferencesCount));
        }
    }
}
