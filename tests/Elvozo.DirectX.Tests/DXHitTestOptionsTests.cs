/*
 * Checks that a clone with two properties set equals its original and gives the same hash code, as
 * equal objects must.
 */
using Xunit;

namespace Elvozo.DirectX.Tests
{
    public class DXHitTestOptionsTests
    {
        [Fact]
        public void Clone_HasTheHashCodeOfTheEqualOriginal()
        {
            var options = new DXHitTestOptions { GetOnlyFrontFacingTriangles = true, OctTreeMaxNodeLevel = 6 };
            var clone = options.Clone();

            Assert.Equal(options, clone);
            Assert.Equal(options.GetHashCode(), clone.GetHashCode());
        }
    }
}
