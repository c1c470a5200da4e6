using System.Collections.Generic;
using ArmorSet;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class LegFitTests
    {
        // A fresh character from the player prefab, so no piece worn by another test is measured.
        private static (GameObject who, VisEquipment vis, SkinnedMeshRenderer body) Character()
        {
            Boot.Ensure();
            GameObject who = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"));
            VisEquipment vis = who.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = Traverse.Create(vis).Field("m_bodyModel").GetValue<SkinnedMeshRenderer>();
            return (who, vis, body);
        }

        private static int Index(Transform[] bones, string n) => System.Array.FindIndex(bones, b => b != null && b.name == n);

        private static Vector3 At(Matrix4x4[] bind, int b) => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);

        // Leg armour as rings round both thighs, at the given fraction of the thigh's length from
        // its axis, each ring on its thigh; and a ring round each hip on Hips.
        private static Mesh RingLegs(Transform[] bones, Matrix4x4[] bind, float girth)
        {
            var v = new List<Vector3>();
            var w = new List<BoneWeight>();
            int hips = Index(bones, "Hips");
            int spine = Index(bones, "Spine");
            Vector3 up = (At(bind, spine) - At(bind, hips)).normalized;
            foreach (string side in new[] { "Left", "Right" })
            {
                int a = Index(bones, side + "UpLeg"), b = Index(bones, side + "Leg");
                Vector3 J = At(bind, a), K = At(bind, b);
                float L = (K - J).magnitude;
                Vector3 d = (K - J) / L;
                Vector3 e1 = Vector3.Cross(d, Vector3.forward).normalized, e2 = Vector3.Cross(d, e1);
                for (int ring = 1; ring < 10; ring++)
                    for (int k = 0; k < 12; k++)
                    {
                        float ang = k * Mathf.PI / 6f;
                        v.Add(J + d * (L * ring / 10f) + (e1 * Mathf.Cos(ang) + e2 * Mathf.Sin(ang)) * (girth * L));
                        w.Add(new BoneWeight { boneIndex0 = a, weight0 = 1f });
                    }
                Vector3 f1 = Vector3.Cross(up, Vector3.forward).normalized, f2 = Vector3.Cross(up, f1);
                for (int ring = 0; ring < 3; ring++)
                    for (int k = 0; k < 12; k++)
                    {
                        float ang = k * Mathf.PI / 6f;
                        v.Add(J + up * (L * 0.1f * ring) + (f1 * Mathf.Cos(ang) + f2 * Mathf.Sin(ang)) * (girth * L));
                        w.Add(new BoneWeight { boneIndex0 = hips, weight0 = 1f });
                    }
            }
            var tris = new List<int>();
            for (int i = 0; i + 2 < v.Count; i += 3) tris.AddRange(new[] { i, i + 1, i + 2 });
            var m = new Mesh { name = "LegFitTestLegs" };
            m.vertices = v.ToArray();
            m.triangles = tris.ToArray();
            m.boneWeights = w.ToArray();
            m.bindposes = bind;
            return m;
        }

        private static SkinnedMeshRenderer WearLegs(GameObject who, SkinnedMeshRenderer body, float girth)
        {
            var go = new GameObject("LegFitTestLegs");
            go.transform.SetParent(who.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = RingLegs(body.bones, body.sharedMesh.bindposes, girth);
            smr.bones = body.bones;
            return smr;
        }

        // The fitted thigh capsule is as wide as the leg armour round the thigh plus the margin,
        // and Sync widens it when thicker legs are worn.
        [Fact]
        public void CapsuleRadiusFollowsLegGirth()
        {
            var (who, vis, body) = Character();
            try
            {
                SkinnedMeshRenderer legs = WearLegs(who, body, 0.4f);
                Transform[] bones = body.bones;
                Matrix4x4[] bind = body.sharedMesh.bindposes;
                List<ColliderComponent> caps = LegFit.Colliders(bones, bind, body.transform.localToWorldMatrix, "ThokufariChest_onPlayer_skirt");
                Assert.NotNull(caps);
                Assert.Equal(6, caps.Count);
                Transform upL = bones[Index(bones, "LeftUpLeg")];
                Transform holder = upL.Find("ArmorSetClothThigh0");
                Assert.NotNull(holder);
                Assert.NotNull(holder.GetComponent<CapBreathe>());
                float L = (At(bind, Index(bones, "LeftLeg")) - At(bind, Index(bones, "LeftUpLeg"))).magnitude
                    * ((Vector3)body.transform.localToWorldMatrix.GetColumn(0)).magnitude;
                float R(Transform h) => LegFit.CapGeom[h].y * Mathf.Abs(h.lossyScale.x);
                Assert.Equal(0.4f * L + 0.01f, R(holder), 3);

                legs.sharedMesh = RingLegs(bones, bind, 0.6f);
                LegFit.Sync(vis, "ThokufariChest");
                float live = (bones[Index(bones, "LeftLeg")].position - upL.position).magnitude;
                Assert.Equal(0.6f * live + 0.01f, R(holder), 3);
                Assert.Equal(R(holder), holder.GetComponent<MagicaCapsuleCollider>().GetSize().x * Mathf.Abs(holder.lossyScale.x), 4);
            }
            finally
            {
                Object.Destroy(who);
            }
        }

        // A free skirt vertex close to the left thigh's axis ends outside the fitted capsule; a
        // fixed one stays.
        [Fact]
        public void LoosenLiftsSkirtOutOfThigh()
        {
            var (who, vis, body) = Character();
            try
            {
                WearLegs(who, body, 0.4f);
                Transform[] bones = body.bones;
                Matrix4x4[] bind = body.sharedMesh.bindposes;
                Vector3 J = At(bind, Index(bones, "LeftUpLeg")), K = At(bind, Index(bones, "LeftLeg"));
                float L = (K - J).magnitude;
                Vector3 side = Vector3.Cross(K - J, Vector3.forward).normalized;
                Vector3 inside = J + (K - J) * 0.25f + side * (0.1f * L);
                var part = new Mesh { name = "ThokufariChest_onPlayer_skirt" };
                part.vertices = new[] { inside, inside, inside + (K - J) * 0.01f };
                part.triangles = new[] { 0, 1, 2 };
                part.bindposes = bind;
                Matrix4x4 l2w = body.transform.localToWorldMatrix;
                LegFit.Loosen(part, bones, l2w, "ThokufariChest_onPlayer", new[] { true, false, true });

                Vector3 p = part.vertices[0];
                float t = Vector3.Dot(p - J, (K - J) / L);
                float off = (p - (J + (K - J) / L * t)).magnitude;
                float scale = ((Vector3)l2w.GetColumn(0)).magnitude;
                Assert.True(off >= 0.4f * L + 0.01f / scale, "off the axis " + off + ", capsule " + (0.4f * L + 0.01f / scale));
                Assert.Equal(inside, part.vertices[1]);
            }
            finally
            {
                Object.Destroy(who);
            }
        }

        // A fringe vertex standing off a sleeve round the elbow is laid down to the sleeve plus
        // the margin.
        [Fact]
        public void FringeHoldLaysFringeOnSleeve()
        {
            var arm = new GameObject("LeftArm").transform;
            var fore = new GameObject("LeftForeArm").transform;
            fore.SetParent(arm, false);
            fore.localPosition = new Vector3(0.32f, 0f, 0f);
            Transform[] bones = { arm, fore };
            var v = new List<Vector3>();
            for (int ring = 0; ring <= 20; ring++)
                for (int k = 0; k < 8; k++)
                {
                    float ang = k * Mathf.PI / 4f;
                    v.Add(new Vector3(0.32f * (0.65f + 0.025f * ring), 0.05f * Mathf.Cos(ang), 0.05f * Mathf.Sin(ang)));
                }
            int fringe = v.Count;
            v.Add(new Vector3(0.32f * 0.9f, 0.09f, 0f));
            var mesh = new Mesh { name = "FringeTestChest" };
            mesh.vertices = v.ToArray();
            var w = new BoneWeight[v.Count];
            for (int i = 0; i < w.Length; i++) w[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            mesh.boneWeights = w;
            mesh.bindposes = new[] { arm.worldToLocalMatrix, fore.worldToLocalMatrix };

            Vector3[] pos = mesh.vertices;
            int held = LegFit.FringeHold(mesh, bones, pos, "LeftArm", "LeftForeArm", 0.65f, 1.15f, 0.012f, 0.12f);
            Assert.Equal(1, held);
            Assert.Equal(0.062f, new Vector2(pos[fringe].y, pos[fringe].z).magnitude, 4);
            Assert.Equal(0.32f * 0.9f, pos[fringe].x, 4);
            Object.Destroy(arm.gameObject);
        }
    }
}
