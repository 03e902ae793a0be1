/*
 * Tests the side panel that opens beside a pack's container window. Typing and clicking in its
 * named controls change the pack's stored name, targets, lock and icon; dragging moves the panel,
 * and the scale settings size it. Results are read back through a Pack over the same item data and
 * through the plugin's settings.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BagOHeim.Tests
{
    public class PanelTests
    {
        [Fact]
        public void The_panel_names_the_pack_sets_its_amounts_and_locks_it()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            play.Do("spawn Wood 10", "spawn Resin 5", "spawn Bow", "use inv:0,0", "drag inv:1,0 open:0,0", "drag inv:2,0 open:1,0", "drag inv:3,0 open:2,0",
                "type Name Arrows for trip", "click FromContents", "type Amount.Wood 20", "type Amount.Resin 8", "type Amount.Bow 0", "click Locked");
            var pack = new Pack(bag);
            Assert.Equal("Arrows for trip", pack.Name);
            Assert.Equal(new[] { ("Wood", 20), ("Resin", 8) }, pack.Targets.Select(t => (t.Prefab, t.Amount)));
            Assert.True(pack.Locked);
            // Have is 10 Wood plus 5 Resin, since the Bow is no target; Want is 20 + 8.
            Assert.Equal((15, 28), (pack.Have, pack.Want));
            Assert.Contains("Container \"Arrows for trip\"", play.Do("show"));
            play.Do("type Name  ");
            // The Pack made earlier sees the change, so it reads the item's data each time; a
            // blank name falls back to the default and removes the stored key.
            Assert.Equal("Bag O' Stuff", pack.Name);
            Assert.False(bag.m_customData.ContainsKey("BOH.Name"));
            // The refill key is left alone while a field of the panel has the focus.
            GameObject.Find("Name").GetComponent<UnityEngine.UI.InputField>().ActivateInputField();
            Assert.DoesNotContain("[Center]", play.Do("key K"));
        }

        [Fact]
        public void The_panel_keeps_where_it_was_dragged_resets_on_a_double_click_and_follows_the_scale()
        {
            using var play = new Play();
            play.Craft("BOH_Backpack");
            play.Do("use inv:0,0");
            var panel = (RectTransform)GameObject.Find("PackPanel").transform;
            float usual = panel.anchoredPosition.x;
            play.Do("dragui PackPanel 30 -12");
            // The drag offset is saved to the settings and written to the file straight away.
            Assert.Equal((30f, -12f), (BagOHeimPlugin.PanelOffsetX.Value, BagOHeimPlugin.PanelOffsetY.Value));
            Assert.Contains("PanelOffsetX = 30", File.ReadAllText(play.ConfigFile));
            Assert.Equal(usual + 30f, panel.anchoredPosition.x);
            // A click with a count of 2 is a double-click.
            play.Do("click PackPanel 2");
            Assert.Equal((0f, 0f), (BagOHeimPlugin.PanelOffsetX.Value, BagOHeimPlugin.PanelOffsetY.Value));
            Assert.Equal(usual, panel.anchoredPosition.x);

            InventoryGui.instance.m_container.localScale = new Vector3(1.5f, 1.5f, 1f);
            play.Do("show");
            // The panel first copies the window's 1.5; after PanelScale is set to 2 it shows at 2,
            // though the window stays at 1.5.
            Assert.Equal(1.5f, panel.localScale.x);
            BagOHeimPlugin.PanelScale.Value = 2f;
            play.Do("show");
            Assert.Equal(2f, panel.localScale.x);
            play.Do("use inv:0,0");
            // Using the pack again closes it and leaves no active PackPanel for GameObject.Find to
            // return.
            Assert.Null(GameObject.Find("PackPanel"));
        }

        [Fact]
        public void A_pack_given_the_icon_of_its_contents_shows_that_icon()
        {
            using var play = new Play();
            ItemDrop.ItemData bag = play.Craft("BOH_Backpack");
            play.Do("spawn Wood 10", "drag inv:1,0 inv:0,0", "use inv:0,0", "click Icon");
            // Pixel 72 * 256 + 128 is the centre of the drawn icon at (128, 72); a second click
            // turns it back to the default chest icon.
            Assert.Equal("Wood", new Pack(bag).IconPrefab);
            StartTests.Same(Play.IconColour("Wood"), bag.GetIcon().texture.GetPixels()[72 * 256 + 128]);
            play.Do("click Icon");
            StartTests.Same(Play.IconColour("piece_chest"), bag.GetIcon().texture.GetPixels()[72 * 256 + 128]);
        }
    }
}
