using System;
using Elvozo.DirectX.Cameras;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ICamera defines the view and projection that are used to render a DXScene.
    /// </summary>
    public interface ICamera
    {
        /// <summary>
        /// Gets or sets the DXScene that uses this camera.
        /// </summary>
        DXScene ParentDXScene { get; set; }

        /// <summary>
        /// Gets the SceneNode that this camera is attached to (or null).
        /// </summary>
        SceneNode ParentSceneNode { get; }

        /// <summary>
        /// Gets the type of the projection (perspective or orthographic).
        /// </summary>
        ProjectionType ProjectionType { get; }

        /// <summary>
        /// Gets or sets the aspect ratio (width / height).
        /// </summary>
        float AspectRatio { get; set; }

        /// <summary>
        /// Gets or sets the near plane distance.
        /// </summary>
        float NearPlaneDistance { get; set; }

        /// <summary>
        /// Gets or sets the far plane distance.
        /// </summary>
        float FarPlaneDistance { get; set; }

        /// <summary>
        /// Gets the view matrix.
        /// </summary>
        Matrix View { get; }

        /// <summary>
        /// Gets the projection matrix.
        /// </summary>
        Matrix Projection { get; }

        /// <summary>
        /// Occurs when the camera is changed.
        /// </summary>
        event EventHandler CameraChanged;

        /// <summary>
        /// Updates the View and Projection matrices.
        /// </summary>
        void Update(bool forceMatrixUpdate = false);

        /// <summary>
        /// Returns the position of the camera.
        /// </summary>
        Vector3 GetCameraPosition();

        /// <summary>
        /// Returns View * Projection matrix.
        /// </summary>
        Matrix GetViewProjection();

        /// <summary>
        /// Returns World * View * Projection matrix.
        /// </summary>
        Matrix GetWorldViewProjection(ref Matrix world);
    }
}
