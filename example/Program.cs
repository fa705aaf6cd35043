/*
 * Reads a world file of item and recipe lines into an ObjectDB, loads the MoreUpgrades assembly
 * through the loader, then runs ObjectDB.Awake and each ItemDrop.Awake. For every recipe it calls
 * InventoryGui.SetRecipe and prints the item's per-level stats. For each quality from 1 to the
 * maximum, it prints the required station level and the nonzero resource amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// Plays the host's part: builds the game's items and recipes from a world file, lets the loader start
/// the plug-in, runs the game's methods that the plug-in patches and prints what they give.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Anything but exactly one argument prints the usage and exits with 2; a full run returns
        // 0.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <world file>");
            return 2;
        }

        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var items = new Dictionary<string, ItemDrop>();
        foreach (string line in File.ReadAllLines(args[0]))
        {
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first field starts with # are skipped.
            if (f.Length == 0 || f[0].StartsWith("#")) continue;
            if (f[0] == "item")
            {
                // An item line gives its name, an ItemType name, the max quality and the armor. It
                // then gives per-level armor, block power, deflection force, durability and slash
                // damage. Enum.Parse is case-sensitive and throws on an unknown type.
                ItemDrop item = new GameObject(f[1]).AddComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(f[2]);
                shared.m_maxQuality = int.Parse(f[3]);
                shared.m_armor = Number(f[4]);
                shared.m_armorPerLevel = Number(f[5]);
                shared.m_blockPowerPerLevel = Number(f[6]);
                shared.m_deflectionForcePerLevel = Number(f[7]);
                shared.m_durabilityPerLevel = Number(f[8]);
                shared.m_damagesPerLevel.m_slash = Number(f[9]);
                // A repeated name replaces the dictionary entry, but both GameObjects stay in
                // db.m_items.
                items[f[1]] = item;
                db.m_items.Add(item.gameObject);
            }
            else if (f[0] == "recipe")
            {
                // A recipe line gives the item name, a station name or - for none, the minimum
                // station level, then resources as name:amount:perLevel. Every name must come from
                // an earlier item line, or the dictionary lookup throws.
                var recipe = new Recipe
                {
                    m_item = items[f[1]],
                    m_craftingStation = f[2] == "-" ? null : new CraftingStation { m_name = f[2] },
                    m_minStationLevel = int.Parse(f[3]),
                    m_resources = f.Skip(4).Select(r => r.Split(':')).Select(r => new Piece.Requirement
                    {
                        m_resItem = items[r[0]],
                        m_amount = int.Parse(r[1]),
                        m_amountPerLevel = int.Parse(r[2])
                    }).ToArray()
                };
                db.m_recipes.Add(recipe);
            }
        }

        // Loading comes before db.Awake and the item Awake calls, so whatever the plug-in does in
        // them runs here.
        Chainloader.LoadPlugins(Assembly.Load("MoreUpgrades"));
        db.Awake();
        foreach (ItemDrop item in items.Values) item.Awake();

        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        foreach (Recipe recipe in db.m_recipes)
        {
            gui.SetRecipe(recipe);
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0}: max quality {1}; per level armor {2} block {3} deflection {4} durability {5} damage {6}",
                recipe.m_item.name, shared.m_maxQuality, shared.m_armorPerLevel, shared.m_blockPowerPerLevel,
                shared.m_deflectionForcePerLevel, shared.m_durabilityPerLevel, shared.m_damagesPerLevel.m_slash));
            // m_maxQuality is read after SetRecipe, which may change it; the tests expect a
            // 4-level sword to reach 12.
            for (int quality = 1; quality <= shared.m_maxQuality; quality++)
            {
                IEnumerable<string> costs = recipe.m_resources.Where(r => r.GetAmount(quality) != 0)
                    .Select(r => r.m_resItem.name + " " + r.GetAmount(quality));
                Console.WriteLine($"  {quality}: station {recipe.GetRequiredStationLevel(quality)}: {string.Join(", ", costs)}");
            }
        }
        return 0;
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
