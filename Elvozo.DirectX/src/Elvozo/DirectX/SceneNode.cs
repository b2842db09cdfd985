using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using SharpDX;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Elvozo.DirectX
{
    public class SceneNode : SharedDXSceneResource
    {
        protected static readonly object Logger = null;

        [Flags]
        public enum SceneNodeDirtyFlags
        {
            Unchanged                   = 0,     // Nothing changed on the (Scene)Node
            ParentChanged               = (1 << 0),  // The parent was changed

            // The next 5 flags relate to changes to child nodes
            ChildAdded                  = (1 << 1),
            ChildRemoved                = (1 << 2),
            ChildMoved                  = (1 << 3),
            ChildChanged                = (1 << 4),
            IsVisibleChanged            = (1 << 5),

            TransformChanged            = (1 << 6),
            ParentTransformChanged      = (1 << 7),

            WorldMatrixChanged          = (1 << 8),

            BoundsChanged               = (1 << 9),
            ChildBoundsChanged          = (1 << 10),

            MaterialChanged             = (1 << 11),

            MaterialPropertiesChanged   = (1 << 12),
            MeshVertexBufferDataChanged = (1 << 13),
            MeshIndexBufferDataChanged  = (1 << 14),
            MeshChanged                 = (1 << 15),

            RenderingQueueChanged       = (1 << 16),

            RenderingPrimitiveDirty     = (1 << 17),
            OtherChange                 = (1 << 18),

            // useful constants
            NodeDirtyFlagsMask          = ChildChanged | RenderingQueueChanged | OtherChange, // changes of node properties that have no separate change notification
            SceneNodeCreated            = 0xFFFFF,
            All                         = 0xFFFFFF,
        }

        internal const SceneNodeDirtyFlags ChildStructureFlags = SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.ChildMoved | SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ChildBoundsChanged;
        internal const SceneNodeDirtyFlags SpatialChangeFlags  = SceneNodeDirtyFlags.ParentChanged | SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ParentTransformChanged | SceneNodeDirtyFlags.WorldMatrixChanged | SceneNodeDirtyFlags.BoundsChanged | SceneNodeDirtyFlags.ChildBoundsChanged;

        public SceneNodeDirtyFlags DirtyFlags { get; private set; }

        public DXScene ParentDXScene
        {
            get { return this.parentDXScene; }
        }

        private Transformation transform;
        public Transformation Transform
        {
            get { return this.transform; }
            set { this.transform = value; }
        }

        // If IsWorldMatrixIdentity is true, the WorldMatrix is identity and can be ignored
        public bool IsWorldMatrixIdentity;

        // The WorldMatrix keeps concatenation of all parent SceneNodes
        public Matrix WorldMatrix;

        // WorldBounds - axis alinged World bound box calculated for this scene node
        public Bounds WorldBounds;

        // The Bounds can be set manually or they can be calculated from the child nodes in the UpdateBounds method
        private Bounds bounds;
        public Bounds Bounds
        {
            get { return this.bounds; }
            set { this.bounds = value; }
        }

        private bool isParentVisible;

        private bool isVisible = true;
        public bool IsVisible
        {
            get { return this.isVisible; }
            set
            {
                if (this.isVisible == value)
                    return;

                this.isVisible = value;
                this.IsActuallyVisible = this.isParentVisible && this.isVisible;
            }
        }

        private bool isActuallyVisible;
        public bool IsActuallyVisible
        {
            get { return this.isActuallyVisible; }
            set
            {
                if (this.isActuallyVisible == value)
                    return;

                this.isActuallyVisible = value;
                NotifySceneNodeChange(SceneNodeDirtyFlags.IsVisibleChanged);

                this.OnIsVisibleChanged(value);

                // Set this new IsParentVisible for all the childNodes
                for (var i = 0; i < this.ChildNodes.Count; i++)
                    this.ChildNodes[i].OnParentVisibilityChanged(value);
            }
        }

        private bool isHitTestVisible;
        public bool IsHitTestVisible
        {
            get { return this.isHitTestVisible; }
            set { this.isHitTestVisible = value; }
        }

        private object tag;
        public object Tag
        {
            get { return this.tag; }
            set { this.tag = value; }
        }

        internal DXScene sceneOwner;

        private SceneNode parentNode;
        public SceneNode ParentNode
        {
            get { return this.parentNode; }
            set
            {
                if (this.parentNode == value)
                    return;

                CheckIsChangeAllowed();

                if (this.parentNode != null && value != null)
                {
                    this.parentNode.RemoveNodeFromChildNodesCollection(this, false);
                    value.AddNodeToChildNodesCollection(this, false);
                }
                else
                {
                    if (this.parentNode != null)
                        this.parentNode.RemoveChild(this); // this will lead to setting this.parentNode to null, and call OnParentNodeChanged

                    if (value != null)
                        value.AddChild(this); // this will set this.parentNode to new value, and call OnParentNodeChanged
                    else
                    {
                        this.parentNode = null;
                        OnParentNodeChanged();
                    }
                }

                NotifySceneNodeChange(SceneNodeDirtyFlags.ParentChanged);
                UpdateIsParentVisible();
            }
        }

        private bool isLocked;
        public bool IsLocked
        {
            get { return this.isLocked; }
            private set { this.isLocked = value; }
        }

        private bool isChildNodesListLocked;
        public bool IsChildNodesListLocked
        {
            get { return this.isChildNodesListLocked; }
            private set { this.isChildNodesListLocked = value; }
        }

        private readonly ReadOnlyCollection<SceneNode> readOnlyChildNodes;
        public ReadOnlyCollection<SceneNode> ChildNodes
        {
            get { return this.readOnlyChildNodes; }
        }

        public int ChildNodesCount
        {
            get { return this.childNodes.Count; }
        }


        protected readonly List<SceneNode> childNodes;

        private NotifyCollectionChangedEventHandler childNodesChanged;
        public event NotifyCollectionChangedEventHandler ChildNodesChanged
        {
            add { this.childNodesChanged += value; }
            remove { this.childNodesChanged -= value; }
        }

        private EventHandler parentNodeChanged;
        public event EventHandler ParentNodeChanged
        {
            add { this.parentNodeChanged += value; }
            remove { this.parentNodeChanged -= value; }
        }

        private EventHandler resourcesInitialized;
        public event EventHandler ResourcesInitialized
        {
            add { this.resourcesInitialized += value; }
            remove { this.resourcesInitialized -= value; }
        }


        public SceneNode()
        {
            this.IsWorldMatrixIdentity = true;
            this.WorldMatrix = Matrix.Identity;
            IsHitTestVisible = true;


            this.childNodes = new List<SceneNode>();
            this.readOnlyChildNodes = new ReadOnlyCollection<SceneNode>(this.childNodes);

            this.DirtyFlags = SceneNodeDirtyFlags.SceneNodeCreated;
        }

        public SceneNode(string name)
            : this()
        {
            this.Name = name;
        }

        // By calling NotifySceneNodeChange with specified changeType we inform that the scene will need re-rendering
        // With this information we can have scene rendered only when needed
        // Nothing will be rendered (except if requested) if no node changed
        public void NotifySceneNodeChange(SceneNodeDirtyFlags changeType)
        {
            this.DirtyFlags = this.DirtyFlags | changeType;
            if (this.parentDXScene != null && (this.parentDXScene.sceneNodeDirtyFlags & changeType) != changeType) // Optimization - skip notifying the DXScene when the changeType is already in its dirty flags
                this.parentDXScene.OnSceneNodeDirtyFlags(changeType);
        }

        // Set the same NotifyType to all the ParentNodes - this is needed for ChildBoundsChanged and ParentTransformChanged
        public void NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags changeType, bool updateOnlyUntilSetFlag = true)
        {
            for (var parentNode = ParentNode; parentNode != null; parentNode = parentNode.ParentNode)
            {
                if (updateOnlyUntilSetFlag && (parentNode.DirtyFlags & changeType) != 0) // If the parentNode already has the flag set, than break the loop because all previous parent nodes already have it set (because we got to this place by the same loop)
                    break;

                parentNode.DirtyFlags |= changeType;
            }
        }

        // Set the same NotifyType to all the descendant child nodes
        public void NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags changeType, bool updateOnlyUntilSetFlag = true)
        {
            int childNodesCount = this.childNodes.Count;
            for (int i = 0; i < childNodesCount; i++)
            {
                var childNode = this.childNodes[i];

                if (updateOnlyUntilSetFlag && (childNode.DirtyFlags & changeType) != 0) // If the childNode already has the flag set, than skip this childNode
                    continue;

                childNode.DirtyFlags |= changeType;

                if (childNode.childNodes.Count > 0)
                    childNode.NotifyAllChildSceneNodesChange(changeType, updateOnlyUntilSetFlag);
            }
        }

        // Clears the specified SceneNode.DirtyFlags without notifing the parent about the change
        protected void ClearDirtyFlag(SceneNodeDirtyFlags dirtyFlagToClear)
        {
            this.DirtyFlags = this.DirtyFlags & ~dirtyFlagToClear;
        }

        public void CleanAllDirtyFlags(bool clearChildNodeFlags = true)
        {
            if (clearChildNodeFlags)
            {
                // Clean flags recursive for all descendant nodes
                CleanDescendantDirtyFlags();
            }
            else
            {
                // Only clean the flags in this SceneNode - the ChildNode flags must be cleared manually
                DirtyFlags = SceneNodeDirtyFlags.Unchanged;
            }
        }

        internal void CleanDescendantDirtyFlags()
        {
            DirtyFlags = SceneNodeDirtyFlags.Unchanged;

            var childNodesCount = this.childNodes.Count;
            for (var i = 0; i < childNodesCount; i++)
            {
                var childSceneNode = this.childNodes[i];
                var subChildNodesCount = childSceneNode.ChildNodesCount;

                if (subChildNodesCount > 1)
                {
                    childSceneNode.CleanDescendantDirtyFlags();
                }
                else // subChildNodesCount == 0 or 1 (if there is only one subChildNode, then do not use recursion because in one while loop we can track all subNodes with just one loop; otherwise use recursion)
                {
                    childSceneNode.DirtyFlags = SceneNodeDirtyFlags.Unchanged;

                    if (subChildNodesCount == 1)
                    {
                        var subChildNode = childSceneNode.ChildNodes[0];

                        if (subChildNode.ChildNodesCount == 0)
                        {
                            subChildNode.DirtyFlags = SceneNodeDirtyFlags.Unchanged;
                        }
                        else
                        {
                            subChildNode.CleanDescendantDirtyFlags();
                        }
                    }
                }
            }
        }

        // After locking the SceneNode, the node will be protected from changing (and an exception will raise if the node would be changed)
        // This helps to reduce the number of checks when performing updates on objects
        public void Lock()
        {
            if (DirtyFlags != 0)
                throw new InvalidOperationException("Cannot lock SceneNode where DirtyFlags are not Unchanged!");

            IsLocked = true;
        }

        public void UnLock()
        {
            IsLocked = false;
        }

        // Locking the List with child nodes will still allow changing the objects in the child collection but prevent adding/removing new nodes
        public void LockChildNodes()
        {
            IsChildNodesListLocked = true;
        }


        protected void CheckIsChangeAllowed()
        {
            if (IsLocked)
                throw new InvalidOperationException("Cannot change locked SceneNode!");
        }

        protected void CheckIsChildNodeChangeAllowed()
        {
            if (IsLocked)
                throw new InvalidOperationException("Cannot change locked SceneNode!");

            if (IsChildNodesListLocked)
                throw new InvalidOperationException("Cannot change ChildNodes SceneNode with locked ChildNodes!");
        }


        public virtual void Update()
        {
            // Call Update on all child nodes
            if (this.childNodes != null)
            {
                int childNodesCount = this.childNodes.Count;
                for (int i = 0; i < childNodesCount; i++)
                    this.childNodes[i].Update();
            }
        }


        // Recalculates the Bounds from the Bounds of the child nodes when the child structure or the transform was changed
        // if forceUpdate is true, the bounds are updated even though no child-parent relation was changed
        // The bounds of all child objects are updated in the same loop (so we do not need to call UpdateBounds method on child objects as well)
        public virtual bool UpdateBounds(bool forceUpdate = false)
        {
            if (!forceUpdate && (DirtyFlags & ChildStructureFlags) == 0)
                return false;

            if (this.childNodes != null && this.childNodes.Count > 0)
            {
                if (this.Bounds == null)
                    this.Bounds = new Bounds();
                else
                    this.Bounds.Clear();

                int childNodesCount = this.childNodes.Count;
                for (int i = 0; i < childNodesCount; i++)
                {
                    var childNode = this.childNodes[i];

                    childNode.UpdateBounds(forceUpdate); // first update the child Bounds (because we need childNode.Bounds in next line)

                    // Add childNode bound box to local bounding box
                    this.Bounds.Add(childNode.Bounds);
                }

                if (Transform != null && !Transform.IsIdentity)
                    this.Bounds.Transform(this.Transform);

                NotifySceneNodeChange(SceneNodeDirtyFlags.BoundsChanged);

                // We need to notify parent nodes so they can recalculate their bounds and WorldBounds on next update
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, updateOnlyUntilSetFlag: true);
            }
            else if (DirtyFlags != SceneNodeDirtyFlags.SceneNodeCreated && (DirtyFlags & SceneNodeDirtyFlags.ChildRemoved) != 0)
            {
                // When kids are removed, we need to reset this object Bounds
                // We will not do this for SceneNodeCreated (when we allow setting custom Bounds for nodes that do not belong to a scene)
                this.Bounds = null;
            }

            return true;
        }

        public Matrix GetTotalTransformMatrix(bool includeThisTransform = true)
        {
            Matrix resultMatrix;

            if (includeThisTransform && Transform != null)
                resultMatrix = Transform.Value;
            else
                resultMatrix = Matrix.Identity;

            for (var parentNode = ParentNode; parentNode != null; parentNode = parentNode.ParentNode)
            {
                if (parentNode.Transform != null)
                    resultMatrix = resultMatrix * parentNode.Transform.Value;
            }

            return resultMatrix;
        }


        #region ChildNodes methods

        public void AddChildren(IEnumerable<SceneNode> childNodesToAdd)
        {
            foreach (var childSceneNode in childNodesToAdd)
                AddNodeToChildNodesCollection(childSceneNode, true);
        }

        public void AddChild(SceneNode childNode)
        {
            AddNodeToChildNodesCollection(childNode);
        }

        public void InsertChild(int index, SceneNode childNode)
        {
            AddNodeToChildNodesCollection(childNode, index: index, asInsert: true);
        }

        public void RemoveChild(SceneNode childNode)
        {
            RemoveNodeFromChildNodesCollection(childNode, true);
        }

        public void RemoveChildAt(int childIndex)
        {
            RemoveNodeFromChildNodesCollectionAt(childIndex, true);
        }

        public void ReplaceChild(SceneNode currentChildNode, SceneNode newChildNode)
        {
            int index = this.childNodes.IndexOf(currentChildNode);
            if (index == -1)
                throw new ArgumentException("ChildNode passed to ReplaceChild method does not exist in child nodes list", "currentChildNode");

            ReplaceChild(index, newChildNode);
        }

        public void ReplaceChild(int currentChildNodeIndex, SceneNode newChildNode)
        {
            if (currentChildNodeIndex < 0 || currentChildNodeIndex > this.childNodes.Count - 1)
                throw new IndexOutOfRangeException("childIndex");

            RemoveNodeFromChildNodesCollectionAt(currentChildNodeIndex, true);

            if (newChildNode != null)
                AddNodeToChildNodesCollection(newChildNode, index: currentChildNodeIndex, asInsert: true);
        }

        public SceneNode GetChildNode(int index)
        {
            if (this.childNodes == null)
                return null;

            return this.childNodes[index];
        }

        public void ClearChildNodes()
        {
            ClearChildNodes(true);
        }

        private void ClearChildNodes(bool dispose)
        {
            CheckIsChildNodeChangeAllowed();

            if (this.childNodes.Count == 0)
                return;

            if (dispose && ParentDXScene != null)
            {
                int childNodesCount = this.childNodes.Count;
                for (int i = 0; i < childNodesCount; i++)
                    this.childNodes[i].AttachToScene(ParentDXScene);
            }

            int count = this.childNodes.Count;
            for (int i = 0; i < count; i++)
            {
                var childNode = this.childNodes[i];

                childNode.parentNode = null;

                childNode.DetachFromScene();
                childNode.OnParentNodeChanged();
                childNode.UpdateIsParentVisible();
            }

            List<SceneNode> removedNodes;

            if (this.childNodesChanged != null)
                removedNodes = new List<SceneNode>(this.childNodes);
            else
                removedNodes = null;

            this.childNodes.Clear();

            NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);


            if (removedNodes != null)
                OnChildNodesChanged(NotifyCollectionChangedAction.Remove, removedNodes);
        }

        private void AddNodeToChildNodesCollection(SceneNode childNode, bool connectToDXScene = true)
        {
            AddNodeToChildNodesCollection(childNode, index: -1, connectToDXScene: connectToDXScene);
        }

        private void AddNodeToChildNodesCollection(SceneNode childNode, int index, bool connectToDXScene = true, bool asInsert = false)
        {
            if (childNode == null)
                throw new ArgumentNullException("childNode", "childNode is null.");

            if (childNode.IsDisposed || childNode.IsDisposing)
                throw new ArgumentException(string.Format("Cannot add a disposed {0} to {1}'s child nodes", childNode.GetType().Name, GetType().Name), nameof(childNode));

            CheckIsChildNodeChangeAllowed();

            if (childNode.ParentNode == this && this.childNodes.Contains(childNode))
                return;

            if (childNode.ParentNode != null)
                throw new ArgumentException("childNode is already child of another SceneNode", "childNode");

            if (connectToDXScene && childNode.sceneOwner != null)
            {
                childNode.sceneOwner.UnregisterSceneNode(childNode);
                childNode.sceneOwner = null;
            }

            NotifyCollectionChangedAction notifyCollectionChangedAction;

            if (index == -1 || index >= this.childNodes.Count)
            {
                this.childNodes.Add(childNode);
                notifyCollectionChangedAction = NotifyCollectionChangedAction.Add;
            }
            else
            {
                if (asInsert)
                {
                    this.childNodes.Insert(index, childNode);
                    notifyCollectionChangedAction = NotifyCollectionChangedAction.Add;
                }
                else
                {
                    this.childNodes[index] = childNode;
                    notifyCollectionChangedAction = NotifyCollectionChangedAction.Replace;
                }
            }

            childNode.parentNode = this;
            childNode.OnParentNodeChanged();
            childNode.UpdateIsParentVisible();

            // when added to a DXScene, than the resources are created
            if (this.ParentDXScene != null && childNode.ParentDXScene != this.ParentDXScene)
                childNode.InitializeResources(this.ParentDXScene);

            NotifySceneNodeChange(SceneNodeDirtyFlags.ChildAdded);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);

            OnChildNodesChanged(notifyCollectionChangedAction, childNode);
        }

        internal void AttachToScene(DXScene dxScene)
        {
            this.sceneOwner = dxScene;
            dxScene.RegisterSceneNode(this);
        }

        private void RemoveNodeFromChildNodesCollection(SceneNode childNode, bool disconnectFromDXScene)
        {
            if (childNode == null)
                throw new ArgumentNullException("childNode", "childNode is null.");

            if (childNode.parentNode != this && !childNode.IsDisposed)
                throw new ArgumentException("childNode is not assigned to this SceneNode", "childNode");

            CheckIsChildNodeChangeAllowed();

            if (!childNode.IsDisposed)
            {
                if (disconnectFromDXScene && ParentDXScene != null)
                    childNode.AttachToScene(ParentDXScene);

                childNode.parentNode = null;
                childNode.DetachFromScene();
                childNode.OnParentNodeChanged();
                childNode.UpdateIsParentVisible();
            }

            this.childNodes.Remove(childNode);
            OnChildNodesChanged(NotifyCollectionChangedAction.Remove, childNode);

            NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);
        }

        private void RemoveNodeFromChildNodesCollectionAt(int childNodeIndex, bool disconnectFromDXScene)
        {
            if (childNodeIndex < 0 || childNodeIndex >= this.childNodes.Count)
                throw new ArgumentOutOfRangeException("childNodeIndex");

            CheckIsChildNodeChangeAllowed();

            var childNode = this.childNodes[childNodeIndex];

            if (disconnectFromDXScene && ParentDXScene != null)
                childNode.AttachToScene(ParentDXScene);

            this.childNodes.RemoveAt(childNodeIndex);

            // No need to remove the childNode from parent collection, because we are doing that right now
            childNode.parentNode = null;
            childNode.DetachFromScene();

            NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved);
            NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged);

            OnChildNodesChanged(NotifyCollectionChangedAction.Remove, childNode);
            childNode.OnParentNodeChanged();
            childNode.UpdateIsParentVisible();
        }

        #endregion

        // Updates isParentVisible from the parentNode
        // Should be called right after isParentVisible gets change to false or when the parentNode is changed
        private void UpdateIsParentVisible()
        {
            if (this.parentNode == null)
                this.isParentVisible = this.parentDXScene != null && this.parentDXScene.RootNode == this;
            else
                this.isParentVisible = this.parentNode.IsActuallyVisible;

            IsActuallyVisible = this.isParentVisible && IsVisible;
        }


        // After we build a 3D tree, we can use this method to find a node with specified nodeName within the hierarchy
        public SceneNode FindNode(string nodeName)
        {
            SceneNode resultSceneNode = null;

            if (Name == nodeName)
                return this;

            int childNodesCount = this.childNodes.Count;
            for (int i = 0; i < childNodesCount; i++)
            {
                resultSceneNode = this.childNodes[i].FindNode(nodeName);
                if (resultSceneNode != null)
                    break;
            }

            return resultSceneNode;
        }

        // UpdateWorldMatrix will update the WorldMatrix of this node if DirtyFlags contain ParentTransformChanged or TransformChanged
        // and will call UpdateWorldMatrix for all child nodes.
        // The force flag will force an update - this is needed when we add a new node - the force is used on all child nodes
        public void UpdateWorldMatrix(bool forceUpdate)
        {
            if (!forceUpdate && (DirtyFlags & (SceneNodeDirtyFlags.ParentChanged | SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ParentTransformChanged)) != 0) // update WorldMatrix also when ParentChanged flags are changed
                forceUpdate = true;

            if (forceUpdate)
            {
                if (Transform == null || Transform.IsIdentity)
                {
                    if (ParentNode == null || ParentNode.IsWorldMatrixIdentity) // no transformations up the hierarhy
                    {
                        if (!IsWorldMatrixIdentity) // change if WorldMatrix was not yet identity
                        {
                            IsWorldMatrixIdentity = true;
                            WorldMatrix = Matrix.Identity;
                        }
                    }
                    else
                    {
                        WorldMatrix = ParentNode.WorldMatrix;
                        IsWorldMatrixIdentity = false; // parent is not identity, so set it to false so that all the children use correct matrix as well
                    }
                }
                else
                {
                    if (ParentNode == null || ParentNode.IsWorldMatrixIdentity)
                        WorldMatrix = Transform.matrix;
                    else
                        WorldMatrix = Transform.LeftMultiply(ref ParentNode.WorldMatrix);

                    IsWorldMatrixIdentity = false;
                }
            }

            int childNodesCount = this.childNodes.Count;
            for (int i = 0; i < childNodesCount; i++)
                this.childNodes[i].UpdateWorldMatrix(forceUpdate);

            if (forceUpdate)
                OnWorldMatrixChanged();
        }

        protected virtual void OnWorldMatrixChanged()
        {
            if (ParentNode != null)
                NotifySceneNodeChange(SceneNodeDirtyFlags.WorldMatrixChanged | SceneNodeDirtyFlags.RenderingPrimitiveDirty);
        }

        // UpdateWorldBoundingBox will update the WorldBounds of this node if DirtyFlags contains:
        // ParentChanged, TransformChanged, ParentTransformChanged, WorldMatrixChanged, BoundsChanged, ChildBoundsChanged
        // and will call UpdateWorldBoundingBox for all child nodes.
        // The force flag will force an update - this is needed when we add a new node - the force is used on all child nodes
        public void UpdateWorldBoundingBox(bool forceUpdate)
        {
            if (!forceUpdate && (DirtyFlags & (SceneNodeDirtyFlags.ParentChanged | SceneNodeDirtyFlags.TransformChanged | SceneNodeDirtyFlags.ParentTransformChanged | SceneNodeDirtyFlags.WorldMatrixChanged | SceneNodeDirtyFlags.BoundsChanged | SceneNodeDirtyFlags.ChildBoundsChanged)) != 0) // update WorldBounds also when ParentChanged flags are changed
                forceUpdate = true;

            if (forceUpdate)
            {
                if (Bounds == null)
                {
                    WorldBounds = null;
                }
                else
                {
                    if (WorldBounds == null)
                        WorldBounds = Bounds.Clone();
                    else
                        WorldBounds.CopyFrom(Bounds);

                    var parentSceneNode = ParentNode;
                    if (parentSceneNode != null && !parentSceneNode.IsWorldMatrixIdentity)
                        WorldBounds.Transform(ref parentSceneNode.WorldMatrix); // To optimize memory allocation (and GC cleanup), Transform modifies the WorldBounds object (that is OK because the WorldBounds object was created solely for this purpose)
                }
            }

            int childNodesCount = this.childNodes.Count;
            for (int i = 0; i < childNodesCount; i++)
                this.childNodes[i].UpdateWorldBoundingBox(forceUpdate);
        }


        // First disconnect nodes from its parentDXScene.
        // In next update this node will not be used as parentDXScene.RootNode.
        internal void DetachFromScene()
        {
            OnDisconnectingFromDXScene();

            int count = this.childNodes.Count;
            for (int i = 0; i < count; i++)
                this.childNodes[i].DetachFromScene();

            this.parentDXScene = null;
            IsInitialized = false;

            isParentVisible = false;
            UpdateIsParentVisible();
        }

        // OnDisconnectingFromDXScene is meant to be used for cleaning-up any created resource that are not under RootNode.ReleaseSharedResources(); (e.g. TexturesManager, ResourceSet, ...)
        // OnDisconnectingFromDXScene method must NOT implement cleaning-up of any resource that are created and releases under RootNode.ReleaseSharedResources();
        protected virtual void OnDisconnectingFromDXScene()
        {
        }


        protected override void OnInitializeResources(DXScene dxScene)
        {
            if (ParentNode == null && dxScene.RootNode == this)
                UpdateIsParentVisible();

            int count = this.childNodes.Count;
            for (int i = 0; i < count; i++)
            {
                var childNode = childNodes[i];

                if (!childNode.IsInitialized)
                    childNode.InitializeResources(dxScene);
            }

            if (dxScene != null && DirtyFlags != 0)
                NotifySceneNodeChange(DirtyFlags);

            OnResourcesInitialized();
        }

        protected void OnResourcesInitialized()
        {
            if (this.resourcesInitialized != null)
                this.resourcesInitialized(this, null);
        }


        // GetAllDescendantNodes method enumerates this SceneNode and then all SceneNodes that are children (or children of children of children of ...) of the current SceneNode.
        public IEnumerable<SceneNode> GetAllDescendantNodes()
        {
            yield return this;

            foreach (var childSceneNode in this.childNodes)
            {
                foreach (var subChildSceneNode in childSceneNode.GetAllDescendantNodes())
                    yield return subChildSceneNode;
            }
        }

        // Gets the Bounds of the child nodes of rootSceneNode for which the filter function returns true
        // (transformed by the rootSceneNode's Transform); when rootSceneNode has no child nodes, its Bounds are returned.
        public static Bounds GetSceneNodesBounds(SceneNode rootSceneNode, Func<SceneNode, bool> sceneNodesFilter = null)
        {
            // to speed up method for getting Bounds of childNodes, we directly access the childNodes;
            var childNodes = rootSceneNode.childNodes;

            var sceneNodesCount = childNodes.Count;

            // Handle some simple cases fast - speed optimization
            if (sceneNodesCount == 0)
                return rootSceneNode.Bounds;

            Bounds resultBounds = new Bounds();

            for (int i = 0; i < sceneNodesCount; i++)
            {
                var sceneNode = childNodes[i];

                if (sceneNodesFilter == null || sceneNodesFilter(sceneNode)) // skip scene nodes that do not correspond to sceneNodesFilter)
                {
                    var nodeBounds = GetSceneNodesBounds(sceneNode, sceneNodesFilter);

                    if (nodeBounds != null)
                        resultBounds.Add(nodeBounds);
                }
            }

            if (rootSceneNode.Transform != null && !rootSceneNode.Transform.IsIdentity)
                resultBounds.Transform(rootSceneNode.Transform);

            return resultBounds;
        }


        // OnChildNodesChanged is called in AddChild and RemoveChild methods
        protected void OnChildNodesChanged(NotifyCollectionChangedAction action, SceneNode changeSceneNode)
        {
            if (this.childNodesChanged != null)
                this.childNodesChanged(this, new NotifyCollectionChangedEventArgs(action, changeSceneNode));
        }

        // OnChildNodesChanged is called in AddChild and RemoveChild methods
        protected void OnChildNodesChanged(NotifyCollectionChangedAction action, IList<SceneNode> changeSceneNodes)
        {
            if (this.childNodesChanged != null)
                this.childNodesChanged(this, new NotifyCollectionChangedEventArgs(action, changeSceneNodes));
        }


        // OnParentNodeChanged is called each time when the ParentNode is changed.
        protected void OnParentNodeChanged()
        {
            if (this.parentNodeChanged != null)
                this.parentNodeChanged(this, null);
        }


        // OnIsVisibleChanged is called each time when the IsActuallyVisible is changed
        // newIsActuallyVisible is the new value of IsActuallyVisible
        protected virtual void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
        }

        // OnParentVisibilityChanged is called each time when the IsParentVisible is changed
        // newIsParentVisible is actually the new value of IsParentVisible
        protected virtual void OnParentVisibilityChanged(bool newIsParentVisible)
        {
            this.isParentVisible = newIsParentVisible;
            IsActuallyVisible = this.isParentVisible && IsVisible;
        }


        public void ForEachChildNode<T>(Action<T> childNodeFoundAction, bool enumerateOnlyOneChildrenLevel = false)
            where T : SceneNode
        {
            int childNodesCount = this.childNodes.Count;
            for (int i = 0; i < childNodesCount; i++)
            {
                var childNode = this.childNodes[i];

                var castedChildNode = childNode as T;
                if (castedChildNode != null)
                    childNodeFoundAction(castedChildNode);

                if (childNode.ChildNodesCount > 0 && !enumerateOnlyOneChildrenLevel)
                    childNode.ForEachChildNode(childNodeFoundAction, enumerateOnlyOneChildrenLevel: false);
            }
        }


        public override string ToString()
        {
            return GetDetailsText(showBounds: false, showTransform: true, showDirtyFlags: false, showMaterialInfo: true, showMeshInfo: true);
        }

        public virtual string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            var sb = new StringBuilder(512);

            if (!string.IsNullOrEmpty(Name))
                sb.AppendFormat("{0} ({1}) '{2}'  ", GetType().Name, Id, Name);
            else
                sb.AppendFormat("{0} ({1})  ", GetType().Name, Id);

            if (IsDisposed)
                sb.Append(" (DISPOSED)");

            if (!IsInitialized)
                sb.Append(" (NOT INITIALIZED)");

            if (!IsVisible)
                sb.Append(" (IsVisible: false)");

            if (IsVisible && !IsActuallyVisible)
                sb.Append(" (IsActuallyVisible: false)");

            if (showBounds && Bounds != null)
            {
                if (Bounds.IsEmpty)
                {
                    sb.Append(" Bounds: Empty");
                }
                else
                {
                    if (!IsWorldMatrixIdentity && WorldBounds != null)
                    {
                        sb.Append("  WorldBounds: ");
                        AppendBounds(WorldBounds.BoundingBox, sb);
                    }

                    sb.Append(IsWorldMatrixIdentity ? "  Bounds: " : "   LocalBounds: ");
                    AppendBounds(Bounds.BoundingBox, sb);
                }
            }

            if (Transform != null)
            {
                if (Transform.IsIdentity)
                {
                    if (showTransform)
                        sb.Append(" Transform: Identity");
                }
                else
                {
                    if (showTransform)
                    {
                        var transformMatrix = Transform.Value;

                        if (transformMatrix.M11 == 1f &&
                            transformMatrix.M12 == 0f &&
                            transformMatrix.M13 == 0f &&
                            transformMatrix.M14 == 0f &&
                            transformMatrix.M21 == 0f &&
                            transformMatrix.M22 == 1f &&
                            transformMatrix.M23 == 0f &&
                            transformMatrix.M24 == 0f &&
                            transformMatrix.M31 == 0f &&
                            transformMatrix.M32 == 0f &&
                            transformMatrix.M33 == 1f &&
                            transformMatrix.M34 == 0f &&
                            transformMatrix.M44 == 1f)
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, " Transform: Translate ({0} {1} {2})",
                                transformMatrix.M41, transformMatrix.M42, transformMatrix.M43);
                        }
                        else if (transformMatrix.M12 == 0f &&
                                 transformMatrix.M13 == 0f &&
                                 transformMatrix.M14 == 0f &&
                                 transformMatrix.M21 == 0f &&
                                 transformMatrix.M23 == 0f &&
                                 transformMatrix.M24 == 0f &&
                                 transformMatrix.M31 == 0f &&
                                 transformMatrix.M32 == 0f &&
                                 transformMatrix.M34 == 0f &&
                                 transformMatrix.M44 == 1f)
                        {
                            if (transformMatrix.M41 == 0f &&
                                transformMatrix.M42 == 0f &&
                                transformMatrix.M43 == 0f)
                            {
                                sb.AppendFormat(CultureInfo.InvariantCulture, " Transform: Scale({0} {1} {2})",
                                    transformMatrix.M11, transformMatrix.M22, transformMatrix.M33);
                            }
                            else
                            {
                                sb.AppendFormat(CultureInfo.InvariantCulture, " Transform: Scale({0} {1} {2}) Translate({3} {4} {5})",
                                    transformMatrix.M11, transformMatrix.M22, transformMatrix.M33,
                                    transformMatrix.M41, transformMatrix.M42, transformMatrix.M43);
                            }
                        }
                        else
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, " Transform: [{0:0.0} {1:0.0} {2:0.0} {3:0.0}][{4:0.0} {5:0.0} {6:0.0} {7:0.0}][{8:0.0} {9:0.0} {10:0.0} {11:0.0}][{12:0.0} {13:0.0} {14:0.0} {15:0.0}]",
                                transformMatrix.M11, transformMatrix.M12, transformMatrix.M13, transformMatrix.M14,
                                transformMatrix.M21, transformMatrix.M22, transformMatrix.M23, transformMatrix.M24,
                                transformMatrix.M31, transformMatrix.M32, transformMatrix.M33, transformMatrix.M34,
                                transformMatrix.M41, transformMatrix.M42, transformMatrix.M43, transformMatrix.M44);
                        }
                    }
                }
            }

            // Optional fast cast to IShadowCastingNode and IShadowReceivingNode - this properties are not needed in most of the cases
            var shadowCastingNode = this as IShadowCastingNode;
            if (shadowCastingNode != null && !shadowCastingNode.IsCastingShadow)
                sb.Append("  IsCastingShadow: False");

            var shadowReceivingNode = this as IShadowReceivingNode;
            if (shadowReceivingNode != null && !shadowReceivingNode.IsReceivingShadow)
                sb.Append("  IsReceivingShadow: False");


            if (!IsHitTestVisible)
                sb.Append("  IsHitTestVisible: False");


            if (showDirtyFlags)
                sb.Append(" Flags: " + DirtyFlags.ToString());

            return sb.ToString();
        }

        private void AppendBounds(BoundingBox boundsBox, StringBuilder sb)
        {
            var min = boundsBox.Minimum;
            var max = boundsBox.Maximum;

            sb.AppendFormat("({0:0} {1:0} {2:0})->({3:0} {4:0} {5:0}) ", min.X, min.Y, min.Z, max.X, max.Y, max.Z);

            var dx = max.X - min.X;
            var dy = max.Y - min.Y;
            var dz = max.Z - min.Z;

            var dSum = dx + dy + dz;

            if (dSum < 0.01)
                sb.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.####} x {1:0.####} x {2:0.####}] ", dx, dy, dz);
            else if (dSum < 1)
                sb.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.##} x {1:0.##} x {2:0.##}] ", dx, dy, dz);
            else if (dSum < 10)
                sb.AppendFormat(CultureInfo.InvariantCulture, "[{0:0.#} x {1:0.#} x {2:0.#}] ", dx, dy, dz);
            else
                sb.AppendFormat("[{0:0} x {1:0} x {2:0}] ", dx, dy, dz);
        }


        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (this.childNodes != null)
                    {
                        int childNodesCount = this.childNodes.Count;
                        for (int i = 0; i < childNodesCount; i++)
                            this.childNodes[i].Dispose();

                        this.childNodes.Clear();
                    }

                    this.parentNode = null;

                    parentDXScene = null;
                    IsInitialized = false;

                    IsActuallyVisible = false;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
