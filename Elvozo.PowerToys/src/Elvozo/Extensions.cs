using System;
using System.Text;
using Elvozo.Utilities;
using Elvozo.Visuals;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Elvozo
{
    /// <summary>
    /// Static Extensions class defines helper extension methods.
    /// </summary>
    public static class Extensions
    {
        public static Vector3D ToVector3D(this Point3D position)
        {
            return new Vector3D(position.X, position.Y, position.Z);
        }

        public static Point3D ToPoint3D(this Vector3D vector3D)
        {
            return new Point3D(vector3D.X, vector3D.Y, vector3D.Z);
        }
        
        /// <summary>
        /// Helper method.
        /// <para>
        /// This method takes this Model3D and return it wrapped into ModelVisual3D object.
        /// </para>
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <returns>ModelVisual3D</returns>
        public static ModelVisual3D CreateModelVisual3D(this Model3D model3D)
        {
            return new ModelVisual3D { Content = model3D };
        }


        /// <summary>
        /// Helper method.
        /// <para>
        /// This method takes this Model3D and return it wrapped into ContentVisual3D object.
        /// </para>
        /// </summary>
        /// <param name="model3D">Model3D</param>
        /// <returns>ContentVisual3D</returns>
        public static ContentVisual3D CreateContentVisual3D(this Model3D model3D)
        {
            return new ContentVisual3D { Content = model3D };
        }




        /// <summary>
        /// Helper extension method that returns a Point3D that is in the center of the Rect3D.
        /// </summary>
        /// <param name="bounds">this Rect3D</param>
        /// <returns>Point3D</returns>
        public static Point3D GetCenterPosition(this Rect3D bounds)
        {
            if (bounds.IsEmpty)
                return new Point3D(double.NaN, double.NaN, double.NaN);

            return new Point3D(bounds.X + bounds.SizeX * 0.5, bounds.Y + bounds.SizeY * 0.5, bounds.Z + bounds.SizeZ * 0.5);
        }


        /// <summary>
        /// Helper extension method that returns diagonal length of a Rect3D.
        /// </summary>
        /// <param name="bounds">this Rect3D</param>
        /// <returns>diagonal length</returns>
        public static double GetDiagonalLength(this Rect3D bounds)
        {

            if (bounds.IsEmpty)
                return 0.0;

            return Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ);
        }


        public static Point3D[] GetCorners(this Rect3D bounds)
        {
            var corners = new Point3D[8];
            
            GetCorners(bounds, corners);

            return corners;
        }

        public static void GetCorners(this Rect3D bounds, Point3D[] corners)
        {
            if (corners == null) 
                throw new ArgumentNullException(nameof(corners));
            
            if (corners.Length < 8) 
                throw new ArgumentException("corners array must have 8 items");

            double minX = bounds.X, minY = bounds.Y, minZ = bounds.Z;
            double maxX = bounds.X + bounds.SizeX, maxY = bounds.Y + bounds.SizeY, maxZ = bounds.Z + bounds.SizeZ;

            corners[0] = new Point3D(minX, maxY, maxZ);
            corners[1] = new Point3D(maxX, maxY, maxZ);
            corners[2] = new Point3D(maxX, minY, maxZ);
            corners[3] = new Point3D(minX, minY, maxZ);
            corners[4] = new Point3D(minX, maxY, minZ);
            corners[5] = new Point3D(maxX, maxY, minZ);
            corners[6] = new Point3D(maxX, minY, minZ);
            corners[7] = new Point3D(minX, minY, minZ);
        }


        public static void DumpHierarchy(this Viewport3D viewport3D)
        {
            Dumper.WriteDebug(Dumper.GetObjectHierarchyString(viewport3D));
        }

        public static void DumpHierarchy(this Visual3D visual3D)
        {
            Dumper.WriteDebug(Dumper.GetObjectHierarchyString(visual3D));
        }

        public static void DumpHierarchy(this Model3D model3D)
        {
            Dumper.WriteDebug(Dumper.GetObjectHierarchyString(model3D));
        }


        /// <summary>
        /// Dump the matrix content with to the debug output.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="numberOfDecimals"></param>
        public static void Dump(this Matrix3D matrix, int numberOfDecimals = 2)
        {
            Dumper.DumpMatrix3D(matrix, numberOfDecimals);
        }

        /// <summary>
        /// Dump the content to debug output
        /// </summary>
        /// <param name="model"></param>
        public static void Dump(this Model3D model)
        {
            Utilities.Dumper.Dump(model);
        }
        
        /// <summary>
        /// Dump the geometry content to debug output
        /// </summary>
        /// <param name="geometry"></param>
        public static void Dump(this Geometry3D geometry)
        {
            Utilities.Dumper.Dump(geometry);
        }

        /// <summary>
        /// Dump the geometry content to debug output
        /// </summary>
        /// <param name="geometry"></param>
        /// <param name="maxLineCount"></param>
        /// <param name="valuesStringFormat"></param>
        public static void Dump(this Geometry3D geometry, int maxLineCount, string valuesStringFormat)
        {
            Utilities.Dumper.WriteDebug(Utilities.Dumper.GetDumpString(geometry, maxLineCount, valuesStringFormat));
        }

        /// <summary>
        /// Dump the transform content to debug output
        /// </summary>
        /// <param name="transform"></param>
        public static void Dump(this Transform3D transform)
        {
            Utilities.Dumper.WriteDebug(Utilities.Dumper.GetTransformText(transform));
        }


        /// <summary>
        /// Dump the material content to debug output
        /// </summary>
        /// <param name="material"></param>
        public static void Dump(this Material material)
        {
            Utilities.Dumper.WriteDebug(Utilities.Dumper.GetMaterialText(material));
        }

        /// <summary>
        /// Dump the bounds to debug output
        /// </summary>
        /// <param name="bounds"></param>
        public static void Dump(this Rect3D bounds)
        {
            Utilities.Dumper.WriteDebug(Utilities.Dumper.GetBoundsText(bounds));
        }




        /// <summary>
        /// Helper method that sets the name of the Model3D.
        /// Name must start with letter or underscore and contain only letters, digits and underscore; if this is not the case, every non-valid character is replaced with underscore.
        /// <para>
        /// When using this method in Silverlight or WPF, the Model3D must be added to parent Visual3D before calling this method. In that case,
        /// the name can also be set in XAML: Model3D x:Name="myModel" 
        /// </para>
        /// </summary>
        /// <param name="model3D"></param>
        /// <param name="name"></param>
        /// <returns>.T. if the name is a valid name or false if a invald character was replace with an underscore</returns>
        public static bool SetName(this Model3D model3D, string name)
        {
            return SetNameOnDependencyObject(model3D, name);
        }
        
        /// <summary>
        /// Helper method that sets the name of the MeshGeometry3D.
        /// Name must start with letter or underscore and contain only letters, digits and underscore; if this is not the case, every non-valid character is replaced with underscore.
        /// <para>
        /// When using this method in Silverlight or WPF, the Model3D must be added to parent Visual3D before calling this method. In that case,
        /// the name can also be set in XAML: Model3D x:Name="myModel" 
        /// </para>
        /// </summary>
        /// <param name="meshGeometry3D"></param>
        /// <param name="name"></param>
        /// <returns>.T. if the name is a valid name or false if a invald character was replace with an underscore</returns>
        public static bool SetName(this MeshGeometry3D meshGeometry3D, string name)
        {
            return SetNameOnDependencyObject(meshGeometry3D, name);
        }

        /// <summary>
        /// Helper method that sets the name of the Visual3D.
        /// Name must start with letter or underscore and contain only letters, digits and underscore; if this is not the case, every non-valid character is replaced with underscore.
        /// <para>
        /// When using this method in Silverlight or WPF, the Model3D must be added to parent Visual3D before calling this method. In that case,
        /// the name can also be set in XAML: Model3D x:Name="myModel" 
        /// </para>
        /// </summary>
        /// <param name="visual3D"></param>
        /// <param name="name"></param>
        /// <returns>.T. if the name is a valid name or false if a invald character was replace with an underscore</returns>
        public static bool SetName(this Visual3D visual3D, string name)
        {
            return SetNameOnDependencyObject(visual3D, name);
        }

        /// <summary>
        /// Helper method that sets the name of the Material.
        /// Name must start with letter or underscore and contain only letters, digits and underscore; if this is not the case, every non-valid character is replaced with underscore.
        /// <para>
        /// When using this method in Silverlight or WPF, the Model3D must be added to parent Visual3D before calling this method. In that case,
        /// the name can also be set in XAML: Model3D x:Name="myModel" 
        /// </para>
        /// </summary>
        /// <param name="material"></param>
        /// <param name="name"></param>
        /// <returns>.T. if the name is a valid name or false if a invald character was replace with an underscore</returns>
        public static bool SetName(this Material material, string name)
        {
            return SetNameOnDependencyObject(material, name);
        }


        /// <summary>
        /// Helper method that gets the name of the Model3D.
        /// <para>
        /// To set the name use the SetName method or when using this method in Silverlight or WPF, the Model3D also supports to set the name in XAML: Model3D x:Name="myModel" 
        /// </para>
        /// </summary>
        /// <param name="model3D"></param>
        public static string GetName(this Model3D model3D)
        {
            return model3D.GetValue(FrameworkElement.NameProperty) as string;
        }
        
        /// <summary>
        /// Helper method that gets the name of the MeshGeometry3D.
        /// <para>
        /// To set the name use the SetName method or when using this method in Silverlight or WPF, the MeshGeometry3D also supports to set the name in XAML: Model3D x:Name="myMesh" 
        /// </para>
        /// </summary>
        /// <param name="meshGeometry3D"></param>
        public static string GetName(this MeshGeometry3D meshGeometry3D)
        {
            return meshGeometry3D.GetValue(FrameworkElement.NameProperty) as string;
        }

        /// <summary>
        /// Helper method that gets the name of the Visual3D.
        /// <para>
        /// To set the name use the SetName method or when using this method in Silverlight or WPF, the Visual3D also supports to set the name in XAML: Visual3D x:Name="myVisual" 
        /// </para>
        /// </summary>
        /// <param name="visual3D"></param>
        /// <returns></returns>
        public static string GetName(this Visual3D visual3D)
        {
            return visual3D.GetValue(FrameworkElement.NameProperty) as string;
        }

        /// <summary>
        /// Helper method that gets the name of the Material.
        /// <para>
        /// To set the name use the SetName method or when using this method in Silverlight or WPF, the Material also supports to set the name in XAML: Material x:Name="myMaterial" 
        /// </para>
        /// </summary>
        /// <param name="material"></param>
        public static string GetName(this Material material)
        {
            return material.GetValue(FrameworkElement.NameProperty) as string;
        }


        /// <summary>
        /// Sets the DependencyObject name. Name must contain only letters, digits or underscore and must start with letter or underscore.
        /// Avery other character is replace with underscore.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="name"></param>
        /// <returns>false if there were some characters replaced by underscore</returns>
        private static bool SetNameOnDependencyObject(DependencyObject obj, string name)
        {
            if (name == null)
            {
                try
                {
                    obj.ClearValue(FrameworkElement.NameProperty);
                    return true;
                }
                catch { }
            }

            bool wasValid = ValidateName(ref name, out string validatedName);
            if (!wasValid)
                name = validatedName;

            try
            {
                obj.SetValue(FrameworkElement.NameProperty, name);
            }
            catch { }

            return wasValid;
        }

        private static bool ValidateName(ref string originalName, out string validatedName)
        {
            if (string.IsNullOrEmpty(originalName))
            {
                validatedName = null;
                return true;
            }

            bool isValid = true;

            char c;
            for (int i = 0; i < originalName.Length; i++)
            {
                c = originalName[i];

                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    isValid = false;
                    break;
                }
            }

            if (!isValid)
            {
                StringBuilder sb = new StringBuilder(originalName.Length);

                if (!char.IsLetter(originalName[0]) && originalName[0] != '_')
                    sb.Append('_');

                for (int i = 0; i < originalName.Length; i++)
                {
                    c = originalName[i];

                    if (char.IsLetterOrDigit(c) || c == '_')
                        sb.Append(c);
                    else
                        sb.Append('_');
                }

                validatedName = sb.ToString();
            }
            else if (!char.IsLetter(originalName[0]) && originalName[0] != '_')
            {
                validatedName = "_" + originalName;
                isValid = false;
            }
            else
            {
                validatedName = null;
            }

            return isValid;
        }



        /// <summary>
        /// Extension method that iterates over each GeometryModel3D in the Model3DGroup. For each GeometryModel3D the action method is called.
        /// </summary>
        /// <param name="rootModel3DGroup">Model3DGroup instance</param>
        /// <param name="action">Action method that is called with each found GeometryModel3D.</param>
        public static void ForEachGeometryModel3D(this Model3DGroup rootModel3DGroup, Action<GeometryModel3D> action)
        {
            ModelIterator.IterateGeometryModel3DObjects(rootModel3DGroup, null, (GeometryModel3D geometryModel, Transform3D parentTransform) => action(geometryModel));
        }
        
        /// <summary>
        /// Extension method that iterates over each GeometryModel3D in the Visual3DCollection. For each GeometryModel3D the action method is called.
        /// </summary>
        /// <param name="visual3DCollection">Visual3DCollection instance</param>
        /// <param name="action">Action method that is called with each found GeometryModel3D.</param>
        public static void ForEachGeometryModel3D(this Visual3DCollection visual3DCollection, Action<GeometryModel3D> action)
        {
            ModelIterator.IterateGeometryModel3DObjects(visual3DCollection, null, (GeometryModel3D geometryModel, Transform3D parentTransform) => action(geometryModel));
        }
        
        /// <summary>
        /// Extension method that iterates over each GeometryModel3D in the ModelVisual3D. For each GeometryModel3D the action method is called.
        /// </summary>
        /// <param name="rootModelVisual3D">ModelVisual3D instance</param>
        /// <param name="action">Action method that is called with each found GeometryModel3D.</param>
        public static void ForEachGeometryModel3D(this ModelVisual3D rootModelVisual3D, Action<GeometryModel3D> action)
        {
            Model3D content = rootModelVisual3D.Content;

            if (content is not null)
                ModelIterator.IterateGeometryModel3DObjects(content, null, (GeometryModel3D geometryModel, Transform3D parentTransform) => action(geometryModel));

            ModelIterator.IterateGeometryModel3DObjects(rootModelVisual3D.Children, null, (GeometryModel3D geometryModel, Transform3D parentTransform) => action(geometryModel));
        }

        
        
        /// <summary>
        /// Extension method that iterates over each ModelVisual3D in the ModelVisual3D. For each ModelVisual3D the action method is called.
        /// </summary>
        /// <param name="rootModelVisual3D">ModelVisual3D instance</param>
        /// <param name="action">Action method that is called with each found ModelVisual3D.</param>
        public static void ForEachVisual3D(this ModelVisual3D rootModelVisual3D, Action<ModelVisual3D> action)
        {
            ModelIterator.IterateModelVisualsObjects(rootModelVisual3D, (ModelVisual3D modelVisual, Transform3D parentTransform) => action(modelVisual));
        }

        
        
        /// <summary>
        /// Extension method that iterates over each ModelVisual3D in the Visual3DCollection. For each ModelVisual3D the action method is called.
        /// </summary>
        /// <param name="visual3DCollection">Visual3DCollection instance</param>
        /// <param name="action">Action method that is called with each found ModelVisual3D.</param>
        public static void ForEachVisual3D(this Visual3DCollection visual3DCollection, Action<ModelVisual3D> action)
        {
            ModelIterator.IterateModelVisualsObjects(visual3DCollection, null, (ModelVisual3D modelVisual, Transform3D parentTransform) => action(modelVisual));
        }



        /// <summary>
        /// Gets the PolygonIndices value set with SetPolygonIndices method.
        /// </summary>
        /// <param name="meshGeometry3D"></param>
        /// <returns></returns>
        public static Int32Collection GetPolygonIndices(this MeshGeometry3D meshGeometry3D)
        {
            return meshGeometry3D.GetValue(MeshUtils.PolygonIndicesProperty) as Int32Collection;
        }
       

        /// <summary>
        /// Sets the PolygonIndices value.
        /// </summary>
        /// <param name="meshGeometry3D">MeshGeometry3D</param>
        /// <param name="polygonIndices">Indices to have Point3D values for each polygon (in the format for 3 points for each point (3 * 3))</param>
        public static void SetPolygonIndices(this MeshGeometry3D meshGeometry3D, Int32Collection polygonIndices)
        {
            meshGeometry3D.SetValue(MeshUtils.PolygonIndicesProperty, polygonIndices);
        }

        /// <summary>
        /// Extension method that iterates over the polygon indices of a MeshGeometry3D object and calculates the corresponding polygon positions. It takes into account the positions Transform,
        /// TriangleIndices, the polygon indices value specified with SetPolygonIndices method and an optional parentTransform
        /// </summary>
        /// <param name="meshGeometry3D"></param>
        /// <param name="parentTransform"></param>
        /// <returns></returns>
        public static Point3DCollection GetPolygonPositions(this MeshGeometry3D meshGeometry3D, Transform3D parentTransform = null)
        {
            return MeshUtils.GetPolygonPositions(meshGeometry3D, parentTransform);
        }
    }
}
