using System.Windows.Media.Media3D;

namespace Elvozo.Utilities;

/// <summary>
/// CameraUtils converts between camera angles (heading, attitude, bank in degrees) and camera directions and between screen and world sizes.
/// With all angles 0 the camera looks along the -Z axis with up direction +Y; positive heading turns the look direction towards +X (the camera moves to the left side of its target; the cameras rotate by the negated heading change around the up axis),
/// positive attitude turns it up and bank rotates the up direction around the look direction.
/// </summary>
public static class CameraUtils
{
    private static readonly Vector3D DefaultLookDirection = new Vector3D(0, 0, -1);
    private static readonly Vector3D DefaultUpDirection = new Vector3D(0, 1, 0);

    /// <summary>
    /// Calculates the look and up directions from heading, attitude and bank (in degrees).
    /// </summary>
    public static void CalculateCameraDirections(double heading, double attitude, double bank, out Vector3D lookDirection, out Vector3D upDirection)
    {
        var rotation = new Quaternion(new Vector3D(0, 1, 0), -heading) * new Quaternion(new Vector3D(1, 0, 0), attitude);

        var rotationMatrix = Matrix3D.Identity;
        rotationMatrix.Rotate(rotation);

        lookDirection = rotationMatrix.Transform(DefaultLookDirection);
        upDirection = rotationMatrix.Transform(DefaultUpDirection);

        if (bank != 0)
        {
            var bankMatrix = Matrix3D.Identity;
            bankMatrix.Rotate(new Quaternion(lookDirection, bank));
            upDirection = bankMatrix.Transform(upDirection);
        }
    }

    /// <summary>
    /// Calculates heading, attitude and bank (in degrees) from the look and up directions (the inverse of CalculateCameraDirections).
    /// </summary>
    public static void CalculateCameraAngles(Vector3D lookDirection, Vector3D upDirection, out double heading, out double attitude, out double bank)
    {
        lookDirection.Normalize();
        upDirection.Normalize();

        attitude = RadiansToDegrees(Math.Asin(Math.Max(-1, Math.Min(1, lookDirection.Y))));

        if (Math.Abs(lookDirection.Y) > 0.9999)
        {
            // Looking straight down or up: the heading is given by the up direction and bank is 0
            heading = lookDirection.Y < 0
                ? RadiansToDegrees(Math.Atan2(upDirection.X, -upDirection.Z))
                : RadiansToDegrees(Math.Atan2(-upDirection.X, upDirection.Z));
            bank = 0;
            return;
        }

        heading = RadiansToDegrees(Math.Atan2(lookDirection.X, -lookDirection.Z));

        // bank is the angle from the up direction without bank to the given up direction (around the look direction)
        CalculateCameraDirections(heading, attitude, 0, out _, out var unbankedUpDirection);

        var projectedUpDirection = upDirection - Vector3D.DotProduct(upDirection, lookDirection) * lookDirection;
        if (projectedUpDirection.LengthSquared < 1e-12)
        {
            bank = 0;
            return;
        }

        projectedUpDirection.Normalize();

        double cosBank = Vector3D.DotProduct(unbankedUpDirection, projectedUpDirection);
        double sinBank = Vector3D.DotProduct(Vector3D.CrossProduct(unbankedUpDirection, projectedUpDirection), lookDirection);

        bank = RadiansToDegrees(Math.Atan2(sinBank, cosBank));
    }

    /// <summary>
    /// Returns the angle normalized to the range (-180, 180].
    /// </summary>
    public static double NormalizeAngleTo180(double angle)
    {
        angle = NormalizeAngleTo360(angle);
        if (angle > 180)
            angle -= 360;

        return angle;
    }

    /// <summary>
    /// Returns the angle normalized to the range [0, 360).
    /// </summary>
    public static double NormalizeAngleTo360(double angle)
    {
        angle %= 360;
        if (angle < 0)
            angle += 360;

        return angle;
    }

    /// <summary>
    /// Returns the start angle changed by a multiple of 360 degrees so that the way from it to the target angle is the shortest (at most 180 degrees).
    /// </summary>
    public static double GetClosestPathStartAngle(double startAngle, double targetAngle)
    {
        return targetAngle + MathUtils.GetSignedAngleDiff(startAngle, targetAngle);
    }

    /// <summary>
    /// Returns the size on the screen (in pixels) of an object with the specified world size when it is shown by an orthographic camera with the specified width.
    /// </summary>
    public static Size GetOrthographicScreenSize(Size worldSize, double cameraWidth, Size viewportSize)
    {
        double scale = viewportSize.Width / cameraWidth;
        return new Size(worldSize.Width * scale, worldSize.Height * scale);
    }

    /// <summary>
    /// Returns the world size of an object that is shown by an orthographic camera with the specified width in the desired screen size (in pixels).
    /// </summary>
    public static Size GetOrthographicWorldSize(Size desiredScreenSize, double cameraWidth, Size viewportSize)
    {
        double scale = cameraWidth / viewportSize.Width;
        return new Size(desiredScreenSize.Width * scale, desiredScreenSize.Height * scale);
    }

    /// <summary>
    /// Returns the size on the screen (in pixels) of an object with the specified world size at the specified distance from a perspective camera with the specified (horizontal) field of view.
    /// </summary>
    public static Size GetPerspectiveScreenSize(Size worldSize, double distance, double fieldOfView, Size viewportSize)
    {
        double visibleWorldWidth = 2 * distance * Math.Tan(DegreesToRadians(fieldOfView) / 2);
        double scale = viewportSize.Width / visibleWorldWidth;

        return new Size(Math.Abs(worldSize.Width * scale), Math.Abs(worldSize.Height * scale));
    }

    /// <summary>
    /// Returns the world size of an object at the specified distance from a perspective camera that is shown in the desired screen size (in pixels).
    /// </summary>
    public static Size GetPerspectiveWorldSize(Size desiredScreenSize, double distance, double fieldOfView, Size viewportSize)
    {
        double visibleWorldWidth = 2 * distance * Math.Tan(DegreesToRadians(fieldOfView) / 2);
        double scale = visibleWorldWidth / viewportSize.Width;

        return new Size(Math.Abs(desiredScreenSize.Width * scale), Math.Abs(desiredScreenSize.Height * scale));
    }

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    private static double RadiansToDegrees(double radians) => radians * 180.0 / Math.PI;
}
