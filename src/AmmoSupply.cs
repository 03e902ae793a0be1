/*
 * Lets bows and crossbows use ammo carried in packs. When the game asks the local player's
 * inventory for ammo and gets nothing, a postfix on GetAmmoItem moves one stack of matching ammo
 * out of the first usable pack into the inventory. It then repeats the lookup, so the game fires
 * from the inventory as usual. Prefixes on Attack.StartDraw and Attack.Start set the shared Armed
 * flag only for the local player, and their finalizers clear it, so lookups at other times are
 * left alone.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Bows and crossbows draw ammo from packs as well as from the inventory. If nothing of the
    /// right kind is in the inventory, the first match is taken out of a pack into the inventory
    /// so the game's own accounting (which takes one from the inventory when firing) works.
    /// </summary>
    internal static class AmmoSupply
    {
        /// <summary>
        /// True only between the prefix and the finalizer of StartDraw or Start, so packs are
        /// searched only during the local player's own attack.
        /// </summary>
        public static bool Armed;
        /// <summary>
        /// Set while FindInPacks calls GetAmmoItem again; that call runs this same postfix, and the
        /// flag makes it return at once.
        /// </summary>
        private static bool _busy;

        public static void FindInPacks(Inventory inventory, string ammoName, string matchPrefab, ref ItemDrop.ItemData result)
        {
            // A non-null result means the inventory already had ammo, so packs are tried only when
            // the game found none.
            if (result != null || !Armed || _busy || !BagOHeimPlugin.AmmoFromPacks.Value) return;
            var player = Player.m_localPlayer;
            if (player == null || inventory != player.GetInventory()) return;

            _busy = true;
            try
            {
                // The repeated lookup finds the stack just added; if TakeOut moved nothing, result
                // stays null.
                if (TakeOut(player, ammoName, matchPrefab)) result = inventory.GetAmmoItem(ammoName, matchPrefab);
            }
            finally { _busy = false; }
        }

        private static bool IsMatch(ItemDrop.ItemData item, string ammoName, string matchPrefab)
            => item.m_dropPrefab != null
               && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                   || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
               && item.m_shared.m_ammoType == ammoName
               && (matchPrefab == null || item.m_dropPrefab.name == matchPrefab);

        private static bool TakeOut(Player player, string ammoName, string matchPrefab)
        {
            var inventory = player.GetInventory();
            // ToList copies the slots because AddItem changes the inventory while this loop is
            // still running.
            foreach (var slot in inventory.m_inventory.ToList())
            {
                var pack = Pack.From(slot);
                if (pack == null || pack.Locked) continue;

                var live = PackView.LiveInventoryOf(slot);
                // An open pack's live inventory is edited directly so the open view stays in step;
                // otherwise the contents are loaded and saved back.
                var contents = live ?? pack.LoadInventory();
                if (pack.Unreadable) continue;

                var found = contents.m_inventory.FirstOrDefault(i => IsMatch(i, ammoName, matchPrefab));
                if (found == null) continue;

                // At most one full stack is moved: 150 arrows with a max stack of 100 moves 100
                // and leaves 50.
                var amount = Mathf.Min(found.m_stack, found.m_shared.m_maxStackSize);
                var portion = found.Clone();
                portion.m_stack = amount;
                portion.m_equipped = false;
                // If the inventory has no room, nothing has been removed yet and the next pack is
                // tried.
                if (!inventory.CanAddItem(portion, amount)) continue;

                contents.RemoveItem(found, amount);
                if (live != null) live.Changed(network: false, saveZdo: false);
                else pack.Save(contents);

                inventory.AddItem(portion);
                inventory.Changed(network: false, saveZdo: false);
                player.Message(MessageHud.MessageType.TopLeft, $"Took {amount} {Refill.Name(portion.m_shared)} from {pack.Name}");
                return true;
            }
            return false;
        }
    }

    /// <summary>Frame start of a draw or shot, so the ammo lookup knows whose it is.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.StartDraw))]
    internal static class DrawPatch
    {
        static void Prefix(Humanoid character) => AmmoSupply.Armed = character == Player.m_localPlayer;
        static void Finalizer() => AmmoSupply.Armed = false;
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class ShootPatch
    {
        static void Prefix(Humanoid character) => AmmoSupply.Armed = character == Player.m_localPlayer;
        static void Finalizer() => AmmoSupply.Armed = false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
    internal static class FindAmmoPatch
    {
        static void Postfix(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData __result)
            => AmmoSupply.FindInPacks(__instance, ammoName, matchPrefabName, ref __result);
    }
}
