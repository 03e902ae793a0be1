/*
 * Plugin entry point for the pack mod. Awake binds every config entry, waits for Jotunn's
 * vanilla-prefabs event to register one craftable item per pack kind, and applies the assembly's
 * Harmony patches through SafePatch.All. AddPacks clones a vanilla item for each kind, gives it a
 * workbench recipe and a composited icon, and turns it into a single, unstackable misc item. Each
 * frame, Update lets the pack view and panel update and refills carried packs on the refill key.
 * Every two seconds it also checks whether the player has just walked into a base and, if so,
 * refills quietly. OnDestroy removes the patches.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// Jotunn's NetworkCompatibility requires every peer to have the mod, with major and minor
    /// version numbers matching, so 1.4.x works with 1.4.y.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BagOHeimPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid also names the Harmony instance, so UnpatchSelf in OnDestroy removes only
        /// patches made under it.
        /// </summary>
        public const string Guid = "syvatra.BagOHeim";
        public const string Name = "Bag O' Heim";
        public const string Version = "1.4.4";

        /// <summary>
        /// Every pack item is cloned from this vanilla item; AddPacks then overwrites its type,
        /// stack size, quality, weight and value.
        /// </summary>
        private const string BasePrefab = "LeatherScraps";
        /// <summary>
        /// Seconds between base-entry checks, so walking into a base can be noticed up to this
        /// late.
        /// </summary>
        private const float AutoRefillCheckSeconds = 2f;

        /// <summary>
        /// Static copy of the plugin's logger, so static helpers such as GameIcon can write to it.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<RangeMode> Mode;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<int> PackWidth;
        internal static ConfigEntry<int> PackHeight;
        internal static ConfigEntry<float> WeightFactor;
        internal static ConfigEntry<NamingStyle> Naming;
        internal static ConfigEntry<KeyboardShortcut> RefillKey;
        internal static ConfigEntry<bool> AutoRefill;
        internal static ConfigEntry<bool> TakeFromInventory;
        internal static ConfigEntry<bool> AmmoFromPacks;
        internal static ConfigEntry<bool> PackMaterials;
        internal static ConfigEntry<PackIconStyle> IconStyle;
        internal static ConfigEntry<float> PanelScale;
        internal static ConfigEntry<bool> ShowContentsIcon;
        internal static ConfigEntry<bool> AutoPickupEnabled;
        internal static ConfigEntry<float> PanelOffsetX;
        internal static ConfigEntry<float> PanelOffsetY;
        internal static ConfigEntry<bool> EquipFromPacks;
        internal static ConfigEntry<int> PortalBagWood;

        private Harmony _harmony;
        /// <summary>
        /// Time.time at which the next base-entry check may run; it starts at 0, so the first frame
        /// with a player checks at once.
        /// </summary>
        private float _nextAutoCheck;
        /// <summary>
        /// Whether the player was in a base at the last check. The quiet refill fires only on a
        /// change from false to true, so standing in a base doesn't refill every two seconds.
        /// </summary>
        private bool _wasInBase;

        private void Awake()
        {
            Log = Logger;

            // Config.Bind returns the value already stored under this section and key, or creates
            // the entry with the given default.
            Mode = Config.Bind("General", "RangeMode", RangeMode.Workbench,
                "Which chests packs refill from. Workbench = chests in your base: within build range of the " +
                "workbench you're near (workbenches with overlapping ranges count as one base). Distance = within " +
                "'Range' meters of you.");
            Range = Config.Bind("General", "Range", 50f, "Used when RangeMode is Distance: how far (in meters) chests can be.");
            // Together with the Rows range, a pack's grid runs from 1 by 1 up to 8 columns by 4
            // rows, at most 32 slots.
            PackWidth = Config.Bind("Packs", "Columns", 4, new ConfigDescription("Slots across in each pack.", new AcceptableValueRange<int>(1, 8)));
            PackHeight = Config.Bind("Packs", "Rows", 2, new ConfigDescription("Rows of slots in each pack.", new AcceptableValueRange<int>(1, 4)));
            WeightFactor = Config.Bind("Packs", "ContentsWeight", 0.5f, new ConfigDescription(
                "How much a pack's contents count toward carry weight: 1 = full weight, 0.5 = half, 0 = weightless.",
                new AcceptableValueRange<float>(0f, 1f)));
            AmmoFromPacks = Config.Bind("Packs", "UseAmmoFromPacks", true,
                "Bows and crossbows use arrows and bolts from packs you're carrying (such as a Bag O' Arrows). When you " +
                "start to draw or shoot with none in your inventory, a stack is taken out of a pack into your inventory. " +
                "Refilling puts spare ammo back.");
            PackMaterials = Config.Bind("Packs", "UsePackContentsForBuilding", true,
                "Materials inside packs you're carrying count when you build or craft, so you don't have to take them " +
                "out first (a Bag O' Portals can supply the portal's materials). Whatever your inventory can't cover is " +
                "taken out of the packs.");
            EquipFromPacks = Config.Bind("Packs", "EquipFromPacks", true,
                "Right-click a weapon, armour, arrows or other equipment in an open pack to equip it. It is moved into " +
                "your inventory first, because the game only equips what's in your inventory.");
            IconStyle = Config.Bind("Packs", "IconStyle", PackIconStyle.Backpack,
                "How a pack looks in your inventory. Backpack = a backpack with a big, white-outlined icon of its " +
                "contents on the front. IconOnly = just that icon, outlined in white, filling the slot. Takes effect " +
                "on next game start.");
            ShowContentsIcon = Config.Bind("Packs", "ShowContentsIcon", false,
                "Also show a small icon of a pack's main contents in the corner of its inventory slot. Off by default, " +
                "since the pack's own icon already shows what it's for.");
            AutoPickupEnabled = Config.Bind("Packs", "AutoPickup", true,
                "Allow packs to pick up the items they're set to hold. Each pack has its own Auto-pickup switch (off " +
                "by default); this turns the feature off for all of them.");
            PanelOffsetX = Config.Bind("Packs", "PanelOffsetX", 0f, new ConfigDescription(
                "Where you dragged the settings panel to, sideways from its usual spot beside the pack. Saved " +
                "automatically; double-click the panel to reset.", new AcceptableValueRange<float>(-3000f, 3000f)));
            PanelOffsetY = Config.Bind("Packs", "PanelOffsetY", 0f, new ConfigDescription(
                "Where you dragged the settings panel to, up or down from its usual spot. Saved automatically.",
                new AcceptableValueRange<float>(-3000f, 3000f)));
            PanelScale = Config.Bind("Packs", "PanelScale", 0f, new ConfigDescription(
                "Size of the settings panel beside an open pack. 0 = match the game's own windows automatically. Set a " +
                "number (1 = normal, 1.5 = half as big again) if it still looks too small or too large on your screen.",
                new AcceptableValueRange<float>(0f, 4f)));
            PortalBagWood = Config.Bind("Packs", "PortalBagWood", 20, new ConfigDescription(
                "How much Wood a Bag O' Portals holds, so you can build the workbench a portal needs to be built near " +
                "(0 = none). Applies to Portal bags you haven't set amounts for yourself.",
                new AcceptableValueRange<int>(0, 200)));
            Naming = Config.Bind("Packs", "NamingStyle", NamingStyle.BagO,
                "Default pack names. BagO = Bag O' Potions, Bag O' Lunch, Bag O' Arrows, Bag O' Portals, Bag O' Stuff. " +
                "Plain = Potion Pack, Lunchbox, Quiver, Portal Bag, Backpack. Packs you've renamed keep their name. " +
                "Crafting menu names update on next game start.");
            RefillKey = Config.Bind("Refill", "RefillKey", new KeyboardShortcut(KeyCode.K), "Refill every pack you're carrying from chests in your base.");
            TakeFromInventory = Config.Bind("Refill", "TakeFromInventory", true,
                "Refilling a pack also uses matching items from your own inventory (never what you're wearing or " +
                "holding, and never other packs), so it works away from your base. Chests in your base are used for " +
                "whatever is still missing.");
            AutoRefill = Config.Bind("Refill", "AutoRefillOnEnteringBase", false, "Refill your packs automatically whenever you walk into your base.");

            // Pack items are cloned from vanilla prefabs, so they can only be registered once
            // Jotunn reports those prefabs available.
            PrefabManager.OnVanillaPrefabsAvailable += AddPacks;
            _harmony = new Harmony(Guid);
            // The patch classes in this assembly are applied by SafePatch.All with this Harmony
            // instance, which OnDestroy later uses to unpatch.
            SafePatch.All(_harmony, typeof(BagOHeimPlugin).Assembly, Log);
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void AddPacks()
        {
            // Unsubscribing first means a later raise of the event does not register every pack a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPacks;
            foreach (var kind in PackKinds.All)
            {
                // Each recipe pair becomes a workbench requirement of that item and amount, with 0
                // per extra level; since max quality is set to 1 below, per-level amounts never
                // apply.
                var customItem = new CustomItem(kind.Prefab, BasePrefab, new ItemConfig
                {
                    Name = kind.Label,
                    Description = kind.Description,
                    CraftingStation = "piece_workbench",
                    Requirements = kind.Recipe
                        .Select(r => new RequirementConfig(r.Item1, r.Item2, 0, recover: true))
                        .ToArray(),
                    Icons = PackIcon(kind.IconPrefab)
                });
                var drop = customItem.ItemDrop;
                // If the clone failed, that kind is logged and skipped so the remaining kinds
                // still register.
                if (drop == null) { Log.LogError("Could not create " + kind.Label + "."); continue; }

                var shared = drop.m_itemData.m_shared;
                // Max stack 1 keeps each pack in its own slot, and Pack.From reads each pack's
                // contents from its own item.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_maxStackSize = 1;
                // With max quality 1 a pack has no upgrade levels.
                shared.m_maxQuality = 1;
                shared.m_weight = 1f;                                     // counts against carry weight...
                shared.m_teleportable = true;                             // ...and goes with you through a portal
                // A value of 0 gives the pack no sale value.
                shared.m_value = 0;

                ItemManager.Instance.AddItem(customItem);
            }
            // Runs once, after every kind's icon has been built.
            PackIcons.ReleaseCopies();
        }

        /// <summary>The pack's icon, with a thumbnail of its contents composited on the
        /// front. Falls back to the plain icon if that cannot be built.</summary>
        private static Sprite[] PackIcon(string prefabName)
        {
            var icon = GameIcon(prefabName);
            // If Compose returns null, the plain game icon is used instead. If that is null too,
            // ItemConfig gets null Icons rather than an array holding null.
            var composed = PackIcons.Compose(icon) ?? icon;
            // ItemConfig takes an array of sprites, so the single icon is wrapped in a one-element
            // array.
            return composed != null ? new[] { composed } : null;
        }

        /// <summary>The in-game icon for a prefab: an item's own icon, or a building's.</summary>
        private static Sprite GameIcon(string prefabName)
        {
            var prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) { Log.LogWarning("Icon prefab " + prefabName + " not found; using the default icon."); return null; }

            var item = prefab.GetComponent<ItemDrop>();
            // Items use their first icon only; buildings use the Piece icon; a prefab with neither
            // gives null.
            if (item != null) return item.m_itemData.m_shared.m_icons.FirstOrDefault();

            var piece = prefab.GetComponent<Piece>();
            return piece != null ? piece.m_icon : null;
        }

        private void Update()
        {
            // These run before the player check, so they still update on frames with no local
            // player.
            PackView.Update();
            PackPanel.Update();

            var player = Player.m_localPlayer;
            if (player == null) return;

            // IsTyping stops the key from refilling while text goes into the pack panel, chat,
            // console or a text box, or while the menu is open.
            if (!IsTyping() && RefillKey.Value.IsDown()) Refill.AllCarried(player, quiet: false);

            // Throttled to once every two seconds, because in Workbench mode BaseArea.For scans
            // all crafting stations and flood-fills the connected ones.
            if (AutoRefill.Value && Time.time >= _nextAutoCheck)
            {
                _nextAutoCheck = Time.time + AutoRefillCheckSeconds;
                // In Distance mode IsValid is always true, so the quiet refill happens on the
                // first check only, while _wasInBase stays true from then on.
                var inBase = BaseArea.For(player.transform.position).IsValid;
                // The refill on entry keeps quiet, where the key says how it went.
                if (inBase && !_wasInBase) Refill.AllCarried(player, quiet: true);
                // Updated after the comparison, so the next check compares against this one.
                _wasInBase = inBase;
            }
        }

        private static bool IsTyping() => PackPanel.IsTyping
            || (Chat.instance != null && Chat.instance.HasFocus())
            || Console.IsVisible()
            || TextInput.IsVisible()
            || Menu.IsVisible();

        /// <summary>
        /// The null-conditional covers Awake having stopped before _harmony was set.
        /// </summary>
        private void OnDestroy() => _harmony?.UnpatchSelf();
    }
}
