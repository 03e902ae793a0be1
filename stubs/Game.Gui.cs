// Stand-in for the game's inventory window: the player's grid, the container window with its grid,
// name and stack-all button, dragging items between slots, and item tooltips.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public RectTransform m_container;
    public InventoryGrid m_containerGrid;
    public Text m_containerName;
    public Button m_stackAllButton;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;
    public EffectList m_moveItemEffects = new EffectList();

    private void Awake()
    {
        instance = this;
        m_playerGrid = Part("PlayerGrid", transform).gameObject.AddComponent<InventoryGrid>();
        m_container = Part("Container", transform);
        m_container.sizeDelta = new Vector2(570f, 300f);
        m_containerGrid = Part("ContainerGrid", m_container).gameObject.AddComponent<InventoryGrid>();
        m_containerName = Part("ContainerName", m_container).gameObject.AddComponent<Text>();
        m_stackAllButton = Part("StackAll", m_container).gameObject.AddComponent<Button>();
        m_stackAllButton.onClick.AddListener(() => m_currentContainer.StackAll());
        m_container.gameObject.SetActive(false);
    }

    private static RectTransform Part(string name, Transform parent)
    {
        Transform part = new GameObject(name, typeof(RectTransform)).transform;
        part.SetParent(parent, false);
        return (RectTransform)part;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player);
    }

    public void UpdateContainer(Player player)
    {
        m_container.gameObject.SetActive(m_currentContainer != null);
        if (m_currentContainer == null)
        {
            return;
        }
        m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    public void Show(Container container)
    {
        if (m_currentContainer != null && m_currentContainer != container)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
    }

    // A click on a slot: drops what is held there, or picks up the item in it.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        // This stub takes no modifier argument, so there is no splitting or quick move; the game's
        // version also receives the modifier in use.
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            {
                SetupDragItem(null, null, 1);
            }
        }
        else if (item != null)
        {
            SetupDragItem(item, grid.GetInventory(), item.m_stack);
        }
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        m_dragGo = item != null ? new GameObject("DragItem") : null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    public RectTransform m_tooltipAnchor;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element a slot, each showing the icon, amount and no-teleport mark of its item.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // Only the icon, amount and no-teleport mark are set here; the game's grid also shows
        // equipped state, durability and quality.
        int width = m_inventory.GetWidth();
        int slots = width * m_inventory.GetHeight();
        while (m_elements.Count < slots)
        {
            var go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            m_elements.Add(go.AddComponent<InventoryElement>());
        }
        while (m_elements.Count > slots)
        {
            Destroy(m_elements[m_elements.Count - 1].gameObject);
            m_elements.RemoveAt(m_elements.Count - 1);
        }
        foreach (InventoryElement element in m_elements)
        {
            element.m_icon.enabled = false;
            element.m_amount.enabled = false;
            element.m_noteleport.enabled = false;
        }
        foreach (ItemDrop.ItemData item in m_inventory.m_inventory)
        {
            InventoryElement element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null)
            {
                continue;
            }
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.enabled = true;
            element.m_amount.enabled = item.m_shared.m_maxStackSize > 1;
            element.m_amount.text = item.m_stack.ToString();
            element.m_noteleport.enabled = !item.m_shared.m_teleportable;
        }
    }

    public InventoryElement GetElement(int x, int y, int width) =>
        x >= 0 && x < width && y >= 0 && y * width + x < m_elements.Count ? m_elements[y * width + x] : null;

    // Dropping a held item on a slot: a move onto an empty slot or the same item's stack, else a
    // swap of the two whole stacks.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item)
        {
            return true;
        }
        if (there == null || (there.m_shared.m_name == item.m_shared.m_name && there.m_shared.m_maxStackSize > 1))
        {
            return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        }
        if (amount != item.m_stack)
        {
            return false;
        }
        Vector2i from = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(there);
        fromInventory.AddItem(there, from);
        m_inventory.AddItem(item, pos);
        return true;
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) =>
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
}

// One slot of a grid: the item's icon, its amount and the mark of an item a portal won't take.
public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public Text m_amount;
    public Image m_noteleport;

    private void Awake()
    {
        m_icon = Part<Image>("icon");
        m_amount = Part<Text>("amount");
        m_noteleport = Part<Image>("noteleport");
    }

    private T Part<T>(string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(transform, false);
        return go.GetComponent<T>();
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// The anchor is ignored, so nothing is positioned; the game's tooltip places itself by it.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic;
        m_text = text;
    }
}
