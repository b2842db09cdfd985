using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Elvozo.Cameras;

#pragma warning disable 1591

internal static class ViewportMath
{
    /// <summary>
    /// Gets the size of the element (ActualWidth / ActualHeight, then Width / Height and for Viewport3D also the size of its container).
    /// <para>
    /// This method returns Size.Empty if the size cannot be determined.
    /// </para>
    /// </summary>
    /// <param name="element">FrameworkElement</param>
    /// <returns>size of the element</returns>
    public static Size GetElementSize(FrameworkElement element)
    {
        if (element == null)
            return Size.Empty;

        double width = element.ActualWidth;
        if (width > 0)
            return new Size(width, element.ActualHeight);

        width = element.Width;
        double height = element.Height;
        if (width > 0 && height > 0)
            return new Size(width, height);

        if (element is Viewport3D)
        {
            var containerElement = DxViewportHelper.GetDxViewport((Viewport3D)element);
            if (containerElement != null)
            {
                width = containerElement.ActualWidth;
                if (width > 0)
                    return new Size(width, containerElement.ActualHeight);

                width = containerElement.Width;
                height = containerElement.Height;
                if (width > 0 && height > 0)
                    return new Size(width, height);
            }
        }

        return Size.Empty;
    }

    /// <summary>
    /// Gets the size of one screen pixel in world units (at the specified distance or at the camera distance).
    /// The returned value depends on the TargetViewport3D's width.
    /// <para>
    /// This method returns 0 if the value cannot be determined.
    /// </para>
    /// </summary>
    /// <param name="baseCamera">BaseCamera</param>
    /// <param name="distance">Optional distance from the camera. If distance is not specified, then the camera distance is used.</param>
    /// <returns>size of one pixel in world units</returns>
    public static double GetPixelScale(BaseCamera baseCamera, double? distance = null)
    {
        if (baseCamera == null || baseCamera.TargetViewport3D == null)
            return 0;

        double visibleWidth;
        var camera = baseCamera.TargetViewport3D.Camera as ProjectionCamera;
        Size viewport3DSize = GetElementSize(baseCamera.TargetViewport3D);

        double viewport3DWidth;
        if (viewport3DSize.IsEmpty)
            viewport3DWidth = 400;
        else
            viewport3DWidth = viewport3DSize.Width;

        if (camera is PerspectiveCamera)
        {
            var perspectiveCamera = (PerspectiveCamera)camera;

            var usedDistance = distance ?? GetCameraDistance(baseCamera);

            visibleWidth = Math.Tan(perspectiveCamera.FieldOfView / 360 * Math.PI) * 2 * usedDistance;
        }
        else if (camera is OrthographicCamera)
        {
            visibleWidth = baseCamera.CameraWidth;
        }
        else
        {
            visibleWidth = 0;
        }

        double pixelScale;
        if (visibleWidth > 0)
            pixelScale = visibleWidth / viewport3DWidth;
        else
            pixelScale = 0;

        return pixelScale;
    }

    /// <summary>
    /// GetCameraDistance returns the distance from target position or the distance of Viewport3D.Camera.Position from the coordinate origin.
    /// </summary>
    /// <param name="baseCamera">BaseCamera</param>
    /// <returns>distance from target position or Viewport3D.Camera.Position</returns>
    public static double GetCameraDistance(BaseCamera baseCamera)
    {
        double distance = 0;

        if (baseCamera is BaseTargetRect3DCamera)
        {
            distance = ((BaseTargetRect3DCamera)baseCamera).AbsoluteDistance;
        }
        else if (baseCamera is BaseTargetPositionCamera)
        {
            distance = ((BaseTargetPositionCamera)baseCamera).Distance;
        }
        else if (baseCamera.TargetViewport3D != null)
        {
            // fall back to distance between camera.Position and (0, 0, 0)
            var camera = baseCamera.TargetViewport3D.Camera as ProjectionCamera;
            if (camera != null)
            {
                var position = camera.Position;
                distance = Math.Sqrt(position.X * position.X + position.Y * position.Y + position.Z * position.Z);
            }
        }

        return distance;
    }

    /// <summary>
    /// Gets the vector that is defined in camera's right, up and look directions
    /// </summary>
    /// <param name="a">distance in camera's right direction</param>
    /// <param name="b">distance in camera's up direction</param>
    /// <param name="c">distance in camera's look direction</param>
    /// <param name="camera">ProjectionCamera</param>
    /// <returns>Direction vector</returns>
    public static Vector3D GetTranslationVector(double a, double b, double c, ProjectionCamera camera)
    {
        if (camera == null)
            return new Vector3D(a, b, c);


        var retVector = new Vector3D(0, 0, 0);

        if (a != 0)
        {
            var rightDirection = Vector3D.CrossProduct(camera.LookDirection, camera.UpDirection);
            rightDirection.Normalize();
            retVector = retVector + rightDirection * a;
        }


        if (b != 0)
        {
            var upDirection = camera.UpDirection;
            upDirection.Normalize();
            retVector = retVector + upDirection * b;
        }

        if (c != 0)
        {
            var lookDirection = camera.LookDirection;
            lookDirection.Normalize();
            retVector = retVector + lookDirection * c;
        }

        return retVector;
    }

    /// <summary>
    /// Gets a vector that is oriented by the camera's right and look directions but is projected to the X-Z plane
    /// </summary>
    /// <param name="a">distance in camera's right direction</param>
    /// <param name="b">distance in camera's look direction</param>
    /// <param name="camera">ProjectionCamera</param>
    /// <returns>Direction vector</returns>
    public static Vector3D GetHorizontalMoveVector(double a, double b, ProjectionCamera camera)
    {
        if (camera == null)
            return new Vector3D(a, 0, b);


        var retVector = new Vector3D(0, 0, 0);

        Vector3D lookDirection = camera.LookDirection;

        if (a != 0)
        {
            Vector3D upDirection;
            if (camera.UpDirection.Y > 0)
                upDirection = new Vector3D(0, 1, 0);
            else
                upDirection = new Vector3D(0, -1, 0);

            var rightDirection = Vector3D.CrossProduct(new Vector3D(lookDirection.X, 0, lookDirection.Z), upDirection);
            rightDirection.Normalize();
            retVector = retVector + rightDirection * a;
        }

        if (b != 0)
        {
            Vector3D perpendicularLook = new Vector3D(lookDirection.X, 0, lookDirection.Z);
            perpendicularLook.Normalize();

            if ((lookDirection.Y < 0 && camera.UpDirection.Y > 0) ||
                lookDirection.Y > 0 && camera.UpDirection.Y < 0)
                retVector = retVector + perpendicularLook * b;
            else
                retVector = retVector - perpendicularLook * b;
        }

        return retVector;
    }
}
