using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Meshes
{
   /// <summary>
   /// Represents a mesh that is generared by the rotating the specified sections around the axis that is defined with start and end position.
   /// </summary>
   public class LatheMesh3D : IMesh3D
   {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly Point3D _startPosition;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly Point3D _endPosition;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly LatheSection[] _sections;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly int _segments;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly bool _isStartPositionClosed;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly bool _isEndPositionClosed;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly bool _generateTextureCoordinates;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly double _startAngle;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly double _endAngle;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly bool _isMeshClosed;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private MeshGeometry3D _meshGeometry;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private bool? _createPolygonIndices;

      private Vector3D? _startAngleVector3D;

      /// <summary>
      /// Gets or sets a value that can turn on or off creation of polygon information in the created mesh.
      /// </summary>
      public bool? CreatePolygonIndices
      {
         get => _createPolygonIndices;
         set
         {
            if (_createPolygonIndices == value)
               return;

            _createPolygonIndices = value;
            _meshGeometry = null; // Reset and wait until the Geometry is requested again
         }
      }

      /// <summary>
      /// Gets or sets a vector in local coordinate system that defines the position of startAngle.
      /// </summary>
      public Vector3D? StartAngleVector3D { get => _startAngleVector3D; set { _startAngleVector3D = value; _meshGeometry = null; } }

      /// <summary>
      /// Gets the geometry that is created by the current definition.
      /// </summary>
      public MeshGeometry3D Geometry
      {
         get
         {
            if (_meshGeometry == null)
               CreateMeshGeometry();

            return _meshGeometry;
         }
      }


      /// <summary>
      /// Initalizes a new LatheMesh3D instance.
      /// </summary>
      /// <param name="startPosition">Postion of the start of the lathe axis.</param>
      /// <param name="endPosition">Postion of the end of the lathe axis.</param>
      /// <param name="sections">Sections that are going to be lathed around the lathe axis</param>
      /// <param name="segments">Number of lathe steps</param>
      /// <param name="isStartPositionClosed">Specifies if the start of the lathe section is closed.</param>
      /// <param name="isEndPositionClosed">Specifies if the end of the lathe section is closed.</param>
      /// <param name="generateTextureCoordinates">Specifies if the texture coordinates are generated for the edges of the rotated body.</param>
      /// <param name="startAngle">Start rotation angle around the lathe axis (in degrees).</param>
      /// <param name="endAngle">End rotation angle around the lathe axis (in degrees).</param>
      /// <param name="isMeshClosed">Specifies if the created mesh should me closed</param>
      public LatheMesh3D(Point3D startPosition, Point3D endPosition, LatheSection[] sections, int segments, bool isStartPositionClosed, bool isEndPositionClosed, bool generateTextureCoordinates, double startAngle, double endAngle, bool isMeshClosed)
              : this(startPosition, endPosition, sections, segments, isStartPositionClosed, isEndPositionClosed, generateTextureCoordinates)
      {
         // Normalize start and end angle
         if (startAngle > endAngle)
         {
            var tempAngle = endAngle;
            endAngle = startAngle;
            startAngle = tempAngle;
         }

         _startAngle = startAngle;
         _endAngle = endAngle;
         _isMeshClosed = isMeshClosed;
      }

      /// <summary>
      /// Initalizes a new LatheMesh3D instance.
      /// </summary>
      /// <param name="startPosition">Postion of the start of the lathe axis.</param>
      /// <param name="endPosition">Postion of the end of the lathe axis.</param>
      /// <param name="sections">Sections that are going to be lathed around the lathe axis</param>
      /// <param name="segments">Number of lathe steps</param>
      /// <param name="isStartPositionClosed">Specifies if the start of the lathe section is closed.</param>
      /// <param name="isEndPositionClosed">Specifies if the end of the lathe section is closed.</param>
      /// <param name="generateTextureCoordinates">Specifies if the texture coordinates are generated for the edges of the rotated body.</param>
      public LatheMesh3D(Point3D startPosition, Point3D endPosition, LatheSection[] sections, int segments, bool isStartPositionClosed, bool isEndPositionClosed, bool generateTextureCoordinates)
      {
         if (segments < 3)
            throw new ArgumentException("LatheMesh3D: Segments parameter must be at least 3", nameof(segments));

         if (sections == null || sections.Length == 0)
            throw new ArgumentException("LatheMesh3D: sections argument need to contain at least one item", nameof(sections));

         if (!isStartPositionClosed || !isEndPositionClosed)
         {
            if (sections.Length < 2)
               throw new ArgumentException("LatheMesh3D: if start and end are not closed, then sections argument need to contain at least two items", nameof(sections));
         }

         _startPosition = startPosition;
         _endPosition = endPosition;
         _sections = sections;
         _segments = segments;
         _isStartPositionClosed = isStartPositionClosed;
         _isEndPositionClosed = isEndPositionClosed;
         _generateTextureCoordinates = generateTextureCoordinates;

         // Angles are in degrees
         _startAngle = 0;
         _endAngle = 360;
         _isMeshClosed = true;
      }

      private void CreateMeshGeometry()
      {
         var lineVector = _endPosition - _startPosition;

         double startAngle = _startAngle;
         double endAngle = _endAngle;


         var segments = _segments;
         
         double[] sins, coss;
         
         bool isCircle = startAngle == 0 && endAngle == 360;

         if (isCircle)
         {
            // closed loop
            SinCosCache.GetSinCosTable(segments, out sins, out coss);
         }
         else
         {
            // The connection is not closed, so one additional vertex is needed for the end angle
            segments = segments + 1;
            sins = new double[segments];
            coss = new double[segments];

            // if startAngle and endAngle are not 0 and 360, then we create an open figure - from startAngle to endAngle

            var angleInRad = startAngle * Math.PI / 180.0;
            double slopeAngleInRad = (endAngle * Math.PI / 180.0 - angleInRad) / (segments - 1);

            for (int i = 0; i < segments; i++)
            {
               sins[i] = Math.Sin(angleInRad);
               coss[i] = Math.Cos(angleInRad);

               angleInRad += slopeAngleInRad;
            }
         }


         // When locating the sections we can use the _startAngleVector3D.
         // Then this vector defines the direction from which
         // the first lathe section will start.
         Vector3D xVector, zVector;
         if (_startAngleVector3D != null)
         {
            xVector = _startAngleVector3D.Value;
            xVector.Normalize();

            var yVector = lineVector;
            yVector.Normalize();

            zVector = Vector3D.CrossProduct(yVector, xVector);
         }
         else
         {
            MathUtils.GetPerpendicularVectors(lineVector, out xVector, out zVector);
         }

         // Help variables
         var v1x = xVector.X;
         var v1y = xVector.Y;
         var v1z = xVector.Z;
         var v2x = zVector.X;
         var v2y = zVector.Y;
         var v2z = zVector.Z;

         var positions = new List<Point3D>();
         var triangleIndices = new List<int>();
         var textureCoordinates = new List<Point>();
         var secondaryNormalPointIndices = new List<int>();

         if (_isStartPositionClosed)
         {
            // first we need to store center of the circle (if we do not use texture coordinates)
            if (_generateTextureCoordinates)
            {
               var circleVerticesCount = isCircle ? segments : segments - 1;

               for (var s = 0; s < circleVerticesCount; s++)
               {
                  positions.Add(_startPosition);

                  if (isCircle)
                     textureCoordinates.Add(new Point((s + 0.5) / segments, 0));
                  else
                     textureCoordinates.Add(new Point((s + 0.5) / (segments - 1), 0));
               }
            }
            else
            {
               positions.Add(_startPosition);
            }

            var offset = _sections[0].Offset;

            // Pre-calculate start of the numbers - to be used for each triangle bellow
            var sectionStartX = _startPosition.X + offset * lineVector.X;
            var sectionStartY = _startPosition.Y + offset * lineVector.Y;
            var sectionStartZ = _startPosition.Z + offset * lineVector.Z;

            var radius = _sections[0].Radius;

            // create close start
            for (var s = 0; s < segments; s++)
            {
               var sin = sins[s];
               var cos = coss[s];

               var x = sectionStartX + (cos * v1x - sin * v2x) * radius;
               var y = sectionStartY + (cos * v1y - sin * v2y) * radius;
               var z = sectionStartZ + (cos * v1z - sin * v2z) * radius;

               positions.Add(new Point3D(x, y, z));

               if (_generateTextureCoordinates)
               {
                  if (s < segments - 1)
                  {
                     if (isCircle)
                     {
                        if (s == 0)
                        {
                           // We need to connect mesh so that the first and last texture coordinates are close together
                           // in this case we can not also share the position vertex, but we need to add the vertex again
                           // and connect the triangle as the last triangle.
                           positions.Add(new Point3D(x, y, z));
                           textureCoordinates.Add(new Point(1, offset));
                           secondaryNormalPointIndices.Add(positions.Count - 1);
                        }

                        textureCoordinates.Add(new Point(s / (double)segments, offset));
                     }
                     else
                     {
                        textureCoordinates.Add(new Point(s / (double)(segments - 1), offset));
                     }
                  }
                  else
                  {
                     if (isCircle)
                        textureCoordinates.Add(new Point(1 - 1.0 / segments, offset));
                     else
                        textureCoordinates.Add(new Point(1, offset));
                  }
               }
            }

            if (_generateTextureCoordinates)
            {
               if (isCircle)
               {
                  // create closed loop
                  for (var s = 0; s < segments - 1; s++)
                  {
                     triangleIndices.Add(s);
                     triangleIndices.Add(segments + s + 1);
                     triangleIndices.Add(segments + s + 2);
                  }

                  triangleIndices.Add(segments - 1);
                  triangleIndices.Add(segments * 2);
                  triangleIndices.Add(segments);
               }
               else
               {
                  // create open start
                  for (var s = 0; s < segments - 1; s++)
                  {
                     triangleIndices.Add(s);
                     triangleIndices.Add(segments + s - 1);
                     triangleIndices.Add(segments + s);
                  }
               }
            }
            else
            {
               // create closed start
               for (var s = 1; s < segments; s++)
               {
                  triangleIndices.Add(0);
                  triangleIndices.Add(s);
                  triangleIndices.Add(s + 1);
               }

               // create closed loop
               if (isCircle)
               {
                  triangleIndices.Add(0);
                  triangleIndices.Add(segments);
                  triangleIndices.Add(1);
               }
            }
         }


         var sectionsCount = _sections.Length;

         int closedStartTriangleCount;
         if (_isStartPositionClosed && !_sections[0].IsSharpEdge)
            closedStartTriangleCount = 1;
         else
            closedStartTriangleCount = 0;


         if (_isEndPositionClosed && _sections[sectionsCount - 1].Radius == 0 && MathUtils.IsOne(_sections[sectionsCount - 1].Offset))
         {
            sectionsCount -= 1; // ignore the last section because it is enough when the last closing triangle is added
         }


         // Iterate outher sections
         for (var i = closedStartTriangleCount; i < sectionsCount; i++)
         {
            var offset = _sections[i].Offset;

            // Pre-calculate start of the numbers - to be used for each triangle bellow
            var sectionStartX = _startPosition.X + offset * lineVector.X;
            var sectionStartY = _startPosition.Y + offset * lineVector.Y;
            var sectionStartZ = _startPosition.Z + offset * lineVector.Z;

            var radius = _sections[i].Radius;

            var isSharpEdge = _sections[i].IsSharpEdge;

            for (var s = 0; s < segments; s++)
            {
               var sin = sins[s];
               var cos = coss[s];

               var x = sectionStartX + (cos * v1x - sin * v2x) * radius;
               var y = sectionStartY + (cos * v1y - sin * v2y) * radius;
               var z = sectionStartZ + (cos * v1z - sin * v2z) * radius;

               positions.Add(new Point3D(x, y, z));

               if (_generateTextureCoordinates)
               {
                  if (s < segments - 1)
                  {
                     if (isCircle)
                     {
                        if (s == 0)
                        {
                           // We need to connect mesh so that the first and last texture coordinates are close together
                           // in this case we can not also share the position vertex, but we need to add the vertex again
                           // and connect the triangle as the last triangle.
                           positions.Add(new Point3D(x, y, z));
                           textureCoordinates.Add(new Point(1, offset));
                           secondaryNormalPointIndices.Add(positions.Count - 1);
                        }

                        textureCoordinates.Add(new Point(s / (double)segments, offset));
                     }
                     else
                     {
                        textureCoordinates.Add(new Point(s / (double)(segments - 1), offset));
                     }
                  }
                  else
                  {
                     if (isCircle)
                        textureCoordinates.Add(new Point(1 - 1.0 / segments, offset));
                     else
                        textureCoordinates.Add(new Point(1, offset));
                  }
               }
            }

            // the first row has no previous row to connect to
            if (closedStartTriangleCount != 0 || i != 0)
            {
               var index1 = positions.Count - 2 * segments;
               var index2 = positions.Count - segments;

               if (_generateTextureCoordinates && isCircle)
                  index1--; // ignore additionally added vertex at the start of the row

               var t1 = index1;
               var t2 = index2;

               // close the tube between the last two rows
               for (var s = 1; s < segments; s++)
               {
                  triangleIndices.Add(t1 + 1);
                  triangleIndices.Add(t1);
                  triangleIndices.Add(t2);

                  triangleIndices.Add(t1 + 1);
                  triangleIndices.Add(t2);
                  triangleIndices.Add(t2 + 1);

                  t1++;
                  t2++;
               }

               if (isCircle)
               {
                  // close the connection
                  if (_generateTextureCoordinates)
                     index1--; // ignore additionally added vertex at the end of the row

                  triangleIndices.Add(index1);
                  triangleIndices.Add(t1);
                  triangleIndices.Add(t2);

                  triangleIndices.Add(index1);
                  triangleIndices.Add(t2);
                  triangleIndices.Add(t1 + 1);
               }

               if (isSharpEdge && radius > 0)
               {
                  // Create duplicate positions for sharp edges
                  var sectionStartIndex = positions.Count - segments;
                  var positionsInRow = segments;

                  if (_generateTextureCoordinates)
                  {
                     sectionStartIndex--; // First position in the last section is at the start + 1 (because we have two last points, but one position)
                     positionsInRow++; // We also have an additional last position
                  }

                  for (var s = 0; s < positionsInRow; s++)
                  {
                     positions.Add(positions[sectionStartIndex]);

                     if (_generateTextureCoordinates)
                        textureCoordinates.Add(textureCoordinates[sectionStartIndex]);

                     sectionStartIndex++;
                  }
               }
            }
         }

         // Close the end
         int endPointCount;
         if (_isEndPositionClosed)
         {
            endPointCount = positions.Count; // index of the first position of the closed end

            // first we need to store center of the circle (if we do not use texture coordinates)
            if (_generateTextureCoordinates)
            {
               var circleVerticesCount = isCircle ? segments : segments - 1;

               for (var i = 0; i < circleVerticesCount; i++)
               {
                  positions.Add(_endPosition);

                  if (isCircle)
                     textureCoordinates.Add(new Point((i + 0.5) / segments, 1));
                  else
                     textureCoordinates.Add(new Point((i + 0.5) / (segments - 1), 1));
               }
            }
            else
            {
               positions.Add(_endPosition);
            }

            // create close end
            if (_generateTextureCoordinates)
            {
               var sectionEndIndex = endPointCount - segments;

               for (var s = 0; s < segments - 1; s++)
               {
                  triangleIndices.Add(endPointCount + s);
                  triangleIndices.Add(sectionEndIndex + s + 1);
                  triangleIndices.Add(sectionEndIndex + s);
               }

               if (isCircle)
               {
                  triangleIndices.Add(endPointCount + segments - 1);
                  triangleIndices.Add(sectionEndIndex - 1);
                  triangleIndices.Add(sectionEndIndex + segments - 1);
               }
            }
            else
            {
               var firstPosotionIndex = endPointCount - segments;

               if (isCircle)
               {
                  for (var s = 0; s < segments - 1; s++)
                  {
                     triangleIndices.Add(endPointCount);
                     triangleIndices.Add(firstPosotionIndex + s + 1);
                     triangleIndices.Add(firstPosotionIndex + s);
                  }

                  triangleIndices.Add(endPointCount);
                  triangleIndices.Add(firstPosotionIndex);
                  triangleIndices.Add(firstPosotionIndex + segments - 1);
               }
               else
               {
                  for (var s = 0; s < segments - 1; s++)
                  {
                     triangleIndices.Add(endPointCount);
                     triangleIndices.Add(firstPosotionIndex + s + 1);
                     triangleIndices.Add(firstPosotionIndex + s);
                  }
               }
            }
         }

         int meshStartPosition = -1;

         // Closing the sides of the open mesh
         if (!isCircle && _isMeshClosed)
         {
            meshStartPosition = positions.Count;

            for (var i = 0; i < sectionsCount; i++)
            {
               var offset = _sections[i].Offset;

               // Pre-calculate start of the numbers - to be used for each triangle bellow
               var sectionStartX = _startPosition.X + offset * lineVector.X;
               var sectionStartY = _startPosition.Y + offset * lineVector.Y;
               var sectionStartZ = _startPosition.Z + offset * lineVector.Z;

               var radius = _sections[i].Radius;

               var firstPositionIndex = positions.Count;
               if (i == 0 && _isStartPositionClosed)
               {
                  positions.Add(_startPosition);

                  if (_generateTextureCoordinates)
                     textureCoordinates.Add(new Point(0.5, 0));

                  triangleIndices.Add(firstPositionIndex + 1);
                  triangleIndices.Add(firstPositionIndex);
                  triangleIndices.Add(firstPositionIndex + 2);

                  triangleIndices.Add(firstPositionIndex + 2);
                  triangleIndices.Add(firstPositionIndex);
                  triangleIndices.Add(firstPositionIndex + 3);

                  firstPositionIndex++;
               }

               {
                  // first position in section
                  var sin = sins[0];
                  var cos = coss[0];

                  var x = sectionStartX + (cos * v1x - sin * v2x) * radius;
                  var y = sectionStartY + (cos * v1y - sin * v2y) * radius;
                  var z = sectionStartZ + (cos * v1z - sin * v2z) * radius;

                  positions.Add(new Point3D(x, y, z));

                  if (_generateTextureCoordinates)
                     textureCoordinates.Add(new Point(1, offset));
               }

               // Position on the main line
               positions.Add(new Point3D(sectionStartX, sectionStartY, sectionStartZ));

               if (_generateTextureCoordinates)
                  textureCoordinates.Add(new Point(0.5, offset));

               {
                  // last position in section
                  var sin = sins[sins.Length - 1];
                  var cos = coss[sins.Length - 1];

                  var x = sectionStartX + (cos * v1x - sin * v2x) * radius;
                  var y = sectionStartY + (cos * v1y - sin * v2y) * radius;
                  var z = sectionStartZ + (cos * v1z - sin * v2z) * radius;

                  positions.Add(new Point3D(x, y, z));

                  if (_generateTextureCoordinates)
                     textureCoordinates.Add(new Point(0, offset));
               }


               // Close the connection betwwen two startes - but not for the first one
               if (i > 0)
               {
                  //for the top triangle
                  triangleIndices.Add(firstPositionIndex + 1);
                  triangleIndices.Add(firstPositionIndex);
                  triangleIndices.Add(firstPositionIndex - 2);

                  //for the bottom triangle
                  triangleIndices.Add(firstPositionIndex - 2);
                  triangleIndices.Add(firstPositionIndex);
                  triangleIndices.Add(firstPositionIndex - 3);


                  //for the top triangle
                  triangleIndices.Add(firstPositionIndex + 2);
                  triangleIndices.Add(firstPositionIndex + 1);
                  triangleIndices.Add(firstPositionIndex - 1);

                  //for the bottom triangle
                  triangleIndices.Add(firstPositionIndex - 1);
                  triangleIndices.Add(firstPositionIndex + 1);
                  triangleIndices.Add(firstPositionIndex - 2);
               }

               // Closing the end
               if (i == sectionsCount - 1 && _isEndPositionClosed)
               {
                  // center position in end
                  positions.Add(_endPosition);

                  if (_generateTextureCoordinates)
                     textureCoordinates.Add(new Point(0.5, 1));

                  triangleIndices.Add(firstPositionIndex);
                  triangleIndices.Add(firstPositionIndex + 1);
                  triangleIndices.Add(firstPositionIndex + 3);

                  triangleIndices.Add(firstPositionIndex + 1);
                  triangleIndices.Add(firstPositionIndex + 2);
                  triangleIndices.Add(firstPositionIndex + 3);
               }
            }
         }

         _meshGeometry = new MeshGeometry3D();
         _meshGeometry.Positions = new Point3DCollection(positions);
         _meshGeometry.TriangleIndices = new global::System.Windows.Media.Int32Collection(triangleIndices);

         if (textureCoordinates != null && textureCoordinates.Count > 0)
            _meshGeometry.TextureCoordinates = new global::System.Windows.Media.PointCollection(textureCoordinates);

         var normals = MeshUtils.CalculateNormals(_meshGeometry);

         // Fix the shared normals - we need to use both normals so the mesh will be smoothly connected.
         // Without this the normals at the 'join' position will be calculated as part of triangle in one direction.
         var normalFixCount = secondaryNormalPointIndices.Count;
         for (var i = 0; i < normalFixCount; i++)
         {
            var normalIndex = secondaryNormalPointIndices[i];

            var originalNormal = normals[normalIndex - 1];
            var secondNormal = normals[normalIndex];

            var newNormal = originalNormal + secondNormal;
            newNormal.Normalize();

            normals[normalIndex - 1] = newNormal;
            normals[normalIndex] = newNormal;
         }
         _meshGeometry.Normals = normals;




         var createPolygonIndices = this.CreatePolygonIndices ?? MeshUtils.CreatePolygonIndicesByDefault;
         if (createPolygonIndices)
         {
            var polygonIndices = new global::System.Windows.Media.Int32Collection();

            // Create polygon indices for the sections with sharp edges

            int prevTubeCircleStart;
            if (_isStartPositionClosed)
            {
               if (_generateTextureCoordinates)
               {
                  prevTubeCircleStart = isCircle ? segments + 1 : segments - 1;
               }
               else
               {
                  prevTubeCircleStart = 1;
               }
            }
            else
            {
               prevTubeCircleStart = 0;
            }

            var lastEndOrCapIndex = meshStartPosition + 2;


            for (var i = 0; i < sectionsCount; i++)
            {
               var segmentCountWithTexture = segments;

               if (_generateTextureCoordinates)
                  segmentCountWithTexture++;

               var isSharpEdge = _sections[i].IsSharpEdge;

               if (isSharpEdge)
               {
                  // A circle at the end of the tube
                  for (var s = 0; s < segments; s++)
                  {
                     polygonIndices.Add(prevTubeCircleStart + s);
                  }

                  if (!isCircle)
                  {
                     // Create a connection to start/end
                     polygonIndices.Add(lastEndOrCapIndex);
                     lastEndOrCapIndex += 3;
                  }

                  // Add the closing circle as the next one
                  polygonIndices.Add(prevTubeCircleStart);


                  // Move prevTubeCircleStart to the start of next inner cylinder
                  prevTubeCircleStart += segmentCountWithTexture;

                  if (!isCircle && _generateTextureCoordinates)
                     prevTubeCircleStart -= (i == 0 ? 2 : 1);
               }

               // Move prevTubeCircleStart to the start of next inner cylinder
               prevTubeCircleStart += segmentCountWithTexture;
            }

            if (polygonIndices.Count > 0)
               _meshGeometry.SetPolygonIndices(polygonIndices);
         }
      }
   }

   /// <summary>
   /// Defines a Section that was is going to be lathed to create LatheMesh3D
   /// </summary>
   public struct LatheSection
   {
      /// <summary>
      /// Offset of the section from the start - the value is between 0 and 1
      /// </summary>
      public double Offset;
      
      /// <summary>
      /// Radius of the lathe section
      /// </summary>
      public double Radius;

      /// <summary>
      /// When true then an additional vertices are added to create sharp edge for the verticaly fixed group of triangles.
      /// </summary>
      public bool IsSharpEdge;

      /// <summary>
      /// Initalizes a new LatheSection instance.
      /// </summary>
      /// <param name="offset">Offset of the section from the start - the value is between 0 and 1</param>
      /// <param name="radius">Radius of the lathe section</param>
      /// <param name="isSharpEdge">When true then an additional vertices are added to create sharp edge for the verticaly fixed group of triangles.</param>
      public LatheSection(double offset, double radius, bool isSharpEdge)
      {
         Offset = offset;
         Radius = radius;
         IsSharpEdge = isSharpEdge;
      }
   }
}
