/*
 * Checks how rendering steps are linked, run, looped and nested. RecordingStep writes its name to
 * a shared log each time it runs, so a test compares the log, or the NextRenderingStep links, with
 * the order it expects. Each test builds its own scene with CreateScene and edits that scene's
 * step list, so changes made in one test do not carry over to another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Rendering steps: DXScene renders a frame by running its list of rendering steps; providers (VR, shadows) insert steps and loops.
    // The DXScene is created with a DXDevice whose DirectX device is never created, so only the steps logic runs.
    public class RenderingStepsTests
    {
        /// <summary>
        /// Appends its Name to the shared log on each run and adds " (not current)" when the
        /// context does not report this step as CurrentRenderingStep, so an exact log match also
        /// proves the context was set.
        /// </summary>
        private class RecordingStep : RenderingStepBase
        {
            private readonly List<string> _log;

            public RecordingStep(string name, List<string> log) : base(name)
            {
                _log = log;
            }

            protected override void OnRun(RenderingContext renderingContext)
            {
                _log.Add(Name + (renderingContext.CurrentRenderingStep == this ? "" : " (not current)"));
            }
        }

        /// <summary>
        /// Gives each test a new scene, because the tests add, remove or clear that scene's steps.
        /// </summary>
        private static DXScene CreateScene()
        {
            return new DXScene(new DXDevice(new DXDeviceConfiguration()));
        }

        [Fact]
        public void DefaultRenderingSteps_AreInRenderingOrder()
        {
            var dxScene = CreateScene();

            var steps = dxScene.RenderingSteps.ToList();

            // The six default steps, compared in order by enumerating RenderingSteps; the
            // post-processing steps sit inside the group and are not listed at top level.
            Assert.Equal(new RenderingStepBase[]
            {
                dxScene.DefaultInitializeRenderingStep,
                dxScene.DefaultPrepareRenderTargetsRenderingStep,
                dxScene.DefaultRenderObjectsRenderingStep,
                dxScene.DefaultResolveBackBufferRenderingStep,
                dxScene.DefaultRenderPostProcessingRenderingStepsGroup,
                dxScene.DefaultCompleteRenderingStep
            }, steps);

            // Post processing is disabled until a post process is added; its steps are searched inside the group.
            Assert.False(dxScene.DefaultRenderPostProcessingRenderingStepsGroup.IsEnabled);
            Assert.Same(dxScene.DefaultRenderPostProcessingRenderingStep, dxScene.RenderingSteps.FindLast<RenderPostProcessingRenderingStep>(searchInChildRenderingSteps: true));
            // The prepare post-processing step must be connected to the initialize step, even
            // though it is not one of the six top-level steps.
            Assert.True(RenderingStepBase.IsRenderingStepConnected(dxScene.DefaultPreparePostProcessingRenderingStep, dxScene.DefaultInitializeRenderingStep));
        }

        [Fact]
        public void Run_RaisesEventsAroundTheStep_AndSkipsDisabledSteps()
        {
            var dxScene = CreateScene();
            var renderingContext = new RenderingContext(dxScene, null, null);

            var log = new List<string>();
            var step = new RecordingStep("step", log);
            // The before handler also checks that the event carries the same context that Run was
            // given.
            step.BeforeRunningStep += (sender, e) => log.Add("before" + (e.RenderingContext == renderingContext ? "" : " (other context)"));
            step.AfterRunningStep += (sender, e) => log.Add("after");

            step.Run(renderingContext);
            Assert.Equal(new[] { "before", "step", "after" }, log);
            // After Run returns, CurrentRenderingStep is cleared, although during OnRun it named
            // the step (the log shows no " (not current)").
            Assert.Null(renderingContext.CurrentRenderingStep);

            log.Clear();
            step.IsEnabled = false;
            // A disabled step raises neither event and does not call OnRun.
            step.Run(renderingContext);
            Assert.Empty(log);
        }

        [Fact]
        public void RenderingStepsLoop_JumpsBackToItsBeginStep_WhileThePredicateIsTrue()
        {
            var dxScene = CreateScene();
            var renderingContext = new RenderingContext(dxScene, null, null);

            var log = new List<string>();
            var beginStep = new RecordingStep("begin", log);
            // AddBefore links beginStep between the initialize step and the prepare-render-targets
            // step, so its NextRenderingStep is the prepare step.
            dxScene.RenderingSteps.AddBefore(dxScene.DefaultPrepareRenderTargetsRenderingStep, beginStep);

            int passesCount = 0;
            // Predicate trace: on the first run passesCount becomes 1 and 1 < 2 is true, so the
            // loop jumps back; on the second run it becomes 2 and the test is false, so the loop
            // goes on.
            var loop = new RenderingStepsLoop("loop", beginStep, context => ++passesCount < 2);
            dxScene.RenderingSteps.AddAfter(dxScene.DefaultResolveBackBufferRenderingStep, loop);

            Assert.Same(dxScene.DefaultPrepareRenderTargetsRenderingStep, beginStep.NextRenderingStep);
            Assert.Same(loop, dxScene.DefaultResolveBackBufferRenderingStep.NextRenderingStep);

            loop.Run(renderingContext);
            Assert.Same(beginStep, loop.GetNextExecutedRenderingStep());

            loop.Run(renderingContext);
            // Once the predicate is false, the next step is the one that follows the loop in the
            // list, the post-processing group.
            Assert.Same(dxScene.DefaultRenderPostProcessingRenderingStepsGroup, loop.GetNextExecutedRenderingStep());

            // Removing a step links its neighbours.
            dxScene.RenderingSteps.Remove(beginStep);
            Assert.Same(dxScene.DefaultPrepareRenderTargetsRenderingStep, dxScene.DefaultInitializeRenderingStep.NextRenderingStep);
            // The removed step no longer belongs to any steps list.
            Assert.Null(beginStep.ParentStepsList);
        }

        [Fact]
        public void RenderingStepsGroup_FirstChildIsSkippedWhenDisabled_AndEnteredWhenAGroup()
        {
            var dxScene = CreateScene();
            var log = new List<string>();

            // Both groups are created with the scene's list; the inner group becomes the outer
            // group's first child, and the scene's list is then reduced to the outer group alone.
            var outerGroup = new RenderingStepsGroup("outer", dxScene.RenderingSteps);
            var innerGroup = new RenderingStepsGroup("inner", dxScene.RenderingSteps);
            innerGroup.Children.Add(new RecordingStep("disabled", log) { IsEnabled = false });
            innerGroup.Children.Add(new RecordingStep("innerStep", log));
            outerGroup.Children.Add(innerGroup);
            outerGroup.Children.Add(new RecordingStep("outerStep", log));

            // Clear removes the default steps, so only the recording steps can write to the log.
            dxScene.RenderingSteps.Clear();
            dxScene.RenderingSteps.Add(outerGroup);

            // The frame's step runner (RenderScene needs a created device before it gets there).
            typeof(DXScene).GetMethod("RenderScenePrivate", BindingFlags.NonPublic | BindingFlags.Instance)
                           .Invoke(dxScene, new object[] { new RenderingContext(dxScene, null, null) });

            // "disabled" is missing because a disabled first child is skipped, and the inner group
            // is entered rather than run as a single step, so innerStep runs before outerStep.
            Assert.Equal(new[] { "innerStep", "outerStep" }, log);
        }

        [Fact]
        public void RenderingStepsLoop_WithTheBeginStepAfterIt_IsRejected()
        {
            var dxScene = CreateScene();

            var laterStep = new RecordingStep("later", new List<string>());
            dxScene.RenderingSteps.Add(laterStep);

            // A loop's begin step has to come before the loop: laterStep sits at the end of the
            // list, after the initialize step where the loop would be placed, so AddAfter throws.
            Assert.Throws<DXEngineException>(() => dxScene.RenderingSteps.AddAfter(dxScene.DefaultInitializeRenderingStep, new RenderingStepsLoop("wrongLoop", laterStep, context => false)));
        }
    }
}
