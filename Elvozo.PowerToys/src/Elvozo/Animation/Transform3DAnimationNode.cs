using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Elvozo.Utilities;

namespace Elvozo.Animation
{
    /// <summary>
    /// Transform3DAnimationNode defines Position3DTrack (PositionTrack), Vector3DTrack (ScaleTrack) and RotationTrack (RotationTrack).
    /// For animation of camera, use CameraAnimationNode.
    /// For animation of any Visual3D object (ModelVisual3D, ModelUIElement3D or BillboardVisual3D), use Visual3DAnimationNode.
    ///
    /// Transform3DAnimationNode can animate a Model3D object (GeometryModel3D, Model3DGroup, ...). 
    /// The Transform3DAnimationNode constructor takes one parameter - target Model3D - that will be transformed.
    ///
    /// As the property names suggests - each track property defines one track that can be animated by keys.
    /// Tracks are represented by the KeyFramesTrackBase class (Position3DTrack inherits from it).
    /// Each track can define keys through the Keys property. As the name suggests keys are placed at the specific frame numbers.
    ///
    /// PositionTrack is defined as Position3DTrack, ScaleTrack is defined as Vector3DTrack and RotationTrack is defined as RotationTracks which allows us to animate the rotation with Quaternions.
    /// </summary>
    public abstract class Transform3DAnimationNode : AnimationNodeBase
    {
        /// <summary>
        /// Root Transform3DGroup that is set to the animated object.
        /// </summary>
        protected Transform3DGroup rootTransform3DGroup;

        private ScaleTransform3D _scaleTransform;
        private RotateTransform3D _rotationTransform;
        private QuaternionRotation3D _rotationQuaternion;
        private TranslateTransform3D _translateTransform;
        private Point3D _lastCenterPosition;
        private TranslateTransform3D _centerTransform;
        private Point3D _lastTranslatePosition;
        private Vector3D _lastScale;
        private Point3D _rotationCenterPosition;

        private Position3DTrack _positionTrack;
        private Vector3DTrack _scaleTrack;
        private RotationTrack _rotationTrack;

        /// <summary>
        /// Gets or sets the rotation center position.
        /// </summary>
        /// <value>The rotation center position.</value>
        public Point3D RotationCenterPosition
        {
            get { return _rotationCenterPosition; }
            set { _rotationCenterPosition = value; }
        }

        /// <summary>
        /// Gets the first frame number in all tracks.
        /// </summary>
        /// <value>The first frame number.</value>
        public override double FirstFrameNumber { get { return Math.Min(Math.Min(this.RotationTrack.FirstFrame, PositionTrack.FirstFrame), ScaleTrack.FirstFrame); } }

        /// <summary>
        /// Gets the last frame number in all tracks.
        /// </summary>
        /// <value>The last frame number.</value>
        public override double LastFrameNumber { get { return Math.Max(Math.Max(this.RotationTrack.LastFrame, PositionTrack.LastFrame), ScaleTrack.LastFrame); } }

        /// <summary>
        /// Gets the position track - so all keys of the PositionTrack will be applied to this animation node.
        /// </summary>
        /// <value>The position track.</value>
        public Position3DTrack PositionTrack
        {
            get { return _positionTrack; }
            private set { _positionTrack = value; }
        }

        /// <summary>
        /// Gets the scale track - so all keys of the ScaleTrack will be applied to this animation node.
        /// </summary>
        /// <value>The scale track.</value>
        public Vector3DTrack ScaleTrack
        {
            get { return _scaleTrack; }
            private set { _scaleTrack = value; }
        }

        /// <summary>
        /// Gets the rotation track - so all keys of the RotationTrack will be applied to this animation node.
        /// </summary>
        /// <value>The rotation track.</value>
        public RotationTrack RotationTrack
        {
            get { return _rotationTrack; }
            private set { _rotationTrack = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Transform3DAnimationNode"/> class.
        /// Value of the AnimationNodeBase.AnimationTarget property is set to the specified model3D object.
        /// </summary>
        /// <param name="model3D">Model3D that will be transformed.</param>
        protected Transform3DAnimationNode(Model3D model3D)
            : this()
        {
            model3D.Transform = rootTransform3DGroup;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Transform3DAnimationNode"/> class.
        /// Value of the AnimationNodeBase.AnimationTarget property is set to the specified visual3D object.
        /// </summary>
        /// <remarks>
        /// If visual3D is ModelVisual3D or ModelUIElement3D, then its bounds will be used to set initial RotationCenterPosition.
        /// </remarks>
        /// <param name="visual3D">Visual3D that will be transformed.(can be ModelVisual3D, ModelUIElement3D or BillboardVisual3D)</param>
        protected Transform3DAnimationNode(Visual3D visual3D)
            : this()
        {
            Rect3D bounds;
            var modelVisual3D = visual3D as ModelVisual3D;
            if (modelVisual3D != null)
                bounds = ModelUtils.GetBounds(modelVisual3D, null, false);
            else
            {
                var modelUIElement3D = visual3D as ModelUIElement3D;
                if (modelUIElement3D != null && modelUIElement3D.Model != null)
                    bounds = modelUIElement3D.Model.Bounds;
                else
                    bounds = Rect3D.Empty;
            }

            if (!bounds.IsEmpty)
                RotationCenterPosition = bounds.GetCenterPosition();

            visual3D.Transform = rootTransform3DGroup;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Transform3DAnimationNode"/> class.
        /// The caller needs to set the value of the AnimationNodeBase.AnimationTarget property to a Model3D object that will be animated.
        /// </summary>
        protected Transform3DAnimationNode()
        {
            _positionTrack   = new Position3DTrack();
            _scaleTrack      = new Vector3DTrack();
            _rotationTrack   = new RotationTrack();

            _scaleTransform      = new ScaleTransform3D();

            _rotationTransform   = new RotateTransform3D();
            _translateTransform  = new TranslateTransform3D();
            _centerTransform     = new TranslateTransform3D();

            _rotationQuaternion  = new QuaternionRotation3D();

            _rotationTransform.Rotation = _rotationQuaternion;

            rootTransform3DGroup = new Transform3DGroup();

            rootTransform3DGroup.Children.Add(_centerTransform);
            rootTransform3DGroup.Children.Add(_scaleTransform);
            rootTransform3DGroup.Children.Add(_rotationTransform);
            rootTransform3DGroup.Children.Add(_translateTransform);

            _lastTranslatePosition = new Point3D(0, 0, 0);
        }

        /// <summary>
        /// GoToFrame
        /// </summary>
        /// <param name="frameNumber">Frame number</param>
        public override void GoToFrame(double frameNumber)
        {
            // If rotation center is set, then we need to move the model to origin - apply rotation, scale, and move back to previous position
            // We need to check should we do this or not because it is slow operation

            bool isCenterChanged;

            if (!MathUtils.IsSame(_lastCenterPosition, this.RotationCenterPosition))
            {
                _centerTransform.OffsetX = -RotationCenterPosition.X;
                _centerTransform.OffsetY = -RotationCenterPosition.Y;
                _centerTransform.OffsetZ = -RotationCenterPosition.Z;

                _lastCenterPosition = RotationCenterPosition;

                isCenterChanged = true;
            }
            else
            {
                isCenterChanged = false;
            }

            if (this.RotationTrack.KeysCount > 0)
                _rotationQuaternion.Quaternion = this.RotationTrack.GetQuaternionForFrame(frameNumber);

            if (this.ScaleTrack.KeysCount > 0)
            {
                Vector3D newScale = this.ScaleTrack.GetVectorForFrame(frameNumber);

                if (!MathUtils.IsSame(_lastScale, newScale))
                {
                    _scaleTransform.ScaleX = newScale.X;
                    _scaleTransform.ScaleY = newScale.Y;
                    _scaleTransform.ScaleZ = newScale.Z;

                    _lastScale = newScale;
                }
            }

            if (this.PositionTrack.KeysCount > 0)
            {
                Point3D newTranslatePosition = PositionTrack.GetPositionForFrame(frameNumber) + RotationCenterPosition.ToVector3D();

                if (!MathUtils.IsSame(_lastTranslatePosition, newTranslatePosition))
                {
                    _translateTransform.OffsetX = newTranslatePosition.X;
                    _translateTransform.OffsetY = newTranslatePosition.Y;
                    _translateTransform.OffsetZ = newTranslatePosition.Z;

                    _lastTranslatePosition = newTranslatePosition;
                }
            }
            else if (isCenterChanged)
            {
                _translateTransform.OffsetX = RotationCenterPosition.X;
                _translateTransform.OffsetY = RotationCenterPosition.Y;
                _translateTransform.OffsetZ = RotationCenterPosition.Z;
            }
        }

        /// <summary>
        /// GetDumpString builds a string representation of all tracks and all keys.
        /// </summary>
        /// <returns>string</returns>
        public override string GetDumpString()
        {
            var sb = new System.Text.StringBuilder();

            var type = this.GetType();

            sb.Append(type.Name).AppendLine(" track dump:");
            sb.Append("PositionTrack: ").AppendLine(this.PositionTrack.GetDumpString());
            sb.Append("RotationTrack: ").AppendLine(this.RotationTrack.GetDumpString());
            sb.Append("ScaleTrack: ").AppendLine(this.ScaleTrack.GetDumpString());

            return sb.ToString();
        }
    }
}
