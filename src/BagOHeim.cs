/*
 * Defines the pack kinds, recognises a pack item by its drop prefab name, decides what each kind
 * will hold, and reads the portal's build cost from the game's own portal piece. Harmony postfixes
 * on Inventory.CountItems and HaveItem add the unlocked packs' contents to the answers for the
 * local player's inventory. A prefix on RemoveItem takes the part the player's own stacks can't
 * cover out of the packs, then lowers the amount the game goes on to remove itself. Pack contents
 * are gathered at most once per frame: open packs are read live, and closed packs are cached by
 * their stored data string. While PackMaterials.Busy is set, all three patches return early.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Static table of pack kinds, looked up by the prefab name of a pack item's drop prefab.
    /// </summary>
    internal static class PackKinds
    {
        /// <summary>
        /// Each Recipe is a list of (prefab name, amount) pairs. The consts it uses are
        /// compile-time values, so it can refer to them even though they are declared further down.
        /// </summary>
        public static readonly Info[] All =
        {
            new Info
            {
                Kind = PackKind.Potions,
                Prefab = "BOH_PotionPack",
                BagOLabel = "Bag O' Potions",
                PlainLabel = "Potion Pack",
                IconPrefab = "MeadHealthMinor",
                Description = "Holds potions and meads, and refills them to the amounts you set from your base's chests.",
                Recipe = new[] { ("LeatherScraps", 6), ("DeerHide", 2), ("Resin", 2) }
            },
            new Info
            {
                Kind = PackKind.Lunchbox,
                Prefab = "BOH_Lunchbox",
                BagOLabel = "Bag O' Lunch",
                PlainLabel = "Lunchbox",
                IconPrefab = "CookedMeat",
                Description = "Holds food, and refills it to the amounts you set from your base's chests.",
                Recipe = new[] { (WorkbenchWood, 6), ("LeatherScraps", 2) }
            },
            new Info
            {
                Kind = PackKind.Quiver,
                Prefab = "BOH_Quiver",
                BagOLabel = "Bag O' Arrows",
                PlainLabel = "Quiver",
                IconPrefab = "ArrowWood",
                Description = "Holds arrows and bolts, and refills them to the amounts you set from your base's chests.",
                Recipe = new[] { ("DeerHide", 4), ("LeatherScraps", 4), (WorkbenchWood, 2) }
            },
            new Info
            {
                Kind = PackKind.Portals,
                Prefab = "BOH_PortalBag",
                BagOLabel = "Bag O' Portals",
                PlainLabel = "Portal Bag",
                IconPrefab = PortalPrefab,
                Description = "Holds what it takes to build two portals, plus wood for a workbench, and refills it from your inventory and your base's chests.",
                Recipe = new[] { ("DeerHide", 4), ("LeatherScraps", 4), ("GreydwarfEye", 2) }
            },
            new Info
            {
                Kind = PackKind.Backpack,
                Prefab = "BOH_Backpack",
                BagOLabel = "Bag O' Stuff",
                PlainLabel = "Backpack",
                IconPrefab = "piece_chest",
                Description = "Holds anything. Name it, set its amounts, and it refills from your base's chests.",
                Recipe = new[] { ("DeerHide", 6), ("LeatherScraps", 8) }
            }
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below All or ToDictionary
        /// would read a null array. ToDictionary also throws on a duplicate key, so every entry's
        /// Prefab must be unique.
        /// </summary>
        private static readonly Dictionary<string, Info> ByPrefab = All.ToDictionary(i => i.Prefab);

        private const string PortalPrefab = "portal_wood";
        /// <summary>
        /// Used both as a recipe ingredient and as the one non-portal material that Accepts lets
        /// into a Portals pack.
        /// </summary>
        public const string WorkbenchWood = "Wood";

        /// <summary>
        /// Returns null for a null item, an item with no drop prefab, or a prefab name missing from
        /// the table. For example, an item whose drop prefab is named "BOH_Quiver" yields the
        /// Quiver entry.
        /// </summary>
        public static Info Of(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && ByPrefab.TryGetValue(item.m_dropPrefab.name, out Info info) ? info : null;
        }

        public static bool IsPack(ItemDrop.ItemData item)
        {
            return Of(item) != null;
        }

        /// <summary>
        /// A pack is refused by every kind, the Backpack included, so packs can never nest.
        /// </summary>
        public static bool Accepts(PackKind kind, ItemDrop.ItemData item)
        {
            if (item == null || IsPack(item))
            {
                return false;
            }

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // An item counts as food if any one of its three food values is above zero. A
            // consumable with all three at zero goes to Potions, and one with only stamina above
            // zero goes to the Lunchbox.
            bool food = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;

            switch (kind)
            {
                // Both the equipable and the non-equipable ammo types are let in.
                case PackKind.Quiver: return shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
                case PackKind.Lunchbox: return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && food;
                case PackKind.Potions: return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && !food;
                // By prefab name: workbench wood or anything the portal recipe uses.
                case PackKind.Portals: return item.m_dropPrefab != null && (item.m_dropPrefab.name == WorkbenchWood || PortalCost().Any(c => c.Item1 == item.m_dropPrefab.name));
                // Only the Backpack reaches this branch. It takes any item that isn't a pack.
                default: return true;
            }
        }

        /// <summary>
        /// Kinds with a filter get their own message, even when the item was turned away for being
        /// a pack. The default text matches the Backpack, whose only refusal is a nested pack.
        /// </summary>
        public static string RefusalMessage(PackKind kind)
        {
            switch (kind)
            {
                case PackKind.Quiver: return "This pack only holds arrows and bolts.";
                case PackKind.Lunchbox: return "This pack only holds food.";
                case PackKind.Potions: return "This pack only holds potions and meads.";
                case PackKind.Portals: return "This pack only holds portal materials and wood.";
                default: return "Packs can't go inside other packs.";
            }
        }

        /// <summary>
        /// Stays null until the portal piece has been found with at least its prefab in the scene.
        /// </summary>
        private static List<(string, int)> _portalCost;

        /// <summary>The portal recipe as prefab names, read off the game's own piece.</summary>
        public static List<(string, int)> PortalCost()
        {
            if (_portalCost != null)
            {
                return _portalCost;
            }
            List<(string, int)> cost = new List<(string, int)>();
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PortalPrefab) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // When the scene or the piece isn't there yet, an empty list is returned but not
            // cached, so a later call tries again. Until then a Portals pack accepts only wood.
            if (piece == null)
            {
                return cost;
            }
            // Requirements that are null, have no resource item, or need zero or fewer are left
            // out.
            foreach (Piece.Requirement req in piece.m_resources)
            {
                if (req?.m_resItem != null && req.m_amount > 0)
                {
                    cost.Add((req.m_resItem.name, req.m_amount));
                }
            }
            // Every later call returns this same list object, so a caller that changes it changes
            // the cached cost.
            return _portalCost = cost;
        }

        public class Info
        {
            public PackKind Kind;
            public string Prefab;
            public string BagOLabel;
            public string PlainLabel;
            public string Description;
            public string IconPrefab;
            // Prefab names.
            public (string, int)[] Recipe;

            /// <summary>
            /// Chosen from the plugin's naming setting each time it is read, so a change to the
            /// setting shows up without rebuilding the table.
            /// </summary>
            public string Label => BagOHeimPlugin.Naming.Value == NamingStyle.Plain ? PlainLabel : BagOLabel;
        }
    }

    /// <summary>
    /// Pack contents as money you can pay with.
    ///
    /// The game's crafting and building read through <c>Inventory.CountItems</c>,
    /// <c>Inventory.HaveItem</c> and <c>Inventory.RemoveItem</c>, so patching those is what makes a
    /// workbench see the materials that are in the player's packs and spend from them.
    ///
    /// A locked pack is skipped.
    /// </summary>
    internal static class PackMaterials
    {
        public static bool Enabled => BagOHeimPlugin.PackMaterials.Value;

        /// <summary>While set, the patches leave the inventory's own answers alone.</summary>
        public static bool Busy;

        /// <summary>
        /// A snapshot of one stack. Name is the shared item name, the same kind of string the
        /// patched Inventory methods are called with.
        /// </summary>
        private struct Entry
        {
            public string Name;
            public int Quality;
            public int WorldLevel;
            public int Stack;
        }

        /// <summary>
        /// A pack that is open is read from the inventory it is editing. A closed pack's stored
        /// contents are read once and cached until its stored data changes.
        /// </summary>
        private static List<Entry> EntriesOf(ItemDrop.ItemData packItem, Pack pack)
        {
            // A pack that PackView reports as open is read fresh every time and never goes into
            // the cache.
            Inventory open = PackView.LiveInventoryOf(packItem);
            if (open != null)
            {
                return Read(open);
            }

            // A missing key is treated as an empty string, so a pack with no stored items still
            // gets a cache entry.
            packItem.m_customData.TryGetValue(Pack.ItemsKey, out string data);
            data = data ?? "";
            if (Cache.TryGetValue(packItem, out Cached got) && got.Data == data)
            {
                return got.Entries;
            }
            Inventory materialized = pack.LoadInventory();
            // Unreadable is checked after LoadInventory has run on this pack. An unreadable pack
            // adds nothing, and that empty result is cached until its stored data changes.
            List<Entry> entries = pack.Unreadable ? new List<Entry>() : Read(materialized);
            Cache[packItem] = new Cached { Data = data, Entries = entries };
            return entries;
        }

        /// <summary>Closed packs' contents, keyed by the pack item.</summary>
        private static readonly Dictionary<ItemDrop.ItemData, Cached> Cache = new Dictionary<ItemDrop.ItemData, Cached>();

        /// <summary>
        /// Frame number of the last Refresh. -1 marks the snapshot as stale.
        /// </summary>
        private static int _frame = -1;
        private static List<Entry> _all = new List<Entry>();

        private class Cached
        {
            public string Data;
            public List<Entry> Entries;
        }

        /// <summary>
        /// Stacks with no shared data are skipped.
        /// </summary>
        private static List<Entry> Read(Inventory inventory)
        {
            return inventory.m_inventory.Where(i => i.m_shared != null).Select(i => new Entry
            {
                Name = i.m_shared.m_name, Quality = i.m_quality, WorldLevel = i.m_worldLevel, Stack = i.m_stack
            }).ToList();
        }

        /// <summary>
        /// Builds one combined list of all unlocked packs' entries per frame, so repeated
        /// CountItems calls in the same frame reuse it. Take sets _frame to -1 to force a rebuild.
        /// </summary>
        private static void Refresh(Player player)
        {
            if (_frame == Time.frameCount)
            {
                return;
            }
            _frame = Time.frameCount;
            _all = new List<Entry>();
            foreach (ItemDrop.ItemData item in player.GetInventory().m_inventory)
            {
                Pack pack = Pack.From(item);
                // Locked packs are never counted.
                if (pack != null && !pack.Locked)
                {
                    _all.AddRange(EntriesOf(item, pack));
                }
            }
        }

        private static bool Matches(Entry e, string name, int quality, bool matchWorld)
        {
            // A null name matches every name and a negative quality matches any quality. With
            // matchWorld set, an entry passes only if its world level is at least the game's
            // current one.
            return (name == null || e.Name == name) && (quality < 0 || quality == e.Quality) && (!matchWorld || e.WorldLevel >= Game.m_worldLevel);
        }

        public static int Count(Player player, string name, int quality, bool matchWorld)
        {
            if (!Enabled || player == null)
            {
                return 0;
            }
            Refresh(player);
            // Adds up the stack sizes of the matching entries across all packs.
            return _all.Where(e => Matches(e, name, quality, matchWorld)).Sum(e => e.Stack);
        }

        /// <summary>Removes up to <paramref name="amount"/> from the packs, in inventory order. Returns
        /// what it managed; the caller still has to take the shortfall from the player.</summary>
        public static int Take(Player player, string name, int amount, int quality, bool matchWorld)
        {
            if (!Enabled || player == null || amount <= 0)
            {
                return 0;
            }
            int taken = 0;
            // Packs are searched in inventory order, then stack by stack within each pack. If 10
            // are asked for and pack A holds 4 while pack B holds 8, A gives up 4 and B gives up
            // 6.
            foreach (ItemDrop.ItemData item in player.GetInventory().m_inventory.ToList())
            {
                if (taken >= amount)
                {
                    break;
                }
                Pack pack = Pack.From(item);
                if (pack == null || pack.Locked)
                {
                    continue;
                }
                Inventory open = PackView.LiveInventoryOf(item);
                // A closed pack is loaded from its stored data, and only saved back if something
                // was taken from it.
                Inventory inventory = open ?? pack.LoadInventory();
                // Skipped after loading, because Unreadable is read once LoadInventory has run.
                if (pack.Unreadable)
                {
                    continue;
                }
                bool changed = false;
                // Iterates over a copy, since RemoveItem can drop an emptied stack from the list
                // being walked.
                foreach (ItemDrop.ItemData entry in inventory.m_inventory.ToList())
                {
                    if (taken >= amount)
                    {
                        break;
                    }
                    if (entry.m_shared == null || entry.m_shared.m_name != name || (quality >= 0 && entry.m_quality != quality) || (matchWorld && entry.m_worldLevel < Game.m_worldLevel))
                    {
                        continue;
                    }
                    // Never takes more than the stack holds or than is still owed.
                    int rm = Mathf.Min(entry.m_stack, amount - taken);
                    inventory.RemoveItem(entry, rm);
                    taken += rm;
                    changed = true;
                }
                // The removal must be written back, or the next read still counts what was just spent.
                if (changed)
                {
                    if (open != null)
                    {
                        open.Changed();
                    }
                    else
                    {
                        pack.Save(inventory);
                    }
                }
            }
            if (taken > 0)
            {
                // Forces the next Count to rebuild even within the same frame. Changing the player
                // inventory lets listeners see the new totals.
                _frame = -1;
                player.GetInventory().Changed();
            }
            return taken;
        }

        public static bool IsPlayersInventory(Inventory inventory)
        {
            // Matches only the local player's own Inventory object, by reference, so chests and
            // the packs' own inventories are left unpatched.
            return Player.m_localPlayer != null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory());
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Inventory), "CountItems")]
    internal static class CountItemsPatch
    {
        /// <summary>
        /// Adds the matching pack stacks to whatever the player's inventory counted by itself.
        /// </summary>
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            if (!PackMaterials.Enabled || PackMaterials.Busy || name == null || !PackMaterials.IsPlayersInventory(__instance))
            {
                return;
            }
            __result += PackMaterials.Count(Player.m_localPlayer, name, quality, matchWorldLevel);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Inventory), "HaveItem", typeof(string), typeof(bool))]
    internal static class HaveItemPatch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // Looks in the packs only when the inventory itself answered false.
            if (__result || !PackMaterials.Enabled || PackMaterials.Busy || name == null || !PackMaterials.IsPlayersInventory(__instance))
            {
                return;
            }
            // Any quality is accepted here, because this overload of HaveItem takes none.
            __result = PackMaterials.Count(Player.m_localPlayer, name, quality: -1, matchWorldLevel) > 0;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Inventory), "RemoveItem", typeof(string), typeof(int), typeof(int), typeof(bool))]
    internal static class RemoveMaterialsPatch
    {
        // Whatever the player's own items do not cover is taken from the packs first.
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (!PackMaterials.Enabled || PackMaterials.Busy || name == null || amount <= 0 || !PackMaterials.IsPlayersInventory(__instance))
            {
                return;
            }
            // What the player's own items cover is theirs already.
            int inPockets = 0;
            foreach (ItemDrop.ItemData item in __instance.m_inventory)
            {
                // Uses the same name, quality and world-level tests as Matches, so pockets and
                // packs are judged alike.
                if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality) && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel))
                {
                    inPockets += item.m_stack;
                }
            }
            // When the pockets already cover the amount, the packs are left untouched.
            if (inPockets >= amount)
            {
                return;
            }
            int taken = PackMaterials.Take(Player.m_localPlayer, name, amount - inPockets, itemQuality, worldLevelBased);
            // For example, with amount 10 and 3 in pockets, Take is asked for 7. If it returns 7,
            // amount becomes 3, and the game's own RemoveItem then takes those 3 from the pockets.
            amount -= taken;
        }
    }
}
