using System;
using System.Runtime.CompilerServices;
using SharpDX;

namespace Elvozo.Utilities
{
    /// <summary>
    /// The DXLineSelectorData class can preform line selection in 2D or 3D.
    /// <para>
    /// The class can be used to get the closets line from a list of line segments.
    /// </para>
    /// <para>
    /// The selection result can be changed to a 3D world space position with the GetClosestPositionOnLine method.
    /// </para>
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Note:</b> The class is not fully thread safe because it contains informations for the last GetClosestDistance call.
    /// It must be assured that the same thread is calling GetClosestDistance and accessing the properties like LastDistance and LastLinePositionIndex.
    /// </para>
    /// </remarks>
    public class DXLineSelectorData
    {
        /// <summary>
        /// At or above this position count, CheckBoundingBox defaults to true, so that 8 box
        /// corners are projected instead of every position.
        /// </summary>
        private const int MIN_NUMBER_OF_POSITIONS_FOR_BOUNDIG_BOX_CALC = 30;

        /// <summary>
        /// The caller's array is kept by reference, not copied, so later edits to it show up in the
        /// next projection.
        /// </summary>
        private Vector3[] _originalPositions;
        private bool _isLineStrip;


        /// <summary>
        /// For a line strip this holds 2 entries per segment, and otherwise 1 entry per position.
        /// It is reused across calls and reallocated only when it is too short.
        /// </summary>
        private Vector2[] _screenPositions;
        private bool _isTransformMatrixSet;

        private Matrix _positionsTransformMatrix;
        private Vector3[] _bboxPositions;

        private float _screenPositionsMinX;
        private float _screenPositionsMinY;
        private float _screenPositionsMaxX;
        private float _screenPositionsMaxY;

        /// <summary>
        /// True means that only the bounding box was projected so far, and GetClosestDistance must
        /// project the positions lazily with _worldToViewportMatrix.
        /// </summary>
        private bool _isInWorldSpace;
        private Matrix _worldToViewportMatrix;


        /// <summary>
        /// Gets or sets the LineThickness.
        /// Line thickness is used when performing selection and mouse does not need to exactly point to the line
        /// </summary>
        public float LineThickness { get; set; }

        /// <summary>
        /// Gets the last distance from the provided screenPosition.
        /// <para>
        /// LastDistance is updated when GetClosestDistance method is called.
        /// </para>
        /// </summary>
        public float LastDistance { get; private set; }

        /// <summary>
        /// Gets the last closest line position index for the last provided screenPosition.
        /// <para>
        /// NOTE: When Lines are provided as LineStrip then only the first index on the line segement is returned.
        /// This means that the IndexIndex is the same for all segments of a line strip
        /// </para>
        /// <para>
        /// LastLinePositionIndex is updated when GetClosestDistance method is called.
        /// </para>
        /// </summary>
        public int LastLinePositionIndex { get; private set; }


        /// <summary>
        /// When set to true, then the positions are first checked by using a bounding box.
        /// By default it is set to true when there are 30 or more positions.
        /// <para>
        /// This enables faster processing of the GetClosestDistance. Before using this property, a performance comparison on real data should be performed.
        /// </para>
        /// </summary>
        public bool CheckBoundingBox
        {
            get { return _checkBoundingBox; }
            set
            {
                _checkBoundingBox = value;

                // Turning the check off drops the cached corners, so turning it back on recomputes
                // them from the positions, even if a box was passed to the constructor.
                if (value == false)
                    _bboxPositions = null;
            }
        }
        private bool _checkBoundingBox;

        
        /// <summary>
        /// Gets the ScreenPositionsBoundingBox.
        /// </summary>
        public RectangleF ScreenPositionsBoundingBox { get { return new RectangleF(_screenPositionsMinX, _screenPositionsMinY, _screenPositionsMaxX - _screenPositionsMinX, _screenPositionsMaxY - _screenPositionsMinY); } }


        /// <summary>
        /// Gets or sets a custom object that is associated with this class.
        /// </summary>
        public object Tag { get; set; }


        /// <summary>
        /// Initializes a new instance of DXLineSelectorData.
        /// </summary>
        /// <param name="originalPositions">Original positions.</param>
        /// <param name="lineThickness">Line thickness is used when performing selection and mouse does not need to exactly point to the line</param>
        /// <param name="isLineStrip">Indicates whether the positions array contains data for a single line or for a LineStrip, where one position defines the end of one line and also the start of the next line.</param>
        public DXLineSelectorData(Vector3[] originalPositions, float lineThickness, bool isLineStrip)
        {
            if (originalPositions == null)
                throw new ArgumentNullException("originalPositions");

            // At least one segment is needed. An odd count without a strip drops the last
            // position.
            if (originalPositions.Length < 2)
                throw new ArgumentException("originalPositions should have at least 2 positions", "originalPositions");

            _originalPositions = originalPositions;
            LineThickness = lineThickness;
            _isLineStrip = isLineStrip;


            _isTransformMatrixSet = false;

            LastDistance = float.MaxValue;
            LastLinePositionIndex = -1;

            // Set through the property, so the value false also clears _bboxPositions.
            CheckBoundingBox = (_originalPositions.Length >= MIN_NUMBER_OF_POSITIONS_FOR_BOUNDIG_BOX_CALC);
        }

        /// <summary>
        /// Initializes a new instance of DXLineSelectorData.
        /// </summary>
        /// <param name="originalPositions">Original positions.</param>
        /// <param name="lineThickness">Line thickness is used when performing selection and mouse does not need to exactly point to the line</param>
        /// <param name="isLineStrip">Indicates whether the positions array contains data for a single line or for a LineStrip, where one position defines the end of one line and also the start of the next line.</param>
        /// <param name="positionsTransformMatrix">Original positions are transformed by this matrix before screen positions are calculated. The transformation is calculated with each CalculateScreenSpacePositions call.</param>
        public DXLineSelectorData(Vector3[] originalPositions, float lineThickness, bool isLineStrip, ref Matrix positionsTransformMatrix) : this(originalPositions, lineThickness, isLineStrip)
        {
            // An identity matrix is treated as no transform, which skips one matrix multiply in
            // every projection and position lookup.
            _isTransformMatrixSet = !positionsTransformMatrix.IsIdentity;
            _positionsTransformMatrix = positionsTransformMatrix;
        }


        /// <summary>
        /// Initializes a new instance of DXLineSelectorData.
        /// </summary>
        /// <param name="originalPositions">Original positions.</param>
        /// <param name="positionsBoundingBox">Bounding box for the provided originalPositions. Providing the bounding box avoids the allocation needed to calculate it. This improves the performance.</param>
        /// <param name="lineThickness">Line thickness is used when performing selection and mouse does not need to exactly point to the line</param>
        /// <param name="isLineStrip">Indicates whether the positions array contains data for a single line or for a LineStrip, where one position defines the end of one line and also the start of the next line.</param>
        public DXLineSelectorData(Vector3[] originalPositions, BoundingBox positionsBoundingBox, float lineThickness, bool isLineStrip) : this(originalPositions, lineThickness, isLineStrip)
        {
            _bboxPositions = positionsBoundingBox.GetCorners();
        }

        /// <summary>
        /// Initializes a new instance of DXLineSelectorData.
        /// </summary>
        /// <param name="originalPositions">Original positions.</param>
        /// <param name="positionsBoundingBox">Bounding box for the provided originalPositions. Providing the bounding box avoids the allocation needed to calculate it. This improves the performance.</param>
        /// <param name="lineThickness">Line thickness is used when performing selection and mouse does not need to exactly point to the line</param>
        /// <param name="isLineStrip">Indicates whether the positions array contains data for a single line or for a LineStrip, where one position defines the end of one line and also the start of the next line.</param>
        /// <param name="positionsTransformMatrix">Original positions are transformed by this matrix before screen positions are calculated. The transformation is calculated with each CalculateScreenSpacePositions call.</param>
        public DXLineSelectorData(Vector3[] originalPositions, BoundingBox positionsBoundingBox, float lineThickness, bool isLineStrip, ref Matrix positionsTransformMatrix) : this(originalPositions, lineThickness, isLineStrip, ref positionsTransformMatrix)
        {
            _bboxPositions = positionsBoundingBox.GetCorners();
        }


        /// <summary>
        /// By calling this method the screen positions for the provided originalPositions are calculated.
        /// <para>
        /// When CheckBoundingBox is true, only the bounding box is transformed here and the screen positions are calculated in the GetClosestDistance method when needed.
        /// </para>
        /// <para>
        /// The method ignores original positions that are behind the provided worldToViewportMatrix camera.
        /// </para>
        /// </summary>
        /// <param name="worldToViewportMatrix"></param>
        public void CalculateScreenSpacePositions(ref Matrix worldToViewportMatrix)
        {
            if (_isTransformMatrixSet)
            {
                // Object transform first, then world to viewport. Matrix order matters here.
                var calculationMatrix = _positionsTransformMatrix * worldToViewportMatrix;
                CalculateScreenSpacePositions(ref calculationMatrix, CheckBoundingBox);
            }
            else
                CalculateScreenSpacePositions(ref worldToViewportMatrix, CheckBoundingBox);
        }


        /// <summary>
        /// With checkBoundingBox, only the 8 corners are projected and the exact projection is put
        /// off. Otherwise every segment is projected, clipping the endpoints that lie behind the
        /// camera. The bounds are always expanded by LineThickness.
        /// </summary>
        private void CalculateScreenSpacePositions(ref Matrix matrix, bool checkBoundingBox)
        {
            float minX = float.MaxValue;
            float maxX = float.MinValue;

            float minY = float.MaxValue;
            float maxY = float.MinValue;

            if (checkBoundingBox)
            {
                // instead of checking all points, use simplification and check only bounding box corners - this way we check only 8 points instead of, for example, 3000 points

                if (_bboxPositions == null) // the bounding box was not provided in the constructor - calc it now
                {
                    _calcBoundingBox();

                    // Stops without setting the bounds or _isInWorldSpace if no box could be made.
                    if (_bboxPositions == null)
                        return;
                }

                foreach (var bboxPosition in _bboxPositions)
                {
                    var p = bboxPosition;
                    Vector3 sp;
                    // TransformCoordinate divides by w, so corners behind the camera can project
                    // to mirrored positions. The box here is only a rough first rejection.
                    Vector3.TransformCoordinate(ref p, ref matrix, out sp);

                    var x = sp.X;
                    if (x < minX)
                        minX = x;

                    if (x > maxX)
                        maxX = x;

                    var y = sp.Y;
                    if (y < minY)
                        minY = y;

                    if (y > maxY)
                        maxY = y;
                }

                _screenPositionsMinX = minX - LineThickness;
                _screenPositionsMinY = minY - LineThickness;
                _screenPositionsMaxX = maxX + LineThickness;
                _screenPositionsMaxY = maxY + LineThickness;

                _isInWorldSpace     = true;
                // Stored so that GetClosestDistance can do the full projection later with the same
                // matrix.
                _worldToViewportMatrix = matrix;
            }
            else
            {
                var positionsLength = _originalPositions.Length;

                if (_isLineStrip)
                {
                    var p0 = _originalPositions[0];
                    var lastPostion = new Vector4(p0.X, p0.Y, p0.Z, 1f);
                    Vector4 lastScreenPosition;
                    Vector4.Transform(ref lastPostion, ref matrix, out lastScreenPosition);

                    // Strip segments share their endpoints, but each one is stored as its own
                    // pair. For example, 5 positions give 4 segments and 8 screen positions.
                    var screenPositionsLength = (positionsLength - 1) * 2; // each input position is projected to "two" screen space positions - start and end
                    if (_screenPositions != null && _screenPositions.Length < screenPositionsLength)
                        _screenPositions = null;

                    if (_screenPositions == null)
                        _screenPositions = new Vector2[screenPositionsLength];

                    var j = 0;
                    for (var i = 1; i < positionsLength; i++)
                    {
                        var p = _originalPositions[i];
                        var currentPosition = new Vector4(p.X, p.Y, p.Z, 1f);
                        Vector4 currentScreenPosition;
                        Vector4.Transform(ref currentPosition, ref matrix, out currentScreenPosition);

                        float f;
                        // A start behind the camera (clip z < 0) is moved toward p along the
                        // segment to where z is about 0. The 1.001 factor pushes it just past the
                        // plane so that w stays positive. This assumes that p is in front; when
                        // both ends are behind, the segment is still stored.
                        if (lastScreenPosition.Z < 0)
                        {
                            f = (-lastScreenPosition.Z) / (currentScreenPosition.Z - lastScreenPosition.Z) * 1.001f;

                            p0 = new Vector3(
                                p0.X + (p.X - p0.X) * f,
                                p0.Y + (p.Y - p0.Y) * f,
                                p0.Z + (p.Z - p0.Z) * f
                            );

                            lastPostion = new Vector4(p0.X, p0.Y, p0.Z, 1f); 
                            Vector4.Transform(ref lastPostion, ref matrix, out lastScreenPosition);
                        }

                        var normalizedScreenPosition1 = new Vector2(lastScreenPosition.X / lastScreenPosition.W, lastScreenPosition.Y / lastScreenPosition.W);

                        Vector2 normalizedScreenPosition2;

                        if (currentScreenPosition.Z < 0)
                        {
                            // The end is clipped toward the already clipped p0. The interpolation
                            // is in object space, which matches the clip space ratio because the
                            // transform is affine in the position.
                            f = lastScreenPosition.Z / (lastScreenPosition.Z - currentScreenPosition.Z) * 1.001f;

                            p = new Vector3(
                                p0.X + (p.X - p0.X) * f,
                                p0.Y + (p.Y - p0.Y) * f,
                                p0.Z + (p.Z - p0.Z) * f
                            );

                            currentPosition = new Vector4(p.X, p.Y, p.Z, 1f); 
                            Vector4 currentScreenPosition2;
                            Vector4.Transform(ref currentPosition, ref matrix, out currentScreenPosition2);

                            normalizedScreenPosition2 = new Vector2(currentScreenPosition2.X / currentScreenPosition2.W, currentScreenPosition2.Y / currentScreenPosition2.W);
                        }
                        else
                        {
                            normalizedScreenPosition2 = new Vector2(currentScreenPosition.X / currentScreenPosition.W, currentScreenPosition.Y / currentScreenPosition.W);
                        }

                        _screenPositions[j] = normalizedScreenPosition1;
                        _screenPositions[j + 1] = normalizedScreenPosition2;
                        j += 2;

                        var x = normalizedScreenPosition1.X;
                        if (x < minX)
                            minX = x;

                        if (x > maxX)
                            maxX = x;

                        var y = normalizedScreenPosition1.Y;
                        if (y < minY)
                            minY = y;

                        if (y > maxY)
                            maxY = y;


                        x = normalizedScreenPosition2.X;
                        if (x < minX)
                            minX = x;

                        if (x > maxX)
                            maxX = x;

                        y = normalizedScreenPosition2.Y;
                        if (y < minY)
                            minY = y;

                        if (y > maxY)
                            maxY = y;

                        // The unclipped current position is carried forward as the next start,
                        // together with its unclipped clip value.
                        p0 = _originalPositions[i];
                        lastScreenPosition = currentScreenPosition;
                    }
                }
                else // we have multiple lines that are defined with "two" positions - One pair of positions defines one line, The next two hold the positions for the next line
                {
                    if (_screenPositions != null && _screenPositions.Length < positionsLength)
                        _screenPositions = null;

                    if (_screenPositions == null)
                        _screenPositions = new Vector2[positionsLength];

                    // For example, 7 positions give 6 used positions, or 3 lines. The array was
                    // still sized for 7, and the extra slot stays at its old or zero value.
                    positionsLength = positionsLength - (positionsLength % 2); // in case that the array does not contain even number of positions, the last position is skipped

                    for (var i = 0; i < positionsLength; i += 2)
                    {
                        var p1 = _originalPositions[i];
                        var p2 = _originalPositions[i + 1];

                        var position1 = new Vector4(p1.X, p1.Y, p1.Z, 1f);
                        Vector4 screenPosition1;
                        Vector4.Transform(ref position1, ref matrix, out screenPosition1);

                        var position2 = new Vector4(p2.X, p2.Y, p2.Z, 1f);
                        Vector4 screenPosition2;
                        Vector4.Transform(ref position2, ref matrix, out screenPosition2);

                        float f;

                        if (screenPosition1.Z < 0)
                        {
                            f = (-screenPosition1.Z) / (screenPosition2.Z - screenPosition1.Z) * 1.001f;

                            p1 = new Vector3(
                                p1.X + (p2.X - p1.X) * f,
                                p1.Y + (p2.Y - p1.Y) * f,
                                p1.Z + (p2.Z - p1.Z) * f
                            );

                            position1 = new Vector4(p1.X, p1.Y, p1.Z, 1f); 
                            Vector4.Transform(ref position1, ref matrix, out screenPosition1);
                        }

                        if (screenPosition2.Z < 0)
                        {
                            // The factor 0.999 keeps the clipped end on the front side of the
                            // plane, as 1.001 does for the start, which is interpolated from the
                            // other end.
                            f = screenPosition1.Z / (screenPosition1.Z - screenPosition2.Z) * 0.999f;

                            p2 = new Vector3(
                                p1.X + (p2.X - p1.X) * f,
                                p1.Y + (p2.Y - p1.Y) * f,
                                p1.Z + (p2.Z - p1.Z) * f
                            );

                            position2 = new Vector4(p2.X, p2.Y, p2.Z, 1f); 
                            Vector4.Transform(ref position2, ref matrix, out screenPosition2);
                        }

                        var normalizedScreenPosition1 = new Vector2(screenPosition1.X / screenPosition1.W, screenPosition1.Y / screenPosition1.W);
                        var normalizedScreenPosition2 = new Vector2(screenPosition2.X / screenPosition2.W, screenPosition2.Y / screenPosition2.W);

                        _screenPositions[i] = normalizedScreenPosition1;
                        _screenPositions[i + 1] = normalizedScreenPosition2;

                        var x = normalizedScreenPosition1.X;
                        if (x < minX)
                            minX = x;

                        if (x > maxX)
                            maxX = x;

                        var y = normalizedScreenPosition1.Y;
                        if (y < minY)
                            minY = y;

                        if (y > maxY)
                            maxY = y;


                        x = normalizedScreenPosition2.X;
                        if (x < minX)
                            minX = x;

                        if (x > maxX)
                            maxX = x;

                        y = normalizedScreenPosition2.Y;
                        if (y < minY)
                            minY = y;

                        if (y > maxY)
                            maxY = y;
                    }
                }

                _screenPositionsMinX = minX - LineThickness;
                _screenPositionsMinY = minY - LineThickness;
                _screenPositionsMaxX = maxX + LineThickness;
                _screenPositionsMaxY = maxY + LineThickness;

                _isInWorldSpace     = false;
            }
        }


        /// <summary>
        /// GetClosestDistance calculates and returns the closest distance from the line (defined by positions) to the provided screenPosition.
        /// <para>
        /// ScreenPosition is provided in 2D space (for example from mouse with coordinates in range 0 - 1).
        /// </para>
        /// <para>
        /// If CheckBoundingBox is set to true and if screenPosition is outside of the bounding box (that is calculated with each CalculateScreenSpacePositions method call), then float.MaxValue is returned.
        /// </para>
        /// <para>
        /// If maxSelectionDistance distance is not too far, set the maxSelectionDistance to the allowed distance. This provides better performance as the distance is first calculated for the bounding box first.
        /// </para>
        /// <para>
        /// Note: CalculateScreenSpacePositions must be called before calling GetClosestDistance method.
        /// </para>
        /// </summary>
        /// <param name="screenPosition">
        /// screenPosition in range 0 to 1
        /// </param>
        /// <param name="maxSelectionDistance">
        /// max distance that will be used when CheckBoundingBox is set to true.
        /// </param>
        /// <returns>distance from the specified point to the closest line</returns>
        /// <exception cref="Exception">
        /// GetClosestDistance method must not be called without first calling CalculateScreenSpacePositions method.
        /// </exception>
        public float GetClosestDistance(Vector2 screenPosition, float maxSelectionDistance)
        {
            // Reset first, so that an early return leaves no stale index from an earlier call.
            LastLinePositionIndex = -1;

            if (CheckBoundingBox)
            {
                // Only the bounding box paths use the widened distance; the exact segment test
                // below does not.
                maxSelectionDistance += LineThickness;

                if (_isInWorldSpace)
                {
                    // Only the bounding box was transformed - first check if screenPosition is outside of it
                    if (screenPosition.X < _screenPositionsMinX - maxSelectionDistance || screenPosition.X > _screenPositionsMaxX + maxSelectionDistance ||
                        screenPosition.Y < _screenPositionsMinY - maxSelectionDistance || screenPosition.Y > _screenPositionsMaxY + maxSelectionDistance)
                    {
                        LastDistance = float.MaxValue;
                        return float.MaxValue;
                    }

                    // Now calculate the screen positions using the last matrix used in CalculateScreenSpacePositions
                    CalculateScreenSpacePositions(ref _worldToViewportMatrix, false);
                }
                else if (!_isInWorldSpace && _screenPositions == null)
                {
                    // If screen space bounding box is not calculated, let's crash
                    throw new Exception("GetClosestDistance method must not be called without first calling CalculateScreenSpacePositions method.");
                }

                // Tested again against the exact bounds, which are tighter than the projected box.
                if (screenPosition.X < _screenPositionsMinX - maxSelectionDistance || screenPosition.X > _screenPositionsMaxX + maxSelectionDistance ||
                    screenPosition.Y < _screenPositionsMinY - maxSelectionDistance || screenPosition.Y > _screenPositionsMaxY + maxSelectionDistance)
                {
                    // optimization: if screenPosition is for sure outside the control's area, than exit with max distance
                    LastDistance = float.MaxValue;
                    return float.MaxValue;
                }
            }

            if (_screenPositions == null)
            {
                if (_originalPositions == null || _originalPositions.Length == 0)
                {
                    LastDistance = float.MaxValue;
                    return float.MaxValue;
                }
                
                throw new Exception("GetClosestDistance method must not be called without first calling CalculateScreenSpacePositions method.");
            }


            var len = _screenPositions.Length;

            var index = -1;
            var minSquareDistance = float.MaxValue;

            // Positions are read in pairs (0,1), (2,3) and so on, which matches both storage
            // layouts.
            for (var i = 0; i + 1 < len; i += 2)
            {
                var p1 = _screenPositions[i];
                var p2 = _screenPositions[i + 1];

                var dx = p1.X - p2.X;
                var dy = p1.Y - p2.Y;

                var x01 = screenPosition.X - p1.X;
                var y01 = screenPosition.Y - p1.Y;

                float d;
                // dx and dy point from p2 to p1, so a positive dot product means that the point
                // lies beyond p1 and the distance to the endpoint p1 is used.
                if ((dx * x01) + (dy * y01) > 0)
                {
                    var xx = screenPosition.X - p1.X;
                    var yy = screenPosition.Y - p1.Y;
                    d       = xx * xx + yy * yy;
                }
                else
                {
                    var x32 = screenPosition.X - p2.X;
                    var y32 = screenPosition.Y - p2.Y;

                    if ((-dx * x32) + (-dy * y32) > 0)
                    {
                        d = x32 * x32 + y32 * y32;
                    }
                    else
                    {
                        // Perpendicular squared distance is cross^2 / |d|^2. If p1 equals p2, this
                        // divides 0 by 0 and gives NaN, which never passes d < minSquareDistance.
                        var n      = dx * y32 - dy * x32;
                        d          = (n * n) / (dx * dx + dy * dy);
                    }
                }

                if (d < minSquareDistance)
                {
                    minSquareDistance = d;
                    index = i;
                }
            }

            var distance = (float)Math.Sqrt(minSquareDistance);

            if (LineThickness > 0) // if we work with thick lines we have to avoid the thickness
            {
                // The distance is measured to the line edge, not its center. For example, distance
                // 5 with thickness 4 gives 3, clamped at 0.
                distance -= LineThickness * 0.5f;

                if (distance < 0)
                    distance = 0;
            }

            if (index < 0)
            {
                LastLinePositionIndex = -1;
                LastDistance = float.MaxValue;
            }
            else
            {
                // Strip entries are stored in pairs, so dividing by 2 maps screen index 2k to
                // segment k, which starts at original position k.
                if (_isLineStrip)
                    index = index / 2;

                LastDistance = distance;
                LastLinePositionIndex = index;
            }

            return distance;
        }


        /// <summary>
        /// This method returns the closest point to the last lines selected with the GetClosestDistance method.
        /// <para>
        /// The method uses LastLinePositionIndex so the value must not be changed since the last call to the GetClosestDistance method.
        /// </para>
        /// <para>
        /// The method is useful for dragging positions along a spline using a mouse.
        /// </para>
        /// </summary>
        /// <param name="rayOrigin">ray origin that is returned with the mouse.GetMouseWorldRay method.</param>
        /// <param name="rayDirection">ray direction that is returned with the mouse.GetMouseWorldRay method.</param>
        /// <returns>point on line defined with points at linePositionIndex and linePositionIndex+1 that is closets to the line defined with rayOrigin and rayEndPosition</returns>
        public Vector3 GetClosestPositionOnLine(Vector3 rayOrigin, Vector3 rayDirection)
        {
            return GetClosestPositionOnLine(LastLinePositionIndex, rayOrigin, rayDirection);
        }


        /// <summary>
        /// This method returns the closest point to the line at linePositionIndex selected with the GetClosestDistance method.
        /// <para>
        /// The method is useful for dragging positions along a spline using a mouse.
        /// </para>
        /// </summary>
        /// <param name="linePositionIndex">line position index that is returned from the GetClosestDistance method.</param>
        /// <param name="rayOrigin">ray origin that is returned with the mouse.GetMouseWorldRay method.</param>
        /// <param name="rayDirection">ray direction that is returned with the mouse.GetMouseWorldRay method.</param>
        /// <returns>point on line defined with points at linePositionIndex and linePositionIndex+1 that is closets to the line defined with rayOrigin and rayEndPosition</returns>
        public Vector3 GetClosestPositionOnLine(int linePositionIndex, Vector3 rayOrigin, Vector3 rayDirection)
        {
            // Returns NaN components rather than throwing, which also covers the -1 left by a
            // miss.
            if (linePositionIndex < 0 || linePositionIndex >= _originalPositions.Length - 1)
                return new Vector3(float.NaN, float.NaN, float.NaN);

            var lineStart = _originalPositions[linePositionIndex];
            var lineEnd   = _originalPositions[linePositionIndex + 1];

            if (_isTransformMatrixSet)
            {
                lineStart = Vector3.TransformCoordinate(lineStart, _positionsTransformMatrix);
                lineEnd = Vector3.TransformCoordinate(lineEnd, _positionsTransformMatrix);
            }

            // The line direction is the unnormalized segment vector, so s in 0..1 below covers
            // exactly the segment.
            return getClosestPointOnLine(new Ray(lineStart, lineEnd - lineStart), new Ray(rayOrigin, rayDirection));
        }


        /// <summary>
        /// Kept out of line so that this rarely used allocation path does not grow the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void _calcBoundingBox()
        {
            var bbox = BoundingBox.FromPoints(_originalPositions);

            _bboxPositions = bbox.GetCorners();
        }


        static Vector3 getClosestPointOnLine(Ray o, Ray r)
        {
            // Direction is not compared: if the two origins match, the shared origin is returned.
            if (o.Position == r.Position)
                return o.Position;

            // Solve linear system.
            var c = Vector3.Cross(o.Direction, r.Direction);

            // A zero cross product means that the lines are parallel or a direction is zero, and
            // the fallback below is used.
            if (c != Vector3.Zero)
            {
                // Column-major 4x3 table: each group of 4 is one column of the system s*o.Dir -
                // t*r.Dir + u*c = r.Pos - o.Pos. Index i + col * rows reads row i of column col.
                var tab = new float[]
                {
                    o.Direction.X, -r.Direction.X, c.X, r.Position.X - o.Position.X, // row 1
                    o.Direction.Y, -r.Direction.Y, c.Y, r.Position.Y - o.Position.Y, // row 2
                    o.Direction.Z, -r.Direction.Z, c.Z, r.Position.Z - o.Position.Z  // row 3
                };

                var cols = 3;
                var rows = 4;

                // Gauss-Jordan elimination over the columns. After it, the right-hand side entries
                // of the first two columns give s and t.
                for (var pass = 0; pass < rows - 1; pass++)
                {
                    // find the first column with a non-zero pivot value and swap it in place of this column
                    for (var j = pass; j < cols; j++)
                    {
                        if (tab[pass + j * rows] != 0)
                        {
                            if (pass != j)
                            {
                                for (var i = pass; i < rows; i++)
                                {
                                    var temp              = tab[i + j * rows];
                                    tab[i + j * rows]     = tab[i + pass * rows];
                                    tab[i + pass * rows]  = temp;
                                }
                            }

                            // The pivot is now at (pass, pass)
                            var pCol = pass;

                            // perform row operations to clear entries beside the pivot
                            for (var col = 0; col < cols; col++)
                            {
                                if (col != pCol)
                                {
                                    var pivotRatio = tab[pass + col * rows] / tab[pass + pCol * rows];

                                    tab[pass + col *
                                        rows] = 0f; // this cell will clear now because of the elimination step so fill it with zero and don’t bother doing any work on it

                                    // since (pass, pCol) is the only one we have to worry about eliminating
                                    for (var i = pass + 1; i < rows; i++)
                                    {
                                        tab[i + col * rows]     -= pivotRatio * tab[i + pCol * rows];
                                        tab[i + pCol * rows]    /= tab[pass + pCol * rows];
                                    }

                                    tab[pass + pCol * rows] = 1f; // pivot has been reduced to 1
                                }
                            }

                            break;
                        }
                    }
                }

                var s = tab[3]; // number.x
                var t = tab[7]; // number.y


                // Only t >= 0 counts as the ray's forward side. s is clamped to the segment ends.
                if (t >= 0) // there is a closest point on the line segment
                {
                    if (s >= 0 && s <= 1)
                        return o.Position + s * o.Direction;

                    if (s < 0)
                        return o.Position;

                    if (s > 1)
                        return o.Position + o.Direction;
                }


                if (s >= 0 && s <= 1 && t >= 0)
                    return o.Position + s * o.Direction;
            }

            // Ray is a struct passed by value, so normalizing here changes only the local copies.
            o.Direction.Normalize();
            r.Direction.Normalize();

            var ro             = r.Position - o.Position;
            var projectedI      = Vector3.Dot(o.Direction, ro);
            var projectedR    = Vector3.Dot(r.Direction, -ro);

            // When both lines point away from each other, the segment start is taken.
            if (projectedI < 0 && projectedR < 0)
            {
                // both on negative side
                return o.Position;
            }

            var oClosest   = o.Position + projectedI * o.Direction;
            var vtoClosest = r.Position - oClosest;

            var oEnd   = o.Position;
            var vTwoEnd = r.Position + projectedR * r.Direction - oEnd;

            if (projectedR < 0)
            {
                // R line is at other side - closest is on first segment
                return oClosest;
            }

            if (projectedI < 0)
            {
                // I is at other side - closest is at the end
                return oEnd;
            }

            // both are on the same side

            return vtoClosest.LengthSquared() <= vTwoEnd.LengthSquared() ? oClosest : oEnd;
        }
    }
}
