using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DXResourcesTracker keeps weak references to the resources that are created while tracking is on,
    /// so that a report of the resources that are still alive (and not disposed) can be made in debugging mode.
    /// </summary>
    public class DXResourcesTracker
    {
        private readonly List<WeakReference<IDXResource>> _trackedResources = new List<WeakReference<IDXResource>>();

        /// <summary>
        /// Gets a boolean that specifies whether the created resources are added to the tracked resources.
        /// </summary>
        public bool IsTrackingResources { get; private set; }

        /// <summary>
        /// Starts tracking the resources that are created from now on.
        /// </summary>
        public void StartTrackingResources()
        {
            IsTrackingResources = true;
        }

        /// <summary>
        /// Stops tracking resources and clears the list of tracked resources.
        /// </summary>
        public void StopTrackingResources()
        {
            IsTrackingResources = false;

            lock (_trackedResources)
                _trackedResources.Clear();
        }

        /// <summary>
        /// Adds the resource to the tracked resources.
        /// </summary>
        /// <param name="dxResource">resource</param>
        public void AddResource(IDXResource dxResource)
        {
            lock (_trackedResources)
                _trackedResources.Add(new WeakReference<IDXResource>(dxResource));
        }

        /// <summary>
        /// Returns a text report with the number of tracked resources of each type that are still alive and not disposed.
        /// </summary>
        /// <param name="showFullTypeName">When true the type name includes the namespace.</param>
        public string GetTrackedResourcesReport(bool showFullTypeName = true)
        {
            var liveResources = new List<IDXResource>();

            lock (_trackedResources)
            {
                _trackedResources.RemoveAll(r => !r.TryGetTarget(out _));

                foreach (var weakReference in _trackedResources)
                {
                    if (weakReference.TryGetTarget(out IDXResource dxResource) && !(dxResource is IDisposableDXResource { IsDisposed: true }))
                        liveResources.Add(dxResource);
                }
            }

            var sb = new StringBuilder();
            sb.AppendFormat("Tracked resources: {0}\r\n", liveResources.Count);

            foreach (var group in liveResources.GroupBy(r => showFullTypeName ? r.GetType().FullName : r.GetType().Name).OrderBy(g => g.Key))
            {
                sb.AppendFormat("{0}: {1}", group.Key, group.Count());

                var names = group.Select(r => r.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
                if (names.Count > 0)
                    sb.AppendFormat(" ({0})", string.Join(", ", names));

                sb.Append("\r\n");
            }

            return sb.ToString();
        }
    }
}
