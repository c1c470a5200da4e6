/*
 * The folders the mod reads beside its dll: hand-fixed textures (tex/), fit tables (fit/) and the
 * fit cache (cache/). The mod looks at tex/ and fit/ once per start and fits a piece once per
 * body, so each test clears that record, as a fresh start would, and puts it back after; each
 * leaves its folder as it found it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class ShippedFilesTests
    {
        private static string Beside(string folder) => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), folder);

        // The fitted copy of each source mesh, per body.
        private static Dictionary<Mesh, Dictionary<Mesh, Mesh>> Fitted =>
            (Dictionary<Mesh, Dictionary<Mesh, Mesh>>)typeof(ArmorBoneRemap).GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private static Mesh Source(string id, string attach) =>
            ObjectDB.instance.GetItemPrefab(id).transform.Find(attach).GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;

        // An image tex/VellfariLegs_d.png is worn by the Vellfari legs.
        [Fact]
        public void AHandFixedTextureIsLoadedAndWorn()
        {
            Player p = Boot.Ensure();
            string dir = Beside("tex"), file = Path.Combine(dir, "VellfariLegs_d.png");
            bool had = Directory.Exists(dir);
            FieldInfo images = typeof(TexOverride).GetField("_tex", BindingFlags.NonPublic | BindingFlags.Static);
            object was = images.GetValue(null);
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, new Texture2D(8, 4).EncodeToPNG());
                images.SetValue(null, null);
                ItemsAndSetsTests.Dress("ArmorVellfariLegs");
                SkinnedMeshRenderer worn = p.GetComponent<VisEquipment>().GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .First(r => r.sharedMesh != null && r.sharedMesh.name.StartsWith("VellfariLegs_onPlayer"));
                Texture tex = worn.sharedMaterial.GetTexture("_MainTex");
                Assert.Equal("VellfariLegs_d_fixed", tex.name);
                Assert.Equal((8, 4), (tex.width, tex.height));
            }
            finally
            {
                ItemsAndSetsTests.Undress("ArmorVellfariLegs");
                images.SetValue(null, was);
                if (had) File.Delete(file);
                else if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        // A table for the Glodvard helmet over the helmet's own box: a sample on each vertex, all
        // still but the one on the first vertex, which lifts it 1 cm.
        [Fact]
        public void AFitTableMovesTheVerticesItNames()
        {
            Player p = Boot.Ensure();
            Mesh src = Source("HelmetGlodvard", "attach");
            string dir = Beside("fit"), file = Path.Combine(dir, src.name + ".fit");
            bool had = Directory.Exists(dir);
            FieldInfo on = typeof(FitWarp).GetField("_on", BindingFlags.NonPublic | BindingFlags.Static);
            object wasOn = on.GetValue(null);
            Fitted.TryGetValue(src, out var wasFitted);
            Vector3[] v = src.vertices;
            var lift = new Vector3(0f, 0.01f, 0f);
            try
            {
                Directory.CreateDirectory(dir);
                Vector3 lo = v[0], hi = v[0];
                foreach (Vector3 x in v) { lo = Vector3.Min(lo, x); hi = Vector3.Max(hi, x); }
                using (var w = new BinaryWriter(File.Create(file)))
                {
                    // "AFIT", the sample count, the box's two corners, then per sample its place
                    // and its move.
                    w.Write("AFIT".ToCharArray());
                    w.Write(v.Length);
                    foreach (float f in new[] { lo.x, lo.y, lo.z, hi.x, hi.y, hi.z }) w.Write(f);
                    foreach (Vector3 x in v)
                    {
                        Vector3 d = x == v[0] ? lift : Vector3.zero;
                        foreach (float f in new[] { x.x, x.y, x.z, d.x, d.y, d.z }) w.Write(f);
                    }
                }
                on.SetValue(null, null);
                Fitted.Remove(src);
                ItemsAndSetsTests.Dress("HelmetGlodvard");
                Vector3[] moved = Fitted[src].Values.Single().vertices;
                for (int i = 0; i < v.Length; i++)
                    Assert.Equal(v[i] == v[0] ? v[i] + lift : v[i], moved[i]);
            }
            finally
            {
                ItemsAndSetsTests.Undress("HelmetGlodvard");
                if (wasFitted != null) Fitted[src] = wasFitted; else Fitted.Remove(src);
                on.SetValue(null, wasOn);
                if (had) File.Delete(file);
                else if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        // The Mirewarden chest's files in cache/ are set aside, so the first fit writes its own
        // and the second reads them, and are put back after.
        [Fact]
        public void ASecondFitIsReadFromTheCache()
        {
            Boot.Ensure();
            Mesh src = Source("ArmorMirewardenChest", "attach_skin");
            string name = src.name + "_onPlayer";
            Fitted.TryGetValue(src, out var wasFitted);
            bool had = Directory.Exists(FitCache.Dir);
            Dictionary<string, byte[]> kept = had ? Directory.GetFiles(FitCache.Dir, name + "*").ToDictionary(f => f, File.ReadAllBytes) : new Dictionary<string, byte[]>();
            var lines = new List<string>();
            System.EventHandler<LogEventArgs> keep = (s, e) => lines.Add(e.Data.ToString());
            try
            {
                foreach (string f in kept.Keys) File.Delete(f);
                Vector3[] first = Fit(src);
                Plugin.Log.LogEvent += keep;
                Vector3[] second = Fit(src);
                Assert.Contains("Fit cache: " + name + ": neck, collar and sleeves read from the cache.", lines);
                Assert.Contains("Mesh patch: " + name + ": read from the cache.", lines);
                Assert.Equal(first, second);
            }
            finally
            {
                Plugin.Log.LogEvent -= keep;
                if (wasFitted != null) Fitted[src] = wasFitted; else Fitted.Remove(src);
                if (Directory.Exists(FitCache.Dir))
                    foreach (string f in Directory.GetFiles(FitCache.Dir, name + "*")) File.Delete(f);
                foreach (var kv in kept) File.WriteAllBytes(kv.Key, kv.Value);
                if (!had && Directory.Exists(FitCache.Dir) && !Directory.EnumerateFileSystemEntries(FitCache.Dir).Any()) Directory.Delete(FitCache.Dir);
            }
        }

        // Equips the Mirewarden chest as a fresh fit and returns the vertices of its fitted copy.
        private static Vector3[] Fit(Mesh src)
        {
            Fitted.Remove(src);
            try { ItemsAndSetsTests.Dress("ArmorMirewardenChest"); }
            finally { ItemsAndSetsTests.Undress("ArmorMirewardenChest"); }
            return Fitted[src].Values.Single().vertices;
        }
    }
}
