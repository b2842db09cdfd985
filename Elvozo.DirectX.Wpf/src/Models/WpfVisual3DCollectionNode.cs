/*
 * Mirrors a WPF Visual3DCollection as a scene node that has one child per Visual3D.
 * SceneNodeFactory builds each child, and a hidden dummy node stands in for any visual it cannot
 * convert. OnInitializeResources builds every child. When IsCheckingForChanges is set, it also
 * stores a snapshot of the collection and children in an UpdateList, together with the
 * collection's private version number. Each Update reads that version. When the version has
 * changed, or cannot be read (0), it compares the collection with the snapshot and applies adds,
 * moves, deletes or a mixed rebuild. NotifyChanges lets callers push explicit added and removed
 * lists instead. Every path reports its change through NotifySceneNodeChange.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.DirectX;
using Elvozo.DirectX.Effects;

using Elvozo.DirectX.Logs;
namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Creates a corresponding SceneNodes for Model3D or Visual3D objects in the Visual3DCollection collection.
    /// </summary>
    public class WpfVisual3DCollectionNode : BaseWpfObjectNode
    {

        // private members also used but internal WPF _visual3DCollection collections
        private static bool _visual3DCollectionVersionFieldInfoSearched;

        // used to check if any of the SceneNode children were changed
        private static System.Reflection.FieldInfo _visual3DCollectionVersionFieldInfo;
        
        /// <summary>
        /// The collection version at the last rebuild or sync. Zero means no version could be read,
        /// and Update then compares on every call.
        /// </summary>
        private int _currentVisual3DCollectionVersion;


        /// <summary>
        /// Null until RecreateAllSceneNodes runs with IsCheckingForChanges set. While it is null,
        /// RecreateDirtySceneNodes does nothing.
        /// </summary>
        private UpdateList<Visual3D, SceneNode> _visual3DUpdateList;


        public Effect MaterialEffect { get; set; }

        public Visual3DCollection Visuals { get; private set; }


        // Hint paths are used to speed-up named materials lookup
        private readonly System.Collections.Generic.Dictionary<object, string> _namedObjectsHintPaths;

        /// <summary>
        /// Init sets this to true. When it is false, Update skips change detection entirely and
        /// RecreateAllSceneNodes creates no snapshot.
        /// </summary>
        public bool IsCheckingForChanges { get; set; }


        #region Constructor
        /// <summary>
        /// The null is cast to pick the object-to-string overload; a bare null would be ambiguous
        /// between the two dictionary overloads.
        /// </summary>
        public WpfVisual3DCollectionNode(Visual3DCollection visuals, string name = null)
            : this(visuals, (System.Collections.Generic.Dictionary<object, string>)null, name, null)
        { }

        /// <summary>
        /// The base receives null because this node stands for a whole collection, not a single WPF
        /// object. A null or empty name map leaves the hint paths null.
        /// </summary>
        public WpfVisual3DCollectionNode(Visual3DCollection visuals, System.Collections.Generic.Dictionary<string, object> namedObjects, string name = null, Effect materialEffect = null)
            : base(null, name)
        {
            if (visuals == null)
                throw new ArgumentNullException("visuals");

            Init(visuals, materialEffect);
            
            if (namedObjects != null && namedObjects.Count > 0)
            {
                _namedObjectsHintPaths = WpfObjectNameScope.ConvertDictionary(namedObjects);
            }
            else
            {
                _namedObjectsHintPaths = null;
            }
        }

        public WpfVisual3DCollectionNode(Visual3DCollection visuals, System.Collections.Generic.Dictionary<object, string> objectNames, string name = null, Effect materialEffect = null)
            : base(null, name)
        {
            if (visuals == null)
                throw new ArgumentNullException("visuals");

            Init(visuals, materialEffect);

            _namedObjectsHintPaths = objectNames;
        }

        #endregion

        /// <summary>
        /// The children and the change snapshot are built before base.OnInitializeResources runs.
        /// </summary>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            RecreateAllSceneNodes();

            base.OnInitializeResources(dxScene);
        }

        private void Init(Visual3DCollection visuals, Effect materialEffect)
        {
            if (visuals == null)
                throw new ArgumentNullException("visuals", "visuals is null.");

            Visuals        = visuals;
            MaterialEffect = materialEffect;

            IsCheckingForChanges = true;
        }

        /// <summary>
        /// Example: the stored version is 5 and an item is added, making it 6. The version differs,
        /// so the dirty nodes are reconciled and 6 is stored. When the version field is
        /// unavailable, both values stay 0 and the comparison runs on every Update.
        /// </summary>
        public override void Update()
        {
            if (IsCheckingForChanges)
            {
                int collectionVersion = GetCollectionVersion();

                if (collectionVersion == 0 || collectionVersion != _currentVisual3DCollectionVersion)
                {
                    // CollectionVersion is not used or is used and has changed
                    RecreateDirtySceneNodes();
                    
                    _currentVisual3DCollectionVersion = collectionVersion;
                }
            }


            base.Update();
        }
        
        /// <summary>
        /// Overridden only to send WorldMatrixChanged for this node; the base implementation is not
        /// called.
        /// </summary>
        protected override void OnWorldMatrixChanged()
        {
            // Always call NotifySceneNodeChange
            NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged);
        }
        
        #region RecreateDirtySceneNodes and related methods

        /// <summary>
        /// Compares Visuals with the snapshot and patches childNodes with the least work the result
        /// allows. The loops start at the fromIndex that CompareState reports.
        /// </summary>
        private void RecreateDirtySceneNodes()
        {
            if (_visual3DUpdateList == null)
                return;

            int fromIndex;

            var visual3dCollectionState = _visual3DUpdateList.CompareState(Visuals, out fromIndex);

            // Equal means no difference was found. None is treated the same way and also leaves
            // the children untouched.
            if (visual3dCollectionState == Common.ComparedObjectState.Equal || visual3dCollectionState == Common.ComparedObjectState.None)
            {
                // Nothing changed; return
                return;
            }

            int itemsCount = _visual3DUpdateList.ResultListCount;
            
            // Pure additions, with or without unchanged items. Existing nodes stay, and only
            // entries marked Added get new nodes.
            if (visual3dCollectionState == (Common.ComparedObjectState.Equal | Common.ComparedObjectState.Added) || 
                visual3dCollectionState == Common.ComparedObjectState.Added)
            {
                // Only add children
                for (int i = fromIndex; i < itemsCount; i++)
                {
                    if (_visual3DUpdateList.ResultStates[i] == Common.ComparedObjectState.Added)
                    {
                        var visual3D = _visual3DUpdateList.ResultItems[i];
                        AddChildVisual3DSceneNode(visual3D);
                    }
                }

                // notify about the new added SceneNode change
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded);
            }
            else if (visual3dCollectionState == (Common.ComparedObjectState.Equal | Common.ComparedObjectState.Moved) || 
                     visual3dCollectionState == Common.ComparedObjectState.Moved)
            {
                // Only the order changed
                for (int i = fromIndex; i < itemsCount; i++)
                {
                    // Assign the new ordered sceneNodes list
                    childNodes[i] = _visual3DUpdateList.ResultUpdateItems[i];
                }

                // notify about the moved SceneNode
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildMoved);
            }
            else if (visual3dCollectionState == (Common.ComparedObjectState.Equal | Common.ComparedObjectState.Deleted) || 
                     visual3dCollectionState == Common.ComparedObjectState.Deleted)
            {
                // Only removed objects
                foreach (var deletedItem in _visual3DUpdateList.DeletedItems)
                {
                    RemoveChild(deletedItem);
                }

                // notify about the removed SceneNode
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved);
            }
            else
            {
                // Re-create all SceneNodes (a combination of add, remove and change
                
                // Remove children that were deleted or modified
                if (_visual3DUpdateList.DeletedItems != null)
                {
                    foreach (SceneNode deletedItem in _visual3DUpdateList.DeletedItems)
                    {
                        RemoveChild(deletedItem);
                    }
                }
                
                childNodes.Clear();

                for (int i = 0; i < itemsCount; i++)
                {
                    var        state = _visual3DUpdateList.ResultStates[i];
                    SceneNode  newSceneNode;

                    if (state == Common.ComparedObjectState.Equal || state == Common.ComparedObjectState.Moved)
                    {
                        // When a SceneNode is the same - we can use the existing SceneNode
                        newSceneNode = _visual3DUpdateList.ResultUpdateItems[i];
                        childNodes.Add(newSceneNode);
                    }
                    else if (state == Common.ComparedObjectState.Added)
                    {
                        // On added state we create a new SceneNode and add it as a child node
                        var addedVisual3D = _visual3DUpdateList.ResultItems[i];
                        AddChildVisual3DSceneNode(addedVisual3D);
                    }
                }

                // notify about the added, removed and reordered SceneNodes
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.ChildMoved);
            }


            // Stores the resulting children so the next comparison starts from the current state.
            _visual3DUpdateList.FinishUpdate(childNodes);
        }

        /// <summary>
        /// Applies caller-supplied changes without a collection comparison. Removals run first and
        /// additions second; passing both lists as null requests a full rebuild.
        /// </summary>
        public void NotifyChanges(List<Visual3D> addedVisuals, List<Visual3D> removedVisuals)
        {
            if (addedVisuals == null && removedVisuals == null)
            {
                // If we do not have information about added or removed visuals - re-create all visuals
                RecreateAllSceneNodes();
                return;
            }


            if (removedVisuals != null && removedVisuals.Count > 0)
            {
                // Kept in a local variable and decremented after each removal, so the inner search
                // stays within the shrinking list.
                int childNodesCount = ChildNodesCount;

                for (int i = 0; i < removedVisuals.Count; i++)
                {
                    var removedVisual3D = removedVisuals[i];

                    bool foundRemovedVisual      = false;

                    for (int j = 0; j < childNodesCount; j++)
                    {
                        var childWpfNode = childNodes[j] as BaseWpfObjectNode;


                        // Each removed visual removes at most one child, the first one whose
                        // IsMyWpfObject matches.
                        if (childWpfNode != null && childWpfNode.IsMyWpfObject(removedVisual3D))
                        {
                            RemoveChildAt(j);
                            childNodesCount--;

                            foundRemovedVisual = true;
                            break;
                        }
                    }

                    // If removedVisual3D was added in added before, it was already added to the addedNodes list
                    // When we remove it before applying to Scene, then we must also remove it from addedNodes
                    if (!foundRemovedVisual && addedVisuals != null)
                    {
                        for (int j = 0; j < addedVisuals.Count; j++)
                        {
                            if (removedVisual3D == addedVisuals[j])
                                addedVisuals.RemoveAt(j);
                        }
                    }

                }

                // Sent once for the whole batch of removals.
                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved);
            }


            if (addedVisuals != null && addedVisuals.Count > 0)
            {
                for (int i = 0; i < addedVisuals.Count; i++)
                {
                    AddChildVisual3DSceneNode(addedVisuals[i]);
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded);
            }
        }
        
        /// <summary>
        /// Reads the collection's private int field "_version" by reflection. Any lookup or read
        /// failure returns 0, which Update treats as unknown and answers by comparing every time.
        /// </summary>
        private int GetCollectionVersion()
        {
            if (_visual3DCollectionVersionFieldInfo == null)
            {
                // The lookup is static and attempted once per process. After a failed search,
                // every later call returns 0 at once.
                if (_visual3DCollectionVersionFieldInfoSearched)
                    return 0;

                try
                {
                    _visual3DCollectionVersionFieldInfoSearched = true;

                    _visual3DCollectionVersionFieldInfo = typeof(Visual3DCollection).GetField("_version",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.DeclaredOnly);

                    // check the type
                    if (_visual3DCollectionVersionFieldInfo != null && _visual3DCollectionVersionFieldInfo.FieldType != typeof (int))
                        _visual3DCollectionVersionFieldInfo = null;
                }
                catch
                {
                    // ignored
                }
            }


            // FieldInfo is retrieved, return current value
            int version = 0;
            if (_visual3DCollectionVersionFieldInfo != null)
            {
                try
                {
                    version = (int)_visual3DCollectionVersionFieldInfo.GetValue(Visuals);
                }
                catch
                {
                    // ignored
                }
            }

            return version;
        }

        /// <summary>
        /// Example: with two existing children and three visuals, the two are cleared, three are
        /// added and ChildRemoved | ChildAdded is sent. An empty collection with no children sends
        /// Unchanged.
        /// </summary>
        private void RecreateAllSceneNodes()
        {
            int newVisualsCount = Visuals.Count;

            SceneNodeDirtyFlags currentFlags = SceneNodeDirtyFlags.Unchanged;
            if (ChildNodesCount > 0)
            {
                currentFlags = SceneNodeDirtyFlags.ChildRemoved;
                ClearChildNodes();
            }

            if (newVisualsCount > 0)
            {
                for (int i = 0; i < newVisualsCount; i++)
                {
                    AddChildVisual3DSceneNode(Visuals[i]);
                }

                currentFlags |= SceneNodeDirtyFlags.ChildAdded;
            }


            // Release old items
            if (_visual3DUpdateList != null)
                _visual3DUpdateList.ClearResultLists();

            
            // The new snapshot pairs the current visuals with the freshly built children, and the
            // version is read again so the next Update does not compare the same state.
            if (IsCheckingForChanges)
            {
                // create new version list
                _visual3DUpdateList = new UpdateList<Visual3D, SceneNode>(Visuals, childNodes);

                // Get and store current _version
                _currentVisual3DCollectionVersion = GetCollectionVersion();
            }


            NotifySceneNodeChange(currentFlags);
        }

        /// <summary>
        /// When the factory returns null, a hidden dummy node holding the visual in Tag is added
        /// instead. That way every visual in the collection still gets a child node.
        /// </summary>
        private void AddChildVisual3DSceneNode(Visual3D visual3D)
        {
            var resultSceneNode = GetVisual3DContentNode(visual3D);
            if (resultSceneNode == null)
            {
                // Visual3D is not supported by the Elvozo.DXEngine -> create a Dummy SceneNode and add Visual3D to the SceneNode's Tag property
                var dummySceneNode = new SceneNode("DummyVisual3DNode");
                dummySceneNode.IsVisible = false;
                dummySceneNode.Tag = visual3D;

                resultSceneNode = dummySceneNode;

                Log.Write(LogCategory.Warning, Id, "Cannot create SceneNode from Visual3D of type: {0} - creating new Dummy SceneNode with Id: {1}", visual3D == null ? "<null>" : visual3D.GetType().Name, dummySceneNode.Id);
            }

            AddChild(resultSceneNode);
        }

        /// <summary>
        /// A null name is passed, so the factory gets no explicit node name from here.
        /// </summary>
        private SceneNode GetVisual3DContentNode(Visual3D visual3D)
        {
            return SceneNodeFactory.CreateFromVisual3D(visual3D, MaterialEffect, parentDXScene, _namedObjectsHintPaths, null);
        }

        #endregion

        /// <summary>
        /// Only assigns _customRenderingQueue and does not call the base implementation.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            _customRenderingQueue = GetCustomRenderingQueue();
        }

        /// <summary>
        /// Releases the snapshot's result lists. The finally block makes sure base disposal still
        /// runs if that throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && _visual3DUpdateList != null)
                {
                    // Clear result list of UpdateLists
                    _visual3DUpdateList.ClearResultLists();
                    _visual3DUpdateList = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
