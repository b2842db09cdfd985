namespace Elvozo.DirectX
{
    /// <summary>
    /// DXDeviceResource is the base type for all resources related to the DirectX device.
    /// It is derived from DisposableDXResource so exposes device-independent members Id, Name,
    /// IsDisposed, IsDisposing, Disposing, and Dispose() method.
    /// <para>DXDeviceResource provides the InitializeResources method that stores the parent DXDevice,
    /// calls the OnInitializeResources method (that can be overridden by derived classes) and
    /// then sets IsInitialized to true.
    /// </para>
    /// </summary>
    public class DXDeviceResource : DisposableDXResource, IDXDeviceResource
    {
        #region Fields and Properties
        /// <summary>
        /// The parent DXDevice that this resource is created on.
        /// </summary>
        protected DXDevice parentDXDevice;

        /// <summary>
        /// Gets the parent DXDevice that this resource is created on (null when the resource is not initialized).
        /// </summary>
        public DXDevice ParentDXDevice { get { return parentDXDevice; } }


        /// <summary>
        /// Gets a boolean value that specifies whether the resources
        /// have been initialized (InitializeResources was called).
        /// </summary>
        public bool IsInitialized { get; private set; }
        #endregion


        /// <summary>
        /// Initializes a new instance of the DXDeviceResource type.
        /// </summary>
        public DXDeviceResource()
        {
        }

        /// <summary>
        /// Initializes a new instance of the DXDeviceResource type.
        /// </summary>
        /// <param name="name">Name of the resoruce</param>
        public DXDeviceResource(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Initializes the resources on the specified device.
        /// </summary>
        /// <param name="dxDevice">Device to which the resources will be created</param>
        public void InitializeResources(DXDevice dxDevice)
        {
            // The device is stored before the override so OnInitializeResources can read
            // parentDXDevice; IsInitialized is set only if it completes without throwing.
            this.parentDXDevice = dxDevice;
            OnInitializeResources(dxDevice);

            IsInitialized = true;
        }


        /// <summary>
        /// OnInitializeResources is called from the InitializeResources method.
        /// </summary>
        /// <param name="dxDevice">DXDevice to which the device-dependent resources will be created</param>
        protected virtual void OnInitializeResources(DXDevice dxDevice)
        {
            
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            this.IsInitialized = false;
            // The device reference is cleared before base disposal, so Disposing handlers and
            // owned objects cannot reach the device through this resource.
            this.parentDXDevice = null;
            
            base.Dispose(disposing);
        }
    }
}
