/*
 * Mirrors a WPF UIElement3D as a scene node and keeps it in step with the element. Construction
 * copies the element's transform and visibility and registers change handlers for Transform,
 * Visibility and, when the accessor supports it, the model property. These handlers do no
 * rebuilding themselves; they only raise dirty flags. Update consumes the flags in a fixed order:
 * visibility first, then content recreation, then transform, then base.Update. Content comes
 * either from a WpfVisual3DCollectionNode (for ContainerUIElement3D children) or from a child node
 * that SceneNodeFactory builds from the wrapped Model3D. While the element is hidden, all of that
 * content is dropped and rebuilt when it shows again.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.DirectX;
using Elvozo.DirectX.Effects;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Creates a corresponding SceneNode for the instance of UIElement3D object.
    /// </summary>
    public class WpfUIElement3DNode : BaseWpfObjectNode
    {
        public UIElement3D UIElement3D { get; private set; }
        public Effect MaterialEffect { get; set; }

        // Node that is wrapping the Model3D of the UIElement3D
        private SceneNode _wrappedModelSceneNode;

        /// <summary>
        /// The Model3D that _wrappedModelSceneNode was last built from. Update and
        /// OnModelSourcePropertyChanged compare it by reference with the element's current model to
        /// decide whether a rebuild is needed.
        /// </summary>
        private Model3D _wrappedModel;

        // Hint path is used to speed-up named materials lookup
        private readonly System.Collections.Generic.Dictionary<object, string> _namedObjectsHintPaths;

        /// <summary>
        /// Set only for a ContainerUIElement3D. While it is non-null, RecreateContentSceneNode
        /// builds nothing and OnInitializeResources hands all work to it.
        /// </summary>
        private WpfVisual3DCollectionNode _contentVisualNode;

        /// <summary>
        /// Set by the change handlers, Refresh and the visibility logic, and cleared once Update or
        /// RecreateContentSceneNode has acted on it.
        /// </summary>
        private bool _isRecreateModelNodeNeeded;
        private bool _isUpdateTransformNeeded;

        /// <summary>
        /// _isVisibilityDirty is raised by OnVisibilityChanged. _currentVisibility is the
        /// visibility last applied to the child nodes, and it decides whether Update builds content
        /// or clears it.
        /// </summary>
        private bool _isVisibilityDirty;
        private bool _currentVisibility;

        #region Constructors
        /// <summary>
        /// The null is cast so the call binds to the object-to-string overload; a bare null would
        /// be ambiguous between the two dictionary overloads.
        /// </summary>
        public WpfUIElement3DNode(UIElement3D uiElement3D)
            : this(uiElement3D, (System.Collections.Generic.Dictionary<object, string>)null, null, null)
        {
        }

        public WpfUIElement3DNode(UIElement3D uiElement3D, System.Collections.Generic.Dictionary<object, string> objectNames, string name = null, Effect materialEffect = null)
            : base(uiElement3D, name)
        {
            // Stored before Init runs, because Init passes the hint paths on to the
            // WpfVisual3DCollectionNode it may create.
            _namedObjectsHintPaths = objectNames;

            Init(uiElement3D, materialEffect);
        }

        public WpfUIElement3DNode(UIElement3D uiElement3D, System.Collections.Generic.Dictionary<string, object> namedObjects = null, string name = null, Effect materialEffect = null)
            : base(uiElement3D, name)
        {
            // A null or empty name-to-object map leaves the hint paths null instead of converting
            // it.
            if (namedObjects != null && namedObjects.Count > 0)
            {
                _namedObjectsHintPaths = WpfObjectNameScope.ConvertDictionary(namedObjects);
            }

            Init(uiElement3D, materialEffect);
        }

        private void Init(UIElement3D uiElement3D, Effect materialEffect)
        {
            if (uiElement3D == null)
                throw new ArgumentNullException("uiElement3D", "uiElement3D is null.");

            UIElement3D    = uiElement3D;
            MaterialEffect = materialEffect;
            
            // Copied up front so the node has a transform before the first Update; Update later
            // refreshes it in place.
            Transform = uiElement3D.Transform.ToDXTransform();

            _currentVisibility = uiElement3D.Visibility == Visibility.Visible;

             
            // Visibility is tagged with ChildAdded and ChildRemoved because hiding and showing the
            // element removes and recreates its child nodes.
            var dependencyPropertiesToRegister = new WpfDependencyPropertyWithSceneNodeChange[] 
            {
                new WpfDependencyPropertyWithSceneNodeChange(Visual3D.TransformProperty, typeof(Visual3D), SceneNodeDirtyFlags.TransformChanged, OnTransformChange),
                new WpfDependencyPropertyWithSceneNodeChange(UIElement3D.VisibilityProperty, typeof(UIElement3D), SceneNodeDirtyFlags.ChildAdded | SceneNodeDirtyFlags.ChildRemoved, OnVisibilityChanged),
            };
            
            InitializeDependencyPropertyChangedManager(dependencyPropertiesToRegister);

            // The model property is watched only when the accessor reports support and exposes a
            // property, the same test GetWrappedModel uses.
            if (WpfModelPropertyAccessor.Instance.IsModelPropertySupported && WpfModelPropertyAccessor.Instance.ModelProperty != null)
            {
                var dependencyPropertyInfo = new WpfDependencyPropertyWithSceneNodeChange(WpfModelPropertyAccessor.Instance.ModelProperty, WpfModelPropertyAccessor.Instance.ModelPropertyOwnerType, SceneNodeDirtyFlags.ChildChanged, OnModelSourcePropertyChanged);
                AddDependencyPropertyChangedManagerProperty(dependencyPropertyInfo);
            }
            
            HandleDXAttributeCollectionProperty();


            // Instance of UIElement3D can host many children - for example Viewport3DVisual or ModelVisual3D, ...
            // have to attach to it for changes
            var containerUiElement = uiElement3D as ContainerUIElement3D;
            if (containerUiElement != null)
            {
                _contentVisualNode = new WpfVisual3DCollectionNode(containerUiElement.Children, _namedObjectsHintPaths);
                AddChild(_contentVisualNode);
            }
        }

        /// <summary>
        /// Forces a full resync. A container that already has a collection node gets a fresh one,
        /// everything is marked dirty, and Update runs at once instead of waiting for the next
        /// frame.
        /// </summary>
        public void Refresh()
        {
            if (_contentVisualNode != null)
            {
                // UIElement3D is container and can host Children
                var containerUiElement = UIElement3D as ContainerUIElement3D;
                if (containerUiElement != null)
                {
                    // Removes all child nodes and disposes the old collection node, so the new one
                    // is the only child.
                    ClearResources();
                    _contentVisualNode = new WpfVisual3DCollectionNode(containerUiElement.Children, _namedObjectsHintPaths);
                    AddChild(_contentVisualNode);
                }
            }


            NotifySceneNodeChange(SceneNodeDirtyFlags.All);

            _isRecreateModelNodeNeeded = true;
            _isUpdateTransformNeeded = true;

            Update();
        }

        #endregion

        #region Update

        public override void Update()
        {
            if (_isVisibilityDirty)
            {
                var isVisible = UIElement3D.Visibility == Visibility.Visible;
                // The rebuild only happens when the visibility really differs from what was last
                // applied.
                if (isVisible != _currentVisibility)
                {
                    _currentVisibility       = isVisible;
                    _isVisibilityDirty       = false;

                    // The model may have been swapped while the element was hidden. A different
                    // reference forces both a rebuild and a transform refresh.
                    var wrappedModel = GetWrappedModel(UIElement3D);
                    
                    if (!ReferenceEquals(_wrappedModel, wrappedModel))
                    {
                        _isRecreateModelNodeNeeded = true;
                        _isUpdateTransformNeeded    = true;
                    }
                    

                    // Invisible Visual3D SceneNode is cleaned
                    // When it becomes visible again we have to check and recreate if needed
                    if (isVisible)
                    {
                        // Hiding ran ClearResources, which disposed the collection node and set it
                        // to null, so a container has to get a new one here.
                        var containerUiElement = UIElement3D as ContainerUIElement3D;
                        if (containerUiElement != null && _contentVisualNode == null)
                        {
                            _contentVisualNode = new WpfVisual3DCollectionNode(containerUiElement.Children, _namedObjectsHintPaths);
                            AddChild(_contentVisualNode);
                        }
                    }
                }
            }

            if (_currentVisibility)
            {
                // Visible with no children means the content was cleared or the model was null
                // earlier. For example, a model assigned after construction gets its node built on
                // the next Update.
                if (ChildNodesCount == 0)
                {
                    // If we do not have any child node (_contentSceneNode was not created) because Model3D was null, but now it is not null,
                    // we have to force Children and Transform update
                    _isRecreateModelNodeNeeded = true;
                    _isUpdateTransformNeeded    = true;
                }
            }
            else
            {
                // IsVisible is set to false - we can clear children nodes and return

                if (ChildNodesCount > 0)
                {
                    // Hidden: bounds, children and both content nodes are dropped. The pending
                    // flags are reset because there is nothing left to rebuild or transform.
                    Bounds.Clear();
                    ClearChildNodes();

                    ClearResources();
                    _isRecreateModelNodeNeeded = false;
                    _isUpdateTransformNeeded   = false;

                    NotifySceneNodeChange(SceneNodeDirtyFlags.ChildRemoved | SceneNodeDirtyFlags.IsVisibleChanged);
                    NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
                }

                // Returning here skips the content, transform and base.Update steps for a hidden
                // element.
                return;
            }
            

            // Check if we have to recreate content node
            if (_isRecreateModelNodeNeeded)
            {
                SceneNodeDirtyFlags recreateChange = RecreateContentSceneNode();

                NotifySceneNodeChange(recreateChange);

                // When no transform refresh follows, the world matrix and bounds are brought up to
                // date here for the new children. Otherwise this is left to the transform step
                // below.
                if (!_isUpdateTransformNeeded)
                {
                    UpdateWorldMatrix(forceUpdate: false);
                    UpdateBounds(forceUpdate: false);
                }
            }


            // Check if we have to update transform
            if (_isUpdateTransformNeeded)
            {
                // A missing Transform is created from the WPF transform; an existing one is
                // updated in place.
                if (Transform == null)
                    Transform = UIElement3D.Transform.ToDXTransform();
                else
                    Transform.Update(UIElement3D.Transform);


                // A new transform moves this node's bounds for its parents and changes the world
                // matrix of every child.
                NotifyAllParentSceneNodesChange(SceneNodeDirtyFlags.ChildBoundsChanged, true);
                NotifyAllChildSceneNodesChange(SceneNodeDirtyFlags.WorldMatrixChanged);
                
                _isUpdateTransformNeeded = false;
            }
            
            base.Update();
        }

        /// <summary>
        /// A container hands initialization to its collection node and returns before
        /// base.OnInitializeResources. A hidden element returns without building anything.
        /// </summary>
        protected override void OnInitializeResources(DXScene dxScene)
        {
            if (_contentVisualNode != null)
            {
                _contentVisualNode.InitializeResources(dxScene);
                return;
            }


            if (!_currentVisibility)
                return;

            // Check is there is any need to update content
            SceneNodeDirtyFlags recreateChange = RecreateContentSceneNode();

            NotifySceneNodeChange(recreateChange);

            if (_wrappedModelSceneNode != null && !_wrappedModelSceneNode.IsInitialized)
            {
                _wrappedModelSceneNode.InitializeResources(dxScene);
            }
            
            UpdateBounds(false);

            base.OnInitializeResources(dxScene);
        }

        /// <summary>
        /// Returns the flags that describe what changed. For example, replacing an existing model
        /// node gives ChildRemoved | ChildAdded. If the element now has no model, the old node is
        /// still removed and only ChildRemoved is returned. _wrappedModel is updated only when a
        /// model is found.
        /// </summary>
        protected SceneNodeDirtyFlags RecreateContentSceneNode()
        {
            if (_contentVisualNode != null)
            {
                // Content is provided by _contentVisualNode
                // so we only have to reset _isRecreateModelNodeNeeded
                _isRecreateModelNodeNeeded = false;

                return SceneNodeDirtyFlags.Unchanged;
            }


            var currentDirtyFlags = SceneNodeDirtyFlags.Unchanged;

            if (_wrappedModelSceneNode != null)
            {
                ClearResources();
                currentDirtyFlags |= SceneNodeDirtyFlags.ChildRemoved;
            }


            var wrappedModel = GetWrappedModel(UIElement3D);
            if (wrappedModel != null)
            {
                // Only when this node has a non-empty name does the model's material name, if
                // present, replace it for the created node.
                var name = this.Name;
                if (!string.IsNullOrEmpty(name))
                {
                    var materialName = wrappedModel.ReadModelMaterialName();
                    if (!string.IsNullOrEmpty(materialName))
                        name = materialName;
                }

                _wrappedModelSceneNode = SceneNodeFactory.CreateFromModel3D(wrappedModel, MaterialEffect, parentDXScene, _namedObjectsHintPaths, name);

                if (_wrappedModelSceneNode != null)
                {
                    AddChild(_wrappedModelSceneNode);
                    currentDirtyFlags |= SceneNodeDirtyFlags.ChildAdded;
                }

                _wrappedModel = wrappedModel;
            }


            _isRecreateModelNodeNeeded = false;


            return currentDirtyFlags;
        }

        /// <summary>
        /// Tries the dependency property first and falls back to reading ModelPropertyInfo by
        /// reflection when that gives no Model3D.
        /// </summary>
        private Model3D GetWrappedModel(UIElement3D uiElement3D)
        {
            Model3D model = null;

            if (WpfModelPropertyAccessor.Instance.IsModelPropertySupported && WpfModelPropertyAccessor.Instance.ModelProperty != null)
            {
                model = uiElement3D.GetValue(WpfModelPropertyAccessor.Instance.ModelProperty) as Model3D;
            }

            if (model == null)
                model = (Model3D)WpfModelPropertyAccessor.ModelPropertyInfo.GetValue(uiElement3D, null);

            return model;
        }

        /// <summary>
        /// Only assigns _customRenderingQueue and does not call the base implementation.
        /// </summary>
        public override void CollectRenderableObjects()
        {
            _customRenderingQueue = GetCustomRenderingQueue();
        }

        #endregion

        /// <summary>
        /// The finally block makes sure base disposal runs even if ClearResources throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                    ClearResources();
            }
            finally
            {
               base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Removes all children, then disposes both content nodes and sets them to null. The null
        /// fields are what later code tests to decide whether content has to be recreated.
        /// </summary>
        private void ClearResources()
        {
            ClearChildNodes();

            if (_contentVisualNode != null)
            {
                _contentVisualNode.Dispose();
                _contentVisualNode = null;
            }

            if (_wrappedModelSceneNode != null)
            {
                _wrappedModelSceneNode.Dispose();
                _wrappedModelSceneNode = null;
            }
        }

        #region Event Handlers
        /// <summary>
        /// Handlers only record what changed; Update does the work.
        /// </summary>
        private void OnTransformChange(DependencyProperty dependencyProperty)
        {
            _isUpdateTransformNeeded = true;
        }
        
        private void OnVisibilityChanged(DependencyProperty dependencyProperty)
        {            
            _isVisibilityDirty = true;
        }

        /// <summary>
        /// Only a model with a different reference triggers a rebuild, so a change notification
        /// that carries the same model instance is ignored.
        /// </summary>
        private void OnModelSourcePropertyChanged(DependencyProperty dependencyProperty)
        {
            var wrappedModel = GetWrappedModel(UIElement3D);
            if (!ReferenceEquals(_wrappedModel, wrappedModel))
                _isRecreateModelNodeNeeded = true;
        }
        #endregion
    }
}
