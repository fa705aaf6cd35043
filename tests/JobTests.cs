using System.IO;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace MoreUpgrades.Tests
{
    [Collection("Plugin")]
    public class JobTests
    {
        [Fact]
        public void StartReadsTheConfigAndPatchesTheGame()
        {
            ItemDrop sword = Plugin.Item("SwordTest", ItemType.OneHandedWeapon, 4);
            Recipe recipe = Plugin.Recipe(sword, "$piece_forge");

            new UnityEngine.GameObject("InventoryGui").AddComponent<InventoryGui>().SetRecipe(recipe);

            Assert.Equal(12, sword.m_itemData.m_shared.m_maxQuality);
            string written = File.ReadAllText(Plugin.ConfigPath);
            foreach (string key in new[] { "Max item level = 12", "Forge level lock = 7", "Workbench level lock = 5",
                "Any table level lock = 1", "Resource per level reduce = 2", "Stats per level increase = 1.5" })
                Assert.Contains(key, written);
        }

        [Fact]
        public void StatsOfSharedDataAreScaledOnce()
        {
            ItemDrop first = Plugin.Item("ArmorTest", ItemType.Chest, 4);
            ItemDrop second = Plugin.Item("ArmorTest", ItemType.Chest, 4);
            second.m_itemData.m_shared = first.m_itemData.m_shared;
            first.m_itemData.m_shared.m_armorPerLevel = 2f;

            first.Awake();
            Assert.Equal(3f, first.m_itemData.m_shared.m_armorPerLevel);
            second.Awake();
            Assert.Equal(3f, second.m_itemData.m_shared.m_armorPerLevel);
        }
    }
}
