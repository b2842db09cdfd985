/*
 * Drives a free camera from three key-frame tracks (camera position, target position and up
 * direction) in one of two modes chosen by AnimationType. Linear mode samples each track on its
 * own and writes only the camera properties whose track has keys. Spherical mode builds a snapshot
 * for each camera-position key once, holding orientation, target and distance. For each frame it
 * slerps the orientation, lerps target and distance, and places the camera that far back from the
 * target along the rotated view direction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Media.Media3D;

using Elvozo.Cameras;

namespace Elvozo.Animation
{
    public class FreeCameraAnimationNode : AnimationNodeBase
    {
        /// <summary>
        /// The first member, LinearInterpolation, is the default value of AnimationType until it is
        /// set.
        /// </summary>
        public enum FreeCameraAnimationTypes
        {
            LinearInterpolation,
            
            // CameraPositionTrack, TargetPositionTrack, and UpDirectionTrack all contian their positions and vectors
            SphericalInterpolation,
        }

        /// <summary>
        /// Snapshot of one camera-position key for spherical mode: the view orientation, the target
        /// at that frame, the camera-to-target distance and the key's own easing.
        /// </summary>
        private struct FrameState
        {
            public double Frame;
            public Quaternion Orientation;
            public Point3D TargetPosition;
            public double CameraDistance;
            public Func<double, double> Easing;

            public FrameState(double frameNumber, Quaternion rotation, Point3D targetPosition, double cameraDistance, Func<double, double> easingFunction)
            {
                Frame = frameNumber;
                Orientation = rotation;
                TargetPosition = targetPosition;
                CameraDistance = cameraDistance;
                Easing = easingFunction;
            }
        }

        /// <summary>
        /// Filled on the first spherical GoToFrame call and reused afterwards; nothing in this
        /// class clears it, so keys added or changed on the tracks later do not reach spherical
        /// mode.
        /// </summary>
        private List<FrameState> _sphereAnimationInfos;


        public override double FirstFrameNumber
        {
            // An empty track reports 0 as its first frame, so camera keys from 10 to 50 with an
            // empty target track give 0 here.
            get { return Math.Min(Math.Min(CameraPositionTrack.FirstFrame, TargetPositionTrack.FirstFrame), UpDirectionTrack.FirstFrame); }
        }

        public override double LastFrameNumber
        {
            get { return Math.Max(Math.Max(CameraPositionTrack.LastFrame, TargetPositionTrack.LastFrame), UpDirectionTrack.LastFrame); }
        }
        public Elvozo.Cameras.FreeCamera Camera { get; private set; }
        
        public Position3DTrack CameraPositionTrack { get; private set; }
        public Position3DTrack TargetPositionTrack { get; private set; }
        public Vector3DTrack   UpDirectionTrack { get; private set; }

        // SphericalInterpolation: rotation around a target point - only available for FreeCamera
        public FreeCameraAnimationTypes AnimationType { get; set; }

        public FreeCameraAnimationNode(Elvozo.Cameras.FreeCamera freeCamera)
        {
            if (freeCamera == null)
                throw new ArgumentNullException("freeCamera");

            this.Camera = freeCamera;

            this.CameraPositionTrack  = new Position3DTrack();
            this.TargetPositionTrack  = new Position3DTrack();
            this.UpDirectionTrack     = new Vector3DTrack();
        }

        /// <summary>
        /// Any AnimationType value other than the two named members leaves the camera untouched.
        /// </summary>
        public override void GoToFrame(double frameNumber)
        {
            if (AnimationType == FreeCameraAnimationTypes.LinearInterpolation)
            {
                GoToKeyFramesLinear(frameNumber);
            }
            else if (AnimationType == FreeCameraAnimationTypes.SphericalInterpolation)
            {
                GoToKeyFramesSphereInterpolate(frameNumber);
            }
        }

        private void GoToKeyFramesSphereInterpolate(double frameNumber)
        {
            // Only camera-position keys define the snapshots; target and up are sampled from their
            // tracks at each of those frames, falling back to the camera's current TargetPosition
            // and UpDirection when a track has no keys.
            if (_sphereAnimationInfos == null)
            {
                _sphereAnimationInfos = new List<FrameState>();

                for (var i = 0; i < CameraPositionTrack.Keys.Count; i++)
                {
                    var keyFrameNumber  = CameraPositionTrack.Keys[i].FrameNumber;
                    var cameraPosition  = CameraPositionTrack.Keys[i].Position;
                    var targetPosition  = (TargetPositionTrack.KeysCount > 0) ? TargetPositionTrack.GetPositionForFrame(keyFrameNumber) : Camera.TargetPosition;
                    var cameraUpVector  = (UpDirectionTrack.KeysCount > 0) ? UpDirectionTrack.GetVectorForFrame(keyFrameNumber) : Camera.UpDirection;

                    // The length is kept as the distance before the vector is normalized: a camera
                    // at (0, 0, 10) with the target at the origin gives distance 10 and direction
                    // (0, 0, -1).
                    var cameraToTargetVector = targetPosition - cameraPosition;
                    var cameraDistance = cameraToTargetVector.Length;
                    cameraToTargetVector /= cameraDistance;

                    Matrix3D rotMat;
                    // The view matrix built from the unit direction and up vector, with the origin
                    // as position, is turned into a quaternion so orientations can be slerped
                    // between keys.
                    CameraMatrices.GetViewMatrix(cameraToTargetVector, cameraUpVector, new Point3D(0, 0, 0), out rotMat);

                    Quaternion rotationQuat;
                    CameraMatrices.MatrixToQuaternion(ref rotMat, out rotationQuat)  ;

                    var sphereAnimationInfo = new FrameState(keyFrameNumber, rotationQuat, targetPosition, cameraDistance, CameraPositionTrack.Keys[i].EasingFunction);
                    _sphereAnimationInfos.Add(sphereAnimationInfo);
                }
            }

            // With no camera-position keys there is nothing to interpolate, and the camera is left
            // as it is.
            if (_sphereAnimationInfos.Count == 0)
                return;

            var lastFrame = _sphereAnimationInfos[_sphereAnimationInfos.Count - 1].Frame;

            FrameState info0;
            FrameState info1;
            double fractionWithStep;

            // Set to before first frame
            if (frameNumber <= _sphereAnimationInfos[0].Frame || _sphereAnimationInfos.Count == 1)
            {
                info0 = _sphereAnimationInfos[0];
                info1 = _sphereAnimationInfos[0];

                fractionWithStep = 0;
            }
            // Set to after last frame
            else if (frameNumber >= lastFrame)
            {
                int lastInfoIndex = _sphereAnimationInfos.Count - 1;

                info0 = _sphereAnimationInfos[lastInfoIndex];
                info1 = _sphereAnimationInfos[lastInfoIndex];

                fractionWithStep = 0;
            }
            else
            {
                // Interpolate framenumber using easing function - we want to move smoothly between SLERP moves!
                if (CameraPositionTrack.EasingFunction != null)
                {
                    // Track-level easing remaps the whole timeline: with the last key at 100 and
                    // QuadraticEaseInFunction, frame 50 becomes 0.5, then 0.25, then frame 25.
                    var fraction = frameNumber / lastFrame;
                    fraction = CameraPositionTrack.EasingFunction(fraction);

                    frameNumber = fraction * lastFrame;
                }

                // Finds the first snapshot after the remapped frame, so snapshots i - 1 and i
                // bracket it; the later snapshot's easing then reshapes the fraction.
                int i = 1;
                for (; i < _sphereAnimationInfos.Count; i++)
                {
                    if (_sphereAnimationInfos[i].Frame > frameNumber)
                        break;
                }

                info0 = _sphereAnimationInfos[i - 1];
                info1 = _sphereAnimationInfos[i];

                fractionWithStep = (frameNumber - _sphereAnimationInfos[i - 1].Frame) / (_sphereAnimationInfos[i].Frame - _sphereAnimationInfos[i - 1].Frame);

                Func<double, double> easingFunction = _sphereAnimationInfos[i].Easing; // if null then use linear movement

                if (easingFunction != null)
                    fractionWithStep = easingFunction(fractionWithStep);
            }

            Quaternion rotationQuaternion;
            // A fraction of 0 or below takes the earlier orientation directly instead of calling
            // Slerp.
            if (fractionWithStep <= 0)
                rotationQuaternion = info0.Orientation;
            else
                rotationQuaternion = Quaternion.Slerp(info0.Orientation, info1.Orientation, fractionWithStep);

            // The interpolated rotation turns the default view axis (0, 0, -1) and up axis (0, 1,
            // 0) into the current view direction and up vector.
            var cameraViewVector = new Vector3D(0, 0, -1);
            var upVector = new Vector3D(0, 1, 0);

            var matrix = Matrix3D.Identity;
            matrix.Rotate(rotationQuaternion);

            cameraViewVector = matrix.Transform(cameraViewVector);
            upVector = matrix.Transform(upVector);

            // Target position - lerp between info0 and info1
            var point0 = info0.TargetPosition;
            var point1 = info1.TargetPosition;

            var targetPos = new Point3D(point0.X + ((point1.X - point0.X) * fractionWithStep),
                                        point0.Y + ((point1.Y - point0.Y) * fractionWithStep),
                                        point0.Z + ((point1.Z - point0.Z) * fractionWithStep));

            // Camera distance - lerp between info0 and info1
            var distance0 = info0.CameraDistance;
            var distance1 = info1.CameraDistance;

            double currentCameraDistance = distance0 + (distance1 - distance0) * fractionWithStep;


            // Set the camera
            Camera.BeginInit();

            Camera.TargetPosition  = targetPos;
            // The camera sits the blended distance back from the target along the view direction:
            // target (0, 0, 0), view (0, 0, -1) and distance 10 give a camera at (0, 0, 10).
            Camera.CameraPosition = targetPos - (cameraViewVector * currentCameraDistance);
            Camera.UpDirection    = upVector;

            Camera.EndInit();
        }

        /// <summary>
        /// Each track is sampled on its own at the raw frame number; a track with no keys leaves
        /// its camera property at its current value.
        /// </summary>
        private void GoToKeyFramesLinear(double frameNumber)
        {
            bool isCameraPositionSet;
            Point3D cameraPosition;

            if (CameraPositionTrack.KeysCount > 0)
            {
                cameraPosition = CameraPositionTrack.GetPositionForFrame(frameNumber);
                isCameraPositionSet = true;
            }
            else
            {
                cameraPosition = new Point3D();
                isCameraPositionSet = false;
            }

            bool isTargetPositionSet;
            Point3D targetPosition;

            if (TargetPositionTrack.KeysCount > 0)
            {
                targetPosition = TargetPositionTrack.GetPositionForFrame(frameNumber);
                isTargetPositionSet = true;
            }
            else
            {
                targetPosition = new Point3D();
                isTargetPositionSet = false;
            }

            bool isUpDirectionSet;
            Vector3D cameraUpDiredion;

            if (UpDirectionTrack.KeysCount > 0)
            {
                cameraUpDiredion = UpDirectionTrack.GetVectorForFrame(frameNumber);
                isUpDirectionSet = true;
            }
            else
            {
                cameraUpDiredion = new Vector3D();
                isUpDirectionSet = false;
            }

            if (isCameraPositionSet || isTargetPositionSet || isUpDirectionSet) // Not needed, but avoids BeginInit -> EndInit
            {
                Camera.BeginInit();

                if (isCameraPositionSet) Camera.CameraPosition = cameraPosition;
                if (isTargetPositionSet) Camera.TargetPosition = targetPosition;
                if (isUpDirectionSet) Camera.UpDirection = cameraUpDiredion;

                Camera.EndInit();
            }
        }

        /// <summary>
        /// A header line with the type and animation mode, then each track's own dump under its
        /// name.
        /// </summary>
        public override string GetDumpString()
        {
            var sb = new StringBuilder();

            var type = this.GetType();
            sb.Append(type.Name)
                .Append(" with AnimationType: ")
                .Append(AnimationType.ToString())
                .AppendLine();

            sb.Append("CameraPositionTrack: ")
              .AppendLine(CameraPositionTrack.GetDumpString());

            sb.Append("TargetPositionTrack: ")
              .AppendLine(TargetPositionTrack.GetDumpString());

            sb.Append("UpDirectionTrack: ")
              .AppendLine(UpDirectionTrack.GetDumpString());

            return sb.ToString();
        }
    }
}
