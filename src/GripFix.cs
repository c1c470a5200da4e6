/*
 * Keeps the left-hand finger bones in a gripping pose while crouching with an off-hand or
 * two-handed item. A Harmony postfix on Player.Awake adds GripFix to each player. Each LateUpdate
 * reads equipped item hashes from VisEquipment by reflection, snapshots the finger rotations while
 * standing, and slerps the fingers back toward that snapshot while crouching. The local player's
 * state is written every half second to the static Diag string.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after behaviours with lower order values,
    /// so its finger rotations are the last ones written that frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal class GripFix : MonoBehaviour
    {
        private Player _player;
        private VisEquipment _vis;
        private Transform _leftAttach;
        private Transform[] _fingers;
        /// <summary>
        /// Snapshot rotations, indexed in parallel with _fingers and FingerNames.
        /// </summary>
        private Quaternion[] _grip;
        private bool _haveGrip;
        /// <summary>
        /// Blend weight from 0 to 1; zero means the fingers are left as animated.
        /// </summary>
        private float _blend;
        private float _diagT;
        private string _what = "";

        internal static readonly string[] FingerNames = new[]
        {
            "LeftHandThumb1","LeftHandThumb2","LeftHandThumb3",
            "LeftHandIndex1","LeftHandIndex2","LeftHandIndex3",
            "LeftHandMiddle1","LeftHandMiddle2","LeftHandMiddle3",
            "LeftHandRing1","LeftHandRing2","LeftHandRing3",
            "LeftHandPinky1","LeftHandPinky2","LeftHandPinky3"
        };

        void Start()
        {
            _player = GetComponent<Player>();
            _vis = GetComponent<VisEquipment>();
            _leftAttach = _vis != null ? _vis.m_leftHand : null;

            var bones = new Dictionary<string, Transform>();
            // The first transform found with a given name wins, so later duplicates in the
            // hierarchy never replace a bone.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;
            _fingers = new Transform[FingerNames.Length];
            int found = 0;
            for (int i = 0; i < FingerNames.Length; i++)
                if (bones.TryGetValue(FingerNames[i], out _fingers[i])) found++;
            _grip = new Quaternion[FingerNames.Length];
            // With fewer than 10 of the 15 bones the component disables itself; missing bones stay
            // null and are skipped later.
            if (found < 10) enabled = false;
        }

        private static readonly FieldInfo FLeftHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
        private static readonly FieldInfo FRightHash = AccessTools.Field(typeof(VisEquipment), "m_currentRightItemHash");
        /// <summary>
        /// Shared by all instances; a hash is cached only when its prefab was found, so unresolved
        /// hashes are looked up again on later calls.
        /// </summary>
        private static readonly Dictionary<int, ItemDrop.ItemData.ItemType> Types = new Dictionary<int, ItemDrop.ItemData.ItemType>();
        internal static string Diag = "";

        private static int Hash(FieldInfo f, VisEquipment v)
        {
            if (f == null || v == null) return 0;
            object value = f.GetValue(v);
            // A missing field or a non-int value yields 0, which is read as an empty hand.
            if (value is int) return (int)value;
            return 0;
        }

        private static ItemDrop.ItemData.ItemType TypeOf(int hash)
        {
            ItemDrop.ItemData.ItemType t;
            if (Types.TryGetValue(hash, out t)) return t;
            t = ItemDrop.ItemData.ItemType.None;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item != null) t = item.m_itemData.m_shared.m_itemType;
            if (prefab != null) Types[hash] = t;
            return t;
        }

        private bool HoldingLeft()
        {
            try {
                int left = Hash(FLeftHash, _vis);
                int right = Hash(FRightHash, _vis);
                ItemDrop.ItemData.ItemType type = right != 0 ? TypeOf(right) : ItemDrop.ItemData.ItemType.None;
                _what = "left " + left + " right " + right + " (" + type + ")";
                // Any left item counts; otherwise only a two-handed right item does.
                if (left != 0) return true;
                return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            } catch (Exception ex) { _what = ex.Message; return false; }
        }

        void LateUpdate()
        {

            if (!Plugin.OffHandGrip || _player == null) { _blend = 0f; return; }

            bool holding = HoldingLeft();
            bool crouching = false;
            try { crouching = _player.IsCrouching(); } catch (Exception) { }

            // The snapshot is taken only while standing and fully unblended, so it copies the
            // animated pose rather than a pose this code already altered.
            if (holding && !crouching && _blend <= 0f)
            {
                for (int i = 0; i < _fingers.Length; i++)
                    if (_fingers[i] != null) _grip[i] = _fingers[i].localRotation;
                _haveGrip = true;
            }
            // Putting the item away drops the snapshot, so a new one must be taken while standing.
            if (!holding) _haveGrip = false;

            float target = (holding && crouching && _haveGrip) ? 1f : 0f;
            // At 60 fps the step is about 0.1, so a full fade takes about 10 frames.
            _blend = Mathf.MoveTowards(_blend, target, Time.deltaTime * 6f);

            // Index 6 is LeftHandMiddle1, read before blending so the diagnostic shows the
            // animated rotation.
            Quaternion cur = _fingers[6] != null ? _fingers[6].localRotation : Quaternion.identity;
            if (_blend > 0f && _haveGrip)
            {
                for (int i = 0; i < _fingers.Length; i++)
                    if (_fingers[i] != null)
                        _fingers[i].localRotation = Quaternion.Slerp(_fingers[i].localRotation, _grip[i], _blend);
            }

            if (_player == Player.m_localPlayer && Time.time > _diagT)
            {
                _diagT = Time.time + 0.5f;
                Diag = _what
                    + " fields " + (FLeftHash != null) + "/" + (FRightHash != null)
                    + " holding=" + holding + " crouch=" + crouching + " haveGrip=" + _haveGrip
                    + " blend=" + _blend.ToString("0.00")
                    + " middle1 anim=" + cur.eulerAngles + " grip=" + _grip[6].eulerAngles;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class GripFixInstall
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // No grip component is installed while that plugin is loaded.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("PeltaLix.DualWeapons")) return;
                // The check prevents a second component if Awake runs again on the same player.
                if (__instance != null && __instance.GetComponent<GripFix>() == null)
                    __instance.gameObject.AddComponent<GripFix>();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Off-hand grip: " + ex.Message);
            }
        }
    }
}
