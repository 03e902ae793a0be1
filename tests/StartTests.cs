/*
 * Tests what the plugin does when a Play session starts and stops. It checks that the settings are
 * bound and written, every patch is applied and later removed, five pack recipes are added at the
 * workbench, and the pack icons are drawn into 256 x 256 textures. Same compares colours one
 * channel at a time so that pixels read back from a texture can be matched.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BagOHeim.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Expected colour of the bag ground, checked at pixel 0 in the default icon style.
        /// </summary>
        private static readonly Color Bag = new Color(139 / 255f, 94 / 255f, 52 / 255f);

        [Fact]
        public void The_start_binds_the_settings_applies_every_patch_and_adds_five_packs_at_the_workbench()
        {
            using var play = new Play();
            Assert.Contains("Bag O' Heim 1.4.4 loaded", play.Output);
            // No failure line in the output means every patch was applied.
            Assert.DoesNotContain("Couldn't apply", play.Output);
            string settings = File.ReadAllText(play.ConfigFile);
            Assert.All(new[] { "RangeMode", "Columns", "ContentsWeight", "NamingStyle", "RefillKey = K", "AutoRefillOnEnteringBase" },
                key => Assert.Contains(key, settings));
            Recipe[] packs = ObjectDB.instance.m_recipes.Where(r => r.m_item.name.StartsWith("BOH_")).ToArray();
            Assert.Equal(new[] { "Bag O' Potions", "Bag O' Lunch", "Bag O' Arrows", "Bag O' Portals", "Bag O' Stuff" },
                packs.Select(r => r.m_item.m_itemData.m_shared.m_name));
            Assert.All(packs, r => Assert.Equal("$piece_workbench", r.m_craftingStation.m_name));
            // A max stack of 1 means packs never stack in the inventory.
            Assert.Equal(1, play.Craft("BOH_Backpack").m_shared.m_maxStackSize);
        }

        [Fact]
        public void The_plain_naming_style_names_the_packs_plainly()
        {
            using var play = new Play("[Packs]\nNamingStyle = Plain\n");
            Assert.Equal(new[] { "Potion Pack", "Lunchbox", "Quiver", "Portal Bag", "Backpack" },
                ObjectDB.instance.m_recipes.Where(r => r.m_item.name.StartsWith("BOH_")).Select(r => r.m_item.m_itemData.m_shared.m_name));
        }

        [Fact]
        public void Destroying_the_plugin_removes_its_patches()
        {
            using var play = new Play();
            // Only methods patched under the plugin's Guid are counted, so patches from other
            // owners do not change the result.
            bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(BagOHeimPlugin.Guid));
            Assert.True(Patched());
            play.Do("quit");
            Assert.False(Patched());
        }

        [Fact]
        public void A_pack_icon_is_the_kinds_icon_outlined_in_white_on_the_bag()
        {
            using var play = new Play();
            Texture2D icon = ObjectDB.instance.GetItemPrefab("BOH_Backpack").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture;
            Color[] pixels = icon.GetPixels();
            Assert.Equal((256, 256), (icon.width, icon.height));
            // The 32 x 32 icon is fitted to 92 x 92 round (128, 72); the outline lies just outside it.
            Same(Play.IconColour("piece_chest"), pixels[72 * 256 + 128]);
            // On row 72, x = 128 - 46 - 3 = 79: half of 92 puts the icon's left edge at 82, and 3
            // further out lands on the white outline.
            Same(new Color(1f, 1f, 1f), pixels[72 * 256 + 128 - 46 - 3]);
            Same(Bag, pixels[0]);
        }

        [Fact]
        public void The_icon_only_style_draws_the_outlined_icon_on_a_clear_ground()
        {
            using var play = new Play("[Packs]\nIconStyle = IconOnly\n");
            Color[] pixels = ObjectDB.instance.GetItemPrefab("BOH_Quiver").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture.GetPixels();
            // In this style the icon sits at the centre, (128, 128), instead of on row 72.
            Same(Play.IconColour("ArrowWood"), pixels[128 * 256 + 128]);
            Same(Color.clear, pixels[0]);
        }

        internal static void Same(Color expected, Color actual)
        {
            // Each channel is compared to 2 decimal places, which allows for small rounding
            // differences in colours read from a texture.
            Assert.Equal(expected.r, actual.r, 2);
            Assert.Equal(expected.g, actual.g, 2);
            Assert.Equal(expected.b, actual.b, 2);
            Assert.Equal(expected.a, actual.a, 2);
        }
    }
}
