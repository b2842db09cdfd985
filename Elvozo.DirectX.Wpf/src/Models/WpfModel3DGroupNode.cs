using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Reflection;
using SharpDX;
using SharpDX.Direct3D11;
using DX11 = SharpDX.Direct3D11;
using Elvozo.DirectX.Common;
using Elvozo.DirectX.Logs;
using Elvozo.DirectX.Utilities;
using DXPoint3D = SharpDX.Vector3;
using DXMatrix = SharpDX.Matrix;
using DXColor = SharpDX.Color;
using DXRay = SharpDX.Ray;
using DXPlane = SharpDX.Plane;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Scene node that mirrors a WPF Model3DGroup: each child Model3D becomes a child SceneNode,
    /// and the group's Transform is applied to this node directly.
    /// </summary>
    public class WpfModel3DGroupNode : BaseWpfObjectNode
    {
        private static readonly object _lockObject;

        private Effect _materialEffect;
        private bool _transformIsDirty;
        /// <summary>
        /// Set once the reflection lookup of the collection version field has been attempted, so a
        /// failed lookup is not repeated for every node.
        /// </summary>
        private static bool _wpfModel3DChildrenVersionFieldSearched;
        private static FieldInfo _wpfModel3DChildrenVersionField;
        /// <summary>
        /// Version of the Model3DCollection seen when the child nodes were last synchronized; 0
        /// means the version could not be read.
        /// </summary>
        private uint _childrenModel3DVersion;
        private readonly Dictionary<object, string> _namedObjects;
        private Model3DCollection _children;
        /// <summary>
        /// Created lazily after the first detected change (see Update); while null, a change
        /// rebuilds all child nodes.
        /// </summary>
        private ChildrenComparer<Model3D, SceneNode> _childrenComparer;

        private DependencyPropertyChangedManager _frameworkObjectListener;

        public bool IsCheckingChildrenForChanges;

        private Model3DGroup _model3DGroup;

        public Effect MaterialEffect
        {
            get { return _materialEffect; }
            private set { _materialEffect = value; }
        }

        /// <summary>
        /// Gets the Model3DGroup used to fill this WpfModel3DGroupNode.
        /// </summary>
        public Model3DGroup Model3DGroup
        {
            get { return _model3DGroup; }
            private set { _model3DGroup = value; }
        }

        /// <summary>
        /// WpfModel3DGroupNode constructor
        /// </summary>
        /// <param name="model3DGroup">WPF Model3DGroup used to fill this WpfModel3DGroupNode</param>
        /// <param name="name">SceneNode name</param>
        public WpfModel3DGroupNode(Model3DGroup model3DGroup, string name = null)
            : this(model3DGroup, (Dictionary<object, string>)null, name, null)
        {
        }

        /// <summary>
        /// WpfModel3DGroupNode constructor
        /// </summary>
        /// <param name="model3DGroup">WPF Model3DGroup used to fill this WpfModel3DGroupNode</param>
        /// <param name="namedObjects">Dictionary with object instances and their names; objects are resources such as material, texture, transformation, skybox texture, that are not SceneNodes</param>
        /// <param name="name">SceneNode name</param>
        /// <param name="materialEffect">Material effect (null to use the default effect)</param>
        public WpfModel3DGroupNode(Model3DGroup model3DGroup, Dictionary<string, object> namedObjects, string name = null, Effect materialEffect = null)
            : base(model3DGroup, name)
        {
            // Initialize runs before the name dictionary is set, so it must not rely on
            // _namedObjects.
            Initialize(model3DGroup, materialEffect);

            if (namedObjects != null && namedObjects.Count > 0)
                _namedObjects = WpfObjectNameScope.ConvertDictionary(namedObjects);
        }

        /// <summary>
        /// WpfModel3DGroupNode constructor
        /// </summary>
        /// <param name="model3DGroup">WPF Model3DGroup used to fill this WpfModel3DGroupNode</param>
        /// <param name="objectNames">Dictionary with object instances as the key and their names (ids) as the values; objects are resources such as material, texture, transformation, skybox texture, that are not SceneNodes</param>
        /// <param name="name">SceneNode name</param>
        /// <param name="materialEffect">Material effect (null to use the default effect)</param>
        public WpfModel3DGroupNode(Model3DGroup model3DGroup, Dictionary<object, string> objectNames, string name = null, Effect materialEffect = null)
            : base(model3DGroup, name)
        {
            Initialize(model3DGroup, materialEffect);

            _namedObjects = objectNames;
        }

        protected override void OnInitializeResources(DXScene dxScene)
        {
            // Child nodes are created here rather than in the constructor, because the factory
            // needs parentDXScene.
            RecreateChildNodes();

            // The version is read after RecreateChildNodes has stored _children, since the field
            // is read from _children.
            _childrenModel3DVersion = GetChildrenModel3DCollectionVersion();

            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// Remarks
        /// <para>
        /// Note that transform changes are optimized and apply WPF Transform to the whole Group (instead of wrapping this WpfModel3DGroupNode with TransformSceneNode.
        /// </para>
        /// </summary>
        /// <param name="model3DGroup"></param>
        /// <param name="materialEffect"></param>
        private void Initialize(Model3DGroup model3DGroup, Effect materialEffect)
        {
            if (model3DGroup == null)
                throw new ArgumentNullException("model3DGroup", "model3DGroup is null.");
            
            MaterialEffect  = materialEffect;
            Model3DGroup  = model3DGroup;

            // Initial bounds come from WPF; they are updated again once the child nodes change.
            Bounds = model3DGroup.Bounds.ToDXEngineBounds();

            Transform = model3DGroup.Transform.ToDXTransform();

            IsCheckingChildrenForChanges = true;

            // A frozen group cannot change, so no property listener is attached for it.
            if (!model3DGroup.IsFrozen)
            {
                // To detect transform changes, we attach to Model3D.TransformProperty and check for changes there
                InitializeDependencyPropertyChangedManager(new WpfDependencyPropertyWithSceneNodeChange(Model3D.TransformProperty, typeof(Model3D),
                                                                             SceneNodeDirtyFlags.TransformChanged,
                                                                             OnTransformPropertyChanged));

                HandleDXAttributeCollectionProperty();
            }
        }

        public override void Update()
        {
            // Handle transform changes

            if (_transformIsDirty)
            {
                // Instead of building a transformation tree, we are applying the WPF Transform directly to the DXEngine SceneNode
                if (Transform == null)
                    Transform = Model3DGroup.Transform.ToDXTransform();
                else
                    Transform.Update(Model3DGroup.Transform);

                // The transform moves this node's bounds, so parents must recompute their bounds
                // and children their world matrices.
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
                NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.WorldMatrixChanged);

                _transformIsDirty = false;
            }

            if (IsCheckingChildrenForChanges)
            { 
                // Reference check: if a new Children collection was assigned, the version
                // comparison is meaningless and all child nodes are rebuilt.
                if (_children != null && Model3DGroup.Children == _children) // _children are initialized in RecreateChildNodes
                {
                    uint version = GetChildrenModel3DCollectionVersion();

                    // A version of 0 means it cannot be read, so every Update then compares the
                    // children again.
                    if (version == 0 || version != _childrenModel3DVersion)
                    {
                        _childrenModel3DVersion = version;

                        // The first detected change rebuilds all nodes and creates the comparer;
                        // later changes are compared item by item.
                        if (_childrenComparer != null)
                            UpdateChildNodes();
                        else
                        {
                            RecreateChildNodes();

                            // No comparer is made for an empty collection, so the next change
                            // rebuilds again.
                            if (_children != null && _children.Count > 0)
                                _childrenComparer = new ChildrenComparer<Model3D, SceneNode>(_children, childNodes);

                            UpdateBounds(true);
                        }
                    }
                }
                else
                {
                    RecreateChildNodes();

                    UpdateBounds(true);
                    _childrenModel3DVersion = GetChildrenModel3DCollectionVersion();
                }
            }

            // The child nodes are updated also when the children collection is not checked for changes.
            base.Update();
        }

        /// <summary>
        /// Changing the world matrix moves the bounds of this node.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);
        }

        /// <summary>
        /// Reads the private "_version" field of Model3DCollection by reflection; it returns 0 when
        /// the field is missing, is not a uint, or cannot be read.
        /// </summary>
        private uint GetChildrenModel3DCollectionVersion()
        {
            if (_wpfModel3DChildrenVersionField == null)
            {
                if (_wpfModel3DChildrenVersionFieldSearched)
                    return 0;

                try
                {
                    // Set before the lookup so an exception in GetField still prevents later
                    // retries.
                    _wpfModel3DChildrenVersionFieldSearched = true;

                    // Note: _version field is only in .NET Framework 3 and 4 and not in .NET Framework 3.5 or below
                    _wpfModel3DChildrenVersionField = typeof(Model3DCollection).GetField("_version",
                                                                                         BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

                    // A field of another type would make the unboxing cast below throw, so it is
                    // treated as absent.
                    if (_wpfModel3DChildrenVersionField != null && _wpfModel3DChildrenVersionField.FieldType != typeof(uint))
                        _wpfModel3DChildrenVersionField = null;
                }
                catch { }
            }

            uint version = 0;
            if (_wpfModel3DChildrenVersionField != null && _children != null)
            {
                try
                {
                    version = (uint)_wpfModel3DChildrenVersionField.GetValue(_children);
                }
                catch { }
            }

            return version;
        }

        /// <summary>
        /// Applies the difference between the comparer's snapshot and the current Children to
        /// childNodes, then refreshes the snapshot.
        /// </summary>
        private void UpdateChildNodes()
        {
            if (_childrenComparer == null)
                return;

            int newIndex;
            var compareResult = _childrenComparer.Compare(Model3DGroup.Children, out newIndex);
            // A result of 0 is treated the same as Equal: nothing to do.
            if (compareResult == ComparedObjectState.Equal || compareResult == 0)
                return;

            int newChildrenCount = _childrenComparer.NewItemsCount;

            // Only additions: existing nodes stay, and new ones from newIndex on are appended in
            // order.
            if (compareResult == (ComparedObjectState.Equal | ComparedObjectState.Added) || compareResult == ComparedObjectState.Added)
            {
                // newIndex is the first index reported as changed by the comparer; items before it
                // are unchanged.
                for (int i = newIndex; i < newChildrenCount; i++)
                {
                    if (_childrenComparer.NewItemStates[i] == ComparedObjectState.Added)
                    {
                        var newModel3D = _childrenComparer.NewItems[i];
                        AddChildNodeFromModel3D(newModel3D);
                    }
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildBoundsChanged | SceneNodeDirtyFlags.ChildAdded);
            }
            else if (compareResult == (ComparedObjectState.Equal | ComparedObjectState.Moved) || compareResult == ComparedObjectState.Moved)
            {
                // No need to do anything with SceneNodes - just order is changed
                for (int i = newIndex; i < newChildrenCount; i++)
                {
                    // Only the order changed: existing nodes are written back in their new order,
                    // so none are created or removed.
                    childNodes[i] = _childrenComparer.NewSceneNodes[i];
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildMoved);
            }
            else if (compareResult == (ComparedObjectState.Equal | ComparedObjectState.Deleted) || compareResult == ComparedObjectState.Deleted)
            {
                foreach (var removeSceneNode in _childrenComparer.RemovedSceneNodes)
                {
                    RemoveChild(removeSceneNode);
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildBoundsChanged | SceneNodeDirtyFlags.ChildRemoved);
            }
            else // Add and Delete and Move both or any other change combination
            {
                // Mixed changes: removed nodes are detached first, then childNodes is rebuilt in
                // the new collection order, reusing existing nodes and creating nodes for added
                // items.
                if (_childrenComparer.RemovedSceneNodes != null)
                {
                    foreach (var existingSceneNode in _childrenComparer.RemovedSceneNodes)
                    {
                        RemoveChild(existingSceneNode);
                    }
                }

                // Clear only empties the list; nodes kept by the comparer are added back below.
                childNodes.Clear();

                for (int i = 0; i < newChildrenCount; i++)
                {
                    var cState = _childrenComparer.NewItemStates[i];

                    if (cState == ComparedObjectState.Equal || cState == ComparedObjectState.Moved)
                    {
                        var model3DSceneNode = _childrenComparer.NewSceneNodes[i];
                        childNodes.Add(model3DSceneNode);
                    }
                    else if (cState == ComparedObjectState.Added)
                    {
                        AddChildNodeFromModel3D(_childrenComparer.NewItems[i]);
                    }
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.ChildMoved);
            }

            // Refresh the snapshot of the children
            _childrenComparer.Sync(childNodes);
        }

        /// <summary>
        /// Destroy the child nodes created from Model3D objects and create new child nodes.
        /// </summary>
        public void RecreateChildNodes()
        {
            Model3DCollection children = Model3DGroup.Children;
            // Stored so Update can detect that a different collection instance was assigned to
            // Children.
            _children = children;

            int count = children != null ? children.Count : 0;

            ClearChildNodes();

            if (children != null)
            {
                for (int i = 0; i < count; i++)
                {
                    var model3D = children[i];
                    AddChildNodeFromModel3D(model3D);
                }
            }

            // Comparer is reset because its snapshot no longer matches the new nodes; Update
            // creates a new one after the next change.
            _childrenComparer = null;

            NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved);
        }

        private void AddChildNodeFromModel3D(Model3D model3D)
        {
            var newSceneNode = SceneNodeFactory.CreateFromModel3D(model3D, MaterialEffect, parentDXScene, _namedObjects);

            // A placeholder node keeps childNodes aligned index-for-index with Children, which the
            // comparer depends on.
            if (newSceneNode == null)
            {
                newSceneNode = new SceneNode("DummyModel3DNode");

                // Even for dummy node, we still save the model object as Tag
                newSceneNode.IsVisible = false;
                newSceneNode.Tag = model3D;

                Log.Write(LogCategory.Warning, Id,
                              "Cannot create SceneNode from Visual3D of type: {0} - creating new Dummy SceneNode with Id: {1}",
                              model3D == null ? "<null>" : model3D.GetType().Name,
                              newSceneNode.Id);
            }
            else
            {
                // New child nodes start with this node's visibility.
                newSceneNode.IsVisible = base.IsVisible; // Change visibility to the same as this node visibility
            }

            AddChild(newSceneNode);
        }

        public override void CollectRenderableObjects()
        {
            _customRenderingQueue = GetCustomRenderingQueue();
        }

        #region Dispose
        /// <summary>
        /// Listener and comparer are released only on explicit dispose; base disposal runs even if
        /// this throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (_frameworkObjectListener != null)
                    {
                        _frameworkObjectListener.Dispose();
                        _frameworkObjectListener = null;
                    }

                    if (_childrenComparer != null)
                    {
                        _childrenComparer.Dispose();
                        _childrenComparer = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Methodes of attached WPF FrameworkElement
        /// <summary>
        /// Only marks the transform dirty; the transform is applied in the next Update.
        /// </summary>
        private void OnTransformPropertyChanged(DependencyProperty dp)
        {
            _transformIsDirty = true;
        }
        #endregion
    }
}
