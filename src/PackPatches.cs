using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine.UI;

namespace BagOHeim
{
    /// <summary>
    /// Runs for every UseItem call, so each early return true must leave non-pack items to vanilla.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class UseItemPatch
    {
        // false stops the vanilla flow only for a pack; everything else runs as usual.
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!PackKinds.IsPack(item))
            {
                return true;
            }

            // Only the local player opens packs.
            if (!(__instance is Player player) || player != Player.m_localPlayer)
            {
                return true;
            }

            // Only a pack sitting in the player's own grid opens as a pack. One shown through a
            // container (where vanilla passes that container's inventory) falls through to the
            // normal container handling.
            if (inventory != null && inventory != player.GetInventory())
            {
                // A null inventory isn't stopped here, so it is handled as the player's own grid.
                return true;
            }

            // Using the pack while it's already open toggles it shut.
            if (PackView.LiveInventoryOf(item) != null)
            {
                InventoryGui.instance.CloseContainer();
            }
            else
            {
                PackView.Open(player, new Pack(item));
            }
            // Returning false skips all of vanilla UseItem for the pack, including any equip or
            // consume handling.
            return false;
        }
    }

    [HarmonyPatch]
    internal static class PackAcceptsPatch
    {
        /// <summary>
        /// Starts at 0, so a refusal within the first second of play shows no message.
        /// </summary>
        private static float _lastMessage;

        /// <summary>
        /// The one Prefix serves all three overloads. Harmony binds parameters by name, so each
        /// overload must name its item parameter "item".
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                new[] { typeof(ItemDrop.ItemData) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
        }

        // Refusing here (false, with the inventory untouched) keeps items the pack doesn't take
        // out of it; everything else is added as usual.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!PackView.IsPackInventory(__instance))
            {
                return true;
            }

            // A pack inventory with no registered pack is left to vanilla.
            var pack = PackView.RegisteredPack;
            if (pack == null || PackKinds.Accepts(pack.Kind, item))
            {
                return true;
            }

            NotifyRefused(pack.Kind);
            // The caller sees false, the same as "nothing was added".
            __result = false;
            return false;
        }

        internal static void NotifyRefused(PackKind kind)
        {
            // At most one message per second, however often a refusal happens.
            if (UnityEngine.Time.time - _lastMessage < 1f || Player.m_localPlayer == null)
            {
                return;
            }
            // The clock only restarts when a message is actually shown.
            _lastMessage = UnityEngine.Time.time;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                PackKinds.RefusalMessage(kind));
        }
    }

    // Dropping onto or out of the pack's grid can swap two items. Refuse the drop before anything
    // changes when either item would end up in the pack without being accepted by it.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class PackDropGuardPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            Vector2i pos, ref bool __result)
        {
            var pack = PackView.RegisteredPack;
            if (pack == null)
            {
                return true;
            }
            var grid = __instance.m_inventory;

            // Drops that neither start nor end in the pack aren't guarded.
            if (!PackView.IsPackInventory(grid) && !PackView.IsPackInventory(fromInventory))
            {
                return true;
            }

            // An item arriving in the pack must be one it accepts.
            bool refuse = PackView.IsPackInventory(grid) && !PackKinds.Accepts(pack.Kind, item);

            // Leaving the pack: the item in the target slot would be swapped into the pack, so it
            // must be accepted as well.
            if (!refuse && PackView.IsPackInventory(fromInventory))
            {
                // When the target slot is empty or holds the dragged item itself, nothing comes
                // back, so nothing is checked.
                var stays = grid.GetItemAt(pos.x, pos.y);
                refuse = stays != null && stays != item && !PackKinds.Accepts(pack.Kind, stays);
            }

            if (!refuse)
            {
                return true;
            }

            PackAcceptsPatch.NotifyRefused(pack.Kind);
            __result = false;
            return false;
        }
    }

    // Stack-all is skipped for a pack's container.
    [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
    internal static class PackStackAllPatch
    {
        /// <summary>
        /// Returning false skips vanilla StackAll only for a pack's container.
        /// </summary>
        private static bool Prefix(Container __instance) => !PackView.IsPackContainer(__instance);
    }

    // A pack's container is never flagged as in use.
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    internal static class PackSetInUsePatch
    {
        private static bool Prefix(Container __instance) => !PackView.IsPackContainer(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
    internal static class PackWeightPatch
    {
        /// <summary>
        /// Example: a pack weighing 1 with 20 weight inside, at factor 0.5, reports 11.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!PackKinds.IsPack(__instance))
            {
                return;
            }
            // With a factor of 0 the contents are weightless.
            __result += new Pack(__instance).ContentsWeight * BagOHeimPlugin.WeightFactor.Value;
        }
    }

    // A pack holding something that can't be carried through a portal makes the inventory count as
    // untransportable.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
    internal static class PackTeleportPatch
    {
        private static void Postfix(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            // An already-false result or an allow-all request is left as it is.
            if (!__result || allowAllItems)
            {
                return;
            }
            // The world key that lets every item through portals.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll))
            {
                return;
            }
            // Only packs lying directly in this inventory are checked.
            if (__instance.m_inventory.Any(i => PackKinds.IsPack(i) && new Pack(i).HoldsNonTeleportable))
            {
                __result = false;
            }
        }
    }

    // Moving items between inventories: a pack that lands anywhere but the player's own grid is
    // marked as stashed; when a marked pack comes back into the player's grid inside a base area,
    // it is refilled.
    [HarmonyPatch]
    internal static class ChestRoundTripPatch
    {
        /// <summary>
        /// Only the key's presence counts. The stored value is never read.
        /// </summary>
        private const string StashedKey = "BOH.Stashed";

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis),
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis),
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) });
            yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveAll),
                new[] { typeof(Inventory) });
        }

        private static void Postfix(Inventory __instance)
        {
            var player = Player.m_localPlayer;
            // The postfix runs on the receiving inventory. Moves into an open pack are ignored.
            if (player == null || PackView.IsPackInventory(__instance))
            {
                return;
            }

            // The player's own grid gets the refill; anything else only records that a pack has left
            // the player's inventory.
            var carried = player.GetInventory();
            // Every pack in the receiving inventory is handled, not only the one just moved. Packs
            // already there are marked again or refilled too.
            var packs = __instance.m_inventory.Where(PackKinds.IsPack).ToList();
            if (packs.Count == 0)
            {
                return;
            }

            try
            {
                if (!ReferenceEquals(__instance, carried))
                {
                    foreach (var pack in packs)
                    {
                        pack.m_customData[StashedKey] = "1";
                    }
                    // Raises the change so the new marks are picked up like any other inventory
                    // edit.
                    __instance.Changed();
                    return;
                }

                var area = BaseArea.For(player.transform.position);
                foreach (var item in packs)
                {
                    // The mark is cleared even where no base area is near.
                    if (item.m_customData.Remove(StashedKey) && area.IsValid)
                    {
                        Refill.One(player, area, new Pack(item), quiet: false);
                    }
                }
            }
            catch (Exception ex)
            {
                BagOHeimPlugin.Log.LogError($"Chest round-trip refill failed: {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    internal static class PackTooltipPatch
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (!PackKinds.IsPack(item))
            {
                return true;
            }
            var pack = new Pack(item);
            // Example: 3 of 10 wanted, locked, gives the name followed by "  (3/10)  [locked]".
            var title = pack.Name;
            if (pack.Want > 0)
            {
                title += $"  ({pack.Have}/{pack.Want})";
            }
            if (pack.Locked)
            {
                title += "  [locked]";
            }
            tooltip.Set(title, item.GetTooltip(), __instance.m_tooltipAnchor);
            // False replaces the vanilla tooltip for packs.
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class PackSlotOverlayPatch
    {
        private const string OverlayName = "BagOHeim_Contents";

        private static void Postfix(InventoryGrid __instance)
        {
            var inventory = __instance.m_inventory;
            if (inventory == null)
            {
                return;
            }

            // Hide leftovers first — elements are reused as items move around.
            foreach (var element in __instance.m_elements)
            {
                var existing = element.transform.Find(OverlayName);
                if (existing != null)
                {
                    existing.gameObject.SetActive(false);
                }
            }

            // The width maps a grid position to its slot element.
            int width = inventory.GetWidth();
            foreach (var item in inventory.m_inventory)
            {
                if (!PackKinds.IsPack(item))
                {
                    continue;
                }
                var element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
                if (element == null)
                {
                    continue;
                }

                var pack = new Pack(item);

                // Show the same have/want reading the tooltip has.
                if (pack.Want > 0)
                {
                    element.m_amount.enabled = true;
                    element.m_amount.text = $"{pack.Have}/{pack.Want}";
                }

                if (pack.HoldsNonTeleportable)
                {
                    // Marks a pack holding something a portal won't take.
                    element.m_noteleport.enabled = true;
                }

                // When enabled, the icon of the pack's main item is shown on the slot.
                var icon = BagOHeimPlugin.ShowContentsIcon.Value ? IconFor(pack.MainPrefab) : null;
                if (icon != null)
                {
                    var image = OverlayOn(element);
                    image.sprite = icon;
                    image.gameObject.SetActive(true);
                }
            }
        }

        private static Image OverlayOn(InventoryElement element)
        {
            // The overlay is created once per slot element and reused afterwards.
            var existing = element.transform.Find(OverlayName);
            if (existing != null)
            {
                return existing.GetComponent<Image>();
            }

            var go = new UnityEngine.GameObject(OverlayName, typeof(UnityEngine.RectTransform), typeof(Image));
            var rect = (UnityEngine.RectTransform)go.transform;
            rect.SetParent(element.transform, false);
            // The upper-right quarter of the slot, inset slightly from the corner.
            rect.anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
            rect.anchorMax = new UnityEngine.Vector2(1f, 1f);
            rect.offsetMin = new UnityEngine.Vector2(0f, 0f);
            // Insets the icon 2 units from the top and right edges.
            rect.offsetMax = new UnityEngine.Vector2(-2f, -2f);
            var image = go.GetComponent<Image>();
            image.preserveAspect = true;
            // Keeps clicks, drags and hovers going to the slot underneath.
            image.raycastTarget = false;
            return image;
        }

        private static UnityEngine.Sprite IconFor(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            // Unity's null check makes a destroyed cached sprite load again.
            if (IconCache.TryGetValue(prefab, out var cached) && cached != null)
            {
                return cached;
            }
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            var sprite = drop != null ? drop.m_itemData.GetIcon() : null;
            // Misses aren't cached, so an unknown prefab is looked up again on each update.
            if (sprite != null)
            {
                IconCache[prefab] = sprite;
            }
            return sprite;
        }

        private static readonly Dictionary<string, UnityEngine.Sprite> IconCache = new Dictionary<string, UnityEngine.Sprite>();
    }

    // Lets a pack show the icon its style picks in place of the carried item's own art.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
    internal static class PackIconPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref UnityEngine.Sprite __result)
        {
            if (!PackKinds.IsPack(__instance))
            {
                return;
            }
            // With no custom icon, the vanilla result is kept.
            var custom = PackIcons.ForPrefab(new Pack(__instance).ShownIconPrefab);
            if (custom != null)
            {
                __result = custom;
            }
        }
    }

    // Hides the stack-all button while a pack is open and brings it back once it is closed.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
    internal static class HideStackButtonPatch
    {
        /// <summary>
        /// Only a button this patch hid is shown again. Otherwise its state is left to vanilla.
        /// </summary>
        private static bool _hidden;

        private static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_stackAllButton == null)
            {
                return;
            }
            if (PackView.IsOpen)
            {
                __instance.m_stackAllButton.gameObject.SetActive(false);
                _hidden = true;
            }
            else if (_hidden)
            {
                __instance.m_stackAllButton.gameObject.SetActive(true);
                _hidden = false;
            }
        }
    }
}
