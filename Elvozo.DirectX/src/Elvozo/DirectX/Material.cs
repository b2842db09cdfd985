/*
 * Material is an abstract device-bound resource that holds an optional Effect and chooses which
 * rendering queue of a scene its geometry goes to. Assigning Effect first asks the virtual
 * OnEffectChanged for approval. An approved effect is initialized at once if the material already
 * has a parent device; otherwise OnInitializeResources initializes it when the material itself is
 * initialized. Subclasses call OnMaterialChanged to notify MaterialChanged subscribers, and two
 * helpers format colors as hex strings.
 */
using System;
using System.Text;
using SharpDX;

namespace Elvozo.DirectX
{
    public abstract class Material : SharedDXDeviceResource
    {
        private Effect effect;

        public event EventHandler MaterialChanged;

        public ShaderQuality PreferedShaderQuality { get; set; }

        public Effect Effect
        {
            get { return this.effect; }
            set
            {
                // Assigning the current effect again returns here, so OnEffectChanged is not
                // called and nothing is re-initialized.
                if (this.effect == value)
                    return;

                Effect oldValue = this.effect;
                this.effect = value;

                // A false result puts the previous effect back, so a rejected assignment leaves
                // the material unchanged.
                if (this.OnEffectChanged(oldValue, this.effect))
                {
                    if (this.parentDXDevice != null && this.effect != null && !this.effect.IsInitialized)
                        this.effect.InitializeResources(this.parentDXDevice);
                }
                else
                {
                    // Restore original value
                    this.effect = oldValue;
                }
            }
        }

        public int Version { get; protected set; }

        protected virtual bool OnEffectChanged(Effect oldEffect, Effect newEffect)
        {
            return true; // OK
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            if (this.effect != null && !this.effect.IsInitialized)
                this.effect.InitializeResources(dxDevice);
        }

        protected void OnMaterialChanged()
        {
            if (this.MaterialChanged != null)
                this.MaterialChanged(this, null);
        }

        public virtual RenderingQueue GetDefaultRenderingQueue(DXScene parentDXScene)
        {
            if (parentDXScene == null)
                return null;

            // Transparency is tested first, so a transparent StandardMaterial still goes to the
            // transparent queue.
            var transparentMaterial = this as Materials.ITransparentMaterial;
            if (transparentMaterial != null && transparentMaterial.HasTransparency)
                return parentDXScene.TransparentRenderingQueue;

            // This is an exact type match: subclasses of StandardMaterial, and a StandardMaterial
            // with a custom Effect, fall through to the other-geometry queue.
            if (this.GetType() == typeof(Materials.StandardMaterial) && this.Effect == null)
                return parentDXScene.StandardGeometryRenderingQueue;

            return parentDXScene.OtherGeometryRenderingQueue;
        }

        public virtual void Refresh()
        {
        }

        public virtual Material Clone()
        {
            return (Material)this.CreateClone();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append(this.GetType().Name).AppendFormat(" ({0})", this.Id);

            if (!string.IsNullOrEmpty(this.Name))                
                sb.Append(" '").Append(this.Name).Append('\'');

            return sb.ToString();
        }

        internal static string Color3ToHex(Color3 color)
        {
            // Each channel is scaled by 255 and truncated, for example Red 1, Green 0.5, Blue 0
            // gives 255, 127, 0 and "#FF7F00".
            return string.Format("#{0:X2}{1:X2}{2:X2}", (int)(255 * color.Red), (int)(255 * color.Green), (int)(255 * color.Blue));
        }

        internal static string Color4ToHex(Color4 color)
        {
            // Alpha is written first, giving #AARRGGBB, so alpha 1 with the color above yields
            // "#FFFF7F00".
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", (int)(255 * color.Alpha), (int)(255 * color.Red), (int)(255 * color.Green), (int)(255 * color.Blue));
        }
    }
}
