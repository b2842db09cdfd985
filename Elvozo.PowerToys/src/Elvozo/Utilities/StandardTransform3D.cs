using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo.Utilities
{
    /// <summary>
    /// StandardTransform3D can be used to create and handle a combined transformation that can consist of translation, rotation and scale transformation.
    /// </summary>
    /// <remarks>
    /// To detect changes in StandardTransform3D (for example when animating this transform) 
    /// we can attach code to the Changed event or use StandardTransform3DEffect (see remarks for the StandardTransform3DEffect to see the differences).
    /// </remarks>
    /// <example>
    ///     <code lang="XAML">
    /// <![CDATA[
    /// <ModelUIElement3D>
    ///     <ModelUIElement3D.Content>
    ///         <GeometryModel3D>
    ///             <GeometryModel3D.Geometry>
    ///                 <MeshGeometry3D Positions="-0.5,-0.5,0 0.5,-0.5,0 0.5,0.5,0 -0.5,0.5,0"
    ///                                 TriangleIndices="0 1 2 0 2 3"
    ///                                 TextureCoordinates="0,1 1,1 1,0 0,0" />
    ///             </GeometryModel3D.Geometry>
    ///             <GeometryModel3D.Material>
    ///                 <DiffuseMaterial Brush="Green"  />
    ///             </GeometryModel3D.Material>
    ///             <GeometryModel3D.Transform>
    ///                 <MatrixTransform3D x:Name="Transform3D" />
    ///             </GeometryModel3D.Transform>
    ///         </GeometryModel3D>
    ///     </ModelUIElement3D.Content>
    ///     <ModelUIElement3D.Effect>
    ///         <Elvozo:StandardTransform3DEffect Transform3D="{Binding ElementName=Transform3D}">
    ///             <Elvozo:StandardTransform3DEffect.StandardTransform3D>
    ///                 <Elvozo:StandardTransform3D RotateY="30" RotateX="-20" TranslateZ="4" ScaleX="0.6"/>
    ///             </Elvozo:StandardTransform3DEffect.StandardTransform3D>
    ///         </Elvozo:StandardTransform3DEffect>
    ///     </ModelUIElement3D.Effect>
    /// </ModelUIElement3D>
    /// ]]>
    /// </code>
    ///     <code lang="C#">
    /// <![CDATA[
    /// var modelUIElement3D = new ModelUIElement3D();
    /// var geometryModel3D = new GeometryModel3D();
    /// var matrixTransform3D = new MatrixTransform3D();
    /// var standardTransform3DEffect = new StandardTransform3DEffect();
    /// var standardTransform3D = new StandardTransform3D();
    /// 
    /// modelUIElement3D.Content = geometryModel3D;
    /// modelUIElement3D.Effect = standardTransform3DEffect;
    /// 
    /// geometryModel3D.Geometry = new MeshGeometry3D()
    /// {
    ///     Positions = new Point3DCollection(new Point3D[] { new Point3D(-0.5, -0.5, 0), new Point3D(0.5, -0.5, 0), new Point3D(0.5, 0.5, 0), new Point3D(-0.5, 0.5, 0)}),
    ///     TriangleIndices = new Int32Collection(new int[] { 0, 1, 2, 0, 2, 3 }),
    ///     TextureCoordinates = new PointCollection(new Point[] { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) })
    /// };
    /// geometryModel3D.Material = new DiffuseMaterial() {Brush = Brushes.Green};
    /// geometryModel3D.Transform = matrixTransform3D;
    /// 
    /// standardTransform3DEffect.Transform3D = matrixTransform3D;
    /// standardTransform3DEffect.StandardTransform3D = standardTransform3D;
    /// 
    /// standardTransform3D.RotateY = 30;
    /// standardTransform3D.RotateX = -20;
    /// standardTransform3D.TranslateZ = 4;
    /// standardTransform3D.ScaleX = 0.6;
    /// ]]>
    /// </code>
    /// </example>
    public class StandardTransform3D : ISupportInitialize
    {
        private bool mIsBatchUpdateActive;
        private bool mIsValueChangedInBatchedUpdate;

        private MatrixTransform3D mMatrixTransform3D;

        private double mTranslateX;
        private double mTranslateY;
        private double mTranslateZ;

        private double mRotateX;
        private double mRotateY;
        private double mRotateZ;

        private double mScaleX;
        private double mScaleY;
        private double mScaleZ;

        private EventHandler mChanged;


        /// <summary>
        /// Gets the calculated Matrix3D in MatrixTransform3D object
        /// </summary>
        public MatrixTransform3D Transform { get { return mMatrixTransform3D; } private set { mMatrixTransform3D = value; } }

        /// <summary>
        /// Gets or sets the translation in X axis (defined as Offset.X in TranslateTransforms parameter of StandardTransform3DEffect)
        /// </summary>
        public double TranslateX
        {
            get { return mTranslateX; }
            set
            {
                mTranslateX = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Gets or sets the translation in Y axis (defined as Offset.Y in TranslateTransforms parameter of StandardTransform3DEffect)
        /// </summary>
        public double TranslateY
        {
            get { return mTranslateY; }
            set
            {
                mTranslateY = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Gets or sets the translation in Z axis (defined as Offset.Z in TranslateTransforms parameter of StandardTransform3DEffect)
        /// </summary>
        public double TranslateZ
        {
            get { return mTranslateZ; }
            set
            {
                mTranslateZ = value;
                UpdateMatrix();
            }
        }


        /// <summary>
        /// Gets or sets the rotation angle in X axis (defined as Angle AxisAngleRotation3D defined by (1,0,0) with Angle in RotateTransforms parameter of StandardTransform3DEffect)
        /// </summary>
        public double RotateX
        {
            get { return mRotateX; }
            set
            {
                mRotateX = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Gets or sets the rotation angle in Y axis (defined as Angle AxisAngleRotation3D defined by (0,1,0) with Angle in RotateTransforms parameter of StandardTransform3DEffect)
        /// </summary>
        public double RotateY
        {
            get { return mRotateY; }
            set
            {
                mRotateY = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Gets or sets the rotation angle in Z axis (defined as Angle AxisAngleRotation3D defined by (0,0,1) with Angle in RotateTransforms parameter of StandardTransform3DEffect)
        /// </summary>
        public double RotateZ
        {
            get { return mRotateZ; }
            set
            {
                mRotateZ = value;
                UpdateMatrix();
            }
        }


        /// <summary>
        /// Gets or sets the scale factor in X axis (defined as ScaleX parameter of ScaleTransforms of StandardTransform3DEffect)
        /// </summary>
        public double ScaleX
        {
            get { return mScaleX; }
            set
            {
                mScaleX = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Gets or sets the scale factor in Y axis (defined as ScaleY parameter of ScaleTransforms of StandardTransform3DEffect)
        /// </summary>
        public double ScaleY
        {
            get { return mScaleY; }
            set
            {
                mScaleY = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Gets or sets the scale factor in Z axis (defined as ScaleZ parameter of ScaleTransforms of StandardTransform3DEffect)
        /// </summary>
        public double ScaleZ
        {
            get { return mScaleZ; }
            set
            {
                mScaleZ = value;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Changed event is triggered when a value of one of the properties (TranslateX, RotateX, ScaleX, ...) changes
        /// </summary>
        public event EventHandler Changed
        {
            add { mChanged += value; }
            remove { mChanged -= value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public StandardTransform3D()
            : base()
        {
            mScaleX = 1;
            mScaleY = 1;
            mScaleZ = 1;

            Transform = new MatrixTransform3D();
        }

        /// <summary>
        /// Resets all property values to default - no transformation.
        /// </summary>
        public void Reset()
        {
            mTranslateX = 0;
            mTranslateY = 0;
            mTranslateZ = 0;

            mRotateX = 0;
            mRotateY = 0;
            mRotateZ = 0;

            mScaleX = 1;
            mScaleY = 1;
            mScaleZ = 1;

            UpdateMatrix();
        }

        /// <summary>
        /// Returns the translation values defined in TranslateX, TranslateY and TranslateZ.
        /// </summary>
        /// <returns></returns>
        public Vector3D GetTranslateVector3D()
        {
            return new Vector3D(TranslateX, TranslateY, TranslateZ);
        }


        /// <summary>
        /// UpdateMatrix is called each time a property is updated.
        /// If updating is suspended after BeginInit is called, nothing happens.
        /// Calling EndInit will also recalculate the matrix if it was changed.
        /// At the end the Changed event is raised.
        /// </summary>
        protected virtual void UpdateMatrix()
        {
            if (mIsBatchUpdateActive)
            {
                mIsValueChangedInBatchedUpdate = true;
                return;
            }

            // Transformation is translate * Rotation3DRz * Rotation3DRy * Rotation3DRx * Scale;

            double rotateXInRad = (RotateX) * Math.PI / 180.0;
            double rotateYInRad = (RotateY) * Math.PI / 180.0;
            double rotateZInRad = (RotateZ) * Math.PI / 180.0;

            double angleCosX = Math.Cos(rotateXInRad);
            double angleSinX = Math.Sin(rotateXInRad);

            double angleCosY = Math.Cos(rotateYInRad);
            double angleSinY = Math.Sin(rotateYInRad);

            double angleCosZ = Math.Cos(rotateZInRad);
            double angleSinZ = Math.Sin(rotateZInRad);


            Transform.Matrix = new Matrix3D(
                                            (angleCosY * angleCosZ + angleSinY * angleSinX * angleSinZ) * ScaleX, angleSinZ * angleCosX * ScaleX, (-angleSinY * angleCosZ + angleCosY * angleSinX * angleSinZ) * ScaleX, 0,
                                            (-angleCosY * angleSinZ + angleSinY * angleSinX * angleCosZ) * ScaleY, angleCosZ * angleCosX * ScaleY, ( angleSinZ * angleSinY + angleCosY * angleSinX * angleCosZ) * ScaleY, 0,
                                            angleSinY * angleCosX * ScaleZ, - angleSinX * ScaleZ, (angleCosY * angleCosX) * ScaleZ, 0,
                                            TranslateX, TranslateY, TranslateZ, 1); 

            mIsValueChangedInBatchedUpdate = false;
            OnChanged();
        }

        /// <summary>
        /// BeginInit suspends (holds) the recalculation of matrix caused by changes in property values.
        /// This is useful when setting more than one property at the same time.
        /// 
        /// EndInit!!! must be called to resume the recalculation. If updating was suspended, a recalculation will be required at this time.
        /// </summary>
        public void BeginInit()
        {
            mIsBatchUpdateActive = true;
        }

        /// <summary>
        /// EndInit resumes the recalculation of matrix that was suspended by calling the BeginInit method. If updating was suspended, a recalculation will be required at this time.
        /// </summary>
        public void EndInit()
        {
            mIsBatchUpdateActive = false;

            if (mIsValueChangedInBatchedUpdate)
                UpdateMatrix();
        }

        /// <summary>
        /// OnChanged raises the Changed event - it is called at the end of UpdateMatrix method
        /// </summary>
        protected void OnChanged()
        {
            if (mChanged != null)
                mChanged(this, null);
        }

        /// <summary>
        /// Helper method to set standard 3D transformation value to Model3D's StandardTransform3D property
        /// </summary>
        /// <remarks>
        /// Settings StandardTransform3D will also update the Transform property - this will apply the standardTransform3D transformation to the Model3D.
        /// </remarks>
        /// <param name="model3D">WPF Model3D object</param>
        /// <param name="standardTransform3D">StandardTransform3D</param>
        /// <param name="updateTransform3D">When true, the Transform3D of Model3D object will be updated to standardTransform3D</param>
        /// <exception cref="ArgumentNullException">model3D</exception>
        public static void SetStandardTransform3D(Model3D model3D, StandardTransform3D standardTransform3D, bool updateTransform3D = true)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            model3D.SetValue(StandardTransform3DProperty, standardTransform3D);

            if (updateTransform3D)
            {
                if (standardTransform3D == null)
                    model3D.Transform = null;
                else
                    model3D.Transform = standardTransform3D.Transform;
            }
        }

        /// <summary>
        /// Helper method to get standard 3D transformation value from Model3D's StandardTransform3D property
        /// </summary>
        /// <param name="model3D">WPF Model3D object</param>
        /// <returns>StandardTransform3D or null if standard transform 3D is not set to Model3D</returns>
        /// <exception cref="ArgumentNullException">model3D</exception>
        public static StandardTransform3D GetStandardTransform3D(Model3D model3D)
        {
            if (model3D == null)
                throw new ArgumentNullException("model3D");

            return model3D.GetValue(StandardTransform3DProperty) as StandardTransform3D;
        }

        /// <summary>
        /// Helper method to set standard 3D transformation value to Visual3D's StandardTransform3D property
        /// </summary>
        /// <remarks>
        /// Settings StandardTransform3D will also update the Transform property - this will apply the standardTransform3D transformation to the Visual3D.
        /// </remarks>
        /// <param name="visual3D">WPF Visual3D object</param>
        /// <param name="standardTransform3D">StandardTransform3D</param>
        /// <param name="updateTransform3D">When true, the Transform3D of Visual3D object will be updated to standardTransform3D</param>
        /// <exception cref="ArgumentNullException">visual3D</exception>
        public static void SetStandardTransform3D(Visual3D visual3D, StandardTransform3D standardTransform3D, bool updateTransform3D = true)
        {
            if (visual3D == null)
                throw new ArgumentNullException("visual3D");

            visual3D.SetValue(StandardTransform3DProperty, standardTransform3D);

            if (updateTransform3D)
            {
                if (standardTransform3D == null)
                    visual3D.Transform = null;
                else
                    visual3D.Transform = standardTransform3D.Transform;
            }
        }

        /// <summary>
        /// Helper method to get standard 3D transformation value from Visual3D's StandardTransform3D property
        /// </summary>
        /// <param name="visual3D">WPF Visual3D object</param>
        /// <returns>StandardTransform3D or null if standard transform 3D is not set to Visual3D</returns>
        /// <exception cref="ArgumentNullException">visual3D</exception>
        public static StandardTransform3D GetStandardTransform3D(Visual3D visual3D)
        {
            if (visual3D == null)
                throw new ArgumentNullException("visual3D");

            return visual3D.GetValue(StandardTransform3DProperty) as StandardTransform3D;
        }


        /// <summary>
        /// Using a DependencyProperty as the backing store for StandardTransform3D.
        /// This enables animation, styling, binding, etc...
        /// </summary>
        public static readonly DependencyProperty StandardTransform3DProperty =
            DependencyProperty.Register("StandardTransform3D", typeof(StandardTransform3D), typeof(StandardTransform3D));
    }
}
