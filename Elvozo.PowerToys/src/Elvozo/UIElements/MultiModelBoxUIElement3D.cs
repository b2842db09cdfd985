/*
 * Builds a box as a Model3DGroup of separate GeometryModel3D sides so that each side can carry its
 * own material. The geometry properties register OnPropertyChanged. The seven material properties
 * and IsTwoSidedMaterial register OnMaterialPropertyChanged, which calls RefreshMaterial to patch
 * materials on the existing side models. CreateModel, reached through the OnUpdateModel override,
 * builds the group with Model3DFactory.CreateMultiMaterialBox using materials resolved by
 * GetUsedMaterialsForSides. The six side accessors read the group's children by fixed index, so
 * RefreshMaterial relies on the children being in the order Top, Bottom, Left, Right, Front, Back.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Models;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Elvozo.UIElements
{
    /// <summary>
    /// MultiModelBoxUIElement3D class creates BoxVisual3D from GeometryModel3D objects (not from MeshGeometry3D object).<br />
    /// This way it enables support for different materials for each side of the box geometry. <br />
    /// Different materials for each side are specified with TopMaterial, BottomMaterial, LeftMaterial, RightMaterial, FrontMaterial and BackMaterial dependency properties.
    /// </summary>
    public class MultiModelBoxUIElement3D : BaseUIElement3D
    {
        public MultiModelBoxUIElement3D()
        {
        }


        #region Dependency properties

        /// <summary>
        /// The box center. It defaults to the origin and is the first argument passed to
        /// CreateMultiMaterialBox.
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register("CenterPosition", typeof(Point3D), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));
        public Point3D CenterPosition
        {
            get { return (Point3D)GetValue(CenterPositionProperty); }
            set { SetValue(CenterPositionProperty, value); }
        }

        /// <summary>
        /// Edge lengths along X, Y and Z as a Size3D. The default is a unit cube, and values are
        /// checked by ValidateSize3DPropertyValue.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register("Size", typeof(Size3D), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(new Size3D(1, 1, 1), OnPropertyChanged), ValidateSize3DPropertyValue);
        public Size3D Size
        {
            get { return (Size3D)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }


        /// <summary>
        /// XCellsCount, YCellsCount and ZCellsCount default to 1 and are forwarded unchanged to the
        /// factory. For example, setting XCellsCount to 3 asks for three cells along X and leaves
        /// the other axes at one.
        /// </summary>
        public static readonly DependencyProperty XCellsCountProperty = DependencyProperty.Register("XCellsCount", typeof(int), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int XCellsCount
        {
            get { return (int)GetValue(XCellsCountProperty); }
            set { SetValue(XCellsCountProperty, value); }
        }

        public static readonly DependencyProperty YCellsCountProperty = DependencyProperty.Register("YCellsCount", typeof(int), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int YCellsCount
        {
            get { return (int)GetValue(YCellsCountProperty); }
            set { SetValue(YCellsCountProperty, value); }
        }

        public static readonly DependencyProperty ZCellsCountProperty = DependencyProperty.Register("ZCellsCount", typeof(int), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(1, OnPropertyChanged), ValidatePositiveIntPropertyValue);
        public int ZCellsCount
        {
            get { return (int)GetValue(ZCellsCountProperty); }
            set { SetValue(ZCellsCountProperty, value); }
        }


        /// <summary>
        /// Every side material defaults to null, so each side resolves to FallbackMaterial until
        /// its own material is set.
        /// </summary>
        public static readonly DependencyProperty TopMaterialProperty = DependencyProperty.Register("TopMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        /// <summary>
        /// Declares MaterialTypeConverter as the TypeConverter used when this value is written as
        /// XAML attribute text. Each material property carries the same attribute.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material TopMaterial
        {
            get { return (Material)GetValue(TopMaterialProperty); }
            set { SetValue(TopMaterialProperty, value); }
        }
        /// <summary>
        /// Shared by all seven material properties and by IsTwoSidedMaterial. It calls the virtual
        /// RefreshMaterial, so a subclass can change how side materials are applied.
        /// </summary>
        private static void OnMaterialPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MultiModelBoxUIElement3D)d).RefreshMaterial();
        }


        public static readonly DependencyProperty BottomMaterialProperty = DependencyProperty.Register("BottomMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material BottomMaterial
        {
            get { return (Material)GetValue(BottomMaterialProperty); }
            set { SetValue(BottomMaterialProperty, value); }
        }

        public static readonly DependencyProperty LeftMaterialProperty = DependencyProperty.Register("LeftMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material LeftMaterial
        {
            get { return (Material)GetValue(LeftMaterialProperty); }
            set { SetValue(LeftMaterialProperty, value); }
        }

        public static readonly DependencyProperty RightMaterialProperty = DependencyProperty.Register("RightMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material RightMaterial
        {
            get { return (Material)GetValue(RightMaterialProperty); }
            set { SetValue(RightMaterialProperty, value); }
        }

        public static readonly DependencyProperty FrontMaterialProperty = DependencyProperty.Register("FrontMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material FrontMaterial
        {
            get { return (Material)GetValue(FrontMaterialProperty); }
            set { SetValue(FrontMaterialProperty, value); }
        }

        public static readonly DependencyProperty BackMaterialProperty = DependencyProperty.Register("BackMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material BackMaterial
        {
            get { return (Material)GetValue(BackMaterialProperty); }
            set { SetValue(BackMaterialProperty, value); }
        }

        /// <summary>
        /// FallbackMaterial is used for sides that do not have any other material specified.
        /// For example, if materials are specified for all sides except the TopMaterial, then the FallbackMaterial is used for the TopMaterial.
        /// </summary>
        public static readonly DependencyProperty FallbackMaterialProperty = DependencyProperty.Register("FallbackMaterial", typeof(Material), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(null, OnMaterialPropertyChanged));
        /// <summary>
        /// If a side material and FallbackMaterial are both null, that side resolves to null.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof (Elvozo.Common.MaterialTypeConverter))]
        public Material FallbackMaterial
        {
            get { return (Material)GetValue(FallbackMaterialProperty); }
            set { SetValue(FallbackMaterialProperty, value); }
        }


        /// <summary>
        /// Defaults to false and is passed to the factory when the group is built. Afterwards,
        /// RefreshMaterial copies each side's material into BackMaterial when this is true and
        /// clears BackMaterial to null when it is false.
        /// </summary>
        public static readonly DependencyProperty IsTwoSidedMaterialProperty = DependencyProperty.Register("IsTwoSidedMaterial", typeof(bool), typeof(MultiModelBoxUIElement3D), new PropertyMetadata(false, OnMaterialPropertyChanged));
        public bool IsTwoSidedMaterial
        {
            get { return (bool)GetValue(IsTwoSidedMaterialProperty); }
            set { SetValue(IsTwoSidedMaterialProperty, value); }
        }

        #endregion

        #region Public properties (Model3D objects) for each box sides

        /// <summary>
        /// Gets GeometryModel3D that represents the Top side of the box.
        /// </summary>
        public GeometryModel3D TopSideModel
        {
            // Returns null before a model exists, and also when Model is not a Model3DGroup with
            // exactly six children, so callers must check for null. The group is looked up again
            // on every read.
            get
            {
                var model3DGroup = GetModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                // Index 0 is read as the top side. The other accessors use indices 1 to 5 for
                // Bottom, Left, Right, Front and Back.
                return model3DGroup.Children[0] as GeometryModel3D;
            }
        }

        /// <summary>
        /// Gets GeometryModel3D that represents the Bottom side of the box.
        /// </summary>
        public GeometryModel3D BottomSideModel
        {
            get
            {
                var model3DGroup = GetModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[1] as GeometryModel3D;
            }
        }

        /// <summary>
        /// Gets GeometryModel3D that represents the Left side of the box.
        /// </summary>
        public GeometryModel3D LeftSideModel
        {
            get
            {
                var model3DGroup = GetModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[2] as GeometryModel3D;
            }
        }

        /// <summary>
        /// Gets GeometryModel3D that represents the Right side of the box.
        /// </summary>
        public GeometryModel3D RightSideModel
        {
            get
            {
                var model3DGroup = GetModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[3] as GeometryModel3D;
            }
        }

        /// <summary>
        /// Gets GeometryModel3D that represents the Front side of the box.
        /// </summary>
        public GeometryModel3D FrontSideModel
        {
            get
            {
                var model3DGroup = GetModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[4] as GeometryModel3D;
            }
        }

        /// <summary>
        /// Gets GeometryModel3D that represents the Back side of the box.
        /// </summary>
        public GeometryModel3D BackSideModel
        {
            get
            {
                var model3DGroup = GetModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[5] as GeometryModel3D;
            }
        }

        #endregion

        /// <summary>
        /// RefreshMaterial is called when any of the Material related dependency properties changes.
        /// In this method the material in GeometryModel3D objects are updated.
        /// </summary>
        protected virtual void RefreshMaterial()
        {
            // Resolves every side's material up front. The later null checks then only decide
            // whether a side model exists, not which material it gets.
            Material usedTopMaterial, usedBottomMaterial, usedLeftMaterial, usedRightMaterial, usedFrontMaterial, usedBackMaterial;
            GetUsedMaterialsForSides(out usedTopMaterial, out usedBottomMaterial, out usedLeftMaterial, out usedRightMaterial, out usedFrontMaterial, out usedBackMaterial);

            // A side is skipped when its accessor returns null. A material change made before
            // CreateModel has run therefore updates nothing here, and CreateModel resolves the
            // materials again when it builds the group.
            if (TopSideModel != null)
            {
                // Assigns only when the current reference differs, so a side that already holds
                // its material is left untouched. Example: with only FallbackMaterial set to M,
                // all six sides resolve to M. If TopMaterial is later set to T, the next refresh
                // assigns only the top side's Material.
                if (TopSideModel.Material != usedTopMaterial)
                    TopSideModel.Material = usedTopMaterial;

                // In two-sided mode the back faces get the same material. Otherwise BackMaterial
                // is set to null, and WPF does not render the back faces of a GeometryModel3D
                // whose BackMaterial is null.
                if (IsTwoSidedMaterial)
                {
                    if (TopSideModel.BackMaterial != usedTopMaterial)
                        TopSideModel.BackMaterial = usedTopMaterial;
                }
                else
                {
                    if (TopSideModel.BackMaterial != null)
                        TopSideModel.BackMaterial = null;
                }
            }

            // The Bottom, Left, Right, Front and Back blocks repeat the top-side steps, each with
            // its own accessor and resolved material.
            if (BottomSideModel != null)
            {
                if (BottomSideModel.Material != usedBottomMaterial)
                    BottomSideModel.Material = usedBottomMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (BottomSideModel.BackMaterial != usedBottomMaterial)
                        BottomSideModel.BackMaterial = usedBottomMaterial;
                }
                else
                {
                    if (BottomSideModel.BackMaterial != null)
                        BottomSideModel.BackMaterial = null;
                }
            }

            if (LeftSideModel != null)
            {
                if (LeftSideModel.Material != usedLeftMaterial)
                    LeftSideModel.Material = usedLeftMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (LeftSideModel.BackMaterial != usedLeftMaterial)
                        LeftSideModel.BackMaterial = usedLeftMaterial;
                }
                else
                {
                    if (LeftSideModel.BackMaterial != null)
                        LeftSideModel.BackMaterial = null;
                }
            }

            if (RightSideModel != null)
            {
                if (RightSideModel.Material != usedRightMaterial)
                    RightSideModel.Material = usedRightMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (RightSideModel.BackMaterial != usedRightMaterial)
                        RightSideModel.BackMaterial = usedRightMaterial;
                }
                else
                {
                    if (RightSideModel.BackMaterial != null)
                        RightSideModel.BackMaterial = null;
                }
            }

            if (FrontSideModel != null)
            {
                if (FrontSideModel.Material != usedFrontMaterial)
                    FrontSideModel.Material = usedFrontMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (FrontSideModel.BackMaterial != usedFrontMaterial)
                        FrontSideModel.BackMaterial = usedFrontMaterial;
                }
                else
                {
                    if (FrontSideModel.BackMaterial != null)
                        FrontSideModel.BackMaterial = null;
                }
            }

            if (BackSideModel != null)
            {
                if (BackSideModel.Material != usedBackMaterial)
                    BackSideModel.Material = usedBackMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (BackSideModel.BackMaterial != usedBackMaterial)
                        BackSideModel.BackMaterial = usedBackMaterial;
                }
                else
                {
                    if (BackSideModel.BackMaterial != null)
                        BackSideModel.BackMaterial = null;
                }
            }
        }

        /// <summary>
        /// Each side gets its own material when that is not null and FallbackMaterial otherwise.
        /// For example, TopMaterial null with FallbackMaterial F gives F for the top, while
        /// BottomMaterial B gives B whatever F is. RefreshMaterial and CreateModel both call this
        /// method, so the first build and later updates choose materials by the same rule.
        /// </summary>
        private void GetUsedMaterialsForSides(out Material usedTopMaterial, out Material usedBottomMaterial, out Material usedLeftMaterial, out Material usedRightMaterial, out Material usedFrontMaterial, out Material usedBackMaterial)
        {
            usedTopMaterial    = (this.TopMaterial    != null) ? this.TopMaterial    : this.FallbackMaterial;
            usedBottomMaterial = (this.BottomMaterial != null) ? this.BottomMaterial : this.FallbackMaterial;
            usedLeftMaterial   = (this.LeftMaterial   != null) ? this.LeftMaterial   : this.FallbackMaterial;
            usedRightMaterial  = (this.RightMaterial  != null) ? this.RightMaterial  : this.FallbackMaterial;
            usedFrontMaterial  = (this.FrontMaterial  != null) ? this.FrontMaterial  : this.FallbackMaterial;
            usedBackMaterial   = (this.BackMaterial   != null) ? this.BackMaterial   : this.FallbackMaterial;
        }

        /// <summary>
        /// Returns null when Model is unset or holds another Model3D type, and that null is why
        /// every side accessor returns null in those cases.
        /// </summary>
        private Model3DGroup GetModel3DGroup()
        {
            return this.Model as Model3DGroup;
        }

        /// <summary>
        /// Delegates to the virtual CreateModel, so a subclass can replace how the group is built.
        /// </summary>
        protected override void OnUpdateModel()
        {
            CreateModel();
        }

        protected virtual void CreateModel()
        {
            Material usedTopMaterial, usedBottomMaterial, usedLeftMaterial, usedRightMaterial, usedFrontMaterial, usedBackMaterial;
            GetUsedMaterialsForSides(out usedTopMaterial, out usedBottomMaterial, out usedLeftMaterial, out usedRightMaterial, out usedFrontMaterial, out usedBackMaterial);

            // Assigns a new group to Model on every call. Side models fetched before a rebuild
            // should be read again through the accessors rather than kept.
            this.Model = Model3DFactory.CreateMultiMaterialBox(CenterPosition, Size, XCellsCount, YCellsCount, ZCellsCount,
                                                               usedTopMaterial, usedBottomMaterial, usedLeftMaterial, usedRightMaterial, usedFrontMaterial, usedBackMaterial,
                                                               IsTwoSidedMaterial);
        }
    }
}
