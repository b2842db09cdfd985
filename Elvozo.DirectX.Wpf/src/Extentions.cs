using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using SharpDX;

namespace Elvozo.DirectX
{
    /// <summary>
    /// This class provides extension methods for easier conversion between WPF and DXEngine objects and values.
    /// </summary>
    public static class Extentions
    {
        #region Color3 / Color4 Extentions with Premultiplied colors

        private const float ByteToFloat = 0.003921569f; // 1f / 255
        private const float ByteToFloatSquared = 1.53787e-05f; // 1f / (255f * 255f)


        /// <summary>
        /// Converts WPF Color to SharpDX Color3
        /// </summary>
        /// <param name="color">WPF Color</param>
        /// <returns>SharpDX Color3</returns>
        public static Color3 ToColor3(this System.Windows.Media.Color color)
        {
            return new Color3((float)color.R * ByteToFloat, (float)color.G * ByteToFloat, (float)color.B * ByteToFloat);
        }

        /// <summary>
        /// Converts WPF Color to SharpDX Color4
        /// </summary>
        /// <param name="color">WPF Color</param>
        /// <returns>SharpDX Color4</returns>
        public static Color4 ToColor4(this System.Windows.Media.Color color)
        {
            return new Color4((float)color.R * ByteToFloat, (float)color.G * ByteToFloat, (float)color.B * ByteToFloat, (float)color.A * ByteToFloat);
        }

        // Premultiplied colors:


        /// <summary>
        /// Converts  WPF Color to SharpDX Color4 with Alpha premultiplied with RGB values.
        /// WPF bitmaps use premultiplied alpha while DirectX samples regular alpha.
        /// If you use premultiplied WPF colors, then use ToColor4() method, otherwise use ToPremultipliedColor4() method 
        /// </summary>
        /// <param name="color">WPF colors</param>
        /// <returns>SharpDX.Color4 where Alpha contains 1/255 of original WPF color's Alpha value
        /// and RGB values are multiplied with Alpha (r = (r / 255) * (color.A / 255)) </returns>
        public static Color4 ToPremultipliedColor4(this System.Windows.Media.Color color)
        {
            if (color.A == 255)
                return color.ToColor4();

            float alpha = (float)color.A * ByteToFloat; // alpha (1/255)

            float alphaMultiplier = alpha * ByteToFloat;

            return new Color4((float)color.R * alphaMultiplier, (float)color.G * alphaMultiplier, (float)color.B * alphaMultiplier, alpha);
        }

        /// <summary>
        /// Converts  WPF Color to SharpDX Color3 with A premultiplied with RGB values.
        /// WPF bitmaps use premultiplied alpha while DirectX samples regular alpha.
        /// If you use premultiplied WPF colors, then use ToColor3() method, otherwise use ToPremultipliedColor3() method 
        /// </summary>
        /// <param name="color">WPF colors</param>
        /// <returns>SharpDX.Color3</returns>
        public static Color3 ToPremultipliedColor3(this System.Windows.Media.Color color)
        {
            if (color.A == 255)
                return color.ToColor3();

            float alpha = (float)color.A * ByteToFloatSquared;
            return new Color3((float)color.R * alpha, (float)color.G * alpha, (float)color.B * alpha);
        }

        /// <summary>
        /// Converts  WPF Color to SharpDX Color3 with A premultiplied with RGB values.
        /// </summary>
        /// <param name="color">WPF colors</param>
        /// <param name="alpha">alpha value that will be multiplied with color</param>
        /// <returns>SharpDX.Color3</returns>
        public static Color3 ToPremultipliedColor3(this System.Windows.Media.Color color, float alpha)
        {
            if (alpha >= 1f)
                return color.ToColor3();

            float a = alpha * ByteToFloat;
            return new Color3((float)color.R * a, (float)color.G * a, (float)color.B * a);
        }

        /// <summary>
        /// Converts SharpDX Color3 to Media Color. If values are out of byte range, then they are clamped to Media color range
        /// </summary>
        /// <param name="color">SharpDX Color3</param>
        /// <returns>Media Color</returns>
        public static System.Windows.Media.Color ToWpfColor(this Color3 color)
        {
            byte R = ToClampedByte(color.Red);
            byte G = ToClampedByte(color.Green);
            byte B = ToClampedByte(color.Blue);

            return System.Windows.Media.Color.FromRgb(R, G, B);
        }

        /// <summary>
        /// Converts SharpDX Color4 to Media Color. If values are out of byte range, then they are clamped to Media color range
        /// </summary>
        /// <param name="color">SharpDX Color4</param>
        /// <returns>Media Color</returns>
        public static System.Windows.Media.Color ToWpfColor(this Color4 color)
        {
            byte A = ToClampedByte(color.Alpha);
            byte R = ToClampedByte(color.Red);
            byte G = ToClampedByte(color.Green);
            byte B = ToClampedByte(color.Blue);

            return System.Windows.Media.Color.FromArgb(A, R, G, B);
        }

        private static byte ToClampedByte(float z)
        {
            if (z > 1)
                return 255;
            
            if (z < 0)
                return 0;

            return Convert.ToByte(z * 255);
        }

        #endregion



        #region Vector3 / Point3D Extentions

        /// <summary>
        /// Converts Media3D Vector3D to SharpDX Vector3
        /// </summary>
        /// <param name="vector">Media3D Vector3D</param>
        /// <returns>SharpDX Vector3</returns>
        public static Vector3 ToVector3(this System.Windows.Media.Media3D.Vector3D vector)
        {
            return new Vector3((float)vector.X, (float)vector.Y, (float)vector.Z);
        }

        /// <summary>
        /// Converts SharpDX Vector3 to Media3D Vector3D
        /// </summary>
        /// <param name="vector">SharpDX Vector3</param>
        /// <returns>Media3D Vector3D</returns>
        public static Vector3D ToWpfVector3D(this Vector3 vector)
        {
            return new Vector3D(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Converts Media3D Point3D to SharpDX Vector3
        /// </summary>
        /// <param name="point">Media3D Point3D</param>
        /// <returns>SharpDX Vector3</returns>
        public static Vector3 ToVector3(this System.Windows.Media.Media3D.Point3D point)
        {
            return new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        }


        /// <summary>
        /// Converts SharpDX Vector3 to  Media3D Point3D
        /// </summary>
        /// <param name="point">SharpDX Vector3</param>
        /// <returns>Media3D Point3D</returns>
        public static Point3D ToWpfPoint3D(this Vector3 point)
        {
            return new Point3D(point.X, point.Y, point.Z);
        }

        #endregion



        #region Matrix / Matrix3D Extentions


        /// <summary>
        /// Converts SharpDX Matrix to Media3D Matrix3D
        /// </summary>
        /// <param name="value">SharpDX Matrix</param>
        /// <returns>Media3D Matrix3D</returns>
        public static Matrix3D ToWpfMatrix3D(this SharpDX.Matrix value)
        {
            var result = new Matrix3D
                         {
                             M11 = value.M11,
                             M12 = value.M12,
                             M13 = value.M13,
                             M14 = value.M14,

                             M21 = value.M21,
                             M22 = value.M22,
                             M23 = value.M23,
                             M24 = value.M24,

                             M31 = value.M31,
                             M32 = value.M32,
                             M33 = value.M33,
                             M34 = value.M34,

                             OffsetX = value.M41,
                             OffsetY = value.M42,
                             OffsetZ = value.M43,
                             M44 = value.M44,
                         };

            return result;
        }


        /// <summary>
        /// Converts Media3D Matrix3D to SharpDX Matrix
        /// </summary>
        /// <param name="value">Media3D Matrix3D</param>
        /// <returns>SharpDX Matrix</returns>
        public static Matrix ToMatrix(this Matrix3D value)
        {
            var result = new Matrix
            {
                M11 = (float)value.M11,
                M12 = (float)value.M12,
                M13 = (float)value.M13,
                M14 = (float)value.M14,

                M21 = (float)value.M21,
                M22 = (float)value.M22,
                M23 = (float)value.M23,
                M24 = (float)value.M24,

                M31 = (float)value.M31,
                M32 = (float)value.M32,
                M33 = (float)value.M33,
                M34 = (float)value.M34,

                M41 = (float)value.OffsetX,
                M42 = (float)value.OffsetY,
                M43 = (float)value.OffsetZ,
                M44 = (float)value.M44,
            };

            return result;
        }

        #endregion


        #region Bounding Boxes

        /// <summary>
        /// Converts DXEngine Bounds to Media3D Rect3D
        /// </summary>
        /// <param name="bounds">DXEngine Bounds</param>
        /// <returns>Media3D Rect3D</returns>
        public static System.Windows.Media.Media3D.Rect3D ToRect3D(this Elvozo.DirectX.Bounds bounds)
        {
            if (bounds.IsEmpty)
                return System.Windows.Media.Media3D.Rect3D.Empty;

            return bounds.BoundingBox.ToRect3D();
        }

        /// <summary>
        /// Converts SharpDX BoundingBox to Media3D Rect3D
        /// </summary>
        /// <param name="boundingBox">SharpDX BoundingBox</param>
        /// <returns>Media3D Rect3D</returns>
        public static System.Windows.Media.Media3D.Rect3D ToRect3D(this BoundingBox boundingBox)
        {
            return new System.Windows.Media.Media3D.Rect3D(
                boundingBox.Minimum.X,
                boundingBox.Minimum.Y,
                boundingBox.Minimum.Z,
                boundingBox.Maximum.X - boundingBox.Minimum.X,
                boundingBox.Maximum.Y - boundingBox.Minimum.Y,
                boundingBox.Maximum.Z - boundingBox.Minimum.Z);
        }

        /// <summary>
        /// Converts Media3D Rect3D to SharpDX BoundingBox
        /// </summary>
        /// <param name="bounds">Media3D Rect3D</param>
        /// <returns>SharpDX BoundingBox</returns>
        public static BoundingBox ToBoundingBox(this System.Windows.Media.Media3D.Rect3D bounds)
        {
            var min = new Vector3((float)bounds.X, (float)bounds.Y, (float)bounds.Z);
            var max = new Vector3((float)(bounds.X + bounds.Size.X), (float)(bounds.Y + bounds.Size.Y), (float)(bounds.Z + bounds.Size.Z));

            return new BoundingBox(min, max);
        }

        /// <summary>
        /// Converts Media3D Rect3D to DXEngine Bounds
        /// </summary>
        /// <param name="bounds">Media3D Rect3D</param>
        /// <returns>DXEngine Bounds</returns>
        public static Bounds ToDXEngineBounds(this System.Windows.Media.Media3D.Rect3D bounds)
        {
            if (bounds.IsEmpty ||
                (bounds.SizeX == 0 && bounds.SizeY == 0 && bounds.SizeZ == 0))
                return new Bounds();

            var min = new Vector3((float)bounds.X, (float)bounds.Y, (float)bounds.Z);
            var max = new Vector3((float)(bounds.X + bounds.Size.X), (float)(bounds.Y + bounds.Size.Y), (float)(bounds.Z + bounds.Size.Z));

            return new Bounds( new BoundingBox(min, max));
        }

        /// <summary>
        /// Updates the dxBounds with values from wpfBounds.
        /// The method returns true if dxBounds were updated and false when nothing has changed. 
        /// </summary>
        /// <param name="dxBounds">existing DXEngine Bounds</param>
        /// <param name="wpfBounds">new Media3D Rect3D with updated values</param>
        /// <returns>true if dxBounds were updated and false when nothing has changed</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public static bool UpdateDXBounds(this Bounds dxBounds, ref System.Windows.Media.Media3D.Rect3D wpfBounds)
        {
            if (dxBounds.IsEmpty != wpfBounds.IsEmpty)
            {
                if (wpfBounds.IsEmpty)
                {
                    dxBounds.Clear();
                    return true;
                }

                // the code will continue with dxBounds.SetBoundingBox
            }
            else if (dxBounds.IsEmpty)
                return false;

            BoundingBox boundingBox = dxBounds.BoundingBox;
            Vector3 min = boundingBox.Minimum;
            Vector3 max = boundingBox.Maximum;

            if (min.X != (float)wpfBounds.X ||
                min.Y != (float)wpfBounds.Y ||
                min.Z != (float)wpfBounds.Z ||
                max.X != (float)(wpfBounds.X + wpfBounds.Size.X) ||
                max.Y != (float)(wpfBounds.Y + wpfBounds.Size.Y) ||
                max.Z != (float)(wpfBounds.Z + wpfBounds.Size.Z))
            {
                dxBounds.SetBoundingBox(wpfBounds.ToBoundingBox(), fireChangedEvent: false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates the dxBounds with values from wpfBounds.
        /// The method returns true if dxBounds were updated and false when nothing has changed. 
        /// </summary>
        /// <param name="dxBounds">existing DXEngine Bounds</param>
        /// <param name="wpfBounds">new Media3D Rect3D with updated values</param>
        /// <returns>true if dxBounds were updated and false when nothing has changed</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
        public static bool UpdateDXBounds(this Bounds dxBounds, System.Windows.Media.Media3D.Rect3D wpfBounds)
        {
            return UpdateDXBounds(dxBounds, ref wpfBounds);
        }

        #endregion



        #region WPF Transform to DXEngine Transformation

        /// <summary>
        /// Converts Media3D Transform3D to DXEngine Transformation
        /// </summary>
        /// <param name="transform">Media3D Transform3D</param>
        /// <returns>DXEngine Transformation</returns>
        public static Elvozo.DirectX.Transformation ToDXTransform(this System.Windows.Media.Media3D.Transform3D transform)
        {
            if (transform != null)
            {
                var matrix = transform.Value;

                if (!matrix.IsIdentity) // Only non-identity transformations are added
                    return new Transformation(matrix.ToMatrix());
            }

            return null;
        }

        /// <summary>
        /// Updates DXEngine Transformation obtained from ToDxTransform method when Transform3D object or its Value property was changed.
        /// </summary>
        /// <param name="dxTransformation">DXEngine Transformation</param>
        /// <param name="wpfTransform">Media3D Transform3D</param>
        public static void Update(this Elvozo.DirectX.Transformation dxTransformation, System.Windows.Media.Media3D.Transform3D wpfTransform)
        {
            if (wpfTransform == null || wpfTransform.Value.IsIdentity)
            {
                if (!dxTransformation.IsIdentity)
                    dxTransformation.SetIdentity();

                return;
            }

            var matrix = wpfTransform.Value;
            dxTransformation.SetMatrix((float)matrix.M11, (float)matrix.M12, (float)matrix.M13, (float)matrix.M14,
                                       (float)matrix.M21, (float)matrix.M22, (float)matrix.M23, (float)matrix.M24,
                                       (float)matrix.M31, (float)matrix.M32, (float)matrix.M33, (float)matrix.M34,
                                       (float)matrix.OffsetX, (float)matrix.OffsetY, (float)matrix.OffsetZ, (float)matrix.M44);
        }

        #endregion

        #region MeshGeometry3D/SharpDXMeshGeometry and Material Techniques (with Get, Set and Clear extension methods)

        /// <summary>
        /// Returns the Elvozo.DirectX.Models.DXMeshGeometry3D for this MeshGeometry3D if already used; otherwise it returns null
        /// </summary>
        /// <param name="meshGeometry">WPF MeshGeometry3D</param>
        /// <param name="parentDXDevice">DXDevice that defines the DXScene</param>
        /// <returns>Elvozo.DirectX.Models.DXMeshGeometry3D or null if not set</returns>
        public static Elvozo.DirectX.Models.DXMeshGeometry3D GetUsedDXMeshGeometry3D(this System.Windows.Media.Media3D.MeshGeometry3D meshGeometry, DXDevice parentDXDevice)
        {
            return Elvozo.DirectX.Models.DXMeshGeometry3D.GetUsedDXMeshGeometry3D(meshGeometry, parentDXDevice);
        }

        /// <summary>
        /// Sets the Elvozo.DirectX.Models.DXMeshGeometry3D to this WPT MeshGeometry3D.
        /// </summary>
        /// <param name="wpfMeshGeometry">WPF MeshGeometry3D</param>
        /// <param name="dXMeshGeometry3D">Elvozo.DirectX.Models.DXMeshGeometry3D</param>
        /// <param name="parentDXDevice">DXDevice that defines the DXScene</param>
        public static void SetUsedDXMeshGeometry3D(this System.Windows.Media.Media3D.MeshGeometry3D wpfMeshGeometry, Elvozo.DirectX.Models.DXMeshGeometry3D dXMeshGeometry3D, DXDevice parentDXDevice)
        {
            Elvozo.DirectX.Models.DXMeshGeometry3D.SetUsedDXMeshGeometry3D(wpfMeshGeometry, dXMeshGeometry3D, parentDXDevice);
        }

        /// <summary>
        /// Gets the SharpDXMaterial that is already created for the provided WPF material 
        /// or null when there exists no equivalent material.
        /// </summary>
        /// <param name="wpfMaterial">WPF material</param>
        /// <param name="parentDXDevice">DXDevice that defines the DXScene</param>
        /// <returns>SharpDXMaterial or null</returns>
        public static Material GetUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, DXDevice parentDXDevice)
        {
            return Elvozo.DirectX.Materials.WpfMaterial.GetUsedDXMaterial(wpfMaterial, parentDXDevice);
        }

        /// <summary>
        /// Sets the existing (already created) SharpDXMaterial, made usable for the specified parent DXDevice, for the WPF Material.
        /// </summary>
        /// <param name="wpfMaterial">WPF material</param>
        /// <param name="dxMaterial">SharpDXMaterial, ready for using for the specified parent DXDevice</param>
        /// <param name="parentDXDevice">DXDevice that defines the DXScene</param>
        [Obsolete("SetUsedDXMaterial method that takes parentDXDevice parameter is obsolete. Please use the SetUsedDXMaterial method without parentDXDevice parameter.")]
        public static void SetUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, Material dxMaterial, DXDevice parentDXDevice)
        {
            if (dxMaterial.ParentDXDevice != null && dxMaterial.ParentDXDevice != parentDXDevice)
                throw new ArgumentException("Can not set dxMaterial that is made usable for a different DXDevice.");
            
            Elvozo.DirectX.Materials.WpfMaterial.SetUsedDXMaterial(wpfMaterial, dxMaterial);
        }

        /// <summary>
        /// Sets the existing (already created) SharpDXMaterial, made usable for the specified parent DXDevice, for the WPF Material.
        /// </summary>
        /// <param name="wpfMaterial">WPF material</param>
        /// <param name="dxMaterial">SharpDXMaterial, ready for using for the specified parent DXDevice</param>
        public static void SetUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, Material dxMaterial)
        {
            Elvozo.DirectX.Materials.WpfMaterial.SetUsedDXMaterial(wpfMaterial, dxMaterial);
        }

        /// <summary>
        /// Clear the existing (already created) used SharpDXMaterial from the material.
        /// </summary>
        /// <param name="wpfMaterial">WPF Material</param>
        /// <param name="parentDXDevice">DXDevice that defines the DXScene</param>
        public static void ClearUsedDXMaterial(this System.Windows.Media.Media3D.Material wpfMaterial, DXDevice parentDXDevice)
        {
            Elvozo.DirectX.Materials.WpfMaterial.ClearUsedDXMaterial(wpfMaterial, parentDXDevice);
        }

        #endregion

        #region DXAttributes

        /// <summary>
        /// SetDXAttribute method is used to set additional DX engine related attribures to WPF objects.
        /// </summary>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <param name="attributeType">DXAttributeType</param>
        /// <param name="value">attribute value</param>
        public static void SetDXAttribute(this System.Windows.DependencyObject wpfObject, DXAttributeType attributeType, object value)
        {
            var attributeCollection = wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attributeCollection == null)
            {
                attributeCollection = new DXAttributeCollection();
                wpfObject.SetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty, attributeCollection);
            }

            attributeCollection.SetValue(attributeType, value);
        }

        /// <summary>
        /// Returns DXAttributeCollection that stores object's DX attributes. Stores collection can be null.
        /// </summary>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <returns>DXAttributeCollection</returns>
        public static DXAttributeCollection GetDXAttributeCollection(this System.Windows.DependencyObject wpfObject)
        {
            return wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;
        }


        /// <summary>
        /// GetDXAttribute method returns the value of the attribute for the specified DX attribute type.
        /// This method throws an exception when DXAttributeCollection object is not created or when the requested attributeType is not found in DXAttributeCollection.
        /// In such a case use the TryGetValue method of DXAttributeCollection to get the attribute value. <para/>
        /// GetDXAttribute is called for WPF objects.
        /// </summary>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <param name="attributeType">DXAttributeType</param>
        /// <returns>attribute value</returns>
        public static object GetDXAttribute(this System.Windows.DependencyObject wpfObject, DXAttributeType attributeType)
        {
            var attributeCollection = wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attributeCollection == null)
                throw new Exception("No DXAttribute exists for the requested DXAttributeType");

            return attributeCollection.GetValue(attributeType);
        }

        /// <summary>
        /// GetDXAttributeOrDefault method returns the value of the attribute for the specified DX attribute type or default value of type T when attribute was not set.
        /// GetDXAttributeOrDefault is called for WPF objects.
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <param name="attributeType">DXAttributeType</param>
        /// <returns>attribute value - or default(T) when attribute is not set</returns>
        public static T GetDXAttributeOrDefault<T>(this System.Windows.DependencyObject wpfObject, DXAttributeType attributeType)
        {
            var attributeCollection = wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attributeCollection == null)
                return default(T);

            return attributeCollection.GetValueOrDefault<T>(attributeType);
        }

        /// <summary>
        /// GetDXAttributeOrDefault method returns the value of the attribute for the specified DX attribute type or user defined defaultValue when attribute was not set.
        /// GetDXAttributeOrDefault is called for WPF objects.
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <param name="attributeType">DXAttributeType</param>
        /// <param name="defaultValue">defaultValue</param>
        /// <returns>attribute value - or user defined defaultValue when attribute is not set</returns>
        public static T GetDXAttributeOrDefault<T>(this System.Windows.DependencyObject wpfObject, DXAttributeType attributeType, T defaultValue)
        {
            var attributeCollection = wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attributeCollection == null)
                return defaultValue;

            return attributeCollection.GetValueOrDefault<T>(attributeType, defaultValue);
        }


        /// <summary>
        /// IsDXAttributeSet returns true if a value for the specified attributeType is set for the WPF DependencyObject
        /// </summary>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <param name="attributeType">attributeType</param>
        /// <returns>true when attribute value is set</returns>
        public static bool IsDXAttributeSet(this System.Windows.DependencyObject wpfObject, DXAttributeType attributeType)
        {
            var attributeCollection = wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attributeCollection == null)
                return false;

            return attributeCollection.IsValueSet(attributeType);
        }

        /// <summary>
        /// ClearDXAttribute method removes value for the specified attributeType form DXAttributeCollection for the WPF Object.
        /// ClearDXAttribute is called for WPF objects.
        /// </summary>
        /// <param name="wpfObject">WPF DependencyObject</param>
        /// <param name="attributeType">DXAttributeType</param>
        public static void ClearDXAttribute(this System.Windows.DependencyObject wpfObject, DXAttributeType attributeType)
        {
            var attributeCollection = wpfObject.GetValue(Elvozo.DirectX.Controls.DXView.DXAttributeCollectionProperty) as DXAttributeCollection;

            if (attributeCollection != null)
                attributeCollection.ClearValue(attributeType);
        }

        #endregion

        #region Get... Methods

        /// <summary>
        /// This method returns the GeometryModel3D when this SceneNode is a WpfGeometryModel3DNode.
        /// For all other SceneNode types the method returns null.
        /// </summary>
        /// <returns>GeometryModel3D</returns>
        public static System.Windows.Media.Media3D.GeometryModel3D GetGeometryModel3D(this SceneNode sceneNode)
        {
            if (sceneNode is Elvozo.DirectX.Models.WpfGeometryModel3DNode dxGeometryModel)
                return dxGeometryModel.GeometryModel3D;

            return null;
        }

        /// <summary>
        /// This method returns Media3D Model3D object for this SceneNode.
        /// It checks if the SceneNode is WpfGeometryModel3DNode, WpfModel3DGroupNode, WpfOptimizedModel3DGroupNode, SimpleWpfModel3DSceneNode or WpfLightNode.
        /// When this SceneNode has no Media3D object, then the method returns null.
        /// </summary>
        /// <returns>Model3D</returns>
        public static System.Windows.Media.Media3D.Model3D GetModel3D(this SceneNode sceneNode)
        {
            if (sceneNode is Elvozo.DirectX.Models.WpfGeometryModel3DNode dsGeometryModel)
                return dsGeometryModel.GeometryModel3D;
            if (sceneNode is Elvozo.DirectX.Models.WpfModel3DGroupNode dxGroup)
                return dxGroup.Model3DGroup;
            if (sceneNode is Elvozo.DirectX.Models.WpfOptimizedModel3DGroupNode dxOptimizedGroup)
                return dxOptimizedGroup.Model3DGroup;
            if (sceneNode is Elvozo.DirectX.Models.SimpleWpfModel3DSceneNode simpleNode)
                return simpleNode.Model3D;
            if (sceneNode is Elvozo.DirectX.Models.WpfLightNode dxLight)
                return dxLight.WpfLight;

            return null;
        }

        /// <summary>
        /// This method returns the WPF ModelVisual3D object for the provided sceneNode if it is a WpfModelVisual3DNode.
        /// For all other SceneNode types, the method returns null. If searchParentSceneNodes parameter is true then
        /// the method returns the ModelVisual3D for the first such sceneNode in SceneNode hierarchy.
        /// </summary>
        /// <param name="sceneNode">SceneNode</param>
        /// <param name="searchParentSceneNodes">searchParentSceneNodes</param>
        /// <returns>ModelVisual3D</returns>
        public static System.Windows.Media.Media3D.ModelVisual3D GetModelVisual3D(this SceneNode sceneNode, bool searchParentSceneNodes = true)
        {
            while (sceneNode != null)
            {
                if (sceneNode is Elvozo.DirectX.Models.WpfModelVisual3DNode modelVisualNode)
                    return modelVisualNode.ModelVisual3D;

                if (!searchParentSceneNodes)
                    break;

                sceneNode = sceneNode.ParentNode;
            }

            return null;
        }

        /// <summary>
        /// This method returns WPF Visual3D object for the provided sceneNode if it is a WpfModelVisual3DNode or WpfWireframeVisual3DNode or WpfUIElement3DNode.
        /// For all other SceneNode types, the method returns null. If searchParentSceneNodes parameter is true then
        /// the method returns the Visual3D for the first such sceneNode in SceneNode hierarchy.
        /// </summary>
        /// <param name="sceneNode">SceneNode</param>
        /// <param name="searchParentSceneNodes">searchParentSceneNodes</param>
        /// <returns>Visual3D</returns>
        public static System.Windows.Media.Media3D.Visual3D GetVisual3D(this SceneNode sceneNode, bool searchParentSceneNodes = true)
        {
            while (sceneNode != null)
            {
                if (sceneNode is Elvozo.DirectX.Models.WpfModelVisual3DNode modelVisualNode)
                    return modelVisualNode.ModelVisual3D;

                if (sceneNode is Elvozo.DirectX.Models.WpfWireframeVisual3DNode wireframeVisualNode)
                    return wireframeVisualNode.WireframeVisual3D;

                if (sceneNode is Elvozo.DirectX.Models.WpfUIElement3DNode uiElement3DNode)
                    return uiElement3DNode.UIElement3D;

                if (!searchParentSceneNodes)
                    break;

                sceneNode = sceneNode.ParentNode;
            }

            return null;
        }

        #endregion
    }
}
