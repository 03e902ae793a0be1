/*
 * AllCarried finds the base area at the player's position, gathers every pack in the carried
 * inventory and runs One on each, counting those that changed. One compares each target amount
 * with what the pack already holds and caps the need at the room left. It takes first from the
 * player's inventory, then from the area's chests, adds the items, and then either notifies the
 * open pack or saves the stored one. Passing quiet suppresses every message.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BagOHeim
{
    // Pulls packs back up to strength from what the player carries and, when a base area is
    // close, from the chests inside it. A second run finds nothing missing and does nothing.
    internal static class Refill
    {
        public static void AllCarried(Player player, bool quiet = false)
        {
            if (player == null)
            {
                return;
            }

            var area = BaseArea.For(player.transform.position);
            // With no base area and TakeFromInventory off, it stops before any pack is looked at.
            if (!area.IsValid && !BagOHeimPlugin.TakeFromInventory.Value)
            {
                if (!quiet)
                {
                    Message(player, "You need to be in your base (near a workbench) to refill packs.");
                }
                return;
            }

            // Entries Pack.From turns into null are dropped, so only packs remain.
            var packs = player.GetInventory().m_inventory.Select(Pack.From).Where(p => p != null).ToList();
            if (packs.Count == 0)
            {
                if (!quiet)
                {
                    Message(player, "You aren't carrying any packs.");
                }
                return;
            }

            int refilled = 0;
            foreach (var pack in packs)
            {
                // A pack counts once if anything moved into it, whatever the number of targets.
                if (One(player, area, pack, quiet))
                {
                    refilled++;
                }
            }

            if (!quiet)
            {
                Message(player, refilled > 0 ? $"Refilled {refilled} pack(s)." : "Your packs are already full.");
            }
        }

        // Returns true if anything moved.
        public static bool One(Player player, BaseArea area, Pack pack, bool quiet = false)
        {
            var targets = pack.Targets;
            if (targets.Count == 0)
            {
                return false;
            }

            // An open pack is changed in place; otherwise its stored contents are loaded and
            // saved back afterwards.
            var liveInventory = PackView.LiveInventoryOf(pack.Item);
            var inventory = liveInventory ?? pack.LoadInventory();
            // If the stored contents couldn't be read, it returns before anything is taken or
            // saved.
            if (pack.Unreadable)
            {
                return false;
            }

            var missing = new List<string>();
            bool moved = false;

            foreach (var target in targets)
            {
                int have = Pack.Count(inventory, target.Prefab);
                // For example, a target of 20 with 12 held gives a deficit of 8; already full or
                // over-full targets are skipped.
                int deficit = target.Amount - have;
                if (deficit <= 0)
                {
                    continue;
                }

                var shared = SharedOf(target.Prefab);
                // A prefab the object database doesn't know is skipped and isn't reported as
                // missing.
                if (shared == null)
                {
                    continue;
                }

                // For example, with a max stack of 10, one stack of 7 and two free slots, room is
                // 3 + 20 = 23, and wanted is min(8, 23) = 8.
                int room = Room(inventory, target.Prefab, shared.m_maxStackSize);
                // Only collect what will actually be stored.
                int wanted = Mathf.Min(deficit, room);

                ItemDrop.ItemData template = null;
                // The template is an example item from the source, which Add later clones for new
                // stacks.
                int take = wanted > 0 ? InventorySupply.Take(player, target.Prefab, wanted, out template) : 0;

                // Chests are only searched inside a valid base area, and only for what the
                // inventory couldn't cover.
                if (take < wanted && area.IsValid)
                {
                    take += ChestSupply.Take(player, area, target.Prefab, wanted - take, out var fromChest);
                    template ??= fromChest;
                }

                if (take > 0)
                {
                    Add(inventory, target.Prefab, template, take);
                    moved = true;
                }

                // The shortfall is measured against the full deficit, so items left out for lack
                // of space are reported too. For example, deficit 8, room 5, 5 taken gives '3 …
                // (no room)'.
                int shortfall = deficit - take;
                if (shortfall > 0)
                {
                    missing.Add(room < deficit
                        ? $"{shortfall} {Name(shared)} (no room)"
                        : $"{shortfall} {Name(shared)}");
                }
            }

            if (moved)
            {
                if (liveInventory != null)
                {
                    liveInventory.Changed();
                }
                else
                {
                    pack.Save(inventory);
                }
                // The player's inventory is marked changed because items may have been taken from
                // it and the pack's weight includes its contents.
                player.GetInventory().Changed();
            }

            if (!quiet && missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    "'" + pack.Name + "' is incomplete. Missing: " + string.Join(", ", missing));
            }
            return moved;
        }

        // Partial stacks the target item could merge into, plus free slots.
        private static int Room(Inventory inventory, string prefab, int maxStack)
        {
            int room = 0;
            foreach (var item in inventory.m_inventory)
            {
                // Stacks are matched by drop prefab name, the same key that Count and the targets
                // use.
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    room += Mathf.Max(0, maxStack - item.m_stack);
                }
            }
            // Each free slot can hold one full stack.
            return room + FreeSlots(inventory).Count * maxStack;
        }

        private static void Add(Inventory inventory, string prefab, ItemDrop.ItemData template, int amount)
        {
            // The size limit comes from the template's shared data, which is the same limit that
            // Room used.
            int maxStack = template.m_shared.m_maxStackSize;

            // Top up existing stacks of the same prefab first.
            foreach (var item in inventory.m_inventory.Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab))
            {
                int room = Mathf.Min(amount, maxStack - item.m_stack);
                if (room <= 0)
                {
                    continue;
                }
                item.m_stack += room;
                amount -= room;
                if (amount == 0)
                {
                    return;
                }
            }

            // Free slots come in row order, so new stacks fill from the top-left.
            foreach (var slot in FreeSlots(inventory))
            {
                // Each new slot gets its own clone, so stacks don't share one item object.
                var copy = template.Clone();
                // The copy drops GearHeim's own keys.
                foreach (var key in copy.m_customData.Keys.Where(k => k.StartsWith("GearHeim.")).ToList())
                {
                    copy.m_customData.Remove(key);
                }
                copy.m_stack = Mathf.Min(amount, maxStack);
                copy.m_equipped = false;
                copy.m_gridPos = slot;
                inventory.m_inventory.Add(copy);
                amount -= copy.m_stack;
                if (amount == 0)
                {
                    return;
                }
            }
        }

        private static List<Vector2i> FreeSlots(Inventory inventory)
        {
            // A slot counts as occupied if any item's grid position is on it. Sizes are read from
            // the inventory's width and height.
            var occupied = new HashSet<Vector2i>(inventory.m_inventory.Select(i => i.m_gridPos));
            var free = new List<Vector2i>();
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    var pos = new Vector2i(x, y);
                    if (!occupied.Contains(pos))
                    {
                        free.Add(pos);
                    }
                }
            }
            return free;
        }

        public static ItemDrop.ItemData.SharedData SharedOf(string prefab)
        {
            // This gives null while the object database isn't loaded, or when the prefab is
            // missing or has no ItemDrop.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        public static string Name(ItemDrop.ItemData.SharedData shared) =>
            Localization.instance.Localize(shared.m_name);

        public static void Message(Player player, string text)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }
    }
}
