using UnityEngine;

namespace BagOHeim
{
    /// <summary>
    /// The open pack. Its contents are loaded into a live inventory and shown in the game's
    /// container window through a container of the view's own; one pack is open at a time.
    /// </summary>
    internal static class PackView
    {
        private static Pack _pack;
        private static Inventory _inventory;
        private static Container _container;

        /// <summary>The open pack, or null.</summary>
        public static Pack RegisteredPack => _pack;

        public static bool IsOpen => _pack != null;

        /// <summary>The inventory the open pack's window edits, or null while no pack is open.</summary>
        public static Inventory OpenInventory => _inventory;

        public static void Open(Player player, Pack pack)
        {
            Release();
            Inventory inventory = pack.LoadInventory();
            // Contents that can't be read are never shown, so nothing done in the window can be
            // saved over them.
            if (pack.Unreadable)
            {
                player.Message(MessageHud.MessageType.Center, $"Couldn't read what's in {pack.Name}; it was left as it was.");
                return;
            }
            // Unity's null check: the container is made again once its world is gone.
            if (_container == null)
            {
                _container = new GameObject("BagOHeim_PackView").AddComponent<Container>();
            }
            _container.m_name = pack.Name;
            _container.m_inventory = inventory;
            // Every change is written onto the item at once, since the other readers take an open
            // pack's contents as saved through it.
            inventory.m_onChanged += () => pack.Save(inventory);
            _pack = pack;
            _inventory = inventory;
            InventoryGui.instance.Show(_container);
        }

        /// <summary>
        /// Lets the pack go once the window no longer shows its container (closed, or replaced by
        /// another container), or once the pack has left the player's inventory.
        /// </summary>
        public static void Update()
        {
            if (_pack == null)
            {
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            bool shown = gui != null && _container != null && gui.m_currentContainer == _container;
            bool carried = Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().ContainsItem(_pack.Item);
            if (shown && carried)
            {
                // A rename in the panel shows in the window's title.
                _container.m_name = _pack.Name;
                return;
            }
            // A pack that has left the inventory takes its window with it.
            if (shown)
            {
                gui.CloseContainer();
            }
            Release();
        }

        private static void Release()
        {
            if (_pack == null)
            {
                return;
            }
            _pack.Save(_inventory);
            _pack = null;
            _inventory = null;
        }

        /// <summary>The live inventory of the open pack's item; null for any other item.</summary>
        public static Inventory LiveInventoryOf(ItemDrop.ItemData item) => _pack != null && _pack.Item == item ? _inventory : null;

        public static bool IsPackInventory(Inventory inventory) => inventory != null && inventory == _inventory;

        public static bool IsPackContainer(Container container) => container != null && container == _container;
    }
}
