using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// TransformationsHelper is helper class with static methods that help us with complex transformation of Model3D and Visual3D objects.
    /// All methods of this class are static.
    /// </summary>
    public static class TransformationsHelper
    {
        #region CombineTransform3D

        /// <summary>
        /// Combines two transformations.
        /// </summary>
        /// <remarks>
        /// If one of the transformations is Transform3DGroup, then its children are added to the new group,
        /// otherwise the transformation itself is added to the Children of a new Transform3DGroup.
        /// </remarks>
        /// <param name="firstTransform3D">first transformation</param>
        /// <param name="secondTransform3D">second transformation</param>
        /// <returns>A combined Transform3D</returns>
        public static Transform3D CombineTransform3D(Transform3D firstTransform3D, Transform3D secondTransform3D)
        {
            if (firstTransform3D == null || firstTransform3D.Value.IsIdentity) // An identity transformation will not make any changes
            {
                if (secondTransform3D == null || secondTransform3D.Value.IsIdentity) // both transformations are null or identity
                    return null;

                return secondTransform3D;
            }

            if (secondTransform3D == null || secondTransform3D.Value.IsIdentity) // secondTransform3D has no effect and the final transformation is firstTransform3D
                return firstTransform3D;


            // If we reached this point - both firstTransform3D and secondTransform3D are not null and none of them is identity


            var newTransform3DGroup = new Transform3DGroup();

            // If one of transformations is Transform3DGroup, then its children are added to the new group, 
            // otherwise the transformation itself is added
            var firstTransform3DGroup = firstTransform3D as Transform3DGroup;
            if (firstTransform3DGroup != null)
            {
                foreach (Transform3D transform3D in firstTransform3DGroup.Children)
                {
                    newTransform3DGroup.Children.Add(transform3D);
                }
            }
            else
            {
                newTransform3DGroup.Children.Add(firstTransform3D);
            }

            var secondTransform3DGroup = secondTransform3D as Transform3DGroup;
            if (secondTransform3DGroup != null)
            {
                foreach (Transform3D transform3D in secondTransform3DGroup.Children)
                {
                    newTransform3DGroup.Children.Add(transform3D);
                }
            }
            else
            {
                newTransform3DGroup.Children.Add(secondTransform3D);
            }

            return newTransform3DGroup;
        }

        #endregion

        #region AddTransformation
        /// <summary>
        /// AddTransformation is helper method that combined existing transformation on Model3D object with the provided transform3D.
        /// </summary>
        /// <remarks>
        /// If model3D has no transformation, transform3D is set as its Transform; otherwise transform3D is added to a Transform3DGroup that holds the existing transformation.
        /// </remarks>
        /// <param name="model3D">Model3D object</param>
        /// <param name="transform3D">transformation</param>
        /// <exception cref="ArgumentNullException">model3D</exception>
        public static void AddTransformation(Model3D model3D, Transform3D transform3D)
        {
            if (transform3D == null)
                return;

            if (model3D == null)
                throw new ArgumentNullException("model3D");

            var model3DTransform3D = model3D.Transform;
            if (model3DTransform3D == null)
            {
                model3D.Transform = transform3D;
                return;
            }

            var model3DTransform3DGroup = model3DTransform3D as Transform3DGroup;
            if (model3DTransform3DGroup == null)
            {
                model3DTransform3DGroup = new Transform3DGroup();
                model3DTransform3DGroup.Children.Add(model3DTransform3D);
                model3D.Transform = model3DTransform3DGroup;
            }

            model3DTransform3DGroup.Children.Add(transform3D);
        }

        /// <summary>
        /// AddTransformation is helper method that combined existing transformation on Visual3D object with the provided transform3D.
        /// </summary>
        /// <remarks>
        /// If visual3D has no transformation, transform3D is set as its Transform; otherwise transform3D is added to a Transform3DGroup that holds the existing transformation.
        /// </remarks>
        /// <param name="visual3D">Visual3D object</param>
        /// <param name="transform3D">transformation</param>
        /// <exception cref="ArgumentNullException">visual3D</exception>
        public static void AddTransformation(Visual3D visual3D, Transform3D transform3D)
        {
            if (transform3D == null)
                return;

            if (visual3D == null)
                throw new ArgumentNullException("visual3D");

            var visual3DTransform3D = visual3D.Transform;
            if (visual3DTransform3D == null)
            {
                visual3D.Transform = transform3D;
                return;
            }

            var visual3DTransform3DGroup = visual3DTransform3D as Transform3DGroup;
            if (visual3DTransform3DGroup == null)
            {
                visual3DTransform3DGroup = new Transform3DGroup();
                visual3DTransform3DGroup.Children.Add(visual3DTransform3D);
                visual3D.Transform = visual3DTransform3DGroup;
            }

            visual3DTransform3DGroup.Children.Add(transform3D);
        }

        #endregion

        #region GetVisual3DTotalTransform

        /// <summary>
        /// GetVisual3DTotalTransform is helper method to calculate total transformation of all Visual3D objects up to parent object and also the finalVisual3D object itslef if addFinalVisualTransformation is true.
        /// </summary>
        /// <param name="finalVisual3D">finalVisual3D object</param>
        /// <param name="addFinalVisualTransformation">if true than transformation of finalVisual3D itself is added to the transformation</param>
        /// <param name="isVisual3DConnected">out parameter that will return true when there is a connection up to the top-most visual (the parent is Viewport3DVisual)</param>
        /// <returns>Transform3D</returns>
        /// <exception cref="ArgumentNullException">finalVisual3D</exception>
        public static Transform3D GetVisual3DTotalTransform(Visual3D finalVisual3D, bool addFinalVisualTransformation, out bool isVisual3DConnected)
        {
            return GetVisual3DTotalTransform(null, finalVisual3D, addFinalVisualTransformation, out isVisual3DConnected);
        }


        /// <summary>
        /// GetVisual3DTotalTransform is helper method to calculate total transformation of all Visual3D objects up to parent object and also the finalVisual3D object itslef if addFinalVisualTransformation is true.
        /// </summary>
        /// <param name="finalVisual3D">finalVisual3D object</param>
        /// <param name="addFinalVisualTransformation">if true than transformation of finalVisual3D itself is added to the transformation</param>
        /// <param name="totalTransform3D">out parameter that will return total Transform3D</param>
        /// <returns>true when there is a connection up to the top-most visual (the parent is Viewport3DVisual)</returns>
        /// <exception cref="ArgumentNullException">finalVisual3D</exception>
        public static bool GetVisual3DTotalTransform(Visual3D finalVisual3D, bool addFinalVisualTransformation, out Transform3D totalTransform3D)
        {
            bool isConnected;
            totalTransform3D = GetVisual3DTotalTransform(null, finalVisual3D, addFinalVisualTransformation, out isConnected);
            return isConnected;
        }


        /// <summary>
        /// GetVisual3DTotalTransform is helper method to calculate total transformation of all Visual3D objects up to rootVisual3D object and also the finalVisual3D object itslef if addFinalVisualTransformation is true.
        /// </summary>
        /// <param name="rootVisual3D">root Visual3D</param>
        /// <param name="finalVisual3D">final Visual3D</param>
        /// <param name="addFinalVisualTransformation">if true than Transform3D of final Visual3D will be added to the returned Transform3D</param>
        /// <param name="totalTransform3D">out parameter that will return total Transform3D</param>
        /// <returns>true when rootVisual3D is connected to finalVisual3D</returns>
        /// <exception cref="ArgumentNullException">finalVisual3D is null</exception>
        public static bool GetVisual3DTotalTransform(Visual3D rootVisual3D, Visual3D finalVisual3D, bool addFinalVisualTransformation, out Transform3D totalTransform3D)
        {
            bool isConnected;
            totalTransform3D = GetVisual3DTotalTransform(rootVisual3D, finalVisual3D, addFinalVisualTransformation, out isConnected);
            return isConnected;
        }



        /// <summary>
        /// GetVisual3DTotalTransform is helper method to calculate total transformation of all Visual3D objects up to rootVisual3D object and also the finalVisual3D object itslef if addFinalModelTransformation is true.
        /// </summary>
        /// <param name="rootVisual3D">root Visual3D</param>
        /// <param name="finalVisual3D">final Visual3D</param>
        /// <param name="addFinalVisualTransformation">if true than Transform3D of final Visual3D will be added to the returned Transform3D</param>
        /// <param name="isVisual3DConnected">out parameter that returns true when rootVisual3D is connected to finalVisual3D</param>
        /// <returns>Transform3D</returns>
        /// <exception cref="ArgumentNullException">finalVisual3D is null</exception>
        public static Transform3D GetVisual3DTotalTransform(Visual3D rootVisual3D, Visual3D finalVisual3D, bool addFinalVisualTransformation, out bool isVisual3DConnected)
        {
            if (finalVisual3D == null)
                throw new ArgumentNullException("finalVisual3D", "Cannot calculate Model3D transformation because finalVisual3D is null");


            if (rootVisual3D == finalVisual3D)
            {
                isVisual3DConnected = true;

                if (addFinalVisualTransformation)
                    return finalVisual3D.Transform;

                return null;
            }

            var visualStack = new Transform3DGroup();

            Visual3D currentVisual3D = finalVisual3D;

            bool useCurrent = addFinalVisualTransformation;

            while (currentVisual3D != null)
            {
                if (useCurrent)
                {
                    var currentTransform3D = currentVisual3D.Transform;
                    if (currentTransform3D != null)
                    {
                        if (!currentTransform3D.Value.IsIdentity)
                        {
                            visualStack.Children.Add(currentTransform3D);
                        }
                    }
                }
                else
                {
                    useCurrent = true;
                }

                if (rootVisual3D != null && rootVisual3D == currentVisual3D)
                    break;

                DependencyObject parent = VisualTreeHelper.GetParent(currentVisual3D);

                if (rootVisual3D == null && parent is Viewport3DVisual)
                    break;

                currentVisual3D = parent as Visual3D;
            }

            isVisual3DConnected = currentVisual3D != null;


            if (visualStack.Children.Count == 0)
            {
                return null;
            }

            if (visualStack.Children.Count == 1)
            {
                return visualStack.Children[0];
            }

            return visualStack;
        }

        #endregion

        #region GetModelTotalTransform

        /// <summary>
        /// GetModelTotalTransform is helper method to calculate total transformation of all Model3D objects up to rootVisual3D object and also the finalVisual3D object itslef if addFinalModelTransformation is true.
        /// </summary>
        /// <param name="rootModel">root Model3D</param>
        /// <param name="finalModel">final Model3D</param>
        /// <param name="addFinalModelTransformation">if true than Transform3D of final Model3D will be added to the returned Transform3D</param>
        /// <returns>totalTransformation</returns>
        /// <exception cref="ArgumentNullException">finalModel is null</exception>
        public static Transform3D GetModelTotalTransform(Model3D rootModel, Model3D finalModel, bool addFinalModelTransformation)
        {
            bool isModelFound;
            return GetModelTotalTransform(rootModel, finalModel, addFinalModelTransformation, out isModelFound);
        }


        /// <summary>
        /// GetModelTotalTransform is helper method to calculate total transformation of all Model3D objects up to rootVisual3D object and also the finalVisual3D object itslef if addFinalModelTransformation is true.
        /// </summary>
        /// <param name="rootModel">root Model3D</param>
        /// <param name="finalModel">final Model3D</param>
        /// <param name="addFinalModelTransformation">if true than Transform3D of final Model3D will be added to the returned Transform3D</param>
        /// <param name="totalTransform">out parameter that will return total Transform3D</param>
        /// <returns>true if rootModel and finalModel are connected</returns>
        /// <exception cref="ArgumentNullException">finalModel is null</exception>
        public static bool GetModelTotalTransform(Model3D rootModel, Model3D finalModel, bool addFinalModelTransformation, out Transform3D totalTransform)
        {
            bool isModelFound;
            totalTransform = GetModelTotalTransform(rootModel, finalModel, addFinalModelTransformation, out isModelFound);
            return isModelFound;
        }

        /// <summary>
        /// GetModelTotalTransform is helper method to calculate total transformation of all Model3D objects up to rootVisual3D object and also the finalVisual3D object itslef if addFinalModelTransformation is true.
        /// </summary>
        /// <param name="rootModel">root Model3D</param>
        /// <param name="finalModel">final Model3D</param>
        /// <param name="addFinalModelTransformation">if true than Transform3D of final Model3D will be added to the returned Transform3D</param>
        /// <param name="isModelFound">out parameter that will return true if rootModel and finalModel are connected</param>
        /// <returns>Transform3D</returns>
        /// <exception cref="ArgumentNullException">finalModel is null or rootModel is null</exception>
        public static Transform3D GetModelTotalTransform(Model3D rootModel, Model3D finalModel, bool addFinalModelTransformation, out bool isModelFound)
        {
            if (finalModel == null)
                throw new ArgumentNullException("finalModel", "Cannot calculate Model3D transformation because finalModel is null");
            if (rootModel == null)
                throw new ArgumentNullException("rootModel", "Cannot calculate Model3D transformation because rootModel is null");


            var rootModelGroup = rootModel as Model3DGroup;

            if (finalModel == rootModel || rootModelGroup == null)
            {
                isModelFound = true;

                if (addFinalModelTransformation)
                    return finalModel.Transform;

                return null;
            }

            var transformGroup = new Transform3DGroup();

            isModelFound = AddModelTransformationRecursive(finalModel, rootModelGroup, transformGroup, addFinalModelTransformation);

            if (rootModelGroup.Transform != null)
            {
                if (!rootModelGroup.Transform.Value.IsIdentity)
                    transformGroup.Children.Add(rootModelGroup.Transform);
            }

            if (transformGroup.Children.Count == 0)
                return null;

            if (transformGroup.Children.Count == 1)
                return transformGroup.Children[0];

            return transformGroup;
        }

        private static bool AddModelTransformationRecursive(Model3D finalModel3D, Model3DGroup parentModelGroup, Transform3DGroup transformGroup, bool addFinalTransform)
        {
            bool isFound = false;

            foreach (Model3D childModel3D in parentModelGroup.Children)
            {
                if (childModel3D == finalModel3D)
                {
                    isFound = true;

                    if (!addFinalTransform)
                        break;
                }
                else
                {
                    var childModelGroup = childModel3D as Model3DGroup;
                    if (childModelGroup != null)
                        isFound = AddModelTransformationRecursive(finalModel3D, childModelGroup, transformGroup, addFinalTransform);
                }



                if (isFound)
                {
                    if (childModel3D.Transform == null)
                        break;

                    if (childModel3D.Transform.Value.IsIdentity)
                        break;


                    transformGroup.Children.Add(childModel3D.Transform);
                    break;
                }
            }


            return isFound;
        }

        #endregion
    }
}
