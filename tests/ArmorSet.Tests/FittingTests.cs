/*
 * Armor fitting on equip: every piece goes through the AttachArmor / AttachItem pipeline without
 * an error, the stages log their work, and the worn mesh is the fitted copy, not the bundle's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class FittingTests
    {
        [Fact]
        public void EveryPieceIsFittedWithoutErrorAndWornAsAFittedCopy()
        {
            Player p = Boot.Ensure();
            var lines = new List<LogEventArgs>();
            System.EventHandler<LogEventArgs> keep = (s, e) => lines.Add(e);
            Plugin.Log.LogEvent += keep;
            // A piece is remapped and reported once per process; forgotten here, so the stages run
            // and log in this test whichever tests wore the pieces before.
            foreach (string f in new[] { "Cache", "Reported" })
            {
                object done = typeof(ArmorBoneRemap).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                done.GetType().GetMethod("Clear").Invoke(done, null);
            }
            try
            {
                foreach (string id in PluginTests.PieceIds)
                {
                    Assert.Equal("equipped " + id, Boot.Do("equip " + id));
                    if (id != "ArmorNorseBoneChest") continue;
                    // The worn chest is the fitted copy, moved off the bundle's shape by the stages.
                    var vis = p.GetComponent<VisEquipment>();
                    SkinnedMeshRenderer worn = vis.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.sharedMesh != null && r.sharedMesh.name.StartsWith("NorseBoneChest_onPlayer"));
                    Mesh bundle = ObjectDB.instance.GetItemPrefab(id).transform.Find("attach_skin").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh;
                    Assert.NotEqual(bundle.vertices, worn.sharedMesh.vertices.Take(bundle.vertexCount).ToArray());
                }
                Boot.Frames(10);
            }
            finally
            {
                Plugin.Log.LogEvent -= keep;
                foreach (string id in PluginTests.PieceIds) Boot.Do("unequip " + id);
            }
            Assert.DoesNotContain(lines, e => (e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0);
            foreach (string stage in new[] { "Remapped ", "Worn ", "Cape physics: " })
                Assert.True(lines.Any(e => e.Data.ToString().StartsWith(stage)), stage + " not logged");
        }

        [Fact]
        public void GlodvardCollarHoldAloneIsWrittenToTheMesh()
        {
            Boot.Ensure();
            var root = new GameObject("glodvard rig");
            try
            {
                // Arms 30 cm out from the neck line, so only the collar hold reaches the chest front.
                Transform hips = Rig.Hips(root);
                Transform spine = Rig.Bone("Spine2", hips, new Vector3(0f, 0.4f, 0f));
                var bones = new[] { hips, spine, Rig.Bone("Neck", spine, new Vector3(0f, 0.298f, 0f)),
                    Rig.Bone("LeftArm", spine, new Vector3(-0.3f, 0.15f, 0f)), Rig.Bone("RightArm", spine, new Vector3(0.3f, 0.15f, 0f)) };
                var v = new List<Vector3> { new Vector3(0f, 1.5f, 0.1f), new Vector3(0.02f, 1.5f, 0.1f), new Vector3(0f, 1.52f, 0.1f) };
                var w = new List<BoneWeight> { Rig.On(3, 0.5f, 1, 0.5f), Rig.On(3, 0.5f, 1, 0.5f), Rig.On(3, 0.5f, 1, 0.5f) };
                Mesh mesh = Rig.Build("GlodvardChest_test", v, new List<int> { 0, 1, 2 }, w);
                ArmFit.Apply(Rig.Wear(root, bones, mesh));
                // The chest front near the middle gives its arm weight to the chest.
                Assert.All(mesh.boneWeights, b => Assert.Equal(1f, b.boneIndex0 == 1 ? b.weight0 : b.weight1, 3));
            }
            finally { Object.Destroy(root); }
        }

        [Fact]
        public void PiecesAreWarmedUpForEveryPlayerWithoutTheDeveloperFolder()
        {
            Boot.Ensure();
            // As for a player without the developer folder; the spawn warm-up is made to run again, from scratch.
            FieldInfo dev = typeof(Plugin).GetField("_devFolder", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo forPlayer = typeof(EquipWarm).GetField("_for", BindingFlags.NonPublic | BindingFlags.Static);
            object was = dev.GetValue(null);
            var lines = new List<string>();
            System.EventHandler<LogEventArgs> keep = (s, e) => lines.Add(e.Data.ToString());
            Plugin.Log.LogEvent += keep;
            try
            {
                dev.SetValue(null, false);
                forPlayer.SetValue(null, null);
                ((HashSet<int>)typeof(EquipWarm).GetField("Warmed", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
                Boot.Frames(200);
            }
            finally
            {
                Plugin.Log.LogEvent -= keep;
                dev.SetValue(null, was);
            }
            Assert.Contains(lines, l => l.StartsWith("Equip warm-up: "));
        }
    }
}
