namespace Elvozo.DirectX
{
    /// <summary>
    /// ShaderBytecodeProvider contains methods to get the byte[] with compiled shader bytecode.
    /// </summary>
    public abstract class ShaderBytecodeProvider
    {
        /// <summary>
        /// Returns array of bytes with the shader bytecode that is stored inside the resource with name resourceName.
        /// <para>
        /// Various types of providers that are inherited from this class provide different ways to find resources:
        /// <para>- <see cref="AssemblyShaderBytecodeProvider"/> class for searching in assembly resources,</para>
        /// </para>
        /// <para>- <see cref="DirectoryShaderBytecodeProvider"/> class for searching files in a specified directory,</para>
        /// <para>- <see cref="FileShaderBytecodeProvider"/> class for searching in files added with the AddResourceFile method,</para>
        /// <para>- <see cref="DictionaryShaderBytecodeProvider"/> class for searching shader bytes in a dictionary with the 
        /// resource name as the key that was added with the AddShaderBytecode method.</para>
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultLight_VertexShader.cso)</param>
        /// <returns></returns>
        public abstract byte[] GetShaderBytecode(string resourceName);

        /// <summary>
        /// Returns all resources names for this ShaderBytecodeProvider
        /// </summary>
        /// <returns></returns>
        public abstract string[] GetAllResourceNames();
    }
}
