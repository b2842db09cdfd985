/*
 * Checks that a unit normal along each axis keeps its exact components after going through
 * PackedNormal.
 */
using Xunit;

public class PackedNormalTests
{
    [Theory]
    [InlineData(1f, 0f, 0f)]
    [InlineData(0f, 1f, 0f)]
    [InlineData(0f, 0f, 1f)]
    public void AxisNormal_DecodesToSameAxis(float x, float y, float z)
    {
        var packedNormal = new PackedNormal(x, y, z);

        Assert.Equal(new[] { x, y, z }, new[] { packedNormal.X, packedNormal.Y, packedNormal.Z });
    }
}
