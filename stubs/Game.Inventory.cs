// Stand-in for the game's Inventory, a grid of item stacks, and ZPackage, the byte package the game
// saves inventories into.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class Inventory
{
    private const int Version = 1;

    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is dropped in this stub, while the game's inventory keeps it.
    /// </summary>
    public Inventory(string name, UnityEngine.Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // Stacks of one item, at one quality and world level, merge.
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    // What the partial stacks of this item can still take, plus the free slots.
    private int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && Stacks(i, item)).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack))
        + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    // Tops up partial stacks of the item first; the rest goes into free slots, the item itself
    // into the first. All of it or nothing.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => Stacks(i, item)))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved > 0)
            {
                stack.m_stack += moved;
                left -= moved;
            }
        }
        bool placedItself = false;
        for (int y = 0; y < m_height && left > 0; y++)
        {
            for (int x = 0; x < m_width && left > 0; x++)
            {
                if (GetItemAt(x, y) != null)
                {
                    continue;
                }
                ItemDrop.ItemData placed = placedItself ? item.Clone() : item;
                placedItself = true;
                placed.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
                placed.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(placed);
                left -= placed.m_stack;
            }
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    // Puts an amount of the item at one slot: onto the same item's stack there, or into the empty
    // slot, as the item itself (keepItem) or as a copy.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool keepItem)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize)
            {
                return false;
            }
            there.m_stack += amount;
        }
        else
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return false;
            }
            ItemDrop.ItemData placed = keepItem ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    // Taking the whole stack takes the item out as it is.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!ContainsItem(item))
        {
            return false;
        }
        if (item.m_stack > amount)
        {
            item.m_stack -= amount;
        }
        else
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToList())
        {
            if (amount <= 0)
            {
                break;
            }
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    // Moves the whole stack in, wherever it fits.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item))
        {
            return false;
        }
        fromInventory.RemoveItem(item);
        return true;
    }

    // Moves an amount of the stack to one slot.
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item || amount <= 0)
        {
            return false;
        }
        if (fromInventory == this && there == null && amount == item.m_stack)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        if (!AddItem(item, amount, x, y, false))
        {
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToList())
        {
            if (AddItem(item))
            {
                fromInventory.RemoveItem(item);
            }
        }
    }

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) => m_inventory.FirstOrDefault(i =>
        (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
        && i.m_shared.m_ammoType == ammoName && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName)));

    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.All(i => i.m_shared.m_teleportable);

    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    // One player on one machine: there is no network to tell and no ZDO behind the inventory, so
    // a change is only raised.
    public void Changed(bool network = true, bool saveZdo = true) => m_onChanged?.Invoke();

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Items are made anew from their prefabs in ObjectDB; an item whose prefab is gone is left out.
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version)
        {
            throw new InvalidDataException("Unknown inventory version " + version);
        }
        var items = new List<ItemDrop.ItemData>();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_quality = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_equipped = pkg.ReadBool();
            for (int data = pkg.ReadInt(); data > 0; data--)
            {
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
            }
            if (prefab != null)
            {
                items.Add(item);
            }
        }
        m_inventory = items;
        Changed();
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);
    public int ReadInt() => _reader.ReadInt32();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public byte[] GetArray() => _stream.ToArray();
}
