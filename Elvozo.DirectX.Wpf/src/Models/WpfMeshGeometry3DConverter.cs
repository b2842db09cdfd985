/*
 * Turns a WPF MeshGeometry3D into a MeshBase backed by immutable Direct3D 11 vertex and index
 * buffers. CreateMesh sizes a PositionNormalTexture array from the position count.
 * FillVertexBuffer copies positions into it, plus whatever normals and texture coordinates the
 * mesh supplies. CreateMesh then uploads that array and the triangle indices to the device. When
 * the mesh has no normals and calculateMissingNormals is set, normals are derived from the
 * triangles; without triangle indices the mesh is drawn as a triangle strip over all positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Models;
using Elvozo.DirectX.Utilities;
using Elvozo.Utilities;
using Vector3 = SharpDX.Vector3;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using Color = System.Windows.Media.Color;
using SharpDX;
using Media3D = System.Windows.Media.Media3D;
using SharpDX.DXGI;
using SharpDX.Direct3D11;
using Elvozo.DirectX.Logs;
using MeshUtils = Elvozo.DirectX.Utilities.MeshUtils;
using SharpDX.Direct3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Converts WPF MeshGeometry3D objects into MeshBase objects.
    /// </summary>
    public static class WpfMeshGeometry3DConverter
    {
        /// <summary>
        /// Source object passed to Log.Error, so the count-mismatch messages from FillVertexBuffer
        /// share one log source.
        /// </summary>
        private static readonly object _logSource = new object();

        /// <summary>
        /// Throws ArgumentNullException for a null meshGeometry; dxDevice must not be null because
        /// its Device and IsDebugDevice are read below.
        /// </summary>
        public static MeshBase CreateMesh(MeshGeometry3D meshGeometry, DXDevice dxDevice, bool calculateMissingNormals = true, string meshName = null)
        {
            if (meshGeometry == null)
                throw new ArgumentNullException("meshGeometry");

            int pointsCount = meshGeometry.Positions.Count;

            // One vertex per position; FillVertexBuffer writes positions and any matching normals
            // and texture coordinates into it.
            var vertexBufferArray = new PositionNormalTexture[pointsCount];
            FillVertexBuffer(vertexBufferArray, meshGeometry, calculateMissingNormals);

            int[] triangleIndicesArray;
            int triangleIndicesCount;

            var wpfTriangleIndices = meshGeometry.TriangleIndices;

            SharpDX.Direct3D11.Buffer indexBuffer;

            if (wpfTriangleIndices != null && wpfTriangleIndices.Count > 0)
            {
                triangleIndicesCount = wpfTriangleIndices.Count;
                // Example: 10 indices give 10 - 10 % 3 = 9, so the trailing index is left out of
                // IndexCount and out of the index buffer size.
                triangleIndicesCount = triangleIndicesCount - (triangleIndicesCount % 3); // Make sure that triangleIndicesCount is divisible by 3 (will drop partial triangle)
                triangleIndicesArray = wpfTriangleIndices.ToArray(pointsCount);
            }
            else
            {
                // With no indices, IndexCount becomes the position count; together with the null
                // index buffer below, this makes the mesh a TriangleStrip drawn over the vertices
                // in order.
                triangleIndicesArray    = null;
                triangleIndicesCount    = pointsCount;
            }
             
            
            // If wpfMeshGeometry does not have normals and calculateMissingNormals is true then calculate normals
            if ((meshGeometry.Normals == null || meshGeometry.Normals.Count == 0) && calculateMissingNormals && triangleIndicesArray != null)
            {
                // Normals are built from indices 0 to triangleIndicesCount, so a dropped partial
                // triangle does not affect them.
                Elvozo.DirectX.Utilities.MeshUtils.CalculateNormals(vertexBufferArray, triangleIndicesArray, 0, triangleIndicesCount, true);
            }


            var newMesh = new MeshBase(meshName);
            newMesh.InputLayoutType = InputLayoutType.PositionNormalTexture;

            var vertexBufferSize = PositionNormalTexture.SizeInBytes; // size of PositionNormalTexture in bytes
            // The byte size is stride times vertex count; immutable usage fixes the data at
            // creation, and the CPU cannot write it afterwards.
            var vertexBuffer = SharpDX.Direct3D11.Buffer.Create(dxDevice.Device, BindFlags.VertexBuffer, vertexBufferArray, vertexBufferSize * pointsCount, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, vertexBufferSize);
            newMesh.VertexBufferBindings = new VertexBufferBinding[] { new VertexBufferBinding(vertexBuffer, vertexBufferSize, 0) };

            if (triangleIndicesArray != null)
            {
                // The size is triangleIndicesCount * 4 bytes, e.g. 9 indices give 36 bytes, so
                // only whole triangles are covered.
                indexBuffer = SharpDX.Direct3D11.Buffer.Create(dxDevice.Device, BindFlags.IndexBuffer, triangleIndicesArray, triangleIndicesCount * sizeof(int), ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, sizeof(int));
            }
            else
            {
                indexBuffer = null;
            }


            // With an index buffer the mesh is a TriangleList of IndexCount indices; without one
            // it uses TriangleStrip.
            if (indexBuffer != null)
            {
                newMesh.IndexBuffer = indexBuffer;
                newMesh.PrimitiveTopology = PrimitiveTopology.TriangleList;
            }
            else
            {
                newMesh.IndexBuffer = null;
                newMesh.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            }

            newMesh.SubMeshes = null;
            newMesh.IndexCount = triangleIndicesCount;
            newMesh.VertexCount = vertexBufferArray.Length;


            // Debug names are attached only on a debug device, where they label the buffers in
            // graphics debugging tools.
            if (dxDevice.IsDebugDevice)
            {
                var debugName = meshName ?? "WpfMesh";

                if (vertexBuffer != null)
                    vertexBuffer.DebugName = debugName + "-VertexBuffer";

                if (indexBuffer != null)
                    indexBuffer.DebugName = debugName + "-IndexBuffer";
            }

            return newMesh;
        }


        // vertexBufferArray must be big enough to hold all position in the positionCollection
        public static void FillVertexBuffer(PositionNormalTexture[] vertexBufferArray, MeshGeometry3D meshGeometry, bool calculateMissingNormals = true)
        {
            // Throws ArgumentNullException for a null array or mesh; the array needs at least one
            // element per position.
            if (vertexBufferArray == null)
                throw new ArgumentNullException("vertexBufferArray");

            if (meshGeometry == null)
                throw new ArgumentNullException("meshGeometry");

            var wpfPositions          = meshGeometry.Positions;
            var wpfNormals            = meshGeometry.Normals;
            var wpfTextureCoordinates = meshGeometry.TextureCoordinates;
            var wpfTriangleIndices    = meshGeometry.TriangleIndices;


            IList<System.Windows.Media.Media3D.Vector3D> normalsList;
            IList<System.Windows.Point> textureCoordinatesList;


            //
            // Get points as IList<Point3D>
            //
            IList<System.Windows.Media.Media3D.Point3D> positionList = wpfPositions.AsGeneric();

            int pointsCount = positionList.Count;

            // A non-empty normals or texture coordinate collection whose length differs from the
            // positions is logged, and the method returns before writing anything. When called
            // from CreateMesh, the array is then uploaded as it was.
            if (wpfNormals != null && wpfNormals.Count != 0 && wpfNormals.Count != pointsCount)
            {
                Log.Error(_logSource, "wpfNormals.Count != positionsCount");
                return;
            }

            if (wpfTextureCoordinates != null && wpfTextureCoordinates.Count != 0 && wpfTextureCoordinates.Count != pointsCount)
            {
                Log.Error(_logSource, "wpfTextureCoordinates.Count != positionsCount");
                return;
            }

            // An empty collection ends up null here, so the fill variant chosen below copies only
            // data that exists.
            if (wpfNormals != null && wpfNormals.Count == pointsCount)
                normalsList = wpfNormals.AsGeneric();
            else
                normalsList = null;

            if (wpfTextureCoordinates != null && wpfTextureCoordinates.Count == pointsCount)
                textureCoordinatesList = wpfTextureCoordinates.AsGeneric();
            else
                textureCoordinatesList = null;


            // Four VertexUtils variants cover the combinations of normals and texture coordinates
            // being present or absent; positions are always copied.
            if (normalsList != null && textureCoordinatesList != null)
            {
                // Use fastest method
                VertexUtils.FillVertexBuffer(vertexBufferArray, positionList, normalsList, textureCoordinatesList);
            }
            else if (textureCoordinatesList != null)
            {
                VertexUtils.FillVertexBuffer_UV(vertexBufferArray, positionList, textureCoordinatesList);
            }
            else if (normalsList != null)
            {
                VertexUtils.FillVertexBuffer_Normals(vertexBufferArray, positionList, normalsList);
            }
            else
            {
                VertexUtils.FillVertexBuffer_Simple(vertexBufferArray, positionList);
            }


            // Normals are computed only when the mesh supplied none, and only after the fill above
            // has placed the positions. Indices are truncated to whole triangles, and without
            // indices no normals are computed here.
            if (normalsList == null & calculateMissingNormals)
            {
                int[] triangleIndicesArray;
                int triangleIndicesCount;
                if (wpfTriangleIndices != null && wpfTriangleIndices.Count > 0)
                {
                    triangleIndicesCount = wpfTriangleIndices.Count;
                    triangleIndicesCount = triangleIndicesCount - (triangleIndicesCount % 3); // Make sure that triangleIndicesCount is divisible by 3 (will drop partial triangle)
                    triangleIndicesArray = wpfTriangleIndices.ToArray(pointsCount);
                }
                else
                {
                    triangleIndicesCount    = 0;
                    triangleIndicesArray    = null;
                }

                if (triangleIndicesArray != null)
                    MeshUtils.CalculateNormals(vertexBufferArray, triangleIndicesArray, 0, triangleIndicesCount, true);
            }
        }
    }
}
