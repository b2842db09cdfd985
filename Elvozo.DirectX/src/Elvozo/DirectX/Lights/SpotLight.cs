using System;
using System.Globalization;
using SharpDX;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// SpotLight represents a light source that is placed in the scene and emits light in a cone in the specified direction.
    /// </summary>
    public class SpotLight : PointLight, ISpotLight, IShadowCastingLight
    {
        /// <summary>
        /// Default value for SpotLight Fallout
        /// </summary>
        public const float DefaultFallout = 2.0f;

        private Vector3 _direction;

        /// <summary>
        /// Gets or sets the direction of the spotlight.
        /// </summary>
        public Vector3 Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        private float _innerConeAngle;

        /// <summary>
        /// Gets or sets the inner angle of the spotlight cone.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The inner angle specifies the core area of the spotlight beam.
        /// </para>
        /// <para>
        /// Default value is 40 degrees.
        /// </para>
        /// </remarks>
        public float InnerConeAngle
        {
            get { return _innerConeAngle; }
            set { _innerConeAngle = value; }
        }

        private float _outerConeAngle;

        /// <summary>
        /// Gets or sets the outer angle of the spotlight cone.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The outer angle specifies the outer edge of the spotlight beam.
        /// </para>
        /// <para>
        /// Default value is 50 degrees.
        /// </para>
        /// </remarks>
        public float OuterConeAngle
        {
            get { return _outerConeAngle; }
            set { _outerConeAngle = value; }
        }

        private float _falloff;

        /// <summary>
        /// Gets or sets the falloff value. As the spotlight falls away from the direction, the falloff causes the light to drop off toward the edges.
        /// </summary>
        public float FallOff
        {
            get { return _falloff; }
            set { _falloff = value; }
        }

        private bool _isCastingShadow;

        /// <summary>
        /// Gets or sets a flag that specifies if this light is casting shadows.
        /// </summary>
        public bool IsCastingShadow
        {
            get { return _isCastingShadow; }
            set { _isCastingShadow = value; }
        }


        /// <summary>
        /// SpotLight constructor
        /// </summary>
        public SpotLight()
        {
          // The parameterless constructor points the cone along +Z; the other constructor takes
          // the direction from its caller.
          Direction = Vector3.UnitZ;
          InitCommon();
        }

        /// <summary>
        /// SpotLight constructor with light position, range and direction definition
        /// </summary>
        /// <param name="position">Light position in 3D space</param>
        /// <param name="range">Light range. Objects beyond this distance don't receive this light.</param>
        /// <param name="direction">Light direction</param>
        public SpotLight(Vector3 position, float range, Vector3 direction)
            : base(position, range)
        {
          Direction = direction;
          // Both constructors end here so the cone angles and falloff always get the same
          // defaults.
          InitCommon();
        }

        /// <summary>
        /// Initialized spot light's properties to default values
        /// </summary>
        private void InitCommon()
        {
          InnerConeAngle = 40;
          OuterConeAngle = 50;
          FallOff = DefaultFallout;
        }


        /// <summary>
        /// Converts the cone angles in degrees into the cosines used by the shader. Each angle is
        /// treated as the full cone width, so half of it is taken: for a 50 degree outer angle,
        /// cos(25 degrees) is about 0.906.
        /// </summary>
        internal static void ComputeConeCosines(ISpotLight spotLight, out float innerAngleCos, out float outerAngleCos)
        {
          var innerAngle = spotLight.InnerConeAngle;
          var outerAngle = spotLight.OuterConeAngle;

          // If the angles are swapped, they are exchanged so that the outer angle is never smaller
          // than the inner one.
          if (spotLight.OuterConeAngle >= spotLight.InnerConeAngle)
          {
            innerAngle = spotLight.InnerConeAngle;
            outerAngle = spotLight.OuterConeAngle;
          }
          else
          {
            outerAngle = spotLight.InnerConeAngle;
            innerAngle = spotLight.OuterConeAngle;
          }

          // The outer angle is clamped to 0..180 degrees; at 180 its half angle is 90 degrees and
          // its cosine is 0, which PackSpotLight treats as unusable.
          if (outerAngle <= 0)
            outerAngle = 0;
          if (outerAngle > 180)
            outerAngle = 180;

          // The inner angle is clamped to the outer angle when it exceeds 180. A negative inner
          // angle is not clamped, and cosine gives the same value as for its absolute value.
          if (innerAngle > 180)
            innerAngle = outerAngle;

          outerAngle = (float)Math.Cos((outerAngle / 360.0) * Math.PI);
          innerAngle = (float)Math.Cos((innerAngle / 360.0) * Math.PI);

          outerAngleCos = outerAngle;
          innerAngleCos = innerAngle;
        }


        /// <summary>
        /// Returns a String that represents the current SpotLight object.
        /// </summary>
        /// <returns>A String that represents the current SpotLight object.</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                                 "SpotLight: Position: {0}, Direction: {1}, DiffuseColor: {2}{3}",
                                 Position,
                                 Direction,
                                 DiffuseColor,
                                 IsEnabled ? "" : " DISABLED");
        }
    }
}
