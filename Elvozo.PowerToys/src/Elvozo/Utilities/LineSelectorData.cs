using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;
using Elvozo.Models;
using Elvozo.Visuals;

namespace Elvozo.Utilities
{
    /// <summary>
    /// Container to store and calculate LineSelectorData (used in mouse selector to calculate the distance from the selection point to the line(s))
    /// </summary>
    public class LineSelectorData
    {
        private List<Point3D> _originalPositions;
        private bool _isLineStrip;
        private bool _isLineListFromMultiPolyLineVisual;

        private Point _lastCheckClosestDistanceScreenPoint;

        private Point3D _lastClosestPositionOnLine;
        private double _lastDistanceFromCamera = double.MaxValue;

        private List<Point> _screenPositions;

        private Transform3D _positionsTransform3D;

        private Point3D[] _boundingBoxCorners;

        private double _boundingBoxLeft;
        private double _boundingBoxTop;
        private double _boundingBoxRight;
        private double _boundingBoxBottom;

        private bool _positionsAreCalculated;
        private Matrix3D _worldToViewportMatrix;

        private BaseLineVisual3D _lineVisual3D;
        private double _usedLineThickness;

        private bool _adjustLineDistanceWithLineThickness;

        private double _lastDistance;
        private int _lastLinePositionIndex;
        private bool _checkBoundingBox;

        private BaseCamera _camera; // We store camera to be able to calculate LastClosestPositionOnLine and LastDistanceFromCamera

        /// <summary>
        /// Gets the line visual3D that is used as a source of line positions.
        /// </summary>
        public BaseLineVisual3D LineVisual3D
        {
            get { return _lineVisual3D; }
            private set { _lineVisual3D = value; }
        }


        /// <summary>
        /// Gets or sets the used line thickness that will be added to LineSelectorData.
        /// UsedLineThickness is by default equal to LineVisual3D.LineThickness property.
        /// But because we return the closest selection distance then we actually calculate the distance from the line center and therefore we need to subtract half of the line thickness.
        /// </summary>
        public double UsedLineThickness
        {
            get { return _usedLineThickness; }
            set { _usedLineThickness = value; }
        }


        /// <summary>
        /// Gets or sets if positions provided by LineVisual should be streteched to include the line thickness
        /// </summary>
        public bool AdjustLineDistanceWithLineThickness
        {
            get { return _adjustLineDistanceWithLineThickness; }
            set { _adjustLineDistanceWithLineThickness = value; }
        }


        /// <summary>
        /// Gets the distance (in screen space) of the closest line.
        /// </summary>
        public double LastDistance
        {
            get { return _lastDistance; }
            private set { _lastDistance = value; }
        }


        /// <summary>
        /// Gets the closest Line index.
        /// </summary>
        public int LastLinePositionIndex
        {
            get { return _lastLinePositionIndex; }
            private set { _lastLinePositionIndex = value; }
        }

        /// <summary>
        /// Gets the closest position on the line to the test position.
        /// Note that this value can only be calculated when Camera property was set.
        /// </summary>
        public Point3D LastClosestPositionOnLine
        {
            get
            {
                if (_lastDistanceFromCamera == double.MaxValue) // If _lastDistanceFromCamera is not calculated, then calculate it
                    CalculateClosestPositionAndDistanceFromCamera();

                return _lastClosestPositionOnLine;
            }
        }

        /// <summary>
        /// Gets the distance from the camera to the LastClosestPositionOnLine;
        /// Note that this value can only be calculated when Camera property was set.
        /// </summary>
        public double LastDistanceFromCamera
        {
            get
            {
                if (_lastDistanceFromCamera == double.MaxValue) // If _lastDistanceFromCamera is not calculated, then calculate it
                    CalculateClosestPositionAndDistanceFromCamera();

                return _lastDistanceFromCamera;
            }
        }

        /// <summary>
        /// Gets or sets a value that defines if 3D positions in LineSelectorData are first checked against a 2D bounding rectangle (this 2D rectangle is calculated when 
        /// CalculateScreenSpacePositions method is called).
        /// This can be used to optimize selection check when there are many line created with different LineSelectorData objects.
        /// When CheckBoundingBox is set to true, after each call to CalculateScreenSpacePositions method the positions are not added to the internal 2D array of points.
        /// Positions are only added when the mouse is inside the 2D bounding box area.
        /// </summary>
        public bool CheckBoundingBox
        {
            get { return _checkBoundingBox; }
            set
            {
                _checkBoundingBox = value;

                if (!value)
                    _boundingBoxCorners = null;
            }
        }

        /// <summary>
        /// Gets the screen positions bounding box (this is calculated when CalculateScreenSpacePositions method is called).
        /// </summary>
        public Rect ScreenPositionsBoundingBox
        {
            get { return new Rect(_boundingBoxLeft, _boundingBoxTop, (_boundingBoxRight - _boundingBoxLeft), (_boundingBoxBottom - _boundingBoxTop)); }
        }

        /// <summary>
        /// Gets or sets a camera that is used to calculate the LastClosestPositionOnLine and LastDistanceFromCamera properties.
        /// </summary>
        public BaseCamera Camera
        {
            get { return _camera; }
            set { _camera = value; }
        }

        /// <summary>
        /// Gets or sets the transformation that will be used to transform the lines (that are stored as 3D positions)
        /// </summary>
        public Transform3D PositionsTransform3D
        {
            get
            {
                if (_positionsTransform3D != null)
                    return _positionsTransform3D;

                if (LineVisual3D != null)
                {
                    var lineVisual3DTransform = LineVisual3D.Transform;
                    if (lineVisual3DTransform != null && !lineVisual3DTransform.Value.IsIdentity)
                        return lineVisual3DTransform;
                }

                return null;
            }
            set { _positionsTransform3D = value; }
        }



        /// <summary>
        /// Constructor that takes BaseLineVisual3D as argument
        /// </summary>
        /// <param name="baseLineVisual3D">BaseLineVisual3D (derived) object</param>
        /// <param name="adjustLineDistanceWithLineThickness">If true, then line selection check is based on line thickness. The line thickness is by default equal to baseLineVisual3D.LineThickness property.
        /// <para>
        /// If adjustLineDistanceWithLineThickness is false, then line will be selected only if the mouse is over the line (the line is "mathematical line without thickness).
        /// </para>
        /// </param>
        public LineSelectorData(BaseLineVisual3D baseLineVisual3D, bool adjustLineDistanceWithLineThickness = true)
            : this(baseLineVisual3D, null, adjustLineDistanceWithLineThickness)
        {
        }


        /// <summary>
        /// Constructor that takes a list of (3D) points.
        /// </summary>
        /// <param name="originalPositions">List of positions</param>
        /// <param name="isLineStrip">True if positions are added as a LineStrip (every point is connected to the previous one).
        /// False if positions are added as separate lines (first two points are connected with a line, then third point is connected with the fourth and so on...).
        /// </param>
        public LineSelectorData(Point3DCollection originalPositions, bool isLineStrip)
            : this(originalPositions.ToList(), isLineStrip, null)
        {
        }


        /// <summary>
        /// Constructor that takes a list of (3D) points.
        /// </summary>
        /// <param name="originalPositions">List of positions</param>
        /// <param name="isLineStrip">True if positions are added as a LineStrip (every point is connected to the previous one).
        /// False if positions are added as separate lines (first two points are connected with a line, then third point is connected with the fourth and so on...).
        /// </param>
        public LineSelectorData(List<Point3D> originalPositions, bool isLineStrip)
            : this(originalPositions, isLineStrip, null)
        {
        }



        /// <summary>
        /// Constructor that takes BaseLineVisual3D as argument
        /// </summary>
        /// <param name="baseLineVisual3D">BaseLineVisual3D (derived) object</param>
        public LineSelectorData(BaseLineVisual3D baseLineVisual3D, BaseCamera camera, bool adjustLineDistanceWithLineThickness = true)
        {
            if (baseLineVisual3D == null)
                throw new ArgumentNullException("baseLineVisual3D");

            Camera = camera;

            LineVisual3D = baseLineVisual3D;
            AdjustLineDistanceWithLineThickness = adjustLineDistanceWithLineThickness;
            LastDistance = double.MaxValue;
            LastLinePositionIndex = -1;

            UpdateLinePositions();
        }


        /// <summary>
        /// Constructor that takes a list of (3D) points.
        /// </summary>
        /// <param name="originalPositions">List of positions</param>
        /// <param name="isLineStrip">True if positions are added as a LineStrip (every point is connected to the previous one).
        /// False if positions are added as separate lines (first two points are connected with a line, then third point is connected with the fourth and so on...).
        /// </param>
        /// <param name="camera">BaseCamera is used to calculate 3D visual positions when LastClosestPositionOnLine or LastDistanceFromCamera are called</param>
        public LineSelectorData(Point3DCollection originalPositions, bool isLineStrip, BaseCamera camera)
            : this(originalPositions.ToList(), isLineStrip, camera)
        {
        }


        /// <summary>
        /// Constructor that takes a list of (3D) points.
        /// </summary>
        /// <param name="originalPositions">List of positions</param>
        /// <param name="isLineStrip">True if positions are added as a LineStrip (every point is connected to the previous one).
        /// False if positions are added as separate lines (first two points are connected with a line, then third point is connected with the fourth and so on...).
        /// </param>
        /// <param name="camera">BaseCamera is used to calculate 3D visual positions when LastClosestPositionOnLine or LastDistanceFromCamera are called</param>
        public LineSelectorData(List<Point3D> originalPositions, bool isLineStrip, BaseCamera camera)
        {
            if (originalPositions == null)
                throw new ArgumentNullException("originalPositions");

            if (originalPositions.Count < 2)
                throw new ArgumentException("There must be at least 2 points", "originalPositions");

            _originalPositions = originalPositions;
            _isLineStrip = isLineStrip;
            Camera = camera;

            LineVisual3D = null;    // we set the line visual3D to null to show that it should not be used: in the UpdateLinePositions we need to check if _originalPositions or _lineVisual3D is used
            AdjustLineDistanceWithLineThickness = false;
            LastDistance = double.MaxValue;
            LastLinePositionIndex = -1;
        }


        /// <summary>
        /// Constructor that takes a list of (3D) points.
        /// </summary>
        /// <param name="originalPositions">List of positions</param>
        /// <param name="positionsBoundingBox">Bounding box of all positions</param>
        /// <param name="isLineStrip">True if positions are added as a LineStrip (every point is connected to the previous one).
        /// False if positions are added as separate lines (first two points are connected with a line, then third point is connected with the fourth and so on...).
        ///  </param>
        /// <param name="camera">BaseCamera is used to calculate 3D visual positions when LastClosestPositionOnLine or LastDistanceFromCamera are called</param>
        public LineSelectorData(List<Point3D> originalPositions, Rect3D positionsBoundingBox, bool isLineStrip, BaseCamera camera)
            : this(originalPositions, isLineStrip, camera)
        {
            _boundingBoxCorners = positionsBoundingBox.GetCorners();
            CheckBoundingBox    = true;
        }


        /// <summary>
        /// Call UpdateLinePositions when the 3D positions of BaseLineVisual3D object have been changed
        /// </summary>
        public void UpdateLinePositions()
        {
            if (LineVisual3D == null)
                throw new Exception("Cannot update positions: LineVisual3D is not set.");

            _isLineListFromMultiPolyLineVisual = false;

            if (LineVisual3D is MultiPolyLineVisual3D)
            {
                var multiPolyLine3D = ((MultiPolyLineVisual3D)LineVisual3D);

                List<Point3DCollection> lists = multiPolyLine3D.PositionsList;

                if (lists.Count == 1) // special case, when converting multi poly lines to a single list, we cannot use some of them with _islineStrip = false - therefore we create _originalPositions from a single list (this also optimize search)
                {
                    _originalPositions = new List<Point3D>(lists[0]);
                    _isLineStrip = true;
                }
                else
                {
                    // Join all Point3DCollections to a single list of separate lines:
                    // each segment of each poly-line is added as its start and end position.

                    if (_originalPositions == null)
                        _originalPositions = new List<Point3D>();
                    else
                        _originalPositions.Clear();

                    for (var listIndex = 0; listIndex < lists.Count; listIndex++)
                    {
                        var list = lists[listIndex];

                        int count = list.Count;

                        if (count < 2)
                            continue;

                        var prevPos = list[0];
                        for (var posIndex = 1; posIndex < count; posIndex++)
                        {
                            var pos = list[posIndex];

                            _originalPositions.Add(prevPos);
                            _originalPositions.Add(pos);

                            prevPos = pos;
                        }
                    }

                    _isLineStrip = false;

                    _isLineListFromMultiPolyLineVisual = true;
                }
            }
            else if (LineVisual3D is BaseMultiLineVisual3D)
            {
                var multiLine3D = (BaseMultiLineVisual3D)LineVisual3D;

                if (_originalPositions == null)
                    _originalPositions = new List<Point3D>(multiLine3D.Positions);
                else
                {
                    _originalPositions.Clear();
                    _originalPositions.AddRange(multiLine3D.Positions);
                }

                _isLineStrip = multiLine3D.IsLineStrip;
            }
            else
            {
                if (_originalPositions != null)
                    _originalPositions.Clear(); // To be sure we do not have any positions that will be used later (because _lineVisual3D will have more priority, but there is no need for such complications)

                if (LineVisual3D is Elvozo.Visuals.LineVisual3D)
                {
                    if (_originalPositions == null)
                        _originalPositions = new List<Point3D>(2);

                    _originalPositions.Add(((Elvozo.Visuals.LineVisual3D)LineVisual3D).StartPosition);
                    _originalPositions.Add(((Elvozo.Visuals.LineVisual3D)LineVisual3D).EndPosition);

                    _isLineStrip = false;
                }
                else if (LineVisual3D is LineWithTextVisual3D)
                {
                    var lineWithTextVisual3D = (LineWithTextVisual3D)LineVisual3D;

                    if (_originalPositions == null)
                        _originalPositions = new List<Point3D>(2);

                    _originalPositions.Add(lineWithTextVisual3D.StartPosition);
                    _originalPositions.Add(lineWithTextVisual3D.EndPosition);

                    _isLineStrip = false;
                }
                else if (LineVisual3D is WireGridVisual3D)
                {
                    var wireGridVisual3D = (WireGridVisual3D)LineVisual3D;
                    var positions        = new Point3DCollection((wireGridVisual3D.WidthCellsCount + wireGridVisual3D.HeightCellsCount) * 2);

                    Line3DFactory.CreateWireGridPoints(wireGridVisual3D.CenterPosition, wireGridVisual3D.Size, wireGridVisual3D.WidthCellsCount, wireGridVisual3D.HeightCellsCount, wireGridVisual3D.WidthDirection, wireGridVisual3D.HeightDirection, positions);

                    if (_originalPositions == null)
                        _originalPositions = new List<Point3D>(positions);
                    else
                    {
                        _originalPositions.Clear();
                        _originalPositions.AddRange(positions);
                    }

                    if (wireGridVisual3D.IsClosed)
                    {
                        var arrowsPositions = Line3DFactory.CreateArrows(wireGridVisual3D.CenterPosition, wireGridVisual3D.Size, wireGridVisual3D.WidthDirection, wireGridVisual3D.HeightDirection);

                        _originalPositions.AddRange(arrowsPositions);
                    }
                }
                else
                {
                    throw new Exception(LineVisual3D.GetType().Name + " is not supporeted in LineSelectorData.UpdateLinePositions");
                }
            }

            _lastLinePositionIndex = -1;
            _lastDistance = double.MaxValue;

            _lastDistanceFromCamera = double.MaxValue;  // It will be calculated when LastClosestPositionOnLine and LastDistanceFromCamera are called

            if (AdjustLineDistanceWithLineThickness)
                UsedLineThickness = LineVisual3D.LineThickness;
        }


        /// <summary>
        /// CalculateScreenSpacePositions method must be called before a call to GetClosestDistance method.
        /// It projects 3D positions (and LineVisual3DTransform if needed) and stores them in the internal list (_screenPositions).
        /// This method should also be called when Camera position, direction or up-direction has been changed.
        /// </summary>
        /// <param name="camera">A BaseCamera object that supports projecting 3D positions to 2D screen positions</param>
        public void CalculateScreenSpacePositions(BaseCamera camera)
        {
            Matrix3D worldToViewportMatrix = new Matrix3D();

            bool success = camera.GetWorldToViewportMatrix(ref worldToViewportMatrix, false);
            if (!success)
            {
                // Camera could not be updated - refresh the camera and try again
                camera.Refresh();
                success = camera.GetWorldToViewportMatrix(ref worldToViewportMatrix, true);
            }

            if (!success)
                throw new Exception("Cannot update screen space positions: camera is not set or we the camera is not initialized correctly");

            if (AdjustLineDistanceWithLineThickness && _lineVisual3D != null)
                UsedLineThickness = _lineVisual3D.LineThickness;
            else
                UsedLineThickness = 0;

            Camera = camera; // Store the camera - this is needed to be able to calculate LastClosestPositionOnLine and LastDistanceFromCamera

            CalculateScreenSpacePositions(ref worldToViewportMatrix, PositionsTransform3D);
        }



        /// <summary>
        /// CalculateScreenSpacePositions method must be called before a call to GetClosestDistance method.
        /// when 3D position should be projected to the screen (2D) and stored in the internal list (_screenPositions).
        /// This method should also be called when positions or the Transform3D has been changes or Camera position, direction or up-direction has been changed.
        /// </summary>
        /// <param name="worldToViewportMatrix">Matrix3D object that will transform from World space to Viewport space.</param>
        /// <param name="transform">Transform3D object that will be applied to 3D positions before projecting them to viewprot space</param>
        public void CalculateScreenSpacePositions(ref Matrix3D worldToViewportMatrix, Transform3D transform = null)
        {
            if (transform != null && !transform.Value.IsIdentity)
            {
                Matrix3D mat = transform.Value * worldToViewportMatrix;

                CalculateScreenSpacePositions(ref mat, _checkBoundingBox);
            }
            else
            {
                CalculateScreenSpacePositions(ref worldToViewportMatrix, _checkBoundingBox);
            }
        }


        // checkBoundingBoxOnly==true will just recalculate the internal _screenPositions bounding box and will store the 3D and Matrix3d objects to check if we need to call this method again.
        private void CalculateScreenSpacePositions(ref Matrix3D matrix, bool checkBoundingBoxOnly)
        {
            double xMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMin = double.MaxValue;
            double yMax = double.MinValue;

            if (checkBoundingBoxOnly)
            {
                if (_boundingBoxCorners == null)
                {
                    CalculateBoundingBoxCorners();

                    if (_boundingBoxCorners == null)
                        return;
                }

                var boundingBoxCorners = _boundingBoxCorners;

                foreach (var pos in boundingBoxCorners)
                {
                    var projectedPos = ((Point4D) pos) * matrix;
                    var screenPos    = new Point(projectedPos.X / projectedPos.W, projectedPos.Y / projectedPos.W);

                    var posComponent = screenPos.X;

                    if (posComponent < xMin)
                        xMin = posComponent;

                    if (posComponent > xMax)
                        xMax = posComponent;

                    posComponent = screenPos.Y;

                    if (posComponent < yMin)
                        yMin = posComponent;

                    if (posComponent > yMax)
                        yMax = posComponent;
                }


                _boundingBoxLeft   = xMin - UsedLineThickness;
                _boundingBoxTop    = yMin - UsedLineThickness;
                _boundingBoxRight  = xMax + UsedLineThickness;
                _boundingBoxBottom = yMax + UsedLineThickness;

                _positionsAreCalculated = true;
                _worldToViewportMatrix  = matrix;
            }
            else
            {
                if (_originalPositions == null || _originalPositions.Count == 0)
                {
                    _screenPositions = null;
                    return;
                }

                int lineCount = _originalPositions.Count;

                if (_screenPositions == null)
                    _screenPositions = new List<Point>(lineCount);
                else
                    _screenPositions.Clear();

                if (_isLineStrip)
                {
                    var originalPositionsArray = _originalPositions;

                    Point3D orgPos       = originalPositionsArray[0];
                    var     prevTransPos = ((Point4D) orgPos) * matrix;

                    for (var i = 1; i < lineCount; i++) // for every line we need two points
                    {
                        var     orgNextPos     = originalPositionsArray[i];

                        var     transformedPos = ((Point4D) orgNextPos) * matrix;

                        if (prevTransPos.Z < 0)
                        { 
                            var ratio = (-prevTransPos.Z / (transformedPos.Z - prevTransPos.Z)) * 1.001;

                            orgPos = new Point3D(orgPos.X + (orgNextPos.X - orgPos.X) * ratio,
                                                 orgPos.Y + (orgNextPos.Y - orgPos.Y) * ratio,
                                                 orgPos.Z + (orgNextPos.Z - orgPos.Z) * ratio);

                            prevTransPos = ((Point4D)orgPos) * matrix;
                        }

                        var prevPos = new Point(prevTransPos.X / prevTransPos.W, prevTransPos.Y / prevTransPos.W);

                        Point  nextPos;
                        if (transformedPos.Z < 0)
                        {
                            var ratio = (prevTransPos.Z / (prevTransPos.Z - transformedPos.Z)) * 0.999;

                            orgNextPos = new Point3D(orgPos.X + (orgNextPos.X - orgPos.X) * ratio,
                                                     orgPos.Y + (orgNextPos.Y - orgPos.Y) * ratio,
                                                     orgPos.Z + (orgNextPos.Z - orgPos.Z) * ratio);

                            var clippedTransformedPos = ((Point4D)orgNextPos) * matrix;

                            nextPos = new Point(clippedTransformedPos.X / clippedTransformedPos.W, clippedTransformedPos.Y / clippedTransformedPos.W);
                        }
                        else
                        {
                            nextPos = new Point(transformedPos.X / transformedPos.W, transformedPos.Y / transformedPos.W);
                        }
                        

                        _screenPositions.Add(prevPos);
                        _screenPositions.Add(nextPos);

                        var posComponent = prevPos.X;
                        if (posComponent < xMin)
                            xMin = posComponent;

                        if (posComponent > xMax)
                            xMax = posComponent;

                        posComponent = prevPos.Y;
                        if (posComponent < yMin)
                            yMin = posComponent;

                        if (posComponent > yMax)
                            yMax = posComponent;

                        posComponent = nextPos.X;
                        if (posComponent < xMin)
                            xMin = posComponent;

                        if (posComponent > xMax)
                            xMax = posComponent;

                        posComponent = nextPos.Y;
                        if (posComponent < yMin)
                            yMin = posComponent;

                        if (posComponent > yMax)
                            yMax = posComponent;

                        orgPos       = originalPositionsArray[i]; // the unclipped position, as transformedPos is its unclipped projection
                        prevTransPos = transformedPos;
                    }
                }
                else
                {
                    // If _isLineStrip is false, the line count must be even number - but we use this way if we will get some strange odd number
                    lineCount = lineCount - (lineCount % 2);

                    for (int i = 0; i < lineCount; i += 2)
                    {
                        Point3D orgPos1 = _originalPositions[i];
                        Point3D orgPos2 = _originalPositions[i + 1];

                        var pos1 = ((Point4D)orgPos1) * matrix;
                        var pos2 = ((Point4D)orgPos2) * matrix;

                        if (pos1.Z < 0)
                        {
                            var ratio = (-pos1.Z / (pos2.Z - pos1.Z)) * 1.001;

                            orgPos1 = new Point3D(orgPos1.X + (orgPos2.X - orgPos1.X) * ratio,
                                                  orgPos1.Y + (orgPos2.Y - orgPos1.Y) * ratio,
                                                  orgPos1.Z + (orgPos2.Z - orgPos1.Z) * ratio);

                            pos1 = ((Point4D)orgPos1) * matrix;
                        }

                        if (pos2.Z < 0)
                        {
                            var ratio = (pos1.Z / (pos1.Z - pos2.Z)) * 0.999;

                            orgPos2 = new Point3D(orgPos1.X + (orgPos2.X - orgPos1.X) * ratio,
                                                  orgPos1.Y + (orgPos2.Y - orgPos1.Y) * ratio,
                                                  orgPos1.Z + (orgPos2.Z - orgPos1.Z) * ratio);

                            pos2 = ((Point4D)orgPos2) * matrix;
                        }

                        var screenPos1 = new Point(pos1.X / pos1.W, pos1.Y / pos1.W);
                        var screenPos2 = new Point(pos2.X / pos2.W, pos2.Y / pos2.W);

                        _screenPositions.Add(screenPos1);
                        _screenPositions.Add(screenPos2);

                        var posComponent = screenPos1.X;
                        if (posComponent < xMin)
                            xMin = posComponent;

                        if (posComponent > xMax)
                            xMax = posComponent;

                        posComponent = screenPos1.Y;
                        if (posComponent < yMin)
                            yMin = posComponent;

                        if (posComponent > yMax)
                            yMax = posComponent;

                        posComponent = screenPos2.X;
                        if (posComponent < xMin)
                            xMin = posComponent;

                        if (posComponent > xMax)
                            xMax = posComponent;

                        posComponent = screenPos2.Y;
                        if (posComponent < yMin)
                            yMin = posComponent;

                        if (posComponent > yMax)
                            yMax = posComponent;
                    }
                }

                _boundingBoxLeft   = xMin - UsedLineThickness;
                _boundingBoxTop    = yMin - UsedLineThickness;
                _boundingBoxRight  = xMax + UsedLineThickness;
                _boundingBoxBottom = yMax + UsedLineThickness;

                _positionsAreCalculated = false;
            }
        }


        /// <summary>
        /// Call GetClosestDistance to check the distance of the 3D visual from a 2D mouse position.
        /// The distance is measured in 2D screen-space value (pixels).
        /// <para>
        /// Note that CheckBoundingBox property must be set to false because 2D screen-space positions are not stored in the LineSelectorData.
        /// </para>
        /// </summary>
        /// <param name="screenPosition">Mouse position</param>
        /// <returns>Distance of the closest line (in pixels). If the visual is not close distance double.MaxValue will be returned.</returns>
        public double GetClosestDistance(Point screenPosition)
        {
            if (CheckBoundingBox)
                throw new InvalidOperationException("Cannot call GetClosestDistance without parameters (that will also not calculate closest linePositionIndex) when CheckBoundingBox is True. Either first set CheckBoundingBox to false or use GetClosestDistance(mousePosition) with 'out linePositionIndex' parameter.");

            int linePositionIndex;

            double closestDistance = GetClosestDistance(screenPosition, 0, out linePositionIndex);

            return closestDistance;
        }

        /// <summary>
        /// Call GetClosestDistance to check the distance of the 3D visual from a 2D mouse position.
        /// The distance is measured in 2D screen-space value (pixels).
        /// <para>
        /// Note that CheckBoundingBox property must be set to false because 2D screen-space positions are not stored in the LineSelectorData.
        /// </para>
        /// </summary>
        /// <param name="screenPosition">Mouse screen position</param>
        /// <param name="maxSelectionDistance">Maximal selection distance - if closest point is greater than provided distance, then the result value cannot be smaller then this value.</param>
        /// <returns>Distance of the closest line (in pixels). If the visual is not close distance double.MaxValue will be returned.</returns>
        public double GetClosestDistance(Point screenPosition, double maxSelectionDistance)
        {
            int linePositionIndex;

            double closestDistance = GetClosestDistance(screenPosition, maxSelectionDistance, out linePositionIndex);

            return closestDistance;
        }


        /// <summary>
        /// Call GetClosestDistance to check the distance of the 3D visual from a 2D mouse position.
        /// The distance is measured in 2D screen-space value (pixels).
        /// <para>
        /// Note that CheckBoundingBox property must be set to false because 2D screen-space positions are not stored in the LineSelectorData.
        /// </para>
        /// </summary>
        /// <param name="screenPosition">Mouse position</param>
        /// <param name="linePositionIndex">Index of the closest line</param>
        /// <returns>Distance of the closest line (in pixels). If the visual is not close distance double.MaxValue will be returned.</returns>
        public double GetClosestDistance(Point screenPosition, out int linePositionIndex)
        {
            if (CheckBoundingBox)
                throw new InvalidOperationException("Cannot call GetClosestDistance with the parameters (that will also not calculate closest distance) when CheckBoundingBox is True. Either first set CheckBoundingBox to false or use GetClosestDistance(mousePosition) without 'out lineIndex' parameter.");

            return GetClosestDistance(screenPosition, 0, out linePositionIndex);
        }

        /// <summary>
        /// Call GetClosestDistance to check the distance of the 3D visual from a 2D mouse position.
        /// The distance is measured in 2D screen-space value (pixels).
        /// <para>
        /// Note that CheckBoundingBox property must be set to false because 2D screen-space positions are not stored in the LineSelectorData.
        /// </para>
        /// </summary>
        /// <param name="screenPosition">Mouse screen position</param>
        /// <param name="maxSelectionDistance">Maximal selection distance - if closest point is greater than provided distance, then the result value cannot be smaller then this value. In other words: if all point are further away then this value and the result of the inner calculation is smaller then this value, then returned value is maxSelectionDistance.</param>
        /// <param name="linePositionIndex">Index of the closest line</param>
        /// <returns>Distance of the closest line (in pixels). If the visual is not close distance double.MaxValue will be returned.</returns>
        public double GetClosestDistance(Point screenPosition, double maxSelectionDistance, out int linePositionIndex)
        {
            linePositionIndex = -1;

            if (CheckBoundingBox)
            {
                maxSelectionDistance += UsedLineThickness;

                if (_positionsAreCalculated)
                {
                    if (screenPosition.X < _boundingBoxLeft - maxSelectionDistance || screenPosition.X > _boundingBoxRight + maxSelectionDistance ||
                        screenPosition.Y < _boundingBoxTop - maxSelectionDistance  || screenPosition.Y > _boundingBoxBottom + maxSelectionDistance)
                    {
                        LastDistance = double.MaxValue;
                        return double.MaxValue;
                    }

                    CalculateScreenSpacePositions(ref _worldToViewportMatrix, checkBoundingBoxOnly: false);
                }
                else if (!_positionsAreCalculated && _screenPositions == null)
                {
                    throw new Exception("Calculate positions first by calling CalculateScreenSpacePositions.");
                }

                if (screenPosition.X < _boundingBoxLeft - maxSelectionDistance || screenPosition.X > _boundingBoxRight + maxSelectionDistance ||
                    screenPosition.Y < _boundingBoxTop - maxSelectionDistance  || screenPosition.Y > _boundingBoxBottom + maxSelectionDistance)
                {
                    LastDistance = double.MaxValue;
                    return double.MaxValue;
                }
            }

            if (_screenPositions == null || _screenPositions.Count == 0 || 
                (!_isLineStrip && _screenPositions.Count != _originalPositions.Count) || (_isLineStrip && _screenPositions.Count != (_originalPositions.Count - 1) * 2))
            {
                if (_originalPositions == null || _originalPositions.Count == 0)
                    return double.MaxValue;

                throw new Exception("Calculate positions first by calling CalculateScreenSpacePositions.");
            }
            


            int n = _screenPositions.Count;
            var closestSquareDistance = double.MaxValue;

            linePositionIndex = -1;

            for (var i = 0; i < n; i += 2)
            {
                var p1 = _screenPositions[i];
                var p2 = _screenPositions[i + 1];

                var dx = p1.X - p2.X;
                var dy = p1.Y - p2.Y;
                
                var dpx = screenPosition.X - p1.X;
                var dpy = screenPosition.Y - p1.Y;

                double t = dx * dpx + dy * dpy;

                double squareDistance;
                if (t > 0.0)
                {
                    var xx = screenPosition.X - p1.X;
                    var yy = screenPosition.Y - p1.Y;

                    squareDistance = xx * xx + yy * yy;
                }
                else
                {
                    var xx = screenPosition.X - p2.X;
                    var yy = screenPosition.Y - p2.Y;

                    t = -dx * xx - dy * yy;

                    if (t > 0.0)
                    {
                        squareDistance = xx * xx + yy * yy;
                    }
                    else
                    {
                        var num = dx * yy - dy * xx;
                        squareDistance = (num * num) / (dx * dx + dy * dy);
                    }
                }

                if (squareDistance < closestSquareDistance)
                {
                    closestSquareDistance = squareDistance;
                    linePositionIndex     = i;
                }
            }

            var distance = Math.Sqrt(closestSquareDistance);

            if (UsedLineThickness > 0)
            {
                distance -= (UsedLineThickness * 0.5);
                if (distance < 0)
                    distance = 0;
            }

            _lastCheckClosestDistanceScreenPoint = screenPosition; // this is used only to calculate _lastClosestPositionOnLine (the actual line position for that screen position) when LastClosestPositionOnLine is used

            if (linePositionIndex < 0)
            {
                // This "cannot happen", but just to be sure - we also reset the other properties
                _lastLinePositionIndex = -1;
                _lastDistance = double.MaxValue;
            }
            else
            {
                if (_isLineStrip)
                {
                    // Because the 2D points of a line strip hold the start and end of each line, we need to correct the returned linePositionIndex 
                    // - dividing the returned index in the 2D points (that are twice as big as positions) converts the returned index to the correct index in original position
                    linePositionIndex = linePositionIndex / 2;
                }

                _lastDistance = distance;
                _lastLinePositionIndex = linePositionIndex;
            }

            _lastDistanceFromCamera = double.MaxValue; // This will just reset the value
            return distance;
        }


        private void CalculateBoundingBoxCorners()
        {
            var positions = _originalPositions;

            if (positions == null || positions.Count == 0)
                return;

            int positionsLength = positions.Count;

            double minX;
            double maxX;
            double minY;
            double maxY;
            double minZ;
            double maxZ;
            
            minX = maxX = positions[0].X;
            minY = maxY = positions[0].Y;
            minZ = maxZ = positions[0].Z;

            for (var i = 1; i < positionsLength; i++)
            {
                var posComponent = positions[i].X;

                minX = posComponent < minX ? posComponent : minX;
                maxX = posComponent > maxX ? posComponent : maxX;


                posComponent = positions[i].Y;

                minY = posComponent < minY ? posComponent : minY;
                maxY = posComponent > maxY ? posComponent : maxY;


                posComponent = positions[i].Z;

                minZ = posComponent < minZ ? posComponent : minZ;
                maxZ = posComponent > maxZ ? posComponent : maxZ;
            }

            var boundingBoxCorners = new Point3D[8];
            boundingBoxCorners[0] = new Point3D(minX, maxY, maxZ);
            boundingBoxCorners[1] = new Point3D(maxX, maxY, maxZ);
            boundingBoxCorners[2] = new Point3D(maxX, minY, maxZ);
            boundingBoxCorners[3] = new Point3D(minX, minY, maxZ);
            boundingBoxCorners[4] = new Point3D(minX, maxY, minZ);
            boundingBoxCorners[5] = new Point3D(maxX, maxY, minZ);
            boundingBoxCorners[6] = new Point3D(maxX, minY, minZ);
            boundingBoxCorners[7] = new Point3D(minX, minY, minZ);

            _boundingBoxCorners = boundingBoxCorners;
        }


        private void CalculateClosestPositionAndDistanceFromCamera()
        {
            bool success;
            int linePositionIndex = LastLinePositionIndex;

            if (linePositionIndex >= 0 && linePositionIndex < _originalPositions.Count - 1)
            {
                if (Camera == null)
                    throw new Exception("Cannot return LastClosestPositionOnLine or LastDistanceFromCamera - BaseCamera is not set");

                Point3D rayPosition3D;
                Vector3D rayDirection;

                success = Camera.CreateMouseRay3D(_lastCheckClosestDistanceScreenPoint, out rayPosition3D, out rayDirection);

                if (success)
                {
                    var position1 = _originalPositions[linePositionIndex];
                    var position2 = _originalPositions[linePositionIndex + 1];

                    if (PositionsTransform3D != null && !PositionsTransform3D.Value.IsIdentity)
                    {
                        position1 = PositionsTransform3D.Transform(position1);
                        position2 = PositionsTransform3D.Transform(position2);
                    }

                    _lastClosestPositionOnLine = ClosestPointOnLines(new LineRay(position1, position2 - position1), new LineRay(rayPosition3D, rayDirection));
                    _lastDistanceFromCamera = (_lastClosestPositionOnLine - Camera.GetCameraPosition()).Length;
                }
            }
            else
            {
                success = false;
            }

            if (!success)
            {
                _lastClosestPositionOnLine = new Point3D(double.NaN, double.NaN, double.NaN);
                _lastDistanceFromCamera = double.MaxValue;
            }
        }


        // Returns the closest point on two 3D lines
        private static Point3D ClosestPointOnLines(LineRay l1, LineRay l2)
        {
            if (l1.Origin == l2.Origin)
                return l1.Origin;

            Vector3D uuDir = Vector3D.CrossProduct(l1.Direction, l2.Direction);

            if (uuDir != new Vector3D(0, 0, 0))
            {
                var A = new double[] { l1.Direction.X, -l2.Direction.X, uuDir.X, l2.Origin.X - l1.Origin.X,
                                       l1.Direction.Y, -l2.Direction.Y, uuDir.Y, l2.Origin.Y - l1.Origin.Y,
                                       l1.Direction.Z, -l2.Direction.Z, uuDir.Z, l2.Origin.Z - l1.Origin.Z };


                var res = GaussianElimination(A, 3, 4);
                var t = res[3];
                var uu = res[7];

                if (uu >= 0)
                {
                    if (t >= 0 && t <= 1)
                    {
                        return l1.Origin + t * l1.Direction;
                    }
                    else if (t < 0)
                    {
                        return l1.Origin;
                    }
                    else if (t > 1)
                    {
                        return l1.Origin + l1.Direction;
                    }
                }
            }

            var l1VDir = l1.Direction;
            var l2VDir = l2.Direction;

            l1VDir.Normalize();
            l2VDir.Normalize();


            var v1 = l2.Origin - l1.Origin;
            var l1Dist = Vector3D.DotProduct(l1VDir, v1);
            var l2Dist = Vector3D.DotProduct(l2VDir, -v1);

            // This can only happen if we check for the connection of a cut line to the invisible part of the other line
            if (l1Dist < 0 && l2Dist < 0)
                return l1.Origin;

            var cD1 = l1.Origin + (l1Dist * l1VDir);
            var v1cD1 = l2.Origin - cD1;

            var cD2 = l1.Origin;
            var v2cD2 = l2.Origin + (l2Dist * l2VDir) - cD2;

            if (l2Dist < 0)
                return cD1;

            if (l1Dist < 0)
                return cD2;

            if (v1cD1.LengthSquared <= v2cD2.LengthSquared)
                return cD1;

            return cD2;
        }


        // optimized Gaussian elimination
        private static double[] GaussianElimination(double[] A, int n, int m)
        {
            for (var k = 0; k < m - 1; k++)
            {
                for (var i = k; i < n; i++)
                {
                    if (A[k + i * m] != 0)
                    {
                        if (k != i)
                        {
                            for (var j = k; j < m; j++)
                            {
                                var temp = A[j + i * m];
                                A[j + i * m] = A[j + k * m];
                                A[j + k * m] = temp;
                            }
                        }
                        i = k;
                        for (var j = 0; j < n; j++)
                        {
                            if (j != i)
                            {
                                var temp = A[k + j * m] / A[k + i * m];
                                A[k + j * m] = 0;

                                for (var h = k + 1; h < m; h++)
                                {
                                    A[h + j * m] -= temp * A[h + i * m];
                                    A[h + i * m] /= A[k + i * m];
                                }
                                A[k + i * m] = 1;
                            }
                        }
                        break;
                    }
                }
            }

            return A;
        }


        private struct LineRay
        {
            public Point3D Origin;
            public Vector3D Direction;

            public LineRay(Point3D origin, Vector3D direction)
            {
                Origin = origin;
                Direction = direction;
            }
        }
    }
}
