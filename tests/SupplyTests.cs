/*
 * Tests how packs supply the player outside their own window. Crafting counts and spends what they
 * hold, a bow draws ammo from them, pickups go into them, and they add to carried weight and to
 * the portal check. Their slot and tooltip also show their state. Each test drives a Play session
 * and reads a pack back through Play.Holds or the game's inventory.
 */
using Xunit;

namespace BagOHeim.Tests
{
    public class SupplyTests
    {
        [Fact]
        public void Crafting_counts_and_spends_materials_in_packs_but_not_in_locked_ones()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            // The 8 scraps go into the pack while the 6 hides stay loose, so any scraps spent must
            // come from the pack.
            play.Do("spawn LeatherScraps 8", "drag inv:1,0 inv:0,0", "spawn DeerHide 6");
            new Pack(bag).Locked = true;
            // A locked pack is left out of crafting, so the scraps in it don't count and nothing
            // is crafted.
            Assert.Contains("Not enough Leather scraps.", play.Do("craft BOH_Backpack"));
            Assert.False(play.Carried.HaveItem("Leather scraps"));
            new Pack(bag).Locked = false;
            // The pack totals are read once a frame.
            UnityEngine.PlayerLoop.RunFrame(1f);
            Assert.True(play.Carried.HaveItem("Leather scraps"));
            // Crafting spends the scraps from the pack and the hides from the inventory, leaving
            // none of either.
            Assert.Contains("Crafted Bag O' Stuff.", play.Do("craft BOH_Backpack"));
            Assert.Equal(0, Play.Holds(bag, "LeatherScraps"));
            Assert.Equal(0, Pack.Count(play.Carried, "DeerHide"));
        }

        [Fact]
        public void A_bow_draws_ammo_from_a_pack_when_the_inventory_has_none()
        {
            using var play = new Play();
            ItemDrop.ItemData quiver = play.Craft("BOH_Quiver");
            play.Do("spawn ArrowWood 20", "drag inv:1,0 inv:0,0", "spawn Bow", "use inv:1,0");
            string said = play.Do("shoot");
            // The inventory holds no arrows, so all 20 are taken out of the quiver and one is
            // shot, leaving 19.
            Assert.Contains("Took 20 Wood arrow from Bag O' Arrows", said);
            Assert.Contains("Shot. 19 left in the inventory.", said);
            Assert.Equal(0, Play.Holds(quiver, "ArrowWood"));
            // A shot with no draw before it, as a crossbow's, takes from the pack too.
            play.Do("drag inv:2,0 inv:0,0");
            ItemDrop.ItemData bow = play.Carried.GetItemAt(1, 0);
            Assert.True(new Attack().Start(play.Host.Player, bow));
            // The 19 went back into the quiver; starting the attack took them all out again and
            // fired one, leaving 18 loose.
            Assert.Equal(18, Pack.Count(play.Carried, "ArrowWood"));
        }

        [Fact]
        public void Picked_up_items_go_into_packs_set_to_hold_them_up_to_their_amounts()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            var pack = new Pack(bag) { AutoPickup = true };
            pack.Targets = new System.Collections.Generic.List<PackTarget> { new PackTarget { Prefab = "Wood", Amount = 10 }, new PackTarget { Prefab = "Resin", Amount = 5 } };
            // Of the 15 picked up, the pack takes the 10 it wants and the other 5 go into the
            // inventory.
            Assert.Contains("10 Wood into Bag O' Stuff", play.Do("pickup Wood 15"));
            Assert.Equal((10, 5), (Play.Holds(bag, "Wood"), Pack.Count(play.Carried, "Wood")));
            // With the inventory full, what the pack still wants is picked up into it, and no more.
            play.Do("spawn CopperOre 900");
            Assert.Contains("Picked up 5 Resin.", play.Do("pickup Resin 5"));
            // The pack already holds its 5 Resin and the inventory is full, so this one is
            // refused.
            Assert.Contains("Couldn't pick up Resin.", play.Do("pickup Resin 1"));
            Assert.Equal(5, Play.Holds(bag, "Resin"));
        }

        [Fact]
        public void A_pack_weighs_itself_plus_its_contents_times_the_contents_weight()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            play.Do("spawn Wood 10", "drag inv:1,0 inv:0,0");
            // 1 for the pack itself plus 20 for its contents weighed at 0.5 gives 11, shown as
            // 11.0.
            Assert.Equal(1f + 20f * 0.5f, bag.GetWeight());
            Assert.Contains("Weight: 11.0", play.Do("show"));
        }

        [Fact]
        public void A_pack_holding_what_a_portal_refuses_keeps_the_inventory_from_the_portal_unless_the_world_allows_all()
        {
            using var play = new Play();
            play.Craft("BOH_Backpack");
            play.Do("spawn CopperOre 2", "drag inv:1,0 inv:0,0");
            // The ore inside the pack makes the whole inventory refuse the portal until the
            // TeleportAll key is set.
            Assert.False(play.Carried.IsTeleportable());
            ZoneSystem.instance.m_globalKeys.Add(GlobalKeys.TeleportAll);
            Assert.True(play.Carried.IsTeleportable());
        }

        [Fact]
        public void A_packs_slot_and_tooltip_show_have_and_want_the_lock_the_portal_mark_and_the_contents_icon()
        {
            using var play = new Play("[Packs]\nShowContentsIcon = true\n");
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            var pack = new Pack(bag) { Locked = true };
            pack.Targets = new System.Collections.Generic.List<PackTarget> { new PackTarget { Prefab = "Wood", Amount = 10 } };
            string shown = play.Do("spawn Wood 3", "drag inv:1,0 inv:0,0", "spawn CopperOre 1", "drag inv:1,0 inv:0,0", "show");
            // 3/10 is have over want, [no portal] comes from the ore, and +icon Wood from
            // ShowContentsIcon.
            Assert.Contains("0,0 Bag O' Stuff 3/10 [no portal] +icon Wood", shown);
            Assert.Contains("Tooltip 0,0: Bag O' Stuff  (3/10)  [locked]", shown);
        }
    }
}
