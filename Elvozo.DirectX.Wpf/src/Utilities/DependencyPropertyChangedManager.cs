/*
 * Watches dependency properties on one target object and forwards each change to an
 * IDependencyPropertyChangedHandler that is held only weakly. The constructor picks one mechanism
 * for the manager's lifetime: PropertyWatcher instances when data binding is used, or
 * DependencyPropertyDescriptor value-changed handlers otherwise. SubscribePropertyChanged
 * registers one property per call. Every change goes through OnDependencyPropertyChanged, which
 * calls the handler, and removes all subscriptions once the handler has been garbage collected.
 * Dispose unsubscribes and clears the target, after which subscribing throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Elvozo.DirectX.Logs;

namespace Elvozo.DirectX.Utilities
{
    internal class DependencyPropertyChangedManager : IDisposable
    {
        #region Fields

        private object _targetObject;

        private readonly bool _useDataBinding;
        private readonly bool _skipSubPropertyChanges;

        /// <summary>
        /// Parallel to _eventHandlers: entry i of each list belongs to the same subscription, and
        /// both are needed to call RemoveValueChanged. Null in data-binding mode and after Dispose.
        /// </summary>
        private List<DependencyPropertyDescriptor> _dpDescriptors;
        private List<EventHandler> _eventHandlers;

        /// <summary>
        /// Used only in data-binding mode; each watcher is disposed by UnsubscribeAll.
        /// </summary>
        private List<PropertyWatcher> _changeMonitors;

        /// <summary>
        /// Weak so that these subscriptions do not keep the handler alive; when its Target becomes
        /// null, the next change unsubscribes everything.
        /// </summary>
        private WeakReference _dependencyPropertyChangedHandler;

        #endregion

        #region Properties

        public object TargetObject { get { return _targetObject; } private set { _targetObject = value; } }
        
        public bool IsFrozen
        {
            // False after Dispose, when TargetObject is null.
            get { return this.TargetObject is Freezable && ((Freezable) this.TargetObject).IsFrozen; }
        }
        
        #endregion

        #region Constructor

       /// <summary>
       /// Throws for null arguments and for the two rejected option combinations;
       /// skipSubPropertyChanges is only passed on to each PropertyWatcher.
       /// </summary>
       public DependencyPropertyChangedManager(IDependencyPropertyChangedHandler dependencyPropertyChangedHandler, object targetObject, bool useDataBinding = false, bool skipSubPropertyChanges = false)
        {
            if (dependencyPropertyChangedHandler == null)
                throw new ArgumentNullException("dependencyPropertyChangedHandler");

            if (targetObject == null)
                throw new ArgumentNullException("targetObject");


            _dependencyPropertyChangedHandler = new WeakReference(dependencyPropertyChangedHandler); 

            this.TargetObject = targetObject;

            _useDataBinding = useDataBinding;
            _skipSubPropertyChanges = skipSubPropertyChanges;
            // PropertyWatcher needs a DependencyObject, so data binding is rejected for other
            // targets before any list is created.
            if (useDataBinding && !(targetObject is DependencyObject))
                throw new Exception("Cannot use data binding for DependencyPropertyChangedManager when the targetObject is not derived from DependencyObject");


            if (useDataBinding)
            {
                _changeMonitors = new List<PropertyWatcher>();
            }
            else
            {
                if (skipSubPropertyChanges)
                    throw new Exception("skipSubPropertyChanges can be set to true only when useDataBinding is true");

                _dpDescriptors = new List<DependencyPropertyDescriptor>();
                _eventHandlers = new List<EventHandler>();
            }
        }

        #endregion


        #region SubscribePropertyChanged
        public void SubscribePropertyChanged(DependencyProperty dependencyProperty, Type ownerType)
        {
            // TargetObject is null only after Dispose, so this stops use of a disposed manager.
            if (this.TargetObject == null)
                throw new InvalidOperationException("Cannot use SubscribePropertyChanged after calling UnsubscribeAll.");

            // A frozen Freezable cannot change, so nothing is subscribed and no error is raised.
            if (this.IsFrozen)
                return;


            if (_useDataBinding)
            {
                var propertyPath = new PropertyPath(dependencyProperty);

                if (_changeMonitors != null)
                {
                    var changeMonitor = new PropertyWatcher(((DependencyObject) this.TargetObject), propertyPath, _skipSubPropertyChanges);
                    // The delegate captures dependencyProperty so a single
                    // OnDependencyPropertyChanged can tell the handler which property changed.
                    changeMonitor.Changed += delegate(object sender, EventArgs e) { OnDependencyPropertyChanged(sender, dependencyProperty); };

                    _changeMonitors.Add(changeMonitor);
                }
            }
            else
            {
                // FromProperty returns null when no descriptor is found; the property is then
                // silently not watched.
                var dpDescriptor = DependencyPropertyDescriptor.FromProperty(dependencyProperty, ownerType);

                if (dpDescriptor != null && _dpDescriptors != null)
                {
                    EventHandler eventHandler = delegate(object sender, EventArgs e) { OnDependencyPropertyChanged(sender, dependencyProperty); }; // must store reference to eventHandler because we need it when unsubscribing

                    // Calling this twice for the same property adds a second handler, so the
                    // handler is then notified twice per change.
                    dpDescriptor.AddValueChanged(this.TargetObject, eventHandler);

                    _dpDescriptors.Add(dpDescriptor);
                    _eventHandlers.Add(eventHandler);
                }
            }
        }
        #endregion

        #region OnDependencyPropertyChanged
        private void OnDependencyPropertyChanged(object sender, DependencyProperty dependencyProperty)
        {
            bool wasHandled = false;

            // Target is null once the handler was garbage collected, which leaves wasHandled
            // false.
            var dependencyPropertyChangedHandler = _dependencyPropertyChangedHandler.Target as IDependencyPropertyChangedHandler;
            if (dependencyPropertyChangedHandler != null)
            {
                wasHandled = true;

                try
                {
                    dependencyPropertyChangedHandler.OnDependencyPropertyChanged(dependencyProperty);
                }
                catch (DXEngineException)
                {
                    throw; // rethrow DXEngine exceptions
                }
                catch (Exception exc)
                {
                    // Catch all exceptions so we will not crash from main WPF thread
                    // There is not way to get exception from WPF databinding so just write it to console
                    
                    try
                    {
                        // Logging has its own try block so a failure while writing the log cannot
                        // escape into the WPF thread either.
                        Log.Write(LogCategory.Error, string.Format("Unhandled exception in OnDependencyPropertyChanged handler for property '{0}' in object '{1}': {2}", dependencyProperty.Name, this.TargetObject.GetType().Name, exc.Message), exc);
                    }
                    catch { } // just swallow; nothing to do 
                }
            }
            else
            {
                // Reached only when the handler is gone; a handler that threw still counts as
                // handled, so its exceptions never cancel the subscriptions.
                wasHandled = false;
            }

            // if not properly handled, then unsubscribe all
            if (!wasHandled)
                UnsubscribeAll();
        }
        #endregion

        #region UnsubscribeAll
        public void UnsubscribeAll()
        {
            if (_dpDescriptors != null)
            {
                for (int i = 0; i < _dpDescriptors.Count; i++)
                {
                    // Needs the same delegate instance that was passed to AddValueChanged; a newly
                    // created delegate would not match the registered one.
                    _dpDescriptors[i].RemoveValueChanged(this.TargetObject, _eventHandlers[i]);
                }

                // Cleared rather than nulled, so the manager can subscribe again after
                // UnsubscribeAll.
                _dpDescriptors.Clear();
                _eventHandlers.Clear();
            }

            if (_changeMonitors != null)
            {
                for (int i = 0; i < _changeMonitors.Count; i++)
                {
                    _changeMonitors[i].Dispose();
                }

                _changeMonitors.Clear();
            }
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            UnsubscribeAll();

            // Nulling the lists and target makes later SubscribePropertyChanged calls throw and
            // later UnsubscribeAll calls do nothing.
            _dpDescriptors = null;
            _eventHandlers = null;
            _changeMonitors = null;

            this.TargetObject = null;
            _dependencyPropertyChangedHandler = null; 
        }
        #endregion
    }
}
