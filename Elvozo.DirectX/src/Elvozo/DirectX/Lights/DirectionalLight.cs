using System;
using SharpDX;
using System.Globalization;

namespace Elvozo.DirectX.Lights
{
    /// <summary>
    /// DirectionalLight is simple implementation of IDirectionalLight.
    /// </summary>
    public class DirectionalLight : LightBase, IDirectionalLight, IShadowCastingLight
    {
        private Vector3 direction;
        private Color3 diffuseColor;
        private Color3 specularColor;

        private bool isCastingShadow;


        /// <summary>
        /// Direction gets or sets the direction in which the light is shining.
        /// </summary>
        public Vector3 Direction
        {
            get { return direction; }
            // Stored as given; the value is not normalized, and a zero vector is accepted.
            set { direction = value; }
        }

        /// <summary>
        /// DiffuseColor gets or sets the diffuse color of the light.
        /// </summary>
        public Color3 DiffuseColor
        {
            get { return diffuseColor; }
            set { diffuseColor = value; }
        }

        /// <summary>
        /// SpecularColor gets or sets the specular color of the light.
        /// </summary>
        public Color3 SpecularColor
        {
            get { return specularColor; }
            set { specularColor = value; }
        }

        /// <summary>
        /// IsCastingShadow gets or sets a value that indicates whether the light casts shadows.
        /// </summary>
        public bool IsCastingShadow
        {
            get { return isCastingShadow; }
            set { isCastingShadow = value; }
        }


        /// <summary>
        /// DirectionalLight constructor.
        /// </summary>
        public DirectionalLight()
        {
            // Default is a white light shining along +Z.
            Direction = Vector3.UnitZ;
            DiffuseColor = Color3.White;
            SpecularColor = Color3.White;
        }

        /// <summary>
        /// DirectionalLight constructor.
        /// </summary>
        /// <param name="direction">Direction</param>
        public DirectionalLight(Vector3 direction) : this()
        {
            Direction = direction;
        }

        /// <summary>
        /// Converts this DirectionalLight to a string
        /// </summary>
        public override string ToString()
        {
            // Invariant culture keeps the decimal separator fixed regardless of the current
            // culture.
            return String.Format(CultureInfo.InvariantCulture, "DirectionalLight: Direction: {0}, DiffuseColor: {1}{2}", 
                Direction, DiffuseColor, IsEnabled ? "" : " DISABLED");
        }
    }
}
