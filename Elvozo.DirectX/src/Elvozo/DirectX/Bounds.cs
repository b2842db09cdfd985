using System;
using System.Diagnostics.CodeAnalysis;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Bounds object is used to store position of bounding volume (similar to <see cref="BoundingBox"/>) but it adds the feature of storing "Empty" bounds object.
    /// <para>
    /// Bounds object can be stored in <see cref="SceneNode.Bounds"/> or <see cref="SceneNode.MeshBounds"/> properties.
    /// </para>
    /// </summary>
    public class Bounds
    {
        /// <summary>
        /// Only meaningful while IsEmpty is false; empty bounds may still hold a stale or
        /// degenerate box.
        /// </summary>
        private BoundingBox _boundingBox;
        private static readonly BoundingBox _boundingBoxEmpty = new BoundingBox(new Vector3(), new Vector3());

        /// <summary>
        /// Created lazily and reused by TransformAllCorners, so that method changes instance state
        /// and two threads must not call it on one instance at the same time.
        /// </summary>
        private Vector3[] _cornersArray;

        private bool _isEmpty;

        /// <summary>
        /// IsEmpty property returns false when a bounding box is defined for the current Bounds object.
        /// </summary>
        public bool IsEmpty
        {
            get { return _isEmpty; }
            private set { _isEmpty = value; }
        }

        /// <summary>
        /// Returns current bound's position defined as a bounding box
        /// </summary>
        public BoundingBox BoundingBox { get { return _boundingBox; } }


        /// <summary>
        /// Constructor that creates an empty bounds (with no BoundingBox set)
        /// </summary>
        public Bounds()
        {
            IsEmpty = true;
        }


        /// <summary>
        /// Gets an empty Bounds object
        /// </summary>
        /// <value>The empty intance of Bounds.</value>
        public static Bounds Empty
        {
            get
            {
                return new Bounds();
            }
        }


        /// <summary>
        /// Constructor that sets the Bounds BoundingBox property.
        /// </summary>
        /// <param name="boundingBox">specify the bounding box position (can include NaN values)</param>
        public Bounds(BoundingBox boundingBox)
        {
            // Only the X components are checked for NaN here, so a NaN in Y or Z alone still gives
            // non-empty bounds.
            if (float.IsNaN(boundingBox.Minimum.X) || float.IsNaN(boundingBox.Maximum.X))
            {
                IsEmpty = true;
                _boundingBox = _boundingBoxEmpty;
                return;
            }

            // A box that has collapsed to a point within NearEqual tolerance is treated as empty,
            // but its value is still kept.
            if (MathUtil.NearEqual(boundingBox.Minimum.X, boundingBox.Maximum.X) &&
                MathUtil.NearEqual(boundingBox.Minimum.Y, boundingBox.Maximum.Y) &&
                MathUtil.NearEqual(boundingBox.Minimum.Z, boundingBox.Maximum.Z))
            {
                IsEmpty = true;
                _boundingBox = boundingBox;
                return;
            }

            IsEmpty = false;
            _boundingBox = boundingBox;
        }


        /// <summary>
        /// Constructor that sets the specified BoundingBox.
        /// </summary>
        /// <param name="minimum">minimum position of BoundingBox</param>
        /// <param name="maximum">maxmum position of BoundingBox</param>
        public Bounds(Vector3 minimum, Vector3 maximum)
        {
            // No emptiness check is done: even equal minimum and maximum give non-empty bounds.
            _boundingBox = new BoundingBox(minimum, maximum);
            IsEmpty = false;
        }


        /// <summary>
        /// Constructor that sets the BoundingBox that complitely encompasses the defined bounding sphere.
        /// </summary>
        /// <param name="boundingSphereCenter">bounding sphere center position</param>
        /// <param name="boundingSphereRadius">bounding sphere radius</param>
        public Bounds(Vector3 boundingSphereCenter, float boundingSphereRadius)
        {
            // For example, center (1, 2, 3) with radius 2 gives (-1, 0, 1) to (3, 4, 5); a
            // negative radius would give an inverted box that is still marked non-empty.
            _boundingBox = new BoundingBox(new Vector3(boundingSphereCenter.X - boundingSphereRadius, boundingSphereCenter.Y - boundingSphereRadius, boundingSphereCenter.Z - boundingSphereRadius),
                                         new Vector3(boundingSphereCenter.X + boundingSphereRadius, boundingSphereCenter.Y + boundingSphereRadius, boundingSphereCenter.Z + boundingSphereRadius));

            IsEmpty = false;
        }


        /// <summary>
        /// SetBoundingBox method is used to set new BoundingBox.
        /// <para>
        /// SetBoundingBox will pass the given bounding box without checking validity and may not produce exactly the same bounding box - for example
        /// this method allows setting an empty BoundingBox that should not be made as "IsEmpty = true".
        /// </para>
        /// </summary>
        /// <param name="boundingBox">bounding box</param>
        /// <param name="checkForEmpty">if set to false (default) than _isEmpty is set to false (current Bounds is considered to have valid bounding box); if set to true, than the BoundingBox is checked if it is actually an empty bounding box (any value is NaN or minimum is the same as maximum).</param>
        public void SetBoundingBox(BoundingBox boundingBox, bool checkForEmpty = false)
        {
            // The box is always stored, even when it is then found to be empty.
            _boundingBox = boundingBox;

            if (checkForEmpty)
                IsEmpty = IsBoundingBoxEmpty(ref boundingBox);
            else
                IsEmpty = false;
        }


        /// <summary>
        /// SetBoundingBox method is used to set new BoundingBox.
        /// <para>
        /// SetBoundingBox will pass the given bounding box without checking validity and may not produce exactly the same bounding box - for example
        /// this method allows setting an empty BoundingBox that should not be made as "IsEmpty = true".
        /// </para>
        /// </summary>
        /// <param name="boundingBox">bounding box</param>
        /// <param name="checkForEmpty">if set to false (default) than _isEmpty is set to false (current Bounds is considered to have valid bounding box); if set to true, than the BoundingBox is checked if it is actually an empty bounding box (any value is NaN or minimum is the same as maximum).</param>
        public void SetBoundingBox(ref BoundingBox boundingBox, bool checkForEmpty = false)
        {
            _boundingBox = boundingBox;

            if (checkForEmpty)
                IsEmpty = IsBoundingBoxEmpty(ref boundingBox);
            else
                IsEmpty = false;
        }


        /// <summary>
        /// Copies IsEmpty and BoundingBox from the specified Bounds.
        /// </summary>
        /// <param name="bounds">source bounds</param>
        public void CopyFrom(Bounds bounds)
        {
            // Both fields are copied because BoundingBox is a struct, so later changes to the
            // source do not affect this instance.
            IsEmpty = bounds.IsEmpty;
            _boundingBox = bounds.BoundingBox;
        }


        /// <summary>
        /// Clears current bounds (this also means that its IsEmpty property is set to true).
        /// </summary>
        public void Clear()
        {
            _boundingBox = _boundingBoxEmpty;
            IsEmpty = true;
        }


        /// <summary>
        /// Adds the specified Bounds to current Bounds -> this expands the current Bounds box
        /// </summary>
        /// <param name="boundsToAdd">bounds that will expand our current bounds</param>
        public void Add(Bounds boundsToAdd)
        {
            // Null and empty inputs are ignored, so an empty box never drags the merged box toward
            // the origin.
            if (boundsToAdd == null || boundsToAdd.IsEmpty)
                return;

            // An empty target must not be merged, because its stored box is not a real volume and
            // would otherwise be included.
            if (IsEmpty)
            {
                _boundingBox = boundsToAdd._boundingBox;
                IsEmpty = false;
                return;
            }

            // The merged result is written into the same field that is also passed by ref as an
            // input.
            BoundingBox.Merge(ref boundsToAdd._boundingBox, ref _boundingBox, out _boundingBox);
        }


        /// <summary>
        /// Adds the specified position to current Bounds -> this expands the current Bounds box
        /// </summary>
        /// <param name="positionToAdd">position that will expands our current bounds</param>
        public void Add(Vector3 positionToAdd)
        {
            // The first point gives a zero-size box that is still marked non-empty, unlike the
            // BoundingBox constructor rule.
            if (IsEmpty)
            {
                _boundingBox = new BoundingBox(positionToAdd, positionToAdd);
                IsEmpty = false;
                return;
            }

            var oldMin = _boundingBox.Minimum;

            // Each axis is updated in turn; later writes read the current Minimum so earlier axis
            // changes are kept.
            if (positionToAdd.X < oldMin.X)
                _boundingBox.Minimum = new Vector3(positionToAdd.X, oldMin.Y, oldMin.Z);

            if (positionToAdd.Y < oldMin.Y)
                _boundingBox.Minimum = new Vector3(_boundingBox.Minimum.X, positionToAdd.Y, oldMin.Z);

            if (positionToAdd.Z < oldMin.Z)
                _boundingBox.Minimum = new Vector3(_boundingBox.Minimum.X, _boundingBox.Minimum.Y, positionToAdd.Z);


            // oldMax is read only after the minimum updates; Maximum is not touched by them, so
            // the order is harmless.
            var oldMax = _boundingBox.Maximum;

            if (positionToAdd.X > oldMax.X)
                _boundingBox.Maximum = new Vector3(positionToAdd.X, oldMax.Y, oldMax.Z);

            if (positionToAdd.Y > oldMax.Y)
                _boundingBox.Maximum = new Vector3(_boundingBox.Maximum.X, positionToAdd.Y, oldMax.Z);

            if (positionToAdd.Z > oldMax.Z)
                _boundingBox.Maximum = new Vector3(_boundingBox.Maximum.X, _boundingBox.Maximum.Y, positionToAdd.Z);
        }


        /// <summary>
        /// Transforms the current bounding box with the specified transformation (nothing is changed when the bounds are empty)
        /// </summary>
        /// <param name="transformation">transformation object</param>
        public void Transform(Transformation transformation)
        {
            // The empty check keeps a stale or degenerate box from being moved into a real
            // position.
            if (transformation == null || transformation.IsIdentity || IsEmpty)
                return;

            Transform(ref transformation.matrix);
        }


        /// <summary>
        /// Translates the BoundingBox with the translateVector and returns minimum and maximum position of the translated BoundingBox (without changes to this.BoundingBox value)
        /// </summary>
        /// <param name="translateVector">translate vector</param>
        /// <param name="minimum">returns minimum point of tranlated bounding box</param>
        /// <param name="maximum">returns maximum point of tranlated bounding box</param>
        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void Translate(ref Vector3 translateVector, out Vector3 minimum, out Vector3 maximum)
        {
            minimum = _boundingBox.Minimum + translateVector;
            maximum = _boundingBox.Maximum + translateVector;
        }


        /// <summary>
        /// Faster transforms the bounding box woth the matrix that does not transform by rotation (has only scale and translate in matrix). The min and max do not need to be recalculated with all 8 corners!
        /// </summary>
        /// <param name="matrix">matrix</param>
        /// <param name="minimum">returns minimum point of transformed bounding box</param>
        /// <param name="maximum">returns maximum point of transformed bounding box</param>
        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void ScaleAndTranslate(ref Matrix matrix, out Vector3 minimum, out Vector3 maximum)
        {
            // Only the minimum and maximum positions are transformed; the transformed values are then sorted into new minimum and maximum
            float x = _boundingBox.Minimum.X;
            float y = _boundingBox.Minimum.Y;
            float z = _boundingBox.Minimum.Z;

            var transformedMinX = x * matrix.M11 + y * matrix.M21 + z * matrix.M31 + matrix.M41;
            var transformedMinY = x * matrix.M12 + y * matrix.M22 + z * matrix.M32 + matrix.M42;
            var transformedMinZ = x * matrix.M13 + y * matrix.M23 + z * matrix.M33 + matrix.M43;

            x = _boundingBox.Maximum.X;
            y = _boundingBox.Maximum.Y;
            z = _boundingBox.Maximum.Z;

            var transformedMaxX = x * matrix.M11 + y * matrix.M21 + z * matrix.M31 + matrix.M41;
            var transformedMaxY = x * matrix.M12 + y * matrix.M22 + z * matrix.M32 + matrix.M42;
            var transformedMaxZ = x * matrix.M13 + y * matrix.M23 + z * matrix.M33 + matrix.M43;

            minimum = new Vector3(transformedMinX < transformedMaxX ? transformedMinX : transformedMaxX,
                                  transformedMinY < transformedMaxY ? transformedMinY : transformedMaxY,
                                  transformedMinZ < transformedMaxZ ? transformedMinZ : transformedMaxZ);

            maximum = new Vector3(transformedMinX > transformedMaxX ? transformedMinX : transformedMaxX,
                                  transformedMinY > transformedMaxY ? transformedMinY : transformedMaxY,
                                  transformedMinZ > transformedMaxZ ? transformedMinZ : transformedMaxZ);
        }


        /// <summary>
        /// Transforms all 8 corners of the current bounding box with the matrix and returns the minimum and maximum of the transformed corners (current BoundingBox is not changed)
        /// </summary>
        /// <param name="matrix">matrix object</param>
        /// <param name="minimum">returns minimum point of transformed bounding box</param>
        /// <param name="maximum">returns maximum point of transformed bounding box</param>
        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void TransformAllCorners(ref Matrix matrix, out Vector3 minimum, out Vector3 maximum)
        {
            // The array is allocated once, the first time it is needed, to avoid garbage on
            // repeated transforms.
            if (_cornersArray == null)
                _cornersArray = new Vector3[8];

            FillCorners();

            // Corner 0 seeds both the running minimum and maximum, so the loop starts at index 1.
            float corner0X = _cornersArray[0].X;
            float corner0Y = _cornersArray[0].Y;
            float corner0Z = _cornersArray[0].Z;

            var m0x = corner0X * matrix.M11 + corner0Y * matrix.M21 + corner0Z * matrix.M31 + matrix.M41;
            var m0y = corner0X * matrix.M12 + corner0Y * matrix.M22 + corner0Z * matrix.M32 + matrix.M42;
            var m0z = corner0X * matrix.M13 + corner0Y * matrix.M23 + corner0Z * matrix.M33 + matrix.M43;

            float minX = m0x;
            float minY = m0y;
            float minZ = m0z;

            float maxX = m0x;
            float maxY = m0y;
            float maxZ = m0z;

            float transformedX, transformedY, transformedZ;

            for (int i = 1; i < _cornersArray.Length; i++)
            {
                float x = _cornersArray[i].X;
                float y = _cornersArray[i].Y;
                float z = _cornersArray[i].Z;

                transformedX = x * matrix.M11 + y * matrix.M21 + z * matrix.M31 + matrix.M41;
                transformedY = x * matrix.M12 + y * matrix.M22 + z * matrix.M32 + matrix.M42;
                transformedZ = x * matrix.M13 + y * matrix.M23 + z * matrix.M33 + matrix.M43;

                minX = minX < transformedX ? minX : transformedX;
                minY = minY < transformedY ? minY : transformedY;
                minZ = minZ < transformedZ ? minZ : transformedZ;
                maxX = maxX > transformedX ? maxX : transformedX;
                maxY = maxY > transformedY ? maxY : transformedY;
                maxZ = maxZ > transformedZ ? maxZ : transformedZ;
            }
            minimum = new Vector3(minX, minY, minZ);
            maximum = new Vector3(maxX, maxY, maxZ);
        }


        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void Transform(ref Matrix matrix)
        {
            // Leaving early on an identity matrix avoids any rounding drift.
            if (matrix.IsIdentity)
                return;

            // The m12, m13, ... and mannually selected numbers 1 to 4 are there for faster execution
            // This "if" is general case and if there is no rotation component, then we just translate
            Vector3 newMinimum, newMaximum;
            // M14, M24 and M34 are also required to be zero; projective matrices always take the
            // eight-corner path.
            if (matrix.M12 == 0 && matrix.M13 == 0 && matrix.M14 == 0 &&
                matrix.M21 == 0 && matrix.M23 == 0 && matrix.M24 == 0 &&
                matrix.M31 == 0 && matrix.M32 == 0 && matrix.M34 == 0)
            {
                ScaleAndTranslate(ref matrix, out newMinimum, out newMaximum);
            }
            else
            {
                TransformAllCorners(ref matrix, out newMinimum, out newMaximum);
            }

            // Both values are written only after the full computation, because the helpers read
            // _boundingBox.
            _boundingBox.Minimum = newMinimum;
            _boundingBox.Maximum = newMaximum;
        }


        /// <summary>
        /// Transforms bouning box with Matrix and sets transformedMin and transformedMax values to minimum and maximum transformed BoundingBox positions (without modifing current BoundingBox).
        /// </summary>
        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void Transform(ref Matrix matrix, out Vector3 transformedMin, out Vector3 transformedMax)
        {
            // The m12, m13, ... and mannually selected numbers 1 to 4 are there for faster execution
            // This "if" is general case and if there is no rotation component, then we just translate
            if (matrix.M12 == 0 && matrix.M13 == 0 && matrix.M14 == 0 &&
                matrix.M21 == 0 && matrix.M23 == 0 && matrix.M24 == 0 &&
                matrix.M31 == 0 && matrix.M32 == 0 && matrix.M34 == 0)
            {
                // Without rotation only the diagonal scale and the translation need to be applied
                float x = _boundingBox.Minimum.X;
                float y = _boundingBox.Minimum.Y;
                float z = _boundingBox.Minimum.Z;

                var transformedMinX = x * matrix.M11 + matrix.M41;
                var transformedMinY = y * matrix.M22 + matrix.M42;
                var transformedMinZ = z * matrix.M33 + matrix.M43;

                x = _boundingBox.Maximum.X;
                y = _boundingBox.Maximum.Y;
                z = _boundingBox.Maximum.Z;

                var transformedMaxX = x * matrix.M11 + matrix.M41;
                var transformedMaxY = y * matrix.M22 + matrix.M42;
                var transformedMaxZ = z * matrix.M33 + matrix.M43;

                transformedMin = new Vector3(transformedMinX < transformedMaxX ? transformedMinX : transformedMaxX,
                                             transformedMinY < transformedMaxY ? transformedMinY : transformedMaxY,
                                             transformedMinZ < transformedMaxZ ? transformedMinZ : transformedMaxZ);

                transformedMax = new Vector3(transformedMinX > transformedMaxX ? transformedMinX : transformedMaxX,
                                             transformedMinY > transformedMaxY ? transformedMinY : transformedMaxY,
                                             transformedMinZ > transformedMaxZ ? transformedMinZ : transformedMaxZ);
            }
            else
            {
                TransformAllCorners(ref matrix, out transformedMin, out transformedMax);
            }
        }


        /// <summary>
        /// Transforms bouning box with specified transformation and sets transformedMin and transformedMax values to minimum and maximum transformed BoundingBox positions (without modifing current BoundingBox).
        /// </summary>
        [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public void Transform(Transformation transformation, out Vector3 transformedMin, out Vector3 transformedMax)
        {
            // Empty bounds return the stored box values, which may be the zero box or a degenerate
            // point.
            if (transformation == null || transformation.IsIdentity || IsEmpty)
            {
                // Transformation is null or IsIdentity -> boundingBox stays unchanged
                transformedMin = BoundingBox.Minimum;
                transformedMax = BoundingBox.Maximum;
                return;
            }

            Transform(ref transformation.matrix, out transformedMin, out transformedMax);
        }


        /// <summary>
        /// Returns center position of the current bounding box
        /// </summary>
        /// <returns>center position</returns>
        public Vector3 GetCenterPosition()
        {
            // Empty bounds report the origin, not the stored box.
            if (IsEmpty)
                return new Vector3();

            return new Vector3((_boundingBox.Minimum.X + _boundingBox.Maximum.X) * 0.5f,
                              (_boundingBox.Minimum.Y + _boundingBox.Maximum.Y) * 0.5f,
                              (_boundingBox.Minimum.Z + _boundingBox.Maximum.Z) * 0.5f);
        }


        /// <summary>
        /// Returns size of the current bounding box
        /// <para/>
        /// For example a BoundingBox with main and maximum positions (-10, -20, 5) - (10, 30, 25) have a size of (20, 50, 20)
        /// </summary>
        /// <returns>size value</returns>
        public Vector3 GetSize()
        {
            // Empty bounds report zero size, even when a degenerate box is stored.
            if (IsEmpty)
                return new Vector3();

            return new Vector3(_boundingBox.Maximum.X - _boundingBox.Minimum.X,
                              _boundingBox.Maximum.Y - _boundingBox.Minimum.Y,
                              _boundingBox.Maximum.Z - _boundingBox.Minimum.Z);
        }


        /// <summary>
        /// Returns the length of the diagonal (from minimum position to the maximum position)
        /// </summary>
        /// <returns>diagonal length</returns>
        public float GetDiagonalLength()
        {
            // For example, a box of size (3, 4, 0) gives sqrt(9 + 16) = 5.
            if (IsEmpty)
                return 0;

            float deltaX = _boundingBox.Maximum.X - _boundingBox.Minimum.X;
            float deltaY = _boundingBox.Maximum.Y - _boundingBox.Minimum.Y;
            float deltaZ = _boundingBox.Maximum.Z - _boundingBox.Minimum.Z;

            return (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
        }


        /// <summary>
        /// Returns true if both bounds have the same bounding box (positions are compared with a small tolerance)
        /// </summary>
        /// <param name="bounds">bounds</param>
        /// <returns>true if both bounds have the same bounding box</returns>
        public bool IsSame(Bounds bounds)
        {
            // IsEmpty is ignored: an empty bounds and a non-empty one holding the same box compare
            // as the same.
            if (bounds == null)
                return false;

            var min = _boundingBox.Minimum;
            var max = _boundingBox.Maximum;

            var boundsMin = bounds._boundingBox.Minimum;
            var boundsMax = bounds._boundingBox.Maximum;

            return MathUtil.NearEqual(min.X, boundsMin.X) &&
                   MathUtil.NearEqual(min.Y, boundsMin.Y) &&
                   MathUtil.NearEqual(min.Z, boundsMin.Z) &&

                   MathUtil.NearEqual(max.X, boundsMax.X) &&
                   MathUtil.NearEqual(max.Y, boundsMax.Y) &&
                   MathUtil.NearEqual(max.Z, boundsMax.Z);
        } // IsSame


        /// <summary>
        /// Returns true if both bounds have the same bounding box (positions are compared with a small tolerance)
        /// </summary>
        /// <param name="boundingBox">bounding box</param>
        /// <returns>true if both bounds have the same bounding box</returns>
        public bool IsSame(ref BoundingBox boundingBox)
        {
            // IsEmpty is ignored here as well.
            var min = _boundingBox.Minimum;
            var max = _boundingBox.Maximum;

            var boundsMin = boundingBox.Minimum;
            var boundsMax = boundingBox.Maximum;

            return MathUtil.NearEqual(min.X, boundsMin.X) &&
                   MathUtil.NearEqual(min.Y, boundsMin.Y) &&
                   MathUtil.NearEqual(min.Z, boundsMin.Z) &&

                   MathUtil.NearEqual(max.X, boundsMax.X) &&
                   MathUtil.NearEqual(max.Y, boundsMax.Y) &&
                   MathUtil.NearEqual(max.Z, boundsMax.Z);
        } // IsSame


        /// <summary>
        /// Returns true if both bounds have the exactly the same bounding boxes (include also the NaN values)
        /// </summary>
        /// <param name="bounds">bounds</param>
        /// <returns>true if both bounds have the exactly the same bounding boxes</returns>
        public bool IsEqual(Bounds bounds)
        {
            // Exact float comparison: any NaN component makes the result false, even when both
            // boxes hold NaN.
            if (bounds == null)
                return false;

            var min = _boundingBox.Minimum;
            var max = _boundingBox.Maximum;

            var boundsMin = bounds._boundingBox.Minimum;
            var boundsMax = bounds._boundingBox.Maximum;

            return min.X == boundsMin.X &&
                   min.Y == boundsMin.Y &&
                   min.Z == boundsMin.Z &&

                   max.X == boundsMax.X &&
                   max.Y == boundsMax.Y &&
                   max.Z == boundsMax.Z;
        } // IsEqual


        /// <summary>
        /// Returns true if both bounds have the exactly the same bounding boxes (include also the NaN values)
        /// </summary>
        /// <param name="boundingBox">bounding box</param>
        /// <returns>true if both bounds have the exactly the same bounding boxes</returns>
        public bool IsEqual(ref BoundingBox boundingBox)
        {
            var min = _boundingBox.Minimum;
            var max = _boundingBox.Maximum;

            var boundsMin = boundingBox.Minimum;
            var boundsMax = boundingBox.Maximum;

            return min.X == boundsMin.X &&
                   min.Y == boundsMin.Y &&
                   min.Z == boundsMin.Z &&

                   max.X == boundsMax.X &&
                   max.Y == boundsMax.Y &&
                   max.Z == boundsMax.Z;
        } // IsEqual


        /// <summary>
        /// Internal method to check if a bounding box is considered to be empty
        /// </summary>
        /// <param name="boundingBox">bounding box</param>
        /// <returns>true if bounding box si considered as empty (any value is NaN or minimum is the same as maximum)</returns>
        public static bool IsBoundingBoxEmpty(ref BoundingBox boundingBox)
        {
            // Exact equality is used here, so a box within NearEqual tolerance of a point is not
            // treated as empty, unlike in the BoundingBox constructor.
            return float.IsNaN(boundingBox.Minimum.X) ||
                    float.IsNaN(boundingBox.Minimum.Y) ||
                    float.IsNaN(boundingBox.Minimum.Z) ||
                    float.IsNaN(boundingBox.Maximum.X) ||
                    float.IsNaN(boundingBox.Maximum.Y) ||
                    float.IsNaN(boundingBox.Maximum.Z) ||
                    (boundingBox.Minimum.X == boundingBox.Maximum.X &&
                    boundingBox.Minimum.Y == boundingBox.Maximum.Y &&
                    boundingBox.Minimum.Z == boundingBox.Maximum.Z);
        }


        /// <summary>
        /// Calculates the bounding box that encompasses all positions (vertices) in the specified data vector array.
        /// </summary>
        public static BoundingBox CalculateBoundingBox(PositionNormalTexture[] vertexBufferArray)
        {
            // A null or empty array returns the all-zero box; callers cannot tell this apart from
            // a real box at the origin.
            if (vertexBufferArray == null || vertexBufferArray.Length == 0)
                return new BoundingBox();

            // The first vertex seeds both the minimum (min*) and the maximum (max*), so the loop
            // starts at 1. NaN positions fail every comparison and are skipped unless they are the
            // first vertex.
            float minX = vertexBufferArray[0].Position.X;
            float minY = vertexBufferArray[0].Position.Y;
            float minZ = vertexBufferArray[0].Position.Z;

            float maxX = minX;
            float maxY = minY;
            float maxZ = minZ;


            for (int i = 1, n = vertexBufferArray.Length; i < n; i++)
            {
                var x = vertexBufferArray[i].Position.X;
                var y = vertexBufferArray[i].Position.Y;
                var z = vertexBufferArray[i].Position.Z;

                if (x < minX)
                    minX = x;

                if (y < minY)
                    minY = y;

                if (z < minZ)
                    minZ = z;


                if (x > maxX)
                    maxX = x;

                if (y > maxY)
                    maxY = y;

                if (z > maxZ)
                    maxZ = z;
            }

            return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
        }


        /// <summary>
        /// Calculates the bounding box that encompasses all positions (vertices) in the specified data vector array.
        /// </summary>
        public static BoundingBox CalculateBoundingBox(PositionNormal[] vertexBufferArray)
        {
            if (vertexBufferArray == null || vertexBufferArray.Length == 0)
                return new BoundingBox();

            // Same algorithm as the PositionNormalTexture overload.
            float minX = vertexBufferArray[0].Position.X;
            float minY = vertexBufferArray[0].Position.Y;
            float minZ = vertexBufferArray[0].Position.Z;

            float maxX = minX;
            float maxY = minY;
            float maxZ = minZ;


            for (int i = 1, n = vertexBufferArray.Length; i < n; i++)
            {
                var x = vertexBufferArray[i].Position.X;
                var y = vertexBufferArray[i].Position.Y;
                var z = vertexBufferArray[i].Position.Z;

                if (x < minX)
                    minX = x;

                if (y < minY)
                    minY = y;

                if (z < minZ)
                    minZ = z;


                if (x > maxX)
                    maxX = x;

                if (y > maxY)
                    maxY = y;

                if (z > maxZ)
                    maxZ = z;
            }

            return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
        }


        /// <summary>
        /// Calculates the bounding box that encompasses all positions (vertices) in the specified data vector array.
        /// </summary>
        public static BoundingBox CalculateBoundingBox(Vector3[] positionsArray)
        {
            if (positionsArray == null || positionsArray.Length == 0)
                return new BoundingBox();

            // Same algorithm as the PositionNormalTexture overload, reading the vectors directly.
            float minX = positionsArray[0].X;
            float minY = positionsArray[0].Y;
            float minZ = positionsArray[0].Z;

            float maxX = minX;
            float maxY = minY;
            float maxZ = minZ;


            for (int i = 1, n = positionsArray.Length; i < n; i++)
            {
                var x = positionsArray[i].X;
                var y = positionsArray[i].Y;
                var z = positionsArray[i].Z;

                if (x < minX)
                    minX = x;

                if (y < minY)
                    minY = y;

                if (z < minZ)
                    minZ = z;


                if (x > maxX)
                    maxX = x;

                if (y > maxY)
                    maxY = y;

                if (z > maxZ)
                    maxZ = z;
            }

            return new BoundingBox(new Vector3(minX, minY, minZ), new Vector3(maxX, maxY, maxZ));
        }


        /// <summary>
        /// Clone method creates a new Bounds object that have the same value as the current. This is useful when a cloned object is needed to be changed
        /// and original kept intact.
        /// </summary>
        /// <returns>cloned Bounds object</returns>
        public Bounds Clone()
        {
            // The minimum and maximum constructor keeps the box as is and marks the copy non-empty.
            if (IsEmpty)
                return new Bounds();

            return new Bounds(_boundingBox.Minimum, _boundingBox.Maximum);
        }


        /// <summary>
        /// Two empty bounds are equal whatever box they store; otherwise the boxes are compared
        /// with BoundingBox.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var bounds = obj as Bounds;
            if (bounds == null)
                return false;

            if (IsEmpty)
            {
                if (bounds.IsEmpty)
                    return true;

                return false;
            }

            if (bounds.IsEmpty)
                return false;

            return BoundingBox.Equals(bounds.BoundingBox);
        }


        /// <summary>
        /// This uses reference identity, so bounds that are equal by Equals can still have
        /// different hash codes when used as dictionary or hash set keys.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }


        public override string ToString()
        {
            if (IsEmpty)
                return "Bounds: Empty";

            var min = _boundingBox.Minimum;
            var max = _boundingBox.Maximum;

            var deltaX = max.X - min.X;
            var deltaY = max.Y - min.Y;
            var deltaZ = max.Z - min.Z;

            string formatStr;
            // Two decimals are used when any axis extent is between 0 and 4.
            if ((deltaX > 0 && deltaX < 4) || (deltaY > 0 && deltaY < 4) || (deltaZ > 0 && deltaZ < 4))
                // for small deltas use more digits after decimal point
                formatStr = "Bounds: ({0:0.##} {1:0.##} {2:0.##}) -> ({3:0.##} {4:0.##} {5:0.##}) [{6:0.##} x {7:0.##} x {8:0.##}]";
            else
                // default formatting
                formatStr = "Bounds: ({0:0} {1:0} {2:0}) -> ({3:0} {4:0} {5:0}) [{6:0} x {7:0} x {8:0}]";

            return string.Format(formatStr, min.X, min.Y, min.Z, max.X, max.Y, max.Z, deltaX, deltaY, deltaZ);
        }


        #region Protected & Private fields, properties and methods
        // Set array of corners
        private void FillCorners()
        {
            float min1X = _boundingBox.Minimum.X;
            float min1Y = _boundingBox.Minimum.Y;
            float min1Z = _boundingBox.Minimum.Z;

            float max1X = _boundingBox.Maximum.X;
            float max1Y = _boundingBox.Maximum.Y;
            float max1Z = _boundingBox.Maximum.Z;

            // Corners 0 to 3 are on the max Z face and 4 to 7 on the min Z face;
            // TransformAllCorners only needs all eight, in any order.
            _cornersArray[0] = new Vector3(min1X, max1Y, max1Z);
            _cornersArray[1] = new Vector3(max1X, max1Y, max1Z);
            _cornersArray[2] = new Vector3(max1X, min1Y, max1Z);
            _cornersArray[3] = new Vector3(min1X, min1Y, max1Z);

            _cornersArray[4] = new Vector3(min1X, max1Y, min1Z);
            _cornersArray[5] = new Vector3(max1X, max1Y, min1Z);
            _cornersArray[6] = new Vector3(max1X, min1Y, min1Z);
            _cornersArray[7] = new Vector3(min1X, min1Y, min1Z);
        }
        #endregion
    }
}
