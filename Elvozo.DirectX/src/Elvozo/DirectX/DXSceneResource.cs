namespace Elvozo.DirectX
{
    /// <summary>
    /// DXSceneResource is the base type for all resources that are connected to the 3D scene but are not connected to the DirectX Device.
    /// <para>
    /// The InitializeResources method is used to initialize and create all required resources.
    /// Derived classes create their resources by overriding the OnInitializeResources method.
    /// </para>
    /// <para>After the IsInitialized is set to true, the resource can be used in the 3D scene.</para>
    /// </summary>
    public class DXSceneResource : DisposableDXResource, IDXSceneResource
    {

        /// <summary>
        /// The parent DXScene that this resource is initialized with.
        /// </summary>
        protected DXScene parentDXScene;

        /// <summary>
        /// Gets a boolean value that specifies whether the resource has been initalized (InitalizeResources was called).
        /// </summary>
        public bool IsInitialized { get; protected set; }



        /// <summary>
        /// InitializeResources is called immediately after the resource has been created but can be later called multiple times.
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        public void InitializeResources(DXScene dxScene)
        {
            // The scene is stored before the override runs, so OnInitializeResources can use
            // parentDXScene. Repeated calls re-run initialization without disposing earlier
            // resources.
            this.parentDXScene = dxScene;
            OnInitializeResources(dxScene);

            // This is set only after the override succeeds; an exception leaves IsInitialized
            // false.
            IsInitialized = true;
        }



        /// <summary>
        /// OnInitializeResources is called from the InitializeResources method.
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected virtual void OnInitializeResources(DXScene dxScene)
        {
            
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // This is cleared before base disposal so Disposing handlers already see the resource
            // as uninitialized.
            this.IsInitialized = false;
            
            base.Dispose(disposing);
        }
    }
}
