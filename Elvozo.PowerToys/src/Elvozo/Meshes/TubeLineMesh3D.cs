using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using Elvozo;
using Elvozo.Common;
using Elvozo.Utilities;

namespace Elvozo.Meshes
{
    /// <summary>
    /// TubeLineMesh3D is an IMesh3D object that can generate a tubular line. The line has constant tube radius. 
    /// It is based on the LatheMesh3D with adition that the start and end positions do not need to be in level.<br />
    /// To create a more complex line that has changing radius or its shape in 3D space, use the PipeMesh3D object.
    /// </summary>
    public class TubeLineMesh3D : IMesh3D
    {
        private Point3D _startPosition, 
                        _endPosition;

        private double _radius;

        private int _segments;

        private MeshGeometry3D _geometry;

        private bool _generateTextureCoordinates,
                     _isStartPositionClosed,
                     _isEndPositionClosed;
        /// <summary>
        /// Geometry (of type MeshGeometry3D) that defines the 3D mesh.
        /// </summary>
        public MeshGeometry3D Geometry { get { if (_geometry == null) ReCreateGeometry(); return _geometry; } }

        /// <summary>
        /// Constructor
        /// <para>
        /// If both isStartPositionClosed and isEndPositionClosed is false then only the outer tube mesh is generated (there are no mesh caps)
        /// </para>
        /// </summary>
        /// <param name="startPosition">Point3D that specifies the position of line start.</param>
        /// <param name="endPosition">Point3D that specifies the position of line end.</param>
        /// <param name="radius">radius of the tube line.</param>
        /// <param name="segments">Number of mesh segments around the tube</param>
        /// <param name="generateTextureCoordinates">
        /// Define if texture coordinates are generated. The horizontal coordinate increases from the LatheSection.StartAngle to the LatheSection.EndAngle
        /// and the vertical coordinate (from the bottom to top) increases from the first section to the last.
        /// </param>
        /// <param name="isStartPositionClosed">true to close the tube at the start position</param>
        /// <param name="isEndPositionClosed">true to close the tube at the end position</param>
        public TubeLineMesh3D(Point3D startPosition, Point3D endPosition, double radius, int segments, bool generateTextureCoordinates, bool isStartPositionClosed = true, bool isEndPositionClosed = true)
        {
            if (segments < 3)
                throw new ArgumentException("segments must be at least 3", "segments");

            if (radius < 0)
                throw new ArgumentException("radius must be greater than zero", "radius");

            _startPosition = startPosition;
            _endPosition = endPosition;
            _radius = radius;
            _segments = segments;
            _generateTextureCoordinates = generateTextureCoordinates;
            _isStartPositionClosed = isStartPositionClosed;
            _isEndPositionClosed = isEndPositionClosed;
        }

        private void ReCreateGeometry()
        {
            var sections = new [] { new LatheSection(0, _radius, true), new LatheSection(1, _radius, true) };

            var latheMesh = new LatheMesh3D(_startPosition, _endPosition, sections, _segments, _isStartPositionClosed, _isEndPositionClosed, _generateTextureCoordinates);
            _geometry = latheMesh.Geometry;
        }
    }
}
