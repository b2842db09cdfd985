using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Utilities;

namespace Elvozo.Meshes
{
   /// <summary>
   /// Mesh3DFactory is helper class that contains methods to create extruded meshes.
   /// </summary>
   public static class Mesh3DFactory
   {
      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions
      /// </summary>
      /// <param name="positions">shape positions</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <param name="modelOffset">offset that will be added the to created model</param>
      /// <param name="extrudeVector">extrude vector</param>
      /// <param name="addBottomTriangles">should the generated mesh have the bottom</param>
      /// <param name="addTopTriangles">should the generated mesh have the top</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
         IList<Point> positions,
         bool isSmooth, Vector3D modelOffset,
         Vector3D extrudeVector,
         bool addBottomTriangles = true, bool addTopTriangles = true)
      {
         Vector3D shapeYVector = Constants.YAxis;

         // Test if we are using extrudeVector and shapeYVector are in direct line when vector product is zero or close to zero
         if (Vector3D.CrossProduct(extrudeVector, shapeYVector).LengthSquared < 0.001)
         {
            // Create new shapeYVector
            shapeYVector = new Vector3D(0, 0, -1);
         }

         return CreateExtrudedMeshGeometry(positions, isSmooth, modelOffset, extrudeVector, shapeYVector, ExtrudeTextureCoordinatesGenerationType.Cylindrical, addBottomTriangles, addTopTriangles);
      }


      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions
      /// </summary>
      /// <param name="positions">shape positions</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <param name="modelOffset">offset that will be added the to created model</param>
      /// <param name="extrudeVector">extrude vector</param>
      /// <param name="shapeYVector">vector that is used as shape Y-axis</param>
      /// <param name="textureCoordinatesGenerationType">type of texture generation method</param>
      /// <param name="addBottomTriangles">should the generated mesh have the bottom</param>
      /// <param name="addTopTriangles">should the generated mesh have the top</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
         IList<Point> positions,
         bool isSmooth, Vector3D modelOffset,
         Vector3D extrudeVector, Vector3D shapeYVector,
         ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
         bool addBottomTriangles = true, bool addTopTriangles = true)
      {
         var triangulator = new Triangulator(positions);
         var triangleIndices = triangulator.CreateTriangleIndices();

         if (triangleIndices == null)
            return null;

         var flipNormals = !triangulator.IsClockwise; // instead of FlipTriangleIndices we can set flipNormals to true

         return CreateExtrudedMeshGeometry(positions, triangleIndices,
            isSmooth, flipNormals,
            modelOffset, extrudeVector, shapeYVector, textureCoordinatesGenerationType,
            addBottomTriangles, addTopTriangles);
      }


      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions
      /// </summary>
      /// <param name="positions">shape positions</param>
      /// <param name="triangleIndices">trianlge indices for positions</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <param name="flipNormals">flipNormals</param>
      /// <param name="modelOffset">offset that will be added the to created model</param>
      /// <param name="extrudeVector">extrude vector</param>
      /// <param name="addBottomTriangles">should the generated mesh have the bottom</param>
      /// <param name="addTopTriangles">should the generated mesh have the top</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
         IList<Point> positions, IList<int> triangleIndices,
         bool isSmooth, bool flipNormals, Vector3D modelOffset,
         Vector3D extrudeVector,
         bool addBottomTriangles = true, bool addTopTriangles = true)
      {
         return CreateExtrudedMeshGeometry(positions, triangleIndices,
            isSmooth, flipNormals,
            modelOffset, extrudeVector, new Vector3D(0, 1, 0), ExtrudeTextureCoordinatesGenerationType.Cylindrical,
            addBottomTriangles, addTopTriangles);
      }

      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions
      /// </summary>
      /// <param name="positions">shape positions</param>
      /// <param name="triangleIndices">trianlge indices for positions</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <param name="flipNormals">flipNormals</param>
      /// <param name="modelOffset">offset that will be added the to created model</param>
      /// <param name="extrudeVector">extrude vector</param>
      /// <param name="shapeYVector">vector that is used as shape Y-axis</param>
      /// <param name="textureCoordinatesGenerationType">type of texture generation method</param>
      /// <param name="addBottomTriangles">should the generated mesh have the bottom</param>
      /// <param name="addTopTriangles">should the generated mesh have the top</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
          IList<Point> positions, IList<int> triangleIndices,
          bool isSmooth, bool flipNormals, Vector3D modelOffset,
          Vector3D extrudeVector, Vector3D shapeYVector,
          ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
          bool addBottomTriangles = true, bool addTopTriangles = true)
      {
         var generator = new ExtrudeGeometryBuilder(positions, triangleIndices, shapeYVector, isSmooth, flipNormals);
         return generator.CreateExtrudedGeometry(modelOffset, extrudeVector, textureCoordinatesGenerationType, addBottomTriangles, addTopTriangles);
      }


      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions
      /// </summary>
      /// <param name="shapePositions">positions that describte the 2D shape that is going to be extrudedalong the extrude3DPoints</param>
      /// <param name="extrudePathPositions">centerline of the extrued mesh</param>
      /// <param name="shapeYVector3D">vector that is used as shape Y axis (used to generate texture coordinates)</param>
      /// <param name="isClosed">specifies if the generated mesh should be closed (cap the end positions)</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
          IList<Point> shapePositions,
          IList<Point3D> extrudePathPositions,
          Vector3D shapeYVector3D,
          bool isClosed = true,
          bool isSmooth = false)
      {
         var triangulator = new Triangulator(shapePositions);
         var triangleIndices = triangulator.CreateTriangleIndices();

         bool flipNormals = triangulator.IsClockwise;

         return CreateExtrudedMeshGeometry(shapePositions, triangleIndices, extrudePathPositions, shapeYVector3D, isClosed, isSmooth, flipNormals, preserveShapeSizeAtJunctions: false, preserveShapeYVector: false);
      }


      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions
      /// </summary>
      /// <param name="shapePositions">positions that describte the 2D shape that is going to be extrudedalong the extrude3DPoints</param>
      /// <param name="shapeTriangleIndices">triangle indices for the positions</param>
      /// <param name="extrudePathPositions">centerline of the extrued mesh</param>
      /// <param name="shapeYVector3D">vector that is used as shape Y axis (used to generate texture coordinates)</param>
      /// <param name="isClosed">specifies if the generated mesh should be closed (cap the end positions)</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <param name="flipNormals">should the normal vectors be flipped</param>
      /// <param name="preserveShapeSizeAtJunctions">a value that indicates if the path size at positions where extrudePathPositions are connected are preserved</param>
      /// <param name="preserveShapeYVector">A value that indicates if shapeYVector3D should be kept the same or shapeYVector3D is only points towards next path position.</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
          IList<Point> shapePositions,
          IList<int> shapeTriangleIndices,
          IList<Point3D> extrudePathPositions,
          Vector3D shapeYVector3D,
          bool isClosed = true,
          bool isSmooth = false,
          bool flipNormals = false,
          bool preserveShapeSizeAtJunctions = false,
          bool preserveShapeYVector = false)
      {
         var generator = new ExtrudeGeometryBuilder(shapePositions, shapeTriangleIndices, shapeYVector3D, isSmooth, flipNormals);
         return generator.CreatePathExtrusion(extrudePathPositions, isClosed, preserveShapeSizeAtJunctions, preserveShapeYVector);
      }


      /// <summary>
      /// CreateExtrudedMeshGeometry method creates a new MeshGeometry3D by extruding the specified positions.
      /// </summary>
      /// <param name="triangulatedPositions">positions for the shape poligon - this can contain several triangle connected together</param>
      /// <param name="triangulatedIndices">triangle indices for triangulatedPositions</param>
      /// <param name="allPolygons">array of all shape polygons that were used to create triangulatedPositions</param>
      /// <param name="isSmooth">is shape is smooth</param>
      /// <param name="isYAxisUp">should shape Y axis be turned up</param>
      /// <param name="flipNormals">should the normal vectors be flipped</param>
      /// <param name="modelOffset">offset that will be added the to created model</param>
      /// <param name="extrudeVector">extrude vector</param>
      /// <param name="meshXVector">vector that is used as X axis</param>
      /// <param name="meshYVector">vector that is used as Y axis</param>
      /// <param name="textureCoordinatesGenerationType">type of texture generation method</param>
      /// <param name="addBottomTriangles">should the generated mesh have the bottom</param>
      /// <param name="addTopTriangles">should the generated mesh have the top</param>
      /// <returns>MeshGeometry3D with extruded positions</returns>
      public static MeshGeometry3D CreateExtrudedMeshGeometry(
          IList<Point> triangulatedPositions,
          IList<int> triangulatedIndices,
          global::System.Windows.Media.PointCollection[] allPolygons,
          bool isSmooth, bool isYAxisUp, bool flipNormals,
          Vector3D modelOffset,
          Vector3D extrudeVector,
          Vector3D meshXVector,
          Vector3D meshYVector,
          ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
          bool addBottomTriangles = true, bool addTopTriangles = true)
      {
         var points = triangulatedPositions as Point[];

         if (points == null)
         {
            points = new Point[triangulatedPositions.Count];
            for (var i = 0; i < triangulatedPositions.Count; i++)
            {
               points[i] = new Point(triangulatedPositions[i].X, triangulatedPositions[i].Y);
            }
         }

         var generator = new ExtrudeGeometryBuilder(points, triangulatedIndices, meshYVector, isSmooth, !flipNormals);

         generator.StartNormal = meshXVector;

         if (allPolygons != null)
         {
            // We need to flip polygons in case flipNormals is false
            if (!flipNormals)
            {
               for (int i = 0; i < allPolygons.Length; i++)
               {
                  allPolygons[i] = PointGeometry.CopyReversed(allPolygons[i]);
               }
            }


            if (!isYAxisUp)
            {
               allPolygons = PointGeometry.FlipYCopy(allPolygons);
            }

            generator.Holes = allPolygons;
         }

         return generator.CreateExtrudedGeometry(modelOffset, extrudeVector,
            textureCoordinatesGenerationType, addBottomTriangles, addTopTriangles);
      }
   }
}
