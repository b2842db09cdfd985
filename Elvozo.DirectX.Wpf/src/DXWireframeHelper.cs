using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.DirectX.Materials;
using Color4 = SharpDX.Color4;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DXWireframeHelper defines static methods to set material's line material
    /// so Elvozo.DXEngine.Wpf is able to render lines from triangles whithin the model that has LineMaterial.
    /// </summary>
    public class DXWireframeHelper
    {
        /// <summary>
        /// Adds LineMaterial to all MeshGeometry3D objects that are children of ModelVisual3D with Elvozo.DirectX.
        /// </summary>
        /// <remarks>
        /// To remove this line material, you need to call ClearLineMaterial method.
        /// </remarks>
        /// <param name="visual3D">Visual 3D object</param>
        /// <param name="lineThickness">line thickness in DIPs (Device independent pixels)</param>
        /// <param name="lineColor">line color</param>
        /// <param name="preserveLineColor">if true then line color is taken from material's Diffuse or Emissive color and the lineColor parameter is ignored.</param>
        public static void SetLineMaterial(ModelVisual3D visual3D, double lineThickness, Color lineColor, bool preserveLineColor)
        {
            var lineMaterial = new LineMaterial(lineColor.ToColor4(), (float)lineThickness);
            SetLineMaterial(visual3D, lineMaterial, preserveLineColor);
        }

        /// <summary>
        /// Adds LineMaterial to all MeshGeometry3D objects that are children of the model
        /// </summary>
        /// <remarks>
        /// To remove this line material, you need to call ClearLineMaterial method.
        /// </remarks>
        /// <param name="model">Model3D</param>
        /// <param name="lineThickness">line thickness in DIPs (Device independent pixels)</param>
        /// <param name="lineColor">line color</param>
        /// <param name="preserveLineColor">if true then line color is taken from material's Diffuse or Emissive color and the lineColor parameter is ignored.</param>
        public static void SetLineMaterial(Model3D model, double lineThickness, Color lineColor, bool preserveLineColor)
        {
            SetLineMaterial(model, new LineMaterial(lineColor.ToColor4(), (float)lineThickness), preserveLineColor);
        }

        /// <summary>
        /// Adds LineMaterial to all MeshGeometry3D objects that are children of the model
        /// </summary>
        /// <remarks>
        /// To remove this line material, you need to call ClearLineMaterial method.
        /// </remarks>
        /// <param name="model">Model3D</param>
        /// <param name="lineMaterial">LineMaterial</param>
        /// <param name="preserveLineColor">if true then line color is taken from material's Diffuse or Emissive color and the lineColor parameter is ignored.</param>
        public static void SetLineMaterial(Model3D model, LineMaterial lineMaterial, bool preserveLineColor)
        {
            var geometryModel3D = model as GeometryModel3D;
            if (geometryModel3D != null)
            {
                // Only one material per mesh is looked at: the front Material when it is set,
                // otherwise BackMaterial, so a mesh with both gets the line style on its front
                // material alone.
                System.Windows.Media.Media3D.Material material = geometryModel3D.Material ?? geometryModel3D.BackMaterial;

                // A mesh with neither a front nor a back material is left as it is, because there
                // is no WPF material to attach the line material to.
                if (material == null)
                    return;

                LineMaterial lineMaterialToUse;

                // With preserveLineColor a new LineMaterial is made for each mesh, keeping the
                // given thickness but taking the colour from that mesh's material; the given
                // lineColor is used only where no colour can be read from the material.
                if (preserveLineColor)
                    lineMaterialToUse = new LineMaterial(GetMaterialColor(material, lineMaterial.LineColor), lineMaterial.LineThickness);
                else
                    lineMaterialToUse = lineMaterial;

                // The line material is attached to the WPF material object and not to the mesh, so
                // any other mesh that shares this material is also drawn as lines.
                WpfMaterial.SetUsedDXMaterial(material, lineMaterialToUse);
            }
            else
            {
                // Models that are neither GeometryModel3D nor Model3DGroup, such as lights, are
                // skipped without any error.
                var model3DGroup = model as Model3DGroup;
                if (model3DGroup != null)
                {
                    foreach (Model3D childModel in model3DGroup.Children)
                    {
                        // Recursion follows nested groups to any depth; the original lineMaterial
                        // is passed down, never the per-mesh copy, so every mesh reads its own
                        // colour.
                        SetLineMaterial(childModel, lineMaterial, preserveLineColor);
                    }
                }
            }
        }

        /// <summary>
        /// Removes line material from Model3D object
        /// </summary>
        /// <param name="visual3D">Visual 3D object</param>
        /// <param name="parentDXDevice">parent Direct3D resources manager</param>
        public static void ClearLineMaterial(ModelVisual3D visual3D, DXDevice parentDXDevice)
        {
            if (visual3D.Children.Count > 0)
            {
                // Only ModelVisual3D children are visited; other Visual3D types among the children
                // are not cleared.
                foreach (ModelVisual3D visualChild in visual3D.Children.OfType<ModelVisual3D>())
                {
                    ClearLineMaterial(visualChild, parentDXDevice);
                }
            }

            // Children are cleared before the visual's own Content, which is the same order
            // SetLineMaterial uses.
            if (visual3D.Content != null)
                ClearLineMaterial(visual3D.Content, parentDXDevice);
        }

        /// <summary>
        /// Removes line material from Model3D object
        /// </summary>
        /// <param name="model">WPF Model3D object</param>
        /// <param name="parentDXDevice">parent Direct3D resources manager</param>
        public static void ClearLineMaterial(Model3D model, DXDevice parentDXDevice)
        {
            var geometryModel3D = model as GeometryModel3D;
            if (geometryModel3D != null)
            {
                // The material is picked by the same rule SetLineMaterial uses, so the material
                // that is cleared is the one that had the line material set.
                System.Windows.Media.Media3D.Material material = geometryModel3D.Material ?? geometryModel3D.BackMaterial;

                if (material == null)
                    return;

                // parentDXDevice is passed on to ClearUsedDXMaterial when the line material is
                // removed.
                WpfMaterial.ClearUsedDXMaterial(material, parentDXDevice);
            }
            else
            {
                var model3DGroup = model as Model3DGroup;
                if (model3DGroup != null)
                {
                    foreach (Model3D childModel in model3DGroup.Children)
                    {
                        ClearLineMaterial(childModel, parentDXDevice);
                    }
                }
            }
        }




        // Obsolete

        /// <summary>
        /// Sets current DirectX material to LineMaterial so all triangles are rendered as lines.
        /// </summary>
        /// <param name="visual3D">Visual3D object that has Content set to GeometryModel3D</param>
        /// <param name="lineThickness">line thickness in DIPs (Device independent pixels)</param>
        /// <param name="lineColor">line color</param>
        /// <param name="preserveLineColor">if true then line color is taken from material's Diffuse or Emissive color and the lineColor parameter is ignored.</param>
        /// <param name="parentDXDevice">parent Direct3D resources manager</param>
        [System.Obsolete("Please use SetLineMaterial methods that do not ask for parentDXDevice parameter.")]
        public static void SetLineMaterial(ModelVisual3D visual3D, double lineThickness, Color lineColor, bool preserveLineColor, DXDevice parentDXDevice)
        {
            var lineMaterial = new LineMaterial(lineColor.ToColor4(), (float)lineThickness);
            SetLineMaterial(visual3D, lineMaterial, preserveLineColor);
        }

        /// <summary>
        /// Sets current DirectX material to LineMaterial so all triangles are rendered as lines.
        /// </summary>
        /// <param name="model">Model3D object (GeometryModel3D or Model3DGroup)</param>
        /// <param name="lineThickness">line thickness in DIPs (Device independent pixels)</param>
        /// <param name="lineColor">line color</param>
        /// <param name="preserveLineColor">if true then line color is taken from material's Diffuse or Emissive color and the lineColor parameter is ignored.</param>
        /// <param name="parentDXDevice">parent Direct3D resources manager</param>
        [System.Obsolete("Please use SetLineMaterial methods that do not ask for parentDXDevice parameter.")]
        public static void SetLineMaterial(Model3D model, double lineThickness, Color lineColor, bool preserveLineColor, DXDevice parentDXDevice)
        {
            SetLineMaterial(model, new LineMaterial(lineColor.ToColor4(), (float)lineThickness), preserveLineColor);
        }

        /// <summary>
        /// Sets current DirectX material to LineMaterial so all triangles are rendered as lines.
        /// </summary>
        /// <param name="model">Model3D object (GeometryModel3D or Model3DGroup)</param>
        /// <param name="lineMaterial">LineMaterial</param>
        /// <param name="preserveLineColor">if true then line color is taken from material's Diffuse or Emissive color and the lineColor parameter is ignored.</param>
        /// <param name="parentDXDevice">parent Direct3D resources manager</param>
        [System.Obsolete("Please use SetLineMaterial methods that do not ask for parentDXDevice parameter.")]
        public static void SetLineMaterial(Model3D model, LineMaterial lineMaterial, bool preserveLineColor, DXDevice parentDXDevice)
        {
            // The parentDXDevice argument is ignored; this overload only forwards to the version
            // without it.
            SetLineMaterial(model, lineMaterial, preserveLineColor);
        }



        /// <summary>
        /// Private, so public callers reach it through the overloads that take a thickness and a
        /// colour.
        /// </summary>
        private static void SetLineMaterial(ModelVisual3D visual3D, LineMaterial lineMaterial, bool preserveLineColor)
        {
            if (visual3D.Children.Count > 0)
            {
                // Only ModelVisual3D children are visited; other Visual3D types are skipped.
                foreach (ModelVisual3D visualChild in visual3D.Children.OfType<ModelVisual3D>())
                {
                    SetLineMaterial(visualChild, lineMaterial, preserveLineColor);
                }
            }

            if (visual3D.Content != null)
                SetLineMaterial(visual3D.Content, lineMaterial, preserveLineColor);
        }
        #region GetMaterialColor
        /// <summary>
        /// Returns color of Diffuse or Emissive material if such material is set.
        /// </summary>
        /// <remarks>
        /// Returns defaultColor parameter if this material does not have Diffuse or Emissive materials.
        /// </remarks>
        /// <param name="material">material</param>
        /// <param name="defaultColor">default color</param>
        /// <returns>Color4</returns>
        public static Color4 GetMaterialColor(Material material, Color4 defaultColor)
        {
            if (material == null)
                return defaultColor;

            // Diffuse is checked first, so a material that has both a diffuse and an emissive
            // colour gives its diffuse colour.
            var diffuseMaterial = material as IDiffuseMaterial;
            if (diffuseMaterial != null)
            {
                // The diffuse colour is combined with the material's own Alpha, while the emissive
                // colour below gets no alpha argument.
                return diffuseMaterial.DiffuseColor.ToColor4(diffuseMaterial.Alpha);
            }

            var emissiveMaterial = material as IEmissiveMaterial;
            if (emissiveMaterial != null)
            {
                return emissiveMaterial.EmissiveColor.ToColor4();
            }

            return defaultColor;
        }

        /// <summary>
        /// Returns color of Diffuse or Emissive material if such material is set.
        /// </summary>
        /// <remarks>
        /// Returns defaultColor parameter if this material does not have Diffuse or Emissive materials.
        /// </remarks>
        /// <param name="material">material</param>
        /// <param name="defaultColor">default color</param>
        /// <returns>Color4</returns>
        public static Color4 GetMaterialColor(System.Windows.Media.Media3D.Material material, Color4 defaultColor)
        {
            if (material == null)
                return defaultColor;

            // A DiffuseMaterial set directly takes priority over any MaterialGroup handling.
            var diffuseMaterial = material as DiffuseMaterial;
            if (diffuseMaterial == null)
            {
                var standaloneEmissiveMaterial = material as EmissiveMaterial;
                if (standaloneEmissiveMaterial != null)
                    return standaloneEmissiveMaterial.Color.ToColor4();

                var materialGroup = material as MaterialGroup;
                if (materialGroup != null)
                {
                    // Children are read in order and the first diffuse or emissive child wins; for
                    // example, [Emissive, Diffuse] gives the emissive colour and [Diffuse,
                    // Emissive] gives the diffuse colour. Nested MaterialGroups are not searched.
                    foreach (System.Windows.Media.Media3D.Material childMaterial in materialGroup.Children)
                    {
                        diffuseMaterial = childMaterial as DiffuseMaterial;
                        if (diffuseMaterial != null)
                            break;

                        var emissiveMaterial = childMaterial as EmissiveMaterial;
                        if (emissiveMaterial != null)
                        {
                            // The emissive colour is returned straight away, so the brush check
                            // below applies only to diffuse materials.
                            return emissiveMaterial.Color.ToColor4();
                        }
                    }
                }
            }

            Color4 materialColor = defaultColor;
            if (diffuseMaterial != null)
            {
                // Only a SolidColorBrush gives a colour; a gradient, image or null brush makes
                // this return defaultColor even though a diffuse material was found.
                var solidColorBrush = diffuseMaterial.Brush as SolidColorBrush;
                if (solidColorBrush != null)
                    materialColor = solidColorBrush.Color.ToColor4();
            }

            return materialColor;
        }
        #endregion
    }
}
