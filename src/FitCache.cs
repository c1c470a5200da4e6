/*
 * Saves the result of a chest armour fit (the reshaped mesh, its neck profile, skin cover data and
 * plate bone weights) and separate bone-weight sets to binary files, and reads them back on a
 * later start so the fit can be skipped. Callers run ChestBefore before fitting. On a hit it
 * applies everything and returns true; otherwise it hands back a key and file name that ChestAfter
 * uses to save the finished fit. WeightsRead and WeightsWrite do the same for weight sets keyed by
 * WKey. Every file has a leading tag, a 64-bit key and a closing marker, and any mismatch makes
 * the read return false with the item untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>Keeps the mesh fits a return visit can skip recomputing.
    ///
    /// The Chest mesh surgery reads the body it is about to cut away, so a finished fit
    /// persists to disk and is read back on the next game start.
    ///
    /// The key is the mesh and the original body it is fit over, plus a hash of this assembly's
    /// own bytes, so a rebuild of the plugin refits rather than reusing stale data, and the
    /// option flags, so switching a neck shape retries cleanly. A changed key, corrupt data or
    /// "meshcache" set to 0 falls back to the normal fit.
    /// Delete the cache folder to force a full refit.</summary>
    internal static class FitCache
    {
        /// <summary>
        /// Leading tag of a chest fit file; ChestBefore rejects any file whose first int differs.
        /// </summary>
        private const int MAGIC = 0x46495438;
        /// <summary>
        /// Closing marker that WriteFile appends after every payload. Readers check it last, so a
        /// file whose body was cut short or shifted fails the check.
        /// </summary>
        private const int END = 0x454E4421;

        /// <summary>
        /// Cached DLL hash. 0 means not yet computed, which is why CodeHash never stores 0.
        /// </summary>
        private static long codeHash;
        /// <summary>
        /// The last readable original body seen by ChestBefore. It is reused as the skin when a
        /// later lookup finds no readable one and the standcache setting is above 0.
        /// </summary>
        private static Mesh lastSkin;

        /// <summary>Fingerprint of this DLL's own bytes, computed on first use.</summary>
        internal static long CodeHash
        {
            get
            {
                if (codeHash != 0) return codeHash;
                // Hashes every byte of the loaded assembly file. Each byte is xored into the
                // running value, which is then multiplied, so changing any byte changes the
                // result.
                long h = unchecked((long)0xcbf29ce484222325);
                try
                {
                    string path = typeof(FitCache).Assembly.Location;
                    byte[] b = System.IO.File.ReadAllBytes(path);
                    for (int i = 0; i < b.Length; i++) h = (h ^ b[i]) * unchecked(0x100000001b3);
                }
                catch { h = System.DateTime.UtcNow.Ticks; }    // unreadable: never match
                // 0 marks the hash as not computed, so a hash that happens to be 0 is stored as 1.
                if (h == 0) h = 1;
                codeHash = h;
                return h;
            }
        }

        /// <summary>The cache folder, next to ArmorSet.dll.</summary>
        internal static string Dir
        {
            get
            {
                string d = System.IO.Path.GetDirectoryName(typeof(FitCache).Assembly.Location);
                // A null directory name becomes an empty string, so the folder then resolves to
                // the relative path "cache".
                return System.IO.Path.Combine(d ?? "", "cache");
            }
        }

        /// <summary>
        /// Caching is off whenever Dev.V holds any entry, or when the meshcache setting is 0 or
        /// below. Every read and write checks this first.
        /// </summary>
        internal static bool On { get { return Dev.V.Count == 0 && Dev.Get("meshcache", 1f) > 0f; } }

        internal static string FileFor(string meshName, string ext)
        {
            // Parentheses become underscores, so a name such as Chest(2) with ext .fit gives the
            // file Chest_2_.fit inside the cache folder.
            return System.IO.Path.Combine(Dir,
                meshName.Replace('(', '_').Replace(')', '_') + ext);
        }

        /// <summary>A fingerprint of the original vanilla mesh the fit is stretched over. Values
        /// are scaled and rounded, so tiny float noise does not change the signature.</summary>
        internal static long MeshSig(Mesh mesh)
        {
            // Positions are scaled by 200000 and rounded, so 0.1 becomes 20000. Coordinates that
            // differ by less than about 0.0000025 usually hash the same.
            long h = unchecked((long)0xcbf29ce484222325);
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < v.Length; i++)
            {
                h = (h ^ Mathf.RoundToInt(v[i].x * 200000)) * 0x100000001b3;
                h = (h ^ Mathf.RoundToInt(v[i].y * 200000)) * 0x100000001b3;
                h = (h ^ Mathf.RoundToInt(v[i].z * 200000)) * 0x100000001b3;
            }
            // The vertex count and each submesh's index count are mixed in too, so meshes with the
            // same positions but a different layout still give different signatures.
            h = (h ^ v.Length) * 0x100000001b3;
            for (int s = 0; s < mesh.subMeshCount; s++)
                h = (h ^ mesh.GetIndexCount(s)) * 0x100000001b3;
            var bw = mesh.boneWeights;
            for (int i = 0; i < bw.Length; i++)
            {
                // The four bone indices are packed one per byte into a single int. Weights are
                // paired as weight0*10000 + weight1*1000003 and rounded, so two weights share one
                // mixed value.
                h = (h ^ (bw[i].boneIndex0 | (bw[i].boneIndex1 << 8) | (bw[i].boneIndex2 << 16) | (bw[i].boneIndex3 << 24))) * 0x100000001b3;
                h = (h ^ Mathf.RoundToInt(bw[i].weight0 * 10000 + bw[i].weight1 * 1000003)) * 0x100000001b3;
                h = (h ^ Mathf.RoundToInt(bw[i].weight2 * 10000 + bw[i].weight3 * 1000003)) * 0x100000001b3;
            }
            return h;
        }

        // ---------------------------------------------------------------------------------
        // Binary format: [int magic][long key][payload][int end marker]. Written via a temp file
        // so a crash mid-write never leaves a truncated file. Everything is length-checked and
        // the result size is guarded, so a corrupt file is just skipped.
        // ---------------------------------------------------------------------------------

        internal static void WriteFile(string file, Action<BinaryWriter> body)
        {
            // Creates the cache folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            // The body and then the closing marker go to a .tmp file. The real file is replaced
            // only after the writer is closed, so a body that throws leaves the old file in place.
            using (var w = new BinaryWriter(File.Create(tmp)))
            {
                body(w);
                w.Write(END);
            }
            // File.Move throws when the target exists, so the old file is removed first.
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        /// <summary>
        /// Writes the vertex count, then six flags saying which optional channels are stored, then
        /// those channels in the same order, then each submesh's triangle list. ReadMesh must read
        /// in exactly this order.
        /// </summary>
        internal static void WriteMesh(BinaryWriter w, Mesh mesh)
        {
            Vector3[] v = mesh.vertices, nr = mesh.normals;
            Vector4[] tg = mesh.tangents;
            Vector2[] uv = mesh.uv, uv2 = mesh.uv2;
            Color[] col = mesh.colors;
            BoneWeight[] bw = mesh.boneWeights;
            int n = v.Length;
            w.Write(n);
            // A channel is stored only if it has one entry per vertex. An empty or mismatched
            // array is written as absent, and MeshData.Apply then keeps the mesh's own values for
            // it.
            w.Write(nr != null && nr.Length == n);
            w.Write(tg != null && tg.Length == n);
            w.Write(uv != null && uv.Length == n);
            w.Write(uv2 != null && uv2.Length == n);
            w.Write(col != null && col.Length == n);
            w.Write(bw != null && bw.Length == n);
            for (int i = 0; i < n; i++) { w.Write(v[i].x); w.Write(v[i].y); w.Write(v[i].z); }
            if (nr != null && nr.Length == n)
                for (int i = 0; i < n; i++) { w.Write(nr[i].x); w.Write(nr[i].y); w.Write(nr[i].z); }
            if (tg != null && tg.Length == n)
                for (int i = 0; i < n; i++) { w.Write(tg[i].x); w.Write(tg[i].y); w.Write(tg[i].z); w.Write(tg[i].w); }
            if (uv != null && uv.Length == n)
                for (int i = 0; i < n; i++) { w.Write(uv[i].x); w.Write(uv[i].y); }
            if (uv2 != null && uv2.Length == n)
                for (int i = 0; i < n; i++) { w.Write(uv2[i].x); w.Write(uv2[i].y); }
            if (col != null && col.Length == n)
                for (int i = 0; i < n; i++) { w.Write(col[i].r); w.Write(col[i].g); w.Write(col[i].b); w.Write(col[i].a); }
            if (bw != null && bw.Length == n)
                for (int i = 0; i < n; i++)
                {
                    // Indices are written as four-byte ints and weights as floats, matching
                    // ReadMesh and ReadW.
                    w.Write(bw[i].boneIndex0); w.Write(bw[i].boneIndex1); w.Write(bw[i].boneIndex2); w.Write(bw[i].boneIndex3);
                    w.Write(bw[i].weight0); w.Write(bw[i].weight1); w.Write(bw[i].weight2); w.Write(bw[i].weight3);
                }
            // Triangles are written per submesh, each as its index count followed by the indices.
            w.Write(mesh.subMeshCount);
            for (int m = 0; m < mesh.subMeshCount; m++)
            {
                int[] t = mesh.GetTriangles(m);
                w.Write(t.Length);
                for (int i = 0; i < t.Length; i++) w.Write(t[i]);
            }
        }

        /// <summary>Reads a mesh written by WriteMesh. Null when it is short, corrupt or too large.</summary>
        internal static MeshData ReadMesh(BinaryReader r, int minVerts)
        {
            int n = r.ReadInt32();
            // The stored vertex count must be at least the live mesh's count, which the caller
            // passes as minVerts, and at most 400000. The upper limit also stops a corrupt count
            // from allocating huge arrays.
            if (n < minVerts || n > 400000) return null;
            bool hasN = r.ReadBoolean(), hasT = r.ReadBoolean(), hasU = r.ReadBoolean(),
                 hasU2 = r.ReadBoolean(), hasCol = r.ReadBoolean(), hasBw = r.ReadBoolean();
            var d = new MeshData();
            d.V = new Vector3[n];
            for (int i = 0; i < n; i++) d.V[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (hasN) { d.N = new Vector3[n]; for (int i = 0; i < n; i++) d.N[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
            if (hasT) { d.T = new Vector4[n]; for (int i = 0; i < n; i++) d.T[i] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
            if (hasU) { d.U = new Vector2[n]; for (int i = 0; i < n; i++) d.U[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); }
            if (hasU2) { d.U2 = new Vector2[n]; for (int i = 0; i < n; i++) d.U2[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); }
            if (hasCol) { d.C = new Color[n]; for (int i = 0; i < n; i++) d.C[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
            if (hasBw)
            {
                d.W = new BoneWeight[n];
                for (int i = 0; i < n; i++)
                {
                    var b = new BoneWeight();
                    b.boneIndex0 = r.ReadInt32(); b.boneIndex1 = r.ReadInt32(); b.boneIndex2 = r.ReadInt32(); b.boneIndex3 = r.ReadInt32();
                    b.weight0 = r.ReadSingle(); b.weight1 = r.ReadSingle(); b.weight2 = r.ReadSingle(); b.weight3 = r.ReadSingle();
                    d.W[i] = b;
                }
            }
            int subs = r.ReadInt32();
            // Between 1 and 16 submeshes and at most 3000000 indices each are accepted; anything
            // outside these limits is treated as corruption.
            if (subs < 1 || subs > 16) return null;
            d.Tris = new int[subs][];
            for (int m = 0; m < subs; m++)
            {
                int tn = r.ReadInt32();
                if (tn < 0 || tn > 3000000) return null;
                d.Tris[m] = new int[tn];
                for (int i = 0; i < tn; i++) d.Tris[m][i] = r.ReadInt32();
            }
            return d;
        }

        private static void WriteV3(BinaryWriter w, Vector3[] a)
        {
            // A length of -1 stands for a null array, so null and empty stay distinct after
            // ReadV3.
            w.Write(a == null ? -1 : a.Length);
            if (a != null) foreach (var x in a) { w.Write(x.x); w.Write(x.y); w.Write(x.z); }
        }
        private static Vector3[] ReadV3(BinaryReader r)
        {
            int n = r.ReadInt32();
            // A negative length means the writer had a null array.
            if (n < 0) return null;
            var a = new Vector3[n];
            for (int i = 0; i < n; i++) a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            return a;
        }
        private static void WriteB(BinaryWriter w, bool[] a)
        {
            // Uses the same -1-for-null length encoding as WriteV3.
            w.Write(a == null ? -1 : a.Length);
            if (a != null) foreach (var x in a) w.Write(x);
        }
        private static bool[] ReadB(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;
            var a = new bool[n];
            for (int i = 0; i < n; i++) a[i] = r.ReadBoolean();
            return a;
        }

        /// <summary>The fingerprint for one weight set: the fitted mesh's source signature, the
        /// skin mesh's source signature, this DLL's hash, and any class-specific flags.</summary>
        internal static long WKey(Mesh a, Mesh b, string tag, long extra)
        {
            // b's signature is replaced by 7 when b is null. Each part is folded in by multiplying
            // by 31 and adding, in a fixed order: a, b, the DLL hash, extra, then each character
            // of tag. Changing the order would change every key.
            long k = MeshSig(a) * 31 + (b != null ? MeshSig(b) : 7);
            k = k * 31 + CodeHash;
            k = k * 31 + extra;
            foreach (char c in tag) k = k * 31 + c;
            return k;
        }

        private static void WriteW(BinaryWriter w, BoneWeight[] bw)
        {
            // The count is stored so that ReadW can reject weights written for a mesh with a
            // different vertex count.
            w.Write(bw.Length);
            for (int i = 0; i < bw.Length; i++)
            {
                w.Write(bw[i].boneIndex0); w.Write(bw[i].boneIndex1); w.Write(bw[i].boneIndex2); w.Write(bw[i].boneIndex3);
                w.Write(bw[i].weight0); w.Write(bw[i].weight1); w.Write(bw[i].weight2); w.Write(bw[i].weight3);
            }
        }
        private static BoneWeight[] ReadW(BinaryReader r, int n)
        {
            // Returns null when the stored count differs from the live mesh's vertex count n.
            if (r.ReadInt32() != n) return null;
            var a = new BoneWeight[n];
            for (int i = 0; i < n; i++)
            {
                var b = new BoneWeight();
                b.boneIndex0 = r.ReadInt32(); b.boneIndex1 = r.ReadInt32(); b.boneIndex2 = r.ReadInt32(); b.boneIndex3 = r.ReadInt32();
                b.weight0 = r.ReadSingle(); b.weight1 = r.ReadSingle(); b.weight2 = r.ReadSingle(); b.weight3 = r.ReadSingle();
                a[i] = b;
            }
            return a;
        }

        /// <summary>Replaces a mesh's bone weights with cached ones instead of re-running the
        /// nearest-vertex search. Returns false on any miss, so the caller's full search still
        /// runs.</summary>
        internal static bool WeightsRead(string tag, Mesh a, Mesh b, long key, bool keepBounds)
        {
            if (!On || a == null) return false;
            try
            {
                // There is one file per mesh name and tag, so each tag on a mesh keeps its own
                // weights.
                string f = FileFor(a.name + "_" + tag, ".w");
                if (!File.Exists(f)) return false;
                using (var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(f))))
                {
                    // Both the weight-file tag and the caller's key must match. A key from WKey
                    // changes when either mesh, the DLL, the extra flags or the tag changes.
                    if (r.ReadInt32() != 0x57543130 || r.ReadInt64() != key) return false;
                    BoneWeight[] wa = ReadW(r, a.vertexCount);
                    if (wa == null) return false;
                    BoneWeight[] wb = null;
                    // The stored has-b flag must agree with whether b was passed; a mismatch in
                    // either direction counts as a miss.
                    if (r.ReadBoolean())
                    {
                        if (b == null) return false;
                        wb = ReadW(r, b.vertexCount);
                        if (wb == null) return false;
                    }
                    else if (b != null) return false;
                    // Nothing is assigned until the closing marker checks out, so a miss at any
                    // step leaves both meshes as they were.
                    if (r.ReadInt32() != END) return false;
                    // With keepBounds set, the bounds taken before the assignment are put back, so
                    // the mesh keeps the bounds it had.
                    Bounds ba = a.bounds;
                    a.boneWeights = wa;
                    if (keepBounds) a.bounds = ba;
                    if (wb != null)
                    {
                        Bounds bb = b.bounds;
                        b.boneWeights = wb;
                        if (keepBounds) b.bounds = bb;
                    }
                    return true;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fit cache: weights read: " + e.GetType().Name + ": " + e.Message); }
            return false;
        }

        /// <summary>
        /// Writes the layout WeightsRead expects: tag, key, a's weights, a has-b flag, then b's
        /// weights when present. WriteFile adds the closing marker. Errors are logged, not thrown.
        /// </summary>
        internal static void WeightsWrite(string tag, Mesh a, Mesh b, long key)
        {
            if (!On || a == null) return;
            try
            {
                WriteFile(FileFor(a.name + "_" + tag, ".w"), w =>
                {
                    w.Write(0x57543130);
                    w.Write(key);
                    WriteW(w, a.boneWeights);
                    w.Write(b != null);
                    if (b != null) WriteW(w, b.boneWeights);
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fit cache: weights write: " + e.GetType().Name + ": " + e.Message); }
        }

        // ---------------------------------------------------------------------------------
        // Chest: the fitted mesh, the neck profile, the skin cover data and the plate weights,
        // read back before a fit and written after a finished one.
        // ---------------------------------------------------------------------------------

        private static long ChestKey(Mesh mesh, Mesh skin)
        {
            // The flags are added after the last multiply as 1, 2 and 4. With NeckFull and
            // ArmFollow on and DoubleSided off they add 3. ChestBefore reaches this line only with
            // NeckFull and ArmFollow both on.
            return ((MeshSig(mesh) * 31 + MeshSig(skin)) * 31 + CodeHash) * 31
                   + (Plugin.NeckFull ? 1 : 0) + (Plugin.ArmFollow ? 2 : 0) + (Plugin.DoubleSided ? 4 : 0);
        }

        /// <summary>
        /// Tries to restore a chest fit from disk. key and file are set as soon as a skin is found,
        /// even when the file is missing or fails to read, so ChestAfter can later save the fit
        /// under them. An exit before that point leaves file null, and ChestAfter then does
        /// nothing.
        /// </summary>
        internal static bool ChestBefore(SkinnedMeshRenderer smr, SkinnedMeshRenderer body,
                                         int itemHash, out long key, out string file)
        {
            key = 0; file = null;
            try
            {
                Mesh mesh = smr != null ? smr.sharedMesh : null;
                if (mesh == null || body == null || !mesh.name.Contains("Chest")
                    || !mesh.isReadable || !On) return false;
                // Only the setup with both NeckFull and ArmFollow on is cached.
                if (!Plugin.NeckFull || !Plugin.ArmFollow) return false;
                // A mesh that either fit has already changed is skipped, so cached data is never
                // applied on top of a fitted mesh.
                if (NeckFit.IsDone(mesh) || ArmFit.IsDone(mesh)) return false;

                Mesh skin = BodyCut.OriginalBody(body.sharedMesh);
                if (skin != null && skin.isReadable) lastSkin = skin;
                else if (lastSkin != null && Dev.Get("standcache", 1f) > 0f) skin = lastSkin;
                if (skin == null || !skin.isReadable) return false;
                key = ChestKey(mesh, skin);
                // The file name carries the skin's vertex count, so different bodies keep separate
                // files, while the full match is left to the key.
                file = FileFor(mesh.name + "_" + skin.vertexCount, ".fit");
                if (!File.Exists(file)) return false;

                using (var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(file))))
                {
                    if (r.ReadInt32() != MAGIC || r.ReadInt64() != key) return false;
                    // The live mesh's vertex count is the minimum the stored mesh may have.
                    MeshData md = ReadMesh(r, mesh.vertexCount);
                    if (md == null) return false;

                    bool hasProf = r.ReadBoolean();
                    Dictionary<int, Vector3> prof = null;
                    if (hasProf)
                    {
                        int pn = r.ReadInt32();
                        // The profile size is capped at 1000000. A repeated index simply
                        // overwrites the earlier entry.
                        if (pn < 0 || pn > 1000000) return false;
                        prof = new Dictionary<int, Vector3>(pn);
                        for (int i = 0; i < pn; i++)
                        {
                            int fi = r.ReadInt32();
                            prof[fi] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        }
                    }
                    // Each skin cover array may come back null, since the writer stores null as a
                    // -1 length.
                    bool[] by = ReadB(r);
                    Vector3[] tuck = ReadV3(r);
                    bool[] poke = ReadB(r);
                    int plateN = r.ReadInt32();
                    // At most 16 plate entries are accepted.
                    if (plateN < 0 || plateN > 16) return false;
                    // Plate weights are applied only after the whole file has been verified.
                    var plateEntries = new List<KeyValuePair<string, BoneWeight>>();
                    for (int i = 0; i < plateN; i++)
                    {
                        string pk = r.ReadString();
                        var b = new BoneWeight();
                        b.boneIndex0 = r.ReadInt32(); b.boneIndex1 = r.ReadInt32(); b.boneIndex2 = r.ReadInt32(); b.boneIndex3 = r.ReadInt32();
                        b.weight0 = r.ReadSingle(); b.weight1 = r.ReadSingle(); b.weight2 = r.ReadSingle(); b.weight3 = r.ReadSingle();
                        plateEntries.Add(new KeyValuePair<string, BoneWeight>(pk, b));
                    }
                    if (r.ReadInt32() != END) return false;

                    // everything read; only now change the item
                    md.Apply(mesh);
                    // The id returned by Register decides whether the skin cover data has a
                    // target. With an id of 0 or less, that data is not imported.
                    int id = NeckFit.Register(mesh, prof, itemHash);
                    if (id > 0) SkinCover.Import(id, mesh.name, by, tuck, poke);
                    // Marks the arm fit as done, so a later ChestBefore on the same mesh returns
                    // false at the done check.
                    ArmFit.MarkDone(mesh);
                    // This mesh's plate weights are merged into the shared table, overwriting
                    // entries with the same key.
                    foreach (var kv in plateEntries) ArmFit.PlateW[kv.Key] = kv.Value;
                    Plugin.Log.LogInfo("Fit cache: " + mesh.name + ": neck, collar and sleeves read from the cache.");
                    return true;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fit cache: read: " + e.GetType().Name + ": " + e.Message); }
            return false;
        }

        /// <summary>
        /// Saves the finished fit under the key and file that ChestBefore produced. It does nothing
        /// when file is null, and writes only once both NeckFit and ArmFit report the mesh done.
        /// </summary>
        internal static void ChestAfter(SkinnedMeshRenderer smr, long key, string file)
        {
            if (file == null || smr == null || smr.sharedMesh == null) return;
            Mesh mesh = smr.sharedMesh;
            try
            {
                if (!NeckFit.IsDone(mesh) || !ArmFit.IsDone(mesh)) return;
                int id = NeckFit.DoneId(mesh);
                // Without a positive id no profile is saved, and the has-profile flag is written
                // as false.
                Dictionary<int, Vector3> prof = id > 0 ? NeckFit.Profile(id) : null;
                bool[] by; Vector3[] tuck; bool[] poke;
                SkinCover.Export(id, mesh.name, out by, out tuck, out poke);
                var plates = new List<KeyValuePair<string, BoneWeight>>();
                // Only plate weights whose key starts with the mesh name and a bar belong to this
                // mesh. For mesh Chest, a key Chest|x is kept and Chest2|x is not.
                foreach (var kv in ArmFit.PlateW)
                    if (kv.Key.StartsWith(mesh.name + "|")) plates.Add(kv);
                WriteFile(file, w =>
                {
                    // The field order here must match ChestBefore's reads exactly: tag, key, mesh,
                    // profile, three skin cover arrays, then plates. WriteFile then adds the
                    // closing marker.
                    w.Write(MAGIC);
                    w.Write(key);
                    WriteMesh(w, mesh);
                    w.Write(prof != null);
                    if (prof != null)
                    {
                        w.Write(prof.Count);
                        foreach (var kv in prof) { w.Write(kv.Key); w.Write(kv.Value.x); w.Write(kv.Value.y); w.Write(kv.Value.z); }
                    }
                    WriteB(w, by);
                    WriteV3(w, tuck);
                    WriteB(w, poke);
                    w.Write(plates.Count);
                    foreach (var kv in plates)
                    {
                        var b = kv.Value;
                        w.Write(kv.Key);
                        w.Write(b.boneIndex0); w.Write(b.boneIndex1); w.Write(b.boneIndex2); w.Write(b.boneIndex3);
                        w.Write(b.weight0); w.Write(b.weight1); w.Write(b.weight2); w.Write(b.weight3);
                    }
                });
                Plugin.Log.LogInfo("Fit cache: " + mesh.name + ": neck, collar and sleeves kept for the next game start.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fit cache: write: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Vertex fields read from a cache file. A field that was not stored leaves the
        /// mesh's own values in place.</summary>
        internal class MeshData
        {
            /// <summary>
            /// Vertex positions are always present. The other channels are null when they were not
            /// stored.
            /// </summary>
            public Vector3[] V, N;
            public Vector4[] T;
            public Vector2[] U, U2;
            public Color[] C;
            public BoneWeight[] W;
            /// <summary>
            /// One index array per submesh.
            /// </summary>
            public int[][] Tris;

            public void Apply(Mesh mesh)
            {
                // More than 65535 vertices can't be addressed with 16-bit indices, so the mesh
                // switches to 32-bit indices first.
                if (V.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // Existing triangles are cleared before the vertex array is replaced, so no old
                // index points past the end of a shorter new array.
                for (int s = 0; s < mesh.subMeshCount; s++) mesh.SetTriangles(new int[0], s);
                mesh.vertices = V;
                if (N != null) mesh.normals = N;
                if (T != null) mesh.tangents = T;
                if (U != null) mesh.uv = U;
                if (U2 != null) mesh.uv2 = U2;
                if (C != null) mesh.colors = C;
                if (W != null) mesh.boneWeights = W;
                // The submesh count is taken from the file. Each submesh then gets its stored
                // triangles, and the bounds are rebuilt from the new positions.
                mesh.subMeshCount = Tris.Length;
                for (int s = 0; s < Tris.Length; s++) mesh.SetTriangles(Tris[s], s);
                mesh.RecalculateBounds();
            }
        }
    }
}
