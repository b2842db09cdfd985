using SharpDX;
using Elvozo.DirectX.Cameras;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // A camera belongs to one DXScene (its CameraChanged drives that scene's rendering).
    public class DXSceneCameraTests
    {
        [Fact]
        public void Camera_CannotBeUsedByTwoScenes()
        {
            var dxDevice = new DXDevice(new DXDeviceConfiguration());
            var dxScene1 = new DXScene(dxDevice);
            var dxScene2 = new DXScene(dxDevice);

            var camera = new MatrixCamera(Matrix.Identity, Matrix.Identity);

            dxScene1.Camera = camera;
            Assert.Same(dxScene1, camera.ParentDXScene);

            Assert.Throws<DXEngineException>(() => dxScene2.Camera = camera);

            // After it is removed from the first scene, the camera can be used by another scene.
            dxScene1.Camera = null;
            dxScene2.Camera = camera;
            Assert.Same(dxScene2, camera.ParentDXScene);
        }
    }
}
