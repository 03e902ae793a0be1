/*
 * Tests the refill key and the automatic refills, with WantingWood setting up a pack that wants a
 * number of Wood. A refill tops each pack up to its target amounts, drawing from loose inventory
 * first and then from the chests in the base. Settings passed to Play change where a refill may
 * draw from and when it runs.
 */
using System.Collections.Generic;
using Xunit;

namespace BagOHeim.Tests
{
    public class RefillTests
    {
        private static ItemDrop.ItemData WantingWood(Play play, int amount)
        {
            // The pack is crafted into inv:0,0; the Pack written to is thrown away, since its
            // targets are stored on the item itself.
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            new Pack(bag).Targets = new List<PackTarget> { new PackTarget { Prefab = "Wood", Amount = amount } };
            return bag;
        }

        [Fact]
        public void The_refill_key_fills_each_pack_from_the_inventory_first_then_the_base_chests()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = WantingWood(play, 10);
            play.Do("spawn Wood 4", "spawn Wood 20 chest");
            // 10 are wanted: 4 come from the inventory, then 6 from the chest's 20, leaving 14 in
            // the chest.
            Assert.Contains("Refilled 1 pack(s).", play.Do("key K"));
            Assert.Equal(10, Play.Holds(bag, "Wood"));
            Assert.Equal(0, Pack.Count(play.Carried, "Wood"));
            Assert.Equal(14, Pack.Count(play.Host.Chest.GetInventory(), "Wood"));
            Assert.Contains("Your packs are already full.", play.Do("key K"));
        }

        [Fact]
        public void Without_the_inventory_the_refill_key_needs_the_base_and_tells_what_is_missing()
        {
            using var play = new Play("[Refill]\nTakeFromInventory = false\n");
            ItemDrop.ItemData bag = WantingWood(play, 10);
            play.Do("spawn Wood 4", "spawn Wood 3 chest", "walk 100 100");
            // With TakeFromInventory off only base chests count, so a refill away from the base is
            // refused and moves nothing.
            Assert.Contains("You need to be in your base (near a workbench) to refill packs.", play.Do("key K"));
            Assert.Equal(0, Play.Holds(bag, "Wood"));
            // Back near the base, the chest's 3 go in and the 7 still short of 10 are named; the 4
            // loose Wood stay where they are.
            Assert.Contains("'Bag O' Stuff' is incomplete. Missing: 7 Wood", play.Do("walk 1 0", "key K"));
            Assert.Equal((3, 4), (Play.Holds(bag, "Wood"), Pack.Count(play.Carried, "Wood")));
        }

        [Fact]
        public void Walking_into_the_base_refills_the_packs_quietly()
        {
            using var play = new Play("[Refill]\nAutoRefillOnEnteringBase = true\n");
            ItemDrop.ItemData bag = WantingWood(play, 10);
            play.Do("spawn Wood 20 chest", "walk 100 100", "walk 100 100", "walk 100 100");
            Assert.Equal(0, Play.Holds(bag, "Wood"));
            string said = play.Do("walk 1 0", "walk 1 0", "walk 1 0");
            Assert.Equal(10, Play.Holds(bag, "Wood"));
            // No bracketed message line appears, so the automatic refill says nothing.
            Assert.DoesNotContain("[", said);
        }

        [Fact]
        public void A_pack_taken_back_out_of_a_chest_in_the_base_is_refilled()
        {
            using var play = new Play();
            WantingWood(play, 5);
            // The pack goes into the chest and straight back out, and taking it out in the base
            // fills it from the 5 loose Wood.
            play.Do("spawn Wood 5", "open chest", "drag inv:0,0 open:0,0", "drag open:0,0 inv:0,0");
            Assert.Equal(5, Play.Holds(play.Carried.GetItemAt(0, 0), "Wood"));
            Assert.Equal(0, Pack.Count(play.Carried, "Wood"));
        }

        [Fact]
        public void A_portal_bag_wants_two_portals_and_the_wood_until_its_amounts_are_set()
        {
            using var play = new Play();
            var pack = new Pack(play.Craft("BOH_PortalBag"));
            Assert.Equal(new[] { ("FineWood", 40), ("GreydwarfEye", 20), ("SurtlingCore", 4), ("Wood", 20) },
                pack.Targets.ConvertAll(t => (t.Prefab, t.Amount)));
            // Duplicate prefabs are merged, 2 + 3 = 5, and the zero amount is dropped.
            pack.Targets = new List<PackTarget> { new PackTarget { Prefab = "Wood", Amount = 2 }, new PackTarget { Prefab = "Wood", Amount = 3 }, new PackTarget { Prefab = "Resin", Amount = 0 } };
            Assert.Equal(new[] { ("Wood", 5) }, pack.Targets.ConvertAll(t => (t.Prefab, t.Amount)));
        }
    }
}
