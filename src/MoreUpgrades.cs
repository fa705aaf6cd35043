/*
 * Uses Harmony patches to raise the game's item upgrade limits, cut upgrade costs and boost
 * per-level stats. Awake binds six config entries and then installs every nested patch class,
 * which read those static entries. Item spawns send their data through one shared StatsUpdator.
 * ObjectDB startup pushes every recipe through ProcessRecipe, GetRecipe covers later requests, and
 * the patchedRecipes list keeps any recipe from being changed twice. Selecting a recipe in the
 * crafting screen raises the item's max quality, and the station level a recipe needs is capped by
 * the kind of station.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreUpgrades
{
    [BepInPlugin(modUUID, modName, modVersion)]
    [BepInProcess("valheim.exe")]
    internal class MoreUpgrades : BaseUnityPlugin
    {
        private const string modUUID = "BraviRix.MoreBettererUpgrades";
        private const string modName = "MoreBettererUpgrades";
        private const string modVersion = "1.1.5";

        private readonly Harmony harmony = new Harmony(modUUID);

        /// <summary>
        /// Static so the static Harmony patch methods in the nested classes can read them; they are
        /// set in Awake.
        /// </summary>
        private static ConfigEntry<int> maxAllowedItemLevel;
        private static ConfigEntry<int> forgeLevelLock;
        private static ConfigEntry<int> workbenchLevelLock;
        private static ConfigEntry<int> anyTableLevelLock;
        private static ConfigEntry<float> requiredResPerLevelReduce;
        private static ConfigEntry<float> statsIncrease;
        /// <summary>
        /// A single static instance serves every ItemDrop.Awake call, so its record of patched
        /// shared data lasts as long as the process.
        /// </summary>
        private static readonly StatsUpdator statsUpdator = new StatsUpdator();

        private void Awake()
        {
            maxAllowedItemLevel = Config.Bind("MoreUpgrades", "Max item level", 10, "Max item upgrade level");
            forgeLevelLock = Config.Bind("MoreUpgrades", "Forge level lock", 7, "Max forge level recipe can have");
            workbenchLevelLock = Config.Bind("MoreUpgrades", "Workbench level lock", 5, "Max workbench level recipe can have");
            anyTableLevelLock = Config.Bind("MoreUpgrades", "Any table level lock", 1, "Max crafting table level recipe can have. Use it for locking any crafting table added by other mods, e.g. Terraheim");
            requiredResPerLevelReduce = Config.Bind("MoreUpgrades", "Resource per level reduce", 1f, "Reduce per-level resource requirement (i.e. for 5 Iron per level and upgrade to 6 lvl: (6 - 1) * 5 = 25 Iron on upgarde, with reduce 2: 5 / 2 = 2.5 ~ 2 and total: (6 - 1) * 2 = 10)");
            statsIncrease = Config.Bind("MoreUpgrades", "Stats per level increase", 1f, "How many times multiply stats per level");

            // Runs after all Bind calls, so no patch can run before the config entries it reads
            // are set.
            harmony.PatchAll();
        }

        [HarmonyPatch(typeof(InventoryGui), "SetRecipe")]
        private class InventoryGuiPatch
        {
            /// <summary>
            /// Harmony fills the triple-underscore parameter from the InventoryGui field of the
            /// same name; Key is null when no recipe is selected.
            /// </summary>
            private static void Postfix(KeyValuePair<Recipe, ItemDrop.ItemData> ___m_selectedRecipe)
            {
                if (___m_selectedRecipe.Key == null) return;

                if (TieredRequirements.TierZeroCappedPrefabs.Contains(___m_selectedRecipe.Key.m_item.name))
                    return;

                // Only items that can already be upgraded are raised. Items with max quality 1
                // keep it. The change goes to shared data, so it holds for every item of that
                // kind.
                if (___m_selectedRecipe.Key.m_item.m_itemData.m_shared.m_maxQuality > 1)
                {
                    ___m_selectedRecipe.Key.m_item.m_itemData.m_shared.m_maxQuality = maxAllowedItemLevel.Value;
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private class ItemDropPatch
        {
            public static void Postfix(ItemDrop __instance)
            {
                if (!ShouldIncrease(__instance.m_itemData)) return;

                // Items of one kind share their data, so the updator scales each shared data once:
                // with multiplier 1.5, armour 2 per level becomes 3 however many items spawn.
                statsUpdator.UpdateStats(__instance.m_itemData, statsIncrease.Value);
            }

            /// <summary>
            /// Leaves out ammo, torches, utility items and anything that cannot be equipped.
            /// </summary>
            private static bool ShouldIncrease(ItemDrop.ItemData d)
            {
                return d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch && d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility && d.IsEquipable();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "GetRecipe")]
        private class ObjectDBGetRecipePatch
        {
            /// <summary>
            /// Holds each Recipe already processed. Contains is a linear search over every entry.
            /// </summary>
            public static IList<Recipe> patchedRecipes = new List<Recipe>();

            public static void Postfix(Recipe __result)
            {
                ProcessRecipe(__result);
            }

            // Apply all recipe modifications to a recipe. Called from both GetRecipe (lazy)
            // and ObjectDBAwakePatch (eager, at startup) so all recipes are patched regardless
            // of when the game first requests them.
            // Idempotent via the patchedRecipes list.
            public static void ProcessRecipe(Recipe recipe)
            {
                // Recipes for items that cannot be upgraded are skipped, so their per-level costs
                // are left alone.
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData.m_shared.m_maxQuality <= 1
                    || patchedRecipes.Contains(recipe))
                    return;

                float reduceDivisor = requiredResPerLevelReduce.Value;

                foreach (var requirement in recipe.m_resources)
                {
                    // Zero per-level amounts are skipped because the Max below would turn them
                    // into 1.
                    if (requirement.m_amountPerLevel == 0) continue;
                    // Divides and rounds down, with a floor of 1. With divisor 2, 5 becomes 2.5
                    // and then 2, while 1 becomes 0.5, is raised to 1 and stays 1.
                    requirement.m_amountPerLevel = Mathf.FloorToInt(Mathf.Max(requirement.m_amountPerLevel / reduceDivisor, 1f));
                }

                // Wrapped in try-catch so a failure for one recipe
                // doesn't kill the entire recipe patching pipeline.
                try
                {
                    TieredRequirements.ApplyTieredMaterials(recipe);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[MoreUpgrades] EXCEPTION in ApplyTieredMaterials for '{recipe.m_item.name}': {ex}");
                }

                // Added even when ApplyTieredMaterials threw, so a recipe that failed is not
                // reduced or tried again.
                patchedRecipes.Add(recipe);
            }
        }

        // Walks all recipes in ObjectDB.Awake and forces them through
        // ObjectDBGetRecipePatch.ProcessRecipe, so recipes are patched even if they never
        // get requested through GetRecipe. ProcessRecipe is idempotent via the
        // patchedRecipes list, so the eventual GetRecipe call is a no-op.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private class ObjectDBAwakePatch
        {
            public static void Postfix(ObjectDB __instance)
            {
                if (__instance.m_recipes == null) return;

                // Pass 1: eager stat/material patching for every recipe.
                foreach (var recipe in __instance.m_recipes)
                {
                    // ProcessRecipe only guards the tiered step, so this catch also keeps a
                    // failure in the per-level reduction from stopping the loop.
                    try
                    {
                        ObjectDBGetRecipePatch.ProcessRecipe(recipe);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[MoreUpgrades] EXCEPTION processing a recipe in ObjectDBAwakePatch: {ex}");
                    }
                }

                // Pass 2: dump stats for every recipe that has any armor > 0. Run AFTER ProcessRecipe
                // so the printed values are the patched ones.
                foreach (var recipe in __instance.m_recipes)
                {
                    try
                    {
                        if (recipe == null || recipe.m_item == null) continue;
                        var sh = recipe.m_item.m_itemData.m_shared;
                        // Items with neither base armour nor per-level armour are left out of the
                        // dump.
                        if (sh.m_armor <= 0f && sh.m_armorPerLevel <= 0f) continue;
                        Debug.Log(
                            $"[MoreUpgrades] ARMOR STAT DUMP: " +
                            $"item='{recipe.m_item.name}' " +
                            $"itemType={(int)sh.m_itemType} " +
                            $"armor={sh.m_armor} " +
                            $"armorPerLevel={sh.m_armorPerLevel} " +
                            $"movementModifier={sh.m_movementModifier} " +
                            $"maxQuality={sh.m_maxQuality}");
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[MoreUpgrades] EXCEPTION in armor stat dump for a recipe: {ex}");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private class RecipePatch
        {
            /// <summary>
            /// With the default locks (forge 7, workbench 5, other 1), a forge recipe that needs
            /// level 9 drops to 7. A lower requirement is left as it is.
            /// </summary>
            private static void Postfix(ref int __result, CraftingStation ___m_craftingStation)
            {
                if (___m_craftingStation == null)
                {
                    // With no station set, the smaller of the forge and workbench locks applies,
                    // which is 5 with defaults.
                    __result = Mathf.Min(__result, Mathf.Min(forgeLevelLock.Value, workbenchLevelLock.Value));
                }
                else
                {
                    // The station is matched by its localization token name, not by its display
                    // text.
                    switch (___m_craftingStation.m_name)
                    {
                        case "$piece_forge":
                            __result = Mathf.Min(__result, forgeLevelLock.Value);
                            break;
                        case "$piece_workbench":
                            __result = Mathf.Min(__result, workbenchLevelLock.Value);
                            break;
                        default:
                            // Every other station, including ones added by other mods, is capped
                            // at the general lock. With the default of 1, such recipes never need
                            // more than station level 1.
                            __result = Mathf.Min(__result, anyTableLevelLock.Value);
                            break;
                    }
                }
            }
        }
        
    }
}
