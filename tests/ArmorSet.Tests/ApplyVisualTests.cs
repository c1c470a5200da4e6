/*
 * The placeholder art reaches the items: ApplyVisual puts the bundle's model, textures and icon on
 * the cloned item prefab, and a helmet gets its ground model with a collider.
 */
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class ApplyVisualTests
    {
        [Fact]
        public void HelmetPrefabCarriesTheBundleModelTexturesIconAndGroundModel()
        {
            Boot.Ensure();
            GameObject prefab = ObjectDB.instance.GetItemPrefab("HelmetMirewarden");
            Transform attach = prefab.transform.Find("attach");
            Assert.NotNull(attach);
            SkinnedMeshRenderer smr = attach.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Assert.Equal("MirewardenHelm", smr.sharedMesh.name);
            Material m = smr.sharedMaterial;
            Assert.Equal("Custom/Creature", m.shader.name);
            Assert.Equal("MirewardenHelm_d", m.mainTexture.name);
            Assert.Equal("MirewardenHelm_n", m.GetTexture("_BumpMap").name);
            Assert.Equal("HelmetMirewarden_icon", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name);
            Transform ground = prefab.transform.Find("ArmorSetGroundModel");
            Assert.NotNull(ground);
            Assert.NotNull(ground.GetComponent<BoxCollider>());
            Assert.Same(smr.sharedMesh, ground.GetComponent<MeshFilter>().sharedMesh);
        }
    }
}
