/*
 * Builds a box, split into X, Y and Z cells, whose six sides can each carry their own material,
 * with FallbackMaterial used where a side has none. CreateModel resolves the side materials, asks
 * Model3DFactory for the box and publishes it through SetModel, which updates both the read-only
 * Model property and Content. Center, size and cell-count changes go to OnPropertyChanged.
 * Material and two-sided changes call RefreshMaterial instead, which patches the existing side
 * models in place rather than rebuilding. The side accessors read the current Model3DGroup's six
 * children by fixed index and build the model on demand when there is none.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Models;

namespace Elvozo.Visuals
{
    /// <summary>
    /// The same as BoxVisual3D - but allows different material to be defined for each side.
    /// </summary>
    public class MultiMaterialBoxVisual3D : BaseVisual3D
    {
        // ReSharper disable EmptyConstructor

        // Empty constructor is required for correct serialization of XAML created object
        public MultiMaterialBoxVisual3D()
        {
        }


        /// <summary> 
        /// Constructs a new instance of this class. 
        /// </summary>
        /// <param name="name">Object's name.</param> 
        public MultiMaterialBoxVisual3D(string name) : base(name)
        {
        }


        /// <summary>
        /// Defaults to the origin. A change is routed to OnPropertyChanged, unlike the material
        /// properties, which only refresh materials on the existing sides.
        /// </summary>
        public static readonly DependencyProperty CenterPositionProperty = DependencyProperty.Register(nameof(CenterPosition), typeof(Point3D), typeof(MultiMaterialBoxVisual3D),
                                                                                                       new PropertyMetadata(new Point3D(0, 0, 0), OnPropertyChanged));
        public Point3D CenterPosition
        {
            get => (Point3D)GetValue(CenterPositionProperty);
            set => SetValue(CenterPositionProperty, value);
        }


        /// <summary>
        /// Defaults to a 1x1x1 box. Values pass through ValidateSize3DOneZeroAllowedPropertyValue
        /// before being stored; a rejected value makes SetValue throw and the previous size stays.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(nameof(Size), typeof(Size3D), typeof(MultiMaterialBoxVisual3D),
                                                                                             new PropertyMetadata(new Size3D(1, 1, 1), OnPropertyChanged),
                                                                                             ValidateSize3DOneZeroAllowedPropertyValue);
        public Size3D Size
        {
            get => (Size3D)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }


        /// <summary>
        /// Number of cells along X, default 1, screened by ValidatePositiveIntPropertyValue. The
        /// count is handed unchanged to Model3DFactory.CreateMultiMaterialBox when the model is
        /// built.
        /// </summary>
        public static readonly DependencyProperty XCellsCountProperty = DependencyProperty.Register(nameof(XCellsCount), typeof(int), typeof(MultiMaterialBoxVisual3D),
                                                                                                    new PropertyMetadata(1, OnPropertyChanged),
                                                                                                    ValidatePositiveIntPropertyValue);
        public int XCellsCount
        {
            get => (int)GetValue(XCellsCountProperty);
            set => SetValue(XCellsCountProperty, value);
        }


        /// <summary>
        /// Same rules as XCellsCount, applied along Y.
        /// </summary>
        public static readonly DependencyProperty YCellsCountProperty = DependencyProperty.Register(nameof(YCellsCount), typeof(int), typeof(MultiMaterialBoxVisual3D),
                                                                                                    new PropertyMetadata(1, OnPropertyChanged),
                                                                                                    ValidatePositiveIntPropertyValue);
        public int YCellsCount
        {
            get => (int)GetValue(YCellsCountProperty);
            set => SetValue(YCellsCountProperty, value);
        }


        /// <summary>
        /// Same rules as XCellsCount, applied along Z.
        /// </summary>
        public static readonly DependencyProperty ZCellsCountProperty = DependencyProperty.Register(nameof(ZCellsCount), typeof(int), typeof(MultiMaterialBoxVisual3D),
                                                                                                    new PropertyMetadata(1, OnPropertyChanged),
                                                                                                    ValidatePositiveIntPropertyValue);
        public int ZCellsCount
        {
            get => (int)GetValue(ZCellsCountProperty);
            set => SetValue(ZCellsCountProperty, value);
        }


        /// <summary>
        /// Null by default, and GetActualMaterials replaces a null side material with
        /// FallbackMaterial. A change only calls RefreshMaterial, so the mesh is kept and just this
        /// side's material is swapped.
        /// </summary>
        public static readonly DependencyProperty TopMaterialProperty = DependencyProperty.Register(nameof(TopMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                    new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        /// <summary>
        /// The type converter lets the material be given as text, as in XAML, as well as as a
        /// Material object.
        /// </summary>
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material TopMaterial
        {
            get => (Material)GetValue(TopMaterialProperty);
            set => SetValue(TopMaterialProperty, value);
        }


        public static readonly DependencyProperty BottomMaterialProperty = DependencyProperty.Register(nameof(BottomMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                       new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material BottomMaterial
        {
            get => (Material)GetValue(BottomMaterialProperty);
            set => SetValue(BottomMaterialProperty, value);
        }


        public static readonly DependencyProperty LeftMaterialProperty = DependencyProperty.Register(nameof(LeftMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                     new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material LeftMaterial
        {
            get => (Material)GetValue(LeftMaterialProperty);
            set => SetValue(LeftMaterialProperty, value);
        }


        public static readonly DependencyProperty RightMaterialProperty = DependencyProperty.Register(nameof(RightMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                      new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material RightMaterial
        {
            get => (Material)GetValue(RightMaterialProperty);
            set => SetValue(RightMaterialProperty, value);
        }


        public static readonly DependencyProperty FrontMaterialProperty = DependencyProperty.Register(nameof(FrontMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                      new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material FrontMaterial
        {
            get => (Material)GetValue(FrontMaterialProperty);
            set => SetValue(FrontMaterialProperty, value);
        }


        public static readonly DependencyProperty BackMaterialProperty = DependencyProperty.Register(nameof(BackMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                     new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material BackMaterial
        {
            get => (Material)GetValue(BackMaterialProperty);
            set => SetValue(BackMaterialProperty, value);
        }


        /// <summary>
        /// Used for every side whose own material is null; if it is null too, that side ends up
        /// with no material. A change refreshes all six sides, since any of them may depend on it.
        /// </summary>
        public static readonly DependencyProperty FallbackMaterialProperty = DependencyProperty.Register(nameof(FallbackMaterial), typeof(Material), typeof(MultiMaterialBoxVisual3D),
                                                                                                         new PropertyMetadata(null, OnMultiMaterialBoxVisual3DPropertyChanged));
        [TypeConverter(typeof(MaterialTypeConverter))]
        public Material FallbackMaterial
        {
            get => (Material)GetValue(FallbackMaterialProperty);
            set => SetValue(FallbackMaterialProperty, value);
        }


        /// <summary>
        /// Passed to CreateMultiMaterialBox when the model is built. Later toggles are applied by
        /// RefreshMaterial, which sets or clears each side's BackMaterial without rebuilding.
        /// </summary>
        public static readonly DependencyProperty IsTwoSidedMaterialProperty = DependencyProperty.Register(nameof(IsTwoSidedMaterial), typeof(bool), typeof(MultiMaterialBoxVisual3D),
                                                                                                   new PropertyMetadata(false, OnMultiMaterialBoxVisual3DPropertyChanged));
        /// <summary>
        /// Gets or sets a value indicating whether generated materials (Front, Back, Top, Bottom, ...) will be one or two sided material. 
        /// When True, each materal will have: Material and BackMaterial set to correct material.
        /// </summary>
        /// <value><c>true</c> if materials are two sided; otherwise, <c>false</c>.</value>
        public bool IsTwoSidedMaterial
        {
            get => (bool)GetValue(IsTwoSidedMaterialProperty);
            set => SetValue(IsTwoSidedMaterialProperty, value);
        }


        /// <summary>
        /// Read-only key: only code holding the key, here SetModel, can write Model, while outside
        /// code can only read it.
        /// </summary>
        private static readonly DependencyPropertyKey ModelPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Model), typeof(Model3D), typeof(MultiMaterialBoxVisual3D),
                                                                                                             new PropertyMetadata());


        /// <summary>
        /// Holds the same instance that SetModel last assigned to Content.
        /// </summary>
        public Model3D Model => (Model3D)GetValue(ModelPropertyKey.DependencyProperty);

        /// <summary>
        /// The side accessors treat the group's children as ordered top, bottom, left, right,
        /// front, back, and return null for any other child count. Reading one can trigger a build
        /// through GetCurrentModel3DGroup.
        /// </summary>
        public GeometryModel3D TopSideModel
        {
            get
            {
                var model3DGroup = GetCurrentModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[0] as GeometryModel3D;
            }
        }
        public GeometryModel3D BottomSideModel
        {
            get
            {
                var model3DGroup = GetCurrentModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[1] as GeometryModel3D;
            }
        }
        public GeometryModel3D LeftSideModel
        {
            get
            {
                var model3DGroup = GetCurrentModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[2] as GeometryModel3D;
            }
        }
        public GeometryModel3D RightSideModel
        {
            get
            {
                var model3DGroup = GetCurrentModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[3] as GeometryModel3D;
            }
        }
        public GeometryModel3D FrontSideModel
        {
            get
            {
                var model3DGroup = GetCurrentModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[4] as GeometryModel3D;
            }
        }
        public GeometryModel3D BackSideModel
        {
            get
            {
                var model3DGroup = GetCurrentModel3DGroup();
                if (model3DGroup == null || model3DGroup.Children.Count != 6)
                    return null;

                return model3DGroup.Children[5] as GeometryModel3D;
            }
        }


        /// <summary>
        /// Registered only on this class's own properties, so d is this class or a subclass, and
        /// the virtual RefreshMaterial runs on it.
        /// </summary>
        private static void OnMultiMaterialBoxVisual3DPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var visual = d as MultiMaterialBoxVisual3D;
            visual.RefreshMaterial();
        }


        /// <summary>
        /// Compares by reference with Content, so passing the instance already shown writes
        /// nothing. Otherwise Model is updated first, then Content.
        /// </summary>
        protected void SetModel(Model3D newModel)
        {
            if (this.Content != newModel)
            {
                SetValue(ModelPropertyKey, newModel);
                Content = newModel;
            }
        }
        
        /// <summary>
        /// Updates materials in place on the existing side models, and each assignment is guarded
        /// so an unchanged material is not set again. Every read of a side property goes through
        /// GetCurrentModel3DGroup, which can call CreateModel if Content is not yet a Model3DGroup.
        /// </summary>
        protected virtual void RefreshMaterial()
        {
            // Skipped while isInitializing is set, so property changes made during initialization
            // leave the model alone.
            if (isInitializing)
                return;

            // Example: with TopMaterial null and FallbackMaterial red, the top resolves to red,
            // while sides with their own material keep it.
            GetActualMaterials(out Material topMaterial, out Material bottomMaterial, out Material leftMaterial, out Material rightMaterial, out Material frontMaterial, out Material backMaterial);


            if (TopSideModel != null)
            {
                if (TopSideModel.Material != topMaterial)
                    TopSideModel.Material = topMaterial;

                // IsTwoSidedMaterial methrials will have the same material for both sides; if false we use null
                if (IsTwoSidedMaterial)
                {
                    if (TopSideModel.BackMaterial != topMaterial)
                        TopSideModel.BackMaterial = topMaterial;
                }
                else
                {
                    if (TopSideModel.BackMaterial != null)
                        TopSideModel.BackMaterial = null;
                }
            }

            // The remaining sides follow the same pattern as the top, each with its own resolved
            // material and the same two-sided rule.
            if (BottomSideModel != null)
            {
                if (BottomSideModel.Material != bottomMaterial)
                    BottomSideModel.Material = bottomMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (BottomSideModel.BackMaterial != bottomMaterial)
                        BottomSideModel.BackMaterial = bottomMaterial;
                }
                else
                {
                    if (BottomSideModel.BackMaterial != null)
                        BottomSideModel.BackMaterial = null;
                }
            }

            if (LeftSideModel != null)
            {
                if (LeftSideModel.Material != leftMaterial)
                    LeftSideModel.Material = leftMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (LeftSideModel.BackMaterial != leftMaterial)
                        LeftSideModel.BackMaterial = leftMaterial;
                }
                else
                {
                    if (LeftSideModel.BackMaterial != null)
                        LeftSideModel.BackMaterial = null;
                }
            }

            if (RightSideModel != null)
            {
                if (RightSideModel.Material != rightMaterial)
                    RightSideModel.Material = rightMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (RightSideModel.BackMaterial != rightMaterial)
                        RightSideModel.BackMaterial = rightMaterial;
                }
                else
                {
                    if (RightSideModel.BackMaterial != null)
                        RightSideModel.BackMaterial = null;
                }
            }

            if (FrontSideModel != null)
            {
                if (FrontSideModel.Material != frontMaterial)
                    FrontSideModel.Material = frontMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (FrontSideModel.BackMaterial != frontMaterial)
                        FrontSideModel.BackMaterial = frontMaterial;
                }
                else
                {
                    if (FrontSideModel.BackMaterial != null)
                        FrontSideModel.BackMaterial = null;
                }
            }

            if (BackSideModel != null)
            {
                if (BackSideModel.Material != backMaterial)
                    BackSideModel.Material = backMaterial;

                if (IsTwoSidedMaterial)
                {
                    if (BackSideModel.BackMaterial != backMaterial)
                        BackSideModel.BackMaterial = backMaterial;
                }
                else
                {
                    if (BackSideModel.BackMaterial != null)
                        BackSideModel.BackMaterial = null;
                }
            }
        }

        /// <summary>
        /// Each out value is the side's own material when it is non-null, else FallbackMaterial,
        /// which may itself be null.
        /// </summary>
        private void GetActualMaterials(out Material topMaterial, out Material bottomMaterial, out Material leftMaterial, out Material rightMaterial, out Material frontMaterial, out Material backMaterial)
        {
            topMaterial = (this.TopMaterial != null) ? this.TopMaterial : this.FallbackMaterial;
            bottomMaterial = (this.BottomMaterial != null) ? this.BottomMaterial : this.FallbackMaterial;
            leftMaterial = (this.LeftMaterial != null) ? this.LeftMaterial : this.FallbackMaterial;
            rightMaterial = (this.RightMaterial != null) ? this.RightMaterial : this.FallbackMaterial;
            frontMaterial = (this.FrontMaterial != null) ? this.FrontMaterial : this.FallbackMaterial;
            backMaterial = (this.BackMaterial != null) ? this.BackMaterial : this.FallbackMaterial;
        }

        /// <summary>
        /// Returns Content as a group, calling CreateModel once when Content is not a Model3DGroup.
        /// It can still return null if the rebuilt content is not a group.
        /// </summary>
        private Model3DGroup GetCurrentModel3DGroup()
        {
            var model3DGroup = this.GetContent() as Model3DGroup;

            if (model3DGroup == null)
            {
                CreateModel();
                model3DGroup = this.GetContent() as Model3DGroup;
            }

            return model3DGroup;
        }

        /// <summary>
        /// Full rebuild: materials are resolved the same way RefreshMaterial resolves them, and
        /// SetModel then replaces Content, discarding the previous side models.
        /// </summary>
        protected override void CreateModel()
        {
            Model3D model;

            GetActualMaterials(out Material topMaterial, out Material bottomMaterial, out Material leftMaterial, out Material rightMaterial, out Material frontMaterial, out Material backMaterial);

            // IsTwoSidedMaterial is handed to the factory at build time; later changes are handled
            // by RefreshMaterial without a rebuild.
            model = Model3DFactory.CreateMultiMaterialBox(this.CenterPosition, this.Size,
                                                   XCellsCount, YCellsCount, ZCellsCount,
                                                   topMaterial, bottomMaterial, leftMaterial, rightMaterial, frontMaterial, backMaterial,
                                                   this.IsTwoSidedMaterial);

            SetModel(model);
        }
    }
}
