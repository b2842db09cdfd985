/*
 * Checks that a camera rotation track and a double track both return their first key's values for
 * a frame before that key.
 */
using Elvozo.Animation;
using Xunit;

public class KeyFramesTrackTests
{
    [Fact]
    public void FrameBeforeFirstKey_HoldsFirstKey()
    {
        var rotationTrack = new CameraRotationTrack();
        rotationTrack.Keys.Add(new CameraRotationKeyFrame(10, 30, 20, 10));
        rotationTrack.Keys.Add(new CameraRotationKeyFrame(20, 60, 40, 20));

        var doubleTrack = new DoubleTrack();
        doubleTrack.Keys.Add(new DoubleKeyFrame(10, 5));
        doubleTrack.Keys.Add(new DoubleKeyFrame(20, 15));

        // Frame 5 comes before the first key at frame 10.
        rotationTrack.GetRotationForFrame(5, out double heading, out double attitude, out double bank);

        Assert.Equal(new[] { 30.0, 20.0, 10.0 }, new[] { heading, attitude, bank });
        Assert.Equal(5.0, doubleTrack.GetDoubleValueForFrame(5));
    }
}
