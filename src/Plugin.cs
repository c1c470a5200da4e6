using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArmorSet
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PeltaLix.ArmorSet";
        public const string PluginName = "ArmorSet";
        public const string PluginVersion = "1.0.0";

        // Bundle of pre-made armor meshes/textures/icons
        private const string BundleName = "armorbundle";

        private const string SetId = "NorseBone";
        private const string SetDisplayName = "Beinhamr";
        private const string Set2Id = "NoreBlackForest";
        private const string Set2DisplayName = "Myrkviðr";
        internal const string Set3Id = "Mirewarden";
        private const string Set3DisplayName = "Mýrvörðr";
        internal const string Set4Id = "Fellwalker";
        private const string Set4DisplayName = "Fjallgengr";
        internal const string Set5Id = "Vellfari";
        private const string Set5DisplayName = "Vellfari";
        internal const string Set6Id = "Thokufari";
        private const string Set6DisplayName = "Þokufari";
        internal const string Set7Id = "Huldr";
        private const string Set7DisplayName = "Huldr";
        internal const string Set8Id = "Glodvard";
        private const string Set8DisplayName = "Glóðvarðr";

        internal static ManualLogSource Log;

        private AssetBundle _bundle;
        private List<PieceDef> _pieces;

        private ConfigEntry<float> _armorPerLevel, _brightness, _metallic, _glossiness, _normalStrength;
        private ConfigEntry<float> _setCarryWeight, _setRunStaminaReduction;
        private ConfigEntry<float> _glow;
        internal static ConfigEntry<float> MirewardenSwimBonus, MirewardenVenomDamage, MirewardenVenomRange;
        internal static ConfigEntry<float> FellwalkerStamina, FellwalkerGlideFallSpeed, FellwalkerGlideFallDamage;
        internal static ConfigEntry<float> VellfariStaminaRegen, VellfariCarryWeight, VellfariTarResistance;
        internal static ConfigEntry<float> ThokufariJumpSkill, ThokufariJumpStamina, ThokufariEitr;
        internal static ConfigEntry<float> HuldrSneakSkill, HuldrKnivesSkill, HuldrBowsSkill, HuldrCrossbowsSkill, HuldrMistRadius;
        internal static ConfigEntry<float> GlodvardHealth, GlodvardFuryMax, GlodvardFuryLowHealth;
        internal static ConfigEntry<float> BeinhamrSpeed, BeinhamrRunStamina;
        internal static ConfigEntry<float> MyrkvidrCarry, MyrkvidrAttackStamina;
        internal static bool DoubleSided = true;
        internal static bool DebugHideBody; // test: hide the whole player body
        internal static bool DebugDumps;
        internal static bool RemoveVanillaBodyPaint = true;
        internal static bool HideBodyUnderLegs = true;
        internal static bool HelmetHidesHair = true;
        internal static bool HideHeadUnderHelmet = true;
        internal static bool HideBodyUnderChest = true;
        internal static bool CapeClothEnabled; // experimental
        internal static bool CapePhysics = true;
        internal static bool CapeVanillaCloth; // experimental: hidden Unity Cloth driver
        internal static bool CapeMagica = true;    // mod capes via MagicaCloth solver (like the vanilla wind cape)
        internal static bool NeckFull = true;
        internal static bool SmoothKnees = true;
        internal static bool RigidSmallParts = true;
        internal static bool BackFaces = true;
        internal static bool ArmFollow = true;
        internal static bool FillHoles = true;
        internal static bool SkinFollow = false;
        internal static bool SkirtNoRise = true;
        internal static bool SkirtMagica = false;
        internal static float CapeClothDetail = 0.04f; // coarseness of the MagicaCloth net as a fraction of the cape size, 0.005–0.2
        internal static bool CapeWindShelter = true;      // wind_area_shelter on the mod cape params
        internal static bool SkirtPhysics = true;
        internal static bool FitAllAtLogin = true;
        internal static bool OffHandGrip = true; // keep the off hand closed round a held item while crouching
        internal static bool MirewardenMist = true; // faint mist + glow around a wearer of the full Mirewarden set
        internal static float MirewardenMistStrength = 0.07f; // 0 invisible, 0.4 heavy
        internal static float CapeSwing = 0.14f; // metres: lowest part of a cape may leave its fitted shape
        internal static float CapePinnedDepth = 0.35f;
        internal static float CapeRampLength = 0.45f;
        internal static bool KiltClothEnabled;           // experimental: simulate the kilt flap as cloth
        internal static float KiltSwing = 0.12f;
        internal static float KiltPinnedDepth = 0.04f;
        internal static float KiltRampLength = 0.22f;
        internal static float HeadCutFraction = 0.949f;
        internal static bool HelmetHidesBeard;
        internal static float BodyCutFraction = 0.505f; // where the player's body under the armor is cut off

        private class PieceDef
        {
            public string Id, DisplayName, Description;
            public ItemDrop.ItemData.ItemType Type;
            public string VanillaTemplate, IconName, TexBase;
            public float DefaultArmor, Weight, Durability;
            public HitData.DamageType? Resist, Weak;
            public float MoveMod;
            public RequirementConfig[] Requirements;
            public string Station = CraftingStations.Workbench;
            public int StationLevel = 1;
            public string SetKey = "NorseBone", SetTitle = "Beinhamr";
            public int SetSize = 3;
            public ConfigEntry<float> Armor;

            public string AttachName => Type == ItemDrop.ItemData.ItemType.Helmet ? "attach" : "attach_skin";
        }

        private void Awake()
        {
            // Everything this mod logs goes through this filter: 'Detailed log' off keeps only warnings
            // and errors in the BepInEx log, on writes the whole playback.
            var logger = new ManualLogSource(PluginName);
            bool detail = Config.Bind("Debug", "Detailed log", false, "Write every fitting step of the armor to the BepInEx log (for finding problems). Off: only warnings and errors.").Value;
            var realLog = Logger;
            logger.LogEvent += (s, e) => { if ((e.Level & (LogLevel.Message | LogLevel.Info | LogLevel.Debug)) == 0 || detail || Dev.V.Count > 0) realLog.Log(e.Level, e.Data); };
            Log = logger;

            _pieces = new List<PieceDef>
            {
                // ---- NorseBone (deer hide armor) ----
                new PieceDef {
                    Id = "HelmetNorseBone", DisplayName = "Beinhamr Deer Helm",
                    Description = "A deer skull helm crowned with a full rack of antlers.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetLeather",
                    IconName = "HelmetNorseBone_icon", TexBase = "NorseDeerHelm",
                    DefaultArmor = 3f, Weight = 1f, Durability = 1000f, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("HardAntler", 2, 1, true), new RequirementConfig("TrophyDeer", 1, 0, true), new RequirementConfig("DeerHide", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorNorseBoneChest", DisplayName = "Beinhamr Cuirass",
                    Description = "Bone plates and fur lashed over a hide jerkin.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorLeatherChest",
                    IconName = "ArmorNorseBoneChest_icon", TexBase = "NorseBoneChest",
                    DefaultArmor = 3f, Weight = 6f, Durability = 1000f, MoveMod = -0.02f, StationLevel = 2, Resist = HitData.DamageType.Frost,
                    Requirements = new[] { new RequirementConfig("DeerHide", 6, 3, true), new RequirementConfig("LeatherScraps", 8, 4, true), new RequirementConfig("TrophyDeer", 1, 0, true) }
                },
                new PieceDef {
                    Id = "ArmorNorseBoneLegs", DisplayName = "Beinhamr Greaves",
                    Description = "Fur-wrapped leggings with bone guards at the knee and shin, under a feathered kilt hung with bone.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorLeatherLegs",
                    IconName = "ArmorNorseBoneLegs_icon", TexBase = "NorseBoneLegs",
                    DefaultArmor = 3f, Weight = 4f, Durability = 1000f, MoveMod = -0.02f, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("DeerHide", 4, 2, true), new RequirementConfig("LeatherScraps", 6, 3, true), new RequirementConfig("Feathers", 4, 2, true) }
                },

                // ---- Myrkviðr (Myrkwood) ----
                new PieceDef {
                    Id = "HelmetNoreBlackForest", SetKey = Set2Id, SetTitle = Set2DisplayName, SetSize = 3,
                    DisplayName = "Myrkviðr Helm",
                    Description = "A riveted iron cap with a mail aventail.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetBronze",
                    IconName = "HelmetNoreBlackForest_icon", TexBase = "NoreBlackForestHelm",
                    DefaultArmor = 7f, Weight = 3f, Durability = 1000f, Station = CraftingStations.Forge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("Bronze", 5, 3, true), new RequirementConfig("DeerHide", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorNoreBlackForestChest", SetKey = Set2Id, SetTitle = Set2DisplayName, SetSize = 3,
                    DisplayName = "Myrkviðr Hauberk",
                    Description = "Mail and plate over a padded tunic, with fur-trimmed sleeves.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorBronzeChest",
                    IconName = "ArmorNoreBlackForestChest_icon", TexBase = "NoreBlackForestChest",
                    DefaultArmor = 7f, Weight = 10f, Durability = 1000f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("Bronze", 5, 3, true), new RequirementConfig("DeerHide", 2, 1, true), new RequirementConfig("TrollHide", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorNoreBlackForestLegs", SetKey = Set2Id, SetTitle = Set2DisplayName, SetSize = 3,
                    DisplayName = "Myrkviðr Trousers",
                    Description = "Quilted trousers with fur cuffs and tall leather boots.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorBronzeLegs",
                    IconName = "ArmorNoreBlackForestLegs_icon", TexBase = "NoreBlackForestLegs",
                    DefaultArmor = 7f, Weight = 10f, Durability = 1000f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("Bronze", 5, 3, true), new RequirementConfig("DeerHide", 2, 1, true) }
                },
                new PieceDef {
                    Id = "CapeNoreBlackForest", SetKey = null, SetTitle = null, SetSize = 0,
                    DisplayName = "Myrkviðr Bear Cloak",
                    Description = "A heavy stitched bear pelt, paws and all.",
                    Type = ItemDrop.ItemData.ItemType.Shoulder, VanillaTemplate = "CapeTrollHide",
                    IconName = "CapeNoreBlackForest_icon", TexBase = "NoreBlackForestCape",
                    DefaultArmor = 1f, Weight = 4f, Durability = 500f, Resist = HitData.DamageType.Frost,
                    Station = CraftingStations.Forge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("TrollHide", 10, 5, true), new RequirementConfig("BoneFragments", 10, 5, true) }
                },

                // ---- Mirewarden (Black Forest): venom for melee attackers ----
                new PieceDef {
                    Id = "HelmetMirewarden", SetKey = Set3Id, SetTitle = Set3DisplayName, SetSize = 3,
                    DisplayName = "Mýrvörðr Helm",
                    Description = "A rusted spangenhelm band over a tar-stiffened hood, wound with bog roots.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetIron",
                    IconName = "HelmetMirewarden_icon", TexBase = "MirewardenHelm",
                    DefaultArmor = 11f, Weight = 3f, Durability = 1000f, Resist = HitData.DamageType.Poison,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Iron", 4, 2, true), new RequirementConfig("Guck", 6, 3, true), new RequirementConfig("LeatherScraps", 4, 2, true) }
                },
                new PieceDef {
                    Id = "ArmorMirewardenChest", SetKey = Set3Id, SetTitle = Set3DisplayName, SetSize = 3,
                    DisplayName = "Mýrvörðr Jerkin",
                    Description = "Tarred hide sealed with guck, slung with wraith chain. Something still clings to the back.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorIronChest",
                    IconName = "ArmorMirewardenChest_icon", TexBase = "MirewardenChest",
                    DefaultArmor = 11f, Weight = 8f, Durability = 1000f, MoveMod = -0.02f, Weak = HitData.DamageType.Frost,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Iron", 6, 3, true), new RequirementConfig("Chain", 2, 1, true), new RequirementConfig("Guck", 8, 4, true), new RequirementConfig("TrollHide", 4, 2, true) }
                },
                new PieceDef {
                    Id = "ArmorMirewardenLegs", SetKey = Set3Id, SetTitle = Set3DisplayName, SetSize = 3,
                    DisplayName = "Mýrvörðr Leggings",
                    Description = "Tarred wraps, riveted knee caps and boots that have never once been dry.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorIronLegs",
                    IconName = "ArmorMirewardenLegs_icon", TexBase = "MirewardenLegs",
                    DefaultArmor = 11f, Weight = 8f, Durability = 1000f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Iron", 4, 2, true), new RequirementConfig("Guck", 6, 3, true), new RequirementConfig("Root", 10, 5, true), new RequirementConfig("DeerHide", 4, 2, true) }
                },
                new PieceDef {
                    Id = "CapeMirewarden", SetKey = null, SetTitle = null, SetSize = 0,
                    DisplayName = "Mýrvörðr Cloak",
                    Description = "A root-laced mantle over a guck-stained hide cloak. Rain simply slides off it. Immune to Wet.",
                    Type = ItemDrop.ItemData.ItemType.Shoulder, VanillaTemplate = "CapeTrollHide",
                    IconName = "CapeMirewarden_icon", TexBase = "MirewardenCape",
                    DefaultArmor = 1f, Weight = 4f, Durability = 1000f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Guck", 10, 5, true), new RequirementConfig("Root", 6, 3, true), new RequirementConfig("TrollHide", 4, 2, true), new RequirementConfig("Bloodbag", 4, 2, true) }
                },

                // ---- Fellwalker (Mountains): a mountain warden, frost immunity and a wing to catch the air ----
                new PieceDef {
                    Id = "HelmetFellwalker", SetKey = Set4Id, SetTitle = Set4DisplayName, SetSize = 3,
                    DisplayName = "Fjallgengr Helm",
                    Description = "Obsidian plates laced over hardened leather, a silver brow band and a ridge of frost crystal.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetDrake",
                    IconName = "HelmetFellwalker_icon", TexBase = "FellwalkerHelm",
                    DefaultArmor = 15f, Weight = 3f, Durability = 1200f, Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Silver", 4, 2, true), new RequirementConfig("Obsidian", 10, 5, true), new RequirementConfig("Crystal", 2, 1, true), new RequirementConfig("WolfPelt", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorFellwalkerChest", SetKey = Set4Id, SetTitle = Set4DisplayName, SetSize = 3,
                    DisplayName = "Fjallgengr Coat",
                    Description = "A quilted frost-blue coat under obsidian lamellar, with a golem-stone shoulder, rope and pitons.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorWolfChest",
                    IconName = "ArmorFellwalkerChest_icon", TexBase = "FellwalkerChest",
                    DefaultArmor = 15f, Weight = 8f, Durability = 1200f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Silver", 6, 3, true), new RequirementConfig("Obsidian", 20, 10, true), new RequirementConfig("Crystal", 4, 2, true), new RequirementConfig("WolfPelt", 4, 2, true) }
                },
                new PieceDef {
                    Id = "ArmorFellwalkerLegs", SetKey = Set4Id, SetTitle = Set4DisplayName, SetSize = 3,
                    DisplayName = "Fjallgengr Leggings",
                    Description = "Quilted trousers with obsidian thigh plates and knee caps, and fur-lined boots spiked for ice.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorWolfLegs",
                    IconName = "ArmorFellwalkerLegs_icon", TexBase = "FellwalkerLegs",
                    DefaultArmor = 15f, Weight = 8f, Durability = 1200f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("Silver", 4, 2, true), new RequirementConfig("Obsidian", 15, 8, true), new RequirementConfig("WolfFang", 4, 2, true), new RequirementConfig("WolfPelt", 4, 2, true) }
                },
                new PieceDef {
                    Id = "CapeFellwalker", SetKey = null, SetTitle = null, SetSize = 0,
                    DisplayName = "Fjallgengr Wing Cloak",
                    Description = "A drake's wing folded into a cloak. It catches the air: you fall slower and land softer.",
                    Type = ItemDrop.ItemData.ItemType.Shoulder, VanillaTemplate = "CapeWolf",
                    IconName = "CapeFellwalker_icon", TexBase = "FellwalkerCape",
                    DefaultArmor = 1f, Weight = 4f, Durability = 1200f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("TrophyHatchling", 2, 1, true), new RequirementConfig("FreezeGland", 8, 4, true), new RequirementConfig("WolfPelt", 4, 2, true), new RequirementConfig("Crystal", 2, 1, true) }
                },

                // ---- Vellfari (Plains): a saffron horseman in lamellar ----
                new PieceDef {
                    Id = "HelmetVellfari", SetKey = Set5Id, SetTitle = Set5DisplayName, SetSize = 3,
                    DisplayName = "Vellfari Helm",
                    Description = "A blackened nasal helm with riveted cheek guards and a neck guard, made for long days under an open sky.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetPadded",
                    IconName = "HelmetVellfari_icon", TexBase = "VellfariHelm",
                    DefaultArmor = 21f, Weight = 3f, Durability = 1400f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("BlackMetal", 5, 3, true), new RequirementConfig("LinenThread", 4, 2, true), new RequirementConfig("LoxPelt", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorVellfariChest", SetKey = Set5Id, SetTitle = Set5DisplayName, SetSize = 3,
                    DisplayName = "Vellfari Lamellar",
                    Description = "Knotwork-tooled lox-leather lamellar over a saffron linen tunic, its seams sealed with tar. Needle-proof where it counts.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorPaddedCuirass",
                    IconName = "ArmorVellfariChest_icon", TexBase = "VellfariChest",
                    DefaultArmor = 21f, Weight = 8f, Durability = 1400f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("BlackMetal", 8, 4, true), new RequirementConfig("LinenThread", 10, 5, true), new RequirementConfig("LoxPelt", 4, 2, true), new RequirementConfig("Tar", 6, 3, true) }
                },
                new PieceDef {
                    Id = "ArmorVellfariLegs", SetKey = Set5Id, SetTitle = Set5DisplayName, SetSize = 3,
                    DisplayName = "Vellfari Breeches",
                    Description = "Loose linen breeches, tarred leg wraps, black-metal greaves and soft lox-hide boots.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorPaddedGreaves",
                    IconName = "ArmorVellfariLegs_icon", TexBase = "VellfariLegs",
                    DefaultArmor = 21f, Weight = 7f, Durability = 1400f, MoveMod = -0.02f,
                    Station = CraftingStations.Forge, StationLevel = 2,
                    Requirements = new[] { new RequirementConfig("BlackMetal", 6, 3, true), new RequirementConfig("LinenThread", 8, 4, true), new RequirementConfig("LoxPelt", 3, 2, true), new RequirementConfig("Tar", 4, 2, true) }
                },

                // ---- Þokufari (Swamp): a mist-farer in carapace scale ----
                new PieceDef {
                    Id = "HelmetThokufari", SetKey = Set6Id, SetTitle = Set6DisplayName, SetSize = 3,
                    DisplayName = "Þokufari Helm",
                    Description = "A nasal helm of overlapping carapace scales over a knotwork brow band, with scaled cheek guards for the fog-bound heights.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetPadded",
                    IconName = "HelmetThokufari_icon", TexBase = "ThokufariHelm",
                    DefaultArmor = 24f, Weight = 3f, Durability = 1600f,
                    Station = CraftingStations.BlackForge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("ScaleHide", 6, 3, true), new RequirementConfig("Iron", 4, 2, true), new RequirementConfig("JuteBlue", 2, 1, true), new RequirementConfig("Carapace", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorThokufariChest", SetKey = Set6Id, SetTitle = Set6DisplayName, SetSize = 3,
                    DisplayName = "Þokufari Scale Coat",
                    Description = "A long blue wool coat faced with carapace scale, layered scale pauldrons and bracers, a sap lamp at the belt.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorPaddedCuirass",
                    IconName = "ArmorThokufariChest_icon", TexBase = "ThokufariChest",
                    DefaultArmor = 24f, Weight = 8f, Durability = 1600f, MoveMod = -0.02f,
                    Station = CraftingStations.BlackForge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("ScaleHide", 10, 5, true), new RequirementConfig("JuteBlue", 6, 3, true), new RequirementConfig("Iron", 6, 3, true), new RequirementConfig("Carapace", 4, 2, true) }
                },
                new PieceDef {
                    Id = "ArmorThokufariLegs", SetKey = Set6Id, SetTitle = Set6DisplayName, SetSize = 3,
                    DisplayName = "Þokufari Greaves",
                    Description = "Blue wool trousers with carapace knee cops and shin greaves, and strapped boots.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorPaddedGreaves",
                    IconName = "ArmorThokufariLegs_icon", TexBase = "ThokufariLegs",
                    DefaultArmor = 24f, Weight = 7f, Durability = 1600f, MoveMod = -0.02f,
                    Station = CraftingStations.BlackForge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("ScaleHide", 8, 4, true), new RequirementConfig("JuteBlue", 4, 2, true), new RequirementConfig("Iron", 4, 2, true), new RequirementConfig("Carapace", 2, 1, true) }
                },

                // ---- Huldr (Meadows) ----
                new PieceDef {
                    Id = "HelmetHuldr", SetKey = Set7Id, SetTitle = Set7DisplayName, SetSize = 3,
                    DisplayName = "Huldr Hood",
                    Description = "A scaled leather cap with a rune-cut brow plate of Yggdrasil wood and a blue jute scarf drawn over the face.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetLeather",
                    IconName = "HelmetHuldr_icon", TexBase = "HuldrHelm",
                    DefaultArmor = 14f, Weight = 2f, Durability = 1200f, Station = CraftingStations.BlackForge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("ScaleHide", 4, 2, true), new RequirementConfig("JuteBlue", 4, 2, true), new RequirementConfig("YggdrasilWood", 4, 2, true) }
                },
                new PieceDef {
                    Id = "ArmorHuldrChest", SetKey = Set7Id, SetTitle = Set7DisplayName, SetSize = 3,
                    DisplayName = "Huldr Jerkin",
                    Description = "A quilted scale-hide jerkin with a carved Yggdrasil-wood breastplate, rune-cut wooden bracers and mandible toggles. A knife rides at the hip.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorLeatherChest",
                    IconName = "ArmorHuldrChest_icon", TexBase = "HuldrChest",
                    DefaultArmor = 14f, Weight = 5f, Durability = 1200f, Station = CraftingStations.BlackForge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("ScaleHide", 8, 4, true), new RequirementConfig("YggdrasilWood", 6, 3, true), new RequirementConfig("JuteBlue", 4, 2, true), new RequirementConfig("Mandible", 2, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorHuldrLegs", SetKey = Set7Id, SetTitle = Set7DisplayName, SetSize = 3,
                    DisplayName = "Huldr Leggings",
                    Description = "Quilted leggings with rune-carved Yggdrasil-wood shin plates and soft, quiet shoes.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorLeatherLegs",
                    IconName = "ArmorHuldrLegs_icon", TexBase = "HuldrLegs",
                    DefaultArmor = 14f, Weight = 4f, Durability = 1200f, Station = CraftingStations.BlackForge, StationLevel = 1,
                    Requirements = new[] { new RequirementConfig("ScaleHide", 6, 3, true), new RequirementConfig("YggdrasilWood", 4, 2, true), new RequirementConfig("Mandible", 2, 1, true) }
                },

                // ---- Glóðvarðr (Ash Lands): a molten warden at the end of the road ----
                new PieceDef {
                    Id = "HelmetGlodvard", SetKey = Set8Id, SetTitle = Set8DisplayName, SetSize = 3,
                    DisplayName = "Glóðvarðr Helm",
                    Description = "A cap of charred asksvin hide bound with flametal bands, with long hide cheek guards and a celestial feather at the temple.",
                    Type = ItemDrop.ItemData.ItemType.Helmet, VanillaTemplate = "HelmetPadded",
                    IconName = "HelmetGlodvard_icon", TexBase = "GlodvardHelm",
                    DefaultArmor = 33f, Weight = 3f, Durability = 1800f,
                    Station = CraftingStations.BlackForge, StationLevel = 3,
                    Requirements = new[] { new RequirementConfig("AskHide", 6, 3, true), new RequirementConfig("FlametalNew", 4, 2, true), new RequirementConfig("MorgenSinew", 2, 1, true), new RequirementConfig("CelestialFeather", 1, 1, true) }
                },
                new PieceDef {
                    Id = "ArmorGlodvardChest", SetKey = Set8Id, SetTitle = Set8DisplayName, SetSize = 3,
                    DisplayName = "Glóðvarðr Coat",
                    Description = "A long coat of charred asksvin hide under ember-cracked flametal plates, feather-trimmed pauldrons and a molten core set in the belt.",
                    Type = ItemDrop.ItemData.ItemType.Chest, VanillaTemplate = "ArmorPaddedCuirass",
                    IconName = "ArmorGlodvardChest_icon", TexBase = "GlodvardChest",
                    DefaultArmor = 33f, Weight = 9f, Durability = 1800f, MoveMod = -0.02f,
                    Station = CraftingStations.BlackForge, StationLevel = 3,
                    Requirements = new[] { new RequirementConfig("AskHide", 12, 6, true), new RequirementConfig("FlametalNew", 10, 5, true), new RequirementConfig("MoltenCore", 1, 1, true), new RequirementConfig("CelestialFeather", 4, 2, true) }
                },
                new PieceDef {
                    Id = "ArmorGlodvardLegs", SetKey = Set8Id, SetTitle = Set8DisplayName, SetSize = 3,
                    DisplayName = "Glóðvarðr Greaves",
                    Description = "Scaled asksvin-hide trousers with glowing flametal knee and shin plates and wrapped boots.",
                    Type = ItemDrop.ItemData.ItemType.Legs, VanillaTemplate = "ArmorPaddedGreaves",
                    IconName = "ArmorGlodvardLegs_icon", TexBase = "GlodvardLegs",
                    DefaultArmor = 33f, Weight = 8f, Durability = 1800f, MoveMod = -0.02f,
                    Station = CraftingStations.BlackForge, StationLevel = 3,
                    Requirements = new[] { new RequirementConfig("AskHide", 10, 5, true), new RequirementConfig("FlametalNew", 8, 4, true), new RequirementConfig("MorgenSinew", 3, 2, true) }
                }
            };

            BindConfig();
            _bundle = LoadBundle();
            PrefabManager.OnVanillaPrefabsAvailable += AddArmorSet;
            try {
                var ids = new List<string>();
                foreach (var pd in _pieces) ids.Add(pd.Id);
                Upgraders.Install(ids);
            }
            catch (Exception e) { Logger.LogWarning("Forge of Potential support off: " + e.Message); }

            try { new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly); }
            catch (Exception e) { Logger.LogError("Harmony patch failed; custom armor meshes will not display correctly: " + e); }
            try { BodyCut.Install(new Harmony(PluginGuid + ".bodycut")); }
            catch (Exception e) { Logger.LogError("Body hiding could not be installed: " + e); }
            try { MirewardenEffects.Install(new Harmony(PluginGuid + ".mirewarden")); }
            catch (Exception e) { Logger.LogError("Mirewarden effects could not be installed: " + e); }
            try { FellwalkerEffects.Install(new Harmony(PluginGuid + ".fellwalker")); }
            catch (Exception e) { Logger.LogError("Fellwalker effects could not be installed: " + e); }
            try { GlodvardEffects.Install(new Harmony(PluginGuid + ".glodvard")); }
            catch (Exception e) { Logger.LogError("Glodvard effects could not be installed: " + e); }
            try { MistlandsEffects.Install(new Harmony(PluginGuid + ".mistlands")); }
            catch (Exception e) { Logger.LogError("Mistlands set effects could not be installed: " + e); }
            try { VellfariEffects.Install(new Harmony(PluginGuid + ".vellfari")); }
            catch (Exception e) { Logger.LogError("Vellfari effects could not be installed: " + e); }

        }

        private float _nextTestCheck;
        private static bool _devChecked, _devFolder;
        private void Update()
        {
            if (Time.unscaledTime < _nextTestCheck) return;
            _nextTestCheck = Time.unscaledTime + 3f;
            MirewardenGlow.Poll();
            if (!_devChecked) { _devChecked = true; try { _devFolder = Directory.Exists(@"C:\PeltaLixArmor\debug\agent"); } catch (Exception) { _devFolder = false; } }
            DebugDumps = _devFolder; // ArmorBoneRemap's fit report and OBJ dumps belong to the developer folder too
            // Without the developer folder InGameTest.Poll does not run, so the warm-up is polled here.
            if (!_devFolder) { try { EquipWarm.Poll(this); } catch (Exception) { } return; }
            InGameTest.Poll(this);
            AnimDump.Poll(this); // dev-only
        }

        private void BindConfig()
        {
            foreach (var def in _pieces)
                def.Armor = BindSynced("Armor", def.Id + " armor", def.DefaultArmor, $"Base armor value of {def.DisplayName}.");

            DebugHideBody = Config.Bind("Debug", "Hide player body (test only)", false, "TEST ONLY: hides the player's body while custom armor is worn, to see the whole armor mesh.").Value;
            RemoveVanillaBodyPaint = Config.Bind("Visuals", "Remove vanilla body paint", true, "Stop the cloned vanilla item painting leather trousers/shirt onto the player's body under the armor.").Value;
            HelmetHidesHair = Config.Bind("Visuals", "Helmet hides hair", true, "Hide the character's hair while the deer helm is worn (it would poke through the skull).").Value;
            HideHeadUnderHelmet = Config.Bind("Visuals", "Hide head under helmet", true, "Do not draw the top and back of the head inside the deer helm's skull, so it cannot poke through.").Value;
            HelmetHidesBeard = Config.Bind("Visuals", "Helmet hides beard", false, "Hide the character's beard while the deer helm is worn.").Value;
            HideBodyUnderLegs = Config.Bind("Visuals", "Hide body under leg armor", true, "Do not draw the player's own legs while the leg armor is worn, so skin cannot poke through it.").Value;
            HideBodyUnderChest = Config.Bind("Visuals", "Hide body under chest armor", true, "Do not draw the player's own torso and arms while one of this mod's chest pieces is worn, so skin cannot poke through it.").Value;
            CapePhysics = Config.Bind("Visuals", "Cape physics", true, "Capes from this mod hang and swing (spring bones: gravity, lag behind movement, pushed out of the back and legs).").Value;
            CapeVanillaCloth = Config.Bind("Visuals", "Cape physics: hidden Unity Cloth driver (experimental)", false, "Experimental: the cloaks follow a hidden Unity Cloth. Off (default): the mod's own cloth-like chain simulation.").Value;
            CapeMagica = Config.Bind("Visuals", "Cape physics: game cloth", true, "Capes from this mod are simulated by the game's own cloth system (MagicaCloth, like the vanilla capes: wind, body colliders). Off: the mod's spring chains.").Value;
            CapeClothDetail = Mathf.Clamp(Config.Bind("Visuals", "Cape physics: game cloth coarseness", 0.04f, "How coarse the simulated net under a cape is, as a fraction of the cape's size (0.01 fine and slow, 0.1 coarse). Default 0.04.").Value, 0.005f, 0.2f);
            CapeWindShelter = Config.Bind("Visuals", "Cape physics: game cloth wind shelter", true, "Use the game's wind shelter on the capes (less wind indoors and in shelter), as on the vanilla capes.").Value;
            FitAllAtLogin = Config.Bind("Performance", "Fit all pieces at login", true, "Every armor piece of this mod is fitted to your character while the loading screen is up (about 3-4 s longer loading), so no piece ever pauses the game when it is crafted, picked up or put on. Off: only the pieces you carry are fitted at login (a piece you get later is fitted when it comes into your inventory, one short hitch).").Value;
            NeckFull = Config.Bind("Visuals", "Full neck, collars fitted round it", true, "The neck is drawn at its full size under every chest piece, and the chest piece's collar is moved clear of it and turns with it. Off: the old thinned neck.").Value;
            SmoothKnees = Config.Bind("Visuals", "Smooth knees", true, "Leg pieces bend smoothly over the knee (thigh and shin blended over 16 cm) and their small loose pieces (stitches, studs) ride with the surface under them. Off: the weights the pieces were built with.").Value;
            RigidSmallParts = Config.Bind("Visuals", "Small chest pieces move as one", true, "Small separate pieces of a chest piece (vial, knife, studs, spikes) and pieces touching them share one set of bone weights, so they stay rigid and together.").Value;
            BackFaces = Config.Bind("Visuals", "Draw armor sheets from both sides", true, "Open parts of chest and leg pieces (coat skirts, hanging leather, kilt decorations) are drawn from behind too, so no gaps show from below or behind.").Value;
            ArmFollow = Config.Bind("Visuals", "Sleeves follow the upper arm", true, "Sleeves of chest pieces near the shoulder follow the upper arm as much as the body's own skin does (they lagged with the shoulder: bulges, stretching, arm through the pauldron).").Value;
            FillHoles = Config.Bind("Visuals", "Close holes in leg armor", true, "Closes the open slits at the crotch of the Mirewarden trousers.").Value;
            SkinFollow = Config.Bind("Visuals", "Armor bends with the body (experimental)", false, "Chest and leg pieces take their bone weights from the body's own skin under them (smooth knees, hips, armpits); separate plates stay rigid on one bone. Off: the weights the pieces were built with.").Value;
            SkirtNoRise = Config.Bind("Visuals", "Skirts never rise above level", true, "No part of a skirt or kilt may point more than about 20 degrees upwards, so it cannot flip up or turn inside out in a crouch.").Value;
            SkirtPhysics = Config.Bind("Visuals", "Skirt physics", true, "The hide strips of the Mirewarden jerkin hang and swing (spring bones, pushed aside by the legs).").Value;
            SkirtMagica = Config.Bind("Visuals", "Skirt physics: game cloth", true, "Coat skirts and the Norse kilt are simulated by the game's own cloth system (MagicaCloth), with capsules round the legs. Off: the mod's spring chains.").Value;
            OffHandGrip = Config.Bind("Visuals", "Off-hand grip when crouching", true, "Keep the left hand closed round a held item (second dagger, axe, shield...) while crouching; the game's sneak animation opens it.").Value;
            CapeClothEnabled = Config.Bind("Visuals", "Cape cloth physics (experimental)", false, "Let capes from this mod swing as cloth. Off: the cape is fitted to the body and moves with the back and thighs (steady, no flicker).").Value;
            CapeSwing = Config.Bind("Visuals", "Cape swing (m)", CapeSwing, new ConfigDescription("How far (metres) the bottom of a cape may move away from its resting shape.", new AcceptableValueRange<float>(0f, 1f))).Value;
            KiltClothEnabled = Config.Bind("Visuals", "Kilt cloth physics (experimental)", false, "Simulate the front flap of the bone armor's kilt as cloth. Off: the kilt stays in one piece with its charms.").Value;
            KiltSwing = Config.Bind("Visuals", "Kilt swing distance (m)", KiltSwing, new ConfigDescription("How far (metres) the bottom of the kilt's front flap may move away from its resting shape.", new AcceptableValueRange<float>(0f, 0.5f))).Value;
            BodyCutFraction = Config.Bind("Visuals", "Body cut height", BodyCutFraction, new ConfigDescription("Advanced: where the hidden part of the body ends, as a fraction of body height. The armor is fitted for 0.505; only change this together with the fit script.", new AcceptableValueRange<float>(0.4f, 0.6f))).Value;

            _brightness = Config.Bind("Visuals", "Brightness", 1.0f, new ConfigDescription("Tint multiplier for the armor textures (1 = as baked; try 1.2-1.5 if the armor looks too dark).", new AcceptableValueRange<float>(0.5f, 2.0f)));
            _metallic = Config.Bind("Visuals", "Metallic", 0.0f, new ConfigDescription("How metallic the armor surface is (0 = fur/leather/bone, 1 = polished metal).", new AcceptableValueRange<float>(0f, 1f)));
            _glossiness = Config.Bind("Visuals", "Glossiness", 0.3f, new ConfigDescription("Overall sheen of the armor (0 = matte, 1 = wet-looking).", new AcceptableValueRange<float>(0f, 1f)));
            _normalStrength = Config.Bind("Visuals", "Normal strength", 0.7f, new ConfigDescription("Strength of the baked surface detail (normal map). Lower if fur looks quilted or noisy.", new AcceptableValueRange<float>(0f, 2f)));
            DoubleSided = Config.Bind("Visuals", "Double-sided armor", true, "Draw both sides of the armor meshes. The models need this or parts of them are invisible in game.").Value;

            _armorPerLevel = BindSynced("Armor", "Armor per upgrade level", 2f, "Extra armor gained per upgrade level, for helmets, chests and legs (vanilla: 2). Capes always gain 1, as in vanilla.");
            var armorSchema = Config.Bind("Armor", "Armor values version", 0, "Internal: which armor rebalance this config file has taken. Do not edit.");
            if (armorSchema.Value < 272)
            {
                // One-time after an armor rebalance: the per-piece values are reset; edits made afterwards stay.
                foreach (var pd in _pieces) pd.Armor.Value = pd.DefaultArmor;
                _armorPerLevel.Value = 2f;
                armorSchema.Value = 272;
            }
            _setCarryWeight = BindSynced("Set bonus", "Carry weight", 50f, "Extra carry weight while wearing all three pieces.");
            _setRunStaminaReduction = BindSynced("Set bonus", "Run stamina reduction", 0.10f, "Fraction less stamina drained while running with the full set (0.10 = 10%).");
            MirewardenSwimBonus = BindSynced(Set3Id, "Swim skill bonus", 15f, "Swimming skill bonus while wearing the Mirewarden helm, jerkin and leggings.");
            MirewardenVenomDamage = BindSynced(Set3Id, "Venom poison damage", 10f, "Poison damage dealt (over time) to an enemy that hits a player wearing the full Mirewarden set in melee.");
            MirewardenVenomRange = BindSynced(Set3Id, "Venom melee range", 3.5f, "Only attackers this close (metres) when they hit count as melee.");
            FellwalkerStamina = BindSynced(Set4Id, "Set stamina bonus", 30f, "Extra maximum stamina while wearing the Fellwalker helm, coat and leggings.");
            MirewardenMist = Config.Bind("Visuals", "Mirewarden mist", true, "A faint green mist and glow around a player wearing the Mirewarden helm, jerkin and leggings.").Value;
            MirewardenMistStrength = Config.Bind("Visuals", "Mirewarden mist opacity", 0.07f, new ConfigDescription("How visible the mist is (0 = invisible, 0.4 = thick).", new AcceptableValueRange<float>(0f, 0.5f))).Value;
            _glow = Config.Bind("Visuals", "Guck glow", 2.5f, new ConfigDescription("Brightness of the glowing guck (vials, slime) on the Mirewarden pieces. 0 = off.", new AcceptableValueRange<float>(0f, 8f)));
            FellwalkerGlideFallSpeed = BindSynced(Set4Id, "Wing cloak fall speed", 10f, "Fastest fall speed (m/s) while wearing the Fellwalker Wing Cloak. The game's feather cape is 5; lower = slower fall.");
            FellwalkerGlideFallDamage = BindSynced(Set4Id, "Wing cloak fall damage", 0.5f, "Fraction of fall damage still taken while wearing the Fellwalker Wing Cloak (0.5 = half).");
            VellfariStaminaRegen = BindSynced(Set5Id, "Set stamina regeneration bonus", 0.10f, "Faster stamina regeneration while wearing the Vellfari helm, lamellar and breeches (0.10 = 10%).");
            VellfariCarryWeight = BindSynced(Set5Id, "Set carry weight", 50f, "Extra carry weight while wearing the Vellfari helm, lamellar and breeches.");
            VellfariTarResistance = BindSynced(Set5Id, "Set tar resistance", 1f, "1 = never tarred (tar pits, growths). Between 0 and 1: being tarred lasts that much less (0.5 = half as long). 0 = off.");
            ThokufariJumpSkill = BindSynced(Set6Id, "Set jump skill bonus", 15f, "Extra Jump skill while wearing the Þokufari helm, coat and greaves.");
            ThokufariJumpStamina = BindSynced(Set6Id, "Set jump stamina reduction", 0.25f, "Less stamina used per jump with the Þokufari set (0.25 = 25% less).");
            HuldrSneakSkill = BindSynced(Set7Id, "Set sneak skill bonus", 15f, "Extra Sneak skill while wearing the Huldr hood, jerkin and leggings.");
            HuldrKnivesSkill = BindSynced(Set7Id, "Set knives skill bonus", 15f, "Extra Knives skill while wearing the Huldr hood, jerkin and leggings.");
            HuldrBowsSkill = BindSynced(Set7Id, "Set bows skill bonus", 15f, "Extra Bows skill while wearing the Huldr set.");
            HuldrCrossbowsSkill = BindSynced(Set7Id, "Set crossbows skill bonus", 15f, "Extra Crossbows skill while wearing the Huldr set.");
            HuldrMistRadius = BindSynced(Set7Id, "Set mist clearing radius", 0.5f, "Mist cleared around the wearer, as a fraction of the Wisplight's radius (0.5 = half; 0 = off).");
            ThokufariEitr = BindSynced(Set6Id, "Set eitr bonus", 20f, "Extra maximum eitr while wearing the Þokufari helm, coat and greaves.");
            GlodvardHealth = BindSynced(Set8Id, "Set maximum health bonus", 40f, "Extra maximum health while wearing the Glóðvarðr helm, coat and greaves.");
            GlodvardFuryMax = BindSynced(Set8Id, "Set damage bonus at low health", 0.30f, "Extra damage at (or below) the low-health mark (0.30 = +30%); none at full health, rising evenly in between.");
            GlodvardFuryLowHealth = BindSynced(Set8Id, "Set low health mark", 0.20f, "Health fraction at which the full damage bonus is reached (0.20 = 20% health).");
            BeinhamrSpeed = BindSynced(SetDisplayName, "Set movement speed bonus", 0.05f, "Faster movement while wearing the Beinhamr helm, cuirass and greaves (0.05 = 5%).");
            BeinhamrRunStamina = BindSynced(SetDisplayName, "Set run stamina reduction", 0.15f, "Less stamina used while running with the Beinhamr set (0.15 = 15% less).");
            MyrkvidrCarry = BindSynced("Myrkvidr", "Set carry weight bonus", 30f, "Extra carry weight while wearing the Myrkviðr set.");
            MyrkvidrAttackStamina = BindSynced("Myrkvidr", "Set attack stamina reduction", 0.10f, "Less stamina used per attack with the Myrkviðr set (0.10 = 10% less).");
        }

        private ConfigEntry<T> BindSynced<T>(string section, string key, T value, string description)
        {
            var as_ = new ConfigurationManagerAttributes { IsAdminOnly = true };
            return Config.Bind(section, key, value, new ConfigDescription(description, null, as_));
        }

        private AssetBundle LoadBundle()
        {
            try
            {
                var local = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location) ?? "", BundleName);
                if (System.IO.File.Exists(local))
                {
                    var b = AssetBundle.LoadFromFile(local);
                    if (b != null) return b;
                    Logger.LogWarning("Could not open the 'armorbundle' file next to the DLL; trying the embedded copy.");
                }
                var bundle = AssetUtils.LoadAssetBundleFromResources(BundleName, Assembly.GetExecutingAssembly());
                if (bundle == null) Logger.LogWarning("The armor models were not found: put the 'armorbundle' file next to ArmorSet.dll (" + local + "). Using vanilla placeholders.");
                return bundle;
            }
            catch (Exception e) { Logger.LogWarning("Could not load asset bundle, using vanilla placeholders: " + e.Message); return null; }
        }

        private void AddArmorSet()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddArmorSet;
            try
            {
                var items = new List<CustomItem>();
                var defOf = new Dictionary<CustomItem, PieceDef>();
                foreach (var def in _pieces)
                {
                    CustomItem item = null;
                    try { item = CreatePiece(def); }
                    catch (Exception e) { Logger.LogError(def.Id + " could not be created: " + e); }
                    if (item == null) continue;
                    items.Add(item);
                    defOf[item] = def;
                }
                if (items.Count == 0) { Logger.LogError("No armor pieces could be created."); return; }

                var setEffects = new Dictionary<string, StatusEffect>();
                foreach (var item in items)
                {
                    var def = defOf[item];
                    StatusEffect effect;
                    if (string.IsNullOrEmpty(def.SetKey))
                    {
                        if (def.Id == "CapeFellwalker")
                        {
                            try { item.ItemDrop.m_itemData.m_shared.m_equipStatusEffect = FellwalkerEffects.CreateGlideEffect(GetIcon(item)); }
                            catch (Exception e) { Logger.LogWarning("Fellwalker cloak effect: " + e.Message); }
                        }
                        ItemManager.Instance.AddItem(item);
                        continue;
                    }

                    if (!setEffects.TryGetValue(def.SetKey, out effect))
                    {
                        effect = CreateSetEffect(GetIcon(item), def.SetKey, def.SetTitle);
                        setEffects[def.SetKey] = effect;
                    }
                    item.ItemDrop.m_itemData.m_shared.m_setStatusEffect = effect;
                    ItemManager.Instance.AddItem(item);
                }

                Log.LogInfo($"Registered {items.Count} armor pieces.");
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to register armor set: " + e);
            }
            finally
            {
                if (_bundle != null) _bundle.Unload(false);
            }
        }

        private CustomItem CreatePiece(PieceDef def)
        {
            var config = new ItemConfig
            {
                Name = def.DisplayName,
                Description = def.Description,
                CraftingStation = def.Station,
                MinStationLevel = def.StationLevel,
                Requirements = def.Requirements
            };

            var bundleIcon = _bundle != null ? _bundle.LoadAsset<Sprite>(def.IconName) : null;
            if (bundleIcon != null) config.Icons = new[] { bundleIcon };

            var item = new CustomItem(def.Id, def.VanillaTemplate, config);
            if (item.ItemDrop == null)
            {
                Logger.LogError(def.Id + ": item has no ItemDrop component, skipping.");
                return null;
            }

            var bundleVisual = _bundle != null ? _bundle.LoadAsset<GameObject>(def.Id + "_visual") : null;
            if (bundleVisual != null) ApplyVisual(item.ItemPrefab, bundleVisual, def);
            else Log.LogInfo($"{def.Id}: no '{def.Id}_visual' in the bundle, using the vanilla {def.VanillaTemplate} look as a placeholder.");

            ApplyStats(item.ItemDrop.m_itemData.m_shared, def);
            return item;
        }

        // Uses the exported mesh/bone/material data to give the vanilla leather item the custom look.
        private void ApplyVisual(GameObject itemPrefab, GameObject visual, PieceDef def)
        {
            var attach = visual.transform.Find(def.AttachName) ?? visual.transform.Find("attach_skin");
            if (attach == null)
            {
                Logger.LogError($"{def.Id}_visual has no '{def.AttachName}' child; keeping the vanilla look.");
                return;
            }

            Material vanillaMaterial = null;
            foreach (var child in itemPrefab.transform.Cast<Transform>().ToList())
            {
                if (child.name.StartsWith("attach_skin") || child.name == def.AttachName)
                {
                    if (vanillaMaterial == null)
                    {
                        var smr = child.GetComponentInChildren<SkinnedMeshRenderer>(true);
                        if (smr != null) vanillaMaterial = smr.sharedMaterial;
                    }
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            // Re-parent the export's attach_skin under the item prefab
            var child2 = UnityEngine.Object.Instantiate(attach.gameObject, itemPrefab.transform, false);
            child2.name = def.AttachName;
            child2.SetActive(false);

            // Let the helmet hide the vanilla hair and beard that would poke through it.
            if (def.Type == ItemDrop.ItemData.ItemType.Helmet)
                SetHelmetHides(itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared, def.Id);

            // The vanilla item paints leather body gear (legs: hide trews; chest: hide shirt) onto the player body.
            if (RemoveVanillaBodyPaint && def.Type != ItemDrop.ItemData.ItemType.Helmet)
                itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial = null;

            // Best armor-looking base: another game armor's own material (carries its real shader + props).
            var baseMaterial = FindArmorBaseMaterial(vanillaMaterial);
            var armorShader = baseMaterial != null ? baseMaterial.shader : Shader.Find("Custom/Creature");

            LogShaderProperties(armorShader);
            LogMaterialValues(baseMaterial);

            foreach (var smr in child2.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mats = smr.sharedMaterials;
                if (mats.Length == 0) mats = new[] { (Material)null };
                Log.LogInfo($"{def.Id}: renderer '{smr.name}' has {mats.Length} material slot(s): " +
                    string.Join(", ", mats.Select(x => x == null ? "<null>" : x.name + " [" + (x.shader != null ? x.shader.name : "no shader") + "]")));

                for (int i = 0; i < mats.Length; i++)
                {
                    if (armorShader == null) { break; }
                    // Never rely on Unity material slot assignment: an empty slot just renders magenta.
                    if (mats[i] == null) { Logger.LogWarning($"{def.Id}: material slot {i} was empty (would render magenta); filling it from the base material."); }

                    // Seed with the base material's own properties but clear its textures;
                    // the piece's own textures are set below.
                    Material m;
                    if (baseMaterial != null)
                    {
                        m = new Material(baseMaterial) { name = def.Id + "_game" };
                        foreach (var prop in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_StyleTex" })
                        {
                            if (m.HasProperty(prop)) m.SetTexture(prop, null);
                        }
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                        m.DisableKeyword("_EMISSION");
                    }
                    else
                    {
                        m = mats[i] != null
                            ? new Material(mats[i]) { name = def.Id + "_game", shader = armorShader }
                            : new Material(armorShader) { name = def.Id + "_game" };
                    }

                    if (mats[i] != null)
                    {
                        CopyTexture(mats[i], m, "_MainTex");
                        CopyTexture(mats[i], m, "_BumpMap");
                        CopyTexture(mats[i], m, "_MetallicGlossMap");
                    }

                    int hits = 0;
                    hits += SetBundleTexture(m, "_MainTex", def.TexBase + "_d") ? 1 : 0;
                    hits += SetBundleTexture(m, "_BumpMap", def.TexBase + "_n") ? 1 : 0;
                    hits += SetBundleTexture(m, "_MetallicGlossMap", def.TexBase + "_mg") ? 1 : 0;
                    if (hits > 0) Log.LogInfo($"{def.Id}: {hits} texture(s) loaded from the bundle by name.");

                    // Mirewarden guck glow
                    if (_glow.Value > 0f && SetBundleTexture(m, "_EmissionMap", def.TexBase + "_e"))
                    {
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.6f, 1f, 0.3f) * _glow.Value);
                        m.EnableKeyword("_EMISSION");
                        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                        Log.LogInfo($"{def.Id}: glow map {def.TexBase}_e applied.");
                    }

                    Log.LogInfo($"{def.Id}: slot {i} -> '{m.name}' shader {m.shader.name}, main texture {(m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width + "px" : "<none>")}");

                    // Tint / gloss knobs (brightness, metallic, glossiness, normal strength)
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white * _brightness.Value);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", _metallic.Value);
                    if (m.HasProperty("_UseGlossmap")) m.SetFloat("_UseGlossmap", 1f);
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", _glossiness.Value);
                    if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", _glossiness.Value);
                    if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", _normalStrength.Value);

                    mats[i] = m;
                }

                smr.sharedMaterials = mats;
                smr.updateWhenOffscreen = true;
                ArmorBoneRemap.Register(smr);
                Log.LogInfo($"{def.Id}: attached '{smr.name}' ({smr.sharedMesh.vertexCount} vertices, {smr.bones.Length} bones) with shader {(armorShader != null ? armorShader.name : "<unchanged>")}");
            }

            // A helmet also needs renderers at the root, because the vanilla dropped/rack
            // visuals live there (attach_skin lives only under the equipped model).
            if (def.Type == ItemDrop.ItemData.ItemType.Helmet)
            {
                try
                {
                    foreach (var smr in child2.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        TexOverride.Apply(smr);
                        try { var m = smr.sharedMaterial; System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\ground_report.txt", def.Id + " mesh " + (smr.sharedMesh != null ? smr.sharedMesh.name : "-") + " texture " + (m != null && m.mainTexture != null ? m.mainTexture.name : "-") + "\r\n"); } catch (Exception) { }
                    }
                }
                catch (Exception e) { Logger.LogWarning(def.Id + ": helmet texture (" + e.GetType().Name + ": " + e.Message + ")"); }
                try { AddGroundModel(itemPrefab, child2, def); } catch (Exception e) { Logger.LogWarning(def.Id + ": ground model not made (" + e.GetType().Name + ": " + e.Message + ")"); }
                try
                {
                    bool hasCollider = false;
                    foreach (var c in itemPrefab.GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null || c.isTrigger) continue;
                        if (c.transform.IsChildOf(child2.transform)) continue;
                        hasCollider = true; break;
                    }
                    if (!hasCollider)
                    {
                        var box = itemPrefab.AddComponent<BoxCollider>();
                        box.center = new Vector3(0f, 0.14f, 0f);
                        box.size = new Vector3(0.3f, 0.28f, 0.3f);
                        Log.LogInfo(def.Id + ": box collider added (the dropped helmet had none).");
                    }
                }
                catch (Exception e) { Logger.LogWarning(def.Id + ": collider not added (" + e.GetType().Name + ": " + e.Message + ")"); }
            }
            else
            {
                try
                {
                    bool hasCollider = false;
                    foreach (var c in itemPrefab.GetComponentsInChildren<Collider>(true))
                    {
                        if (c == null || c.isTrigger) continue;
                        hasCollider = true; break;
                    }
                    if (!hasCollider) Logger.LogWarning(def.Id + ": the item has no collider; dropped, it will fall through the ground.");
                }
                catch (Exception) { }
            }
        }

        // A static copy of the helmet mesh at the prefab root, so the dropped helmet shows.
        private void AddGroundModel(GameObject itemPrefab, GameObject skin, PieceDef def)
        {
            if (itemPrefab.transform.Find("ArmorSetGroundModel") != null) return;
            var smr = skin.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smr == null || smr.sharedMesh == null) return;
            var mesh = smr.sharedMesh;
            var chain = itemPrefab.transform.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            Vector3 ls = chain.lossyScale; Quaternion lr = chain.rotation;
            var local = mesh.bounds;
            Vector3 pivot = lr * Vector3.Scale(ls, local.center);
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -local.extents.x : local.extents.x, (i & 2) == 0 ? -local.extents.y : local.extents.y, (i & 4) == 0 ? -local.extents.z : local.extents.z);
                var p = lr * Vector3.Scale(ls, corner);
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            Vector3 size = hi - lo;
            if (size.x < 0.02f || size.y < 0.02f || size.z < 0.02f || size.magnitude > 3f) { Logger.LogWarning(def.Id + ": ground model skipped (size " + size + ")."); return; }
            var ground = new GameObject("ArmorSetGroundModel") { layer = itemPrefab.layer };
            ground.transform.SetParent(itemPrefab.transform, false);
            ground.transform.localRotation = lr;
            ground.transform.localScale = ls;
            ground.transform.localPosition = -pivot + new Vector3(0f, size.y * 0.5f, 0f);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            ground.AddComponent<MeshRenderer>().sharedMaterials = smr.sharedMaterials;
            var col = ground.AddComponent<BoxCollider>();
            col.center = local.center; col.size = local.size;
            Log.LogInfo(def.Id + ": ground model " + size.x.ToString("0.00") + " x " + size.y.ToString("0.00") + " x " + size.z.ToString("0.00") + " m with a box collider.");
        }
        private void SetHelmetHides(ItemDrop.ItemData.SharedData shared, string id)
        {
            SetHideField(shared, "m_helmetHideHair", HelmetHidesHair, id);
            SetHideField(shared, "m_helmetHideBeard", HelmetHidesBeard, id);
        }

        private void SetHideField(object shared, string field, bool hide, string id)
        {
            var f = shared.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null) { Logger.LogWarning($"{id}: the game has no {field}; leaving it as the template has it."); return; }
            if (f.FieldType == typeof(bool)) f.SetValue(shared, hide);
            else if (f.FieldType.IsEnum)
            {
                var names = Enum.GetNames(f.FieldType);
                string want = hide ? names.FirstOrDefault(n => n == "Hidden") ?? names.FirstOrDefault(n => n.StartsWith("Hid")) ?? names.Last()
                                   : names.FirstOrDefault(n => n == "Default") ?? names.First();
                f.SetValue(shared, Enum.Parse(f.FieldType, want));
                Log.LogInfo($"{id}: {field} = {want} (options: {string.Join(", ", names)})");
            }
            else Log.LogInfo($"{id}: {field} = {f.GetValue(shared)}");
        }

        private Material FindArmorBaseMaterial(Material vanillaMaterial)
        {
            string[] candidates = {
                "ArmorIronLegs", "ArmorBronzeLegs", "ArmorTrollLeatherLegs", "ArmorIronChest"
            };
            foreach (var name in candidates)
            {
                var prefab = PrefabManager.Instance.GetPrefab(name);
                var smr = prefab != null ? prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                if (smr != null && smr.sharedMaterial != null)
                {
                    Log.LogInfo($"Using {name}'s material '{smr.sharedMaterial.name}' as the base for custom armor.");
                    return smr.sharedMaterial;
                }
            }
            Logger.LogWarning("No vanilla armor material found; custom armor may look wrong.");
            return null;
        }

        private bool _loggedMaterial;
        private void LogMaterialValues(Material m)
        {
            if (_loggedMaterial || m == null) return;
            _loggedMaterial = true;
            var props = new List<string>();
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                var n = m.shader.GetPropertyName(i);
                var t = m.shader.GetPropertyType(i);
                if (t == ShaderPropertyType.Float || t == ShaderPropertyType.Range) props.Add(n + "=" + m.GetFloat(n).ToString("0.###"));
                else if (t == ShaderPropertyType.Color) props.Add(n + "=" + m.GetColor(n));
            }
            Log.LogInfo($"Base armor material '{m.name}' settings: " + string.Join(", ", props));
        }

        private bool SetBundleTexture(Material to, string property, string textureName)
        {
            if (_bundle == null || !to.HasProperty(property)) return false;
            var tex = _bundle.LoadAsset<Texture2D>(textureName);
            if (tex == null) return false;
            to.SetTexture(property, tex);
            return true;
        }

        private void CopyTexture(Material from, Material to, string property)
        {
            if (!from.HasProperty(property) || !to.HasProperty(property)) return;
            var tex = from.GetTexture(property);
            if (tex != null) to.SetTexture(property, tex);
        }

        private bool _loggedShaderProperties;

        private void LogShaderProperties(Shader shader)
        {
            if (_loggedShaderProperties || shader == null) return;
            _loggedShaderProperties = true;
            var textureProps = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) == ShaderPropertyType.Texture) textureProps.Add(shader.GetPropertyName(i));
            }
            Log.LogInfo($"Armor shader '{shader.name}' texture slots: {string.Join(", ", textureProps)}");
        }

        private void ApplyStats(ItemDrop.ItemData.SharedData shared, PieceDef def)
        {
            shared.m_itemType = def.Type;
            shared.m_armor = def.Armor.Value;
            // Capes always gain 1 armor per upgrade, as in vanilla
            shared.m_armorPerLevel = def.Type == ItemDrop.ItemData.ItemType.Shoulder ? 1f : _armorPerLevel.Value;
            shared.m_maxQuality = 4;
            shared.m_weight = def.Weight;
            shared.m_maxDurability = def.Durability;
            shared.m_durabilityPerLevel = 100f;
            shared.m_setName = def.SetKey ?? "";
            shared.m_setSize = def.SetKey == null ? 0 : def.SetSize;
            shared.m_setStatusEffect = null; // set per piece after the shared status effect exists
            shared.m_movementModifier = def.MoveMod;

            shared.m_damageModifiers = new List<HitData.DamageModPair>();
            if (def.Resist.HasValue) shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = def.Resist.Value, m_modifier = HitData.DamageModifier.Resistant });
            if (def.Weak.HasValue) shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = def.Weak.Value, m_modifier = HitData.DamageModifier.Weak });
        }

        private static bool SetFloat(object o, string name, float value)
        {
            var f = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(float)) return false;
            f.SetValue(o, value);
            return true;
        }

        private StatusEffect CreateSetEffect(Sprite icon, string setKey, string setTitle)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_" + setKey + "_Set";

            if (setKey == SetId)
            {
                se.m_name = "Eikthyr's Swiftness";
                se.m_tooltip = $"+{BeinhamrSpeed.Value * 100f:0}% movement speed. {BeinhamrRunStamina.Value * 100f:0}% less stamina while running.";
                se.m_icon = icon;
                se.m_speedModifier = BeinhamrSpeed.Value;
                if (!SetFloat(se, "m_runStaminaUseModifier", -BeinhamrRunStamina.Value))
                    se.m_runStaminaDrainModifier = -BeinhamrRunStamina.Value;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set2Id)
            {
                se.m_name = "Myrkviðr's Bulwark";
                se.m_tooltip = $"Slightly resistant to slash and blunt. +{MyrkvidrCarry.Value:0} carry weight. {MyrkvidrAttackStamina.Value * 100f:0}% less stamina per attack.";
                se.m_icon = icon;
                se.m_addMaxCarryWeight = MyrkvidrCarry.Value;
                if (!SetFloat(se, "m_attackStaminaUseModifier", -MyrkvidrAttackStamina.Value))
                    Log.LogWarning("Myrkviðr: no attack stamina modifier in this game version; that part of the set bonus is off.");
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = FellwalkerEffects.SlightlyResistant() },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = FellwalkerEffects.SlightlyResistant() }
                };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set3Id)
            {
                se.m_name = "Élivágar's Venom";
                se.m_tooltip = $"+{MirewardenSwimBonus.Value:0} Swimming. Enemies that strike you in melee are poisoned ({MirewardenVenomDamage.Value:0} poison).";
                se.m_icon = icon;
                se.m_skillLevel = Skills.SkillType.Swim;
                se.m_skillLevelModifier = MirewardenSwimBonus.Value;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set4Id)
            {
                se.m_name = "Skadi's Stride";
                se.m_tooltip = $"Immune to frost and freezing. +{FellwalkerStamina.Value:0} stamina. Slightly resistant to slash.";
                se.m_icon = icon;
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Immune },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = FellwalkerEffects.SlightlyResistant() }
                };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set5Id)
            {
                float t = VellfariTarResistance.Value;
                se.m_name = "Plains Runner";
                se.m_tooltip = $"{(t >= 0.999f ? "Immune to tar." : t > 0f ? $"Tar wears off {t * 100f:0}% faster." : "")} +{VellfariStaminaRegen.Value * 100f:0}% stamina regeneration. +{VellfariCarryWeight.Value:0} carry weight. Slightly resistant to pierce.".Trim();
                se.m_icon = icon;
                se.m_staminaRegenMultiplier = 1f + VellfariStaminaRegen.Value;
                se.m_addMaxCarryWeight = VellfariCarryWeight.Value;
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = FellwalkerEffects.SlightlyResistant() },
                };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set6Id)
            {
                se.m_name = "Mist-Farer's Stride";
                se.m_tooltip = $"+{ThokufariJumpSkill.Value:0} Jump. {ThokufariJumpStamina.Value * 100f:0}% less stamina per jump. +{ThokufariEitr.Value:0} eitr. Slightly resistant to slash, pierce and blunt.";
                se.m_icon = icon;
                se.m_skillLevel = Skills.SkillType.Jump;
                se.m_skillLevelModifier = ThokufariJumpSkill.Value;
                if (!SetFloat(se, "m_jumpStaminaUseModifier", -ThokufariJumpStamina.Value))
                    Log.LogWarning("Þokufari: this game version has no jump stamina modifier on status effects; that part of the set bonus is off.");
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Slash, m_modifier = FellwalkerEffects.SlightlyResistant() },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Pierce, m_modifier = FellwalkerEffects.SlightlyResistant() },
                    new HitData.DamageModPair { m_type = HitData.DamageType.Blunt, m_modifier = FellwalkerEffects.SlightlyResistant() }
                };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set7Id)
            {
                se.m_name = "Huldr's Veil";
                se.m_tooltip = $"+{HuldrKnivesSkill.Value:0} Knives, +{HuldrBowsSkill.Value:0} Bows, +{HuldrCrossbowsSkill.Value:0} Crossbows, +{HuldrSneakSkill.Value:0} Sneak. The mist thins around you ({HuldrMistRadius.Value * 100f:0}% of the Wisplight's reach).";
                se.m_icon = icon;
                se.m_skillLevel = Skills.SkillType.Sneak;
                se.m_skillLevelModifier = HuldrSneakSkill.Value;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            if (setKey == Set8Id)
            {
                se.m_name = "Ember-Warden's Wrath";
                se.m_tooltip = $"Resistant to fire. +{GlodvardHealth.Value:0} health. Up to +{GlodvardFuryMax.Value * 100f:0}% damage as your health drops (full at {GlodvardFuryLowHealth.Value * 100f:0}% health).";
                se.m_icon = icon;
                se.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }
                };
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
                return se;
            }

            se.m_name = setTitle + " Set Bonus";
            se.m_tooltip = $"+{_setCarryWeight.Value:0} carry weight, {_setRunStaminaReduction.Value:P0} less stamina drain while running";
            se.m_icon = icon;
            se.m_addMaxCarryWeight = _setCarryWeight.Value;
            se.m_runStaminaDrainModifier = -_setRunStaminaReduction.Value;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            return se;
        }

        private static Sprite GetIcon(CustomItem item)
        {
            var icons = item.ItemDrop.m_itemData.m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
    }
}
