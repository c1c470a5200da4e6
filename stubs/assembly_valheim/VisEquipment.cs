// Stand-in for the game's VisEquipment: what a character shows it wears. The equip code names the
// worn items; every frame UpdateVisuals compares their hashes with what is shown and, on a change,
// destroys the old models and attaches the new ones: chest, legs and capes through AttachArmor (the
// item's skinned "attach_skin" children, put on the body's bones), helmets and hand items through
// AttachItem (the item's "attach" child under a joint).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MagicaCloth2;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    /// <summary>A body model: the skinned mesh and its base material.</summary>
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    /// <summary>The character's skinned body; armor is bound to its bones.</summary>
    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    /// <summary>The body's cloth colliders, which capes collide with.</summary>
    public List<ColliderComponent> m_clothColliders = new List<ColliderComponent>();

    private int m_modelIndex;
    private int m_currentModelIndex = -1;

    private string m_leftItem = "";
    private string m_rightItem = "";
    private string m_chestItem = "";
    private string m_legItem = "";
    private string m_helmetItem = "";
    private string m_shoulderItem = "";
    private int m_leftItemVariant;
    private int m_shoulderItemVariant;

    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;

    /// <summary>The body's bones by name.</summary>
    private Dictionary<string, Transform> m_boneMap = new Dictionary<string, Transform>();
    private Player m_playerComponent;

    private void Awake()
    {
        m_playerComponent = GetComponent<Player>();
        if (m_bodyModel != null)
            foreach (Transform bone in m_bodyModel.bones)
                if (bone != null) m_boneMap[bone.name] = bone;
    }

    private void Update()
    {
        UpdateVisuals();
    }

    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name ?? "";
        m_leftItemVariant = variant;
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
    }

    public void SetChestItem(string name)
    {
        m_chestItem = name ?? "";
    }

    public void SetLegItem(string name)
    {
        m_legItem = name ?? "";
    }

    public void SetHelmetItem(string name)
    {
        m_helmetItem = name ?? "";
    }

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name ?? "";
        m_shoulderItemVariant = variant;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        UpdateBaseModel();
        UpdateEquipmentVisuals();
    }

    // The body mesh follows the chosen model.
    private void UpdateBaseModel()
    {
        if (m_currentModelIndex == m_modelIndex || m_bodyModel == null || m_modelIndex >= m_models.Length) return;
        m_currentModelIndex = m_modelIndex;
        m_bodyModel.sharedMesh = m_models[m_modelIndex].m_mesh;
        if (m_models[m_modelIndex].m_baseMaterial != null) m_bodyModel.sharedMaterial = m_models[m_modelIndex].m_baseMaterial;
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    private void UpdateEquipmentVisuals()
    {
        int hash = Hash(m_helmetItem);
        if (hash != m_currentHelmetItemHash)
        {
            if (m_helmetItemInstance != null) Destroy(m_helmetItemInstance);
            m_helmetItemInstance = null;
            m_currentHelmetItemHash = hash;
            if (hash != 0) m_helmetItemInstance = AttachItem(hash, 0, m_helmet);
        }

        hash = Hash(m_chestItem);
        if (hash != m_currentChestItemHash)
        {
            DestroyAll(m_chestItemInstances);
            m_currentChestItemHash = hash;
            m_chestItemInstances = hash != 0 ? AttachArmor(hash) : null;
        }

        hash = Hash(m_legItem);
        if (hash != m_currentLegItemHash)
        {
            DestroyAll(m_legItemInstances);
            m_currentLegItemHash = hash;
            m_legItemInstances = hash != 0 ? AttachArmor(hash) : null;
        }

        hash = Hash(m_shoulderItem);
        if (hash != m_currentShoulderItemHash)
        {
            DestroyAll(m_shoulderItemInstances);
            m_currentShoulderItemHash = hash;
            m_shoulderItemInstances = hash != 0 ? AttachArmor(hash, m_shoulderItemVariant) : null;
        }

        hash = Hash(m_leftItem);
        if (hash != m_currentLeftItemHash)
        {
            if (m_leftItemInstance != null) Destroy(m_leftItemInstance);
            m_leftItemInstance = null;
            m_currentLeftItemHash = hash;
            if (hash != 0) m_leftItemInstance = AttachItem(hash, m_leftItemVariant, m_leftHand);
        }

        hash = Hash(m_rightItem);
        if (hash != m_currentRightItemHash)
        {
            if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
            m_rightItemInstance = null;
            m_currentRightItemHash = hash;
            if (hash != 0) m_rightItemInstance = AttachItem(hash, 0, m_rightHand);
        }
    }

    private static void DestroyAll(List<GameObject> instances)
    {
        if (instances == null) return;
        foreach (GameObject go in instances)
            if (go != null) Destroy(go);
    }

    /// <summary>
    /// Puts the item's skinned "attach_skin" children on the body: each copy sits beside the body
    /// renderer and its renderers are bound to the body's bones of the same names.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || m_bodyModel == null) return null;
        List<GameObject> made = new List<GameObject>();
        foreach (Transform child in prefab.transform)
        {
            if (!child.name.StartsWith("attach_skin", StringComparison.Ordinal)) continue;
            GameObject go = Instantiate(child.gameObject, m_bodyModel.transform.parent, false);
            go.SetActive(true);
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) BindToBody(smr);
            made.Add(go);
        }
        return made;
    }

    /// <summary>Puts a copy of the item's "attach" child under the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null) return null;
        Transform attach = prefab.transform.Find("attach");
        if (attach == null) return null;
        GameObject go = Instantiate(attach.gameObject, joint, false);
        go.SetActive(true);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) BindToBody(smr);
        return go;
    }

    // Each bone the piece was authored with is swapped for the body's bone of that name; a piece
    // whose bones the body does not know keeps the body's own bone list.
    private void BindToBody(SkinnedMeshRenderer smr)
    {
        Transform[] own = smr.bones;
        Transform[] bound = new Transform[own.Length];
        bool all = own.Length > 0;
        for (int i = 0; i < own.Length; i++)
        {
            if (own[i] != null && m_boneMap.TryGetValue(own[i].name, out Transform bone)) bound[i] = bone;
            else all = false;
        }
        smr.bones = all ? bound : m_bodyModel.bones;
        smr.rootBone = m_bodyModel.rootBone;
    }
}
