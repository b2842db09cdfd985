using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// Object that filters the 3D events to only consider mouse event for the specified geometry. This is used when 3D objects are positioned
    /// on another 3D object and when we want to handle events just for the upper objects.
    /// <para>
    /// Multi geometry can be specified as a list of geometries (Model3D objects) in the TargetModels3D property or as a comma separated string in
    /// the TargetModelNames property (if in XAML).
    /// </para>
    /// </summary>
    public class MultiModelEventSource3D : BaseEventSource3D
    {
        private IList<Model3D>? _targetModels3D;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Dictionary<Model3D, string>? _modelsHash;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _modelNamesChanged;
      
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string? _targetModelNames;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string? _hitModelName;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private Model3D? _hitModel3D;

        /// <summary>
        /// Gets or sets the list of geometries (Model3D objects). The hit result is that this geometries are hit.
        /// </summary>
        public IList<Model3D>? TargetModels3D
        {
            get { return _targetModels3D; }
            set
            {
                _targetModels3D = value;
            }
        }

        /// <summary>
        /// Gets or sets comma separated geometry names (Model3D objects) that are searched according to the Name of the geometry.
        /// <para>
        /// The geometry lists can be set also in XAML as: TargetModelNames = "model_name1, model_name2, model_name3" and then we do not need to manually
        /// set geometries in code behind.
        /// </para>
        /// </summary>
        public string? TargetModelNames
        {
            get { return _targetModelNames; }
            set
            {
                _targetModelNames = value;
                _modelNamesChanged = true;
            }
        }

        /// <summary>
        /// Gets a Name of the hit geometry (Model3D object) for the mouse event (OnMouseXXX methods).
        /// </summary>
        public string? HitModelName
        {
            get { return _hitModelName; }
        }

        /// <summary>
        /// Gets a hit geometry (Model3D object) for the mouse event (OnMouseXXX methods).
        /// </summary>
        public Model3D? HitModel { get { return _hitModel3D; } }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MultiModelEventSource3D()
        {
        }

        /// <summary>
        /// Constructor that accept a list of target geometries (Model3D objects)
        /// </summary>
        /// <param name="targetModels3D">target geometries (Model3D objects)</param>
        public MultiModelEventSource3D(IList<Model3D>? targetModels3D)
        {
            TargetModels3D = targetModels3D;                        
        }

        /// <summary>
        /// Constructor that accept a comma separated geometry names (Model3D objects). This names are searched according to the Name of the geometry.
        /// <para>
        /// The geometry lists can be set also in XAML as: TargetModelNames = "model_name1, model_name2, model_name3" and then we do not need to manually
        /// set geometries in code behind.
        /// </para>
        /// </summary>
        /// <param name="targetModelNames">comma separated geometry names (Model3D objects)</param>
        public MultiModelEventSource3D(string? targetModelNames)
        {
            TargetModelNames = targetModelNames;            
        }


        public override bool IsMyGeometryModel3D(GeometryModel3D hitGeometryModel3D)
        {
            if (_modelNamesChanged && EventManager != null)
                UpdateModelsList();

            _hitModel3D = null;
            _hitModelName = null;

            if (TargetModels3D == null)
                return false;

            foreach (var geometryModel in TargetModels3D)
            {
                var model3DGroup = geometryModel as Model3DGroup;

                if (model3DGroup == null)
                {
                    if (geometryModel == hitGeometryModel3D)
                    {
                        _hitModel3D = geometryModel;
                        break;
                    }
                }
                else
                {
                    if (ContainsGeometryModel3D(model3DGroup, hitGeometryModel3D))
                    {
                        _hitModel3D = geometryModel;
                        break;
                    }                    
                }
            }

            if (_hitModel3D != null)
            {
                if (_modelsHash != null)
                    _hitModelName = _modelsHash[_hitModel3D];

                return true;
            }

            return false;
        }

        private void UpdateModelsList()
        {
            _modelsHash = new Dictionary<Model3D, string>();

            string[] modelNamesArray = null;
            string modelName;
            Model3D model3D;

            var newTargetModels = new List<Model3D>();

            if (!string.IsNullOrEmpty(TargetModelNames))
            {
                if (TargetModelNames != null && TargetModelNames.Contains(StringResources.Lookup("", 62622)))
                    modelNamesArray = TargetModelNames.Split(','); // Split by comma
                else if (TargetModelNames != null && TargetModelNames.Contains(StringResources.Lookup("", 61813)))
                    modelNamesArray = TargetModelNames.Split(';'); // Split by semicolon
                else if (TargetModelNames != null && TargetModelNames.Contains(StringResources.Lookup("", 60807)))
                    modelNamesArray = TargetModelNames.Split(' '); // Split by space
                else
                    modelNamesArray = new string[] { TargetModelNames };

                foreach (var item in modelNamesArray)
                {
                    modelName = item.Trim();

                    if (modelName == string.Empty)
                        continue;

                    model3D = EventManager.GetNamedObject(modelName) as Model3D;

                    if (model3D != null)
                    {
                        _modelsHash.Add(model3D, modelName);
                        newTargetModels.Add(model3D);
                    }
                }
            }

            TargetModels3D = newTargetModels;
        }

    }
}
