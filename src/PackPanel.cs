using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BagOHeim
{
    /// <summary>
    /// The settings panel beside an open pack: its name, its amounts, its lock, auto-pickup and
    /// icon, and where it refills from. Each control's GameObject has a plain name (Name,
    /// Amount.prefab, FromContents, Locked, AutoPickup, Icon).
    /// </summary>
    internal static class PackPanel
    {
        private const float Width = 240f;
        private const float RowHeight = 28f;
        /// <summary>The gap between the container window's right edge and the panel.</summary>
        private const float Gap = 8f;

        private static RectTransform _panel;
        /// <summary>The pack the controls show; null has the next update build them anew.</summary>
        private static Pack _shown;
        /// <summary>How far the drag going on has moved the panel; kept in the settings when it ends.</summary>
        private static Vector2 _dragged;

        public static bool IsTyping => _panel != null && _panel.GetComponentsInChildren<InputField>().Any(f => f.isFocused);

        public static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            Pack pack = PackView.IsOpen && gui != null ? PackView.RegisteredPack : null;
            if (pack == null)
            {
                if (_panel != null)
                {
                    _panel.gameObject.SetActive(false);
                }
                _shown = null;
                return;
            }
            // Unity's null check: the panel is built again once its window is gone.
            if (_panel == null || _shown != pack)
            {
                Build(gui.m_container.parent, pack);
            }
            _panel.gameObject.SetActive(true);
            _panel.Find("AutoPickup").gameObject.SetActive(BagOHeimPlugin.AutoPickupEnabled.Value);
            Place(gui.m_container);
        }

        /// <summary>Beside the game's container window, moved by the offset the player dragged it to.</summary>
        private static void Place(RectTransform window)
        {
            // 0 takes the scale of the game's own window.
            float scale = BagOHeimPlugin.PanelScale.Value > 0f ? BagOHeimPlugin.PanelScale.Value : window.localScale.x;
            _panel.localScale = new Vector3(scale, scale, 1f);
            _panel.anchoredPosition = window.anchoredPosition
                + new Vector2(window.sizeDelta.x * window.localScale.x + Gap + BagOHeimPlugin.PanelOffsetX.Value, BagOHeimPlugin.PanelOffsetY.Value)
                + _dragged;
        }

        private static void Build(Transform parent, Pack pack)
        {
            if (_panel != null)
            {
                UnityEngine.Object.Destroy(_panel.gameObject);
            }
            _shown = pack;
            _panel = Rect("PackPanel", parent);
            PanelDrag drag = _panel.gameObject.AddComponent<PanelDrag>();
            drag.Target = _panel;
            drag.Moved = delta => _dragged += delta;
            drag.Dropped = () => Keep(BagOHeimPlugin.PanelOffsetX.Value + _dragged.x, BagOHeimPlugin.PanelOffsetY.Value + _dragged.y);
            drag.Reset = () => Keep(0f, 0f);

            int row = 0;
            Field(Row("Name", "Name", ref row), pack.Name).onEndEdit.AddListener(text =>
            {
                pack.Name = text;
                Saved(pack);
            });
            foreach (PackTarget target in pack.Targets)
            {
                Field(Row("Amount." + target.Prefab, ItemName(target.Prefab), ref row), target.Amount.ToString(CultureInfo.InvariantCulture))
                    .onEndEdit.AddListener(text => SetAmount(pack, target.Prefab, text));
            }
            Row("FromContents", "Amounts from contents", ref row).gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                pack.RememberContents(PackView.OpenInventory);
                Saved(pack);
            });
            Switch(Row("Locked", "Locked", ref row), pack.Locked, on =>
            {
                pack.Locked = on;
                Saved(pack);
            });
            Switch(Row("AutoPickup", "Auto-pickup", ref row), pack.AutoPickup, on =>
            {
                pack.AutoPickup = on;
                Saved(pack);
            });
            // One button gives the pack the icon of what it holds most of, and gives it back its
            // kind's icon.
            Row("Icon", pack.IconPrefab == null ? "Icon of the contents" : "Icon of the pack", ref row).gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                pack.IconPrefab = pack.IconPrefab == null ? pack.MainPrefab : null;
                Saved(pack);
            });
            Vector3 spot = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : default;
            Row("Refills", "Refills from chests " + BaseArea.For(spot).Describe(), ref row);
            _panel.sizeDelta = new Vector2(Width, row * RowHeight);
        }

        /// <summary>Keeps the panel's offset from its usual spot in the settings.</summary>
        private static void Keep(float x, float y)
        {
            BagOHeimPlugin.PanelOffsetX.Value = x;
            BagOHeimPlugin.PanelOffsetY.Value = y;
            _dragged = Vector2.zero;
        }

        /// <summary>
        /// Saves the pack, so its have/want reading, tooltip and slot show the change, and has the
        /// next update build the controls anew.
        /// </summary>
        private static void Saved(Pack pack)
        {
            pack.Save(PackView.OpenInventory);
            _shown = null;
        }

        private static void SetAmount(Pack pack, string prefab, string text)
        {
            // Text that isn't a whole number leaves the amount as it was; 0 drops it.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
            {
                List<PackTarget> targets = pack.Targets;
                targets.First(t => t.Prefab == prefab).Amount = amount;
                pack.Targets = targets;
            }
            Saved(pack);
        }

        private static string ItemName(string prefab)
        {
            ItemDrop.ItemData.SharedData shared = Refill.SharedOf(prefab);
            return shared != null ? Refill.Name(shared) : prefab;
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>The next row down the panel, with its label.</summary>
        private static RectTransform Row(string name, string label, ref int row)
        {
            RectTransform rect = Rect(name, _panel);
            rect.anchoredPosition = new Vector2(0f, -row++ * RowHeight);
            rect.sizeDelta = new Vector2(Width, RowHeight);
            Rect("Label", rect).gameObject.AddComponent<Text>().text = label;
            return rect;
        }

        private static InputField Field(RectTransform row, string text)
        {
            InputField field = row.gameObject.AddComponent<InputField>();
            field.text = text;
            return field;
        }

        private static void Switch(RectTransform row, bool on, Action<bool> changed)
        {
            Toggle toggle = row.gameObject.AddComponent<Toggle>();
            toggle.isOn = on;
            toggle.onValueChanged.AddListener(value => changed(value));
        }
    }
}
