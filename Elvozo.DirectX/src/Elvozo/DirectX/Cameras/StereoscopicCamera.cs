using System;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D11;

namespace Elvozo.DirectX.Cameras
{
	/// <summary>
	/// StereoscopicCamera transofrms an existing camera to a camera with too projection matrices - one for each eye (camera lense).
	/// </summary>
	public class StereoscopicCamera : ICamera
	{
		/// <summary>
		/// isDirty means the eye matrices must be rebuilt from OriginalCamera. _matricesAreValid
		/// covers only the cached product.
		/// </summary>
		private bool isDirty;


		private bool _matricesAreValid;
		private Vector3 _cameraPosition;
		private Matrix _viewProjectionMatrix;

		private Matrix _viewMatrix;
		private Matrix _projectionMatrix;

		private Eye _currentEye;
		private float _eyeSeparation;
		private float _parallax;
		private bool _invertLeftRightView;

		/// <summary>
		/// Settings shared by both eyes are read from and written to OriginalCamera.
		/// </summary>
		public ICamera OriginalCamera { get; private set; }

		public DXScene ParentDXScene 
		{
			get { return OriginalCamera.ParentDXScene; }
			set { OriginalCamera.ParentDXScene = value; }
		}
		public SceneNode ParentSceneNode { get { return OriginalCamera.ParentSceneNode; } }
		public ProjectionType ProjectionType { get { return OriginalCamera.ProjectionType; } }

		public float AspectRatio
		{
			get { return OriginalCamera.AspectRatio; }
			set
			{
				OriginalCamera.AspectRatio = value;
				// Only changes made through this wrapper set isDirty. Changes made directly on
				// OriginalCamera need Update(true) before they are picked up.
				isDirty = true;
			}
		}

		public float NearPlaneDistance
		{
			get { return OriginalCamera.NearPlaneDistance; }
			set 
			{
				OriginalCamera.NearPlaneDistance = value;
				isDirty = true;
			}
		}

		public float FarPlaneDistance
		{
			get { return OriginalCamera.FarPlaneDistance; }
			set
			{
				OriginalCamera.FarPlaneDistance = value;
				isDirty = true;
			}
		}
		

		/// <summary>
		/// View and Projection return the last computed values without refreshing. Call Update or
		/// one of the Get methods first.
		/// </summary>
		public Matrix View 
		{
			get { return _viewMatrix; }
		}

		public Matrix Projection
		{
			get { return _projectionMatrix; }
		}

		/// <summary>
		/// Gets or sets value that determines which eye is currently used for rendering
		/// </summary>
		public Eye CurrentEye 
		{
			get { return _currentEye; }
			set
			{
				// Assigning the same eye again skips recomputation. Alternating eyes still
				// rebuilds the matrices on every switch.
				if (_currentEye == value)
					return;

				_currentEye = value;
				isDirty = true;
			}
		}

		public float EyeSeparation 
		{
			get { return _eyeSeparation; }
			set
			{
				_eyeSeparation = value;
				isDirty = true;
			}
		}

		public float Parallax 
		{
			get { return _parallax; }
			set
			{
				_parallax = value;
				isDirty = true;
			}
		}

		/// <summary>
		/// When set to true, SteroscopicCamera inverts left-right view.
		/// </summary>
		/// <remarks>
		/// Some systems and some user feel more comfortable with swaping of left and right eye view. 
		/// <para>
		/// This can be done by setting this property to true.
		/// </para>
		/// </remarks>
		public bool InvertLeftRightView
		{
			get { return _invertLeftRightView; }
			set
			{
				_invertLeftRightView = value;
				isDirty = true;
			}
		}

		/// <summary>
		/// Handlers are attached to OriginalCamera, so they fire for its changes only, not for eye,
		/// separation or parallax changes.
		/// </summary>
		public event EventHandler CameraChanged
		{
			add { OriginalCamera.CameraChanged += value; }
			remove { OriginalCamera.CameraChanged -= value; }
		}



		/// <summary>
		/// Initializes a new instance of the StereoscopicCamera class
		/// </summary>
		/// <param name="originalCamera">original camera</param>
		public StereoscopicCamera(ICamera originalCamera)
		{
			if (originalCamera == null)
				throw new ArgumentNullException("originalCamera");

			OriginalCamera = originalCamera;
			// Set so that the first Get call builds the eye matrices.
			isDirty = true;

			_matricesAreValid = false;
		}

		public Vector3 GetCameraPosition()
		{
			if (isDirty)
				Update();

			return _cameraPosition;
		}

		public Matrix GetViewProjection()
		{
			if (isDirty)
				Update();

			if (_matricesAreValid == false)
			{
				_viewProjectionMatrix = _viewMatrix * _projectionMatrix;
				_matricesAreValid = true;
			}

			return _viewProjectionMatrix;
		}

		public Matrix GetWorldViewProjection(ref Matrix world)
		{
			if (isDirty)
				Update();

			if (_matricesAreValid == false)
			{
				_viewProjectionMatrix = _viewMatrix * _projectionMatrix;
				_matricesAreValid = true;
			}

			return world * _viewProjectionMatrix;
		}

		public void Update(bool forceMatrixUpdate = false)
		{
			// forceMatrixUpdate rebuilds even when nothing was set through this wrapper.
			if (isDirty ||forceMatrixUpdate)
				UpdateCalculatedValues();
		}

		private void UpdateCalculatedValues()
		{
			// Get view and projection matrices
			OriginalCamera.Update();

			// A camera that does not implement ILeftRightHandedCoordinateSystem is treated as
			// left-handed.
			bool isRightHandedCoordinateSystem;
			if (OriginalCamera is ILeftRightHandedCoordinateSystem)
				isRightHandedCoordinateSystem = ((ILeftRightHandedCoordinateSystem)OriginalCamera).IsRightHandedCoordinateSystem;
			else
				isRightHandedCoordinateSystem = false;

			_projectionMatrix = OriginalCamera.Projection;

			var camViewInverted = OriginalCamera.View;
			// Rows of the inverted view: M1x is the right axis, M2x is up, M3x is the forward
			// axis, and M4x is the camera position.
			camViewInverted.Invert();

			var camRight = new Vector3(camViewInverted.M11, camViewInverted.M12, camViewInverted.M13);
			camRight.Normalize();

			var camUp = new Vector3(camViewInverted.M21, camViewInverted.M22, camViewInverted.M23);
			camUp.Normalize();

			Vector3 camLookAhead;
			// A right-handed view looks down its negative Z axis, so the third row is negated to
			// get the viewing direction.
			if (isRightHandedCoordinateSystem)
				camLookAhead = new Vector3(-camViewInverted.M31, -camViewInverted.M32, -camViewInverted.M33);
			else
				camLookAhead = new Vector3(camViewInverted.M31, camViewInverted.M32, camViewInverted.M33);
			
			camLookAhead.Normalize();

			var camPos = new Vector3(camViewInverted.M41, camViewInverted.M42, camViewInverted.M43);

			// Calculate currents eye's view matrix

			var separationFactor = EyeSeparation * 0.5f;   // separationFactor is equal to eyeSepOver2 * 2 (where eyeSep/2 is "How far to the side each eye is from the center")

			// For example, EyeSeparation 0.06 gives offsets of +0.03 along the right axis for the
			// right eye and -0.03 for the left eye. The invert flag swaps these signs.
			if (InvertLeftRightView)            // this field is used to invert left-right eyes (some user like this and some an other, we noticed that this mainly deppeds on the projecdtor)
				separationFactor *= -1;

			if (CurrentEye == Eye.Left)
				separationFactor *= -1;         // left eye is on the left side of the camera, so we need to reverse direction

			_cameraPosition = camPos + (camRight * separationFactor);

			// To correctly transform from left to right eye,
			// the direction to look is on the same line (from the center)
			// that means that both eyes must have the same up and look directions.
			// If we simply have lookAtMatrix with different eye, but the same
			// upDirection and lookDirection, then each eye has the lookDirection at
			// each eyes new center. That cause an error when you move your head,
			// because the lookDirections diverge.
			// Therefore we manually take an extra lookAtDirection from the center,
			// so we don't rotate at each eye, but at the center so we get the same lookDirection
			// for each eye, and everything seems to converge at infinity.
			const float oneDegreeInRadian = (float)(Math.PI / 180);
			// Parallax is in degrees, and each eye turns its view direction about camUp by the
			// opposite angle. For example, Parallax 1 gives -0.01745 rad for the left eye and
			// +0.01745 rad for the right eye.
			if (MathUtil.IsZero(Parallax) == false)
			{
				float horizontalOffsetAngle = CurrentEye == Eye.Left ? -Parallax : Parallax;
				horizontalOffsetAngle *= oneDegreeInRadian;

				Matrix3x3 rotationMatrix = Matrix3x3.RotationAxis(camUp, horizontalOffsetAngle);
				camLookAhead = Vector3.Transform(camLookAhead, rotationMatrix);
			}

			if (isRightHandedCoordinateSystem)
				_viewMatrix = Matrix.LookAtRH(_cameraPosition, _cameraPosition + camLookAhead, camUp);
			else
				_viewMatrix = Matrix.LookAtLH(_cameraPosition, _cameraPosition + camLookAhead, camUp);



			// Clear isDirty flag and set _matricesAreValid to false so the _viewProjectionMatrix will be recalculated
			// in next call to GetWorldViewProjection
			isDirty = false;
			// The product is rebuilt from the new eye matrices on the next Get call.
			_matricesAreValid = false;
		}
	}
}
