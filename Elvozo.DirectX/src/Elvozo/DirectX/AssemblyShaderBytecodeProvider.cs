using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Elvozo.DirectX
{
    /// <summary>
    /// AssemblyShaderBytecodeProvider reads the shader resources from resources that are compiled in an assembly.
    /// </summary>
    public class AssemblyShaderBytecodeProvider : ShaderBytecodeProvider
    {
        /// <summary>
        /// Assembly that contains shader bytecode ersources
        /// </summary>
        public Assembly ResourceAssembly { get { return _resourceAssembly; } }

        /// <summary>
        /// resourceRootName
        /// </summary>
        public string ResourceRootName { get { return _resourceRootName; } }


        private Assembly _resourceAssembly;
        private string _resourceRootName;
        private HashSet<string> _resourceNames;

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyShaderBytecodeProvider"/> class.
        /// </summary>
        /// <param name="resourceAssembly">The resource assembly.</param>
        /// <param name="resourceRootName">Name of the resource root.</param>
        /// <exception cref="System.ArgumentNullException">resourceAssembly</exception>
        public AssemblyShaderBytecodeProvider(Assembly resourceAssembly, string resourceRootName)
        {
            if (resourceAssembly == null)
                throw new ArgumentNullException("resourceAssembly");
            
            _resourceAssembly = resourceAssembly;
            _resourceRootName = resourceRootName;

            var resourceNames = resourceAssembly.GetManifestResourceNames();

            // Without a root every manifest name is a key as it stands, and GetShaderBytecode then
            // uses the key as the full resource name.
            if (string.IsNullOrEmpty(resourceRootName))
                _resourceNames = new HashSet<string>(resourceNames);
            else
            {
                _resourceNames = new HashSet<string>();
                FillResources(resourceNames, resourceRootName, _resourceNames);

                // Nothing matched the root as given, so the search is retried with the assembly
                // name in front: root "Shaders" in assembly "MyLib" becomes "MyLib.Shaders".
                if (_resourceNames.Count == 0)
                {
                    var resourceAssemblyName = resourceAssembly.GetName().Name;

                    if (!resourceRootName.StartsWith(resourceAssemblyName)) // when ResourceRootName starts with the resource assembly name, we do not add it again
                        resourceRootName = resourceAssemblyName + "." + resourceRootName;

                    FillResources(resourceNames, resourceRootName, _resourceNames);

                    // The root is replaced only when the prefixed form found resources; otherwise
                    // the caller's root stays and the provider has no resources.
                    if (_resourceNames.Count > 0)
                        _resourceRootName = resourceRootName;
                }
            }
        }

        /// <summary>
        /// Fills the _resourceNames with the resources that start with resourceRootName.
        /// When no resource is found and the resourceRootName contains / or \ as path separators,
        /// the separators are replaced with "." and the search is repeated.
        /// </summary>
        /// <param name="resourceNames"></param>
        /// <param name="resourceRootName"></param>
        /// <param name="finalResources"></param>
        private void FillResources(string[] resourceNames, string resourceRootName, HashSet<string> finalResources)
        { 
            CollectResources(resourceNames, resourceRootName, _resourceNames);

            if (_resourceNames.Count == 0)
            {
                // To support different paths, it is also possible to use / and \ as path separators.

                if (resourceRootName.Contains('/'))
                {
                    // When "/" is found - replace it with "."
                    resourceRootName = resourceRootName.Replace('/', '.');
                    CollectResources(resourceNames, resourceRootName, _resourceNames);
                }
                else if (resourceRootName.Contains('\\'))
                {
                    // When "\" is found - replace it with "."
                    resourceRootName = resourceRootName.Replace('\\', '.');
                    CollectResources(resourceNames, resourceRootName, _resourceNames);
                }

                // When the dotted form matched, the root is stored with dots so full names can be
                // rebuilt from it.
                if (_resourceNames.Count > 0)
                    _resourceRootName = resourceRootName;
            }
        }

        /// <summary>
        /// Keys are resource names with the root and one separating dot removed: root
        /// "MyLib.Shaders" turns "MyLib.Shaders.Light_VS.cso" into "Light_VS.cso". Names that
        /// repeat after stripping are kept once.
        /// </summary>
        private void CollectResources(string[] resourceNames, string resourceRootName, HashSet<string> finalResources)
        {
            int resourceRootNameLength = resourceRootName.Length;

            foreach (var resource in resourceNames)
            {
                if (resource.StartsWith(resourceRootName))
                {
                    string justResourceName = resource.Substring(resourceRootNameLength);

                    // A root without a trailing dot leaves the separator at the start of the
                    // remainder, so it is stripped here.
                    if (justResourceName.StartsWith("."))
                        justResourceName = justResourceName.Substring(1);

                    _resourceNames.Add(justResourceName);
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns array of bytes with the shader bytecode that is stored inside the resource with name resourceName.
        /// </summary>
        /// <param name="resourceName">Contains just the resource name (for example DefaultLight_VertexShader.cso)</param>
        /// <returns></returns>
        public override byte[] GetShaderBytecode(string resourceName)
        {
            // Names not found at construction return null without touching the assembly.
            if (!_resourceNames.Contains(resourceName))
                return null;


            // AssemblyShaderBytecodeProvider assumes that shader bytecode is stored inside assembly as resource and that the _resourceRootName is the first part of the resource.
            // For example: when resource Elvozo.DXEngine.Effects.Resources.Resources.DefaultLight_VertexShader.cso is used in DXEngine, the _resourceRootName is Elvozo.DXEngine.Effects.Resources.Resources
            
            string fullResourceName;
            // The full name is rebuilt from the root and the key: "MyLib.Shaders" and
            // "Light_VS.cso" give "MyLib.Shaders.Light_VS.cso".
            if (string.IsNullOrEmpty(_resourceRootName))
                fullResourceName = resourceName;
            else if (_resourceRootName.EndsWith("."))
                fullResourceName = _resourceRootName + resourceName; // In this case the resouce root name already ends with ".". This happens when the first resource in the internal resource list starts with "."
            else
                fullResourceName = _resourceRootName + "." + resourceName;

            // Null when the assembly holds no resource with that exact name.
            var resourceStream = _resourceAssembly.GetManifestResourceStream(fullResourceName);

            if (resourceStream != null)
            {
                // We can read full buffer with ReadAllBytes, but we prefer to read into already preapred buffer
                byte[] data = new byte[resourceStream.Length];

                using (resourceStream)
                {
                    resourceStream.Read(data, 0, (int)resourceStream.Length);
                }

                return data;
            }

            return null;
        }



        /// <summary>
        /// Object that can be used as a dictionary key.
        /// This implementation returns true
        /// when two AssemblyShaderBytecodeProvider instances point to the same _resourceAssembly and _resourceRootName.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            var other = obj as AssemblyShaderBytecodeProvider;
            if (other == null)
                return false;

            // Equality uses the resolved root name, so a root given without the assembly prefix
            // and one given with it compare equal once both resolved to the same prefixed name.
            if (_resourceAssembly == other.ResourceAssembly && 
                _resourceRootName == other.ResourceRootName)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: the same assembly and root give the same hash, and a null
            // root adds 0.
            return _resourceAssembly.GetHashCode() + (_resourceRootName != null ? _resourceRootName.GetHashCode() : 0);
        }

        /// <summary>
        /// Returns all resources in the loaded assembly
        /// </summary>
        /// <returns></returns>
        public override string[] GetAllResourceNames()
        {
            // Sorted so the order does not depend on the hash set.
            return _resourceNames.OrderBy(x => x).ToArray();
        }
    }
}
