using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Auto-pickup into packs. While the local player is picking something up, packs
    /// carried in the inventory that have auto-pickup switched on take the items they
    /// are set to hold, up to the amount each is set to, before the rest goes into the
    /// inventory as usual.
    /// </summary>
    internal static class BagPickup
    {
        /// <summary>
        /// This is a counter, not a flag, because the patched pickup methods can nest (AutoPickup
        /// calling Pickup); Active stays true until the outermost one leaves.
        /// </summary>
        private static int _active;
        private static float _lastMessage;

        public static bool Active { get { return _active > 0; } }

        /// <summary>Bracket a window in which anything about to go into the inventory should go into the pack instead.</summary>
        public static void Enter() { if (Player.m_localPlayer != null) _active++; }
        public static void Leave() { if (_active > 0) _active--; }

        private static bool Enabled { get { return BagOHeimPlugin.AutoPickupEnabled.Value; } }

        /// <summary>
        /// The packs carried that want this, and how much each has room for, in the order
        /// they sit in the inventory.
        /// </summary>
        private static List<Slot> Wanting(Player player, ItemDrop.ItemData incoming)
        {
            var slots = new List<Slot>();
            // A pack never picks up another pack, and an item without a drop prefab cannot be
            // matched to a target.
            if (!Enabled || incoming == null || incoming.m_dropPrefab == null || PackKinds.IsPack(incoming)) return slots;

            var prefab = incoming.m_dropPrefab.name;
            foreach (var slot in player.GetInventory().m_inventory)
            {
                var pack = Pack.From(slot);
                // Locked packs, packs whose switch is off and packs whose kind does not accept the
                // item are skipped before their contents are loaded.
                if (pack == null || pack.Locked || !pack.AutoPickup || !PackKinds.Accepts(pack.Kind, incoming)) continue;
                var target = pack.Targets.FirstOrDefault(t => t.Prefab == prefab);
                if (target == null) continue;

                // An open pack is read from its live window so the room counts what is shown; a
                // closed pack is loaded from its saved data.
                var live = PackView.LiveInventoryOf(slot);
                var contents = live ?? pack.LoadInventory();
                // Checked after loading, because Unreadable is set by the load; such a pack is
                // never written to.
                if (pack.Unreadable) continue;

                // Room is the set amount minus what is already held, e.g. a target of 20 with 14
                // inside gives 6.
                var room = target.Amount - Pack.Count(contents, prefab, int.MaxValue);
                if (room > 0) slots.Add(new Slot { PackItem = slot, Pack = pack, Live = live, Room = room });
            }
            return slots;
        }

        /// <summary>Would the packs carried take all of this, if it were picked up?</summary>
        public static bool CanTakeAll(Player player, ItemDrop.ItemData incoming, int stack)
        {
            // A stack of 0 or less means the caller gave no count, so the item's own stack is
            // used.
            if (stack <= 0) stack = incoming != null ? incoming.m_stack : 0;
            if (stack <= 0) return false;
            // This only sums the target room; whether the slots fit is not tested here, so Absorb
            // can take less than this promised.
            return Wanting(player, incoming).Sum(s => s.Room) >= stack;
        }

        /// <summary>Put as much of this as fits into the packs carried. Returns how much was taken.</summary>
        public static int Absorb(Player player, ItemDrop.ItemData incoming)
        {
            var taken = 0;
            foreach (var slot in Wanting(player, incoming))
            {
                // Once the stack is used up, the remaining packs are left alone.
                if (incoming.m_stack <= 0) break;

                var contents = slot.Live ?? slot.Pack.LoadInventory();
                var amount = Mathf.Min(slot.Room, incoming.m_stack);
                var portion = incoming.Clone();
                portion.m_stack = amount;
                // The copy in the pack must not count as equipped, even if the source item was.
                portion.m_equipped = false;

                // The room may allow more than the free slots can hold, e.g. room 10 but only 4
                // fit in a part-filled stack.
                if (!contents.CanAddItem(portion, amount))
                {
                    // Partly full: take what fits rather than nothing.
                    amount = FitInto(contents, incoming, amount);
                    if (amount <= 0) continue;
                    portion.m_stack = amount;
                }

                contents.AddItem(portion);
                // An open pack updates through its window; a closed one is written back to the
                // pack item.
                if (slot.Live != null) slot.Live.Changed(network: false, saveZdo: false);
                else slot.Pack.Save(contents);

                incoming.m_stack -= amount;
                taken += amount;
                Say(player, amount, incoming, slot.Pack);
            }

            // The player's inventory is marked changed once, after all packs, because the items
            // holding pack data were changed.
            if (taken > 0) player.GetInventory().Changed(network: false, saveZdo: false);
            return taken;
        }

        private static int FitInto(Inventory contents, ItemDrop.ItemData incoming, int want)
        {
            // Counts down from the wanted amount, so the first fit is the largest one; at most
            // want tries.
            for (var take = want; take > 0; take--)
            {
                var portion = incoming.Clone();
                portion.m_stack = take;
                if (contents.CanAddItem(portion, take)) return take;
            }
            return 0;
        }

        private static void Say(Player player, int amount, ItemDrop.ItemData item, Pack pack)
        {
            // With several portions a pickup, messages come at most once per half second.
            if (Time.time - _lastMessage < 0.5f) return;
            _lastMessage = Time.time;
            player.Message(MessageHud.MessageType.TopLeft,
                $"{amount} {Refill.Name(item.m_shared)} into {pack.Name}");
        }

        private class Slot
        {
            public ItemDrop.ItemData PackItem;
            public Pack Pack;
            public Inventory Live;
            public int Room;
        }
    }

    /// <summary>Marks the game's own pickup. It is what adds a found item to the inventory.</summary>
    [HarmonyPatch]
    internal static class PickupStartPatch
    {
        // Whichever of these exist are patched; the prefix only brackets while the
        // local player is the one picking up.
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var onHumanoid = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup));
            if (onHumanoid != null) yield return onHumanoid;
            var onPlayer = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.Pickup));
            if (onPlayer != null) yield return onPlayer;
            var auto = AccessTools.Method(typeof(Player), "AutoPickup");
            if (auto != null) yield return auto;
        }

        /// <summary>
        /// Compares against the local player so other characters picking up do not open the window.
        /// </summary>
        static void Prefix(object __instance) { if (__instance == Player.m_localPlayer) BagPickup.Enter(); }
        /// <summary>
        /// A finalizer also runs when the pickup throws, so the counter never stays raised.
        /// </summary>
        static void Finalizer(object __instance) { if (__instance == Player.m_localPlayer) BagPickup.Leave(); }
    }

    /// <summary>
    /// During a pickup, what is about to be added to the player's inventory goes into the
    /// packs first. If they take all of it, the add counts as done; otherwise the rest is
    /// added to the inventory as usual.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    internal static class AbsorbPatch
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!BagPickup.Active || !PackMaterials.IsPlayersInventory(__instance)) return true;
            BagPickup.Absorb(Player.m_localPlayer, item);
            // Only the part left after the packs goes on to the normal add, since item.m_stack was
            // lowered in place.
            if (item.m_stack > 0) return true;
            // The add reports success even though the item went into packs, so the game deletes
            // the ground item as picked up.
            __result = true;
            return false;
        }
    }

    /// <summary>Widen "can the inventory take this" to "can the inventory take it, or the packs being carried".</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
    internal static class CanAbsorbPatch
    {
        static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Runs only where the inventory itself said no, so a normal add is never changed.
            if (__result || !BagPickup.Active || !PackMaterials.IsPlayersInventory(__instance)) return;
            __result = BagPickup.CanTakeAll(Player.m_localPlayer, item, stack);
        }
    }

    /// <summary>The base around a spot: a radius around it, or the workbenches it is near.</summary>
    internal class BaseArea
    {
        private const string WorkbenchName = "$piece_workbench";
        private readonly Vector3 _origin;
        private readonly float _distance;
        private readonly List<CraftingStation> _workbenches;

        private BaseArea(Vector3 origin, float distance, List<CraftingStation> workbenches)
        {
            _origin = origin;
            _distance = distance;
            _workbenches = workbenches;
        }

        /// <summary>
        /// Distance mode is always valid; workbench mode needs at least one workbench in reach.
        /// </summary>
        public bool IsValid => _workbenches == null || _workbenches.Count > 0;

        /// <summary>The base containing the spot: either the radius around it or a connected group of workbenches.</summary>
        public static BaseArea For(Vector3 position)
        {
            if (BagOHeimPlugin.Mode.Value == RangeMode.Distance)
                return new BaseArea(position, BagOHeimPlugin.Range.Value, null);
            return new BaseArea(position, 0f, ConnectedWorkbenches(position));
        }

        public bool Contains(Vector3 point)
        {
            if (_workbenches == null) return Vector3.Distance(_origin, point) <= _distance;
            // Destroyed workbenches are skipped, since the list can outlive them.
            return _workbenches.Any(w => w != null && Vector3.Distance(w.transform.position, point) <= w.GetStationBuildRange());
        }

        /// <summary>How far the given point is from the spot this base was taken around.</summary>
        public float DistanceFrom(Vector3 point) => Vector3.Distance(_origin, point);

        public string Describe() => _workbenches != null ? "in this base" : $"within {BagOHeimPlugin.Range.Value:0} m";

        /// <summary>
        /// Workbenches reachable from one another by overlapping build ranges (a flood fill from the
        /// ones you're near). This is what the game considers a single base.
        /// </summary>
        private static List<CraftingStation> ConnectedWorkbenches(Vector3 position)
        {
            var all = CraftingStation.m_allStations
                .Where(s => s != null && s.m_name == WorkbenchName).ToList();
            var connected = all.Where(s => Vector3.Distance(s.transform.position, position) <= s.GetStationBuildRange()).ToList();

            var frontier = new Queue<CraftingStation>(connected);
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                foreach (var other in all)
                {
                    // Each workbench is added once, so the flood fill ends after at most one pass
                    // over all of them per workbench found.
                    if (connected.Contains(other)) continue;
                    // Two ranges are added, so two benches 20 m apart with 10 m ranges count as
                    // connected, their circles just touching.
                    var reach = current.GetStationBuildRange() + other.GetStationBuildRange();
                    if (Vector3.Distance(current.transform.position, other.transform.position) <= reach)
                    {
                        connected.Add(other);
                        frontier.Enqueue(other);
                    }
                }
            }
            return connected;
        }
    }

    /// <summary>Takes materials out of the chests in a base.</summary>
    internal static class ChestSupply
    {
        /// <summary>Take up to <paramref name="amount"/> of an item from containers in the area. Returns how many were taken, and a copy of what was taken.</summary>
        public static int Take(Player player, BaseArea area, string prefab, int amount, out ItemDrop.ItemData template)
        {
            template = null;
            if (amount <= 0) return 0;
            var taken = 0;

            foreach (var chest in Sources(player, area))
            {
                var inv = chest.GetInventory();
                // Chests without the item are skipped before taking ownership, which would
                // otherwise claim every chest in range.
                if (!inv.m_inventory.Any(i => Matches(i, prefab))) continue;
                // Only the owner of a chest may change it; reloading after the claim starts from
                // the chest's stored contents.
                if (!chest.m_nview.IsOwner()) { chest.m_nview.ClaimOwnership(); chest.Load(); }

                // A copy is walked, because RemoveItem changes the list.
                foreach (var it in inv.m_inventory.ToList())
                {
                    if (!Matches(it, prefab)) continue;
                    var amt = Mathf.Min(amount - taken, it.m_stack);
                    // The first matching stack is kept as a copy, so the caller can make new
                    // stacks with the same quality and data.
                    if (template == null) template = it.Clone();
                    inv.RemoveItem(it, amt);
                    taken += amt;
                    if (taken >= amount) return taken;
                }
            }
            return taken;
        }

        private static bool Matches(ItemDrop.ItemData item, string prefab)
            => item.m_dropPrefab != null && item.m_dropPrefab.name == prefab;

        private static IEnumerable<Container> Sources(Player player, BaseArea area)
        {
            var playerId = player.GetPlayerID();
            return UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => IsUsable(c, playerId) && area.Contains(c.transform.position))
                .OrderBy(c => area.DistanceFrom(c.transform.position));
        }

        private static bool IsUsable(Container c, long playerId)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            if (c.GetInventory() == null) return false;
            if (PackView.IsPackContainer(c)) return false;                 // packs refill from the base, never from each other
            if (c.GetComponent<TombStone>() != null) return false;
            // Containers that point to another root object are skipped, as are containers on ships
            // and carts below.
            if (c.m_rootObjectOverride != null) return false;
            if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null) return false;
            // Chests opened by anyone, seen here or through the shared in-use flag, are left alone
            // so two players never edit one at once.
            if (c.IsInUse() || c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return false;
            if (!c.CheckAccess(playerId)) return false;
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;
            return true;
        }
    }
}
