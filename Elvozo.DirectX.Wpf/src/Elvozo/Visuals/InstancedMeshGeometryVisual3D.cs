using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Elvozo.DirectX;
using Elvozo.DirectX.Controls;
using Elvozo.DirectX.Materials;
using Elvozo.DirectX.Models;
using SharpDX;
using SharpDX.Direct3D11;
using GraphicsProfile = Elvozo.DirectX.GraphicsProfile;
using SceneNode = Elvozo.DirectX.SceneNode;
using Material = System.Windows.Media.Media3D.Material;

namespace Elvozo.Visuals
{
    /// <summary>
    /// Draws one MeshGeometry3D once per InstancesData entry. A scene node renders it in DirectX;
    /// WPF GeometryModel3D children are built when DirectX is not used or when IsWpfHitTestVisible
    /// is true.
    /// </summary>
    public class InstancedMeshGeometryVisual3D : BaseDXVisual3D
    {
        /// <summary>
        /// Set from outside this class. While it is null, property setters only store their values,
        /// and UpdateTexture, UpdateMaterial and the color methods leave the node alone.
        /// </summary>
        internal InstancedMeshGeometry3DNode InstancedMeshGeometry3DNode;

        private bool _useDynamicInstanceBuffer;

        private Viewport3D _wpfViewport3D;
        private DXView _dxView;

        /// <summary>
        /// True once it is known that DXEngine (not the Wpf3D driver) renders the scene. In that
        /// case instance data goes to the scene node and WPF Content is kept only for hit testing.
        /// </summary>
        private bool _isDXEngineRenderingUsed;
        /// <summary>
        /// Set after the first Update that reached a Viewport3D. OnIsVisibleChanged uses it to
        /// ignore visibility changes that come before any content exists.
        /// </summary>
        private bool _isWpfVisualInitialized;

        /// <summary>
        /// These color settings are kept here so they can be applied to the scene node when it is
        /// created later.
        /// </summary>
        internal bool _useInstanceIdColor;
        internal bool _useSingleObjectColor;
        internal SharpDX.Color4 _objectColor;

        /// <summary>
        /// Black material, frozen and shared by all hit-test-only WPF models. It is created lazily
        /// in Update because colors are not visible when DXEngine draws.
        /// </summary>
        private DiffuseMaterial _defaultWpfDiffuseMaterial;

        /// <summary>
        /// Owned by this visual. It is disposed when the texture is replaced and in Dispose.
        /// </summary>
        private ShaderResourceView _shaderResourceView;

        /// <summary>
        /// Gets a value indicating whether this visual is visible (this is true when DXEngine is not used).
        /// </summary>
        public override bool IsWpf3DVisible { get { return true; } }

        /// <summary>
        /// Attached to each generated WPF model with its index in InstancesData, so a WPF hit or
        /// mouse event can be mapped back to an instance. -1 means the object is not an instance
        /// model.
        /// </summary>
        public static readonly DependencyProperty InstanceIndexProperty = DependencyProperty.Register("InstanceIndex", typeof(int), typeof(InstancedMeshGeometryVisual3D), new PropertyMetadata(-1));


        /// <summary>
        /// Gets or sets an array of <see cref="Elvozo.DirectX.InstanceData"/> structures that will define world matrix and diffuse color for each instance.
        /// <para>
        /// If the arrays buffer is regenerated (for example the size of the array is changed), then <see cref="Update(bool)"/> or <see cref="Update()"/> methods need to be called, so WPF visual model is also updated.
        /// </para>
        /// </summary>
        public InstanceData[] InstancesData { get; set; }

        /// <summary>
        /// Gets the MeshGeometry3D that will be rendered for each instance.
        /// </summary>
        public MeshGeometry3D MeshGeometry3D { get; private set; }

        /// <summary>
        /// Gets the SpecularMaterial that will be additionally applied to the MeshGeometry3D.
        /// </summary>
        public SpecularMaterial SpecularMaterial { get; private set; }


        /// <summary>
        /// Gets or sets the texture bitmap that is applied to 3D mesh and defines diffuse color.
        /// <para>
        /// When the texture has transparent pixels, then UseAlphaBlend is set to true; IsPreMultipliedAlphaColor is set based on the texture.
        /// </para>
        /// </summary>
        public BitmapSource TextureBitmap
        {
            get { return _textureBitmap; }
            set
            {
                // Reference check, so assigning the same bitmap again does not rebuild the GPU
                // texture.
                if (ReferenceEquals(_textureBitmap, value))
                    return;

                _textureBitmap = value;
                // May also change UseAlphaBlend and IsPreMultipliedAlphaColor when the bitmap has
                // transparency.
                UpdateTexture();
            }
        }
        private BitmapSource _textureBitmap;

        /// <summary>
        /// Gets or sets the BlendState that will be applied to the texture.
        /// <para>
        /// The BlendState must be defined with a SharpDX.Direct3D11.BlendState instance.
        /// Some usefull states are defined in the Elvozo.DirectX.BlendStates class.
        /// When texture has transparency (alpha less than 1), then UseAlphaBlend property (material) should be set to true so the object will be correctly rendered.
        /// </para>
        /// </summary>
        public BlendState TextureBlendState
        {
            get { return _textureBlendState; }
            set
            {
                // Reference check, so reassigning the same BlendState does not push it to the node
                // again.
                if (ReferenceEquals(_textureBlendState, value))
                    return;
                
                _textureBlendState = value;

                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.TextureBlendState = value;
            }
        }
        private BlendState _textureBlendState;


        /// <summary>
        /// Gets or sets the threshold value for Alpha testing. Shader does clip operation if A &lt; TextureAlphaClipThreshold.
        /// </summary>
        public float TextureAlphaClipThreshold
        {
            get { return _textureAlphaClipThreshold; }
            set
            {
                _textureAlphaClipThreshold = value;
                
                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.TextureAlphaClipThreshold = value;
            }
        }
        private float _textureAlphaClipThreshold;


        /// <summary>
        /// Gets or sets a value indicating whether this material is applied to back faces.
        /// </summary>
        public bool IsBackFaceMaterial
        {
            get { return _isBackFaceMaterial; }
            set
            {
                _isBackFaceMaterial = value;

                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.IsBackFaceMaterial = value;
            }
        }
        private bool _isBackFaceMaterial;



        /// <summary>
        /// Gets or sets a value indicating whether solid color is used to render the mesh. When false, then UvCoordinate (texture) is used. 
        /// </summary>
        public bool IsSolidColorMaterial
        {
            get { return _isSolidColorMaterial; }
            set
            {
                _isSolidColorMaterial = value;

                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.IsSolidColorMaterial = value;
            }
        }
        private bool _isSolidColorMaterial;


        /// <summary>
        /// Gets or sets a value indicating whether Alpha blending is enabled (shader is rendered twice - one for all opaque objects and then after that for all semi transparent objects - to correctly support semitransparency).
        /// Alpha is also used when texture BitmapSource has transparent pixels (alpha channel less than 255) - in this case UseAlphaBlend needs to be explicitly set.
        /// </summary>
        public bool UseAlphaBlend
        {
            get { return _useAlphaBlend; }
            set
            {
                // Returning early on an unchanged value avoids a structure-changed notification,
                // which makes the scene be rebuilt.
                if (_useAlphaBlend == value)
                    return;

                _useAlphaBlend = value;

                if (InstancedMeshGeometry3DNode != null)
                {
                    InstancedMeshGeometry3DNode.UseAlphaBlend = value;

                    // Because UseAlphaBlend is a core property and is used to set if the object should be rendered in the opaque stage or in the blending stage,
                    // a scene update is required after changing the value.
                    InstancedMeshGeometry3DNode.NotifySceneNodeChange(SceneNode.SceneNodeDirtyFlags.MeshChanged);
                }
            }
        }
        private bool _useAlphaBlend;


        /// <summary>
        /// Gets or sets a value indicating whether the color uses premultiplied alpha.
        /// </summary>
        public bool IsPreMultipliedAlphaColor
        {
            get { return _isPreMultipliedAlphaColor; }
            set
            {
                _isPreMultipliedAlphaColor = value;

                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.IsPreMultipliedAlphaColor = value;
            }
        }
        private bool _isPreMultipliedAlphaColor;


        /// <summary>
        /// If IsWpfHitTestVisible is set to true, than Content is also set in the WPF visual.
        /// <para>
        /// This is needed only if you want to support WPF selection of objects from Viewport3D.
        /// Note that the number of visuals need to be rather low (up to few thousands) because WPF visual rendering gets very slow with thousands child objects.
        /// </para>
        /// <para>
        /// When this property is set to true, objects and therefore the whole scene performance is several times slower. 
        /// </para>
        /// </summary>
        public bool IsWpfHitTestVisible
        {
            get { return _isWpfHitTestVisible; }
            // Takes effect only on the next Update. Setting it does not add or remove Content by
            // itself.
            set { _isWpfHitTestVisible = value; }
        }
        private bool _isWpfHitTestVisible;


        /// <summary>
        /// Gets or sets a value indicating whether a dynamic buffer is used to create the instance buffer internally in the InstancedMeshGeometry3DNode.
        /// </summary>
        public bool UseDynamicInstanceBuffer
        {
            get { return _useDynamicInstanceBuffer; }
            set
            {
                _useDynamicInstanceBuffer = value;

                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.UseDynamicInstanceBuffer = value;
            }
        }


        private bool _useScreenSpaceScaling;

        /// <summary>
        /// Gets or sets a value indicating whether the visual elements will be scaled according to the distance from the camera.
        /// </summary>
        public bool UseScreenSpaceScaling
        {
            get { return _useScreenSpaceScaling; }
            set
            {
                // Compared first so an unchanged value is not sent to the node again.
                if (_useScreenSpaceScaling == value)
                    return;

                _useScreenSpaceScaling = value;

                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.UseScreenSpaceScaling = value;
            }
        }



        /// <summary>
        /// Only meshGeometry3D is required. A null specularMaterial gives plain diffuse WPF
        /// materials.
        /// </summary>
        public InstancedMeshGeometryVisual3D(MeshGeometry3D meshGeometry3D, SpecularMaterial specularMaterial = null)
        {
            if (meshGeometry3D == null)
                throw new ArgumentNullException("meshGeometry3D");

            MeshGeometry3D = meshGeometry3D;
            SpecularMaterial = specularMaterial;
        }

        /// <summary>
        /// Walks up the visual tree and returns the first Viewport3D ancestor. It returns null
        /// while the visual is not attached under one, and it starts no rendering itself.
        /// </summary>
        internal static Viewport3D GetParentViewport3D(Visual3D child)
        {
            DependencyObject parent;
            for (parent = child; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                var viewport3D = parent as Viewport3D;
                if (viewport3D != null)
                    return viewport3D;
            }

            return null;
        }

        /// <summary>
        /// Update() method needs to be called when the InstancesData buffer is regenerated (for example the number of instances is changed) or when MeshGeometry3D is changed.
        /// <para>
        /// Update method calls Update(true) - the method updates both the 3D mesh and the object bounding box (so frustum culling can work correctly).
        /// </para>
        /// </summary>
        public void Update()
        {
            Update(true);
        }

        /// <summary>
        /// Update() method needs to be called when the InstancesData buffer is regenerated (for example the number of instances is changed) or when MeshGeometry3D is changed.
        /// <para>
        /// Update method calls Update(0, InstancesData.Length, updateBounds) - updates all objects.
        /// </para>
        /// <para>
        /// If updateBounds is true then this method also updates the DXEngine's object bounding box calculation and so the frustum culling will work correctly.
        /// When InstancesData buffer is large (thousands of instances), then calculating bounds can result in some slow-down, but this is still usually a lot faster then regular update and so updating the bounds is usually preferred.
        /// If InstancesData is constantly updated (for example in a tight loop) and bound calculating would then slow down the whole performance significantly, then updateBounds can be set to false - in this case DXEngine cannot correctly determine the objects bounds - and so the culling cannot be determined.
        /// </para>
        /// </summary>
        /// <param name="updateBounds">if set to true then object frustum culling can be used (but the update needs more time)</param>
        public void Update(bool updateBounds)
        {
            // Empty data clears the instances in the scene node and drops the WPF models, so
            // nothing from an earlier array stays drawn.
            if (InstancesData == null || InstancesData.Length == 0)
            {
                if (InstancedMeshGeometry3DNode != null) // make sure the previous data is cleared
                    InstancedMeshGeometry3DNode.SetInstanceData(null, true);

                Content = null;
                return;
            }

            // Passing count = InstancesData.Length refreshes every WPF child, but only when the
            // child count still matches the array.
            Update(0, InstancesData.Length, updateBounds);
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
            // The viewport and DXView are looked up once and cached. Until the visual sits under a
            // Viewport3D, Update does nothing and InstancesData is not pushed anywhere.
            if (_wpfViewport3D == null)
            {
                _wpfViewport3D = GetParentViewport3D(this);
                if (_wpfViewport3D == null) // the visual is not shown in the WPF 3D objects, it is shown only when this visual is added to the Viewport3D
                    return;

                _dxView = DXViewportView.GetDXViewportView(_wpfViewport3D);
            }

            // Decides the rendering mode only once. After _isDXEngineRenderingUsed is true,
            // this block is skipped on later updates.
            if (_dxView != null && !_isDXEngineRenderingUsed)
            {
                if (_dxView.IsSceneInitialized)
                {
                    // After scene initialization the actual profile decides. A null profile is
                    // treated as WPF 3D rendering.
                    _isDXEngineRenderingUsed = _dxView.UsedGraphicsProfile != null && _dxView.UsedGraphicsProfile.DriverType != GraphicsProfile.DriverTypes.Wpf3D;
                }
                else if (_dxView.GraphicsProfiles != null && _dxView.GraphicsProfiles.Length > 0 && _dxView.GraphicsProfiles[0].DriverType == GraphicsProfile.DriverTypes.Wpf3D) // use first profile which is usually the one that will be used when initializing
                {
                    _isDXEngineRenderingUsed = false;
                }
                else // Scene is still not rendered/initialized - hook DXSceneInitialized so we can properly check if we use WPF3D rendering
                {
                    // Otherwise DXEngine is assumed for now. The handler switches back to WPF
                    // models if the scene ends up on Wpf3D.
                    _isDXEngineRenderingUsed = true;
                    _dxView.DXSceneInitialized += WpfViewport3DOnDXSceneInitialized;
                }
            }

            if (_isDXEngineRenderingUsed)
            {
                // The whole InstancesData array is sent to the node; startIndex and count limit
                // only the WPF update below.
                if (InstancedMeshGeometry3DNode != null)
                    InstancedMeshGeometry3DNode.SetInstanceData(InstancesData, updateBounds);

                // Without hit testing, WPF models under DXEngine would only cost time, so they are
                // removed.
                if (Content != null && !IsWpfHitTestVisible)
                    Content = null;
            }


            // When IsWpfHitTestVisible is true than we need to make sure we correctly update WPF visual.
            // When DXEngine is not used, then WPF visuals are always created.
            if (!_isDXEngineRenderingUsed || IsWpfHitTestVisible)
            {
                // Hit-test-only models use the shared black material instead of a per-instance
                // color brush.
                if (_isDXEngineRenderingUsed && _defaultWpfDiffuseMaterial == null)
                {
                    _defaultWpfDiffuseMaterial = new DiffuseMaterial(Brushes.Black);
                    _defaultWpfDiffuseMaterial.Freeze();
                }

                var model3DGroup = Content as Model3DGroup;
                // A changed instance count rebuilds all WPF children. Otherwise only the requested
                // range is updated in place, for example indexes 10 to 19 for startIndex 10 and
                // count 10.
                if (model3DGroup == null || model3DGroup.Children.Count != InstancesData.Length)
                    Content = GenerateModel3DGroup();
                else
                    UpdateWpfObject(model3DGroup, startIndex, count);
            }

            // Set even when no WPF content was built, because the DirectX node path alone counts
            // as initialized.
            _isWpfVisualInitialized = true;
        }


        /// <summary>
        /// Freezes the MeshGeometry3D (when it can be frozen) so that the mesh data can be read while DXEngine creates its buffers.
        /// </summary>
        internal void FreezeMesh()
        {
            var meshGeometry3D = MeshGeometry3D;
            if (meshGeometry3D != null && !meshGeometry3D.IsFrozen && meshGeometry3D.CanFreeze)
                meshGeometry3D.Freeze();
        }

        /// <summary>
        /// UseSingleObjectColor sets all instances to use the specified objectColor as the single color and turns off the instance id color.
        /// <para>
        /// This property can be combined with IsSolidColorMaterial - if this property is set to false (and IsSolidColorMaterial is true)
        /// then specified color is simply used instead of texture (UV) color.
        /// </para>
        /// </summary>
        /// <param name="objectColor">objectColor</param>
        public void UseSingleObjectColor(System.Windows.Media.Color objectColor)
        {
            _useSingleObjectColor = true;
            _useInstanceIdColor = false;

            // Stored on the visual so the value can be reused later; it is sent to the node only
            // if the node already exists.
            _objectColor = objectColor.ToColor4();

            if (InstancedMeshGeometry3DNode != null)
            {
                InstancedMeshGeometry3DNode.UseSingleObjectColor(_objectColor);
                InstancedMeshGeometry3DNode.UseInstanceIdColor = false;
            }
        }

        /// <summary>
        /// UseInstanceObjectColor turns off the single object color and the instance id color.
        /// <para>
        /// This means the color will be read from InstanceData.
        /// </para>
        /// </summary>
        public void UseInstanceObjectColor()
        {
            _useSingleObjectColor = false;
            _useInstanceIdColor = false;

            if (InstancedMeshGeometry3DNode != null)
            {
                InstancedMeshGeometry3DNode.UseInstanceObjectColor();
                InstancedMeshGeometry3DNode.UseInstanceIdColor = false;
            }
        }

        /// <summary>
        /// UseInstanceIdColor turns on the instance id color and adds addedColor4 to all instances color.
        /// </summary>
        /// <param name="addedColor4">addedColor4</param>
        public void UseInstanceIdColor(SharpDX.Color4 addedColor4)
        {
            _useInstanceIdColor = true;

            // The added color is stored in the same field as the single object color and is passed
            // to the node through UseSingleObjectColor.
            _objectColor = addedColor4;

            if (InstancedMeshGeometry3DNode != null)
            {
                InstancedMeshGeometry3DNode.UseSingleObjectColor(addedColor4);
                InstancedMeshGeometry3DNode.UseInstanceIdColor = true;
            }
        }

        /// <summary>
        /// One-shot handler: it unsubscribes first and rebuilds the WPF models when the initialized
        /// scene uses the Wpf3D driver.
        /// </summary>
        private void WpfViewport3DOnDXSceneInitialized(object sender, EventArgs e)
        {
            if (_dxView == null)
                return;

            _dxView.DXSceneInitialized -= WpfViewport3DOnDXSceneInitialized;

            // UsedGraphicsProfile is dereferenced without a null check here.
            if (_isDXEngineRenderingUsed && _dxView.UsedGraphicsProfile.DriverType == GraphicsProfile.DriverTypes.Wpf3D)
            {
                _isDXEngineRenderingUsed = false;
                Update(); // We need to update the visuals
            }
        }

        /// <summary>
        /// UpdateMaterial method is called to internally update the material of the rendered mesh.
        /// </summary>
        public void UpdateMaterial()
        {
            if (InstancedMeshGeometry3DNode != null)
            {
                InstancedMeshGeometry3DNode.UpdateMaterial();
                // Screen space scaling is sent to the node again after the material update.
                InstancedMeshGeometry3DNode.UseScreenSpaceScaling = UseScreenSpaceScaling;
            }
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            // With C# precedence this reads as oldParent != null || (oldParent == null &&
            // _wpfViewport3D == null && InstancesData != null).
            if (oldParent != null || (oldParent == null && _wpfViewport3D == null) && InstancesData != null)
                Update();
        }

        private void UpdateWpfObject(Model3DGroup model3DGroup, int startInstanceIndex, int count)
        {
            var instancesData        = InstancesData;
            var children             = model3DGroup.Children;
            var childrenCount        = children.Count;
            // Colors are written only when WPF draws the scene. Hit-test models keep the shared
            // frozen black material, which cannot be changed.
            var isOnlySolidColorUsed = !_isDXEngineRenderingUsed; // When WPF 3D rendering is used, the colors of the WPF objects are updated

            // A start index at or past the last child, or a count of zero, leaves everything
            // unchanged.
            if (count == 0 || startInstanceIndex >= childrenCount)
                return;

            // A negative count means "to the end". For example, start 3 with 10 children updates
            // indexes 3 to 9.
            if (count < 0)
                count = childrenCount - startInstanceIndex;

            if (startInstanceIndex < 0)
                startInstanceIndex = 0;

            // The range is clipped to the existing children. For example, start 8, count 5 with 10
            // children becomes count 2.
            if ((startInstanceIndex + count) > childrenCount)
                count = childrenCount - startInstanceIndex; // set count to reflect only objects that exist in InstancesData


            int toIndex = (startInstanceIndex + count);
            for (int i = startInstanceIndex; i < toIndex; i++)
            {
                // Children that are not GeometryModel3D are skipped.
                var geometryModel3D = children[i] as GeometryModel3D;
                if (geometryModel3D == null)
                    continue;

                // Update solid color material
                if (isOnlySolidColorUsed)
                {
                    var diffuseMaterial = geometryModel3D.Material as DiffuseMaterial;
                    var materialGroup = geometryModel3D.Material as MaterialGroup;
                    if (diffuseMaterial == null && materialGroup != null && materialGroup.Children.Count > 0)
                        diffuseMaterial = materialGroup.Children[0] as DiffuseMaterial;
                    if (diffuseMaterial != null)
                    {
                        var solidColorBrush = diffuseMaterial.Brush as SolidColorBrush;
                        // The brush is changed in place; this needs a brush that is not frozen, as
                        // GenerateWpfMaterialFromColorMaterial creates.
                        if (solidColorBrush != null)
                            solidColorBrush.Color = instancesData[i].DiffuseColor.ToWpfColor();
                    }
                }

                var matrixTransform3D = geometryModel3D.Transform as MatrixTransform3D;
                if (matrixTransform3D != null)
                    matrixTransform3D.Matrix = instancesData[i].World.ToWpfMatrix3D();
            } 
        }

        public Model3DGroup GenerateModel3DGroup()
        {
            var instancesData = InstancesData;
            if (instancesData == null)
                return null;

            var model3DGroup = new Model3DGroup();
            
            // Reads the mode decided in Update. When called directly before that, it is false and
            // colored materials are built.
            bool useDefaultWpfMaterial = _isDXEngineRenderingUsed; // When DXEngine renders the scene, the WPF objects are used only for hit testing and get the default material

            int arrayLength = instancesData.Length;
            for (int i = 0; i < arrayLength; i++)
            {
                // Passed by ref so the InstanceData struct is not copied for each instance.
                var geometryModel3D = GenerateGeometryModel3D(ref instancesData[i], useDefaultWpfMaterial);
                geometryModel3D.SetValue(InstanceIndexProperty, i); // Set the instance index so we can determine which instance was clicked by handling the WPF MouseDown event.
                model3DGroup.Children.Add(geometryModel3D);
            }
            
            return model3DGroup;
        }


        /// <summary>
        /// Creates the GeometryModel3D for one instance.
        /// </summary>
        private GeometryModel3D GenerateGeometryModel3D(ref InstanceData instanceData, bool useDefaultWpfMaterial)
        {
            Material diffuseMaterial;
            
            if (useDefaultWpfMaterial) // Use the default black material
            {
                // This is null if Update has not created it yet.
                diffuseMaterial = _defaultWpfDiffuseMaterial;
            }
            else
            {
                diffuseMaterial = GenerateWpfMaterialFromColorMaterial(instanceData.DiffuseColor);
            }

            // All instances share one MeshGeometry3D object; only the material and transform
            // differ per instance.
            var geometryModel3D = new GeometryModel3D(MeshGeometry3D, diffuseMaterial);
            geometryModel3D.Transform = new MatrixTransform3D(instanceData.World.ToWpfMatrix3D());

            return geometryModel3D;
        }

        private Material GenerateWpfMaterialFromColorMaterial(SharpDX.Color4 diffuseColor)
        {
            // A new brush per instance, so UpdateWpfObject can recolor each instance on its own.
            var diffuseMaterial = new DiffuseMaterial(new SolidColorBrush(diffuseColor.ToWpfColor()));

            if (SpecularMaterial == null)
                return diffuseMaterial;

            // The shared SpecularMaterial is layered over each instance's diffuse color.
            var materialGroup = new MaterialGroup()
            {
                Children =
                {
                    diffuseMaterial,
                    SpecularMaterial
                }
            };

            return materialGroup;
        }


        protected override Rect3D GetBounds()
        {
            // Bounds exist only when the DirectX node exists and has bounds; otherwise the result
            // is Rect3D.Empty.
            if (InstancedMeshGeometry3DNode == null || InstancedMeshGeometry3DNode.Bounds == null)
                return Rect3D.Empty;

            return InstancedMeshGeometry3DNode.Bounds.BoundingBox.ToRect3D();
        }

        internal void UpdateTexture()
        {
            // The old view is always released first, so a null bitmap or a missing device leaves
            // no texture owned by the visual.
            DisposeHelper.DisposeAndNullify(ref _shaderResourceView);

            // A texture can only be created on the node's device. If there is none yet, the bitmap
            // is only stored.
            if (InstancedMeshGeometry3DNode != null && InstancedMeshGeometry3DNode.ParentDXScene != null && InstancedMeshGeometry3DNode.ParentDXScene.DXDevice != null)
            {
                ShaderResourceView textureShaderResourceView;

                if (TextureBitmap != null)
                {
                    TextureInfo textureInfo;
                    _shaderResourceView = WpfMaterial.CreateTexture2D(InstancedMeshGeometry3DNode.ParentDXScene.DXDevice, TextureBitmap, out textureInfo);

                    textureShaderResourceView = _shaderResourceView;

                    // These setters also forward to the node. UseAlphaBlend triggers a scene
                    // structure change when its value changes.
                    UseAlphaBlend = textureInfo.HasTransparency;
                    IsPreMultipliedAlphaColor = textureInfo.HasPremultipliedAlpha;
                }
                else
                {
                    textureShaderResourceView = null;
                }

                // Threshold and blend state are pushed again, because the node may have been
                // created after they were set.
                InstancedMeshGeometry3DNode.TextureAlphaClipThreshold = TextureAlphaClipThreshold;
                InstancedMeshGeometry3DNode.TextureBlendState = TextureBlendState;

                // Update instancedMeshGeometry3DNode only when TextureShaderResourceView was really changed
                if (!ReferenceEquals(InstancedMeshGeometry3DNode.TextureShaderResourceView, textureShaderResourceView))
                {
                    InstancedMeshGeometry3DNode.TextureShaderResourceView = textureShaderResourceView;
                    InstancedMeshGeometry3DNode.UpdateMaterial();
                }
            }
        }

        /// <summary>
        /// Under DXEngine the node is shown or hidden. WPF Content changes only when it is used for
        /// hit testing or for WPF rendering.
        /// </summary>
        protected override void OnIsVisibleChanged(bool newIsActuallyVisible)
        {
            // Nothing exists yet to show or hide; the first Update builds content in the current
            // state.
            if (!_isWpfVisualInitialized && InstancedMeshGeometry3DNode == null)
                return;

            if (InstancedMeshGeometry3DNode != null)
            {
                InstancedMeshGeometry3DNode.IsVisible = newIsActuallyVisible;

                if (!IsWpfHitTestVisible) // Wpf visual is visible only if IsWpfHitTestVisible is true
                    return;
            }

            // Showing rebuilds the WPF models through Update; hiding drops them completely.
            if (newIsActuallyVisible)
                Update();
            else
                Content = null;
        }

        protected override void Dispose(bool disposing)
        {
            // The texture view is released before the node, which may still reference it.
            DisposeHelper.DisposeAndNullify(ref _shaderResourceView);

            // Dispose also the underlying Elvozo.DirectX scene node
            if (InstancedMeshGeometry3DNode != null && !InstancedMeshGeometry3DNode.IsDisposed && !InstancedMeshGeometry3DNode.IsDisposing)
            {
                InstancedMeshGeometry3DNode.Dispose();
                InstancedMeshGeometry3DNode = null;
            }
        }
    }
}
