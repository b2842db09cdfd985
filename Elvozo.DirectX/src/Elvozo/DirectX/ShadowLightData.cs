using Elvozo.DirectX.Lights;
using SharpDX;
using ShaderResourceView = SharpDX.Direct3D11.ShaderResourceView;

namespace Elvozo.DirectX
{
    /// <summary>
    /// ShadowLightData contains all the data that are used to communicate shadow map parameters to shaders.
    /// </summary>
    public class ShadowLightData
    {
        /// <summary>
        /// Gets an ILight instance that is used to generate shadow map
        /// </summary>
        public ILight ShadowLight;

        /// <summary>
        /// Gets the position of the light used to generate shadow map
        /// </summary>
        public Vector3 LightPosition;

        /// <summary>
        /// Gets the light view * projection matrix that was used to create projection of the shadow map.
        /// </summary>
        public Matrix LightViewProjection;

        /// <summary>
        /// Gets a ShaderResourceView with shadow map.
        /// </summary>
        public ShaderResourceView ShadowDepthView;

        /// <summary>
        /// Creates a new ShadowLightData instance.
        /// </summary>
        /// <param name="shadowLight">ILight instance that is used to generate shadow map</param>
        /// <param name="lightPosition">Position of the light used to generate shadow map</param>
        /// <param name="lightViewProjection">the light view * projection matrix that was used to create projection of the shadow map.</param>
        /// <param name="shadowDepthView">ShaderResourceView with shadow map.</param>
        public ShadowLightData(ILight shadowLight, Vector3 lightPosition, ref Matrix lightViewProjection, ShaderResourceView shadowDepthView)
        {
            // Delegates to Update so that construction and reuse assign exactly the same fields.
            Update(shadowLight, lightPosition, ref lightViewProjection, shadowDepthView);
        }

        /// <summary>
        /// Update changes the parameters of the current instance.
        /// </summary>
        /// <param name="shadowLight">ILight instance that is used to generate shadow map</param>
        /// <param name="lightPosition">Position of the light used to generate shadow map</param>
        /// <param name="lightViewProjection">the light view * projection matrix that was used to create projection of the shadow map.</param>
        /// <param name="shadowDepthView">ShaderResourceView with shadow map.</param>
        public void Update(ILight shadowLight, Vector3 lightPosition, ref Matrix lightViewProjection, ShaderResourceView shadowDepthView)
        {
            ShadowLight = shadowLight;
            LightPosition = lightPosition;
            LightViewProjection = lightViewProjection;
            ShadowDepthView = shadowDepthView;
        }
    }
}
