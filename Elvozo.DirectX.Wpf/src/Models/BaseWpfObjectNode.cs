using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using Elvozo.DirectX.Common;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Utilities;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// BaseWpfObjectNode defines a base class for WpfObjectNodes.
    /// This class handles parentDXEngine and dxAttributeCollection properties and  also provides OnOriginalWpfObjectChanged method.
    /// </summary>
    public abstract class BaseWpfObjectNode : ObjectNode, IWpfObjectNode, IObjectWithOriginalWpfObject, IDXAttributeChangedHandler
    {
        private static readonly object s_lockObject = new object();

        private WpfDependencyPropertyWithSceneNodeChange[] _dependencyPropertyDirtyFlagsInfo;
        private DependencyPropertyChangedManager _dependencyPropertyChangedManager;

        private List<DXAttributeChangeInfo> _dxAttributesChangeInfo;

        private Action<object> _afterResourcesAction;
        private bool _isDxAttributeCollectionHandled;

        internal RenderingQueue _customRenderingQueue;

        /// <summary>
        /// WpfObject property store the original Wpf DependencyObject from which this ObjectNode is created.
        /// This property is set by inherited classes when they set the scene node's Value property.
        /// </summary>
        protected DependencyObject wpfObject;

        /// <summary>
        /// DXAttributeCollection attached property (use DXView.DXAttributeCollectionProperty) that store values set by the user.
        /// The value is store only after CheckDXAttributeCollection method is called.
        /// </summary>
        protected DXAttributeCollection dxAttributeCollection;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="wpfObject">original Wpf DependencyObject from which this ObjectNode will be created</param>
        /// <param name="name">Name</param>
        protected BaseWpfObjectNode(DependencyObject wpfObject, string name)
        {
            this.wpfObject = wpfObject;

            if (string.IsNullOrEmpty(name) && wpfObject != null)
                name = wpfObject.GetValue(FrameworkElement.NameProperty) as string;

            this.Name = name;
        }

        // ReSharper disable UnusedMember.Global

        internal void InitializeActionInDXAttributes()
        {
            CheckDXAttributeCollection(true);

            if (dxAttributeCollection != null)
            {
                if (dxAttributeCollection.IsValueSet(DXAttributeType.OnSceneNodeCreatedAction))
                {
                    var function = dxAttributeCollection.GetValueOrDefault<Action<SceneNode>>(DXAttributeType.OnSceneNodeCreatedAction);
                    function?.Invoke(this);
                }

                if (dxAttributeCollection.IsValueSet(DXAttributeType.OnDXResourcesInitializedAction))
                {
                    var action = dxAttributeCollection.GetValueOrDefault(DXAttributeType.OnDXResourcesInitializedAction);
                    if (action is Action<object>)
                        _afterResourcesAction = (Action<object>)action;
                    else if (action is Action<SceneNode>)
                    {
                        var oldAction = (Action<SceneNode>)action;
                        _afterResourcesAction = sceneNode =>
                                                {
                                                    if (sceneNode is SceneNode node)
                                                        oldAction(node);
                                                };
                    }

                    if (_afterResourcesAction != null)
                    {
                        if (this.IsInitialized)
                            _afterResourcesAction.Invoke(this);
                        else
                            this.ResourcesInitialized += handleAfterResourcesActionWhenDXResourcesAreInitialized;
                    }
                }
            }
        }

        private void handleAfterResourcesActionWhenDXResourcesAreInitialized(object sender, EventArgs e)
        {
            ResourcesInitialized -= handleAfterResourcesActionWhenDXResourcesAreInitialized;

            if (_afterResourcesAction != null)
            {
                _afterResourcesAction(this);
                _afterResourcesAction = null;
            }
        }

        /// <summary>
        /// InitializeDependencyPropertyChangedManager method should be called from consHelper class constructor
        /// to connect DependencyProperties from wpfObject to InvalidateFlags of this SceneNode.
        /// </summary>
        /// <param name="dependencyPropertyDirtyFlagsInfo">WpfDependencyPropertyDirtyFlagsInfo with information for which DependencyProperties should be tracked</param>
        internal void InitializeDependencyPropertyChangedManager(params WpfDependencyPropertyWithSceneNodeChange[] dependencyPropertyDirtyFlagsInfo)
        {
            // Calling this twice would replace the manager and leave the first one still
            // subscribed, so the second call is rejected instead of silently rebuilding the
            // subscriptions.
            if (_dependencyPropertyChangedManager != null)
                throw new Exception("InitializeDependencyPropertyChangedManager must not be called twice");

            // The manager only reports changes back through
            // IDependencyPropertyChangedHandler.OnDependencyPropertyChanged and does not itself push
            // values.
            _dependencyPropertyChangedManager = new DependencyPropertyChangedManager(this, wpfObject);

            this._dependencyPropertyDirtyFlagsInfo = dependencyPropertyDirtyFlagsInfo;

            int propertiesCount = dependencyPropertyDirtyFlagsInfo.Length;
            for (int i = 0; i < propertiesCount; i++)
                _dependencyPropertyChangedManager.SubscribePropertyChanged(dependencyPropertyDirtyFlagsInfo[i].DependencyProperty, dependencyPropertyDirtyFlagsInfo[i].OwnerType);

            // HandleDXAttributeCollectionProperty may have run before the manager existed; in that
            // case it only set the flag, so the DXAttributeCollectionProperty subscription is made
            // here, after the tracked properties are connected.
            if (this._isDxAttributeCollectionHandled)
            {
                // Connects to DXAttributeCollection after DependencyProperties are connected to the DependencyPropertyChangedManager
                // This is done like that because usually the addedDependencyProperties is not null only in constructor of ObjectsConsHelper where consHelper.Node is already set.

                HandleDXAttributeCollectionProperty();
                // The collection is read and subscribed here so that attribute changes reach
                // OnDXAttributeChanged from this point on.
                CheckDXAttributeCollection(true);
            }
        }
        
        /// <summary>
        /// Adds a new dependency property that will be connected to WpfObject property ChangedCallback method.
        /// This is used in ObjectsConsHelper class when tree elements can be added/removed and that can not be
        /// linked with DependencyObject set as WpfObject.
        /// </summary>
        /// <param name="dependencyPropertyInfo">WpfDependencyPropertyDirtyFlagsInfo with information for which DependencyProperty should be tracked</param>
        internal void AddDependencyPropertyChangedManagerProperty(WpfDependencyPropertyWithSceneNodeChange dependencyPropertyInfo)
        {
            // This method can run before InitializeDependencyPropertyChangedManager; the manager
            // is then created here, and a later InitializeDependencyPropertyChangedManager call
            // will throw.
            if (_dependencyPropertyChangedManager == null)
                _dependencyPropertyChangedManager = new DependencyPropertyChangedManager(this, wpfObject);

            // The array grows by exactly one each call, e.g. 3 tracked entries become a new array
            // of 4 with the added entry last; lookups scan it linearly.
            int count;
            if (_dependencyPropertyDirtyFlagsInfo == null)
                count = 1;
            else
                count = _dependencyPropertyDirtyFlagsInfo.Length + 1;

            var newArray = new WpfDependencyPropertyWithSceneNodeChange[count];

            if (_dependencyPropertyDirtyFlagsInfo != null)
                Array.Copy(_dependencyPropertyDirtyFlagsInfo, newArray, _dependencyPropertyDirtyFlagsInfo.Length);

            newArray[count - 1] = dependencyPropertyInfo;
                
            this._dependencyPropertyDirtyFlagsInfo = newArray;

            _dependencyPropertyChangedManager.SubscribePropertyChanged(dependencyPropertyInfo.DependencyProperty, dependencyPropertyInfo.OwnerType);
        }

        void IDependencyPropertyChangedHandler.OnDependencyPropertyChanged(DependencyProperty changedProperty)
        {
            // DXAttributeCollectionProperty is handled before the tracked list so that a replaced
            // collection refreshes the rendering queue even when that property is not in the list.
            if (_isDxAttributeCollectionHandled && changedProperty == DXView.DXAttributeCollectionProperty)
            {
                if (dxAttributeCollection != null)
                {
                    dxAttributeCollection.UnsubscribeAttributeChanged(this);
                    dxAttributeCollection = null;
                }

                // ChildNodes is marked dirty because the queue change is also pushed to the child
                // ObjectNodes by UpdateCustomRenderingQueueFromDXAttribute.
                NotifySceneNodeChange(SceneNode.SceneNodeDirtyFlags.ChildChanged);

                if (parentDXScene != null)
                    parentDXScene.NotifyChange(DXScene.ChangeNotifications.SceneNodesPropertiesChanged);
                
                UpdateCustomRenderingQueueFromDXAttribute();
            }

            if (_dependencyPropertyDirtyFlagsInfo == null)
                return;

            int propertiesCount = _dependencyPropertyDirtyFlagsInfo.Length;
            for (int i = 0; i < propertiesCount; i++)
            {
                var propertyInfo = _dependencyPropertyDirtyFlagsInfo[i];

                // Only the first matching entry is applied; if the same property was added twice,
                // the later entry's flags and action never run.
                if (propertyInfo.DependencyProperty == changedProperty)
                {
                    // A zero DirtyFlags entry exists only to run its CustomAction, so no change
                    // notification is raised for it.
                    if (propertyInfo.DirtyFlags != 0)
                    {
                        NotifySceneNodeChange(propertyInfo.DirtyFlags);
                    }

                    propertyInfo.CustomAction?.Invoke(changedProperty);

                    break; // Property found ... stop the loop
                }
            }
        }

        /// <summary>
        /// Static GetCustomRenderingQueueFromDXAttribute that can be used to get RenderingQueue from DXAttributeCollection
        /// </summary>
        /// <param name="dxAttributeCollection">DXAttributeCollection</param>
        /// <param name="parentDXScene">parentDXScene</param>
        /// <returns></returns>
        internal static RenderingQueue GetCustomRenderingQueueFromDXAttribute(DXAttributeCollection dxAttributeCollection, DXScene parentDXScene)
        {
            // Null means no custom queue, which is the same result as when the attribute is not
            // set.
            if (dxAttributeCollection == null)
                return null;

            var renderingQueueAsObject = dxAttributeCollection.GetValueOrDefault(DXAttributeType.CustomRenderingQueue);

            RenderingQueue customRenderingQueue = null;
            if (renderingQueueAsObject != null)
            {
                // The attribute may hold a RenderingQueue instance or its name; a name can only be
                // resolved when a scene is given, otherwise null is returned.
                customRenderingQueue = renderingQueueAsObject as RenderingQueue;
                if (customRenderingQueue == null && parentDXScene != null)
                {
                    // rendering queue is set by name - find it in parentDXScene.RenderingQueues
                    if (renderingQueueAsObject is string renderingQueueName)
                    {
                        int rqCount = parentDXScene.RenderingQueues.Count;
                        for (int i = 0; i < rqCount; i++)
                        {
                            // Names match case-insensitively and the first queue with that name
                            // wins; an unknown name gives null rather than an error.
                            if (renderingQueueName.Equals(parentDXScene.RenderingQueues[i].Name, StringComparison.OrdinalIgnoreCase))
                            {
                                customRenderingQueue = parentDXScene.RenderingQueues[i];
                                break;
                            }
                        }
                    }
                }
            }

            return customRenderingQueue;
        }

        internal static void SetLineMaterialParametersBasedOnDXAttributes(DXAttributeCollection dxAttributeCollection, LineMaterial lineMaterial, long index = -1)
        {
            // Nothing is reset when either argument is null, so the material keeps its previous
            // settings.
            if (dxAttributeCollection == null || lineMaterial == null)
                return;
            
            // Every parameter is written on each call, either from the attribute or from a fixed
            // default, so an attribute that was removed reverts the material to that default.
            if (dxAttributeCollection.IsValueSet(DXAttributeType.LineDepthBias))
            {
                lineMaterial.DepthBias = dxAttributeCollection.GetValueOrDefault<float>(DXAttributeType.LineDepthBias);
            }
            else
            {
                lineMaterial.DepthBias = 0f;
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.LineDynamicDepthBiasFactor))
            {
                lineMaterial.DynamicDepthBiasFactor = dxAttributeCollection.GetValueOrDefault<float>(DXAttributeType.LineDynamicDepthBiasFactor);
            }
            else
            {
                lineMaterial.DynamicDepthBiasFactor = 0f;
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.ReadZBuffer))
            {
                // Bool attributes are read with GetValue and cast, so a stored value that is not a
                // bool throws here instead of falling back to a default.
                lineMaterial.ReadZBuffer = (bool)dxAttributeCollection.GetValue(DXAttributeType.ReadZBuffer);
            }
            else
            {
                lineMaterial.ReadZBuffer = true;
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.LinePattern))
            {
                lineMaterial.LinePattern = dxAttributeCollection.GetValueOrDefault<int>(DXAttributeType.LinePattern);
            }
            else
            {
                // The 16-bit pattern with all bits set draws the line without gaps; with a scale
                // of 1 and offset 0 the pattern has no visible effect.
                lineMaterial.LinePattern = 0xFFFF; // continuous
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.LinePatternScale))
            {
                lineMaterial.LinePatternScale = dxAttributeCollection.GetValueOrDefault<float>(DXAttributeType.LinePatternScale);
            }
            else
            {
                lineMaterial.LinePatternScale = 1.0f; // don't scale pattern
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.LinePatternOffset))
            {
                lineMaterial.LinePatternOffset = dxAttributeCollection.GetValueOrDefault<float>(DXAttributeType.LinePatternOffset);
            }
            else
            {
                lineMaterial.LinePatternOffset = 0f; // pattern offset
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.UseGeometryShaderFor3DLines))
            {
                lineMaterial.UseGeometryShaderFor3DLines = (bool)dxAttributeCollection.GetValue(DXAttributeType.UseGeometryShaderFor3DLines);
            }
            else
            {
                lineMaterial.UseGeometryShaderFor3DLines = true;
            }

            if (dxAttributeCollection.IsValueSet(DXAttributeType.RenderAntialiased3DLines))
            {
                lineMaterial.RenderAntialiased3DLines = (bool)dxAttributeCollection.GetValue(DXAttributeType.RenderAntialiased3DLines);
            }
            else
            {
                lineMaterial.RenderAntialiased3DLines = false;
            }
        }

        /// <summary>
        /// Entries are appended, never replaced; for a repeated attribute type only the first entry
        /// is applied in OnDXAttributeChanged.
        /// </summary>
        internal void AddDXAttributeCollectionChanged(params DXAttributeChangeInfo[] dxAttributesChangeInfo)
        {
            if (this._dxAttributesChangeInfo == null)
                this._dxAttributesChangeInfo = new List<DXAttributeChangeInfo>(dxAttributesChangeInfo);
            else
                this._dxAttributesChangeInfo.AddRange(dxAttributesChangeInfo);

            // The collection must be subscribed for these entries to ever fire, so it is read and
            // subscribed right after they are registered.
            CheckDXAttributeCollection(true);
        }

        /// <summary>
        /// All attribute types share the same dirty flags, scene notifications and action, one
        /// entry per type.
        /// </summary>
        internal void AddDXAttributeCollectionChanged(DXAttributeType[] attributeTypes, SceneNode.SceneNodeDirtyFlags dirtyFlags, DXScene.ChangeNotifications changeNotifications, Action action)
        {   
            var changesInfo = new DXAttributeChangeInfo[attributeTypes.Length];
            for (int i = 0; i < attributeTypes.Length; i++)
            {
                changesInfo[i] = new DXAttributeChangeInfo(attributeTypes[i], dirtyFlags, changeNotifications, action);
            }

            AddDXAttributeCollectionChanged(changesInfo);
        }

        internal void HandleDXAttributeCollectionProperty()
        {
            // The flag is set first so that OnDependencyPropertyChanged and OnDXAttributeChanged
            // begin handling the collection and queue even if the manager is created later.
            _isDxAttributeCollectionHandled = true;
            

            // When _dependencyPropertyChangedManager is null - the DXAttributeCollectionProperty will be connected to _dependencyPropertyChangedManager after
            // its creation when the DependencyProperties are connected to _dependencyPropertyChangedManager (the second part of the InitializeDependencyPropertyChangedManager method).
            // See comment there for more info.
            if (_dependencyPropertyChangedManager != null)
            {
                // Skipping an already tracked property avoids a duplicate subscription for the
                // same DependencyProperty.
                if (!this._dependencyPropertyDirtyFlagsInfo.Any(propertyWithDirtyFlag => propertyWithDirtyFlag.DependencyProperty == DXView.DXAttributeCollectionProperty)) // connect DXAttributeCollectionProperty only when not already connected
                    _dependencyPropertyChangedManager.SubscribePropertyChanged(DXView.DXAttributeCollectionProperty, wpfObject.GetType());
            }

            UpdateCustomRenderingQueueFromDXAttribute();
        }

        /// <summary>
        /// Method that can be called from functions of inherited classes to get the dxAttributeCollection if it is not yet read from parent DependencyObjects.
        /// </summary>
        // ReSharper disable once FlagArgument
        protected void CheckDXAttributeCollection(bool subscribeToChanges)
        {
            // The collection is read only once; a collection set later on the WPF object is not
            // picked up here while one is already stored.
            if (dxAttributeCollection == null && wpfObject != null)
            {
                dxAttributeCollection = wpfObject.GetValue(DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

                // Passing false reads the value without registering for attribute change
                // callbacks.
                if (dxAttributeCollection != null && subscribeToChanges)
                    dxAttributeCollection.SubscribeAttributeChanged(this);
            }
        }

        /// <summary>
        /// GetCustomRenderingQueue first checks the CustomRenderingQueue property.
        /// If this is null then the value is taken from the parent node and stored into the CustomRenderingQueue property.
        /// </summary>
        /// <returns>RenderingQueue</returns>
        protected RenderingQueue GetCustomRenderingQueue()
        {
            // A queue set on this node takes precedence over anything inherited from the parent.
            var customRenderingQueue = CustomRenderingQueue;
            if (customRenderingQueue == null)
            {
                // First check customRenderingQueue associated with the parent node (usually because of inheritance)
                if (ParentNode is BaseWpfObjectNode parentBaseWpfObjectNode)
                    customRenderingQueue = parentBaseWpfObjectNode._customRenderingQueue;
                else if (ParentNode is ObjectNode parentObjectNode)
                    customRenderingQueue = parentObjectNode.CustomRenderingQueue;

                // The inherited queue is cached on this node, so later calls no longer follow
                // parent changes unless the queue is set again.
                if (customRenderingQueue != null && this.CustomRenderingQueue == null)
                {
                    this.CustomRenderingQueue = customRenderingQueue; // set CustomRenderingQueue from parent node
                }
            }
            
            return customRenderingQueue;
        }

        /// <summary>
        /// GetCustomRenderingQueueFromDXAttribute already checks CheckDXAttributeCollection() before getting the value.
        /// </summary>
        /// <returns>RenderingQueue</returns>
        protected RenderingQueue GetCustomRenderingQueueFromDXAttribute()
        {
            CheckDXAttributeCollection(true);
            if (dxAttributeCollection == null)
                return null;

            return GetCustomRenderingQueueFromDXAttribute(dxAttributeCollection, parentDXScene);
        }

        protected void UpdateCustomRenderingQueueFromDXAttribute()
        {
            var customRenderingQueue = GetCustomRenderingQueueFromDXAttribute();

            // Children are updated only when the queue changes, and only direct ObjectNode
            // children; deeper descendants are not visited here.
            if (this.CustomRenderingQueue != customRenderingQueue)
            {
                this.CustomRenderingQueue = customRenderingQueue;

                // Update all child ObjectNodes

                int childCount = ChildNodesCount;
                for (int i = 0; i < childCount; i++)
                {
                    // Children receive the same value, including null, which clears a queue they
                    // inherited earlier.
                    if (ChildNodes[i] is ObjectNode childObjectNode)
                        childObjectNode.CustomRenderingQueue = customRenderingQueue;
                }
            }
        }


        void IDXAttributeChangedHandler.OnDXAttributeChanged(DXAttributeType attributeType)
        {
            // Queue changes are handled only after HandleDXAttributeCollectionProperty has been
            // called; before that only registered change entries and the virtual hook run.
            if (_isDxAttributeCollectionHandled)
            {
                if (attributeType == DXAttributeType.CustomRenderingQueue)
                {
                    NotifySceneNodeChange(SceneNode.SceneNodeDirtyFlags.ChildChanged);

                    // NodeRenderingQueueChanged is sent here, while a replaced collection in
                    // OnDependencyPropertyChanged sends NodeChanged.
                    if (parentDXScene != null)
                        parentDXScene.NotifyChange(DXScene.ChangeNotifications.SceneNodesPropertiesChanged);

                    UpdateCustomRenderingQueueFromDXAttribute();
                }
            }


            if (_dxAttributesChangeInfo == null)
                return;

            int changesCount = _dxAttributesChangeInfo.Count;
            for (int i = 0; i < changesCount; i++)
            {
                var attributesChangeInfo = _dxAttributesChangeInfo[i];

                // Only the first entry for the attribute type is applied and the search then
                // stops.
                if (attributesChangeInfo.AttributeType == attributeType)
                {
                    NotifySceneNodeChange(attributesChangeInfo.DirtyFlags);

                    parentDXScene?.NotifyChange(attributesChangeInfo.AffectingDXSceneChanges);

                    attributesChangeInfo.CustomAction?.Invoke();

                    break;
                }
            }

            // The virtual hook runs for every attribute change, whether or not a registered entry
            // matched.
            OnDXAttributeChanged(attributeType);
        }


        /// <summary>
        /// This method should be overrided in the inherited classes to handle changes in attribute value.
        /// </summary>
        /// <param name="attributeType">DXAttributeType</param>
        protected virtual void OnDXAttributeChanged(DXAttributeType attributeType)
        {
        }


        /// <summary>
        /// Returns true if the specified wpfObject is the same object as this.WpfObject
        /// </summary>
        /// <param name="originalWpfObject">original WpfObject</param>
        /// <returns>bool</returns>
        public virtual bool IsMyWpfObject(object originalWpfObject)
        {
            // This compares references, so an equal but different object does not match.
            return originalWpfObject == wpfObject;
        }

        /// <summary>
        /// Gets the current WpfObject.
        /// In inherited classes WpfObject is also a real property and not just a field.
        /// </summary>
        /// <returns>WpfObject</returns>
        public DependencyObject GetOriginalWpfObject()
        {
            return wpfObject;
        }
        
        /// <summary>
        /// GetDetailsText
        /// </summary>
        /// <param name="showBounds">showBounds</param>
        /// <param name="showTransform">showTransform</param>
        /// <param name="showDirtyFlags">showDirtyFlags</param>
        /// <param name="showMaterialInfo">showMaterialInfo</param>
        /// <param name="showMeshInfo">showMeshInfo</param>
        /// <returns>Returns text describing this ObjectNode.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public override string GetDetailsText(bool showBounds = true, bool showTransform = true, bool showDirtyFlags = true, bool showMaterialInfo = true, bool showMeshInfo = true)
        {
            string text = base.GetDetailsText(showBounds, showTransform, showDirtyFlags, showMaterialInfo, showMeshInfo);

            if (wpfObject != null)
            {
                // The type name is inserted right after the first closing parenthesis in the base
                // text; if none is found the text is returned unchanged.
                int index = text.IndexOf(')');
                if (index != -1)
                {
                    string insertedString = " from " + wpfObject.GetType().Name;
                    text = text.Insert(index + 1, insertedString);
                }
            }

            return text;
        }

        /// <summary>
        /// Dispose releases the created objects when disposing is true.
        /// Inherited classes should stop listening to the events and release the created objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Unsubscribing stops the collection from calling back into a disposed node.
                    if (dxAttributeCollection != null)
                    {
                        dxAttributeCollection.UnsubscribeAttributeChanged(this);
                        dxAttributeCollection = null;
                    }

                    this._dxAttributesChangeInfo = null;

                    _dependencyPropertyChangedManager?.Dispose();
                    _dependencyPropertyChangedManager = null;
                    _dependencyPropertyDirtyFlagsInfo = null;

                    wpfObject = null;

                    // Clearing the flag stops collection and queue handling if callbacks still
                    // arrive after disposal.
                    _isDxAttributeCollectionHandled = false;
                }
            }
            finally
            {
                // Base disposal runs in finally so that it happens even if the cleanup above
                // throws.
                base.Dispose(disposing);
            }
        }

        // ReSharper restore UnusedMember.Global


        //
        // Inner classes
        //

        /// <summary>
        /// WpfDependencyPropertyDirtyFlagsInfo holds information about connection between WPF DependencyProperty and changed DirtyFlags for CustomSceneNodeObject.
        /// </summary>
        internal struct WpfDependencyPropertyWithSceneNodeChange
        {
            /// <summary>
            /// DependencyProperty that should be connected to SceneNode.InvalidateFlags
            /// </summary>
            public readonly DependencyProperty DependencyProperty;

            /// <summary>
            /// Type of the DependencyProperty owner (if null then property.OwnerType is used)
            /// OwnerType is explicitly set only for attached DependencyProperties
            /// </summary>
            // ReSharper disable once MemberCanBePrivate.Global
            public readonly Type OwnerType;

            /// <summary>
            /// SceneNode.SceneNodeDirtyFlags that should be invalidated when the property value changes
            /// </summary>
            public readonly SceneNode.SceneNodeDirtyFlags DirtyFlags;

            /// <summary>
            /// Optional action that will be called when the DependencyProperty is changed. The property is passed as parameter to the action.
            /// </summary>
            public readonly Action<DependencyProperty> CustomAction;

            /// <summary>
            /// Constructor that initializes all the fields
            /// </summary>
            /// <param name="dependencyProperty">DependencyProperty</param>
            /// <param name="ownerType">Type of the DependencyProperty owner (if null then property.OwnerType is used)</param>
            /// <param name="dirtyFlags">SceneNode.SceneNodeDirtyFlags that should be invalidated when the property value changes</param>
            /// <param name="customAction">Optional action that will be called when the DependencyProperty is changed. The property is passed as parameter to the action.</param>
            public WpfDependencyPropertyWithSceneNodeChange(DependencyProperty dependencyProperty,
                                                               Type ownerType,
                                                               SceneNode.SceneNodeDirtyFlags dirtyFlags,
                                                               Action<DependencyProperty> customAction)
            {
                this.DependencyProperty = dependencyProperty;
                this.OwnerType = ownerType;
                this.DirtyFlags = dirtyFlags;
                this.CustomAction = customAction;
            }
        }


        /// <summary>
        /// Links a DXAttributeType to the node dirty flags, the scene notifications and an optional
        /// action to run when that attribute changes.
        /// </summary>
        internal struct DXAttributeChangeInfo
        {
            public DXAttributeType AttributeType;

            public SceneNode.SceneNodeDirtyFlags DirtyFlags;
            public DXScene.ChangeNotifications AffectingDXSceneChanges;

            public Action CustomAction;

            public DXAttributeChangeInfo(DXAttributeType attributeType, SceneNode.SceneNodeDirtyFlags dirtyFlags, DXScene.ChangeNotifications affectingDXSceneChanges, Action customAction)
            {
                this.AttributeType = attributeType;
                this.DirtyFlags = dirtyFlags;
                this.AffectingDXSceneChanges = affectingDXSceneChanges;
                this.CustomAction = customAction;
            }
        }
    }
}
