using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elvozo.DirectX
{
    /// <summary>
    /// FileShaderBytecodeProvider reads the compiled shader files from the specified directories.
    /// <para>
    /// To add shader bytecode resource to this provider, you must use AddResourceFile method.
    /// This method receives a resourceName and fullFileNameWithPath.
    /// </para>
    /// <para>
    /// The specifed resourceName is used in the ShaderBytecodeProvider's GetShaderBytecode method.
    /// </para>
    /// </summary>
    public class FileShaderBytecodeProvider : ShaderBytecodeProvider
    {
        private object _lockObject = new object();
        private Dictionary<string, string> _resourceFiles;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FileShaderBytecodeProvider"/> class.
        /// </summary>
        public FileShaderBytecodeProvider()
        {
            _resourceFiles = new Dictionary<string, string>();
        }

        #endregion 

        /// <summary>
        /// Adds a file to the list of available resources for this FileShaderBytecodeProvider.
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultLight_VertexShader.cso)</param>
        /// <param name="fullFileNameWithPath">Full path and file name of the resource file</param>
        public void AddResourceFile(string resourceName, string fullFileNameWithPath)
        {
            // A null name also fails here, with the same exception.
            if (string.IsNullOrEmpty(resourceName))
                throw new ArgumentOutOfRangeException("resourceName", "resourceName cannot be empty");

            // Existence is checked only here; a file deleted later makes File.ReadAllBytes throw
            // in GetShaderBytecode.
            if (!File.Exists(fullFileNameWithPath))
                throw new FileNotFoundException("Cannot add resource name to the file that does not exist");

            lock (_lockObject)
            {
                // Adding the same name again replaces the path; the last call wins.
                _resourceFiles[resourceName] = fullFileNameWithPath;
            }
        }

        /// <summary>
        /// Adds a file to the list of available resources for this FileShaderBytecodeProvider.
        /// The file name contained in {fullFileNameWithPath} is also used as resourceName.
        /// </summary>
        /// <param name="fullFileNameWithPath">Full path and file name of the resource file</param>
        public void AddResourceFile(string fullFileNameWithPath)
        {
            // The key is the file name with extension and no folder, so files of the same name in
            // different folders replace each other.
            string resourceName = Path.GetFileName(fullFileNameWithPath);
            AddResourceFile(resourceName, fullFileNameWithPath);
        }

        /// <summary>
        /// Adds given fileNames to the list of available files.
        /// This method calls the AddResourceFile for each of the enumerated file name.
        /// </summary>
        /// <param name="fileNames"></param>
        public void AddResourceFiles(IEnumerable<string> fileNames)
        {
            // The first missing file throws and stops the loop; files added before it stay
            // registered.
            foreach (var fileName in fileNames)
                AddResourceFile(fileName);
        }

        /// <summary>
        /// Returns array of bytes with the shader bytecode by using the given resourceName to find the file.
        /// Files were added by using the AddResourceFile method.
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultMesh_VertexShader.cso)</param>
        /// <returns></returns>
        public override byte[] GetShaderBytecode(string resourceName)
        {
            string fileNameWithFullPath;

            // Only the lookup is locked; the file is read outside the lock so slow disk reads do
            // not block AddResourceFile.
            lock (_lockObject)
            {
                if (!_resourceFiles.TryGetValue(resourceName, out fileNameWithFullPath))
                    fileNameWithFullPath = null;
            }

            // Unknown names return null; known files are read from disk on every call.
            return (fileNameWithFullPath != null) ? File.ReadAllBytes(fileNameWithFullPath) : null;
        }

        /// <summary>
        /// Returns all loaded file names
        /// </summary>
        /// <returns></returns>
        public override string[] GetAllResourceNames()
        {
            lock (_lockObject)
            {
                // The keys are copied inside the lock so a concurrent add cannot change the
                // collection while it is enumerated.
                return _resourceFiles.Keys.OrderBy(x => x).ToArray();
            }
        }
    }
}
