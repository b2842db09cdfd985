using System.Diagnostics;

namespace Elvozo.Cameras;

/// <summary>
/// <b>FirstPersonCamera</b> moves a camera from a central point, just like a first person view.
/// </summary>
public class FirstPersonCamera : SphericalCamera, IMovableCamera
{
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	internal static readonly Point3D DefaultPosition = new Point3D(0, 0, 100); // Default Position value

	/// <summary>
	/// Gets or sets the position of the camera in 3D space.
	/// </summary>
	/// <remarks>
	/// This property can be used as a WPF binding source.
	/// </remarks>
	public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position",
		typeof(Point3D),
		typeof(FirstPersonCamera),
		new FrameworkPropertyMetadata(DefaultPosition, FrameworkPropertyMetadataOptions.AffectsRender, BaseCamera.CameraPropertyChanged));


	/// <summary>
	/// Default constructor
	/// </summary>
	public FirstPersonCamera()
	{
	}

	#region BaseCreateFrom
	/// <summary>
	/// BaseCreateFrom sets Position property based on position of originalCamera
	/// </summary>
	/// <param name="originalCamera">original camera that will be used to created new camera</param>
	protected override void BaseCreateFrom(Camera originalCamera)
	{
		base.BaseCreateFrom(originalCamera);

		Position = GetWPFCameraPosition(originalCamera);
	}
	#endregion

	#region UpdateCamera

	/// <summary>
	/// UpdateCamera sets Position and LookDirection of the camera.
	/// </summary>
	/// <param name="cameraToUpdate">camera whose settings will be updated</param>
	protected override void UpdateCamera(ProjectionCamera cameraToUpdate)
	{
		if (cameraToUpdate is null || cameraToUpdate.IsFrozen || !IsEnabled)
			return;

		BeginCameraUpdate();

		base.UpdateCamera(cameraToUpdate);

		var cameraPosition = Position + Offset;
		if (cameraToUpdate.Position != cameraPosition)
			cameraToUpdate.Position = cameraPosition;

		EndCameraUpdate();
	}
	#endregion

	#region GetInfoImageName
	internal override string GetInfoImageName()
	{
		return "FirstPersonCamera";
	}
	#endregion

	#region IsValid
	/// <summary>
	/// Returns true if all the properties on the camera object are valid; otherwise, false.
	/// </summary>
	/// <param name="checkAllProperties">
	/// True if you want to check that all parameters are valid or
	/// false to check only the minimum number of parameters that are required to have a valid camera.
	/// </param>
	/// <returns>true if all the properties on the camera object are valid</returns>
	public override bool IsValid(bool checkAllProperties = true)
	{
		var isValid = base.IsValid(checkAllProperties);

		if (isValid && checkAllProperties)
		{
			var cameraPosition = Position;

			isValid &= !double.IsNaN(cameraPosition.X)
					   && !double.IsNaN(cameraPosition.Y)
					   && !double.IsNaN(cameraPosition.Z);
		}

		return isValid;
	}
	#endregion

	#region MoveCamera
	#region MoveForward
	/// <summary>
	/// MoveForward moves the camera forward by the specified distance.
	/// </summary>
	/// <param name="distance">distance to move</param>
	public void MoveForward(double distance)
	{
		StrafeCamera(0, 0, distance);
	}
	#endregion

	#region MoveBackward
	/// <summary>
	/// MoveBackward moves the camera backward by the specified distance.
	/// </summary>
	/// <param name="distance">distance to move</param>
	public void MoveBackward(double distance)
	{
		StrafeCamera(0, 0, -distance);
	}
	#endregion

	#region MoveRight
	/// <summary>
	/// MoveRight moves the camera to the right by the specified distance.
	/// </summary>
	/// <param name="distance">distance to move</param>
	public void MoveRight(double distance)
	{
		StrafeCamera(distance, 0, 0);
	}
	#endregion

	#region MoveLeft
	/// <summary>
	/// MoveLeft moves the camera to the left by the specified distance.
	/// </summary>
	/// <param name="distance">distance to move</param>
	public void MoveLeft(double distance)
	{
		StrafeCamera(-distance, 0, 0);
	}
	#endregion

	#region MoveUp
	/// <summary>
	/// MoveUp moves the camera up by the specified distance.
	/// </summary>
	/// <param name="distance">distance to move</param>
	public void MoveUp(double distance)
	{
		StrafeCamera(0, distance, 0);
	}
	#endregion

	#region MoveDown
	/// <summary>
	/// MoveDown moves the camera down by the specified distance.
	/// </summary>
	/// <param name="distance">distance to move</param>
	public void MoveDown(double distance)
	{
		StrafeCamera(0, -distance, 0);
	}
	#endregion

	#region StrafeCamera
	/// <summary>
	/// StrafeCamera strafes the camera by the specified distance.
	/// This is the method that moves the camera forward, backward, to the left, to the right, up and down.
	/// <para>
	/// Imagine the camera as an airplane: moving the airplane toward the nose is a forward motion.
	/// Flying straight up in the sky will perform a vertical motion. Moving the airplane sideways will demonstrate a strafe motion.
	/// </para>
	/// </summary>
	/// <param name="dx">strafe x-axis translation</param>
	/// <param name="dy">strafe y-axis translation</param>
	/// <param name="dz">strafe z-axis translation</param>
	protected virtual void StrafeCamera(double dx, double dy, double dz)
	{
		// get the translation vector in world space and perform a translation by the specified amount
		var moveVector = ViewportMath.GetTranslationVector(dx, dy, dz, CurrentCamera);
		MoveCamera(moveVector);
	}

	/// <summary>
	/// MoveCamera offsets the camera so that it moves by the specified vector
	/// </summary>
	/// <param name="moveVector">vector to move by</param>
	public void MoveCamera( Vector3D moveVector)
	{
		Position += moveVector;
	}
	#endregion
	#endregion

	#region TurnTo methods
	/// <summary>
	/// Sets the camera's Heading and Attitude so that the camera will look in the specified direction.
	/// This method will take into account the current camera's UpDirection.
	/// </summary>
	/// <remarks>
	/// Note that this method changes the camera's Heading, Attitude and Bank properties but does not change the original LookDirection.
	/// </remarks>
	/// <param name="direction">A new look direction of the camera.</param>
	public void TurnTo(Vector3D direction)
	{
		TurnTo(direction, 0, null);
	}

	/// <summary>
	/// Sets the camera's Heading and Attitude so that the camera will look in specified direction.
	/// </summary>
	/// <remarks>
	/// Note that this method changes the camera's Heading, Attitude and Bank properties but does not change the original LookDirection.
	/// </remarks>
	/// <param name="direction">A new look direction of the camera.</param>
	/// <param name="animationDurationInMilliseconds">Duration of the turn animation in milliseconds. If 0 then camera angles are set immediately.</param>
	/// <param name="easingFunction">Easing function for the animation. Set to null to disable animation easing.</param>
	public void TurnTo(Vector3D direction, double animationDurationInMilliseconds, Func<double, double>? easingFunction)
	{
		double heading, attitude, bank;

		Vector3D upDirection = Elvozo.Common.Constants.UpVector;

		if (TargetViewport3D is not null)
		{
			var projectionCamera = TargetViewport3D.Camera as ProjectionCamera;
			if (projectionCamera is not null)
				upDirection = projectionCamera.UpDirection;
		}

		Elvozo.Utilities.CameraUtils.CalculateCameraAngles(direction, upDirection, out heading, out attitude, out bank);

		if (animationDurationInMilliseconds <= 0)
		{
			Heading = heading;
			Attitude = attitude;
		}
		else
		{
			if (AnimationController.IsAnimating)
				AnimationController.StopAnimation();

			if (IsRotating)
				StopRotation();

			NormalizeAngles(true);

			var cameraAnimationNode = new Elvozo.Animation.CameraAnimationNode(this);
			cameraAnimationNode.RotationTrack.Keys.Add(new Elvozo.Animation.CameraRotationKeyFrame(0, Heading, Attitude));
			cameraAnimationNode.RotationTrack.Keys.Add(new Elvozo.Animation.CameraRotationKeyFrame((AnimationController.FramesPerSecond * animationDurationInMilliseconds / 1000d), heading, attitude));

			cameraAnimationNode.RotationTrack.EasingFunction = easingFunction;

			AnimationController.AnimationNodes.Clear();
			AnimationController.AnimationNodes.Add(cameraAnimationNode);

			AnimationController.AutoRepeat = false;
			AnimationController.AutoReverse = false;
			AnimationController.AutoStopAnimation = true;

			AnimationController.StartAnimation(subscribeToRenderingEvent: true);
		}
	}

	/// <summary>
	/// Sets the camera's Heading and Attitude so that the camera will look to the specified position.
	/// </summary>
	/// <param name="position">position that the camera will look at</param>
	public void TurnTo(Point3D position)
	{
		var direction = position - (Position + Offset);
		TurnTo(direction);
	}

	/// <summary>
	/// Sets the camera's Heading and Attitude so that the camera will look to the specified position.
	/// </summary>
	/// <param name="position">position that the camera will look at</param>
	/// <param name="animationDurationInMilliseconds">Duration of the turn animation in milliseconds. If 0 then camera angles are set immediately.</param>
	/// <param name="easingFunction">Easing function for the animation. Set to null to disable animation easing.</param>
	public void TurnTo(Point3D position, double animationDurationInMilliseconds, Func<double, double>? easingFunction)
	{
		var direction = position - (Position + Offset);
		TurnTo(direction, animationDurationInMilliseconds, easingFunction);
	}
	#endregion

	#region Public properties
	/// <summary>
	/// Gets/sets the position of the camera. This is the center of rotation around which all the rotations will be performed.
	/// <para>
	/// This is also the center of spherical coordinate system.
	/// </para>
	/// </summary>
	public Point3D Position
	{
		get { return (Point3D)GetValue(PositionProperty); }
		set { SetValue(PositionProperty, value); }
	}
	#endregion
}
