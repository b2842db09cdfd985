using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// Object that filters the 3D events to only consider mouse event for the hit Visual3D. This is used when 3D objects are positioned
    /// on another 3D object and when we want to handle events just for the upper objects.
    /// <para>
    /// Multi objects can be specified as a list of geometries (Visual3D objects) in the TargetVisual3D property or as a comma separated string in
    /// the TargetVisualNames property (if in XAML).
    /// </para>
    /// </summary>
    public class MultiVisualEventSource3D : BaseEventSource3D
    {
        private IList<Visual3D>? _targetVisuals3D;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Dictionary<Visual3D, string>? _visualsHash;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _visualNamesChanged;
      
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string? _targetVisualNames;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string? _hitVisualName;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Visual3D? _hitVisual3D;

        /// <summary>
        /// Gets or sets the list of geometries (Visual3D objects). The hit result is that this Visual3D objects are hit.
        /// </summary>
        public IList<Visual3D>? TargetVisuals3D
        {
            get { return _targetVisuals3D; }
            set
            {
                _targetVisuals3D = value;
            }
        }

        /// <summary>
        /// Gets or sets comma separated Visual3D names that are searched according to the Name of the Visual3D.
        /// <para>
        /// The Visual3D lists can be set also in XAML as: TargetVisualNames = "visual_name1, visual_name2, visual_name3" and then we do not need to manually
        /// set Visual3D in code behind.
        /// </para>
        /// </summary>
        public string? TargetVisualNames
        {
            get { return _targetVisualNames; }
            set
            {
                _targetVisualNames = value;
                _visualNamesChanged = true;
            }
        }

        /// <summary>
        /// Gets a Name of the hit geometry (Visual3D object) for the mouse event (OnMouseXXX methods).
        /// </summary>
        public string? HitVisualName
        {
            get { return _hitVisualName; }
        }

        /// <summary>
        /// Gets the hit geometry (Visual3D object) for the mouse event (OnMouseXXX methods).
        /// </summary>
        public Visual3D? HitVisual3D { get { return _hitVisual3D; } }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MultiVisualEventSource3D()
        {
        }

        /// <summary>
        /// Constructor that accept a list of target geometries (Visual3D objects).
        /// </summary>
        /// <param name="targetVisuals3D">target geometries (Visual3D objects)</param>
        public MultiVisualEventSource3D(IList<Visual3D>? targetVisuals3D)
        {
            TargetVisuals3D = targetVisuals3D;                        
        }

        /// <summary>
        /// Constructor that accept a comma separated Visual3D names. This names are searched according to the Name of the Visual3D.
        /// <para>
        /// The Visual3D lists can be set also in XAML as: TargetVisualNames = "visual_name1, visual_name2, visual_name3" and then we do not need to manually
        /// set Visual3D objects in code behind.
        /// </para>
        /// </summary>
        /// <param name="targetVisualNames">comma separated geometry names (Visual3D objects)</param>
        public MultiVisualEventSource3D(string? targetVisualNames)
        {
            TargetVisualNames = targetVisualNames;            
        }


        public override bool IsMyVisual(Visual3D? hitVisual)
        {
            if (_visualNamesChanged && EventManager != null)
                UpdateVisualsList();

            if (TargetVisuals3D == null)
                return false;


            bool isHit = false;
            Visual3D targetVisual;

            int targetVisualsCount = TargetVisuals3D.Count;

            for (int i = 0; i < targetVisualsCount; i++)
            {
                targetVisual = TargetVisuals3D[i];

                isHit = ContainsVisual3D(targetVisual, hitVisual);

                if (isHit)
                {
                    _hitVisual3D = targetVisual;

                    if (_visualsHash != null)
                    {
                        _hitVisualName = _visualsHash[_hitVisual3D];
                        break;
                    }
                    else
                    {
                        _hitVisualName = null;
                        break;
                    }
                }
            }

            return isHit;
        }

        private void UpdateVisualsList()
        {
            _visualsHash = new Dictionary<Visual3D, string>();

            string[] visualNamesArray;
            string visualName;

            Visual3D visual3D;

            var newTargetVisuals = new List<Visual3D>();

            if (!string.IsNullOrEmpty(TargetVisualNames))
            {
                if (TargetVisualNames != null && TargetVisualNames.Contains(StringResources.Lookup("", 62651)))
                    visualNamesArray = TargetVisualNames.Split(','); // Split by comma
                else if (TargetVisualNames != null && TargetVisualNames.Contains(StringResources.Lookup("", 59640)))
                    visualNamesArray = TargetVisualNames.Split(';'); // Split by semicolon
                else if (TargetVisualNames != null && TargetVisualNames.Contains(StringResources.Lookup("", 62069)))
                    visualNamesArray = TargetVisualNames.Split(' '); // Split by space
                else
                    visualNamesArray = new string[] { TargetVisualNames };

                foreach (var item in visualNamesArray)
                {
                    visualName = item.Trim();

                    if (visualName == string.Empty)
                        continue;

                    visual3D = EventManager.GetNamedObject(visualName) as Visual3D;

                    if (visual3D != null && !_visualsHash.ContainsKey(visual3D)) // a name given twice is added once
                    {
                        _visualsHash.Add(visual3D, visualName);
                        newTargetVisuals.Add(visual3D);
                    }
                }
            }

            TargetVisuals3D = newTargetVisuals;
        }

    }
}
