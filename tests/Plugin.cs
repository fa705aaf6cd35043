/*
 * Provides the xUnit collection fixture. Its constructor writes the plug-in's .cfg and loads the
 * plug-in once, before the first test of the Plugin collection. Static helpers build items,
 * recipes, requirements and an ObjectDB, and capture console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace MoreUpgrades.Tests
{
    /// <summary>
    /// Loads the plug-in once through the loader, from a .cfg written beforehand, and builds the game's
    /// data for each test as the host does.
    /// </summary>
    public class Plugin
    {
        /// <summary>
        /// The file name must match the plug-in's BepInPlugin GUID, since the stub BaseUnityPlugin
        /// opens BepInEx/config/&lt;GUID&gt;.cfg.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "BraviRix.MoreBettererUpgrades.cfg");

        public Plugin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Written before LoadPlugins because the stub ConfigFile reads the file only in its
            // constructor, as the plug-in component is created. Keys not listed here take their
            // defaults.
            File.WriteAllText(ConfigPath, "[MoreUpgrades]\nMax item level = 12\nResource per level reduce = 2\nStats per level increase = 1.5\n");
            Chainloader.LoadPlugins(Assembly.Load("MoreUpgrades"));
        }

        /// <summary>
        /// The defaults give a Material with one quality level, used by the tests as a plain
        /// crafting material.
        /// </summary>
        public static ItemDrop Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, int maxQuality = 1)
        {
            ItemDrop item = new GameObject(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_itemType = type;
            item.m_itemData.m_shared.m_maxQuality = maxQuality;
            return item;
        }

        public static Recipe Recipe(ItemDrop item, string station, params Piece.Requirement[] resources)
        {
            // m_minStationLevel keeps its default 1; a null station means no crafting station.
            return new Recipe
            {
                m_item = item,
                m_craftingStation = station == null ? null : new CraftingStation { m_name = station },
                m_resources = resources
            };
        }

        public static Piece.Requirement Needs(ItemDrop material, int amount, int amountPerLevel)
        {
            return new Piece.Requirement { m_resItem = material, m_amount = amount, m_amountPerLevel = amountPerLevel };
        }

        /// <summary>What the plug-in logs to the console while the action runs.</summary>
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // The stub Debug writes to Console, so the plug-in's logs land here; finally restores
            // the console even when the action throws.
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>Starts an item database of these items and recipes, as the game does.</summary>
        public static ObjectDB World(IEnumerable<ItemDrop> items, params Recipe[] recipes)
        {
            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach (ItemDrop item in items) db.m_items.Add(item.gameObject);
            db.m_recipes.AddRange(recipes);
            // Awake runs only after the items and recipes are in place; the tests expect the
            // plug-in's recipe processing to happen in it.
            db.Awake();
            return db;
        }
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<Plugin>
    {
    }
}
