/*
 * Reorders a triangle list by how far each triangle's center lies from a camera position. Each
 * constructor reduces the mesh to one center per triangle, the average of its three vertex
 * positions, and keeps a reference to the caller's index array. Transform can move those centers
 * by a matrix into a second array, which SortByCameraDistance then reads instead of the original
 * centers. SortByCameraDistance ranks the triangles through SortUtility.SortDescending and, when
 * that reports a change or on the first call, rewrites SortedIndicesArray by copying each
 * triangle's three indices in the ranked order.
 */
using System;
using SharpDX;

namespace Elvozo.DirectX
{
    public class MeshTrianglesSorter
    {
        /// <summary>
        /// Centers are formed by multiplying the coordinate sum by this constant rather than
        /// dividing by 3.
        /// </summary>
        const float ToOneThird = 1.0f / 3.0f;

        /// <summary>
        /// The caller's array itself, not a copy; centers are computed once in the constructor, so
        /// later edits to it change the indices written by sorting but not the distances used.
        /// </summary>
        private readonly int[] _indicesArray;
        private readonly Vector3[] _trianglesCenterPositions;
        /// <summary>
        /// Parallel scratch arrays with one slot per triangle; the index array starts as 0, 1, 2, …
        /// and keeps whatever order the previous sort left in it.
        /// </summary>
        private readonly float[] _helperDistanceArray;
        private readonly int[] _helperIndicesArray;

        /// <summary>
        /// Forces SortedIndicesArray to be filled on the first sort even when the sorter reports no
        /// change.
        /// </summary>
        private bool _isFirstSorting;

        private Matrix _transformMatrix;
        /// <summary>
        /// Null while the transform is the identity, in which case sorting reads
        /// _trianglesCenterPositions directly.
        /// </summary>
        private Vector3[] _transformedTrianglesCenterPositions;

        /// <summary>
        /// The same array instance is overwritten on each rebuild; its length equals the input
        /// index count, so indices past the last full triangle stay zero.
        /// </summary>
        private int[] _sortedIndicesArray;
        public int[] SortedIndicesArray
        {
            get { return _sortedIndicesArray; }
            private set { _sortedIndicesArray = value; }
        }

        public Matrix TransformMatrix
        {
            get { return _transformMatrix; }
        }

        /// <summary>
        /// Vertex indices are not range-checked; one past the end of vertexBufferArray throws
        /// IndexOutOfRangeException from the array access.
        /// </summary>
        public MeshTrianglesSorter(PositionNormalTexture[] vertexBufferArray, int[] indicesArray)
        {
            if (vertexBufferArray == null)
                throw new ArgumentNullException("vertexBufferArray");

            if (indicesArray == null)
                throw new ArgumentNullException("indicesArray");

            _indicesArray = indicesArray;


            // First calculate the array with center positions of each triangle
            int trianglesCount = indicesArray.Length / 3;

            var trianglesCenterPositions = new Vector3[trianglesCount];


            const float oneThird = ToOneThird;

            // Only whole triangles are read: 7 indices give trianglesCount 2 and length 6, and the
            // seventh index is ignored.
            int length = trianglesCount * 3;

            int triangleIndex = 0;

            for (int i = 0; i < length; i += 3)
            {
                int vertIndex1 = indicesArray[i + 0];
                int vertIndex2 = indicesArray[i + 1];
                int vertIndex3 = indicesArray[i + 2];

                var p1 = vertexBufferArray[vertIndex1].Position;
                var p2 = vertexBufferArray[vertIndex2].Position;
                var p3 = vertexBufferArray[vertIndex3].Position;

                // Example: positions (0,0,0), (3,0,0) and (0,3,0) sum to (3,3,0), and times one
                // third give the center (1,1,0).
                trianglesCenterPositions[triangleIndex] = new Vector3((p1.X + p2.X + p3.X) * oneThird,
                                                                      (p1.Y + p2.Y + p3.Y) * oneThird,
                                                                      (p1.Z + p2.Z + p3.Z) * oneThird);
                triangleIndex++;
            }

            _trianglesCenterPositions = trianglesCenterPositions;

            SortedIndicesArray = new int[indicesArray.Length];
            _isFirstSorting = true;

            _helperDistanceArray = new float[trianglesCount];
            _helperIndicesArray = new int[trianglesCount];
            for (int i = 0; i < trianglesCount; i++)
            {
                _helperIndicesArray[i] = i;
            }

            // Matches the untransformed centers, so a first Transform(Matrix.Identity) returns at
            // once without allocating.
            _transformMatrix = Matrix.Identity;
        }

        /// <summary>
        /// Same steps as the first constructor, reading Position from each PositionNormal vertex.
        /// </summary>
        public MeshTrianglesSorter(PositionNormal[] vertexBufferArray, int[] indicesArray)
        {
            if (vertexBufferArray == null)
                throw new ArgumentNullException("vertexBufferArray");

            if (indicesArray == null)
                throw new ArgumentNullException("indicesArray");

            _indicesArray = indicesArray;


            // First calculate the array with center positions of each triangle
            int trianglesCount = indicesArray.Length / 3;

            var trianglesCenterPositions = new Vector3[trianglesCount];


            const float oneThird = ToOneThird;

            int length = trianglesCount * 3;

            int triangleIndex = 0;

            for (int i = 0; i < length; i += 3)
            {
                int vertIndex1 = indicesArray[i + 0];
                int vertIndex2 = indicesArray[i + 1];
                int vertIndex3 = indicesArray[i + 2];

                var p1 = vertexBufferArray[vertIndex1].Position;
                var p2 = vertexBufferArray[vertIndex2].Position;
                var p3 = vertexBufferArray[vertIndex3].Position;

                trianglesCenterPositions[triangleIndex] = new Vector3((p1.X + p2.X + p3.X) * oneThird,
                                                                      (p1.Y + p2.Y + p3.Y) * oneThird,
                                                                      (p1.Z + p2.Z + p3.Z) * oneThird);
                triangleIndex++;
            }

            _trianglesCenterPositions = trianglesCenterPositions;

            SortedIndicesArray = new int[indicesArray.Length];
            _isFirstSorting = true;

            _helperDistanceArray = new float[trianglesCount];
            _helperIndicesArray = new int[trianglesCount];
            for (int i = 0; i < trianglesCount; i++)
            {
                _helperIndicesArray[i] = i;
            }

            _transformMatrix = Matrix.Identity;
        }




        /// <summary>
        /// Same steps, with the array holding the positions directly.
        /// </summary>
        public MeshTrianglesSorter(Vector3[] vertexBufferArray, int[] indicesArray)
        {
            if (vertexBufferArray == null)
                throw new ArgumentNullException("vertexBufferArray");

            if (indicesArray == null)
                throw new ArgumentNullException("indicesArray");

            _indicesArray = indicesArray;


            // First calculate the array with center positions of each triangle
            int trianglesCount = indicesArray.Length / 3;

            var trianglesCenterPositions = new Vector3[trianglesCount];


            const float oneThird = ToOneThird;

            int length = trianglesCount * 3;

            int triangleIndex = 0;

            for (int i = 0; i < length; i += 3)
            {
                int vertIndex1 = indicesArray[i + 0];
                int vertIndex2 = indicesArray[i + 1];
                int vertIndex3 = indicesArray[i + 2];

                Vector3 p1 = vertexBufferArray[vertIndex1];
                Vector3 p2 = vertexBufferArray[vertIndex2];
                Vector3 p3 = vertexBufferArray[vertIndex3];

                trianglesCenterPositions[triangleIndex] = new Vector3((p1.X + p2.X + p3.X) * oneThird,
                                                                      (p1.Y + p2.Y + p3.Y) * oneThird,
                                                                      (p1.Z + p2.Z + p3.Z) * oneThird);
                triangleIndex++;
            }

            _trianglesCenterPositions = trianglesCenterPositions;

            SortedIndicesArray = new int[indicesArray.Length];
            _isFirstSorting = true;

            _helperDistanceArray = new float[trianglesCount];
            _helperIndicesArray = new int[trianglesCount];
            for (int i = 0; i < trianglesCount; i++)
            {
                _helperIndicesArray[i] = i;
            }

            _transformMatrix = Matrix.Identity;
        }





        public void Transform(Matrix transformMatrix)
        {
            // An unchanged matrix leaves the transformed centers as they are, so a call every
            // frame costs only this comparison.
            if (_transformMatrix == transformMatrix)
                return;
            
            _transformMatrix = transformMatrix;


            if (transformMatrix.IsIdentity)
            {
                // Dropping the array makes SortByCameraDistance fall back to the untransformed
                // centers; a later non-identity matrix allocates a new one.
                _transformedTrianglesCenterPositions = null;
                return;
            }


            int trianglesCount = _trianglesCenterPositions.Length;

            if (_transformedTrianglesCenterPositions == null)
                _transformedTrianglesCenterPositions = new Vector3[trianglesCount];

            for (int i = 0; i < trianglesCount; i++)
            {
                // Each transform starts from the original centers, not the previous transformed
                // ones, so successive matrices do not accumulate.
                Vector3.Transform(ref _trianglesCenterPositions[i], ref transformMatrix, out _transformedTrianglesCenterPositions[i]);
           }
        }


        /// <summary>
        /// The camera position must be in the same space as the centers read, that is after any
        /// matrix given to Transform.
        /// </summary>
        public bool SortByCameraDistance(Vector3 cameraPosition, bool checkIfAlreadySorted = true)
        {
            int trianglesCount = _trianglesCenterPositions.Length;

            float cameraX = cameraPosition.X;
            float cameraY = cameraPosition.Y;
            float cameraZ = cameraPosition.Z;


            Vector3[] trianglesPositionToTransform = _transformedTrianglesCenterPositions != null ? _transformedTrianglesCenterPositions : _trianglesCenterPositions;

            float trianglePositionX, trianglePositionY, trianglePositionZ;
            float xDist, yDist, zDist;

            for (int i = 0; i < trianglesCount; i++)
            {
                var trianglePosition = trianglesPositionToTransform[i];

                trianglePositionX = trianglePosition.X;
                trianglePositionY = trianglePosition.Y;
                trianglePositionZ = trianglePosition.Z;

                xDist = cameraX - trianglePositionX;
                yDist = cameraY - trianglePositionY;
                zDist = cameraZ - trianglePositionZ;

                // Squared distance skips a square root and ranks the same way as true distance;
                // camera (0,0,5) and center (1,1,0) give 1 + 1 + 25 = 27.
                _helperDistanceArray[i] = xDist * xDist + yDist * yDist + zDist * zDist;
            }



            // The returned flag alone, besides the first-call flag, decides whether the output
            // must be rebuilt.
            bool hasChanged = SortUtility.SortDescending(_helperDistanceArray, _helperIndicesArray, trianglesCount, checkIfAlreadySorted);

            if (hasChanged || _isFirstSorting)
            {
                var sortedIndicesArray = SortedIndicesArray;

                int loopLenght = trianglesCount;

                int sortedIndexPos = 0;

                for (int i = 0; i < loopLenght; i++)
                {
                    // Converts a triangle number from the ranked helper order into the offset of
                    // its first index; triangle 4 starts at index 12.
                    int triangleIndex = _helperIndicesArray[i] * 3;

                    int index0 = _indicesArray[triangleIndex];
                    int index1 = _indicesArray[triangleIndex + 1];
                    int index2 = _indicesArray[triangleIndex + 2];

                    // Indices are copied in their original winding order, so only triangle order
                    // changes, not facing.
                    sortedIndicesArray[sortedIndexPos    ] = index0;
                    sortedIndicesArray[sortedIndexPos + 1] = index1;
                    sortedIndicesArray[sortedIndexPos + 2] = index2;

                    sortedIndexPos += 3;
                }

                _isFirstSorting = false;
            }

            // Returns the sorter's flag, not _isFirstSorting, so a first call can fill
            // SortedIndicesArray and still return false.
            return hasChanged;
        }
    }
}
