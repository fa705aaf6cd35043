/*
 * Checks what the loaded plug-in does to the game's methods. SetRecipe raises the item level cap
 * and the .cfg gets written, ItemDrop.Awake scales per-level stats, and ObjectDB.Awake and
 * GetRecipe reduce per-level resources once. GetRequiredStationLevel is held at each station's
 * lock, and an armour stat dump is logged. Each test builds its own items and recipes with the
 * Plugin helpers and shares the single plug-in of the Plugin collection. xUnit runs that
 * collection's tests one after another, so the global console capture and the static
 * ObjectDB.instance are not shared between tests running at once.
 */
using System.IO;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace MoreUpgrades.Tests
{
    /// <summary>
    /// The plug-in runs with "Max item level" 12, "Resource per level reduce" 2, "Stats per level
    /// increase" 1.5 and the station locks at their defaults.
    /// </summary>
    [Collection("Plugin")]
    public class JobTests
    {
        [Fact]
        public void StartReadsTheConfigAndPatchesTheGame()
        {
            ItemDrop sword = Plugin.Item("SwordTest", ItemType.OneHandedWeapon, 4);
            Recipe recipe = Plugin.Recipe(sword, "$piece_forge");

            // SetRecipe is the call expected to raise the cap, taking m_maxQuality from 4 to the
            // configured 12.
            new UnityEngine.GameObject("InventoryGui").AddComponent<InventoryGui>().SetRecipe(recipe);

            Assert.Equal(12, sword.m_itemData.m_shared.m_maxQuality);
            // The stub rewrites the .cfg on every Bind, so it holds the three values from the
            // fixture's file and the station locks at their defaults of 7, 5 and 1.
            string written = File.ReadAllText(Plugin.ConfigPath);
            foreach (string key in new[] { "Max item level = 12", "Forge level lock = 7", "Workbench level lock = 5",
                "Any table level lock = 1", "Resource per level reduce = 2", "Stats per level increase = 1.5" })
                Assert.Contains(key, written);
        }

        [Fact]
        public void ItemLevelCapLeavesSingleQualityAndTierZeroItems()
        {
            // Both items keep their max quality: the one-level shield stays 1, and Club, a
            // tier-zero item by the test's name, stays 4 rather than 12.
            ItemDrop single = Plugin.Item("ShieldTest", ItemType.Shield, 1);
            ItemDrop club = Plugin.Item("Club", ItemType.OneHandedWeapon, 4);
            InventoryGui gui = new UnityEngine.GameObject("InventoryGui").AddComponent<InventoryGui>();

            gui.SetRecipe(Plugin.Recipe(single, "$piece_workbench"));
            gui.SetRecipe(Plugin.Recipe(club, "$piece_workbench"));

            Assert.Equal(1, single.m_itemData.m_shared.m_maxQuality);
            Assert.Equal(4, club.m_itemData.m_shared.m_maxQuality);
        }

        [Fact]
        public void StatsPerLevelAreMultipliedForEquipableItemsOnly()
        {
            ItemDrop sword = Plugin.Item("SwordTest", ItemType.OneHandedWeapon, 4);
            ItemDrop.ItemData.SharedData shared = sword.m_itemData.m_shared;
            // With the multiplier 1.5 each stat is expected to grow: block 4 to 6, deflection 2 to
            // 3, durability 50 to 75, slash 6 to 9, blunt 2 to 3.
            shared.m_blockPowerPerLevel = 4f;
            shared.m_deflectionForcePerLevel = 2f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_damagesPerLevel.m_slash = 6f;
            shared.m_damagesPerLevel.m_blunt = 2f;

            // Awake is called directly, since the stub's AddComponent does not call it.
            sword.Awake();

            // armorPerLevel was left at 0 yet is expected as 1, so a zero is not simply
            // multiplied.
            Assert.Equal(1f, shared.m_armorPerLevel);
            Assert.Equal(6f, shared.m_blockPowerPerLevel);
            Assert.Equal(3f, shared.m_deflectionForcePerLevel);
            Assert.Equal(75f, shared.m_durabilityPerLevel);
            Assert.Equal(9f, shared.m_damagesPerLevel.m_slash);
            Assert.Equal(3f, shared.m_damagesPerLevel.m_blunt);

            // Ammo, Torch and Utility pass the stub's IsEquipable, yet, like Material, each is
            // expected to keep durability 50 and armour 0.
            foreach (ItemType type in new[] { ItemType.Ammo, ItemType.Torch, ItemType.Utility, ItemType.Material })
            {
                ItemDrop item = Plugin.Item("Untouched" + type, type, 4);
                item.m_itemData.m_shared.m_durabilityPerLevel = 50f;
                item.Awake();
                Assert.Equal(50f, item.m_itemData.m_shared.m_durabilityPerLevel);
                Assert.Equal(0f, item.m_itemData.m_shared.m_armorPerLevel);
            }
        }

        [Fact]
        public void ResourcesPerLevelAreReducedOnceOnAwake()
        {
            ItemDrop wood = Plugin.Item("Wood"), stone = Plugin.Item("Stone"), resin = Plugin.Item("Resin");
            Recipe broken = Plugin.Recipe(Plugin.Item("BrokenTest", ItemType.OneHandedWeapon, 4), "$piece_workbench");
            // A null resource array makes this recipe fail; the log must show the exception while
            // the later recipes are still reduced.
            broken.m_resources = null;
            Recipe upgradable = Plugin.Recipe(Plugin.Item("HammerTest", ItemType.OneHandedWeapon, 4), "$piece_workbench",
                Plugin.Needs(wood, 4, 5), Plugin.Needs(stone, 2, 1), Plugin.Needs(resin, 3, 0));
            Recipe single = Plugin.Recipe(Plugin.Item("TorchTest", ItemType.Torch, 1), null, Plugin.Needs(wood, 1, 5));

            string log = Plugin.Log(() => Plugin.World(new[] { wood, stone, resin }, broken, upgradable, single));

            Assert.Contains("EXCEPTION processing a recipe", log);
            // Per-level amounts are divided by the reduce of 2: 5 gives 2, 1 gives 1 rather than
            // 0, and 0 stays 0.
            Assert.Equal(new[] { 2, 1, 0 }, System.Array.ConvertAll(upgradable.m_resources, r => r.m_amountPerLevel));
            // The torch has one quality level, so its per-level amount stays 5.
            Assert.Equal(5, single.m_resources[0].m_amountPerLevel);
        }

        [Fact]
        public void ResourcesOfALaterRecipeAreReducedOnceOnGetRecipe()
        {
            ItemDrop wood = Plugin.Item("Wood");
            // The world starts with no recipe; this one is added after Awake, so only GetRecipe
            // can reduce it.
            ObjectDB db = Plugin.World(new[] { wood });
            ItemDrop bow = Plugin.Item("BowTest", ItemType.OneHandedWeapon, 4);
            Recipe recipe = Plugin.Recipe(bow, "$piece_workbench", Plugin.Needs(wood, 10, 5));
            db.m_recipes.Add(recipe);

            Assert.Same(recipe, db.GetRecipe(bow.m_itemData));
            // Per-level 5 becomes 2 on the first call and stays 2 on the second, not 1, so each
            // recipe is reduced once.
            Assert.Equal(2, recipe.m_resources[0].m_amountPerLevel);
            db.GetRecipe(bow.m_itemData);
            Assert.Equal(2, recipe.m_resources[0].m_amountPerLevel);
        }

        [Fact]
        public void StationLevelsAreLockedPerStation()
        {
            // The defaults: forge 7, workbench 5, any other station 1, no station the smaller of forge and workbench.
            foreach ((string station, int locked) in new[] { ("$piece_forge", 7), ("$piece_workbench", 5), ("$piece_cauldron", 1), (null, 5) })
            {
                Recipe recipe = Plugin.Recipe(Plugin.Item("StationTest", ItemType.OneHandedWeapon, 4), station);
                // The plain formula min + quality - 1 would give locked + 2 at quality 4. For the
                // forge, min 6 gives 6 at quality 1, but quality 4 is held at 7 instead of 9.
                recipe.m_minStationLevel = locked - 1;
                Assert.Equal(locked - 1, recipe.GetRequiredStationLevel(1));
                Assert.Equal(locked, recipe.GetRequiredStationLevel(4));
            }
        }

        [Fact]
        public void ArmourStatDumpLogsRecipesWhoseItemHasArmour()
        {
            ItemDrop helmet = Plugin.Item("HelmetTest", ItemType.Helmet, 4);
            // Only the helmet has nonzero armour, so only its recipe may appear in the dump; the
            // axe's armour is 0.
            helmet.m_itemData.m_shared.m_armor = 4f;

            string log = Plugin.Log(() => Plugin.World(new ItemDrop[0],
                Plugin.Recipe(helmet, "$piece_workbench"), Plugin.Recipe(Plugin.Item("AxeTest", ItemType.OneHandedWeapon, 4), "$piece_workbench")));

            Assert.Contains("ARMOR STAT DUMP: item='HelmetTest'", log);
            Assert.DoesNotContain("AxeTest", log);
        }
    }
}
