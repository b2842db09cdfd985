using System;
using System.Runtime.CompilerServices;
using Elvozo.DirectX.Models;
using Elvozo.DirectX.Utilities;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Common
{
    using Material = System.Windows.Media.Media3D.Material;
    using MeshGeometry3D = System.Windows.Media.Media3D.MeshGeometry3D;

    /// <summary>
    /// DXDeviceResourcesCache is used to store reference to Material and MeshGeometry3D objects.
    /// <para>
    /// When added, DXDeviceResourcesCache stores a week reference to the object and also a reference
    /// to the corresponding Material or DXModel objects.
    /// DXDeviceResourcesCache also provides methods to retrieve an existing Material or DXModel object
    /// from the cache when a WPF object is passed as a parameter.
    /// </para>
    /// <para>
    /// This class is used by the WPF and WinRT DXEngine SceneUpdater to reuse already added models to the DXScene.
    /// </para>
    /// </summary>
    public class DXDeviceResourcesCache : IDisposable
    {
        /// <summary>
        /// Null only for the test cache; it makes the device check in the Add methods reject only
        /// resources that have a parent device.
        /// </summary>
        private readonly Elvozo.DirectX.DXDevice _dxDevice; // used to assign SharedDXDeviceResource objects and check if the got objects are for the same device

        /// <summary>
        /// Weak keys: an entry disappears when its WPF object is collected, so the cache does not
        /// keep WPF objects alive.
        /// </summary>
        private readonly ConditionalWeakTable<Material, Elvozo.DirectX.Material> _dxMaterialsCache;
        private readonly ConditionalWeakTable<MeshGeometry3D, DXMeshGeometry3D> _dxMeshGeometry3DCache;

        /// <summary>
        /// Constructor. Do not create this DXDeviceResourcesCache directly.
        /// <para>
        /// Use GetDXDeviceResourcesCache to correctly get a reference to instance object 
        /// that is stored in the DXDevice ResourcesCache property.
        /// </para>
        /// </summary>
        /// <param name="dxDevice">dxDevice</param>
        protected DXDeviceResourcesCache(Elvozo.DirectX.DXDevice dxDevice)
        {
            _dxDevice = dxDevice; 

            _dxMaterialsCache = new ConditionalWeakTable<Material, Elvozo.DirectX.Material>();
            _dxMeshGeometry3DCache = new ConditionalWeakTable<MeshGeometry3D, DXMeshGeometry3D>();
        }


        /// <summary>
        /// Get DXDeviceResourcesCache from the passed dxDevice.ResourcesCache property.
        /// <para>
        /// If dxDevice is null, then ArgumentNullException is thrown.
        /// </para>
        /// </summary>
        /// <param name="dxDevice">dxDevice</param>
        /// <returns>DXDeviceResourcesCache</returns>
        public static DXDeviceResourcesCache GetDXDeviceResourcesCache(Elvozo.DirectX.DXDevice dxDevice)
        {
            // The cache is created lazily and stored on the device, so every caller for one device
            // shares the same instance.
            if (dxDevice == null)
                throw new ArgumentNullException("dxDevice");

            var deviceResourcesCache = dxDevice.ResourcesCache as DXDeviceResourcesCache;
            // When ResourcesCache holds some other cache type, nothing is replaced and null is
            // returned, so callers must handle null.
            if (deviceResourcesCache == null && dxDevice.ResourcesCache == null) // Make sure that we do not override some other cache
            {
                deviceResourcesCache = new DXDeviceResourcesCache(dxDevice);
                dxDevice.ResourcesCache = deviceResourcesCache;
            }

            return deviceResourcesCache;
        }

        // This helper method is used from DXEngine UnitTests to check the the ResourcesCache work as it should
        internal static DXDeviceResourcesCache GetTestCache()
        {
            // Has no device, so it accepts only resources whose ParentDXDevice is null.
            return new DXDeviceResourcesCache(null); 
        }


        /// <summary>
        /// Add an already processed material to this resource cache.
        /// </summary>
        /// <param name="material">Material</param>
        /// <param name="dxMaterial">corresponding DXEngine Material object</param>
        public void AddDXMaterial(Material material, Elvozo.DirectX.Material dxMaterial)
        {
            // Objects from different DXDevices cannot be used
            if (dxMaterial.ParentDXDevice != null && dxMaterial.ParentDXDevice != _dxDevice)
                return;

            // Resources from another device are ignored without an error. ConditionalWeakTable.Add
            // throws if the key is already present, so an existing entry must be removed first.
            _dxMaterialsCache.Add(material, dxMaterial);
        }

        /// <summary>
        /// Try to get DXMaterial object for the passed WPF material.
        /// </summary>
        /// <param name="material">WPF material</param>
        /// <param name="dxMaterial">out parameter (used with TryGetValue) - if successful, then dxMaterial is set to DXEngine material object</param>
        /// <returns>true if value was found in the cache; otherwise, false.</returns>
        public bool TryGetDXMaterial(Material material, out Elvozo.DirectX.Material dxMaterial)
        {
            // Returns false once the WPF material has been collected.
            return _dxMaterialsCache.TryGetValue(material, out dxMaterial);
        }

        /// <summary>
        /// Remove DXMaterial from the cache.
        /// </summary>
        /// <param name="material">WPF Material</param>
        /// <returns>true if material was found in the cache and was removed; otherwise, false.</returns>
        public bool RemoveDXMaterial(Material material)
        {
            // False when the material was never added or its entry has already gone away.
            return _dxMaterialsCache.Remove(material);
        }



        /// <summary>
        /// Add an already processed DXMeshGeometry3D object to this resource cache.
        /// </summary>
        /// <param name="meshGeometry3D">WPF MeshGeometry3D</param>
        /// <param name="dxMeshGeometry3D">corresponding DXEngine DXMeshGeometry3D object</param>
        public void AddDXMeshGeometry3D(MeshGeometry3D meshGeometry3D, DXMeshGeometry3D dxMeshGeometry3D)
        {
            // Objects from different DXDevices cannot be used
            if (dxMeshGeometry3D.ParentDXDevice != null && dxMeshGeometry3D.ParentDXDevice != _dxDevice)
                return;

            // Throws for a mesh that is already cached; remove the old entry before adding again.
            _dxMeshGeometry3DCache.Add(meshGeometry3D, dxMeshGeometry3D);
        }

        /// <summary>
        /// Try to get DXMeshGeometry3D object for the passed WPF MeshGeometry3D.
        /// </summary>
        /// <param name="meshGeometry3D">WPF MeshGeometry3D</param>
        /// <param name="dxMeshGeometry3D">out parameter (used with TryGetValue) - if successful, then dxMeshGeometry3D is set to DXEngine DXMeshGeometry3D object</param>
        /// <returns>true if value was found in the cache; otherwise, false.</returns>
        public bool TryGetDXMeshGeometry3D(MeshGeometry3D meshGeometry3D, out DXMeshGeometry3D dxMeshGeometry3D)
        {
            return _dxMeshGeometry3DCache.TryGetValue(meshGeometry3D, out dxMeshGeometry3D);
        }

        /// <summary>
        /// Remove DXMeshGeometry3D from the cache.
        /// </summary>
        /// <param name="meshGeometry3D">WPF MeshGeometry3D</param>
        /// <returns>true if meshGeometry3D was found in the cache and was removed; otherwise, false.</returns>
        public bool RemoveDXMeshGeometry3D(MeshGeometry3D meshGeometry3D)
        {
            // False when the mesh was never added or its entry has already gone away.
            return _dxMeshGeometry3DCache.Remove(meshGeometry3D);
        }

        #region Dispose
        /// <summary>
        /// Dispose cached DXEngine objects
        /// </summary>
        public void Dispose()
        {
            // Dispose(bool) does nothing here; derived classes can override it to release cached
            // objects.
            Dispose(true);
        }

        /// <summary>
        /// Dispose cached DXEngine objects
        /// </summary>
        /// <param name="disposing">true when called from Dispose; false when called from destructor</param>
        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
    }
}
