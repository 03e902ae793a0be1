using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BagOHeim
{
    /// <summary>One entry of a pack's target list: a prefab and how many of it.</summary>
    internal class PackTarget
    {
        public string Prefab;
        public int Amount;
    }

    /// <summary>
    /// A pack's view over an item instance: its kind, its contents and its
    /// settings. Everything is stored in the item's own custom data under
    /// BOH.- keys, and so rides along with every copy of the item.
    /// </summary>
    internal class Pack
    {
        // A pack's view holds no state of its own apart from Unreadable; every setting is read and
        // written through the item's custom data on each access.
        internal const string ItemsKey = "BOH.Items";
        private const string TargetsKey = "BOH.Targets";

        private const string NameKey = "BOH.Name";
        private const string WeightKey = "BOH.Weight";
        private const string MainKey = "BOH.Main";
        private const string HaveKey = "BOH.Have";
        private const string WantKey = "BOH.Want";
        private const string NoTeleportKey = "BOH.NoTeleport";
        private const string LockKey = "BOH.Locked";
        private const string IconKey = "BOH.Icon";
        private const string AutoKey = "BOH.Auto";

        /// <summary>The instance this reader looks through.</summary>
        public readonly ItemDrop.ItemData Item;

        /// <summary>The configured read for this item's kind - label, icon and the like.</summary>
        public readonly PackKinds.Info Info;

        /// <summary>Set once the stored contents could not be read - left untouched rather than overwritten with an empty save.</summary>
        public bool Unreadable { get; private set; }

        public Pack(ItemDrop.ItemData item)
        {
            Item = item;
            Info = PackKinds.Of(item);
        }

        /// <summary>The pack view of an item, or null when it is not a pack.</summary>
        public static Pack From(ItemDrop.ItemData item) => PackKinds.IsPack(item) ? new Pack(item) : null;

        public PackKind Kind => Info.Kind;

        /// <summary>
        /// The per-item icon prefab, or null when none is set.
        /// </summary>
        public string IconPrefab
        {
            get => Item.m_customData.TryGetValue(IconKey, out string p) && p.Length > 0 ? p : null;
            set
            {
                // An empty or null value removes the key, so the kind's icon shows again.
                string p = (value == null || value.Length == 0) ? null : value;
                if (p == null)
                {
                    Item.m_customData.Remove(IconKey);
                }
                else
                {
                    Item.m_customData[IconKey] = p;
                }
            }
        }

        /// <summary>The icon this pack shows: its own pick, else its kind's.</summary>
        public string ShownIconPrefab => IconPrefab ?? Info.IconPrefab;

        /// <summary>The per-item auto-pickup flag.</summary>
        public bool AutoPickup
        {
            get => Item.m_customData.ContainsKey(AutoKey);
            set
            {
                if (value)
                {
                    Item.m_customData[AutoKey] = "1";
                }
                else
                {
                    Item.m_customData.Remove(AutoKey);
                }
            }
        }

        /// <summary>The per-item lock flag.</summary>
        public bool Locked
        {
            get => Item.m_customData.ContainsKey(LockKey);
            set
            {
                if (value)
                {
                    Item.m_customData[LockKey] = "1";
                }
                else
                {
                    Item.m_customData.Remove(LockKey);
                }
            }
        }

        /// <summary>The label used in messages, the UI and the inventory. A per-item pick when the item carries one, the kind's configured label otherwise.</summary>
        public string Name
        {
            get => Item.m_customData.TryGetValue(NameKey, out string name) && name.Length > 0
                ? name : Info.Label;
            set
            {
                string trimmed = (value ?? "").Trim();
                // Setting the kind's own label, or a blank one, removes the key, so a later change
                // to the label still shows.
                if (trimmed.Length == 0 || trimmed == Info.Label)
                {
                    Item.m_customData.Remove(NameKey);
                }
                else
                {
                    // Names are cut to 32 characters.
                    Item.m_customData[NameKey] = trimmed.Length > 32 ? trimmed.Substring(0, 32) : trimmed;
                }
            }
        }

        /// <summary>Reads the pack's contents off the item, sized and titled for this pack.</summary>
        public Inventory LoadInventory()
        {
            // A new, empty inventory is returned when nothing is stored, so a never-saved pack
            // loads empty without being marked unreadable.
            Inventory inventory = new Inventory(Name, null, BagOHeimPlugin.PackWidth.Value, BagOHeimPlugin.PackHeight.Value);
            if (Item.m_customData.TryGetValue(ItemsKey, out string data) && data.Length > 0)
            {
                try
                {
                    inventory.Load(new ZPackage(Convert.FromBase64String(data)));
                    ReHome(inventory); // saved positions may lie outside the current size
                }
                catch (Exception e)
                {
                    // Once set, Save refuses to write, so a failed read can never be replaced by
                    // an empty pack.
                    Unreadable = true;
                    BagOHeimPlugin.Log.LogError(
                        $"Could not read the contents of '{Name}'; leaving it untouched. {e.Message}");
                }
            }
            return inventory;
        }

        /// <summary>
        /// Puts items outside the grid back into a free slot, growing the grid
        /// taller if need be.
        /// </summary>
        private static void ReHome(Inventory inventory)
        {
            foreach (ItemDrop.ItemData item in inventory.m_inventory
                         .Where(i => i.m_gridPos.x < 0 || i.m_gridPos.y < 0
                                     || i.m_gridPos.x >= inventory.GetWidth()
                                     || i.m_gridPos.y >= inventory.GetHeight())
                         .ToList())
            {
                Vector2i slot;
                while (!TryFreeSlot(inventory, out slot))
                {
                    // Grows only the height; the width stays the configured one.
                    inventory.m_height++;
                }
                item.m_gridPos = slot;
            }
        }

        private static bool TryFreeSlot(Inventory inventory, out Vector2i slot)
        {
            HashSet<Vector2i> taken = new HashSet<Vector2i>(
                inventory.m_inventory.Select(i => i.m_gridPos));
            // Scans row by row, left to right, so free slots fill from the top-left.
            for (int y = 0; y < inventory.GetHeight(); y++)
            {
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    slot = new Vector2i(x, y);
                    if (!taken.Contains(slot))
                    {
                        return true;
                    }
                }
            }
            slot = default;
            return false;
        }

        /// <summary>Writes the pack's contents back onto the item.</summary>
        public void Save(Inventory inventory)
        {
            if (Unreadable)
            {
                return; // never replace data we could not read
            }
            ZPackage package = new ZPackage();
            inventory.Save(package);
            Item.m_customData[ItemsKey] = Convert.ToBase64String(package.GetArray());

            List<ItemDrop.ItemData> contents = inventory.m_inventory;
            // Weight, main material, target progress and the portal flag are cached on the item so
            // a closed pack can show them without loading its contents.
            float weight = contents.Sum(i => i.GetWeight(-1));
            Item.m_customData[WeightKey] = weight.ToString(CultureInfo.InvariantCulture);

            // the main material - the prefab with the largest total stack
            var main = contents
                .GroupBy(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "")
                .Where(g => g.Key.Length > 0)
                .OrderByDescending(g => g.Sum(i => i.m_stack))
                .FirstOrDefault();
            if (main != null)
            {
                Item.m_customData[MainKey] = main.Key;
            }
            else
            {
                Item.m_customData.Remove(MainKey);
            }

            // how much of the target list the pack holds
            List<PackTarget> targets = Targets;
            int wants = targets.Sum(t => t.Amount);
            // Each target counts at most its own amount; wanting 10 Wood while holding 25 adds 10
            // to Have.
            int holds = targets.Sum(t => Count(inventory, t.Prefab, t.Amount));
            Item.m_customData[HaveKey] = holds.ToString(CultureInfo.InvariantCulture);
            Item.m_customData[WantKey] = wants.ToString(CultureInfo.InvariantCulture);

            // anything that can't go through a portal - stored so a closed pack
            // can answer without reading its contents
            if (contents.Any(i => !i.m_shared.m_teleportable))
            {
                Item.m_customData[NoTeleportKey] = "1";
            }
            else
            {
                Item.m_customData.Remove(NoTeleportKey);
            }
        }

        /// <summary>How much of a prefab an inventory holds, capped.</summary>
        public static int Count(Inventory inventory, string prefab, int cap = int.MaxValue)
        {
            return Math.Min(cap, inventory.m_inventory
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                .Sum(i => i.m_stack));
        }

        /// <summary>The contents' weight as of the last save.</summary>
        public float ContentsWeight => Item.m_customData.TryGetValue(WeightKey, out string w)
            && float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;

        /// <summary>The contents' most abundant material, as prefab name - null when the pack is empty or was never saved.</summary>
        public string MainPrefab =>
            Item.m_customData.TryGetValue(MainKey, out string p) ? p : null;

        /// <summary>Units of the targets the pack held at the last save, each capped at its target amount.</summary>
        public int Have => Item.m_customData.TryGetValue(HaveKey, out string v) && int.TryParse(v, out int n) ? n : 0;

        /// <summary>Total units of the pack's targets as of the last save.</summary>
        public int Want => Item.m_customData.TryGetValue(WantKey, out string v) && int.TryParse(v, out int n) ? n : 0;

        /// <summary>True when any stored item is one the game won't carry through a portal.</summary>
        public bool HoldsNonTeleportable => Item.m_customData.ContainsKey(NoTeleportKey);

        /// <summary>
        /// The pack's target list: the stored one when set; for a portal pack
        /// with none stored, twice the portal's cost plus the configured wood;
        /// otherwise empty.
        /// </summary>
        public List<PackTarget> Targets
        {
            get
            {
                // A stored list wins even when it is empty, so clearing a portal pack's targets
                // does not bring its default back.
                if (Item.m_customData.TryGetValue(TargetsKey, out string packed))
                {
                    return Parse(packed);
                }
                if (Kind == PackKind.Portals)
                {
                    var portalTargets = PackKinds.PortalCost()
                        .Select(c => new PackTarget { Prefab = c.Item1, Amount = c.Item2 * 2 })
                        .ToList();
                    int bagWood = BagOHeimPlugin.PortalBagWood.Value;
                    if (bagWood > 0)
                    {
                        portalTargets.Add(new PackTarget { Prefab = PackKinds.WorkbenchWood, Amount = bagWood });
                    }
                    return portalTargets;
                }
                return new List<PackTarget>();
            }
            set
            {
                // Blank prefabs and non-positive amounts are dropped and duplicates are summed, so
                // a=2 and a=3 are stored as "a=5".
                string packed = string.Join(";", value
                    .Where(t => !string.IsNullOrEmpty(t.Prefab) && t.Amount > 0)
                    .GroupBy(t => t.Prefab)
                    .Select(g => new PackTarget { Prefab = g.Key, Amount = g.Sum(t => t.Amount) })
                    .Select(t => $"{t.Prefab}={t.Amount}"));
                Item.m_customData[TargetsKey] = packed;
            }
        }

        /// <summary>Snapshots what an inventory holds now as the pack's target list.</summary>
        public void RememberContents(Inventory inventory)
        {
            Targets = inventory.m_inventory
                .Where(i => i.m_dropPrefab != null)
                .GroupBy(i => i.m_dropPrefab.name)
                .Select(g => new PackTarget { Prefab = g.Key, Amount = g.Sum(i => i.m_stack) })
                .ToList();
        }

        private static List<PackTarget> Parse(string s)
        {
            var targets = new List<PackTarget>();
            foreach (string pair in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split('=');
                // Pairs that are malformed or not positive are skipped, not rejected, so a bad
                // entry loses only that target.
                if (parts.Length == 2 && int.TryParse(parts[1], out int n) && n > 0)
                {
                    targets.Add(new PackTarget { Prefab = parts[0], Amount = n });
                }
            }
            return targets;
        }
    }
}
