/*
 * Tests the pack items through a scripted Play session. Each test crafts a pack into the first
 * inventory slot and drives the game with text commands such as spawn, drag, use and show. It then
 * reads the results back through Pack, PackView and the game's own inventories. "inv:x,y" names a
 * cell of the player's inventory and "open:x,y" a cell of the open pack. Each test builds and
 * disposes its own Play, and the one Harmony patch made here is removed again in a finally block.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BagOHeim.Tests
{
    public class PackTests
    {
        [Fact]
        public void A_used_pack_shows_its_contents_in_the_container_window_and_keeps_them_when_closed()
        {
            using var play = new Play();
            // Craft puts the pack at inv:0,0, so the spawned Wood and Resin land at 1,0 and 2,0,
            // and the drags move them into the pack's first two cells.
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            play.Do("spawn Wood 10", "spawn Resin 5", "use inv:0,0", "drag inv:1,0 open:0,0", "drag inv:2,0 open:1,0");
            string shown = play.Do("show");
            // Carriage returns are stripped so the multi-line expectation holds whatever line
            // ending the show output uses.
            Assert.Contains("Container \"Bag O' Stuff\":\n  0,0 Wood 10\n  1,0 Resin 5", shown.Replace("\r", ""));
            // Saved as it changes, since a closed pack's readers go by what was saved.
            Assert.Equal(10, Play.Holds(bag, "Wood"));
            play.Do("use inv:0,0");
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.False(PackView.IsOpen);
            Assert.Equal((10, 5), (Play.Holds(bag, "Wood"), Play.Holds(bag, "Resin")));
            // Only the pack itself is left in the player's inventory: both stacks went into it and
            // nothing came back out on closing.
            Assert.Single(play.Carried.m_inventory);
        }

        [Fact]
        public void A_pack_whose_contents_cant_be_read_does_not_open_and_keeps_them()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            // The stored contents are replaced with text that cannot be parsed; the last assertion
            // shows that a failed read leaves that text as it was instead of overwriting it.
            bag.m_customData[Pack.ItemsKey] = "damaged";
            Assert.Contains("Couldn't read what's in Bag O' Stuff", play.Do("use inv:0,0"));
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.Equal("damaged", bag.m_customData[Pack.ItemsKey]);
        }

        [Fact]
        public void A_pack_refuses_what_its_kind_does_not_take_on_add_drag_and_swap()
        {
            using var play = new Play();
            play.Craft("BOH_Quiver");
            play.Do("spawn Wood 5", "spawn ArrowWood 20", "use inv:0,0");
            Assert.Contains("This pack only holds arrows and bolts.", play.Do("drag inv:1,0 open:0,0"));
            Assert.Empty(PackView.OpenInventory.m_inventory);
            // A direct AddItem is refused too, so the kind check sits in the open inventory itself
            // and not only in the drag handling.
            Assert.False(PackView.OpenInventory.AddItem(play.Carried.GetItemAt(1, 0)));
            play.Do("drag inv:2,0 open:0,0");
            // Dropping the arrows on the Wood's cell would swap them and put Wood into the quiver,
            // so the whole swap is refused and both stay where they were.
            Assert.Contains("This pack only holds arrows and bolts.", play.Do("drag open:0,0 inv:1,0"));
            Assert.Equal("ArrowWood", PackView.OpenInventory.GetItemAt(0, 0).m_dropPrefab.name);
            Assert.Equal("Wood", play.Carried.GetItemAt(1, 0).m_dropPrefab.name);
        }

        [Fact]
        public void Each_kind_takes_only_its_own_items_and_no_kind_takes_a_pack()
        {
            using var play = new Play();
            ItemDrop.ItemData Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            Assert.True(PackKinds.Accepts(PackKind.Potions, Item("MeadHealthMinor")));
            Assert.False(PackKinds.Accepts(PackKind.Potions, Item("CookedMeat")));
            Assert.True(PackKinds.Accepts(PackKind.Lunchbox, Item("CookedMeat")));
            Assert.False(PackKinds.Accepts(PackKind.Lunchbox, Item("MeadHealthMinor")));
            // A portal bag takes Wood and SurtlingCore but not ore, while the plain Backpack takes
            // ore yet refuses another pack.
            Assert.True(PackKinds.Accepts(PackKind.Portals, Item("Wood")));
            Assert.True(PackKinds.Accepts(PackKind.Portals, Item("SurtlingCore")));
            Assert.False(PackKinds.Accepts(PackKind.Portals, Item("CopperOre")));
            Assert.True(PackKinds.Accepts(PackKind.Backpack, Item("CopperOre")));
            Assert.False(PackKinds.Accepts(PackKind.Backpack, Item("BOH_Quiver")));
        }

        [Fact]
        public void An_item_dropped_on_a_closed_pack_goes_in_unless_there_is_no_room()
        {
            // Columns = 1 and Rows = 1 give the pack a single cell: the Wood fills it, so there is
            // no room left for the Resin.
            using var play = new Play("[Packs]\nColumns = 1\nRows = 1\n");
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            play.Do("spawn Wood 10", "spawn Resin 5", "drag inv:1,0 inv:0,0");
            Assert.Equal(10, Play.Holds(bag, "Wood"));
            // Dropping onto the closed pack's slot moved all 10 Wood inside and emptied the cell
            // they came from.
            Assert.Null(play.Carried.GetItemAt(1, 0));
            Assert.Contains("Bag O' Stuff has no room for that", play.Do("drag inv:2,0 inv:0,0"));
            Assert.Equal(5, play.Carried.GetItemAt(2, 0).m_stack);
            Assert.Equal(0, Play.Holds(bag, "Resin"));
        }

        [Fact]
        public void Gear_right_clicked_in_an_open_pack_is_equipped()
        {
            using var play = new Play();
            play.Craft("BOH_Backpack");
            play.Do("spawn Bow", "drag inv:1,0 inv:0,0", "use inv:0,0", "use open:0,0");
            // Using an open cell is the right-click: the Bow leaves the pack, joins the player's
            // inventory and is equipped there.
            Assert.True(play.Carried.m_inventory.Single(i => i.m_dropPrefab.name == "Bow").m_equipped);
            Assert.Empty(PackView.OpenInventory.m_inventory);
        }

        [Fact]
        public void Gear_the_game_will_not_equip_goes_back_to_the_pack_with_none_lost_or_doubled()
        {
            using var play = new Play();
            play.Craft("BOH_Backpack");
            play.Do("spawn ArrowWood 100", "spawn ArrowWood 80", "use inv:0,0", "drag inv:1,0 open:0,0");
            // more than the 100 a stack holds, as a pack may hold
            PackView.OpenInventory.m_inventory[0].m_stack = 150;
            // The patch is made under its own id so that UnpatchAll removes only this prefix and
            // leaves the plugin's own patches in place.
            var harmony = new Harmony("BagOHeim.Tests.RefuseEquip");
            harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)),
                new HarmonyMethod(typeof(PackTests), nameof(RefuseEquip)));
            try
            {
                play.Do("use open:0,0");
            }
            finally
            {
                harmony.UnpatchAll(harmony.Id);
            }
            // 100 moved out: 20 topped up the player's 80 and stay, the other 80 went back
            Assert.Equal((100, 130), (Pack.Count(play.Carried, "ArrowWood"), Pack.Count(PackView.OpenInventory, "ArrowWood")));
        }

        // the game refusing to put gear on (mid-attack, say), while the pack's own right-click goes on
        private static bool RefuseEquip(Inventory inventory) => inventory == PackView.OpenInventory;

        [Fact]
        public void Stack_all_is_hidden_and_skipped_for_an_open_pack_whose_container_is_never_in_use()
        {
            using var play = new Play();
            play.Craft("BOH_Backpack");
            // The first 10 Wood go into the pack, and the second spawn leaves 5 loose in the
            // inventory for StackAll to act on.
            play.Do("spawn Wood 10", "drag inv:1,0 inv:0,0", "spawn Wood 5", "use inv:0,0");
            Assert.Contains("Stack-all button: hidden", play.Do("show"));
            Container packs = InventoryGui.instance.m_currentContainer;
            Assert.False(packs.IsInUse());
            packs.StackAll();
            // Pack.Count on the player's inventory counts loose items only, so 5 means nothing was
            // moved.
            Assert.Equal(5, Pack.Count(play.Carried, "Wood"));
            // Opening a real chest brings the button back, so it is hidden only while a pack is
            // open.
            Assert.Contains("Stack-all button: shown", play.Do("open chest", "show"));
        }
    }
}
