using SharpDX;

namespace Elvozo.DirectX.Lights
{
    ///<summary>
    /// AmbientLight class is simple implementation of IAmbientLight interface.
    ///</summary>
    public class AmbientLight : LightBase, IAmbientLight
    {
        private Color3 color;

        /// <summary>
        /// Color gets or sets the color that is used as ambient light
        /// </summary>
        public Color3 Color
        {
            get
            {
                return color;
            }

            set
            {
                color = value;
            }
        }

        /// <summary>
        /// AmbientLight constructor
        /// </summary>
        public AmbientLight()
        {
        }

        /// <summary>
        /// AmbientLight constructor
        /// </summary>
        /// <param name="color">ambient color</param>
        public AmbientLight(Color3 color)
        {
            Color = color;
        }

        /// <summary>
        /// AmbientLight constructor
        /// </summary>
        /// <param name="intensity">ambient intensity (gray value between 0.0 and 1.0)</param>
        public AmbientLight(float intensity)
        {
            // Out-of-range values are clamped instead of rejected.
            SetIntensity(intensity);
        }

        /// <summary>
        /// SetIntensity sets intensity of Color.
        /// </summary>
        /// <param name="intensity">gray color value between 0.0f and 1.0f</param>
        public void SetIntensity(float intensity)
        {
            if (intensity < 0)
                intensity = 0;
            if (intensity > 1)
                intensity = 1;

            // Intensity is clamped to 0..1 first. Example: 1.5 gives white (1, 1, 1) and -0.2
            // gives black.
            Color = new Color3(intensity, intensity, intensity);
        }


        /// <summary>
        /// Converts this AmbientLight to a string
        /// </summary>
        public override string ToString()
        {
            // The disabled marker is appended only when IsEnabled is false.
            return string.Format("AmbientLight: {0}{1}", Color, IsEnabled ? "" : " DISABLED");
        }
    }
}
