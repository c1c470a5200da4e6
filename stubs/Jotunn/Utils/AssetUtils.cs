// Stand-in for Jotunn.Utils.AssetUtils: loads an asset bundle embedded as a resource of a plugin's
// assembly.
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// The bundle in the resource whose name ends with bundleName, or null (logged) when the
        /// assembly has no such resource.
        /// </summary>
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly)
        {
            string resourceName = resourceAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName));
            if (resourceName == null)
            {
                Main.Log.LogError("No embedded resource " + bundleName + " in " + resourceAssembly.GetName().Name + ".");
                return null;
            }
            using (Stream stream = resourceAssembly.GetManifestResourceStream(resourceName))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return AssetBundle.LoadFromMemory(memory.ToArray());
            }
        }
    }
}
