using Elvozo.DirectX.Lights;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    // Planar shadows: the shadow matrix flattens the objects onto the shadow plane (lifted by ShadowOffsetFromPlane) along the light.
    public class PlanarShadowTests
    {
        [Fact]
        public void ShadowMatrix_ProjectsPointsOntoThePlaneAlongTheLight()
        {
            var planarShadowRenderingProvider = new PlanarShadowRenderingProvider()
            {
                ShadowPlaneCenterPosition = new Vector3(0, 0, 0),
                ShadowPlaneNormalVector = new Vector3(0, 1, 0),
                ShadowOffsetFromPlane = 0.01f
            };

            // Directional light that shines down and to the right (+X)
            planarShadowRenderingProvider.CustomShadowLight = new DirectionalLight(new Vector3(1, -1, 0));
            var shadowPosition = Vector3.TransformCoordinate(new Vector3(0, 5, 0), planarShadowRenderingProvider.CalculateShadowMatrix());

            Assert.Equal(4.99f, shadowPosition.X, 3);
            Assert.Equal(0.01f, shadowPosition.Y, 3);
            Assert.Equal(0f, shadowPosition.Z, 3);

            // Point light above the plane: the shadow is where the line from the light through the point meets the plane.
            planarShadowRenderingProvider.CustomShadowLight = new PointLight() { Position = new Vector3(0, 10, 0) };
            shadowPosition = Vector3.TransformCoordinate(new Vector3(2, 5, -1), planarShadowRenderingProvider.CalculateShadowMatrix());

            Assert.Equal(2 * 9.99f / 5, shadowPosition.X, 3);
            Assert.Equal(0.01f, shadowPosition.Y, 3);
            Assert.Equal(-9.99f / 5, shadowPosition.Z, 3);
        }

        [Fact]
        public void ShadowMatrix_NeedsADirectionalOrPointLight()
        {
            var planarShadowRenderingProvider = new PlanarShadowRenderingProvider();

            // Without a custom light the scene lights are used, which needs the provider to be added to a DXScene.
            Assert.Throws<DXEngineException>(() => planarShadowRenderingProvider.CalculateShadowMatrix());

            planarShadowRenderingProvider.CustomShadowLight = new AmbientLight();
            Assert.Throws<DXEngineException>(() => planarShadowRenderingProvider.CalculateShadowMatrix());
        }
    }
}
