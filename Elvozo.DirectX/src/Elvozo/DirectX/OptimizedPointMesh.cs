using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Elvozo.DirectX
{
    /// <summary>
    /// Class that is used for fast rendering meshes with thousands or millions of points.
    /// <para>
    /// This mesh must be first optimized with Optimize method.
    /// The optimizedation generates indexBuffers for different distances (pixelSizes).
    /// </para>
    /// <para>
    /// To render this mesh the DrawIndexed DirectX method is used. Because of that the indexBuffer must be set, this can be done with the ContextStatesManager.SetIndexBuffer method.
    /// </para>
    /// </summary>
    public class OptimizedPointMesh<T> : MeshBase
        where T : struct
    {
        private Buffer _vertexBuffer;

        private readonly Vector3[] _positionsArray;
        private readonly Vector3 _centerPosition;

        private readonly Vector3[] _borderCorners;

        private PointCloudSegment[] _pointSegments;

        private T[] _vertexBufferArray;

        /// <summary>
        /// Gets an array of position that were used to generate optimized geometry.
        /// </summary>
        public Vector3[] PositionsArray
        {
            get { return _positionsArray; }
        }

        /// <summary>
        /// Gets or sets an array of vertices that were used to generate optimized geometry.
        /// </summary>
        public T[] VertexBufferArray
        {
            get { return _vertexBufferArray; }
            private set { _vertexBufferArray = value; }
        }

        /// <summary>
        /// Gets or sets a value that defines if the points that are generated based on quadTree structure are optimized.
        /// First quad tree structure of the geometry is generated. Each quad tree node then has its own dynamically creaed indexBuffer.
        /// This way only a part of the geometry can be rendered when the camera is close enough to the point cloud.
        /// </summary>
        public bool OptimizePositions
        {
            get { return _optimizePositions; }
            set { _optimizePositions = value; }
        }
        private bool _optimizePositions = true;


        /// <summary>
        /// Gets or sets a value that defines if DrawIndexed method is used to draw each segment separately. This enables the segments that are out of view to be skipped.
        /// </summary>
        public bool RenderOnlyVisibleSegments
        {
            get { return _renderOnlyVisibleSegments; }
            set
            {
                _renderOnlyVisibleSegments = value;
                if (!value && _pointSegments != null)
                    for (var i = 0; i < _pointSegments.Length; i++)
                        _pointSegments[i].isVisible = true;
            }
        }
        private bool _renderOnlyVisibleSegments = true;

        private float _standardPointSize = 1f;

        /// <summary>
        /// OptimizationIndicesNumberThreshold is used to stop generating detailed optimized iondicesBuffers if the number of indixes would get bigger than this number.
        /// This enables much faster generation of indexBuffers optimized for vey small size.
        /// The default value is 100000.
        /// </summary>
        public int OptimizationIndicesNumberThreshold = 100000;

        /// <summary>
        /// MaxOptimizationViewsCount defines the number of optimized indexBuffers that are generated during the preparation for optimized rendering.
        /// The default value is 10.
        /// </summary>
        public int MaxOptimizationViewsCount = 10;

        /// <summary>
        /// UseMultiThreadedAnalysis is used to enable faster multi-threaded execution of detailed analysis of point segments.
        /// </summary>
        public bool UseMultiThreadedAnalysis = true;



        /// <summary>
        /// Initializes a new instance of the <see cref="OptimizedPointMesh"/> class.
        /// </summary>
        /// <param name="positionsArray">Vertices array where each vertex is defined as position (Vector3).</param>
        /// <param name="bounds">Boundaries of the point mesh.</param>
        /// <param name="segmentsCount">Optimized mesh is constructed from segments. On handling events, enableing OptimizePositions and RenderOnlyVisibleSegments the analysis is done for each segment and thus takes less time.</param>
        /// <param name="name">Optional name.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="positionsArray"/> is null.</exception>
        public OptimizedPointMesh(Vector3[] positionsArray, BoundingBox bounds = default(BoundingBox), int segmentsCount = 100, string name = null) : this((object)positionsArray as T[], positionsArray, Elvozo.DirectX.InputLayoutType.Position, bounds, segmentsCount, name) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="OptimizedPointMesh"/> class.
        /// </summary>
        /// <param name="vertexBufferArray">Array of vertices.</param>
        /// <param name="positionsArray">Vertices array where each vertex is defined as position (Vector3).</param>
        /// <param name="inputLayoutType">Type that defines the layout of the vertex buffer.</param>
        /// <param name="bounds">Boundaries of the point mesh.</param>
        /// <param name="segmentsCount">Optimized mesh is constructed from segments. On handling events, enableing OptimizePositions and RenderOnlyVisibleSegments the analysis is done for each segment and thus takes less time.</param>
        /// <param name="name">Optional name.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Thrown when <paramref name="vertexBufferArray"/> is null.
        /// or
        /// Thrown when <paramref name="positionsArray"/> is null.
        /// </exception>
        public OptimizedPointMesh(T[] vertexBufferArray, Vector3[] positionsArray, InputLayoutType inputLayoutType, BoundingBox bounds = default(BoundingBox), int segmentsCount = 100, string name = null) : base(name)
        {
            if (vertexBufferArray == null)
                throw new ArgumentNullException("vertexBufferArray");

            if (positionsArray == null)
                throw new ArgumentNullException("positionsArray");

            this.VertexBufferArray = vertexBufferArray;
            this.InputLayoutType = inputLayoutType;

            _positionsArray = positionsArray;

            // BoundingBox can be empty if not explicitly set
            if (Vector3.DistanceSquared(bounds.Maximum, bounds.Minimum) <= 0.00000001)
                bounds = BoundingBox.FromPoints(positionsArray);

            this.Bounds = new Bounds(bounds);

            // Center is taken from the possibly recomputed bounds. Orthographic pixel-size
            // estimation uses it.
            _centerPosition = (bounds.Minimum + bounds.Maximum) * 0.5f;

            _borderCorners = this.Bounds.BoundingBox.GetCorners();


            // Segment count is capped at the point count so each segment gets at least one point.
            // With no points at all, segmentsCount becomes zero and the division below throws
            // DivideByZeroException.
            if (positionsArray.Length < segmentsCount)
                segmentsCount = positionsArray.Length;

            _pointSegments = new PointCloudSegment[segmentsCount];

            // Integer division gives every segment the same length, and the last segment takes the
            // remainder. For example, 1005 points in 100 segments gives 99 segments of 10 points
            // and a last one of 15.
            int segmentLength = _positionsArray.Length / segmentsCount;
            for (int i = 0; i < segmentsCount; i++)
            {
                int startIndex = i * segmentLength;

                int endIndex;
                if (i == segmentsCount - 1)
                    endIndex = _positionsArray.Length - 1; // last
                else
                    endIndex = startIndex + segmentLength - 1;

                var pointSegment = new PointCloudSegment(_positionsArray, startIndex, endIndex);

                _pointSegments[i] = pointSegment;
            }
        }

        /// <summary>
        /// Optimize method analyzes all segments in point mesh and generates several indexBuffers for different point sizes.
        /// </summary>
        /// <param name="standardViewport3DSize">Used Viewport3D size that for which the optimization will be optimized. Optimization is false if the Viewport3D will have much bigger or smaller width and height.</param>
        /// <param name="standardPointSize">Standard size that is set in HlslBuffer. By default the _VertexShaderUniformBuffer.PointSize has value of 1.</param>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// standardViewport3DSize must not be empty.
        /// or
        /// standardPointSize must not be zero or less
        /// </exception>
        public void Optimize(Size2 standardViewport3DSize, double standardPointSize = 1.0)
        {
            if (standardViewport3DSize.Width <= 0 || standardViewport3DSize.Height <= 0)
                throw new ArgumentOutOfRangeException("standardViewport3DSize", "standardViewport3DSize must not be empty.");

            if (standardPointSize <= 0)
                throw new ArgumentOutOfRangeException("standardPointSize", "standardPointSize must not be zero or less");


            _standardPointSize = (float)standardPointSize;

            var viewportDiagonalLength = (float)System.Math.Sqrt(standardViewport3DSize.Width * standardViewport3DSize.Width + standardViewport3DSize.Height * standardViewport3DSize.Height);

            var boundsDiagonal = Bounds.GetDiagonalLength();

            // Estimated world-space size of one screen pixel when the whole bounds diagonal fills
            // the viewport diagonal, with a 1.3 margin. For example, a bounds diagonal of 130 on
            // an 800x600 viewport (diagonal 1000) with point size 1 gives 0.169.
            var startPixelSize3D = 1.3f * boundsDiagonal / (viewportDiagonalLength * (float) standardPointSize);


            // Create a list of pixelSizes by multiplying the startPixelSize with 2 and with 0.5
            //    until we get to the MaxOptimizationViewsCount
            var pixelSizes = new List<float>();

            if (MaxOptimizationViewsCount > 0)
            {
                pixelSizes.Add(startPixelSize3D);
                var size1 = startPixelSize3D;
                var size2 = startPixelSize3D;

                // Sizes grow alternately up and down from the start size. With a count of 5 and
                // start s, the list is s, 2s, s/2, 4s, s/4.
                while (pixelSizes.Count < MaxOptimizationViewsCount)
                {
                    size1 *= 2;
                    pixelSizes.Add(size1);

                    if (pixelSizes.Count >= MaxOptimizationViewsCount)
                        break;

                    size2 *= 0.5f;
                    pixelSizes.Add(size2);
                }
            }

            // OptimizationIndicesNumberThreshold is used to stop generating detailed optimized iondicesBuffers if the number of indixes would get bigger then 
            //    this number.
            int maxIndicesCountPerSegment = OptimizationIndicesNumberThreshold / _pointSegments.Length;
            
            if (UseMultiThreadedAnalysis)
            {
                // Segments write only to their own lists and bounds, so they can be analyzed in
                // parallel. The shared pixelSizes list is only read here.
                Parallel.ForEach(_pointSegments, delegate(PointCloudSegment pointSegment) { pointSegment.Analyze(pixelSizes, maxIndicesCountPerSegment); } );
            }
            else
            {
                foreach (var pointSegment in _pointSegments)
                    pointSegment.Analyze(pixelSizes, maxIndicesCountPerSegment);
            }
        }

        /// <summary>
        /// Method that called when the resources should be initialized.
        /// </summary>
        /// <param name="dxDevice">DXDevice.</param>
        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            int vertexSize = SharpDX.Utilities.SizeOf<T>();

            // Immutable buffer, so the vertex data cannot be changed after creation. A new mesh is
            // needed for different vertices.
            _vertexBuffer = SharpDX.Direct3D11.Buffer.Create(parentDXDevice.Device, BindFlags.VertexBuffer, VertexBufferArray, vertexSize * VertexBufferArray.Length, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, vertexSize);

            VertexBufferBindings = new[] { new VertexBufferBinding(_vertexBuffer, vertexSize, 0) };

            PrimitiveTopology = PrimitiveTopology.PointList;
            // 32-bit indices are required because segment indices refer to absolute positions in
            // the full vertex buffer.
            IndexBufferFormat = SharpDX.DXGI.Format.R32_UInt;

            if (parentDXDevice.IsDebugDevice)
                _vertexBuffer.DebugName = (Name ?? "OptimizedPointMesh") + "-VertexBuffer";

            // Creates the index buffers eagerly here. GetIndexBuffer still creates any that are
            // missing when it picks one while rendering.
            for (int i = 0; i < _pointSegments.Length; i++)
                _pointSegments[i].CreateIndexBuffers(parentDXDevice);
        }


        /// <summary>
        /// UpdateVisibleSegments is used to analyze PointMesh and detect which segments are visible in the current camera view.
        /// If point mesh should be optimized by using several segments then this method must be called before RenderGeometry method if a new scene should be rendered (a new camera position is used or new point mesh).
        /// </summary>
        /// <param name="worldViewProjectionMatrix">World-View-Projection matrix for current camera.</param>
        public void UpdateVisibleSegments(Matrix worldViewProjectionMatrix)
        {
            if (!RenderOnlyVisibleSegments)
                return;

            // An identity matrix is treated as "no camera yet", and every segment is shown rather
            // than culled.
            if (worldViewProjectionMatrix.IsIdentity)
            {
                for (int i = 0; i < _pointSegments.Length; i++)
                    _pointSegments[i].isVisible = true;

                return;
            }


            var viewFrustum = new BoundingFrustum(worldViewProjectionMatrix);

            for (int i = 0; i < _pointSegments.Length; i++)
            {
                // Intersecting segments count as visible. Only fully outside segments are skipped.
                _pointSegments[i].isVisible = viewFrustum.Contains(_pointSegments[i].bounds) != ContainmentType.Disjoint;
            }
        }

        /// <summary>
        /// Method that called when the scene should be rendered
        /// </summary>
        /// <param name="renderingContext">DXPipelineRenderingContext</param>
        public void RenderGeometry(RenderingContext renderingContext)
        {
            if (this.VertexBufferBindings == null)
                return;
            
            var dxDeviceContext = renderingContext.DeviceContext;
            ContextStatesManager contextStatesManager = renderingContext.ContextStatesManager;

            contextStatesManager.SetVertexBuffer(0, this.VertexBufferBindings[0].Buffer, this.VertexBufferBindings[0].Stride, this.VertexBufferBindings[0].Offset);
            contextStatesManager.PrimitiveTopology = this.PrimitiveTopology;


            float pixelSize = GetMinimalPixelSize(renderingContext);
            // Scales by the square root of the point size set in Optimize. This keeps the
            // rendering pixel size in the same space as the analyzed sizes.
            pixelSize *= (float) System.Math.Sqrt(_standardPointSize);

            int drawCallsCount = 0;
            int drawnIndicesCount = 0;
            for (int i = 0; i < _pointSegments.Length; i++)
            {
                if (!_pointSegments[i].isVisible)
                    continue;

                int indicesCount;

                // When optimization is off, each visible segment is drawn as a contiguous range
                // without an index buffer.
                if (_optimizePositions)
                    RenderIndexedPrimitives(renderingContext, dxDeviceContext, contextStatesManager, ref _pointSegments[i], pixelSize, out indicesCount);
                else
                    RenderSequencePrimitives(dxDeviceContext, ref _pointSegments[i], out indicesCount);

                drawnIndicesCount += indicesCount;
                drawCallsCount++;
            }

            var renderingStatistics = renderingContext.DXScene.Statistics;
            if (renderingStatistics != null)
                renderingStatistics.ReportDrawCalls(drawCallsCount, drawnIndicesCount);
        }

        private void RenderIndexedPrimitives(RenderingContext renderingContext, DeviceContext dxDeviceContext, ContextStatesManager contextStatesManager, ref PointCloudSegment pointSegment, float pixelSize, out int indicesCount)
        {
            Buffer indexBuffer;
            int segmentIndexBufferIndexCount;
            pointSegment.GetIndexBuffer(pixelSize, renderingContext.DXDevice, out indexBuffer,
                                                            out segmentIndexBufferIndexCount);

            // A null buffer means the selected level keeps all points, so the contiguous range is
            // drawn instead.
            if (indexBuffer != null)
            {
                contextStatesManager.SetIndexBuffer(indexBuffer, this.IndexBufferFormat, 0);
                dxDeviceContext.DrawIndexed(segmentIndexBufferIndexCount, 0, 0);

                indicesCount = segmentIndexBufferIndexCount;
            }
            else
            {
                int startIndex = pointSegment.startIndex;
                int positionsCount = pointSegment.endIndex - startIndex + 1;

                dxDeviceContext.Draw(positionsCount, startIndex);

                indicesCount = positionsCount;
            }
        }

        private void RenderSequencePrimitives(DeviceContext dxDeviceContext, ref PointCloudSegment pointSegment, out int indicesCount)
        {
            int startIndex = pointSegment.startIndex;
            int positionsCount = pointSegment.endIndex - startIndex + 1;

            dxDeviceContext.Draw(positionsCount, startIndex);

            indicesCount = positionsCount;
        }

        /// <summary>
        /// For a perspective camera the smallest pixel size over the 8 bound corners is used. The
        /// closest corner decides the detail level, so near points are not over-thinned.
        /// </summary>
        private float GetMinimalPixelSize(RenderingContext renderingContext)
        {
            ICamera dxCamera = renderingContext.UsedCamera;

            var viewportWidth = renderingContext.CurrentViewport.Width;


            float pixelSize3D;
            if (dxCamera.ProjectionType == Elvozo.DirectX.Cameras.ProjectionType.Orthographic ||
                _borderCorners == null)
            {
                // When using an orthographic camera or if border corrners are not defined than we simply calculate the pixel size in for the centerPosition
                pixelSize3D = GetPixel3DSize(dxCamera, viewportWidth, _centerPosition);
            }
            else
            {
                // With PerspectiveCamera the pixelSize3D of the closest box position should be used
                // Here we find the minimal pixelSize3D from all 8 corners of the boundrs box
                pixelSize3D = float.MaxValue;

                for (int i = 0; i < _borderCorners.Length; i++)
                {
                    var pixelSize3DForCorner = GetPixel3DSize(dxCamera, viewportWidth, _borderCorners[i]);
                    if (pixelSize3DForCorner < pixelSize3D)
                        pixelSize3D = pixelSize3DForCorner;
                }
            }

            return pixelSize3D;
        }

        public int GetClosestPositionIndex(Ray ray)
        {
            float distance;
            return GetClosestPositionIndex(ray, out distance);
        }


        public int GetClosestPositionIndex(Ray ray, out float distance)
        {
            if (_pointSegments == null)
            {
                distance = float.NaN;
                return -1;
            }

            // The ray is passed by value, so normalizing changes only this local copy. A unit
            // direction makes the cross-product length equal to the perpendicular distance.
            ray.Direction.Normalize();

            float minDistance = float.MaxValue;
            int minIndex = -1;
            int currentIndex;
            float currentDistance;

            // First try to intersect ray with each pointSegmentsBoundingBox
            for (int i = 0; i < _pointSegments.Length; i++)
            {
                var pointSegment = _pointSegments[i];
                if (ray.Intersects(pointSegment.bounds))
                {
                    // Within a segment, this returns a squared distance. It is compared only with
                    // other squared distances here.
                    pointSegment.FindClosestPosition(ref ray, out currentIndex, out currentDistance);
                    if (currentIndex >= 0 && currentDistance < minDistance)
                    {
                        minDistance = currentDistance;
                        minIndex = currentIndex;
                    }
                }
            }


            // Index 0 also triggers the fallback, even if it was a real hit. The fallback then
            // searches only the segment whose bounds center is nearest to the ray line.
            if (minIndex <= 0) // if minIndex == 0 => this is the default value and we do not know if this is real value of correct
            {
                // No intersection was found, try to find find intersections with C lose pointSegments

                minDistance = float.MaxValue;

                // First find the segment that has BoundingBox center closest to ray
                int closestPointSegmentIndex = -1;
                for (int i = 0; i < _pointSegments.Length; i++)
                {
                    // The length of the cross product with a unit direction is the distance from
                    // the point to the infinite ray line.
                    var distVector = Vector3.Cross(ray.Direction, (_pointSegments[i].bounds.Minimum + _pointSegments[i].bounds.Maximum) * 0.5f - ray.Position);
                    var distance2 = distVector.Length();
                    if (distance2 < minDistance)
                    {
                        closestPointSegmentIndex = i;
                        minDistance = distance2;
                    }
                }


                if (closestPointSegmentIndex >= 0)
                    _pointSegments[closestPointSegmentIndex].FindClosestPosition(ref ray, out minIndex, out minDistance);
            }

            if (minIndex >= 0)
            {
                // The returned distance is recomputed as a non-squared perpendicular distance to
                // the line.
                var distVector = Vector3.Cross(ray.Direction, _positionsArray[minIndex] - ray.Position);
                distance = distVector.Length();
            }
            else
            {
                distance = float.NaN;
            }


            return minIndex;
        }


        public List<int> GetPositionIndexesAroundRay(Ray ray, float maxDistance, bool orderByDistanceToRayPosition = true, int maxResultsCount = 0)
        {
            var positionIndexes = new List<int>();

            GetPositionIndexesAroundRay(ray, maxDistance, ref positionIndexes, orderByDistanceToRayPosition, maxResultsCount);

            return positionIndexes;
        }

        public void GetPositionIndexesAroundRay(Ray ray, float maxDistance, ref List<int> positionIndexes, bool orderByDistanceToRayPosition = true, int maxResultsCount = 0)
        {
            if (positionIndexes == null)
                throw new ArgumentNullException("positionIndexes");

            if (_pointSegments == null)
                return;

            // The caller's list is always cleared, except when segments are already disposed and
            // the method returns early above.
            positionIndexes.Clear();

            ray.Direction.Normalize();

            float maxDistanceSquared = maxDistance * maxDistance;

            for (int i = 0; i < _pointSegments.Length; i++)
            {
                var pointSegment = _pointSegments[i];
                if (ray.Intersects(pointSegment.bounds))
                {
                    pointSegment.CollectPositionsAroundRay(ref ray, maxDistanceSquared, ref positionIndexes, maxResultsCount);

                    // Stops once the limit is reached, so the result is the first points found in
                    // segment order, not the nearest ones.
                    if (maxResultsCount > 0 && positionIndexes.Count >= maxResultsCount)
                        break;
                }
            }

            if (orderByDistanceToRayPosition && positionIndexes.Count > 0)
            {
                var indexesAndDistancesArray = new Tuple<int, float>[positionIndexes.Count];
                for (int i = 0; i < positionIndexes.Count; i++)
                    indexesAndDistancesArray[i] = new Tuple<int, float>(positionIndexes[i], (ray.Position - _positionsArray[positionIndexes[i]]).LengthSquared());


                // Sorting is by squared distance from the ray origin, not from the ray line.
                indexesAndDistancesArray = indexesAndDistancesArray.OrderBy(t => t.Item2).ToArray();

                positionIndexes.Clear();

                for (int i = 0; i < indexesAndDistancesArray.Length; i++)
                    positionIndexes.Add(indexesAndDistancesArray[i].Item1);
            }
        }


        public static float GetPixel3DSize(ICamera dxCamera, float viewportWidth, Vector3 position)
        {
            var pm11 = dxCamera.Projection.M11;

            float pixelSize3D;

            if (dxCamera.ProjectionType == Elvozo.DirectX.Cameras.ProjectionType.Orthographic)
            {
                // Orthographic: M11 maps view width to clip space [-1,1], so one pixel is
                // 2/(width*M11) world units regardless of depth.
                pixelSize3D = 2f / (viewportWidth * pm11);
            }
            else
            {
                var distanceToCenter = Vector3.Distance(dxCamera.GetCameraPosition(), position);
                // Perspective: pixel size grows linearly with distance. For example, distance 10,
                // M11 2, width 1000 gives 0.01.
                pixelSize3D = (distanceToCenter * 2) / (pm11 * viewportWidth);
            }

            return pixelSize3D;
        }

        /// <summary>
        /// Releases the DirectX resources used by this instance.
        /// </summary>
        private void EraseDX()
        {
            // Dispose of object members here.
            if (_vertexBuffer != null)
            {
                _vertexBuffer.Dispose();
                _vertexBuffer = null;
            }

            VertexBufferBindings = null;
        }

        /// <summary>
        /// Releases the point segments used by this instance.
        /// </summary>
        private void EraseManaged()
        {
            // Dispose of object members here.
            for (int i = 0; i < _pointSegments.Length; i++)
                _pointSegments[i].Dispose();

            _pointSegments = null;
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (IsDisposed)
                return;

            try
            {
                if (disposing)
                {
                    // Segments are released before the vertex buffer. After this, _pointSegments
                    // is null, and picking methods return early.
                    EraseManaged();
                    EraseDX();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// A contiguous range [startIndex, endIndex] of the shared positions array, with its own
        /// bounds, visibility flag and thinned index lists.
        /// </summary>
        private class PointCloudSegment : IDisposable
        {
            private readonly Vector3[] _positions;

            public readonly int startIndex;
            public readonly int endIndex;

            private bool _isBoundsCalculated;

            public BoundingBox bounds;

            public bool isVisible;

            private readonly List<OptimizedIndexBuffer> _optimizedIndexBuffers;

            public PointCloudSegment(Vector3[] positions, int startIndex, int endIndex)
            {
                _positions = positions;
                this.startIndex = startIndex;
                this.endIndex = endIndex;

                isVisible = true;

                _optimizedIndexBuffers = new List<OptimizedIndexBuffer>();
            }

            public void Analyze(IList<float> pointSizes, int maxIndicesCount)
            {
                int positionsCount = endIndex - startIndex + 1;
                if (positionsCount == 0)
                    return;

                var indices = new int[positionsCount];

                float minPointSize = 0f;
                float maxPointSize = float.MaxValue;

                for (int i = 0; i < pointSizes.Count; i++)
                {
                    float pointSize = pointSizes[i];
                    // Sizes outside the current window are skipped. The window narrows as results
                    // show which sizes give no useful reduction or already fit the budget.
                    if (pointSize < minPointSize || pointSize > maxPointSize)
                        continue;

                    int indicesCount = CreateOptimizedIndices(indices, pointSize);

                    // Keeping 90% or more of the points, or needing no index buffer at all, is
                    // treated as not worth using. Sizes at or below this one are then ignored.
                    if (indicesCount == 0 || indicesCount >= positionsCount * 0.9)
                    {
                        // No or too small reduction of positions - smaller point sizes are not worth analyzing
                        if (pointSize > minPointSize)
                            minPointSize = pointSize;
                    }
                    else if (indicesCount < maxIndicesCount && pointSize < maxPointSize)
                    {
                        maxPointSize = pointSize;
                    }
                }

                // The last index buffer has no indices - all positions are rendered
                _optimizedIndexBuffers.Add(new OptimizedIndexBuffer(0f, null));
            }

            private int CreateOptimizedIndices(int[] indices, float pointSize)
            {
                // Bounds are computed during the first thinning pass only. Culling and picking
                // need Analyze to have run first; otherwise the bounds are empty.
                bool calculateBounds = !_isBoundsCalculated;

                Vector3 minPosition = _positions[startIndex];
                Vector3 maxPosition = minPosition;

                float pointSizeSquared = pointSize * pointSize;

                indices[0] = startIndex;
                int count = 1;

                Vector3 lastPosition = _positions[startIndex];

                for (int i = startIndex + 1; i <= endIndex; i++)
                {
                    Vector3 position = _positions[i];

                    float distanceSquared;
                    Vector3.DistanceSquared(ref position, ref lastPosition, out distanceSquared);

                    // Greedy thinning keeps a point only when it is farther than pointSize from
                    // the last kept point. It compares consecutive points in array order, not
                    // spatial neighbours.
                    if (distanceSquared > pointSizeSquared)
                    {
                        indices[count] = i;
                        count++;
                        lastPosition = position;
                    }

                    if (calculateBounds)
                    {
                        Vector3.Min(ref minPosition, ref position, out minPosition);
                        Vector3.Max(ref maxPosition, ref position, out maxPosition);
                    }
                }

                int indicesCount = count;
                int[] optimizedIndices;

                // When every point is kept, no index array is stored and the count is reported as
                // 0. Analyze treats that as no reduction.
                if (indicesCount == indices.Length)
                {
                    // All positions are used - no need for index buffer
                    optimizedIndices = null;
                    indicesCount = 0;
                }
                else
                {
                    optimizedIndices = new int[indicesCount];
                    Array.Copy(indices, optimizedIndices, indicesCount);
                }

                var optimizedIndexBuffer = new OptimizedIndexBuffer(pointSize, optimizedIndices);

                // Index buffers are sorted from the biggest to the smallest point size
                int insertIndex = -1;
                // Inserts so the list stays ordered from largest to smallest point size.
                // GetIndexBuffer depends on this order.
                for (int i = 0; i < _optimizedIndexBuffers.Count; i++)
                {
                    if (_optimizedIndexBuffers[i].pointSize < pointSize)
                    {
                        insertIndex = i;
                        break;
                    }
                }

                if (insertIndex == -1)
                    _optimizedIndexBuffers.Add(optimizedIndexBuffer);
                else
                    _optimizedIndexBuffers.Insert(insertIndex, optimizedIndexBuffer);

                if (calculateBounds)
                {
                    bounds = new BoundingBox(minPosition, maxPosition);
                    _isBoundsCalculated = true;
                }

                return indicesCount;
            }

            public void CreateIndexBuffers(DXDevice dxDevice)
            {
                for (int i = 0; i < _optimizedIndexBuffers.Count; i++)
                {
                    var optimizedIndexBuffer = _optimizedIndexBuffers[i];
                    if (optimizedIndexBuffer.indexBuffer == null)
                        optimizedIndexBuffer.CreateIndexBuffer(dxDevice);
                }
            }

            public void GetIndexBuffer(double pointSize, DXDevice dxDevice, out Buffer indexBuffer, out int indicesCount)
            {
                indicesCount = 0;
                indexBuffer = null;

                if (_optimizedIndexBuffers.Count == 0)
                    return;

                OptimizedIndexBuffer selectedIndexBuffer = null;

                // Walks from largest to smallest size. At the first entry smaller than the
                // requested size, it takes the following, even smaller, one. If none qualifies,
                // the last entry (full detail) is used.
                for (int i = 0; i < _optimizedIndexBuffers.Count - 1; i++)
                {
                    if (_optimizedIndexBuffers[i].pointSize < pointSize)
                    {
                        var nextIndexBuffer = _optimizedIndexBuffers[i + 1];
                        if (nextIndexBuffer.indexBuffer == null)
                            nextIndexBuffer.CreateIndexBuffer(dxDevice);

                        selectedIndexBuffer = nextIndexBuffer;
                        break;
                    }
                }

                if (selectedIndexBuffer == null)
                    selectedIndexBuffer = _optimizedIndexBuffers[_optimizedIndexBuffers.Count - 1];

                indicesCount = selectedIndexBuffer.IndicesCount;
                indexBuffer = selectedIndexBuffer.indexBuffer;
            }

            // closestDistance is returned as squared distance from the ray
            public void FindClosestPosition(ref Ray ray, out int closestIndex, out float closestDistance)
            {
                closestIndex = -1;
                closestDistance = float.MaxValue;

                // Checks the shared array, not the segment range. An empty segment range is
                // excluded by the constructor's capping.
                if (_positions.Length == 0)
                    return;

                Vector3 rayDirection = ray.Direction;
                Vector3 rayPosition = ray.Position;

                for (int i = startIndex; i <= endIndex; i++)
                {
                    Vector3 position = _positions[i];

                    float dx = position.X - rayPosition.X;
                    float dy = position.Y - rayPosition.Y;
                    float dz = position.Z - rayPosition.Z;

                    // Cross product of ray direction and vector from ray position to the position
                    float cx = rayDirection.Y * dz - rayDirection.Z * dy;
                    float cy = rayDirection.Z * dx - rayDirection.X * dz;
                    float cz = rayDirection.X * dy - rayDirection.Y * dx;

                    float distanceSquared = cx * cx + cy * cy + cz * cz;

                    if (distanceSquared < closestDistance)
                    {
                        closestDistance = distanceSquared;
                        closestIndex = i;
                    }
                }
            }

            public void CollectPositionsAroundRay(ref Ray ray, float maxDistanceSquared, ref List<int> positionIndexes, int maxResultsCount)
            {
                if (_positions.Length == 0 || positionIndexes == null)
                    return;

                Vector3 rayDirection = ray.Direction;
                Vector3 rayPosition = ray.Position;

                for (int i = startIndex; i <= endIndex; i++)
                {
                    Vector3 position = _positions[i];

                    float dx = position.X - rayPosition.X;
                    float dy = position.Y - rayPosition.Y;
                    float dz = position.Z - rayPosition.Z;

                    float cx = rayDirection.Y * dz - rayDirection.Z * dy;
                    float cy = rayDirection.Z * dx - rayDirection.X * dz;
                    float cz = rayDirection.X * dy - rayDirection.Y * dx;

                    // Points within maxDistance of the infinite ray line are collected, including
                    // those behind the ray origin.
                    if (cx * cx + cy * cy + cz * cz <= maxDistanceSquared)
                    {
                        positionIndexes.Add(i);

                        if (maxResultsCount > 0 && positionIndexes.Count >= maxResultsCount)
                            return;
                    }
                }
            }

            private void DisposeIndexBuffers()
            {
                for (int i = 0; i < _optimizedIndexBuffers.Count; i++)
                {
                    var optimizedIndexBuffer = _optimizedIndexBuffers[i];
                    if (optimizedIndexBuffer.indexBuffer != null)
                        optimizedIndexBuffer.indexBuffer.Dispose();
                }

                _optimizedIndexBuffers.Clear();
            }

            public void Dispose()
            {
                DisposeIndexBuffers();
            }

            public override string ToString()
            {
                return string.Format("PointCloudSegment indexes: {0} - {1}", startIndex, endIndex);
            }

            private class OptimizedIndexBuffer
            {
                public readonly float pointSize;
                public readonly int[] indices;
                public Buffer indexBuffer;

                public int IndicesCount
                {
                    get
                    {
                        if (indices != null)
                            return indices.Length;

                        return 0;
                    }
                }

                public OptimizedIndexBuffer(float pointSize, int[] indices)
                {
                    this.pointSize = pointSize;
                    this.indices = indices;
                }

                public void CreateIndexBuffer(DXDevice dxDevice)
                {
                    if (indexBuffer != null || indices == null)
                        return;

                    // The byte size is 4 per index, matching the R32_UInt format set on the mesh.
                    indexBuffer = Buffer.Create(dxDevice.Device, BindFlags.IndexBuffer, indices, indices.Length * 4, ResourceUsage.Immutable, CpuAccessFlags.None, ResourceOptionFlags.None, 4);

                    if (dxDevice.IsDebugDevice)
                        indexBuffer.DebugName = "OptimizedIndexBuffer_" + pointSize.ToString("F2", CultureInfo.InvariantCulture).Replace('.', '_');
                }

                public override string ToString()
                {
                    return string.Format("OptimizedIndexBuffer PointSize: {0}; IndicesCount: {1}", pointSize, IndicesCount);
                }
            }
        }
    }
}
