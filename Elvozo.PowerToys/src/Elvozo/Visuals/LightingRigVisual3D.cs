/*
 * Builds a lighting rig as this visual's content: three directional lights (key, fill, back) and
 * one ambient light, held in a single Model3DGroup. The constructor creates the lights from the
 * current property values. After that, property-change callbacks write new colors or directions
 * straight into the existing light objects instead of rebuilding the group. Only the key light's
 * direction is settable; the fill and back directions are always derived from it, so all three
 * move together.
 */
using Elvozo.Utilities;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Visuals
{
    /// <summary>
    /// LightingRigVisual3D is a ModelVisual3D that contains a key, fill and back directional light and an ambient light.
    /// </summary>
    public class LightingRigVisual3D : ModelVisual3D
    {
        #region Fields
        /// <summary>
        /// These are created by InitializeLightsContent during construction and then kept; the
        /// callbacks mutate them in place.
        /// </summary>
        protected DirectionalLight keyLight;
        protected DirectionalLight fillLight;
        protected DirectionalLight backLight;
        protected AmbientLight ambientLight;
        #endregion

        #region Properties
        /// <summary>
        /// The default (0,0,-1) makes the key light shine along negative Z.
        /// </summary>
        public static readonly DependencyProperty KeyLightDirectionProperty =
            DependencyProperty.Register("KeyLightDirection", typeof(Vector3D), typeof(LightingRigVisual3D), new PropertyMetadata(new Vector3D(0, 0, -1), OnKeyLightDirectionPropertyChanged), ValidateKeyLightDirectionPropertyValue);

        public Vector3D KeyLightDirection
        {
            get { return (Vector3D)GetValue(KeyLightDirectionProperty); }
            set { SetValue(KeyLightDirectionProperty, value); }
        }

        /// <summary>
        /// Returning false makes WPF reject the assignment with an ArgumentException. Non-Vector3D
        /// values fail, and so does any component that NumberValidator.IsValid rejects.
        /// </summary>
        protected static bool ValidateKeyLightDirectionPropertyValue(object value)
        {
            if (!(value is Vector3D))
                return false;

            var valV3 = (Vector3D)value;
            return NumberValidator.IsValid(valV3.X) && NumberValidator.IsValid(valV3.Y) && NumberValidator.IsValid(valV3.Z);
        }

        /// <summary>
        /// A single key-direction change recomputes all three directional lights through
        /// UpdateLightsDirections.
        /// </summary>
        protected static void OnKeyLightDirectionPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            LightingRigVisual3D lightingRigVisual3D = (LightingRigVisual3D)obj;
            var val = (Vector3D)args.NewValue;
            lightingRigVisual3D.UpdateLightsDirections(val);
        }



        /// <summary>
        /// The default is the gray from brightness 0.92: 255 * 0.92 = 234.6, truncated to 234 on
        /// each channel.
        /// </summary>
        public static readonly DependencyProperty KeyLightColorProperty =
            DependencyProperty.Register("KeyLightColor", typeof(Color), typeof(LightingRigVisual3D), new PropertyMetadata(GetColorFromBrightness(0.92), OnColorPropertyChanged));

        public Color KeyLightColor
        {
            get { return (Color)GetValue(KeyLightColorProperty); }
            set { SetValue(KeyLightColorProperty, value); }
        }



        /// <summary>
        /// Default brightness 0.60 gives 153 on each channel.
        /// </summary>
        public static readonly DependencyProperty FillLightColorProperty =
            DependencyProperty.Register("FillLightColor", typeof(Color), typeof(LightingRigVisual3D), new PropertyMetadata(GetColorFromBrightness(0.60), OnColorPropertyChanged));

        public Color FillLightColor
        {
            get { return (Color)GetValue(FillLightColorProperty); }
            set { SetValue(FillLightColorProperty, value); }
        }



        /// <summary>
        /// Default brightness 0.35 gives 255 * 0.35 = 89.25, which becomes 89.
        /// </summary>
        public static readonly DependencyProperty BackLightColorProperty =
            DependencyProperty.Register("BackLightColor", typeof(Color), typeof(LightingRigVisual3D), new PropertyMetadata(GetColorFromBrightness(0.35), OnColorPropertyChanged));

        public Color BackLightColor
        {
            get { return (Color)GetValue(BackLightColorProperty); }
            set { SetValue(BackLightColorProperty, value); }
        }



        /// <summary>
        /// Default brightness 0.08 gives 20 on each channel, a faint fill so faces turned away from
        /// every directional light are not fully black.
        /// </summary>
        public static readonly DependencyProperty AmbientLightColorProperty =
            DependencyProperty.Register("AmbientLightColor", typeof(Color), typeof(LightingRigVisual3D), new PropertyMetadata(GetColorFromBrightness(0.08), OnColorPropertyChanged));

        public Color AmbientLightColor
        {
            get { return (Color)GetValue(AmbientLightColorProperty); }
            set { SetValue(AmbientLightColorProperty, value); }
        }
        #endregion

        #region Constructors and Destructors
        public LightingRigVisual3D() : this(null)
        {
        }

        /// <summary>
        /// The lights are built before the name is applied, and they read the registered default
        /// values because no property has been set yet.
        /// </summary>
        public LightingRigVisual3D(string name)
        {
            InitializeLightsContent();

            if (name != null)
                this.SetName(name);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The heading and attitude are turned into a look direction by CameraUtils; the up
        /// direction is discarded. Assigning KeyLightDirection then runs the change callback, which
        /// re-aims all three directional lights.
        /// </summary>
        public void SetKeyLightDirection(double heading, double attitude)
        {
            Vector3D lookDirection, upDirection;
            CameraUtils.CalculateCameraDirections(heading, attitude, 0, out lookDirection, out upDirection);
            KeyLightDirection = lookDirection;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// The three directional lights must exist before UpdateLightsDirections runs, because it
        /// assigns to them without null checks. If Content is already a Model3DGroup, it is reused
        /// and its children are cleared so the lights are not added twice.
        /// </summary>
        private void InitializeLightsContent()
        {
            keyLight = new DirectionalLight { Color = KeyLightColor };
            fillLight = new DirectionalLight { Color = FillLightColor };
            backLight = new DirectionalLight { Color = BackLightColor };

            UpdateLightsDirections(KeyLightDirection);

            ambientLight = new AmbientLight(AmbientLightColor);

            var content = base.Content as Model3DGroup;
            if (content == null)
            {
                content = new Model3DGroup();
                base.Content = content;
            }
            else
            {
                content.Children.Clear();
            }

            content.Children.Add(keyLight);
            content.Children.Add(fillLight);
            content.Children.Add(backLight);
            content.Children.Add(ambientLight);
        }

        /// <summary>
        /// The fill light uses the key's Z and X swapped, with Y dropped; the back light points
        /// exactly opposite the key. Example: key (0,0,-1) gives fill (-1,0,0) and back (0,0,1).
        /// Key (1,2,3) gives fill (3,0,1) and back (-1,-2,-3).
        /// </summary>
        private void UpdateLightsDirections(Vector3D lightDirection)
        {
            keyLight.Direction = lightDirection;
            fillLight.Direction = new Vector3D(lightDirection.Z, 0, lightDirection.X);
            backLight.Direction = new Vector3D(-lightDirection.X, -lightDirection.Y, -lightDirection.Z);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// All four color properties share this callback and pick their light by comparing
        /// args.Property. The null checks cover a callback arriving before the lights are created.
        /// </summary>
        protected static void OnColorPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var lightingRigVisual3D = (LightingRigVisual3D)obj;
            var val = (Color)args.NewValue;

            if (args.Property == KeyLightColorProperty)
            {
                if (lightingRigVisual3D.keyLight != null)
                    lightingRigVisual3D.keyLight.Color = val;
            }
            else if (args.Property == FillLightColorProperty)
            {
                if (lightingRigVisual3D.fillLight != null)
                    lightingRigVisual3D.fillLight.Color = val;
            }
            else if (args.Property == BackLightColorProperty)
            {
                if (lightingRigVisual3D.backLight != null)
                    lightingRigVisual3D.backLight.Color = val;
            }
            else if (args.Property == AmbientLightColorProperty)
            {
                if (lightingRigVisual3D.ambientLight != null)
                    lightingRigVisual3D.ambientLight.Color = val;
            }
        }

        // Converts a brightness value between 0 and 1 to a Color
        public static Color GetColorFromBrightness(double brightness)
        {
            // Out-of-range input is clamped to 0..1, so 1.5 gives white and -2 gives black.
            if (brightness < 0)
                brightness = 0;
            else if (brightness > 1)
                brightness = 1;

            // The byte cast truncates rather than rounds: 0.5 gives 127.5, which becomes 127.
            // Equal channels always give a neutral gray.
            return Color.FromRgb((byte)(255 * brightness), (byte)(255 * brightness), (byte)(255 * brightness));
        }
        #endregion
    }
}
