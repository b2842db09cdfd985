/*
 * Acts as a flow-control step that makes execution jump back to an earlier step while a predicate
 * holds. OnRun evaluates the predicate on each pass and stores the result.
 * GetNextExecutedRenderingStep then returns either the begin step or the ordinary
 * NextRenderingStep. The begin step must be reachable backwards from this step; this is checked on
 * load and again on every run.
 */
using System;

namespace Elvozo.DirectX
{
    // Loops RenderingSteps from BeginLoopRenderingStep to this RenderingStepsLoop
    // The loop is interrupted when the predicate returns false
    // At the end of the loop, the RenderingLoopStep continues with the NextRenderingStep.
    public class RenderingStepsLoop : RenderingStepsFlowControl
    {
        private readonly RenderingStepBase _beginLoopRenderingStep;
        private readonly Predicate<RenderingContext> _loopPredicate;
        /// <summary>
        /// Result of the most recent predicate call; it is false before the first run, so the next
        /// step is then NextRenderingStep.
        /// </summary>
        private bool _isInLoop;

        public RenderingStepsLoop(string name, RenderingStepBase beginLoopRenderingStep, Predicate<RenderingContext> loopPredicate, string description = null) : base(name, description)
        {
            if (beginLoopRenderingStep == null) throw new ArgumentNullException("beginLoopRenderingStep");
            if (loopPredicate == null)          throw new ArgumentNullException("loopPredicate");

            _beginLoopRenderingStep = beginLoopRenderingStep;
            _loopPredicate          = loopPredicate;
        }
        
        /// <summary>
        /// Needs OnRun to have run first in the same pass so that _isInLoop reflects the current
        /// predicate result.
        /// </summary>
        public override RenderingStepBase GetNextExecutedRenderingStep()
        {
            return (_isInLoop ? _beginLoopRenderingStep : NextRenderingStep);
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            CheckIfTargetRenderingStepIsConnectedPreviously(throwExceptionWhenIsNotConnected: true);
        }

        protected override void OnRun(RenderingContext renderingContext)
        {
            CheckIfTargetRenderingStepIsConnectedPreviously(throwExceptionWhenIsNotConnected: true);

            // A false result ends the loop, and execution continues with NextRenderingStep.
            _isInLoop = _loopPredicate(renderingContext);
        }

        private bool CheckIfTargetRenderingStepIsConnectedPreviously(bool throwExceptionWhenIsNotConnected)
        {
            // The search starts at the preceding step, so the begin step must come before this
            // loop step.
            bool isConnected = RenderingStepBase.IsRenderingStepReachable(PreviousRenderingStep, _beginLoopRenderingStep, false, false);

            if (throwExceptionWhenIsNotConnected && !isConnected)
                throw new DXEngineException(string.Format("Rendering step '{0}' of type {1} that is defined as beginLoopRenderingStep in RenderingStepsLoop is not connected to RenderingStepsLoop", _beginLoopRenderingStep.Name, _beginLoopRenderingStep.GetType().Name));

            return isConnected;
        }


        /// <summary>
        /// Adds the begin step's type and name after the usual name, description and disabled
        /// marker.
        /// </summary>
        public override string ToString()
        {
            string resultString = string.Format("{0}.Name: '{1}'    ('{2}')", GetType().Name, Name, Description);

            if (!IsEnabled)
                resultString += " (DISABLED)";

            resultString += string.Format(" -> loop beginning: {0}.Name: '{1}'", _beginLoopRenderingStep.GetType().Name, _beginLoopRenderingStep.Name);

            return resultString;
        }

    }
}
