/*
 * Rewrites item upgrade recipes so that, as an item's quality rises, materials from higher tiers
 * of its family join the cost and the item's own material eventually drops out.
 * ApplyTieredMaterials looks up the crafted item's family and tier, finds its base-material
 * requirement, and appends zero-amount requirements for the materials one and two tiers up. It
 * takes their real amounts from a sibling item's recipe in ObjectDB, or from the previous staged
 * requirement. The schedule for each staged requirement goes into the shared RequirementInfo
 * dictionary, which the Harmony postfix on Piece.Requirement.GetAmount reads to replace the amount
 * for those requirements only. ApplyTieredMaterials needs ObjectDB.instance to hold the recipes
 * and item prefabs, and it must run before the affected GetAmount calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MoreUpgrades
{
    /// <summary>
    /// Every table here is fixed lookup data except RequirementInfo, which gains entries with each
    /// transformed recipe and is not cleared anywhere in this class.
    /// </summary>
    internal static class TieredRequirements
    {
        /// <summary>
        /// Items exempt from the tiered-materials transform. Their recipes are not rewritten, so their
        /// upgrade costs stay exactly as the game defines them.
        /// </summary>
        public static readonly List<string> TierZeroCappedPrefabs = new List<string>
        {
            "SwordWood", "AxeWood", "AxeFlint", "AxeStone", "AtgeirWood", "BattleaxeWood", "MaceWood",
            "SpearWood", "SpearFlint", "KnifeWood", "KnifeFlint", "KnifeCopper", "Bow", "BowFineWood",
            "SledgeWood", "SledgeStagbreaker", "ShieldWood", "ShieldWoodTower", "ShieldBoneTower",
            "THSwordWood", "FistBjornClaw", "Club",
            // Starter armor and cape.
            "ArmorRagsChest", "ArmorRagsLegs", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs",
            "CapeDeerHide"
        };

        /// <summary>
        /// Default material prefab for each tier index, used when a family has no override for that tier.
        /// </summary>
        private static readonly string[] TierMaterialPrefabs =
        {
            null,          // 0: no default material
            "Bronze",      // 1
            "Iron",        // 2
            "Silver",      // 3
            "BlackMetal",  // 4
            "Carapace",    // 5
            "FlametalNew", // 6
            "Gold"         // 7
        };

        /// <summary>
        /// Per-family item prefab at each tier (null where the family has no item at that tier). When a
        /// threshold adds a higher tier's material, its real amounts are read from the recipe of the
        /// family's item at that tier.
        /// </summary>
        private static readonly Dictionary<string, string[]> FamilyTierChains = new Dictionary<string, string[]>
        {
            { "Sword",     new[] { null, "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg", "SwordGold" } },
            { "Mace",      new[] { null, "MaceBronze", "MaceIron", "MaceSilver", "MaceNeedle", null, "MaceEldner", "MaceGold" } },
            { "Axe",       new[] { null, "AxeBronze", "AxeIron", null, "AxeBlackMetal", "AxeJotunBane", "AxeBerzerkr", "AxeGold" } },
            { "Atgeir",    new[] { null, "AtgeirBronze", "AtgeirIron", null, "AtgeirBlackmetal", "AtgeirHimminAfl", null, "AtgeirGold" } },
            { "Battleaxe", new[] { null, null, "Battleaxe", "BattleaxeCrystal", "BattleaxeBlackmetal", "BattleaxeSkullSplittur", null, "BattleaxeGold" } },
            { "Pickaxe",   new[] { null, "PickaxeBronze", "PickaxeIron", null, "PickaxeBlackMetal", null, null, null } },
            { "Shield",    new[] { null, "ShieldBronzeBuckler", "ShieldIronSquare", "ShieldSilver", "ShieldBlackmetal", "ShieldCarapace", "ShieldFlametal", "ShieldGold" } },
            { "Spear",     new[] { null, "SpearBronze", "SpearElderbark", "SpearWolfFang", null, "SpearCarapace", "SpearSplitner", "SpearGold" } },
            { "Knife",     new[] { null, null, null, "KnifeSilver", "KnifeBlackMetal", null, null, "KnifeGold" } },
            { "Bow",       new[] { null, null, "BowHuntsman", "BowDraugrFang", null, "BowSpineSnap", "BowAshlands", "BowGold" } },
            { "Crossbow",  new[] { null, null, "CrossbowArbalest", null, null, null, "CrossbowRipper", "CrossbowGold" } },
            { "Fist",      new[] { null, null, null, "FistFenrirClaw", "FistBjornUndeadClaw", null, null, "FistGold" } },
            { "Sledge",    new[] { null, null, "SledgeIron", null, null, "SledgeDemolisher", null, "SledgeGold" } },
            { "THSword",   new[] { null, null, null, null, null, "THSwordKrom", "THSwordSlayer", "THSwordGold" } },
            { "Staff",     new[] { null, null, null, null, null, "StaffFireball", "StaffLightning", "StaffOrbofAhri" } },
            // Armor: head, chest and legs each form their own family chain.
            { "HeavyChest",  new[] { null, "ArmorBronzeChest", "ArmorIronChest", "ArmorWolfChest", "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorFlametalChest", null } },
            { "HeavyHelmet", new[] { null, "HelmetBronze", "HelmetIron", "HelmetDrake", "HelmetPadded", "HelmetCarapace", "HelmetFlametal", null } },
            { "HeavyLegs",   new[] { null, "ArmorBronzeLegs", "ArmorIronLegs", "ArmorWolfLegs", "ArmorPaddedGreaves", "ArmorCarapaceLegs", "ArmorFlametalLegs", null } },
            { "LightChest",  new[] { "ArmorLeatherChest", "ArmorTrollLeatherChest", null, null, "ArmorLoxChest", null, "ArmorAshlandsMediumChest", "ArmorDeepNorthMediumChest" } },
            { "LightHelmet", new[] { "HelmetLeather", "HelmetTrollLeather", null, null, "HelmetLox", null, "HelmetAshlandsMediumHood", "HelmetDNMediumHood" } },
            { "LightLegs",   new[] { "ArmorLeatherLegs", "ArmorTrollLeatherLegs", null, null, "ArmorLoxLegs", null, "ArmorAshlandsMediumlegs", "ArmorDeepNorthMediumlegs" } },
            { "MediumChest",  new[] { null, null, "ArmorRootChest", null, null, "ArmorMageChest", "ArmorMageChest_Ashlands", "ArmorDeepNorthMageChest" } },
            { "MediumHelmet", new[] { null, null, "HelmetRoot", null, null, "HelmetMage", "HelmetMage_Ashlands", "HelmetDNMage" } },
            { "MediumLegs",   new[] { null, null, "ArmorRootLegs", null, null, "ArmorMageLegs", "ArmorMageLegs_Ashlands", "ArmorDeepNorthMagelegs" } },
            { "UniqueChest",  new[] { null, "ArmorBerserkerChest", null, "ArmorFenringChest", "ArmorBerserkerUndeadChest", null, null, null } },
            { "UniqueHelmet", new[] { null, "HelmetBerserkerHood", null, "HelmetFenring", "HelmetBerserkerUndead", null, null, null } },
            { "UniqueLegs",   new[] { null, "ArmorBerserkerLegs", null, "ArmorFenringLegs", "ArmorBerserkerUndeadLegs", null, null, null } },
            { "Cape",         new[] { "CapeDeerHide", "CapeTrollHide", null, "CapeWolf", "CapeLinen", "CapeFeather", "CapeAsh", null } },
        };

        /// <summary>
        /// Family and tier (index into <see cref="FamilyTierChains"/>) of every item whose recipe gets the
        /// tiered transform.
        /// </summary>
        private static readonly Dictionary<string, (string Family, int Tier)> ItemBaseTier = new Dictionary<string, (string Family, int Tier)>
        {
            { "SwordBronze", ("Sword", 1) }, { "SwordIron", ("Sword", 2) }, { "SwordSilver", ("Sword", 3) },
            { "SwordBlackmetal", ("Sword", 4) }, { "SwordMistwalker", ("Sword", 5) }, { "SwordDyrnwyn", ("Sword", 6) },
            { "SwordNiedhogg", ("Sword", 6) }, { "SwordNiedhoggBlood", ("Sword", 6) }, { "SwordNiedhoggLightning", ("Sword", 6) },
            { "SwordNiedhoggNature", ("Sword", 6) },
            { "MaceBronze", ("Mace", 1) }, { "MaceIron", ("Mace", 2) }, { "MaceSilver", ("Mace", 3) },
            { "MaceNeedle", ("Mace", 4) }, { "MaceEldner", ("Mace", 6) },
            { "MaceEldnerBlood", ("Mace", 6) }, { "MaceEldnerLightning", ("Mace", 6) }, { "MaceEldnerNature", ("Mace", 6) },
            { "AxeBronze", ("Axe", 1) }, { "AxeEarly", ("Axe", 1) }, { "AxeIron", ("Axe", 2) },
            { "AxeBlackMetal", ("Axe", 4) }, { "AxeJotunBane", ("Axe", 5) }, { "AxeBerzerkr", ("Axe", 6) },
            { "AxeBerzerkrBlood", ("Axe", 6) }, { "AxeBerzerkrLightning", ("Axe", 6) }, { "AxeBerzerkrNature", ("Axe", 6) },
            { "AtgeirBronze", ("Atgeir", 1) }, { "AtgeirIron", ("Atgeir", 2) },
            { "AtgeirHimminAfl", ("Atgeir", 5) }, { "AtgeirBlackmetal", ("Atgeir", 4) },
            { "Battleaxe", ("Battleaxe", 2) }, { "BattleaxeCrystal", ("Battleaxe", 3) },
            { "BattleaxeBlackmetal", ("Battleaxe", 4) }, { "BattleaxeSkullSplittur", ("Battleaxe", 5) },
            { "PickaxeBronze", ("Pickaxe", 1) }, { "PickaxeIron", ("Pickaxe", 2) }, { "PickaxeBlackMetal", ("Pickaxe", 4) },
            // Shield.
            { "ShieldBronzeBuckler", ("Shield", 1) }, { "ShieldBanded", ("Shield", 2) }, { "ShieldIronSquare", ("Shield", 2) },
            { "ShieldRoots", ("Shield", 2) }, { "ShieldIronTower", ("Shield", 2) }, { "ShieldIronBuckler", ("Shield", 2) },
            { "ShieldSerpentscale", ("Shield", 2) }, { "ShieldSilver", ("Shield", 3) }, { "ShieldBlackmetal", ("Shield", 4) },
            { "ShieldBlackmetalTower", ("Shield", 4) }, { "ShieldCarapace", ("Shield", 5) }, { "ShieldCarapaceBuckler", ("Shield", 5) },
            { "ShieldFlametal", ("Shield", 6) }, { "ShieldFlametalTower", ("Shield", 6) },
            // Spear.
            { "SpearBronze", ("Spear", 1) }, { "SpearElderbark", ("Spear", 2) }, { "SpearWolfFang", ("Spear", 3) },
            { "SpearCarapace", ("Spear", 5) }, { "SpearSplitner", ("Spear", 6) }, { "SpearSplitner_Blood", ("Spear", 6) },
            { "SpearSplitner_Nature", ("Spear", 6) }, { "SpearSplitner_Lightning", ("Spear", 6) },
            // Knife.
            { "KnifeChitin", ("Knife", 1) }, { "KnifeSilver", ("Knife", 3) }, { "KnifeBlackMetal", ("Knife", 4) },
            { "KnifeSkollAndHati", ("Knife", 4) },
            // Bow.
            { "BowHuntsman", ("Bow", 2) }, { "BowDraugrFang", ("Bow", 3) }, { "BowSpineSnap", ("Bow", 5) },
            { "BowAshlands", ("Bow", 6) }, { "BowAshlandsBlood", ("Bow", 6) }, { "BowAshlandsStorm", ("Bow", 6) },
            { "BowAshlandsRoot", ("Bow", 6) },
            // Crossbow.
            { "CrossbowArbalest", ("Crossbow", 2) },
            { "CrossbowRipper", ("Crossbow", 6) }, { "CrossbowRipperBlood", ("Crossbow", 6) }, { "CrossbowRipperLightning", ("Crossbow", 6) },
            { "CrossbowRipperNature", ("Crossbow", 6) },
            // Fist and sledge.
            { "FistFenrirClaw", ("Fist", 3) }, { "FistBjornUndeadClaw", ("Fist", 4) },
            { "SledgeIron", ("Sledge", 2) }, { "SledgeDemolisher", ("Sledge", 5) },
            // Gold tier.
            { "SwordGold", ("Sword", 7) }, { "SwordGold_BloodLightning", ("Sword", 7) }, { "SwordGold_FrostFire", ("Sword", 7) },
            { "AxeGold", ("Axe", 7) }, { "AxeGold_BloodLightning", ("Axe", 7) }, { "AxeGold_FrostFire", ("Axe", 7) },
            { "AtgeirGold", ("Atgeir", 7) }, { "AtgeirGold_BloodLightning", ("Atgeir", 7) }, { "AtgeirGold_FrostFire", ("Atgeir", 7) },
            { "BattleaxeGold", ("Battleaxe", 7) }, { "BattleaxeGold_BloodLightning", ("Battleaxe", 7) }, { "BattleaxeGold_FrostFire", ("Battleaxe", 7) },
            { "MaceGold", ("Mace", 7) }, { "MaceGold_BloodLightning", ("Mace", 7) }, { "MaceGold_FrostFire", ("Mace", 7) },
            { "SpearGold", ("Spear", 7) }, { "SpearGold_BloodLightning", ("Spear", 7) }, { "SpearGold_FrostFire", ("Spear", 7) },
            { "BowGold", ("Bow", 7) }, { "BowGold_BloodLightning", ("Bow", 7) }, { "BowGold_FrostFire", ("Bow", 7) },
            { "CrossbowGold", ("Crossbow", 7) }, { "CrossbowGold_BloodLightning", ("Crossbow", 7) }, { "CrossbowGold_FrostFire", ("Crossbow", 7) },
            { "KnifeGold", ("Knife", 7) }, { "KnifeVoid", ("Knife", 7) },
            { "KnifeGold_BloodLightning", ("Knife", 7) }, { "KnifeGold_FrostFire", ("Knife", 7) },
            { "FistGold", ("Fist", 7) }, { "FistGold_BloodLightning", ("Fist", 7) }, { "FistGold_FrostFire", ("Fist", 7) },
            { "SledgeGold", ("Sledge", 7) }, { "SledgeGold_BloodLightning", ("Sledge", 7) }, { "SledgeGold_FrostFire", ("Sledge", 7) },
            { "ShieldGold", ("Shield", 7) }, { "ShieldGoldTower", ("Shield", 7) }, { "ShieldGoldBuckler", ("Shield", 7) },
            { "THSwordSlayer", ("THSword", 6) }, { "THSwordKrom", ("THSword", 5) },
            { "THSwordSlayerBlood", ("THSword", 6) }, { "THSwordSlayerLightning", ("THSword", 6) }, { "THSwordSlayerNature", ("THSword", 6) },
            { "THSwordGold", ("THSword", 7) }, { "THSwordGold_BloodLightning", ("THSword", 7) }, { "THSwordGold_FrostFire", ("THSword", 7) },
            { "StaffFireball", ("Staff", 5) }, { "StaffIceShards", ("Staff", 5) }, { "StaffShield", ("Staff", 5) },
            { "StaffSkeleton", ("Staff", 5) },
            { "StaffClusterbomb", ("Staff", 6) }, { "StaffGreenRoots", ("Staff", 6) }, { "StaffLightning", ("Staff", 6) },
            { "StaffRedTroll", ("Staff", 6) },
            { "StaffFrostOrbs", ("Staff", 7) }, { "StaffOrbofAhri", ("Staff", 7) }, { "StaffSpiritCaller", ("Staff", 7) },
            { "StaffThunderBlood", ("Staff", 7) },
            // Armor types.
            { "ArmorRagsChest", ("LightChest", 0) }, { "ArmorRagsLegs", ("LightLegs", 0) }, { "HelmetLeather", ("LightHelmet", 0) },
            { "ArmorLeatherChest", ("LightChest", 0) }, { "ArmorLeatherLegs", ("LightLegs", 0) }, { "HelmetTrollLeather", ("LightHelmet", 1) },
            { "ArmorTrollLeatherChest", ("LightChest", 1) }, { "ArmorTrollLeatherLegs", ("LightLegs", 1) },
            { "HelmetBronze", ("HeavyHelmet", 1) }, { "ArmorBronzeChest", ("HeavyChest", 1) }, { "ArmorBronzeLegs", ("HeavyLegs", 1) },
            { "HelmetBerserkerHood", ("UniqueHelmet", 1) }, { "ArmorBerserkerChest", ("UniqueChest", 1) }, { "ArmorBerserkerLegs", ("UniqueLegs", 1) },
            { "HelmetRoot", ("MediumHelmet", 2) }, { "ArmorRootChest", ("MediumChest", 2) }, { "ArmorRootLegs", ("MediumLegs", 2) },
            { "HelmetIron", ("HeavyHelmet", 2) }, { "ArmorIronChest", ("HeavyChest", 2) }, { "ArmorIronLegs", ("HeavyLegs", 2) },
            { "HelmetDrake", ("HeavyHelmet", 3) }, { "ArmorWolfChest", ("HeavyChest", 3) }, { "ArmorWolfLegs", ("HeavyLegs", 3) },
            { "HelmetFenring", ("UniqueHelmet", 3) }, { "ArmorFenringChest", ("UniqueChest", 3) }, { "ArmorFenringLegs", ("UniqueLegs", 3) },
            { "HelmetLox", ("LightHelmet", 4) }, { "ArmorLoxChest", ("LightChest", 4) }, { "ArmorLoxLegs", ("LightLegs", 4) },
            { "HelmetPadded", ("HeavyHelmet", 4) }, { "ArmorPaddedCuirass", ("HeavyChest", 4) }, { "ArmorPaddedGreaves", ("HeavyLegs", 4) },
            { "HelmetBerserkerUndead", ("UniqueHelmet", 4) }, { "ArmorBerserkerUndeadChest", ("UniqueChest", 4) }, { "ArmorBerserkerUndeadLegs", ("UniqueLegs", 4) },
            { "HelmetMage", ("MediumHelmet", 5) }, { "ArmorMageChest", ("MediumChest", 5) }, { "ArmorMageLegs", ("MediumLegs", 5) },
            { "HelmetCarapace", ("HeavyHelmet", 5) }, { "ArmorCarapaceChest", ("HeavyChest", 5) }, { "ArmorCarapaceLegs", ("HeavyLegs", 5) },
            { "HelmetFlametal", ("HeavyHelmet", 6) }, { "ArmorFlametalChest", ("HeavyChest", 6) }, { "ArmorFlametalLegs", ("HeavyLegs", 6) },
            { "HelmetMage_Ashlands", ("MediumHelmet", 6) }, { "ArmorMageChest_Ashlands", ("MediumChest", 6) }, { "ArmorMageLegs_Ashlands", ("MediumLegs", 6) },
            { "HelmetAshlandsMediumHood", ("LightHelmet", 6) }, { "ArmorAshlandsMediumChest", ("LightChest", 6) }, { "ArmorAshlandsMediumlegs", ("LightLegs", 6) },
            { "HelmetDNMage", ("MediumHelmet", 7) }, { "ArmorDeepNorthMageChest", ("MediumChest", 7) }, { "ArmorDeepNorthMagelegs", ("MediumLegs", 7) },
            { "HelmetDNMediumHood", ("LightHelmet", 7) }, { "ArmorDeepNorthMediumChest", ("LightChest", 7) }, { "ArmorDeepNorthMediumlegs", ("LightLegs", 7) },
            { "CapeDeerHide", ("Cape", 0) }, { "CapeTrollHide", ("Cape", 1) }, { "CapeWolf", ("Cape", 3) },
            { "CapeLinen", ("Cape", 4) }, { "CapeLox", ("Cape", 4) }, { "CapeFeather", ("Cape", 5) },
            { "CapeAsh", ("Cape", 6) }, { "CapeAsksvin", ("Cape", 6) }
        };

        /// <summary>
        /// Upgrade levels at which a higher tier's material is added to a tiered item's recipe, together with
        /// how many tiers above the item's own tier that material sits.
        /// </summary>
        private static readonly (int level, int tierOffset)[] Thresholds =
        {
            (5, 1),                 // material one tier higher, from level 5
            (8, 2)                  // material two tiers higher, from level 8
        };

        /// <summary>
        /// Staging data of one transformed requirement, applied in <see cref="RequirementGetAmountPatch"/>:
        /// below <see cref="IntroLevel"/> or from <see cref="DropLevel"/> on, GetAmount returns 0; from
        /// <see cref="FreezeLevel"/> on it returns <see cref="RealPerLevel"/>; otherwise it returns
        /// <see cref="RealAmount"/> at the intro level and <see cref="RealPerLevel"/> times the number of
        /// levels past the intro level after that.
        /// </summary>
        private struct ThresholdInfo
        {
            /// <summary>
            /// Always 1 for the base requirement, otherwise the level of the Thresholds entry that
            /// added it.
            /// </summary>
            public int IntroLevel;      // first level at which the requirement applies
            /// <summary>
            /// The next staged requirement's IntroLevel, or int.MaxValue when this is the last
            /// stage.
            /// </summary>
            public int FreezeLevel;     // first level at which the amount stays at RealPerLevel
            /// <summary>
            /// The IntroLevel of the stage two places later, or int.MaxValue when there is none, so
            /// only the base requirement drops out when both thresholds were added.
            /// </summary>
            public int DropLevel;       // first level at which GetAmount returns 0
            /// <summary>
            /// For the base requirement this is its own recipe amount; for an appended one it comes
            /// from the sibling recipe or the previous stage.
            /// </summary>
            public int RealAmount;      // amount taken from the source recipe
            /// <summary>
            /// Paid once per level while the requirement is frozen, and multiplied by the level
            /// count in the span before that.
            /// </summary>
            public int RealPerLevel;    // per-level amount taken from the source recipe
        }

        /// <summary>
        /// Staging data for every transformed requirement instance, keyed by reference.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, ThresholdInfo> RequirementInfo = new Dictionary<Piece.Requirement, ThresholdInfo>();

        /// <summary>
        /// Family-specific materials replacing the <see cref="TierMaterialPrefabs"/> material at certain tiers.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, string>> FamilyMaterialOverride = new Dictionary<string, Dictionary<int, string>>
        {
            { "Staff", new Dictionary<int, string> { { 5, "Eitr" }, { 6, "Blackwood" }, { 7, "NornThread" } } },
            { "HeavyChest", new Dictionary<int, string> { { 1, "Bronze" }, { 2, "Iron" }, { 3, "Silver" }, { 4, "LinenThread" }, { 5, "Carapace" }, { 6, "FlametalNew" }, { 7, "Gold" } } },
            { "HeavyHelmet", new Dictionary<int, string> { { 1, "Bronze" }, { 2, "Iron" }, { 3, "Silver" }, { 4, "LinenThread" }, { 5, "Carapace" }, { 6, "FlametalNew" }, { 7, "Gold" } } },
            { "HeavyLegs", new Dictionary<int, string> { { 1, "Bronze" }, { 2, "Iron" }, { 3, "Silver" }, { 4, "LinenThread" }, { 5, "Carapace" }, { 6, "FlametalNew" }, { 7, "Gold" } } },
            { "LightChest", new Dictionary<int, string> { { 1, "TrollHide" }, { 2, "Guck" }, { 3, "WolfPelt" }, { 4, "LoxPelt" }, { 5, "ScaleHide" }, { 6, "AskHide" }, { 7, "ElakingHairBundle" } } },
            { "LightHelmet", new Dictionary<int, string> { { 1, "TrollHide" }, { 2, "Guck" }, { 3, "WolfPelt" }, { 4, "LoxPelt" }, { 5, "ScaleHide" }, { 6, "AskHide" }, { 7, "ElakingHairBundle" } } },
            { "LightLegs", new Dictionary<int, string> { { 1, "TrollHide" }, { 2, "Guck" }, { 3, "WolfPelt" }, { 4, "LoxPelt" }, { 5, "ScaleHide" }, { 6, "AskHide" }, { 7, "ElakingHairBundle" } } },
            { "MediumChest", new Dictionary<int, string> { { 2, "Ooze" }, { 3, "Obsidian" }, { 4, "Tar" }, { 5, "Eitr" }, { 6, "MorgenSinew" }, { 7, "MooseHide" } } },
            { "MediumHelmet", new Dictionary<int, string> { { 2, "Ooze" }, { 3, "Obsidian" }, { 4, "Tar" }, { 5, "Eitr" }, { 6, "MorgenSinew" }, { 7, "MooseHide" } } },
            { "MediumLegs", new Dictionary<int, string> { { 2, "Ooze" }, { 3, "Obsidian" }, { 4, "Tar" }, { 5, "Eitr" }, { 6, "MorgenSinew" }, { 7, "MooseHide" } } },
            { "UniqueChest", new Dictionary<int, string> { { 1, "BjornHide" }, { 2, "Root" }, { 3, "WolfHairBundle" }, { 4, "UndeadBjornRibcage" }, { 5, "Bilebag" }, { 6, "Charredskull" } } },
            { "UniqueHelmet", new Dictionary<int, string> { { 1, "BjornHide" }, { 2, "Root" }, { 3, "WolfHairBundle" }, { 4, "UndeadBjornRibcage" }, { 5, "Bilebag" }, { 6, "Charredskull" } } },
            { "UniqueLegs", new Dictionary<int, string> { { 1, "BjornHide" }, { 2, "Root" }, { 3, "WolfHairBundle" }, { 4, "UndeadBjornRibcage" }, { 5, "Bilebag" }, { 6, "Charredskull" } } },
            { "Cape", new Dictionary<int, string> { { 1, "TrollHide" }, { 2, "ElderBark" }, { 3, "WolfPelt" }, { 4, "LoxPelt" }, { 5, "ScaleHide" }, { 6, "AskHide" } } }
        };

        /// <summary>
        /// Per-item base material, used instead of <see cref="TieredRequirements.GetMaterialForTier"/>'s
        /// result to find the item's own requirement that is staged from level 1.
        /// </summary>
        private static readonly Dictionary<string, string> BaseMaterialOverride = new Dictionary<string, string>
        {
            { "StaffRedTroll", "FlametalNew" },
            { "THSwordKrom", "Iron" },
            { "AtgeirHimminAfl", "Silver" },
            { "BattleaxeSkullSplittur", "Iron" },
            { "AxeJotunBane", "Iron" },
            { "SwordMistwalker", "Iron" },
            { "SledgeDemolisher", "Iron" },
            { "MaceNeedle", "Iron" },
            { "KnifeChitin", "Chitin" },
            { "BowSpineSnap", "Eitr" },
            { "ArmorRagsChest", "LeatherScraps" }, { "ArmorRagsLegs", "LeatherScraps" },
            { "HelmetLeather", "DeerHide" }, { "ArmorLeatherChest", "DeerHide" }, { "ArmorLeatherLegs", "DeerHide" },
            { "HelmetTrollLeather", "TrollHide" }, { "ArmorTrollLeatherChest", "TrollHide" }, { "ArmorTrollLeatherLegs", "TrollHide" },
            { "HelmetBronze", "Bronze" }, { "ArmorBronzeChest", "Bronze" }, { "ArmorBronzeLegs", "Bronze" },
            { "HelmetBerserkerHood", "BjornHide" }, { "ArmorBerserkerChest", "BjornHide" }, { "ArmorBerserkerLegs", "BjornHide" },
            { "HelmetRoot", "Root" }, { "ArmorRootChest", "Root" }, { "ArmorRootLegs", "Root" },
            { "HelmetIron", "Iron" }, { "ArmorIronChest", "Iron" }, { "ArmorIronLegs", "Iron" },
            { "HelmetDrake", "Silver" }, { "ArmorWolfChest", "Silver" }, { "ArmorWolfLegs", "Silver" },
            { "HelmetFenring", "WolfHairBundle" }, { "ArmorFenringChest", "WolfHairBundle" }, { "ArmorFenringLegs", "WolfHairBundle" },
            { "HelmetLox", "LoxPelt" }, { "ArmorLoxChest", "LoxPelt" }, { "ArmorLoxLegs", "LoxPelt" },
            { "HelmetPadded", "LinenThread" }, { "ArmorPaddedCuirass", "LinenThread" }, { "ArmorPaddedGreaves", "LinenThread" },
            { "HelmetBerserkerUndead", "UndeadBjornRibcage" }, { "ArmorBerserkerUndeadChest", "UndeadBjornRibcage" }, { "ArmorBerserkerUndeadLegs", "UndeadBjornRibcage" },
            { "HelmetMage", "Eitr" }, { "ArmorMageChest", "Eitr" }, { "ArmorMageLegs", "Eitr" },
            { "HelmetCarapace", "Carapace" }, { "ArmorCarapaceChest", "Carapace" }, { "ArmorCarapaceLegs", "Carapace" },
            { "HelmetFlametal", "FlametalNew" }, { "ArmorFlametalChest", "FlametalNew" }, { "ArmorFlametalLegs", "FlametalNew" },
            { "HelmetMage_Ashlands", "AskHide" }, { "ArmorMageChest_Ashlands", "AskHide" }, { "ArmorMageLegs_Ashlands", "AskHide" },
            { "HelmetAshlandsMediumHood", "AskHide" }, { "ArmorAshlandsMediumChest", "AskHide" }, { "ArmorAshlandsMediumlegs", "AskHide" },
            { "HelmetDNMage", "MooseHide" }, { "ArmorDeepNorthMageChest", "MooseHide" }, { "ArmorDeepNorthMagelegs", "MooseHide" },
            { "HelmetDNMediumHood", "ElakingHairBundle" }, { "ArmorDeepNorthMediumChest", "ElakingHairBundle" }, { "ArmorDeepNorthMediumlegs", "ElakingHairBundle" },
            { "CapeDeerHide", "DeerHide" }, { "CapeTrollHide", "TrollHide" }, { "CapeWolf", "WolfPelt" },
            { "CapeLinen", "LinenThread" }, { "CapeLox", "LoxPelt" }, { "CapeFeather", "ScaleHide" },
            { "CapeAsh", "AskHide" }, { "CapeAsksvin", "AskHide" },
            { "AxeEarly", "LeatherScraps" },
            { "ShieldRoots", "WrithanRoots" }
        };

        /// <summary>
        /// Resolves the material prefab to use at the given tier: a family-specific override if one exists,
        /// otherwise the shared <see cref="TierMaterialPrefabs"/> chain.
        /// </summary>
        private static string GetMaterialForTier(string family, int tier)
        {
            // A family override wins even where the shared chain has a value: ("HeavyChest", 4)
            // gives LinenThread rather than BlackMetal, while ("Staff", 4) has no override and
            // falls through to BlackMetal.
            if (FamilyMaterialOverride.TryGetValue(family, out Dictionary<int, string> familyOverrides)
                && familyOverrides.TryGetValue(tier, out string materialPrefab))
                return materialPrefab;
            // Out-of-range tiers give null instead of throwing, and tier 0 is null in the shared
            // chain as well.
            return (tier >= 0 && tier < TierMaterialPrefabs.Length) ? TierMaterialPrefabs[tier] : null;
        }

        /// <summary>
        /// Rewrites a tiered item's recipe: its own base-material requirement is staged from level 1, and for
        /// each of <see cref="Thresholds"/> a requirement for a higher tier's material is appended, with its
        /// amounts taken from the family's item at that tier (or from the previous staged requirement where
        /// the family has no item there). Staging data is recorded in <see cref="RequirementInfo"/>.
        /// </summary>
        public static void ApplyTieredMaterials(Recipe recipe)
        {
            // The crafted prefab's object name is the key into every table below.
            string prefabName = recipe.m_item.name;
            // Some entries in TierZeroCappedPrefabs, such as ArmorLeatherChest or CapeDeerHide,
            // are also listed in ItemBaseTier, so this exemption check is what leaves their
            // recipes unchanged. Items missing from ItemBaseTier are left alone too.
            if (!ItemBaseTier.TryGetValue(prefabName, out (string Family, int Tier) base_) || TierZeroCappedPrefabs.Contains(prefabName)
                || !FamilyTierChains.TryGetValue(base_.Family, out string[] chain))
                return;

            // The per-item override handles items whose own material differs from their tier's
            // default, e.g. SwordMistwalker sits at tier 5 (Carapace by default) but stages Iron
            // instead.
            string baseMaterial = BaseMaterialOverride.TryGetValue(prefabName, out string overridden)
                ? overridden : GetMaterialForTier(base_.Family, base_.Tier);

            // Only the first requirement whose material name matches is staged. If none matches,
            // the item gets no base stage and the thresholds start the schedule.
            Piece.Requirement baseReq = null;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Requirements with no resource item are skipped so the name comparison cannot
                // dereference null.
                if (r.m_resItem != null && r.m_resItem.name == baseMaterial) { baseReq = r; break; }
            }

            // Entries are added in ascending intro-level order: the base at 1, then each threshold
            // in Thresholds order. The staging loop below depends on that order to derive freeze
            // and drop levels from neighbouring entries.
            var staged = new List<(Piece.Requirement req, int introLevel)>();
            // Appended requirements carry zero amounts in their own fields, so their real amounts
            // are kept here for later copying and staging.
            var realValues = new Dictionary<Piece.Requirement, (int amount, int perLevel)>();
            if (baseReq != null)
                staged.Add((baseReq, 1));

            // Copy the original resources before appending anything.
            var newResources = new List<Piece.Requirement>(recipe.m_resources);
            // Every failure inside this loop uses break, so a missing tier also skips the
            // thresholds after it. Staged entries therefore always cover consecutive thresholds.
            foreach ((int level, int tierOffset) in Thresholds)
            {
                // Example: SwordIron is tier 2, so it adds Silver (tier 3) from level 5 and
                // BlackMetal (tier 4) from level 8.
                int effectiveTier = base_.Tier + tierOffset;
                // A tier-7 item stops here at once and gets no extra materials. A tier-6 item gets
                // only the tier-7 one, since the second offset overflows as well.
                if (effectiveTier >= TierMaterialPrefabs.Length)
                    break;
                // Offsets are at least 1, so effectiveTier is between 1 and 7 here, where the
                // shared chain has a material for every index.
                string materialPrefab = GetMaterialForTier(base_.Family, effectiveTier);
                // A null entry means the family has no item at that tier, which sends the amounts
                // down the fallback branch below.
                string siblingItemPrefab = effectiveTier < chain.Length ? chain[effectiveTier] : null;

                int realAmount, realPerLevel;
                if (siblingItemPrefab != null)
                {
                    // List.Find returns the first recipe whose crafted item has this name, or null
                    // if none does.
                    Recipe siblingRecipe = ObjectDB.instance.m_recipes.Find(r => r.m_item != null && r.m_item.name == siblingItemPrefab);
                    if (siblingRecipe == null)
                    {
                        // Without the sibling recipe there are no amounts to copy, so tiering
                        // stops here and any requirements already staged are kept.
                        Debug.LogWarning($"[MoreUpgrades] Could not find a recipe that crafts '{siblingItemPrefab}' while tiering {prefabName}.");
                        break;
                    }
                    Piece.Requirement matched = null;
                    foreach (Piece.Requirement r in siblingRecipe.m_resources)
                    {
                        // Appended requirements sit after the original ones, so if the sibling
                        // recipe was transformed already, this search still reaches its original
                        // entry first.
                        if (r.m_resItem != null && r.m_resItem.name == materialPrefab) { matched = r; break; }
                    }
                    if (matched == null)
                    {
                        // A sibling that does not use this tier's material gives no amounts
                        // either, and the loop stops in the same way.
                        Debug.LogWarning($"[MoreUpgrades] Recipe for '{siblingItemPrefab}' has no '{materialPrefab}' requirement.");
                        break;
                    }
                    // The sibling's raw fields are copied as they are. GetAmount is not called, so
                    // any staging on the sibling's own requirement does not change these numbers.
                    realAmount = matched.m_amount;
                    realPerLevel = matched.m_amountPerLevel;
                }
                else
                {
                    // With no base requirement and no sibling item there is nothing to copy
                    // amounts from, so no further materials are added.
                    if (staged.Count == 0)
                        break;
                    // Example: AxeIron (tier 2) has no Axe item at tier 3, so its Silver stage
                    // copies the Iron requirement's amounts from AxeIron's own recipe.
                    Piece.Requirement previous = staged[staged.Count - 1].req;
                    // An appended previous stage has zeros in its own fields, so its recorded real
                    // values are used. The base requirement is not in realValues, so its own
                    // fields are read instead.
                    if (realValues.TryGetValue(previous, out (int amount, int perLevel) v))
                    {
                        realAmount = v.amount;
                        realPerLevel = v.perLevel;
                    }
                    else
                    {
                        realAmount = previous.m_amount;
                        realPerLevel = previous.m_amountPerLevel;
                    }
                }
                // The material has to resolve to a prefab with an ItemDrop component, because a
                // requirement refers to the item through that component.
                GameObject itemObj = ObjectDB.instance.GetItemPrefab(materialPrefab);
                ItemDrop itemDrop = itemObj != null ? itemObj.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    // This also stops the remaining thresholds, so a higher material is never
                    // staged without the one before it.
                    Debug.LogWarning($"[MoreUpgrades] Could not find material prefab '{materialPrefab}'.");
                    break;
                }
                // The stored amounts stay at zero. Any nonzero amount for this requirement comes
                // only from the postfix through RequirementInfo.
                var req = new Piece.Requirement
                {
                    m_resItem = itemDrop,
                    m_amount = 0,
                    m_amountPerLevel = 0,
                    m_recover = true
                };
                // The new requirement is only added to the copied list. recipe.m_resources stays
                // unchanged until the final assignment.
                newResources.Add(req);
                staged.Add((req, level));
                // The recorded values are later read by the fallback branch and by the staging
                // loop.
                realValues[req] = (realAmount, realPerLevel);
            }

            // Each stage freezes when the next one starts and drops out when the one after that
            // starts. For SwordIron: Iron stays from 1 with freeze 5 and drop 8; Silver starts at
            // 5 with freeze 8; BlackMetal starts at 8 and never freezes or drops.
            for (int s = 0; s < staged.Count; s++)
            {
                // int.MaxValue stands for a level that is never reached, so the last stage keeps
                // scaling with no upper bound.
                int freezeLevel = s + 1 < staged.Count ? staged[s + 1].introLevel : int.MaxValue;
                int dropLevel = s + 2 < staged.Count ? staged[s + 2].introLevel : int.MaxValue;
                Piece.Requirement target = staged[s].req;
                // Base requirements fall back to their own m_amount and m_amountPerLevel, read
                // now, while the recipe is being transformed.
                int realAmount = realValues.TryGetValue(target, out (int amount, int perLevel) rv) ? rv.amount : target.m_amount;
                int realPerLevel = realValues.TryGetValue(target, out rv) ? rv.perLevel : target.m_amountPerLevel;
                // An indexer assignment replaces any earlier entry for the same requirement
                // instance rather than throwing.
                RequirementInfo[target] = new ThresholdInfo
                {
                    IntroLevel = staged[s].introLevel,
                    FreezeLevel = freezeLevel,
                    DropLevel = dropLevel,
                    RealAmount = realAmount,
                    RealPerLevel = realPerLevel
                };
            }
            // The recipe gets a new array holding the original requirements followed by the
            // appended ones.
            recipe.m_resources = newResources.ToArray();
        }

        /// <summary>
        /// Harmony runs Postfix after every Piece.Requirement.GetAmount call, and the postfix may
        /// overwrite the value returned.
        /// </summary>
        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class RequirementGetAmountPatch
        {
            /// <summary>
            /// __result arrives holding the game's own amount. For staged requirements that value
            /// is ignored and fully replaced.
            /// </summary>
            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // The lookup uses the requirement instance, so only objects staged by
                // ApplyTieredMaterials are affected.
                if (!RequirementInfo.TryGetValue(__instance, out ThresholdInfo info))
                    return; // not a staged requirement

                // Before its intro level the requirement costs nothing, and the same holds once
                // the stage two places later has begun.
                if (qualityLevel < info.IntroLevel || qualityLevel >= info.DropLevel)
                {
                    __result = 0;
                    return;
                }

                // Once the next stage has started, this one costs a flat RealPerLevel per level.
                // With Iron perLevel 10, SwordIron levels 5 to 7 each take 10 Iron.
                if (qualityLevel >= info.FreezeLevel)
                {
                    __result = info.RealPerLevel;
                    return;
                }

                // stepsIntoSpan is at least 1 here, because levels below IntroLevel have already
                // returned. Example: Silver with amount 40 and perLevel 20 gives 40 at level 5, 20
                // at level 6 and 40 at level 7. A base stage at intro 1 gives RealAmount at level
                // 1 and (level − 1) × perLevel after that.
                int stepsIntoSpan = qualityLevel - info.IntroLevel + 1;
                if (stepsIntoSpan <= 1)
                    __result = info.RealAmount;
                else
                    __result = (stepsIntoSpan - 1) * info.RealPerLevel;
            }
        }
    }
}
