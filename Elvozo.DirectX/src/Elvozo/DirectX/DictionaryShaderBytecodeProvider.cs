using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DictionaryShaderBytecodeProvider reads the compiled shader bytecode form the loaded bytes.
    /// <para>
    /// To add shader bytecode resource to this provider, you must use AddShaderBytecode method.
    /// This method receives a resourceName and byte array with the shader bytecode.
    /// </para>
    /// <para>
    /// The specified resourceName is used in the ShaderBytecodeProvider's GetShaderBytecode method.
    /// </para>
    /// </summary>
    public class DictionaryShaderBytecodeProvider : ShaderBytecodeProvider
    {
        private object _lockObject = new object();
        private Dictionary<string, byte[]> _shaderBytecodeDictionary;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DictionaryShaderBytecodeProvider"/> class.
        /// </summary>
        public DictionaryShaderBytecodeProvider()
        {
            _shaderBytecodeDictionary = new Dictionary<string, byte[]>();
        }

        #endregion

        /// <summary>
        /// Adds a shader bytecode for the specified resourceName.
        /// If the resourceName already exists, it is replaced with the new value.
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultLight_VertexShader.cso)</param>
        /// <param name="bytecode">An array of bytes with the shader bytecode</param>
        public void AddShaderBytecode(string resourceName, byte[] bytecode)
        {
            // An empty name throws ArgumentNullException just like a null one.
            if (string.IsNullOrEmpty(resourceName))
                throw new ArgumentNullException("resourceName");
            if (bytecode == null)
                throw new ArgumentNullException("bytecode");

            lock (_lockObject)
            {
                // The array is stored by reference, so later changes the caller makes to it change
                // the bytecode returned.
                _shaderBytecodeDictionary[resourceName] = bytecode;
            }
        }

        /// <summary>
        /// Returns array of bytes with the shader bytecode by using the given resourceName to find the file.
        /// Bytecodes were added by using the AddShaderBytecode method.
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultMesh_VertexShader.cso)</param>
        /// <returns></returns>
        public override byte[] GetShaderBytecode(string resourceName)
        {
            byte[] shaderBytes;

            lock (_lockObject)
            {
                // Unknown names return null; a null name makes TryGetValue throw
                // ArgumentNullException.
                if (!_shaderBytecodeDictionary.TryGetValue(resourceName, out shaderBytes))
                    shaderBytes = null;
            }

            // The stored array itself is returned; a caller that writes to it changes what later
            // calls return.
            return shaderBytes;
        }

        /// <summary>
        /// Returns all loaded file names
        /// </summary>
        /// <returns></returns>
        public override string[] GetAllResourceNames()
        {
            lock (_lockObject)
            {
                // The keys are copied inside the lock so a concurrent add cannot change them
                // during enumeration.
                return _shaderBytecodeDictionary.Keys.OrderBy(x => x).ToArray();
            }
        }
    }
}
