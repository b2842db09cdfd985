using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Elvozo.DirectX;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Models;
using GraphicsProfile = Elvozo.DirectX.GraphicsProfile;

namespace Elvozo.Visuals
{
    /// <summary>
    /// Draws a copy of one Model3DGroup for each InstancesData entry. Only the world matrix of each
    /// instance is used, not its color.
    /// </summary>
    public class InstancedModelGroupVisual3D : BaseDXVisual3D
    {
        /// <summary>
        /// Set from outside this class. While it is null, only local state is kept.
        /// </summary>
        internal InstancedModel3DGroupNode InstancedModel3DGroupNode;

        private Viewport3D _wpfViewport3D;
        private DXView _dxView;

        /// <summary>
        /// True once DXEngine, not the Wpf3D driver, is known to render the scene. WPF Content is
        /// then kept only for hit testing.
        /// </summary>
        private bool _isDXEngineRenderingUsed;
        private bool _isWpfVisualInitialized;

        /// <summary>
        /// Gets a value indicating whether this visual is visible (this is true when DXEngine is not used).
        /// </summary>
        public override bool IsWpf3DVisible { get { return true; } }


        /// <summary>
        /// Gets or sets an array of <see cref="Elvozo.DirectX.InstanceData"/> structures that will define world matrix and diffuse color for each instance.
        /// <para>
        /// If the arrays buffer is regenerated (for example the size of the array is changed), then <see cref="Update()"/> method needs to be called, so WPF visual model is also updated.
        /// </para>
        /// </summary>
        public InstanceData[] InstancesData { get; set; }

        /// <summary>
        /// Gets the Model3DGroup that will be rendered for each instance.
        /// </summary>
        public Model3DGroup Model3DGroup { get; private set; }


        /// <summary>
        /// Gets or sets a value indicating whether support WPF hit testing. If this property is true, then Content is set with a Model3DGroup for each instance.
        /// <para>
        /// This is needed only if you want to support WPF selection of objects from Viewport3D.
        /// Note that the number of instances need to be rather low (up to few thousands) because WPF visual rendering gets very slow with thousands child objects.
        /// </para>
        /// <para>
        /// When this property is set to true, objects and therefore the whole scene performance is several times slower.
        /// </para>
        /// </summary>
        public bool IsWpfHitTestVisible
        {
            get { return _isWpfHitTestVisible; }
            set { _isWpfHitTestVisible = value; }
        }
        private bool _isWpfHitTestVisible;


        private bool _useDynamicInstanceBuffer;
        /// <summary>
        /// Gets or sets a value indicating whether a dynamic buffer is used to create the instance buffer internally in the InstancedModel3DGroupNode.
        /// <para>
        /// Default value is false and standard buffer (D3D11_USAGE.D3D11_USAGE_IMMUTABLE) is used - this is faster to render because GPU can optimize data.
        /// When the instance buffer is updated often (in each frame or more often), then this value should be set to true, so a dynamic buffer (D3D11_USAGE.D3D11_USAGE_DYNAMIC) is created.
        /// </para>
        /// </summary>
        public bool UseDynamicInstanceBuffer
        {
            get { return _useDynamicInstanceBuffer; }
            set
            {
                // Compared first, so an unchanged value is not sent to the node again.
                if (_useDynamicInstanceBuffer == value)
                    return;

                _useDynamicInstanceBuffer = value;

                if (InstancedModel3DGroupNode != null)
                    InstancedModel3DGroupNode.UseDynamicInstanceBuffer = value;
            }
        }


        /// <summary>
        /// A null model3DGroup is not rejected here.
        /// </summary>
        public InstancedModelGroupVisual3D(Model3DGroup model3DGroup)
        {
            Model3DGroup = model3DGroup;
        }

        /// <summary>
        /// Update() method needs to be called when the InstancesData buffer is regenerated (for example the number of instances is changed) or when Model3DGroup is changed.
        /// <para>
        /// Update method calls Update(0, InstancesData.Length, true) - the method updates both the instances and the object bounding box (so frustum culling can work correctly).
        /// </para>
        /// </summary>
        public void Update()
        {
            // Empty data clears the node's instances and the WPF content, so nothing stale stays
            // drawn.
            if (InstancesData == null || InstancesData.Length == 0)
            {
                if (InstancedModel3DGroupNode != null) // make sure the previous data is cleared
                    InstancedModel3DGroupNode.SetInstanceData(null, true);

                Content = null;
                return;
            }

            // Bounds are always updated from this overload.
            Update(0, InstancesData.Length, true);
        }

        /// <summary>
        /// Update(startIndex, count, updateBounds) updates the instances data; the WPF objects are updated only for the instances from startIndex with count.
        /// <para>
        /// This can be used to update only parts of the WPF objects - without having to update all items that can be very slow if the buffer contains several thousands items.
        /// </para>
        /// <para>
        /// When startIndex and count exceed the existing WPF objects, they are limited to the existing objects.
        /// </para>
        /// </summary>
        /// <param name="startIndex">start index</param>
        /// <param name="count">number of objects to render</param>
        /// <param name="updateBounds">if set to true then object frustum culling can be used (but the update needs more time)</param>
        public void Update(int startIndex, int count, bool updateBounds)
        {
            // Unlike the mesh visual, empty data returns without clearing anything. Use Update()
            // to clear.
            if (InstancesData == null || InstancesData.Length == 0)
                return;

            // The viewport and DXView are cached after the first successful lookup. Before the
            // visual is attached under a Viewport3D, Update does nothing.
            if (_wpfViewport3D == null)
            {
                _wpfViewport3D = InstancedMeshGeometryVisual3D.GetParentViewport3D(this);
                if (_wpfViewport3D == null) // the visual is not shown in the WPF 3D objects, it is shown only when this visual is added to the Viewport3D
                    return;

                _dxView = DXViewportView.GetDXViewportView(_wpfViewport3D);
            }

            // The rendering mode is decided once, as in InstancedMeshGeometryVisual3D.
            if (_dxView != null && !_isDXEngineRenderingUsed)
            {
                if (_dxView.IsSceneInitialized)
                {
                    _isDXEngineRenderingUsed = _dxView.UsedGraphicsProfile != null && _dxView.UsedGraphicsProfile.DriverType != GraphicsProfile.DriverTypes.Wpf3D;
                }
                else if (_dxView.GraphicsProfiles != null && _dxView.GraphicsProfiles.Length > 0 && _dxView.GraphicsProfiles[0].DriverType == GraphicsProfile.DriverTypes.Wpf3D) // use first profile which is usually the one that will be used when initializing
                {
                    _isDXEngineRenderingUsed = false;
                }
                else // Scene is still not rendered/initialized - hook DXSceneInitialized so we can properly check if we use WPF3D rendering
                {
                    _isDXEngineRenderingUsed = true;
                    // Assumes DXEngine until the scene initializes; the handler corrects this if
                    // Wpf3D is used.
                    _dxView.DXSceneInitialized += DXViewOnDXSceneInitialized;
                }
            }

            if (_isDXEngineRenderingUsed)
            {
                if (InstancedModel3DGroupNode != null)
                    InstancedModel3DGroupNode.SetInstanceData(InstancesData, updateBounds);

                if (Content != null && !IsWpfHitTestVisible)
                    Content = null;
            }

            // When IsWpfHitTestVisible is true than we need to make sure we correctly update WPF visual.
            // When DXEngine is not used, then WPF visuals are always created.
            if (!_isDXEngineRenderingUsed || IsWpfHitTestVisible)
            {
                var model3DGroup = Content as Model3DGroup;
                // A changed instance count rebuilds the group; otherwise only transforms in the
                // range are rewritten.
                if (model3DGroup == null || model3DGroup.Children.Count != InstancesData.Length)
                    Content = GenerateModel3DGroup();
                else
                    UpdateWpfObject(model3DGroup, startIndex, count);
            }

            _isWpfVisualInitialized = true;
        }

        /// <summary>
        /// One-shot handler: it unsubscribes, then rebuilds the WPF models if the scene ended up on
        /// Wpf3D.
        /// </summary>
        private void DXViewOnDXSceneInitialized(object sender, EventArgs e)
        {
            if (_dxView == null)
                return;

            _dxView.DXSceneInitialized -= DXViewOnDXSceneInitialized;

            if (_isDXEngineRenderingUsed && _dxView.UsedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
            {
                _isDXEngineRenderingUsed = false;
                Update(); // We need to update the visuals
            }
        }
        
        /// <summary>
        /// UpdateMaterial method is called to internally update the rendered mesh - after this Update() method needs to be called - but only if IsWpfHitTestVisible is true.
        /// </summary>
        public void UpdateMaterial()
        {
            if (InstancedModel3DGroupNode != null)
                InstancedModel3DGroupNode.UpdateMaterial();
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            // With C# precedence this reads as oldParent != null || (oldParent == null &&
            // _wpfViewport3D == null && InstancesData != null).
            if (oldParent != null || (oldParent == null && _wpfViewport3D == null) && InstancesData != null)
                Update();
        }

        private Model3DGroup GenerateModel3DGroup()
        {
            var instancesData = InstancesData;
            if (instancesData == null)
                return null;

            var model3DGroup = new Model3DGroup();

            int arrayLength = instancesData.Length;
            for (int i = 0; i < arrayLength; i++)
            {
                // Each instance wraps the same shared Model3DGroup in its own group, so only the
                // wrapper's transform differs.
                var instanceModel3DGroup = new Model3DGroup();
                instanceModel3DGroup.Children.Add(Model3DGroup);

                instanceModel3DGroup.Transform = new MatrixTransform3D(instancesData[i].World.ToWpfMatrix3D());
                // The index is stored on the wrapper group, not on the inner models.
                instanceModel3DGroup.SetValue(InstancedMeshGeometryVisual3D.InstanceIndexProperty, i); // Set the instance index so we can determine which instance was clicked by handling the WPF MouseDown event.

                model3DGroup.Children.Add(instanceModel3DGroup);
            }

            return model3DGroup;
        }

        private void UpdateWpfObject(Model3DGroup model3DGroup, int startInstanceIndex, int count)
        {
            var instancesData = InstancesData;
            var children = model3DGroup.Children;
            var childrenCount = children.Count;

            // Same range rules as the mesh visual: count zero or a start past the end does
            // nothing, a negative count means "to the end", and the range is clipped to the
            // existing children.
            if (count == 0 || startInstanceIndex >= childrenCount)
                return;

            if (count < 0)
                count = childrenCount - startInstanceIndex;

            if (startInstanceIndex < 0)
                startInstanceIndex = 0;

            if ((startInstanceIndex + count) > childrenCount)
                count = childrenCount - startInstanceIndex; // set count to reflect only objects that exist in InstancesData


            int toIndex = (startInstanceIndex + count);
            for (int i = startInstanceIndex; i < toIndex; i++)
            {
                // Only transforms are updated; there is no per-instance color in this visual.
                var matrixTransform3D = children[i].Transform as MatrixTransform3D;
                if (matrixTransform3D != null)
                    matrixTransform3D.Matrix = instancesData[i].World.ToWpfMatrix3D();
            }
        }
        

        protected override Rect3D GetBounds()
        {
            if (InstancedModel3DGroupNode == null || InstancedModel3DGroupNode.Bounds == null)
                return Rect3D.Empty;

            return InstancedModel3DGroupNode.Bounds.BoundingBox.ToRect3D();
        }

        protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
            // Nothing exists yet; the first Update creates content in the current state.
            if (!_isWpfVisualInitialized && InstancedModel3DGroupNode == null)
                return;

            if (InstancedModel3DGroupNode != null)
            {
                InstancedModel3DGroupNode.IsVisible = newIsActuallyVisible;

                if (!IsWpfHitTestVisible) // Wpf visual is visible only if IsWpfHitTestVisible is true
                    return;
            }

            if (newIsActuallyVisible)
                Update();
            else
                Content = null;
        }

        /// <summary>
        /// There is no texture here, so only the scene node is released, and only if it is not
        /// already disposed or disposing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Dispose also the underlying Elvozo.DirectX scene node
            if (InstancedModel3DGroupNode != null && !InstancedModel3DGroupNode.IsDisposed && !InstancedModel3DGroupNode.IsDisposing)
            {
                InstancedModel3DGroupNode.Dispose();
                InstancedModel3DGroupNode = null;
            }
        }
    }
}
