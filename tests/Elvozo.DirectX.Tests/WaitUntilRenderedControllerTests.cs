using System;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Waiting in background until rendered: the action that is set with DXScene.SetupWaitingInBackgroundUntilRendered runs once per rendered frame.
    public class WaitUntilRenderedControllerTests
    {
        [Fact]
        public void PendingAction_RunsOncePerFrame_AndIsDisabledWithNull()
        {
            using (var controller = new WaitUntilRenderedController())
            {
                int calledCount = 0;

                controller.SetPendingAction(() => calledCount++);
                Assert.True(controller.IsWaitingEnabled);

                // The previous frame is already rendered (no background waiting was started).
                controller.WaitForPreviousRendering();
                controller.WaitForPreviousRendering();
                Assert.Equal(1, calledCount);

                // A second action cannot replace the pending one.
                Assert.Throws<Exception>(() => controller.SetPendingAction(() => { }));

                controller.SetPendingAction(null);
                Assert.False(controller.IsWaitingEnabled);

                controller.WaitForPreviousRendering();
                Assert.Equal(1, calledCount);
            }
        }
    }
}
