/*
 * Builds a small test world and plays typed commands against it, printing the results to the
 * console. Start clears the scene and points the plug-in settings at configDir. It then calls
 * Build to register item and piece prefabs and to place a workbench, a chest, the player and the
 * inventory window, adds the plug-in, raises the vanilla-prefabs event and runs one frame. Do
 * splits each line into words and hands them to Act, which maps the first word onto a game call;
 * every line then runs one frame, and "show" prints grids, tooltips and the pack panel only after
 * that frame. All commands share Player, Chest and the single InventoryGui instance.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

namespace BagOHeim.Example
{
    /// <summary>
    /// The host's part: a small world, the plug-in started in it as BepInEx would, and each typed
    /// line played as one game action through the game's own call, with a frame after it.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Kept as a localization token; the translation added in Build is keyed without the "$",
        /// and Craft passes this name through Localize for its missing-station message.
        /// </summary>
        private const string Workbench = "$piece_workbench";

        public Player Player { get; private set; }
        public Container Chest { get; private set; }
        public BagOHeimPlugin Plugin { get; private set; }
        /// <summary>
        /// One tooltip is reused by Show for every pack, so it only ever holds what the last
        /// CreateItemTooltip call set.
        /// </summary>
        private UITooltip _tooltip;

        private static InventoryGui Gui => InventoryGui.instance;

        /// <summary>Builds the world and starts the plug-in; a given config is written as its settings file first.</summary>
        public static Host Start(string configDir, string config = null)
        {
            PlayerLoop.UnloadScene();
            // Must be set before the plug-in component is added, because BaseUnityPlugin's
            // constructor opens its ConfigFile under Paths.ConfigPath; writing the given text
            // first lets that constructor read it as the user's settings.
            Paths.ConfigPath = configDir;
            if (config != null)
            {
                Directory.CreateDirectory(configDir);
                File.WriteAllText(Path.Combine(configDir, BagOHeimPlugin.Guid + ".cfg"), config);
            }
            var host = new Host();
            // Build comes first so ObjectDB, ZNetScene, the player and the inventory window
            // already exist when the plug-in starts.
            host.Build();
            host.Plugin = new GameObject("BepInEx_Manager").AddComponent<BagOHeimPlugin>();
            // Raised only once the plug-in exists, so any handler it registered for this event at
            // startup sees the prefabs Build added.
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            // One frame of one second of game time lets the first updates run before any command
            // is played.
            PlayerLoop.RunFrame(1f);
            return host;
        }

        private void Build()
        {
            // Item and Piece add to ObjectDB.instance and ZNetScene.instance, so both objects are
            // created before any of them.
            new GameObject("ObjectDB").AddComponent<ObjectDB>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            ZoneSystem.instance = new ZoneSystem();
            // Gives the workbench token a translation for Localize, which Craft's missing-station
            // message uses.
            Localization.instance.m_translations["piece_workbench"] = "workbench";
            Item("LeatherScraps", "Leather scraps", ItemType.Material, 50, 0.5f);
            Item("DeerHide", "Deer hide", ItemType.Material, 50, 1f);
            Item("Resin", "Resin", ItemType.Material, 50, 0.3f);
            Item("Wood", "Wood", ItemType.Material, 50, 2f);
            Item("FineWood", "Fine wood", ItemType.Material, 50, 2f);
            Item("GreydwarfEye", "Greydwarf eye", ItemType.Material, 50, 0.2f);
            Item("SurtlingCore", "Surtling core", ItemType.Material, 50, 1f);
            // The only item marked not teleportable, which UpdateGui shows with the no-teleport
            // mark and ShowGrid prints as "[no portal]".
            Item("CopperOre", "Copper ore", ItemType.Material, 30, 10f).m_teleportable = false;
            Item("MeadHealthMinor", "Minor healing mead", ItemType.Consumable, 10, 1f);
            Item("CookedMeat", "Cooked meat", ItemType.Consumable, 20, 1f).m_food = 30f;
            // Bow and arrows share the ammo type "arrow", the link Shoot uses to count what is
            // left.
            Item("ArrowWood", "Wood arrow", ItemType.Ammo, 100, 0.1f).m_ammoType = "arrow";
            Item("Bow", "Crude bow", ItemType.Bow, 1, 1f).m_ammoType = "arrow";
            Item("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 1, 5f);
            Piece("piece_chest");
            // The piece prefab and the placed workbench carry CraftingStation components with the
            // same name, which is what Craft compares.
            Piece("piece_workbench").gameObject.AddComponent<CraftingStation>().m_name = Workbench;
            // Cost looks the items up in ObjectDB, so this must come after FineWood, GreydwarfEye
            // and SurtlingCore are registered.
            Piece("portal_wood").m_resources = new[] { Cost("FineWood", 20), Cost("GreydwarfEye", 10), Cost("SurtlingCore", 2) };

            // A workbench with a chest beside it, and the player standing there.
            new GameObject("piece_workbench(Clone)").AddComponent<CraftingStation>().m_name = Workbench;
            // The workbench placed just before stays at the origin, one unit from the player at
            // (1, 0, 0); the chest stands at (2, 0, 1).
            Chest = new GameObject("piece_chest(Clone)", typeof(ZNetView), typeof(Container)).GetComponent<Container>();
            Chest.transform.position = new Vector3(2f, 0f, 1f);
            Player = new GameObject("Player").AddComponent<Player>();
            Player.transform.position = new Vector3(1f, 0f, 0f);
            // InventoryGui.Update reads m_localPlayer and does nothing while it is null, so the
            // grids are filled only once this is set.
            Player.m_localPlayer = Player;
            new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            _tooltip = new GameObject("Tooltip").AddComponent<UITooltip>();
        }

        /// <summary>
        /// Registers a disabled item prefab whose ItemDrop's m_dropPrefab points back at it, in
        /// both ObjectDB and ZNetScene; the shared data is returned so callers can set extra fields
        /// such as m_teleportable in the same statement.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Item(string prefab, string name, ItemType type, int maxStack, float weight)
        {
            GameObject go = Prefab(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = name, m_description = name + ".", m_itemType = type, m_maxStackSize = maxStack, m_weight = weight, m_icons = new[] { Icon(prefab) }
            };
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
            return drop.m_itemData.m_shared;
        }

        private static Piece Piece(string prefab)
        {
            Piece piece = Prefab(prefab).AddComponent<Piece>();
            piece.m_icon = Icon(prefab);
            ZNetScene.instance.m_prefabs.Add(piece.gameObject);
            return piece;
        }

        /// <summary>
        /// The item prefab must already be registered by Item, since it is fetched from ObjectDB
        /// here.
        /// </summary>
        private static Piece.Requirement Cost(string item, int amount) =>
            new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };

        // A prefab is a template, not a thing in the world.
        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        // A plain square in a colour of the item's own.
        private static Sprite Icon(string name)
        {
            // Seeds 17 and folds each char as h * 31 + c, wrapping on overflow under C#'s default
            // unchecked arithmetic; the low three bytes give red, green and blue. For "A" (65): 17
            // * 31 + 65 = 592 = 0x250, so red 80/255, green 2/255, blue 0.
            int hash = name.Aggregate(17, (h, c) => h * 31 + c);
            var texture = new Texture2D(32, 32);
            texture.SetPixels(Enumerable.Repeat(new Color((hash & 255) / 255f, (hash >> 8 & 255) / 255f, (hash >> 16 & 255) / 255f), 32 * 32).ToArray());
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            // ShowGrid prints overlay icons by sprite name, so naming the sprite after the prefab
            // makes that output readable.
            sprite.name = name;
            return sprite;
        }

        /// <summary>Plays one line, then runs a frame (one second of game time).</summary>
        public void Do(string line)
        {
            // RemoveEmptyEntries makes repeated spaces harmless; a blank line gives no words and
            // only runs the frame.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // "show" does nothing here; it is answered after the frame so it sees what that
                // frame's updates drew.
                if (words.Length > 0 && words[0] != "show")
                {
                    Act(words, line);
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                // Missing words (IndexOutOfRange), bad numbers (Format), unknown key names or a
                // slot of a closed container (Argument) all end here; any other exception escapes
                // Do.
                Say("Can't do that: " + line);
            }
            // Runs even when the line failed, so every line advances time by the same one second.
            PlayerLoop.RunFrame(1f);
            // What the screen holds is read after its frame, once every update has run.
            if (words.Length > 0 && words[0] == "show")
            {
                Show();
            }
        }

        private void Act(string[] w, string line)
        {
            switch (w[0])
            {
                // spawn NAME [COUNT] [chest]: "spawn Wood 120 chest" puts 120 into the chest,
                // "spawn Wood chest" one into the chest, "spawn Wood" one into the player's
                // inventory.
                case "spawn": Spawn(w[1], w.Length > 2 && w[2] != "chest" ? int.Parse(w[2]) : 1, w.Last() == "chest"); break;
                case "craft": Craft(w[1]); break;
                case "use": Use(w[1]); break;
                // An amount of 0, which is also the value when none is given, drags the whole
                // stack.
                case "drag": Drag(w[1], w[2], w.Length > 3 ? int.Parse(w[3]) : 0); break;
                case "open": Gui.Show(Chest); break;
                case "close": Gui.CloseContainer(); break;
                // Key names are parsed case-insensitively, so "key tab" gives KeyCode.Tab.
                case "key": PlayerLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                // walk X Z moves the player on the ground plane; Craft's station range is measured
                // from this position.
                case "walk": Player.transform.position = new Vector3(float.Parse(w[1]), 0f, float.Parse(w[2])); break;
                case "pickup": Pickup(w[1], int.Parse(w[2])); break;
                case "shoot": Shoot(); break;
                // The text is the rest of the line after the field name, inner spaces kept: "type
                // Search red cap" gives "red cap", and a line with no third part gives an empty
                // string.
                case "type": Type(w[1], line.Trim().Split(new[] { ' ' }, 3).Skip(2).FirstOrDefault() ?? ""); break;
                // The click count is the third word when given, else 1.
                case "click": Ui<IPointerClickHandler>(w[1])?.OnPointerClick(new PointerEventData { clickCount = w.Length > 2 ? int.Parse(w[2]) : 1 }); break;
                case "dragui": DragUi(w[1], new Vector2(float.Parse(w[2]), float.Parse(w[3]))); break;
                case "quit": UnityEngine.Object.Destroy(Plugin.gameObject); break;
                default: Say("Commands: spawn, craft, use, drag, open chest, close, key, walk, pickup, shoot, type, click, dragui, show, quit."); break;
            }
        }

        private static void Say(string text) => System.Console.WriteLine(text);

        /// <summary>
        /// Starts from Clone() of the prefab's item data rather than the template itself; callers
        /// may change m_stack afterwards.
        /// </summary>
        private static ItemDrop.ItemData NewItem(string prefab, int stack)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            return item;
        }

        private void Spawn(string prefab, int amount, bool inChest)
        {
            Inventory inventory = inChest ? Chest.GetInventory() : Player.GetInventory();
            while (amount > 0)
            {
                // Each pass adds at most one full stack: "spawn Wood 120" adds 50, 50 and 20,
                // while 70 CopperOre adds 30, 30 and 10.
                ItemDrop.ItemData item = NewItem(prefab, amount);
                item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
                amount -= item.m_stack;
                // Stops at the first stack that does not fit; stacks added before it stay in the
                // inventory.
                if (!inventory.AddItem(item))
                {
                    Say("No room for " + prefab + ".");
                    return;
                }
            }
        }

        // Counted and spent through the inventory, as the game's crafting does.
        private void Craft(string prefab)
        {
            // Picks the first recipe whose output prefab has that name; Build adds no recipes to
            // ObjectDB.m_recipes itself.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == prefab);
            if (recipe == null)
            {
                Say("No recipe makes " + prefab + ".");
                return;
            }
            Inventory inventory = Player.GetInventory();
            CraftingStation station = recipe.m_craftingStation;
            // Any station with the same name counts if the player stands within its build range;
            // with the workbench at the origin and the player at (1, 0, 0) the distance is 1.
            if (station != null && !CraftingStation.m_allStations.Any(s => s != null && s.m_name == station.m_name
                    && Vector3.Distance(s.transform.position, Player.transform.position) <= s.GetStationBuildRange()))
            {
                Say("You need a " + Localization.instance.Localize(station.m_name) + " to make that.");
                return;
            }
            // Every requirement and the room for the result are checked before anything is
            // removed, so a failed craft spends nothing.
            Piece.Requirement missing = recipe.m_resources.FirstOrDefault(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount);
            ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone();
            // Room is tested for the recipe's full output amount, not for a single item.
            item.m_stack = recipe.m_amount;
            if (missing != null || !inventory.CanAddItem(item))
            {
                Say(missing != null ? "Not enough " + missing.m_resItem.m_itemData.m_shared.m_name + "." : "No room.");
                return;
            }
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
            }
            inventory.AddItem(item);
            Say("Crafted " + item.m_shared.m_name + ".");
        }

        // inv:X,Y is a slot of the player's grid, open:X,Y one of the open container's.
        private static InventoryGrid Grid(string slot, out Vector2i pos)
        {
            // "inv:2,0" splits on ':' and ',' into inv, 2, 0; any prefix other than "open" means
            // the player's grid.
            string[] parts = slot.Split(':', ',');
            pos = new Vector2i(int.Parse(parts[1]), int.Parse(parts[2]));
            if (parts[0] != "open")
            {
                return Gui.m_playerGrid;
            }
            if (Gui.m_currentContainer == null)
            {
                // Thrown as ArgumentException so Do reports the line as one it can't do.
                throw new ArgumentException("no container is open");
            }
            // This grid's inventory is assigned only by UpdateContainer during a frame, so a
            // container opened by one line is usable from the next.
            return Gui.m_containerGrid;
        }

        // The right-click on a slot.
        private void Use(string slot)
        {
            InventoryGrid grid = Grid(slot, out Vector2i pos);
            ItemDrop.ItemData item = grid.GetInventory().GetItemAt(pos.x, pos.y);
            if (item != null)
            {
                Player.UseItem(grid.GetInventory(), item, true);
            }
        }

        // Picks up the item in one slot (all of it, or an amount) and drops it on another.
        private static void Drag(string from, string to, int amount)
        {
            InventoryGrid source = Grid(from, out Vector2i fromPos);
            InventoryGrid target = Grid(to, out Vector2i toPos);
            ItemDrop.ItemData item = source.GetInventory().GetItemAt(fromPos.x, fromPos.y);
            if (item == null)
            {
                Say("Nothing to drag there.");
                return;
            }
            // The held item stays in its slot while held; nothing moves until the drop.
            Gui.SetupDragItem(item, source.GetInventory(), amount > 0 ? amount : item.m_stack);
            // Played as a click on the target slot, which drops the held item there through
            // InventoryGrid.DropItem.
            Gui.OnSelectedItem(target, target.GetInventory().GetItemAt(toPos.x, toPos.y), toPos);
            // What could not be dropped goes back where it was.
            if (Gui.m_dragGo != null)
            {
                // DropItem refuses a partial stack onto a different item before removing anything,
                // so clearing the held item is all that is needed.
                Gui.SetupDragItem(null, null, 1);
            }
        }

        // An item of that prefab lying at the player's feet, picked up.
        private void Pickup(string prefab, int amount)
        {
            // An active object, not a prefab, placed where the player stands and holding a fresh
            // item with the given stack.
            var go = new GameObject(prefab);
            go.transform.position = Player.transform.position;
            go.AddComponent<ItemDrop>().m_itemData = NewItem(prefab, amount);
            Say(Player.Pickup(go) ? "Picked up " + amount + " " + prefab + "." : "Couldn't pick up " + prefab + ".");
        }

        private void Shoot()
        {
            Inventory inventory = Player.GetInventory();
            // The equipped bow is found by its flag and its type in the inventory list.
            ItemDrop.ItemData bow = inventory.m_inventory.FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == ItemType.Bow);
            if (bow == null)
            {
                Say("No bow equipped.");
                return;
            }
            // Start is tried only when StartDraw succeeds; either one failing is reported as no
            // ammo.
            if (!Attack.StartDraw(Player, bow) || !new Attack().Start(Player, bow))
            {
                Say("No ammo.");
                return;
            }
            // The bow itself has ammo type "arrow" too, so it is left out of the count.
            int left = inventory.m_inventory.Where(i => i != bow && i.m_shared.m_ammoType == bow.m_shared.m_ammoType).Sum(i => i.m_stack);
            Say($"Shot. {left} left in the inventory.");
        }

        private static T Ui<T>(string name) where T : class
        {
            // GameObject.Find only finds active objects, so a hidden control counts as missing.
            GameObject go = GameObject.Find(name);
            T handler = go != null ? go.GetComponent<T>() : null;
            // A missing object or handler prints a message and gives null, which callers skip
            // through ?. or a null check.
            if (handler == null)
            {
                Say("Nothing named " + name + " to do that to.");
            }
            return handler;
        }

        // Focuses the field, types the text in and leaves the field.
        private static void Type(string name, string text)
        {
            InputField field = Ui<InputField>(name);
            if (field != null)
            {
                field.ActivateInputField();
                field.text = text;
                field.DeactivateInputField();
            }
        }

        private static void DragUi(string name, Vector2 delta)
        {
            // One event object serves begin, drag and end, and the whole delta arrives in a single
            // OnDrag.
            var data = new PointerEventData { delta = delta };
            // Each handler is looked up on its own, so an object lacking one prints a message for
            // that step and the other steps still run.
            Ui<IBeginDragHandler>(name)?.OnBeginDrag(data);
            Ui<IDragHandler>(name)?.OnDrag(data);
            Ui<IEndDragHandler>(name)?.OnEndDrag(data);
        }

        /// <summary>Prints what the screen holds.</summary>
        private void Show()
        {
            ShowGrid("Inventory", Gui.m_playerGrid);
            // UpdateContainer sets this each frame from whether a container is open, which is why
            // Do shows after the frame.
            if (Gui.m_container.gameObject.activeSelf)
            {
                ShowGrid("Container \"" + Gui.m_containerName.text + "\"", Gui.m_containerGrid);
            }
            Inventory carried = Player.GetInventory();
            // Tooltips are printed only for carried items whose drop prefab name starts with
            // "BOH_"; none of the prefabs Build makes qualify.
            foreach (ItemDrop.ItemData pack in carried.m_inventory.Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("BOH_")))
            {
                Gui.m_playerGrid.CreateItemTooltip(pack, _tooltip);
                // Newlines become " | " so each tooltip stays on one console line.
                Say($"Tooltip {pack.m_gridPos}: {_tooltip.m_topic} | {_tooltip.m_text.Replace("\n", " | ")}");
            }
            // Invariant culture keeps the decimal point the same on every machine.
            Say("Weight: " + carried.GetTotalWeight().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            Say("Through a portal: " + (carried.IsTeleportable() ? "yes" : "no"));
            // activeInHierarchy is false whenever the container panel is inactive, so the button
            // reads hidden while no container is open.
            Say("Stack-all button: " + (Gui.m_stackAllButton.gameObject.activeInHierarchy ? "shown" : "hidden"));
            GameObject panel = GameObject.Find("PackPanel");
            if (panel == null)
            {
                return;
            }
            Say("Pack panel:");
            for (int i = 0; i < panel.transform.childCount; i++)
            {
                GameObject row = panel.transform.GetChild(i).gameObject;
                // Inactive rows are skipped; each printed row must have a child named Label.
                if (!row.activeSelf)
                {
                    continue;
                }
                string text = $"  {row.name}: {row.transform.Find("Label").GetComponent<Text>().text}";
                InputField field = row.GetComponent<InputField>();
                Toggle toggle = row.GetComponent<Toggle>();
                // A row with an InputField prints its text, one with a Toggle prints on or off,
                // and any other prints only its label.
                Say(field != null ? text + " = " + field.text : toggle != null ? text + (toggle.isOn ? " [on]" : " [off]") : text);
            }
        }

        // Each slot as UpdateGui left it: the item, its amount text, the no-teleport mark and any icon laid over it.
        private static void ShowGrid(string title, InventoryGrid grid)
        {
            Say(title + ":");
            int width = grid.m_inventory.GetWidth();
            // Sorting on y and then x lists items row by row, top to bottom and left to right.
            foreach (ItemDrop.ItemData item in grid.m_inventory.m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
            {
                // Elements sit in one list at y * width + x, so with width 8 slot (3, 1) is
                // element 11; items outside the built elements are skipped.
                InventoryElement element = grid.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
                if (element == null)
                {
                    continue;
                }
                string text = $"  {item.m_gridPos} {Localization.instance.Localize(item.m_shared.m_name)}";
                // The amount shows only where UpdateGui enabled it, that is for items whose max
                // stack is above 1.
                text += element.m_amount.enabled ? " " + element.m_amount.text : "";
                text += item.m_equipped ? " (equipped)" : "";
                text += element.m_noteleport.enabled ? " [no portal]" : "";
                // Any other enabled Image under the slot counts as an overlay and is listed by its
                // sprite's name.
                foreach (Image overlay in element.GetComponentsInChildren<Image>().Where(i => i != element.m_icon && i != element.m_noteleport && i.enabled))
                {
                    text += " +icon " + overlay.sprite.name;
                }
                Say(text);
            }
        }
    }
}
