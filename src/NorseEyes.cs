/*
 * Gives a skinned helmet mesh two glowing eyes and glowing socket walls. Setup first locates the
 * two sockets from the triangles that UvParts.TriMask flags under "neyes" and caches them per
 * mesh. It then creates or reuses one child per socket, holding a sphere and a NorseEyeFollow that
 * carries the socket's bind-space position onto its bone every frame. Lining reads the same cached
 * sockets to build, once per mesh, an inward-pulled skinned copy of those triangles, so it only
 * works after Find has run. One glow material and one sphere mesh are created on first use and
 * shared by every eye and lining.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Logging;

namespace ArmorSet
{
    /// <summary>
    /// Gives the deer skull helmet glowing eyes. Each eye is a flattened sphere placed in one
    /// of the skull's eye sockets and kept on the socket's bone by NorseEyeFollow, with a small
    /// light at the first one; the walls of the sockets are drawn in the same glow.
    /// </summary>
    internal static class NorseEyes
    {
        internal const string ChildName = "ArmorSetNorseEye";
        /// <summary>
        /// Centre, Radius and Out are in the mesh's bind-pose vertex space. Out is a unit direction
        /// and Bone is an index into the renderer's bones array.
        /// </summary>
        private class Socket { public Vector3 Centre; public float Radius; public int Bone; public Vector3 Out; public float Depth; }
        /// <summary>
        /// A null list is stored as well, so a mesh whose sockets could not be found is not
        /// searched again on later calls.
        /// </summary>
        private static readonly Dictionary<Mesh, List<Socket>> Cache = new Dictionary<Mesh, List<Socket>>();
        /// <summary>
        /// Null entries mark meshes whose mask was too small, so the failed build is not retried
        /// and Lining returns early for them.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> LiningCache = new Dictionary<Mesh, Mesh>();
        internal const string LiningName = "ArmorSetNorseEyeLining";
        private static Material _mat;
        private static Mesh _orb;

        /// <summary>
        /// Adds the two eyes, a light at the first one and the socket lining to the deer skull
        /// helmet's renderer.
        /// </summary>
        public static void Setup(SkinnedMeshRenderer smr)
        {
            // Nothing happens unless the shared mesh name contains NorseDeerHelm and the
            // "norse.oldmodel" value read through Dev.Get is positive.
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.name.Contains("NorseDeerHelm") || Dev.Get("norse.oldmodel", 0f) <= 0)
            {
                return;
            }
            // Eye placement and lining sit in separate try blocks, so an exception in one still
            // lets the other run. If Find throws, Cache stays unset and Lining then returns
            // without drawing.
            try
            {
                Mesh mesh = smr.sharedMesh;
                List<Socket> list;
                if (!Cache.TryGetValue(mesh, out list))
                {
                    list = Find(mesh);
                    Cache[mesh] = list;
                }
                if (list == null || list.Count == 0)
                {
                    return;
                }
                Transform[] bones = smr.bones;
                Matrix4x4[] poses = mesh.bindposes;
                // The index i gives the child names ArmorSetNorseEye0 and ArmorSetNorseEye1.
                // Calling Setup again therefore finds and updates the existing children instead of
                // adding duplicates.
                for (int i = 0; i < list.Count; i++)
                {
                    Socket s = list[i];
                    // A socket whose bone index falls outside the renderer's bones, or points at a
                    // missing bone, gets no eye; the other socket is still handled.
                    if (s.Bone < 0 || s.Bone >= bones.Length || bones[s.Bone] == null)
                    {
                        continue;
                    }
                    Transform boneT = bones[s.Bone];
                    string name = ChildName + i;
                    Transform t = smr.transform.Find(name);
                    if (t == null)
                    {
                        GameObject go = new GameObject(name);
                        go.transform.SetParent(smr.transform, false);
                        go.AddComponent<NorseEyeFollow>();
                        go.AddComponent<MeshFilter>().sharedMesh = Orb();
                        MeshRenderer mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = Mat();
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        // Only the first eye carries a light, so one light serves both eyes.
                        if (i == 0)
                        {
                            GameObject lg = new GameObject("ArmorSetNorseEyeLight");
                            lg.transform.SetParent(go.transform, false);
                            Light l = lg.AddComponent<Light>();
                            l.type = LightType.Point;
                            l.color = new Color(0.35f, 0.7f, 1f);
                            l.range = 0.35f;
                            l.intensity = 1.2f;
                            l.shadows = LightShadows.None;
                        }
                        t = go.transform;
                    }
                    // The orb sits in the socket, pushed back along its opening by a multiple
                    // of the socket's radius, and is mapped into the bone's space
                    float rm = Dev.Get("eyes.size", 1f);
                    float flat = Dev.Get("eyes.flat", 0.45f);
                    float deep = Dev.Get("eyes.deep", 1.5f);
                    // A bindpose maps mesh space into the bone's local space, so the result is the
                    // bone-local offset that NorseEyeFollow turns back into a world point. For
                    // example, Radius 0.02 with deep 1.5 sets the centre 0.03 behind the opening,
                    // against Out.
                    Vector3 centre = poses[s.Bone].MultiplyPoint3x4(s.Centre - s.Out * (s.Radius * deep));
                    // The radius is measured by passing a vector of length Radius through the
                    // bindpose, so any scale in the bind pose is included. Size is set to twice
                    // this because Unity's sphere primitive has a diameter of 1.
                    float r = poses[s.Bone].MultiplyVector(Vector3.right * s.Radius).magnitude * rm;
                    NorseEyeFollow f = t.GetComponent<NorseEyeFollow>();
                    if (f == null)
                    {
                        f = t.gameObject.AddComponent<NorseEyeFollow>();
                    }
                    f.Bone = boneT;
                    f.Local = centre;
                    f.Size = 2f * r;
                    // Out is also carried into bone space and renormalised, because NorseEyeFollow
                    // combines it with the bone's rotation.
                    f.Out = poses[s.Bone].MultiplyVector(s.Out).normalized;
                    f.Flat = flat;
                    // Calling LateUpdate directly places and sizes the eye at once, rather than
                    // waiting for the next frame.
                    f.LateUpdate();
                    MeshRenderer own = t.GetComponent<MeshRenderer>();
                    if (own != null)
                    {
                        // The sphere is hidden unless "eyes.disc" is positive. The light child
                        // under it stays active either way.
                        own.enabled = Dev.Get("eyes.disc", 0f) > 0;
                    }
                    Transform lchild = t.Find("ArmorSetNorseEyeLight");
                    if (lchild != null)
                    {
                        // The light is reset to the orb's own centre each time Setup runs.
                        lchild.localPosition = Vector3.zero;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Skull eyes: " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                if (Dev.Get("eyes.lining", 1f) > 0)
                {
                    Lining(smr);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Skull eye lining: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a skinned copy of the socket triangles, each vertex pulled a little in towards
        /// its nearest socket's axis, and draws it in the glow.
        /// </summary>
        private static void Lining(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr.sharedMesh;
            List<Socket> list;
            // Lining depends on the sockets Find stored in Cache and draws nothing if there are
            // none.
            if (!Cache.TryGetValue(mesh, out list) || list == null || list.Count == 0)
            {
                return;
            }
            Mesh sub;
            if (!LiningCache.TryGetValue(mesh, out sub))
            {
                int n;
                // The same "neyes" mask as Find is used, so the lining covers exactly the
                // triangles the sockets were measured from.
                bool[][] tris = UvParts.TriMask(mesh, "neyes", out n);
                if (tris == null || n < 10)
                {
                    LiningCache[mesh] = null;
                    return;
                }
                Vector3[] verts = mesh.vertices;
                BoneWeight[] bw = mesh.boneWeights;
                List<Vector3> v = new List<Vector3>();
                List<BoneWeight> w = new List<BoneWeight>();
                List<int> t = new List<int>();
                // Each vertex is moved once and reused by every triangle around it, so the
                // lining keeps the skull's topology
                Dictionary<int, int> point = new Dictionary<int, int>();
                Matrix4x4[] poses = mesh.bindposes;
                float inset = Dev.Get("eyes.inset", 0.1f);
                for (int s = 0; s < mesh.subMeshCount && s < tris.Length; s++)
                {
                    int[] idx = mesh.GetTriangles(s);
                    for (int i = 0; i + 2 < idx.Length; i += 3)
                    {
                        // i / 3 is the triangle's index within submesh s, matching how the mask is
                        // indexed in Find.
                        if (!tris[s][i / 3]) continue;
                        for (int c = 0; c < 3; c++)
                        {
                            int vi = idx[i + c];
                            int p;
                            if (!point.TryGetValue(vi, out p))
                            {
                                // Each vertex is assigned to the socket whose centre is nearest by
                                // squared distance.
                                Socket so = list[0];
                                float bd = float.MaxValue;
                                foreach (Socket o in list)
                                {
                                    float d = (verts[vi] - o.Centre).sqrMagnitude;
                                    if (d < bd) { bd = d; so = o; }
                                }
                                Vector3 rel = verts[vi] - so.Centre;
                                // across is the part of the vertex's offset that lies
                                // perpendicular to the socket's opening direction. The vertex is
                                // moved towards the socket axis by the smaller of reach and half
                                // that distance. With inset 0.1 and Radius 0.02, reach is 0.002: a
                                // vertex 0.003 off the axis moves 0.0015, while one 0.01 off moves
                                // 0.002.
                                Vector3 across = rel - so.Out * Vector3.Dot(rel, so.Out);
                                float reach = inset * so.Radius;
                                // A vertex lying on the axis is left in place, which avoids
                                // normalising a zero vector.
                                Vector3 pos = verts[vi] - (across.sqrMagnitude > 1e-12f
                                    ? across.normalized * Mathf.Min(reach, across.magnitude * 0.5f)
                                    : Vector3.zero);
                                p = v.Count;
                                v.Add(pos);
                                // Bone weights are copied only when the mesh has one per vertex;
                                // otherwise an empty BoneWeight is used.
                                w.Add((bw != null && bw.Length == verts.Length) ? bw[vi] : new BoneWeight());
                                point[vi] = p;
                            }
                            t.Add(p);
                        }
                    }
                }
                sub = new Mesh();
                sub.name = mesh.name + "_eyeLining";
                sub.SetVertices(v);
                sub.boneWeights = w.ToArray();
                // Reusing the helmet's bindposes keeps the copied bone indices valid against the
                // bones array assigned to the lining renderer below.
                sub.bindposes = poses;
                // All selected triangles go into a single submesh, drawn with the one glow
                // material.
                sub.SetTriangles(t, 0);
                // Normals are rebuilt from the moved positions rather than copied from the helmet.
                sub.RecalculateNormals();
                sub.RecalculateBounds();
                LiningCache[mesh] = sub;
                Plugin.Log.LogInfo("Skull eyes: " + mesh.name + ": " + (t.Count / 3) + " socket wall triangles drawn in the glow, " + (inset * 100f).ToString("0") + " % of the opening's radius in from the bone.");
            }
            if (sub == null)
            {
                return;
            }
            // The lining child is found by name, so repeated Setup calls reuse one renderer.
            Transform ltrans = smr.transform.Find(LiningName);
            if (ltrans == null)
            {
                GameObject lg = new GameObject(LiningName);
                lg.transform.SetParent(smr.transform, false);
                ltrans = lg.transform;
            }
            SkinnedMeshRenderer lsmr = ltrans.GetComponent<SkinnedMeshRenderer>();
            if (lsmr == null)
            {
                lsmr = ltrans.gameObject.AddComponent<SkinnedMeshRenderer>();
            }
            lsmr.sharedMesh = sub;
            // Sharing the helmet's bones and root bone makes the lining deform with the same
            // animation as the skull.
            lsmr.bones = smr.bones;
            lsmr.rootBone = smr.rootBone;
            lsmr.sharedMaterial = Mat();
            // Keep skinning the lining even when its bounds are off screen
            lsmr.updateWhenOffscreen = true;
            lsmr.shadowCastingMode = ShadowCastingMode.Off;
            lsmr.receiveShadows = false;
        }

        /// <summary>
        /// Finds the two sockets among the triangles the UV mask marks as eye sockets: the points
        /// are split in two along the axis of largest spread, and each half gives a centre, a
        /// radius, the bone most of its vertices follow and the direction it opens towards.
        /// </summary>
        private static List<Socket> Find(Mesh mesh)
        {
            int cov;
            bool[][] eye = UvParts.TriMask(mesh, "neyes", out cov);
            if (eye == null || cov < 10)
            {
                Plugin.Log.LogInfo("Skull eyes: " + mesh.name + ": only " + cov + " socket triangles found; no eyes.");
                return null;
            }
            Vector3[] verts = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            List<Vector3> p = new List<Vector3>();
            List<int> pb = new List<int>();
            // Every corner of every flagged triangle is added, so a vertex shared by several
            // flagged triangles counts several times in the means and spreads below.
            for (int s = 0; s < mesh.subMeshCount && s < eye.Length; s++)
            {
                int[] idx = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    if (!eye[s][i / 3]) continue;
                    for (int c = 0; c < 3; c++)
                    {
                        p.Add(verts[idx[i + c]]);
                        // Only each vertex's first bone index votes for the socket's bone.
                        pb.Add(bw != null && bw.Length == verts.Length ? bw[idx[i + c]].boneIndex0 : 0);
                    }
                }
            }
            Vector3 mean = Vector3.zero;
            foreach (Vector3 z in p) mean += z;
            mean /= p.Count;
            Vector3 dir = Vector3.right;
            float best = -1;
            // Only the three mesh axes are tried. The one with the largest summed squared offset
            // from the mean is taken as the line along which the two sockets lie apart.
            foreach (Vector3 d in new[] { Vector3.right, Vector3.up, Vector3.forward })
            {
                float spread = 0;
                foreach (Vector3 z in p)
                {
                    float t = Vector3.Dot(z - mean, d);
                    spread += t * t;
                }
                if (spread > best)
                {
                    best = spread;
                    dir = d;
                }
            }
            List<Socket> sockets = new List<Socket>();
            // Side -1 becomes socket A. Mathf.Sign returns 1 for zero, so a point exactly on the
            // dividing plane joins side 1.
            foreach (int side in new[] { -1, 1 })
            {
                Vector3 sum = Vector3.zero;
                int n = 0;
                Dictionary<int, int> count = new Dictionary<int, int>();
                for (int i = 0; i < p.Count; i++)
                {
                    if (Mathf.Sign(Vector3.Dot(p[i] - mean, dir)) != side) continue;
                    sum += p[i];
                    n++;
                    int k; count.TryGetValue(pb[i], out k); count[pb[i]] = k + 1;
                }
                // If every point lies on one side, that empty side is skipped and only one socket
                // results.
                if (n == 0) continue;
                sum /= n;
                // The socket's size, from the same vertices
                float rsum = 0;
                int rn = 0;
                for (int i = 0; i < p.Count; i++)
                {
                    if (Mathf.Sign(Vector3.Dot(p[i] - mean, dir)) != side) continue;
                    rsum += (p[i] - sum).magnitude;
                    rn++;
                }
                // rsum becomes the mean distance of this half's points from their centroid sum.
                rsum /= Mathf.Max(1, rn);
                // The bone that wins the most vertices is the socket's own
                int bone = 0, bestCount = -1;
                foreach (KeyValuePair<int, int> kv in count)
                {
                    if (kv.Value > bestCount) { bestCount = kv.Value; bone = kv.Key; }
                }
                Vector3 dir2 = sum - mean;
                dir2 -= Vector3.Dot(dir2, dir) * dir * 0;
                dir2 = dir2.sqrMagnitude > 1e-10f ? dir2.normalized : dir * side;
                // The socket's axis is its direction of least spread, found by power iteration
                // on the trace minus the covariance; the centre and radius can then be taken
                // from the 30 % of points furthest along that axis
                float[,] co = new float[3, 3];
                for (int i = 0; i < p.Count; i++)
                {
                    if (Mathf.Sign(Vector3.Dot(p[i] - mean, dir)) != side) continue;
                    Vector3 d = p[i] - sum;
                    for (int a2 = 0; a2 < 3; a2++)
                        for (int b2 = 0; b2 < 3; b2++)
                            co[a2, b2] += d[a2] * d[b2];
                }
                // The matrix tr·I − C has the same eigenvectors as the covariance C, but with the
                // order of their eigenvalues reversed. Repeatedly applying it therefore converges
                // on C's direction of least spread, which is the normal of a roughly flat ring of
                // socket points.
                float tr = co[0, 0] + co[1, 1] + co[2, 2];
                Vector3 axis = dir2;
                for (int it = 0; it < 60; it++)
                {
                    Vector3 nx = tr * axis - new Vector3(co[0, 0] * axis.x + co[0, 1] * axis.y + co[0, 2] * axis.z,
                        co[1, 0] * axis.x + co[1, 1] * axis.y + co[1, 2] * axis.z,
                        co[2, 0] * axis.x + co[2, 1] * axis.y + co[2, 2] * axis.z);
                    if (nx.sqrMagnitude < 1e-20f) break;
                    axis = nx.normalized;
                }
                // The axis is flipped to point the same way as dir2. If it then lies more than
                // about 72 degrees from dir2 (dot below 0.3), dir2 is used instead.
                if (Vector3.Dot(axis, dir2) < 0) axis = -axis;
                if (Vector3.Dot(axis, dir2) < 0.3f) axis = dir2;
                List<float> height = new List<float>();
                for (int i = 0; i < p.Count; i++)
                {
                    if (Mathf.Sign(Vector3.Dot(p[i] - mean, dir)) != side) continue;
                    height.Add(Vector3.Dot(p[i] - sum, axis));
                }
                height.Sort();
                // cut is the height at the 70 % position. With 100 heights it is height[70], which
                // keeps the roughly 30 points at or above it, the ones nearest the opening.
                float cut = height.Count > 0 ? height[(int)(height.Count * 0.7f)] : 0f;
                Vector3 centroid = Vector3.zero;
                int cn = 0;
                for (int i = 0; i < p.Count; i++)
                {
                    if (Mathf.Sign(Vector3.Dot(p[i] - mean, dir)) != side || Vector3.Dot(p[i] - sum, axis) < cut) continue;
                    centroid += p[i];
                    cn++;
                }
                // If no point passes the cut, the half's centroid is kept.
                if (cn > 0) centroid /= cn; else centroid = sum;
                List<float> reach = new List<float>();
                for (int i = 0; i < p.Count; i++)
                {
                    if (Mathf.Sign(Vector3.Dot(p[i] - mean, dir)) != side || Vector3.Dot(p[i] - sum, axis) < cut) continue;
                    Vector3 r2 = p[i] - centroid;
                    // Removing the component along the axis leaves each rim point's radial
                    // distance from the rim centre.
                    r2 -= axis * Vector3.Dot(r2, axis);
                    reach.Add(r2.magnitude);
                }
                reach.Sort();
                // disc is the median radial distance; with no rim points it falls back to three
                // quarters of the mean reach.
                float disc = reach.Count > 0 ? reach[reach.Count / 2] : rsum * 0.75f;
                // When "eyes.rim" is positive (the default), the rim centre, axis and radius
                // replace the whole-half estimates. rsum is set to disc / 0.75 so that the stored
                // Radius, rsum * 0.75, equals disc exactly; for example, disc 0.015 gives rsum
                // 0.02 and Radius 0.015.
                if (Dev.Get("eyes.rim", 1f) > 0)
                {
                    sum = centroid;
                    dir2 = axis;
                    rsum = disc / 0.75f;
                }
                sockets.Add(new Socket { Centre = sum, Radius = rsum * 0.75f, Bone = bone, Out = dir2 });
                Plugin.Log.LogInfo("Skull eyes: socket " + (side < 0 ? "A" : "B") + ": centre " + sum.ToString("F4") + ", mean reach " + rsum.ToString("F4") + ", opens towards " + dir2.ToString("F2") + ".");
            }
            Plugin.Log.LogInfo("Skull eyes: " + mesh.name + ": " + sockets.Count + " glowing eyes in the skull's sockets (" + cov + " socket triangles).");
            return sockets;
        }

        /// <summary>
        /// Builds the shared glow material on first call and returns the same instance afterwards,
        /// so every eye and lining share one material.
        /// </summary>
        private static Material Mat()
        {
            if (_mat != null)
            {
                return _mat;
            }
            // Shader.Find returns null for a shader that is not found, so each ?? moves on to the
            // next candidate.
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            _mat = new Material(sh);
            _mat.name = "ArmorSetNorseEyeGlow";
            // Colour components above 1 make the glow brighter than plain white where the renderer
            // keeps values above 1.
            Color col = new Color(0.7f, 1.8f, 3.4f, 1f);
            if (_mat.HasProperty("_Color"))
            {
                _mat.SetColor("_Color", col);
            }
            if (_mat.HasProperty("_EmissionColor"))
            {
                _mat.EnableKeyword("_EMISSION");
                _mat.SetColor("_EmissionColor", col);
            }
            // Queue 2450 is Unity's AlphaTest queue, which draws after the default opaque geometry
            // at 2000.
            _mat.renderQueue = 2450;
            Plugin.Log.LogInfo("Skull eyes: glow drawn with the shader " + (sh != null ? sh.name : "none") + ".");
            return _mat;
        }

        /// <summary>
        /// Borrows the built-in sphere mesh from a temporary primitive and caches it; the primitive
        /// and its collider are then destroyed and only the shared mesh is kept.
        /// </summary>
        private static Mesh Orb()
        {
            if (_orb != null)
            {
                return _orb;
            }
            GameObject prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _orb = prim.GetComponent<MeshFilter>().sharedMesh;
            Collider c = prim.GetComponent<Collider>();
            if (c != null)
            {
                UnityEngine.Object.Destroy(c);
            }
            UnityEngine.Object.Destroy(prim);
            return _orb;
        }
    }

    /// <summary>
    /// Keeps one eye on its bone as it animates, facing the socket's opening and flattened
    /// along it.
    /// </summary>
    public class NorseEyeFollow : MonoBehaviour
    {
        /// <summary>
        /// Bone is the transform followed, and Local is the eye's position in that bone's space.
        /// Out is the opening direction, also in the bone's space, and Flat scales the eye along
        /// it.
        /// </summary>
        public Transform Bone;
        public Vector3 Local;
        public float Size = 0.03f;
        public Vector3 Out = Vector3.forward;
        public float Flat = 1f;

        public void LateUpdate()
        {
            if (Bone == null)
            {
                return;
            }
            transform.position = Bone.TransformPoint(Local);
            // The eye's local forward axis is turned onto Out, so the z scale below flattens the
            // sphere along the socket's opening.
            transform.rotation = Bone.rotation * Quaternion.FromToRotation(Vector3.forward, Out);
            // The size follows the bone's scale; the parent's scale is divided out of the
            // local scale
            Vector3 ls = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            float sx = Bone.lossyScale.x;
            // Only the x components of the two scales are used. For example, Size 0.03 with bone
            // scale 1 and parent scale 0.5 gives a local scale of 0.06, which is 0.03 in the
            // world. With Flat 0.45, the depth along Out is 0.027 locally, or about 0.0135 in the
            // world.
            float k = Size * sx / Mathf.Max(1e-5f, Mathf.Abs(ls.x));
            transform.localScale = new Vector3(k, k, k * Flat);
        }
    }
}
