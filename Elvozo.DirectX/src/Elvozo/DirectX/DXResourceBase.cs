using System.Threading;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DXResourceBase is a base class that is used for all derived resources.
    /// Only properties like Id, Name, ResourcesTracker are implemented here.
    /// If the resource is disposable, then DisposableDXResource should be used as a base class.
    /// If the resources are linked to the DXScene, then DXSceneResource should be used as a base class.
    /// Here we provide the following properties:
    /// <para>
    /// Integer Id property that is specific to each resource and is initialized with a new unique value after construction.
    /// Id property can be used as a unique hashcode to identify a resource.
    /// </para>
    /// <para>Name property that can optionally be set to provide a readable name for the resource. Usually, the Name is set at creation, but
    /// it can be changed at any time later.</para>
    /// </summary>
    public class DXResourceBase : IDXResource
    {
        /// <summary>
        /// This counter is shared by all resources and incremented atomically, so ids are unique
        /// across threads until ResetIdCounter.
        /// </summary>
        static long _lastDXResourceId;
        string _name;
        long _id;
        static DXResourcesTracker _resourcesTracker;

        /// <summary>
        /// Gets or sets the name of the resource.
        /// This name is only used for easier debugging and has no other function.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// Gets the unique identification of the resource.
        /// </summary>
        public long Id { get { return _id; } private set { _id = value; } }


        /// <summary>
        /// Gets the <see cref="DXResourcesTracker"/> object that is used for references tracking and contains methods for checking for not disposed resources in debugging mode.
        /// </summary>
        public static DXResourcesTracker ResourcesTracker { get { return _resourcesTracker; } private set { _resourcesTracker = value; } }


        static DXResourceBase()
        {
            // The tracker exists before any resource is constructed, so GetNextId never sees a
            // null tracker.
            ResourcesTracker = new DXResourcesTracker();
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="DXResourceBase"/> class.
        /// </summary>
        protected DXResourceBase() : this(null)
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DXResourceBase"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        public DXResourceBase(string name)
        {
            Name = name;
            Id = GetNextId();
        }

        /// <summary>
        /// Gets the next dx resource unique identifier by incrementing it by 1.
        /// When ResourcesTracker.IsTrackingResources is true, then the resource is added to the ResourcesTracker list.
        /// </summary>
        protected long GetNextId()
        {
            return GetNextId(this);
        }


        /// <summary>
        /// Gets the next dx resource unique identifier by incrementing it by 1
        /// When ResourcesTracker.IsTrackingResources is true and the specified <paramref name="dxResource" /> is not null,
        /// then the resource is added to the ResourcesTracker list.
        /// </summary>
        public static long GetNextId(IDXResource dxResource)
        {
            // When tracking is on, the resource is registered before it gets its id; in the
            // constructor this hands out a partially built instance.
            if (ResourcesTracker.IsTrackingResources && dxResource != null)
                ResourcesTracker.AddResource(dxResource);

            return Interlocked.Increment(ref _lastDXResourceId);
        }


        /// <summary>
        /// Clones this object (only copies references).
        /// The clone gets the next id.
        /// </summary>
        /// <returns>DXResourceBase</returns>
        protected DXResourceBase CreateClone()
        {
            // MemberwiseClone copies the old id, name and any references, so the clone shares
            // referenced objects until the id is replaced below.
            var dxResource = (DXResourceBase)MemberwiseClone();

            dxResource.Id = GetNextId(dxResource);

            return dxResource;
        }

        internal static void ResetIdCounter()
        {
            // Resetting to 0 allows ids to repeat relative to resources that still exist.
            Interlocked.Exchange(ref _lastDXResourceId, 0);
        }
    }
}
