/*
 * Positions and rotates a grid of cape bones every frame, after animation has posed the body. The
 * grid is 7 columns by 8 segments. LateUpdate first computes each joint's target, either from the
 * chest bind pose or from the per-row body bones. It then asks VanDrive, and failing that
 * ClothDrive, to write the joint positions; if neither does, it runs its own Verlet step. The same
 * constraint passes then run on every path, and the result is written to the bones. Each driver
 * walks a state field from building through waiting to driving, and once it drops to -1 it is
 * never tried again.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// The late execution order makes the bone writes here land after the LateUpdate work of
    /// scripts with a lower order.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class CapeSpringSim : MonoBehaviour
    {
        /// <summary>
        /// Bind data for the sheet: joint positions in the chest's bind space, per-row binds and
        /// outward directions. LateUpdate does nothing while it is null.
        /// </summary>
        public CapeSpring.Rig Rig;
        /// <summary>
        /// One bone per segment, indexed column * 8 + segment. The hem joint has no bone of its
        /// own, so 56 bones serve 63 joints.
        /// </summary>
        public Transform[] Bones;
        /// <summary>
        /// Destroyed together with this component.
        /// </summary>
        public GameObject Holder;
        /// <summary>
        /// The chest bone: it anchors the proxy sheet, supplies the bind matrix for the rest pose
        /// and gives the fallback base rotation for bones.
        /// </summary>
        public Transform Spine2;
        /// <summary>
        /// Its negative forward is the backward direction used for flutter and capsule offsets;
        /// Spine2 stands in when it is null.
        /// </summary>
        public Transform Root;
        /// <summary>
        /// One body transform per joint row, used only when the rig follows the body; row j's
        /// transform combined with Rig.RowBind[j] places every joint of that row.
        /// </summary>
        public Transform[] RowT;
        /// <summary>
        /// Reached through reflection for its body model and for AttachArmor.
        /// </summary>
        public VisEquipment Vis;
        /// <summary>
        /// Only its material is borrowed, by the never-drawn proxy sheet.
        /// </summary>
        public SkinnedMeshRenderer Smr;
        /// <summary>
        /// Rest positions of the joints in world space, and their outward directions when following
        /// the body; both are refreshed every frame.
        /// </summary>
        Vector3[] _rest, _out;

        // The hidden cloth sheet: Unity's Cloth solver on a skinned proxy sharing the bone rows.
        GameObject _proxyGo;
        Cloth _cloth;
        /// <summary>
        /// Proxy vertex positions in Spine2 space at build time, indexed through PIdx. They later
        /// place the cloth's reference points in the world.
        /// </summary>
        Vector3[] _proxyLocal;
        /// <summary>
        /// _clothState is 0 before building, 1 while waiting for points, 2 while driving and -1
        /// once given up. _clothWait counts waiting frames (limit 240) and _clothBad counts
        /// rejected frames in a row (limit 300).
        /// </summary>
        int _clothState, _clothWait, _clothBad;

        // The game's own cape, put on hidden and read back as the driver.
        int _vanState, _vanWait, _vanBad;
        /// <summary>
        /// The copy of the game's cape worn on the player's skeleton. _vanState is 0 before
        /// building, 1 while waiting and binding, 2 while driving and -1 once given up.
        /// </summary>
        GameObject _vanGo;
        /// <summary>
        /// For each sheet point, the index of the prefab vertex it follows and the factor its swing
        /// is scaled by.
        /// </summary>
        int[] _vanIdx;
        float[] _vanGain;
        /// <summary>
        /// Rest vertices, bone weights and bind poses of the prefab cape mesh, read once.
        /// </summary>
        Vector3[] _vanV;
        BoneWeight[] _vanBw;
        Matrix4x4[] _vanBind;
        /// <summary>
        /// Player bones matched by name and kept in the prefab's bone order, so bone weight indices
        /// address them directly.
        /// </summary>
        Transform[] _vanBones;
        string _vanName;
        SkinnedMeshRenderer _vanSmr;
        /// <summary>
        /// Reused as the target of every bake.
        /// </summary>
        Mesh _vanBake;
        bool _vanCountLogged;
        /// <summary>
        /// For each prefab vertex, the index of the nearest baked vertex, found once at bind time.
        /// </summary>
        int[] _bakeMap;
        /// <summary>
        /// _bakeCount is the bake's vertex count at bind, checked every frame. _bakeMode selects
        /// how bakes are read. _bindTries counts VanBind's waits.
        /// </summary>
        int _bindTries, _bakeCount, _bakeMode;
        /// <summary>
        /// The last accepted offset for each sheet point, kept through rejected frames.
        /// </summary>
        Vector3[] _vanMove;

        /// <summary>
        /// Current and previous joint positions (the Verlet pair) and the targets, indexed column *
        /// 9 + row, with row 0 the pinned top.
        /// </summary>
        Vector3[] _pos, _prev, _target;
        bool _init;
        /// <summary>
        /// Smoothed speed of the top joint, in metres per second.
        /// </summary>
        float _speed;
        /// <summary>
        /// Share of the top joint's per-frame movement added to the free joints; FindColliders sets
        /// it to zero.
        /// </summary>
        float Carry;
        /// <summary>
        /// Looked up once by GameWind and cached even when null; _windLooked stops the lookup from
        /// repeating.
        /// </summary>
        static System.Reflection.MethodInfo _windDir, _windInt;
        static bool _windLooked;

        /// <summary>
        /// Setting the state to -1 makes ClothDrive return false at once from then on, and the
        /// proxy is removed with it.
        /// </summary>
        void ClothFail(string why)
        {
            _clothState = -1;
            if (_proxyGo != null) Destroy(_proxyGo);
            Plugin.Log.LogWarning("Cape physics: vanilla cloth not used (" + why + "), using the chain simulation.");
        }
        /// <summary>
        /// Maps column c and sheet row (-1 for the extra top row, 0 to 8 for the joint rows) to a
        /// proxy vertex, ten per column: PIdx(2, -1) is 20 and PIdx(2, 8) is 29. The stride of ten
        /// equals segs + 2 only when segs is 8, as LateUpdate uses.
        /// </summary>
        static int PIdx(int c, int row) => c * 10 + row + 1;
        /// <summary>
        /// Builds a strip mesh of cols by segs + 2 points on the chest. It gives the strip a hidden
        /// skinned renderer and a Cloth component, and tunes the cloth from a game cloak when one
        /// is found. _rest must already be filled.
        /// </summary>
        void BuildProxy(int cols, int segs, int per)
        {
            var rows = segs + 2;
            var np = cols * rows;
            _proxyGo = new GameObject("ArmorSetCapeClothSheet");
            _proxyGo.transform.SetParent(Spine2, false);
            _proxyLocal = new Vector3[np];
            for (var c = 0; c < cols; c++)
            {
                // The extra row sits above each column's top, half a segment further along the
                // line from the second joint through the top joint, so the pinned edge has some
                // height.
                var top = _rest[c * per]; var sec = _rest[c * per + 1];
                _proxyLocal[PIdx(c, -1)] = Spine2.InverseTransformPoint(top + (top - sec) * 0.5f);
                for (var j = 0; j <= segs; j++)
                    _proxyLocal[PIdx(c, j)] = Spine2.InverseTransformPoint(_rest[c * per + j]);
            }
            // Two triangles per quad between neighbouring columns, from the extra row down to the
            // hem: 6 column pairs times 9 row pairs gives 108 quads.
            var tris = new List<int>();
            for (var c = 0; c + 1 < cols; c++)
                for (var j = -1; j < segs; j++)
                {
                    int a = PIdx(c, j), b = PIdx(c + 1, j), d = PIdx(c, j + 1), e = PIdx(c + 1, j + 1);
                    tris.Add(a); tris.Add(b); tris.Add(d);
                    tris.Add(b); tris.Add(e); tris.Add(d);
                }
            var pm = new Mesh { name = "ArmorSetCapeClothSheet" };
            pm.vertices = _proxyLocal; pm.triangles = tris.ToArray();
            pm.RecalculateNormals(); pm.RecalculateBounds();
            // Cloth needs a SkinnedMeshRenderer on the same object.
            var pr = _proxyGo.AddComponent<SkinnedMeshRenderer>();
            pr.sharedMesh = pm;
            pr.sharedMaterial = Smr != null ? Smr.sharedMaterial : null;
            pr.updateWhenOffscreen = true; pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Never drawn.
            pr.forceRenderingOff = true;
            // These are starting values, replaced below when the template cloak exists.
            _cloth = _proxyGo.AddComponent<Cloth>();
            _cloth.useGravity = true;
            _cloth.damping = 0.15f; _cloth.stretchingStiffness = 0.9f; _cloth.bendingStiffness = 0.4f;
            _cloth.friction = 0.4f; _cloth.worldVelocityScale = 0.5f; _cloth.worldAccelerationScale = 1f;
            _cloth.useTethers = true;

            // Take the tuning from one of the game's own cloth cloaks, so the sheet
            // drifts, stretches and swings the way the game wants it to, rather than
            // with the solver's defaults.
            var how = "default settings";
            // Any exception while reading the template keeps the starting values already set, and
            // the reason goes to the log.
            try
            {
                // Only the first Cloth under the cloak prefab is used as the template, inactive
                // children included.
                var cloak = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("CapeDeerHide") : null;
                var tmpl = cloak != null ? cloak.GetComponentInChildren<Cloth>(true) : null;
                if (tmpl != null)
                {
                    _cloth.useGravity = tmpl.useGravity;
                    _cloth.damping = tmpl.damping;
                    _cloth.stretchingStiffness = tmpl.stretchingStiffness;
                    _cloth.bendingStiffness = tmpl.bendingStiffness;
                    _cloth.friction = tmpl.friction;
                    _cloth.worldVelocityScale = tmpl.worldVelocityScale;
                    _cloth.worldAccelerationScale = tmpl.worldAccelerationScale;
                    _cloth.useTethers = tmpl.useTethers;
                    _cloth.clothSolverFrequency = tmpl.clothSolverFrequency;
                    _cloth.externalAcceleration = tmpl.externalAcceleration;
                    _cloth.randomAcceleration = tmpl.randomAcceleration;
                    how = "the deer hide cape's settings ("
                        + "damping " + tmpl.damping.ToString("0.00")
                        + ", stretch " + tmpl.stretchingStiffness.ToString("0.00")
                        + ", bend " + tmpl.bendingStiffness.ToString("0.00")
                        + ", world velocity " + tmpl.worldVelocityScale.ToString("0.00") + ")";
                }
            }
            catch (Exception e) { how = "default settings (" + e.GetType().Name + ": " + e.Message + ")"; }
            Plugin.Log.LogInfo("Cape physics: cloth sheet of " + np + " points with " + how + ".");
        }
        /// <summary>
        /// Returns true only when it has written _pos and _prev for every joint this frame. While
        /// building or waiting it returns false, so the caller tries the cloth sheet or the chain
        /// instead.
        /// </summary>
        bool VanDrive(int cols, int segs, int per)
        {
            if (_vanState < 0 || _rest == null) return false;
            try
            {
                // Building takes a frame of its own; reading starts on later frames.
                if (_vanState == 0) { VanBuild(); return false; }
                if (_vanSmr == null) { VanFail("cape renderer lost"); return false; }
                var cv = VanRead();
                if (_vanState == 1)
                {
                    // _vanWait counts null bakes up to 240 frames. Once bakes arrive, the same
                    // counter must reach 10 before binding is tried, and VanBind may still return
                    // false while it retries.
                    if (cv == null) { if (++_vanWait > 240) VanFail("the cape never baked"); return false; }
                    // Give the copy a few frames to settle before binding to it.
                    if (++_vanWait < 10) return false;
                    if (!VanBind(cv, cols, segs, per)) return false;
                    _vanState = 2;
                    // The game's own cape drives the sheet from here on; the cloth proxy is not needed.
                    if (_proxyGo != null) { Destroy(_proxyGo); _proxyGo = null; _cloth = null; }
                    // The cloth sheet is marked failed as well, so ClothDrive never rebuilds it.
                    _clothState = -1;
                }
                // The bake map from VanBind indexes a bake of exactly _bakeCount vertices; any
                // other count leaves it pointing at the wrong vertices.
                if (cv == null || cv.Length != _bakeCount) { VanFail("cape mesh changed"); return false; }
                var total = cols * per; var bad = false;
                for (var i = 0; i < total && !bad; i++)
                {
                    if (i % per == 0) continue;
                    // The offset is the baked position minus where pure skinning would put the
                    // same vertex, which leaves only the cloth's own swing; it is then scaled by
                    // the point's gain. Top points are skipped because they stay on their target.
                    var d = (cv[_bakeMap[_vanIdx[i]]] - VanSkin(_vanIdx[i])) * _vanGain[i];
                    // A NaN or an offset over 3 m (9 squared) rejects the frame.
                    if (float.IsNaN(d.x) || float.IsNaN(d.y) || float.IsNaN(d.z) || d.sqrMagnitude > 9f) { bad = true; break; }
                    _vanMove[i] = d;
                }
                // Hold the last good shape through a bad frame rather than tearing the cape,
                // but only for a run of them: a bake that never comes back clean is not
                // going to be used, and the sheet should say so.
                if (bad) { if (++_vanBad > 300) { VanFail("cape points out of range"); return false; } if (_vanBad == 1 || _vanBad % 100 == 0) Plugin.Log.LogInfo("Cape physics: unreadable vanilla cape frame (" + _vanBad + " in a row), holding the last shape"); }
                // Every joint is written: top joints at their target, the rest at target plus the
                // stored offset. The old positions go to _prev first.
                for (var i = 0; i < total; i++) { _prev[i] = _pos[i]; _pos[i] = i % per == 0 ? _target[i] : _target[i] + _vanMove[i]; }
                if (!bad) _vanBad = 0;
                return true;
            }
            catch (Exception e) { VanFail(e.GetType().Name + ": " + e.Message); return false; }
        }
        /// <summary>
        /// After this VanDrive returns false every frame, and ClothDrive takes over unless it has
        /// failed too.
        /// </summary>
        void VanFail(string why)
        {
            _vanState = -1;
            if (_vanGo != null) Destroy(_vanGo);
            Plugin.Log.LogWarning("Cape physics: the game's own cape is not used as the driver (" + why + "); using the cloth sheet.");
        }
        /// <summary>
        /// Linear blend skinning of one prefab vertex onto the player's bones. Each of up to four
        /// bones contributes its world matrix times its bind pose applied to the rest vertex,
        /// scaled by its weight. Zero weights are skipped, so an unused bone index never touches
        /// _vanBones. Example: weights 0.75 and 0.25 give three parts of the first bone's placement
        /// and one part of the second's.
        /// </summary>
        Vector3 VanSkin(int v)
        {
            var w = _vanBw[v]; var world = Vector3.zero;
            void Add(int index, float weight)
            {
                if (weight > 0f)
                    world += (_vanBones[index].localToWorldMatrix * _vanBind[index]).MultiplyPoint3x4(_vanV[v]) * weight;
            }
            Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1);
            Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
            return world;
        }

        // MagicaCloth is found by its type name rather than referenced directly.
        static Component FindMagica(GameObject root)
        {
            // Matches the simple type name, inactive children included; the first match in
            // hierarchy order wins.
            foreach (var c in root.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "MagicaCloth") return c;
            return null;
        }
        // MagicaCloth will not simulate a cape it considers off camera, and the hidden
        // driver copy is never seen.
        static void MagicaNoCulling(Component mc)
        {
            try
            {
                // The settings object is looked for as a property first and then as a field.
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                object data = null;
                var sp = mc.GetType().GetProperty("SerializeData", flags);
                if (sp != null) data = sp.GetValue(mc, null);
                if (data == null) { var sf = mc.GetType().GetField("serializeData", flags); if (sf != null) data = sf.GetValue(mc); }
                if (data == null) { Plugin.Log.LogInfo("Cape physics: MagicaCloth has no SerializeData"); return; }
                var cf = data.GetType().GetField("cullingSettings", flags);
                var cull = cf != null ? cf.GetValue(data) : null;
                if (cull == null) { Plugin.Log.LogInfo("Cape physics: MagicaCloth has no cullingSettings"); return; }
                var mf = cull.GetType().GetField("cameraCullingMode", flags);
                if (mf != null)
                {
                    // 0 is Off: simulate and bake however far off camera the wearer happens to be.
                    mf.SetValue(cull, Enum.ToObject(mf.FieldType, 0));
                    // The culling settings are written back into the settings object, so the
                    // change holds even if that field is a value type.
                    cf.SetValue(data, cull);
                    Plugin.Log.LogInfo("Cape physics: MagicaCloth culling off");
                }
            }
            catch (Exception e) { Plugin.Log.LogInfo("Cape physics: MagicaCloth culling not changed: " + e.Message); }
        }
        // Puts one of the game's own MagicaCloth capes on the player's skeleton, hidden,
        // and reads its skinning data off the prefab's mesh.
        void VanBuild()
        {
            // The body model's renderer supplies the skeleton, and the copy is parented beside it.
            // Every failure here ends in VanFail.
            var body = Vis != null ? Traverse.Create(Vis).Field("m_bodyModel").GetValue<SkinnedMeshRenderer>() : null;
            if (body == null || body.transform.parent == null || ObjectDB.instance == null) { VanFail("no body model"); return; }
            Component magica = null;
            GameObject prefab = null;
            // Tried in this order; the first cape prefab carrying a MagicaCloth component is used.
            foreach (var name in new[] { "CapeLinen", "CapeDeerHide", "CapeTrollHide", "CapeWolf" })
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
                magica = prefab != null ? FindMagica(prefab) : null;
                if (magica != null) { _vanName = name; break; }
            }
            if (magica == null) { VanFail("no vanilla cape with MagicaCloth found"); return; }
            _vanGo = null;
            try
            {
                // Called through reflection with the item's stable hash. The remaining parameters
                // take their defaults, or -1 for ints and null otherwise.
                var attach = AccessTools.Method(typeof(VisEquipment), "AttachArmor");
                if (attach != null)
                {
                    var ps = attach.GetParameters();
                    var args = new object[ps.Length];
                    args[0] = prefab.name.GetStableHashCode();
                    for (var k = 1; k < ps.Length; k++)
                        args[k] = ps[k].HasDefaultValue ? ps[k].DefaultValue : ps[k].ParameterType == typeof(int) ? (object)(-1) : null;
                    var made = attach.Invoke(Vis, args) as List<GameObject>;
                    if (made != null)
                        foreach (var go in made)
                        {
                            if (go == null) continue;
                            // Only the first returned object holding MagicaCloth is kept; every
                            // other object it made is destroyed.
                            if (_vanGo == null && FindMagica(go) != null) _vanGo = go;
                            else Destroy(go);
                        }
                    Plugin.Log.LogInfo("Cape physics: VisEquipment.AttachArmor gave " + (made != null ? made.Count : 0) + " object(s)" + (_vanGo != null ? ", MagicaCloth found" : ", no MagicaCloth"));
                }
                else Plugin.Log.LogInfo("Cape physics: VisEquipment.AttachArmor not found");
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Cape physics: AttachArmor failed (" + e.GetType().Name + ": " + (e.InnerException != null ? e.InnerException.Message : e.Message) + "); copying the cape by hand");
                _vanGo = null;
            }
            if (_vanGo == null)
            {
                // Copy only the item's child that holds the cape, not the whole item.
                var t = magica.transform;
                while (t.parent != null && t.parent != prefab.transform) t = t.parent;
                _vanGo = Instantiate(t.gameObject, body.transform.parent, false);
            }
            _vanGo.name = "ArmorSetVanillaCapeDriver";
            // Every skinned renderer in the copy is rebound to the body's root and bones so it
            // follows the player's animation, and is kept updating off screen.
            foreach (var r in _vanGo.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var s = r as SkinnedMeshRenderer;
                if (s != null) { s.rootBone = body.rootBone; s.bones = body.bones; s.updateWhenOffscreen = true; }
            }
            var mc = FindMagica(_vanGo);
            if (mc != null) MagicaNoCulling(mc);
            _vanSmr = mc != null ? mc.GetComponent<SkinnedMeshRenderer>() : null;
            if (_vanSmr == null || _vanSmr.sharedMesh == null) { VanFail("the copy has no cape mesh"); return; }
            // Skinning data comes from the prefab's own mesh, not the worn copy, and the mesh must
            // be readable by script.
            var src = magica.GetComponent<SkinnedMeshRenderer>();
            var mesh = src != null ? src.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) { VanFail("the vanilla cape's mesh cannot be read"); return; }
            _vanV = mesh.vertices; _vanBw = mesh.boneWeights; _vanBind = mesh.bindposes;
            var byName = new Dictionary<string, Transform>();
            // When the skeleton has two bones with the same name, the first one wins.
            foreach (var b in body.bones)
                if (b != null && !byName.ContainsKey(b.name)) byName[b.name] = b;
            var srcBones = src.bones;
            _vanBones = new Transform[srcBones.Length];
            for (var k = 0; k < srcBones.Length; k++)
                _vanBones[k] = srcBones[k] != null && byName.TryGetValue(srcBones[k].name, out var found) ? found : null;
            Plugin.Log.LogInfo("Cape physics: prefab cape mesh " + _vanV.Length + " vertices, " + _vanBw.Length + " weights, "
                + _vanBind.Length + " bind poses, " + srcBones.Length + " bones; worn copy mesh "
                + _vanSmr.sharedMesh.vertexCount + " vertices, " + _vanSmr.bones.Length + " bones");
            // Every vertex needs a weight and every bind pose needs a bone at the same index. Any
            // prefab bone missing from the skeleton fails the whole driver.
            if (_vanBw.Length != _vanV.Length || _vanBind.Length > _vanBones.Length) { VanFail("unexpected skinning data"); return; }
            for (var k = 0; k < _vanBind.Length; k++)
                if (_vanBones[k] == null) { VanFail("bone " + (srcBones[k] != null ? srcBones[k].name : "#" + k) + " is not on the player's skeleton"); return; }
            // A fully transparent material: the driver is simulated but never seen.
            var hidden = new Material(Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default"));
            hidden.SetInt("_ZWrite", 0);
            hidden.SetInt("_SrcBlend", 0);
            hidden.SetInt("_DstBlend", 1);
            hidden.color = new Color(0f, 0f, 0f, 0f);
            // Every material slot gets the hidden material, so no submesh of the copy shows.
            var mats = _vanSmr.sharedMaterials;
            for (var k = 0; k < mats.Length; k++) mats[k] = hidden;
            _vanSmr.sharedMaterials = mats;
            _vanBake = new Mesh();
            _vanGo.SetActive(true);
            // State 1 hands over to VanDrive, which waits for bakes before binding.
            _vanState = 1;
            Plugin.Log.LogInfo("Cape physics: hidden " + _vanName + " (MagicaCloth) put on as the driver, " + _vanV.Length + " vertices.");
        }
        /// <summary>
        /// Reads with the mode VanBind chose, which is 0 until binding.
        /// </summary>
        Vector3[] VanRead() { return VanRead(_bakeMode); }
        /// <summary>
        /// Bakes the copy's current simulated shape and returns it in world space. Returns null
        /// when there is no renderer or the bake is empty. Mode 0 bakes with scale; modes 1 and 2
        /// bake without it.
        /// </summary>
        Vector3[] VanRead(int mode)
        {
            if (_vanSmr == null) return null;
            _vanSmr.BakeMesh(_vanBake, mode == 0);
            var cv = _vanBake.vertices;
            if (cv == null || cv.Length == 0) return null;
            if (!_vanCountLogged) { _vanCountLogged = true; Plugin.Log.LogInfo("Cape physics: baked cape has " + cv.Length + " vertices, prefab mesh " + _vanV.Length); }
            // Baked points come out in the renderer's space: mode 1 applies its full
            // matrix, the others its position and rotation only.
            var t = _vanSmr.transform;
            var m = mode == 1 ? t.localToWorldMatrix
                   : Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
            for (var i = 0; i < cv.Length; i++) cv[i] = m.MultiplyPoint3x4(cv[i]);
            return cv;
        }
        /// <summary>
        /// Returns true once the bake lines up with the skinned prefab vertices. Each false return
        /// is one wait, and after 600 waits across calls it calls VanFail. On success it fills
        /// _bakeMap, _bakeCount, _vanIdx and _vanGain. The incoming cv is replaced by a fresh
        /// reading.
        /// </summary>
        bool VanBind(Vector3[] cv, int cols, int segs, int per)
        {
            var nv = _vanV.Length;
            var start = new Vector3[nv];
            var ymax = float.MinValue;
            int i;
            // Where the prefab mesh's vertices land when skinned onto the player's own bones.
            for (i = 0; i < nv; i++) { start[i] = VanSkin(i); ymax = Mathf.Max(ymax, start[i].y); }
            // Centre and mean radius of the skinned shape, the yardstick each reading is measured
            // against.
            var sc = Vector3.zero;
            foreach (var v in start) sc += v;
            sc /= nv;
            var ss = 0f;
            foreach (var v in start) ss += (v - sc).magnitude;
            ss /= nv;
            var bestScore = float.MaxValue;
            var sb = new System.Text.StringBuilder();
            for (var m = 0; m < 3; m++)
            {
                var c = VanRead(m);
                if (c == null) continue;
                // Readings that come back NaN or out of range are reported and left out.
                var cc = Vector3.zero; var bad = false;
                foreach (var p in c) { if (float.IsNaN(p.x) || float.IsInfinity(p.x) || Mathf.Abs(p.x) > 1e6f) bad = true; cc += p; }
                if (bad) { sb.Append(" mode" + m + "=NaN"); continue; }
                cc /= c.Length;
                var cs = 0f;
                foreach (var p in c) cs += (p - cc).magnitude;
                cs /= c.Length;
                // The score is the centre offset plus the size difference. A reading 0.10 m off
                // centre with a mean radius of 0.30 m against 0.25 m scores 0.15.
                var score = (cc - sc).magnitude + Mathf.Abs(cs - ss);
                sb.Append(" mode" + m + ": centre off " + (cc - sc).magnitude.ToString("0.000") + " m, size " + cs.ToString("0.000") + "/" + ss.ToString("0.000"));
                if (score < bestScore) { bestScore = score; cv = c; }
            }
            // The comparison goes to the log on the first try and every 60th.
            if (_bindTries == 0 || _bindTries % 60 == 0) Plugin.Log.LogInfo("Cape physics: baked readings (try " + _bindTries + "):" + sb);
            // A cape mid-bake can come back empty or NaN: that is worth waiting for rather
            // than giving up on, but not forever.
            _bakeMode = 2;
            // Mode 2, position and rotation without scale, is the reading bound here and used on
            // every later frame.
            cv = VanRead(2);
            bool cvBad = cv == null;
            if (!cvBad) foreach (var p in cv) { if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || Mathf.Abs(p.x) > 1e6f) { cvBad = true; break; } }
            // _bindTries is shared with the distance wait below, so NaN frames and far frames
            // count toward the same 600.
            if (cvBad) { if (++_bindTries < 600) return false; VanFail("the vanilla cape's bake stayed NaN"); return false; }
            // Finds the nearest baked vertex for each prefab vertex by checking every pair; worst
            // is the largest of those nearest distances.
            _bakeMap = new int[nv]; _bakeCount = cv.Length;
            var worst = 0f;
            for (i = 0; i < nv; i++)
            {
                var best = float.MaxValue; var bi = 0;
                for (var j = 0; j < cv.Length; j++)
                {
                    var d = (cv[j] - start[i]).sqrMagnitude;
                    if (d < best) { best = d; bi = j; }
                }
                _bakeMap[i] = bi; worst = Mathf.Max(worst, Mathf.Sqrt(best));
            }
            // Wait for the bake to come within range of the skinned points, and give up
            // once the wait runs out.
            if (float.IsNaN(worst) || worst > 0.25f)
            {
                if (++_bindTries < 600)
                {
                    if (_bindTries % 60 == 0) Plugin.Log.LogInfo("Cape physics: waiting, baked cape " + worst.ToString("0.00") + " m from its skinned place");
                    return false;
                }
            }
            // Reached with worst still over 0.25 m only once _bindTries has hit 600. The log gives
            // the first vertex and the placements that help tell why.
            if (float.IsNaN(worst) || worst > 0.25f)
            {
                Plugin.Log.LogInfo("Cape physics: vertex 0 baked " + cv[_bakeMap[0]].ToString("F3")
                    + " skinned " + start[0].ToString("F3")
                    + "; renderer at " + _vanSmr.transform.position.ToString("F3") + " scale " + _vanSmr.transform.lossyScale.ToString("F3")
                    + ", root bone " + (_vanSmr.rootBone != null ? _vanSmr.rootBone.name + " " + _vanSmr.rootBone.position.ToString("F3") : "none")
                    + ", player at " + transform.position.ToString("F3"));
                VanFail("baked cape is " + worst.ToString("0.00") + " m from its skinned place");
                return false;
            }
            // Each sheet point follows the skinned vertex nearest to it.
            var total = cols * per;
            _vanIdx = new int[total]; _vanGain = new float[total];
            var linkFar = 0f;
            // For each of the 63 sheet points, checks every skinned prefab vertex and follows the
            // nearest one.
            for (i = 0; i < total; i++)
            {
                var idx = 0; var best = float.MaxValue;
                for (var j = 0; j < nv; j++)
                {
                    var d = (start[j] - _target[i]).sqrMagnitude;
                    if (d < best) { best = d; idx = j; }
                }
                _vanIdx[i] = idx;
                // The point's depth below its column's top against the vertex's depth below
                // the cape's top, so the hem swings as far as the sheet hangs.
                var expected = _target[(i / per) * per].y - _target[i].y;
                var actual = ymax - start[idx].y;
                // Example: a point 0.6 m below its column's top that follows a vertex 0.3 m below
                // the cape's top gets 2.0. A top point has an expected depth of 0 and is clamped
                // up to 1. A vertex near the cape's top counts as at least 0.05 m down, so the
                // ratio stays finite before the 2.5 cap.
                _vanGain[i] = Mathf.Clamp(expected / Mathf.Max(actual, 0.05f), 1f, 2.5f);
                // How far from its point the followed vertex sits.
                linkFar = Mathf.Max(linkFar, Mathf.Sqrt(best));
            }
            Plugin.Log.LogInfo("Cape physics: driven by the game's own " + _vanName + " (MagicaCloth, reading " + _bakeMode + ", " + nv + " vertices); joints tied within " + linkFar.ToString("0.00") + " m, hem follows x" + _vanGain[total - 1].ToString("0.0") + ", start offset " + worst.ToString("0.000") + " m.");
            return true;
        }

        /// <summary>
        /// Runs only when the plugin's CapeVanillaCloth setting is on. State 0 builds the sheet.
        /// State 1 waits for the cloth to report all cols * (segs + 2) points, then pins its top.
        /// State 2 copies the simulated points onto the joints.
        /// </summary>
        bool ClothDrive(int cols, int segs, int per)
        {
            if (!Plugin.CapeVanillaCloth || _clothState < 0 || _rest == null) return false;
            try
            {
                var np = cols * (segs + 2);
                if (_clothState == 0) { BuildProxy(cols, segs, per); _clothState = 1; return false; }
                if (_cloth == null) { ClothFail("cloth component lost"); return false; }
                var cv = _cloth.vertices;
                if (_clothState == 1)
                {
                    if (cv == null || cv.Length != np)
                    {
                        if (++_clothWait > 240) ClothFail("cloth has " + (cv == null ? 0 : cv.Length) + " points, expected " + np);
                        return false;
                    }
                    // The top edge and the row above it stay fixed; the rest moves freely.
                    var coeff = new ClothSkinningCoefficient[np];
                    for (var c = 0; c < cols; c++)
                        for (var j = -1; j <= segs; j++)
                        {
                            // maxDistance 0 holds a point at its skinned place: both the extra row
                            // (j = -1) and joint row 0. Every other point may move any distance.
                            coeff[PIdx(c, j)].maxDistance = j <= 0 ? 0f : float.MaxValue;
                            coeff[PIdx(c, j)].collisionSphereDistance = float.MaxValue;
                        }
                    _cloth.coefficients = coeff;
                    _clothState = 2;
                    return false;
                }
                if (cv == null || cv.Length != np) { ClothFail("cloth point count changed"); return false; }
                var wind = GameWind();
                // The game's wind feeds a steady push and a random jitter in proportion to its
                // strength; with no wind both are zero.
                _cloth.externalAcceleration = wind * 9f;
                _cloth.randomAcceleration = Vector3.one * (wind.magnitude * 3f);
                // Carry the cloth's points from its own frame over to the sheet's current placement.
                int i0 = PIdx(0, -1), i1 = PIdx(cols - 1, -1), im = PIdx(cols / 2, 0);
                var pt = _proxyGo.transform;
                var w0 = pt.TransformPoint(_proxyLocal[i0]);
                var w1 = pt.TransformPoint(_proxyLocal[i1]);
                var wm = pt.TransformPoint(_proxyLocal[im]);
                var cx = (cv[i1] - cv[i0]).normalized;
                var cy = cv[im] - cv[i0];
                cy = (cy - cx * Vector3.Dot(cy, cx)).normalized;
                var cz = Vector3.Cross(cx, cy);
                var wx = (w1 - w0).normalized;
                var wy = wm - w0;
                wy = (wy - wx * Vector3.Dot(wy, wx)).normalized;
                var wz = Vector3.Cross(wx, wy);
                // The width ratio between the two frames rescales distances. The divisor is
                // floored so a collapsed top edge cannot divide by zero.
                var scale = (w1 - w0).magnitude / Mathf.Max((cv[i1] - cv[i0]).magnitude, 1e-6f);
                // A normalized zero vector has zero length, so a collapsed edge or a middle point
                // in line with it fails here.
                if (cx.sqrMagnitude < 0.5f || cy.sqrMagnitude < 0.5f || wx.sqrMagnitude < 0.5f || wy.sqrMagnitude < 0.5f) { ClothFail("cloth frame degenerate"); return false; }
                for (var c = 0; c < cols; c++)
                    for (var j = 0; j <= segs; j++)
                    {
                        var d = cv[PIdx(c, j)] - cv[i0];
                        // The point's coordinates along the cloth basis are laid out again along
                        // the world basis, starting from w0.
                        var p = w0 + (wx * Vector3.Dot(d, cx) + wy * Vector3.Dot(d, cy) + wz * Vector3.Dot(d, cz)) * scale;
                        var k = c * per + j;
                        if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z) || (p - _target[k]).sqrMagnitude > 9f)
                        {
                            // Rejected frames are counted, and 300 in a row give up on the sheet;
                            // a good frame resets the count.
                            if (++_clothBad > 300) ClothFail("cloth points out of range");
                            return false;
                        }
                        _prev[k] = _pos[k];
                        _pos[k] = j == 0 ? _target[k] : p;
                    }
                _clothBad = 0;
                return true;
            }
            catch (Exception e) { ClothFail(e.Message); return false; }
        }
        /// <summary>
        /// Builds a table of 9 values, one per joint row. Index 0, the pinned top, is 0, and rows 1
        /// to 8 run linearly from first to last. Ramp(0.08, 1) gives 0.08 at row 1, about 0.211 at
        /// row 2 and 1 at row 8, in steps of 0.92/7.
        /// </summary>
        static float[] Ramp(float first, float last)
        {
            const int n = 8;
            var r = new float[n + 1]; r[0] = 0f;
            for (var k = 1; k <= n; k++) r[k] = Mathf.Lerp(first, last, (k - 1f) / (n - 1f));
            return r;
        }
        /// <summary>
        /// Wind direction scaled by intensity, read from EnvMan by reflection. It is zero whenever
        /// the environment or either method is missing, or a call throws.
        /// </summary>
        static Vector3 GameWind()
        {
            try
            {
                if (!_windLooked)
                {
                    // Set before the lookup, so a failed lookup is never retried.
                    _windLooked = true;
                    _windDir = AccessTools.Method(typeof(EnvMan), "GetWindDir");
                    _windInt = AccessTools.Method(typeof(EnvMan), "GetWindIntensity");
                }
                if (EnvMan.instance == null || _windDir == null || _windInt == null) return Vector3.zero;
                return (Vector3)_windDir.Invoke(EnvMan.instance, null) * (float)_windInt.Invoke(EnvMan.instance, null);
            }
            catch { return Vector3.zero; }
        }
        /// <summary>
        /// Picks tuning for the rig's mesh and adds body capsules between named bones of the given
        /// array. A capsule is added only when both its end bones are found. Each call appends to
        /// _caps, so a second call adds a second set.
        /// </summary>
        public void FindColliders(Transform[] bones)
        {
            Func<string, Transform> find = n => bones.FirstOrDefault(b => b != null && b.name == n);
            Action<string, string, float, float> cap = (a, b, r, back) =>
            {
                var ta = find(a); var tb = find(b);
                if (ta != null && tb != null) _caps.Add(new Cap { A = ta, B = tb, R = r, Back = back });
            };
            // Meshes whose name contains either string get slimmer capsules that sit closer to the
            // back, full wind and stronger drag; all others use the values below.
            if (Rig != null && Rig.Mesh != null && (Rig.Mesh.name.Contains("Mirewarden") || Rig.Mesh.name.Contains("Fellwalker")))
            {
                MaxDev = Ramp(0.08f, 1f);
                Pull = Ramp(0.002f, 0f);
                Carry = 0f;
                Wind = 1f;
                Damp = 0.995f;
                Drag = 4.5f;
                // The arguments are the two end bones, the radius in metres and the distance the
                // capsule is shifted backwards.
                cap("Hips", "Spine1", 0.15f, 0.03f);
                cap("Spine1", "Neck", 0.15f, 0.02f);
                cap("LeftUpLeg", "LeftLeg", 0.13f, 0f);
                cap("RightUpLeg", "RightLeg", 0.13f, 0f);
                cap("LeftLeg", "LeftFoot", 0.1f, 0f);
                cap("RightLeg", "RightFoot", 0.1f, 0f);
                return;
            }
            MaxDev = Ramp(0.08f, 1f);
            Pull = Ramp(0.002f, 0f);
            Carry = 0f;
            Wind = 0.85f;
            Damp = 0.995f;
            Drag = 3f;
            cap("Hips", "Spine1", 0.16f, 0.06f);
            cap("Spine1", "Neck", 0.15f, 0.05f);
            cap("LeftUpLeg", "LeftLeg", 0.14f, 0f);
            cap("RightUpLeg", "RightLeg", 0.14f, 0f);
            cap("LeftLeg", "LeftFoot", 0.11f, 0f);
            cap("RightLeg", "RightFoot", 0.11f, 0f);
        }
        void OnDestroy()
        {
            if (_proxyGo != null) Destroy(_proxyGo);
            if (_vanGo != null) Destroy(_vanGo);
            if (Holder != null) Destroy(Holder);
        }
        void LateUpdate()
        {
            if (Rig == null || Spine2 == null || Bones == null) return;
            // 7 columns of 8 segments give 9 joints per column and 63 in all; joint k = c * 9 + j.
            const int cols = 7, segs = 8, per = segs + 1, total = cols * per;
            if (_pos == null)
            {
                _pos = new Vector3[total];
                _prev = new Vector3[total];
                _target = new Vector3[total];
                _vanMove = new Vector3[total];
            }
            // The chest bone's world matrix times its bind matrix takes rig-space joint positions
            // to world space.
            var bind = Spine2.localToWorldMatrix * Rig.BindSpine2;
            // The top joint's target from the previous frame, zero before the first. Its movement
            // feeds the speed and the teleport check.
            var lastTop = _target[0];
            if (_rest == null) { _rest = new Vector3[total]; _out = new Vector3[total]; }
            // When following, each row's targets ride on that row's own body bone and get outward
            // directions for the surface check. Otherwise the whole sheet rides on the chest.
            var follow = Rig.FollowBody && RowT != null;
            for (var i = 0; i < total; i++)
            {
                _rest[i] = bind.MultiplyPoint3x4(Rig.Joints[i]);
                if (follow && RowT[i % per] != null)
                {
                    var row = i % per;
                    var rm = RowT[row].localToWorldMatrix * Rig.RowBind[row];
                    _target[i] = rm.MultiplyPoint3x4(Rig.Joints[i]);
                    _out[i] = rm.MultiplyVector(Rig.Out[i]).normalized;
                }
                else _target[i] = _rest[i];
            }
            var moved = _target[0] - lastTop;
            // First frame or a teleport: start again from the rest pose.
            if (!_init || moved.sqrMagnitude > 4f)
            {
                for (var i = 0; i < total; i++) _pos[i] = _prev[i] = _target[i];
                _init = true;
                moved = Vector3.zero;
                // The cloth solver is told to drop the jump so it is not simulated as motion.
                if (_cloth != null && _clothState == 2)
                {
                    try { _cloth.ClearTransformMotion(); } catch (Exception) { }
                }
            }
            // The game cape is tried first, and the sheet only when that returns false. So while
            // the game cape is still being prepared, the cloth sheet can be built and used.
            var driven = VanDrive(cols, segs, per) || ClothDrive(cols, segs, per);
            var back = Root != null ? -Root.forward : -Spine2.forward;
            var dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Top-joint speed is capped at 12 m/s and smoothed with a quarter-second time
            // constant. motion is 0 at or below 0.3 m/s and 1 from 2.8 m/s; for example, 1.55 m/s
            // gives 0.5.
            var speed = Mathf.Min(moved.magnitude / dt, 12f);
            _speed += (speed - _speed) * (1f - Mathf.Exp(-4f * dt));
            var motion = Mathf.Clamp01((_speed - 0.3f) / 2.5f);
            if (!driven)
            {
                // Verlet step of the chain itself, with gravity, wind and a flutter while moving.
                var step = Mathf.Clamp(Time.deltaTime, 1f / 240f, 1f / 30f);
                // The step is clamped to between 1/240 and 1/30 s. Retention per sixtieth of a
                // second is Damp at full motion and 0.03 less at rest, raised to step * 60 so
                // every frame rate loses the same per second. Damp 0.995 at rest gives 0.965.
                var keep = Mathf.Pow(Damp - (1f - motion) * 0.03f, step * 60f);
                var wind = GameWind();
                // Gravity as a position change over one step (g * step squared).
                var gravity = Vector3.down * 9.81f * step * step;
                // Carry shifts both positions by the same amount, moving joints with the body
                // without adding velocity.
                var carry = moved * Carry;
                for (var c = 0; c < cols; c++)
                {
                    _pos[c * per] = _prev[c * per] = _target[c * per];
                    for (var j = 1; j <= segs; j++)
                    {
                        var k = c * per + j;
                        _pos[k] += carry;
                        _prev[k] += carry;
                        var vel = (_pos[k] - _prev[k]) * keep;
                        _prev[k] = _pos[k];
                        // The flutter phase shifts across columns and down rows, so ripples travel
                        // along the cape. gust varies between 0.4 and 1.0.
                        var phase = Time.time * 2.3f + c * 1.1f - j * 0.8f;
                        var gust = 0.7f + 0.3f * Mathf.Sin(Time.time * 0.63f + c * 0.4f);
                        var side = Vector3.Cross(Vector3.up, back);
                        // Wind counts for 35% at rest, rising to full when moving; the flutter
                        // terms act only while moving.
                        var flow = wind * (9f * gust * Wind * (0.35f + 0.65f * motion))
                            + (back * (0.12f * Mathf.Sin(phase)) + side * (0.15f * Mathf.Sin(phase * 0.83f + 1.3f)) + Vector3.up * (0.08f * Mathf.Sin(phase * 1.31f))) * (Wind * motion);
                        // Velocity relaxes toward flow * step at a rate set by Drag, 20% faster at
                        // the hem than at the top.
                        var drag = 1f - Mathf.Exp(-Drag * (0.8f + 0.2f * j / segs) * step);
                        vel += (flow * step - vel) * drag;
                        _pos[k] += vel + gravity;
                    }
                }
            }
            // Six relaxation passes apply every constraint in turn, on driven frames as well.
            // Driven shapes are therefore also held to length, kept out of the body and kept near
            // their targets.
            for (var it = 0; it < 6; it++)
            {
                // Down each column: pull towards the target, keep segment lengths, and keep
                // segments from folding too far away from their target direction.
                for (var c = 0; c < cols; c++)
                    for (var j = 1; j <= segs; j++)
                    {
                        var k = c * per + j;
                        // Undriven joints are pulled toward their target by Pull[j], plus up to
                        // 0.035 more when standing still.
                        if (!driven) _pos[k] += (_target[k] - _pos[k]) * (Pull[j] + (1f - motion) * 0.035f);
                        var len = (_rest[k] - _rest[k - 1]).magnitude;
                        var seg = _pos[k] - _pos[k - 1];
                        var cur = seg.magnitude;
                        // Restores the segment's rest length by moving the lower joint along the
                        // segment.
                        if (cur > 1e-6f) _pos[k] = _pos[k - 1] + seg * (len / cur);
                        var want = _target[k] - _target[k - 1];
                        var wantLen = want.magnitude;
                        var have = _pos[k] - _pos[k - 1];
                        if (wantLen > 1e-6f && have.sqrMagnitude > 1e-12f)
                        {
                            var limit = Mathf.Lerp(55f, 80f, motion);
                            var ang = Vector3.Angle(want, have);
                            // A segment is turned back only when it is folded more than 55° from
                            // its target direction (80° at full motion), and also hangs over 5°
                            // further from straight down than the target. Slerping by limit / ang
                            // lands exactly on the limit angle, with the length unchanged.
                            if (ang > limit && Vector3.Angle(have, Vector3.down) > Vector3.Angle(want, Vector3.down) + 5f)
                                _pos[k] = _pos[k - 1] + Vector3.Slerp(want / wantLen, have.normalized, limit / ang) * have.magnitude;
                        }
                    }
                // Across neighbouring columns.
                for (var c = 0; c + 1 < cols; c++)
                    for (var j = 1; j <= segs; j++)
                    {
                        int l = c * per + j, r = (c + 1) * per + j;
                        var len = (_rest[l] - _rest[r]).magnitude;
                        var d = _pos[r] - _pos[l];
                        var cur = d.magnitude;
                        if (cur < 1e-6f) continue;
                        // Half the stretch is taken from each side; top joints never take part in
                        // these pairs.
                        var fix = d * (0.5f * (cur - len) / cur);
                        _pos[l] += fix;
                        _pos[r] -= fix;
                    }
                // Keep each column from bunching up over two segments.
                for (var c = 0; c < cols; c++)
                    for (var j = 2; j <= segs; j++)
                    {
                        var k = c * per + j; var k2 = k - 2;
                        var min = (_rest[k] - _rest[k2]).magnitude * 0.85f;
                        var d = _pos[k] - _pos[k2];
                        var cur = d.magnitude;
                        // Only the lower joint moves, out to 85% of the two-segment rest span.
                        if (cur > 1e-6f && cur < min) _pos[k] = _pos[k2] + d * (min / cur);
                    }
                // Diagonals, within a few percent of their rest length; top points stay put.
                for (var c = 0; c + 1 < cols; c++)
                    for (var j = 1; j <= segs; j++)
                        for (var diag = 0; diag < 2; diag++)
                        {
                            // diag 0 pairs the left column's point one row up with the right
                            // column's point; diag 1 is the mirror. At row 1 the upper point is a
                            // pinned top joint, which is handled below.
                            var l = c * per + j - (diag == 0 ? 1 : 0);
                            var r = (c + 1) * per + j - (diag != 0 ? 1 : 0);
                            var len = (_rest[l] - _rest[r]).magnitude;
                            var d = _pos[r] - _pos[l];
                            var cur = d.magnitude;
                            if (cur < 1e-6f || (cur > len * 0.92f && cur < len * 1.08f)) continue;
                            // The correction takes the length only back to the nearest edge of the
                            // 92–108% band.
                            var fix = d * ((cur - Mathf.Clamp(cur, len * 0.92f, len * 1.08f)) / cur);
                            bool lTop = l % per == 0, rTop = r % per == 0;
                            if (lTop && rTop) continue;
                            if (lTop) _pos[r] -= fix;
                            else if (rTop) _pos[l] += fix;
                            else { _pos[l] += fix * 0.5f; _pos[r] -= fix * 0.5f; }
                        }
                // Push points out of the body's capsules.
                for (var n = 0; n < _caps.Count; n++)
                {
                    var body = _caps[n];
                    // Each capsule is shifted backwards by its Back offset. A joint inside radius
                    // plus 2 cm is moved to that surface along the line from the nearest axis
                    // point, or straight back if it lies on the axis.
                    var a = body.A.position + back * body.Back;
                    var ab = body.B.position + back * body.Back - a;
                    var abLen2 = ab.sqrMagnitude;
                    for (var c = 0; c < cols; c++)
                        for (var j = 1; j <= segs; j++)
                        {
                            var k = c * per + j;
                            var t = abLen2 > 1e-9f ? Mathf.Clamp01(Vector3.Dot(_pos[k] - a, ab) / abLen2) : 0f;
                            var near = a + ab * t;
                            var off = _pos[k] - near;
                            var dist = off.magnitude;
                            var radius = body.R + 0.02f;
                            if (dist >= radius) continue;
                            _pos[k] = near + (dist > 1e-5f ? off / dist : back) * radius;
                        }
                }
                // Stay outside the body's surface and within reach of the target.
                for (var c = 0; c < cols; c++)
                    for (var j = 1; j <= segs; j++)
                    {
                        var k = c * per + j;
                        if (follow)
                        {
                            // Joints may sit at most 5 mm inside the body along their outward
                            // direction.
                            var depth = Vector3.Dot(_pos[k] - _target[k], _out[k]);
                            if (depth < -0.005f) _pos[k] += _out[k] * (-0.005f - depth);
                        }
                        var dev = _pos[k] - _target[k];
                        var devLen = dev.magnitude;
                        // Driven frames allow at least 0.25 + 0.2 * j metres, e.g. 1.85 m at the
                        // hem, so the driver's swing is not cut down to the chain's MaxDev.
                        var maxDev = driven ? Mathf.Max(MaxDev[j], 0.25f + 0.2f * j) : MaxDev[j];
                        if (devLen > maxDev) _pos[k] = _target[k] + dev * (maxDev / devLen);
                    }
            }
            // Each segment's bone is placed at its upper joint. It is turned by the rotation from
            // its rest direction to its current one, on top of a base rotation. When following,
            // the base is the row bone's placement with the chest's bind rotation removed.
            var chestRot = Spine2.rotation;
            var unbind = Quaternion.Inverse(Rig.BindSpine2.rotation);
            for (var c = 0; c < cols; c++)
                for (var j = 0; j < segs; j++)
                {
                    var k = c * per + j;
                    var baseRot = chestRot;
                    Vector3 restDir;
                    // A missing row bone falls back to the chest rotation and the world-space rest
                    // direction.
                    if (follow && RowT[j] != null)
                    {
                        var rowRot = RowT[j].rotation * Rig.RowBind[j].rotation;
                        baseRot = rowRot * unbind;
                        restDir = (rowRot * (Rig.Joints[k + 1] - Rig.Joints[k])).normalized;
                    }
                    else restDir = (_rest[k + 1] - _rest[k]).normalized;
                    var dir = (_pos[k + 1] - _pos[k]).normalized;
                    var bone = Bones[c * segs + j];
                    bone.position = _pos[k];
                    bone.rotation = Quaternion.FromToRotation(restDir, dir) * baseRot;
                }
        }

        /// <summary>
        /// Body capsules filled by FindColliders; while it is empty, nothing collides.
        /// </summary>
        readonly List<Cap> _caps = new List<Cap>();
        /// <summary>
        /// Per-row limits on distance from target, and pull strengths; these defaults hold until
        /// FindColliders replaces them.
        /// </summary>
        float[] MaxDev = Ramp(0.03f, 0.36f);
        float[] Pull = Ramp(0.06f, 0.014f);
        /// <summary>
        /// Wind scale, retention per sixtieth of a second, and drag rate for the chain step.
        /// </summary>
        float Wind = 1f;
        float Damp = 0.995f;
        float Drag = 3.5f;

        /// <summary>
        /// A capsule from A to B with radius R in metres, shifted Back metres backwards.
        /// </summary>
        struct Cap
        {
            public Transform A;
            public Transform B;
            public float R;
            public float Back;
        }
    }
}
