using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// Helper class with various methods that facilitate creation of contour lines.
    /// </summary>
    public class ContourLinesFactory
    {
        private int[] _triangleBuffer;
        private double[] _triangleValueBuffer;
        private List<Point3D>[] _contourLinePositions;
        private List<Point3D>[] _lineBuffer;
        private double[] _contourLinePositionValues;

        /// <summary>
        /// Constructor that takes the array with double values that will be used to create contour lines.
        /// </summary>
        /// <param name="contourLineValues">array with double values that will be used to create contour lines</param>
        /// <exception cref="ArgumentNullException">Thrown when contourLineValues is null.</exception>
        /// <exception cref="ArgumentException">Thrown when contourLineValues is an empty array.</exception>
        public ContourLinesFactory(double[] contourLineValues)
        {
            if (contourLineValues == null)
                throw new ArgumentNullException(nameof(contourLineValues));

            int count = contourLineValues.Length;

            if (count == 0)
                throw new ArgumentException("contourLineValues arrays is empty", nameof(contourLineValues));


            _contourLinePositionValues = contourLineValues;

            _contourLinePositions = new List<Point3D>[count];
            _lineBuffer = new List<Point3D>[count];

            for (int i = 0; i < count; i++)
            {
                _contourLinePositions[i] = new List<Point3D>();
                _lineBuffer[i] = new List<Point3D>(2);
            }


            _triangleBuffer = new int[3];
            _triangleValueBuffer = new double[3];
        }

        /// <summary>
        /// Creates contour lines for the triangles described by positions, triangleIndices and positionValues.
        /// </summary>
        /// <param name="positions">Point3D collection that defines 3D positions of the triangles</param>
        /// <param name="triangleIndices">Int32Collection with indices for the renderingTriangles (every 3 indices create one triangle)</param>
        /// <param name="positionValues">list of values for all positions</param>
        /// <returns>Point3DCollection with positions of all contour lines (every 2 positions define one line segment)</returns>
        public Point3DCollection CreateContourLinePositions(Point3DCollection positions, Int32Collection triangleIndices, IList<double> positionValues)
        {
            var lineStarts = new Point3DCollection();

            AddContourLinePositions(positions, triangleIndices, positionValues, lineStarts);

            return lineStarts;
        }

        /// <summary>
        /// Add new contour lines to the contourLinePositions for the triangles described by positions, triangleIndices and positionValues.
        /// </summary>
        /// <param name="positions">Point3D collection that defines 3D positions of the triangles</param>
        /// <param name="triangleIndices">Int32Collection with indices for the renderingTriangles (every 3 indices create one triangle)</param>
        /// <param name="positionValues">list of values for all positions</param>
        /// <param name="contourLinePositions">output Point3DCollection all all contour line positions</param>
        public void AddContourLinePositions(Point3DCollection positions, Int32Collection triangleIndices, IList<double> positionValues, Point3DCollection contourLinePositions)
        {
            var triangleBuffer = _triangleBuffer;
            var triangleValueBuffer = _triangleValueBuffer;
            var contourLinePositionValues = _contourLinePositionValues;
            var numberOfContourLines = contourLinePositionValues.Length;

            int trianglesCount = triangleIndices.Count - (triangleIndices.Count % 3); // we can have less triangleIndices than 3 * positions.Count
            for (int triangleIndex = 0; triangleIndex < trianglesCount; triangleIndex += 3)
            {
                // copy position indices for one triangle and get values at positions
                for (int v = 0; v < 3; v++)
                {
                    var positionIndex = triangleIndices[triangleIndex + v];
                    triangleBuffer[v] = positionIndex;
                    triangleValueBuffer[v] = positionValues[positionIndex];
                }

                int positionCount = 0;


                // loop through the edges of the triangle
                for (int current = 0; current < 3; current++)
                {
                    var lowerIndex = current;
                    var greaterIndex = (current + 1) % 3;

                    // lower / upper values for the edge
                    var lowerValue = triangleValueBuffer[lowerIndex];
                    var greaterValue = triangleValueBuffer[greaterIndex];

                    if (greaterValue < lowerValue)
                    {
                        // swap values
                        var t = lowerValue;
                        lowerValue = greaterValue;
                        greaterValue = t;

                        var x = lowerIndex;
                        lowerIndex = greaterIndex;
                        greaterIndex = x;
                    }

                    for (int lineIndex = 0; lineIndex < numberOfContourLines; lineIndex++)
                    {
                        var contourValue = contourLinePositionValues[lineIndex];

                        // check if edge spans over contour values
                        if (lowerValue <= contourValue && contourValue < greaterValue)
                        {
                            var valRng = greaterValue - lowerValue;

                            // calculate relative edge's length where the intersection is
                            double relativeLength;
                            if (-0.000000001 < valRng && valRng < 0.000000001)
                            {
                                relativeLength = 0.0;
                            }
                            else
                            {
                                relativeLength = (contourValue - lowerValue) / (greaterValue - lowerValue);
                            }

                            // calculate intersection point from the edge and the γ-contour line
                            var p1 = positions[triangleBuffer[lowerIndex]];
                            var p2 = positions[triangleBuffer[greaterIndex]];

                            var p3 = p1 + relativeLength * (p2 - p1);

                            // save intersection point in contour line's buffer
                            _lineBuffer[lineIndex].Add(p3);

                            positionCount++;
                        }
                    }
                }


                // if the renderingTriangle produces any line, store it to the 'contourLinePositions'
                if (positionCount != 0)
                {
                    for (int c = 0; c < numberOfContourLines; c++)
                    {
                        var currentLineBufferCount = _lineBuffer[c].Count;

                        if (currentLineBufferCount > 0)
                        {
                            if (currentLineBufferCount == 2)
                            {
                                var p1 = _lineBuffer[c][0];
                                var p2 = _lineBuffer[c][1];

                                // check if both points are at the same location
                                if (p1 != p2)
                                {
                                    contourLinePositions.Add(p1);
                                    contourLinePositions.Add(p2);
                                }
                            }

                            // remember to clear buffer
                            _lineBuffer[c].Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates an array of contour lines for the triangles described by positions, triangleIndices and positionValues.
        /// </summary>
        /// <param name="positions">Point3D collection that defines 3D positions of the triangles</param>
        /// <param name="triangleIndices">Int32Collection with indices for the renderingTriangles (every 3 indices create one triangle)</param>
        /// <param name="positionValues">list of values for all positions</param>
        /// <returns>the array of Point3DCollection that define positions of contour lines (order of values and positions of contour lines is the same as in the contourLineValues array that is passed in constructor)</returns>
        public Point3DCollection[] CreateMultiContourLinePositions(Point3DCollection positions, Int32Collection triangleIndices, IList<double> positionValues)
        {
            var lineStarts = new Point3DCollection[_contourLinePositionValues.Length];

            for (int i = 0; i < _contourLinePositionValues.Length; i++)
            {
                lineStarts[i] = new Point3DCollection();
            }

            AddContourLinePositions(positions, triangleIndices, positionValues, lineStarts);

            return lineStarts;
        }

        /// <summary>
        /// Add new contour lines to the contourLinePositions for the triangles described by positions, triangleIndices and positionValues.
        /// </summary>
        /// <param name="positions">Point3D collection that defines 3D positions of the triangles</param>
        /// <param name="triangleIndices">Int32Collection with indices for the renderingTriangles (every 3 indices create one triangle)</param>
        /// <param name="positionValues">list of values for all positions</param>
        /// <param name="contourLinePositions">output array of Point3DCollection with contour line positions for each contour value</param>
        /// <exception cref="ArgumentException">Thrown when length of the contourLinePositions array is different than _contourLinePositionValues array.</exception>
        public void AddContourLinePositions(Point3DCollection positions, Int32Collection triangleIndices, IList<double> positionValues, Point3DCollection[] contourLinePositions)
        {
            if (contourLinePositions.Length != _contourLinePositionValues.Length)
                throw new ArgumentException("contourLinePositions array must have the length " + _contourLinePositionValues.Length);

            var triangleBuffer = _triangleBuffer;
            var triangleValueBuffer = _triangleValueBuffer;
            var contourLinePositionValues = _contourLinePositionValues;
            var numberOfContourLines = contourLinePositionValues.Length;

            int trianglesCount = triangleIndices.Count - (triangleIndices.Count % 3); // we can have less triangleIndices than 3 * positions.Count
            for (int triangleIndex = 0; triangleIndex < trianglesCount; triangleIndex += 3)
            {
                // copy position indices for one triangle and get values at positions
                for (int v = 0; v < 3; v++)
                {
                    var positionIndex = triangleIndices[triangleIndex + v];
                    triangleBuffer[v] = positionIndex;
                    triangleValueBuffer[v] = positionValues[positionIndex];
                }

                int positionCount = 0;


                // loop through the edges of the triangle
                for (int current = 0; current < 3; current++)
                {
                    var lowerIndex = current;
                    var greaterIndex = (current + 1) % 3;

                    // lower / upper values for the edge
                    var lowerValue = triangleValueBuffer[lowerIndex];
                    var greaterValue = triangleValueBuffer[greaterIndex];

                    if (greaterValue < lowerValue)
                    {
                        // swap values
                        var t = lowerValue;
                        lowerValue = greaterValue;
                        greaterValue = t;

                        var x = lowerIndex;
                        lowerIndex = greaterIndex;
                        greaterIndex = x;
                    }

                    for (int lineIndex = 0; lineIndex < numberOfContourLines; lineIndex++)
                    {
                        var contourValue = contourLinePositionValues[lineIndex];

                        // check if edge spans over contour values
                        if (lowerValue <= contourValue && contourValue < greaterValue)
                        {
                            var valRng = greaterValue - lowerValue;

                            // calculate relative edge's length where the intersection is
                            double relativeLength;
                            if (-0.000000001 < valRng && valRng < 0.000000001)
                            {
                                relativeLength = 0.0;
                            }
                            else
                            {
                                relativeLength = (contourValue - lowerValue) / (greaterValue - lowerValue);
                            }

                            // calculate intersection point from the edge and the γ-contour line
                            var p1 = positions[triangleBuffer[lowerIndex]];
                            var p2 = positions[triangleBuffer[greaterIndex]];

                            var p3 = p1 + relativeLength * (p2 - p1);

                            // save intersection point in contour line's buffer
                            _lineBuffer[lineIndex].Add(p3);

                            positionCount++;
                        }
                    }
                }


                // if the renderingTriangle produces any line, store it to the 'contourLinePositions'
                if (positionCount != 0)
                {
                    for (int c = 0; c < numberOfContourLines; c++)
                    {
                        var currentLineBufferCount = _lineBuffer[c].Count;

                        if (currentLineBufferCount > 0)
                        {
                            if (currentLineBufferCount == 2)
                            {
                                var p1 = _lineBuffer[c][0];
                                var p2 = _lineBuffer[c][1];

                                // check if both points are at the same location
                                if (p1 != p2)
                                {
                                    if (contourLinePositions[c] == null)
                                        contourLinePositions[c] = new Point3DCollection();

                                    contourLinePositions[c].Add(p1);
                                    contourLinePositions[c].Add(p2);
                                }
                            }

                            // remember to clear buffer
                            _lineBuffer[c].Clear();
                        }
                    }
                }
            }
        }
    }
}
