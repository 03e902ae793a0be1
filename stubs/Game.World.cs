// Stand-in for the game's characters, attacks, chests, crafting stations and networked objects, and
// the windows (chat, console, menu) that the plug-in asks about. One player plays on one machine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    // Gear in the character's own inventory is put on, or taken off when it is on already.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (inventory != m_inventory || !inventory.ContainsItem(item) || !item.IsEquipable())
        {
            return;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
            return;
        }
        foreach (ItemDrop.ItemData worn in m_inventory.m_inventory.Where(i => i.m_equipped && i.m_shared.m_itemType == item.m_shared.m_itemType))
        {
            worn.m_equipped = false;
        }
        item.m_equipped = true;
        m_inventory.Changed();
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null)
        {
            item.m_equipped = false;
        }
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item.m_equipped && m_inventory.ContainsItem(item);

    // Takes an item lying in the world into the inventory, and out of the world.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData) || !m_inventory.AddItem(drop.m_itemData))
        {
            return false;
        }
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1L;

    public long GetPlayerID() => m_playerID;

    public bool IsTeleporting() => false;

    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[{type}] {msg}");

    // Gear goes on at once, so no equip action ever waits.
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => false;
    public void RemoveEquipAction(ItemDrop.ItemData item) { }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Attack
{
    // A bow can be drawn while there is ammo of its kind.
    public static bool StartDraw(Humanoid character, ItemDrop.ItemData weapon) =>
        character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType) != null;

    // A shot spends one piece of ammo.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData ammo = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
        return ammo != null && character.GetInventory().RemoveItem(ammo, 1);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Inventory m_inventory;
    private bool _inUse;

    // The contents are kept in the chest's ZDO, as the game keeps them.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += Save;
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => _inUse;

    public void SetInUse(bool inUse)
    {
        _inUse = inUse;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    // Every chest of this world is a public one.
    public bool CheckAccess(long playerID) => true;

    // Moves what the player carries of the items this chest already holds into it.
    public void StackAll()
    {
        Inventory carried = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in carried.m_inventory.Where(i => !i.m_equipped && m_inventory.m_inventory.Any(c => c.m_shared.m_name == i.m_shared.m_name)).ToList())
        {
            m_inventory.MoveItemToThis(carried, item);
        }
    }

    public void Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (data.Length > 0)
        {
            m_inventory.Load(new ZPackage(Convert.FromBase64String(data)));
        }
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO _zdo;

    private void Awake() => _zdo = new ZDO();

    public bool IsValid() => _zdo != null;
    public ZDO GetZDO() => _zdo;

    // With one player on one machine, that machine owns every object.
    public bool IsOwner() => true;
    public void ClaimOwnership() { }
}

// An object's networked values.
public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out object v) ? (int)v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => _values.TryGetValue(hash, out object v) ? (string)v : defaultValue;
    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(int hash, string value) => _values[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_inUse = 1;
    public static readonly int s_items = 2;
}

public class CraftingStation : MonoBehaviour
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;
}

public class PrivateArea : MonoBehaviour
{
    // No ward stands in this world, so every spot is open to the player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }

// Visual and sound effects; nothing is drawn or played here.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) => new GameObject[0];
}

// The text windows of the game; the host shows none of them.
public class Chat
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public class Console
{
    public static bool IsVisible() => false;
}

public class TextInput
{
    public static bool IsVisible() => false;
}

public class Menu
{
    public static bool IsVisible() => false;
}
