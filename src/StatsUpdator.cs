/*
 * Multiplies the per-level stats of equippable items and keeps a list of the SharedData already
 * changed. This means each kind of item is scaled once, even though many ItemData objects point at
 * the same shared data.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MoreUpgrades
{
    internal class StatsUpdator
    {
        /// <summary>
        /// The number of distinct SharedData objects that have been scaled.
        /// </summary>
        public int CachedItemsCount { get { return patchedItemsData.Count; } }

        public void UpdateStats(ItemDrop.ItemData itemData, float multiplier)
        {
            // Checked before patching, so a repeat call for the same shared data changes nothing.
            if (!CouldBePatched(itemData) || patchedItemsData.Contains(itemData.m_shared)) return;
            ApplyPatch(itemData.m_shared, multiplier);
            patchedItemsData.Add(itemData.m_shared);
        }

        private void ApplyPatch(ItemDrop.ItemData.SharedData item, float multiplier)
        {
            // Each per-level stat becomes at least 1 after scaling, so an item with no armour gain
            // still gains 1 per level. With multiplier 1, only values below 1 change.
            item.m_armorPerLevel = Mathf.Max(item.m_armorPerLevel * multiplier, 1f);
            item.m_blockPowerPerLevel = Mathf.Max(item.m_blockPowerPerLevel * multiplier, 1f);
            item.m_deflectionForcePerLevel = Mathf.Max(item.m_deflectionForcePerLevel * multiplier, 1f);
            item.m_durabilityPerLevel = Mathf.Max(item.m_durabilityPerLevel * multiplier, 1f);
            // Damage per level is scaled with no minimum, unlike the four stats above, so a
            // multiplier of 1 leaves it unchanged.
            item.m_damagesPerLevel.Modify(multiplier);
        }

        private bool CouldBePatched(ItemDrop.ItemData d)
        {
            return d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                && d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch
                && d.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility
                && d.IsEquipable();
        }

        /// <summary>
        /// Compared by reference and never cleared.
        /// </summary>
        private IList<ItemDrop.ItemData.SharedData> patchedItemsData = new List<ItemDrop.ItemData.SharedData>();
    }
}
