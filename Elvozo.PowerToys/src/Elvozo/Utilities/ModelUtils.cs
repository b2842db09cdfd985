using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Visuals;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Transform3D = System.Windows.Media.Media3D.Transform3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// Static helper class that has methods for changing Material of Model3D objects and for positioning and resizing Model3D objects.
    /// </summary>
    public static class ModelUtils
    {
        /// <summary>
        /// Method used by other methods to calculate the translation transformation for position model to the specified position and positionType.
        /// </summary>
        /// <param name="modelBounds">Model Bounds</param>
        /// <param name="targetPosition">Target position</param>
        /// <param name="targetPositionType">Position type (Left, Right, Top, Bottom, Front, Back, Center)</param>
        /// <returns>Vector3D with translation to positionss the model to the specified position</returns>
        public static Vector3D GetModelTranslationVector3D(Rect3D modelBounds, Point3D targetPosition, PositionTypes targetPositionType)
        {
            var halfSizeX = modelBounds.SizeX * 0.5;
            var halfSizeY = modelBounds.SizeY * 0.5;
            var halfSizeZ = modelBounds.SizeZ * 0.5;

            var currentCenterX = modelBounds.X + halfSizeX;
            var currentCenterY = modelBounds.Y + halfSizeY;
            var currentCenterZ = modelBounds.Z + halfSizeZ;

            var newX = targetPosition.X - currentCenterX;
            var newY = targetPosition.Y - currentCenterY;
            var newZ = targetPosition.Z - currentCenterZ;

            if ((targetPositionType & PositionTypes.Left) != 0)
                newX += halfSizeX;
            if ((targetPositionType & PositionTypes.Right) != 0)
                newX -= halfSizeX;

            if ((targetPositionType & PositionTypes.Top) != 0)
                newY -= halfSizeY;
            if ((targetPositionType & PositionTypes.Bottom) != 0)
                newY += halfSizeY;

            if ((targetPositionType & PositionTypes.Front) != 0)
                newZ += halfSizeZ;
            if ((targetPositionType & PositionTypes.Back) != 0)
                newZ -= halfSizeZ;


            return new Vector3D(newX, newY, newZ);
        }

        /// <summary>
        /// Sets the transformation of the model3D so that the model3D is positioned (moved) 
        /// to the specified position. It also resize the model so it is of the requested size.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="position">position</param>
        /// <param name="positionType">position type (can be only Center, Left, Right, Top, Bottom, Start, End, Back)</param>
        /// <param name="finalSize">model's final size X</param>
        /// <param name="preserveAspectRatio">
        /// If this parameter is true (which is the default), the scale
        /// transformation will be calculated for the dimension that has the smallest relative (relative to model's size) size.
        /// </param>
        /// <param name="preserveCurrentTransformation">
        /// when this parameter is true,
        /// the additional translations and scalings will be added to the current transformations so the original transformations will also influence the current position.
        /// To completely override the positioning of the currently applied transformations set this parameter to false.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when model3D is null
        /// </exception>
        public static void PositionAndScaleModel3D(Model3D model3D, Point3D position, PositionTypes positionType, Size3D finalSize, bool preserveAspectRatio = true, bool preserveCurrentTransformation = true)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            // When preserveCurrentTransformation is false, completely override the existing transformations.
            if (!preserveCurrentTransformation)
                model3D.Transform = null;

            var modelBounds = model3D.Bounds;

            var scaleX = finalSize.X / modelBounds.SizeX;
            var scaleY = finalSize.Y / modelBounds.SizeY;
            var scaleZ = finalSize.Z / modelBounds.SizeZ;

            if (preserveAspectRatio)
            {
                // Find smaller scale and use it
                var smallScale = Math.Min(scaleX, Math.Min(scaleY, scaleZ));
                scaleZ = smallScale;
                scaleY = smallScale;
                scaleX = smallScale;
            }

            var scaleTransform = new ScaleTransform3D(scaleX, scaleY, scaleZ);

            modelBounds = scaleTransform.TransformBounds(modelBounds); // modelBounds now contain the new bounding box of the transformed model

            var translateVector = GetModelTranslationVector3D(modelBounds, position, positionType);

            var translateTransform = new TranslateTransform3D(translateVector.X, translateVector.Y, translateVector.Z);

            // If currently applied transformations should be preserved, add them into the new transformations
            // but only if current transformation is not identity
            if (preserveCurrentTransformation && model3D.Transform != null)
            {
                var currentMatrix = model3D.Transform.Value;
                if (!currentMatrix.IsIdentity) // When Transform is identity, then no need for additional transformations
                {
                    TransformationsHelper.AddTransformation(model3D, scaleTransform);
                    TransformationsHelper.AddTransformation(model3D, translateTransform);

                    return;
                }
            }
        
            var transformGroup = new Transform3DGroup();

            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);

            model3D.Transform = transformGroup;
        }

        /// <summary>
        /// Returns Transform3DGroup that contains transformations that would set the model3D so it is positioned (moved) 
        /// to the specified position. It also scale the model so it is of the requested size.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="position">position</param>
        /// <param name="positionType">position type (can be only Center, Left, Right, Top, Bottom, Start, End, Back)</param>
        /// <param name="finalSize">model's final size X</param>
        /// <param name="preserveAspectRatio">
        /// If this parameter is true (which is the default), the scale
        /// transformation will be calculated for the dimension that has the smallest relative (relative to model's size) size.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when model3D is null
        /// </exception>
        public static Transform3DGroup GetPositionedAndScaledModelTransform3D(Model3D model3D, Point3D position, PositionTypes positionType, Size3D finalSize, bool preserveAspectRatio = true)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            var modelBounds = model3D.Bounds;

            var scaleX = finalSize.X / modelBounds.SizeX;
            var scaleY = finalSize.Y / modelBounds.SizeY;
            var scaleZ = finalSize.Z / modelBounds.SizeZ;

            if (preserveAspectRatio)
            {
                // Find smaller scale and use it
                var smallScale = Math.Min(scaleX, Math.Min(scaleY, scaleZ));
                scaleZ = smallScale;
                scaleY = smallScale;
                scaleX = smallScale;
            }

            var scaleTransform = new ScaleTransform3D(scaleX, scaleY, scaleZ);

            modelBounds = scaleTransform.TransformBounds(modelBounds); // modelBounds now contain the new bounding box of the transformed model

            var translateVector = GetModelTranslationVector3D(modelBounds, position, positionType);

            var translateTransform = new TranslateTransform3D(translateVector.X, translateVector.Y, translateVector.Z);

            var transformGroup = new Transform3DGroup();

            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);

            return transformGroup;
        }

        /// <summary>
        /// Sets the transformation of the model3D so that the model3D is positioned (moved) 
        /// to the specified position. 
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="position">position</param>
        /// <param name="positionType">position type (can be only Center, Left, Right, Top, Bottom, Start, End, Back)</param>
        /// <param name="preserveCurrentTransformation">
        /// when this parameter is true,
        /// the additional translations and scalings will be added to the current transformations so the original transformations will also influence the current position.
        /// To completely override the positioning of the currently applied transformations set this parameter to false.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when model3D is null
        /// </exception>
        public static void PositionModel3D(Model3D model3D, Point3D position, PositionTypes positionType, bool preserveCurrentTransformation = true)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            var translateVector = GetModelTranslationVector3D(model3D.Bounds, position, positionType);

            var translateTransform = new TranslateTransform3D(translateVector.X, translateVector.Y, translateVector.Z);

            // If currently applied transformations should be preserved, add them into the new transformations
            // but only if current transformation is not identity
            if (preserveCurrentTransformation && model3D.Transform != null && !model3D.Transform.Value.IsIdentity)
            {
                TransformationsHelper.AddTransformation(model3D, translateTransform);
            }
            else
            {
                model3D.Transform = translateTransform; // Completely override the existing transformations
            }
        }

        /// <summary>
        /// Sets the transformation of the model3D so that the model3D is positioned (moved) 
        /// to the specified position. It also resize the model so it is of the requested size.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="centerPosition">position where the center of the model should be located</param>
        /// <param name="finalSize">model's final size X</param>
        /// <param name="preserveAspectRatio">
        /// If this parameter is true (which is the default), the scale
        /// transformation will be calculated for the dimension that has the smallest relative (relative to model's size) size.
        /// </param>
        /// <param name="preserveCurrentTransformation">
        /// when this parameter is true,
        /// the additional translations and scalings will be added to the current transformations so the original transformations will also influence the current position.
        /// To completely override the positioning of the currently applied transformations set this parameter to false.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when model3D is null
        /// </exception>
        public static void CenterAndScaleModel3D(Model3D model3D, Point3D centerPosition, Size3D finalSize, bool preserveAspectRatio = true, bool preserveCurrentTransformation = true)
        {
            PositionAndScaleModel3D(model3D, centerPosition, PositionTypes.Center, finalSize, preserveAspectRatio, preserveCurrentTransformation);
        }

        /// <summary>
        /// Sets the transformation of the model3D so that the model3D is scaled to requested size.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="finalSize">model's final size X</param>
        /// <param name="preserveAspectRatio">
        /// If this parameter is true (which is the default), the scale
        /// transformation will be calculated for the dimension that has the smallest relative (relative to model's size) size.
        /// </param>
        /// <param name="preserveCurrentTransformation">
        /// when this parameter is true,
        /// the additional translations and scalings will be added to the current transformations so the original transformations will also influence the current position.
        /// To completely override the positioning of the currently applied transformations set this parameter to false.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when model3D is null
        /// </exception>
        public static void ScaleModel3D(Model3D model3D, Size3D finalSize, bool preserveAspectRatio = true, bool preserveCurrentTransformation = true)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            var modelBounds = model3D.Bounds;

            var scaleX = finalSize.X / modelBounds.SizeX;
            var scaleY = finalSize.Y / modelBounds.SizeY;
            var scaleZ = finalSize.Z / modelBounds.SizeZ;

            if (preserveAspectRatio)
            {
                // Find smaller scale and use it
                var smallScale = Math.Min(scaleX, Math.Min(scaleY, scaleZ));
                scaleZ = smallScale;
                scaleY = smallScale;
                scaleX = smallScale;
            }
        
            var scaleTransform = new ScaleTransform3D(scaleX, scaleY, scaleZ);

            // If currently applied transformations should be preserved, add them into the new transformations
            // but only if current transformation is not identity
            if (preserveCurrentTransformation && model3D.Transform != null)
            {
                var currentMatrix = model3D.Transform.Value;
                if (!currentMatrix.IsIdentity) // When Transform is identity, then no need for additional transformations
                {
                    TransformationsHelper.AddTransformation(model3D, scaleTransform);

                    return;
                }
            }

            model3D.Transform = scaleTransform;
        }

        /// <summary>
        /// Sets the transformation of the model3D so that the model3D is positioned (moved) 
        /// to the specified center position. 
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="centerPosition">position where the center of model should move</param>
        /// <param name="preserveCurrentTransformation">
        /// when this parameter is true (which is default),
        /// the translation will be added to the current transformations so the original transformations will also influence the current position.
        /// To completely override the positioning of the currently applied transformations set this parameter to false.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when model3D is null
        /// </exception>
        public static void CenterModel3D(Model3D model3D, Point3D centerPosition, bool preserveCurrentTransformation = true)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            var bounds = model3D.Bounds;

            var modelCenterX = bounds.X + (bounds.SizeX * 0.5);
            var modelCenterY = bounds.Y + (bounds.SizeY * 0.5);
            var modelCenterZ = bounds.Z + (bounds.SizeZ * 0.5);

            var translateTransform = new TranslateTransform3D(centerPosition.X - modelCenterX, centerPosition.Y - modelCenterY, centerPosition.Z - modelCenterZ);

            // If currently applied transformations should be preserved, add them into the new transformations
            // but only if current transformation is not identity
            if (preserveCurrentTransformation && model3D.Transform != null && !model3D.Transform.Value.IsIdentity)
            {
                TransformationsHelper.AddTransformation(model3D, translateTransform);
            }
            else
            {
                model3D.Transform = translateTransform;
            }
        }

        /// <summary>
        /// Gets the bounding box of the ModelVisual3D and its children
        /// </summary>
        /// <param name="rootModelVisual3D">ModelVisual3D for which bounding box is calculated</param>
        /// <param name="transform">Optional transformation to transform calculated bounds box</param>
        /// <param name="checkOnlyBounds">
        /// When true then calculation is done directly with geometry Bounds, when false then each position is checked one by one.
        /// </param>
        /// <returns>Rect3D with bounds of the specified ModelVisual3D</returns>
        public static Rect3D GetBounds(ModelVisual3D rootModelVisual3D, Transform3D transform = null, bool checkOnlyBounds = false)
        {
            var model3D = rootModelVisual3D.Content;

            Rect3D childBounds;

            // First check if there is no child - then just returned bounds of the model
            if (checkOnlyBounds && rootModelVisual3D.Children.Count == 0)
            {
                if (model3D == null)
                    return Rect3D.Empty;

                childBounds = model3D.Bounds;
                if (transform != null)
                    childBounds = transform.TransformBounds(childBounds);

                return childBounds;
            }


            var bounds = GetBounds(rootModelVisual3D.Children, transform, checkOnlyBounds);

            if (model3D != null)
            {
                if (checkOnlyBounds)
                {
                    childBounds = model3D.Bounds;
                    if (transform != null)
                        childBounds = transform.TransformBounds(childBounds);
                }
                else
                {
                    childBounds = GetBounds(model3D, transform);
                }

                bounds.Union(childBounds);
            }

            return bounds;
        }

        /// <summary>
        /// Gets the bounding box of the list of Visual3D
        /// </summary>
        /// <param name="rootVisuals">ModelVisual3D childre</param>
        /// <param name="transform">Optional transformation to transform calculated bounds box</param>
        /// <param name="checkOnlyBounds">
        /// When true then calculation is done directly with geometry Bounds, when false then each position is checked one by one.
        /// </param>
        /// <returns>Rect3D with bounds of the specified list</returns>
        public static Rect3D GetBounds(IList<Visual3D> rootVisuals, Transform3D transform = null, bool checkOnlyBounds = false)
        {
            // Use ModelIterator to get geometry models faster

            var rect = Rect3D.Empty;

            ModelIterator.IterateModelVisualsObjects(rootVisuals, transform,
                delegate(ModelVisual3D childModerlVisual3D, Transform3D childTransform)
                {
                    var childBounds = GetVisualBounds(childModerlVisual3D, checkOnlyBounds);
                    if (!childBounds.IsEmpty)
                    {
                        if (childTransform != null)
                            childBounds = childTransform.TransformBounds(childBounds);

                        if (!double.IsNaN(childBounds.X) && !double.IsNaN(childBounds.Y) && !double.IsNaN(childBounds.Z) &&
                            !double.IsNaN(childBounds.SizeX) && !double.IsNaN(childBounds.SizeY) && !double.IsNaN(childBounds.SizeZ))
                        {
                            rect.Union(childBounds);
                        }
                    }
                }, null);

            return rect;
        }

        
        internal static Rect3D GetVisualBounds(ModelVisual3D modelVisual3D, bool checkOnlyBounds)
        {
            var isDxEngineAvailable = DxViewportHelper.IsDxEngineAvailable;

            var model3D = modelVisual3D.Content;

            Rect3D bounds;

            if (model3D != null)
            {
                if (checkOnlyBounds)
                {
                    bounds = model3D.Bounds;
                }
                else
                {
                    bounds = Rect3D.Empty;
                    ModelIterator.IterateGeometryModel3DObjects(model3D, null,
                        delegate(GeometryModel3D geometryModel3D, Transform3D childTransform)
                        {
                            if (geometryModel3D == null)
                                return;

                            var meshGeometry = geometryModel3D.Geometry as MeshGeometry3D;
                            if (meshGeometry == null)
                                return;

                            var positionsCollection = meshGeometry.Positions;
                            if (positionsCollection == null || positionsCollection.Count == 0)
                                return;

                            Rect3D childBounds = GetPositionsBounds(ModelUtils.CombineTransform(childTransform, geometryModel3D.Transform), positionsCollection);
                            if (!childBounds.IsEmpty)
                                bounds.Union(childBounds);
                        }, null);
                }
            }
            else if (isDxEngineAvailable)
            {
                bounds = DxViewportHelper.GetBounds3D(modelVisual3D);
            }
            else
            {
                bounds = Rect3D.Empty;
            }
            
            // Make sure bounds are not zero dimensions
            if (MathUtils.IsZero(bounds.SizeX) && MathUtils.IsZero(bounds.SizeY) && MathUtils.IsZero(bounds.SizeZ))
                bounds = Rect3D.Empty;

            // special treatment for BaseLineVisual3D - get bounds from the line positions
            if (bounds.IsEmpty && isDxEngineAvailable && modelVisual3D is BaseLineVisual3D)
            {
                var lineVisualBounds = GetLineVisualBounds((BaseLineVisual3D)modelVisual3D);
                if (!lineVisualBounds.IsEmpty)
                    bounds = lineVisualBounds;
            }

            // if there are transformations on modelVisual3D, transform the bounds
            if (!bounds.IsEmpty)
            {
                Transform3D transform = modelVisual3D.Transform;
                if (transform != null)
                {
                    if (!transform.Value.IsIdentity)
                        bounds = transform.TransformBounds(bounds);
                }
            }

            return bounds;
        }


        internal static Rect3D GetLineVisualBounds(BaseLineVisual3D baseLineVisual3D)
        {
            object positionsData;
            var foundBounds = Rect3D.Empty;
            var contentModel = baseLineVisual3D.Content;
            if (contentModel != null)
            {
                positionsData = DxViewportHelper.GetLinePoints(contentModel);
            }
            else
            {
                positionsData = GetPositionsData(baseLineVisual3D);
            }

            if (positionsData == null)
                return foundBounds;

            Transform3D transform;

            if (contentModel != null)
            {
                transform = contentModel.Transform;

                if (transform != null)
                {
                    if (transform.Value.IsIdentity) // even if there is transform that is not needed, set it to null
                        transform = null;
                }
                else
                {
                    transform = null;
                }
            }
            else
            {
                transform = null;
            }

            if (positionsData is Point3DCollection)
            {
                var positionsCollection = (Point3DCollection)positionsData;

                Rect3D bounds = GetPositionsBounds(transform, positionsCollection);

                if (!bounds.IsEmpty)
                    foundBounds = bounds;
            }
            else if (positionsData is List<List<Point3D>>)
            {
                var pointsListsCollection = (List<List<Point3D>>)positionsData;

                for (var index = 0; index < pointsListsCollection.Count; index++)
                {
                    var positionsCollection = pointsListsCollection[index];
                    Rect3D bounds = GetPositionsBounds(transform, positionsCollection);

                    if (!bounds.IsEmpty)
                        foundBounds.Union(bounds);
                }
            }
            else if (positionsData is List<Point3DCollection>)
            {
                var pointsListsCollection = (List<Point3DCollection>)positionsData;

                for (var index = 0; index < pointsListsCollection.Count; index++)
                {
                    var positionsCollection = pointsListsCollection[index];
                    Rect3D bounds = GetPositionsBounds(transform, positionsCollection);

                    if (!bounds.IsEmpty)
                        foundBounds.Union(bounds);
                }
            }
            else if (positionsData is IList<Point3D>)
            {
                var positionsCollection = (IList<Point3D>)positionsData;

                Rect3D bounds = GetPositionsBounds(transform, positionsCollection);

                if (!bounds.IsEmpty)
                    foundBounds = bounds;
            }

            return foundBounds;
        }

        private static object GetPositionsData(ModelVisual3D modelVisual3D)
        {
            var polyLineVisual3D = modelVisual3D as MultiPolyLineVisual3D;
            if (polyLineVisual3D != null)
            {
                return polyLineVisual3D.PositionsList;
            }

            var multiLineVisual3D = modelVisual3D as BaseMultiLineVisual3D;
            if (multiLineVisual3D != null)
            {
                return multiLineVisual3D.Positions;
            }

            var lineVisual3D = modelVisual3D as LineVisual3D;
            if (lineVisual3D != null)
            {
                var positions = new Point3DCollection(2); // return collection with both points

                positions.Add(lineVisual3D.StartPosition);
                positions.Add(lineVisual3D.EndPosition);

                return positions;
            }

            return null;
        }

        private static Rect3D GetPositionsBounds(Transform3D transform, Point3DCollection positions)
        {
            if (positions == null || positions.Count == 0)
                return Rect3D.Empty;

            var positionsCount = positions.Count;

            double minX, minY, minZ, maxX, maxY, maxZ;
            Rect3D boundRect;

            if (transform != null)
            {
                Matrix3D matrix = transform.Value;

                if (!matrix.IsIdentity)
                {
                    Matrix3D transformMatrix = transform.Value;

                    // shortcut
                    if (transformMatrix.M11 == 1 && transformMatrix.M12 == 0 && transformMatrix.M13 == 0 && transformMatrix.M14 == 0 &&
                        transformMatrix.M21 == 0 && transformMatrix.M22 == 1 && transformMatrix.M23 == 0 && transformMatrix.M24 == 0 &&
                        transformMatrix.M31 == 0 && transformMatrix.M32 == 0 && transformMatrix.M33 == 1 && transformMatrix.M34 == 0 &&
                        transformMatrix.M44 == 1)
                    {
                        var offsetX = transformMatrix.OffsetX;
                        var offsetY = transformMatrix.OffsetY;
                        var offsetZ = transformMatrix.OffsetZ;

                        var firstPosition = positions[0];

                        minX = maxX = firstPosition.X + offsetX;
                        minY = maxY = firstPosition.Y + offsetY;
                        minZ = maxZ = firstPosition.Z + offsetZ;

                        for (var pointIndex = 1; pointIndex < positionsCount; pointIndex++)
                        {
                            var tempX = positions[pointIndex].X + offsetX;
                            minX = tempX < minX ? tempX : minX;
                            maxX = tempX > maxX ? tempX : maxX;

                            var tempY = positions[pointIndex].Y + offsetY;
                            minY = tempY < minY ? tempY : minY;
                            maxY = tempY > maxY ? tempY : maxY;

                            var tempZ = positions[pointIndex].Z + offsetZ;
                            minZ = tempZ < minZ ? tempZ : minZ;
                            maxZ = tempZ > maxZ ? tempZ : maxZ;
                        }
                    }
                    else
                    {
                        var firstPosition = positions[0];
                        firstPosition = matrix.Transform(firstPosition);

                        minX = maxX = firstPosition.X;
                        minY = maxY = firstPosition.Y;
                        minZ = maxZ = firstPosition.Z;

                        for (var pointIndex = 1; pointIndex < positionsCount; pointIndex++)
                        {
                            var position = positions[pointIndex];
                            position = matrix.Transform(position);

                            var tempX = position.X;
                            minX = tempX < minX ? tempX : minX;
                            maxX = tempX > maxX ? tempX : maxX;

                            var tempY = position.Y;
                            minY = tempY < minY ? tempY : minY;
                            maxY = tempY > maxY ? tempY : maxY;

                            var tempZ = position.Z;
                            minZ = tempZ < minZ ? tempZ : minZ;
                            maxZ = tempZ > maxZ ? tempZ : maxZ;
                        }
                    }

                    if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(minZ)
                        || double.IsNaN(maxX) || double.IsNaN(maxY) || double.IsNaN(maxZ))
                    {
                        boundRect = Rect3D.Empty;
                    }
                    else
                    {
                        boundRect = new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
                    }

                    return boundRect;
                }
            }

            {
                var firstPosition = positions[0];

                minX = maxX = firstPosition.X;
                minY = maxY = firstPosition.Y;
                minZ = maxZ = firstPosition.Z;

                for (var pointIndex = 1; pointIndex < positionsCount; pointIndex++)
                {
                    var tempX = positions[pointIndex].X;
                    minX = tempX < minX ? tempX : minX;
                    maxX = tempX > maxX ? tempX : maxX;

                    var tempY = positions[pointIndex].Y;
                    minY = tempY < minY ? tempY : minY;
                    maxY = tempY > maxY ? tempY : maxY;

                    var tempZ = positions[pointIndex].Z;
                    minZ = tempZ < minZ ? tempZ : minZ;
                    maxZ = tempZ > maxZ ? tempZ : maxZ;
                }
            }

            if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(minZ)
                || double.IsNaN(maxX) || double.IsNaN(maxY) || double.IsNaN(maxZ))
            {
                boundRect = Rect3D.Empty;
            }
            else
            {
                boundRect = new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
            }

            return boundRect;
        }

        private static Rect3D GetPositionsBounds(Transform3D transform, IList<Point3D> positions)
        {
            if (positions == null || positions.Count == 0)
                return Rect3D.Empty;

            var positionsCount = positions.Count;

            double minX, minY, minZ, maxX, maxY, maxZ;
            Rect3D boundRect;

            if (transform != null)
            {
                Matrix3D matrix = transform.Value;

                if (!matrix.IsIdentity)
                {
                    Matrix3D transformMatrix = transform.Value;

                    // shortcut
                    if (transformMatrix.M11 == 1 && transformMatrix.M12 == 0 && transformMatrix.M13 == 0 && transformMatrix.M14 == 0 &&
                        transformMatrix.M21 == 0 && transformMatrix.M22 == 1 && transformMatrix.M23 == 0 && transformMatrix.M24 == 0 &&
                        transformMatrix.M31 == 0 && transformMatrix.M32 == 0 && transformMatrix.M33 == 1 && transformMatrix.M34 == 0 &&
                        transformMatrix.M44 == 1)
                    {
                        var offsetX = transformMatrix.OffsetX;
                        var offsetY = transformMatrix.OffsetY;
                        var offsetZ = transformMatrix.OffsetZ;

                        var firstPosition = positions[0];

                        minX = maxX = firstPosition.X + offsetX;
                        minY = maxY = firstPosition.Y + offsetY;
                        minZ = maxZ = firstPosition.Z + offsetZ;

                        for (var pointIndex = 1; pointIndex < positionsCount; pointIndex++)
                        {
                            var tempX = positions[pointIndex].X + offsetX;
                            minX = tempX < minX ? tempX : minX;
                            maxX = tempX > maxX ? tempX : maxX;

                            var tempY = positions[pointIndex].Y + offsetY;
                            minY = tempY < minY ? tempY : minY;
                            maxY = tempY > maxY ? tempY : maxY;

                            var tempZ = positions[pointIndex].Z + offsetZ;
                            minZ = tempZ < minZ ? tempZ : minZ;
                            maxZ = tempZ > maxZ ? tempZ : maxZ;
                        }
                    }
                    else
                    {
                        var firstPosition = positions[0];
                        firstPosition = matrix.Transform(firstPosition);

                        minX = maxX = firstPosition.X;
                        minY = maxY = firstPosition.Y;
                        minZ = maxZ = firstPosition.Z;

                        for (var pointIndex = 1; pointIndex < positionsCount; pointIndex++)
                        {
                            var position = positions[pointIndex];
                            position = matrix.Transform(position);

                            var tempX = position.X;
                            minX = tempX < minX ? tempX : minX;
                            maxX = tempX > maxX ? tempX : maxX;

                            var tempY = position.Y;
                            minY = tempY < minY ? tempY : minY;
                            maxY = tempY > maxY ? tempY : maxY;

                            var tempZ = position.Z;
                            minZ = tempZ < minZ ? tempZ : minZ;
                            maxZ = tempZ > maxZ ? tempZ : maxZ;
                        }
                    }

                    if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(minZ)
                        || double.IsNaN(maxX) || double.IsNaN(maxY) || double.IsNaN(maxZ))
                    {
                        boundRect = Rect3D.Empty;
                    }
                    else
                    {
                        boundRect = new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
                    }

                    return boundRect;
                }
            }

            {
                var firstPosition = positions[0];

                minX = maxX = firstPosition.X;
                minY = maxY = firstPosition.Y;
                minZ = maxZ = firstPosition.Z;

                for (var pointIndex = 1; pointIndex < positionsCount; pointIndex++)
                {
                    var tempX = positions[pointIndex].X;
                    minX = tempX < minX ? tempX : minX;
                    maxX = tempX > maxX ? tempX : maxX;

                    var tempY = positions[pointIndex].Y;
                    minY = tempY < minY ? tempY : minY;
                    maxY = tempY > maxY ? tempY : maxY;

                    var tempZ = positions[pointIndex].Z;
                    minZ = tempZ < minZ ? tempZ : minZ;
                    maxZ = tempZ > maxZ ? tempZ : maxZ;
                }
            }

            if (double.IsNaN(minX) || double.IsNaN(minY) || double.IsNaN(minZ)
                || double.IsNaN(maxX) || double.IsNaN(maxY) || double.IsNaN(maxZ))
            {
                boundRect = Rect3D.Empty;
            }
            else
            {
                boundRect = new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
            }

            return boundRect;
        }

        /// <summary>
        /// Gets the bounding box of the Model3D
        /// </summary>
        /// <param name="rootModel3D">Model3D for which bounding box is calculated</param>
        /// <param name="rootTransform">Optional transformation to transform calculated bounds box</param>
        /// <param name="checkOnlyBounds">
        /// When true then calculation is done directly with geometry Bounds, when false then each position is checked one by one.
        /// </param>
        /// <returns>Rect3D with bounds of the specified ModelVisual3D</returns>
        public static Rect3D GetBounds(Model3D rootModel3D, Transform3D rootTransform = null, bool checkOnlyBounds = false)
        {
            // Use ModelIterator to get geometry models faster

            var rect = Rect3D.Empty;

            ModelIterator.IterateGeometryModel3DObjects(rootModel3D, rootTransform,
                delegate(GeometryModel3D childGeometryModel3D, Transform3D childTransform)
                {
                    if (childGeometryModel3D == null)
                        return;

                    var meshGeometry = childGeometryModel3D.Geometry as MeshGeometry3D;
                    if (meshGeometry == null)
                        return;

                    var positionsCollection = meshGeometry.Positions;
                    if (positionsCollection == null || positionsCollection.Count == 0)
                        return;

                    var combinedTransform = ModelUtils.CombineTransform(childTransform, childGeometryModel3D.Transform);

                    if (checkOnlyBounds)
                    {
                        Rect3D childBounds = meshGeometry.Bounds;
                        if (combinedTransform != null)
                            childBounds = combinedTransform.TransformBounds(childBounds);

                        rect.Union(childBounds);
                    }
                    else
                    {
                        var positionsRect = GetPositionsBounds(combinedTransform, positionsCollection);

                        rect.Union(positionsRect);
                    }
                }, null);

            return rect;
        }

        /// <summary>
        /// Combine 2 transformations to one transformation
        /// </summary>
        /// <param name="parent">First transformation - this is usually the central transformation</param>
        /// <param name="child">Second transformation - this is usually the User transformation</param>
        /// <returns>Combine transformation</returns>
        public static Transform3D CombineTransform(Transform3D parent, Transform3D child)
        {
            // If both are null, then no need to combine
            if ((parent == null || parent.Value.IsIdentity))
            {
                if (child == null || child.Value.IsIdentity)
                    return null;

                return child;
            }

            if (child == null || child.Value.IsIdentity)
                return parent;


            var childMatrix = child.Value;
            var matrix = parent.Value;

            childMatrix.Append(matrix);

            return new MatrixTransform3D(childMatrix);
        }

        /// <summary>
        /// ChangeMaterial changes Material and BackMaterial of all GeometryModel3D in the
        /// ModelVisual3D structure under the root parameter.
        /// </summary>
        /// <param name="modelVisual3D">ModelVisual3D</param>
        /// <param name="newMaterial">New Material</param>
        /// <param name="newBackMaterial">New back Material</param>
        public static void ChangeMaterial(ModelVisual3D modelVisual3D, Material newMaterial, Material newBackMaterial)
        {
            if (modelVisual3D == null)
                return;

            if (modelVisual3D.Content != null)
                ChangeMaterial(modelVisual3D.Content, newMaterial, newBackMaterial);

            if (modelVisual3D.Children.Count > 0)
            {
                ModelIterator.IterateGeometryModel3DObjects(modelVisual3D.Children, null,
                    delegate(GeometryModel3D model, Transform3D childTransform)
                    {
                        model.Material = newMaterial;
                        model.BackMaterial = newBackMaterial;
                    }, null, null);
            }
        }

        /// <summary>
        /// ChangeMaterial changes Material and BackMaterial of all GeometryModel3D in the Model3D structure.
        /// If the root is Model3DGroup, then recursively all children Material and BackMaterial are changed.
        /// </summary>
        /// <param name="model">Model3D</param>
        /// <param name="newMaterial">New Material</param>
        /// <param name="newBackMaterial">New BackMaterial</param>
        public static void ChangeMaterial(Model3D model, Material newMaterial, Material newBackMaterial)
        {
            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                geometryModel.Material = newMaterial;
                geometryModel.BackMaterial = newBackMaterial;
                return;
            }

            var model3DGroup = model as Model3DGroup;
            if (model3DGroup != null)
            {
                foreach (var childModel in model3DGroup.Children)
                {
                    ChangeMaterial(childModel, newMaterial, newBackMaterial);
                }
            }
        }

        /// <summary>
        /// ChangeBackMaterial changes BackMaterial of all GeometryModel3D in the Model3D structure.
        /// If the root is Model3DGroup, then recursively all children BackMaterial are changed.
        /// </summary>
        /// <param name="model">Model3D</param>
        /// <param name="newBackMaterial">New BackMaterial</param>
        public static void ChangeBackMaterial(Model3D model, Material newBackMaterial)
        {
            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                geometryModel.BackMaterial = newBackMaterial;
                return;
            }

            var model3DGroup = model as Model3DGroup;
            if (model3DGroup != null)
            {
                foreach (var childModel in model3DGroup.Children)
                {
                    ChangeBackMaterial(childModel, newBackMaterial);
                }
            }
        }

        /// <summary>
        /// ReplaceMaterial finds materialToFind in the Material or BackMaterial (depending on isBackMaterial) of all GeometryModel3D and replaces it with newMaterial.
        /// This method does not look for materials in resources.
        /// </summary>
        /// <param name="model">Model3D</param>
        /// <param name="materialToFind">materialToFind</param>
        /// <param name="newMaterial">newMaterial</param>
        /// <param name="isBackMaterial">should BackMaterial or Material are analysed.</param>
        public static void ReplaceMaterial(Model3D model, Material materialToFind, Material newMaterial, bool isBackMaterial = false)
        {
            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                if (isBackMaterial)
                {
                    if (geometryModel.BackMaterial == materialToFind)
                        geometryModel.BackMaterial = newMaterial;
                }
                else
                {
                    if (geometryModel.Material == materialToFind)
                        geometryModel.Material = newMaterial;
                }

                return;
            }

            var model3DGroup = model as Model3DGroup;
            if (model3DGroup == null)
                return;

            foreach (var childModel in model3DGroup.Children)
            {
                ReplaceMaterial(childModel, materialToFind, newMaterial, isBackMaterial);
            }
        }

        /// <summary>
        /// Changes the material's opacity for all geometry models.
        /// If the app attempts to change the opacity of a frozen material, the method will create a clone of that material and change that material.
        /// </summary>
        /// <param name="model">Model3D</param>
        /// <param name="newOpacity">newOpacity</param>
        /// <param name="setAlphaColor">
        /// When this parameter is true (default) then the A channel of brush Color is also changed.
        /// When false, then only Opacity is changed.
        /// </param>
        /// <param name="preserveFrozenMaterial">
        /// when true, then this method just returns. When false (default), the change of opacity for frozen material throws exception.
        /// </param>
        public static void SetMaterialOpacity(Model3D model, double newOpacity, bool setAlphaColor = true, bool preserveFrozenMaterial = false)
        {
            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                if (geometryModel.IsFrozen)
                    return; // Cannot change a frozen model

                var backMaterial = geometryModel.BackMaterial;
                if (backMaterial != null)
                {
                    if (backMaterial.IsFrozen)
                    {
                        // frozen material cannot be changed, so first create a clone the set it as back material
                        if (preserveFrozenMaterial)
                            return;

                        backMaterial = backMaterial.Clone();
                        geometryModel.BackMaterial = backMaterial; 
                    }

                    SetMaterialOpacity(backMaterial, newOpacity, setAlphaColor, preserveFrozenMaterial);
                }

                var material = geometryModel.Material;
                if (material != null)
                {
                    if (material.IsFrozen)
                    {
                        // frozen material cannot be changed, so first create a clone the set it as material
                        if (preserveFrozenMaterial)
                            return;

                        material = material.Clone();
                        geometryModel.Material = material;
                    }

                    SetMaterialOpacity(material, newOpacity, setAlphaColor, preserveFrozenMaterial);
                }

                return;
            }


            var model3DGroup = model as Model3DGroup;
            if (model3DGroup != null)
            {
                foreach (var childModel in model3DGroup.Children)
                {
                    SetMaterialOpacity(childModel, newOpacity, setAlphaColor, preserveFrozenMaterial);
                }
            }
        }

        /// <summary>
        /// Changes the material's opacity for all DiffuseMaterial in a material (only for SolidColorBrush).
        /// </summary>
        /// <param name="material">Material</param>
        /// <param name="newOpacity">newOpacity</param>
        /// <param name="setAlphaColor">
        /// When this parameter is true (default) then the A channel of brush Color is also changed.
        /// When false, then only Opacity is changed.
        /// </param>
        /// <param name="preserveFrozenMaterial">
        /// when true, then this method just returns. When false (default), the change of opacity for frozen material throws exception.
        /// </param>
        public static void SetMaterialOpacity(Material material, double newOpacity, bool setAlphaColor = true, bool preserveFrozenMaterial = false)
        {
            var diffuseMaterial = material as DiffuseMaterial;
            if (diffuseMaterial != null)
            {
                var brush = diffuseMaterial.Brush;
                if (brush != null)
                {
                    var oldOpacity = brush.Opacity;

                    var solidBrush = brush as SolidColorBrush;
                    if (solidBrush != null)
                        oldOpacity *= (solidBrush.Color.A / 255.0); // include brush color alpha into the opacity

                    if (!MathUtils.IsSame(oldOpacity, newOpacity))
                    {
                        if (material.IsFrozen)
                        {
                            if (!preserveFrozenMaterial)
                                throw new Exception("Cannot set Opacity on frozen material");
                        }
                        else if (brush.IsFrozen)
                        {
                            if (!preserveFrozenMaterial)
                            {
                                // frozen brush cannot be changed, so first create a clone the set it as the new brush
                                var newBrush = brush.Clone();
                                diffuseMaterial.Brush = newBrush;

                                SetMaterialOpacity(diffuseMaterial, newOpacity, setAlphaColor, false); // change Opacity of new brush - without checking is material is frozen
                            }
                        }
                        else
                        {
                            if (solidBrush != null && setAlphaColor)
                            {
                                solidBrush.Color = Color.FromArgb((byte)(newOpacity * 255), solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B);
                            }
                            else
                            {
                                brush.Opacity = newOpacity;
                            }
                        }
                    }
                }

                return;
            }

            var materialGroup = material as MaterialGroup;
            if (materialGroup != null)
            {
                foreach (var childMaterial in materialGroup.Children)
                {
                    SetMaterialOpacity(childMaterial, newOpacity, setAlphaColor, preserveFrozenMaterial);
                }
            }
        }

        /// <summary>
        /// Copy the original model to a new one.
        /// </summary>
        /// <param name="originalModel">Model3D</param>
        /// <returns>new copy of the model</returns>
        public static Model3D CopyModel(Model3D originalModel)
        {
            return CopyModelFiltered(originalModel, null);
        }

        // Copy model; GeometryModel3D objects for which checkExclusionForGeometryModel returns false are skipped
        internal static Model3D CopyModelFiltered(Model3D originalModel, Func<GeometryModel3D, bool> checkExclusionForGeometryModel)
        {
            Model3D newModel;

            if (originalModel is Model3DGroup)
            {
                var originalModelGroup = (Model3DGroup)originalModel;

                var newModelGroup = new Model3DGroup();

                foreach (var originalChildModel in originalModelGroup.Children)
                {
                    var childModel = CopyModelFiltered(originalChildModel, checkExclusionForGeometryModel);
                    if (childModel != null)
                        newModelGroup.Children.Add(childModel);
                }

                // Copy transformations
                if (originalModelGroup.Transform != null)
                {
                    if (!originalModelGroup.Transform.Value.IsIdentity)
                        newModelGroup.Transform = originalModelGroup.Transform;
                }

                newModel = newModelGroup;
            }
            else if (originalModel is GeometryModel3D)
            {
                var originalGeometryModel = (GeometryModel3D)originalModel;

                if (checkExclusionForGeometryModel != null)
                {
                    var includeModel = checkExclusionForGeometryModel(originalGeometryModel);
                    if (!includeModel)
                        return null;
                }

                var newGeometryModel = new GeometryModel3D();

                newGeometryModel.Geometry = originalGeometryModel.Geometry;
                newGeometryModel.Material = originalGeometryModel.Material;

                if (originalGeometryModel.BackMaterial != null)
                    newGeometryModel.BackMaterial = originalGeometryModel.BackMaterial;

                // Copy transformations
                if (originalGeometryModel.Transform != null)
                {
                    if (!originalGeometryModel.Transform.Value.IsIdentity)
                        newGeometryModel.Transform = originalGeometryModel.Transform;
                }

                newModel = newGeometryModel;
            }
            else if (originalModel is DirectionalLight)
            {
                var originalDirectionalLight = (DirectionalLight)originalModel;

                var newDirectionalLight = new DirectionalLight();

                newDirectionalLight.Color = originalDirectionalLight.Color;
                newDirectionalLight.Direction = originalDirectionalLight.Direction;
                newDirectionalLight.Transform = originalDirectionalLight.Transform;

                newModel = newDirectionalLight;
            }
            else if (originalModel is PointLight)
            {
                var originalPointLight = (PointLight)originalModel;

                var newPointLight = new PointLight();

                newPointLight.Color = originalPointLight.Color;
                newPointLight.Position = originalPointLight.Position;
                newPointLight.Range = originalPointLight.Range;
                newPointLight.ConstantAttenuation = originalPointLight.ConstantAttenuation;
                newPointLight.LinearAttenuation = originalPointLight.LinearAttenuation;
                newPointLight.QuadraticAttenuation = originalPointLight.QuadraticAttenuation;
                newPointLight.Transform = originalPointLight.Transform;

                newModel = newPointLight;
            }
            else if (originalModel is SpotLight)
            {
                var originalSpotLight = (SpotLight)originalModel;

                var newSpotLight = new SpotLight();

                newSpotLight.Color = originalSpotLight.Color;
                newSpotLight.Position = originalSpotLight.Position;
                newSpotLight.Direction = originalSpotLight.Direction;
                newSpotLight.InnerConeAngle = originalSpotLight.InnerConeAngle;
                newSpotLight.OuterConeAngle = originalSpotLight.OuterConeAngle;
                newSpotLight.Range = originalSpotLight.Range;
                newSpotLight.ConstantAttenuation = originalSpotLight.ConstantAttenuation;
                newSpotLight.LinearAttenuation = originalSpotLight.LinearAttenuation;
                newSpotLight.QuadraticAttenuation = originalSpotLight.QuadraticAttenuation;
                newSpotLight.Transform = originalSpotLight.Transform;

                newModel = newSpotLight;
            }
            else
            {
                // All other Model3D objects are not copied, so just copy a reference
                newModel = originalModel;
            }

            return newModel;
        }

        internal static List<GeometryModel3D> GetGeometryModels(Model3DGroup model3DGroup)
        {
            var geoemtrtModelsList = new List<GeometryModel3D>();

            CollectGeometryModels(model3DGroup, geoemtrtModelsList);

            return geoemtrtModelsList;
        }

        internal static void CollectGeometryModels(Model3DGroup model3DGroup, List<GeometryModel3D> geometryModelsList)
        {
            if (model3DGroup == null)
                return;

            foreach (var model3D in model3DGroup.Children)
            {
                var geometryModel = model3D as GeometryModel3D;
                if (geometryModel != null)
                {
                    geometryModelsList.Add(geometryModel);
                    continue;
                }

                var childModel3DGroup = model3D as Model3DGroup;
                if (childModel3DGroup != null)
                    CollectGeometryModels(childModel3DGroup, geometryModelsList);
            }
        }

        internal static void CollectMaterials(Model3D model, Dictionary<GeometryModel3D, Material> geometryMaterialsList, bool getBackMaterials = false)
        {
            var geometryModel = model as GeometryModel3D;
            if (geometryModel != null)
            {
                Material oldMaterial;
                if (getBackMaterials)
                    oldMaterial = geometryModel.BackMaterial;
                else
                    oldMaterial = geometryModel.Material;

                if (oldMaterial != null)
                    geometryMaterialsList.Add(geometryModel, oldMaterial);

                return;
            }

            var model3DGroup = model as Model3DGroup;
            if (model3DGroup == null)
                return;

            foreach (var childModel in model3DGroup.Children)
            {
                CollectMaterials(childModel, geometryMaterialsList, getBackMaterials);
            }
        }

        internal static void ForEachGeometryModel(Model3D model3D, Action<GeometryModel3D> action, Func<GeometryModel3D, bool> checkAction = null)
        {
            var geometryModel = model3D as GeometryModel3D;
            if (geometryModel != null)
            {
                // When check argument is given, then check if the processing should continue
                if (checkAction != null && !checkAction(geometryModel))
                    return;

                action(geometryModel);

                return;
            }

            var model3DGroup = model3D as Model3DGroup;
            if (model3DGroup == null)
                return;

            foreach (var childModel3D in model3DGroup.Children)
            {
                ForEachGeometryModel(childModel3D, action, checkAction);
            }
        }


        /// <summary>
        /// Gets the color of the first DiffuseMaterial with SolidColorBrush in the material.
        /// </summary>
        /// <param name="material">Material</param>
        /// <param name="defaultColor">Color that is returned when the color cannot be read from the material</param>
        /// <param name="readBrushOpacity">When true, the brush Opacity is included in the alpha channel of the returned color</param>
        /// <returns>Color</returns>
        public static Color GetMaterialDiffuseColor(Material material, Color defaultColor, bool readBrushOpacity = true)
        {
            var result = defaultColor;

            if (material == null)
                return defaultColor;

            DiffuseMaterial diffMaterial;

            if (material is MaterialGroup)
            {
                var materialGroup = (MaterialGroup)material;

                diffMaterial = null;

                foreach (var materialItem in materialGroup.Children)
                {
                    diffMaterial = materialItem as DiffuseMaterial;
                    if (diffMaterial != null)
                        break;
                }
            }
            else
            {
                diffMaterial = material as DiffuseMaterial;
            }

            if (diffMaterial != null)
            {
                var solidColorBrush = diffMaterial.Brush as SolidColorBrush;
                if (solidColorBrush != null)
                {
                    result = solidColorBrush.Color;

                    if (readBrushOpacity)
                    {
                        var opacity = solidColorBrush.Opacity;
                        if (opacity < 1)
                        {
                            // when brush opacity is smaller than 1, then we need to set "brush" opacity as alpha channel
                            result = Color.FromArgb((byte)(result.A * opacity), result.R, result.G, result.B);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Check if the viewport3D contains any Light.
        /// </summary>
        /// <param name="viewport3D">Viewport3D</param>
        /// <param name="excludeAmbientLight">When true, the AmbientLights are not counted when looking for lights</param>
        /// <returns>bool</returns>
        public static bool HasAnyLight(Viewport3D viewport3D, bool excludeAmbientLight = true)
        {
            Light light;

            if (excludeAmbientLight)
            {
                light = ViewportHelpers.FindDescendant<Light>(viewport3D, a => a is Light && !(a is AmbientLight));
            }
            else
            {
                light = ViewportHelpers.FindDescendant<Light>(viewport3D, a => a is Light);
            }

            return light != null;
        }

        /// <summary>
        /// Check if the visual3D (and its children) contains any Light.
        /// </summary>
        /// <param name="visual3D">Visual3D</param>
        /// <param name="excludeAmbientLight">When true, the AmbientLights are not counted when looking for lights</param>
        /// <returns>bool</returns>
        public static bool HasAnyLight(Visual3D visual3D, bool excludeAmbientLight = true)
        {
            Light light;

            if (excludeAmbientLight)
            {
                light = ViewportHelpers.FindDescendant<Light>(visual3D, delegate (DependencyObject depObj) { return depObj is Light && !(depObj is AmbientLight); });
            }
            else
            {
                light = ViewportHelpers.FindDescendant<Light>(visual3D, delegate (DependencyObject depObj) { return depObj is Light; });
            }

            return light != null;
        }

        /// <summary>
        /// Check if the model3D (and its children) contains any Light.
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <param name="excludeAmbientLight">When true, the AmbientLights are not counted when looking for lights</param>
        /// <returns>bool</returns>
        public static bool HasAnyLight(Model3D model3D, bool excludeAmbientLight = true)
        {
            var model3DGroup = model3D as Model3DGroup;
            if (model3DGroup != null)
            {
                Light light;

                if (excludeAmbientLight)
                {
                    light = ViewportHelpers.FindDescendant<Light>(model3DGroup, delegate (DependencyObject depObj) { return depObj is Light && !(depObj is AmbientLight); });
                }
                else
                {
                    light = ViewportHelpers.FindDescendant<Light>(model3DGroup, delegate (DependencyObject depObj) { return depObj is Light; });
                }

                return light != null;
            }
            else if (model3D is Light)
            {
                if (excludeAmbientLight)
                    return !(model3D is AmbientLight);
                else
                    return true;
            }

            return false;
        }



        /// <summary>
        /// FlipNormals iterates via MeshGeometry3D objects in the model and calls MeshUtils.FlipNormals method. Each triangles is reoriented so that they are facing opposite direction.
        /// If one MeshGeometry3D is used multiple times in the model, it is processed only once.
        /// </summary>
        /// <param name="rootModel3D">Model3D</param>
        public static void FlipNormals(Model3D rootModel3D)
        {
            var geometries = new HashSet<MeshGeometry3D>();

            ModelIterator.IterateGeometryModel3DObjects(rootModel3D, null,
                delegate(GeometryModel3D geometryModel, Transform3D transform)
                {
                    if (geometryModel == null || geometryModel.Geometry == null)
                        return;

                    var meshGeometry = geometryModel.Geometry as MeshGeometry3D;
                    if (meshGeometry == null)
                        return;

                    // prevent that mesh is flipped multiple times
                    if (geometries.Contains(meshGeometry))
                        return;

                    // flip normals
                    MeshUtils.FlipNormals(meshGeometry);

                    // remember MeshGeometry that were already proces
                    geometries.Add(meshGeometry);
                }, null);
        }
    }
}
