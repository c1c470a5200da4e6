/*
 * Loads every "*_d" image from a "tex" folder beside the assembly into a cache keyed by file name
 * without "_d", then swaps matching renderers' materials for copies that carry the loaded texture.
 * Loading is lazy: the first Apply triggers it, and it runs only once. Apply picks a texture by
 * finding a cache key inside the mesh name. It gives each eligible material a retextured copy,
 * remembered per source material so that renderers sharing a material share one copy. Errors are
 * logged and swallowed, so an error only leaves fewer or no overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
namespace ArmorSet
{
    // Replaces the combined diffuse map of selected ES armor sets with hand-fixed versions from the 'tex' folder.
    // Pieces whose material slot uses another texture (cuffs) are left alone, so they keep the original's match.
    internal static class TexOverride
    {
        /// <summary>
        /// Keyed by material reference, so each source material is copied at most once no matter
        /// how many renderers or calls use it.
        /// </summary>
        private static readonly Dictionary<Material, Material> Mats = new Dictionary<Material, Material>();
        /// <summary>
        /// Stays null until the first Load, and is non-null afterwards even if loading failed,
        /// which is what stops Load from retrying.
        /// </summary>
        private static Dictionary<string, Texture2D> _tex;

        private static void Load()
        {
            if (_tex != null) return;
            // Assigned before the try so that a missing folder or an exception still marks loading
            // as done.
            _tex = new Dictionary<string, Texture2D>();
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(typeof(TexOverride).Assembly.Location) ?? "", "tex");
                if (!Directory.Exists(dir)) return;
                // LoadImage is looked up by reflection; if the type or method cannot be found,
                // loading stops with a warning and no overrides exist.
                MethodInfo load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                if (load == null) { Plugin.Log.LogWarning("Texture override: ImageConversion.LoadImage not found."); return; }
                // JPG wins: a PNG is taken only when no JPG has the same base name, so "x_d.jpg"
                // plus "x_d.png" loads just the JPG and no key is loaded twice.
                List<string> files = new List<string>(Directory.GetFiles(dir, "*_d.jpg"));
                foreach (string png in Directory.GetFiles(dir, "*_d.png"))
                    if (!File.Exists(Path.ChangeExtension(png, ".jpg"))) files.Add(png);
                foreach (string file in files)
                {
                    string key = Path.GetFileNameWithoutExtension(file);
                    // The file pattern guarantees the name ends in "_d", so "SetLegs_d" becomes
                    // "SetLegs".
                    key = key.Substring(0, key.Length - 2); // strip trailing _d
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    if ((bool)load.Invoke(null, new object[] { tex, File.ReadAllBytes(file), false }))
                    {
                        tex.name = key + "_d_fixed";
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.filterMode = FilterMode.Trilinear;
                        tex.anisoLevel = 4;
                        // Mipmaps are built while the texture is still readable; compression runs
                        // only on sizes divisible by 4, and if it fails the texture stays
                        // uncompressed; the final Apply uploads it and drops the CPU copy.
                        tex.Apply(true, false);
                        try { if (tex.width % 4 == 0 && tex.height % 4 == 0) tex.Compress(true); } catch (Exception) { }
                        tex.Apply(false, true);
                        _tex[key] = tex;
                        Plugin.Log.LogInfo("Texture override: " + key + " (" + tex.width + "x" + tex.height + ") loaded.");
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Texture override: " + e.GetType().Name + ": " + e.Message); }
        }

        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return;
            Load();
            if (_tex.Count == 0) return;
            try
            {
                string mesh = smr.sharedMesh.name;
                Texture2D tex = null;
                foreach (KeyValuePair<string, Texture2D> pair in _tex)
                    if (mesh.Contains(pair.Key) && !mesh.Contains(pair.Key + "_")) { tex = pair.Value; break; }
                // The fallback takes any contained key, in dictionary order.
                if (tex == null)
                    foreach (KeyValuePair<string, Texture2D> pair in _tex)
                        if (mesh.Contains(pair.Key)) { tex = pair.Value; break; }
                if (tex == null) return;
                // The sharedMaterials getter returns a copy of the array, so edits only take
                // effect when it is assigned back, and that happens only if something changed.
                Material[] mats = smr.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mm = mats[i];
                    // Skipping materials that already show this texture stops an already swapped
                    // copy from being copied again on later calls.
                    if (mm == null || !mm.HasProperty("_MainTex") || mm.GetTexture("_MainTex") == tex) continue;
                    if (mm.name.EndsWith("_cuff")) continue;
                    // The null check also catches a copy that Unity has destroyed, because Unity's
                    // == reports destroyed objects as null; a new copy then replaces it.
                    if (!Mats.TryGetValue(mm, out Material vm) || vm == null)
                    {
                        vm = new Material(mm);
                        vm.name = mm.name + "_fixedtex";
                        vm.SetTexture("_MainTex", tex);
                        Mats[mm] = vm;
                    }
                    mats[i] = vm;
                    any = true;
                }
                if (any) smr.sharedMaterials = mats;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Texture override: " + e.GetType().Name + ": " + e.Message); }
        }
    }
}
