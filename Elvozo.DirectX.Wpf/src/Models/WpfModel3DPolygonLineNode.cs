using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Common;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Logs;

using Matrix = SharpDX.Matrix;
using Color4 = SharpDX.Color4;
using Vector3 = SharpDX.Vector3;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// WpfModel3DPolygonLineNode (like WireframeVisual3D) creates and SceneNode that displays polygons of specified WPF Visual3D Model3D as lines
    /// </summary>
    public class WpfModel3DPolygonLineNode : BaseWpfObjectNode
    {
        /// <summary>
        /// Used only as the sender object passed to Log.Warn.
        /// </summary>
        private static readonly object _logSource = new object(); // used only as an object for log messages;

        private readonly Model3D _model3D;
        private readonly GeometryModel3D _geometryModel3D;
        private readonly Model3DGroup _model3DGroup;

        /// <summary>
        /// Gets the reference to the WPF Model3D object
        /// </summary>
        public Model3D Model3D { get { return _model3D; } }

        /// <summary>
        /// WpfModel3DPolygonLineNode constructor.
        /// </summary>
        /// <param name="model3D">WPF Model3D that will be represented with polygon lines.</param>
        /// <param name="name">Name of this WpfModel3DPolygonLineNode (used in SceneNodes object tree)</param>
        public WpfModel3DPolygonLineNode(Model3D model3D, string name = null)
            : base(model3D, name)
        {
            // The base constructor has already received model3D before this check runs.
            if (model3D == null)
                throw new ArgumentNullException("model3D", "model3D is null.");

            _model3D = model3D;

            _geometryModel3D = model3D as GeometryModel3D;
            if (_geometryModel3D == null)
            {
                // A Model3DGroup is shown by creating child nodes, while a GeometryModel3D builds
                // its own line meshes; Light and other Model3D types are rejected.
                _model3DGroup = model3D as Model3DGroup;

                if (_model3DGroup == null)
                    throw new ArgumentException("WpfModel3DPolygonLineNode can be created only with Model3DGroup or GeometryModel3D.", "model3D");
            }

            _updatePolygonData = true;

            // This is a static field, so the lookup happens only once per process. If it stays
            // null, every polygon query returns nothing.
            if (PolygonIndicesProperty == null)
            {
                PolygonIndicesProperty = Elvozo.Utilities.MeshUtils.PolygonIndicesProperty;

                if (PolygonIndicesProperty == null)
                {
                    Log.Warn(_logSource, Id, "PolygonIndicesProperty cannot be created in WpfMeshPolygonLineNode");
                }
            }
        }


        /// <summary>
        /// If true, then the color information in the WPF model (Materials or Colors) will be used instead of the LineMaterial.
        /// </summary>
        public bool UseModelColor
        {
            // Changing this after initialization does not rebuild the lines; it takes effect the
            // next time the polygon data is built.
            get { return _useModelColor; }
            set
            {
                if (_useModelColor == value)
                    return;

                _useModelColor = value;
            }
        }


        private bool _isTransformationDirty;
        private bool _updatePolygonData;
        private bool _useModelColor;

        private static DependencyProperty PolygonIndicesProperty;

        private struct PolygonLineData
        {
            public Color4 LineColor;
            public Vector3[] Positions;

            public PolygonLineData(Color4 lineColor, Vector3[] positions)
            {
                LineColor = lineColor;
                Positions = positions;
            }
        }

        private List<PolygonLineData> _polygonLinesData;
        private List<ScreenSpaceLineMesh> _lineMeshes;
        private List<RenderableMeshPrimitive> _futureRenderingItems;

        private Model3DCollection _lastModel3DChildren;
        private ListDiffHelper<Model3D, SceneNode> _listDiffHelper;

        private LineMaterial _lineMaterial;

        /// <summary>
        /// Specifies the LineMaterial that will be used for rendering lines.
        /// When UseModelColor is true, the color of this material is used only for models without their own color.
        /// </summary>
        public LineMaterial LineMaterial
        {
            get { return _lineMaterial; }
            set
            {
                // As with UseModelColor, the new material is used only when the lines are next
                // rebuilt, and existing child nodes keep the material they were given.
                _lineMaterial = value;
            }
        }



        /// <summary>
        /// Called by InitializeResources method to initialize device dependent resources.
        /// This enables DXScene objects to be connected to another DXScene - then the previously initialized resource will be used.
        /// </summary>
        /// <param name="dxScene">DXScene</param>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            // A null WPF Transform must be acceptable to ToDXTransform, because it is called
            // without a null check here.
            Transform = _model3D.Transform.ToDXTransform();

            UpdatePolygonData();
            UpdateBounds(true);

            if (!_model3D.IsFrozen)
            {
                // Track dependency properties on Model3D
                InitializeDependencyPropertyChangedManager(new WpfDependencyPropertyWithSceneNodeChange[] { new WpfDependencyPropertyWithSceneNodeChange(Model3D.TransformProperty, typeof(Model3D), SceneNodeDirtyFlags.TransformChanged, OnTransformPropertyChanged) });

                if (_geometryModel3D != null)
                {
                    AddDependencyPropertyChangedManagerProperty(new WpfDependencyPropertyWithSceneNodeChange(GeometryModel3D.GeometryProperty, typeof(GeometryModel3D), SceneNodeDirtyFlags.MeshChanged, OnGeometryPropertyChanged));
                }
                else
                {
                    // Children are created only for unfrozen groups. A frozen group is flattened
                    // into this node's own line meshes by UpdatePolygonData.
                    CreateModel3DGroupChildrenNodes();
                }
            }

            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// This method is called on each WPF rendering engine before the rendering began.
        /// The Update method is called after potential data binding change and finishes with call to UpdateWorldMatrix.
        /// </summary>
        public override void Update()
        {
            if (_isTransformationDirty)
            {
                if (Transform == null)
                    Transform = _model3D.Transform.ToDXTransform();
                else
                    Transform.Update(_model3D.Transform);

                // A transform change moves this node's bounds, so every ancestor must recompute
                // its bounds.
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);

                _isTransformationDirty = false;
            }

            if (_model3DGroup != null)
            {
                // Null for frozen groups, whose lines are built once and never diffed against the
                // children.
                if (_lastModel3DChildren != null)
                    UpdateModel3DGroupChildrenNodes();
            }
            else
            {
                // Geometry changes only set a flag, and the meshes are rebuilt here once before
                // rendering.
                if (_updatePolygonData)
                    UpdatePolygonData();

                // If TransformationDirty or GeometryModelDirty is set - then call UpdateWorldMatrix
                if ((DirtyFlags & (SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.MeshChanged)) != 0)
                {
                    UpdateWorldMatrix(true);
                    UpdateBounds(true);
                }
                else
                {
                    UpdateBounds();
                }
            }
        }

        private void CreateModel3DGroupChildrenNodes()
        {
            if (_model3DGroup == null)
                return;

            var childModels = _model3DGroup.Children;

            _lastModel3DChildren = childModels;

            int childrenCount = childModels.Count;

            // Child nodes are rebuilt from scratch; the diff helper below then takes the new list
            // as its baseline.
            ClearChildNodes(); // This will remove children if there are any

            for (int i = 0; i < childrenCount; i++)
            {
                var model3D = childModels[i];
                AddModel3DNode(model3D);
            }

            _listDiffHelper = new ListDiffHelper<Model3D, SceneNode>(childModels, childNodes);

            NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved);
        }

        private void AddModel3DNode(Model3D model3D)
        {
            // Children of other types, such as lights, are skipped, so child node indexes can
            // differ from model indexes.
            if (model3D is Model3DGroup || model3D is GeometryModel3D)
            {
                var childModelPolygonNode = new WpfModel3DPolygonLineNode(model3D);
                childModelPolygonNode.LineMaterial = this.LineMaterial;
                childModelPolygonNode.UseModelColor = this.UseModelColor;

                AddChild(childModelPolygonNode);
            }
        }

        private void UpdateModel3DGroupChildrenNodes()
        {
            // Compares references: if the whole Children collection was replaced, an item diff
            // against the old one would mean nothing.
            if (_model3DGroup.Children == _lastModel3DChildren) // Children property wasn't changed - just check if any children items were added, moved or deleted
            {
                UpdateListItems();

                if ((DirtyFlags & (SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ChildBoundsChanged)) != 0)
                {
                    UpdateWorldMatrix(true);
                    UpdateBounds(true);

                    // Children must combine their world matrices again with this group's new one.
                    NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.TransformChanged, true);
                }

                base.Update();
            }
            else // Children property was changed - we need to recreate all children nodes
            {
                CreateModel3DGroupChildrenNodes();
                UpdateBounds();
            }
        }

        private void UpdateListItems()
        {
            if (_listDiffHelper == null)
                return;

            // Get the current state of the 3DModels collection
            int newStartIndex;
            ComparedObjectState overallListState = _listDiffHelper.GetCurrentDiff(_model3DGroup.Children, out newStartIndex);


            // No changes
            if (overallListState == ComparedObjectState.Equal || overallListState == ComparedObjectState.NotDefined)
                return; //  - In this case we do not have to do anything.


            // Some items changed - we will recreate the objects that are added, moved or deleted and afterwards call NotifySceneNodeChanged only for one of them
            int objectsCount = _listDiffHelper.Count;


            // The states are bit flags, so equality with one combination picks out the cases where
            // only one kind of change happened.
            if (overallListState == (ComparedObjectState.Equal | ComparedObjectState.Added) ||
                overallListState == (ComparedObjectState.Added))
            {
                // Only added items or both equal and added items 
                for (int i = newStartIndex; i < objectsCount; i++)
                {
                    if (_listDiffHelper.States[i] == ComparedObjectState.Added)
                    {
                        var model3D = _listDiffHelper.Items2[i];
                        AddModel3DNode(model3D);
                    }
                }

                // Notify only once for multiple added items
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded);
            }
            else if (overallListState == (ComparedObjectState.Equal | ComparedObjectState.Moved) ||
                     overallListState == (ComparedObjectState.Moved))
            {
                // Only moved items or both equal and moved items - we only need to change the childNodes

                for (int i = newStartIndex; i < objectsCount; i++)
                {
                    // Assumes the child node list lines up one to one with the model list; a
                    // skipped child type would break this.
                    childNodes[i] = _listDiffHelper.ItemsHelper[i];
                }

                // Notify only once for multiple moved items
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildMoved);
            }
            else if (overallListState == (ComparedObjectState.Equal | ComparedObjectState.Deleted) ||
                     overallListState == (ComparedObjectState.Deleted))
            {
                // Only deleted items or both equal and deleted items

                foreach (var deletedItem in _listDiffHelper.DeletedItems)
                {
                    RemoveChild(deletedItem);
                }

                // Notify only once for multiple deleted items
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved);
            }
            else
            {
                // In all other cases - multiple possible changes - added and moved items or all of the changes.

                if (_listDiffHelper.DeletedItems != null)
                {
                    foreach (var deletedItem in _listDiffHelper.DeletedItems)
                    {
                        RemoveChild(deletedItem);
                    }
                }


                // We will simply recreate all current items
                childNodes.Clear();

                for (int i = 0; i < objectsCount; i++)
                {
                    var state = _listDiffHelper.States[i];

                    if (state == ComparedObjectState.Equal || state == ComparedObjectState.Moved)
                    {
                        var existingNode = _listDiffHelper.ItemsHelper[i];
                        childNodes.Add(existingNode);
                    }
                    else if (state == ComparedObjectState.Added)
                    {
                        var model3D = _listDiffHelper.Items2[i];
                        AddModel3DNode(model3D);
                    }
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.ChildMoved);
            }

            // Moves the current state into the helper so the next diff starts from this frame.
            _listDiffHelper.CopyItemsFromHelper(childNodes);
        }

        // Fills _polygonLinesData list and creates _lineMeshes collection
        private void UpdatePolygonData()
        {
            // A frozen group has no child nodes, so its whole tree is flattened here. An unfrozen
            // group draws only through its children.
            if (_geometryModel3D != null || (_model3DGroup != null && _model3DGroup.IsFrozen))
            {
                if (_polygonLinesData == null)
                {
                    _polygonLinesData = new List<PolygonLineData>();
                }
                else
                {
                    _polygonLinesData.Clear();
                }

                // With model colors on, one line mesh is made for each GeometryModel3D so each can
                // take its material color. The LineMaterial color, or black, is the fallback.
                if (_useModelColor)
                {
                    var color = _lineMaterial != null ? _lineMaterial.LineColor.ToWpfColor() : Colors.Black;
                    AddModelPolygonsPosition(_polygonLinesData, _model3D, color);
                }
                else
                {
                    // With model colors off, all polygon edges go into one mesh with a single
                    // color.
                    var positions = GetModel3DPolygonsLinePositions(_model3D);

                    var lineColor = _lineMaterial != null ? _lineMaterial.LineColor : SharpDX.Color4.Black;

                    if (positions != null && positions.Count > 0)
                        _polygonLinesData.Add(new PolygonLineData(lineColor, positions.ToArray()));
                }


                // The old meshes and their materials are disposed before new ones are made, so
                // rebuilding does not keep GPU resources alive.
                DisposeLineMeshes(); // This will dispose _lineMeshes and clear _futureRenderingItems collection

                int linesCount = _polygonLinesData.Count;


                if (linesCount > 0)
                {
                    if (_lineMeshes == null)
                        _lineMeshes = new List<ScreenSpaceLineMesh>(linesCount);
                    else
                        _lineMeshes.Clear();

                    for (int i = 0; i < linesCount; i++)
                    {
                        var screenSpaceLineMesh = new ScreenSpaceLineMesh(_polygonLinesData[i].Positions, false, null);
                        // Needs parentDXScene, so this path assumes the node is already connected
                        // to a scene. The constructor only sets a flag and defers the work.
                        screenSpaceLineMesh.InitializeResources(parentDXScene.DXDevice);


                        // Reuse already existing LineMaterial if the LineMaterial is the same with the same color

                        LineMaterial usedLineMaterial = this.LineMaterial;

                        if (usedLineMaterial != null)
                        {
                            // Since LineColor are not the same we need to clone the material and use the model's LineColor
                            if (_polygonLinesData[i].LineColor != usedLineMaterial.LineColor)
                            {
                                // The shared material is cloned only when the color differs, so
                                // the user's LineMaterial is never recolored.
                                usedLineMaterial = (LineMaterial)usedLineMaterial.Clone();
                                usedLineMaterial.LineColor = _polygonLinesData[i].LineColor;
                            }

                            // Each mesh disposes its material in DisposeLineMeshes, so the shared
                            // instance gets one extra reference per mesh to balance that.
                            if (usedLineMaterial == this.LineMaterial)
                                usedLineMaterial.AddRef();
                        }
                        else
                        {
                            usedLineMaterial = new LineMaterial(_polygonLinesData[i].LineColor, 1f);
                        }


                        screenSpaceLineMesh.Materials = new Material[] { usedLineMaterial };

                        _lineMeshes.Add(screenSpaceLineMesh);


                        if (!usedLineMaterial.IsInitialized)
                            usedLineMaterial.InitializeResources(parentDXScene.DXDevice);
                    }
                }
            }
            else
            {
                // We cannot access Model3DGroup data - we need to wait until rendering loop is finished and triggers a call to UpdateModel3DGroupChildrenNodes
                _polygonLinesData = null;
            }

            _updatePolygonData = false;

            // Also sent for unfrozen groups, where the data was cleared rather than built.
            NotifySceneNodeChange(SceneNodeDirtyFlags.MeshChanged);
        }

        // we return true if Bounds are changed
        /// <summary>
        /// UpdateBounds uses Model3D.Bounds and calculates Bounds property.
        /// This method is called by child to perform incremental or full bounds update.
        /// The return value is true if Bounds are changed.
        /// </summary>
        /// <param name="forceUpdate">If false then bounds are updated only if SceneNode.DirtyFlags has any flag that affects bounds set</param>
        /// <returns>True if Bounds are changed or false if are not changed</returns>
        public override bool UpdateBounds(bool forceUpdate = false)
        {
            if (forceUpdate || (DirtyFlags & (SceneNodeDirtyFlags.BoundsChanged | SceneNodeDirtyFlags.ChildBoundsChanged | SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.MeshChanged)) != 0)
            {
                bool areBoundsChanged = false;

                if (_model3D != null)
                {
                    // Bounds come from the WPF model, not from the line positions, so they include
                    // the model's own Transform.
                    var rect3D = _model3D.Bounds;
                    // Empty WPF bounds leave the previous Bounds unchanged and report no change.
                    if (!rect3D.IsEmpty)
                    {
                        if (Bounds == null)
                        {
                            Bounds = rect3D.ToDXEngineBounds();
                            areBoundsChanged = true;
                        }
                        else
                        {
                            areBoundsChanged = Bounds.UpdateDXBounds(ref rect3D);
                        }
                    }
                }

                if (areBoundsChanged)
                {
                    NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
                    NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
                }

                return areBoundsChanged;
            }

            return false; // Bounds have not been changed
        }


        /// <summary>
        /// This method is called after the IsVisible was changed and propagates this value to the futureRenderingItems list.
        /// </summary>
        /// <param name="newIsVisibleValue">new value</param>
        protected override void OnIsVisibleChanged(bool newIsVisibleValue)
        {
            // update all futureRenderingItems objects
            if (_futureRenderingItems != null)
            {
                for (int i = 0; i < _futureRenderingItems.Count; i++)
                {
                    _futureRenderingItems[i].IsVisible = newIsVisibleValue;
                }
            }

            base.OnIsVisibleChanged(newIsVisibleValue);
        }

        /// <summary>
        /// CollectRenderableObjects method is called by the DXScene to collect the SceneNode's objects that will be rendered in next WPF frame rendering.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            // _lineMeshes are created in UpdatePolygonData method
            if (_lineMeshes == null || _lineMeshes.Count == 0)
                return;


            // A custom queue overrides the automatic choice between the transparent queue and the
            // line queue.
            var customRenderingQueue = GetCustomRenderingQueue();

            int linesCount = _lineMeshes.Count;

            // The items are rebuilt on every collection, so OnIsVisibleChanged only affects the
            // items from the last frame.
            if (_futureRenderingItems == null)
                _futureRenderingItems = new List<RenderableMeshPrimitive>(linesCount);
            else
                _futureRenderingItems.Clear();


            for (int i = 0; i < linesCount; i++)
            {
                var renderableMesh = _lineMeshes[i];
                var lineMaterial = renderableMesh.Materials[0] as LineMaterial;

                if (lineMaterial != null)
                {
                    RenderableMeshPrimitive futureRenderingItem;
                    // With an identity world matrix the item is built without a matrix, which
                    // skips the multiply.
                    if (this.IsWorldMatrixIdentity)
                        futureRenderingItem = new RenderableMeshPrimitive(renderableMesh, lineMaterial);
                    else
                        futureRenderingItem = new RenderableMeshPrimitive(renderableMesh, lineMaterial, ref this.WorldMatrix);

                    futureRenderingItem.IsVisible = this.IsActuallyVisible;

                    _futureRenderingItems.Add(futureRenderingItem);



                    // Then add to viewport objects for drawing
                    RenderingQueue usedRenderingQueue;

                    if (customRenderingQueue != null)
                    {
                        usedRenderingQueue = customRenderingQueue;
                    }
                    else if (lineMaterial.LineColor.Alpha < 1f)
                    {
                        usedRenderingQueue = this.parentDXScene.TransparentRenderingQueue;
                    }
                    else
                    {
                        usedRenderingQueue = this.parentDXScene.LineGeometryRenderingQueue;
                    }

                    if (usedRenderingQueue != null)
                        usedRenderingQueue.Add(futureRenderingItem);
                }
            }
        }


        /// <summary>
        /// Goes through all polygons of a WPF 3D Model and collects the positions of the polygon lines.
        /// </summary>
        /// <param name="model3D">WPF 3D Model to add.</param>
        /// <param name="parentTransform">The parent's tranform to apply to the model.</param>
        /// <returns>The list with the line positions (each line is defined by two positions) or null when there are no lines.</returns>
        private static List<Vector3> GetModel3DPolygonsLinePositions(Model3D model3D, Transform3D parentTransform = null)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            if (PolygonIndicesProperty == null)
                return null;

            var linePositions = new List<Vector3>();

            VisualTreeHelperEx.TraverseModels(model3D, parentTransform,
                (geometryModel3D, transform) =>
                {
                    var meshGeometry3D = geometryModel3D.Geometry as MeshGeometry3D;
                    if (meshGeometry3D != null)
                    {
                        var polygonIndicesNullable = meshGeometry3D.GetValue(PolygonIndicesProperty) as Int32Collection;
                        if (polygonIndicesNullable != null)
                        {
                            Transform3D transformToApply;

                            // The root model's own Transform is already part of this node's world
                            // matrix, so only inner models combine their own transform here.
                            if (geometryModel3D == model3D)
                                transformToApply = transform;
                            else
                                transformToApply = Elvozo.Utilities.TransformationsHelper.CombineTransform3D(geometryModel3D.Transform, transform);

                            AddModelPolygonsPositions(meshGeometry3D.Positions, polygonIndicesNullable, transformToApply, linePositions);
                        }
                    }
                });

            if (linePositions.Count == 0) // empty list
                return null;

            return linePositions;
        }


        /// <summary>
        /// AddModelPolygonsPositions adds positions (of the line points) to the provided List of Vector3 and transforms the point when the transform parameter is not null
        /// </summary>
        /// <param name="points">Points that define the polygons</param>
        /// <param name="indices">indices to points that defines the polygons</param>
        /// <param name="transform">Transformation to apply</param>
        /// <param name="resultList">Resulting list</param>
        private static void AddModelPolygonsPositions(Point3DCollection points, Int32Collection indices, Transform3D transform, List<Vector3> resultList)
        {
            // Index format: a polygon lists its vertices, a negative value ends it, or repeating
            // the start index closes it. Example: 0,1,2,0 gives edges 0-1, 1-2 and 2-0.
            var count = indices.Count;
            if (count == 0)
                return;

            int startIndex = indices[0];
            var position = points[startIndex];

            // An identity transform is skipped to avoid transforming every point for nothing.
            bool applyTransform = transform != null && !transform.Value.IsIdentity;
            if (applyTransform)
                position = transform.Transform(position);

            var currentSharpDxPosition = position.ToVector3();

            int pointsCountInPolygon = 0;

            for (int i = 1; i < count; i++)
            {
                var endIndex = indices[i];

                // A negative marker ends the polygon without a closing edge, so an open polygon
                // gives a polyline.
                if (endIndex < 0) // end of polygon - next value is starting index of another polygon
                {
                    // A trailing marker with no start index after it ends the parsing.
                    if (i + 1 >= count)
                        break;

                    i++;

                    startIndex = indices[i];

                    position = points[startIndex];
                    if (applyTransform)
                        position = transform.Transform(position);

                    currentSharpDxPosition = position.ToVector3();
                    pointsCountInPolygon = 1;
                }
                else
                {
                    var endPosition = points[endIndex];
                    if (applyTransform)
                        endPosition = transform.Transform(endPosition);

                    var sharpDxEndPosition = endPosition.ToVector3();

                    resultList.Add(currentSharpDxPosition);
                    resultList.Add(sharpDxEndPosition);

                    // pointsCountInPolygon > 1 means that returning to the start only closes the
                    // polygon after at least two edges, so a path like 0,1,0 goes on instead of
                    // ending.
                    if (endIndex == startIndex && pointsCountInPolygon > 1)
                    {
                        // we have closed the polygon - continue with the next polygon definition

                        if (i + 1 >= count)
                            break;

                        i++;
                        startIndex = indices[i];

                        position = points[startIndex];
                        if (applyTransform)
                            position = transform.Transform(position);

                        currentSharpDxPosition = position.ToVector3();
                        pointsCountInPolygon = 1;
                    }
                    else // else use the end position for the next start position
                    {
                        currentSharpDxPosition = sharpDxEndPosition;
                        position = endPosition;

                        pointsCountInPolygon++;
                    }
                }
            }
        }

        private static void AddModelPolygonsPosition(List<PolygonLineData> lineDataList, Model3D model3D, Color wpfColor, Transform3D parentTransform = null)
        {
            var geometryModel3D = model3D as GeometryModel3D;

            if (geometryModel3D != null)
            {
                var meshGeometry3D = geometryModel3D.Geometry as MeshGeometry3D;

                if (meshGeometry3D != null)
                {
                    var polygonIndicesNullable = meshGeometry3D.GetValue(PolygonIndicesProperty) as Int32Collection;
                    if (polygonIndicesNullable != null && polygonIndicesNullable.Count > 0)
                    {
                        // The top model's Transform is left out here for the same reason as above:
                        // this node's world matrix already includes it.
                        Transform3D transformToApply = parentTransform;

                        if (geometryModel3D != model3D && geometryModel3D.Transform != null)
                            transformToApply = Elvozo.Utilities.TransformationsHelper.CombineTransform3D(geometryModel3D.Transform, parentTransform);

                        var positions = new List<Vector3>();
                        // A bad index in one mesh throws here; the catch drops that mesh's lines
                        // and the rest of the model is still drawn.
                        try
                        {
                            if (meshGeometry3D.Positions != null)
                                AddModelPolygonsPositions(meshGeometry3D.Positions, polygonIndicesNullable, transformToApply, positions);
                        }
                        catch
                        {}

                        if (positions.Count > 0)
                        {
                            // The front material is preferred and the back material is used when
                            // it is missing; wpfColor is the fallback when no color can be found.
                            var useWpfColor = WpfUtils.GetDiffuseColor(geometryModel3D.Material ?? geometryModel3D.BackMaterial, wpfColor);
                            lineDataList.Add(new PolygonLineData(useWpfColor.ToColor4(), positions.ToArray()));
                        }
                    }
                }
            }
            else
            {
                var model3DGroup = model3D as Model3DGroup;
                if (model3DGroup != null)
                {
                    var combinedTransform = Elvozo.Utilities.TransformationsHelper.CombineTransform3D(model3DGroup.Transform, parentTransform);

                    foreach (var childModel3D in model3DGroup.Children)
                    {
                        var childTransform = childModel3D is GeometryModel3D ? Elvozo.Utilities.TransformationsHelper.CombineTransform3D(childModel3D.Transform, combinedTransform) : combinedTransform;
                        AddModelPolygonsPosition(lineDataList, childModel3D, wpfColor, childTransform);
                    }
                }
            }
        }

        private void DisposeLineMeshes()
        {
            if (_lineMeshes != null)
            {
                // Each mesh disposes its own material. Shared materials were given extra
                // references to make this balance.
                for (int i = _lineMeshes.Count - 1; i >= 0; i--)
                {
                    var lineMesh = _lineMeshes[i];
                    if (lineMesh != null)
                    {
                        Material[] materials = lineMesh.Materials;
                        if (materials != null && materials.Length > 0)
                        {
                            Material lineMaterial = materials[0];
                            if (lineMaterial != null && !lineMaterial.IsDisposed)
                                lineMaterial.Dispose();
                        }

                        lineMesh.Dispose();
                    }
                }

                // Set to null rather than cleared, so CollectRenderableObjects draws nothing until
                // the meshes are rebuilt.
                _lineMeshes = null;
            }

            if (_futureRenderingItems != null)
                _futureRenderingItems.Clear();
        }

        /// <summary>
        /// Release all resource created in InitializeResources.
        /// The released resources must be able to reinitialized with next InitializeResources call.
        /// </summary>
        /// <param name="disposing">true when called from Dispose method; false when called from the finalizer</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    DisposeLineMeshes();

                    _polygonLinesData = null;

                    _lastModel3DChildren = null;
                    _listDiffHelper = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        private void OnTransformPropertyChanged(DependencyProperty dependencyProperty)
        {
            // Only a flag is set here; Update applies the transform once before rendering.
            _isTransformationDirty = true;
        }

        private void OnGeometryPropertyChanged(DependencyProperty dependencyProperty)
        {
            _updatePolygonData = true;
        }
    }
}
