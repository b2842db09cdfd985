using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Access to the Model3D shown by a WPF UIElement3D: the ModelUIElement3D.Model DependencyProperty
    /// and, for other UIElement3D objects, the protected Visual3D.Visual3DModel property (read by reflection).
    /// </summary>
    internal sealed class WpfModelPropertyAccessor
    {
        public static readonly WpfModelPropertyAccessor Instance = new WpfModelPropertyAccessor();

        /// <summary>The protected Visual3D.Visual3DModel property.</summary>
        public static readonly PropertyInfo ModelPropertyInfo = typeof(Visual3D).GetProperty("Visual3DModel", BindingFlags.NonPublic | BindingFlags.Instance);

        public bool IsModelPropertySupported
        {
            get { return ModelProperty != null; }
        }

        public DependencyProperty ModelProperty
        {
            get { return ModelUIElement3D.ModelProperty; }
        }

        public Type ModelPropertyOwnerType
        {
            get { return typeof(ModelUIElement3D); }
        }

        private WpfModelPropertyAccessor()
        {
        }
    }
}
