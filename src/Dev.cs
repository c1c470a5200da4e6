/*
 * Resolves a tuning number for a mesh by scanning for a "group.key" entry whose group appears in
 * the mesh name, then falling back to "skirt.key", then the default.
 */
using System.Collections.Generic;

namespace ArmorSet
{
    internal static class Dev
    {
        /// <summary>
        /// Shared by both Get overloads; when empty, every lookup returns its default.
        /// </summary>
        internal static readonly Dictionary<string, float> V = new Dictionary<string, float>();

        internal static float Get(string key, float def)
        {
            float v;
            return V.TryGetValue(key, out v) ? v : def;
        }

        internal static float Get(string mesh, string key, float def) {
            if (V.Count == 0) { return def; }                          // ← unchanged when no values are set

            // 1) mesh-specific key: "robes.head_feather" etc. (never skirt.*)
            foreach (KeyValuePair<string, float> p in V) {
                // A dot at index zero or none at all fails the check, so keys such as "width" or
                // ".width" never match here.
                int dot = p.Key.IndexOf('.');
                if (dot > 0
                    && p.Key.Substring(dot + 1) == key
                    && p.Key.Substring(0, dot) != "skirt"
                    && mesh != null && mesh.Contains(p.Key.Substring(0, dot)))
                { return p.Value; }
            }

            // 2) explicit "skirt.<key>", 3) default
            return Get("skirt." + key, def);
        }
    }
}
