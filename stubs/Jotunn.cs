// Stand-in for Jotunn, the modding library the plug-in adds its items through: the event raised once
// the game's prefabs exist, prefab lookup, and custom items cloned from a game item with a recipe.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    // Whether clients must have the plug-in too; one player on one machine has nothing to compare.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite[] Icons;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;

        // Nothing in this world upgrades an item or breaks one down, so the per-level amount and
        // what is recovered are not kept.
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        // Null when the base item could not be found.
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        // A copy of the base item under the new name, with the config's name, description, icons and recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            ItemDrop baseItem = basePrefab != null ? basePrefab.GetComponent<ItemDrop>() : null;
            if (baseItem == null)
            {
                System.Console.WriteLine($"[Error  :Jotunn] Base prefab {basePrefabName} of {name} not found");
                return;
            }
            ItemPrefab = new GameObject(name);
            // A prefab is a template, not a thing in the world.
            ItemPrefab.SetActive(false);
            ItemDrop = ItemPrefab.AddComponent<ItemDrop>();
            ItemDrop.m_itemData = baseItem.m_itemData.Clone();
            ItemDrop.m_itemData.m_shared = baseItem.m_itemData.m_shared.Copy();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Icons != null)
            {
                ItemDrop.m_itemData.m_shared.m_icons = itemConfig.Icons;
            }
            GameObject station = itemConfig.CraftingStation != null ? Managers.PrefabManager.Instance.GetPrefab(itemConfig.CraftingStation) : null;
            Recipe = new Recipe
            {
                m_item = ItemDrop,
                m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null,
                m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = Managers.PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount
                }).ToArray()
            };
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Raised by the host once ObjectDB and ZNetScene hold the game's prefabs.
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return item != null ? item : ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // Registers the item and its recipe with the game.
        public bool AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            return true;
        }
    }
}
