using Elvozo.DirectX.Threading;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // MaxBackgroundThreadsCount only shrinks a running threads manager (the scene's, or else the device's) to the assigned count.
    public class DXSceneTests
    {
        [Fact]
        public void MaxBackgroundThreadsCount_ShrinksTheDeviceManagerToTheAssignedCount()
        {
            var dxDevice = new DXDevice(new DXDeviceConfiguration());
            var dxScene = new DXScene(dxDevice);

            using (var backgroundThreadsManager = dxDevice.BackgroundThreadsManager)
            {
                backgroundThreadsManager.ThreadAbortDelayMs = 0; // stop surplus threads at once
                backgroundThreadsManager.SetupThreads(3);

                dxScene.MaxBackgroundThreadsCount = 5;
                Assert.Equal(3, backgroundThreadsManager.ThreadsCount);

                dxScene.MaxBackgroundThreadsCount = 2;
                Assert.Equal(2, backgroundThreadsManager.ThreadsCount);
            }
        }

        [Fact]
        public void MaxBackgroundThreadsCount_NegativeCountLeavesTheSceneManagerRunning()
        {
            var dxScene = new DXScene(new DXDevice(new DXDeviceConfiguration()));

            using (var backgroundThreadsManager = new BackgroundThreadsManager())
            {
                backgroundThreadsManager.SetupThreads(2);
                dxScene.BackgroundThreadsManager = backgroundThreadsManager;

                // A negative count means "use all cores but one" and must not reach SetupThreads.
                dxScene.MaxBackgroundThreadsCount = -1;
                Assert.Equal(-1, dxScene.MaxBackgroundThreadsCount);
                Assert.Equal(2, backgroundThreadsManager.ThreadsCount);
            }
        }
    }
}
