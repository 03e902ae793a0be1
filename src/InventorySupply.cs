using System.Linq;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Optional fallback: when a pack is short, the wanted item is taken from
    /// the player's loose inventory, skipping equipped items and packs.
    /// Controlled by config.
    /// </summary>
    internal static class InventorySupply
    {
        /// <summary>Removes up to amount of prefab from the player's loose inventory, returning how many were taken.</summary>
        public static int Take(Player player, string prefab, int amount, out ItemDrop.ItemData template)
        {
            // The out template stays null whenever nothing is taken.
            template = null;
            if (amount <= 0 || !BagOHeimPlugin.TakeFromInventory.Value)
            {
                return 0;
            }
            Inventory inventory = player.GetInventory();
            int taken = 0;
            // Iterates over a copy because RemoveItem changes the list while it is being walked.
            foreach (ItemDrop.ItemData item in inventory.m_inventory.ToList())
            {
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != prefab || item.m_equipped || PackKinds.IsPack(item))
                {
                    continue;
                }
                // Takes only what is still missing; needing 10 with stacks of 4 and 8 takes 4 and
                // then 6.
                int chunk = Mathf.Min(amount - taken, item.m_stack);
                if (template == null)
                {
                    // The first matching stack is the template, cloned before removal so it
                    // outlives the stack.
                    template = item.Clone();
                }
                inventory.RemoveItem(item, chunk);
                taken += chunk;
                if (taken >= amount)
                {
                    break;
                }
            }
            return taken;
        }
    }
}
