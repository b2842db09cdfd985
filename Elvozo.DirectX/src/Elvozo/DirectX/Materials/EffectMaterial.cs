/*
 * Material that only wraps a given Effect and initializes that effect when the material itself is
 * initialized.
 */
namespace Elvozo.DirectX.Materials
{
    public class EffectMaterial : Material
    {
        public EffectMaterial()
        {
        }

        public EffectMaterial(Effect effect)
        {
            this.Effect = effect;
        }

        protected override void OnInitializeResources(DXDevice dxDevice)
        {
            // Skips the call when there is no effect or the effect is already initialized.
            if (this.Effect != null && !this.Effect.IsInitialized)
                this.Effect.InitializeResources(dxDevice);
        }

        public override string ToString()
        {
            return "EffectMaterial: " + (this.Effect != null ? this.Effect.Name : "<null>");
        }
    }
}
