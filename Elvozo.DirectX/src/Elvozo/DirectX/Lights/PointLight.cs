using System.Globalization;
using SharpDX;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// PointLight represents a light source that is spherical light placed in the scene. It emanates light in all directions through 360 degrees.
    /// </summary>
    public class PointLight : LightBase, IPointLight
    {
        private Color3 _diffuseColor;

        /// <summary>
        /// Gets or sets the diffuse color of the light.
        /// </summary>
        public Color3 DiffuseColor
        {
            get { return _diffuseColor; }
            set { _diffuseColor = value; }
        }

        private Color3 _specularColor;

        /// <summary>
        /// Gets or sets the specular color of the light.
        /// </summary>
        public Color3 SpecularColor
        {
            get { return _specularColor; }
            set { _specularColor = value; }
        }

        private Vector3 _position;

        /// <summary>
        /// Gets or sets light position in 3D space
        /// </summary>
        public Vector3 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        private float _range;

        /// <summary>
        /// Gets or sets light range. Objects beyond this distance don't receive this light.
        /// </summary>
        public float Range
        {
            get { return _range; }
            set { _range = value; }
        }

        private Vector3 _attenuation;

        /// <summary>
        /// Gets or sets the Attenuation value.
        /// </summary>
        public Vector3 Attenuation
        {
            get { return _attenuation; }
            set { _attenuation = value; }
        }

        /// <summary>
        /// PointLight constructor
        /// </summary>
        public PointLight()
        {
            // set default values
            DiffuseColor = Color3.White;
            SpecularColor = Color3.White;
            // Attenuation (1, 0, 0) keeps only the constant term, so by default intensity does not
            // fade with distance.
            Attenuation = new Vector3(1f, 0f, 0f);
            // The large default range means a light built with the parameterless constructor
            // reaches practically the whole scene.
            Range = 100000f;
        }

        /// <summary>
        /// PointLight constructor with position and range definition
        /// </summary>
        /// <param name="position">Light position in 3D space</param>
        /// <param name="range">Light range. Objects beyond this distance don't receive this light.</param>
        public PointLight(Vector3 position, float range)
            : this()
        {
            // The chained parameterless constructor runs first, so colors and attenuation keep
            // their defaults and only position and range are overridden here.
            Position = position;
            Range = range;
        }


        /// <summary>
        /// Returns a String that represents the current PointLight object.
        /// </summary>
        /// <returns>A String that represents the current PointLight object.</returns>
        public override string ToString()
        {
            // Invariant culture keeps decimal separators stable regardless of the thread's
            // culture; a disabled light is marked with a trailing " DISABLED".
            return string.Format(CultureInfo.InvariantCulture,
                                 "PointLight: Position: {0}, DiffuseColor: {1}{2}",
                                 Position,
                                 DiffuseColor,
                                 IsEnabled ? "" : " DISABLED");
        }
    }
}
