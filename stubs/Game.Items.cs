// Stand-in for the game's items, pieces and prefab databases (ObjectDB, ZNetScene), and the few
// world-wide settings the plug-in reads.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // Each copy has its own custom data; the shared data stays shared, as in the game.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        /// <summary>
        /// The first icon is always used here; the game picks the icon of the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();

        /// <summary>
        /// Here the tooltip is only the description and the weight to one decimal; the game's
        /// tooltip lists many more of the item's stats.
        /// </summary>
        public string GetTooltip() => m_shared.m_description + "\nWeight: " + GetWeight().ToString("0.0", CultureInfo.InvariantCulture);

        public bool IsEquipable() => m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Ammo;

        public enum ItemType { Material, Consumable, Bow, Chest, Ammo, Misc, AmmoNonEquipable }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public string m_ammoType = "";

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }
}

// A slot of an inventory grid.
public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => x + "," + y;
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // A $token with a translation becomes the translation; other text stays as it is.
    public string Localize(string text) =>
        text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out string translated) ? translated : text;
}

public class Game
{
    public static int m_worldLevel;
}

public enum GlobalKeys { TeleportAll }

public class ZoneSystem
{
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}
