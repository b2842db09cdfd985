using System;
using System.Collections.Generic;
using System.Globalization;
using SharpDX;
using SharpDX.Direct3D;
using Elvozo.Common.Models;
using Elvozo.DirectX.Materials;

// ReSharper disable once CheckNamespace
namespace Elvozo.DirectX
{
    /// <summary>
    /// ScreenSpaceLineNode describes a set of lines that are represented by a SceneNode. It offers a lot more options than a SceneNode created from LineMesh because it allows using custom LineMaterial. This allows addin endings (caps) for the lines, using a textured lines where the texture is stretched over the whole line or repeats in specific interval.
    /// <para>
    /// This class:
    /// <list type="bullet">
    /// <item>
    /// <description>contains a Mesh property with the ScreenSpaceLineMesh mesh</description>
    /// </item>
    /// <item>
    /// <description>contains a custom implementation that offers offers a lot more options than a SceneNode created from LineMesh</description>
    /// </item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class ScreenSpaceLineNode : ObjectNode, IShadowCastingNode, IMeshNode
    {
        private static readonly object SyncObj = new object();

        private bool _isLineMaterialInitialized;
        private bool _isMeshInitialized;

        private bool _isMeshCreatedBySelf;
        private bool _isLineMaterialCreatedBySelf;
        private bool _isPolyLineMesh;
        private bool _isLinesShadowCastingOn = false;

        private ScreenSpaceLineMesh _screenSpaceLineMesh;

        private ILineMaterial _lineMaterial;
        private RenderableObjectNodePrimitive _renderableObjectNodePrimitive;
        private RenderingQueue _lastRenderingQueue;

        private bool _isLineStrip;
        private bool _isLineClosed;
        private Vector3[] _positions;
        private ICollection<Vector3[]> _multiPositions;
        private LineCap _startLineCap;
        private LineCap _endLineCap;

        private LineCapMaterial _lineCapMaterial;
        private List<LineCapEntry> _multiLineCapsMaterials;

        /// <summary>
        /// Gets a value that indicates whether the positions represent individual lines or line strip (where each line starts at the end of previous line).
        /// </summary>
        public bool IsLineStrip
        {
            get { return _isLineStrip; }
            private set { _isLineStrip = value; }
        }

        /// <summary>
        /// Gets a value that indicates whether the line strip is closed.
        /// This is usefull only if IsLineStrip is true.
        /// </summary>
        public bool IsLineClosed
        {
            get { return _isLineClosed; }
            private set { _isLineClosed = value; }
        }

        /// <summary>
        /// Gets or sets the line material that is used to create endings (caps) of lines.
        /// LineMaterial must be derived from Material.
        /// </summary>
        /// <remarks>
        /// When you change the LineMaterial all resources for previous LineMaterial property are disposed.
        /// </remarks>
        public ILineMaterial LineMaterial
        {
            get { return _lineMaterial; }
            set
            {
                if (ReferenceEquals(_lineMaterial, value))
                    return;

                if (value == null)
                    throw new ArgumentNullException("LineMaterial");

                ValidateLineMaterial(value);

                // The old material is disposed only when this node created it from a color and
                // thickness. A material supplied by the caller is left to its owner.
                if (_isLineMaterialCreatedBySelf)
                    DisposeMaterialResourcesAndLineMaterial();

                _lineMaterial = value;
                _isLineMaterialInitialized = false;

                var newIPolyLine = _lineMaterial as IPolyLine;
                // The geometry is rebuilt only when poly-line mode changes, because the two modes
                // use different vertex layouts. This applies only to the single-positions path.
                if (newIPolyLine != null && Positions != null && _isPolyLineMesh != newIPolyLine.IsPolyLine)
                {
                    // We need to recreate the lines
                    SetNewPositions(false);
                }
            }
        }

        /// <summary>
        /// Gets an array of Vector3 values with positions of the line points.
        /// </summary>
        /// <remarks>
        /// This is null when lines are created with MultiPositions array.
        /// </remarks>
        public Vector3[] Positions
        {
            get { return _positions; }
            private set { _positions = value; }
        }

        /// <summary>
        /// Gets multi positions.
        /// This is null if lines are created with Positions property.
        /// </summary>
        public ICollection<Vector3[]> MultiPositions
        {
            get { return _multiPositions; }
            private set { _multiPositions = value; }
        }

        /// <summary>
        /// Gets or sets a Boolean value that indicates whether the 3D objects created by this class are casting shadows.
        /// <para>Default value is false.</para>
        /// </summary>
        public bool IsCastingShadow
        {
            get { return _isLinesShadowCastingOn; }
            set
            {
                _isLinesShadowCastingOn = value;

                if (_renderableObjectNodePrimitive != null)
                    _renderableObjectNodePrimitive.IsCastingShadow = value;
            }
        }

        /// <summary>
        /// Gets the LineCap that defines the appearance of the start of the line
        /// </summary>
        public LineCap StartLineCap
        {
            get { return _startLineCap; }
            private set { _startLineCap = value; }
        }

        /// <summary>
        /// Gets the LineCap that defines the appearance of the end of the line
        /// </summary>
        public LineCap EndLineCap
        {
            get { return _endLineCap; }
            private set { _endLineCap = value; }
        }

        #region Constructors

        /// <summary>
        /// Initializes a new ScreenSpaceLineNode
        /// </summary>
        /// <param name="screenSpaceLineMesh">ScreenSpaceLineMesh defines the positions of the 3D line points.</param>
        /// <param name="lineMaterial">LineMaterial derived from Material that defines the appearance (texture) of the lines and also ending (caps) appearance</param>
        /// <param name="name">Name</param>
        /// <exception cref="System.ArgumentNullException">
        /// screenSpaceLineMesh is null
        /// </exception>
        public ScreenSpaceLineNode(ScreenSpaceLineMesh screenSpaceLineMesh, ILineMaterial lineMaterial = null, string name = null)
            : base(name)
        {
            if (screenSpaceLineMesh == null)
                throw new ArgumentNullException("screenSpaceLineMesh");

            _screenSpaceLineMesh = screenSpaceLineMesh;
            _isMeshCreatedBySelf = false;

            // The bounds are cloned so that later changes to this node's Bounds can't change the
            // mesh's bounds.
            if (screenSpaceLineMesh.Bounds != null)
                Bounds = screenSpaceLineMesh.Bounds.Clone();
            else
                Bounds = Bounds.Empty;

            if (lineMaterial != null)
                LineMaterial = lineMaterial;
        }

        /// <summary>
        /// Initializes a new ScreenSpaceLineNode.
        /// </summary>
        /// <param name="positions">Vector3 array with line positions</param>
        /// <param name="isLineStrip">
        /// Indicates whether the positions represent individual lines or line strip (where each line starts at the end of previous line).
        /// </param>
        /// <param name="isLineClosed">
        /// Indicates whether the line string is closed. If isLineStrip is false, this parameter is ignored.
        /// </param>
        /// <param name="lineMaterial">
        /// LineMaterial derived from Material class that defines the appearance (endings) of the line.
        /// </param>
        /// <param name="name">Name</param>
        /// <remarks>When PolyLine rendering is used you have to use the other constructor to define also lineThickness and isPolyLine parameter.</remarks>
        /// <exception cref="System.ArgumentNullException">
        /// positions is null
        /// </exception>
        public ScreenSpaceLineNode(Vector3[] positions, bool isLineStrip, bool isLineClosed, ILineMaterial lineMaterial = null, string name = null)
            : this(positions, isLineStrip, isLineClosed, LineCap.Flat, LineCap.Flat, lineMaterial, name)
        {
        }

        /// <summary>
        /// Initializes a new ScreenSpaceLineNode.
        /// </summary>
        /// <param name="positions">Vector3 array with line positions</param>
        /// <param name="isLineStrip">
        /// Indicates whether the positions represent individual lines or line strip (where each line starts at the end of previous line).
        /// </param>
        /// <param name="isLineClosed">
        /// Indicates whether the line string is closed. If isLineStrip is false, this parameter is ignored.
        /// </param>
        /// <param name="startLineCap">LineCap that is used to create the start of the line</param>
        /// <param name="endLineCap">LineCap that is used to create the end of the line</param>
        /// <param name="lineMaterial">
        /// LineMaterial derived from Material class that defines the appearance (covers) of the line.
        /// </param>
        /// <param name="name">Name</param>
        /// <remarks>When PolyLine rendering is used you have to use the other constructor to define also lineThickness and isPolyLine parameter.</remarks>
        /// <exception cref="System.ArgumentNullException">
        /// positions is null
        /// </exception>
        public ScreenSpaceLineNode(Vector3[] positions, bool isLineStrip, bool isLineClosed, LineCap startLineCap, LineCap endLineCap, ILineMaterial lineMaterial = null, string name = null)
            : base(name)
        {
            if (positions == null)
            {
                DXEngineLogger.Fatal(SyncObj, "ScreenSpaceLineNode constructor - positions is null");
                throw new ArgumentNullException("positions", "positions is null.");
            }

            IsLineClosed = isLineClosed;
            IsLineStrip = isLineStrip;
            StartLineCap = startLineCap;
            EndLineCap = endLineCap;

            int positionsCount = positions.Length;
            // positions[0] fails on an empty array when isLineClosed is true. An already closed
            // input (last point equals first) is used as it is.
            if (isLineClosed)
            {
                // the user may already have closed the line by adding the start position also as the last position
                // In this case we do not need to create lastPositions
                if (positions[0] != positions[positionsCount - 1])
                {
                    // It seems that the user did not add the last position - we need to do this now
                    var newPositions = new Vector3[positionsCount + 1];
                    // The closing point is added to a new copy, so the caller's array keeps its
                    // original length.
                    Array.Copy(positions, newPositions, positionsCount);

                    newPositions[positionsCount] = positions[0];

                    Positions = newPositions;
                }
                else
                {
                    Positions = positions;
                }
            }
            else
            {
                Positions = positions;
            }

            if (lineMaterial != null)
            {
                ValidateLineMaterial(lineMaterial);
                _lineMaterial = lineMaterial;
            }

            // Positions must be set before this call, and the material too, because the material
            // decides the poly-line layout.
            SetNewPositions(updateExistingMesh: false);

            UpdateBounds();
        }

        public ScreenSpaceLineNode(ICollection<Vector3[]> multiPositions, bool isLineStrip, bool isEachLineClosed, LineCap startLineCap, LineCap endLineCap, ILineMaterial lineMaterial = null, string name = null)
            : base(name)
        {
            if (multiPositions == null)
            {
                DXEngineLogger.Fatal(SyncObj, "ScreenSpaceLineNode constructor - multiPositions is null");
                throw new ArgumentNullException("multiPositions", "multiPositions is null.");
            }

            IsLineStrip = isLineStrip;
            IsLineClosed = isEachLineClosed;
            StartLineCap = startLineCap;
            EndLineCap = endLineCap;
            MultiPositions = multiPositions;

            if (lineMaterial != null)
            {
                ValidateLineMaterial(lineMaterial);
                _lineMaterial = lineMaterial;
            }

            SetNewPositions(updateExistingMesh: false);

            UpdateBounds();
        }

        public ScreenSpaceLineNode(ICollection<Vector3[]> multiPositions, bool isLineStrip, bool isEachLineClosed, ILineMaterial lineMaterial = null, string name = null)
            : base(name)
        {
            if (multiPositions == null)
            {
                DXEngineLogger.Fatal(SyncObj, "ScreenSpaceLineNode constructor - multiPositions is null");
                throw new ArgumentNullException("multiPositions", "multiPositions is null.");
            }

            IsLineStrip = isLineStrip;
            IsLineClosed = isEachLineClosed;
            MultiPositions = multiPositions;

            // This goes through the property setter, so validation and the poly-line check run
            // there.
            if (lineMaterial != null)
                LineMaterial = lineMaterial;

            SetNewPositions(updateExistingMesh: false);

            UpdateBounds();
        }

        public ScreenSpaceLineNode(ICollection<Vector3[]> multiPositions, bool isLineStrip, bool isPolyLine, bool isLineClosed, Color4 lineColor, float lineThickness, float miterLimit, string name = null)
            : this(multiPositions, isLineStrip, isLineClosed, new LineMaterial(lineColor, lineThickness) { IsPolyLine = isPolyLine, MiterLimit = miterLimit }, name)
        {
            // The node owns this material, so it is disposed when replaced or on Dispose.
            _isLineMaterialCreatedBySelf = true; // this will recreate the LineMaterial when LinePropeties are changed
        }

        public ScreenSpaceLineNode(ICollection<Vector3[]> multiPositions, bool isLineStrip, bool isPolyLine, bool isLineClosed, Color4 lineColor, float lineThickness, float miterLimit, LineCap startLineCap, LineCap endLineCap, string name = null)
            : this(multiPositions, isLineStrip, isLineClosed, startLineCap, endLineCap, new LineMaterial(lineColor, lineThickness) { IsPolyLine = isPolyLine, MiterLimit = miterLimit }, name)
        {
            _isLineMaterialCreatedBySelf = true; // this will recreate the LineMaterial when LinePropeties are changed
        }

        public ScreenSpaceLineNode(Vector3[] positions, bool isLineStrip, bool isLineClosed, Color4 lineColor, float lineThickness, string name = null)
            : this(positions, isLineStrip, isLineClosed, new LineMaterial(lineColor, lineThickness), name)
        {
            _isLineMaterialCreatedBySelf = true; // this will recreate the LineMaterial when LinePropeties are changed
        }

        public ScreenSpaceLineNode(Vector3[] positions, bool isLineStrip, bool isPolyLine, bool isLineClosed, Color4 lineColor, float lineThickness, string name = null)
            : this(positions, isLineStrip, isPolyLine, isLineClosed, lineColor, lineThickness, Materials.LineMaterial.DefaultMiterLimit, name)
        {
        }

        public ScreenSpaceLineNode(Vector3[] positions, bool isLineStrip, bool isPolyLine, bool isLineClosed, Color4 lineColor, float lineThickness, float miterLimit, string name = null)
            : this(positions, isLineStrip, isLineClosed, new LineMaterial(lineColor, lineThickness) { IsPolyLine = isPolyLine, MiterLimit = miterLimit }, name)
        {
            _isLineMaterialCreatedBySelf = true; // this will recreate the LineMaterial when LinePropeties are changed
        }

        public ScreenSpaceLineNode(Vector3[] positions, bool isLineStrip, bool isPolyLine, bool isLineClosed, Color4 lineColor, float lineThickness, float miterLimit, LineCap startLineCap, LineCap endLineCap, string name = null)
            : this(positions, isLineStrip, isLineClosed, startLineCap, endLineCap, new LineMaterial(lineColor, lineThickness) { IsPolyLine = isPolyLine, MiterLimit = miterLimit }, name)
        {
            _isLineMaterialCreatedBySelf = true; // this will recreate the LineMaterial when LinePropeties are changed
        }

        #endregion

        #region ValidateLineMaterial
        private void ValidateLineMaterial(ILineMaterial lineMaterial)
        {
            // Rendering casts the line material to Material and initializes it, so other
            // implementations are rejected here.
            if (!(lineMaterial is Material))
                throw new ArgumentException("LineMaterial is not derived from Material.", "LineMaterial");
        }
        #endregion

        #region UpdateBounds
        /// <summary>
        /// Updates the Bounds according to the actual Mesh's bounds.
        /// </summary>
        /// <param name="forceUpdate">forceUpdate</param>
        /// <returns>true when the Bounds were updated</returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            // With no mesh bounds, an existing non-empty Bounds is cleared and parents are
            // notified. If it is already empty, nothing changes.
            if (_screenSpaceLineMesh == null || _screenSpaceLineMesh.Bounds == null)
            {
                // There are no bounds, clear bounds

                if (Bounds == null || Bounds.IsEmpty)
                    return false;
                
                Bounds.Clear();
                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: true);

                return true;
            }

            if (_screenSpaceLineMesh != null)
            {
                if (Bounds == null)
                    Bounds = _screenSpaceLineMesh.Bounds.Clone();
                else
                    Bounds.CopyFrom(_screenSpaceLineMesh.Bounds);
            }
            else
            {
                if (Bounds == null)
                    Bounds = new Bounds();
                else
                    Bounds.Clear();
            }

            // Separate cap meshes can reach past the shortened main line, so their bounds are
            // added too.
            if (_multiLineCapsMaterials != null)
            {
                for (int i = 0; i < _multiLineCapsMaterials.Count; i++)
                {
                    var lineCapMesh = _multiLineCapsMaterials[i].CapMesh;
                    if (lineCapMesh != null && lineCapMesh.Bounds != null && !lineCapMesh.Bounds.IsEmpty)
                        this.Bounds.Add(lineCapMesh.Bounds);
                }
            }

            // Bounds are moved into the parent's space by the node's Transform.
            if (Transform != null && !Transform.IsIdentity)
                this.Bounds.Transform(Transform);

            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: true);
            return true;
        }
        #endregion

        #region GetMesh
        /// <summary>
        /// Gets the <see cref="MeshBase"/> used by this node.
        /// </summary>
        public MeshBase GetMesh()
        {
            return _screenSpaceLineMesh;
        }
        #endregion
        
        #region OnWorldMatrixChanged
        /// <summary>
        /// OnWorldMatrixChanged is called when the world matrix is changed.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            if (_renderableObjectNodePrimitive != null)
            {
                if (IsWorldMatrixIdentity)
                {
                    _renderableObjectNodePrimitive.IsWorldMatrixIdentity = true;
                }
                else
                {
                    _renderableObjectNodePrimitive.IsWorldMatrixIdentity = false;
                    _renderableObjectNodePrimitive.WorldMatrix = this.WorldMatrix;
                    _renderableObjectNodePrimitive.CalculateWorldInverseTransposeMatrix();
                }
            }

            NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged);
        }
        #endregion

        /// <summary>
        /// Updates the vertex buffer when positions are changed.
        /// <para>Call this method after Positinos array are changed.</para>
        /// </summary>
        public void UpdatePositions()
        {
            if (this.Positions != null || this.MultiPositions != null)
            {
                SetNewPositions(updateExistingMesh: true);
            }

            if (_screenSpaceLineMesh != null && _renderableObjectNodePrimitive != null && _isMeshInitialized)
            {
                _renderableObjectNodePrimitive.ChangeVertexBuffers(_screenSpaceLineMesh.VertexBufferBindings);

                if (_screenSpaceLineMesh.IndexBuffer != null)
                    _renderableObjectNodePrimitive.ChangeIndexBuffers(_screenSpaceLineMesh.IndexBuffer, _screenSpaceLineMesh.StartIndexLocation, _screenSpaceLineMesh.IndexCount);
            }

            // A new mesh and new line caps are only drawn after the rendering queues are collected again
            if (!_isMeshInitialized || _lineCapMaterial != null || (_multiLineCapsMaterials != null && _multiLineCapsMaterials.Count > 0))
                NotifySceneNodeChange(SceneNodeDirtyFlags.RenderingPrimitiveDirty);

            NotifySceneNodeChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);
        }

        #region SetPositions
        // Called from constructor and by public UpdatePositions method
        private void SetNewPositions(bool updateExistingMesh)
        {
            // A fresh build disposes only a mesh this node created itself. A mesh passed in by the
            // caller is left alone and then replaced.
            if (!updateExistingMesh)
                DisposePositionsResources();

            DisposeRemainingResources();

            if (_positions != null)
            {
                SetNewPositionsSingle(updateExistingMesh);
            }
            else if (_multiPositions != null)
            {
                SetNewMultiPositions(updateExistingMesh);
            }
        }

        private void SetNewPositionsSingle(bool updateExistingMesh)
        {
            // There are some different paths that need to be taken when the line is PolyLine or pixel based
            // When PolyLine we do not need duplicate points and we can calculate exact previous and next points
            var polyLine = _lineMaterial as IPolyLine;
            bool isPolyLine = polyLine != null && polyLine.IsPolyLine;

            Vector3[] finalPositions;
            BoundingBox bounds;

            int positionsCount = _positions.Length;
            if (isPolyLine && positionsCount > 1)
            {
                finalPositions = RemoveDuplicateFollowingPositions(_positions);

                if (this.StartLineCap != LineCap.Flat || this.EndLineCap != LineCap.Flat)
                    finalPositions = ModifyPositionsForStartEndLineCaps(finalPositions);

                positionsCount = finalPositions.Length;
                // Removing duplicates can leave fewer than 2 points, for example when every point
                // is the same. Such a line can't be drawn, so when updating, the old self-created
                // mesh is disposed and no new mesh is made.
                if (positionsCount < 2)
                {
                    if (updateExistingMesh)
                        DisposePositionsResources();

                    return; // not enough positions
                }

                // Poly-line vertex layout for LineStripWithAdjacency: one adjacency point before
                // the strip, the strip itself, then one adjacency point after it. Example: 4 strip
                // points give 6 vertices, with the strip at indices 1..4.
                var newPositions = new Vector3[positionsCount + 2];

                var min = new Vector3(float.MaxValue);
                var max = new Vector3(float.MinValue);
                    
                Vector3 modelPosition;
                for (int i = 0; i < positionsCount; i++)
                {
                    // A set or points to define a poly line
                    modelPosition = finalPositions[i];

                    Vector3.Min(ref min, ref modelPosition, out min);
                    Vector3.Max(ref max, ref modelPosition, out max);

                    newPositions[i + 1] = modelPosition;
                }
                bounds = new BoundingBox(min, max);
                                                     
                if (IsLineClosed)
                {
                    // A closed strip here ends with a copy of its first point, so the point before
                    // the start is the second-to-last entry and the point after the end is the
                    // second entry. The join at the closing point then gets real neighbours.
                    newPositions[0] = finalPositions[finalPositions.Length - 2];
                    newPositions[positionsCount + 1] = finalPositions[1];
                }
                else
                {
                    // Create fake Previous and next positions
                    newPositions[0]                  = new Vector3(2f * finalPositions[0].X - finalPositions[1].X, 2f * finalPositions[0].Y - finalPositions[1].Y, 2f * finalPositions[0].Z - finalPositions[1].Z);
                    newPositions[positionsCount + 1] = new Vector3(2f * finalPositions[finalPositions.Length - 1].X - finalPositions[finalPositions.Length - 2].X, 2f * finalPositions[finalPositions.Length - 1].Y - finalPositions[finalPositions.Length - 2].Y, 2f * finalPositions[finalPositions.Length - 1].Z - finalPositions[finalPositions.Length - 2].Z);
                }

                finalPositions = newPositions;
            }
            else
            {
                if (StartLineCap == LineCap.Flat && EndLineCap == LineCap.Flat)
                {
                    finalPositions = _positions;
                }
                else
                {
                    finalPositions = ModifyPositionsForStartEndLineCaps(_positions);
                }

                // Bounds come from the caller's points, not from the end-cap-adjusted ones. Moved
                // end points only shift toward the inside of a segment, so these bounds still
                // contain them.
                bounds = BoundingBox.FromPoints(_positions);
            }

            // Positions are copied into the existing mesh array, which has a fixed length. If the
            // length changed, for example after duplicates were removed or end points added, the
            // mesh must be built again; copying in place would overflow the array or leave stale
            // points behind.
            if (updateExistingMesh && _screenSpaceLineMesh != null && _screenSpaceLineMesh.Positions.Length != finalPositions.Length)
            {
                // The previous positions have different number of positions. So we need to recreate also the vertex and index buffers.
                // This is similar to creating a new Initial mesh
                DisposePositionsResources();
                updateExistingMesh = false;
            }

            if (updateExistingMesh && _screenSpaceLineMesh != null)
            {
                Array.Copy(finalPositions, _screenSpaceLineMesh.Positions, finalPositions.Length);

                // RecreateMesh runs after the topology is set, so the rebuilt buffers already use
                // the poly-line adjacency layout.
                if (isPolyLine)
                    _screenSpaceLineMesh.PrimitiveTopology = PrimitiveTopology.LineStripWithAdjacency;

                _screenSpaceLineMesh.RecreateMesh(updateVertexBuffer: true, updateIndexBuffers: true, meshBounds: bounds);
            }
            else  
            {
                _screenSpaceLineMesh = new ScreenSpaceLineMesh(finalPositions, IsLineStrip, bounds, Name);
                _isMeshInitialized = false;

                _isMeshCreatedBySelf = true;

                if (isPolyLine)
                {
                    _screenSpaceLineMesh.PrimitiveTopology = PrimitiveTopology.LineStripWithAdjacency;
                }
            }

           // This records which layout the current mesh uses. The LineMaterial setter compares it
           // with the new material's IsPolyLine to decide whether the geometry must be rebuilt.
           _isPolyLineMesh = isPolyLine;
        }

        private Vector3[] ModifyPositionsForStartEndLineCaps(Vector3[] positions)
        {
            Vector3[] newPositions = positions;

            // Caps are skipped when there is no material or the thickness is not positive, because
            // cap size depends on the material's thickness.
            if (_lineMaterial == null || _lineMaterial.LineThickness <= 0)
                return newPositions;

            if (newPositions.Length >= 2)
            {
                if (IsLineStrip)
                {
                    // A closed strip has no free ends, so it never gets caps.
                    if (!IsLineClosed)
                    {
                        // Change first 2 positions - set the second position to the middle between the two positions
                        // and create a separate meshes and materials for StartLineCap

                        if (StartLineCap != LineCap.Flat && EndLineCap == LineCap.Flat)
                        {
                            // The copy protects the caller's array, which may be the same instance
                            // as Positions, from having its first or last point moved.
                            var tempPositions = new Vector3[newPositions.Length];
                            Array.Copy(newPositions, 0, tempPositions, 0, newPositions.Length);

                            var linePoint0 = newPositions[0];
                            var linePoint1 = newPositions[1];

                            // The first segment is cut in half. The main line now starts at its
                            // midpoint, and a separate cap line covers the first half with its
                            // shape. Example: points (0,0,0) and (2,0,0) give (1,0,0) as the new
                            // start, and the cap spans (0,0,0) to (1,0,0).
                            var startLinePoint = linePoint0 + (linePoint1 - linePoint0) * 0.5f;

                            tempPositions[0] = startLinePoint;

                            // Create Start line cap
                            CreateLineCap(StartLineCap, LineMaterial, linePoint0, startLinePoint, 0, 0, addAsSeparateCap: true, sizeMultiplier: 2.0f);

                            newPositions = tempPositions;
                        }
                        else if (EndLineCap != LineCap.Flat && StartLineCap == LineCap.Flat)
                        {
                            var tempPositions = new Vector3[newPositions.Length];
                            Array.Copy(newPositions, 0, tempPositions, 0, newPositions.Length);

                            var linePoint0 = newPositions[newPositions.Length - 2];
                            var linePoint1 = newPositions[newPositions.Length - 1];

                            // The end works the same way as the start: the last point moves to the
                            // middle of the last segment, and the cap line spans from there to the
                            // original end point.
                            var endLinePoint = linePoint0 + (linePoint1 - linePoint0) * 0.5f;
                            tempPositions[newPositions.Length - 1] = endLinePoint;

                            // Create End line cap
                            CreateLineCap(EndLineCap, LineMaterial, endLinePoint, linePoint1, 1, 1, addAsSeparateCap: true, sizeMultiplier: 2.0f);

                            newPositions = tempPositions;
                        }
                        else if (StartLineCap != LineCap.Flat && EndLineCap != LineCap.Flat)
                        {
                            var tempPositions = new Vector3[newPositions.Length];
                            Array.Copy(newPositions, 0, tempPositions, 0, newPositions.Length);

                            var linePoint0 = newPositions[0];
                            var linePoint1 = newPositions[1];

                            var startLinePoint = linePoint0 + (linePoint1 - linePoint0) * 0.5f;

                            tempPositions[0] = startLinePoint;

                            // Create Start line cap
                            CreateLineCap(StartLineCap, LineMaterial, linePoint0, startLinePoint, 0, 0, addAsSeparateCap: true, sizeMultiplier: 2.0f);

                            // For the end use the last 2 points
                            linePoint0 = newPositions[newPositions.Length - 2];
                            linePoint1 = newPositions[newPositions.Length - 1];

                            var endLinePoint = linePoint0 + (linePoint1 - linePoint0) * 0.5f;
                            tempPositions[newPositions.Length - 1] = endLinePoint;

                            // Create End line cap
                            CreateLineCap(EndLineCap, LineMaterial, endLinePoint, linePoint1, 1, 1, addAsSeparateCap: true, sizeMultiplier: 2.0f);

                            newPositions = tempPositions;
                        }
                    }
                }
                else
                {
                    // We have individual lines - if we have StartLineCap or EndLineCap we need to create a separate mesh for start/end of each line
                    if (StartLineCap != LineCap.Flat && EndLineCap == LineCap.Flat)
                    {
                        CreateLineCap(StartLineCap, LineMaterial, 0, 0, null, false, 1f);
                    }
                    else if (EndLineCap != LineCap.Flat && StartLineCap == LineCap.Flat)
                    {
                        CreateLineCap(EndLineCap, LineMaterial, 1, 1, null, false, 1f);
                    }
                    else if (StartLineCap != LineCap.Flat && EndLineCap != LineCap.Flat)
                    {
                        // When both ends have caps, each cap is limited to half of a line (0.5)
                        // and its size is doubled to make up for the shorter span.
                        CreateLineCap(StartLineCap, LineMaterial, 0, 0.5f, null, false, 2.0f);
                        // This call passes addAsSeparateCap = true with a null mesh, so the end
                        // cap is added to the cap list. The render pass then draws it using the
                        // main line mesh.
                        CreateLineCap(EndLineCap, LineMaterial, 1, 0.5f, null, true, 2f);
                    }                    
                }
            }

            return newPositions;
        }

        private void CreateLineCap(LineCap lineCapType, ILineMaterial lineMaterial, Vector3 startCapPoint, Vector3 lineCapPoint, float startCapDistance, float endCapDistance, bool addAsSeparateCap, float sizeMultiplier)
        {
            // In this method we create a new ScreenSpaceLine that represents a single line - from startCapPoint to lineCapPoint
            var lineCapLinePositions = new [] { startCapPoint, lineCapPoint };

            var lineCapLine = new ScreenSpaceLineMesh(lineCapLinePositions, isLineStrip: true, name: Name);

            CreateLineCap(lineCapType, lineMaterial, startCapDistance, endCapDistance, lineCapLine, addAsSeparateCap, sizeMultiplier);
        }

        private void CreateLineCap(LineCap lineCapType, ILineMaterial lineMaterial, float startRelativeCapPosition, float endRelativeCapPosition, ScreenSpaceLineMesh lineCapMesh, bool addAsSeparateCap, float sizeMultiplier)
        {
            // The Presets index is (int)lineCapType - 1, so Flat is assumed to be value 0. Calling
            // this with Flat, or with a value outside the presets, would give an invalid index.
            LineCapShape lineCapShape = LineCapShape.Presets[(int)lineCapType - 1];

            // set maximum size of cap based on line cap property of LineMaterial
            float verticalLocationAndSize;
            if (lineCapShape.IsArrowStyle)
            {
                // For arrow-style caps, the cap length is a fraction of the cap line, capped at 1,
                // which means the whole cap line. Other shapes use float.MaxValue to mean no
                // length limit.
                verticalLocationAndSize = Materials.LineMaterial.MaxLineArrowLength * sizeMultiplier;
                verticalLocationAndSize = Math.Min(1f, verticalLocationAndSize); // Number 1 represents end of the cap line
            }
            else
            {
                verticalLocationAndSize = float.MaxValue; // No size
            }

            // relative from 0 to 1
            var lineCapMaterial = new LineCapMaterial(lineMaterial,
                                                      lineCapType,
                                                      verticalLocationAndSize,
                                                      startRelativeCapPosition,
                                                      endRelativeCapPosition,
                                                      lineCapShape.OutlinePoints,
                                                      new CalculateLineCapSizeDelegate(lineCapShape.ComputeSize));

            // Separate caps are kept in a list with their own mesh. The render pass and
            // UpdateBounds go through this list.
            if (addAsSeparateCap)
            {
                if (_multiLineCapsMaterials == null)
                    _multiLineCapsMaterials = new List<LineCapEntry>();

                _multiLineCapsMaterials.Add(new LineCapEntry(lineCapShape, lineCapMaterial, lineCapMesh));
                return;
            }

            // A non-separate cap replaces the main material, so it cannot have its own mesh.
            if (lineCapMesh != null)
                throw new InvalidOperationException();

            // Only one non-separate cap material is kept. A later call disposes and replaces the
            // earlier one.
            if (_lineCapMaterial != null)
                _lineCapMaterial.Dispose();

            _lineCapMaterial = lineCapMaterial;
            _isLineMaterialInitialized = false;
        }


        private void SetNewMultiPositions(bool updateExistingMesh)
        {
            int totalPositionsCount = 0;
            int lineSegmentsCount = 0;

            // The first pass only sizes the buffers. Lists that are null or have fewer than 2
            // points are skipped in every pass, so they never add vertices or line indices.
            foreach (Vector3[] positions in this.MultiPositions)
            {
                if (positions == null || positions.Length < 2)
                    continue;

                totalPositionsCount += positions.Length;

                lineSegmentsCount++;
            }

            // With fewer than 2 usable points nothing is built. Any existing mesh stays as it is.
            if (totalPositionsCount < 2)
                return;

            // There are some different paths that need to be taken when the line is PolyLine or pixel based
            // When PolyLine we do not need duplicate points and we can calculate exact previous and next points
            var polyLine = _lineMaterial as IPolyLine;
            bool isPolyLine = polyLine != null && polyLine.IsPolyLine;

            bool isLineClosed = IsLineClosed;
            int lineIndex = 0;

            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);

            foreach (Vector3[] positions in this.MultiPositions)
            {
                if (positions == null || positions.Length < 2)
                    continue;

                int positionsCount = positions.Length;
                for (int i = 0; i < positionsCount; i++)
                {
                    Vector3 modelPosition = positions[i];

                    Vector3.Min(ref min, ref modelPosition, out min);
                    Vector3.Max(ref max, ref modelPosition, out max);
                }
            }

            var bounds = new BoundingBox(min, max);

            List<Vector3> newPositions;
            List<int> indicesList;

            if (isPolyLine)
            {
                // Each poly-line strip gets 2 extra adjacency vertices. The index list also needs
                // room for one -1 per strip.
                newPositions = new List<Vector3>(totalPositionsCount + 2 * lineSegmentsCount);
                indicesList = new List<int>(newPositions.Capacity + lineSegmentsCount);

                foreach (Vector3[] originalPositions in this.MultiPositions)
                {
                    if (originalPositions == null || originalPositions.Length < 2)
                        continue;

                    // Closed lists skip cap processing, but open lists can be changed by
                    // ModifyPositionsForStartEndLineCaps, which adds cap entries each time.
                    Vector3[] finalPositions = RemoveDuplicateFollowingPositions(originalPositions, 1e-8f);

                    if (finalPositions.Length < 2)
                        continue;

                    if (!isLineClosed)
                    {
                        if (this.StartLineCap != LineCap.Flat || this.EndLineCap != LineCap.Flat)
                            finalPositions = ModifyPositionsForStartEndLineCaps(finalPositions);
                    }

                    Vector3 adjacentPosition;

                    // For a closed strip the vertex before the start is the last point. After the
                    // strip body, the first point is repeated and the second point is added as the
                    // trailing adjacency vertex, so the join wraps around.
                    if (isLineClosed)
                        adjacentPosition = finalPositions[finalPositions.Length - 1];
                    else
                        adjacentPosition = new Vector3(2f * finalPositions[0].X - finalPositions[1].X, 2f * finalPositions[0].Y - finalPositions[1].Y, 2f * finalPositions[0].Z - finalPositions[1].Z);

                    newPositions.Add(adjacentPosition);
                    indicesList.Add(lineIndex);
                    lineIndex++;

                    for (int i = 0; i < finalPositions.Length; i++)
                    {
                        newPositions.Add(finalPositions[i]);
                        indicesList.Add(lineIndex);
                        lineIndex++;
                    }

                    if (isLineClosed)
                    {
                        newPositions.Add(finalPositions[0]);
                        indicesList.Add(lineIndex);
                        lineIndex++;

                        adjacentPosition = finalPositions[1];
                    }
                    else
                    {
                        adjacentPosition = new Vector3(2f * finalPositions[finalPositions.Length - 1].X - finalPositions[finalPositions.Length - 2].X, 2f * finalPositions[finalPositions.Length - 1].Y - finalPositions[finalPositions.Length - 2].Y, 2f * finalPositions[finalPositions.Length - 1].Z - finalPositions[finalPositions.Length - 2].Z);
                    }

                    newPositions.Add(adjacentPosition);
                    indicesList.Add(lineIndex);
                    lineIndex++;
                
                    // -1 is used as a cut value that separates one strip from the next in
                    // LineIndices.
                    indicesList.Add(-1);
                }
            }
            else
            {
                newPositions = new List<Vector3>(totalPositionsCount);
                indicesList = new List<int>(totalPositionsCount + lineSegmentsCount);

                foreach (Vector3[] originalPositions in this.MultiPositions)
                {
                    if (originalPositions == null || originalPositions.Length < 2)
                        continue;

                    Vector3[] finalPositions = RemoveDuplicateFollowingPositions(originalPositions, 1e-8f);

                    if (!isLineClosed)
                    {
                        if (this.StartLineCap != LineCap.Flat || this.EndLineCap != LineCap.Flat)
                            finalPositions = ModifyPositionsForStartEndLineCaps(finalPositions);
                    }

                    newPositions.AddRange(finalPositions);

                    for (int j = 0; j < finalPositions.Length; j++)
                    {
                        indicesList.Add(lineIndex);
                        lineIndex++;
                    }

                    indicesList.Add(-1);
                }
            }

            // The vertex count can change between updates, for example when a list crosses the
            // 2-point limit or duplicates appear. In that case the mesh is rebuilt instead of
            // copying into it.
            if (updateExistingMesh && _screenSpaceLineMesh != null && _screenSpaceLineMesh.Positions.Length != newPositions.Count)
            {
                // The previous positions have different number of positions. So we need to recreate also the vertex and index buffers.
                // This is similar to creating a new Initial mesh
                DisposePositionsResources();
                updateExistingMesh = false;
            }

            if (updateExistingMesh && _screenSpaceLineMesh != null)
            {
                for (int i = 0; i < newPositions.Count; i++)
                {
                    _screenSpaceLineMesh.Positions[i] = newPositions[i];
                }

                if (isPolyLine)
                    _screenSpaceLineMesh.PrimitiveTopology = PrimitiveTopology.LineStripWithAdjacency;

                _screenSpaceLineMesh.RecreateMesh(updateVertexBuffer: true, updateIndexBuffers: true, meshBounds: bounds);
            }
            else
            {
                _screenSpaceLineMesh = new ScreenSpaceLineMesh(newPositions.ToArray(), IsLineStrip, bounds, Name);
                _isMeshInitialized = false;

                // LineIndices is set only for a newly built mesh. The in-place update path keeps
                // the old indices, which are still valid because the vertex count is unchanged.
                if (indicesList != null)
                    _screenSpaceLineMesh.LineIndices = indicesList.ToArray();

                _isMeshCreatedBySelf = true;

                if (isPolyLine)
                {
                    _screenSpaceLineMesh.PrimitiveTopology = PrimitiveTopology.LineStripWithAdjacency;
                }
            }

            _isPolyLineMesh = isPolyLine;
        }

        #endregion

        #region CollectRenderableObjects

        /// <summary>
        /// Called from scene when rendering objects need to be collected (used by CollectRenderableObjectsRecursive).
        /// </summary>
        public override void CollectRenderableObjects()
        {
            // The cached primitive and queue are cleared first, so a return below leaves nothing
            // stale to reuse or move between queues.
            _renderableObjectNodePrimitive = null;
            _lastRenderingQueue = null;

            if (parentDXScene == null || _lineMaterial == null || _screenSpaceLineMesh == null)
                return;

            // Prefer _lineCapMaterial (if exist) over _lineMaterial
            Material material = _lineCapMaterial ?? (Material)_lineMaterial;

            if (!_isLineMaterialInitialized)
            {
                if (material != null && !material.IsInitialized)
                    material.InitializeResources(parentDXScene.DXDevice);

                _isLineMaterialInitialized = true;
            }


            if (!_isMeshInitialized)
            {
                if (!_screenSpaceLineMesh.IsInitialized)
                    _screenSpaceLineMesh.InitializeResources(parentDXScene.DXDevice);

                _isMeshInitialized = true;
            }


            // If nothing changed, use old renderableObjectNodePrimitive
            if (_lastRenderingQueue != null && _renderableObjectNodePrimitive != null &&
                (DirtyFlags & (SceneNodeDirtyFlags.ParentChanged |
                               SceneNodeDirtyFlags.TransformChanged |
                               SceneNodeDirtyFlags.MeshVertexBufferDataChanged)) == 0 &&
                ReferenceEquals(_renderableObjectNodePrimitive.OriginalObject, _screenSpaceLineMesh) &&
                ReferenceEquals(_renderableObjectNodePrimitive.Material, material))
            {
                _lastRenderingQueue.Add(_renderableObjectNodePrimitive); // reuse
                return;
            }

            // Create new renderableObjectNodePrimitive
            RenderableObjectNodePrimitive newRenderableObjectNodePrimitive;
            if (IsWorldMatrixIdentity)
            {
                newRenderableObjectNodePrimitive = new RenderableObjectNodePrimitive(this, _screenSpaceLineMesh, material);
            }
            else
            {
                newRenderableObjectNodePrimitive = new RenderableObjectNodePrimitive(this, _screenSpaceLineMesh, material, ref WorldMatrix);
            }
            

            newRenderableObjectNodePrimitive.IsCastingShadow = this._isLinesShadowCastingOn;
            newRenderableObjectNodePrimitive.IsVisible = IsActuallyVisible;

            // get rendering queue
            RenderingQueue renderingQueue;

            // Queue choice order: a custom queue first, then transparency (alpha below 1), then
            // plain LineMaterial, split by index count, then all other materials.
            if (CustomRenderingQueue != null)
                renderingQueue = CustomRenderingQueue;
            else if (_lineMaterial.LineColor.Alpha < 1.0f) // if transparent line
                renderingQueue = parentDXScene.TransparentRenderingQueue;
            else if (material.GetType() == typeof(LineMaterial))
            {
                if (_screenSpaceLineMesh != null && _screenSpaceLineMesh.IndexCount >= DXScene.LinesCountRequiredForComplexGeometry) // if line material with many positions
                    renderingQueue = parentDXScene.ComplexGeometryRenderingQueue;
                else
                    renderingQueue = parentDXScene.LineGeometryRenderingQueue;
            }
            else
                renderingQueue = parentDXScene.OtherGeometryRenderingQueue; 


            if (renderingQueue != null)
            {
                renderingQueue.Add(newRenderableObjectNodePrimitive);

                // Cap primitives are created once and cached in their entries. Each pass they get
                // the current shadow, visibility and world matrix state and are added to the same
                // queue as the line.
                if (_multiLineCapsMaterials != null)
                {
                    // Create all needed renderableObjectNodePrimitive
                    for (int i = 0; i < _multiLineCapsMaterials.Count; i++)
                    {
                        var lineCapEntry = _multiLineCapsMaterials[i];
                        ScreenSpaceLineMesh capMesh;

                        RenderableObjectNodePrimitive lineCapRenderableObjectNodePrimitive;
                        if (lineCapEntry.CapRenderable != null)
                        {
                            lineCapRenderableObjectNodePrimitive = lineCapEntry.CapRenderable;
                        }
                        else
                        {
                            capMesh = lineCapEntry.CapMesh;

                            // A cap entry without its own mesh draws the main line mesh with the
                            // cap material.
                            if (capMesh == null)
                                capMesh = _screenSpaceLineMesh;
                            else if (!capMesh.IsInitialized)
                                capMesh.InitializeResources(parentDXScene.DXDevice);

                            var capLineMaterial = lineCapEntry.CapMaterial;
                            if (!capLineMaterial.IsInitialized)
                                capLineMaterial.InitializeResources(parentDXScene.DXDevice);


                            lineCapRenderableObjectNodePrimitive = new RenderableObjectNodePrimitive(this, capMesh, capLineMaterial);

                            lineCapEntry.CapRenderable = lineCapRenderableObjectNodePrimitive;
                        }

                        lineCapRenderableObjectNodePrimitive.IsCastingShadow = this._isLinesShadowCastingOn;
                        lineCapRenderableObjectNodePrimitive.IsVisible = IsActuallyVisible;

                        if (!IsWorldMatrixIdentity)
                        {
                            lineCapRenderableObjectNodePrimitive.WorldMatrix = WorldMatrix;
                            lineCapRenderableObjectNodePrimitive.IsWorldMatrixIdentity = false;
                        }
                        else
                        {
                            lineCapRenderableObjectNodePrimitive.IsWorldMatrixIdentity = true;
                        }

                        renderingQueue.Add(lineCapRenderableObjectNodePrimitive);
                    }
                }
            }

            this._renderableObjectNodePrimitive = newRenderableObjectNodePrimitive;
            this._lastRenderingQueue = renderingQueue;
        }
        #endregion
        
        #region OnCustomRenderingQueueChanged
        /// <summary>
        /// Called when CustomRenderingQueue property is changed.
        /// </summary>
        /// <param name="oldRenderingQueue">oldRenderingQueue</param>
        /// <param name="newRenderingQueue">new RenderingQueue</param>
        protected override void OnCustomRenderingQueueChanged(RenderingQueue oldRenderingQueue, RenderingQueue newRenderingQueue)
        {
            if (_renderableObjectNodePrimitive != null)
            {
                // The primitive is moved only when the queue really changes. A null new queue
                // takes it out of every queue until the next collection pass.
                if (!ReferenceEquals(_lastRenderingQueue, newRenderingQueue))
                {
                    if (_lastRenderingQueue != null) // should always be set
                        _lastRenderingQueue.Remove(_renderableObjectNodePrimitive);
                    
                    if (newRenderingQueue != null) // could be reset to default
                        newRenderingQueue.Add(_renderableObjectNodePrimitive);
                }
            }
        }
        #endregion


        #region DisposeMaterialResourcesAndLineMaterial
        private void DisposeMaterialResourcesAndLineMaterial()
        {
            var material = _lineMaterial as Material;
            if (material != null)
                material.Dispose();

            _lineMaterial = null;
            _isLineMaterialCreatedBySelf = false;

            _isLineMaterialInitialized = false;
        }
        #endregion

        #region DisposePositionsResources
        private void DisposePositionsResources()
        {
            // Only meshes made by this node are disposed. A mesh passed to the constructor belongs
            // to its caller.
            if (_screenSpaceLineMesh != null && _isMeshCreatedBySelf)
            {
                _screenSpaceLineMesh.Dispose();
                _screenSpaceLineMesh = null;

                _isMeshCreatedBySelf = false;
            }
        }
        #endregion

        #region OnIsVisibleChanged
        /// <summary>
        /// Called when the IsVisible property is changed.
        /// </summary>
        /// <param name="newIsVisibleValue">new IsVisible value</param>
        protected override void OnIsVisibleChanged(bool newIsVisibleValue)
        {
            if (_renderableObjectNodePrimitive != null)
                _renderableObjectNodePrimitive.IsVisible = newIsVisibleValue;

            if (_multiLineCapsMaterials != null)
            {
                for (int i = 0; i < _multiLineCapsMaterials.Count; i++)
                {
                    if (_multiLineCapsMaterials[i] != null && _multiLineCapsMaterials[i].CapRenderable != null)
                        _multiLineCapsMaterials[i].CapRenderable.IsVisible = newIsVisibleValue;
                }
            }

            base.OnIsVisibleChanged(newIsVisibleValue);
        }
        #endregion


        #region RemoveDuplicateFollowingPositions
        /// <summary>
        /// Removes duplicate consequent positions from input positions array. 
        /// Positions are considered equal if they are are in an epsilon radius (difference in any coordinate is less than epsilon).
        /// </summary>
        /// <param name="positions">position array to filter</param>
        /// <param name="epsilon">maximum distance that positions can have to be considered equal</param>
        /// <returns>original positions array (if no duplicates are found) or a new position array with duplicates removed.</returns>
        public static Vector3[] RemoveDuplicateFollowingPositions(Vector3[] positions, float epsilon = 1e-8f)
        {
            // Null and empty arrays are returned unchanged. One point cannot have duplicates.
            if (positions == null || positions.Length == 0)
                return positions;

            bool hasDuplicates = false;

            var positionsCount = positions.Length;
            var prevPosition = positions[0];

            Vector3 next;
            for (int i = 1; i < positionsCount; i++)
            {
                next = positions[i];
                // The first pass only looks for a duplicate, so the common case returns the same
                // array without allocating.
                if (Math.Abs(prevPosition.X - next.X) < epsilon && Math.Abs(prevPosition.Y - next.Y) < epsilon && Math.Abs(prevPosition.Z - next.Z) < epsilon)
                {
                    hasDuplicates = true;
                    break;
                }

                prevPosition = next;
            }

            if (!hasDuplicates)
                return positions; // if there are no duplicate positions than return same array


            // Copy only the positions that differ from the previously copied position
            var newPositions = new Vector3[positionsCount - 1];

            prevPosition = positions[0];
            newPositions[0] = prevPosition;
            int newPositionsCount = 1;

            for (int i = 1; i < positionsCount; i++)
            {
                Vector3 currentPosition = positions[i];
                // Each point is compared with the last point kept, not the previous input point,
                // so a run of close points collapses into one. The check uses > epsilon, while the
                // first pass uses < epsilon, so a difference of exactly epsilon is kept here.
                if (Math.Abs(prevPosition.X - currentPosition.X) > epsilon || Math.Abs(prevPosition.Y - currentPosition.Y) > epsilon || Math.Abs(prevPosition.Z - currentPosition.Z) > epsilon)
                {
                    newPositions[newPositionsCount] = currentPosition;
                    newPositionsCount++;

                    prevPosition = currentPosition;
                }
            }

            if (newPositionsCount < newPositions.Length)
            {
                // Shorten new positions array
                var shortenNewPositions = new Vector3[newPositionsCount];
                Array.Copy(newPositions, shortenNewPositions, newPositionsCount);

                newPositions = shortenNewPositions;
            }

            return newPositions;
        }
        #endregion


        #region GetDetailsText

        /// <summary>
        /// GetDetailsText returns a string with all details on SceneNode.
        /// </summary>
        /// <param name="showBounds">show node's bounds</param>
        /// <param name="showTransform">show details on node's transformation</param>
        /// <param name="showDirtyFlags">show details about node's dirty flags</param>
        /// <param name="showMaterialInfo">show details about node's material(s)</param>
        /// <param name="showMeshInfo">show details about node's mesh</param>
        /// <returns>detailed info about node</returns>
        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string info = "";

            if (showMeshInfo)
            {
                if (Positions != null)
                    info += string.Format("; Positions.Count: {0}; ", Positions.Length);
                else if (_screenSpaceLineMesh != null && _screenSpaceLineMesh.Positions != null)
                    info += string.Format("; ScreenSpaceLineMesh.Positions.Count: {0}; ", _screenSpaceLineMesh.Positions.Length);
                else
                    info += "; Positions: <null>; ";

                info += "IsLineStrip: " + this.IsLineStrip;
            }

            if (showMaterialInfo)
            {
                if (this.LineMaterial != null)
                    info += string.Format(CultureInfo.InvariantCulture, "; LineColor: #{0:X8}; LineThickness: {1}",
                                          LineMaterial.LineColor.ToBgra(), LineMaterial.LineThickness);
                else
                    info += "; LineMaterial: <null>";
            }

            if (this.StartLineCap != LineCap.Flat)
                info += "; StartLineCap: " + this.StartLineCap;

            if (this.EndLineCap != LineCap.Flat)
                info += "; EndLineCap: " + this.EndLineCap;


            string basePropertiesText = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            if (info.Length > 0)
            {
                // The node details are placed before the "Flags:" part of the base text when it
                // exists. Otherwise they are added at the end.
                var flagIndex = basePropertiesText.IndexOf("Flags:", StringComparison.Ordinal);
                if (flagIndex != -1)
                    basePropertiesText = basePropertiesText.Insert(flagIndex, info + "; ");
                else
                    basePropertiesText += info;
            }

            return basePropertiesText;
        }
        #endregion



        #region Dispose

        private void DisposeRemainingResources()
        {
            if (_lineCapMaterial != null)
            {
                _lineCapMaterial.Dispose();
                _lineCapMaterial = null;
            }

            if (_multiLineCapsMaterials != null)
            {
                for (int i = 0; i < _multiLineCapsMaterials.Count; i++)
                {
                    // Cap materials and cap meshes always belong to the node. A cap meshes entry
                    // may be null when it shares the main mesh.
                    _multiLineCapsMaterials[i].CapMaterial.Dispose();

                    // Remove CapMesh
                    if (_multiLineCapsMaterials[i].CapMesh != null)
                        _multiLineCapsMaterials[i].CapMesh.Dispose();
                }

                _multiLineCapsMaterials.Clear();
            }
        }

        /// <summary>
        /// Represents the method that will handle the Dispose method.
        /// </summary>
        /// <param name="disposing">pass true if you are calling this method from Dispose method; pass false when calling from class destructor</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                DisposeRemainingResources();
                DisposePositionsResources();

                // The line material is disposed only if the node created it.
                if (_lineMaterial != null && _isLineMaterialCreatedBySelf)
                    DisposeMaterialResourcesAndLineMaterial();
            }
        }
        #endregion


        private class LineCapEntry
        {
            public LineCapShape CapInfo;
            public LineCapMaterial CapMaterial;
            public ScreenSpaceLineMesh CapMesh;
            public RenderableObjectNodePrimitive CapRenderable;

            public LineCapEntry(LineCapShape capInfo, LineCapMaterial capMaterial, ScreenSpaceLineMesh capMesh)
            {
                CapInfo = capInfo;
                CapMaterial = capMaterial;
                CapMesh = capMesh;
            }
        }
    }

}
