using System;
using System.Diagnostics.Contracts;
using System.Linq;

using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Elvozo.DirectX.Cameras
{
	/// <summary>
	/// MatrixCamera directly sets ViewMatrix and ProjectionMatrix.
	/// </summary>
	/// <remarks>
	/// DXSceneDeviceContext.SetCamera contatins a lot of handling for different situations used by Elvozo.PowerToys.Controls.Camera.
	/// If you want to have a better control over what cameras are used for than you can use MatrixCamera.
	/// <para>MatrixCamera is set via:</para>
	/// <example>
	/// Camera = new Elvozo.DirectX.Cameras.MatrixCamera
	/// {
	///		View = myViewMatrix,
	///		Projection = myProjectionMatrix
	///	};
	/// </example>
	/// </remarks>
	public class MatrixCamera : ICamera
	{
		/// <summary>
		/// Cached View * Projection product. It is valid only while _matricesAreValid is true, and
		/// the View and Projection setters clear that flag.
		/// </summary>
		private Matrix _viewProjectionMatrix;

		/// <summary>
		/// These two flags are cleared independently. A new projection leaves the cached camera
		/// position valid, because the position depends only on the view matrix.
		/// </summary>
		private bool _matricesAreValid;
		private bool _cameraPositionIsValid;
		private Vector3 _cameraPosition;

		private DXScene _parentDXScene;

		private SceneNode _parentSceneNode;

		private Matrix _viewMatrix;
		private Matrix _projectionMatrix;

		private float _aspectRatio; // Positive - of width/height of viewport
		private ProjectionType _projectionType;
		private float _nearPlaneDistance; // Near plane distance
		private float _farPlaneDistance; // Far plane distance

		/// <summary>
		/// ParentDXScene property specifies the DXScene that this camera is currently in use.
		/// </summary>
		/// <remarks>
		/// DXScene is automatically set when the camera is set as current camera via the DXView. For example:
		/// <para>dxView.Camera = myCamera</para>
		/// <para>When camera is set to DXView, then the DXView adds the camera to its underlying DXScene via a SceneRootNode object.</para>
		/// The ParentDXScene can then be get from the ParentSceneNode - it is the DXScene that contans the SceneRootNode.
		/// </remarks>
		public DXScene ParentDXScene
		{
			get { return _parentDXScene; }
			set { _parentDXScene = value; }
		}

		/// <summary>
		/// GetParentSceneNode property returns the SceneRootNode that contains this camera.
		/// </summary>
		/// <remarks>
		/// When camera is added to DXScene or DXView (or any other viewer) than this property is set to the instance of SceneNode,
		/// typically to the object of SceneRootNode.
		/// </remarks>
		public SceneNode ParentSceneNode
		{
			get { return _parentSceneNode; }
			set { _parentSceneNode = value; }
		}

		/// <summary>
		/// GetViewMatrix method returns the view matrix for the camera.
		/// </summary>
		/// <remarks>
		/// View matrix defines the camera position and orintation.
		/// </remarks>
		public Matrix View
		{
			get
			{
				return _viewMatrix;
			}
			set
			{
				_viewMatrix = value;

				// A new view invalidates both caches, since the camera position is read from the
				// inverse of the view matrix.
				_matricesAreValid = false;
				_cameraPositionIsValid = false;

				// Raised only after the field and flags are updated, so handlers read the new
				// matrix through the getters.
				OnCameraChanged();
			}
		}

		/// <summary>
		/// GetProjectionMatrix method returns the projection matrix for the camera.
		/// </summary>
		/// <remarks><para>
		/// View matrix defines the camera position and orintation.
		/// </para></remarks>
		public Matrix Projection
		{
			get
			{
				return _projectionMatrix;
			}
			set
			{
				_projectionMatrix = value;

				// The camera position does not depend on the projection, so only the product cache
				// is cleared here.
				_matricesAreValid = false;

				OnCameraChanged();
			}
		}

		/// <summary>
		/// GetAspectRatio method returns the aspect ratio. 
		/// The aspect ratio ia used to calculate the projection matrix.
		/// </summary>
		public float AspectRatio
		{
			get { return _aspectRatio; }
			set { _aspectRatio = value; }
		}

		/// <summary>
		/// GetProjectionType method returns the projection type.
		/// Currently perspective or orthographic projection types are supported.
		/// </summary>
		public ProjectionType ProjectionType
		{
			get { return _projectionType; }
			set { _projectionType = value; }
		}

		/// <summary>
		/// GetNearPlaneDistance method returns the near plane distance.
		/// It is used to calculate the projection matrix.
		/// </summary>
		public float NearPlaneDistance
		{
			get { return _nearPlaneDistance; }
			set { _nearPlaneDistance = value; }
		}

		/// <summary>
		/// GetFarPlaneDistance method returns the far plane distance.
		/// It is used to calculate the projection matrix.
		/// </summary>
		public float FarPlaneDistance
		{
			get { return _farPlaneDistance; }
			set { _farPlaneDistance = value; }
		}


		/// <summary>
		/// CameraChanged event is raised when some settings (position, projection, aspect ratio) of the camera has been changed.
		/// </summary>
		public event EventHandler CameraChanged;


		public MatrixCamera()
		{
		}

		/// <summary>
		/// Does not raise CameraChanged. Both caches start invalid and are built on first use.
		/// </summary>
		public MatrixCamera(Matrix view, Matrix projection) : this()
		{
			_viewMatrix = view;
			_projectionMatrix = projection;

			_cameraPositionIsValid = false;
			_matricesAreValid = false;
		}

		/// <summary>
		/// Update method is called on each Update of the scene.
		/// </summary>
		/// <param name="forceMatrixUpdate">if set to true then we need to manually update associated matrices - ViewMatrix and ProjectionMatrix</param>
		public void Update(bool forceMatrixUpdate = false)
		{
		}

		/// <summary>
		/// GetCameraPosition method returns the position of camera.
		/// </summary>
		/// <returns>Vector3F representing the position of camera in 3D world coordinate system.</returns>
		public Vector3 GetCameraPosition()
		{
			// The inverse is computed lazily and only once per view change.
			if (_cameraPositionIsValid == false)
			{
				var tempViewMatrix = _viewMatrix;

				// The inverse of the view matrix maps camera space to world space. With SharpDX
				// row vectors, its translation row M41..M43 is the camera origin in world space.
				// For example, a view that translates by (0, 0, -10) inverts to a translation of
				// (0, 0, 10).
				tempViewMatrix.Invert();
				_cameraPosition = new Vector3(tempViewMatrix.M41, tempViewMatrix.M42, tempViewMatrix.M43);

				_cameraPositionIsValid = true;
			}

			return _cameraPosition;
		}

		/// <summary>
		/// SetCameraPosition method allows changing the position of camera without calling an expensive Invert() methods.
		/// </summary>
		/// <param name="cameraPosition"></param>
		public void SetCameraPosition(Vector3 cameraPosition)
		{
			_cameraPosition = cameraPosition;
			// The given position is returned until View or SetViewMatrix clears the flag again.
			_cameraPositionIsValid = true; // this means that the ViewMatrix does not match the _cameraPosition
		}

		/// <summary>
		/// GetViewProjection method returns the resulting transformation matrix that transforms coordinates to projection space.
		/// </summary>
		/// <returns>Projection Camera Matrix</returns>
		public Matrix GetViewProjection()
		{
			if (_matricesAreValid == false)
			{
				// Row-vector order: view is applied first, then projection.
				_viewProjectionMatrix = _viewMatrix * _projectionMatrix;
				_matricesAreValid = true;
			}

			return _viewProjectionMatrix;
		}

		/// <summary>
		/// GetWorldViewProjection method returns the resulting transformation matrix that transforms world coordinates to projection space.
		/// </summary>
		/// <remarks>
		/// <para>You can use this method when you want to directly transform object from world coordinates to projection coordinates.
		/// You should usually set this matrix directly to the shaders constant buffer of the shader that just transforms the object without changing the world coordinates.</para>
		/// 
		/// <para>For example, this is is used in the staring example of the <see cref="DXScene"/>:
		/// <example>
		/// // Create effect and update default constant buffer with worldViewProjection
		///		basicPostColorsEffect = new Effects.BasicPostColorsEffect(Device5);
		///		basicPostColorsEffect.UpdateCameraMatrix(Scene.Camera.GetWorldViewProjection(worldMatrix));
		/// </example>
		/// </para>
		/// </remarks>
		/// <returns>Projection Camera Matrix</returns>
		public Matrix GetWorldViewProjection(ref Matrix world)
		{
			if (_matricesAreValid == false)
			{
				_viewProjectionMatrix = _viewMatrix * _projectionMatrix;
				_matricesAreValid = true;
			}

			// World is applied before view and projection, giving world * view * projection.
			return world * _viewProjectionMatrix;
		}


		/// <summary>
		/// Method that can be ued by inheriting classes to directly set view matrix
		/// </summary>
		/// <param name="viewMatrix"></param>
		protected void SetViewMatrix(ref Matrix viewMatrix)
		{
			// Unlike the View setter, this does not raise CameraChanged. A derived class calls
			// OnCameraChanged itself when listeners must be told.
			_viewMatrix = viewMatrix;

			_matricesAreValid = false;
			_cameraPositionIsValid = false;
		}

		/// <summary>
		/// Method that can be ued by inheriting classes to directly set projection matrix
		/// </summary>
		/// <param name="projectionMatrix"></param>
		protected void SetProjectionMatrix(ref Matrix projectionMatrix)
		{
			_projectionMatrix = projectionMatrix;
			_matricesAreValid = false;
		}

		/// <summary>
		/// Handlers receive null EventArgs, so they must not read from e.
		/// </summary>
		protected void OnCameraChanged()
		{
			if (CameraChanged != null)
				CameraChanged(this, null);
		}
	}
}
