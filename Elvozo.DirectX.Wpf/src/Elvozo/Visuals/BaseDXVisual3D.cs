using System;
using System.Windows;
using System.Windows.Media.Media3D;
// ReSharper disable UnusedMember.Global

namespace Elvozo.Visuals
{
    /// <summary>
    /// BaseDXVisual3D is the base class for Elvozo.DXEngine 3D visuals. As WPF 3D visuals they are inherited from ModelVisual3D and they can be used within the Viewport3D.
    /// <para>
    /// To render objects created with BaseDXVisual3D-inherited visuals with DirectX, the scene needs to be rendered with Elvozo.DXEngine.
    /// </para>
    /// </summary>
    public abstract class BaseDXVisual3D : ModelVisual3D, IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this visual is visible (this is true when DXEngine is not used).
        /// </summary>
        public abstract bool IsWpf3DVisible { get; }


        /// <summary>
        /// Gets the bounds of this visual.
        /// </summary>
        public Rect3D Bounds
        {
            get
            {
                return GetBounds();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this visual is visible.
        /// </summary>
        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="IsVisible" /> dependency property
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.Register("IsVisible", typeof(bool), typeof(BaseDXVisual3D), new PropertyMetadata(true, IsVisiblePropertyChangedCallback));

        /// <summary>
        /// Runs for every change of IsVisible, including the first value set on an instance; the
        /// default is true, so a visual starts out visible.
        /// </summary>
        private static void IsVisiblePropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered with BaseDXVisual3D as owner, so the sender is always a
            // BaseDXVisual3D.
            var owner = (BaseDXVisual3D)obj;
            var newValue = (bool)e.NewValue;

            owner.OnIsVisibleChanged(newValue);
        }
        
        /// <summary>
        /// Returns the bounds of this visual.
        /// </summary>
        /// <returns>Bounds3D</returns>
        protected abstract Rect3D GetBounds();

        /// <summary>
        /// Derived classes decide how visibility reaches the DirectX scene node and the WPF
        /// Content.
        /// </summary>
        protected abstract void OnIsVisibleChanged(bool newIsVisibleValue);

        /// <summary>
        /// <see cref="IDisposable.Dispose" />
        /// </summary>
        public void Dispose()
        {
            // Only the disposing=true path is ever taken from here; there is no finalizer that
            // would call Dispose(false).
            Dispose(true);
        }

        /// <summary>
        /// Implementations release the DirectX resources and scene node owned by the visual.
        /// </summary>
        protected abstract void Dispose(bool disposing);
    }
}
