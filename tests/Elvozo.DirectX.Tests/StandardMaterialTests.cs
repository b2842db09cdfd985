/*
 * Checks that a StandardMaterial made from a color and an alpha of 0.5 reports HasTransparency.
 */
using Elvozo.DirectX.Materials;
using SharpDX;
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class StandardMaterialTests
    {
        [Fact]
        public void ColorWithAlphaBelowOne_GivesTransparentMaterial()
        {
            var material = new StandardMaterial(new Color3(1, 0, 0), 0.5f);

            Assert.True(material.HasTransparency);
        }
    }
}
