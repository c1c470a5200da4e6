using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ArmorSet.Tests
{
    // Hand-built skeletons and skinned meshes the fitting tests share.
    public static class Rig
    {
        // The player's skeleton at rest, hips to neck 0.698 so that one body unit is one metre:
        // 0 Hips, 1 Spine, 2 Neck, 3 Head, 4-6 left thigh, shin, foot, 7-9 the right ones.
        public static Transform[] Skeleton(GameObject root)
        {
            Transform Make(string n, Transform parent, Vector3 world)
            {
                var t = new GameObject(n).transform;
                t.SetParent(parent, false);
                t.position = world;
                return t;
            }
            Transform hips = Make("Hips", root.transform, new Vector3(0f, 1f, 0f));
            Transform spine = Make("Spine", hips, new Vector3(0f, 1.15f, 0f));
            Transform neck = Make("Neck", spine, new Vector3(0f, 1.698f, 0f));
            Transform head = Make("Head", neck, new Vector3(0f, 1.8f, 0f));
            Transform upL = Make("LeftUpLeg", hips, new Vector3(-0.1f, 0.95f, 0f));
            Transform legL = Make("LeftLeg", upL, new Vector3(-0.1f, 0.52f, 0f));
            Transform footL = Make("LeftFoot", legL, new Vector3(-0.1f, 0.1f, 0f));
            Transform upR = Make("RightUpLeg", hips, new Vector3(0.1f, 0.95f, 0f));
            Transform legR = Make("RightLeg", upR, new Vector3(0.1f, 0.52f, 0f));
            Transform footR = Make("RightFoot", legR, new Vector3(0.1f, 0.1f, 0f));
            return new[] { hips, spine, neck, head, upL, legL, footL, upR, legR, footR };
        }

        // A bone at a local position under its parent.
        public static Transform Bone(string n, Transform parent, Vector3 local)
        {
            var t = new GameObject(n).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        // Hips 1 m up under the rig's root.
        public static Transform Hips(GameObject root) => Bone("Hips", root.transform, new Vector3(0f, 1f, 0f));

        // Two legs under Hips, thighs 5 cm below and 10 cm to the side of it, knees 43 cm lower.
        // Returns Hips, then the given bones, then LeftUpLeg, LeftLeg, RightUpLeg, RightLeg.
        public static Transform[] Legs(Transform hips, params Transform[] upper)
        {
            Transform upL = Bone("LeftUpLeg", hips, new Vector3(-0.1f, -0.05f, 0f));
            Transform legL = Bone("LeftLeg", upL, new Vector3(0f, -0.43f, 0f));
            Transform upR = Bone("RightUpLeg", hips, new Vector3(0.1f, -0.05f, 0f));
            Transform legR = Bone("RightLeg", upR, new Vector3(0f, -0.43f, 0f));
            var bones = new List<Transform> { hips };
            bones.AddRange(upper);
            bones.AddRange(new[] { upL, legL, upR, legR });
            return bones.ToArray();
        }

        // Bind poses at the bones' rest.
        public static void BindPoses(Mesh mesh, Transform[] bones)
        {
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;
        }

        // The mesh skinned at the bones' rest on a new renderer of the object.
        public static SkinnedMeshRenderer Wear(GameObject root, Transform[] bones, Mesh mesh)
        {
            BindPoses(mesh, bones);
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            return smr;
        }

        // A mesh of the listed vertices, triangles and weights.
        public static Mesh Build(string name, List<Vector3> v, List<int> t, List<BoneWeight> w)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.boneWeights = w.ToArray();
            return mesh;
        }

        // UvParts' cache of decoded triangle lists. The placeholder lists are all empty, so each
        // caches under the empty list's length and hash.
        public static Dictionary<string, HashSet<ulong>> TriangleLists =>
            (Dictionary<string, HashSet<ulong>>)typeof(UvParts).GetField("SetsT", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        public static readonly string EmptyList = "".Length + ":" + "".GetHashCode();

        // The hash UvParts makes of a triangle: its three corner keys sorted, FNV-1a style.
        public static ulong TriangleHash(Vector2 a, Vector2 b, Vector2 c)
        {
            var k = new List<ulong> { (ulong)UvParts.Key(a), (ulong)UvParts.Key(b), (ulong)UvParts.Key(c) };
            k.Sort();
            ulong h = 1469598103934665603UL;
            foreach (ulong x in k) h = (h ^ x) * 1099511628211UL;
            return h;
        }

        public static BoneWeight On(int bone, float w = 1f, int other = 0, float wo = 0f) =>
            new BoneWeight { boneIndex0 = bone, weight0 = w, boneIndex1 = other, weight1 = wo };

        // A ring of 16 columns, radius 0.2, from 1 m (the Hips) down to 0.6 m in 10 cm rows, all on
        // bone 0; column c lies at angle c * 22.5 degrees from +Z towards +X.
        public static Mesh Ring(string name)
        {
            var v = new List<Vector3>();
            for (int y = 0; y < 5; y++)
                for (int c = 0; c < 16; c++)
                {
                    float a = c * Mathf.PI * 2f / 16f;
                    v.Add(new Vector3(0.2f * Mathf.Sin(a), 1f - 0.1f * y, 0.2f * Mathf.Cos(a)));
                }
            var tris = new List<int>();
            for (int y = 0; y < 4; y++)
                for (int c = 0; c < 16; c++)
                {
                    int a = y * 16 + c, b = y * 16 + (c + 1) % 16;
                    tris.AddRange(new[] { a, a + 16, b, b, a + 16, b + 16 });
                }
            var mesh = new Mesh { name = name };
            mesh.vertices = v.ToArray();
            mesh.triangles = tris.ToArray();
            var w = new BoneWeight[v.Count];
            for (int i = 0; i < w.Length; i++) w[i] = On(0);
            mesh.boneWeights = w;
            return mesh;
        }
    }
}
