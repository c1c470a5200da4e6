/*
 * Re-rigs armor skinned meshes onto the player's body skeleton and caches one remapped copy for
 * each pair of armor mesh and original body mesh. Register must run first, because it records the
 * authored bone names that Apply and Remap use to match armor bones to body bones by name. Remap
 * builds a copy of the mesh in which bone indices are re-pointed, bind poses are rebuilt from the
 * body's rest pose through one chosen conversion, and, when that option is set, every vertex is
 * doubled so both sides show. Apply then swaps the cached copy and the body's bones onto the
 * renderer. When debug dumps are on, the body and armor shapes are also written out as OBJ files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// Re-rigs an armor piece's skinned mesh onto the player's body skeleton on equip. Bones are
    /// matched by name, and weights on bones the player lacks go to Hips. The remapped bind poses
    /// come from the game's rest pose (the body's bind poses), shifted by one conversion taken from
    /// the mesh, instead of the mesh's own bind poses, which are often baked for another skeleton.
    /// </summary>
    internal static class ArmorBoneRemap
    {
        /// <summary>
        /// Authored bone names for each source armor mesh, in the renderer's bone order, so entry i
        /// matches bone index i in the mesh's bone weights.
        /// </summary>
        private static readonly Dictionary<Mesh, string[]> BoneNames = new Dictionary<Mesh, string[]>();
        /// <summary>
        /// Maps each source armor mesh to its remapped copies, keyed by the original body mesh each
        /// copy was built for. One armor piece can therefore fit several bodies without being
        /// remapped again.
        /// </summary>
        private static readonly Dictionary<Mesh, Dictionary<Mesh, Mesh>> Cache = new Dictionary<Mesh, Dictionary<Mesh, Mesh>>();
        /// <summary>
        /// Source meshes whose material summary has already been logged, so the log appears once
        /// per piece and not on every equip.
        /// </summary>
        private static readonly HashSet<Mesh> Reported = new HashSet<Mesh>();

        /// <summary>Record the authored bone names of an armor mesh.</summary>
        public static void Register(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return;
            // A null bone is still recorded, so the positions in the name array stay aligned with
            // the bone indices.
            BoneNames[smr.sharedMesh] = smr.bones.Select(b => b != null ? b.name : "").ToArray();
        }

        /// <summary>Give an armor skinned mesh the player's body skeleton.</summary>
        public static void Apply(SkinnedMeshRenderer smr, SkinnedMeshRenderer body)
        {
            // Apply needs a body with a mesh, because the body's bones and bind poses are the
            // target skeleton.
            if (smr == null || body == null || body.sharedMesh == null) return;
            Mesh mesh = smr.sharedMesh;
            if (mesh == null) return;
            if (!BoneNames.ContainsKey(mesh))
            {
                // On a re-equip, the renderer may already hold a remapped copy rather than a
                // registered source mesh. In that case the cache is searched for the source mesh
                // that owns this copy. If the mesh is neither registered nor cached, nothing
                // changes.
                mesh = Cache.FirstOrDefault(kv => kv.Value.ContainsValue(smr.sharedMesh)).Key;
                if (mesh == null) return;
            }
            if (!Cache.TryGetValue(mesh, out Dictionary<Mesh, Mesh> remapped))
            {
                remapped = new Dictionary<Mesh, Mesh>();
                Cache[mesh] = remapped;
            }
            // Keyed on the body's original, uncut mesh.
            Mesh key = BodyCut.Original(body.sharedMesh);
            // Remap runs only once for each pair of armor and body mesh. Later equips reuse the
            // stored copy.
            if (!remapped.TryGetValue(key, out Mesh onPlayer))
            {
                onPlayer = Remap(mesh, BoneNames[mesh], body);
                remapped[key] = onPlayer;
            }
            smr.sharedMesh = onPlayer;
            // The copy's bone indices point into body.bones, so the renderer must get the same
            // bone array, in the same order.
            smr.bones = body.bones;
            Hanger.Attach(smr, mesh.name);
            HipBlend.Attach(smr, mesh.name);
            CoatPush.Attach(smr, mesh.name);
            smr.rootBone = body.rootBone;
            // With this on, Unity recomputes the skinned bounds every frame rather than using the
            // mesh's rest bounds.
            smr.updateWhenOffscreen = true;
            if (Plugin.DebugHideBody)
            {
                body.enabled = false;
                Plugin.Log.LogWarning("Debug: player body hidden (config Debug > Hide player body).");
            }
            if (Reported.Add(mesh))
            {
                Material[] mats = smr.sharedMaterials;
                Plugin.Log.LogInfo("Worn '" + smr.name + "': " + mats.Length + " material(s): " + string.Join(", ",
                    mats.Select(x => x == null ? "<null>" : x.name + " [" + (x.shader != null ? x.shader.name : "no shader") + (x.shader != null && !x.shader.isSupported ? ", NOT SUPPORTED" : "") + "]")));
                // The fit report bakes the renderer as posed, so it runs only after the mesh,
                // bones and root bone are set.
                if (Plugin.DebugDumps) ReportFit(smr, body);
            }
        }

        /// <summary>Accumulate a vertex's total pull toward a bone over its attached weights.</summary>
        private static void AddUsage(Dictionary<int, float> usage, int bone, float w)
        {
            // Zero or negative weights are ignored, so bones that appear only as unused weight
            // slots gather no usage.
            if (w <= 0.0f) return;
            usage[bone] = Usage(usage, bone) + w;
        }

        /// <summary>A bone's accumulated pull over all attached vertices.</summary>
        private static float Usage(Dictionary<int, float> usage, int bone)
        {
            return usage.TryGetValue(bone, out float w) ? w : 0.0f;
        }

        /// <summary>
        /// Builds the remapped copy from a source mesh, its authored bone names and the body
        /// renderer. The source mesh itself is never changed, since every edit goes to an
        /// instantiated copy.
        /// </summary>
        private static Mesh Remap(Mesh src, string[] names, SkinnedMeshRenderer body)
        {
            Transform[] bodyBones = body.bones;
            var lookup = new Dictionary<string, int>();
            for (int i = 0; i < bodyBones.Length; i++)
            {
                // The first body bone with a given name wins, so duplicate names on the body
                // resolve to the lowest index.
                if (bodyBones[i] != null && !lookup.ContainsKey(bodyBones[i].name)) lookup[bodyBones[i].name] = i;
            }
            // If the body has no bone named Hips, index 0 is used as the fallback bone.
            int hipsIndex = lookup.TryGetValue("Hips", out int h) ? h : 0;

            int[] map = new int[names.Length];
            var unmatched = new List<string>();
            for (int i = 0; i < names.Length; i++)
            {
                // Example: the names are [Hips, Spine, Tail] and the body has Hips at 0 and Spine
                // at 3. This gives map [0, 3, 0], and Tail is listed as unmatched.
                if (lookup.TryGetValue(names[i], out int j)) map[i] = j;
                else { map[i] = hipsIndex; unmatched.Add(names[i]); }
            }

            // The copy is edited from here on. From this point, the index and pose arrays are
            // sized to the body's bones rather than the armor's.
            Mesh m = Object.Instantiate(src);
            m.name = src.name + "_onPlayer";
            if (!FreshLegs.Is(src.name)) FitWarp.Apply(m, src.name);

            // Re-index the bone references; unmatched bones point at Hips.
            BoneWeight[] weights = src.boneWeights;
            // Every slot is re-pointed, including slots with zero weight, so no index can point
            // past the body's bone array.
            for (int i = 0; i < weights.Length; i++)
            {
                BoneWeight bw = weights[i];
                bw.boneIndex0 = map[bw.boneIndex0];
                bw.boneIndex1 = map[bw.boneIndex1];
                bw.boneIndex2 = map[bw.boneIndex2];
                bw.boneIndex3 = map[bw.boneIndex3];
                weights[i] = bw;
            }

            Matrix4x4[] bindPoses = src.bindposes;
            Matrix4x4[] playerPoses = body.sharedMesh.bindposes;
            // Bones that carry any vertex weight.
            var usedBones = new HashSet<int>();
            // Total weight pulling on each bone, to find out which bone a mesh is 'made of'.
            var usage = new Dictionary<int, float>();
            foreach (BoneWeight bw in weights)
            {
                if (bw.weight0 > 0.0f) usedBones.Add(bw.boneIndex0);
                if (bw.weight1 > 0.0f) usedBones.Add(bw.boneIndex1);
                if (bw.weight2 > 0.0f) usedBones.Add(bw.boneIndex2);
                if (bw.weight3 > 0.0f) usedBones.Add(bw.boneIndex3);
                AddUsage(usage, bw.boneIndex0, bw.weight0);
                AddUsage(usage, bw.boneIndex1, bw.weight1);
                AddUsage(usage, bw.boneIndex2, bw.weight2);
                AddUsage(usage, bw.boneIndex3, bw.weight3);
            }
            var candidates = new Dictionary<int, Matrix4x4>();
            for (int i = 0; i < names.Length && i < bindPoses.Length; i++)
            {
                int bi = map[i];
                // Each candidate takes armor-mesh space into body-mesh space. The armor bind pose
                // takes the mesh into bone space, and the inverse body bind pose takes it back out
                // into body space. Only bones that are matched, weighted and in range take part.
                // If two armor bones map to one body bone, the later one replaces the earlier.
                if (!unmatched.Contains(names[i]) && usedBones.Contains(bi) && bi < playerPoses.Length)
                    candidates[bi] = playerPoses[bi].inverse * bindPoses[i];
            }
            // Convert from the used bone whose conversion most other used bones agree with. On a
            // tie, prefer a lower leg bone, then the bone the vertices lean on most.
            float tolT = Mathf.Max(0.02f * src.bounds.size.magnitude, 0.0001f);
            // A conversion is "agreed on" when Close accepts it. Example: the mesh bounds diagonal
            // is 1.5, so tolT is 0.03, and offsets must match within 0.03.
            int bestBone = -1;
            int bestAgree = -1;
            foreach (var c in candidates)
            {
                // The count includes the candidate itself, so every candidate has at least 1.
                int agree = candidates.Count(o => Close(c.Value, o.Value, tolT));
                bool isLeg = bodyBones[c.Key].name.Contains("Leg") && !bodyBones[c.Key].name.Contains("UpLeg");
                bool bestIsLeg = bestBone >= 0 && bodyBones[bestBone].name.Contains("Leg") && !bodyBones[bestBone].name.Contains("UpLeg");
                bool better = bestBone >= 0 && Usage(usage, c.Key) > Usage(usage, bestBone);
                // Example: Spine and LeftLeg both agree with 3 other bones. LeftLeg wins because
                // it is a lower leg bone. Between two non-leg bones with equal agreement, the one
                // with more accumulated weight wins.
                if (agree > bestAgree || (agree == bestAgree
                    && ((isLeg && !bestIsLeg) || (isLeg == bestIsLeg && better))))
                {
                    bestAgree = agree;
                    bestBone = c.Key;
                }
            }
            // Every bone takes the game's rest pose, shifted by the chosen conversion.
            var newPoses = new Matrix4x4[bodyBones.Length];
            if (bestBone >= 0)
            {
                Matrix4x4 key = candidates[bestBone];
                for (int i = 0; i < newPoses.Length; i++)
                    newPoses[i] = (i < playerPoses.Length ? playerPoses[i] : Matrix4x4.identity) * key;
                // Lists the weighted bones whose own conversion disagrees with the chosen one.
                // These are the bones whose authored rest pose differs from the game's.
                var differing = candidates.Where(c => !Close(candidates[bestBone], c.Value, tolT))
                    .Select(c => bodyBones[c.Key].name).ToList();
                if (Plugin.DebugDumps) DumpForDebug(src, key, body);
                Plugin.Log.LogInfo("Bind poses for '" + src.name + "': using the game's rest pose, mesh conversion taken from " + bodyBones[bestBone].name + " (" + bestAgree + "/" + candidates.Count + " used bones agree)" + (differing.Count > 0 ? "; bones whose FBX rest pose differed from the game's: " + string.Join(", ", differing) : ""));
            }
            else
            {
                // In the fallback case, body rest poses fill every slot, and the armor's own bind
                // poses then replace them for matched bones. Bones sent to Hips keep the body
                // pose.
                for (int i = 0; i < newPoses.Length; i++) newPoses[i] = i < playerPoses.Length ? playerPoses[i] : Matrix4x4.identity;
                for (int i = 0; i < names.Length && i < bindPoses.Length; i++)
                {
                    if (!unmatched.Contains(names[i])) newPoses[map[i]] = bindPoses[i];
                }
                Plugin.Log.LogWarning("Bind poses for '" + src.name + "': no usable bone to convert from; using the FBX's own.");
            }

            // The weights and bind poses are set before the later steps run, since those steps
            // receive the rebuilt mesh.
            m.boneWeights = weights;
            m.bindposes = newPoses;
            if (!FreshLegs.Is(src.name)) FitWarp.ApplyWeights(m, src.name, bodyBones);
            Hanger.Prepare(m, src.name, bodyBones);
            try
            {
                if (!FreshLegs.Is(src.name)) HipBlend.Prepare(m, src.name, bodyBones);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Hip blend: " + src.name + ": " + e.GetType().Name + ": " + e.Message); }
            // A failure in either of these two steps is logged and skipped, so the remapped mesh
            // is still returned.
            try { CoatPush.Prepare(m, src.name, bodyBones); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Coat push: " + src.name + ": " + e.GetType().Name + ": " + e.Message); }
            // Doubling replaces the mesh with a new one and destroys the copy made above.
            if (Plugin.DoubleSided) m = MakeDoubleSided(m, bodyBones);
            Plugin.Log.LogInfo("Remapped '" + src.name + "' onto the player skeleton: " + (names.Length - unmatched.Count) + "/" + names.Length + " bones matched" + (unmatched.Count > 0 ? "; not found on the player (sent to Hips): " + string.Join(", ", unmatched) : ""));
            return m;
        }

        /// <summary>
        /// Debug: write both meshes into C:\PeltaLixArmor\debug (when deployed) or
        /// BepInEx\config\ArmorSetDebug as Wavefront OBJ, with the armor pushed through the chosen
        /// conversion, so fit issues can be compared without a visual render.
        /// </summary>
        private static void DumpForDebug(Mesh armor, Matrix4x4 k, SkinnedMeshRenderer body)
        {
            try
            {
                // If a fixed folder exists on disk, the files go into a debug subfolder there.
                // Otherwise they go into a folder under the BepInEx config path.
                string dir = Directory.Exists(@"C:\PeltaLixArmor") ? @"C:\PeltaLixArmor\debug" : Path.Combine(Paths.ConfigPath, "ArmorSetDebug");
                Directory.CreateDirectory(dir);
                Vector3[] bv = body.sharedMesh.vertices;
                WriteObj(Path.Combine(dir, "body_" + body.sharedMesh.name + ".obj"), bv, body.sharedMesh.triangles);
                Vector3[] av = armor.vertices;
                var placed = new Vector3[av.Length];
                // The armor is pushed through the chosen conversion, so both files share body-mesh
                // space and can be overlaid.
                for (int i = 0; i < av.Length; i++) placed[i] = k.MultiplyPoint3x4(av[i]);
                WriteObj(Path.Combine(dir, "armor_" + armor.name + ".obj"), placed, armor.triangles);
                Bounds bb = body.sharedMesh.bounds, pb = GeometryUtility.CalculateBounds(placed, Matrix4x4.identity);
                Plugin.Log.LogInfo("Debug meshes written to " + dir + ". Body '" + body.sharedMesh.name + "' " + bv.Length + " verts, bounds " + bb.min + ".." + bb.max + "; armor in body space " + pb.min + ".." + pb.max);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not write debug meshes: " + e.Message); }
        }

        private static void WriteObj(string path, Vector3[] v, int[] tris)
        {
            var sb = new System.Text.StringBuilder();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The "R" format with invariant culture writes round-trippable numbers with a dot as
            // the decimal mark, whatever the system locale.
            foreach (Vector3 p in v) sb.Append("v ").Append(p.x.ToString("R", inv)).Append(' ').Append(p.y.ToString("R", inv)).Append(' ').Append(p.z.ToString("R", inv)).Append('\n');
            // OBJ face indices are 1-based, so each index gets 1 added. Leftover indices that
            // don't make a full triangle are skipped.
            for (int i = 0; i + 2 < tris.Length; i += 3) sb.Append("f ").Append(tris[i] + 1).Append(' ').Append(tris[i + 1] + 1).Append(' ').Append(tris[i + 2] + 1).Append('\n');
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Duplicate all vertices (same attributes and bone weights) with flipped normals and
        /// reversed winding, per submesh, so the faces show from both sides without backface
        /// culling being turned off.
        /// </summary>
        private static Mesh MakeDoubleSided(Mesh m, Transform[] bones = null)
        {
            // Each vertex i gets a back copy at i + n. Front triangles use i, and back triangles
            // use i + n with the winding reversed.
            int n = m.vertexCount;
            // Inner-lit pieces keep the outer normals on their back copy.
            bool innerLit = false;
            // A piece marked inner-lit keeps its front normal on the back copy, so the inside is
            // shaded like the outside. Here that depends on the mesh name and a positive Dev.Get
            // value.
            if (m.name.Contains("NorseBoneLegs") && Dev.Get("norse.innerlit", 1f) > 0f) innerLit = true;
            if (m.name.Contains("FellwalkerLegs") && Dev.Get("fw.innerlit", 0f) > 0f) innerLit = true;
            if (m.name.Contains("VellfariChest") && Dev.Get("vf.innerlit", 1f) > 0f) innerLit = true;
            if (m.name.Contains("GlodvardChest") && Dev.Get("glod.innerlit", 0f) > 0f) innerLit = true;
            Vector3[] v = m.vertices;
            bool oneSide = false;
            // These vectors stay zero unless the leg or collar setup below succeeds. They are read
            // only under flags that it sets.
            Vector3 plane = Vector3.zero, pAxis = Vector3.zero, seamY = Vector3.zero, thighY = Vector3.zero, leftV = Vector3.zero, rightV = Vector3.zero, lsv = Vector3.zero, rsv = Vector3.zero;
            float pR = 1.0f;
            // For the Fellwalker trousers, find the inner-thigh zone from the rest pose of the
            // upper and lower leg bones.
            if (bones != null && m.name.Contains("FellwalkerLegs") && (Dev.Get("fw.oneside", 0f) > 0.0f || Dev.Get("fw.zonelit", 0f) > 0.0f))
            {
                // All four leg bones must be found for the zone to be built. With any one missing,
                // no zone is used.
                int iL = -1, iR = -1, iSL = -1, iSR = -1;
                Matrix4x4[] bp = m.bindposes;
                for (int i = 0; i < bones.Length && i < bp.Length; i++)
                {
                    if (bones[i] == null) continue;
                    string bn = bones[i].name;
                    if (bn == "LeftUpLeg") iL = i;
                    else if (bn == "RightUpLeg") iR = i;
                    else if (bn == "LeftLeg") iSL = i;
                    else if (bn == "RightLeg") iSR = i;
                }
                if (iL >= 0 && iR >= 0 && iSL >= 0 && iSR >= 0)
                {
                    // The fourth column of an inverse bind pose is the bone's rest position in
                    // mesh space.
                    System.Func<int, Vector3> b = (int i) => (Vector3)bp[i].inverse.GetColumn(3);
                    leftV = b(iL); rightV = b(iR); Vector3 lsR = b(iSL), rsR = b(iSR);
                    Vector3 dV = leftV - rightV;
                    float dM = dV.magnitude;
                    if (dM > 0.0f)
                    {
                        // The zone is measured from the midpoint between the hips, along the axis
                        // from the right thigh to the left.
                        plane = (leftV + rightV) * 0.5f;
                        pAxis = dV / dM;
                        // The scale pR turns distances into units of the hip gap, so the
                        // thresholds follow the body's size. Example: a gap of 0.36 gives pR = 2.
                        pR = dM / 0.18f;
                        // The vertical axis runs from the knee midpoint to the hip midpoint, with
                        // its side-to-side part removed, so it is perpendicular to pAxis.
                        Vector3 sY = plane - (lsR + rsR) * 0.5f;
                        sY -= pAxis * Vector3.Dot(sY, pAxis);
                        float sy = sY.magnitude;
                        // The unit thigh directions are later used to measure how far a triangle
                        // sits from each thigh's axis.
                        lsv = lsR - leftV; float ll = lsv.magnitude;
                        rsv = rsR - rightV; float rl = rsv.magnitude;
                        // Any zero length would make a division invalid, so in that case the zone
                        // stays off.
                        if (sy > 0.0f && ll > 0.0f && rl > 0.0f)
                        {
                            seamY = sY / sy;
                            lsv /= ll; rsv /= rl;
                            oneSide = true;
                        }
                    }
                }
            }
            // This is read before oneSide is narrowed on the next setting, so zone lighting can
            // work when trimming is off.
            bool zoneLit = oneSide && Dev.Get("fw.zonelit", 0f) > 0.0f;
            bool collarLit = false;
            Vector3 collar = Vector3.zero;
            float collarR = 0.0f;
            // Vertices inside a sphere around the rest position of Neck keep outer normals on
            // their back copy.
            if (bones != null && m.name.Contains("GlodvardChest") && Dev.Get("glod.collarlit", 1f) > 0f)
            {
                int ineck = -1, ihips = -1;
                Matrix4x4[] bp = m.bindposes;
                for (int i = 0; i < bones.Length && i < bp.Length; i++)
                {
                    if (bones[i] == null) continue;
                    if (bones[i].name == "Neck") ineck = i;
                    else if (bones[i].name == "Hips") ihips = i;
                }
                if (ineck >= 0 && ihips >= 0)
                {
                    collar = bp[ineck].inverse.MultiplyPoint3x4(Vector3.zero);
                    Vector3 hip = bp[ihips].inverse.MultiplyPoint3x4(Vector3.zero);
                    // The radius is the hip-to-neck distance divided by 0.698, times the setting.
                    // Example: a distance of 0.698 with a factor of 0.32 gives a radius of 0.32.
                    collarR = (collar - hip).magnitude / 0.698f * Dev.Get("glod.collarr", 0.32f);
                    collarLit = collarR > 0.0f;
                }
            }
            // From here on, oneSide means the zone was found and triangle trimming is enabled.
            oneSide = oneSide && Dev.Get("fw.oneside", 0f) > 0.0f;
            float oX = Dev.Get("fw.oneside.x", 0.16f), oLo = Dev.Get("fw.oneside.lo", -0.45f),
                  oHi = Dev.Get("fw.oneside.hi", 0.05f), oD = Dev.Get("fw.oneside.d", 0.2f);
            Vector3[] nl = m.normals;
            Vector4[] tg = m.tangents;
            Vector2[] uv = m.uv;
            BoneWeight[] bw = m.boneWeights;
            Color[] cl = m.colors;
            var ov = new Vector3[n * 2];
            // Colors, tangents and UVs are copied only when their arrays have one entry per
            // vertex. If not, those channels are left off the result.
            var oc = cl.Length == n ? new Color[n * 2] : null;
            var onl = new Vector3[n * 2];
            var otg = tg.Length == n ? new Vector4[n * 2] : null;
            var ou = uv.Length == n ? new Vector2[n * 2] : null;
            var obw = new BoneWeight[n * 2];
            for (int i = 0; i < n; i++)
            {
                ov[i] = ov[i + n] = v[i];
                // Without normals of full length, each front copy uses up.
                onl[i] = nl.Length == n ? nl[i] : Vector3.up;
                bool inner = innerLit;
                if (!inner && collarLit)
                {
                    Vector3 cd = v[i] - collar;
                    inner = cd.sqrMagnitude < collarR * collarR;
                }
                if (!inner && zoneLit)
                {
                    Vector3 rv = v[i] - plane;
                    float lo = Vector3.Dot(rv, pAxis) / pR, vy = Vector3.Dot(rv, seamY) / pR;
                    inner = Mathf.Abs(lo) < oX && vy > oLo && vy < oHi;
                }
                // The back copy normally faces the other way. Inner vertices keep the front
                // normal, so both sides are lit from outside.
                onl[n + i] = inner ? onl[i] : -onl[i];
                if (otg != null)
                {
                    otg[i] = tg[i];
                    // Negating w flips the bitangent sign, to match the flipped normal on the
                    // mirrored face.
                    otg[n + i] = inner ? tg[i] : new Vector4(tg[i].x, tg[i].y, tg[i].z, -tg[i].w);
                }
                if (ou != null) ou[i] = ou[n + i] = uv[i];
                if (oc != null) oc[i] = oc[n + i] = cl[i];
                obw[i] = obw[n + i] = bw[i];
            }
            var result = new Mesh();
            result.name = m.name;
            // A 32-bit index format is needed because doubling can pass 65,535 vertices. Example:
            // 40,000 vertices become 80,000.
            result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            result.vertices = ov;
            result.normals = onl;
            if (otg != null) result.tangents = otg;
            if (ou != null) result.uv = ou;
            if (oc != null) result.colors = oc;
            result.boneWeights = obw;
            result.bindposes = m.bindposes;
            result.subMeshCount = m.subMeshCount;
            int zoneHalved = 0;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] tris = m.GetTriangles(s);
                // Front copies first, then the reversed back copies. In the one-sided zone a
                // triangle keeps only the side that faces away from the nearest thigh.
                var front = new List<int>(tris.Length);
                var back = new List<int>(tris.Length);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    bool keepFront = true, keepBack = true;
                    if (oneSide)
                    {
                        Vector3 p1 = v[tris[t]], p2 = v[tris[t + 1]], p3 = v[tris[t + 2]];
                        Vector3 cA = (p1 + p2 + p3) / 3.0f;
                        Vector3 rv = cA - plane;
                        float lo = Vector3.Dot(rv, pAxis) / pR, vy = Vector3.Dot(rv, seamY) / pR;
                        // The test uses the triangle's centroid, in hip-gap units: within oX on
                        // either side of the centre, and between oLo and oHi vertically.
                        if (Mathf.Abs(lo) < oX && vy > oLo && vy < oHi)
                        {
                            // Scaling the edges changes only the length of the cross product. The
                            // cosine computed below is not affected.
                            Vector3 nrm = Vector3.Cross((p2 - p1) * 1000f, (p3 - p1) * 1000f);
                            Vector3 tl = cA - leftV;
                            tl -= lsv * Vector3.Dot(tl, lsv);
                            Vector3 tr = cA - rightV;
                            tr -= rsv * Vector3.Dot(tr, rsv);
                            // This is the offset from the nearer thigh axis to the centroid, with
                            // its part along the thigh removed, so it points outward from that
                            // thigh.
                            Vector3 to = tl.sqrMagnitude < tr.sqrMagnitude ? tl : tr;
                            float lm = nrm.magnitude, lt = to.magnitude;
                            if (lm > 0.0f && lt > 0.0f)
                            {
                                float dd = Vector3.Dot(nrm, to) / (lm * lt);
                                // Example with oD 0.2: a cosine of 0.5 means the front faces away
                                // from the thigh, so the back copy is dropped. A cosine of -0.5
                                // drops the front copy. Anything between keeps both.
                                if (dd > oD) keepBack = false;
                                else if (dd < -oD) keepFront = false;
                            }
                        }
                    }
                    if (keepFront)
                    {
                        front.Add(tris[t]); front.Add(tris[t + 1]); front.Add(tris[t + 2]);
                    }
                    if (keepBack)
                    {
                        // Indices 0, 2, 1 reverse the winding of the back copy.
                        back.Add(tris[t] + n);
                        back.Add(tris[t + 2] + n);
                        back.Add(tris[t + 1] + n);
                    }
                    if (!keepFront || !keepBack) zoneHalved++;
                }
                // Each submesh lists its front triangles first and then its back triangles.
                front.AddRange(back);
                result.SetTriangles(front, s);
            }
            if (oneSide) Plugin.Log.LogInfo("Fellwalker trousers one-sided on the inner thighs: " + zoneHalved + " triangles keep their outer side only.");
            result.RecalculateBounds();
            // The input mesh is destroyed only after its bind poses and arrays have been copied.
            Object.Destroy(m);
            Plugin.Log.LogInfo("Made '" + result.name + "' double-sided: " + n + " -> " + n * 2 + " vertices.");
            return result;
        }

        // Two transforms are interchangeable when their rotation/scale entries differ by less than
        // 5% of the scale and their offsets by less than tolT.
        private static bool Close(Matrix4x4 a, Matrix4x4 b, float tolT)
        {
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    float s = Mathf.Max(Mathf.Abs(a[r, c]), Mathf.Abs(b[r, c]), 0.001f);
                    // Each rotation/scale entry may differ by 5% of the larger of its magnitude,
                    // 0.001 and the length of a's first column. Example: entries 0.50 and 0.52
                    // with a column length of 1 pass, since 0.02 is less than 0.05.
                    if (Mathf.Abs(a[r, c] - b[r, c]) > 0.05f * Mathf.Max(s, new Vector3(a[0, 0], a[1, 0], a[2, 0]).magnitude)) return false;
                }
                // Translations are compared absolutely against tolT, which is derived from the
                // mesh size.
                if (Mathf.Abs(a[r, 3] - b[r, 3]) > tolT) return false;
            }
            return true;
        }

        /// <summary>
        /// Debug: write the body and the deformed armor as two OBJ files (baked at the instance
        /// transforms, in world space) plus the armor's dominant bone per vertex, so fit issues
        /// can be examined without a visual render.
        /// </summary>
        private static void ReportFit(SkinnedMeshRenderer armor, SkinnedMeshRenderer body)
        {
            try
            {
                string dir = Directory.Exists(@"C:\PeltaLixArmor")
                    ? Path.Combine(@"C:\PeltaLixArmor", "debug")
                    : Path.Combine(Paths.ConfigPath, "ArmorSetDebug");
                Directory.CreateDirectory(dir);
                Vector3[] bodyV = Bake(body, out int[] bodyT);
                Vector3[] armorV = Bake(armor, out int[] armorT);
                WriteObj(Path.Combine(dir, "posed_body.obj"), bodyV, bodyT);
                WriteObj(Path.Combine(dir, "posed_armor.obj"), armorV, armorT);
                BoneWeight[] bw = armor.sharedMesh.boneWeights;
                Transform[] bones = armor.bones;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < bw.Length; i++)
                {
                    BoneWeight b = bw[i];
                    // The dominant bone is the slot with the largest weight. On a tie the earlier
                    // slot wins, because the comparison is strictly greater.
                    int bi = b.boneIndex0; float bw_ = b.weight0;
                    if (b.weight1 > bw_) { bi = b.boneIndex1; bw_ = b.weight1; }
                    if (b.weight2 > bw_) { bi = b.boneIndex2; bw_ = b.weight2; }
                    if (b.weight3 > bw_) { bi = b.boneIndex3; bw_ = b.weight3; }
                    // Bone indices are resolved through the renderer's current bones, which Apply
                    // has set to the body's bones.
                    sb.Append(bi < bones.Length && bones[bi] != null ? bones[bi].name : "?").Append(' ')
                      .Append(bw_.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                }
                File.WriteAllText(Path.Combine(dir, "posed_armor_bones.txt"), sb.ToString());
                Plugin.Log.LogInfo("Debug: posed armor (" + armorV.Length + " verts, " + bw.Length + " weights) and body (" + bodyV.Length + " verts) written to " + dir);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not write posed debug meshes: " + e); }
        }

        private static Vector3[] Bake(SkinnedMeshRenderer smr, out int[] tris)
        {
            var m = new Mesh();
            // BakeMesh with scale on gives the vertices in the renderer's local space, already
            // scaled.
            smr.BakeMesh(m, true);
            Vector3[] v = m.vertices;
            tris = m.triangles;
            Transform t = smr.transform;
            // Only rotation and position are applied next, since the scale is already baked in.
            for (int i = 0; i < v.Length; i++) v[i] = t.position + t.rotation * v[i];
            Object.Destroy(m);
            return v;
        }

        // World-space bounds of the skinned mesh as currently posed.
        private static Bounds WorldBounds(SkinnedMeshRenderer smr)
        {
            var m = new Mesh();
            smr.BakeMesh(m, true);
            Bounds bm = m.bounds;
            Object.Destroy(m);
            Transform t = smr.transform;
            var wb = new Bounds(t.position, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // The bits of i choose the sign of each extent, which gives the eight corners of
                // the local box. Each corner is then moved to world space and enclosed.
                Vector3 p = bm.center + Vector3.Scale(bm.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                wb.Encapsulate(t.position + t.rotation * p);
            }
            return wb;
        }
    }
}
