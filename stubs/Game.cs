// Stand-in for the game's own classes that the plug-in patches and reads: the item database, recipes
// and their requirements, dropped items, crafting stations and the crafting window. The methods that
// Harmony patches are kept out of line so that every caller reaches the patched code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        // Matches on the very same SharedData object, whereas the game compares the shared item
        // names, so an item with a separate SharedData finds no recipe here.
        return m_recipes.Find(r => r.m_item != null && r.m_item.m_itemData.m_shared == item.m_shared);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(i => i.name == name);
    }
}

public class CraftingStation
{
    public string m_name = "";
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality)
    {
        return m_minStationLevel + quality - 1;
    }
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // The game sets up the dropped item here; the stand-in has nothing to set up.
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public bool IsEquipable()
        {
            return m_shared.m_itemType != ItemType.Material;
        }

        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            Shield,
            Helmet,
            Chest,
            Legs,
            Ammo,
            Torch,
            Utility
        }

        public class SharedData
        {
            public ItemType m_itemType = ItemType.Material;
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPowerPerLevel;
            public float m_deflectionForcePerLevel;
            public float m_durabilityPerLevel;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_movementModifier;
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    private KeyValuePair<Recipe, ItemDrop.ItemData> m_selectedRecipe;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRecipe(Recipe recipe)
    {
        m_selectedRecipe = new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, null);
    }
}
