#region using

using Elvozo.DirectX.Models;
using System;
using System.Linq;

#endregion

namespace Elvozo.DirectX
{
    /// <summary>
    /// RenderingStepBase ancstor class holds methods that need to be implemented by all RenderingSteps
    /// </summary>
    public abstract class RenderingStepBase : DXSceneResource
    {
        private RenderingStepsList renderingStepsList;

        private bool _isEnabled;
        
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; private set; }

        /// <summary>
        /// Setting a non-null list calls OnLoaded and setting null calls OnUnloaded. Assigning the
        /// same list again calls neither.
        /// </summary>
        internal RenderingStepsList ParentStepsList
        {
            get
            {
                return this.renderingStepsList;
            }
            set
            {
                // This guard stops OnLoaded from running twice when the same list is assigned
                // again.
                if (this.renderingStepsList == value)
                    return;

                this.renderingStepsList = value;

                // Moving a step directly from one list to another calls OnLoaded again without
                // first calling OnUnloaded.
                if (value != null)
                    OnLoaded();
                else
                    OnUnloaded();
            }
        }

        /// <summary>
        /// Gets a boolean value that indicates if the rendering step is enabled (if it renders anything).
        /// </summary>
        public bool IsEnabled
        {
            get
            { 
                return _isEnabled; 
            }
            set 
            {
                // OnIsEnabledChanged runs only on an actual change, never for a repeated
                // assignment.
                if (this._isEnabled == value)
                    return;

                this._isEnabled = value;
                OnIsEnabledChanged();
            }
        }

        /// <summary>
        /// Gets reference to the previous rendering step. It is null for the first rendering step.
        /// </summary>
        public RenderingStepBase PreviousRenderingStep { get; internal set; }

        /// <summary>
        /// Gets reference to the next rendering step. It is null for the last rendering step.
        /// </summary>
        public RenderingStepBase NextRenderingStep { get; internal set; }

        #region Rendering events
        /// <summary>
        /// Event that is raised just before the rendering step is started.
        /// </summary>
        public event RenderingEventHandler BeforeRunningStep
        {
            // The add and remove accessors lock on this instance, so code that locks the step
            // elsewhere takes the same lock.
            add { lock (this) { this.renderingEvent += value; } }
            remove { lock (this) { this.renderingEvent -= value; } }
        }

        /// <summary>
        /// The BeforeRunningStep event is stored in this field.
        /// </summary>
        private RenderingEventHandler renderingEvent;

        /// <summary>
        /// Event that is raised just after the rendering step is completed.
        /// </summary>
        public event RenderingEventHandler AfterRunningStep
        {
            add { lock (this) { this._renderingCompletedEvent += value; } }
            remove { lock (this) { this._renderingCompletedEvent -= value; } }
        }

        private RenderingEventHandler _renderingCompletedEvent;
        #endregion

        /// <summary>
        /// RenderingStepBase constructor
        /// </summary>
        /// <param name="name">name</param>
        /// <param name="description">description</param>
        protected RenderingStepBase(string name, string description = null)
        {
            // A null name falls back to the type name, so Name is never null after construction.
            // An empty name is kept as it is.
            if (name == null)
                this.Name = this.GetType().Name;
            else
                this.Name = name;

            this.Description = description;
            // This sets the field directly, so OnIsEnabledChanged is not called while construction
            // is still running.
            this._isEnabled = true;
        }

        /// <summary>
        /// RunRenderingStep calls OnBeforeRenderingStep, than OnRun method is called and finally OnAfterRenderingStep method is called.
        /// </summary>
        /// <param name="renderingContext">renderingContext</param>
        public void Run(RenderingContext renderingContext)
        {
            // A disabled step raises neither BeforeRunningStep nor AfterRunningStep and leaves
            // CurrentRenderingStep unchanged.
            if (!IsEnabled) // For step groups, the IsEnabled could be false. In this case, no rendering is performed for those rendering steps.
                return;

            // BeforeRunningStep is raised before CurrentRenderingStep is set, so handlers still
            // see the previous value, normally null.
            OnBeforeRunningStep(renderingContext);

            // Back buffer changes made inside OnRun are reported under this step.
            renderingContext.CurrentRenderingStep = this;

            OnRun(renderingContext);

            // This is not reset if OnRun throws, because there is no try/finally, so the context
            // keeps this step as current.
            renderingContext.CurrentRenderingStep = null;

            OnAfterRunningStep(renderingContext);
        }

        /// <summary>
        /// All RenderingSteps need to implement the OnRun method to perform the actual rendering.
        /// OnRun is called from the Run method.
        /// </summary>
        /// <param name="renderingContext"></param>
        protected abstract void OnRun(RenderingContext renderingContext);

        /// <summary>
        /// OnBeforeRunningStep raises the BeforeRunningStep event
        /// </summary>
        /// <param name="renderingContext">renderingContext</param>
        protected void OnBeforeRunningStep(RenderingContext renderingContext)
        {
            // The field is read twice. A handler removed on another thread between the check and
            // the call can make this throw.
            if (renderingEvent != null)
                renderingEvent(this, new RenderingEventArgs(renderingContext));
        }

        /// <summary>
        /// OnAfterRunningStep raises the AfterRunningStep event
        /// </summary>
        /// <param name="renderingContext">renderingContext</param>
        protected void OnAfterRunningStep(RenderingContext renderingContext)
        {
            if (_renderingCompletedEvent != null)
                _renderingCompletedEvent(this, new RenderingEventArgs(renderingContext));
        }


        /// <summary>
        /// OnHasBeenEnabledChanged method is called when the IsEnabled property changes (RenderingStepBase is enabled or disabled).
        /// </summary>
        protected virtual void OnIsEnabledChanged()
        {
        }

        /// <summary>
        /// OnLoaded is called when the current RenderingStep is added to RenderingStepsList.
        /// </summary>
        protected virtual void OnLoaded()
        {
        }

        /// <summary>
        /// OnUnloaded method is called when the current RenderingStepBase is removed from RenderingStepsList.
        /// </summary>
        protected virtual void OnUnloaded()
        {
        }

        /// <summary>
        /// SaveExecutionTimeStatistics method is called after each frame when the CollectExecutionTimeInfo is set to true.
        /// This method should save the time in the provided RenderingStatistics.
        /// </summary>
        /// <param name="stepExecutionTimeInMilliseconds">rendering time in milliseconds</param>
        /// <param name="renderingStatistics">RenderingStatistics</param>
        public virtual void SaveExecutionTimeStatistics(double stepExecutionTimeInMilliseconds, RenderingStatistics renderingStatistics)
        {
        }

        /// <summary>
        /// GetLastRenderingStep returns the last RenderingStep in the list starting from startRenderingStep (by folowing the NextRenderingStep references).
        /// </summary>
        /// <param name="startRenderingStep">startRenderingStep</param>
        /// <returns>RenderingStepBase</returns>
        public static RenderingStepBase GetLastRenderingStep(RenderingStepBase startRenderingStep)
        {
            var renderingStep = startRenderingStep;
            if (renderingStep == null)
                return null;

            // A cycle in the NextRenderingStep links would make this loop never end.
            while (renderingStep.NextRenderingStep != null)
            {
                renderingStep = renderingStep.NextRenderingStep;
            }

            return renderingStep;
        }

        /// <summary>
        /// GetFirstRenderingStep returns the first RenderingStep in the list starting from startRenderingStep (by folowing the PreviousRenderingStep references).
        /// </summary>
        /// <param name="startRenderingStep">startRenderingStep</param>
        /// <returns>RenderingStepBase</returns>
        public static RenderingStepBase GetFirstRenderingStep(RenderingStepBase startRenderingStep)
        {
            var renderingStep = startRenderingStep;
            if (renderingStep == null)
                return null;

            // A cycle in the PreviousRenderingStep links would make this loop never end.
            while (renderingStep.PreviousRenderingStep != null)
            {
                renderingStep = renderingStep.PreviousRenderingStep;
            }

            return renderingStep;
        }

        /// <summary>
        /// IsRenderingStepConnected checks if the specified renderingStepToFind is connected to one of the RenderingSteps that is connected to startRenderingStep
        /// searchGroupChildRenderingSteps parameter defines if the search is also done in child RenderingSteps (from RenderingStepsGroup).
        /// searchOnlyForward defines if the search is only done forward (by following the NextRenderingStep property).
        /// </summary>
        /// <param name="renderingStepToFind">RenderingStepBase to find</param>
        /// <param name="startRenderingStep">startRenderingStep</param>
        /// <param name="searchGroupChildRenderingSteps">searchGroupChildRenderingSteps</param>
        /// <param name="searchOnlyForward">searchOnlyForward</param>
        /// <returns>boolean value that indicates if the specifies render step is in the list of next RenderingSteps</returns>
        public static bool IsRenderingStepConnected(RenderingStepBase renderingStepToFind, RenderingStepBase startRenderingStep, bool searchGroupChildRenderingSteps = true, bool searchOnlyForward = false)
        {
            if (startRenderingStep == null)
                throw new ArgumentNullException("startRenderingStep");

            if (renderingStepToFind == null)
                throw new ArgumentNullException("renderingStepToFind");

            // Search forward from startRenderingStep
            // and backward from startRenderingStep.PreviousRenderingStep (if it is not null)
            if (IsRenderingStepReachable(startRenderingStep, renderingStepToFind, searchGroupChildRenderingSteps, searchForward: true))
                return true;

            // The backward search starts at the previous step because the forward search above
            // already checked startRenderingStep.
            if (!searchOnlyForward && startRenderingStep.PreviousRenderingStep != null && IsRenderingStepReachable(startRenderingStep.PreviousRenderingStep, renderingStepToFind, searchGroupChildRenderingSteps, searchForward: false))
                return true;

            return false;
        }

        /// <summary>
        /// Walks the chain in one direction from renderingStep, including renderingStep itself.
        /// When enabled, it also descends into each group's children.
        /// </summary>
        internal static bool IsRenderingStepReachable(RenderingStepBase renderingStep, RenderingStepBase renderingStepToFind, bool searchGroupChildRenderingSteps = true, bool searchForward = true)
        {
            var step = renderingStep;

            while (step != null)
            {
                if (step == renderingStepToFind)
                    return true;

                if (searchGroupChildRenderingSteps)
                {
                    var renderingStepsGroup = step as RenderingStepsGroup;
                    // Empty groups are skipped, so FirstRenderingStep is only read when there is
                    // at least one child.
                    if (renderingStepsGroup != null && renderingStepsGroup.Children.Count > 0)
                    {
                        // The recursion searches children forward from the first child and always
                        // includes nested groups, whatever the direction of the outer walk.
                        if (IsRenderingStepReachable(renderingStepsGroup.Children.FirstRenderingStep, renderingStepToFind, true, searchForward: true)) // children are always searched in forward direction
                            return true;
                    }
                }

                if (searchForward)
                    step = step.NextRenderingStep;
                else
                    step = step.PreviousRenderingStep;
            }

            return false;
        }

        /// <summary>
        /// Returns a string that represents the RenderingStep
        /// </summary>
        /// <returns>string that represents the RenderingStep</returns>
        public override string ToString()
        {
            string message = string.Format("{0}   Name: '{1}'", this.GetType().Name, this.Name);

            // This also marks a step that is enabled itself but sits in a disabled group. The
            // group's ToString adds a separate note for that case.
            if (!IsEnabled)
                message += " (DISABLED)";

            return message;
        }
    }

    /// <summary>
    /// RenderingStepsFlowControl is base class for flow-control rendering steps.
    /// RenderingStepsFlowControl has access to the RenderingContext and to all other RenderingSteps that are connected with NextRenderingStep and PreviousRenderingStep.
    /// RenderingStepsFlowControl has a read-only property 'GetNextExecutedRenderingStep' that returns the next to be executed RenderingStepBase (has to be overriden by derived class).
    /// </summary>
    public abstract class RenderingStepsFlowControl : RenderingStepBase
    {
        /// <summary>
        /// RenderingStepFlowControl constructor
        /// </summary>
        /// <param name="name">name</param>
        /// <param name="description">description</param>
        public RenderingStepsFlowControl(string name, string description = null) : base(name, description)
        {
        }

        /// <summary>
        /// Gets the next executed rendering step. Can also return null (for example when frustum culling).
        /// </summary>
        /// <returns>RenderingStepBase</returns>
        public abstract RenderingStepBase GetNextExecutedRenderingStep();

        /// <summary>
        /// OnRenderingStepsListChanged is called when the RenderingStepsList changes (after RenderingStep is added or removed).
        /// This method can be used to update the currently active RenderingSteps.
        /// </summary>
        public virtual void OnRenderingStepsListChanged()
        {
        }

        /// <summary>
        /// Returns a string that represents the RenderingStep
        /// </summary>
        /// <returns>string that represents the RenderingStep</returns>
        public override string ToString()
        {
            string stringValue = base.ToString();

            stringValue += " -> current next executed rendering step: ";

            // Calling GetNextExecutedRenderingStep here means ToString depends on the override's
            // current state and on any work that override does.
            var nextRenderingStep = GetNextExecutedRenderingStep();
            if (nextRenderingStep != null)
                stringValue += string.Format("{0}.Name: '{1}'", nextRenderingStep.GetType().Name, nextRenderingStep.Name);
            else
                stringValue += "null";

            return stringValue;
        }
    }

    /// <summary>
    /// RenderingStepsGroup is a RenderingStep that can hold a list of other RenderingSteps in the Chidren property. When RenderingStepsGroup is executed all rendering steps in the Children list are executed.
    /// By using the Children property, the RenderingStepsGroup can be nested and you can create a hierarchy of RenderingSteps.
    /// Each RenderingStepsGroup can be enabled and also each RenderingStep in the Children list can also be enabled - only enabled RenderingSteps are executed.
    /// </summary>
    public class RenderingStepsGroup : RenderingStepBase
    {
        private RenderingStepsList parentRenderingStepsList;
        private RenderingStepsList children;

        /// <summary>
        /// RenderingSteps in the group
        /// </summary>
        public RenderingStepsList Children
        {
            get {return children;}
            private set {children = value;}
        }

        /// <summary>
        /// RenderingStepsGroup constructor
        /// </summary>
        /// <param name="name">Name for the rendering step</param>
        /// <param name="parentRenderingStepsList">RenderingStepsList</param>
        /// <param name="description">description</param>
        public RenderingStepsGroup(string name, Elvozo.DirectX.RenderingStepsList parentRenderingStepsList, string description = null)
            : base(name, description)
        {
            this.parentRenderingStepsList = parentRenderingStepsList;
            
            // The child list name includes the group name when there is one. For example, name
            // "AO" gives "RenderingStepsGroup(AO)".
            string childRenderingStepsName = "RenderingStepsGroup";
            if (!string.IsNullOrEmpty(name))
                childRenderingStepsName += "(" + name + ")";

            // parentRenderingStepsList must not be null, because the children list takes its Scene
            // from it.
            this.Children = new RenderingStepsList(parentRenderingStepsList.Scene, childRenderingStepsName);
        }


        /// <summary>
        /// Run still raises the group's events around this empty OnRun. InvokeBeforeRunningStep and
        /// InvokeAfterRunningStep let the list runner raise them around the children.
        /// </summary>
        protected override void OnRun(RenderingContext renderingContext)
        {
            // Does nothing - the actual rendering is done in rendering steps in the Children list,
        }

        internal void InvokeBeforeRunningStep(RenderingContext renderingContext)
        {
            OnBeforeRunningStep(renderingContext);
        }

        internal void InvokeAfterRunningStep(RenderingContext renderingContext)
        {
            OnAfterRunningStep(renderingContext);
        }

        protected override void Dispose(bool disposing)
        {
            // The children are disposed before the base, so the group's own resources are released
            // last.
            this.Children.ForEach(renderingStep => renderingStep.Dispose(), false);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns a string that represents the RenderingStep
        /// </summary>
        /// <returns>string that represents the RenderingStep</returns>
        public override string ToString()
        {
            string stringValue = base.ToString();

            var childRenderingStep = Children.FirstRenderingStep;
            while (childRenderingStep != null)
            {
                stringValue +=  "\r\n - " + childRenderingStep.ToString();

                // A child that is enabled by itself is still skipped while its group is disabled,
                // so it is marked here.
                if (childRenderingStep.IsEnabled && !this.IsEnabled)
                    stringValue += " (PARENT DISABLED)";

                childRenderingStep = childRenderingStep.NextRenderingStep;
            }

            return stringValue;
        }
    }
}
