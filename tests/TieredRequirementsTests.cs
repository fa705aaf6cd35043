/*
 * Checks how the loaded plug-in spreads upgrade materials over levels 1 to 10. Each test builds
 * material items and recipes, starts an ObjectDB with Plugin.World and reads each level's amount
 * through GetAmount. The expected arrays show levels 1 to 4 following the usual amount and the
 * halved per-level amount. A later tier's material comes in at level 5 and another at level 8.
 * Further cases cover named families, a tier with no item, missing pieces and tier-zero items.
 */
using System.Linq;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace MoreUpgrades.Tests
{
    /// <summary>
    /// Tiered upgrade materials, read through GetAmount at levels 1 to 10. Per-level amounts are halved
    /// by "Resource per level reduce" 2 before tiering.
    /// </summary>
    [Collection("Plugin")]
    public class TieredRequirementsTests
    {
        private static int[] Amounts(Recipe recipe, string material)
        {
            // Single throws when the material is absent or listed twice, so it also checks there
            // is exactly one requirement for it.
            Piece.Requirement requirement = recipe.m_resources.Single(r => r.m_resItem.name == material);
            return Enumerable.Range(1, 10).Select(requirement.GetAmount).ToArray();
        }

        private static ItemDrop[] Materials(params string[] names)
        {
            return names.Select(name => Plugin.Item(name)).ToArray();
        }

        [Fact]
        public void NextTiersMaterialsAreStagedFromLevelsFiveAndEight()
        {
            ItemDrop[] m = Materials("Bronze", "Iron", "Silver", "Wood", "BlackMetal");
            Recipe silver = Plugin.Recipe(Plugin.Item("SwordSilver", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[2], 40, 20));
            Recipe iron = Plugin.Recipe(Plugin.Item("SwordIron", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[1], 20, 10));
            Recipe bronze = Plugin.Recipe(Plugin.Item("SwordBronze", ItemType.OneHandedWeapon, 4), "$piece_forge",
                Plugin.Needs(m[0], 8, 4), Plugin.Needs(m[3], 2, 0));

            Plugin.World(m, silver, iron, bronze);

            // Bronze 8 with per-level 4 halved to 2 gives 8, 2, 4, 6 for levels 1 to 4 as
            // (level-1)*2. Levels 5 to 7 are a flat 2 and levels 8 to 10 are nothing.
            Assert.Equal(new[] { 8, 2, 4, 6, 2, 2, 2, 0, 0, 0 }, Amounts(bronze, "Bronze"));
            // Iron takes the SwordIron recipe's 20 and 10, halved to 5. That gives 20 at level 5,
            // then 5 and 10, then a flat 5.
            Assert.Equal(new[] { 0, 0, 0, 0, 20, 5, 10, 5, 5, 5 }, Amounts(bronze, "Iron"));
            // Silver takes SwordSilver's 40 and 20, halved to 10: 40 at level 8, then 10 and 20.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 40, 10, 20 }, Amounts(bronze, "Silver"));
            // Wood's per-level 0 stays 0, so only its level-1 amount of 2 remains.
            Assert.Equal(new[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 }, Amounts(bronze, "Wood"));
        }

        [Fact]
        public void FamilyAndBaseMaterialOverridesNameTheMaterials()
        {
            // The staff family takes NornThread at tier 7; StaffRedTroll's own material is FlametalNew.
            ItemDrop[] m = Materials("FlametalNew", "NornThread", "Blackwood");
            Recipe orb = Plugin.Recipe(Plugin.Item("StaffOrbofAhri", ItemType.TwoHandedWeapon, 4), "$piece_magetable", Plugin.Needs(m[1], 10, 4));
            Recipe troll = Plugin.Recipe(Plugin.Item("StaffRedTroll", ItemType.TwoHandedWeapon, 4), "$piece_magetable",
                Plugin.Needs(m[2], 10, 4), Plugin.Needs(m[0], 6, 2));

            Plugin.World(m, orb, troll);

            // FlametalNew, 6 with per-level 2 halved to 1, stays at 1 for every level from 5.
            Assert.Equal(new[] { 6, 1, 2, 3, 1, 1, 1, 1, 1, 1 }, Amounts(troll, "FlametalNew"));
            // NornThread, the orb's 10 and 4 halved to 2, starts at 10 on level 5 and then grows
            // by 2 each level.
            Assert.Equal(new[] { 0, 0, 0, 0, 10, 2, 4, 6, 8, 10 }, Amounts(troll, "NornThread"));
            // Blackwood is no tier material here and keeps the plain (level-1)*2 curve.
            Assert.Equal(new[] { 10, 2, 4, 6, 8, 10, 12, 14, 16, 18 }, Amounts(troll, "Blackwood"));
        }

        [Fact]
        public void AFamilyWithNoItemAtATierCopiesThePreviousStage()
        {
            // The knife family has no item at tiers 5 and 6.
            ItemDrop[] m = Materials("BlackMetal", "Carapace", "FlametalNew");
            Recipe knife = Plugin.Recipe(Plugin.Item("KnifeBlackMetal", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[0], 10, 4));

            Plugin.World(m, knife);

            Assert.Equal(new[] { 10, 2, 4, 6, 2, 2, 2, 0, 0, 0 }, Amounts(knife, "BlackMetal"));
            // Carapace and FlametalNew appear in no recipe; their 10 and 2 are the knife's own
            // BlackMetal numbers, copied into the later stages.
            Assert.Equal(new[] { 0, 0, 0, 0, 10, 2, 4, 2, 2, 2 }, Amounts(knife, "Carapace"));
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 10, 2, 4 }, Amounts(knife, "FlametalNew"));
        }

        [Fact]
        public void TieringStopsWithAWarningAtAMissingPiece()
        {
            // No SwordIron recipe: nothing is added, not even the tier after it.
            ItemDrop[] m = Materials("Bronze", "Iron", "Silver");
            Recipe bronze = Plugin.Recipe(Plugin.Item("SwordBronze", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[0], 8, 4));
            Recipe silver = Plugin.Recipe(Plugin.Item("SwordSilver", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[2], 40, 20));
            string log = Plugin.Log(() => Plugin.World(m, bronze, silver));
            // The warning names the missing recipe, and no later tier is added either.
            Assert.Contains("Could not find a recipe that crafts 'SwordIron' while tiering SwordBronze", log);
            Assert.Single(bronze.m_resources);
            // Untiered but still halved, plain (level-1)*2, with amounts given past level 4 as
            // well.
            Assert.Equal(new[] { 8, 2, 4, 6, 8, 10, 12, 14, 16, 18 }, Amounts(bronze, "Bronze"));

            // A SwordIron recipe without Iron.
            Recipe ironless = Plugin.Recipe(Plugin.Item("SwordIron", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[2], 5, 1));
            bronze = Plugin.Recipe(Plugin.Item("SwordBronze", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[0], 8, 4));
            log = Plugin.Log(() => Plugin.World(m, ironless, bronze));
            // A SwordIron recipe without Iron also stops tiering with a warning.
            Assert.Contains("Recipe for 'SwordIron' has no 'Iron' requirement", log);
            Assert.Single(bronze.m_resources);

            // No Iron item in the database.
            Recipe iron = Plugin.Recipe(Plugin.Item("SwordIron", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[1], 20, 10));
            bronze = Plugin.Recipe(Plugin.Item("SwordBronze", ItemType.OneHandedWeapon, 4), "$piece_forge", Plugin.Needs(m[0], 8, 4));
            // Only Bronze is in the database, so the lookup of the Iron prefab fails.
            log = Plugin.Log(() => Plugin.World(new[] { m[0] }, iron, bronze));
            Assert.Contains("Could not find material prefab 'Iron'", log);
            Assert.Single(bronze.m_resources);
        }

        [Fact]
        public void TierZeroCappedItemsAreLeftAsTheyAre()
        {
            ItemDrop[] m = Materials("DeerHide", "TrollHide");
            Recipe troll = Plugin.Recipe(Plugin.Item("ArmorTrollLeatherChest", ItemType.Chest, 4), "$piece_workbench", Plugin.Needs(m[1], 5, 2));
            Recipe leather = Plugin.Recipe(Plugin.Item("ArmorLeatherChest", ItemType.Chest, 4), "$piece_workbench", Plugin.Needs(m[0], 6, 4));

            Plugin.World(m, troll, leather);

            // The leather chest keeps its single DeerHide requirement; only its per-level 4 is
            // halved to 2.
            Assert.Single(leather.m_resources);
            Assert.Equal(new[] { 6, 2, 4, 6, 8, 10, 12, 14, 16, 18 }, Amounts(leather, "DeerHide"));
        }
    }
}
