using System.Collections.Generic;
using System.Reflection;
using ArmorSet;
using MagicaCloth2;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class RibCapeTests
    {
        // A wing cloak hanging down the back, skinned to Spine2, is rigged on five strips of four
        // links under Hips: the renderer gets the RibCapeSim with the strips' joints, one bone per
        // bind pose, a copy that still sits where the cloak was, and cloth attributes for that copy
        // alone (top rows and ribs fixed, the hide between them free).
        [Fact]
        public void SetupRigsTheCloakOnFiveRibs()
        {
            Boot.Ensure();
            var root = new GameObject("RibCapeTestRig");
            Transform hips = Hips(root);
            Transform spine1 = Bone("Spine1", hips, new Vector3(0f, 0.2f, 0f));
            Transform spine2 = Bone("Spine2", spine1, new Vector3(0f, 0.2f, 0f));
            Transform neck = Bone("Neck", spine2, new Vector3(0f, 0.15f, 0f));
            Transform shL = Bone("LeftShoulder", spine2, new Vector3(-0.08f, 0.1f, 0f));
            Transform shR = Bone("RightShoulder", spine2, new Vector3(0.08f, 0.1f, 0f));
            Transform[] bones = { hips, spine1, spine2, neck, shL, shR };

            // A 9-row, 11-column sheet behind the back (the wearer faces +Z), from 5 cm below the
            // neck down to the knees.
            var v = new List<Vector3>();
            for (int y = 0; y < 9; y++)
                for (int x = 0; x < 11; x++)
                    v.Add(new Vector3(-0.25f + 0.05f * x, 1.5f - 0.1f * y, -0.15f));
            var tris = new List<int>();
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 10; x++)
                {
                    int a = y * 11 + x;
                    tris.AddRange(new[] { a, a + 11, a + 1, a + 1, a + 11, a + 12 });
                }
            var src = new Mesh { name = "FellwalkerCape_onPlayer" };
            src.vertices = v.ToArray();
            src.triangles = tris.ToArray();
            var w = new BoneWeight[v.Count];
            for (int i = 0; i < w.Length; i++) w[i] = On(2);
            src.boneWeights = w;
            var smr = Wear(root, bones, src);

            RibCape.Setup(smr);

            var sim = smr.GetComponent<RibCapeSim>();
            Assert.NotNull(sim);
            Assert.Same(hips, sim.Anchor);
            Mesh rig = smr.sharedMesh;
            Assert.NotSame(src, rig);
            Assert.Equal(src.vertexCount, rig.vertexCount);
            Assert.Equal(bones.Length + RibCape.Strips * RibCape.Links, rig.bindposes.Length);
            Assert.Equal(rig.bindposes.Length, smr.bones.Length);
            for (int b = 0; b < RibCape.Strips * RibCape.Links; b++)
            {
                Assert.Same(sim.Bone[b], smr.bones[bones.Length + b]);
                Assert.Same(hips, sim.Bone[b].parent);
            }

            // Joints run down each strip from a root row behind the shoulder blades; the strips
            // are ordered along LatL, and OutL points away from the back.
            for (int h = 0; h < RibCape.Strips; h++)
            {
                Assert.Equal(1.4f, hips.TransformPoint(sim.D.JointL[h, 0]).y, 2);
                for (int k = 0; k < RibCape.Links; k++)
                    Assert.True(hips.TransformPoint(sim.D.JointL[h, k + 1]).y < hips.TransformPoint(sim.D.JointL[h, k]).y - 0.1f);
                if (h > 0) Assert.True(Vector3.Dot(sim.D.JointL[h, 2] - sim.D.JointL[h - 1, 2], sim.D.LatL) > 0.05f);
            }
            Assert.True(hips.TransformDirection(sim.D.OutL).z < -0.9f);
            Assert.True(rig.boneWeights[v.Count - 6].boneIndex0 >= bones.Length, "the hem rides a rib bone");

            // At rest the rib bones are the Hips pose, so the rigged cloak sits where it was.
            var baked = new Mesh();
            smr.BakeMesh(baked);
            for (int i = 0; i < v.Count; i++)
                Assert.True((baked.vertices[i] - v[i]).magnitude < 1e-4f, "vertex " + i + " moved to " + baked.vertices[i]);

            VertexAttribute[] attrs = RibCape.AttrsFor(rig);
            Assert.NotNull(attrs);
            Assert.Null(RibCape.AttrsFor(src));
            Assert.Equal(v.Count, attrs.Length);
            int free = 0;
            for (int i = 0; i < attrs.Length; i++)
            {
                if (i < 22) Assert.True(attrs[i].IsFixed(), "top row vertex " + i + " is fixed");
                if (attrs[i].IsMove()) free++;
            }
            Assert.InRange(free, 40, 77);

            // Upright, the torso tube keeps its narrow radius: a strip point 0.2 m behind the
            // chest axis is left where it is.
            MethodInfo outOfBody = typeof(RibCapeSim).GetMethod("OutOfBody", BindingFlags.Instance | BindingFlags.NonPublic);
            Vector3 back = (spine1.position + spine2.position) * 0.5f + new Vector3(0f, 0f, -0.2f);
            Assert.Equal(back, (Vector3)outOfBody.Invoke(sim, new object[] { back, -Vector3.forward, back, 1f }));
            Object.Destroy(root);
        }
    }
}
