using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class CollarTuckTests
    {
        // The player's skeleton at rest, hips to neck 0.698 so that one body unit is one metre:
        // 0 Hips, 1 Spine, 2 Neck, 3 Head, 4-6 left thigh, shin, foot, 7-9 the right ones.
        private static Transform[] Skeleton(GameObject root)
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

        private static SkinnedMeshRenderer Wear(GameObject root, Transform[] bones, Mesh mesh)
        {
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            return smr;
        }

        private static BoneWeight On(int bone, float w = 1f, int other = 0, float wo = 0f) =>
            new BoneWeight { boneIndex0 = bone, weight0 = w, boneIndex1 = other, weight1 = wo };

        // A collar flaring 15 cm from the neck's axis has its open top rim drawn in; its hem, far
        // below the neck, stays where it was.
        [Fact]
        public void FlaringCollarRimIsTuckedIn()
        {
            Boot.Ensure();
            var root = new GameObject("CollarTuckTestRig");
            Transform[] bones = Skeleton(root);
            var v = new List<Vector3>();
            var t = new List<int>();
            var w = new List<BoneWeight>();
            // A tube round the neck axis: rows at 5 cm above the neck joint, 10 and 30 cm below.
            float[] heights = { 1.748f, 1.598f, 1.398f };
            const int seg = 16;
            foreach (float y in heights)
                for (int k = 0; k < seg; k++)
                {
                    float a = 2f * Mathf.PI * k / seg;
                    v.Add(new Vector3(0.15f * Mathf.Cos(a), y, 0.15f * Mathf.Sin(a)));
                    w.Add(On(1));
                }
            for (int r = 0; r < 2; r++)
                for (int k = 0; k < seg; k++)
                {
                    int a = r * seg + k, b = r * seg + (k + 1) % seg;
                    t.AddRange(new[] { a, b, b + seg, a, b + seg, a + seg });
                }
            var mesh = new Mesh { name = "CollarTuckTestChest" };
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.boneWeights = w.ToArray();
            var smr = Wear(root, bones, mesh);

            CollarTuck.Apply(smr);
            Vector3[] after = mesh.vertices;
            Assert.Equal(v.Count, after.Length);
            float Radius(Vector3 p) => new Vector2(p.x, p.z).magnitude;
            // 10 cm reach plus half the 5 cm it stood beyond.
            for (int k = 0; k < seg; k++) Assert.Equal(0.125f, Radius(after[k]), 3);
            for (int k = seg; k < 3 * seg; k++) Assert.Equal(v[k], after[k]);
            Object.Destroy(root);
        }
    }
}
