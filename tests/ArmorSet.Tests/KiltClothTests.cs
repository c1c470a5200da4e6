using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class KiltClothTests
    {
        // With "Kilt cloth physics (experimental)" on, the Norse kilt's front flap between the
        // thighs moves onto a child renderer with a Cloth; its CapeClothSetup pins the flap at the
        // hips with the kilt's values, and a negative kilt value falls back to the cape's.
        [Fact]
        public void NorseKiltGetsItsFlapAsCloth()
        {
            Player player = Boot.Ensure();
            var vis = player.GetComponent<VisEquipment>();
            var root = new GameObject("KiltClothTestRig");
            Transform hips = Hips(root);
            Transform spine = Bone("Spine", hips, new Vector3(0f, 0.2f, 0f));
            Transform neck = Bone("Neck", spine, new Vector3(0f, 0.35f, 0f));
            Transform[] bones = Legs(hips, spine, neck);

            // A kilt: a ring of 16 columns, radius 0.2, from the Hips down 40 cm, on Hips. The
            // wearer faces +Z; the flap is the two front quads of each row.
            Mesh src = Ring("NorseBoneLegs_onPlayer");
            var smr = Wear(root, bones, src);

            bool wasOn = Plugin.KiltClothEnabled;
            float ramp = Plugin.KiltRampLength;
            try
            {
                Plugin.KiltClothEnabled = true;
                Plugin.KiltRampLength = -1f;
                KiltCloth.Setup(smr, vis);

                Transform child = smr.transform.Find("ArmorSetKiltClothPart");
                Assert.NotNull(child);
                var part = child.GetComponent<SkinnedMeshRenderer>();
                var cloth = child.GetComponent<Cloth>();
                var setup = child.GetComponent<CapeClothSetup>();
                Assert.NotNull(cloth);
                Assert.NotNull(setup);
                Assert.Same(cloth, setup.Cloth);
                Assert.Equal("Hips", setup.PinBone);
                Assert.Equal(setup.ColliderCount, cloth.capsuleColliders.Length);
                Assert.True(setup.ColliderCount > 0);
                // Four rows of the two front quads go to the flap; the kilt keeps the rest.
                Assert.Equal(16 * 3, part.sharedMesh.triangles.Length);
                Assert.Equal(src.triangles.Length - 16 * 3, smr.sharedMesh.triangles.Length);
                Assert.Equal(src.vertexCount, smr.sharedMesh.vertexCount);

                Boot.Frames(5);
                Assert.Equal(Plugin.KiltPinnedDepth, setup.PinnedDepth);
                Assert.Equal(Plugin.KiltSwing, setup.Swing);
                Assert.Equal(Plugin.CapeRampLength, setup.RampLength);
                // The row at the Hips is pinned, the hem may swing.
                Vector3[] cv = cloth.vertices;
                ClothSkinningCoefficient[] co = cloth.coefficients;
                Assert.Equal(cv.Length, co.Length);
                for (int i = 0; i < cv.Length; i++)
                {
                    float y = child.TransformPoint(cv[i]).y;
                    if (y > 0.99f) Assert.Equal(0f, co[i].maxDistance);
                    if (y < 0.61f) Assert.True(co[i].maxDistance > 0.02f, "hem vertex " + i + " swings " + co[i].maxDistance);
                }
            }
            finally
            {
                Plugin.KiltClothEnabled = wasOn;
                Plugin.KiltRampLength = ramp;
                Object.Destroy(root);
            }
        }
    }
}
