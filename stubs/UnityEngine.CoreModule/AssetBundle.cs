// Stand-in for UnityEngine.AssetBundle. A bundle here is a plain zip of this stand-in's own making
// (stubs/ArmorBundleMaker writes the placeholder 'armorbundle'):
//   textures/<name>.png   Texture2D <name> (decoded by ImageConversion.LoadImage)
//   sprites/<name>.png    Sprite <name> over the whole image (its texture is a Texture2D <name> too)
//   meshes/<name>.json    Mesh <name>: {"vertices":[x,y,z..], "normals":[..], "tangents":[x,y,z,w..],
//                         "uv":[u,v..], "uv2".."uv4", "colors":[r,g,b,a..], "boneWeights":[i0,i1,i2,i3,
//                         w0,w1,w2,w3 per vertex], "bindposes":[16 per bone, row by row],
//                         "submeshes":[[triangle indices]..]} (all but vertices optional)
//   objects/<name>.json   GameObject <name>: a node {"name", "active" (default true), "position":[3],
//                         "rotation":[x,y,z,w], "scale":[3], "skin":{"mesh", "bones":[names],
//                         "rootBone", "materials":[{"name", "shader", "color":[4], "textures":
//                         {"_Prop":"texture name"}}]}, "children":[nodes]}; bone names are looked up
//                         in the object's own hierarchy.
// Loaded GameObjects are prefab templates: kept under an inactive holder, copied by Instantiate.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static GameObject s_Holder;
        private static MethodInfo s_LoadImage;

        /// <summary>Zip entries by path ("textures/x.png").</summary>
        private readonly Dictionary<string, byte[]> m_Entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Assets made so far, by entry path: each asset is made once, as Unity returns the same object.</summary>
        private readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Texture2D> m_SpriteTextures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle()
        {
        }

        /// <summary>The bundle in the file, or null (with an error logged) when it can't be read.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                using (FileStream f = File.OpenRead(path)) return Read(f, Path.GetFileName(path));
            }
            catch (Exception e)
            {
                Debug.LogError("Unable to open archive file: " + path + " (" + e.Message + ")");
                return null;
            }
        }

        /// <summary>The bundle in the bytes (e.g. an embedded resource), or null when they are not one.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) throw new ArgumentNullException(nameof(binary));
            try
            {
                using (var m = new MemoryStream(binary, false)) return Read(m, "");
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to decompress data for the AssetBundle 'Memory' (" + e.Message + ")");
                return null;
            }
        }

        private static AssetBundle Read(Stream s, string name)
        {
            var b = new AssetBundle { name = name };
            // The data is read as a zip archive, not as Unity's own bundle format, so a bundle
            // that Unity built fails to open here; LoadFromFile and LoadFromMemory then log an
            // error and return null.
            using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    using (Stream es = e.Open())
                    using (var ms = new MemoryStream())
                    {
                        es.CopyTo(ms);
                        b.m_Entries[e.FullName] = ms.ToArray();
                    }
                }
            }
            return b;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        /// <summary>The asset of that name (or path, any case) whose kind fits type, or null.</summary>
        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (m_Destroyed) return null;
            foreach (string path in m_Entries.Keys)
            {
                if (!Matches(path, name)) continue;
                string kind = path.Substring(0, Math.Max(0, path.IndexOf('/')));
                Object asset = null;
                if (kind == "objects" && type.IsAssignableFrom(typeof(GameObject))) asset = Get(path, LoadObject);
                else if (kind == "meshes" && type.IsAssignableFrom(typeof(Mesh))) asset = Get(path, LoadMesh);
                else if (kind == "textures" && type.IsAssignableFrom(typeof(Texture2D))) asset = Get(path, LoadTexture);
                else if (kind == "sprites" && type.IsAssignableFrom(typeof(Sprite))) asset = Get(path, LoadSprite);
                else if (kind == "sprites" && type.IsAssignableFrom(typeof(Texture2D))) asset = SpriteTexture(path);
                if (asset != null) return asset;
            }
            return null;
        }

        private static bool Matches(string path, string name)
        {
            string file = Path.GetFileNameWithoutExtension(path);
            string noExt = path.Substring(0, path.Length - Path.GetExtension(path).Length);
            return string.Equals(file, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(noExt, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, name, StringComparison.OrdinalIgnoreCase);
        }

        private Object Get(string path, Func<string, Object> make)
        {
            if (!m_Loaded.TryGetValue(path, out Object o) || o == null)
            {
                o = make(path);
                m_Loaded[path] = o;
            }
            return o;
        }

        /// <summary>Unload(true) also destroys every asset loaded from the bundle; false leaves them in use.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object o in m_Loaded.Values) if (o != null) DestroyImmediate(o);
                foreach (Texture2D t in m_SpriteTextures.Values) if (t != null) DestroyImmediate(t);
            }
            m_Loaded.Clear();
            m_SpriteTextures.Clear();
            m_Entries.Clear();
            m_Destroyed = true;
        }

        // ---- images ----

        private Object LoadTexture(string path) => Decode(path);

        private Texture2D SpriteTexture(string path)
        {
            if (!m_SpriteTextures.TryGetValue(path, out Texture2D t) || t == null)
            {
                t = Decode(path);
                m_SpriteTextures[path] = t;
            }
            return t;
        }

        private Object LoadSprite(string path)
        {
            Texture2D t = SpriteTexture(path);
            if (t == null) return null;
            // Every sprite covers the whole image, with a centred pivot and 100 pixels per unit,
            // whatever sprite settings Unity would have imported the image with.
            Sprite s = Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s.name = t.name;
            return s;
        }

        /// <summary>Decodes a PNG/JPG entry through ImageConversion.LoadImage (found by name, as the
        /// image module sits above this one); the texture is left non-readable, as imported textures are.</summary>
        private Texture2D Decode(string path)
        {
            if (s_LoadImage == null)
                s_LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
            if (s_LoadImage == null || !(bool)s_LoadImage.Invoke(null, new object[] { t, m_Entries[path], true }))
            {
                Debug.LogError("AssetBundle '" + name + "': could not decode " + path);
                return null;
            }
            return t;
        }

        // ---- meshes ----

        private Object LoadMesh(string path)
        {
            using (JsonDocument doc = JsonDocument.Parse(m_Entries[path]))
            {
                JsonElement j = doc.RootElement;
                var m = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
                float[] v = Floats(j, "vertices");
                int n = v.Length / 3;
                if (n > 65535) m.indexFormat = Rendering.IndexFormat.UInt32;
                m.vertices = V3(v);
                float[] a;
                if ((a = Floats(j, "normals")).Length > 0) m.normals = V3(a);
                if ((a = Floats(j, "tangents")).Length > 0)
                {
                    var t = new Vector4[a.Length / 4];
                    for (int i = 0; i < t.Length; i++) t[i] = new Vector4(a[4 * i], a[4 * i + 1], a[4 * i + 2], a[4 * i + 3]);
                    m.tangents = t;
                }
                string[] uvNames = { "uv", "uv2", "uv3", "uv4" };
                for (int c = 0; c < uvNames.Length; c++)
                {
                    if ((a = Floats(j, uvNames[c])).Length == 0) continue;
                    var uv = new Vector2[a.Length / 2];
                    for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(a[2 * i], a[2 * i + 1]);
                    m.SetUVs(c, uv);
                }
                if ((a = Floats(j, "colors")).Length > 0)
                {
                    var col = new Color[a.Length / 4];
                    for (int i = 0; i < col.Length; i++) col[i] = new Color(a[4 * i], a[4 * i + 1], a[4 * i + 2], a[4 * i + 3]);
                    m.colors = col;
                }
                if ((a = Floats(j, "boneWeights")).Length > 0)
                {
                    var bw = new BoneWeight[a.Length / 8];
                    for (int i = 0; i < bw.Length; i++)
                    {
                        int o = 8 * i;
                        bw[i] = new BoneWeight
                        {
                            boneIndex0 = (int)a[o], boneIndex1 = (int)a[o + 1], boneIndex2 = (int)a[o + 2], boneIndex3 = (int)a[o + 3],
                            weight0 = a[o + 4], weight1 = a[o + 5], weight2 = a[o + 6], weight3 = a[o + 7],
                        };
                    }
                    m.boneWeights = bw;
                }
                if ((a = Floats(j, "bindposes")).Length > 0)
                {
                    var bp = new Matrix4x4[a.Length / 16];
                    for (int i = 0; i < bp.Length; i++)
                        for (int r = 0; r < 4; r++)
                            for (int c = 0; c < 4; c++) bp[i][r, c] = a[16 * i + 4 * r + c];
                    m.bindposes = bp;
                }
                if (j.TryGetProperty("submeshes", out JsonElement subs))
                {
                    m.subMeshCount = subs.GetArrayLength();
                    int s = 0;
                    foreach (JsonElement sub in subs.EnumerateArray())
                    {
                        var tri = new int[sub.GetArrayLength()];
                        int k = 0;
                        foreach (JsonElement x in sub.EnumerateArray()) tri[k++] = x.GetInt32();
                        m.SetTriangles(tri, s++);
                    }
                }
                m.RecalculateBounds();
                return m;
            }
        }

        private static float[] Floats(JsonElement j, string property)
        {
            if (!j.TryGetProperty(property, out JsonElement a)) return new float[0];
            var r = new float[a.GetArrayLength()];
            int i = 0;
            foreach (JsonElement x in a.EnumerateArray()) r[i++] = x.GetSingle();
            return r;
        }

        private static Vector3[] V3(float[] a)
        {
            var r = new Vector3[a.Length / 3];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector3(a[3 * i], a[3 * i + 1], a[3 * i + 2]);
            return r;
        }

        // ---- objects ----

        private Object LoadObject(string path)
        {
            if (s_Holder == null)
            {
                // Unity keeps loaded prefabs as assets outside any scene. Here each template is a
                // real GameObject under one inactive, hidden holder that every bundle shares, and
                // Unload leaves that holder in place.
                s_Holder = new GameObject("AssetBundle prefabs") { hideFlags = HideFlags.HideAndDontSave };
                s_Holder.SetActive(false);
            }
            using (JsonDocument doc = JsonDocument.Parse(m_Entries[path]))
            {
                var skins = new List<KeyValuePair<GameObject, JsonElement>>();
                GameObject root = Node(doc.RootElement, s_Holder.transform, skins);
                root.name = Path.GetFileNameWithoutExtension(path);
                foreach (var s in skins) AddSkin(root.transform, s.Key, s.Value);
                return root;
            }
        }

        private static GameObject Node(JsonElement j, Transform parent, List<KeyValuePair<GameObject, JsonElement>> skins)
        {
            var go = new GameObject(j.TryGetProperty("name", out JsonElement n) ? n.GetString() : "GameObject");
            Transform t = go.transform;
            t.SetParent(parent, false);
            float[] a;
            if ((a = Floats(j, "position")).Length == 3) t.localPosition = new Vector3(a[0], a[1], a[2]);
            if ((a = Floats(j, "rotation")).Length == 4) t.localRotation = new Quaternion(a[0], a[1], a[2], a[3]);
            if ((a = Floats(j, "scale")).Length == 3) t.localScale = new Vector3(a[0], a[1], a[2]);
            if (j.TryGetProperty("active", out JsonElement act) && act.ValueKind == JsonValueKind.False) go.SetActive(false);
            if (j.TryGetProperty("skin", out JsonElement skin)) skins.Add(new KeyValuePair<GameObject, JsonElement>(go, skin.Clone()));
            if (j.TryGetProperty("children", out JsonElement kids))
                foreach (JsonElement k in kids.EnumerateArray()) Node(k, t, skins);
            return go;
        }

        private void AddSkin(Transform root, GameObject go, JsonElement j)
        {
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            if (j.TryGetProperty("mesh", out JsonElement mesh)) smr.sharedMesh = LoadAsset<Mesh>(mesh.GetString());
            if (j.TryGetProperty("bones", out JsonElement bones))
            {
                var list = new List<Transform>();
                // Bones are found by name in the object's own hierarchy, taking the first
                // depth-first match, so duplicate bone names all bind to the first one; a Unity
                // bundle stores direct references to the bones instead.
                foreach (JsonElement b in bones.EnumerateArray()) list.Add(FindDeep(root, b.GetString()));
                smr.bones = list.ToArray();
            }
            if (j.TryGetProperty("rootBone", out JsonElement rb)) smr.rootBone = FindDeep(root, rb.GetString());
            if (j.TryGetProperty("materials", out JsonElement mats))
            {
                var list = new List<Material>();
                foreach (JsonElement m in mats.EnumerateArray()) list.Add(MakeMaterial(m));
                smr.sharedMaterials = list.ToArray();
            }
        }

        /// <summary>
        /// Each material entry becomes a new Material for each skin, whereas in a Unity bundle
        /// renderers that use the same material share one asset. These materials are also not kept
        /// in m_Loaded, so Unload(true) does not destroy them.
        /// </summary>
        private Material MakeMaterial(JsonElement j)
        {
            string shaderName = j.TryGetProperty("shader", out JsonElement sh) ? sh.GetString() : "Standard";
            // A shader name that Shader.Find can't resolve falls back to Standard, whereas a
            // material in a Unity bundle keeps a reference to its own shader.
            var m = new Material(Shader.Find(shaderName) ?? Shader.Find("Standard"))
            {
                name = j.TryGetProperty("name", out JsonElement n) ? n.GetString() : "",
            };
            float[] c = Floats(j, "color");
            if (c.Length == 4) m.color = new Color(c[0], c[1], c[2], c[3]);
            if (j.TryGetProperty("textures", out JsonElement tex))
                foreach (JsonProperty p in tex.EnumerateObject()) m.SetTexture(p.Name, LoadAsset<Texture2D>(p.Value.GetString()));
            return m;
        }

        /// <summary>Depth first, the object itself first.</summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                Transform f = FindDeep(c, name);
                if (f != null) return f;
            }
            return null;
        }
    }
}
