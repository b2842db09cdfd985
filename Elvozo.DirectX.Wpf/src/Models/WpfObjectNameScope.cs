using System.Collections.Generic;

namespace Elvozo.DirectX.Models
{
    /// <summary>
    /// Names of WPF objects (materials, textures, transformations ...) used when SceneNodes are created from WPF objects.
    /// </summary>
    internal static class WpfObjectNameScope
    {
        /// <summary>
        /// Converts the dictionary of names and objects into the dictionary of objects and their names (the first name of an object is kept).
        /// </summary>
        public static Dictionary<object, string> ConvertDictionary(Dictionary<string, object> namedObjects)
        {
            if (namedObjects == null)
                return null;

            var objectNames = new Dictionary<object, string>(namedObjects.Count);

            foreach (var namedObject in namedObjects)
            {
                if (namedObject.Value != null && !objectNames.ContainsKey(namedObject.Value))
                    objectNames.Add(namedObject.Value, namedObject.Key);
            }

            return objectNames;
        }
    }
}
