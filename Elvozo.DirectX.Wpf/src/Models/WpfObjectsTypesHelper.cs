using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Visuals;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// WpfObjectsTypesHelper gives access to the toolkit's (Elvozo.PowerToys) visual types that get special handling when they are converted to SceneNodes:
    /// BaseVisual3D (content created on demand by CreateModel, own IsVisible property, hidden content kept by GetContent / SetContent)
    /// and ContentVisual3D (reports changes of its children). The protected CreateModel and ContentVisual3D's private children changed handler are reached by reflection.
    /// </summary>
    internal class WpfObjectsTypesHelper
    {
        private static WpfObjectsTypesHelper _instance;

        // Delegates set as the children changed handler of a ContentVisual3D (so they can be removed again)
        private readonly ConditionalWeakTable<ModelVisual3D, Delegate> _childrenChangedHandlers = new ConditionalWeakTable<ModelVisual3D, Delegate>();

        private readonly FieldInfo _childrenChangedFieldInfo = typeof(ContentVisual3D).GetField("RenderChildrenChanged", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly MethodInfo _createModelMethodInfo = typeof(BaseVisual3D).GetMethod("CreateModel", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

        public static WpfObjectsTypesHelper Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WpfObjectsTypesHelper();

                return _instance;
            }
        }

        public bool HasSpecialTypes
        {
            get { return true; }
        }

        /// <summary>Base type of the toolkit visuals (Elvozo.Visuals.BaseVisual3D).</summary>
        public Type ElvozoVisualType
        {
            get { return typeof(BaseVisual3D); }
        }

        /// <summary>Visuals whose Content is created only when needed (by the protected CreateModel method).</summary>
        public Type DeferredContentVisual3DType
        {
            get { return typeof(BaseVisual3D); }
        }

        /// <summary>Visuals that report the changes of their children (Elvozo.Visuals.ContentVisual3D).</summary>
        public Type ChildrenNotifyingVisual3DType
        {
            get { return typeof(ContentVisual3D); }
        }

        /// <summary>IsVisible DependencyProperty of the toolkit visuals.</summary>
        public DependencyProperty IsVisibleProperty
        {
            get { return BaseVisual3D.IsVisibleProperty; }
        }

        private WpfObjectsTypesHelper()
        {
        }

        /// <summary>
        /// Sets the handler that the ContentVisual3D calls when a child is removed or added (handler gets the removed and the added child).
        /// Returns false when the visual does not report children changes.
        /// </summary>
        public bool RegisterChildrenChangedHandler(ModelVisual3D modelVisual3D, Action<Visual3D, Visual3D> childrenChangedHandler)
        {
            if (_childrenChangedFieldInfo == null || !(modelVisual3D is ContentVisual3D))
                return false;

            // ContentVisual3D calls the handler with (added, removed)
            Action<Visual3D, Visual3D> handler = (addedChild, removedChild) => childrenChangedHandler(removedChild, addedChild);

            var existingHandler = _childrenChangedFieldInfo.GetValue(modelVisual3D) as Delegate;
            _childrenChangedFieldInfo.SetValue(modelVisual3D, Delegate.Combine(existingHandler, handler));

            _childrenChangedHandlers.Remove(modelVisual3D);
            _childrenChangedHandlers.Add(modelVisual3D, handler);

            return true;
        }

        public void UnregisterChildrenChangedHandler(ModelVisual3D modelVisual3D, object sceneNode)
        {
            Delegate handler;
            if (_childrenChangedFieldInfo == null || modelVisual3D == null || !_childrenChangedHandlers.TryGetValue(modelVisual3D, out handler))
                return;

            var existingHandler = _childrenChangedFieldInfo.GetValue(modelVisual3D) as Delegate;
            _childrenChangedFieldInfo.SetValue(modelVisual3D, Delegate.Remove(existingHandler, handler));

            _childrenChangedHandlers.Remove(modelVisual3D);
        }

        /// <summary>
        /// Makes the IsVisibleChanged event of the toolkit visual call the specified method of the target (a method that takes the new IsVisible value and returns true when the change is handled).
        /// </summary>
        public void ReplaceCoerceValueCallback(ModelVisual3D modelVisual3D, object target, MethodInfo isVisibleChangedMethodInfo)
        {
            if (modelVisual3D is BaseVisual3D baseVisual3D)
                baseVisual3D.IsVisibleChanged += (Func<bool, bool>)Delegate.CreateDelegate(typeof(Func<bool, bool>), target, isVisibleChangedMethodInfo);
        }

        /// <summary>
        /// Creates the Content of a toolkit visual that creates it only when needed.
        /// </summary>
        public void CreateDeferredContent(ModelVisual3D modelVisual3D)
        {
            if (_createModelMethodInfo != null && modelVisual3D is BaseVisual3D)
                _createModelMethodInfo.Invoke(modelVisual3D, null);
        }

        /// <summary>
        /// Returns the Content of the toolkit visual or the content that it keeps while it is hidden.
        /// </summary>
        public Model3D GetModelFromModelVisual3D(ModelVisual3D modelVisual3D)
        {
            if (modelVisual3D is BaseVisual3D baseVisual3D)
                return baseVisual3D.GetContent();

            return modelVisual3D.Content;
        }

        /// <summary>
        /// Sets the content of the toolkit visual (kept as hidden content while the visual is hidden).
        /// </summary>
        public void SetModelToModelVisual3D(ModelVisual3D modelVisual3D, Model3D model3D)
        {
            if (modelVisual3D is BaseVisual3D baseVisual3D)
                baseVisual3D.SetContent(model3D);
        }
    }
}
