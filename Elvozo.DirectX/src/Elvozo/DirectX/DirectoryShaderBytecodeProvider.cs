using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DirectoryShaderBytecodeProvider reads the compiled shader files from the specified directory.
    /// </summary>
    public class DirectoryShaderBytecodeProvider : ShaderBytecodeProvider
    {
        private string _directory;

        private HashSet<string> _resourceFileNames;

        public DirectoryShaderBytecodeProvider(string directoryPath)
        {
            // A missing directory fails construction instead of yielding an empty provider.
            if (!Directory.Exists(directoryPath))
                throw new FileNotFoundException("Directory does not exist");

            _directory = directoryPath;

            RefreshFiles();
        }

        /// <summary>
        /// Rereshes the files infromation from the specifed directory
        /// </summary>
        public void RefreshFiles()
        {
            // Only files directly in the directory are listed, and the names are a snapshot: files
            // added later stay invisible until RefreshFiles is called again.
            string[] fileNames = Directory.GetFiles(_directory);

            if (fileNames == null || fileNames.Length == 0)
            {
                _resourceFileNames = new HashSet<string>();
                return;
            }

            var resourceNames = fileNames.Select(f => Path.GetFileName(f)).ToArray();
            _resourceFileNames = new HashSet<string>(resourceNames);
        }

        /// <summary>
        /// Returns array of bytes with the shader bytecode by using the given resourceName to find the file in the directory specified in the constructor
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultMesh_VertexShader.cso)</param>
        /// <returns></returns>
        public override byte[] GetShaderBytecode(string resourceName)
        {
            if (!_resourceFileNames.Contains(resourceName))
                return null;


            var fileNameWithFullPath = Path.Combine(_directory, resourceName);

            // A name from the snapshot whose file was deleted since throws, while a name never
            // listed returns null.
            if (!File.Exists(fileNameWithFullPath))
                throw new FileNotFoundException(String.Format("File {0} does not exist any more and cannot be used as shader bytecode resource", fileNameWithFullPath));

            return File.ReadAllBytes(fileNameWithFullPath);
        }

        /// <summary>
        /// Returns all file names in the specified directory
        /// </summary>
        /// <returns></returns>
        public override string[] GetAllResourceNames()
        {
            return _resourceFileNames.OrderBy(x => x).ToArray();
        }
    }
}
