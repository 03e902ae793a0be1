using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Right-clicking equippable gear in an open pack equips it through the
    /// player's own code, so the attack/draw animation plays and nothing looks
    /// off. The item is moved into the player's inventory first, and is put
    /// back into the pack when the equip is neither done nor queued.
    /// Right-clicking other items, or the player's own inventory, and
    /// left-button taking out are all vanilla. Gated by config.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class EquipFromPackPatch
    {
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!BagOHeimPlugin.EquipFromPacks.Value || item == null)
            {
                return true;
            }
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }
            if (inventory != null && inventory != player.GetInventory())
            {
                // noted so in-game logging shows this feature is reaching the click
                BagOHeimPlugin.Log.LogInfo($"Right-click in another inventory: item={item.m_shared.m_name}" +
                    $" openPack={PackView.OpenInventory != null} isThePack={inventory == PackView.OpenInventory}" +
                    $" equipable={item.IsEquipable()}");
            }
            // Only the pack currently shown counts; any other container keeps its vanilla
            // right-click.
            if (inventory == null || inventory == player.GetInventory() || inventory != PackView.OpenInventory)
            {
                return true;
            }
            if (!item.IsEquipable())
            {
                return true; // vanilla right-click only equips gear, so this leaves food etc. alone
            }

            Equip(player, inventory, item);
            return false;
        }

        /// <summary>
        /// Moves at most one full stack into the player's inventory, asks the player's own UseItem
        /// to equip it, and puts it back when neither equipped nor queued.
        /// </summary>
        private static void Equip(Player player, Inventory pack, ItemDrop.ItemData item)
        {
            Inventory inventory = player.GetInventory();
            // A stack bigger than the item's max stack size is split, so a pack holding 30 of a
            // 20-stack item moves 20.
            int moveAmount = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize);
            ItemDrop.ItemData moved = item.Clone();
            moved.m_stack = moveAmount;
            moved.m_equipped = false;

            // Checking for room first means nothing leaves the pack when the player's inventory is
            // full.
            if (!inventory.CanAddItem(moved, moveAmount))
            {
                player.Message(MessageHud.MessageType.Center, "No room in your inventory to equip that");
                return;
            }

            pack.RemoveItem(item, moveAmount);
            inventory.AddItem(moved);
            inventory.Changed();

            // the moved copy may have merged into another stack, so fall back to
            // matching by prefab and world level
            ItemDrop.ItemData original = inventory.ContainsItem(moved) ? moved
                : inventory.m_inventory.FirstOrDefault(i => i.m_dropPrefab == moved.m_dropPrefab
                    && i.m_worldLevel == moved.m_worldLevel);
            bool started = false;
            if (original != null)
            {
                player.UseItem(inventory, original, true);
                // A queued equip counts as started, since the equip animation finishes it later.
                started = player.IsItemEquiped(original) || player.IsEquipActionQueued(original);
            }
            BagOHeimPlugin.Log.LogInfo(
                $"Equip from pack: {item.m_shared.m_name} equipped or queued={started}");
            if (started)
            {
                return;
            }

            // Only what is taken back out of the player's inventory returns to the pack: the rest of
            // a larger stack never left it, and units merged into another stack stay there.
            if (original != null)
            {
                int taken = Mathf.Min(original.m_stack, moveAmount);
                inventory.RemoveItem(original, taken);
                ItemDrop.ItemData back = item.Clone();
                back.m_stack = taken;
                pack.AddItem(back);
                inventory.Changed();
            }
            player.Message(MessageHud.MessageType.Center, "Can't equip that right now");
        }
    }
}
