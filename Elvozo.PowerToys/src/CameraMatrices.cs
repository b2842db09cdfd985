using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;

/// <summary>
/// CameraMatrices calculates the view, projection and world to screen matrices of WPF cameras and a few projections that use them.
/// When a matrix cannot be calculated, Constants.ZeroMatrix is returned.
/// </summary>
internal static class CameraMatrices
{
    /// <summary>
    /// Returns the view matrix of a WPF camera (including the camera's Transform).
    /// </summary>
    public static Matrix3D GetViewMatrix(Camera camera)
    {
        Matrix3D viewMatrix;

        var projectionCamera = camera as ProjectionCamera;
        if (projectionCamera != null)
        {
            GetViewMatrix(projectionCamera.LookDirection, projectionCamera.UpDirection, projectionCamera.Position, out viewMatrix);
        }
        else
        {
            var matrixCamera = camera as MatrixCamera;
            if (matrixCamera == null)
                return Constants.ZeroMatrix;

            viewMatrix = matrixCamera.ViewMatrix;
        }

        if (camera.Transform != null && !camera.Transform.Value.IsIdentity)
        {
            var cameraTransform = camera.Transform.Value;
            if (cameraTransform.HasInverse)
            {
                cameraTransform.Invert();
                viewMatrix = cameraTransform * viewMatrix;
            }
        }

        return viewMatrix;
    }

    /// <summary>
    /// Calculates the (right handed) view matrix from the look direction, up direction and camera position.
    /// </summary>
    public static void GetViewMatrix(Vector3D lookDirection, Vector3D upDirection, Point3D position, out Matrix3D viewMatrix)
    {
        var zAxis = -lookDirection;
        zAxis.Normalize();

        var xAxis = Vector3D.CrossProduct(upDirection, zAxis);
        xAxis.Normalize();

        var yAxis = Vector3D.CrossProduct(zAxis, xAxis);

        var positionVector = (Vector3D)position;

        viewMatrix = new Matrix3D(xAxis.X, yAxis.X, zAxis.X, 0,
                                  xAxis.Y, yAxis.Y, zAxis.Y, 0,
                                  xAxis.Z, yAxis.Z, zAxis.Z, 0,
                                  -Vector3D.DotProduct(xAxis, positionVector), -Vector3D.DotProduct(yAxis, positionVector), -Vector3D.DotProduct(zAxis, positionVector), 1);
    }

    /// <summary>
    /// Returns the projection matrix of a WPF camera for the specified aspect ratio (width / height).
    /// </summary>
    public static Matrix3D GetProjectionMatrix(Camera camera, double aspectRatio)
    {
        var perspectiveCamera = camera as PerspectiveCamera;
        if (perspectiveCamera != null)
        {
            double zNear = perspectiveCamera.NearPlaneDistance;
            double zFar = perspectiveCamera.FarPlaneDistance;
            double xScale = 1.0 / Math.Tan(Math.PI * perspectiveCamera.FieldOfView / 360.0);
            double yScale = aspectRatio * xScale;
            double m33 = double.IsPositiveInfinity(zFar) ? -1 : zFar / (zNear - zFar);
            double m43 = zNear * m33;

            return new Matrix3D(xScale, 0, 0, 0,
                                0, yScale, 0, 0,
                                0, 0, m33, -1,
                                0, 0, m43, 0);
        }

        var orthographicCamera = camera as OrthographicCamera;
        if (orthographicCamera != null)
        {
            double width = orthographicCamera.Width;
            double height = width / aspectRatio;
            double zNear = orthographicCamera.NearPlaneDistance;
            double zFar = orthographicCamera.FarPlaneDistance;
            double m33 = 1 / (zNear - zFar);
            double m43 = zNear * m33;

            return new Matrix3D(2 / width, 0, 0, 0,
                                0, 2 / height, 0, 0,
                                0, 0, m33, 0,
                                0, 0, m43, 1);
        }

        var matrixCamera = camera as MatrixCamera;
        if (matrixCamera != null)
            return matrixCamera.ProjectionMatrix;

        return Constants.ZeroMatrix;
    }

    /// <summary>
    /// Returns the matrix that transforms world positions into the pixel positions of a viewport with the specified size.
    /// </summary>
    public static Matrix3D GetWorldToScreenMatrix(Camera camera, Size viewportSize)
    {
        if (camera == null || viewportSize.IsEmpty || viewportSize.Width <= 0 || viewportSize.Height <= 0)
            return Constants.ZeroMatrix;

        var viewMatrix = GetViewMatrix(camera);
        var projectionMatrix = GetProjectionMatrix(camera, viewportSize.Width / viewportSize.Height);

        if (viewMatrix == Constants.ZeroMatrix || projectionMatrix == Constants.ZeroMatrix)
            return Constants.ZeroMatrix;

        // from normalized device coordinates (-1..1, y up) to pixels (y down)
        double halfWidth = viewportSize.Width / 2;
        double halfHeight = viewportSize.Height / 2;
        var viewportMatrix = new Matrix3D(halfWidth, 0, 0, 0,
                                          0, -halfHeight, 0, 0,
                                          0, 0, 1, 0,
                                          halfWidth, halfHeight, 0, 1);

        return viewMatrix * projectionMatrix * viewportMatrix;
    }

    /// <summary>
    /// Returns the matrix that transforms world positions into the pixel positions of the Viewport3D.
    /// </summary>
    public static Matrix3D GetWorldToScreenMatrix(Viewport3D viewport3D)
    {
        if (viewport3D == null)
            return Constants.ZeroMatrix;

        return GetWorldToScreenMatrix(viewport3D.Camera, ViewportMath.GetElementSize(viewport3D));
    }

    /// <summary>
    /// Returns the matrix that transforms positions of the visual (including the transformations of the visual and its parents) into the pixel positions of its Viewport3D.
    /// </summary>
    public static Matrix3D GetWorldToScreenMatrix(Visual3D visual3D)
    {
        if (visual3D == null)
            return Constants.ZeroMatrix;

        var totalTransform = Matrix3D.Identity;

        DependencyObject current = visual3D;
        while (current is Visual3D currentVisual3D)
        {
            var transform = currentVisual3D.Transform;
            if (transform != null)
                totalTransform = totalTransform * transform.Value;

            current = VisualTreeHelper.GetParent(current);
        }

        var viewport3DVisual = current as Viewport3DVisual;
        if (viewport3DVisual == null)
            return Constants.ZeroMatrix;

        var viewport3D = VisualTreeHelper.GetParent(viewport3DVisual) as Viewport3D;

        var worldToScreenMatrix = viewport3D != null
            ? GetWorldToScreenMatrix(viewport3D)
            : GetWorldToScreenMatrix(viewport3DVisual.Camera, viewport3DVisual.Viewport.Size);

        if (worldToScreenMatrix == Constants.ZeroMatrix)
            return Constants.ZeroMatrix;

        return totalTransform * worldToScreenMatrix;
    }

    /// <summary>
    /// Gets the rotation quaternion of a rotation matrix read as column vectors: for a view matrix this is the camera's orientation (it rotates (0, 0, -1) into the look direction).
    /// </summary>
    public static void MatrixToQuaternion(ref Matrix3D matrix, out Quaternion quaternion)
    {
        double trace = matrix.M11 + matrix.M22 + matrix.M33;
        double x, y, z, w;

        if (trace > 0)
        {
            double s = Math.Sqrt(trace + 1.0) * 2;
            w = 0.25 * s;
            x = (matrix.M32 - matrix.M23) / s;
            y = (matrix.M13 - matrix.M31) / s;
            z = (matrix.M21 - matrix.M12) / s;
        }
        else if (matrix.M11 > matrix.M22 && matrix.M11 > matrix.M33)
        {
            double s = Math.Sqrt(1.0 + matrix.M11 - matrix.M22 - matrix.M33) * 2;
            w = (matrix.M32 - matrix.M23) / s;
            x = 0.25 * s;
            y = (matrix.M21 + matrix.M12) / s;
            z = (matrix.M31 + matrix.M13) / s;
        }
        else if (matrix.M22 > matrix.M33)
        {
            double s = Math.Sqrt(1.0 + matrix.M22 - matrix.M11 - matrix.M33) * 2;
            w = (matrix.M13 - matrix.M31) / s;
            x = (matrix.M21 + matrix.M12) / s;
            y = 0.25 * s;
            z = (matrix.M32 + matrix.M23) / s;
        }
        else
        {
            double s = Math.Sqrt(1.0 + matrix.M33 - matrix.M11 - matrix.M22) * 2;
            w = (matrix.M21 - matrix.M12) / s;
            x = (matrix.M31 + matrix.M13) / s;
            y = (matrix.M32 + matrix.M23) / s;
            z = 0.25 * s;
        }

        quaternion = new Quaternion(x, y, z, w);
    }

    /// <summary>
    /// Finds the point on the first line (point1, direction1) that is closest to the second line (point2, direction2).
    /// Returns false when the lines are parallel.
    /// </summary>
    public static bool LineLineIntersection(Point3D point1, Vector3D direction1, Point3D point2, Vector3D direction2, out Point3D closestPointOnLine1)
    {
        var w0 = point1 - point2;
        double a = Vector3D.DotProduct(direction1, direction1);
        double b = Vector3D.DotProduct(direction1, direction2);
        double c = Vector3D.DotProduct(direction2, direction2);
        double d = Vector3D.DotProduct(direction1, w0);
        double e = Vector3D.DotProduct(direction2, w0);

        double denominator = a * c - b * b;
        if (Math.Abs(denominator) < 1e-12 * a * c)
        {
            closestPointOnLine1 = point1;
            return false;
        }

        double t = (b * e - c * d) / denominator;
        closestPointOnLine1 = point1 + t * direction1;

        return true;
    }

    /// <summary>
    /// Projects the point onto the 2D line that goes through linePoint in lineDirection.
    /// </summary>
    public static Point ProjectPointOntoLine(Point linePoint, Vector lineDirection, Point point)
    {
        double lengthSquared = lineDirection.LengthSquared;
        if (lengthSquared == 0)
            return linePoint;

        double t = Vector.Multiply(point - linePoint, lineDirection) / lengthSquared;
        return linePoint + t * lineDirection;
    }

    /// <summary>
    /// Returns true when the ray hits the plane (in the ray direction); intersectionPoint is set to the hit point.
    /// </summary>
    public static bool RayPlaneIntersection(Point3D rayOrigin, Vector3D rayDirection, Point3D pointOnPlane, Vector3D planeNormal, out Point3D intersectionPoint)
    {
        return Elvozo.Utilities.Plane.RayPlaneIntersection(rayOrigin, rayDirection, pointOnPlane, planeNormal, out intersectionPoint);
    }

    /// <summary>
    /// Returns the center of a rectangle with the specified size (in the plane of textDirection and upDirection)
    /// when position is at the rectangle point that positionType describes.
    /// </summary>
    public static Point3D ApplyPositionType(Point3D position, PositionTypes positionType, Vector3D textDirection, Vector3D upDirection, Size size)
    {
        double xOffset; // along textDirection
        if ((positionType & PositionTypes.Left) != 0)
            xOffset = size.Width / 2;
        else if ((positionType & PositionTypes.Right) != 0)
            xOffset = -size.Width / 2;
        else
            xOffset = 0;

        double yOffset; // along upDirection
        if ((positionType & PositionTypes.Top) != 0)
            yOffset = -size.Height / 2;
        else if ((positionType & PositionTypes.Bottom) != 0)
            yOffset = size.Height / 2;
        else
            yOffset = 0;

        return position + textDirection * xOffset + upDirection * yOffset;
    }
}
