using HarmonyLib;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Dropping the item you're holding on a pack deposits it into that pack.
    /// Fires when an item slot is selected while dragging; returning false keeps
    /// the base game from swapping the two items, which is what would otherwise
    /// happen. Anything that isn't this exact gesture - dragging a pack onto a
    /// pack, an item the pack doesn't accept, a pack whose contents can't be
    /// read - falls through to vanilla behaviour untouched.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class DropOnBagPatch
    {
        private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData held = __instance.m_dragItem;
            Inventory heldFrom = __instance.m_dragInventory;

            // Only a real drag counts: a drag object, a held item, a source inventory, and a
            // target other than the held item itself.
            if (__instance.m_dragGo == null || held == null || heldFrom == null
                || item == null || item == held)
            {
                return true;
            }
            // Packs are never nested, so a pack dropped on a pack is left to vanilla.
            if (!PackKinds.IsPack(item) || PackKinds.IsPack(held))
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsTeleporting())
            {
                return true;
            }
            Pack pack = new Pack(item);
            if (!PackKinds.Accepts(pack.Kind, held))
            {
                return true; // the pack doesn't recognise what's being dropped on it
            }

            // an open pack is the live inventory - deposit straight into it, so the
            // window refreshes and nothing plays against a stale copy
            Inventory live = PackView.LiveInventoryOf(item);
            // Dropping an item from the open pack onto that same pack is an ordinary move inside
            // it, so vanilla handles it.
            if (live != null && live == heldFrom)
            {
                return true;
            }
            Inventory packInventory = live ?? pack.LoadInventory();
            // Unreadable is only set by LoadInventory, so it is checked after the load; a live
            // inventory never sets it.
            if (pack.Unreadable)
            {
                return true; // couldn't read the stored contents - vanilla swap, pack left alone
            }

            // The drag amount is kept between 1 and the stack; dragging 5 of a stack of 3 moves 3.
            int amount = Mathf.Clamp(__instance.m_dragAmount, 1, held.m_stack);
            ItemDrop.ItemData moved = held.Clone();
            moved.m_stack = amount;
            moved.m_equipped = false;

            // A full pack still consumes the click, so no swap happens and the item stays where it
            // was.
            if (!packInventory.CanAddItem(moved, amount))
            {
                player.Message(MessageHud.MessageType.Center, pack.Name + " has no room for that");
                return false;
            }

            // Unequipping before removal keeps the player from wearing an item that no longer sits
            // in their inventory.
            player.RemoveEquipAction(held);
            player.UnequipItem(held, false);
            heldFrom.RemoveItem(held, amount);
            packInventory.AddItem(moved);
            if (live != null)
            {
                live.Changed();
            }
            else
            {
                // A closed pack has no live window, so the copy is written back onto the item; an
                // open one is saved by whatever owns its window.
                pack.Save(packInventory);
            }
            player.GetInventory().Changed();

            __instance.SetupDragItem(null, null, 1);
            __instance.m_moveItemEffects.Create(
                __instance.transform.position, Quaternion.identity);
            return false;
        }
    }
}
