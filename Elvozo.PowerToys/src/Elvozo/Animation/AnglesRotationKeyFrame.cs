using System.Globalization;
using System.Windows.Media.Media3D;

namespace Elvozo.Animation;

/// <summary>
/// RotationKeyFrameBase that is used to animate three rotations by using the Euler angles.
/// </summary>
public sealed class AnglesRotationKeyFrame : RotationKeyFrameBase
{
    public double XAxisRotationAngle;
    public double YAxisRotationAngle;
    public double ZAxisRotationAngle;

    /// <summary>
    /// Constructor that sets FrameNumber
    /// </summary>
    public AnglesRotationKeyFrame(double frameNumber)
        : base(frameNumber)
    {
    }

    public AnglesRotationKeyFrame(double frameNumber, double xAxisRotationAngle, double yAxisRotationAngle, double zAxisRotationAngle = 0)
        : base(frameNumber)
    {
        XAxisRotationAngle = xAxisRotationAngle;
        YAxisRotationAngle = yAxisRotationAngle;
        ZAxisRotationAngle = zAxisRotationAngle;
    }

    /// <summary>
    /// Returns the rotation quaternion for the animation node at a frame that is defined with this RotationKeyFrame.
    /// </summary>
    public override Quaternion GetRotationQuaternion()
    {
        bool xAxisAngleIsZero = Elvozo.Utilities.MathUtils.IsZero(YAxisRotationAngle);
        bool yAxisAngleIsZero = Elvozo.Utilities.MathUtils.IsZero(YAxisRotationAngle);

        Quaternion result;

        if (!xAxisAngleIsZero && !yAxisAngleIsZero)
        {
            // It is much faster to convert to Quaternion each angle separately
            var xRotationQuaternion = new Quaternion(Elvozo.Common.Constants.XAxis, XAxisRotationAngle);
            result = Quaternion.Multiply(new Quaternion(Elvozo.Common.Constants.YAxis, YAxisRotationAngle), xRotationQuaternion);
        }
        else if (!yAxisAngleIsZero) // only headingAngle is != 0 in this case
        {
            result = new Quaternion(Elvozo.Common.Constants.YAxis, YAxisRotationAngle);
        }
        else // attitudeAngle is != 0 or both are == 0
        {
            result = new Quaternion(Elvozo.Common.Constants.XAxis, XAxisRotationAngle );
        }

        if (!Utilities.MathUtils.IsZero(ZAxisRotationAngle))
        {
            var zRotationQuaternion = new Quaternion(Common.Constants.ZAxis, ZAxisRotationAngle);
            result = Quaternion.Multiply(result, zRotationQuaternion);
        }
        
        return result;
    }

    public override string ToString()
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "X:{1:#.##}; Y:{2:#.##}; Z:{3:#.##}", FrameNumber, XAxisRotationAngle, YAxisRotationAngle, ZAxisRotationAngle);
    }
}
