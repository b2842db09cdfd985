namespace Elvozo.DirectX
{
    /// <summary>
    /// SimpleShaderBytecodeProvider provides the bytecode of one shader that is registered under a resource name
    /// (see EffectsManager.RegisterShaderResource(string, byte[])).
    /// </summary>
    public class SimpleShaderBytecodeProvider : ShaderBytecodeProvider
    {
        private readonly byte[] _shaderBytecode;

        /// <summary>
        /// Gets the name of the shader resource.
        /// </summary>
        public string ResourceName { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleShaderBytecodeProvider"/> class.
        /// </summary>
        /// <param name="resourceName">name of the shader resource</param>
        /// <param name="shaderBytecode">shader bytecode</param>
        public SimpleShaderBytecodeProvider(string resourceName, byte[] shaderBytecode)
        {
            ResourceName = resourceName;
            _shaderBytecode = shaderBytecode;
        }

        /// <summary>
        /// Returns the shader bytecode when the resourceName is the same as ResourceName; otherwise null.
        /// </summary>
        public override byte[] GetShaderBytecode(string resourceName)
        {
            return resourceName == ResourceName ? _shaderBytecode : null;
        }

        /// <summary>
        /// Returns an array with the ResourceName.
        /// </summary>
        public override string[] GetAllResourceNames()
        {
            return new[] { ResourceName };
        }
    }
}
