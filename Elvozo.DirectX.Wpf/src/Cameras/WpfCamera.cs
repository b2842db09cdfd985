/*
 * Adapts a WPF Camera to the engine's camera interface by caching the view, projection and
 * view-projection matrices and the camera position, and rebuilding them lazily. The Camera and
 * AspectRatio setters and the WPF camera's Changed event only set a dirty flag and raise
 * CameraChanged. The rebuild happens on the next read of a matrix, the position, a plane distance
 * or the projection type, or on Update. UpdateMatrices takes the matrices from the toolkit helper.
 * For PerspectiveCamera and OrthographicCamera, UpdateProjection then replaces the projection with
 * one built from the plane distances and the aspect ratio.
 */
using System;
using System.Windows.Media.Media3D;
using SharpDX;

namespace Elvozo.DirectX.Cameras
{
    /// <summary>
    /// WpfCamera is a DXEngine camera that takes its view and projection from a WPF Camera
    /// (PerspectiveCamera, OrthographicCamera or MatrixCamera) and follows its changes.
    /// </summary>
    public class WpfCamera : ICamera
    {
        // WPF FarPlaneDistance is infinite by default; the projection needs a finite value
        private const float MaxFarPlaneDistance = 1.0e+6f;

        private System.Windows.Media.Media3D.Camera _camera;

        private float _aspectRatio;
        private float _nearPlaneDistance;
        private float _farPlaneDistance;
        private ProjectionType _projectionType;

        private Matrix _view;
        private Matrix _projection;
        private Matrix _viewProjection;
        private Vector3 _cameraPosition;

        /// <summary>
        /// Set by SetDirty and cleared by UpdateIfDirty just before a rebuild; it starts false, so
        /// the constructor's Camera assignment is what first sets it.
        /// </summary>
        private bool _isDirty;

        public DXScene ParentDXScene { get; set; }

        public SceneNode ParentSceneNode { get { return null; } }

        /// <summary>
        /// Gets or sets the WPF camera. Setting null stops following the previous camera.
        /// </summary>
        public System.Windows.Media.Media3D.Camera Camera
        {
            get { return _camera; }
            set
            {
                if (ReferenceEquals(_camera, value))
                    return;

                // A frozen Freezable cannot change, so no Changed handler is added to or removed
                // from it; checking IsFrozen on both sides keeps each subscribe paired with its
                // unsubscribe.
                if (_camera != null && !_camera.IsFrozen)
                    _camera.Changed -= OnWpfCameraChanged;

                _camera = value;

                if (_camera != null && !_camera.IsFrozen)
                    _camera.Changed += OnWpfCameraChanged;

                // Raises CameraChanged at once, but the matrices are rebuilt only when they are
                // next read.
                SetDirty();
            }
        }

        public ProjectionType ProjectionType
        {
            get
            {
                UpdateIfDirty();
                return _projectionType;
            }
        }

        public float AspectRatio
        {
            get { return _aspectRatio; }
            set
            {
                // Exact float comparison: setting an equal value neither marks the camera dirty
                // nor raises CameraChanged.
                if (_aspectRatio == value)
                    return;

                _aspectRatio = value;
                SetDirty();
            }
        }

        public float NearPlaneDistance
        {
            get
            {
                UpdateIfDirty();
                return _nearPlaneDistance;
            }
            set
            {
                // Applied straight to the projection without setting the dirty flag;
                // UpdateMatrices reads near and far from a ProjectionCamera again, so this value
                // holds only until the next rebuild.
                _nearPlaneDistance = value;
                UpdateProjection();
            }
        }

        public float FarPlaneDistance
        {
            get
            {
                UpdateIfDirty();
                return _farPlaneDistance;
            }
            set
            {
                // Same as NearPlaneDistance: it is overwritten from a ProjectionCamera on the next
                // rebuild.
                _farPlaneDistance = value;
                UpdateProjection();
            }
        }

        public Matrix View
        {
            get
            {
                UpdateIfDirty();
                return _view;
            }
        }

        public Matrix Projection
        {
            get
            {
                UpdateIfDirty();
                return _projection;
            }
        }

        public event EventHandler CameraChanged;

        public WpfCamera(System.Windows.Media.Media3D.Camera camera, float aspectRatio)
        {
            // The aspect ratio is stored before Camera is assigned so the first rebuild uses it;
            // UpdateIfDirty then computes the matrices before the constructor returns.
            _aspectRatio = aspectRatio;
            Camera = camera;
            UpdateIfDirty();
        }

        public void Update(bool forceMatrixUpdate = false)
        {
            // Forcing sets the flag without raising CameraChanged, so the matrices are recomputed
            // from the current WPF camera without notifying subscribers.
            if (forceMatrixUpdate)
                _isDirty = true;

            UpdateIfDirty();
        }

        public Vector3 GetCameraPosition()
        {
            UpdateIfDirty();
            return _cameraPosition;
        }

        public Matrix GetViewProjection()
        {
            UpdateIfDirty();
            return _viewProjection;
        }

        public Matrix GetWorldViewProjection(ref Matrix world)
        {
            UpdateIfDirty();
            // SharpDX uses row vectors, so world is applied first, giving world * view *
            // projection.
            return world * _viewProjection;
        }

        private void OnWpfCameraChanged(object sender, EventArgs e)
        {
            SetDirty();
        }

        private void SetDirty()
        {
            _isDirty = true;
            CameraChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateIfDirty()
        {
            if (!_isDirty)
                return;

            _isDirty = false;
            UpdateMatrices();
        }

        private void UpdateMatrices()
        {
            var camera = _camera;

            // View matrix of the WPF camera (with its Transform) and the projection of a MatrixCamera from the toolkit's camera matrices
            Matrix3D viewMatrix3D, projectionMatrix3D;
            // A non-positive aspect ratio falls back to 1.0. The helper's matrices are used only
            // when it succeeds and the camera is a ProjectionCamera or MatrixCamera; otherwise
            // both matrices become identity.
            if (Elvozo.Cameras.BaseCamera.GetCameraMatrices(camera, _aspectRatio > 0 ? _aspectRatio : 1.0, out viewMatrix3D, out projectionMatrix3D) &&
                (camera is ProjectionCamera || camera is System.Windows.Media.Media3D.MatrixCamera))
            {
                _view = viewMatrix3D.ToMatrix();
                _projection = projectionMatrix3D.ToMatrix();
            }
            else
            {
                _view = Matrix.Identity;
                _projection = Matrix.Identity;
            }

            if (camera is ProjectionCamera projectionCamera)
            {
                _nearPlaneDistance = (float)projectionCamera.NearPlaneDistance;
                // An infinite WPF distance becomes MaxFarPlaneDistance so the projection built
                // from it stays finite.
                _farPlaneDistance = double.IsInfinity(projectionCamera.FarPlaneDistance) ? MaxFarPlaneDistance : (float)projectionCamera.FarPlaneDistance;
                _projectionType = camera is OrthographicCamera ? ProjectionType.Orthographic : ProjectionType.Perspective;
            }
            else if (camera is System.Windows.Media.Media3D.MatrixCamera)
            {
                // Only an M44 of exactly 1 is reported as Orthographic; any other value counts as
                // Perspective.
                _projectionType = _projection.M44 == 1 ? ProjectionType.Orthographic : ProjectionType.Perspective;
            }

            // Matrix is a struct, so inverting the copy leaves _view unchanged. The inverse is the
            // camera-to-world matrix, and its translation row (M41..M43) is the camera position.
            var inverseView = _view;
            inverseView.Invert();
            _cameraPosition = new Vector3(inverseView.M41, inverseView.M42, inverseView.M43);

            // A ProjectionCamera's projection is rebuilt from the plane distances read above; a
            // MatrixCamera keeps the helper's projection.
            if (camera is ProjectionCamera)
                UpdateProjection();
            else
                _viewProjection = _view * _projection;
        }

        private void UpdateProjection()
        {
            // Uses the same fallback to 1 as UpdateMatrices, so a zero or negative aspect ratio
            // never divides the field of view or the width.
            float aspectRatio = _aspectRatio > 0 ? _aspectRatio : 1.0f;

            if (_camera is PerspectiveCamera perspectiveCamera)
            {
                // WPF FieldOfView is the horizontal angle; SharpDX takes the vertical one
                float horizontalFov = MathUtil.DegreesToRadians((float)perspectiveCamera.FieldOfView);
                // For FieldOfView 60 and aspect 2: tan(30°) = 0.577, divided by 2 gives 0.289, and
                // atan of that is 16.1°, so the vertical angle is 32.2°.
                float verticalFov = 2.0f * (float)Math.Atan(Math.Tan(horizontalFov * 0.5f) / aspectRatio);

                _projection = Matrix.PerspectiveFovRH(verticalFov, aspectRatio, _nearPlaneDistance, _farPlaneDistance);
            }
            else if (_camera is OrthographicCamera orthographicCamera)
            {
                float width = (float)orthographicCamera.Width;
                // The height follows from the width and the aspect ratio: width 10 with aspect 2
                // gives a 10 by 5 view volume.
                _projection = Matrix.OrthoRH(width, width / aspectRatio, _nearPlaneDistance, _farPlaneDistance);
            }

            // For a MatrixCamera neither branch runs, so only the product is refreshed with the
            // existing projection.
            _viewProjection = _view * _projection;
        }
    }
}
