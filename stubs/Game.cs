// Stand-in for the game's own assembly: items, inventories, chests with their saved data, the player,
// texts, and the inventory window's grids, tooltip, click, drag and drop. It does the game's simple part
// so that the plug-in's patches have something to act on; no world, network or rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public record struct Vector2i(int x, int y);

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100;
        public Vector2i m_gridPos;

        public Sprite GetIcon() => m_shared.m_icon;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();
        public string GetTooltip() => $"{m_shared.m_name} q{m_quality}" + (m_shared.m_useDurability ? $", durability {m_durability:0}/{GetMaxDurability():0}" : "");

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100;
            public Sprite m_icon = new();
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;
    public int m_width, m_height;

    public Inventory(int width, int height) => (m_width, m_height) = (width, height);

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void Changed(bool added, bool removed) => m_onChanged?.Invoke();

    /// <summary>Onto a stack of the same name with room, else the first empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        var cell = stack?.m_gridPos ?? FindEmptySlot(TopFirst(item));
        return cell.x >= 0 && AddItem(item, item.m_stack, cell.x, cell.y, true);
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    /// <summary>Onto an empty cell of the grid, or with merge onto a stack of the same name with room.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            return false;
        var at = GetItemAt(x, y);
        if (at == null)
        {
            item.m_stack = amount;
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
        else if (merge && at.m_shared.m_name == item.m_shared.m_name && at.m_stack + amount <= at.m_shared.m_maxStackSize)
            at.m_stack += amount;
        else
            return false;
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
            return false;
        Changed(false, true);
        return true;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        var need = stack <= 0 ? item.m_stack : stack;
        var free = GetEmptySlots() * item.m_shared.m_maxStackSize + m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return free >= need;
    }

    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Select(i => i.m_gridPos).Distinct().Count();
    public float SlotsUsedPercentage() => m_inventory.Count * 100f / (m_width * m_height);

    /// <summary>Tools and weapons fill rows from the top, everything else from the bottom.</summary>
    public bool TopFirst(ItemDrop.ItemData item) => item == null || item.m_shared.m_maxStackSize == 1;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (var row = 0; row < m_height; row++)
            for (var x = 0; x < m_width; x++)
            {
                var y = topFirst ? row : m_height - 1 - row;
                if (GetItemAt(x, y) == null)
                    return new Vector2i(x, y);
            }
        return new Vector2i(-1, -1);
    }

    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            var shared = item.m_shared;
            package.Write(shared.m_name, shared.m_maxStackSize, shared.m_maxQuality, shared.m_useDurability, shared.m_maxDurability);
            package.Write(item.m_stack, item.m_gridPos.x, item.m_gridPos.y, item.m_quality, item.m_durability);
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        for (var count = package.Read<int>(); count > 0; count--)
        {
            var item = new ItemDrop.ItemData();
            var shared = item.m_shared;
            (shared.m_name, shared.m_maxStackSize, shared.m_maxQuality) = (package.Read<string>(), package.Read<int>(), package.Read<int>());
            (shared.m_useDurability, shared.m_maxDurability) = (package.Read<bool>(), package.Read<float>());
            var (stack, x, y) = (package.Read<int>(), package.Read<int>(), package.Read<int>());
            (item.m_quality, item.m_durability) = (package.Read<int>(), package.Read<float>());
            AddItem(item, stack, x, y, false);
        }
        Changed(false, false);
    }
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage(byte[] data = null)
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
        stream.Write(data ?? Array.Empty<byte>());
        stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    /// <summary>
    /// Only string, int, float and bool values are written, and any other value is skipped without
    /// error. The game's ZPackage has a typed Write overload for each of its many types.
    /// </summary>
    public void Write(params object[] values)
    {
        foreach (var value in values)
            switch (value)
            {
                case string s: writer.Write(s); break;
                case int i: writer.Write(i); break;
                case float f: writer.Write(f); break;
                case bool b: writer.Write(b); break;
            }
    }

    /// <summary>
    /// Any type other than string, int or float is read as a bool. The game's ZPackage has a
    /// separate Read method for each type.
    /// </summary>
    public T Read<T>() => (T)(object)(typeof(T) == typeof(string) ? reader.ReadString() : typeof(T) == typeof(int) ? reader.ReadInt32()
        : typeof(T) == typeof(float) ? reader.ReadSingle() : reader.ReadBoolean());

    public string GetBase64() => Convert.ToBase64String(stream.ToArray());
}

public class ZDO
{
    private readonly Dictionary<int, string> strings = new();
    public uint DataRevision { get; private set; }

    public void Set(int key, string value)
    {
        strings[key] = value;
        DataRevision++;
    }

    public string GetString(int key, string defaultValue = "") => strings.TryGetValue(key, out var value) ? value : defaultValue;
}

public static class ZDOVars
{
    /// <summary>
    /// The key comes from string.GetHashCode, which .NET randomizes for each process. The game
    /// hashes the name with a stable hash instead, so a key here matches only within one run.
    /// </summary>
    public static readonly int s_items = "items".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new();
    public bool m_owner = true;
    public ZDO GetZDO() => m_zdo;
    /// <summary>
    /// Ownership is a settable flag that starts true. In the game, IsOwner asks the view's ZDO
    /// whether this client owns it.
    /// </summary>
    public bool IsOwner() => m_owner;
}

public class Container : MonoBehaviour
{
    public int m_width = 4, m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public uint m_lastRevision;
    private bool loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        m_inventory.m_onChanged = () =>
        {
            if (!loading)
                Save();
        };
    }

    public void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, package.GetBase64());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reads the saved items when the ZDO's revision moved on since this chest's last save or load.</summary>
    public bool Load()
    {
        var zdo = m_nview.GetZDO();
        var data = zdo.GetString(ZDOVars.s_items);
        if (data == "" || zdo.DataRevision == m_lastRevision)
            return false;
        m_lastRevision = zdo.DataRevision;
        loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            loading = false;
        }
        return true;
    }

    /// <summary>Shows as many rows as the chest has, and more while items lie below them.</summary>
    public void UpdateRows() =>
        m_inventory.m_height = Math.Max(m_height, m_inventory.m_inventory.Select(i => i.m_gridPos.y + 1).DefaultIfEmpty(0).Max());

    public bool IsOwner() => m_nview.IsOwner();
}

public class Localization
{
    private readonly Dictionary<string, string> words = new();
    public static Localization instance { get; } = new();

    /// <summary>The game's own words would be read here; the stand-in has none.</summary>
    public void SetupLanguage(string language) => words.Clear();

    public void AddWord(string key, string text) => words[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new(8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Drops the item to the ground, which the stand-in has not: it leaves the inventory.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount) => amount > 0 && inventory.RemoveItem(item);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_localPlayerExists => m_localPlayer != null;
    public bool m_teleporting;
    public string m_lastMessage;

    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// The localized text is written to the console and kept in m_lastMessage. In the game the
    /// message is shown on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text)
    {
        m_lastMessage = Localization.instance.Localize(text);
        Console.WriteLine($"[{type}] {m_lastMessage}");
    }
}

/// <summary>Set by the host's part.</summary>
public static class ZInput
{
    public static float m_scroll;
    public static float GetMouseScrollWheel() => m_scroll;
}

/// <summary>Sounds and particles, which the stand-in has none of.</summary>
public class EffectList
{
    /// <summary>
    /// The empty body creates nothing and returns nothing. The game's EffectList.Create
    /// instantiates its effect prefabs at the position and returns them.
    /// </summary>
    public void Create(Vector3 position, Quaternion rotation) { }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public Color m_color = Color.white;

    public void SetValue(float value) => m_value = value;
    public void SetColor(Color color) => m_color = color;
    public void ResetColor() => m_color = Color.white;
}

public class UIInputHandler : MonoBehaviour { }

public class UIDragHandler : MonoBehaviour { }

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public TMP_Text m_amount, m_quality;
    public GuiBar m_durability;
    public GameObject m_selected;
    public Vector2i m_pos;
}

public class UITooltip : MonoBehaviour
{
    /// <summary>The shown tooltip: a background with an Image as first child.</summary>
    private static GameObject m_tooltip;
    private static UITooltip current;
    public string m_topic, m_text;

    public void Set(string topic, string text, RectTransform anchor)
    {
        (m_topic, m_text) = (topic, text);
        if (current != this)
            current?.Hide();
        current = this;
        if (m_tooltip != null)
            return;
        m_tooltip = new GameObject("tooltip", typeof(RectTransform));
        var bkg = (RectTransform)new GameObject("bkg", typeof(RectTransform), typeof(Image)).transform;
        bkg.SetParent(m_tooltip.transform, false);
        bkg.position = anchor.position;
        bkg.pivot = new Vector2(0, 1);
        bkg.sizeDelta = new Vector2(300, 200);
    }

    /// <summary>Destroys the tooltip when it is this one's.</summary>
    public void Hide()
    {
        if (current != this)
            return;
        DestroyImmediate(m_tooltip);
        m_tooltip = null;
        current = null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public Inventory m_inventory;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot, m_tooltipAnchor;
    public float m_elementSpace = 70;
    /// <summary>The cell the host's part points at.</summary>
    public Vector2i m_hovered = new(-1, -1);
    private readonly List<InventoryElement> elements = new();

    public void Awake()
    {
        m_elementPrefab = new GameObject("element", typeof(RectTransform), typeof(InventoryElement), typeof(UITooltip), typeof(UIInputHandler), typeof(UIDragHandler));
        var element = m_elementPrefab.GetComponent<InventoryElement>();
        T Child<T>(string name) where T : Component
        {
            var child = new GameObject(name, typeof(RectTransform), typeof(T));
            child.transform.SetParent(m_elementPrefab.transform, false);
            return child.GetComponent<T>();
        }
        (element.m_icon, element.m_amount, element.m_quality) = (Child<Image>("icon"), Child<TMP_Text>("amount"), Child<TMP_Text>("quality"));
        (element.m_durability, element.m_selected) = (Child<GuiBar>("durability"), Child<Image>("selected").gameObject);
        (element.m_equiped, element.m_queued, element.m_noteleport, element.m_food) = (Child<Image>("equiped"), Child<Image>("queued"), Child<Image>("noteleport"), Child<Image>("food"));
        Child<TMP_Text>("binding");
        var view = new GameObject("scroll", typeof(RectTransform), typeof(ScrollRect));
        view.GetComponent<ScrollRect>().scrollSensitivity = 40;
        m_gridRoot = (RectTransform)new GameObject("root", typeof(RectTransform)).transform;
        m_gridRoot.SetParent(view.transform, false);
        m_tooltipAnchor = (RectTransform)new GameObject("tooltip anchor", typeof(RectTransform)).transform;
        m_tooltipAnchor.position = new Vector3(1200, 800, 0);
    }

    public Inventory GetInventory() => m_inventory;

    public InventoryElement GetElement(int x, int y, int width)
    {
        var index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < elements.Count ? elements[index] : null;
    }

    public InventoryElement GetHoveredElement() => GetElement(m_hovered.x, m_hovered.y, m_inventory.GetWidth());
    public Vector2i GetElementPos(InventoryElement element) => element.m_pos;

    /// <summary>Each cell shows its first item; the hovered item shows its tooltip.</summary>
    public void UpdateGui()
    {
        var width = m_inventory.GetWidth();
        while (elements.Count < width * m_inventory.GetHeight())
        {
            var element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
            element.m_pos = new Vector2i(elements.Count % width, elements.Count / width);
            elements.Add(element);
        }
        var hovered = GetHoveredElement();
        foreach (var element in elements)
        {
            var item = m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            if (element != hovered || item == null)
                element.GetComponent<UITooltip>().Hide();
            element.m_icon.enabled = item != null;
            element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1;
            element.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1;
            element.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
            if (item == null)
                continue;
            (element.m_icon.sprite, element.m_icon.color) = (item.GetIcon(), Color.white);
            (element.m_amount.text, element.m_quality.text) = ($"{item.m_stack}/{item.m_shared.m_maxStackSize}", item.m_quality.ToString());
            element.m_durability.SetValue(item.GetDurabilityPercentage());
        }
        if (hovered != null && m_inventory.GetItemAt(hovered.m_pos.x, hovered.m_pos.y) is { } tip)
            CreateItemTooltip(tip, hovered.GetComponent<UITooltip>());
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);

    /// <summary>Moves the item onto the cell when it takes it; within one inventory the two cells swap.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (fromInventory == m_inventory)
        {
            if (m_inventory.GetItemAt(pos.x, pos.y) is { } other)
                other.m_gridPos = item.m_gridPos;
            item.m_gridPos = pos;
            m_inventory.Changed(false, false);
            return true;
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y, true))
            return false;
        fromInventory.RemoveItem(item);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public EffectList m_moveItemEffects = new();

    public void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("player grid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_containerGrid = new GameObject("container grid", typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.Awake();
        m_containerGrid.Awake();
    }

    /// <summary>One frame of the open inventory window.</summary>
    public void Update()
    {
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        UpdateContainer();
        UpdateItemDrag();
        m_playerGrid.UpdateGui();
        if (m_currentContainer != null)
            m_containerGrid.UpdateGui();
    }

    private void UpdateContainer()
    {
        if (m_currentContainer != null)
            m_containerGrid.m_inventory = m_currentContainer.m_inventory;
    }

    /// <summary>Starts dragging the item, or ends the drag when item is null.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
            DestroyImmediate(m_dragGo);
        (m_dragItem, m_dragInventory, m_dragAmount) = (item, inventory, amount);
        m_dragGo = item != null ? Instantiate(m_playerGrid.m_elementPrefab, transform) : null;
    }

    public void UpdateItemDrag()
    {
        if (m_dragGo != null)
            m_dragGo.transform.Find("amount").GetComponent<TMP_Text>().text = m_dragAmount.ToString();
    }

    /// <summary>A click on a cell: drops what is dragged, moves the item to the other inventory with Move
    /// while a chest is open, or starts dragging it.</summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
                SetupDragItem(null, null, 0);
            return;
        }
        if (item == null)
            return;
        var from = grid.GetInventory();
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            var to = from == m_currentContainer.m_inventory ? Player.m_localPlayer.GetInventory() : m_currentContainer.m_inventory;
            if (to.AddItem(item))
            {
                from.RemoveItem(item);
                m_moveItemEffects.Create(transform.position, Quaternion.identity);
            }
        }
        else
            SetupDragItem(item, from, item.m_stack);
    }
}
