// Stand-in only (the game ships this content as assets): the placeholder prefabs, recipes and
// status effects that ZNetScene and ObjectDB load in Awake. The vanilla items the mod names (armor
// templates, tier pieces, capes with game cloth, a few weapons, the Wisplight, the crafting
// materials and upgrade idols), their recipes, the effects the mod compares with (Wet, Cold,
// Tared), the crafting stations, the player (a skeleton with a skinned body shell, an animator with
// an idle and a crouch clip) and a melee enemy. Prefabs sit under one inactive holder, so they never
// wake; Instantiate gives active copies.
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

internal static class VanillaContent
{
    private static GameObject s_root;
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<StatusEffect> s_effects = new List<StatusEffect>();
    private static readonly Dictionary<string, CraftingStation> s_stations = new Dictionary<string, CraftingStation>();
    private static Texture2D s_iconTexture;

    /// <summary>Everything ZNetScene can spawn: items, stations, the player, creatures.</summary>
    public static List<GameObject> Prefabs { get { Build(); return s_prefabs; } }
    public static List<GameObject> Items { get { Build(); return s_items; } }
    public static List<Recipe> Recipes { get { Build(); return s_recipes; } }
    public static List<StatusEffect> StatusEffects { get { Build(); return s_effects; } }

    // ---- skeleton: name, parent, rest position in metres (player facing +z, y up) ----

    private struct BoneDef
    {
        public string Name, Parent;
        public Vector3 Pos;
        public BoneDef(string name, string parent, float x, float y, float z)
        {
            Name = name;
            Parent = parent;
            Pos = new Vector3(x, y, z);
        }
    }

    private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };

    private static List<BoneDef> Skeleton()
    {
        List<BoneDef> b = new List<BoneDef>
        {
            new BoneDef("Hips", "Armature", 0f, 1.0f, 0f),
            new BoneDef("Spine", "Hips", 0f, 1.1f, 0f),
            new BoneDef("Spine1", "Spine", 0f, 1.25f, 0f),
            new BoneDef("Spine2", "Spine1", 0f, 1.4f, 0f),
            new BoneDef("Neck", "Spine2", 0f, 1.55f, 0f),
            new BoneDef("Head", "Neck", 0f, 1.65f, 0f),
            new BoneDef("Jaw", "Head", 0f, 1.6f, 0.06f),
        };
        foreach (string side in new[] { "Left", "Right" })
        {
            float s = side == "Left" ? 1f : -1f;
            b.Add(new BoneDef(side + "Shoulder", "Spine2", -0.08f * s, 1.5f, 0f));
            b.Add(new BoneDef(side + "Arm", side + "Shoulder", -0.18f * s, 1.48f, 0f));
            b.Add(new BoneDef(side + "ForeArm", side + "Arm", -0.45f * s, 1.48f, 0f));
            b.Add(new BoneDef(side + "Hand", side + "ForeArm", -0.7f * s, 1.48f, 0f));
            // Fingers reach out along the arm from the palm; the thumb angles forward.
            float[] baseX = { -0.73f, -0.78f, -0.785f, -0.78f, -0.77f };
            float[] baseZ = { 0.035f, 0.025f, 0.008f, -0.01f, -0.027f };
            float[] step = { 0.025f, 0.03f, 0.032f, 0.03f, 0.022f };
            for (int f = 0; f < Fingers.Length; f++)
            {
                string parent = side + "Hand";
                for (int j = 1; j <= 3; j++)
                {
                    float x = (baseX[f] - step[f] * (j - 1)) * s;
                    float y = f == 0 ? 1.47f - 0.005f * (j - 1) : 1.48f;
                    float z = baseZ[f] + (f == 0 ? 0.012f * (j - 1) : 0f);
                    string name = side + "Hand" + Fingers[f] + j;
                    b.Add(new BoneDef(name, parent, x, y, z));
                    parent = name;
                }
            }
            b.Add(new BoneDef(side + "UpLeg", "Hips", -0.1f * s, 0.95f, 0f));
            b.Add(new BoneDef(side + "Leg", side + "UpLeg", -0.1f * s, 0.52f, 0f));
            b.Add(new BoneDef(side + "Foot", side + "Leg", -0.1f * s, 0.08f, 0f));
            b.Add(new BoneDef(side + "ToeBase", side + "Foot", -0.1f * s, 0.02f, 0.12f));
        }
        return b;
    }

    private static readonly Dictionary<string, Vector3> BonePos = new Dictionary<string, Vector3>();

    private static Vector3 P(string bone) => BonePos[bone];

    // ---- mesh building: closed or open tubes along bone chains, skinned to the chain's bones ----

    private sealed class MeshBuilder
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<BoneWeight> W = new List<BoneWeight>();
        public readonly List<int> T = new List<int>();
        public readonly List<string> Bones = new List<string>();

        public int Bone(string name)
        {
            int i = Bones.IndexOf(name);
            if (i >= 0) return i;
            Bones.Add(name);
            return Bones.Count - 1;
        }

        private int Add(Vector3 v, Vector3 n, Vector2 uv, string boneA, string boneB, float t)
        {
            BoneWeight w = new BoneWeight();
            int a = Bone(boneA), b = Bone(boneB);
            if (a == b || t <= 0f) { w.boneIndex0 = a; w.weight0 = 1f; }
            else if (t >= 1f) { w.boneIndex0 = b; w.weight0 = 1f; }
            else
            {
                w.boneIndex0 = t < 0.5f ? a : b;
                w.weight0 = t < 0.5f ? 1f - t : t;
                w.boneIndex1 = t < 0.5f ? b : a;
                w.weight1 = t < 0.5f ? t : 1f - t;
            }
            V.Add(v);
            N.Add(n);
            UV.Add(uv);
            W.Add(w);
            return V.Count - 1;
        }

        /// <summary>
        /// A tube through the points (radius r, cross-section scaled sx by sz), three rings per
        /// segment, each ring weighted between the bones at its segment's ends; caps close the ends.
        /// </summary>
        public void Chain(Vector3[] pts, float[] r, string[] bones, float sx, float sz, bool capStart, bool capEnd, int sides = 12)
        {
            const int perSeg = 3;
            int rings = (pts.Length - 1) * perSeg + 1;
            int first = V.Count;
            Vector3 firstAxis = (pts[1] - pts[0]).normalized;
            Vector3 lastAxis = (pts[pts.Length - 1] - pts[pts.Length - 2]).normalized;
            for (int j = 0; j < rings; j++)
            {
                int seg = Mathf.Min(j / perSeg, pts.Length - 2);
                float t = (j - seg * perSeg) / (float)perSeg;
                Vector3 c = Vector3.Lerp(pts[seg], pts[seg + 1], t);
                float rad = Mathf.Lerp(r[seg], r[seg + 1], t);
                Vector3 axis = (pts[seg + 1] - pts[seg]).normalized;
                Vector3 reference = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward;
                Vector3 u = Vector3.Cross(axis, reference).normalized;
                Vector3 v = Vector3.Cross(u, axis).normalized;
                for (int k = 0; k < sides; k++)
                {
                    float a = k * Mathf.PI * 2f / sides;
                    Vector3 dir = u * Mathf.Cos(a) * sx + v * Mathf.Sin(a) * sz;
                    Add(c + dir * rad, (u * Mathf.Cos(a) / sx + v * Mathf.Sin(a) / sz).normalized,
                        new Vector2(k / (float)sides, j / (float)(rings - 1)), bones[seg], bones[seg + 1], t);
                }
            }
            for (int j = 0; j < rings - 1; j++)
                for (int k = 0; k < sides; k++)
                {
                    int i0 = first + j * sides + k, i1 = first + j * sides + (k + 1) % sides;
                    int i2 = i0 + sides, i3 = i1 + sides;
                    T.Add(i0); T.Add(i2); T.Add(i1);
                    T.Add(i1); T.Add(i2); T.Add(i3);
                }
            if (capStart)
            {
                int c = Add(pts[0], -firstAxis, new Vector2(0.5f, 0f), bones[0], bones[0], 0f);
                for (int k = 0; k < sides; k++) { T.Add(c); T.Add(first + k); T.Add(first + (k + 1) % sides); }
            }
            if (capEnd)
            {
                int last = first + (rings - 1) * sides;
                string b = bones[bones.Length - 1];
                int c = Add(pts[pts.Length - 1], lastAxis, new Vector2(0.5f, 1f), b, b, 0f);
                for (int k = 0; k < sides; k++) { T.Add(c); T.Add(last + (k + 1) % sides); T.Add(last + k); }
            }
        }

        /// <summary>A grid hanging from the top edge, each row weighted to the bone at its height.</summary>
        public void Sheet(Vector3 topLeft, Vector3 topRight, Vector3 bottomLeft, int cols, int rows, string[] rowBones)
        {
            int first = V.Count;
            Vector3 normal = Vector3.Cross(topRight - topLeft, bottomLeft - topLeft).normalized;
            for (int j = 0; j <= rows; j++)
                for (int i = 0; i <= cols; i++)
                {
                    float u = i / (float)cols, v = j / (float)rows;
                    Vector3 p = topLeft + (topRight - topLeft) * u + (bottomLeft - topLeft) * v;
                    string bone = rowBones[Mathf.Min(rowBones.Length - 1, (int)(v * rowBones.Length))];
                    Add(p, normal, new Vector2(u, 1f - v), bone, bone, 0f);
                }
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    int a = first + j * (cols + 1) + i, b = a + 1, c = a + cols + 1, d = c + 1;
                    T.Add(a); T.Add(b); T.Add(c);
                    T.Add(b); T.Add(d); T.Add(c);
                }
        }

        public Mesh Make(string name, bool skinned)
        {
            Mesh m = new Mesh { name = name };
            m.SetVertices(V);
            m.SetNormals(N);
            m.SetUVs(0, UV);
            m.SetTriangles(T, 0);
            if (skinned)
            {
                m.boneWeights = W.ToArray();
                Matrix4x4[] bind = new Matrix4x4[Bones.Count];
                // Bones stand unrotated at rest, so a bind pose is the move back from the bone.
                for (int i = 0; i < Bones.Count; i++) bind[i] = Matrix4x4.Translate(-P(Bones[i]));
                m.bindposes = bind;
            }
            m.RecalculateBounds();
            return m;
        }
    }

    // ---- the whole set ----

    private static void Build()
    {
        if (s_root != null) return;
        s_prefabs.Clear();
        s_items.Clear();
        s_recipes.Clear();
        s_effects.Clear();
        s_stations.Clear();
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        BonePos.Clear();
        foreach (BoneDef b in Skeleton()) BonePos[b.Name] = b.Pos;
        s_iconTexture = new Texture2D(8, 8) { name = "item_icons" };

        foreach (string station in new[] { "piece_workbench", "forge", "blackforge" })
        {
            GameObject go = Prefab(station);
            CraftingStation cs = go.AddComponent<CraftingStation>();
            s_stations[station] = cs;
        }

        AddEffects();
        AddMaterials();
        AddArmor();
        AddWeapons();
        AddDemister();
        s_prefabs.Add(MakePlayer());
        s_prefabs.Add(MakeGreydwarf());
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        s_prefabs.Add(go);
        return go;
    }

    private static SE_Stats Effect(string name, string title, float ttl)
    {
        SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = title;
        se.m_ttl = ttl;
        s_effects.Add(se);
        return se;
    }

    private static void AddEffects()
    {
        SE_Stats wet = Effect("Wet", "$se_wet_name", 60f);
        wet.m_staminaRegenMultiplier = 0.85f;
        Effect("Cold", "$se_cold_name", 30f).m_staminaRegenMultiplier = 0.75f;
        Effect("Tared", "$se_tared_name", 15f).m_speedModifier = -0.2f;
    }

    // ---- items ----

    private static ItemDrop Item(string id, ItemDrop.ItemData.ItemType type, float weight)
    {
        GameObject go = Prefab(id);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + id.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_weight = weight;
        Sprite icon = Sprite.Create(s_iconTexture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        icon.name = id + "_icon";
        s.m_icons = new[] { icon };
        s_items.Add(go);
        return drop;
    }

    private static ItemDrop ItemByName(string id) => s_items.Find(g => g.name == id).GetComponent<ItemDrop>();

    private static void AddMaterials()
    {
        string[] materials =
        {
            "AskHide", "BlackMetal", "Bloodbag", "BoneFragments", "Bronze", "Carapace", "CelestialFeather", "Chain",
            "Crystal", "DeerHide", "Feathers", "FlametalNew", "FreezeGland", "Guck", "HardAntler", "Iron", "JuteBlue",
            "LeatherScraps", "LinenThread", "LoxPelt", "Mandible", "MoltenCore", "MorgenSinew", "Obsidian", "Root",
            "ScaleHide", "Silver", "Tar", "TrollHide", "TrophyDeer", "TrophyHatchling", "WolfFang", "WolfPelt",
            "YggdrasilWood", "Wood"
        };
        foreach (string id in materials)
        {
            // Every material here weighs 0.5 and stacks to 50, and every trophy stacks to 20. The
            // game sets weight and stack size per item; wood, for example, weighs more than hide
            // or metal bars.
            ItemDrop.ItemData.SharedData s = Item(id, id.StartsWith("Trophy") ? ItemDrop.ItemData.ItemType.Trophy : ItemDrop.ItemData.ItemType.Material, 0.5f).m_itemData.m_shared;
            s.m_maxStackSize = id.StartsWith("Trophy") ? 20 : 50;
        }
        // Placeholder idols, one per tier, needed only for upgrades.
        foreach (string tier in new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" })
        {
            ItemDrop.ItemData.SharedData s = Item("UpgradeIdol" + tier, ItemDrop.ItemData.ItemType.Material, 1f).m_itemData.m_shared;
            s.m_maxStackSize = 10;
        }
    }

    private struct ArmorDef
    {
        public string Id, Tier, Material;
        public ItemDrop.ItemData.ItemType Type;
        public float Armor, Weight, Move;
        public HitData.DamageType? Resist;
    }

    private static ArmorDef A(string id, ItemDrop.ItemData.ItemType type, string tier, string material, float armor, float weight, float move = 0f, HitData.DamageType? resist = null)
        => new ArmorDef { Id = id, Type = type, Tier = tier, Material = material, Armor = armor, Weight = weight, Move = move, Resist = resist };

    private static void AddArmor()
    {
        const ItemDrop.ItemData.ItemType H = ItemDrop.ItemData.ItemType.Helmet, C = ItemDrop.ItemData.ItemType.Chest,
            L = ItemDrop.ItemData.ItemType.Legs, S = ItemDrop.ItemData.ItemType.Shoulder;
        ArmorDef[] defs =
        {
            A("HelmetLeather", H, "Meadows", "DeerHide", 2f, 1f),
            A("ArmorLeatherChest", C, "Meadows", "DeerHide", 2f, 5f),
            A("ArmorLeatherLegs", L, "Meadows", "DeerHide", 2f, 5f),
            A("CapeDeerHide", S, "Meadows", "DeerHide", 1f, 4f),
            A("HelmetTrollLeather", H, "BlackForest", "TrollHide", 6f, 2f),
            A("ArmorTrollLeatherLegs", L, "BlackForest", "TrollHide", 6f, 5f),
            A("HelmetBronze", H, "BlackForest", "Bronze", 8f, 3f),
            A("ArmorBronzeChest", C, "BlackForest", "Bronze", 8f, 15f, -0.05f),
            A("ArmorBronzeLegs", L, "BlackForest", "Bronze", 8f, 15f, -0.05f),
            A("CapeTrollHide", S, "BlackForest", "TrollHide", 1f, 4f),
            A("HelmetRoot", H, "Swamp", "Root", 10f, 2f, 0f, HitData.DamageType.Poison),
            A("ArmorRootChest", C, "Swamp", "Root", 10f, 10f, 0f, HitData.DamageType.Poison),
            A("HelmetIron", H, "Swamp", "Iron", 14f, 3f),
            A("ArmorIronChest", C, "Swamp", "Iron", 14f, 15f, -0.05f),
            A("ArmorIronLegs", L, "Swamp", "Iron", 14f, 15f, -0.05f),
            A("HelmetDrake", H, "Mountain", "Silver", 20f, 3f, 0f, HitData.DamageType.Frost),
            A("ArmorWolfChest", C, "Mountain", "WolfPelt", 20f, 10f),
            A("ArmorWolfLegs", L, "Mountain", "WolfPelt", 20f, 10f),
            A("CapeWolf", S, "Mountain", "WolfPelt", 1f, 4f, 0f, HitData.DamageType.Frost),
            A("HelmetPadded", H, "Plains", "LinenThread", 26f, 3f),
            A("ArmorPaddedCuirass", C, "Plains", "LinenThread", 26f, 12f, -0.05f),
            A("ArmorPaddedGreaves", L, "Plains", "LinenThread", 26f, 12f, -0.05f),
            A("CapeLinen", S, "Plains", "LinenThread", 1f, 4f),
            A("CapeLox", S, "Plains", "LoxPelt", 1f, 4f, 0f, HitData.DamageType.Frost),
            A("HelmetCarapace", H, "Mistlands", "Carapace", 32f, 3f),
            A("ArmorCarapaceChest", C, "Mistlands", "Carapace", 32f, 12f, -0.05f),
            A("ArmorCarapaceLegs", L, "Mistlands", "Carapace", 32f, 12f, -0.05f),
            A("CapeFeather", S, "Mistlands", "Feathers", 1f, 2f),
            A("HelmetFlametal", H, "Ashlands", "FlametalNew", 38f, 3f),
            A("ArmorFlametalChest", C, "Ashlands", "FlametalNew", 38f, 12f, -0.05f),
            A("ArmorFlametalLegs", L, "Ashlands", "FlametalNew", 38f, 12f, -0.05f),
            A("CapeAsh", S, "Ashlands", "AskHide", 1f, 4f, 0f, HitData.DamageType.Fire),
            A("CapeAsksvin", S, "Ashlands", "AskHide", 1f, 4f),
        };
        foreach (ArmorDef d in defs)
        {
            ItemDrop drop = Item(d.Id, d.Type, d.Weight);
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_armor = d.Armor;
            s.m_armorPerLevel = d.Type == S ? 1f : 2f;
            s.m_maxQuality = 4;
            s.m_maxDurability = d.Type == S ? 500f : 1000f;
            s.m_durabilityPerLevel = 200f;
            s.m_movementModifier = d.Move;
            if (d.Resist.HasValue)
                s.m_damageModifiers.Add(new HitData.DamageModPair { m_type = d.Resist.Value, m_modifier = HitData.DamageModifier.Resistant });
            Material mat = new Material(Shader.Find("Custom/Creature")) { name = d.Id + "_mat" };
            if (d.Type == H) AttachHelmet(drop.gameObject, d.Id, mat);
            else if (d.Type == S) AttachCape(drop.gameObject, d.Id, mat);
            else AttachSkin(drop.gameObject, d.Id, d.Type == C ? ChestMesh(d.Id) : LegsMesh(d.Id), mat);
            AddRecipe(drop, d.Tier, d.Material);
        }
    }

    // A vanilla recipe: the tier's material (more per level) and the tier's idol for upgrades.
    private static void AddRecipe(ItemDrop item, string tier, string material)
    {
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + item.name;
        r.m_item = item;
        r.m_craftingStation = s_stations[tier == "Meadows" ? "piece_workbench" : tier == "Mistlands" || tier == "Ashlands" ? "blackforge" : "forge"];
        r.m_minStationLevel = 1;
        // Every recipe here takes 10 of a single material plus 5 more per upgrade level. The
        // game's recipes set their own amounts for each item and often list several materials.
        r.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = ItemByName(material), m_amount = 10, m_amountPerLevel = 5 },
            new Piece.Requirement { m_resItem = ItemByName("UpgradeIdol" + tier), m_amount = 0, m_amountPerLevel = 1, m_recover = false, m_upgraderResource = true },
        };
        s_recipes.Add(r);
    }

    // Armor is skinned on the body's whole bone list in the body's order, as the game's armor
    // shares the player skeleton's bone order, so a piece can take the body's bones as they are.
    private static MeshBuilder OnBody()
    {
        MeshBuilder mb = new MeshBuilder();
        foreach (BoneDef b in Skeleton()) mb.Bone(b.Name);
        return mb;
    }

    private static Mesh ChestMesh(string id)
    {
        MeshBuilder mb = OnBody();
        mb.Chain(new[] { new Vector3(0f, 0.92f, 0f), P("Hips"), P("Spine"), P("Spine1"), P("Spine2"), new Vector3(0f, 1.53f, 0f) },
            new[] { 0.18f, 0.185f, 0.175f, 0.185f, 0.195f, 0.09f },
            new[] { "Hips", "Hips", "Spine", "Spine1", "Spine2", "Neck" }, 1.25f, 0.85f, false, false);
        foreach (string side in new[] { "Left", "Right" })
            mb.Chain(new[] { P(side + "Shoulder"), P(side + "Arm"), Vector3.Lerp(P(side + "ForeArm"), P(side + "Hand"), 0.3f) },
                new[] { 0.075f, 0.07f, 0.055f }, new[] { side + "Shoulder", side + "Arm", side + "ForeArm" }, 1f, 1f, false, false);
        return Skinned(mb, id);
    }

    private static Mesh LegsMesh(string id)
    {
        MeshBuilder mb = OnBody();
        mb.Chain(new[] { new Vector3(0f, 0.86f, 0f), new Vector3(0f, 1.04f, 0f) }, new[] { 0.19f, 0.18f },
            new[] { "Hips", "Hips" }, 1.2f, 0.85f, false, false);
        foreach (string side in new[] { "Left", "Right" })
            mb.Chain(new[] { P(side + "UpLeg"), P(side + "Leg"), P(side + "Foot") + new Vector3(0f, 0.07f, 0f) },
                new[] { 0.095f, 0.075f, 0.06f }, new[] { side + "UpLeg", side + "Leg", side + "Foot" }, 1f, 1f, false, false);
        return Skinned(mb, id);
    }

    /// <summary>The skinned "attach_skin" child: the renderer and copies of the bones it is bound to, by name.</summary>
    private static SkinnedMeshRenderer AttachSkin(GameObject item, string id, Mesh mesh, Material mat)
    {
        GameObject skin = new GameObject("attach_skin");
        skin.transform.SetParent(item.transform, false);
        SkinnedMeshRenderer smr = skin.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.sharedMaterial = mat;
        List<string> names = MeshBones(mesh);
        Transform[] bones = new Transform[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            Transform t = new GameObject(names[i]).transform;
            t.SetParent(skin.transform, false);
            t.localPosition = P(names[i]);
            bones[i] = t;
        }
        smr.bones = bones;
        smr.rootBone = bones.Length > 0 ? bones[0] : null;
        return smr;
    }

    /// <summary>The bone names each made mesh is weighted to, in its bone order.</summary>
    private static readonly Dictionary<Mesh, List<string>> s_meshBones = new Dictionary<Mesh, List<string>>();
    private static List<string> MeshBones(Mesh mesh) => s_meshBones[mesh];

    private static Mesh Skinned(MeshBuilder mb, string id)
    {
        Mesh mesh = mb.Make(id, true);
        s_meshBones[mesh] = new List<string>(mb.Bones);
        return mesh;
    }

    private static void AttachCape(GameObject item, string id, Material mat)
    {
        MeshBuilder mb = OnBody();
        // Seen from behind, the outer face points back.
        mb.Sheet(new Vector3(-0.22f, 1.5f, -0.14f), new Vector3(0.22f, 1.5f, -0.14f), new Vector3(-0.22f, 0.55f, -0.24f), 6, 10,
            new[] { "Spine2", "Spine2", "Spine1", "Spine1", "Spine", "Hips", "Hips" });
        // A plain lower-case mesh name ("cape_linen"), not the item's name: the mod takes a mesh
        // whose name holds "Cape" for one of its own capes.
        Mesh mesh = Skinned(mb, "cape_" + id.Substring("Cape".Length).ToLowerInvariant());
        SkinnedMeshRenderer smr = AttachSkin(item, id, mesh, mat);
        // The game's capes hang as cloth.
        MagicaCloth cloth = smr.gameObject.AddComponent<MagicaCloth>();
        cloth.SerializeData.clothType = ClothProcess.ClothType.MeshCloth;
        cloth.SerializeData.sourceRenderers.Add(smr);
        // Tuned as a cape of its own, not left at the component's defaults.
        cloth.SerializeData.gravity = 3f;
        cloth.SerializeData.radius.value = 0.03f;
        cloth.SerializeData.distanceConstraint.stiffness.value = 0.85f;
        cloth.SerializeData.tetherConstraint.distanceCompression = 0.3f;
    }

    // A helmet is a plain mesh under the head joint (centred on the Head bone).
    private static void AttachHelmet(GameObject item, string id, Material mat)
    {
        MeshBuilder mb = new MeshBuilder();
        mb.Chain(new[] { new Vector3(0f, -0.03f, 0.01f), new Vector3(0f, 0.1f, 0.01f), new Vector3(0f, 0.2f, 0f), new Vector3(0f, 0.26f, 0f) },
            new[] { 0.11f, 0.125f, 0.1f, 0.02f }, new[] { "Head", "Head", "Head", "Head" }, 1f, 1.1f, false, true);
        AttachStatic(item, "attach", mb.Make(id, false), mat);
    }

    private static void AttachStatic(GameObject item, string childName, Mesh mesh, Material mat)
    {
        GameObject attach = new GameObject(childName);
        attach.transform.SetParent(item.transform, false);
        attach.AddComponent<MeshFilter>().sharedMesh = mesh;
        attach.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    private static void AddWeapons()
    {
        Material mat = new Material(Shader.Find("Custom/Creature")) { name = "weapon_mat" };
        Weapon("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0.3f, new HitData.DamageTypes { m_slash = 8f, m_pierce = 8f }, 8f, mat);
        Weapon("KnifeCopper", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0.3f, new HitData.DamageTypes { m_slash = 12f, m_pierce = 12f }, 8f, mat);
        Weapon("KnifeSkollAndHati", ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, 0.3f, new HitData.DamageTypes { m_slash = 30f, m_pierce = 30f }, 10f, mat);
        Weapon("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0.6f, new HitData.DamageTypes { m_slash = 10f, m_chop = 15f }, 12f, mat);
        Weapon("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0.6f, new HitData.DamageTypes { m_slash = 20f, m_chop = 30f }, 12f, mat);
        Weapon("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 0.5f, new HitData.DamageTypes { m_blunt = 5f }, 10f, mat);
    }

    private static void Weapon(string id, ItemDrop.ItemData.ItemType type, float length, HitData.DamageTypes damage, float stamina, Material mat)
    {
        ItemDrop drop = Item(id, type, 1.5f);
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_maxQuality = 4;
        s.m_maxDurability = 100f;
        s.m_damages = damage;
        s.m_attackStamina = stamina;
        MeshBuilder mb = new MeshBuilder();
        if (type == ItemDrop.ItemData.ItemType.Shield)
            mb.Chain(new[] { new Vector3(0f, 0f, -0.02f), new Vector3(0f, 0f, 0.02f) }, new[] { 0.3f, 0.3f }, new[] { "Hips", "Hips" }, 1f, 1f, true, true);
        else
            mb.Chain(new[] { new Vector3(0f, -0.1f, 0f), new Vector3(0f, length, 0f) }, new[] { 0.02f, 0.015f }, new[] { "Hips", "Hips" }, 1f, 2f, true, true, 6);
        AttachStatic(drop.gameObject, "attach", mb.Make(id, false), mat);
        AddRecipe(drop, "Meadows", "Wood");
    }

    // The Wisplight: worn, its effect puts a light ball by the player whose force field clears mist.
    private static void AddDemister()
    {
        GameObject ball = Prefab("demister_ball");
        GameObject field = new GameObject("mist_clearer");
        field.transform.SetParent(ball.transform, false);
        ParticleSystemForceField ff = field.AddComponent<ParticleSystemForceField>();
        ff.startRange = 0f;
        ff.endRange = 6f;
        field.AddComponent<Demister>().m_forceField = ff;

        SE_Demister se = ScriptableObject.CreateInstance<SE_Demister>();
        se.name = "Demister";
        se.m_name = "$se_demister_name";
        se.m_ballPrefab = ball;
        s_effects.Add(se);

        ItemDrop drop = Item("Demister", ItemDrop.ItemData.ItemType.Utility, 1f);
        drop.m_itemData.m_shared.m_equipStatusEffect = se;
        AddRecipe(drop, "Mistlands", "Carapace");
    }

    // ---- characters ----

    private static GameObject MakePlayer()
    {
        GameObject root = new GameObject("Player");
        root.transform.SetParent(s_root.transform, false);
        root.AddComponent<Rigidbody>();
        CapsuleCollider col = root.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.9f, 0f);
        col.radius = 0.3f;
        col.height = 1.8f;

        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(root.transform, false);
        Transform armature = new GameObject("Armature").transform;
        armature.SetParent(visual.transform, false);

        Dictionary<string, Transform> bones = new Dictionary<string, Transform> { { "Armature", armature } };
        Dictionary<string, string> paths = new Dictionary<string, string> { { "Armature", "Armature" } };
        List<BoneDef> skeleton = Skeleton();
        foreach (BoneDef b in skeleton)
        {
            Transform t = new GameObject(b.Name).transform;
            t.SetParent(bones[b.Parent], false);
            t.localPosition = b.Pos - (b.Parent == "Armature" ? Vector3.zero : P(b.Parent));
            bones[b.Name] = t;
            paths[b.Name] = paths[b.Parent] + "/" + b.Name;
        }

        Transform Joint(string name, string parent, Vector3 offset)
        {
            Transform j = new GameObject(name).transform;
            j.SetParent(bones[parent], false);
            j.localPosition = offset;
            return j;
        }

        // The skinned body: closed shells for torso, head, arms and legs.
        MeshBuilder mb = OnBody();
        mb.Chain(new[] { new Vector3(0f, 0.9f, 0f), P("Hips"), P("Spine"), P("Spine1"), P("Spine2"), new Vector3(0f, 1.5f, 0f), new Vector3(0f, 1.55f, 0f) },
            new[] { 0.14f, 0.155f, 0.145f, 0.155f, 0.165f, 0.11f, 0.05f },
            new[] { "Hips", "Hips", "Spine", "Spine1", "Spine2", "Spine2", "Neck" }, 1.2f, 0.8f, true, true, 16);
        mb.Chain(new[] { new Vector3(0f, 1.5f, 0f), P("Neck"), P("Head"), new Vector3(0f, 1.75f, 0.01f), new Vector3(0f, 1.84f, 0f), new Vector3(0f, 1.88f, 0f) },
            new[] { 0.045f, 0.05f, 0.085f, 0.1f, 0.075f, 0.02f }, new[] { "Neck", "Neck", "Head", "Head", "Head", "Head" }, 1f, 1.1f, true, true, 12);
        foreach (string side in new[] { "Left", "Right" })
        {
            float s = side == "Left" ? 1f : -1f;
            mb.Chain(new[] { P(side + "Shoulder"), P(side + "Arm"), P(side + "ForeArm"), P(side + "Hand"), new Vector3(-0.8f * s, 1.48f, 0f) },
                new[] { 0.055f, 0.05f, 0.04f, 0.032f, 0.02f },
                new[] { side + "Shoulder", side + "Arm", side + "ForeArm", side + "Hand", side + "HandMiddle1" }, 1f, 1f, true, true);
            mb.Chain(new[] { P(side + "UpLeg"), P(side + "Leg"), P(side + "Foot"), P(side + "ToeBase") },
                new[] { 0.08f, 0.06f, 0.045f, 0.03f }, new[] { side + "UpLeg", side + "Leg", side + "Foot", side + "ToeBase" }, 1f, 1f, true, true);
        }
        Mesh bodyMesh = mb.Make("PlayerBody", true);
        Transform[] bodyBones = new Transform[mb.Bones.Count];
        for (int i = 0; i < bodyBones.Length; i++) bodyBones[i] = bones[mb.Bones[i]];

        GameObject bodyGo = new GameObject("body");
        bodyGo.transform.SetParent(visual.transform, false);
        SkinnedMeshRenderer body = bodyGo.AddComponent<SkinnedMeshRenderer>();
        Material skin = new Material(Shader.Find("Custom/Player")) { name = "PlayerSkin" };
        body.sharedMesh = bodyMesh;
        body.sharedMaterial = skin;
        body.bones = bodyBones;
        body.rootBone = bones["Hips"];

        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController(PoseClip("idle", false, paths), PoseClip("crouch", true, paths));

        Player player = root.AddComponent<Player>();
        player.m_health = 25f;
        VisEquipment vis = root.AddComponent<VisEquipment>();
        vis.m_bodyModel = body;
        vis.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = bodyMesh, m_baseMaterial = skin } };
        vis.m_helmet = Joint("Helmet_attach", "Head", Vector3.zero);
        vis.m_leftHand = Joint("LeftHand_Attach", "LeftHand", new Vector3(-0.06f, -0.01f, 0.03f));
        vis.m_rightHand = Joint("RightHand_Attach", "RightHand", new Vector3(0.06f, -0.01f, 0.03f));
        vis.m_clothColliders.Add(Capsule(bones["Spine1"], 0.17f, 0.5f, Vector3.zero));
        vis.m_clothColliders.Add(Capsule(bones["LeftUpLeg"], 0.085f, 0.45f, new Vector3(0f, -0.22f, 0f)));
        vis.m_clothColliders.Add(Capsule(bones["RightUpLeg"], 0.085f, 0.45f, new Vector3(0f, -0.22f, 0f)));
        root.AddComponent<Skills>();
        root.AddComponent<ZSyncAnimation>();
        root.AddComponent<PlayerController>();
        return root;
    }

    private static ColliderComponent Capsule(Transform bone, float radius, float length, Vector3 center)
    {
        MagicaCapsuleCollider c = bone.gameObject.AddComponent<MagicaCapsuleCollider>();
        c.direction = MagicaCapsuleCollider.Direction.Y;
        c.center = center;
        c.SetSize(radius, radius, length);
        return c;
    }

    // Standing (fingers closed round a grip) or crouched (hips low, knees forward, spine leaning,
    // left hand open). Both clips key the same bones, so either one fully sets the pose.
    private static AnimationClip PoseClip(string name, bool crouch, Dictionary<string, string> paths)
    {
        AnimationClip clip = new AnimationClip { name = name };
        void Pos(string bone, Vector3 p)
        {
            clip.SetCurve(paths[bone], typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 1f, p.x));
            clip.SetCurve(paths[bone], typeof(Transform), "localPosition.y", AnimationCurve.Constant(0f, 1f, p.y));
            clip.SetCurve(paths[bone], typeof(Transform), "localPosition.z", AnimationCurve.Constant(0f, 1f, p.z));
        }
        void Rot(string bone, Vector3 euler)
        {
            Quaternion q = Quaternion.Euler(euler);
            clip.SetCurve(paths[bone], typeof(Transform), "localRotation.x", AnimationCurve.Constant(0f, 1f, q.x));
            clip.SetCurve(paths[bone], typeof(Transform), "localRotation.y", AnimationCurve.Constant(0f, 1f, q.y));
            clip.SetCurve(paths[bone], typeof(Transform), "localRotation.z", AnimationCurve.Constant(0f, 1f, q.z));
            clip.SetCurve(paths[bone], typeof(Transform), "localRotation.w", AnimationCurve.Constant(0f, 1f, q.w));
        }
        Pos("Hips", crouch ? new Vector3(0f, 0.7f, 0f) : P("Hips"));
        Rot("Spine", crouch ? new Vector3(15f, 0f, 0f) : Vector3.zero);
        foreach (string side in new[] { "Left", "Right" })
        {
            float s = side == "Left" ? 1f : -1f;
            Rot(side + "UpLeg", crouch ? new Vector3(-75f, 0f, 0f) : Vector3.zero);
            Rot(side + "Leg", crouch ? new Vector3(110f, 0f, 0f) : Vector3.zero);
            Rot(side + "Foot", crouch ? new Vector3(-35f, 0f, 0f) : Vector3.zero);
            // The right hand keeps its grip; the left opens while crouching.
            float curl = side == "Left" && crouch ? 5f : 35f;
            foreach (string f in Fingers)
                for (int j = 1; j <= 3; j++)
                    Rot(side + "Hand" + f + j, f == "Thumb" ? new Vector3(0f, -curl * s, 0f) : new Vector3(0f, 0f, curl * s));
        }
        return clip;
    }

    // A melee creature for the host's fights.
    private static GameObject MakeGreydwarf()
    {
        GameObject root = new GameObject("Greydwarf");
        root.transform.SetParent(s_root.transform, false);
        CapsuleCollider col = root.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.8f, 0f);
        col.radius = 0.4f;
        col.height = 1.6f;
        Character c = root.AddComponent<Character>();
        c.m_health = 40f;
        return root;
    }
}
