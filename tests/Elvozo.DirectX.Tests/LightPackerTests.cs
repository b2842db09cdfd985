/*
 * Checks LightPacker, which turns a list of ILight objects into the data the shaders read.
 * PackLightBuffer fills a LightsConstantBuffer with directional, point and spot lights grouped in
 * that order, and sums all ambient lights into one color. PackLightingData fills the fixed slots
 * of SceneLightingData. ExceedsSimpleLighting tells whether that simpler layout is enough for a
 * light list. The last test checks that StandardEffect asks for one rendering pass per group of
 * MaxLights lights. Each test builds its own lights and buffer, so no state is shared between
 * tests.
 */
using System.Collections.Generic;
using Elvozo.DirectX.Effects;
using Elvozo.DirectX.Lights;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class LightPackerTests
    {
        /// <summary>
        /// The caller allocates Lights with MaxLights slots because PackLightBuffer writes into it
        /// by index. PackLightBuffer_StopsAtMaxLights shows that it writes no more than this many.
        /// </summary>
        private static LightPacker.LightsConstantBuffer CreateLightsBuffer()
        {
            return new LightPacker.LightsConstantBuffer { Lights = new LightPacker.LightData[LightPacker.MaxLights] };
        }

        [Fact]
        public void PackLightBuffer_GroupsLightsByTypeAndSumsAmbient()
        {
            // The list is deliberately out of packed order, with the spot light first. It also
            // holds two ambient lights and one disabled point light, and none of those three take
            // a slot. Only the directional light, the enabled point light and the spot light are
            // written, so the expected count is 3.
            var lights = new List<ILight>
            {
                new SpotLight(new Vector3(1, 2, 3), 50, new Vector3(0, 0, -2)) { OuterConeAngle = 60, InnerConeAngle = 30 },
                new PointLight(new Vector3(4, 5, 6), 20),
                new AmbientLight(new Color3(0.1f, 0.2f, 0.3f)),
                new DirectionalLight(new Vector3(0, -3, 0)),
                new PointLight(new Vector3(7, 8, 9), 10) { IsEnabled = false },
                new AmbientLight(new Color3(0.2f, 0.2f, 0.2f)),
            };

            var buffer = CreateLightsBuffer();
            // The returned count is the number of slots written into buffer.Lights.
            int count = LightPacker.PackLightBuffer(lights, ref buffer);

            Assert.Equal(3, count);
            // Each group is an (offset, count) range in Lights. The directional lights start at 0,
            // the point lights at 1 and the spot lights at 2, so each offset is the sum of the
            // counts of the groups before it.
            Assert.Equal((0, 1), (buffer.DirectionalOffset, buffer.DirectionalCount));
            Assert.Equal((1, 1), (buffer.PointOffset, buffer.PointCount));   // the spot light and the disabled light are not point lights here
            Assert.Equal((2, 1), (buffer.SpotOffset, buffer.SpotCount));

            // The direction (0, -3, 0) is stored normalized as (0, -1, 0). The spot direction (0,
            // 0, -2) likewise becomes (0, 0, -1) in Lights[2].
            Assert.Equal(new Vector3(0, -1, 0), buffer.Lights[0].Direction); // normalized
            Assert.Equal(new Vector3(4, 5, 6), buffer.Lights[1].Position);
            Assert.Equal(20, buffer.Lights[1].Range);
            Assert.Equal(new Vector3(0, 0, -1), buffer.Lights[2].Direction);
            // The cone angles are full angles and are halved before the cosine is taken. Inner 30
            // becomes cos 15°, about 0.966, and outer 60 becomes cos 30°, about 0.866.
            Assert.Equal((float)System.Math.Cos(15 * System.Math.PI / 180), buffer.Lights[2].InnerConeCosine, 5);
            Assert.Equal((float)System.Math.Cos(30 * System.Math.PI / 180), buffer.Lights[2].OuterConeCosine, 5);
            Assert.Equal(SpotLight.DefaultFallout, buffer.Lights[2].FallOff);

            // The ambient colors are added: red is 0.1 + 0.2 = 0.3 and blue is 0.3 + 0.2 = 0.5.
            // The comparison uses 5 decimals because the float sums are not exact.
            Assert.Equal(0.3f, buffer.AmbientColor.Red, 5);
            Assert.Equal(0.5f, buffer.AmbientColor.Blue, 5);
        }

        [Fact]
        public void PackLightBuffer_StopsAtMaxLights()
        {
            // MaxLights + 3 point lights come before one spot light. The point lights fill every
            // slot, so the spot light, whose group comes after the point group, is left out.
            var lights = new List<ILight>();
            for (int i = 0; i < LightPacker.MaxLights + 3; i++)
                lights.Add(new PointLight(new Vector3(i, 0, 0), 10));

            lights.Add(new SpotLight());

            var buffer = CreateLightsBuffer();
            int count = LightPacker.PackLightBuffer(lights, ref buffer);

            Assert.Equal(LightPacker.MaxLights, count);
            Assert.Equal(LightPacker.MaxLights, buffer.PointCount);
            Assert.Equal(0, buffer.SpotCount);
            // The last slot holds the point light with x = MaxLights - 1. This shows that the
            // first MaxLights lights in list order are kept and the rest are cut off.
            Assert.Equal(new Vector3(LightPacker.MaxLights - 1, 0, 0), buffer.Lights[LightPacker.MaxLights - 1].Position);
        }

        [Fact]
        public void PackSpotLight_UsesWiderAngleAsOuterCone()
        {
            var data = new LightPacker.LightData();

            // Here outer 10 is smaller than inner 40, so the two angles are exchanged. After
            // halving, inner is 5° and outer is 20°.
            Assert.True(LightPacker.PackSpotLight(new SpotLight { OuterConeAngle = 10, InnerConeAngle = 40 }, ref data)); // swapped angles are exchanged

            Assert.Equal((float)System.Math.Cos(5 * System.Math.PI / 180), data.InnerConeCosine, 5);
            Assert.Equal((float)System.Math.Cos(20 * System.Math.PI / 180), data.OuterConeCosine, 5);
        }

        [Fact]
        public void PackLightingData_FillsOnlyFirstThreeDirectionalLights()
        {
            // The second light is disabled, so the enabled directional lights in order are +X, +Z,
            // +Y and (1, 1, 1). Only the first three of them fill slots 1 to 3, which gives a
            // count of 3.
            var lights = new List<ILight>
            {
                new DirectionalLight(new Vector3(2, 0, 0)) { DiffuseColor = new Color3(1, 0, 0) },
                new DirectionalLight(new Vector3(0, 2, 0)) { IsEnabled = false },
                new DirectionalLight(new Vector3(0, 0, 2)) { DiffuseColor = new Color3(0, 1, 0) },
                new DirectionalLight(new Vector3(0, 2, 0)) { DiffuseColor = new Color3(0, 0, 1) },
                new DirectionalLight(new Vector3(1, 1, 1)),
                new AmbientLight(0.5f),
            };

            var data = new LightPacker.SceneLightingData();
            int count = LightPacker.PackLightingData(lights, ref data);

            Assert.Equal(3, count);
            // Direction1 is (2, 0, 0) normalized to UnitX. Direction2 is the light along Z because
            // the disabled light takes no slot.
            Assert.Equal(Vector3.UnitX, data.Direction1);
            Assert.Equal(Vector3.UnitZ, data.Direction2);
            Assert.Equal(new Color3(0, 0, 1), data.DiffuseColor3);
            // AmbientLight(0.5f) puts 0.5 in every channel.
            Assert.Equal(new Color3(0.5f, 0.5f, 0.5f), data.AmbientColor);
        }

        /// <summary>
        /// An ambient light with three directional lights fits the simple layout. Four directional
        /// lights do not, and neither does any enabled point or spot light. A disabled point light
        /// is ignored.
        /// </summary>
        public static IEnumerable<object[]> SimpleLightingCases()
        {
            yield return new object[] { new ILight[] { new AmbientLight(), new DirectionalLight(), new DirectionalLight(), new DirectionalLight() }, false };
            yield return new object[] { new ILight[] { new DirectionalLight(), new DirectionalLight(), new DirectionalLight(), new DirectionalLight() }, true };
            yield return new object[] { new ILight[] { new DirectionalLight(), new PointLight() }, true };
            yield return new object[] { new ILight[] { new DirectionalLight(), new PointLight { IsEnabled = false } }, false };
            yield return new object[] { new ILight[] { new SpotLight() }, true };
        }

        [Theory]
        [MemberData(nameof(SimpleLightingCases))]
        public void ExceedsSimpleLighting_WhenMoreThanThreeDirectionalOrAnyPositionalLight(ILight[] lights, bool expected)
        {
            Assert.Equal(expected, LightPacker.ExceedsSimpleLighting(lights, null));
        }

        /// <summary>
        /// The two cases fit a MaxLights of 16. Sixteen enabled point lights need one pass, and 33
        /// need 33 / 16 rounded up = 3 passes.
        /// </summary>
        [Theory]
        [InlineData(16, 1)]
        [InlineData(33, 3)]
        public void StandardEffect_NeedsOneRenderingPassForEachGroupOfMaxLights(int pointLightsCount, int expectedPassesCount)
        {
            // The ambient light and the disabled point light are included to show that they do not
            // add to the number of passes.
            var lights = new List<ILight> { new AmbientLight(), new PointLight { IsEnabled = false } };
            for (int i = 0; i < pointLightsCount; i++)
                lights.Add(new PointLight());

            using (var standardEffect = new StandardEffect())
                Assert.Equal(expectedPassesCount, standardEffect.GetRequiredRenderingPassesCount(lights, null));
        }
    }
}
