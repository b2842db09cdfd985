using System;
using System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Models
{
    internal static class VisualTreeHelperEx
    {
        /// <summary>
        /// Calls the action for each GeometryModel3D in the model (the model itself or the models in its Model3DGroup hierarchy) with the transform of its parent groups
        /// combined with parentTransform. The transform of the root model itself is not included (it is already applied by the SceneNode of the root model),
        /// and the transform of each GeometryModel3D is left to the action.
        /// </summary>
        public static void TraverseModels(Model3D rootModel, Transform3D parentTransform, Action<GeometryModel3D, Transform3D> action)
        {
            TraverseModels(rootModel, rootModel, parentTransform, action);
        }

        private static void TraverseModels(Model3D rootModel, Model3D model, Transform3D parentTransform, Action<GeometryModel3D, Transform3D> action)
        {
            if (model is GeometryModel3D geometryModel3D)
            {
                action(geometryModel3D, parentTransform);
                return;
            }

            if (model is Model3DGroup model3DGroup)
            {
                var childrenTransform = model3DGroup == rootModel ? parentTransform : Elvozo.Utilities.TransformationsHelper.CombineTransform3D(model3DGroup.Transform, parentTransform);

                foreach (var childModel in model3DGroup.Children)
                    TraverseModels(rootModel, childModel, childrenTransform, action);
            }
        }
    }
}
